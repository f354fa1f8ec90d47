using UnityEngine;

public static class ConvexMaskCoverage
{
    /// <summary>Share of mapped texels whose convex value reaches the threshold; 0 when nothing is mapped.</summary>
    public static float BandedFraction(float[] convex, bool[] mapped, float threshold)
    {
        if (convex == null || mapped == null) return 0f;
        // Mismatched arrays are compared only over their common length.
        int count = Mathf.Min(convex.Length, mapped.Length);
        int mappedCount = 0;
        int banded = 0;
        for (int i = 0; i < count; i++)
        {
            if (!mapped[i]) continue;
            mappedCount++;
            // The threshold is inclusive.
            if (convex[i] >= threshold) banded++;
        }
        if (mappedCount == 0) return 0f;
        return (float)banded / mappedCount;
    }
}
