using UnityEngine;

/// <summary>
/// The Polytoria tool's dock icon: a simple white avatar figure (outlined head, solid torso,
/// outlined arms and legs) on transparency, generated in code. Drop a PNG at
/// Resources/Icons/polytoria.png to override with your own art.
/// </summary>
public static class PolytoriaDockIcon
{
    public const int Size = 64;
    static Texture2D cached;

    public static Texture2D Get()
    {
        // The Resources override is checked on every call; only the generated fallback is cached.
        Texture2D shipped = Resources.Load<Texture2D>("Icons/polytoria");
        if (shipped != null)
            return shipped;
        if (cached != null)
            return cached;
        cached = Draw();
        return cached;
    }

    // 64x64 in pixel coordinates (x right, y up, centers at +0.5): head outline at the top,
    // filled torso in the middle, arm outlines on both sides and leg outlines below.
    static Texture2D Draw()
    {
        Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        tex.name = "PolytoriaDockIcon";
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        Color[] px = new Color[Size * Size];
        // Transparent white, so bilinear filtering at the edges fades toward white, not black.
        Color clear = new Color(1f, 1f, 1f, 0f);
        for (int i = 0; i < px.Length; i++)
            px[i] = clear;
        for (int py = 0; py < Size; py++)
        {
            for (int pxx = 0; pxx < Size; pxx++)
            {
                float fx = pxx + 0.5f;
                float fy = py + 0.5f;
                // The head is a ring: the outer box minus an inset box, about three pixels of
                // stroke.
                float alpha = Outline(RoundRect(fx, fy, 23f, 41f, 45f, 61f, 5f),
                                      RoundRect(fx, fy, 26f, 38f, 48f, 58f, 3f));
                // The torso is the only filled shape.
                alpha = Mathf.Max(alpha, RoundRect(fx, fy, 20f, 44f, 22f, 42f, 2f));

                alpha = Mathf.Max(alpha, Outline(RoundRect(fx, fy, 9f, 17f, 21f, 42f, 2f),
                                                 RoundRect(fx, fy, 12f, 14f, 24f, 39f, 1f)));
                alpha = Mathf.Max(alpha, Outline(RoundRect(fx, fy, 47f, 55f, 21f, 42f, 2f),
                                                 RoundRect(fx, fy, 50f, 52f, 24f, 39f, 1f)));

                alpha = Mathf.Max(alpha, Outline(RoundRect(fx, fy, 20f, 30.5f, 2f, 19f, 2f),
                                                 RoundRect(fx, fy, 23f, 27.5f, 5f, 16f, 1f)));
                alpha = Mathf.Max(alpha, Outline(RoundRect(fx, fy, 33.5f, 44f, 2f, 19f, 2f),
                                                 RoundRect(fx, fy, 36.5f, 41f, 5f, 16f, 1f)));
                if (alpha > 0f)
                    px[py * Size + pxx] = new Color(1f, 1f, 1f, alpha);
            }
        }
        tex.SetPixels(px);
        tex.Apply(false);
        return tex;
    }

    static float Outline(float outer, float inner)
    {
        // Clamped, so overlapping or inverted coverage never goes outside 0..1.
        return Mathf.Clamp01(outer - inner);
    }

    /// <summary>Antialiased signed-distance coverage of one rounded box (0..1, no stroke).</summary>
    static float RoundRect(float fx, float fy, float x0, float x1, float y0, float y1, float r)
    {
        float cx = (x0 + x1) * 0.5f;
        float cy = (y0 + y1) * 0.5f;
        // hx and hy are the half-extents less the corner radius. Example: 20..44 with r 2 gives
        // centre 32 and hx 10.
        float hx = (x1 - x0) * 0.5f - r;
        float hy = (y1 - y0) * 0.5f - r;
        float qx = Mathf.Max(Mathf.Abs(fx - cx) - hx, 0f);
        float qy = Mathf.Max(Mathf.Abs(fy - cy) - hy, 0f);
        float d = Mathf.Sqrt(qx * qx + qy * qy) - r;
        // d is the signed distance to the edge, so coverage ramps over one pixel: 0.5 exactly on
        // the edge, 1 half a pixel inside.
        return Mathf.Clamp01(0.5f - d);
    }
}
