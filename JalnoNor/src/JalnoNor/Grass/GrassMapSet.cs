using UnityEngine;

namespace JalnoNor.Grass
{
    /// <summary>
    /// Alpha-test maths for grass cards: how much of a card survives the cutoff at each mip level,
    /// which is how thin a card looks at a distance.
    /// </summary>
    public static class GrassMapSet
    {
        public static byte[] AlphaOf(Color32[] pixels)
        {
            byte[] a = new byte[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) a[i] = pixels[i].a;
            return a;
        }

        /// <summary>Share of texels whose alpha is at or above the cutoff (0..1).</summary>
        public static float Coverage(byte[] alpha, float cutoff)
        {
            if (alpha == null || alpha.Length == 0) return 0f;
            int threshold = Mathf.CeilToInt(Mathf.Clamp01(cutoff) * 255f);
            int kept = 0;
            for (int i = 0; i < alpha.Length; i++) if (alpha[i] >= threshold) kept++;
            return (float)kept / alpha.Length;
        }

        /// <summary>One box-filtered mip step (2x2 average); w and h become the new size, never below 1.</summary>
        public static byte[] MipAlpha(byte[] alpha, ref int w, ref int h)
        {
            int nw = Mathf.Max(1, w / 2), nh = Mathf.Max(1, h / 2);
            byte[] next = new byte[nw * nh];
            for (int y = 0; y < nh; y++)
            {
                for (int x = 0; x < nw; x++)
                {
                    int sum = 0, n = 0;
                    for (int dy = 0; dy < 2; dy++)
                        for (int dx = 0; dx < 2; dx++)
                        {
                            int sx = Mathf.Min(w - 1, x * 2 + dx), sy = Mathf.Min(h - 1, y * 2 + dy);
                            sum += alpha[sy * w + sx];
                            n++;
                        }
                    next[y * nw + x] = (byte)((sum + n / 2) / n);
                }
            }
            w = nw;
            h = nh;
            return next;
        }

        /// <summary>
        /// The card as the engine's alpha test shows it after mipLevel mip steps: colour box-filtered,
        /// alpha cut to fully opaque or fully clear at the cutoff. Returned at the mip's size.
        /// </summary>
        public static Texture2D CutoutThumbnail(Color32[] pixels, int width, int height, float cutoff, int mipLevel)
        {
            Color32[] px = pixels;
            int w = width, h = height;
            for (int m = 0; m < mipLevel && (w > 1 || h > 1); m++)
            {
                int nw = Mathf.Max(1, w / 2), nh = Mathf.Max(1, h / 2);
                Color32[] next = new Color32[nw * nh];
                for (int y = 0; y < nh; y++)
                {
                    for (int x = 0; x < nw; x++)
                    {
                        int r = 0, g = 0, b = 0, a = 0;
                        for (int dy = 0; dy < 2; dy++)
                            for (int dx = 0; dx < 2; dx++)
                            {
                                Color32 c = px[Mathf.Min(h - 1, y * 2 + dy) * w + Mathf.Min(w - 1, x * 2 + dx)];
                                r += c.r; g += c.g; b += c.b; a += c.a;
                            }
                        next[y * nw + x] = new Color32((byte)(r / 4), (byte)(g / 4), (byte)(b / 4), (byte)(a / 4));
                    }
                }
                px = next;
                w = nw;
                h = nh;
            }
            int threshold = Mathf.CeilToInt(Mathf.Clamp01(cutoff) * 255f);
            Color32[] outPx = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                outPx[i] = new Color32(c.r, c.g, c.b, c.a >= threshold ? (byte)255 : (byte)0);
            }
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            t.SetPixels32(outPx);
            t.Apply(false);
            return t;
        }
    }
}
