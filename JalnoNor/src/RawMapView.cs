/*
 * Turns one part's per-texel mask inputs into preview colors for one of five maps, and gives each
 * map a display name and a legend line. Build picks the map by its constant and returns one color
 * per texel, or null when the part, its mapped flags or the needed field is absent. Every builder
 * writes transparent black for unmapped texels and opaque colors elsewhere, and indexes all of its
 * arrays by the same texel index up to Total().
 */
using UnityEngine;

public class RawMapView : MonoBehaviour
{
    /// <summary>
    /// These values index MapNames and select the cases in Legend and Build, so their order must
    /// match the name array; MapCount is the exclusive upper bound.
    /// </summary>
    public const int MapCurvature = 0;
    public const int MapOcclusion = 1;
    public const int MapThickness = 2;
    public const int MapNormal = 3;
    public const int MapPosition = 4;
    public const int MapCount = 5;

    public Color convexColor = new Color(1.0f, 0.45f, 0.1f, 1);
    public Color concaveColor = new Color(0.15f, 0.45f, 1.0f, 1);
    public Color flatColor = new Color(0.5f, 0.5f, 0.5f, 1);
    public float flatBand = 0.02f;
    public float curvatureGain = 1.0f;

    public static readonly string[] MapNames = new string[] { "Curvature", "Occlusion", "Thickness", "Normal", "Position" };

    public static string NameOf(int map)
    {
        // Out-of-range map indices, such as -1 or MapCount, give an empty name rather than an
        // exception.
        if (map < 0 || map >= MapCount) { return ""; }
        return MapNames[map];
    }

    public static bool NeedsOcclusion(int map) { return map == MapOcclusion; }
    public static bool NeedsThickness(int map) { return map == MapThickness; }

    public static string Legend(int map)
    {
        switch (map)
        {
            case MapCurvature: return "Orange = convex edges, blue = concave creases, gray = flat.";
            case MapOcclusion: return "White = open to the sky, black = occluded.";
            case MapThickness: return "White = thick, black = paper thin.";
            case MapNormal: return "World normal as color: green up, magenta down, red +X, blue +Z.";
            case MapPosition: return "Local position as color: red = X, green = Y, blue = Z across the part.";
        }
        return "";
    }

    public Color[] Build(int map, MaskGenInputs part, MaskGenInputCache cache)
    {
        if (part == null || part.mapped == null) { return null; }
        switch (map)
        {
            case MapCurvature: return BuildCurvature(part);
            case MapOcclusion: return BuildGray(part, part.ao);
            case MapThickness: return BuildGray(part, part.thickness);
            case MapNormal: return BuildNormal(part);
            case MapPosition: return BuildPosition(part);
        }
        return null;
    }

    // Signed curvature -> color. A flat band stays neutral.
    public Color CurvatureColor(float c)
    {
        if (float.IsNaN(c)) { return flatColor; }
        float mag = Mathf.Abs(c);
        if (mag <= flatBand) { return flatColor; }
        // With flatBand 0.02 and gain 1, c = 0.51 gives (0.49 / 0.98) * 1 = 0.5, a color halfway
        // from flatColor to convexColor; gain 2 would saturate it at t = 1. The Max guards keep
        // the divisor and gain positive when flatBand is 1 or gain is 0.
        float t = Mathf.Clamp01((mag - flatBand) / Mathf.Max(0.0001f, 1.0f - flatBand) * Mathf.Max(0.01f, curvatureGain));
        Color bias = c > 0 ? convexColor : concaveColor;
        Color col = Color.Lerp(flatColor, bias, t);
        // Alpha is forced to 1 so the mapped texel stays opaque even if the configured colors
        // carry lower alpha.
        col.a = 1;
        return col;
    }

    private Color[] BuildCurvature(MaskGenInputs part)
    {
        float[] c = part.curvature;
        if (c == null) { return null; }
        int total = part.Total();
        Color[] cols = new Color[total];
        for (int i = 0; i < total; i++)
        {
            if (!part.mapped[i]) { cols[i] = new Color(0, 0, 0, 0); continue; }
            cols[i] = CurvatureColor(c[i]);
        }
        return cols;
    }

    private Color[] BuildGray(MaskGenInputs part, float[] field)
    {
        if (field == null) { return null; }
        int total = part.Total();
        Color[] cols = new Color[total];
        for (int i = 0; i < total; i++)
        {
            if (!part.mapped[i]) { cols[i] = new Color(0, 0, 0, 0); continue; }
            float v = field[i];
            // NaN reads as black, and values outside 0..1 are clamped before becoming gray.
            if (float.IsNaN(v)) { v = 0; }
            v = Mathf.Clamp01(v);
            cols[i] = new Color(v, v, v, 1);
        }
        return cols;
    }

    private Color[] BuildNormal(MaskGenInputs part)
    {
        if (part.worldNormal == null) { return null; }
        int total = part.Total();
        Color[] cols = new Color[total];
        for (int i = 0; i < total; i++)
        {
            if (!part.mapped[i]) { cols[i] = new Color(0, 0, 0, 0); continue; }
            Vector3 n = part.worldNormal[i];
            // Each component is mapped from -1..1 to 0..1, so straight up (0,1,0) becomes (0.5, 1,
            // 0.5).
            cols[i] = new Color(n.x * 0.5f + 0.5f, n.y * 0.5f + 0.5f, n.z * 0.5f + 0.5f, 1);
        }
        return cols;
    }

    private Color[] BuildPosition(MaskGenInputs part)
    {
        if (part.localPos == null) { return null; }
        int total = part.Total();
        Color[] cols = new Color[total];
        Vector3 span = part.localMax - part.localMin;
        // An axis with a span at or below 1e-6 gets scale 0, and its channel is held at 0.5
        // instead of dividing by near zero. For x spanning -1 to 1, a texel at x = 0 gives (0 + 1)
        // * 0.5 = 0.5 red.
        float sx = span.x > 1e-6f ? 1.0f / span.x : 0;
        float sy = span.y > 1e-6f ? 1.0f / span.y : 0;
        float sz = span.z > 1e-6f ? 1.0f / span.z : 0;
        for (int i = 0; i < total; i++)
        {
            if (!part.mapped[i]) { cols[i] = new Color(0, 0, 0, 0); continue; }
            Vector3 p = part.localPos[i] - part.localMin;
            cols[i] = new Color(sx > 0 ? Mathf.Clamp01(p.x * sx) : 0.5f,
                                sy > 0 ? Mathf.Clamp01(p.y * sy) : 0.5f,
                                sz > 0 ? Mathf.Clamp01(p.z * sz) : 0.5f, 1);
        }
        return cols;
    }
}
