/*
 * Returns the seam tool's icon, loading it from Resources when possible and otherwise drawing a
 * 64-pixel white-on-transparent image once and caching it in a static field. Line draws an
 * anti-aliased stroke by measuring every pixel's distance to a segment, and Put merges strokes by
 * keeping the larger alpha.
 */
using UnityEngine;

/// <summary>
/// Icon for the UV seam marking tool: a zigzag cut line between two brackets.
///
/// Loaded from Resources when present, otherwise drawn in code so the tool needs no art
/// file.
/// </summary>
public static class UVSeamMarkIcon
{
    static Texture2D fallback;

    public static Texture2D Icon()
    {
        // Resources is checked before the cache on every call, so a loaded texture always takes
        // precedence over the drawn one.
        var loaded = Resources.Load<Texture2D>("Icons/uvseammark");
        if (loaded != null) return loaded;
        if (fallback != null) return fallback;

        const int size = 64;
        var px = new Color32[size * size];

        // Two faint brackets framing the seam.
        Line(px, size, 13, 13, 24, 13, 1.1f, 0.5f);
        Line(px, size, 13, 13, 13, 51, 1.1f, 0.5f);
        Line(px, size, 13, 51, 24, 51, 1.1f, 0.5f);
        Line(px, size, 40, 13, 51, 13, 1.1f, 0.5f);
        Line(px, size, 51, 13, 51, 51, 1.1f, 0.5f);
        Line(px, size, 40, 51, 51, 51, 1.1f, 0.5f);

        // Five-point polyline.
        float[] xs = new float[] { 32f, 27f, 37f, 27f, 32f };
        float[] ys = new float[] { 5f, 18f, 31f, 44f, 59f };
        for (int i = 0; i < xs.Length - 1; i++)
            Line(px, size, xs[i], ys[i], xs[i + 1], ys[i + 1], 2.2f, 1f);

        fallback = new Texture2D(size, size, TextureFormat.RGBA32, false);
        fallback.SetPixels32(px);
        fallback.Apply();
        return fallback;
    }

    static void Line(Color32[] px, int size, float x0, float y0, float x1, float y1,
                     float halfW, float alpha)
    {
        var p0 = new Vector2(x0, y0);
        var d = new Vector2(x1, y1) - p0;
        float len2 = Mathf.Max(0.0001f, d.sqrMagnitude);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                var c = new Vector2(x + 0.5f, y + 0.5f);
                // Clamping t to the segment gives round ends, and the len2 floor prevents division
                // by zero on a zero-length segment.
                float t = Mathf.Clamp01(Vector2.Dot(c - p0, d) / len2);
                float dist = Vector2.Distance(c, p0 + d * t);
                // For example, halfW 2.2 at distance 2.5 gives coverage 0.2, scaled by alpha.
                Put(px, size, x, y, Mathf.Clamp01(halfW + 0.5f - dist) * alpha);
            }
    }

    static void Put(Color32[] px, int size, int x, int y, float a)
    {
        if (a <= 0f) return;
        int idx = y * size + x;
        byte o = (byte)Mathf.RoundToInt(Mathf.Max(px[idx].a / 255f, a) * 255f);
        px[idx] = new Color32(255, 255, 255, o);
    }
}
