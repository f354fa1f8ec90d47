// Resizing of the photo pipeline's images.
using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Shrinking averages every source pixel a target pixel covers (box filter, no aliasing);
    /// growing interpolates bilinearly between pixel centres.
    /// </summary>
    public static class PhotoResample
    {
        /// <summary>The largest power of two not above n (1 for n below 2).</summary>
        public static int PotFloor(int n)
        {
            // Doubles while doubling can't pass n. For n = 1000, p stops at 512; for n = 1024, it
            // reaches 1024; for n = 0 or a negative n, it stays 1.
            int p = 1;
            while (p <= n / 2) p *= 2;
            return p;
        }

        public static PhotoImageRGBA ResizeRGBA(PhotoImageRGBA src, int nw, int nh)
        {
            PhotoImageRGBA o = new PhotoImageRGBA(nw, nh);
            Resize(src.data, src.w, src.h, 4, o.data, nw, nh);
            return o;
        }

        public static PhotoImageGray ResizeGray(PhotoImageGray src, int nw, int nh)
        {
            // The gray copy keeps the source's wrap flag.
            PhotoImageGray o = new PhotoImageGray(nw, nh) { wrap = src.wrap };
            Resize(src.data, src.w, src.h, 1, o.data, nw, nh);
            return o;
        }

        private static void Resize(float[] s, int w, int h, int ch, float[] d, int nw, int nh)
        {
            // Equal sizes are copied straight across, with no filtering.
            if (nw == w && nh == h)
            {
                Array.Copy(s, d, s.Length);
                return;
            }
            // Source pixels per target pixel on each axis; a value above 1 means that axis
            // shrinks.
            double sx = (double)w / nw, sy = (double)h / nh;
            for (int y = 0; y < nh; y++)
            {
                for (int x = 0; x < nw; x++)
                {
                    int o = (y * nw + x) * ch;
                    // The box path is taken if either axis shrinks, even when the other axis
                    // grows.
                    if (sx > 1.0 || sy > 1.0)
                    {
                        // For w = 1000 and nw = 256 (sx ≈ 3.906): x = 0 spans 0..4, and x = 1
                        // spans 3..8, so neighbouring boxes may share a column. The Max(x0 + 1,
                        // ...) keeps every box at least one pixel wide on a growing axis.
                        int x0 = (int)(x * sx), x1 = Math.Max(x0 + 1, Math.Min(w, (int)Math.Ceiling((x + 1) * sx)));
                        int y0 = (int)(y * sy), y1 = Math.Max(y0 + 1, Math.Min(h, (int)Math.Ceiling((y + 1) * sy)));
                        // One over the box area, so the sum below becomes an average.
                        float inv = 1f / ((x1 - x0) * (y1 - y0));
                        for (int c = 0; c < ch; c++)
                        {
                            float sum = 0f;
                            for (int yy = y0; yy < y1; yy++)
                                for (int xx = x0; xx < x1; xx++) sum += s[(yy * w + xx) * ch + c];
                            d[o + c] = sum * inv;
                        }
                    }
                    else
                    {
                        // Maps pixel centres to pixel centres. Growing 100 to 200 (sx = 0.5) puts
                        // x = 0 at -0.25, which Bilinear clamps to 0.
                        float fx = (float)((x + 0.5) * sx - 0.5), fy = (float)((y + 0.5) * sy - 0.5);
                        for (int c = 0; c < ch; c++) d[o + c] = Bilinear(s, w, h, ch, c, fx, fy);
                    }
                }
            }
        }

        /// <summary>Bilinear read at a pixel-centre position, clamped at the edges.</summary>
        public static float Bilinear(float[] s, int w, int h, int ch, int c, float fx, float fy)
        {
            // Positions are clamped, so reads past an edge repeat the edge pixel; they never wrap
            // around.
            fx = Math.Max(0f, Math.Min(w - 1, fx));
            fy = Math.Max(0f, Math.Min(h - 1, fy));
            int x0 = (int)fx, y0 = (int)fy;
            // On the last row or column the second neighbour is the same pixel, so interpolation
            // there returns that pixel.
            int x1 = Math.Min(w - 1, x0 + 1), y1 = Math.Min(h - 1, y0 + 1);
            float tx = fx - x0, ty = fy - y0;
            float a = s[(y0 * w + x0) * ch + c] + (s[(y0 * w + x1) * ch + c] - s[(y0 * w + x0) * ch + c]) * tx;
            float b = s[(y1 * w + x0) * ch + c] + (s[(y1 * w + x1) * ch + c] - s[(y1 * w + x0) * ch + c]) * tx;
            return a + (b - a) * ty;
        }
    }
}
