using System;
using JalnoNor.LabFactory;

namespace JalnoNor.FeatherFactory
{
    /// <summary>
    /// The feather grid, dealt once from the settings: per lattice point jitter, size, twist,
    /// tone, id, body tone and hue. Odd rows are staggered by half a cell, and the row count
    /// is always even, so the pattern tiles seamlessly.
    /// </summary>
    public class FeatherLattice
    {
        public int R, C;
        public float[] jx, jy, scale, ang, ca, sa, tone, id;
        public float[] bend, tie;
        public float[] body;          // the body pattern's coat tone, per feather
        public float[] hue;           // per-feather hue offset

        public static FeatherLattice Build(LabSettings s)
        {
            var lat = new FeatherLattice();
            int size = s.Int("size");
            // At least two columns. For example, size 5 gives 5 columns and 6 rows.
            if (size < 2) size = 2;
            int C = size;
            int R = (C % 2 == 0) ? C : C + 1;   // rows must be even so the half-cell stagger tiles seamlessly
            int n = R * C;
            int seed = s.Int("seed");
            double irregular = s.Get("irregular");
            double hueSpread = s.Get("hueSpread"), hueDrift = s.Get("hueDrift");
            string body = s.Text("body"); double bodyAmt = s.Get("bodyAmt");

            lat.R = R; lat.C = C;
            lat.jx = new float[n]; lat.jy = new float[n]; lat.scale = new float[n]; lat.ang = new float[n];
            lat.ca = new float[n]; lat.sa = new float[n]; lat.tone = new float[n]; lat.id = new float[n];
            lat.bend = new float[n]; lat.tie = new float[n]; lat.body = new float[n]; lat.hue = new float[n];

            for (int r = 0; r < R; r++)
                for (int c = 0; c < C; c++)
                {
                    // The lattice is stored row by row. Every value is hashed from (row, column,
                    // seed, channel), so the same settings always build the same lattice.
                    int idx = r * C + c;
                    lat.jx[idx] = (float)((FeatherNoise.Hash(r, c, seed, 1) - 0.5) * 2 * irregular);
                    lat.jy[idx] = (float)((FeatherNoise.Hash(r, c, seed, 2) - 0.5) * 2 * irregular);
                    lat.scale[idx] = (float)(1.0 + (FeatherNoise.Hash(r, c, seed, 3) - 0.5) * 0.35 * irregular);
                    lat.ang[idx] = (float)((FeatherNoise.Hash(r, c, seed, 4) - 0.5) * 0.5 * irregular);
                    lat.ca[idx] = (float)Math.Cos(lat.ang[idx]); lat.sa[idx] = (float)Math.Sin(lat.ang[idx]);
                    lat.tone[idx] = (float)FeatherNoise.Hash(r, c, seed, 5);
                    lat.id[idx] = (float)FeatherNoise.Hash(r, c, seed, 6);
                    // About 80% of feathers bend one way and the rest the other, with a strength
                    // between 0.6 and 1.
                    lat.bend[idx] = (float)(((FeatherNoise.Hash(r, c, seed, 7) < 0.8 ? 1 : -1))
                        * (0.6 + 0.4 * FeatherNoise.Hash(r, c, seed, 8)));
                    lat.tie[idx] = (float)(FeatherNoise.Hash(r, c, seed, 9) * 0.03);
                    // Body tones are dealt per lattice point from the stagger-corrected cell centre.
                    double colc = (r % 2 == 1 ? 0.5 : 0.0);
                    double u = (c + colc + 0.5) / C, v = (r + 0.5) / R;
                    lat.body[idx] = (float)FeatherMarkings.Body(body, bodyAmt, r, c, R, C, u, v, seed);
                    // Per-feather scatter plus low-frequency periodic noise, so hue drift also
                    // wraps across tile edges.
                    lat.hue[idx] = (float)((FeatherNoise.Hash(r, c, seed, 10) - 0.5) * hueSpread
                        + (FeatherNoise.PeriodicFbm(u * 2, v * 2, 2, seed + 211) - 0.5) * 2 * hueDrift);
                }
            return lat;
        }
    }
}
