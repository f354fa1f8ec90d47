/*
 * Renders an N by N feather tile into a FeatherJob's gray, height, hue and sheen arrays, with rows
 * running in parallel and each row using its own scratch. For each pixel, Pixel maps the pixel
 * centre into lattice space and tests nearby staggered lattice cells with Test and TestFrame. It
 * keeps the highest-priority hits in the scratch layers and records near misses as shadow casters.
 * The layers are then composited front to back, with Shade giving each layer's gray, height and
 * sheen, and any leftover coverage goes to a fixed background. TestFrame fills the candidate
 * object that Shade reads later, so the two work as a pair.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using JalnoNor.LabFactory;

namespace JalnoNor.FeatherFactory
{
    public class FeatherTileGenerator : MonoBehaviour
    {
        public long lastRenderMs;
        /// <summary>
        /// Blocks until every row is done. Each row writes only its own slots, at index y * N + x,
        /// so no two rows touch the same entry.
        /// </summary>
        public FeatherJob Render(LabSettings s, int N)
        {
            var sw = Stopwatch.StartNew();
            var job = new FeatherJob(s, N);
            var ctx = FeatherContext.From(s, N);
            job.c = ctx;
            job.sy = ctx.sy;
            Parallel.For(0, N, y =>
            {
                // Each row gets its own scratch because Pixel reuses the layers, candidate and
                // miss list for every pixel in that row.
                var scratch = new FeatherRowScratch(3);
                for (int x = 0; x < N; x++)
                {
                    Pixel(ctx, job, scratch, x, y);
                }
            });
            sw.Stop();
            job.ms = sw.ElapsedMilliseconds;
            lastRenderMs = job.ms;
            return job;
        }

        /// <summary>
        /// Smoothstep: 0 at or below a, 1 at or above b, and 3t^2 - 2t^3 in between; for example
        /// a=0, b=1, x=0.25 gives 0.15625.
        /// </summary>
        static double SS(double a, double b, double x)
        {
            double t = (x - a) / (b - a);
            t = t < 0 ? 0 : (t > 1 ? 1 : t);
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// The wrapped r and c index the per-cell arrays, while the position uses the unwrapped
        /// values. Odd rows shift by half a column, and the origin moves by 0.35 cells times the
        /// stored jitter.
        /// </summary>
        public static double Test(FeatherContext ctx, double X, double Y, int r, int c, FeatherCandidate t)
        {
            var lat = ctx.lat;
            int R = lat.R, C = lat.C;
            int rr = FeatherNoise.Mod(r, R), cc = FeatherNoise.Mod(c, C);
            int i = rr * C + cc;
            double stag = (FeatherNoise.Mod(r, 2) == 1) ? 0.5 : 0.0;
            double ox = (c + stag + 0.5) * ctx.sx + lat.jx[i] * ctx.sx * 0.35;
            double oy = r * ctx.sy + lat.jy[i] * ctx.sy * 0.35;
            double dx = X - ox, dy = Y - oy;
            double ca = lat.ca[i], sa = lat.sa[i];
            // Rotates the offset into the feather's frame: with sa=0 and ca=1, along equals dy and
            // across equals dx.
            double along = dx * sa + dy * ca;
            double across = dx * ca - dy * sa;
            return TestFrame(ctx, lat, i, along, across, t);
        }

        /// <summary>
        /// Returns coverage alpha, or 0 on a miss. The index, v, size and priority are always set.
        /// On most misses t.outside holds the distance outside the outline, which Pixel uses for
        /// shadows; far past either end it stays 1e9.
        /// </summary>
        public static double TestFrame(FeatherContext ctx, FeatherLattice lat, int i, double along, double across, FeatherCandidate t)
        {
            var style = ctx.style;
            double L = ctx.Lbase * lat.scale[i];
            double W = ctx.Wbase * lat.scale[i];
            double v = along / L;
            t.i = i; t.v = v; t.Lf = L; t.Wf = W;
            // Priority grows with v, so where feathers overlap, the part farther out along one
            // feather ranks above the start of another.
            t.prio = v + lat.tie[i];
            t.outside = 1e9; t.alpha = 0.0;

            if (v < -0.02 || v > 1.6) return 0.0;
            // The bend grows with v squared: with kCurve times bend equal to 1, u shifts by 0.35
            // at v=1 and by 0.0875 at v=0.5.
            double bend = ctx.kCurve * lat.bend[i] * 0.35 * v * v;
            double u = across / W - bend;
            t.u = u;
            double au = Math.Abs(u);
            // Cheap rejections come first, widest test first: beyond 1.06 widths, past the tip,
            // and then outside the style's half-width plus a small margin.
            if (au > 1.06) { t.outside = (au - 1) * W; return 0.0; }
            if (v > 1) { t.outside = Math.Sqrt(au * au * W * W + (v - 1) * (v - 1) * L * L); return 0.0; }

            int side = u >= 0 ? 1 : -1;
            double half = FeatherStyles.HalfWidth(style, v, side);
            t.w = half;
            if (au > half * 1.05 + 0.02) { t.outside = (au - half) * W; return 0.0; }

            // barb counts barbs across the vane. Radial styles count by angle around the point at
            // v=0.08; other styles count along slanted rows, spaced L / nb apart. bi is the barb
            // index and bf is the position within that barb.
            double barb;
            if (style.radial)
                barb = (Math.Atan2(u * W, (v - 0.08) * L) / Math.PI + 1) * ctx.nb * 0.5;
            else
            {
                double ux = au * W;
                double vcrow = v * L - ux * ctx.cot - ux * ux / W * 0.35 * ctx.cot;
                barb = vcrow / (L / ctx.nb);
            }
            int bi = (int)Math.Floor(barb);
            double bf = barb - bi;
            t.bs = barb; t.bf = bf; t.bi = bi;

            int idq = (int)(lat.id[i] * 100000.0);
            double kRag = ctx.kRag;
            int clump = (int)Math.Floor(barb / ctx.clump);
            double edge = au / Math.Max(half, 0.0001);
            double w;
            // The width is pulled in by thr everywhere. Where edge is above 0.5, it blends toward
            // a hashed per-clump spread between edge 0.5 and 0.7, which makes the outline ragged.
            if (style.radial)
            {
                double thr = 0.175 * kRag + 0.15 * kRag;
                w = half * (1 - (edge > 0.5 ? thr + (kRag * 0.35 * FeatherNoise.HashFast(clump, idq, 22) + 0.15 * kRag - thr) * SS(0.5, 0.7, edge) : thr));
            }
            else
            {
                double thr = kRag * 0.08 * 0.5 * ctx.barbVis + kRag * 0.07;
                double spread = kRag * 0.08 * (0.5 + 0.5 * Math.Cos(bf * Math.PI * 2)) * ctx.barbVis + kRag * 0.14 * FeatherNoise.HashFast(clump, idq, side + 21) - thr;
                w = half * (1 - (edge > 0.5 ? thr + spread * SS(0.5, 0.7, edge) : thr));
            }
            t.wEff = w;

            // fw is one pixel in width units, so a point more than a pixel outside the effective
            // width is a miss; for example, W=0.1 and N=512 gives fw of about 0.0195.
            double fw = 1.0 / (W * ctx.N);
            double bud = w - au;
            if (bud < -fw) { t.outside = -bud * W; return 0.0; }
            double alpha = SS(-fw, ctx.edgeSoft + fw, bud);
            edge = au / Math.Max(w, 0.0001);

            // Clumps whose hash is below kSplits * 0.2 get a cut near their far end, and the cut
            // deepens with edge up to 0.6.
            if (ctx.kSplits > 0 && !style.radial && edge > 0.15 && FeatherNoise.HashFast(clump, idq, side + 23) < ctx.kSplits * 0.2)
            {
                double depth = Math.Max(0, Math.Min(0.6, (edge - 0.15) * 0.8));
                if (depth > 0)
                {
                    double fu = barb / ctx.clump - clump;
                    double fwid = ctx.aaB / ctx.clump;
                    alpha *= 1 - SS(1 - depth - fwid, 1 - depth + fwid, fu);
                }
            }

            // Gaps between barbs: keep falls from 1 in the middle of a barb to 0 past keepAt, and
            // keepAt drops toward the rim. barbVis blends this pattern with a flat keepAt.
            if (style.see > 0 && edge > 0.06)
            {
                double keepAt = 1 - style.see * (0.3 + 0.6 * edge);
                double dist = Math.Abs(bf - 0.5) * 2.0;
                double fb = ctx.aaB * 1.5;
                double keep = 1 - SS(keepAt - fb, keepAt + fb, dist);
                keep = keep * ctx.barbVis + keepAt * (1 - ctx.barbVis);
                alpha *= keep;
            }

            t.alpha = alpha;
            return alpha;
        }

        public static void Shade(FeatherContext ctx, FeatherCandidate k, out double gOut, out double hOut, out double sOut)
        {
            Shade(ctx, ctx.lat, k, out gOut, out hOut, out sOut);
        }

        /// <summary>
        /// Height rises along the feather, domes across it, dips at the rim, and adds the shaft,
        /// barb ridges and fluff. Gray starts from per-cell tone and body; the shaft lightens it,
        /// markings pull it toward a target, fluff pulls it toward a noisy value, and the rim and
        /// the start of the feather darken it.
        /// </summary>
        public static void Shade(FeatherContext ctx, FeatherLattice lat, FeatherCandidate k, out double gOut, out double hOut, out double sOut)
        {
            var style = ctx.style;
            int i = k.i;
            double u = k.u, v = k.v;
            double au = Math.Abs(u);
            double edge = au / Math.Max(k.wEff, 0.0001);
            double idf = lat.id[i];
            int id = (int)(idf * 100000.0);

            double shaft = style.shaft * ctx.kShaft;
            double sw = (0.025 + 0.03 * (1 - v)) * shaft + 1.0 / (k.Wf * ctx.N);
            // sh is the shaft mask: full within about 0.3 * sw of the centre line, gone at sw, and
            // fading out from v=0.85 to the tip. sw narrows along the feather and includes one
            // pixel.
            double sh = shaft > 0 ? (1 - SS(sw * 0.3, sw, au)) * (1 - SS(0.85, 1, v)) * Math.Min(1, shaft) : 0;

            // barbPos is 1 in the middle of a barb and 0 at its borders, scaled about 0.5 by
            // barbVis, so barbVis 0 gives a flat 0.5.
            double barbPos = 0.5 + (1 - Math.Abs(2 * k.bf - 1) - 0.5) * ctx.barbVis;
            double hashCol = FeatherNoise.HashFast((int)Math.Floor(k.bs / ctx.clump), id, 41) - 0.5;

            double ragged = style.fluff * ctx.kFluff;
            double fl = ragged > 0 ? (1 - SS(0.05, 0.12 + 0.45 * ragged, v)) * Math.Min(1, ragged * 1.5) : 0;
            if (style.radial) fl = Math.Max(fl, 0.35 + 0.4 * edge);
            double nz = fl > 0 ? FeatherNoise.Value(u * 26 + idf * 50, v * 9 + k.bi * 0.7, 31) : 0.5;

            double h = 0.2 + 0.6 * SS(0, 1, v);
            h += style.dome * (1 - edge * edge) * 0.4;
            h -= 0.25 * SS(0.65, 1, edge);
            h += sh * 0.12;
            h += (barbPos - 0.5) * 0.07 * ctx.kBarbRelief + hashCol * 0.03 * ctx.kBarbRelief;
            h -= fl * (0.15 + 0.15 * nz);
            h *= ctx.kRelief;

            double g = 0.6 + ctx.kVar * (lat.tone[i] - 0.5) * 0.9 + lat.body[i] * 0.35;
            g *= 1 + (barbPos - 0.5) * 0.16 * (0.4 + ctx.kBarbRelief) + hashCol * 0.12 * ctx.kBarbRelief;
            g += (Math.Min(1, g * 0.8 + 0.25) - g) * sh * 0.55;

            double along = style.radial ? v : k.bs / ctx.nb;
            double cover, grayM;
            FeatherMarkings.Evaluate(ctx.kMarking, ctx.markSize, ctx.markSoft, u, v, k.wEff, idf, along, out cover, out grayM);
            // The hash uses only the feather id, so kCover below 1 removes markings from whole
            // feathers rather than from parts of one.
            if (ctx.kCover < 1 && FeatherNoise.HashFast(id, 7, 61) >= ctx.kCover) cover = 0;
            if (cover > 0)
            {
                // A negative grayM means the marking has no gray of its own; the sign of kMarkAmt
                // then chooses 0.06 or 0.97.
                double target = grayM >= 0 ? grayM : (ctx.kMarkAmt < 0 ? 0.06 : 0.97);
                double mk = cover * Math.Abs(ctx.kMarkAmt);
                if (grayM < 0 && ctx.kMarking != "shaft") mk *= 1 - sh * 0.5;
                g += (target - g) * mk;
            }
            g += ((0.78 + 0.25 * nz) * g + 0.12 - g) * fl;
            g *= 1 - 0.14 * SS(0.7, 1, edge) * (1 - fl);
            g *= 1 - 0.35 * ctx.kShadow * (1 - SS(0, ctx.vEmerge, v));

            double ws = ctx.kSheenFrom;
            // Sheen ramps in over 0.24 around kSheenFrom, or applies everywhere when kSheenFrom is
            // 0 or less. Fluff, the rim and darker tone reduce it.
            double sh2 = (ws <= 0 ? 1 : SS(ws - 0.12, ws + 0.12, v)) * (1 - fl) * (1 - 0.35 * SS(0.8, 1, edge)) * (0.75 + 0.25 * lat.tone[i]);

            gOut = g; hOut = h; sOut = sh2;
        }

        public static void Pixel(FeatherContext ctx, FeatherJob job, FeatherRowScratch sc, int px, int py)
        {
            int N = ctx.N;
            double fx = (px + 0.5) / N, fy = (py + 0.5) / N;
            double X, Y;
            switch (ctx.kPoint)
            {
                case "up":    X = fx; Y = 1 - fy; break;
                case "right": X = fy; Y = fx; break;
                case "left":  X = fy; Y = 1 - fx; break;
                default:      X = fx; Y = fy; break;
            }
            // Moves X by up to 0.6 of a column, in two sine cycles over Y from 0 to 1.
            if (ctx.kWave > 0) X += ctx.kWave * ctx.sx * 0.6 * Math.Sin(Y * Math.PI * 4);

            var lay = sc.lay;
            var t = sc.t;
            int T = lay.Length;
            // -1e9 marks an empty slot; the compositing loop stops at any priority below -1e8.
            for (int i = 0; i < T; i++) lay[i].prio = -1e9;
            var misses = sc.misses;
            misses.Clear();

            double band = 0.35 * ctx.kIrr + 0.02;
            int rHi = (int)Math.Floor(Y / ctx.sy + band);
            // The rows searched start from those whose feather length plus shadow width could
            // still reach Y, and are widened by a band for irregular placement.
            for (int r = (int)Math.Floor((Y - ctx.Lmax - ctx.shadowW) / ctx.sy - band); r <= rHi; r++)
            {
                double stag = FeatherNoise.Mod(r, 2) == 1 ? 0.5 : 0.0;
                int cbase = (int)Math.Floor(X / ctx.sx - stag);
                for (int c = cbase - ctx.colReach; c <= cbase + ctx.colReach; c++)
                {
                    // Hits are inserted in descending priority, shifting lower layers down and
                    // dropping the last; a hit below every layer is discarded. Near misses within
                    // shadowW are stored as priority and distance pairs.
                    if (Test(ctx, X, Y, r, c, t) > 0.002)
                    {
                        for (int i = 0; i < T; i++)
                        {
                            if (t.prio > lay[i].prio)
                            {
                                // CopyFrom is needed because t is overwritten by the next Test.
                                for (int j = T - 1; j > i; j--) lay[j].CopyFrom(lay[j - 1]);
                                lay[i].CopyFrom(t);
                                break;
                            }
                        }
                    }
                    else if (t.outside < ctx.shadowW)
                    {
                        misses.Add(t.prio);
                        misses.Add(t.outside);
                    }
                }
            }

            double gr = 0, hg = 0, alphaP = 1, hx = 0, hy = 0, sheen = 0;
            // Front-to-back compositing: alphas 0.6 then 0.5 give weights 0.6 and 0.2, leaving 0.2
            // for the background. The loop stops once under 1% remains.
            for (int L = 0; L < T && alphaP > 0.01; L++)
            {
                var c = lay[L];
                if (c.prio < -1e8) break;
                Shade(ctx, c, out double Gv, out double Hv, out double Sv);

                double shade = 0;
                // Only misses ranking above this layer shade it, and the nearest one sets the
                // strength: a miss at half of shadowW gives shade 0.5.
                for (int j = 0; j < misses.Count; j += 2)
                    if (misses[j] > c.prio)
                    {
                        double prox = 1 - misses[j + 1] / ctx.shadowW;
                        if (prox > shade) shade = prox;
                    }
                // under is the coverage already laid down above this layer, so deeper layers get
                // slightly darker.
                double under = 1 - alphaP;
                Gv *= (1 - 0.55 * ctx.kShadow * shade * shade) * (1 - 0.2 * ctx.kShadow * under);
                Hv -= 0.08 * ctx.kRelief * shade;

                double a = c.alpha * alphaP;
                gr += Gv * a; hg += Hv * a;
                alphaP -= a;
                sheen += Sv * a * (1 - 0.5 * shade * shade);
                // Hue is averaged as unit vectors, so hues near 0 and near 1 blend to near 0
                // rather than 0.5.
                double ang = ctx.lat.hue[c.i] * 6.283185307;
                hx += Math.Cos(ang) * a; hy += Math.Sin(ang) * a;
            }

            // Uncovered remainder gets background gray 0.12 and height -0.15 times kRelief.
            gr += 0.12 * alphaP;
            hg += -0.15 * ctx.kRelief * alphaP;

            int id = py * N + px;
            job.gray[id] = (float)gr;
            job.height[id] = (float)hg;
            // No coverage gives hue 0; otherwise Atan2 turns the vector back into turns in the
            // range -0.5 to 0.5.
            job.hue[id] = (float)(hx == 0 && hy == 0 ? 0.0 : Math.Atan2(hy, hx) / 6.283185307);
            job.sheen[id] = (float)sheen;
        }
    }
}
