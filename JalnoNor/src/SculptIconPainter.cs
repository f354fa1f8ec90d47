using UnityEngine;

/// <summary>
/// Draws the white 64px fallback icons of the sculpt tools into a Color32[64*64] buffer
/// (row y*64+x, texture orientation): anti-aliased round-capped strokes and discs, where
/// overlapping shapes keep the stronger coverage. Finish turns the buffer into a texture.
/// </summary>
public static class SculptIconPainter
{
    public const int Size = 64;

    /// <summary>A stroke of radius r from (ax, ay) to (bx, by).</summary>
    public static void Line(Color32[] px, float ax, float ay, float bx, float by, float r)
    {
        int x0 = Mathf.FloorToInt(Mathf.Min(ax, bx) - r - 1), x1 = Mathf.CeilToInt(Mathf.Max(ax, bx) + r + 1);
        int y0 = Mathf.FloorToInt(Mathf.Min(ay, by) - r - 1), y1 = Mathf.CeilToInt(Mathf.Max(ay, by) + r + 1);
        float dx = bx - ax, dy = by - ay, len2 = dx * dx + dy * dy;
        for (int y = Mathf.Max(0, y0); y <= Mathf.Min(Size - 1, y1); y++)
            for (int x = Mathf.Max(0, x0); x <= Mathf.Min(Size - 1, x1); x++)
            {
                float t = len2 > 0f ? Mathf.Clamp01(((x - ax) * dx + (y - ay) * dy) / len2) : 0f;
                float ex = x - (ax + dx * t), ey = y - (ay + dy * t);
                Cover(px, x, y, r + 0.5f - Mathf.Sqrt(ex * ex + ey * ey));
            }
    }

    /// <summary>A polyline through (xs[i], ys[i]) with stroke radius r.</summary>
    public static void Poly(Color32[] px, float[] xs, float[] ys, float r)
    {
        int n = Mathf.Min(xs.Length, ys.Length);
        for (int i = 0; i + 1 < n; i++)
            Line(px, xs[i], ys[i], xs[i + 1], ys[i + 1], r);
    }

    /// <summary>A filled disc of radius r centred on (cx, cy).</summary>
    public static void Disc(Color32[] px, float cx, float cy, float r)
    {
        Line(px, cx, cy, cx, cy, r);
    }

    /// <summary>The buffer as a 64x64 RGBA32 texture, clamped and bilinear.</summary>
    public static Texture2D Finish(Color32[] px)
    {
        var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    // coverage in [0,1] from the signed distance inside the edge
    static void Cover(Color32[] px, int x, int y, float inside)
    {
        if (inside <= 0f) return;
        byte a = (byte)Mathf.RoundToInt(Mathf.Clamp01(inside) * 255f);
        int i = y * Size + x;
        if (a > px[i].a) px[i] = new Color32(255, 255, 255, a);
    }
}
