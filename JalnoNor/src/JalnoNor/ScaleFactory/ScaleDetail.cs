/*
 * Provides static helpers that shape fine surface detail on a tile, changing a height h and a
 * shade factor in place. The amount functions map a knob in 0..1 to a strength in 0..1 around a
 * style default. TileLump gives a tileable 2D cellular field as a softened edge distance plus a
 * random value per cell, and ApplyLump turns those into grooves, bulges and darkening. Apply adds
 * pebble bumps and fold creases, and DryBrush lightens high points. ScaleNoise supplies the
 * hashing, smoothstep and fbm noise.
 */
using System;

namespace JalnoNor.ScaleFactory
{

    public static class ScaleDetail
    {

        public const double CreaseWidth = 0.022;

        public const double LumpSoft = 0.04;

        public const double LumpJitter = 0.8;

        /// <summary>
        /// A knob from 0 to 0.5 scales the style's pebble linearly from 0, and above 0.5 adds up to
        /// 0.6 more. With st.pebble 0.3, knob 0.25 gives 0.15 and knob 0.75 gives 0.6; the result
        /// is clamped to 0..1.
        /// </summary>
        public static double PebbleAmount(ScaleStyle st, ScaleKnobs k)
        {
            double v = k.pebble;
            double amt = v <= 0.5 ? st.pebble * (v / 0.5)
                                  : st.pebble + (v - 0.5) * 2.0 * 0.6;
            return amt < 0 ? 0 : (amt > 1 ? 1 : amt);
        }

        /// <summary>
        /// Same curve as PebbleAmount, but above 0.5 it adds up to LumpJitter (0.8) more.
        /// </summary>
        public static double MacroAmount(ScaleStyle st, ScaleKnobs k)
        {
            double v = k.macro;
            double amt = v <= 0.5 ? st.macro * (v / 0.5)
                                  : st.macro + (v - 0.5) * 2.0 * LumpJitter;
            return amt < 0 ? 0 : (amt > 1 ? 1 : amt);
        }

        /// <summary>
        /// Scales x and y by mx and my cells. Cell indices are wrapped with Mod, so the feature
        /// points repeat every mx by my cells and the field tiles. The search covers 5x5 cells
        /// because a 0.8 jitter moves points up to 0.4 from their centres.
        /// </summary>
        public static void TileLump(double x, double y, int mx, int my, uint seed,
                                    out double e, out double lumpRnd)
        {
            double fx = x * mx, fy = y * my;
            int i0 = (int)Math.Floor(fx), j0 = (int)Math.Floor(fy);
            double bestCx = 0, bestCy = 0;
            double best = double.MaxValue;
            int seedI = 0, seedJ = 0;
            for (int j = j0 - 2; j <= j0 + 2; j++)
                for (int i = i0 - 2; i <= i0 + 2; i++)
                {
                    double cx, cy;
                    LumpPoint2(i, j, mx, my, seed, out cx, out cy);
                    double dx = fx - cx, dy = fy - cy;
                    double d2 = dx * dx + dy * dy;
                    if (d2 < best) { best = d2; bestCx = cx; bestCy = cy; seedI = i; seedJ = j; }
                }

            // Sums exp(-m / LumpSoft) over the bisector distances to every other feature point.
            // The log below turns that sum into a soft minimum, so e tracks the nearest border but
            // rounds off where borders meet.
            double sum = 0.0;
            for (int j = j0 - 2; j <= j0 + 2; j++)
                for (int i = i0 - 2; i <= i0 + 2; i++)
                {
                    if (i == seedI && j == seedJ) continue;
                    double cx, cy;
                    LumpPoint2(i, j, mx, my, seed, out cx, out cy);
                    double nx = cx - bestCx, ny = cy - bestCy;
                    double nn = Math.Sqrt(nx * nx + ny * ny);
                    if (nn < 1e-9) continue;
                    double dx = fx - cx, dy = fy - cy;
                    double m = (dx * dx + dy * dy - best) / (2.0 * nn);
                    sum += Math.Exp(-m / LumpSoft);
                }

            // Several close borders can push the sum above 1 and the log negative, hence the clamp
            // at 0. With no neighbours, e falls back to 0.5.
            e = sum > 0 ? Math.Max(0.0, -LumpSoft * Math.Log(sum)) : 0.5;
            // The random value uses the wrapped indices of the winning cell, so the copy of a cell
            // across the tile seam gets the same value.
            lumpRnd = ScaleNoise.To01(
                ScaleNoise.Hash(ScaleNoise.Mod(seedI, mx), ScaleNoise.Mod(seedJ, my),
                                91, seed));
        }

        static void LumpPoint2(int i, int j, int mx, int my, uint seed, out double cx, out double cy)
        {
            // The hash uses wrapped indices, but the offset is added to the unwrapped i and j, so
            // positions stay continuous across the seam.
            uint s = ScaleNoise.Hash(ScaleNoise.Mod(i, mx), ScaleNoise.Mod(j, my), 90, seed);
            cx = i + 0.5 + (ScaleNoise.To01(ScaleNoise.Hash(s, 1)) - 0.5) * LumpJitter;
            cy = j + 0.5 + (ScaleNoise.To01(ScaleNoise.Hash(s, 2)) - 0.5) * LumpJitter;
        }

        /// <summary>
        /// Returns the height the bulge added. Within 2.5 * macroGroove of a border, h drops by up
        /// to 45% * amt and shade by up to 55% * amt.
        /// </summary>
        public static double ApplyLump(ScaleStyle st, double amt, double e, double lumpRnd,
                                       ref double h, ref double shade)
        {
            if (amt <= 0.0) return 0.0;

            double w = st.macroGroove;
            double distToEdge = 1.0 - ScaleNoise.Smoothstep(0.0, w * 2.5, e);
            h = h * (1.0 - amt * 0.45 * distToEdge);

            double t = ScaleNoise.Clamp01((e - w) / Math.Max(1e-6, 0.3 - w));
            double inv = 1.0 - t;
            // The bulge is zero inside the groove and rises as a quarter circle to 1 at e = 0.3.
            // For example, w 0.05 and e 0.175 give t 0.5 and bulge sqrt(0.75) ≈ 0.87.
            double bulge = (e <= w) ? 0.0 : Math.Sqrt(Math.Max(0.0, 1.0 - inv * inv));
            // Each lump's height varies between 0.75 and 1.2 times the base, depending on its
            // random value.
            double delta = amt * st.macroRelief * bulge * (0.75 + 0.45 * lumpRnd);
            h = h + delta;

            double rimShade = 1.0 + amt * 0.14 * (lumpRnd - 0.5);
            shade = shade * ((1.0 - amt * 0.55 * distToEdge) * rimShade);
            return delta;
        }

        /// <summary>
        /// Equals 1 where the fold noise is exactly 0.5 and falls to 0 once it is CreaseWidth away,
        /// giving thin lines along that contour.
        /// </summary>
        public static double Crease(double foldN)
        {
            double dist = Math.Abs(foldN - 0.5);
            return 1.0 - ScaleNoise.Smoothstep(0.0, CreaseWidth, dist);
        }

        public static void Apply(double pebbleAmt, double pebN, double folds, double foldN, bool skin,
                                 ref double h, ref double shade)
        {

            // Pebbles raise h where the noise passes 0.3 to 0.72, by half as much on skin (0.10
            // against 0.20), and darken the low parts by up to 32% * pebbleAmt.
            if (pebbleAmt > 0.0)
            {
                double top = ScaleNoise.Smoothstep(0.3, 0.72, pebN);
                h = h + pebbleAmt * (skin ? 0.10 : 0.20) * top;
                shade = shade * (1.0 - pebbleAmt * 0.32 * (1.0 - top));
            }

            // A full crease removes up to 90% of height and 75% of shade, scaled by folds.
            if (folds > 0.0)
            {
                double c = Crease(foldN);
                h *= (1.0 - folds * 0.9 * c);
                shade *= (1.0 - folds * 0.75 * c);
            }
        }

        /// <summary>
        /// Moves v toward 1 by up to 55% * dryBrush, easing in as h goes from 0.5 to 1.05; a
        /// dryBrush of 0 or less returns v unchanged.
        /// </summary>
        public static double DryBrush(ScaleKnobs k, double h, double v)
        {
            if (k.dryBrush <= 0.0) return v;
            double on = ScaleNoise.Smoothstep(0.5, 1.05, h);
            return v + (1.0 - v) * k.dryBrush * 0.55 * on;
        }

        public static double TilePebble(double x, double y, int period, uint seed)
        {
            return ScaleNoise.FbmP(x * period, y * period, period, 2, seed);
        }

        public static double TileFold(double x, double y, uint seed)
        {
            // x is scaled by 2 and y by 5, with those same numbers passed to FbmP2, so the fold
            // noise changes faster along y than along x.
            return ScaleNoise.FbmP2(x * 2, y * 5, 2, 5, 2, seed);
        }
    }

}
