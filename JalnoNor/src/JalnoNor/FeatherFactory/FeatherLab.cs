/*
 * Builds feather imagery from hashed noise. Generate runs one parallel task per texel row of a
 * mapped model. It jitters one feather root per cell of a 3D world grid, tests each nearby root
 * against each texel in that texel's own surface frame, and composites the hits front to back into
 * gray, height, hue and sheen arrays on a FeatherJob. Per-root traits come from FeatherNoise
 * hashes of the root's cell index and seed, so a root looks the same from every texel and every
 * row. FeatherModelScratch holds one row's working arrays, and FillRoots refills its root list
 * only when the texel crosses into another cell. FeatherMarkings supplies marking masks and
 * per-feather body offsets, and FeatherPalette parses colour lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;

namespace JalnoNor.FeatherFactory
{
    public static class FeatherMarkings
    {
        /// <summary>
        /// Ids paired with display labels. Each id except "none" has a branch in Evaluate; "none"
        /// and any unknown id fall through it with no mask.
        /// </summary>
        public static List<JalnoNor.LabFactory.LabChoice> Choices()
        {
            var choices = new List<JalnoNor.LabFactory.LabChoice>();
            choices.Add(new JalnoNor.LabFactory.LabChoice("none", "None"));
            choices.Add(new JalnoNor.LabFactory.LabChoice("tipped", "Tipped (edge at tip)"));
            choices.Add(new JalnoNor.LabFactory.LabChoice("laced", "Laced (outline)"));
            choices.Add(new JalnoNor.LabFactory.LabChoice("scalloped", "Scalloped (core)"));
            choices.Add(new JalnoNor.LabFactory.LabChoice("barred", "Barred"));
            choices.Add(new JalnoNor.LabFactory.LabChoice("shaft", "Shaft streak"));
            choices.Add(new JalnoNor.LabFactory.LabChoice("spangled", "Spangled (tip spot)"));
            choices.Add(new JalnoNor.LabFactory.LabChoice("crescent", "Half moon"));
            choices.Add(new JalnoNor.LabFactory.LabChoice("eye", "Eye (ocellus)"));
            choices.Add(new JalnoNor.LabFactory.LabChoice("speckled", "Speckled"));
            choices.Add(new JalnoNor.LabFactory.LabChoice("mottled", "Mottled"));
            return choices;
        }

        /// <summary>
        /// Ids for Body. "none" and any id not matched there return 0.
        /// </summary>
        public static List<JalnoNor.LabFactory.LabChoice> BodyChoices()
        {
            var choices = new List<JalnoNor.LabFactory.LabChoice>();
            choices.Add(new JalnoNor.LabFactory.LabChoice("none", "None"));
            choices.Add(new JalnoNor.LabFactory.LabChoice("patches", "Patches"));
            choices.Add(new JalnoNor.LabFactory.LabChoice("rows", "Alternate rows"));
            choices.Add(new JalnoNor.LabFactory.LabChoice("bands", "Bands across"));
            choices.Add(new JalnoNor.LabFactory.LabChoice("random", "Odd feathers"));
            return choices;
        }

        /// <summary>
        /// Clamped smoothstep: 0 at or below a, 1 at or beyond b, with an S-curve between. With a
        /// greater than b it runs downhill, e.g. SS(1, 0.6, 0.8) = 0.5.
        /// </summary>
        private static double SS(double a, double b, double x)
        {
            double t = (x - a) / (b - a);
            t = (t < 0 ? 0 : (t > 1 ? 1 : t));
            return t * t * (3 - 2 * t);
        }

        // Each marking is evaluated in the frame of the feather it sits on: u across,
        // v along it. 'size' and 'softK' are 0..1 controls; 'id' varies it per feather.
        public static void Evaluate(string kind, double size, double softK, double u, double v,
            double wIn, double id, double b, out double mask, out double gray)
        {
            // mask stays 0 and gray stays -1 (no tone override) for any kind not matched below,
            // including "none". a is the distance from u = 0, and axial is wIn kept above zero, so
            // axial - a measures how far inside wIn the point lies. soft widens each transition
            // from 0.02 at softK 0 to 0.14 at softK 1.
            mask = 0;
            gray = -1;
            double a = Math.Abs(u);
            double axial = Math.Max(wIn, 0.0001);
            double soft = 0.02 + softK * 0.12;

            if (kind == "tipped")
            {
                // Example size 0.5 gives edge 0.17: points within 0.17 of the edge are fully
                // marked, fading over soft, and only from v 0.45 on, fully by 0.75.
                double edge = 0.06 + size * 0.22;
                mask = (1 - SS(edge, edge + soft, axial - a)) * SS(0.45, 0.75, v);
            }
            else if (kind == "laced")
            {
                double edge = 0.05 + size * 0.2;
                // Same edge band as tipped, but starting near the base (v 0.08 to 0.3), so it
                // outlines almost the whole feather.
                mask = (1 - SS(edge, edge + soft, axial - a)) * SS(0.08, 0.3, v);
            }
            else if (kind == "scalloped")
            {
                // The unmarked rim widens toward the tip. At size 0, depth is 0.072 at v 0 and
                // 0.216 at v 1, and only the part deeper than depth is marked.
                double depth = (0.12 + size * 0.5) * (0.6 + 1.2 * v);
                mask = SS(depth, depth + soft + 0.02, axial - a) * SS(0, 0.06, v);
            }
            else if (kind == "barred")
            {
                // Bar count falls as size grows: 8.5 cycles per unit of b at size 0, 2.5 at size
                // 1. id*0.37 shifts the phase so neighbouring feathers do not line up.
                double bars = 2.5 + (1 - size) * 6;
                double x = b * bars + id * 0.37;
                double bar = 0.5 + 0.5 * Math.Cos(x * Math.PI * 2);
                mask = SS(0.45 - soft * 2, 0.55 + soft * 2, bar) * SS(0.12, 0.3, v);
            }
            else if (kind == "shaft")
            {
                // Streak half-width grows from the base, is full by v 0.85, then narrows to 40% at
                // the tip.
                double thick = (0.05 + size * 0.35) * SS(0.1, 0.85, v) * (1 - SS(0.88, 1.0, v) * 0.6);
                mask = 1 - SS(thick, thick + soft + 0.03, a);
            }
            else if (kind == "spangled")
            {
                double spotV = 0.8;
                double spotR = 0.1 + size * 0.22;
                // Elliptical distance to a spot at v 0.8. The v term weighs more, so the spot is
                // wider across than it is long.
                double d = Math.Sqrt(u * u * 0.8 + (v - spotV) * (v - spotV) * 2.2);
                mask = 1 - SS(spotR, spotR + soft + 0.02, d);
            }
            else if (kind == "crescent")
            {
                double spotV = 0.74;
                double r = 0.2 + size * 0.25;
                double d1 = Math.Sqrt(u * u + (v - spotV) * (v - spotV) * 2);
                double d2 = Math.Sqrt(u * u * 1.1 + (v - spotV + 0.1) * (v - spotV + 0.1) * 2);
                // Inside the first circle and outside the second, whose centre sits 0.1 lower in
                // v, leaving a crescent toward the tip.
                mask = (1 - SS(r, r + soft, d1)) * SS(r * 0.85, r * 0.85 + soft, d2);
            }
            else if (kind == "eye")
            {
                // Concentric rings around a tip point. gray overrides the tone.
                double spotV = 0.66;
                // d is divided by rs, so the rings keep their proportions as size changes. Past d
                // 0.62 the method returns with no mask and no gray override. Inside that, each
                // band sets its own tone: darkest at the centre, lightest between 0.38 and 0.5.
                double rs = 0.55 + size * 0.6;
                double d = Math.Sqrt(u * u * 1.2 + (v - spotV) * (v - spotV) * 3.2) / rs;
                double g = -1;
                if (d < 0.16) g = 0.02;
                else if (d < 0.28) g = 0.22;
                else if (d < 0.38) g = 0.48;
                else if (d < 0.5) g = 0.9;
                else if (d < 0.62) g = 0.7;
                if (g < 0) return;
                gray = g;
                mask = 1 - SS(0.56, 0.62 + soft, d);
            }
            else if (kind == "speckled")
            {
                // Noise scale runs from 31 at size 0 to 9 at size 1. Only noise above about 0.72
                // becomes a speck, so specks stay sparse. u is sampled at a lower rate than v,
                // stretching specks across.
                double scale = 9 + (1 - size) * 22;
                double n = FeatherNoise.Value(u * scale * 0.5 + id * 31.7, v * scale * 1.4, 5);
                mask = SS(0.72 - soft, 0.78, n);
            }
            else if (kind == "mottled")
            {
                // Octave weights 0.7 and 0.3 keep the sum in 0..1, and the threshold sits near the
                // middle, 0.5 to 0.56.
                double scale = 2.5 + (1 - size) * 5;
                double n = FeatherNoise.Value(u * scale + id * 17.3, v * scale * 1.6, 9) * 0.7
                         + FeatherNoise.Value(u * scale * 3, v * scale * 4, 13) * 0.3;
                mask = SS(0.5 - soft, 0.56 + soft, n);
            }
        }

        // Body pattern for one feather by its row and column: a lift (positive) or a
        // dip (negative), scaled by 'amount'; 0 leaves the feather alone.
        public static double Body(string kind, double amount, int r, int c, int R, int C, double x, double y, int seed)
        {
            // Example with amount 0.5: rows gives +0.3 on even rows and -0.3 on odd ones, and
            // patches spans about -0.8..0.8 because PeriodicFbm's 0..1 is mapped to -1..1 and
            // scaled by 1.6. For negative r, r % 2 is -1 in C#, so negative odd rows also dip.
            if (kind == "none" || amount == 0) return 0;
            double raw = 0;
            switch (kind)
            {
                case "patches":
                    raw = FeatherNoise.PeriodicFbm(x * 3, y * 3, 3, seed + 101) * 2 - 1;
                    raw *= 1.6;
                    break;
                case "rows":
                    // Every other row steps back a little, like feathers laid in rows.
                    raw = (r % 2 == 0) ? 0.6 : -0.6;
                    break;
                // cos(4πy) gives two bands per unit of y, within ±0.8.
                case "bands":
                    // Slow bands running across the body.
                    raw = Math.Cos(y * Math.PI * 2 * 2) * 0.8;
                    break;
                case "random":
                    // Feathers whose hash of row, column and seed falls below 0.18 stand out by
                    // the full amount; the rest sink slightly, by 0.15.
                    raw = FeatherNoise.Hash(r, c, seed, 77) < 0.18 ? 1 : -0.15;
                    break;
            }
            return raw * amount;
        }
    }

    // Per-thread working arrays: the candidate lattice and the list of nearby roots.
    public class FeatherModelScratch
    {
        /// <summary>
        /// Per-candidate feather traits, filled by index as candidates are accepted. R 1 by C
        /// capacity makes it a single row as long as maxCandidates.
        /// </summary>
        public FeatherLattice lat;
        public float[] fade;
        public FeatherRowScratch row;
        public int cap;
        /// <summary>
        /// World positions of the roots gathered by FillRoots, with their integer cells in kx, ky,
        /// kz. Only the first listCount entries are valid.
        /// </summary>
        public double[] rx, ry, rz;
        public int[] kx, ky, kz;
        public int listCount;
        /// <summary>
        /// Cell whose neighbourhood the root list currently holds. haveBase is false until the
        /// first FillRoots, which forces a fill.
        /// </summary>
        public int bx, by, bz;
        public bool haveBase;

        /// <summary>
        /// listCapacity must be at least (2R+1)^3, the most roots FillRoots can write.
        /// </summary>
        public FeatherModelScratch(int capacity, int listCapacity)
        {
            rx = new double[listCapacity];
            ry = new double[listCapacity];
            rz = new double[listCapacity];
            kx = new int[listCapacity];
            ky = new int[listCapacity];
            kz = new int[listCapacity];
            cap = capacity;
            lat = new FeatherLattice();
            lat.R = 1;
            lat.C = capacity;
            lat.jx = new float[capacity];
            lat.jy = new float[capacity];
            lat.scale = new float[capacity];
            lat.ang = new float[capacity];
            lat.ca = new float[capacity];
            lat.sa = new float[capacity];
            lat.tone = new float[capacity];
            lat.id = new float[capacity];
            lat.bend = new float[capacity];
            lat.tie = new float[capacity];
            lat.body = new float[capacity];
            lat.hue = new float[capacity];
            fade = new float[capacity];
            row = new FeatherRowScratch(3);
        }
    }

    public static class FeatherNoise
    {
        /// <summary>
        /// Mixes four ints into a value in [0, 1) by dividing the 32-bit result by 2^32. The same
        /// inputs always give the same value, so every thread can recompute a root's traits on its
        /// own.
        /// </summary>
        public static double Hash(int a, int b, int c, int d)
        {
            uint h = 0x9E3779B9u ^ (uint)a;
            h = (h ^ (h >> 16)) * 0x85EBCA6Bu ^ (uint)b * 668265263u;
            h = (h ^ (h >> 13)) * 0xC2B2AE35u ^ (uint)c * 374761393u;
            h = (h ^ (h >> 16)) * 0x85EBCA6Bu ^ (uint)d * 1640531527u;
            h = (h ^ (h >> 13)) * 0xC2B2AE35u;
            return (h ^ (h >> 16)) / 4294967296.0;
        }

        /// <summary>
        /// A cheaper three-input hash with the same [0, 1) range.
        /// </summary>
        public static double HashFast(int a, int b, int c)
        {
            uint h = ((uint)a ^ 739982445u) * 695872825u
                   ^ ((uint)b + 1663821227u) * 0x85EBCA6Bu
                   ^ ((uint)c + 461845907u) * 0xCC9E2D51u;
            h = (h ^ (h >> 15)) * 739982445u;
            return (h ^ (h >> 13)) / 4294967296.0;
        }

        /// <summary>
        /// Non-negative remainder, e.g. Mod(-1, 3) = 2, so lattice wrapping works for negative
        /// coordinates.
        /// </summary>
        public static int Mod(int a, int n)
        {
            int r = a % n;
            return r >= 0 ? r : r + n;
        }

        public static double Smooth(double t)
        {
            return t * t * (3 - 2 * t);
        }

        // Value noise that repeats every 'period' cells.
        public static double Periodic(double x, double y, int period, int seed)
        {
            // Bilinear blend of hashed lattice corners with smoothed weights. Wrapping the corner
            // indices with Mod makes x and x + period give the same value, so the pattern tiles;
            // with period 3, corners at x0 2 and 3 use columns 2 and 0.
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = Smooth(x - x0), fy = Smooth(y - y0);
            int xa = Mod(x0, period), xb = Mod(x0 + 1, period);
            int ya = Mod(y0, period), yb = Mod(y0 + 1, period);
            double h00 = Hash(xa, ya, seed, 11);
            double h10 = Hash(xb, ya, seed, 11);
            double h01 = Hash(xa, yb, seed, 11);
            double h11 = Hash(xb, yb, seed, 11);
            double top = h00 + (h10 - h00) * fx;
            return top + (h01 + (h11 - h01) * fx - top) * fy;
        }

        public static double PeriodicFbm(double x, double y, int period, int seed)
        {
            // The second octave doubles both frequency and period, so it still repeats every
            // period units of x. Weights 0.65 + 0.35 keep the result in [0, 1).
            return Periodic(x, y, period, seed) * 0.65 + Periodic(x * 2, y * 2, period * 2, seed + 7) * 0.35;
        }

        public static double Value(double x, double y, int seed)
        {
            // Same bilinear value noise without wrapping, so it does not repeat. Salt 3 keeps it
            // apart from Periodic's salt 11.
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = Smooth(x - x0), fy = Smooth(y - y0);
            double h00 = Hash(x0, y0, seed, 3);
            double h10 = Hash(x0 + 1, y0, seed, 3);
            double h01 = Hash(x0, y0 + 1, seed, 3);
            double h11 = Hash(x0 + 1, y0 + 1, seed, 3);
            double top = h00 + (h10 - h00) * fx;
            double bottom = h01 + (h11 - h01) * fx;
            return top + (bottom - top) * fy;
        }
    }

    // Lays feathers over a model's surface, pointing the way the painted direction says.
    public class FeatherOnModelGenerator : JalnoNor.LabFactory.LabModelGenerator
    {
        public double gridRows = 0.9;     // root-grid spacing, in a row's down-the-feather length
        public double jitter = 0.9;          // how far a row's rest point may move about its cell
        public double slab = 0.5;            // overlay half-depth, in root-grid spacings
        public int maxReachCells = 8;        // cap on the window, so a tall feather cannot blow memory per pixel
        public int fillPasses = 2;           // extra passes that fill the gaps the first one leaves
        public double fillSlab1 = 2.5;       // second pass: slab depth times this (pass 3 uses fillSlab2)
        public double fillSlab2 = 4.0;
        public int maxCandidates = 256;      // cap on the per-pixel ordering array

        /// <summary>
        /// Figures from the last Generate. The fill percentages are shares of mapped texels.
        /// </summary>
        public int lastReachCells;
        public double lastRootSpacingWorld;
        public int lastMostCandidates;
        public float lastFill1Pct;
        public float lastFill2Pct;
        public float lastBarePct;
        public override string LayerName() { return "Feathers"; }
        public override string FollowsWhat() { return "feather tips pointing"; }

        private static double SS(double a, double b, double x)
        {
            double t = (x - a) / (b - a);
            t = (t < 0 ? 0 : (t > 1 ? 1 : t));
            return t * t * (3 - 2 * t);
        }

        public override JalnoNor.LabFactory.LabModelResult Generate(JalnoNor.LabFactory.LabModelJob j)
        {
            // Derives the grid spacing and reach, shades every mapped texel in parallel rows, then
            // gathers statistics and builds relief. Returns null if aborted.
            var sw = Stopwatch.StartNew();
            workProgress = 0;
            var s = j.s;
            int res = j.res;
            // The feather grid follows the texels per tile, within 32..16384.
            int N = (int)Math.Max(32, Math.Min(16384, Math.Round(j.TexelsPerTile())));
            // N only configures the FeatherContext; the output arrays use res.
            var c = FeatherContext.From(s, N);
            double tileWorld = j.tileWorld;
            double inv = 1.0 / tileWorld;
            double irr = s.Get("irregular");
            int seed = s.Int("seed");
            double hueSpread = s.Get("hueSpread");
            double hueDrift = s.Get("hueDrift");
            string bodyKind = s.Text("body");
            double bodyAmt = s.Get("bodyAmt");
            string point = c.kPoint;
            double kWave = c.kWave;
            // Spacing scales with the geometric mean of sx and sy. Example: gridRows 0.9, sx 0.04,
            // sy 0.09 and tileWorld 2 give 0.9*0.06*2 = 0.108.
            double G = gridRows * Math.Sqrt(c.sx * c.sy) * tileWorld;     // root-grid spacing, world units
            double thick = slab * G * inv;                              // overlap slab, core texels
            // Up to three passes. The later ones reach deeper and only paint what the
            // passes before them left open.
            int passes = 1 + Math.Max(0, Math.Min(2, fillPasses));
            double fillF = passes > 2 ? Math.Max(fillSlab1, fillSlab2)
                                      : passes > 1 ? fillSlab1 : 1.0;
            if (fillF < 1.0) fillF = 1.0;
            double fillThick = thick * fillF;

            // Reach bound: how far from its root a feather can still draw, sideways,
            // along its length and in depth.
            double Wbase = c.Wbase * (1.0 + 0.2 * irr);
            double Llen = c.Lmax;                              // the long extent
            double reachW = Wbase * 1.1 + Llen * Math.Sin(0.25 * irr) + c.kCurve * 0.35 * Wbase + c.shadowW;
            double reachUp = Llen * 1.05 + c.shadowW;
            // The extents are combined as a 3D diagonal and multiplied back by tileWorld, so reach
            // is in world units like G.
            double reach = Math.Sqrt(reachUp * reachUp + reachW * reachW + fillThick * fillThick) * tileWorld;
            // Example reach 0.5 with G 0.108: 0.5/0.108 + 0.5 = 5.13, so R = 6 cells each way.
            int R = (int)Math.Ceiling(reach / G + 0.5);
            if (R > maxReachCells)
            {
                // Cap memory per pixel: a coarser root grid instead of a wider window.
                R = maxReachCells;
                // Chosen so reach / G + 0.5 equals R exactly; e.g. reach 1.5 with R 8 gives G 0.2.
                // thick and fillThick are recomputed because they scale with G.
                G = reach / (R - 0.5);
                thick = slab * G * inv;
                fillThick = thick * fillF;
            }
            lastReachCells = R;
            lastRootSpacingWorld = G;
            // Every cell of the cube fits, so FillRoots cannot overrun. R 8 gives 4913 entries per
            // scratch.
            int listCap = (2 * R + 1) * (2 * R + 1) * (2 * R + 1);
            int cap = maxCandidates;

            // A root more than reach plus about half a cell's diagonal out cannot reach
            // the texel, so it is dropped before the test. Distance squared.
            double listR2 = (reach + G * 0.87) * (reach + G * 0.87);

            var job = new FeatherJob(s, res);
            job.c = c;
            job.sy = c.sy;

            int rowsDone = 0;
            int most = 0;
            long fillFilled = 0, fillTwice = 0, fillBare = 0, fillTotal = 0;   // texels that needed a 2nd or 3rd pass, stayed bare, in all
            // One iteration per texel row. Each row writes only its own indices of the job arrays
            // and keeps private counters, which are merged after the row.
            Parallel.For(0, res, (int y, ParallelLoopState loop) =>
            {
                if (abortRequested) { loop.Stop(); return; }
                // A fresh scratch per row, so no two threads share one. haveBase starts false, so
                // the first mapped texel of each row fills the root list.
                var scratch = new FeatherModelScratch(cap, listCap);
                var L = scratch.lat;
                var lay = scratch.row.lay;
                var cand = scratch.row.t;        // reusable candidate, copied into the layers when it wins a slot
                var misses = scratch.row.misses;
                int layN = lay.Length;
                int rowMost = 0;

                long fFilled = 0, fTwice = 0, fBare = 0, fTotal = 0;
                for (int x = 0; x < res; x++)
                {
                    int i = y * res + x;
                    // Unmapped texels are left unwritten and are not counted in the fill
                    // statistics.
                    if (!j.mapped[i]) continue;
                    fTotal++;

                    var n0 = j.wnrm[i];
                    // A near-zero normal falls back to world up so that the frame below is
                    // defined.
                    if (n0.sqrMagnitude < 1e-12f) n0 = Vector3.up;
                    n0.Normalize();
                    Vector3 along0 = OnSurface(j.wdir[i], n0);
                    Vector3 across0 = Vector3.Cross(n0, along0).normalized;
                    Vector3 fwdUp = along0;           // where the tip actually points
                    // Tip direction: "up" reverses the painted direction, "right" and "left" turn
                    // it sideways, and any other value keeps it.
                    if (point == "up") fwdUp = -along0;
                    else if (point == "right") fwdUp = across0;
                    else if (point == "left") fwdUp = -across0;
                    // Depth, along and across below are projections of the root-to-texel offset
                    // onto the normal, fwdUp and this axis.
                    Vector3 cross = Vector3.Cross(n0, fwdUp).normalized;

                    Vector3 p = j.wpos[i];
                    // The root list only changes when the texel moves into another cell.
                    int ix = (int)Math.Floor(p.x / G), iy = (int)Math.Floor(p.y / G), iz = (int)Math.Floor(p.z / G);
                    // Neighbouring texels usually share a cell, so they reuse the list.
                    if (!scratch.haveBase || ix != scratch.bx || iy != scratch.by || iz != scratch.bz)
                        FillRoots(scratch, ix, iy, iz, R, G, listR2, seed);

                    // A sideways shift of up to kWave*sx*0.6 that oscillates twice per tile unit
                    // along the tip direction, so rows of feathers wave.
                    double waveK = kWave > 0 ? kWave * c.sx * 0.6 * Math.Sin((p.x * fwdUp.x + p.y * fwdUp.y + p.z * fwdUp.z) * inv * Math.PI * 4.0) : 0.0;

                    // The first pass decides the colour wherever it reaches. Later passes
                    // look deeper, skip the feathers the first already drew, and paint
                    // only what is left open.
                    double shade = 0, rl = 0, hueS = 0, hueC = 0, sheenPer = 0;
                    // gap is the uncovered share of the texel; each layer covers alpha of what
                    // remains.
                    double gap = 1.0;         // what is left of the texel to cover
                    for (int pass = 0; pass < passes && gap > 0.01; pass++)
                    {
                        // Example thick 0.3, fillSlab1 2.5, fillSlab2 4: pass 0 takes depths
                        // 0..0.3, pass 1 takes 0.18..0.75, and pass 2 takes 0.18..1.2. Roots
                        // shallower than 0.6*thick had full weight in pass 0, so later passes skip
                        // them.
                        double lim = pass == 0 ? thick : thick * (pass == 1 ? fillSlab1 : fillSlab2);
                        double low = pass == 0 ? -1.0 : thick * 0.6;
                        // Counts texels that still had a gap on reaching pass 1 and pass 2.
                        if (pass == 1) fFilled++;
                        else if (pass == 2) fTwice++;
                        // -1e9 marks a slot as empty; the compositing loop stops at the first slot
                        // below -1e8.
                        for (int k = 0; k < layN; k++) lay[k].prio = -1e9;
                        misses.Clear();
                        int nLay = 0;

                        // Stops once cap candidates are accepted, since nLay indexes lattice
                        // arrays sized maxCandidates.
                        for (int k = 0; k < scratch.listCount && nLay < cap; k++)
                        {
                            double ddx = p.x - scratch.rx[k];
                            double ddy = p.y - scratch.ry[k];
                            double ddz = p.z - scratch.rz[k];

                            double zz = (ddx * n0.x + ddy * n0.y + ddz * n0.z) * inv;   // depth along the normal, texels
                            double zAbs = zz < 0 ? -zz : zz;
                            if (zAbs > lim || zAbs <= low) continue;
                            double along = (ddx * fwdUp.x + ddy * fwdUp.y + ddz * fwdUp.z) * inv;
                            // Cheap rejection before the costlier TestFrame: roots too far behind
                            // the texel along the tip, beyond reachUp ahead, or beyond reachW
                            // sideways cannot cover it.
                            if (along < -0.1 * c.Lmax || along > reachUp) continue;
                            double across = (ddx * cross.x + ddy * cross.y + ddz * cross.z) * inv + waveK;
                            if (across > reachW || across < -reachW) continue;

                            int kx = scratch.kx[k], ky = scratch.ky[k], kz = scratch.kz[k];
                            // Example: zAbs at half of lim gives 1 - 0.3*0.25 = 0.925, shrinking
                            // that feather by 7.5%.
                            double edgeFade = 1.0 - 0.30 * (zAbs / lim) * (zAbs / lim);    // thicker at the surface, thinner out at the edge
                            // Traits come from salts 3..10 of H on the root's cell, so a root
                            // keeps the same scale, angle, id, bend, tie, tone and hue from every
                            // texel.
                            L.scale[nLay] = (float)((1.0 + (H(kx, ky, kz, seed, 3) - 0.5) * 0.35 * irr) * edgeFade);
                            // Tilt of up to ±0.25*irr radians. vAx and wAx rotate the (across,
                            // along) offset by it into the feather's own frame.
                            double aw = (H(kx, ky, kz, seed, 4) - 0.5) * 0.5 * irr;
                            L.ang[nLay] = (float)aw;
                            L.ca[nLay] = (float)Math.Cos(aw);
                            L.sa[nLay] = (float)Math.Sin(aw);
                            double vAx = across * L.sa[nLay] + along * L.ca[nLay];
                            double wAx = across * L.ca[nLay] - along * L.sa[nLay];
                            L.id[nLay] = (float)H(kx, ky, kz, seed, 6);
                            // Feathers whose hash is below 0.8 bend one way and the rest the other
                            // way, with strength 0.6..1.
                            L.bend[nLay] = (float)((H(kx, ky, kz, seed, 7) < 0.8 ? 1 : -1) * (0.6 + 0.4 * H(kx, ky, kz, seed, 8)));
                            L.tie[nLay] = (float)(H(kx, ky, kz, seed, 9) * 0.03);

                            double overlap = SS(lim, lim * 0.6, zAbs);   // fades out toward the slab's edge
                            // TestFrame returns the coverage here and fills cand, including the
                            // prio and outside values read below.
                            double alpha = FeatherTileGenerator.TestFrame(c, L, nLay, vAx, wAx, cand) * overlap;
                            cand.alpha = alpha;
                            if (alpha > 0.002)
                            {
                                L.tone[nLay] = (float)H(kx, ky, kz, seed, 5);
                                // Folds the 3D root position into a 2D pattern coordinate, with y
                                // flipped, for body patterns and hue drift. Rows and columns are
                                // counted in units of sy and sx.
                                double bX = (scratch.rx[k] + scratch.rz[k] * 0.37) * inv;
                                double bY = -scratch.ry[k] * inv;
                                int bR = (int)Math.Floor(bY / c.sy), bC = (int)Math.Floor(bX / c.sx);
                                L.body[nLay] = (float)FeatherMarkings.Body(bodyKind, bodyAmt, bR, bC, c.lat.R, c.lat.C, bX, bY, seed);
                                // Per-feather hue jitter within ±hueSpread/2, plus a slow drift
                                // within ±hueDrift.
                                L.hue[nLay] = (float)((H(kx, ky, kz, seed, 10) - 0.5) * hueSpread
                                    + (FeatherNoise.PeriodicFbm(bX * 2, bY * 2, 2, seed + 211) - 0.5) * 2.0 * hueDrift);

                                for (int slot = 0; slot < layN; slot++)
                                {
                                    // Keep the layers sorted by priority, highest first.
                                    if (cand.prio > lay[slot].prio)
                                    {
                                        // Insertion shifts the lower slots down and drops the last
                                        // one. A candidate whose prio beats no slot is discarded,
                                        // though it still counts in nLay.
                                        for (int mv = layN - 1; mv > slot; mv--) lay[mv].CopyFrom(lay[mv - 1]);
                                        lay[slot].CopyFrom(cand);
                                        break;
                                    }
                                }
                                nLay++;
                            }
                            else if (cand.outside < c.shadowW && overlap > 0.5)
                            {
                                // Near misses within shadowW, from roots where overlap is above
                                // 0.5, are kept as flat (prio, outside) pairs so they can shadow
                                // lower layers.
                                misses.Add(cand.prio);
                                misses.Add(cand.outside);
                            }
                        }
                        if (nLay > rowMost) rowMost = nLay;

                        // Composites the kept layers front to back. Example alphas 0.8 then 0.5:
                        // the first takes 0.8, leaving gap 0.2; the second takes 0.5*0.2 = 0.1,
                        // leaving 0.1.
                        for (int slot = 0; slot < layN && gap > 0.01; slot++)
                        {
                            var w = lay[slot];
                            if (w.prio < -1e8) break;
                            double sh, wRel, sp;
                            FeatherTileGenerator.Shade(c, L, w, out sh, out wRel, out sp);

                            double shadowHere = 0;
                            // Only misses with a higher prio than this layer shade it, and the
                            // strongest wins; outside at a quarter of shadowW gives 0.75.
                            for (int mi = 0; mi < misses.Count; mi += 2)
                                if (misses[mi] > w.prio)
                                {
                                    double o = 1.0 - misses[mi + 1] / c.shadowW;
                                    if (o > shadowHere) shadowHere = o;
                                }
                            double seen = 1.0 - gap;     // how much of the texel is already covered
                            // Shade darkens by up to 55% times kShadow under full shadow, and by
                            // up to a further 20% times kShadow as layers above cover the texel.
                            sh *= (1 - 0.55 * c.kShadow * shadowHere * shadowHere) * (1 - 0.2 * c.kShadow * seen);
                            wRel -= 0.08 * c.kRelief * shadowHere;

                            double a = w.alpha * gap;
                            shade += sh * a; rl += wRel * a; gap -= a;
                            sheenPer += sp * a * (1 - 0.5 * shadowHere * shadowHere);
                            // Hue is averaged as an angle, summing cos and sin weighted by
                            // coverage, so hues near 0 and near 1 do not average to 0.5.
                            double hv = L.hue[w.i] * Math.PI * 2; hueS += Math.Cos(hv) * a; hueC += Math.Sin(hv) * a;
                        }
                    }
                    // Whatever gap is left shows a dark floor: gray 0.12 and a height 0.15*kRelief
                    // below zero.
                    if (gap > 0.01) fBare++;
                    shade += 0.12 * gap;
                    rl += -0.15 * c.kRelief * gap;

                    job.gray[i] = (float)shade;
                    job.height[i] = (float)rl;
                    // Converts the mean angle back to turns, in -0.5..0.5. It is 0 when no layer
                    // contributed.
                    job.hue[i] = (float)(hueS == 0 && hueC == 0 ? 0 : Math.Atan2(hueC, hueS) / (Math.PI * 2));
                    job.sheen[i] = (float)sheenPer;
                }

                // most is shared across rows, hence the lock; the counters use Interlocked.
                lock (job) { if (rowMost > most) most = rowMost; }
                System.Threading.Interlocked.Add(ref fillFilled, fFilled);
                System.Threading.Interlocked.Add(ref fillTwice, fTwice);
                System.Threading.Interlocked.Add(ref fillBare, fBare);
                System.Threading.Interlocked.Add(ref fillTotal, fTotal);
                int done = System.Threading.Interlocked.Increment(ref rowsDone);
                // Progress counts finished rows, which complete in any order.
                workProgress = (float)done / res;
            });

            // An abort stops new rows from starting; rows already running finish, and then no
            // result is returned.
            if (abortRequested) return null;

            lastMostCandidates = most;
            // Taking the max with 1 keeps the percentages finite when no texel is mapped.
            double cover = Math.Max(1, fillTotal);
            lastFill1Pct = (float)(100.0 * fillFilled / cover);
            lastFill2Pct = (float)(100.0 * fillTwice / cover);
            lastBarePct = (float)(100.0 * fillBare / cover);

            var result = new JalnoNor.LabFactory.LabModelResult();
            result.job = job;
            result.height = job.height;
            // Same scaling as FeatherMaps.Normal, but with texels per tile in place of the map
            // size.
            result.normalK = s.Get("normalStrength") * (c.sy * 0.12) * j.TexelsPerTile() * 0.5;

            // Relief as 0..1, from the bare-gap depth up to a full lift.
            var relief = new float[res * res];
            // Example kRelief 1: lo is -0.15 and hi is 1, so a bare texel maps to 0 and height
            // 0.425 maps to 0.5. Unmapped texels, and every texel when kRelief is near zero, stay
            // at 0.
            double kRelief = c.kRelief;
            if (kRelief > 0.0001)
            {
                double lo = -0.15 * kRelief;
                double hi = 1.0 * kRelief;
                for (int i = 0; i < relief.Length; i++)
                    relief[i] = j.mapped[i] ? Mathf.Clamp01((float)((job.height[i] - lo) / (hi - lo))) : 0f;
            }
            result.relief = relief;
            result.note = "feathers about " + G.ToString("0.0000") + " apart, gaps filled on " + lastFill1Pct.ToString("0.0") + "% (" + lastFill2Pct.ToString("0.0") + "% twice, " + lastBarePct.ToString("0.00") + "% bare)";

            sw.Stop();
            lastMs = sw.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// Packs seed and salt into one hash input. The salts used here stay below 64, so distinct
        /// (seed, salt) pairs give distinct inputs.
        /// </summary>
        private static double H(int cx, int cy, int cz, int seed, int salt)
        {
            return FeatherNoise.Hash(cx, cy, cz, seed * 64 + salt);
        }

        // Collects the jittered roots of the cells around (ix, iy, iz) that lie
        // within reach of that cell's centre.
        private void FillRoots(FeatherModelScratch sc, int ix, int iy, int iz, int R, double G, double r2, int seed)
        {
            // Stores the base cell first so later texels in the same cell skip the refill. Scans
            // every cell of the (2R+1)^3 cube and places each root at its cell centre plus a
            // hashed offset of up to ±jitter/2 cells per axis. It keeps only roots within sqrt(r2)
            // of the base cell's centre, which trims the per-texel loop in Generate.
            sc.bx = ix; sc.by = iy; sc.bz = iz; sc.haveBase = true;
            sc.listCount = 0;

            double cx = (ix + .5) * G, cy = (iy + .5) * G, cz = (iz + .5) * G;
            double jit = jitter;
            for (int dz = -R; dz <= R; dz++)
                for (int dy = -R; dy <= R; dy++)
                for (int dx = -R; dx <= R; dx++)
                {
                    int qx = ix + dx, qy = iy + dy, qz = iz + dz;
                    double x = (qx + .5 + (H(qx, qy, qz, seed, 1) - .5) * jit) * G;
                    double y = (qy + .5 + (H(qx, qy, qz, seed, 2) - .5) * jit) * G;
                    double z = (qz + .5 + (H(qx, qy, qz, seed, 11) - .5) * jit) * G;
                    double ddx = x - cx, ddy = y - cy, ddz = z - cz;
                    if (ddx * ddx + ddy * ddy + ddz * ddz > r2) continue;
                    int k = sc.listCount;
                    sc.rx[k] = x; sc.ry[k] = y; sc.rz[k] = z; sc.kx[k] = qx; sc.ky[k] = qy; sc.kz[k] = qz;
                    sc.listCount = k + 1;
                }
        }
    }

    // A named list of colours, read from "#rrggbb" strings into 0..255 channels.
    public class FeatherPalette
    {
        /// <summary>
        /// One entry per colour, each an array of red, green and blue.
        /// </summary>
        public double[][] rgb;
        public string id = "";
        public string name = "";

        public FeatherPalette(string id, string name, params string[] hex)
        {
            this.id = id;
            this.name = name;
            rgb = new double[hex.Length][];
            for (int i = 0; i < hex.Length; i++)
            {
                // Each string must hold at least six hex digits after any leading '#'; only the
                // first six are read.
                string h = hex[i].TrimStart('#');
                rgb[i] = new double[]
                {
                    Convert.ToInt32(h.Substring(0, 2), 16),
                    Convert.ToInt32(h.Substring(2, 2), 16),
                    Convert.ToInt32(h.Substring(4, 2), 16)
                };
            }
        }
    }
}
