// A greyscale picture (0 = dark, 1 = bright) sampled by uv, wrapping around in u as an ornament's body does.

using UnityEngine;

namespace JalnoNor.Ornament
{
    /// <summary>
    /// values is row-major, with pixel (x, y) at y * width + x, and should hold width * height
    /// entries.
    /// </summary>
    public class OrnamentLuminance
    {
        public readonly int width;
        public readonly int height;
        public readonly float[] values;

        public OrnamentLuminance(int width, int height, float[] values)
        {
            this.width = width;
            this.height = height;
            this.values = values;
        }

        // A copy smoothed by the given number of 3x3 box passes (wrapping in u, clamped in v).
        public OrnamentLuminance Blurred(int passes)
        {
            // Works on a clone so this picture is left untouched; zero passes returns an unblurred
            // copy.
            float[] src = (float[])values.Clone();
            float[] dst = new float[src.Length];
            for (int p = 0; p < passes; p++)
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        float sum = 0f;
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            // Rows above the top or below the bottom reuse the edge row.
                            int yy = Mathf.Clamp(y + dy, 0, height - 1);
                            for (int dx = -1; dx <= 1; dx++)
                            {
                                // Wraps columns both ways: with width 64, x 0 and dx -1 give ((-1
                                // % 64) + 64) % 64 = 63.
                                int xx = ((x + dx) % width + width) % width;
                                sum += src[yy * width + xx];
                            }
                        }
                        dst[y * width + x] = sum / 9f;
                    }
                }
                // Swaps the buffers so src holds the latest pass; the old src is fully overwritten
                // in the next pass.
                float[] t = src; src = dst; dst = t;
            }
            return new OrnamentLuminance(width, height, src);
        }

        // Bilinear brightness at (u, v), pixel centres at (i + 0.5) / size.
        public float Sample(float u, float v)
        {
            // An empty picture reads as mid-grey.
            if (width <= 0 || height <= 0 || values == null) return 0.5f;
            // Only u's fractional part is kept, so u 1.25 samples like 0.25; with width 4, u 0.125
            // gives fx 0, exactly the first pixel centre.
            float fx = (u - Mathf.Floor(u)) * width - 0.5f;
            float fy = Mathf.Clamp01(v) * height - 0.5f;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            // xb wraps to column 0 after the last column, so samples near u = 1 blend the last and
            // first columns.
            int xa = (x0 % width + width) % width, xb = (xa + 1) % width;
            int ya = Mathf.Clamp(y0, 0, height - 1), yb = Mathf.Clamp(y0 + 1, 0, height - 1);
            float top = Mathf.Lerp(values[ya * width + xa], values[ya * width + xb], tx);
            float bottom = Mathf.Lerp(values[yb * width + xa], values[yb * width + xb], tx);
            return Mathf.Lerp(top, bottom, ty);
        }
    }
}
