using System;

namespace JalnoNor.FurFactory
{
    /// <summary>
    /// A tangent-space normal map being drawn by fur strands (and optionally a height map beside it).
    /// Every texel starts flat (0, 0, 1); each strand blends its rounded cross-section's normal in by
    /// its coverage, so later strands lie over earlier ones.
    /// </summary>
    public class FurNormalField
    {
        public readonly int width;
        public readonly int height;
        public readonly double[] x;
        public readonly double[] y;
        public readonly double[] z;
        /// <summary>Strand height per texel (0..1); null until AllocateHeight.</summary>
        public float[] h;

        public FurNormalField(int width, int height)
        {
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
            int n = this.width * this.height;
            x = new double[n];
            y = new double[n];
            z = new double[n];
            for (int i = 0; i < n; i++) z[i] = 1.0;
        }

        public void AllocateHeight()
        {
            if (h == null) h = new float[width * height];
        }

        public void Blend(int i, double nx, double ny, double nz, double cov)
        {
            x[i] += (nx - x[i]) * cov;
            y[i] += (ny - y[i]) * cov;
            z[i] += (nz - z[i]) * cov;
        }

        public void BlendHeight(int i, double value, double cov)
        {
            if (h == null) return;
            h[i] = (float)(h[i] + (value - h[i]) * cov);
        }

        /// <summary>Texel i's unit normal with its bend scaled by strength (0 is flat, 1 as drawn).</summary>
        public void Get(int i, double strength, out double tx, out double ty, out double tz)
        {
            tx = x[i] * strength;
            ty = y[i] * strength;
            tz = Math.Max(0.05, z[i]);
            double len = Math.Sqrt(tx * tx + ty * ty + tz * tz);
            tx /= len;
            ty /= len;
            tz /= len;
        }

        /// <summary>
        /// The normal at offset (dx, dy) from a strand running along (u, v) with half-width ext, t of
        /// the way from root (0) to tip (1). Across the strand it bends like a cylinder's side by
        /// nRound; toward the root it leans back against the strand by nLift, where hair rises off the skin.
        /// </summary>
        public static void StrandNormal(double u, double v, double dx, double dy, double ext, double t,
            double nRound, double nLift, out double nx, out double ny, out double nz)
        {
            double s = Across(u, v, dx, dy, ext);
            double lift = nLift * (1.0 - Clamp01(t));
            nx = -v * s * nRound - u * lift;
            ny = u * s * nRound - v * lift;
            nz = Math.Sqrt(Math.Max(0.0025, 1.0 - s * s));
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            nx /= len;
            ny /= len;
            nz /= len;
        }

        /// <summary>
        /// The strand's height at that point (0..1): its round cross-section, highest at the root
        /// where it rises off the skin and half as high at the tip.
        /// </summary>
        public static double StrandHeight(double u, double v, double dx, double dy, double ext, double t)
        {
            double s = Across(u, v, dx, dy, ext);
            return Math.Sqrt(Math.Max(0.0, 1.0 - s * s)) * (1.0 - 0.5 * Clamp01(t));
        }

        private static double Across(double u, double v, double dx, double dy, double ext)
        {
            double s = ext > 1e-9 ? (dy * u - dx * v) / ext : 0.0;
            return s < -1.0 ? -1.0 : s > 1.0 ? 1.0 : s;
        }

        private static double Clamp01(double t)
        {
            return t < 0.0 ? 0.0 : t > 1.0 ? 1.0 : t;
        }
    }
}
