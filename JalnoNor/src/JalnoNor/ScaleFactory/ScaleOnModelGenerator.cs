/*
 * Paints a scale pattern onto a mesh's baked texels. For every mapped texel it takes the world
 * position, normal and tangent, finds nearby jittered scale centres on a 3D lattice, and shades
 * the point against them into a grey value. Generate runs rows in parallel; per texel it calls
 * Gather to fill a per-row scratch with candidates, then Eval, which tries belly plates, then
 * EvalScale for cell or overlapping scales, then surface detail. When normals are wanted, four
 * more Eval calls at offset points reuse the same candidates for a finite-difference slope, which
 * ToTangent encodes in the mesh's tangent space. Progress and cancel are shared with the caller
 * through two volatile fields, and sizing and timing are left in the last* fields.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using JalnoNor.TextureFactory;
using UnityEngine;

namespace JalnoNor.ScaleFactory
{
    // Bakes a parameterized scale/plate weave into a mesh's own UV space.
    //
    //  It builds an ordinary UV-space value map. It can also build the matching
    //  tangent-space normal map and a relief-scaled height map.
    public class ScaleOnModelGenerator : MonoBehaviour
    {
        // grid = scale width * sqrt(rowStep) * overlapGrid for overlapping styles.
        public double overlapGrid = 1.0;

        /// <summary>
        /// Lattice spacing for cell styles, as a multiple of the scale width; a width of 0.25 with
        /// the default gives 0.28 world units between cell centres.
        /// </summary>
        public double cellGrid = 1.12;
        /// <summary>
        /// Half-depth of an overlapping scale along the surface normal; EvalScale divides the
        /// normal offset by it before testing coverage, so smaller values make thinner shells.
        /// </summary>
        public double shieldThickness = 0.55;
        /// <summary>
        /// Band beyond a scale's edge, in shield-distance units, where it still shadows the scale
        /// beneath; it also widens the search reach by the same factor.
        /// </summary>
        public double castShadowWidth = 0.25;
        /// <summary>
        /// Finite-difference step for normals in texels, turned into world units with the job's
        /// texel spacing.
        /// </summary>
        public double normalStepTexels = 0.75;

        /// <summary>
        /// Diagnostics from the latest Generate: candidate capacity per texel, world scale width
        /// and elapsed milliseconds; lastMs is updated only by a run that was not cancelled.
        /// </summary>
        public int lastMaxCandidates;
        public double lastScaleWidthWorld;
        public long lastMs;

        // Background-thread progress + cancel, polled by the caller.
        public volatile float workProgress;
        /// <summary>
        /// Generate only reads this flag and never clears it; while it stays set, every run skips
        /// all rows and returns null.
        /// </summary>
        public volatile bool abortRequested;

        /// <summary>
        /// Overload that writes no height output.
        /// </summary>
        public float[] Generate(ScaleModelJob j, Color[] normalsOut) { return Generate(j, normalsOut, null); }

        // heightOut, when given, receives the relief-scaled height of every painted texel.
        public float[] Generate(ScaleModelJob j, Color[] normalsOut, float[] heightOut)
        {
            // Returns a res×res value array, or null when cancelled; normalsOut and heightOut,
            // when given, need at least res×res entries and use the same index, row y starting at
            // y*res.
            var sw0 = Stopwatch.StartNew();
            workProgress = 0f;
            int res = j.res;
            var st = j.style;
            var k = j.knobs;
            uint seed = j.p.seed;

            // Scale width is one tile split into count scales, with count floored at 1 and the
            // result at 1e-6; tileWorld 2 and count 8 give 0.25.
            double scaleWidthWorld = Math.Max(1e-06, j.frame.tileWorld / Math.Max(1, j.count));
            lastScaleWidthWorld = scaleWidthWorld;

            bool cell = st.IsCell;
            // Overlapping rows pack tighter as rowStep drops: width 0.25 and rowStep 0.64 give
            // 0.25·0.8 = 0.2, and rowStep is floored at 0.05.
            double grid = cell
                ? scaleWidthWorld * cellGrid
                : scaleWidthWorld * Math.Sqrt(Math.Max(0.05, st.rowStep)) * overlapGrid;

            // Cell styles search a fixed window; overlapping styles search as far as a
            // scale (plus its cast shadow) can reach.
            double irr2 = k.irregularity * 2.0;
            double reach = cell ? 0.0 : scaleWidthWorld * st.Reach * (1.0 + 0.15 * irr2) * (1.0 + castShadowWidth);
            // R is the window half-size in lattice cells. With width 0.25, Reach 1.5, irregularity
            // 0.5 and the default shadow width, reach is 0.25·1.5·1.15·1.25 ≈ 0.539, so on a 0.2
            // grid R = ceil(2.70) = 3. Cell styles use a fixed 1 or 2.
            int R = cell ? (st.WideCells ? 2 : 1) : Math.Max(1, (int)Math.Ceiling(reach / grid));

            // The full (2R+1)³ window bounds the candidate count, 343 for R = 3; the scratch gets
            // one slot more because Eval can place a belly plate at index s.n.
            int cap = (2 * R + 1) * (2 * R + 1) * (2 * R + 1);
            lastMaxCandidates = cap;

            // Squash reshapes only the cell lattice, never belly or overlapping styles. invSq
            // stretches the axis coordinate, so squash 0.5 doubles it and cells come out half as
            // long along the axis; squash is floored at 0.05, a factor of 20.
            bool squashed = cell && st.squash < 0.999 && !st.IsBelly;
            double invSq = 1.0 / Math.Max(0.05, st.squash);
            Vector3 fAx = j.frame != null ? j.frame.axis : Vector3.forward;
            Vector3 fUp = j.frame != null ? j.frame.up : Vector3.up;
            Vector3 fSd = j.frame != null ? j.frame.side : Vector3.right;
            // Jitter is the fraction of a cell a centre may move, and the 0.9 cap keeps each
            // centre within 0.45 cells of its cell middle. Squashed cells start from 0.05 plus the
            // style jitter; others use 0.5 plus 0.4·irregularity, 0.7 at irregularity 0.5.
            double jit = squashed ? Math.Min(0.9, 0.05 + st.jitter * irr2) : Math.Min(0.9, 0.5 + 0.4 * k.irregularity);

            ScaleDetailField detail = ScaleDetailField.Build(st, k, scaleWidthWorld, j.frame, seed);
            ScaleBellyModel belly = st.IsBelly ? ScaleBellyModel.Build(st, k, scaleWidthWorld, j.frame, seed) : null;

            // Converts unitless heights to world units, so a height difference over eps becomes a
            // slope.
            double hScale = ScaleShading.HeightScale(st, k) * scaleWidthWorld;
            // The step is floored at 1% of the scale width: spacing 0.002 at 0.75 texels gives
            // 0.0015, which is raised to 0.0025 for width 0.25.
            double eps = Math.Max(j.spacing * normalStepTexels, 0.01 * scaleWidthWorld);
            double castW = castShadowWidth, thick = shieldThickness;
            bool wantN = normalsOut != null;
            double reliefMul = st.relief * k.relief;
            string pattern = j.pattern;

            var outp = new float[res * res];
            // Unmapped texels keep 0.3, the same value written when a texel finds no candidate.
            for (int i = 0; i < outp.Length; i++) outp[i] = 0.3f;
            int rowsDone = 0;
            // Each row writes only its own res entries of every output, so rows need no locking;
            // the scratch and the marking memo are per row for the same reason.
            Parallel.For(0, res, delegate (int y, ParallelLoopState loop)
            {
                // Stop claiming rows as soon as a cancel lands.
                if (abortRequested) { loop.Stop(); return; }
                // Gather and Eval both write into this scratch, so each row owns one.
                var s = new ScaleModelScratch(cap + 1);
                // Neighbouring texels usually share a winning scale, so its marking
                // value is memoised by hash.
                uint pnHash = 0u;
                bool pnCached = false;
                double pnCachedValue = 0.0;
                for (int x = 0; x < res; x++)
                {
                    int i = y * res + x;
                    if (!j.mapped[i]) continue;

                    var n = j.wnrm[i];
                    // The normal falls back to up when degenerate. The tangent is projected off
                    // the normal and, if parallel to it, replaced by n×right, then n×forward, so
                    // n, t and bt form an orthonormal frame.
                    if (n.sqrMagnitude < 1e-12f) n = Vector3.up; else n.Normalize();
                    var t = j.wdir[i];
                    t -= n * Vector3.Dot(t, n);
                    if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(n, Vector3.right);
                    if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(n, Vector3.forward);
                    t.Normalize();
                    Vector3 bt = Vector3.Cross(n, t).normalized;

                    double px = j.wpos[i].x, py = j.wpos[i].y, pz = j.wpos[i].z;
                    // Squash is applied only to the cell lattice when it is engaged;
                    // otherwise ToLattice returns the coordinates unchanged.
                    double ax, ay, az;
                    ToLattice(squashed, fAx, fUp, fSd, invSq, px, py, pz, out ax, out ay, out az);

                    // Shading direction in the lattice frame.
                    var shade = bt;
                    if (squashed)
                    {
                        // ToLattice has no translation, so it can map a direction; renormalising
                        // is needed because the squash stretches it.
                        ToLattice(true, fAx, fUp, fSd, invSq,
                            bt.x, bt.y, bt.z, out double u, out double v, out double w);
                        shade = new Vector3((float)u, (float)v, (float)w).normalized;
                    }
                    // The brick offset applies only to staggered squashed cells. Cell styles pass
                    // reach 0, which turns pruning off, so they always get the whole window; only
                    // overlapping styles can end with no candidates.
                    Gather(s, ax, ay, az, grid, R, reach, jit, irr2, st, seed, squashed && st.stagger > 0);
                    if (s.n == 0) { outp[i] = 0.3f; continue; }

                    // t enters Eval as its fAx parameter, the along-scale axis for overlapping
                    // styles.
                    Eval(s, st, k, scaleWidthWorld, thick, castW, ax, ay, az, px, py, pz, detail, belly, n, t, shade, out double h,
                        out double shade0, out double shine, out bool skin, out int vis);
                    // Read here because the normal taps below call Eval again, which overwrites
                    // lastMacro.
                    double prepassHeight = s.lastMacro;
                    // Heights are stored for skin texels too, scaled by the style relief times the
                    // knob relief.
                    if (heightOut != null)
                        heightOut[i] = (float)(h * reliefMul);
                    double tone;
                    // A negative vis comes from an overlapping style when no scale covers the
                    // point; the texel gets a neutral tone (0.5, no speck, no tubercle) in the
                    // skin tint.
                    if (vis < 0)
                    {
                        tone = ScaleShading.SkinTone(ScaleShading.Tone(k, 0.5, 0, false)) * shade0;
                    }
                    else
                    {
                        double speck;
                        // Markings are evaluated at the winner's centre, not at the texel, so a
                        // whole scale gets one value; consecutive texels whose winner has the same
                        // hash reuse it.
                        if (pnCached && s.hash[vis] == pnHash)
                            speck = pnCachedValue;
                        else
                        {
                            speck = ScaleMarkings.Model(pattern,
                                new Vector3((float)s.cx[vis], (float)s.cy[vis], (float)s.cz[vis]),
                                j.frame, seed, s.speck[vis]);
                            pnHash = s.hash[vis];
                            pnCachedValue = speck;
                            pnCached = true;
                        }
                        double tb = ScaleShading.Tone(k, s.rnd[vis], speck, s.tub[vis]);
                        if (skin)
                            tone = ScaleShading.SkinTone(tb) * shade0;
                        else
                        {
                            tone = tb * shade0 + shine;
                            // Dry brush sees the height with 85% of the macro detail taken off.
                            tone = ScaleDetail.DryBrush(k, h - 0.85 * prepassHeight, tone);
                        }
                    }
                    outp[i] = (float)tone;

                    if (wantN)
                    {
                        // Four taps, central differences along the tangent and bitangent.
                        double ex = t.x * eps, ey = t.y * eps, ez = t.z * eps;
                        double byx = bt.x * eps, byy = bt.y * eps, byz = bt.z * eps;
                        double DX, DY, DZ;
                        // Because ToLattice is linear, transforming the offset and adding it
                        // equals transforming the offset point, so the lattice and world taps stay
                        // aligned.
                        ToLattice(squashed, fAx, fUp, fSd, invSq,
                            ex, ey, ez, out DX, out DY, out DZ);
                        double EX, EY, EZ;
                        ToLattice(squashed, fAx, fUp, fSd, invSq,
                            byx, byy, byz, out EX, out EY, out EZ);
                        // The taps reuse the candidate set gathered at the centre instead of
                        // gathering again, and keep only their heights.
                        Eval(s, st, k, scaleWidthWorld, thick, castW, ax + DX, ay + DY, az + DZ, px + ex, py + ey, pz + ez, detail, belly, n, t, shade, out double h00px, out _, out _, out _, out _);
                        Eval(s, st, k, scaleWidthWorld, thick, castW, ax - DX, ay - DY, az - DZ, px - ex, py - ey, pz - ez, detail, belly, n, t, shade, out double h00mx, out _, out _, out _, out _);
                        Eval(s, st, k, scaleWidthWorld, thick, castW, ax + EX, ay + EY, az + EZ, px + byx, py + byy, pz + byz, detail, belly, n, t, shade, out double h00py, out _, out _, out _, out _);
                        Eval(s, st, k, scaleWidthWorld, thick, castW, ax - EX, ay - EY, az - EZ, px - byx, py - byy, pz - byz, detail, belly, n, t, shade, out double h00my, out _, out _, out _, out _);
                        // A height difference of 0.1 with hScale 0.05 and eps 0.0025 gives a slope
                        // of 0.1·0.05/0.005 = 1 before normalStrength.
                        double gu = (h00px - h00mx) * hScale / (2 * eps) * j.normalStrength;
                        double gv = (h00py - h00my) * hScale / (2 * eps) * j.normalStrength;
                        // Subtracting the gradient tilts the normal away from higher ground.
                        var nN = (n - t * (float)gu - bt * (float)gv).normalized;
                        // The mirror sign defaults to 1 when the job has no sign array.
                        normalsOut[i] = ToTangent(nN, n, j.wtan[i], j.wsign != null ? j.wsign[i] : 1f);
                    }
                }
                // Rows finish on several threads, so the count is incremented atomically; progress
                // reaches 1 once all res rows are done.
                int done = Interlocked.Increment(ref rowsDone);
                workProgress = (float)done / res;
            });

            // A cancelled run returns null with its outputs partly written, and it skips contrast,
            // grain, the flat normal fill and timing.
            if (abortRequested) return null;

            TfField.ApplyContrast(outp, j.p.contrast, j.p.midpoint);

            // Grain only where something was painted: the unmapped region stays the 0.3 fill.
            if (j.p.grain > 0)
                for (int i = 0; i < outp.Length; i++)
                    if (j.mapped[i])
                    {
                        // Grain is hashed from the texel index and the seed, so it repeats exactly
                        // for the same job; subtracting 0.5 centres it, and the sum is clamped to
                        // [0,1].
                        double gn = ScaleNoise.To01(ScaleNoise.Hash(i, 0, 3, seed)) - 0.5;
                        outp[i] = (float)ScaleNoise.Clamp01(outp[i] + gn * j.p.grain);
                    }

            // Outside the model the normal map decodes to flat.
            if (normalsOut != null)
                for (int i = 0; i < normalsOut.Length; i++)
                    if (!j.mapped[i])
                        normalsOut[i] = new Color(0.5f, 0.5f, 1f, 0f);

            sw0.Stop();
            lastMs = sw0.ElapsedMilliseconds;
            return outp;
        }

        // ---------------- gather (per texel, all hot) -----------------------

        // Collects the jittered scale centres of the lattice window around the point,
        // pruned by reach when one is given.
        static void Gather(ScaleModelScratch s, double qx, double qy, double qz, double grid, int R,
            double reach, double jit, double irr2, ScaleStyle st, uint seed, bool brick)
        {
            // Each call replaces the previous candidates. Lattice cell c spans c·grid to
            // (c+1)·grid, and Math.Floor keeps negative coordinates in the right cell.
            s.n = 0;
            double gx = qx / grid, gy = qy / grid, gz = qz / grid;
            int ix = (int)Math.Floor(gx), iy = (int)Math.Floor(gy), iz = (int)Math.Floor(gz);
            double reach2 = reach * reach;
            bool prune = reach > 0.0;
            for (int dz = -R; dz <= R; dz++)
            {
                // AxisGap measures from the point to the nearest face of a slab of cells, so a
                // whole slab, and then a whole row, is skipped when even that face is beyond
                // reach; the test at the jittered centre is exact.
                double ez = AxisGap(gz, iz + dz) * grid;
                if (prune && ez * ez > reach2) continue;
                for (int dy = -R; dy <= R; dy++)
                {
                    double ey = AxisGap(gy, iy + dy) * grid;
                    if (prune && ey * ey + ez * ez > reach2) continue;
                    for (int dx = -R; dx <= R; dx++)
                    {
                        double ex = AxisGap(gx, ix + dx) * grid;
                        if (prune && ex * ex + ey * ey + ez * ez > reach2) continue;

                        int cx = ix + dx, cy = iy + dy, cz = iz + dz;
                        // Every attribute reads its own channel of this one per-cell hash, so a
                        // cell's centre and look repeat for a given seed no matter which texel
                        // gathers it.
                        uint hash = ScaleNoise.Hash(cx, cy, cz, seed);
                        double px = (cx + 0.5 + (ScaleNoise.To01(ScaleNoise.Hash(hash, 1)) - 0.5) * jit) * grid;
                        double py = (cy + 0.5 + (ScaleNoise.To01(ScaleNoise.Hash(hash, 2)) - 0.5) * jit) * grid;
                        double pz = (cz + 0.5 + (ScaleNoise.To01(ScaleNoise.Hash(hash, 8)) - 0.5) * jit) * grid;
                        // The brick layout shifts odd x columns by half a cell in y and z.
                        if (brick && (cx & 1) != 0)
                        {
                            py += 0.5 * grid;
                            pz += 0.5 * grid;
                        }
                        if (prune)
                        {
                            double ox = px - qx, oy = py - qy, oz = pz - qz;
                            if (ox * ox + oy * oy + oz * oz > reach2) continue;
                        }

                        int id = s.n;
                        s.cx[id] = px; s.cy[id] = py; s.cz[id] = pz;
                        s.hash[id] = hash;
                        s.rnd[id] = ScaleNoise.To01(ScaleNoise.Hash(hash, 3));
                        s.speck[id] = ScaleNoise.To01(ScaleNoise.Hash(hash, 4));
                        // Overlapping scales vary in size by ±0.15·irr2 (0.85 to 1.15 at irr2 = 1)
                        // and in rotation by up to ±0.175·irr2 radians; cell styles get neither.
                        s.size[id] = st.IsCell ? 1.0 : 1.0 + (ScaleNoise.To01(ScaleNoise.Hash(hash, 5)) - 0.5) * 0.3 * irr2;
                        double rot = st.IsCell ? 0.0 : (ScaleNoise.To01(ScaleNoise.Hash(hash, 6)) - 0.5) * 0.35 * irr2;
                        s.cosr[id] = Math.Cos(rot);
                        s.sinr[id] = Math.Sin(rot);
                        // A cell becomes a tubercle with probability st.tubercle.
                        s.tub[id] = st.tubercle > 0.0 && ScaleNoise.To01(ScaleNoise.Hash(hash, 7)) < st.tubercle;
                        if (st.IsCell)
                        {
                            double cr = ScaleNoise.To01(ScaleNoise.Hash(hash, 9));
                            s.wgt[id] = st.CellWeight(s.tub[id], cr, irr2);
                            s.rad[id] = st.CellRadius(0.55, s.tub[id], cr, irr2);
                        }
                        // n grows only after every field of the slot is written.
                        s.n = id + 1;
                    }
                }
            }
        }

        // Distance from g to the cell [c, c+1] along one axis, zero inside it.
        static double AxisGap(double g, int c)
        {
            // For g = 2.3 this gives 1.7 for c = 4, 0.3 for c = 1 and 0 for c = 2.
            if (g < c) return c - g;
            if (g > c + 1) return g - (c + 1);
            return 0.0;
        }

        // Lattice transform in one place, because the FD normal taps and the centre
        // sample must not quantize differently.
        static void ToLattice(bool squashed, Vector3 ax, Vector3 up, Vector3 sd, double invSq,
            double x, double y, double z, out double lx, out double ly, out double lz)
        {
            if (!squashed)
            {
                lx = x;
                ly = y;
                lz = z;
                return;
            }

            // Projects onto the frame's axis, up and side vectors and stretches only the axis term
            // by invSq; there is no translation, so offsets and directions pass through it too.
            lx = (x * ax.x + y * ax.y + z * ax.z) * invSq;
            ly = x * up.x + y * up.y + z * up.z;
            lz = x * sd.x + y * sd.y + z * sd.z;
        }

        // Height and shading of one point against the gathered candidates; belly
        // plates take precedence, detail is applied last.
        static void Eval(ScaleModelScratch s, ScaleStyle st, ScaleKnobs k, double w,
            double thick, double castW,
            double lx, double ly, double lz, double px, double py, double pz,
            ScaleDetailField detail, ScaleBellyModel belly,
            Vector3 nrm, Vector3 fAx, Vector3 shade,
            out double h, out double shade0, out double shine, out bool skin, out int vis)
        {
            h = 0;
            shade0 = 1.0;
            shine = 0;
            skin = false;
            vis = -1;
            bool handled = false;

            // Belly plates are tried first. Off a plate the ordinary scales are used, and points
            // in the seam between plate rows are forced to skin.
            if (belly != null)
            {
                double dP, edge, packX, tone, speck;
                uint hash;
                bool marginal;
                Vector3 nd;
                if (belly.Plate(px, py, pz, out dP, out edge, out packX, out nd, out tone, out speck,
                    out hash, out marginal, st.nub))
                {
                    // Plates reuse cell shading, with their plate distance as the border distance,
                    // radius 0.5 and a huge across distance.
                    ScaleShading.Cell(st, k, dP, 0.5, false, 1e9, out h, out shade0,
                        out shine, out skin);
                    // Marginal plates get a Gaussian ridge at their edge: 0.4 at edge 0 and about
                    // 0.15 at edge 0.18.
                    if (!skin && marginal)
                        h += 0.4 * Math.Exp(-(edge / 0.18) * (edge / 0.18));

                    // The plate goes into the spare slot at s.n without raising n, so the marking
                    // lookup can read it through vis while loops over candidates ignore it.
                    int id = s.n;
                    s.cx[id] = nd.x; s.cy[id] = nd.y; s.cz[id] = nd.z;
                    s.rnd[id] = tone; s.speck[id] = speck; s.hash[id] = hash;
                    s.tub[id] = false;
                    vis = id;
                    handled = true;
                }
                else
                {
                    EvalScale(s, st, k, w, thick, castW, lx, ly, lz, nrm, fAx, shade,
                        out h, out shade0, out shine, out skin, out vis);
                    double seamW = ScaleShading.GrooveHalf(st, k) * Math.Max(1, st.bellyRatio);
                    // The seam is the groove half-width, widened by bellyRatio when that is above
                    // 1.
                    if (packX < seamW) { skin = true; h = 0.0; shade0 = 1.0 - k.edge * 0.4; }
                    handled = true;
                }
            }

            if (!handled)
                EvalScale(s, st, k, w, thick, castW, lx, ly, lz, nrm, fAx, shade,
                    out h, out shade0, out shine, out skin, out vis);

            // Reset on every call, so lastMacro always belongs to the most recent point.
            s.lastMacro = 0.0;
            if (detail != null && detail.Any)
            {
                double macro;
                detail.Apply(px, py, pz, skin, ref h, ref shade0, out macro);
                s.lastMacro = macro;
            }
        }

        /// <summary>
        /// Sets vis to the winning candidate index, or -1 when an overlapping style leaves the
        /// point uncovered.
        /// </summary>
        static void EvalScale(ScaleModelScratch s, ScaleStyle st, ScaleKnobs k, double w,
            double thick, double castW,
            double lx, double ly, double lz, Vector3 nrm, Vector3 fAx, Vector3 shade,
            out double h, out double shade0, out double shine, out bool skin, out int vis)
        {
            // -------- cell styles: weighted nearest centre ---------------
            if (st.IsCell)
            {
                int best = -1;
                double bestD = double.MaxValue;
                for (int p = 0; p < s.n; p++)
                {
                    double dx = (lx - s.cx[p]) / w;
                    double dy = (ly - s.cy[p]) / w;
                    double dz = (lz - s.cz[p]) / w;
                    // Distance to a cell is the squared distance minus its weight.
                    double dd = dx * dx + dy * dy + dz * dz - s.wgt[p];
                    // Kept for the bisector pass below.
                    s.pd[p] = dd;
                    if (dd < bestD) { bestD = dd; best = p; }
                }

                // The winner's distance to its nearest bisector with every other cell.
                double blend = double.MaxValue;
                for (int p = 0; p < s.n; p++)
                {
                    if (p == best) continue;
                    double dx = (s.cx[p] - s.cx[best]) / w;
                    double dy = (s.cy[p] - s.cy[best]) / w;
                    double dz = (s.cz[p] - s.cz[best]) / w;
                    double g = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    // Coincident centres are skipped so the division by g stays finite.
                    if (g < 1e-9) continue;
                    // gap is the distance from the point to the weighted bisector with p, in scale
                    // widths. With equal weights, best 0.2 away and p 1 unit from best on the same
                    // line, the pd difference is 0.64 − 0.04 = 0.6 and the gap is 0.3, the
                    // distance to the midpoint. With one candidate, blend stays at MaxValue.
                    double gap = (s.pd[p] - s.pd[best]) / (2.0 * g);
                    if (gap < blend) blend = gap;
                }

                double rx0 = (lx - s.cx[best]) / w;
                double ry0 = (ly - s.cy[best]) / w;
                double rz0 = (lz - s.cz[best]) / w;
                // The offset from the winning centre measured along the shading direction.
                double across = Math.Abs(rx0 * shade.x + ry0 * shade.y + rz0 * shade.z);
                bool tubercle = s.tub[best];
                ScaleShading.Cell(st, k, blend, s.rad[best], tubercle, across,
                    out h, out shade0, out shine, out skin);

                if (!skin && st.fan > 0.0)
                {
                    // Splits the offset into parts along shade and along the normal, plus the
                    // rest. innerW runs from 0 at the groove edge to 1 at the cell radius, and the
                    // fold both raises the height and brightens by 1 + 2·foldW.
                    double axW = rx0 * shade.x + ry0 * shade.y + rz0 * shade.z;
                    double nW = rx0 * nrm.x + ry0 * nrm.y + rz0 * nrm.z;
                    double bAbsW = System.Math.Sqrt(System.Math.Max(0.0, rx0 * rx0 + ry0 * ry0 + rz0 * rz0 - axW * axW - nW * nW));
                    double seamW = ScaleShading.GrooveHalf(st, k);
                    double innerW = ScaleNoise.Clamp01((blend - seamW) / System.Math.Max(1e-6, s.rad[best] - seamW));
                    double foldW = ScaleShading.Fan(st, innerW, axW, bAbsW, s.rad[best]);
                    h += foldW;
                    shade0 *= 1.0 + 2.0 * foldW;
                }

                vis = best;
                return;
            }

            // -------- overlapping scale/plate styles: topmost shield wins
            vis = -1;
            double best2 = double.MaxValue;
            for (int p = 0; p < s.n; p++)
            {
                double dx = lx - s.cx[p], dy = ly - s.cy[p], dz = lz - s.cz[p];
                double sz = s.size[p] * w;
                // Offsets are measured along t, shade and the normal in units of this scale's
                // size, then turned by its rotation.
                double L = (dx * fAx.x + dy * fAx.y + dz * fAx.z) / sz;
                double T = (dx * shade.x + dy * shade.y + dz * shade.z) / sz;
                double Nm = (dx * nrm.x + dy * nrm.y + dz * nrm.z) / sz;
                double rx = L * s.cosr[p] - T * s.sinr[p];
                double ry = L * s.sinr[p] + T * s.cosr[p];
                ScaleShading.Shield(st, k, rx, ry, out double ah, out double ab, out double dr);
                // Normalise by the depth half-thickness.
                double dn = Nm / thick;
                // Coverage combines the in-plane shield distance with the normal offset: dr 0.6
                // and dn 0.8 give exactly 1, which counts as outside.
                dr = Math.Sqrt(dr * dr + dn * dn);

                s.an[p] = ah; s.d[p] = dr; s.bn[p] = ab; s.bAbs[p] = Math.Abs(ry);
                // Among covering scales the lowest key wins, that is, the one whose centre lies
                // farthest behind the point along t.
                s.key[p] = -(dx * fAx.x + dy * fAx.y + dz * fAx.z);
                if (dr < 1.0 && s.key[p] < best2) { best2 = s.key[p]; vis = p; }
            }

            if (vis < 0)
            {
                // No scale covers the point: bare skin.
                h = 0.0;
                shine = 0.0;
                skin = true;
                shade0 = 1.0 - k.edge * 0.4;
                return;
            }

            double vis2 = 0.0;
            for (int p = 0; p < s.n; p++)
            {
                // Only non-covering scales with a key below the winner's can shadow it. Strength
                // fades from 1 at d = 1 to 0 at 1 + castW, is weighted by an, and the strongest
                // one counts.
                if (s.key[p] >= best2) continue;
                if (s.d[p] < 1.0) continue;
                double cov = (1.0 - ScaleNoise.Smoothstep(1.0, 1.0 + castW, s.d[p])) * ScaleNoise.Smoothstep(-0.3, 0.3, s.an[p]);
                if (cov > vis2) vis2 = cov;
            }
            skin = false;
            ScaleShading.Overlap(st, k, s.an[vis], s.bn[vis], s.bAbs[vis], s.d[vis], vis2, out h, out shade0, out shine);
        }
        /// <summary>
        /// Encodes the world normal nW in the frame of vertex normal N and mesh tangent tan,
        /// mapping each component from [-1,1] to [0,1]; a flat nW equal to N gives (0.5, 0.5, 1).
        /// </summary>
        public static Color ToTangent(Vector3 nW, Vector3 N, Vector3 tan, float sign)
        {
            // The tangent is made orthogonal to N; if it is parallel to N, the flat colour is
            // returned.
            var t = tan - N * Vector3.Dot(tan, N);
            if (t.sqrMagnitude < 1e-12f) return new Color(0.5f, 0.5f, 1f, 1f);
            t.Normalize();
            float sg = sign < 0 ? -1f : 1f;
            // A negative sign flips the bitangent for mirrored UVs.
            var b = Vector3.Cross(N, t) * sg;
            double rx = Vector3.Dot(nW, t), ry = Vector3.Dot(nW, b), rz = Vector3.Dot(nW, N);
            if (rz < 0.05) rz = 0.05;                 // below the grazing floor the map goes black
            double len = Math.Sqrt(rx * rx + ry * ry + rz * rz);
            rx /= len; ry /= len; rz /= len;
            return new Color((float)(rx * 0.5 + 0.5), (float)(ry * 0.5 + 0.5), (float)(rz * 0.5 + 0.5), 1f);
        }
    }
}
