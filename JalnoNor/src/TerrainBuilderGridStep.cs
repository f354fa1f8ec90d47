using UnityEngine;

// Picks the grid spacing shown on the active plane: the smallest nice step at
// which the span still fits in the visible cells. Metric steps walk 1, 2, 5
// through the decades; imperial steps are inches, feet and miles.
public static class TerrainBuilderGridStep
{
    public static float Pick(float spanMeters, bool imperial, int maxCells)
    {
        // This also catches NaN, zero and negative spans, which fall back to a step of 1.
        if (!(spanMeters > 0f)) return 1f;
        int cap = Mathf.Max(1, maxCells);

        if (imperial)
        {
            // Steps run in ascending order, so the first that fits is the smallest one whose cell
            // count does not exceed cap.
            for (int i = 0; i < ImperialSteps.Length; i++)
                if (spanMeters / ImperialSteps[i] <= cap) return ImperialSteps[i];
            return ImperialSteps[ImperialSteps.Length - 1];
        }

        float[] m = { 1f, 2f, 5f };
        // Decades run from 1e-4 to 1e6, so steps go from 0.0001 to 5,000,000; a span of 37 with 10
        // cells gives 5.
        for (int d = -4; d <= 6; d++)
        {
            float dec = Mathf.Pow(10f, d);
            for (int i = 0; i < m.Length; i++)
            {
                float s = m[i] * dec;
                if (spanMeters / s <= cap) return s;
            }
        }
        return 1000000f;
    }

    // quarter inch, half inch, 1 in, 2 in, 3 in, half foot, 1 ft, 2 ft, 5 ft,
    // 10 ft, 25 ft, 50 ft, 100 ft, 250 ft, 500 ft, 1000 ft, half mile, 1 mi,
    // 2 mi, 5 mi, 10 mi, 25 mi, 50 mi, 100 mi.
    static readonly float[] ImperialSteps =
    {
        0.00635f, 0.0127f, 0.0254f, 0.0508f, 0.0762f, 0.1524f, 0.3048f, 0.6096f,
        1.524f, 3.048f, 7.62f, 15.24f, 30.48f, 76.2f, 152.4f, 304.8f, 804.672f,
        1609.344f, 3218.688f, 8046.72f, 16093.44f, 40233.6f, 80467.2f, 160934.4f
    };
}
