using System;
using System.Collections.Generic;
using UnityEngine;

// ============================================================================
//  VINE GROWTH
//  The simulation that runs when you click Grow Vine. Nothing here touches the
//  mesh or the UI; it just walks strands across the surface, records vertices on
//  each, and lets the caller tessellate that into ribbon quads.
//
//  Stems and tendrils are the same strand. A tendril is a strand with no leaves,
//  a curling end, and a bounded lifetime.
//
//  Every ray here starts `lift` above the surface, and the verts it records sit
//  there too, so strands and leaves all land on one shell.
//  ============================================================================
public class VineGrowth
{
    // Step length, in units of modelSize / 1100, so a vine keeps the same scale
    // on a model of any size.
    public const float SimStep = 3.2f;

    // Stats, for tuning and the console
    public int steps, rays, branches, tendrilCount, curls, tookOff, landings, neverLanded;
    public bool hitLimit;
    public float ms;

    public readonly List<VineStrand> strands = new List<VineStrand>();
    public readonly List<VineLeaf> leaves = new List<VineLeaf>();
    public float modelSize = 1f;
    public float unit = 1f;

    // Bounds on how much a seed can draw.
    public int maxStrands = 220;
    public int maxSteps = 26000;
    public int maxLeaves = 900;

    /// <summary>
    /// Hard cap on how many steps any one strand may take while it has no surface
    /// contact. A strand that reaches this without landing is abandoned.
    /// </summary>
    public int maxFlight = 600;

    /// <summary>
    /// How far a strand with no surface contact searches for a surface to land on.
    /// </summary>
    public float landRange;

    // Shared lift; see the note at the top of the file.
    private float lift;

    private VinePathData d;

    // Guide path the strands follow.
    private RibbonPathCurve guide;

    /// <summary>Total number of verts recorded across all strands.</summary>
    public int PointCount()
    {
        int total = 0;
        for (int i = 0; i < strands.Count; i++)
            total += strands[i].Count;
        return total;
    }

    // ---- entry point ----

    /// <summary>
    /// Grow a vine over the model's visible surface, starting from the guide
    /// path. Synchronous: the whole run happens in one call.
    /// </summary>
    public static VineGrowth Grow(VinePathData d, RibbonPathCurve guide,
                                  int raycastMask, SubmeshVisibilityController vis)
    {
        VineGrowth g = new VineGrowth();
        if (d == null || guide == null || !guide.Usable)
        {
            return g;
        }

        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

        g.d = d;
        g.guide = guide;
        g.modelSize = guide.modelSize;
        // unit ties every length to model size. Example: modelSize 2.2 gives unit 0.002 and step
        // 0.0064.
        g.unit = g.modelSize / 1100f;
        g.step = SimStep * g.unit;
        // Tie the sim's lift to the ribbon width it emits, so a thick strand
        // rests above the surface rather than poking through it.
        float widthNative = Mathf.Max(1e-6f, d.thickness * g.modelSize);
        // lift is at least 1.5 steps, or 1.25 ribbon widths for thick vines.
        g.lift = Mathf.Max(g.step * 1.5f, widthNative * 1.25f);
        g.landRange = Mathf.Max(g.lift * 2f, g.modelSize * 0.06f);
        g.noise = new VineNoise(d.seed);
        g.surface = new VineSurface(raycastMask, vis);

        Vector3 n0 = guide.pos[0], nrm = guide.nrm[0];
        Vector3 heading = guide.pos[1] - guide.pos[0];
        heading -= nrm * Vector3.Dot(heading, nrm);
        // A heading parallel to the normal has nothing left after projection, so it falls back to
        // a perpendicular built from the up or right axis.
        if (heading.sqrMagnitude < 1e-12f) heading = Vector3.Cross(nrm, Vector3.up);
        if (heading.sqrMagnitude < 1e-12f) heading = Vector3.Cross(nrm, Vector3.right);
        heading.Normalize();

        // A strand must be able to leave the guide and still have somewhere to go.
        float spawnlen = Mathf.Max(g.step * 4f, guide.length * Mathf.Max(0.05f, d.length));
        int n = Mathf.Clamp(d.stems, 1, 6);
        for (int i = 0; i < n; i++)
        {
            // Stems fan evenly across ±0.45 rad about the normal, and a single stem goes straight.
            float fan = n == 1 ? 0f : Mathf.Lerp(-0.45f, 0.45f, i / (float)(n - 1));
            Vector3 h = Quaternion.AngleAxis(fan * Mathf.Rad2Deg, nrm) * heading;
            // The first stem gets full length and width. The others are shortened to 70–100% of
            // the length and drawn at 80% width.
            g.Spawn(n0, nrm, h, spawnlen * (i == 0 ? 1f : 0.7f + g.noise.Next() * 0.3f),
                    0, widthNative * (i == 0 ? 1f : 0.8f));
        }

        int budget = g.maxSteps;
        // StepAll runs before the budget check, so a run that ends exactly when the budget runs
        // out is still flagged.
        while (g.StepAll() && budget-- > 0) { }
        if (budget <= 0) g.hitLimit = true;

        g.rays = g.surface.rays;
        sw.Stop();
        g.ms = (float)sw.Elapsed.TotalMilliseconds;
        return g;
    }

    /// <summary>
    /// Where a strand with no surface contact is aimed: toward a guide point a
    /// few steps ahead of the nearest one, rather than along its own heading.
    /// </summary>
    private Vector3 AirAim(VineStrand s)
    {
        if (guide == null || guide.Count < 2) return s.heading;
        int m = guide.Count;
        int best = 0;
        float bestD = float.MaxValue;
        for (int g = 0; g < m; g++)
        {
            float dd = (guide.pos[g] - s.tipPos).sqrMagnitude;
            if (dd < bestD) { bestD = dd; best = g; }
        }
        s.guideIndex = best;
        // Aim a few guide points ahead rather than at the vert under the strand.
        int target = Mathf.Min(m - 1, best + 6);
        Vector3 to = guide.pos[target] - s.tipPos;
        // If the target is behind the heading or at the tip, the local guide tangent is used
        // instead.
        if (to.sqrMagnitude < 1e-10f || Vector3.Dot(to, s.heading) <= 0f)
        {
            int a = Mathf.Max(0, best - 1);
            int b = Mathf.Min(m - 1, best + 1);
            to = guide.pos[b] - guide.pos[a];
        }
        return to.sqrMagnitude > 1e-10f ? to.normalized : s.heading;
    }

    // ---- strands ----

    private VineStrand Spawn(Vector3 pos, Vector3 nrm, Vector3 heading,
                             float maxLen, int depth, float width)
    {
        VineStrand s = new VineStrand();
        s.tipPos = pos;
        s.tipNrm = nrm;
        s.heading = heading;
        // A strand that starts without surface contact is airborne from the start.
        s.airborne = !surface.Grounded(pos, nrm, lift);
        if (s.airborne) tookOff++;
        s.maxLen = Mathf.Max(step, maxLen);
        s.depth = depth;
        s.baseWidth = width;
        s.phase = noise.Next() * 500f;
        s.nextBranch = s.maxLen * (0.12f + noise.Next() * 0.15f);
        s.nextLeaf = (12f + noise.Next() * 20f) * unit;
        s.leafSide = noise.Next() < 0.5f ? 1 : -1;

        s.Add(pos, nrm, width);
        strands.Add(s);
        return s;
    }

    private float step;

    /// <summary>Width tapers from the base to a hair at the tip.</summary>
    private float WidthAt(VineStrand s, float t)
    {
        return Mathf.Max(0.35f * unit, s.baseWidth * Mathf.Pow(Mathf.Clamp01(1f - t), 0.55f));
    }

    // ---- vector work that keeps a heading on the surface plane ----

    private static Vector3 OnPlane(Vector3 v, Vector3 n)
    {
        return v - n * Vector3.Dot(v, n);
    }

    private static Vector3 Turn(Vector3 v, Vector3 axis, float radians)
    {
        return Quaternion.AngleAxis(radians * Mathf.Rad2Deg, axis) * v;
    }

    private VineNoise noise;
    private VineSurface surface;

    /// <summary>
    /// Heading the caller wants, before the guide weight is applied: the guide
    /// path's own direction near the strand, plus a pull back if it has
    /// wandered off it. Weaker with depth, so branches stay self-directed.
    /// </summary>
    private Vector3 Commanded(VineStrand s)
    {
        // Guidance weight falls by 0.35x per depth. Example: guidance 1 gives 1, 0.35 and 0.1225
        // for depths 0 to 2.
        float w = Mathf.Clamp01(d.guidance) * Mathf.Pow(0.35f, (float)s.depth);
        if (w <= 1e-3f || guide == null || guide.Count < 2) return s.heading;

        int m = guide.Count;

        // Search backward and forward from the last index, but only within a
        // bounded window.
        int lo = 0, hi = m - 1;
        // Once a strand has a guide index, only ±12 points around it are searched. This keeps a
        // strand from jumping to a far part of a guide that loops back.
        if (s.guideIndex >= 0 && s.Count > 1) { lo = Mathf.Max(0, s.guideIndex - 12); hi = Mathf.Min(m - 1, s.guideIndex + 12); }
        int best = lo;
        float bestD = float.MaxValue;
        for (int g = lo; g <= hi; g++)
        {
            float dd = (guide.pos[g] - s.tipPos).sqrMagnitude;
            if (dd < bestD) { bestD = dd; best = g; }
        }
        s.guideIndex = best;

        // Working direction from the guide's own local tangent.
        int a = Mathf.Max(0, best - 1), c = Mathf.Min(m - 1, best + 1);
        Vector3 dir = guide.pos[c] - guide.pos[a];
        if (dir.sqrMagnitude < 1e-12f) return s.heading;
        dir.Normalize();

        // Once the path is spent, stop commanding.
        Vector3 to = guide.pos[best] - s.tipPos;
        // Past the last guide point and moving beyond it: the guide stops steering.
        if (best >= m - 1 && Vector3.Dot(-to, dir) > 0f)
        {
            return s.heading;
        }

        Vector3 offVec = to - dir * Vector3.Dot(to, dir);
        float off = offVec.magnitude;
        float travel = Mathf.Max(1e-5f, d.reach * modelSize);
        // pull is 0 within a quarter of reach off the path and grows to 1 at 1.25 reach off.
        float pull = Mathf.Clamp01((off - travel * 0.25f) / travel);

        Vector3 aim = dir;
        if (off > 1e-7f) aim += (offVec / off) * (pull * 1.8f);
        w = Mathf.Clamp01(w + pull * Mathf.Clamp01(d.guidance) * 0.5f);

        aim = OnPlane(aim, s.tipNrm);
        if (aim.sqrMagnitude < 1e-10f) return s.heading;
        Vector3 want = Vector3.Slerp(s.heading, aim.normalized, w);
        want = OnPlane(want, s.tipNrm);
        return want.sqrMagnitude > 1e-10f ? want.normalized : s.heading;
    }

    private bool StepAll()
    {
        int alive = 0;
        for (int i = 0, c = strands.Count; i < c; i++)
        {
            VineStrand s = strands[i];
            if (!s.alive) continue;
            alive++;
            steps++;

            // How far along, 0..1
            float t = s.len / s.maxLen;

            // Wander.
            float phase = s.phase + s.len / unit;
            float drift = noise.Fbm(phase * 0.012f);

            // Commanded heading first (guide weighting), then meander layered on top.
            Vector3 commanded = Commanded(s);
            Vector3 h = Turn(commanded, s.tipNrm,
                             noise.Fbm(phase * 0.0025f) * d.meander * 0.5f);

            // Clamp turn rate per step.
            float turn = Vector3.SignedAngle(s.heading, h, s.tipNrm) * Mathf.Deg2Rad;
            // Only 3.5% of the wanted turn is applied each step, so strands turn smoothly over
            // many steps.
            Vector3 stepH = Turn(s.heading, s.tipNrm,
                                 drift * d.meander * 0.05f + turn * 0.035f);

            // Droop: vines hang under their own weight as they extend.
            Vector3 down = OnPlane(Vector3.down, s.tipNrm);
            stepH += down * (d.droop * 0.004f * (0.4f + t));
            stepH = OnPlane(stepH, s.tipNrm);
            if (stepH.sqrMagnitude < 1e-10f) stepH = s.heading;
            stepH.Normalize();

            // A strand with no surface contact steers toward its next stop.
            if (s.airborne)
            {
                Vector3 flyAim = AirAim(s);
                // Airborne steering replaces the surface heading entirely, blending 35% toward the
                // aim per step.
                stepH = Vector3.Slerp(s.heading, flyAim, 0.35f);
                if (stepH.sqrMagnitude < 1e-10f) stepH = s.heading;
                stepH.Normalize();
            }

            Vector3 tp = s.tipPos, tn = s.tipNrm;
            bool landed = surface.Advance(ref tp, ref tn, ref stepH, step, lift);

            // An airborne strand whose step found nothing probes one step ahead
            // for a surface within landing range.
            if (!landed && s.airborne)
            {
                // The probe starts from the old tip one step ahead, not from the result of the
                // failed Advance.
                Vector3 probeP = s.tipPos + stepH * step, probeN = s.tipNrm;
                if (surface.Land(ref probeP, ref probeN, lift, landRange))
                {
                    tp = probeP; tn = probeN;
                    Vector3 proj = OnPlane(stepH, tn);
                    stepH = proj.sqrMagnitude > 1e-10f ? proj.normalized : stepH;
                    landed = true;
                }
            }

            if (!landed && s.airborne)
            {
                // Keep flying and record the point; abandon after maxFlight steps.
                s.flown++;
                if (s.flown > maxFlight)
                {
                    s.alive = false;
                    neverLanded++;
                }
                else
                {
                    s.tipPos = s.tipPos + stepH * step;
                    s.heading = stepH;
                    s.len += step;
                    s.Add(s.tipPos, s.tipNrm, WidthAt(s, t));
                    if (s.len >= s.maxLen) s.alive = false;
                }
                continue;
            }

            if (landed && s.airborne)
            {
                s.airborne = false;
                landings++;
            }

            if (!landed)
            {
                // Couldn't find a surface to continue on. Turn in-plane and try
                // again; give up after too many tries.
                float curl = (noise.Next() < 0.5f ? 1f : -1f) * 0.6f;
                s.heading = Turn(s.heading, s.tipNrm, curl);
                s.stuck++;
                curls++;
                // After more than ten failed turns in a row the strand dies. Any successful step
                // resets the count.
                if (s.stuck > 10) s.alive = false;
                continue;
            }

            s.stuck = 0;
            s.tipPos = tp;
            s.tipNrm = tn;
            s.heading = stepH;
            s.len += step;
            s.Add(tp, tn, WidthAt(s, t));

            // Leaves, alternating sides. Kept clear of both ends.
            s.nextLeaf -= step;
            // leafDensity at or below 0.01 still advances the timer but adds no leaves. The next
            // interval divides by a density floored at 0.05.
            if (s.nextLeaf <= 0f && t > 0.04f && t < 0.97f)
            {
                s.leafSide = -s.leafSide;
                float spread = (0.5f + noise.Next() * 0.55f) * s.leafSide;
                float size = d.leafSize * modelSize
                           * (0.6f + noise.Next() * 0.7f) * (1f - t * 0.4f);
                bool flip = noise.Next() < 0.5f;
                float tint = noise.Next();
                if (d.leafDensity > 0.01f && leaves.Count < maxLeaves && size > unit)
                    AddLeaf(s, spread, size, flip, tint);
                s.nextLeaf = (18f + noise.Next() * 26f) * unit
                           / Mathf.Max(0.05f, d.leafDensity);
            }

            // A rare tendril along the body of a branch, away from its start.
            if (s.depth > 0 && t > 0.2f && noise.Next() < 0.006f * d.tendrils)
            {
                float tsize = (9f + noise.Next() * 9f) * unit
                            * Mathf.Max(0.25f, d.thickness / 0.0082f);
                float tangle = (noise.Next() < 0.5f ? 1f : -1f)
                             * (0.8f + noise.Next());
                int tdir = noise.Next() < 0.5f ? 1 : -1;
                if (strands.Count < maxStrands) AddTendril(s, tangle, tsize, tdir);
            }

            s.nextBranch -= step;
            // Branches only spawn in the first 82% of the length, so they don't sprout at the very
            // tip.
            if (s.nextBranch <= 0f && s.depth < d.maxDepth && s.len < s.maxLen * 0.82f)
            {
                float fan = (noise.Next() < 0.5f ? 1f : -1f) * (0.35f + noise.Next() * 0.6f);
                Vector3 bh = Turn(s.heading, s.tipNrm, fan);
                float blen = (s.maxLen - s.len) * (0.35f + noise.Next() * 0.4f);
                float bw = WidthAt(s, t) * (0.55f + noise.Next() * 0.2f);
                if (strands.Count < maxStrands)
                {
                    // A branch inherits the parent's guide index, so its windowed search starts in
                    // the right place.
                    Spawn(s.tipPos, s.tipNrm, bh, blen, s.depth + 1, bw).guideIndex = s.guideIndex;
                    branches++;
                }
                else
                {
                    hitLimit = true;
                }
                // More branching shortens the gap to the next branch.
                s.nextBranch = s.maxLen / (1f + d.branching) * (0.35f + noise.Next() * 0.5f);
            }

            if (s.len >= s.maxLen) s.alive = false;
        }
        return alive > 0;
    }

    // ---- leaves ----

    private void AddLeaf(VineStrand s, float spread, float size, bool flip, float tint)
    {
        // The leaf grows off the stem at an angle. Its middle and tip verts are
        // settled back onto the surface, so the blade follows its curvature.
        Vector3 d = Turn(s.heading, s.tipNrm, spread);
        VineLeaf lf = new VineLeaf();
        lf.size = size;
        lf.width = size * 1.24f;
        lf.flip = flip;
        lf.tint = tint;
        lf.p0 = s.tipPos;
        lf.n0 = s.tipNrm;
        lf.p1 = s.tipPos + d * (size * 0.5f);
        lf.n1 = s.tipNrm;
        surface.Settle(ref lf.p1, ref lf.n1, lift);
        Vector3 side = OnPlane(d, lf.n1);
        if (side.sqrMagnitude < 1e-10f) side = d;
        lf.p2 = lf.p1 + side.normalized * (size * 0.5f);
        lf.n2 = lf.n1;
        surface.Settle(ref lf.p2, ref lf.n2, lift);
        leaves.Add(lf);
    }

    // ---- tendrils ----

    /// <summary>
    /// A small self-contained curl: a strand that is never extended and never
    /// branches, with its spiral built into its verts.
    /// </summary>
    private void AddTendril(VineStrand s, float angle, float size, int dir)
    {
        VineStrand t = new VineStrand();
        t.isTendril = true;
        t.depth = s.depth + 1;
        // Tendrils are created dead, so StepAll never advances them. All their verts are written
        // here.
        t.alive = false;

        Vector3 along = Turn(s.heading, s.tipNrm, angle);
        Vector3 across = Vector3.Cross(s.tipNrm, along);
        // Width scales with thickness relative to 0.0082, with a floor of 0.9 units.
        float w0 = Mathf.Max(0.9f * unit, 1.3f * unit * Mathf.Max(0.5f, d.thickness / 0.0082f));

        int pts = 20;
        // ~2.4 turns.
        float turns = 2.4f * Mathf.PI * 2f;
        for (int i = 0; i <= pts; i++)
        {
            float f = i / (float)pts;
            float a = f * turns * dir;
            float r = size * (1f - f * 0.72f);
            // Advance along the strand AND orbit around it, so the curl wraps
            // round rather than flattening out.
            float along2 = size * f * 1.1f + Mathf.Sin(a) * r * 0.35f;
            // The side offset is zero at the start, so the curl leaves the stem tip with no jump.
            float side = (Mathf.Cos(a) - 1f) * r * 0.35f * dir;
            t.Add(s.tipPos + along * along2 + across * side, s.tipNrm, w0 * (1f - f * 0.5f));
        }
        t.len = size * 1.1f;
        t.maxLen = t.len;
        t.baseWidth = w0;
        strands.Add(t);
        tendrilCount++;
    }
}

/// <summary>
/// One leaf: root, middle and tip points with their normals.
/// </summary>
public class VineLeaf
{
    public Vector3 p0, p1, p2, n0, n1, n2;
    public float size, width, tint;
    public bool flip;
}
