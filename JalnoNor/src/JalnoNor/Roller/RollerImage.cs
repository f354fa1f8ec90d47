using UnityEngine;

namespace JalnoNor.Roller
{
    /// A picture as the roller reads it, on the CPU.
    ///
    /// Everything the reel and the seam code need is this one picture, read out into memory
    /// together with its lightness, and kept small enough to be read quickly.
    public class RollerImage
    {
        public int width;
        public int height;
        public Color32[] px;     // the picture's own colours
        public float[] lum;      // how far along the dark-to-light scale each bit is, see-through bits as seen on the table

        public bool Valid => px != null && width > 0 && height > 0 && px.Length == width * height;

        /// Made smaller if it is larger than maxSide, by averaging the bits it keeps. A smaller
        /// picture is read far faster.
        public static RollerImage FromPixels(Color32[] src, int w, int h, int maxSide)
        {
            // Too little data for the stated size gives null rather than a half-read picture.
            if (src == null || w <= 0 || h <= 0 || src.Length < w * h) return null;

            // Each pass halves both sides until neither is above maxSide. 1000x600 with maxSide
            // 256 goes 500x300, 250x150.
            while (w > maxSide || h > maxSide)
            {
                // Halving stops once a side is 1, so a very thin picture may stay above maxSide.
                if (w < 2 || h < 2) break;
                // With an odd side the last row or column is dropped, as each new bit averages a
                // 2x2 block.
                int nw = w / 2, nh = h / 2;
                var small = new Color32[nw * nh];
                for (int y = 0; y < nh; y++)
                {
                    for (int x = 0; x < nw; x++)
                    {
                        Color32 a = src[(y * 2) * w + x * 2];
                        Color32 b = src[(y * 2) * w + x * 2 + 1];
                        Color32 c = src[(y * 2 + 1) * w + x * 2];
                        Color32 d = src[(y * 2 + 1) * w + x * 2 + 1];
                        // Colours are weighted by alpha, so hidden colours of see-through bits do not
                        // count; a block with no alpha at all weighs its four bits equally.
                        int sa = a.a + b.a + c.a + d.a;
                        int wa = sa == 0 ? 1 : a.a, wb = sa == 0 ? 1 : b.a;
                        int wc = sa == 0 ? 1 : c.a, wd = sa == 0 ? 1 : d.a;
                        int ws = wa + wb + wc + wd;
                        // Adding half the divisor before dividing rounds to nearest rather than down.
                        small[y * nw + x] = new Color32(
                            (byte)((a.r * wa + b.r * wb + c.r * wc + d.r * wd + ws / 2) / ws),
                            (byte)((a.g * wa + b.g * wb + c.g * wc + d.g * wd + ws / 2) / ws),
                            (byte)((a.b * wa + b.b * wb + c.b * wc + d.b * wd + ws / 2) / ws),
                            (byte)((sa + 2) / 4));
                    }
                }
                src = small; w = nw; h = nh;
            }

            var img = new RollerImage();
            img.width = w;
            img.height = h;
            img.px = src;
            img.lum = new float[w * h];

            for (int i = 0; i < w * h; i++)
            {
                Color32 c = src[i];
                float a = c.a / 255f;
                // A see-through bit counts as the table.
                float l = (0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b) / 255f;
                // Mixed over white by alpha: fully see-through gives 1, opaque gives the plain
                // lightness.
                img.lum[i] = l * a + (1f - a);
            }
            return img;
        }

        /// Lightness at a fraction of the way across and up, smoothed between bits.
        public float Lum(float x, float y)
        {
            // The half-bit shift puts fractions on bit centres; clamping holds samples past the
            // edges on the edge bits.
            float fx = Mathf.Clamp(x * width - 0.5f, 0f, width - 1f);
            float fy = Mathf.Clamp(y * height - 0.5f, 0f, height - 1f);
            int x0 = (int)fx, y0 = (int)fy;
            // On the last row or column the neighbour is the same bit, so the index stays in
            // range.
            int x1 = x0 + 1 < width ? x0 + 1 : x0;
            int y1 = y0 + 1 < height ? y0 + 1 : y0;
            float u = fx - x0, v = fy - y0;

            float top = lum[y0 * width + x0] * (1f - u) + lum[y0 * width + x1] * u;
            float bot = lum[y1 * width + x0] * (1f - u) + lum[y1 * width + x1] * u;
            return top * (1f - v) + bot * v;
        }

        /// The picture's own colour at a fraction of the way across and up, smoothed between
        /// bits. Bits that are not there are seen on the table, so a gap in the picture comes out
        /// light rather than as a hole.
        public Color32 ColorAt(float x, float y)
        {
            float fx = Mathf.Clamp(x * width - 0.5f, 0f, width - 1f);
            float fy = Mathf.Clamp(y * height - 0.5f, 0f, height - 1f);
            int x0 = (int)fx, y0 = (int)fy;
            int x1 = x0 + 1 < width ? x0 + 1 : x0;
            int y1 = y0 + 1 < height ? y0 + 1 : y0;
            float u = fx - x0, v = fy - y0;

            Color32 a = px[y0 * width + x0];
            Color32 b = px[y0 * width + x1];
            Color32 c = px[y1 * width + x0];
            Color32 d = px[y1 * width + x1];

            float r = ((a.r * a.a * (1f - u) + b.r * b.a * u) * (1f - v) + (c.r * c.a * (1f - u) + d.r * d.a * u) * v) / 255f;
            float g = ((a.g * a.a * (1f - u) + b.g * b.a * u) * (1f - v) + (c.g * c.a * (1f - u) + d.g * d.a * u) * v) / 255f;
            float bl = ((a.b * a.a * (1f - u) + b.b * b.a * u) * (1f - v) + (c.b * c.a * (1f - u) + d.b * d.a * u) * v) / 255f;
            // Alpha is blended the same way; the colour, already weighted by it, is laid over white.
            float al = ((a.a * (1f - u) + b.a * u) * (1f - v) + (c.a * (1f - u) + d.a * u) * v) / 255f;

            // Adding 0.5 rounds on the byte cast; the result is always opaque.
            return new Color32((byte)(r + 255f * (1f - al) + 0.5f),
                               (byte)(g + 255f * (1f - al) + 0.5f),
                               (byte)(bl + 255f * (1f - al) + 0.5f), 255);
        }
    }
}
