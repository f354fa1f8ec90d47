/*
 * Provides the 3D counterpart of ScaleDetail's tile detail, used for points sampled on a model.
 * Build fixes the frequencies, seeds and body-frame vectors from the style, the knobs and a width
 * w. Apply samples pebble fbm in world space and fold fbm in the frame, passes both to
 * ScaleDetail.Apply, then adds a 3D cellular lump through ScaleDetail.ApplyLump. Lump uses the
 * same soft-minimum edge formula as ScaleDetail.TileLump but over a non-repeating 3x3x3 cell
 * search.
 */
using System;
using UnityEngine;

namespace JalnoNor.ScaleFactory
{

    public class ScaleDetailField
    {

        public Vector3 axis = Vector3.forward, up = Vector3.up, side = Vector3.right;
        public double pebbleAmt, pebbleFreq, folds, foldFreq;
        public uint pebbleSeed, foldSeed;

        public uint lumpSeed;

        /// <summary>
        /// lumpInv is one over the lump cell size (w * macroSize, with macroSize at least 1).
        /// lumpInvSq multiplies the axis coordinate by 1 / macroSquash, capped at 20 by the 0.05
        /// floor.
        /// </summary>
        public double lumpAmt, lumpInv, lumpInvSq;

        /// <summary>
        /// Only a macroSquash below 0.999 measures lumps in the frame; otherwise raw world x, y and
        /// z are used.
        /// </summary>
        public bool lumpFrame;

        public ScaleStyle style;

        /// <summary>
        /// True when at least one of the three stages would change h or shade.
        /// </summary>
        public bool Any => pebbleAmt > 0.0 || folds > 0.0 || lumpAmt > 0.0;

        public static ScaleDetailField Build(ScaleStyle st, ScaleKnobs k, double w,
                                             ScaleBodyFrame frame, uint seed)
        {
            var f = new ScaleDetailField();
            f.pebbleAmt  = ScaleDetail.PebbleAmount(st, k);
            // Pebble noise frequency per world unit is pebbleSize / w.
            f.pebbleFreq = st.pebbleSize / Math.Max(1e-9, w);
            f.folds      = k.folds < 0 ? 0 : (k.folds > 1 ? 1 : k.folds);

            // Without a frame, a tile is taken as 15w, so w 0.1 gives tile 1.5 and fold frequency
            // 2 / 1.5 ≈ 1.33.
            double tile  = frame != null ? frame.tileWorld : (w * 15.0);
            f.foldFreq   = 2.0 / Math.Max(1e-9, tile);
            if (frame != null)
            {
                f.axis = frame.axis; f.up = frame.up; f.side = frame.side;
            }

            // Separate salts give pebbles, folds and lumps unrelated noise from one seed.
            f.pebbleSeed = ScaleNoise.Hash(seed, 301);
            f.foldSeed   = ScaleNoise.Hash(seed, 302);

            f.style      = st;
            f.lumpAmt    = ScaleDetail.MacroAmount(st, k);
            f.lumpInv    = 1.0 / Math.Max(1e-9, w * Math.Max(1.0, st.macroSize));
            f.lumpInvSq  = 1.0 / Math.Max(0.05, st.macroSquash);
            f.lumpFrame  = st.macroSquash < 0.999;
            f.lumpSeed   = ScaleNoise.Hash(seed, 303);
            return f;
        }

        public void Apply(double x, double y, double z, bool skin, ref double h, ref double shade)
        {
            double macro;
            // Overload for callers that do not need the lump height on its own.
            Apply(x, y, z, skin, ref h, ref shade, out macro);
        }

        public void Apply(double x, double y, double z, bool skin,
                          ref double h, ref double shade, out double macroH)
        {
            macroH = 0.0;
            // The defaults matter only when a stage is off, and ScaleDetail.Apply skips a stage
            // whose amount is 0 or less.
            double pebN = 0.5;
            if (pebbleAmt > 0.0)
                pebN = ScaleNoise.Fbm3(x * pebbleFreq, y * pebbleFreq, z * pebbleFreq, 2, pebbleSeed);

            double foldN = 0.0;
            if (folds > 0.0)
            {
                // The axis coordinate runs 2.5 times faster, so fold noise changes more quickly
                // along the body axis than across it.
                double sp = (x * axis.x + y * axis.y + z * axis.z) * foldFreq * 2.5;
                double su = (x * up.x   + y * up.y   + z * up.z)   * foldFreq;
                double sv = (x * side.x + y * side.y + z * side.z) * foldFreq;
                foldN = ScaleNoise.Fbm3(sp, su, sv, 2, foldSeed);
            }

            ScaleDetail.Apply(pebbleAmt, pebN, folds, foldN, skin, ref h, ref shade);

            if (lumpAmt > 0.0)
            {
                double e, lr;
                Lump(x, y, z, out e, out lr);
                // macroH reports just the height the lump bulge added, after pebbles and folds
                // have already changed h.
                macroH = ScaleDetail.ApplyLump(style, lumpAmt, e, lr, ref h, ref shade);
            }
        }

        /// <summary>
        /// Outputs e, the soft-minimum distance to the nearest lump border in lattice units, and
        /// lumpRnd, a 0..1 value for the winning cell.
        /// </summary>
        void Lump(double x, double y, double z, out double e, out double lumpRnd)
        {
            double u, v, t;
            if (lumpFrame)
            {
                u = (x * axis.x + y * axis.y + z * axis.z) * lumpInv * lumpInvSq;
                v = (x * up.x + y * up.y + z * up.z) * lumpInv;
                t = (x * side.x + y * side.y + z * side.z) * lumpInv;
            }
            else
            {
                u = x * lumpInv; v = y * lumpInv; t = z * lumpInv;
            }

            int homeI = (int)Math.Floor(u), homeJ = (int)Math.Floor(v), homeK = (int)Math.Floor(t);
            double best = double.MaxValue;
            double bpx = 0, bpy = 0, bpz = 0;
            int pi = 0, pj = 0, pk = 0;
            for (int dk = -1; dk <= 1; dk++)
                for (int dj = -1; dj <= 1; dj++)
                    for (int di = -1; di <= 1; di++)
                    {
                        int i = homeI + di, j = homeJ + dj, k = homeK + dk;
                        double cx, cy, cz;
                        Point(i, j, k, out cx, out cy, out cz);
                        double dx = u - cx, dy = v - cy, dz = t - cz;
                        double d2 = dx * dx + dy * dy + dz * dz;
                        if (d2 < best) { best = d2; bpx = cx; bpy = cy; bpz = cz; pi = i; pj = j; pk = k; }
                    }

            double sum = 0.0;
            for (int dk = -1; dk <= 1; dk++)
                for (int dj = -1; dj <= 1; dj++)
                    for (int di = -1; di <= 1; di++)
                    {
                        int i = homeI + di, j = homeJ + dj, k = homeK + dk;
                        if (i == pi && j == pj && k == pk) continue;
                        double cx, cy, cz;
                        Point(i, j, k, out cx, out cy, out cz);
                        double nx = cx - bpx, ny = cy - bpy, nz = cz - bpz;
                        double nn = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                        if (nn < 1e-9) continue;
                        double dx = u - cx, dy = v - cy, dz = t - cz;
                        double m = (dx * dx + dy * dy + dz * dz - best) / (2.0 * nn);
                        sum += Math.Exp(-m / ScaleDetail.LumpSoft);
                    }

            e = sum > 0 ? Math.Max(0.0, -ScaleDetail.LumpSoft * Math.Log(sum)) : 0.5;
            // The extra salt makes lumpRnd independent of the hashes that place the feature
            // points.
            lumpRnd = ScaleNoise.To01(ScaleNoise.Hash(pi, pj, pk, lumpSeed ^ 0x9E37u));
        }

        /// <summary>
        /// Places one lump feature point per integer cell, offset up to ±0.35 on each axis by the
        /// fixed 0.7 jitter.
        /// </summary>
        void Point(int i, int j, int k, out double cx, out double cy, out double cz)
        {
            uint s = ScaleNoise.Hash(i, j, k, lumpSeed);
            double jit = 0.7;
            cx = i + 0.5 + (ScaleNoise.To01(ScaleNoise.Hash(s, 1)) - 0.5) * jit;
            cy = j + 0.5 + (ScaleNoise.To01(ScaleNoise.Hash(s, 2)) - 0.5) * jit;
            cz = k + 0.5 + (ScaleNoise.To01(ScaleNoise.Hash(s, 3)) - 0.5) * jit;
        }
    }
}
