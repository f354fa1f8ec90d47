// Hashing, easing and periodic value-noise helpers of the Scale Factory.

using System;

namespace JalnoNor.ScaleFactory
{
    /// <summary>
    /// Integer hashes (deterministic per seed), smoothstep, and value-noise fBm in 2D (wrapping
    /// at a period, so tiles repeat) and 3D (for on-model detail). Noise values lie in [0,1].
    /// </summary>
    public static class ScaleNoise
    {
        static uint Mix(uint h)
        {
            h ^= h >> 16;
            h *= 0x7FEB352Du;
            h ^= h >> 15;
            h *= 0x846CA68Bu;
            h ^= h >> 16;
            return h;
        }

        public static uint Hash(uint a, int b)
        {
            return Mix(a ^ Mix((uint)b + 0x9E3779B9u));
        }

        public static uint Hash(int x, int y, int z, uint seed)
        {
            uint h = Mix(seed + 0x632BE5ABu);
            h = Mix(h ^ (uint)x * 0x85EBCA6Bu);
            h = Mix(h ^ (uint)y * 0xC2B2AE35u);
            h = Mix(h ^ (uint)z * 0x27D4EB2Fu);
            return h;
        }

        /// <summary>A hash as a double in [0,1).</summary>
        public static double To01(uint h)
        {
            return h / 4294967296.0;
        }

        /// <summary>Non-negative remainder.</summary>
        public static int Mod(int a, int m)
        {
            int r = a % m;
            return r < 0 ? r + m : r;
        }

        public static double Clamp01(double v)
        {
            return v < 0 ? 0 : (v > 1 ? 1 : v);
        }

        public static double Smoothstep(double e0, double e1, double x)
        {
            if (e1 == e0) return x < e0 ? 0 : 1;
            double t = Clamp01((x - e0) / (e1 - e0));
            return t * t * (3 - 2 * t);
        }

        static double Fade(double t)
        {
            return t * t * (3 - 2 * t);
        }

        /// <summary>Value noise at (x, y), lattice wrapping every px by py cells.</summary>
        static double Value2(double x, double y, int px, int py, uint seed)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = Fade(x - x0), fy = Fade(y - y0);
            int xa = Mod(x0, px), xb = Mod(x0 + 1, px), ya = Mod(y0, py), yb = Mod(y0 + 1, py);
            double a = To01(Hash(xa, ya, 0, seed)), b = To01(Hash(xb, ya, 0, seed));
            double c = To01(Hash(xa, yb, 0, seed)), d = To01(Hash(xb, yb, 0, seed));
            double top = a + (b - a) * fx, bottom = c + (d - c) * fx;
            return top + (bottom - top) * fy;
        }

        static double Value3(double x, double y, double z, uint seed)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y), z0 = (int)Math.Floor(z);
            double fx = Fade(x - x0), fy = Fade(y - y0), fz = Fade(z - z0);
            double v = 0;
            for (int k = 0; k < 2; k++)
                for (int j = 0; j < 2; j++)
                    for (int i = 0; i < 2; i++)
                    {
                        double w = (i == 0 ? 1 - fx : fx) * (j == 0 ? 1 - fy : fy) * (k == 0 ? 1 - fz : fz);
                        v += w * To01(Hash(x0 + i, y0 + j, z0 + k, seed));
                    }
            return v;
        }

        /// <summary>Periodic fBm: period cells square, each octave doubling frequency and halving weight.</summary>
        public static double FbmP(double x, double y, int period, int octaves, uint seed)
        {
            return FbmP2(x, y, period, period, octaves, seed);
        }

        /// <summary>Periodic fBm with separate periods across (periodX) and down (periodY).</summary>
        public static double FbmP2(double x, double y, int periodX, int periodY, int octaves, uint seed)
        {
            double sum = 0, amp = 1, norm = 0;
            int f = 1;
            for (int o = 0; o < Math.Max(1, octaves); o++)
            {
                sum += amp * Value2(x * f, y * f, Math.Max(1, periodX * f), Math.Max(1, periodY * f), Hash(seed, o));
                norm += amp;
                amp *= 0.5;
                f *= 2;
            }
            return sum / norm;
        }

        /// <summary>3D fBm, not periodic.</summary>
        public static double Fbm3(double x, double y, double z, int octaves, uint seed)
        {
            double sum = 0, amp = 1, norm = 0, f = 1;
            for (int o = 0; o < Math.Max(1, octaves); o++)
            {
                sum += amp * Value3(x * f, y * f, z * f, Hash(seed, o));
                norm += amp;
                amp *= 0.5;
                f *= 2;
            }
            return sum / norm;
        }
    }
}
