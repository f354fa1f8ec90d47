/*
 * Builds, from a cable's data and its model transform, a world-space route: a centre axis, the
 * axis index of each dot, and a set of tube strands plus fittings. Route turns every dot into
 * world space, resolving dots attached to other routes through the context's host lookup, then
 * hands off to RouteCable for hanging cables or RoutePipe for kind 1 pipes. RouteCable anchors the
 * dots, samples sagging spans and can wind helices around one centre line; RoutePipe builds
 * straight, square or hull-following centre lines, rounds corners, hops or clamps crossings,
 * splits bundles, dives surface ends and adds flanges, clamps and supports. The public static
 * tuning fields are shared by every call, and the context's raycast counter is reported per route
 * as a before-and-after difference.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Rebuilds a cable's line and strands from its data: pad attachments over
/// unchanged dots, then a cable (bundle) or pipe (routed path) route.
/// </summary>
public static class CableRouter
{
    /// <summary>
    /// Read only by Catenary, which floors it at 0.01. With K = 2 the profile gives 0 at t = 0 and
    /// t = 1 and exactly 1 at t = 0.5.
    /// </summary>
    public static float catenaryK = 2f;                    // span-profile exponent in cosh(K(2t-1))
    /// <summary>
    /// Lower bound on span samples, passed to CableCatenary.Sample and to the straight-line
    /// fallback in SampleSpans.
    /// </summary>
    public static int minSpanSamples = 8;
    /// <summary>
    /// Used for every parallel strand; a single laid centre line uses the larger twist cap instead,
    /// because the helices are built from its points.
    /// </summary>
    public static int maxSpanSamples = 48;                 // cap on samples per span of a plain strand
    public static int maxTwistSpanSamples = 200;            // cap when building a laid curve
    /// <summary>
    /// Scales max(pipe radius, host radius) in JointCoupling: with r = 0.01 and a host of 0.02 the
    /// coupling radius is 0.02 × 1.55 = 0.031 and each leg is 0.03 long.
    /// </summary>
    public static float jointRadius = 1.55f;               // joined-to-a-pipe coupling, over the host
    public static float jointLegLength = 1.5f;
    /// <summary>
    /// Lower clamp of a hull plate, as a multiple of r; the upper clamp is 5r.
    /// </summary>
    public static float hullPlateRadius = 2f;              // smallest plate where a pipe meets a hull
    public static float hullCollarLength = 0.8f;
    /// <summary>
    /// SquareLegs drops any axis step shorter than max(2·max(1, bend)·r, this × longest step): with
    /// steps of 10, 3 and 1 units, r = 0.1 and bend 2, the threshold is max(0.4, 1.5) = 1.5, so
    /// only the 1-unit step is folded away.
    /// </summary>
    public static float squareJogFraction = 0.15f;          // shortest step in a square route, of the longest

    /// <summary>What the router knows about one dot, in world space.</summary>
    class DotInfo
    {
        /// <summary>
        /// Starts as the dot's model point in world space and is replaced by the host's point when
        /// an attachment resolves.
        /// </summary>
        public Vector3 basePos;
        /// <summary>
        /// onSurface is derived as neither floating nor attached, so a dot whose host could not be
        /// found counts as sitting on the surface.
        /// </summary>
        public bool floating, attached, onSurface;
        /// <summary>
        /// Set only for attached dots; zero otherwise.
        /// </summary>
        public float hostRadius;
        /// <summary>
        /// joint is set only when the host is a pipe and this dot is an end joint; it switches
        /// RoutePipe from a clamp to a JointCoupling.
        /// </summary>
        public bool hostIsPipe, joint;
        /// <summary>
        /// Falls back to world up when the stored normal is missing or transforms to a near-zero
        /// vector.
        /// </summary>
        public Vector3 normal = Vector3.up;
        public Vector3 hostTangent = Vector3.forward;
        /// <summary>
        /// Unit direction leading away from the host's body at the joined point, taken from the
        /// host tangent's sign.
        /// </summary>
        public Vector3 hostOut = Vector3.forward;
    }

    /// <summary>Builds the route of one cable: its centre line, the axis index of each dot, and its strands.</summary>
    public static CableRoute Route(CableData d, Transform root, CableRouteContext ctx, Func<int, CableData> hostData)
    {
        // A route is returned in every case; failures set only its problem text and leave axis and
        // strands empty.
        var res = new CableRoute();
        var watch = Stopwatch.StartNew();
        if (d == null || root == null) { res.problem = "no model"; return res; }
        // Runs before Count is read, so the dot-count check below sees the data as padded.
        d.PadAttach();
        if (d.Count < d.MinDots) { res.problem = "needs 2 dots"; return res; }
        // Snapshot of the context's ray counter; the difference at the end gives the rays spent on
        // this route alone.
        int rays0 = ctx != null ? ctx.rays : 0;
        float size = Mathf.Max(0.0001f, SpiderWebSpinner.ModelSize(root));
        // d.radius is a fraction of model size clamped to [0.0002, 0.01]: a model of size 10 with
        // radius 0.005 gives r = 0.05, and a radius of 0.5 is held to 0.01, giving 0.1.
        float r = Mathf.Max(1e-6f, Mathf.Clamp(d.radius, 0.0002f, 0.01f) * size);
        res.radius = r;
        res.modelSize = size;
        int n = d.Count;
        var dots = new DotInfo[n];
        for (int i = 0; i < n; i++)
        {
            var di = new DotInfo();
            // Dots past the end of the normals list get world up before transformation.
            Vector3 localN = i < d.dots.normals.Count ? d.dots.normals[i] : Vector3.up;
            Vector3 worldN = root.TransformDirection(localN);
            di.normal = worldN.sqrMagnitude > 1e-12f ? worldN.normalized : Vector3.up;
            di.floating = d.dots.IsFloating(i);
            di.basePos = NotesProjection.ModelLocalToWorld(root, d.dots.points[i]);
            if (d.IsAttached(i) && ctx != null)
            {
                CableRoute host = ctx.Host(d.attachUid[i]);
                Vector3 pos, tan;
                // If the host route is missing or its PointAt fails, the dot keeps its model
                // position and is not attached, so it is then treated as on the surface unless
                // floating.
                if (host != null && host.PointAt(d.attachAt[i], out pos, out tan))
                {
                    di.basePos = pos;
                    di.attached = true;
                    di.hostTangent = tan;
                    di.hostRadius = host.radius;
                    CableData hd = hostData != null ? hostData(d.attachUid[i]) : null;
                    // Without a hostData callback the host is never treated as a pipe, so no joint
                    // can be set.
                    di.hostIsPipe = hd != null && hd.kind == 1;
                    if (di.hostIsPipe && d.IsEndJoint(i))
                    {
                        di.joint = true;
                        Vector3 q = tan.sqrMagnitude > 1e-12f ? tan.normalized : Vector3.forward;
                        // attachAt is a fraction along the host: below 0.5 the joint is nearer the
                        // host's start and faces back along the reversed tangent, otherwise
                        // forward along it.
                        di.hostOut = d.attachAt[i] < 0.5f ? -q : q;
                    }
                }
            }
            di.onSurface = !di.floating && !di.attached;
            dots[i] = di;
            // dotWorld keeps the resolved positions in dot order, before any lift applied by the
            // routing step.
            res.dotWorld.Add(di.basePos);
        }
        // Any kind other than 1 is routed as a hanging cable.
        if (d.kind == 1) RoutePipe(d, dots, r, res, ctx, root);
        else RouteCable(d, dots, r, res, ctx);
        // each dot's nearest axis point, never before the previous dot's
        for (int i = 0; i < n; i++)
        {
            // Brute-force search over every axis point; with an empty axis each dot maps to index
            // 0.
            int best = 0;
            float bd = float.MaxValue;
            Vector3 p = dots[i].basePos;
            for (int k = 0; k < res.axis.Count; k++)
            {
                float dd = (res.axis[k] - p).sqrMagnitude;
                if (dd < bd) { bd = dd; best = k; }
            }
            // Keeps indices non-decreasing so dots stay in order along the axis: if dot 1 maps to
            // point 40 and dot 2's nearest is 35, dot 2 is recorded as 40.
            if (i > 0 && best < res.dotAxis[i - 1]) best = res.dotAxis[i - 1];
            res.dotAxis.Add(best);
        }
        // Counts only rays cast through the context during this call, including drape and support
        // casts.
        res.rays = ctx != null ? ctx.rays - rays0 : 0;
        res.ms = (float)watch.Elapsed.TotalMilliseconds;
        res.note = CableData.KindName(d.kind) + ", " + n + " dots";
        return res;
    }

    /// <summary>A hanging cable: parallel or laid strands sagging between the dots, with
    /// plugs where the ends sit on the surface and sleeves where they hang on a host.</summary>
    static void RouteCable(CableData d, DotInfo[] dots, float r, CableRoute res, CableRouteContext ctx)
    {
        // Strand count is held to 1..6; a twist with a single strand is built as one plain strand.
        int n = dots.Length;
        int count = Mathf.Clamp(d.count, 1, 6);
        bool twisted = count > 1 && d.twist;
        // r / sin(π/count) is the ring radius at which count touching strands of radius r sit
        // around the centre; spread widens it by half its value. For 3 strands, r = 1, spread 0.4:
        // 1 / 0.866 × 1.2 ≈ 1.386.
        float layR = twisted ? r / Mathf.Sin(Mathf.PI / count) * (1f + 0.5f * Mathf.Max(0f, d.spread)) : 0f;
        // Anchors are raised by this much so the outermost strand surface clears the model: r ×
        // 1.02 for plain strands, plus the ring radius when laid.
        float lift = (twisted ? layR : 0f) + r * 1.02f;
        var plug = new bool[n];
        // Fills plug as a side effect; RouteCable reads it below to extend, cap and boot the
        // strand ends.
        Vector3[] P = Anchors(dots, lift, plug);
        Vector3[] side = SideVectors(P);
        // A fixed seed makes the sag jitter repeat between rebuilds; the generator is shared, so
        // each span of each strand draws its own jitter in order.
        var rng = new System.Random(d.seed);
        // Centre spacing of parallel strands: 2r is touching, and spread 0.5 gives 3r.
        float pitch = 2f * r * (1f + Mathf.Max(0f, d.spread));
        float sag = Mathf.Clamp(d.sag, 0f, 1.5f);
        var lines = new List<List<Vector3>>();
        List<Vector3> center;
        if (twisted)
        {
            // Only the centre line is sampled for a laid cable, with a finer step and the higher
            // sample cap so the helices stay smooth.
            center = SampleSpans(P, side, 0f, rng, sag, r * 1.5f, maxTwistSpanSamples, d.drape, lift, ctx);
            // One full turn per lay length, at least 4r, otherwise max(0.5, lay) bundle diameters:
            // lay 1 with ring 1.386 and r 1 gives 2 × 2.386 ≈ 4.77.
            float lay = Mathf.Max(r * 4f, Mathf.Max(0.5f, d.lay) * 2f * (layR + r));
            // The first side vector seeds the helix frame; without anchors it falls back to world
            // right.
            Helices(center, side.Length != 0 ? side[0] : Vector3.right, layR, lay, count, lines);
        }
        else
        {
            // The strand at index count / 2 becomes the axis; for an even count that is the one
            // just past the middle, e.g. index 2 of 4 at +0.5 pitch.
            int mid = count / 2;
            center = null;
            for (int k = 0; k < count; k++)
            {
                // Offsets are symmetric around zero: with 3 strands they are −pitch, 0 and +pitch
                // along each anchor's side vector.
                float off = (k - (count - 1) * 0.5f) * pitch;
                List<Vector3> line = SampleSpans(P, side, off, rng, sag, r * 2.5f, maxSpanSamples, d.drape, lift, ctx);
                lines.Add(line);
                if (k == mid) center = line;
            }
        }
        if (center != null)
            for (int i = 0; i < center.Count; i++) res.AddAxis(center[i]);
        // The first dot's surface normal orients every strand and fitting; off the surface world
        // up is used.
        Vector3 up = dots[0].onSurface ? dots[0].normal : Vector3.up;
        for (int k = 0; k < lines.Count; k++)
        {
            List<Vector3> line = lines[k];
            // Strands with fewer than two points cannot form a tube and are skipped, along with
            // their boots.
            if (line.Count < 2) continue;
            var strand = new CableStrand(0);
            // A plugged end gets one extra point 2r back into the surface along its normal, and
            // that end is left uncapped so the tube appears to enter the model.
            if (plug[0]) strand.Add(line[0] - dots[0].normal * (r * 2f), r);
            for (int i = 0; i < line.Count; i++) strand.Add(line[i], r);
            if (plug[n - 1]) strand.Add(line[line.Count - 1] - dots[n - 1].normal * (r * 2f), r);
            strand.capStart = !plug[0];
            strand.capEnd = !plug[n - 1];
            strand.up = up;
            res.strands.Add(strand);
            // Parallel strands each get their own boot, while a laid bundle gets a single wider
            // boot around the centre line below.
            if (d.plugs && !twisted)
            {
                if (plug[0]) res.strands.Add(Boot(line[0], (line[1] - line[0]).normalized, r, up));
                if (plug[n - 1]) res.strands.Add(Boot(line[line.Count - 1], (line[line.Count - 2] - line[line.Count - 1]).normalized, r, up));
            }
        }
        if (d.plugs && twisted && center != null && center.Count > 1)
        {
            // Encloses the whole laid bundle: ring radius plus one strand radius.
            float bootR = layR + r;
            if (plug[0]) res.strands.Add(Boot(center[0], (center[1] - center[0]).normalized, bootR, up));
            if (plug[n - 1]) res.strands.Add(Boot(center[center.Count - 1], (center[center.Count - 2] - center[center.Count - 1]).normalized, bootR, up));
        }
        // Bundle width across the run, used to size host sleeves so they cover every strand.
        float width = twisted ? 2f * (layR + r) : pitch * count;
        // Visits only the two ends: the step is n − 1, and with a single dot it is 1, so only
        // index 0 is seen.
        for (int i = 0; i < n; i += Mathf.Max(1, n - 1))
        {
            DotInfo di = dots[i];
            if (!di.attached) continue;
            // The sleeve sits just outside the host: a host of 0.1 with r = 0.02 gives 0.1 +
            // max(0.007, 0.006) = 0.107.
            float sleeveR = di.hostRadius + Mathf.Max(r * 0.35f, di.hostRadius * 0.06f);
            float sleeveLen = Mathf.Max(r * 3f, width + r);
            res.strands.Add(CableStrand.Sleeve(3, di.basePos, di.hostTangent, sleeveLen, sleeveR, (sleeveR - di.hostRadius) * 0.5f, Vector3.up));
        }
    }

    /// <summary>Where a hanging cable is held at each dot: surface ends plug in, inner surface
    /// dots lift off along the normal, inner host dots sit on top of the host.</summary>
    static Vector3[] Anchors(DotInfo[] dots, float lift, bool[] plug)
    {
        // Ends on the surface stay on their dot and are marked as plugs; inner surface dots are
        // raised along their normal; inner host dots are raised straight up by the host radius
        // plus the lift; attached ends and floating dots stay at their base.
        int n = dots.Length;
        var P = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            DotInfo di = dots[i];
            bool end = i == 0 || i == n - 1;
            P[i] = di.basePos;
            if (di.onSurface)
            {
                // Only the two end dots plug in; an inner surface dot is instead lifted clear
                // along its normal.
                if (end) plug[i] = true;
                else P[i] = di.basePos + di.normal * lift;
            }
            else if (di.attached && !end)
                P[i] = di.basePos + Vector3.up * (di.hostRadius + lift);
        }
        return P;
    }

    /// <summary>A horizontal sideways vector at each anchor, kept on one side along the run.</summary>
    static Vector3[] SideVectors(Vector3[] P)
    {
        // The run direction is a central difference of neighbouring anchors, one-sided at the
        // ends, and world forward when the neighbours coincide.
        int n = P.Length;
        var side = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            Vector3 dir = P[Mathf.Min(i + 1, n - 1)] - P[Mathf.Max(i - 1, 0)];
            if (dir.sqrMagnitude < 1e-14f) dir = Vector3.forward;
            dir.Normalize();
            // Crossing with world down gives a horizontal vector; the other axes are fallbacks for
            // a vertical run, where that product vanishes.
            Vector3 s = Vector3.Cross(dir, Vector3.down);
            if (s.sqrMagnitude < 1e-8f) s = Vector3.Cross(dir, Vector3.forward);
            if (s.sqrMagnitude < 1e-8f) s = Vector3.Cross(dir, Vector3.right);
            side[i] = s.normalized;
            // Flipping to agree with the previous side keeps each offset strand on the same side
            // of the run instead of swapping across at a bend.
            if (i > 0 && Vector3.Dot(side[i], side[i - 1]) < 0f) side[i] = -side[i];
        }
        return side;
    }

    /// <summary>One strand's sagging line through all anchors, shifted sideways by off; with
    /// drape on, points that would sink into the model rest on it instead.</summary>
    static List<Vector3> SampleSpans(Vector3[] P, Vector3[] side, float off, System.Random rng, float sag, float step,
        int maxSamples, bool drape, float lift, CableRouteContext ctx)
    {
        // Each span from anchor to anchor is sampled separately and appended, so the output runs
        // through every anchor in order.
        int n = P.Length;
        Vector3 down = Vector3.down;
        var outPts = new List<Vector3>();
        var span = new List<Vector3>();
        for (int e = 0; e < n - 1; e++)
        {
            // Varies each span's sag by up to ±9%: the factor lies in [0.91, 1.09).
            float jitter = 1f + 0.18f * ((float)rng.NextDouble() - 0.5f);
            Vector3 a = P[e] + side[e] * off;
            Vector3 b = P[e + 1] + side[e + 1] * off;
            float len = (b - a).magnitude;
            // A zero-length span adds nothing, except its point when it is the very first span.
            if (len < 1e-7f)
            {
                if (outPts.Count == 0) outPts.Add(a);
                continue;
            }
            span.Clear();
            float ratio = CableCatenary.LengthRatio(sag * jitter);
            // If the catenary sampler declines, the span becomes a straight line of m + 1 points:
            // len 1 with step 0.025 gives ceil(40) = 40 within [8, 48], so 41 points.
            if (!CableCatenary.Sample(a, b, down, ratio, step, minSpanSamples, maxSamples, span))
            {
                int m = Mathf.Clamp(Mathf.CeilToInt(len / Mathf.Max(1e-7f, step)), minSpanSamples, maxSamples);
                for (int i = 0; i <= m; i++) span.Add(Vector3.Lerp(a, b, i / (float)m));
            }
            // The horizontal chord is used to find how far along the span a sagged point lies,
            // ignoring height.
            Vector3 flat = b - a;
            flat.y = 0f;
            float flatLen = flat.magnitude;
            int last = span.Count - 1;
            // Spans after the first skip their first point, which repeats the previous span's last
            // one.
            for (int i = e != 0 ? 1 : 0; i <= last; i++)
            {
                Vector3 p = span[i];
                // Span endpoints are never draped, so the line still passes through every anchor.
                if (drape && ctx != null && i > 0 && i < last)
                {
                    // s is the horizontal fraction along the span; for a near-vertical span it
                    // falls back to the sample's index fraction.
                    float s = flatLen > 1e-6f ? Vector3.Dot(p - a, flat) / (flatLen * flatLen) : i / (float)last;
                    Vector3 chord = Vector3.Lerp(a, b, Mathf.Clamp01(s));
                    Vector3 drop = p - chord;
                    float dist = drop.magnitude;
                    RaycastHit hit;
                    // Casts from the straight chord toward the sagged point, one lift further; a
                    // hit replaces the point by the hit point raised by the lift along the hit
                    // normal, so the strand rests on the model.
                    if (dist > 1e-7f && ctx.Raycast(new Ray(chord, drop / dist), dist + lift, out hit))
                        p = hit.point + hit.normal * lift;
                }
                outPts.Add(p);
            }
        }
        return outPts;
    }

    /// <summary>Lays count strands in a helix of radius R around the centre line, one turn per layLen.</summary>
    static void Helices(List<Vector3> center, Vector3 side0, float R, float layLen, int count, List<List<Vector3>> into)
    {
        // With fewer than two centre points nothing is added to the output list.
        int n = center.Count;
        if (n < 2) return;
        var U = new Vector3[n];
        var V = new Vector3[n];
        var dist = new float[n];
        Vector3 t0 = (center[1] - center[0]).normalized;
        // The seed side vector is made perpendicular to the first tangent; if it is parallel, any
        // perpendicular is taken.
        Vector3 f = side0 - t0 * Vector3.Dot(side0, t0);
        if (f.sqrMagnitude < 1e-10f) f = TubeSweep.AnyPerpendicular(t0);
        f.Normalize();
        for (int h = 0; h < n; h++)
        {
            Vector3 tan;
            if (h == 0) tan = center[1] - center[0];
            else if (h == n - 1) tan = center[n - 1] - center[n - 2];
            else tan = center[h + 1] - center[h - 1];
            if (tan.sqrMagnitude < 1e-14f) tan = h > 0 ? center[h] - center[h - 1] : Vector3.forward;
            tan.Normalize();
            // The previous frame vector is re-projected onto each new tangent's normal plane
            // rather than rebuilt, which keeps the frame continuous so the strands do not spin at
            // bends.
            f -= tan * Vector3.Dot(f, tan);
            if (f.sqrMagnitude < 1e-10f) f = TubeSweep.AnyPerpendicular(tan);
            f.Normalize();
            U[h] = f;
            V[h] = Vector3.Cross(tan, f).normalized;
            // Cumulative arc length along the centre line, which sets the helix angle.
            dist[h] = h == 0 ? 0f : dist[h - 1] + (center[h] - center[h - 1]).magnitude;
        }
        for (int j = 0; j < count; j++)
        {
            var strand = new List<Vector3>(n);
            // Strands start evenly spaced around the ring: with 3 strands the phases are 0°, 120°
            // and 240°.
            float phase = 2f * Mathf.PI * j / count;
            for (int m = 0; m < n; m++)
            {
                // The angle gains one full turn per lay length of arc, so the twist rate stays
                // even when points are unevenly spaced.
                float ang = phase + 2f * Mathf.PI * dist[m] / layLen;
                strand.Add(center[m] + (Mathf.Cos(ang) * U[m] + Mathf.Sin(ang) * V[m]) * R);
            }
            into.Add(strand);
        }
    }

    /// <summary>Sag profile over a span: 0 at both ends, 1 in the middle.</summary>
    public static float Catenary(float t)
    {
        // Normalised as (cosh K − cosh(K(2t − 1))) / (cosh K − 1): 0 at t = 0 and 1, exactly 1 at
        // t = 0.5; a larger K flattens the middle and steepens the ends.
        double k = Mathf.Max(0.01f, catenaryK);
        double top = Math.Cosh(k);
        return (float)((top - Math.Cosh(k * (2d * t - 1d))) / (top - 1d));
    }

    /// <summary>A plug body at a cable end, tapering away from the surface.</summary>
    static CableStrand Boot(Vector3 at, Vector3 outward, float r, Vector3 up)
    {
        // A zero direction makes the boot point world up.
        Vector3 dir = outward.sqrMagnitude > 1e-12f ? outward.normalized : Vector3.up;
        var boot = new CableStrand(2);
        // Starts half a radius behind the end so it covers the strand tip, bulges to 1.55r, then
        // tapers to 1.1r at 3.2r out along the strand.
        boot.Add(at - dir * (r * 0.5f), r * 1.5f);
        boot.Add(at + dir * (r * 0.4f), r * 1.55f);
        boot.Add(at + dir * (r * 1.6f), r * 1.4f);
        boot.Add(at + dir * (r * 3.2f), r * 1.1f);
        boot.capStart = true;
        boot.capEnd = true;
        boot.up = up;
        return boot;
    }

    /// <summary>The fitting where a pipe end joins a host pipe: a straight sleeve when the pipe
    /// leaves along the host, else an elbow from the host into the pipe.</summary>
    static CableStrand JointCoupling(DotInfo di, bool atStart, List<Vector3> path, float r, Vector3 up)
    {
        // Sized from the larger of the pipe and host radii, so a thin pipe on a thick host still
        // gets a coupling that wraps the host.
        float h = Mathf.Max(r, di.hostRadius);
        float radius = h * jointRadius;
        float leg = h * jointLegLength;
        float chamfer = h * 0.12f;
        Vector3 at = di.basePos;
        Vector3 dir = Vector3.zero;
        // dir points from the joined end into the pipe; a one-point path or a zero first segment
        // uses the host's outward direction.
        if (path.Count > 1)
            dir = atStart ? path[1] - path[0] : path[path.Count - 2] - path[path.Count - 1];
        dir = dir.sqrMagnitude > 1e-14f ? dir.normalized : di.hostOut;
        Vector3 back = -di.hostOut;
        float along = Vector3.Dot(dir, di.hostOut);
        // A pipe leaving almost straight along the host (cosine above 0.97) or turning back
        // against it (below −0.3) gets a straight sleeve two legs long; other angles get the
        // elbow.
        if (along > 0.97f || along < -0.3f)
            return CableStrand.Sleeve(3, at, di.hostOut, leg * 2f, radius, chamfer, up);
        var elbow = new CableStrand(3);
        // Elbow runs a leg back into the host, through the joint point, and a leg out along the
        // pipe, with chamfered rings at both tips.
        elbow.Add(at + back * leg, radius - chamfer);
        elbow.Add(at + back * (leg - chamfer), radius);
        elbow.Add(at, radius);
        elbow.Add(at + dir * (leg - chamfer), radius);
        elbow.Add(at + dir * leg, radius - chamfer);
        elbow.capStart = true;
        elbow.capEnd = true;
        elbow.up = up;
        return elbow;
    }

    /// <summary>A rigid pipe: a straight, square or hull-following path with bent corners,
    /// optionally hopped over other pipes, split into a bundle, and fitted with flanges,
    /// clamps and supports.</summary>
    static void RoutePipe(CableData d, DotInfo[] dots, float r, CableRoute res, CableRouteContext ctx, Transform root)
    {
        // Ends whose neighbour lies out along their normal become wall ends and stay on the
        // surface; other surface dots are lifted by the gap.
        int n = dots.Length;
        // lift = r × (1 + gap), so a gap of 0.5 keeps the pipe centre 1.5r off the surface.
        float lift = r * (1f + Mathf.Max(0f, d.gap));
        // route 2 follows the hull and route 1 is square; any other value gives straight legs
        // between the dots.
        bool hull = d.route == 2;
        // Index 0 is the start end and index 1 the end end; true means that end dives into the
        // surface.
        var dive = new bool[2];
        var P = new Vector3[n];
        var wall = new bool[n];
        for (int i = 0; i < n; i++)
        {
            DotInfo di = dots[i];
            P[i] = di.basePos;
            if (!di.onSurface) continue;
            // Hull routes never mark wall ends.
            if ((i == 0 || i == n - 1) && !hull)
            {
                // an end whose neighbour lies out along its normal comes straight out of the wall
                Vector3 toNext = dots[i == 0 ? 1 : n - 2].basePos - di.basePos;
                // The neighbour must lie within 60° of the end's normal (cosine above 0.5) for the
                // end to leave the wall straight out.
                if (toNext.sqrMagnitude > 1e-14f && Vector3.Dot(toNext.normalized, di.normal) > 0.5f)
                {
                    wall[i] = true;
                    continue;
                }
            }
            P[i] = di.basePos + di.normal * lift;
        }
        var C = new List<Vector3>();
        var dotOf = new List<int>();
        var ax = new Vector3[3];
        // The model's own axes in world space, so square routes follow the model rather than the
        // world.
        ax[0] = root.TransformDirection(Vector3.right).normalized;
        ax[1] = root.TransformDirection(Vector3.up).normalized;
        ax[2] = root.TransformDirection(Vector3.forward).normalized;
        // C collects the dots plus any square-route corners between them; dotOf maps each C entry
        // to its dot, or −1 for an inserted corner.
        for (int i = 0; i < n; i++)
        {
            C.Add(P[i]);
            dotOf.Add(i);
            if (i != n - 1 && d.route == 1)
                SquareLegs(P[i], P[i + 1], dots[i], dots[i + 1], wall[i], wall[i + 1], ax, r, d.bend, C, dotOf);
        }

        // Round each corner with an arc of the bend radius, or keep it sharp.
        var path = new List<Vector3>();
        // Corner flanges are recorded here only when flanges is 2 and the corner is not on a host.
        var flangeAt = new List<Vector3>();
        var flangeDir = new List<Vector3>();
        // The first and last points of C are never rounded.
        path.Add(C[0]);
        for (int i = 1; i < C.Count - 1; i++)
        {
            int dot = dotOf[i];
            // Inserted corners have dot −1, so they are never on a host and never sharp.
            bool onHost = dot >= 0 && dots[dot].attached;
            bool sharp = dot >= 0 && d.dots.IsSharp(dot);
            Vector3 inDir = C[i] - C[i - 1];
            Vector3 outDir = C[i + 1] - C[i];
            float inLen = inDir.magnitude;
            float outLen = outDir.magnitude;
            // A corner with a zero-length leg is kept as a plain point.
            if (inLen < 1e-7f || outLen < 1e-7f) { path.Add(C[i]); continue; }
            inDir /= inLen;
            outDir /= outLen;
            float turn = Mathf.Acos(Mathf.Clamp(Vector3.Dot(inDir, outDir), -1f, 1f));
            // Turns under 0.01 rad are treated as straight and kept as they are.
            if (turn < 0.01f) { path.Add(C[i]); continue; }
            // Sharp dots get no arc, host dots a tight 0.25r arc, everything else bend × r.
            float bendR = sharp ? 0f : onHost ? r * 0.25f : Mathf.Max(0f, d.bend) * r;
            float tanHalf = Mathf.Tan(turn * 0.5f);
            // Zero radius, a turn above this threshold, or a vanishing half-angle tangent keep the
            // corner sharp; sharp corners with flanges on get a pair of flanges 1.6r, or 40% of
            // the leg, back from the corner on each side.
            if (bendR <= 1e-7f || turn > 3.0915928f || tanHalf < 1e-6f)
            {
                path.Add(C[i]);
                if (d.flanges == 2 && !onHost)
                {
                    flangeAt.Add(C[i] - inDir * Mathf.Min(r * 1.6f, inLen * 0.4f));
                    flangeDir.Add(inDir);
                    flangeAt.Add(C[i] + outDir * Mathf.Min(r * 1.6f, outLen * 0.4f));
                    flangeDir.Add(outDir);
                }
                continue;
            }
            // The arc meets each leg this far from the corner. With a 90° turn, bend 3 and r = 1,
            // cut is 3; if the legs are 4 and 10, the cap is 0.48 × 4 = 1.92, so cut becomes 1.92
            // and the radius shrinks to 1.92.
            float cut = bendR * tanHalf;
            float maxCut = 0.48f * Mathf.Min(inLen, outLen);
            if (cut > maxCut) { cut = maxCut; bendR = cut / tanHalf; }
            Vector3 t0 = C[i] - inDir * cut;
            Vector3 t1 = C[i] + outDir * cut;
            // outDir − inDir points to the inside of the turn, along the corner's bisector.
            Vector3 mid = outDir - inDir;
            if (mid.sqrMagnitude < 1e-12f) { path.Add(C[i]); continue; }
            mid.Normalize();
            // The arc centre lies R / cos(half turn) from the corner along the bisector: 1.414R
            // for a 90° turn.
            Vector3 centre = C[i] + mid * (bendR / Mathf.Cos(turn * 0.5f));
            Vector3 a0 = t0 - centre;
            Vector3 a1 = t1 - centre;
            // One step per π/16 of turn, between 2 and 24: a 90° corner gets 8 steps, hence 9 arc
            // points.
            int steps = Mathf.Clamp(Mathf.CeilToInt(turn / (Mathf.PI / 16f)), 2, 24);
            // Both radius vectors have length R, so slerping them keeps every point on the arc.
            for (int s = 0; s <= steps; s++) path.Add(centre + Vector3.Slerp(a0, a1, s / (float)steps));
            if (d.flanges == 2 && !onHost)
            {
                flangeAt.Add(t0);
                flangeDir.Add(inDir);
                flangeAt.Add(t1);
                flangeDir.Add(outDir);
            }
        }
        path.Add(C[C.Count - 1]);

        // A hull route discards the rounded path and takes CableHullRoute.Center's line, along
        // with its surface normals; the corner flanges are dropped with it.
        List<Vector3> hullNrm = null;
        if (hull)
        {
            var basePts = new Vector3[n];
            var normals = new Vector3[n];
            var surf = new bool[n];
            for (int i = 0; i < n; i++)
            {
                basePts[i] = dots[i].basePos;
                normals[i] = dots[i].normal;
                surf[i] = dots[i].onSurface;
            }
            hullNrm = new List<Vector3>();
            float spacing = Mathf.Max(4f, d.supportSpacing) * r;
            path = CableHullRoute.Center(basePts, normals, surf, P, lift, r, spacing, ctx, hullNrm);
            // On a hull route every surface end dives, with no wall test.
            dive[0] = surf[0];
            dive[1] = surf[n - 1];
            flangeAt.Clear();
            flangeDir.Clear();
        }
        else
        {
            dive[0] = dots[0].onSurface && !dots[0].attached && !wall[0];
            dive[1] = dots[n - 1].onSurface && !dots[n - 1].attached && !wall[n - 1];
        }
        // Copy of the hull line taken before hops, widening and dives change path; bundle normals
        // and supports read it.
        List<Vector3> hullPts = hull ? new List<Vector3>(path) : null;
        Vector3 up = dots[0].onSurface ? dots[0].normal : Vector3.up;

        List<Crossing> crossings = null;
        // crossings 1 reshapes the path with Hop and 2 leaves it alone and clamps at each crossing
        // further down; 0 or a context without targets finds none.
        if (d.crossings != 0 && ctx != null && ctx.crossTargets != null && ctx.crossTargets.Count > 0)
        {
            crossings = FindCrossings(path, r, ctx.crossTargets);
            if (crossings.Count > 0 && d.crossings == 1) path = Hop(path, r, crossings);
        }
        // Non-hull diving ends have their path resampled at half-radius spacing before the dive is
        // bent in.
        if (!hull && (dive[0] || dive[1])) path = CableHullRoute.Densify(path, r * 0.5f);

        int count = Mathf.Clamp(d.count, 1, 6);
        float pitch = 2f * r * (1f + Mathf.Max(0f, d.spread));
        var lines = new List<List<Vector3>>();
        List<Vector3> bundleLine = null;
        // A single strand uses the path list itself as its line.
        if (count == 1) lines.Add(path);
        else
        {
            // Half the bundle's span plus bend clearance: 3 strands with pitch 2.4r and bend 2
            // give 2.4r + 2r = 4.4r.
            float halfWidth = (count - 1) * 0.5f * pitch + Mathf.Max(1f, d.bend) * r;
            path = CableHullRoute.Widen(path, halfWidth);
            // step sets a rough sample spacing from the half-width, and window and hugWindow turn
            // lengths into sample counts for the helper calls.
            float step = Mathf.Max(halfWidth / 8f, 1e-6f);
            int window = Mathf.Max(2, Mathf.CeilToInt(halfWidth * 1.5f / step));
            List<Vector3> sideN = CableHullRoute.BundleNormals(path, hullPts, hullNrm, up, window);
            int hugWindow = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(3f * r, pitch * 1.5f) / step));
            float hugReach = lift * 3f + pitch;
            for (int k = 0; k < count; k++)
            {
                var nrm = new List<Vector3>();
                // Strands are offset symmetrically around the widened centre line, as in
                // RouteCable.
                List<Vector3> line = CableHullRoute.Offset(path, sideN, (k - (count - 1) * 0.5f) * pitch, nrm);
                if (hull) CableHullRoute.HugHull(line, nrm, lift, hugReach, hugWindow, ctx);
                lines.Add(line);
            }
            bundleLine = path;
        }

        // Ends on the surface dive into it.
        float diveBend = Mathf.Max(1f, d.bend) * r;
        // Seat points of each line's diving ends, kept for the hull fitting placed below.
        var seat = new Vector3[lines.Count, 2];
        for (int k = 0; k < lines.Count; k++)
        {
            List<Vector3> line = lines[k];
            for (int end = 0; end < 2; end++)
            {
                if (!dive[end] || line.Count < 2) continue;
                Vector3 nrm = dots[end == 0 ? 0 : n - 1].normal;
                // Each diving end was raised by lift along its normal, so stepping back by lift
                // puts the seat at surface level.
                Vector3 s = (end == 0 ? line[0] : line[line.Count - 1]) - nrm * lift;
                seat[k, end] = s;
                // Reversing lets Dive always work on the start of the line; the second reverse
                // restores the original order.
                if (end == 1) line.Reverse();
                line = CableHullRoute.Dive(line, s, nrm, lift, r, diveBend);
                if (end == 1) line.Reverse();
            }
            lines[k] = line;
        }
        // For a single strand the axis is the line after diving; a bundle's axis stays the widened
        // centre line.
        if (count == 1) path = lines[0];
        for (int i = 0; i < path.Count; i++) res.AddAxis(path[i]);

        float flangeR = r * 1.45f;
        float flangeLen = r * 0.5f;
        float flangeLip = r * 0.1f;
        for (int k = 0; k < lines.Count; k++)
        {
            List<Vector3> line = lines[k];
            if (line.Count < 2) continue;
            var strand = new CableStrand(0);
            // A wall end gets an extra point half a radius into the wall so the tube meets it.
            if (wall[0]) strand.Add(line[0] - dots[0].normal * (r * 0.5f), r);
            for (int i = 0; i < line.Count; i++) strand.Add(line[i], r);
            if (wall[n - 1]) strand.Add(line[line.Count - 1] - dots[n - 1].normal * (r * 0.5f), r);
            // An end is capped only if it neither hangs on a host, sits in a wall, nor dives.
            strand.capStart = !dots[0].attached && !wall[0] && !dive[0];
            strand.capEnd = !dots[n - 1].attached && !wall[n - 1] && !dive[1];
            strand.up = up;
            res.strands.Add(strand);
            for (int end = 0; end < 2; end++)
            {
                int di = end == 0 ? 0 : n - 1;
                // Attached ends never get an end fitting, and flanges 0 turns end fittings off.
                if (dots[di].attached || d.flanges == 0) continue;
                if (dive[end])
                    HullFitting(line, end == 0, seat[k, end], dots[di].normal, r, res, up);
                else if (ctx == null || ctx.joinedEnds == null || ctx.joinedEnds.Length <= end || !ctx.joinedEnds[end])
                {
                    int inner = end == 0 ? 1 : line.Count - 2;
                    Vector3 tip = end == 0 ? line[0] : line[line.Count - 1];
                    // The tip's outward direction comes from its last segment, with the dot normal
                    // as fallback.
                    Vector3 outDir = tip - line[inner];
                    if (outDir.sqrMagnitude < 1e-14f) outDir = dots[di].normal;
                    outDir.Normalize();
                    // A wall end gets a flat plate of radius 2r at the wall instead of a flange.
                    if (wall[di])
                    {
                        Vector3 wn = dots[di].normal;
                        res.strands.Add(CableStrand.Sleeve(1, tip + wn * (r * 0.12f), wn, r * 0.24f, r * 2f, r * 0.06f, up));
                    }
                    else
                        res.strands.Add(CableStrand.Sleeve(1, tip - outDir * (flangeLen * 0.5f), outDir, flangeLen, flangeR, flangeLip, up));
                }
            }
        }
        // Corner flanges are placed only on single-strand pipes.
        if (count == 1)
            for (int i = 0; i < flangeAt.Count; i++)
                res.strands.Add(CableStrand.Sleeve(1, flangeAt[i], flangeDir[i], flangeLen, flangeR, flangeLip, up));

        // Clamps where the pipe hangs on a host.
        for (int i = 0; i < n; i++)
        {
            // Each attached dot, inner ones included, gets a clamp or a joint coupling.
            DotInfo di = dots[i];
            if (!di.attached) continue;
            if (di.joint) { res.strands.Add(JointCoupling(di, i == 0, path, r, up)); continue; }
            // A host of 0.1 with r = 0.02 gives a clamp of radius max(0.122, 0.023) = 0.122 and
            // length 0.05 + 0.06 = 0.11.
            float clampR = Mathf.Max(di.hostRadius * 1.22f, r * 1.15f);
            float clampLen = 2.5f * r + di.hostRadius * 0.6f;
            res.strands.Add(CableStrand.Sleeve(3, di.basePos, di.hostTangent, clampLen, clampR, (clampR - Mathf.Min(clampR * 0.9f, di.hostRadius)) * 0.35f, up));
            // Short stubs point from the clamp toward each neighbouring anchor, except a neighbour
            // lying nearly along the host (cosine above 0.85).
            for (int side = -1; side <= 1; side += 2)
            {
                int j = i + side;
                if (j < 0 || j >= n) continue;
                Vector3 toward = P[j] - di.basePos;
                if (toward.sqrMagnitude < 1e-14f) continue;
                toward.Normalize();
                if (Mathf.Abs(Vector3.Dot(toward, di.hostTangent)) > 0.85f) continue;
                res.strands.Add(CableStrand.Sleeve(4, di.basePos + toward * (clampR + r * 0.25f), toward, r * 0.5f, r * 1.25f, r * 0.08f, up));
            }
        }
        // Clamp mode: each crossing gets a clamp on the other pipe, sized as at host dots.
        if (crossings != null && d.crossings == 2)
        {
            for (int c = 0; c < crossings.Count; c++)
            {
                Crossing x = crossings[c];
                float clampR = Mathf.Max(x.hostRadius * 1.22f, r * 1.15f);
                float clampLen = 2.5f * r + x.hostRadius * 0.6f;
                res.strands.Add(CableStrand.Sleeve(3, x.onHost, x.hostTan, clampLen, clampR, (clampR - Mathf.Min(clampR * 0.9f, x.hostRadius)) * 0.35f, up));
                // Side stubs are skipped when the two pipes run nearly parallel.
                if (Mathf.Abs(Vector3.Dot(x.selfTan, x.hostTan)) > 0.85f) continue;
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 dir = x.selfTan * side;
                    res.strands.Add(CableStrand.Sleeve(4, x.onHost + dir * (clampR + r * 0.25f), dir, r * 0.5f, r * 1.25f, r * 0.08f, up));
                }
            }
        }

        if (d.supports != 0 && res.axis.Count > 1)
        {
            // Supports keep clear of every dot and corner, recorded flange and crossing point.
            var keepOut = new List<Vector3>(C);
            keepOut.AddRange(flangeAt);
            if (crossings != null)
                for (int c = 0; c < crossings.Count; c++) keepOut.Add(crossings[c].onSelf);
            if (count == 1)
            {
                // A single strand gets supports on the whole route; returning here skips the
                // bundle branch.
                AddSupports(d, dots, r, lift, res, ctx, keepOut, up, hullPts, hullNrm, null);
                return;
            }
            // Stations come from the bundle's centre line so every strand's clamps line up side by
            // side; each strand is then measured along its own line.
            List<Vector3> stations = SupportStations(bundleLine, d, r);
            for (int k = 0; k < lines.Count; k++)
            {
                var lineRoute = new CableRoute();
                lineRoute.radius = r;
                for (int i = 0; i < lines[k].Count; i++) lineRoute.AddAxis(lines[k][i]);
                AddSupports(d, dots, r, lift, lineRoute, ctx, keepOut, up, hullPts, hullNrm, stations);
                res.strands.AddRange(lineRoute.strands);
            }
        }
    }

    /// <summary>Where a diving pipe crosses out of the surface plane at S: a plate on the
    /// surface and a collar on the pipe.</summary>
    static void HullFitting(List<Vector3> path, bool atStart, Vector3 S, Vector3 nS, float r, CableRoute res, Vector3 up)
    {
        // Searches from the chosen end toward the other for the first segment that goes from below
        // the surface plane through S to on or above it; with none, no fitting is added.
        int n = path.Count;
        if (n < 2) return;
        Vector3 nrm = nS.sqrMagnitude > 1e-12f ? nS.normalized : Vector3.up;
        Vector3 exit = S;
        Vector3 exitDir = nrm;
        bool found = false;
        for (int j = 0; j + 1 < n; j++)
        {
            Vector3 a = atStart ? path[j] : path[n - 1 - j];
            Vector3 b = atStart ? path[j + 1] : path[n - 2 - j];
            float da = Vector3.Dot(a - S, nrm);
            float db = Vector3.Dot(b - S, nrm);
            if (da < 0f && db >= 0f)
            {
                // Linear crossing parameter: da = −0.2 and db = 0.6 give t = 0.25.
                float t = da / (da - db);
                exit = Vector3.Lerp(a, b, t);
                exitDir = (b - a).normalized;
                found = true;
                break;
            }
        }
        if (!found) return;
        // The plate sits at the exit point projected onto the plane.
        Vector3 foot = exit - nrm * Vector3.Dot(exit - S, nrm);
        // Shallow exits need a wider plate: slant 1 gives 1.6r, clamped up to 2r, while slant 0.25
        // gives 4.6r.
        float slant = Mathf.Max(0.25f, Mathf.Abs(Vector3.Dot(exitDir, nrm)));
        float plateR = Mathf.Clamp(r / slant + r * 0.6f, r * hullPlateRadius, r * 5f);
        res.strands.Add(CableStrand.Sleeve(1, foot + nrm * (r * 0.12f), nrm, r * 0.24f, plateR, r * 0.06f, up));
        float collar = r * hullCollarLength;
        res.strands.Add(CableStrand.Sleeve(4, exit + exitDir * (collar * 0.5f + r * 0.1f), exitDir, collar, r * 1.2f, r * 0.08f, up));
    }

    /// <summary>One component of a square route: legs along the model axes.</summary>
    static void SquareLegs(Vector3 A, Vector3 B, DotInfo da, DotInfo db,
        bool wallA, bool wallB, Vector3[] ax, float r, float bend,
        List<Vector3> C, List<int> dotOf)
    {
        // Splits A→B into steps along the model axes and adds the corner after each step but the
        // last; the last step is reached by the next dot in C itself.
        Vector3 push = B - A;
        float[] comp = { Vector3.Dot(push, ax[0]), Vector3.Dot(push, ax[1]), Vector3.Dot(push, ax[2]) };
        var order = new List<int> { 0, 1, 2 };
        // Steps are taken longest first.
        order.Sort(delegate(int x, int y) { return Mathf.Abs(comp[y]).CompareTo(Mathf.Abs(comp[x])); });
        int na = NearestAxis(da.normal, ax), nb = NearestAxis(db.normal, ax);
        // A wall end at A steps out along its normal's axis first; a surface end at A takes that
        // axis last, and a wall end at B arrives along its own axis last.
        if (wallA) { order.Remove(na); order.Insert(0, na); }            // the plug pokes out along its wall
        else if (da.onSurface) { order.Remove(na); order.Add(na); }
        if (wallB) { order.Remove(nb); order.Add(nb); }
        float maxAbs = Mathf.Max(Mathf.Abs(comp[0]), Mathf.Max(Mathf.Abs(comp[1]), Mathf.Abs(comp[2])));
        // No sub-bend steps: small squiggles read as stutters, not as squares.
        float minComp = Mathf.Max(2f * Mathf.Max(1f, bend) * r, squareJogFraction * maxAbs);
        var keep = new List<int>();
        Vector3 absorbed = Vector3.zero;
        for (int i = 0; i < order.Count; i++)
        {
            int k = order[i];
            float aw = Mathf.Abs(comp[k]);
            bool plugAxis = (wallA && k == na) || (wallB && k == nb);
            // Steps shorter than the threshold are folded into absorbed; a wall plug's axis needs
            // only half a radius to be kept.
            if (aw >= (plugAxis ? r * 0.5f : minComp)) keep.Add(k);
            else absorbed += ax[k] * comp[k];
        }
        // The longest kept axis takes up the slack, past its corner.
        int ka = -1; float kAbs = -1f;
        // The longest kept step that is not a wall plug's takes the folded offsets, so the path
        // still reaches B. Example: steps 10, 3 and 1 with threshold 1.5 keep 10 and 3, and the
        // first corner is A + 10 along its axis + 1 along the dropped one.
        for (int i = 0; i < keep.Count; i++)
        {
            int k = keep[i];
            if (wallA && k == na || wallB && k == nb) continue;
            if (Mathf.Abs(comp[k]) > kAbs) { kAbs = Mathf.Abs(comp[k]); ka = k; }
        }
        Vector3 at = A;
        // With one or no kept steps no corner is added, leaving a straight leg to B.
        for (int i = 0; i < keep.Count - 1; i++)
        {
            at += ax[keep[i]] * comp[keep[i]];
            if (keep[i] == ka) at += absorbed;
            C.Add(at);
            dotOf.Add(-1);    // a corner, not a dot
        }
    }

    /// <summary>
    /// Index of the axis most parallel to v in either direction; ties go to the lower index.
    /// </summary>
    static int NearestAxis(Vector3 v, Vector3[] ax)
    {
        int best = 0; float bd = -1f;
        for (int i = 0; i < ax.Length; i++)
        {
            float d = Mathf.Abs(Vector3.Dot(v, ax[i]));
            if (d > bd) { bd = d; best = i; }
        }
        return best;
    }

    /// <summary>One place where the pipe meets something: where it is, and the bits of each
    /// that can be treated as straight near it.</summary>
    class Crossing { public float arc, sep, hostRadius; public Vector3 onSelf, onHost, selfTan, hostTan; }

    /// <summary>Closest points of the crossing that would still force an offset.</summary>
    static List<Crossing> FindCrossings(List<Vector3> path, float r, List<CableRoute> targets)
    {
        // Every pipe segment is tested against every segment of every target, so cost grows with
        // the product of their sizes.
        var list = new List<Crossing>();
        float s0 = 0f;
        for (int i = 0; i + 1 < path.Count; i++)
        {
            Vector3 p1 = path[i], q1 = path[i + 1];
            float segLen = (q1 - p1).magnitude;
            if (segLen < 1e-9f) continue;
            for (int u = 0; u < targets.Count; u++)
            {
                CableRoute hr = targets[u];
                if (hr == null || hr.axis.Count < 2) continue;
                // Closer than both radii plus 15% of r counts as a crossing.
                float reach = r + hr.radius + r * 0.15f;
                for (int j = 0; j + 1 < hr.axis.Count; j++)
                {
                    float s, t; Vector3 c1, c2;
                    float d = SegSeg(p1, q1, hr.axis[j], hr.axis[j + 1], out s, out t, out c1, out c2);
                    if (d >= reach) continue;
                    // Arc length along this pipe of the closest point, used to merge hits and to
                    // place hops.
                    float carc = s0 + s * segLen;
                    Vector3 h = (q1 - p1) / segLen;
                    Vector3 hv = hr.axis[j + 1] - hr.axis[j];
                    hv = hv.sqrMagnitude > 1e-14f ? hv.normalized : Vector3.forward;
                    Crossing dup = null;
                    for (int a = 0; a < list.Count; a++)
                        if (Mathf.Abs(list[a].arc - carc) < 4f * reach
                            && Mathf.Abs(list[a].hostRadius - hr.radius) < 1e-7f) { dup = list[a]; break; }
                    if (dup != null) { if (d < dup.sep) { dup.sep = d; dup.arc = carc; dup.onSelf = c1; dup.onHost = c2; dup.selfTan = h; dup.hostTan = hv; } }
                    else list.Add(new Crossing { arc = carc, sep = d, onSelf = c1, onHost = c2, selfTan = h, hostTan = hv, hostRadius = hr.radius });
                }
            }
            // Zero-length segments are skipped without adding to the arc length.
            s0 += segLen;
        }
        return list;
    }

    /// <summary>Lift every crossing: resample the path finely and push the points near each
    /// crossing away from the host along a separator, flat across the crossing and easing
    /// back to zero at the edges.</summary>
    static List<Vector3> Hop(List<Vector3> path, float r, List<Crossing> crossings)
    {
        // The path is resampled at 0.75r so the hop's ease has points to bend; the original
        // corners fall between samples.
        var pts = new List<Vector3>();
        var away = new List<float>();       // arc length of each new point
        float step = r * 0.75f;
        float s = 0f;                       // arc length so far
        pts.Add(path[0]); away.Add(0f);
        for (int i = 0; i + 1 < path.Count; i++)
        {
            Vector3 a = path[i], b = path[i + 1];
            float seg = (b - a).magnitude;
            if (seg < 1e-9f) continue;
            int n = Mathf.Max(1, Mathf.CeilToInt(seg / step));
            for (int j = 1; j <= n; j++) { pts.Add(Vector3.Lerp(a, b, j / (float)n)); away.Add(s + seg * j / n); }
            s += seg;
        }
        float total = s;
        var lift = new Vector3[pts.Count];
        for (int c = 0; c < crossings.Count; c++)
        {
            Crossing x = crossings[c];
            // Needed clearance between centre lines: both radii plus 0.35r.
            float margin = r + x.hostRadius + r * 0.35f;
            // The separator is the direction that was already being taken around the
            // obstacle; a crossing dead on has none, so fall back to the lines' own.
            Vector3 sep, raw = x.onSelf - x.onHost;
            // Above a fifth of the margin the existing offset direction is kept; closer than that,
            // the lines' cross product is used, turned to point up.
            if (x.sep > margin * 0.2f) sep = raw / Mathf.Max(1e-9f, x.sep);
            else
            {
                // dead-on: perpendicular to both lines, pointing up
                sep = Vector3.Cross(x.selfTan, x.hostTan);
                if (sep.sqrMagnitude < 1e-10f) sep = Vector3.up;
                sep.Normalize();
                if (Vector3.Dot(sep, Vector3.up) < 0f) sep = -sep;
            }
            // Only the shortfall is added: margin 2.35 with separation 0.5 lifts by 1.85; a
            // crossing already clear adds nothing.
            float amount = margin - x.sep;
            if (amount <= 0f) continue;
            float reach = margin * 3.5f;
            for (int i = 0; i < pts.Count; i++)
            {
                // The hop spreads over 3.5 margins of arc each side. With margin 2.35 (reach ≈
                // 8.2), a point 1 away gets the full lift, and one 5 away (d ≈ 0.61) about 59% of
                // it.
                float d = Mathf.Abs(away[i] - x.arc) / reach;
                if (d >= 1f) continue;
                // Full height within 30% of the reach, then a cosine ease down to zero at its edge.
                float f = d < 0.3f ? 1f : 0.5f * (1f + Mathf.Cos(Mathf.PI * (d - 0.3f) / 0.7f));
                // a crossing at the end of a run buys it nothing, so let its ends taper back
                float runEdge = Mathf.Clamp01(Mathf.Min(away[i], total - away[i]) / Mathf.Max(1e-7f, margin));
                // runEdge scales the lift to zero at either end of the path, reaching full within
                // one margin; lifts from separate crossings add up.
                lift[i] = lift[i] + sep * (amount * f * runEdge);
            }
        }
        for (int i = 0; i < pts.Count; i++) pts[i] = pts[i] + lift[i];
        return pts;
    }

    /// <summary>Closest approach of two segments (standard clamped projection).</summary>
    public static float SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2,
                               out float s, out float t, out Vector3 c1, out Vector3 c2)
    {
        // Returns the distance between the closest points, with s and t their 0..1 positions on
        // each segment.
        Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
        float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
        // Both segments degenerate: their start points are the closest points.
        if (a <= 1e-12f && e <= 1e-12f) { s = t = 0f; c1 = p1; c2 = p2; return (c1 - c2).magnitude; }
        if (a <= 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
        else
        {
            float cr = Vector3.Dot(d1, r);
            if (e <= 1e-12f) { t = 0f; s = Mathf.Clamp01(-cr / a); }
            else
            {
                float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                // Near-parallel segments (determinant almost zero) start from s = 0; t is then
                // clamped and s recomputed for the clamped t.
                s = den > 1e-12f ? Mathf.Clamp01((b * f - cr * e) / den) : 0f;
                t = (b * s + f) / e;
                if (t < 0f) { t = 0f; s = Mathf.Clamp01(-cr / a); }
                else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - cr) / a); }
            }
        }
        c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        return (c1 - c2).magnitude;
    }

    /// <summary>Support positions spaced along a bundle's centre line, so every strand of the
    /// bundle gets its supports side by side.</summary>
    static List<Vector3> SupportStations(List<Vector3> line, CableData d, float r)
    {
        // Returns positions, not arc lengths; stations begin half a spacing in and stay more than
        // 3r from either end.
        if (line == null || line.Count < 2) return null;
        var route = new CableRoute();
        for (int i = 0; i < line.Count; i++) route.AddAxis(line[i]);
        float len = route.Length;
        var stations = new List<Vector3>();
        float spacing = Mathf.Max(4f, d.supportSpacing) * r;
        // With r = 1, spacing 10 and length 50, stations fall at 5, 15, 25, 35 and 45.
        for (float s = spacing * 0.5f; s < len - r * 3f; s += spacing)
        {
            if (s < r * 3f) continue;
            Vector3 p, tan;
            route.PointAt(s / len, out p, out tan);
            stations.Add(p);
        }
        return stations;
    }

    /// <summary>Arc length along the route's axis of the point nearest p.</summary>
    static float NearestS(CableRoute res, Vector3 p)
    {
        // Projects p onto each axis segment and interpolates the stored arc lengths; an axis of
        // fewer than two points gives 0.
        float best = float.MaxValue;
        float at = 0f;
        for (int i = 1; i < res.axis.Count; i++)
        {
            Vector3 a = res.axis[i - 1];
            Vector3 seg = res.axis[i] - a;
            float len2 = seg.sqrMagnitude;
            float t = len2 > 1e-14f ? Mathf.Clamp01(Vector3.Dot(p - a, seg) / len2) : 0f;
            float d2 = (a + seg * t - p).sqrMagnitude;
            if (d2 < best)
            {
                best = d2;
                at = Mathf.Lerp(res.axisDist[i - 1], res.axisDist[i], t);
            }
        }
        return at;
    }

    /// <summary>Clamps at regular spacing along straight stretches, clear of corners, flanges and
    /// crossings; with full supports, a rod from each clamp down to the nearest surface.</summary>
    static void AddSupports(CableData d, DotInfo[] dots, float r, float lift, CableRoute res, CableRouteContext ctx,
        List<Vector3> keepOut, Vector3 up, List<Vector3> hullPts, List<Vector3> hullNrm, List<Vector3> stations)
    {
        // Runs shorter than 6r get no supports.
        float len = res.Length;
        if (len <= r * 6f) return;
        float spacing = Mathf.Max(4f, d.supportSpacing) * r;
        float clear = r * 3f;
        var at = new List<float>();
        if (stations != null)
        {
            // Shared stations are turned into arc lengths on this line by nearest-point
            // projection.
            for (int i = 0; i < stations.Count; i++) at.Add(NearestS(res, stations[i]));
        }
        else
        {
            for (float s = spacing * 0.5f; s < len - r * 3f; s += spacing) at.Add(s);
        }
        bool haveHull = hullPts != null && hullNrm != null && hullPts.Count > 0 && hullNrm.Count == hullPts.Count;
        for (int i = 0; i < at.Count; i++)
        {
            float s = at[i];
            // Candidates within 3r of either end are dropped, which also screens projected
            // stations.
            if (s < r * 3f || s > len - r * 3f) continue;
            Vector3 p, tan;
            res.PointAt(s / len, out p, out tan);
            bool blocked = false;
            for (int k = 0; k < keepOut.Count && !blocked; k++)
                if ((keepOut[k] - p).sqrMagnitude < clear * clear) blocked = true;
            if (blocked) continue;
            Vector3 p0, t0, p1, t1;
            res.PointAt((s - r) / len, out p0, out t0);
            res.PointAt((s + r) / len, out p1, out t1);
            // Tangents one radius before and after are compared; more than 4° apart means a bend,
            // and the clamp is skipped.
            if (Vector3.Angle(t0, t1) > 4f) continue;   // no clamp on a bend
            res.strands.Add(CableStrand.Sleeve(5, p, tan, r * 0.7f, r * 1.14f, r * 0.06f, up));
            // Rods are added only when supports is 2 and a context can raycast.
            if (d.supports != 2 || ctx == null) continue;

            Vector3 surfN = Vector3.up;
            bool fromHull = false;
            // On hull routes the rod follows the nearest stored hull normal; otherwise the nearest
            // surface dot's normal, or world up if there is none.
            if (haveHull)
            {
                float bestD = float.MaxValue;
                for (int k = 0; k < hullPts.Count; k++)
                {
                    if (hullNrm[k].sqrMagnitude < 1e-12f) continue;
                    float d2 = (hullPts[k] - p).sqrMagnitude;
                    if (d2 < bestD) { bestD = d2; surfN = hullNrm[k].normalized; fromHull = true; }
                }
            }
            if (!fromHull)
            {
                float bestD = float.MaxValue;
                for (int k = 0; k < dots.Length; k++)
                {
                    if (!dots[k].onSurface) continue;
                    float d2 = (dots[k].basePos - p).sqrMagnitude;
                    if (d2 < bestD) { bestD = d2; surfN = dots[k].normal; }
                }
            }
            // Hull rods cast only against the surface normal; other rods also try straight down
            // and take the nearer hit.
            Vector3[] dirs = fromHull ? new[] { -surfN } : new[] { -surfN, Vector3.down };
            float reach = fromHull ? lift * 2.5f + r * 2f : lift * 1.5f + r * 8f;
            bool hitAny = false;
            RaycastHit best = default(RaycastHit);
            Vector3 rodDir = Vector3.down;
            for (int k = 0; k < dirs.Length; k++)
            {
                // Casts are made perpendicular to the pipe so rods leave it square.
                Vector3 dir = dirs[k] - tan * Vector3.Dot(dirs[k], tan);
                if (dir.sqrMagnitude < 1e-8f) continue;
                dir.Normalize();
                RaycastHit hit;
                if (ctx.Raycast(new Ray(p, dir), reach, out hit) && (!hitAny || hit.distance < best.distance))
                {
                    best = hit;
                    rodDir = dir;
                    hitAny = true;
                }
            }
            // No rod when nothing is hit or the surface is closer than 1.1r, since the rod would
            // sit inside the pipe.
            if (!hitAny || best.distance < r * 1.1f) continue;
            var rod = new CableStrand(5);
            // The rod starts one radius out from the pipe centre and ends at the hit, with a small
            // foot plate on the hit surface.
            rod.Add(p + rodDir * (r * 1f), r * 0.3f);
            rod.Add(best.point, r * 0.3f);
            rod.capStart = true;
            rod.capEnd = true;
            rod.up = tan;
            res.strands.Add(rod);
            res.strands.Add(CableStrand.Sleeve(5, best.point + best.normal * (r * 0.05f), best.normal, r * 0.1f, r * 0.75f, r * 0.03f, tan));
        }
    }
}
