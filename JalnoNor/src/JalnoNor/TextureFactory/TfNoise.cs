// Tileable noise fields for the Texture Factory.

using System;

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// Value noise on a lattice that wraps at the image edges, its fractal sums and a
    /// domain-warped variant. Every field is row-major, top row first, and repeats seamlessly.
    /// </summary>
    public static class TfNoise
    {
        /// <summary>Hash of a lattice point to [0,1).</summary>
        static double Lattice(int x, int y, uint seed)
        {
            uint h = seed ^ 0x9E3779B9u;
            h ^= (uint)x * 0x85EBCA6Bu;
            h = (h << 13) | (h >> 19);
            h ^= (uint)y * 0xC2B2AE35u;
            h ^= h >> 16;
            h *= 0x7FEB352Du;
            h ^= h >> 15;
            h *= 0x846CA68Bu;
            h ^= h >> 16;
            return h / 4294967296.0;
        }

        static double Fade(double t)
        {
            return t * t * (3 - 2 * t);
        }

        static int Mod(int a, int m)
        {
            int r = a % m;
            return r < 0 ? r + m : r;
        }

        /// <summary>Periodic value noise at (u, v) in image units (0..1 wraps), gx by gy cells.</summary>
        static double Sample(double u, double v, int gx, int gy, uint seed)
        {
            double x = u * gx, y = v * gy;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = Fade(x - x0), fy = Fade(y - y0);
            int xa = Mod(x0, gx), xb = Mod(x0 + 1, gx), ya = Mod(y0, gy), yb = Mod(y0 + 1, gy);
            double a = Lattice(xa, ya, seed), b = Lattice(xb, ya, seed);
            double c = Lattice(xa, yb, seed), d = Lattice(xb, yb, seed);
            double top = a + (b - a) * fx, bottom = c + (d - c) * fx;
            return top + (bottom - top) * fy;
        }

        /// <summary>Cells down the image for grid cells across, keeping cells near square.</summary>
        static int RowsFor(int width, int height, int grid)
        {
            return Math.Max(1, (int)Math.Round(grid * (double)height / Math.Max(1, width)));
        }

        static double FbmAt(double u, double v, int width, int height, TfFbmOptions o)
        {
            double sum = 0, amp = 1, norm = 0, grid = Math.Max(1, o.baseGrid);
            for (int k = 0; k < Math.Max(1, o.octaves); k++)
            {
                int g = Math.Max(1, (int)Math.Round(grid));
                sum += amp * Sample(u, v, g, RowsFor(width, height, g), o.seed + (uint)k * 1013u);
                norm += amp;
                amp *= o.gain;
                grid *= o.lacunarity;
            }
            return norm > 0 ? sum / norm : 0;
        }

        public static float[] ValueNoise(int width, int height, int grid, uint seed)
        {
            var f = new float[width * height];
            int gx = Math.Max(1, grid), gy = RowsFor(width, height, gx);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    f[y * width + x] = (float)Sample((x + 0.5) / width, (y + 0.5) / height, gx, gy, seed);
            return f;
        }

        /// <summary>A periodic 1D value-noise curve of length n over grid cells.</summary>
        public static float[] ValueNoise1D(int n, int grid, uint seed)
        {
            var f = new float[n];
            int g = Math.Max(1, grid);
            for (int i = 0; i < n; i++)
                f[i] = (float)Sample((i + 0.5) / n, 0, g, 1, seed);
            return f;
        }

        public static float[] Fbm(int width, int height, TfFbmOptions o)
        {
            var f = new float[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    f[y * width + x] = (float)FbmAt((x + 0.5) / width, (y + 0.5) / height, width, height, o);
            return f;
        }

        /// <summary>
        /// fBm sampled at coordinates pushed by two low-frequency noises of warpGrid cells, up
        /// to warpAmp of the image size; the push is periodic, so the field still tiles.
        /// </summary>
        public static float[] WarpedFbm(int width, int height, TfFbmOptions o)
        {
            var f = new float[width * height];
            int gx = Math.Max(1, o.warpGrid), gy = RowsFor(width, height, gx);
            uint sx = o.seed ^ 0xA511E9B3u, sy = o.seed ^ 0x63D83595u;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    double u = (x + 0.5) / width, v = (y + 0.5) / height;
                    double du = (Sample(u, v, gx, gy, sx) - 0.5) * 2 * o.warpAmp;
                    double dv = (Sample(u, v, gx, gy, sy) - 0.5) * 2 * o.warpAmp;
                    f[y * width + x] = (float)FbmAt(u + du, v + dv, width, height, o);
                }
            return f;
        }

        /// <summary>Independent uniform values in [0,1), one a pixel.</summary>
        public static float[] WhiteNoise(int width, int height, uint seed)
        {
            var rng = TfPrng.MakeRng(seed);
            var f = new float[width * height];
            for (int i = 0; i < f.Length; i++)
                f[i] = (float)rng.Next();
            return f;
        }

        /// <summary>Bilinear sample of a field at pixel coordinates, wrapping at the edges.</summary>
        public static double SampleWrapped(float[] f, int width, int height, double x, double y)
        {
            x -= 0.5;
            y -= 0.5;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = x - x0, fy = y - y0;
            int xa = Mod(x0, width), xb = Mod(x0 + 1, width), ya = Mod(y0, height), yb = Mod(y0 + 1, height);
            double top = f[ya * width + xa] * (1 - fx) + f[ya * width + xb] * fx;
            double bottom = f[yb * width + xa] * (1 - fx) + f[yb * width + xb] * fx;
            return top * (1 - fy) + bottom * fy;
        }
    }
}
