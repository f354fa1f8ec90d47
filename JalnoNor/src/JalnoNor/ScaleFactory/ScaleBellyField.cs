/*
 * Scatters scales over a wrapping unit square in rows whose spacing follows a density profile that
 * is sparse in a central belly band and dense toward both sides, then answers point queries
 * against that layout. Build integrates the density into a cumulative table and places each row
 * where the table reaches an evenly spaced target. It fills every row with jittered scales and
 * bins them into a B by B grid. Eval reads that grid around a query point, finds the nearest scale
 * and the distance to its cell border, and passes these to ScaleShading for height and tone. Eval
 * needs a field made by Build.
 */
using System;
using System.Collections.Generic;

namespace JalnoNor.ScaleFactory
{
    public class ScaleBellyField
    {
        /// <summary>
        /// Cap on candidates Eval gathers per query; the caller's cdx, cdy, cpd and cid arrays must
        /// hold at least this many entries.
        /// </summary>
        public const int MaxCandidates = 1024;

        public int count;
        /// <summary>
        /// Parallel arrays indexed by scale: position wrapped into [0,1), stored size, a random
        /// value and a marking value; nub flags which scales get a bump in Eval.
        /// </summary>
        public double[] px, py, dim, rnd, mark;
        public bool[] nub;

        // Spatial hash grid: B x B cells, each holding the indices of the scales inside it.
        public int B;
        public int[][] buckets;
        public int columns;

        public static ScaleBellyField Build(ScaleStyle st, ScaleKnobs k, int sideCount, string pattern, uint seed)
        {
            ScaleBellyField f = new ScaleBellyField();
            double sides = Math.Max(4, sideCount);
            // Outside the belly the row density is sides; inside it drops to sides divided by
            // bellyRatio, so a ratio of 2 halves the row density there.
            double rc = sides / Math.Max(1.0, st.bellyRatio);
            double band = Math.Max(0.02, Math.Min(0.45, st.bellyBand * 0.5));
            double taper = 0.24;
            double irr = k.irregularity * 2.0;

            // cum[i] is the midpoint-rule integral of Rho over [0, i/4096], so cum[4096] is the
            // expected row count across the square.
            double[] cum = new double[4097];
            for (int i = 0; i < 4096; i++)
            {
                double x = (i + 0.5) / 4096.0;
                cum[i + 1] = cum[i] + Rho(x, rc, sides, band, taper) / 4096.0;
            }

            // Rounding the total to n rows and scaling by stretch makes the rows tile the square
            // exactly. Example: bellyRatio 1 and sideCount 8 give Rho 8 everywhere, cum[4096] 8, n
            // 8, stretch 1, and rows at yc = 1/16, 3/16, ... with h = 1/8.
            int n = Math.Max(2, (int)Math.Round(cum[4096]));
            double stretch = n / cum[4096];
            f.columns = n;
            List<double> fx = new List<double>();
            List<double> fy = new List<double>();
            List<double> fdim = new List<double>();
            List<double> frnd = new List<double>();
            List<double> fmark = new List<double>();
            List<bool> fnub = new List<bool>();
            int seg = 0;
            for (int r = 0; r < n; r++)
            {
                // c is the row's target in unstretched cumulative units; seg only moves forward
                // because the targets rise with r.
                double c = (r + 0.5) / stretch;
                while (seg < 4096 && cum[seg + 1] < c)
                {
                    seg++;
                }
                double cl = cum[seg];
                double cr = cum[Math.Min(4096, seg + 1)];
                // Inverts the table by linear interpolation inside the found segment; a flat
                // segment falls back to its midpoint.
                double yc = (seg + ((cr > cl) ? (c - cl) / (cr - cl) : 0.5)) / 4096.0;
                double rho = Rho(yc, rc, sides, band, taper) * stretch;
                double h = 1.0 / rho;
                double t = ScaleNoise.Smoothstep(band, band + taper, Math.Abs(yc - 0.5));
                // edge is 1 inside the belly band and falls to 0 past band + taper; it blends
                // squash, stagger, lean and nubs between the two regions.
                double edge = 1.0 - t * t;
                double squash = st.squash * edge + 1.0 * (1.0 - edge);
                // Scales per row follow from the width h*squash: with h = 1/8, squash 1 gives 8
                // scales and squash 2 gives 4.
                int around = Math.Max(1, (int)Math.Round(1.0 / (h * squash)));
                uint rowSeed = ScaleNoise.Hash(r, 0, 51, seed);
                double stagger = (1.0 - edge) * (ScaleNoise.To01(ScaleNoise.Hash(rowSeed, 1)) - 0.5);
                // Jitter is small in the belly (0.04) and large outside it (0.38), both scaled by
                // twice the irregularity knob; bow shifts a whole row along y by a cosine of yc.
                double lean = (0.04 * edge + 0.38 * (1.0 - edge)) * irr;
                double bow = 0.035 * irr * Math.Cos(2.0 * Math.PI * yc);
                // Stored size is the smaller of row height and column width, so Eval's normalised
                // gap is relative to the scale's tighter dimension.
                double nominal = Math.Min(h, 1.0 / around);
                for (int col = 0; col < around; col++)
                {
                    uint hs = ScaleNoise.Hash(r, col, 52, seed);
                    double px = yc + (ScaleNoise.To01(ScaleNoise.Hash(hs, 1)) - 0.5) * lean * h;
                    double py = (col + 0.5 + stagger + (ScaleNoise.To01(ScaleNoise.Hash(hs, 2)) - 0.5) * lean) / around + bow;
                    // Wrapping into [0,1) matches Eval's wrapped queries and keeps grid binning in
                    // range.
                    px -= Math.Floor(px);
                    py -= Math.Floor(py);
                    double rd = ScaleNoise.To01(ScaleNoise.Hash(hs, 4));
                    fx.Add(px);
                    fy.Add(py);
                    fdim.Add(nominal);
                    frnd.Add(ScaleNoise.To01(ScaleNoise.Hash(hs, 3)));
                    fmark.Add(ScaleMarkings.Tile(pattern, px, py, seed, rd));
                    // Nubs appear only where edge exceeds 0.5, each with probability st.nub.
                    fnub.Add(edge > 0.5 && ScaleNoise.To01(ScaleNoise.Hash(hs, 5)) < st.nub);
                }
            }

            f.count = fx.Count;
            f.px = fx.ToArray();
            f.py = fy.ToArray();
            f.dim = fdim.ToArray();
            f.rnd = frnd.ToArray();
            f.mark = fmark.ToArray();
            f.nub = fnub.ToArray();

            // Grid resolution tracks the belly row density, clamped to 4 to 48 cells per axis.
            f.B = Math.Max(4, Math.Min(48, (int)Math.Round(rc)));
            List<int>[] lists = new List<int>[f.B * f.B];
            for (int b = 0; b < lists.Length; b++)
            {
                lists[b] = new List<int>();
            }
            for (int i = 0; i < f.count; i++)
            {
                int cx = Math.Min(f.B - 1, (int)(f.px[i] * f.B));
                int cy = Math.Min(f.B - 1, (int)(f.py[i] * f.B));
                lists[cy * f.B + cx].Add(i);
            }
            f.buckets = new int[lists.Length][];
            for (int b = 0; b < lists.Length; b++)
            {
                f.buckets[b] = lists[b].ToArray();
            }
            return f;
        }

        /// <summary>
        /// Density at x is rc within half of the centre, rs beyond half + tw, and blended by the
        /// squared smoothstep between.
        /// </summary>
        private static double Rho(double x, double rc, double rs, double half, double tw)
        {
            double t = ScaleNoise.Smoothstep(half, half + tw, Math.Abs(x - 0.5));
            return rc + (rs - rc) * t * t;
        }

        public void Eval(ScaleStyle st, ScaleKnobs k, double x, double y,
                         double[] cdx, double[] cdy, double[] cpd, int[] cid,
                         out double v, out double h, out bool skin)
        {
            x -= Math.Floor(x);
            y -= Math.Floor(y);
            int cx = (int)(x * B);
            int cy = (int)(y * B);
            int nc = 0;
            int best = -1;
            double bestPd = double.MaxValue;
            // Searches a 5 by 5 block of cells, wrapping through Mod; when B is 4 the block
            // revisits a row or column, so a scale can be listed twice, and copies of the best
            // scale are dropped by the zero-length check below.
            for (int oy = -2; oy <= 2; oy++)
            {
                for (int ox = -2; ox <= 2; ox++)
                {
                    int[] list = buckets[ScaleNoise.Mod(cy + oy, B) * B + ScaleNoise.Mod(cx + ox, B)];
                    // Stops writing at MaxCandidates; later cells are still visited but add
                    // nothing.
                    for (int t = 0; t < list.Length && nc < MaxCandidates; nc++, t++)
                    {
                        int i = list[t];
                        double dx = x - px[i];
                        // Subtracting the rounded offset gives the shortest offset on the wrapping
                        // square, each component within [-0.5, 0.5].
                        dx -= Math.Round(dx);
                        double dy = y - py[i];
                        dy -= Math.Round(dy);
                        double pd = dx * dx + dy * dy;
                        cdx[nc] = dx;
                        cdy[nc] = dy;
                        cpd[nc] = pd;
                        cid[nc] = i;
                        if (pd < bestPd)
                        {
                            bestPd = pd;
                            best = nc;
                        }
                    }
                }
            }

            // No scale within reach gives flat skin with value 0.2.
            if (best < 0)
            {
                v = 0.2;
                h = 0.0;
                skin = true;
                return;
            }

            // For each other scale, (d_i² − d_best²) / (2·|c_i − c_best|) is the point's distance
            // to the bisector of the two centres; the minimum is the distance to the nearest cell
            // border, and with a single candidate gap stays double.MaxValue.
            double gap = double.MaxValue;
            for (int i = 0; i < nc; i++)
            {
                if (i != best)
                {
                    double ex = cdx[i] - cdx[best];
                    double ey = cdy[i] - cdy[best];
                    double len = Math.Sqrt(ex * ex + ey * ey);
                    if (len >= 1e-12)
                    {
                        double g = (cpd[i] - cpd[best]) / (2.0 * len);
                        if (g < gap)
                        {
                            gap = g;
                        }
                    }
                }
            }

            int fi = cid[best];
            double size = Math.Max(1e-6, dim[fi]);
            double norm = gap / size;
            double tone;
            double height;
            ScaleShading.Cell(st, k, norm, 0.5, false, 1e9,
                out h, out tone, out height, out skin);
            if (!skin && nub[fi])
            {
                // Gaussian bump of peak 0.4 on the scale centre; at r = 0.18 of the size it adds
                // 0.4·e⁻¹ ≈ 0.147.
                double r = Math.Sqrt(cpd[best]) / size;
                h += 0.4 * Math.Exp(-(r / 0.18) * (r / 0.18));
            }
            double tl = ScaleShading.Tone(k, rnd[fi], mark[fi], false);
            // Skin takes SkinTone of the scale tone, while scale surfaces add height to the tone
            // product.
            v = skin ? ScaleShading.SkinTone(tl) * tone : tl * tone + height;
        }
    }
}
