using System;
using System.Collections.Generic;
using UnityEngine;

using JalnoNor.TextureFactory;

namespace JalnoNor.FurFactory
{
    public class FurOnModelGenerator : MonoBehaviour
    {
        // per-build input snapshot built on the main thread: flat arrays only, so the whole deposit loop
        // can run off the main thread (it touches no Unity objects).
        public class Job
        {
            public int res;
            public bool[] mapped;
            public float[] dirX, dirY;          // per-texel growth direction in UV (gradient-derived, smoothed)
            public float[] texelsPerWorld;      // texels per world unit, the strand length scaler
            public float[] lay;                 // per-texel coat density 0..1 (dense backs, bare belly/joints)
            public Vector3[] wpos;              // per-texel world position (seam neighbour search + bounds)
            public Vector3[] wnrm;              // per-texel world normal and model bounds for the normal-space projection
            public bool haveBounds;
            public Vector3 modelCenter, modelExtents;
            // per-texel world growth direction plus the UV axes of each island's tangent map
            public Vector3[] wdir, uAxis, vAxis;
            public float spacing;               // world texel spacing, for the far-away seam reject
            public double tileWorld;
            public double clump = 0.5;          // per-tile clumping direction 0..1
            public double depthShadow = 0.5;    // self-occlusion depth relief 0..1
            public double hairRough = 0.5;      // strand rough floor
            public double colorVar = 0.5;       // per-strand colour variation
            public TfParams p;
            public bool wantRough;              // a rough map is consuming the gloss field
            // per-texel lock field gradient, scaled to tile texels (filled by LockSlopes)
            public float[] lockGX, lockGY;
        }

        public FurStrandGenerator coats;           // coat and length tables; null uses built-in defaults
        public FurModelMarkings markings;           // marking layers; null disables markings

        // size floor in texels for the strand radius
        public double minRadiusTexels = 0.45;
        public int maxCandidates = 4000000;         // hard cap on overlay strands
        public int maxSeamCrossings = 3;
        public double normalStandingLiftMul = 2.5; // extra normal lift where the coat lies less flat

        // diagnostics from the last Generate (candidate count, strands actually deposited, seam crossings, median resolution)
        public int lastCandidates, lastStrands, lastSeamCrossings;
        public double lastMedianTexelsPerTilePixel;
        public volatile float workProgress;   // 0..1 generation progress
        public volatile bool abortRequested;  // set to stop a running Generate early

        // clumping turn angle at clump 1
        public double clumpMaxAngle = 0.9;

        public double shadowRadiusMul = 2.5;
        public double shadowGain = 2.2;
        public double shadowMax = 0.75;
        public double roughSkinToward1 = 0.7;
        public double roughJitter = 0.06;
        public double roughTipAdd = 0.08;
        public double tintJitter = 0.9;
        public double tipWarm = 0.6;
        public double rootGrey = 0.45;

        class TintParams
        {
            public bool on;
            public double warm, tipWarm, rootGrey;
        }

        // clamped smoothstep; a degenerate edge pair becomes a step
        static double Smoothstep(double e0, double e1, double x)
        {
            if (e1 <= e0) return x < e0 ? 0 : 1;
            double t = (x - e0) / (e1 - e0);
            t = t < 0 ? 0 : t > 1 ? 1 : t;
            return t * t * (3 - 2 * t);
        }

        // small deterministic integer hash and value noise in 3D, sampled at world positions so
        // the fields stay continuous across UV seams
        static double Hash3(int x, int y, int z, uint seed)
        {
            unchecked
            {
                uint h = seed;
                h ^= (uint)x * 0x8DA6B343; h = (h << 13) | (h >> 19); h *= 0x9E3779B1;
                h ^= (uint)y * 0xD8163841; h = (h << 13) | (h >> 19); h *= 0x85EBCA77;
                h ^= (uint)z * 0xCB1AB31F; h = (h << 13) | (h >> 19); h *= 0xC2B2AE3D;
                h ^= h >> 16; h *= 0x7FEB352D;
                h ^= h >> 15; h *= 0x846CA68B;
                h ^= h >> 16;
                // Scales the 32-bit hash into [0, 1); 4294967295 maps to just under 1, so the
                // result never reaches 1.
                return h / 4294967296.0;
            }
        }
        static double S(double t) { return t * t * (3 - 2 * t); }
        static double ValueNoise3(double x, double y, double z, uint seed)
        {
            // Math.Floor rather than a cast, so negative world coordinates fall into the lower
            // lattice cell instead of rounding toward zero.
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y), z0 = (int)Math.Floor(z);
            double fx = S(x - x0), fy = S(y - y0), fz = S(z - z0);
            double c000 = Hash3(x0, y0, z0, seed), c100 = Hash3(x0 + 1, y0, z0, seed);
            double c010 = Hash3(x0, y0 + 1, z0, seed), c110 = Hash3(x0 + 1, y0 + 1, z0, seed);
            double c001 = Hash3(x0, y0, z0 + 1, seed), c101 = Hash3(x0 + 1, y0, z0 + 1, seed);
            double c011 = Hash3(x0, y0 + 1, z0 + 1, seed), c111 = Hash3(x0 + 1, y0 + 1, z0 + 1, seed);
            double a00 = c000 + (c100 - c000) * fx, a10 = c010 + (c110 - c010) * fx;
            double a01 = c001 + (c101 - c001) * fx, a11 = c011 + (c111 - c011) * fx;
            double b0 = a00 + (a10 - a00) * fy, b1 = a01 + (a11 - a01) * fy;
            return b0 + (b1 - b0) * fz;
        }

        // fbm over world coordinates; normalized over mapped texels so every option keeps its
        // authored contrast
        static float[] WorldFbm(Job j, double cell, int octaves, double gain, uint seed)
        {
            int res = j.res, n = res * res;
            var f = new float[n];
            double inv = 1.0 / Math.Max(1e-9, cell);
            for (int k = 0; k < n; k++)
            {
                if (!j.mapped[k]) continue;
                Vector3 pt = j.wpos[k];
                double px = pt.x * inv, py = pt.y * inv, pz = pt.z * inv;
                double s = 0, amp = 1, sum = 0;
                for (int o = 0; o < octaves; o++)
                {
                    // Each octave shifts its sample point and seed so octaves do not share lattice
                    // corners; with gain 0.55 and 4 octaves the weights are 1, 0.55, 0.3025,
                    // 0.166, and the sum divides them back to 0..1.
                    s += ValueNoise3(px + o * 17.13, py + o * 31.7, pz + o * 7.91,
                                     seed + (uint)(o * 1013)) * amp;
                    sum += amp;
                    amp *= gain; px *= 2; py *= 2; pz *= 2;
                }
                f[k] = (float)(s / sum);
            }
            NormalizeMapped(f, j.mapped);
            return f;
        }

        static void NormalizeMapped(float[] f, bool[] mapped)
        {
            float lo = float.PositiveInfinity, hi = float.NegativeInfinity;
            for (int k = 0; k < f.Length; k++)
                if (mapped[k])
                {
                    if (f[k] < lo) lo = f[k];
                    if (f[k] > hi) hi = f[k];
                }
            float span = hi - lo;
            // A flat field, or no mapped texels at all (lo and hi stay infinite and the span is
            // NaN), is left as is instead of dividing by zero.
            if (!(span > 1e-9f)) return;
            float inv = 1f / span;
            for (int k = 0; k < f.Length; k++)
                if (mapped[k]) f[k] = (f[k] - lo) * inv;
        }

        // spatial hash grid of every mapped texel's world position, for finding the texel on the
        // other side of a UV seam
        class TexelHash
        {
            public Dictionary<long, int> head = new Dictionary<long, int>();
            public int[] next;
            public float cell;
            public static long Key(int x, int y, int z)
            {
                // 21 bits per axis
                return ((long)(x & 2097151) << 42) | ((long)(y & 2097151) << 21) | (uint)(z & 2097151);
            }
        }

        static TexelHash BuildHash(Job j)
        {
            var h = new TexelHash();
            int n = j.res * j.res;
            h.next = new int[n];
            // The cell is two texel spacings, so the 3x3x3 block searched by NearestAcross covers
            // the 2.5-spacing search radius.
            h.cell = Math.Max(1e-9f, j.spacing * 2);
            float inv = 1f / h.cell;
            for (int k = 0; k < n; k++)
            {
                h.next[k] = -1;
                if (!j.mapped[k]) continue;
                Vector3 p = j.wpos[k];
                long key = TexelHash.Key((int)Math.Floor(p.x * inv), (int)Math.Floor(p.y * inv), (int)Math.Floor(p.z * inv));
                int head;
                // Prepends the texel to the cell's chain; next[k] stays -1 for the first texel of
                // a cell, which ends the chain walk.
                if (h.head.TryGetValue(key, out head)) h.next[k] = head;
                h.head[key] = k;
            }
            return h;
        }

        // nearest mapped texel to a world point, more than 3 texels away in the grid so the
        // probe never lands in the source's own neighbourhood; -1 when nothing on the mesh is close
        static int NearestAcross(Job j, TexelHash h, Vector3 q, int fromX, int fromY)
        {
            float inv = 1f / h.cell;
            int cx = (int)Math.Floor(q.x * inv), cy = (int)Math.Floor(q.y * inv), cz = (int)Math.Floor(q.z * inv);
            // Only texels within 2.5 spacings of the probe count; anything farther gives -1 and
            // the strand stops.
            float best2 = j.spacing * 2.5f * (j.spacing * 2.5f);
            int bt = -1, res = j.res;
            for (int a = -1; a <= 1; a++) for (int b = -1; b <= 1; b++) for (int c2 = -1; c2 <= 1; c2++)
            {
                int head;
                if (!h.head.TryGetValue(TexelHash.Key(cx + c2, cy + b, cz + a), out head)) continue;
                for (int k = head; k >= 0; k = h.next[k])
                {
                    int tx = k % res, ty = k / res;
                    int ddx = tx - fromX, ddy = ty - fromY;
                    // Skips texels within 3 grid texels of the source (squared distance 9), so the
                    // search finds the other side of the seam and not the source texel itself.
                    if (ddx * ddx + ddy * ddy <= 9) continue;
                    float d = (j.wpos[k] - q).sqrMagnitude;
                    if (d < best2) { best2 = d; bt = k; }
                }
            }
            return bt;
        }

        public float[] Generate(Job j) { return Generate(j, null); }

        // normals receives the faked strand normals alongside the colour deposit; null skips them
        public float[] Generate(Job j, FurNormalField normals) { return Generate(j, normals, null); }

        // surface receives per-strand roughness and tint alongside the colour deposit
        public float[] Generate(Job j, FurNormalField normals, FurSurfaceMaps surface)
        {
            int res = j.res, n = res * res;
            uint seed = j.p.seed;
            workProgress = 0f;

            // The built-in coat and the fallbacks below apply only when no coat table is assigned.
            var coat = coats != null ? coats.CoatFor(j.p.GetOption("coat", "sleek")) : new FurCoat("sleek", 2.2, 1.0, 0.07, 0.14, 0.30, 0, 0.14, 0.45);
            double lengthMetres = coats != null ? coats.LengthFor(j.p.GetOption("length", "medium")) : 16.0;
            double normalRound = coats != null ? coats.normalRound : 0.6;
            double normalLift = coats != null ? coats.NormalLiftFor(j.p.GetOption("coat", "sleek")) : 0.25;

            // one tile pixel in world units (the tile spans 512 pixels)
            double scale = j.tileWorld / 512.0;
            double midPx = MedianPxs(j, scale);
            lastMedianTexelsPerTilePixel = midPx;

            var wash = WorldFbm(j, j.tileWorld / 2.0, 4, 0.55, TfPrng.HashSeed("furmodel.wash:" + seed));
            workProgress = 0.06f;
            var locky = WorldFbm(j, j.tileWorld / 20.0, 2, 0.5, TfPrng.HashSeed("furmodel.lock:" + seed));
            workProgress = 0.10f;
            var dens = WorldFbm(j, j.tileWorld / 28.0, 2, 0.5, TfPrng.HashSeed("furmodel.dens:" + seed));
            workProgress = 0.14f;

            var hashMap = BuildHash(j);
            // Must run after the lock field exists and before the strand loop, which reads lockGX
            // and lockGY for clumping.
            LockSlopes(j, locky);

            // without a caller-supplied one, a private surface map still carries the roughness field
            if (surface == null) surface = new FurSurfaceMaps(res);
            // skin roughness under the strands: the strand floor pushed toward 1.0
            double rough0 = j.hairRough + (1.0 - j.hairRough) * roughSkinToward1;
            if (j.wantRough && surface.rough == null) surface.AllocateRough((float)rough0);
            double cvar = Math.Max(0, Math.Min(1, j.colorVar));
            if (cvar > 0 && surface.warm == null) surface.AllocateTint();

            workProgress = 0.16f;
            float[] marking = null;
            float[] gate = null;
            string m0 = j.p.GetOption("markings", "none");
            if (markings != null)
            {
                markings.Build(j, m0, seed, out marking, out gate);
            }
            workProgress = 0.18f;

            var overlay = new float[n];
            for (int k = 0; k < n; k++)
            {
                if (!j.mapped[k]) { overlay[k] = 0; continue; }
                // Bare skin value under the strands: 0.10 to 0.18 from the wash, lifted where
                // markings are and lowered where the gate is.
                double coverage = 0.10 + wash[k] * 0.08;
                if (marking != null) coverage += -gate[k] * 0.06 + marking[k] * 0.55;
                overlay[k] = (float)coverage;
            }

            // coverage budget: strands needed for the coat's cover given one strand's footprint
            double radiusTexels = Math.Max(minRadiusTexels, 0.62 * midPx);
            double breadth = lengthMetres * coat.lenMul * midPx;
            double trianglePx2 = Math.Max(1e-3, breadth * radiusTexels * 2);
            // Strands are needed to cover cover * n texels, where each strand covers length * 2 *
            // radius texels; this is inflated for strands the gap test will drop. Example: cover
            // 1, n 1,048,576, footprint 50 and gap 0.14 give about 22,560 strands.
            double needed = coat.cover * n / trianglePx2 / (1 - coat.gap * 0.5);
            // Rounded to the nearest whole strand and capped at maxCandidates; candidates that
            // later land off the mesh or in a gap still use up the budget.
            int count = (int)Math.Min(maxCandidates, Math.Floor(needed + 0.5));
            lastCandidates = count;

            int deposited = 0;
            var crossCount = new int[1];
            var rng = TfPrng.MakeRng(TfPrng.HashSeed("furmodel.strands:" + seed));
            var rrng = TfPrng.MakeRng(TfPrng.HashSeed("furmodel.rough:" + seed));
            var trng = TfPrng.MakeRng(TfPrng.HashSeed("furmodel.tint:" + seed));
            var tParams = new TintParams();
            tParams.on = surface.warm != null;
            tParams.tipWarm = tipWarm * cvar;
            tParams.rootGrey = rootGrey * cvar;
            double clumpAng = Math.Max(0, j.clump) * clumpMaxAngle;
            // With zero strands the loop never runs, and the guard keeps the progress maths clear
            // of a divide by zero.
            float invCount = count > 0 ? 1f / count : 0f;
            for (int c = 0; c < count; c++)
            {
                // Progress and abort are checked every 2048 candidates, so an abort takes effect
                // within at most that many more candidates.
                if ((c & 2047) == 0)
                {
                    workProgress = 0.18f + 0.77f * c * invCount;
                    if (abortRequested) break;
                }
                // All seven draws are taken before any rejection, so every candidate uses the same
                // amount of the stream and a seed always gives the same layout.
                double cand0 = rng.Next();  // planar position
                double cand1 = rng.Next();
                double gapR = rng.Next();
                double valR = rng.Next();
                double bendR = rng.Next();
                double cx1 = rng.Next();
                double tipR = rng.Next();   // 10% of strands get a longer, lighter tip

                double p0 = cand0 * res, p1 = cand1 * res;
                // rng.Next is assumed to be below 1; the clamps keep a value of exactly 1 inside
                // the grid anyway.
                int cu = (int)p0, cv = (int)p1;
                if (cu >= res) cu = res - 1;
                if (cv >= res) cv = res - 1;
                int seedK = cv * res + cu;

                if (!j.mapped[seedK]) continue;
                // Gaps open more where the density noise is low; at dens 1 no candidate is
                // dropped.
                if (gapR < coat.gap * (1 - dens[seedK])) continue;

                double pxs = j.texelsPerWorld[seedK] * scale;
                if (pxs <= 0) continue;

                double layD = j.lay[seedK];
                double valBand = 0.46 + wash[seedK] * 0.2 + (valR - 0.5) * 0.26;
                bool valTip = tipR < 0.10;
                double layScale = 0.45 + 0.55 * layD;
                double strandLength = lengthMetres * coat.lenMul * pxs * layScale * (valTip ? 1.35 : 1);
                double tip = valTip ? Math.Min(1, coat.tip * 1.8 + 0.1) : coat.tip;
                tip = Math.Min(1, tip + (1 - layD) * 0.25);   // belly/underbelly: softer fur, lighter tip
                double r = Math.Max(minRadiusTexels, 0.62 * pxs);
                // The lock noise sets a shared angle for nearby strands, and cx1 adds a per-strand
                // jitter; both are in radians and are applied in DrawStrand.
                double offset = (locky[seedK] - 0.5) * 2 * coat.lockAngle + (cx1 - 0.5) * 2 * coat.jitter;
                double bend = (bendR - 0.5) * 0.5;
                double bodyV = valBand;
                double bandDark = coat.band;

                // markings: sampled half a strand along the growth direction; marked strands render
                // lighter and lose their dark band, gated areas darken
                if (marking != null)
                {
                    int cu2 = (int)(p0 + j.dirX[seedK] * strandLength * 0.5);
                    int cv2 = (int)(p1 + j.dirY[seedK] * strandLength * 0.5);
                    // The marking sample falls back to the root texel when half a strand's length
                    // leaves the grid or lands off the mesh.
                    int ck = (cu2 >= 0 && cv2 >= 0 && cu2 < res && cv2 < res) ? cv2 * res + cu2 : seedK;
                    if (!j.mapped[ck]) ck = seedK;

                    // A marking value of 0.5 or more fully whitens the strand and removes its
                    // band.
                    double sCover = marking[ck] * 2; if (sCover > 1) sCover = 1;
                    double shear = gate[ck];
                    bodyV *= 1 - 0.62 * shear;
                    bodyV += (0.96 - bodyV) * sCover;
                    bandDark = coat.band * (1 - sCover);
                }

                // Example: a lift of 0.25 with a multiplier of 2.5 stays 0.25 on flat fur (lay 1)
                // and becomes 0.625 where lay is 0.
                double strandLift = normalLift * (1 + (normalStandingLiftMul - 1) * (1 - layD));
                double strandRough = j.hairRough + (rrng.Next() - 0.5) * 2 * roughJitter;
                tParams.warm = (trng.Next() - 0.5) * 2 * tintJitter * cvar;
                if (marking != null) tParams.warm *= 1 - Math.Min(1, marking[seedK] * 2);

                DrawStrand(overlay, j, hashMap, maxSeamCrossings, crossCount, p0, p1, strandLength,
                           r, offset, bend, bodyV, bandDark, tip, coat.root, normals, normalRound,
                           strandLift, surface, strandRough, roughTipAdd, clumpAng, tParams);
                deposited++;
            }
            lastStrands = deposited;
            lastSeamCrossings = crossCount[0];

            // Skipped on abort, so an aborted build returns raw deposits and skips the shadow, but
            // contrast and grain are still applied.
            if (!abortRequested && j.depthShadow > 0.0)
            {
                int halo = Math.Max(1, (int)Math.Round(radiusTexels * shadowRadiusMul));
                surface.ApplyDepthShadow(overlay, j.mapped, halo, Math.Min(1, j.depthShadow), shadowGain, shadowMax);
            }

            TfField.ApplyContrast(overlay, j.p.contrast, j.p.midpoint);
            var grain = TfNoise.WhiteNoise(res, res, TfPrng.HashSeed("furmodel.grain:" + seed));
            TfField.AddGrain(overlay, grain, j.p.grain);
            workProgress = 1f;
            return overlay;
        }

        // per-texel gradient of the lock field, scaled to tile texels; neighbours only count when
        // they lie on the same surface sheet (close in world space)
        static void LockSlopes(Job j, float[] lockField)
        {
            int res = j.res, n = res * res;
            j.lockGX = new float[n];
            j.lockGY = new float[n];
            // Neighbours more than three spacings away in world space are on another island
            // despite being next in UV, so they are left out of the difference.
            float range2 = j.spacing * 3 * (j.spacing * 3);   // stay on one parameter sheet
            double lockWorld = j.tileWorld / 20.0;            // lockField's cell size
            // The outer texel ring is skipped, so its gradients stay 0.
            for (int v = 1; v < res - 1; v++)
            {
                for (int u = 1; u < res - 1; u++)
                {
                    int k = v * res + u;
                    if (!j.mapped[k]) continue;
                    // Example: a lock cell of 0.05 world units at 200 texels per world unit gives
                    // tpp 10; each gradient is multiplied by 10.
                    double tpp = lockWorld * j.texelsPerWorld[k];
                    if (tpp <= 0) continue;
                    int e = k - 1, w2 = k + 1, s = k - res, nn = k + res;
                    bool oe = j.mapped[e] && (j.wpos[e] - j.wpos[k]).sqrMagnitude < range2;
                    bool ow = j.mapped[w2] && (j.wpos[w2] - j.wpos[k]).sqrMagnitude < range2;
                    bool os = j.mapped[s] && (j.wpos[s] - j.wpos[k]).sqrMagnitude < range2;
                    bool on = j.mapped[nn] && (j.wpos[nn] - j.wpos[k]).sqrMagnitude < range2;
                    double gu = 0, gv = 0;
                    // Central difference when both sides share the sheet, one-sided when only one
                    // does, and 0 when the texel has no neighbour on its sheet.
                    if (oe && ow) gu = (lockField[w2] - lockField[e]) * 0.5;
                    else if (ow) gu = lockField[w2] - lockField[k];
                    else if (oe) gu = lockField[k] - lockField[e];
                    if (os && on) gv = (lockField[nn] - lockField[s]) * 0.5;
                    else if (on) gv = lockField[nn] - lockField[k];
                    else if (os) gv = lockField[k] - lockField[s];
                    j.lockGX[k] = (float)(gu * tpp);
                    j.lockGY[k] = (float)(gv * tpp);
                }
            }
        }

        // median texels-per-world over mapped texels, times the tile pixel size, sampled sparsely
        static double MedianPxs(Job j, double tilePx)
        {
            int n = j.res * j.res;
            // About 20,000 samples at most; at a res of 2048 the step is 209.
            int step = Math.Max(1, n / 20000);
            var subset = new System.Collections.Generic.List<float>();
            for (int k = 0; k < n; k += step)
                if (j.mapped[k] && j.texelsPerWorld[k] > 0) subset.Add(j.texelsPerWorld[k]);
            // 1.0 when no mapped texel has a positive density, so later sizes stay finite.
            if (subset.Count == 0) return 1.0;
            subset.Sort();
            // Upper median for even counts.
            return subset[subset.Count / 2] * tilePx;
        }

        // squared far-reject distance from a texel's own size (three texels), never below base2
        static float FarLimit2(Job j, int i, float base2)
        {
            float tp = j.texelsPerWorld[i];
            if (!(tp > 0)) return base2;
            // Three texels expressed in world units; example: 100 texels per world unit gives
            // 0.03, squared 0.0009.
            float lim = 3f / tp;
            return Math.Max(base2, lim * lim);
        }

        static void DrawStrand(float[] outp, Job j, TexelHash hash, int maxCross, int[] crossCount,
                               double sx, double sy, double len, double radius, double offset,
                               double bend, double body, double band, double tip, double root,
                               FurNormalField normals, double nRound, double nLift,
                               FurSurfaceMaps surf, double sRough, double roughTipAdd, double clumpAng,
                               TintParams tint)
        {
            int res = j.res;
            // About one sample every half texel, at least 2 steps, so the stamped discs overlap
            // with no holes.
            int steps = Math.Max(2, (int)Math.Ceiling(len / 0.5));
            double step = len / steps;
            double x = sx, y = sy;
            double coff = Math.Cos(offset), soff = Math.Sin(offset);
            // Uses the same three-spacing sheet radius as LockSlopes.
            float range2 = j.spacing * 3 * (j.spacing * 3);   // seam radius 3*spacing, squared
            int crossed = 0;                                  // seam crossings of this strand
            int cur = -1;                                     // last visited texel's grid site, for the far-reject distance

            for (int b = 0; b <= steps; b++)
            {
                int cxi = (int)Math.Floor(x), cyi = (int)Math.Floor(y);
                bool inGrid = cxi >= 0 && cyi >= 0 && cxi < res && cyi < res;
                int ci = inGrid ? cyi * res + cxi : -1;

                // cross a UV seam via the hash neighbour: local step along the strand's own growth
                // direction, capped per strand against zigzags (corner ping-pong)
                bool near = inGrid && j.mapped[ci]
                            && (cur < 0 || (j.wpos[ci] - j.wpos[cur]).sqrMagnitude < FarLimit2(j, cur, range2));
                if (!near)
                {
                    // A strand that starts off the mesh, or has reached its crossing cap, ends
                    // here instead of bouncing between two islands.
                    if (cur < 0 || crossed >= maxCross) return;
                    // probe one step ahead in world space from the last texel
                    float tp = j.texelsPerWorld[cur];
                    if (!(tp > 0)) return;
                    // step is in texels; dividing by texels per world unit turns it into a world
                    // distance along the growth direction.
                    Vector3 probe = j.wpos[cur] + j.wdir[cur] * (float)(step / tp);
                    int csx = cur % res, csy = cur / res;
                    int t = NearestAcross(j, hash, probe, csx, csy);
                    if (t < 0) return;
                    int ty = t / res, tx = t - ty * res;
                    // Resumes at the centre of the texel found on the far side, giving up the
                    // fractional position.
                    x = tx + 0.5; y = ty + 0.5;
                    cxi = tx; cyi = ty; ci = t;
                    crossed++;
                    crossCount[0]++;
                }
                cur = ci;

                double pos = (double)b / steps;
                // root tapers up from nothing to full width
                double root_ = body * (1 - root * (1 - Smoothstep(0, 0.4, pos)));
                // shaft notch
                if (band > 0) {
                    double dd = pos - 0.64;
                    // Gaussian notch centred at 64% of the length; 0.01125 = 2 * 0.075^2, so it is
                    // about 0.075 of the length wide.
                    root_ = root_ - body * band * Math.Exp(-(dd * dd) / 0.01125);
                }
                // blunt cap
                root_ = root_ + (0.97 - root_) * tip * Smoothstep(0.78, 1, pos);
                if (root_ < 0) root_ = 0;

                // travel direction: this texel's growth direction rotated by the strand's offset
                // and by its bend, which grows toward the tip
                double gux = j.dirX[ci], gvx = j.dirY[ci];
                double ang = bend * pos;
                double sa = Math.Sin(ang), aa = Math.Cos(ang);
                double lon = gux * coff - gvx * soff;
                double lov = gux * soff + gvx * coff;
                double u = lon * aa - lov * sa;
                double v = lon * sa + lov * aa;

                // clumping: turn further toward the local lock trend, more strongly toward the tip
                if (clumpAng > 0 && j.lockGX != null)
                {
                    // The 2D cross product of the lock gradient and the travel direction, clamped
                    // to ±1, sets the turn direction and strength.
                    double d = j.lockGX[ci] * -v + j.lockGY[ci] * u;
                    if (d > 1) d = 1; else if (d < -1) d = -1;
                    double ca = clumpAng * pos * pos * d, cs = Math.Sin(ca), cc = Math.Cos(ca);
                    double nu = u * cc - v * cs, nv = u * cs + v * cc;
                    u = nu; v = nv;
                }

                // root to tip: roughness rises toward the tip; warm toward the tip, grey at the root
                double rr = sRough + roughTipAdd * Smoothstep(0.7, 1, pos);
                double tw = 0, tg = 0;
                if (tint != null && tint.on) { tw = tint.warm + tint.tipWarm * Smoothstep(0.55, 1, pos); tg = tint.rootGrey * (1 - Smoothstep(0, 0.35, pos)); }

                // alpha: fade in at the root, ease out toward the tip
                double alpha = Smoothstep(0, 0.1, pos) * (1 - 0.45 * Smoothstep(0.75, 1, pos));
                // Every stamp blends at most halfway toward the strand value, so overlapping
                // strands build up instead of hiding each other.
                alpha = alpha * 0.5;

                // local width tapers with pos
                double rAt = radius * (1 - 0.55 * pos);
                double req = rAt + 0.5;   // half-width + half-pixel feather, in one place
                int xMin = (int)Math.Floor(x - req), xMax = (int)Math.Floor(x + req);
                int yMin = (int)Math.Floor(y - req), yMax = (int)Math.Floor(y + req);
                var wp = j.wpos[ci];
                // The sheet limit is scaled by the footprint size, so a wide stamp can still reach
                // its own neighbours but never texels of another island that sit next to it in UV.
                float lim2 = FarLimit2(j, ci, range2) * (float)((req + 1) * (req + 1));

                // stamp a round footprint with a half-texel antialiased edge
                for (int py = yMin; py <= yMax; py++)
                {
                    if (py < 0 || py >= res) continue;
                    double dyFromHead = py + 0.5 - y;
                    for (int px = xMin; px <= xMax; px++)
                    {
                        if (px < 0 || px >= res) continue;
                        int k = py * res + px;
                        if (!j.mapped[k]) continue;
                        if ((j.wpos[k] - wp).sqrMagnitude > lim2) continue;   // texels far away in 3D stay out
                        double dx = px + 0.5 - x;
                        double d = Math.Sqrt(dx * dx + dyFromHead * dyFromHead);
                        double cov = (rAt + 0.5) - d;
                        if (cov <= 0) continue;
                        if (cov > 1) cov = 1;
                        cov *= alpha;
                        // Lerps toward the strand value by cov rather than adding, so the overlay
                        // stays within the range of the values drawn.
                        outp[k] = (float)(outp[k] + (root_ - outp[k]) * cov);
                        if (surf != null)
                        {
                            // Surface roughness uses the same strand height and coverage as the
                            // colour, so the maps stay in line.
                            surf.Blend(k, FurNormalField.StrandHeight(u, v, dx, dyFromHead, req, pos),
                                       rr, cov);
                            if (surf.warm != null) surf.BlendTint(k, tw, tg, cov);
                        }
                        if (normals != null)
                        {
                            FurNormalField.StrandNormal(u, v, dx, dyFromHead, req, pos, nRound, nLift,
                                                        out double nx, out double ny, out double nz);
                            normals.Blend(k, nx, ny, nz, cov);
                            if (normals.h != null)
                                normals.BlendHeight(k, FurNormalField.StrandHeight(u, v, dx, dyFromHead, req, pos), cov);
                        }
                    }
                }

                // Advances along the bent, clumped direction; after a seam crossing the direction
                // comes from the new texel.
                x += u * step; y += v * step;
            }
        }
    }
}
