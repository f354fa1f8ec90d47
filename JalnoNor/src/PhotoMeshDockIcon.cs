/*
 * Supplies the 64x64 PhotoMesh dock icon: a texture from Resources when one exists, otherwise a
 * white-on-transparent picture drawn once and cached. The drawing is an antialiased frame ring
 * with a hill silhouette inside it and a small disc.
 */
using UnityEngine;

public static class PhotoMeshDockIcon
{
    public const int Size = 64;

    static Texture2D cached;

    public static Texture2D Get()
    {
        // Resources is checked on every call, before the cache, so a bundled icon always wins over
        // the drawn one.
        Texture2D fromResources = Resources.Load<Texture2D>("Icons/photomesh");
        if (fromResources != null)
        {
            return fromResources;
        }

        if (cached != null)
        {
            return cached;
        }

        cached = Draw();
        return cached;
    }

    static Texture2D Draw()
    {
        Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        tex.name = "PhotoMeshDockIcon";
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;

        Color[] pixels = new Color[Size * Size];
        // Transparent white, so bilinear filtering at shape edges fades to clear white rather than
        // to a dark fringe.
        Color clear = new Color(1f, 1f, 1f, 0f);
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = clear;
        }

        float x0 = 8f;
        float x1 = 56f;
        float y0 = 12f;
        float y1 = 52f;
        float m = 4f;

        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                // Sampling at pixel centres keeps the one-pixel edge ramps symmetric.
                float u = x + 0.5f;
                float v = y + 0.5f;
                float frame = RectMask(u, v, x0, x1, y0, y1);
                // The outer rectangle minus one inset by m leaves a 4-pixel ring.
                float hole = RectMask(u, v, x0 + m, x1 - m, y0 + m, y1 - m);
                float coverage = Mathf.Clamp01(frame - hole);

                if (u > x0 + m && u < x1 - m)
                {
                    float t = (u - x0) / (x1 - x0);
                    // Two triangular bumps over a base of 6: at t = 0.38 the first adds 18 and the
                    // second is 0 because |0.38 - 0.72| x 5 = 1.7, so top = 12 + 4 + 24 = 40.
                    float hills = 6f + 18f * Mathf.Max(0f, 1f - Mathf.Abs(t - 0.38f) * 4f)
                        + 11f * Mathf.Max(0f, 1f - Mathf.Abs(t - 0.72f) * 5f);
                    float top = y0 + m + hills;
                    float below = Mathf.Clamp01(top + 0.5f - v) * (v > y0 ? 1f : 0f);
                    coverage = Mathf.Max(coverage, below);
                }

                float dist = Vector2.Distance(new Vector2(u, v), new Vector2(45f, 42f));
                // A disc of radius about 4.5 centred at (45, 42), with a one-pixel soft edge.
                coverage = Mathf.Max(coverage, Mathf.Clamp01(4.5f - dist));

                if (coverage > 0f)
                {
                    pixels[y * Size + x] = new Color(1f, 1f, 1f, coverage);
                }
            }
        }

        tex.SetPixels(pixels);
        tex.Apply(false);
        return tex;
    }

    static float RectMask(float fx, float fy, float x0, float x1, float y0, float y1)
    {
        // Each side ramps over one pixel: a pixel centre exactly on x0 gives 0.5 and one a pixel
        // further inside gives 1.
        float sx = Mathf.Min(Mathf.Clamp01(fx - x0 + 0.5f), Mathf.Clamp01(x1 - fx + 0.5f));
        float sy = Mathf.Min(Mathf.Clamp01(fy - y0 + 0.5f), Mathf.Clamp01(y1 - fy + 0.5f));
        return Mathf.Min(sx, sy);
    }
}
