using System;
using System.Collections.Generic;
using UnityEngine;

// Geometry behind a cable laid over a model: stations probed on the surface between
// anchors, a smooth curve traced through them and lifted clear of the hull, and glued
// ends that dive into their anchor points.
public static class CableHullRoute
{
    /// <summary>
    /// Sampling step for the traced curve and hull clearing is r times this; at r = 0.2 that is
    /// 0.1.
    /// </summary>
    public static float stepScale = 0.5f;
    public static int stationProbes = 5;
    public static int smoothPasses = 6;
    /// <summary>
    /// Soft cap on generated points: loops stop once a list passes this, so a result may run a
    /// little over it.
    /// </summary>
    public static int maxPoints = 4000;
    /// <summary>
    /// Depth of the buried lead-in point under a dive, in cable radii.
    /// </summary>
    public static float buryDepth = 1.5f;
    public static int widenMaxPasses = 400;

    // Surface route between the anchors. An end whose anchor lies on the surface gets a
    // quarter-arc dive into it; diveEnd reports which ends did.
    public static List<Vector3> Build(Vector3[] basePos, Vector3[] normal, bool[] onSurface,
        Vector3[] lifted, float lift, float r, float spacing, float diveR, CableRouteContext ctx,
        bool[] diveEnd)
    {
        int n = basePos.Length;
        var p = Center(basePos, normal, onSurface, lifted, lift, r, spacing, ctx, null);

        // Slot 0 is the start of the path and slot 1 the end; the caller's array must hold at
        // least two entries.
        diveEnd[0] = onSurface[0];
        diveEnd[1] = onSurface[n - 1];
        if (diveEnd[0]) p = Dive(p, basePos[0], normal[0], lift, r, diveR);
        if (diveEnd[1])
        {
            // Dive only rebuilds the start of a path, so the far end is reversed, dived, then
            // reversed back.
            p.Reverse();
            p = Dive(p, basePos[n - 1], normal[n - 1], lift, r, diveR);
            p.Reverse();
        }
        return p;
    }

    // Centerline: the lifted anchors plus probed stations on every gap whose both ends lie
    // on the surface, traced as a Catmull-Rom curve and then cleared over the hull.
    // nrmOut (optional, parallel to the result) receives each traced point's normal.
    public static List<Vector3> Center(Vector3[] basePos, Vector3[] normal,
        bool[] onSurface, Vector3[] lifted, float lift, float r, float spacing,
        CableRouteContext ctx, List<Vector3> nrmOut)
    {
        int n = basePos.Length;
        // Stations are never closer than four radii; with r = 0.5 and spacing 1, spacing becomes
        // 2.
        spacing = Mathf.Max(spacing, r * 4f);

        var c = new List<Vector3>();
        var cN = new List<Vector3>();
        for (int i = 0; i < n; i++)
        {
            c.Add(lifted[i]);
            // A zero normal marks a control point with no known surface direction, which keeps its
            // segments out of hull clearing.
            cN.Add(onSurface[i] && normal[i].sqrMagnitude > 1e-12f
                ? normal[i].normalized
                : Vector3.zero);

            if (i == n - 1) break;
            // Gaps touching an anchor off the surface get no stations, so the curve spans them
            // straight from anchor to anchor.
            if (ctx == null || !onSurface[i] || !onSurface[i + 1]) continue;

            Vector3 basA = basePos[i], basB = basePos[i + 1];
            Vector3 nA = cN[cN.Count - 1];
            Vector3 nB = normal[i + 1].sqrMagnitude > 1e-12f ? normal[i + 1].normalized : nA;

            var gap = (basB - basA).magnitude;
            if (gap < 1e-6f) continue;

            // At least one interior station per gap; a gap of 5 with spacing 2 gives 3 plugs and
            // stations at t = 1/3 and 2/3.
            int plugs = Mathf.Max(2, Mathf.CeilToInt(gap / spacing));
            for (int s = 1; s < plugs; s++)
            {
                float t = (float)s / plugs;

                // Station normal: slerp of the end normals, with fallbacks where they cancel.
                Vector3 st = Vector3.Slerp(nA, nB, t);
                // Slerp of opposite normals can collapse to zero; the sum and then nA are the
                // fallbacks.
                if (st.sqrMagnitude < 1e-8f) st = nA + nB;
                if (st.sqrMagnitude < 1e-8f) st = nA; st.Normalize();

                // Probes spread over half a plug interval either side of t; a station with no
                // usable hit is skipped, not placed.
                if (!Station(basA, basB, t, 0.5f / plugs, st, gap, lift, r, ctx, out Vector3 plug)) continue;
                c.Add(plug);
                cN.Add(st);
            }
        }
        // Fewer than two control points leaves nothing to trace, so the lifted anchors come back
        // as they are, with zero normals.
        if (c.Count < 2) { var flat = new List<Vector3>(lifted); if (nrmOut != null) for (int i = 0; i < flat.Count; i++) nrmOut.Add(Vector3.zero); return flat; }

        var pts = new List<Vector3>();
        var nrm = new List<Vector3>();
        CurveThrough(c, cN, Mathf.Max(1e-6f, r * stepScale), pts, nrm);
        ClearHull(pts, nrm, lift, spacing, Mathf.Max(1e-6f, r * stepScale), ctx);
        if (nrmOut != null) nrmOut.AddRange(nrm);
        return pts;
    }

    // One station: probe down along -N at several spots around t and keep the outermost
    // hit whose normal faces N (normal·N > 0); the station sits lift above it.
    static bool Station(Vector3 A, Vector3 B, float t, float half, Vector3 N,
        float L, float lift, float r, CableRouteContext ctx, out Vector3 st)
    {
        st = Vector3.zero;
        // The probe starts this far above the chord and reaches as far below it, so surfaces
        // bulging up to half the gap are still hit.
        float reach = L * 0.5f + lift * 4f + r * 4f;
        int k = Mathf.Max(1, stationProbes);
        bool hit = false;
        float lift0 = float.MinValue;
        for (int i = 0; i < k; i++)
        {
            // With k = 5 probes the offsets are -half, -half/2, 0, +half/2, +half around t.
            float u = k == 1 ? t : t + half * (2f * i / (k - 1) - 1f);
            u = Mathf.Clamp01(u);
            Vector3 P0 = Vector3.Lerp(A, B, u);
            if (!ctx.Raycast(new Ray(P0 + N * reach, -N), reach * 2f, out RaycastHit h)) continue;
            // Back faces are ignored so a probe passing through thin geometry does not pull the
            // station inside.
            if (Vector3.Dot(h.normal, N) <= 0f) continue;

            float d = Vector3.Dot(h.point - P0, N);
            // The highest hit along N wins, so the station clears the tallest surface near it.
            if (d > lift0) lift0 = d;
            hit = true;
        }
        if (!hit) return false;
        st = Vector3.Lerp(A, B, t) + N * (lift0 + lift);
        return true;
    }

    // Trace the control points as a centripetal Catmull-Rom curve sampled at about h; the
    // curve passes through every control point. Normals slerp per segment.
    static void CurveThrough(List<Vector3> c, List<Vector3> cN, float h,
        List<Vector3> outP, List<Vector3> outN)
    {
        int n = c.Count;
        outP.Add(c[0]); outN.Add(cN[0]);
        for (int i = 0; i + 1 < n; i++)
        {
            Vector3 g = c[i], k = c[i + 1];
            // At the ends a mirrored phantom point stands in for the missing neighbour, keeping
            // the first and last segments straight-ish.
            Vector3 km1 = i > 0 ? c[i - 1] : g * 2f - k;      // phantom endpoints mirror
            Vector3 kp1 = i + 2 < n ? c[i + 2] : k * 2f - g;

            // Samples per segment are capped at 400 so a tiny h cannot blow up one segment.
            int per = Mathf.Clamp(Mathf.CeilToInt((k - g).magnitude / h), 1, 400);
            bool stub = cN[i].sqrMagnitude < 1e-12f || cN[i + 1].sqrMagnitude < 1e-12f;
            for (int j = 1; j <= per; j++)
            {
                float u = (float)j / per;
                // The last sample is the control point itself, so the curve hits every control
                // point exactly.
                outP.Add(j == per ? k : CatmullRom(km1, g, k, kp1, u));
                // An unknown normal must stay unknown, never average toward zero.
                outN.Add(stub ? Vector3.zero : Vector3.Slerp(cN[i], cN[i + 1], u).normalized);
            }
            // Stopping here can leave the curve short of the last control point on very long
            // routes.
            if (outP.Count > maxPoints) break;
        }
    }

    // Centripetal Catmull-Rom (Barry–Goldman), p1→p2, parameter u∈[0,1].
    static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float u)
    {
        float t0 = 0f;
        // Each knot gap is the square root of the chord length, floored at 1e-5 so coincident
        // points don't divide by zero.
        float t1 = t0 + Mathf.Max(1e-5f, Mathf.Sqrt((p1 - p0).magnitude));
        float t2 = t1 + Mathf.Max(1e-5f, Mathf.Sqrt((p2 - p1).magnitude));
        float t3 = t2 + Mathf.Max(1e-5f, Mathf.Sqrt((p3 - p2).magnitude));
        float t  = Mathf.Lerp(t1, t2, u);
        Vector3 a1 = (t1 - t) / (t1 - t0) * p0 + (t - t0) / (t1 - t0) * p1;
        Vector3 a2 = (t2 - t) / (t2 - t1) * p1 + (t - t1) / (t2 - t1) * p2;
        Vector3 a3 = (t3 - t) / (t3 - t2) * p2 + (t - t2) / (t3 - t2) * p3;
        Vector3 b1 = (t2 - t) / (t2 - t0) * a1 + (t - t0) / (t2 - t0) * a2;
        Vector3 b2 = (t3 - t) / (t3 - t1) * a2 + (t - t1) / (t3 - t1) * a3;
        return (t2 - t) / (t2 - t1) * b1 + (t - t1) / (t2 - t1) * b2;
    }

    // Over-hull clearing: wherever a probe finds the surface closer than lift below a point,
    // note how much the point must rise, spread that with a max filter and blur, taper it
    // toward both ends and raise the run. Points are never pushed down.
    static void ClearHull(List<Vector3> pts, List<Vector3> nrm, float lift,
        float spacing, float h, CableRouteContext ctx)
    {
        int n = pts.Count;
        // With fewer than three points there is no interior point to raise; endpoints are never
        // moved.
        if (ctx == null || n < 3 || lift <= 0f) return;
        float reach = spacing * 0.5f + lift * 2f;

        var need = new float[n];
        bool any = false;
        for (int i = 1; i < n - 1; i++)
        {
            Vector3 rn = nrm[i];
            if (rn.sqrMagnitude < 1e-12f) continue;
            // Probes start reach above the point along its normal and run down to lift below it.
            if (!ctx.Raycast(new Ray(pts[i] + rn * reach, -rn), reach + lift * 2f, out RaycastHit h2)) continue;
            // Hits on surfaces steeper than about 75° from the normal are ignored.
            if (Vector3.Dot(h2.normal, rn) <= 0.25f) continue;
            float strikeAbove = Vector3.Dot(pts[i] - h2.point, rn);
            // Points already within 10% of full lift are left alone to avoid small jitter.
            if (strikeAbove >= lift * 0.9f) continue;
            need[i] = lift - strikeAbove;
            any = true;
        }
        if (!any) return;

        // Spread the raise so the cable flows over the bump instead of spiking at each strike.
        int win = Mathf.Max(1, Mathf.CeilToInt(spacing * 0.25f / h));
        var profile = new float[n];
        for (int i = 0; i < n; i++)
        {
            float m = 0f;
            int lo = Mathf.Max(0, i - win), hi = Mathf.Min(n - 1, i + win);
            for (int j = lo; j <= hi; j++) if (need[j] > m) m = need[j];
            profile[i] = m;
        }
        BoxBlur(profile, win);
        BoxBlur(profile, win);
        // The raise ramps linearly from zero at each end over the taper length, so the ends stay
        // on their anchors.
        int taper = Mathf.Min(win, n / 2);
        for (int i = 0; i < taper; i++)
        {
            float w = (float)i / taper;
            profile[i] *= w;
            profile[n - 1 - i] *= w;
        }

        for (int i = 1; i < n - 1; i++)
            if (nrm[i].sqrMagnitude > 1e-12f) pts[i] += nrm[i] * profile[i];
    }

    // Subdivide every segment into steps of at most h, endpoints exact.
    public static List<Vector3> Densify(List<Vector3> path, float h)
    {
        // Invalid input comes back as the same list, not a copy.
        if (path == null || path.Count < 2 || h <= 0f) return path;
        var ring = new List<Vector3>(path.Count * 2);
        ring.Add(path[0]);
        for (int i = 0; i + 1 < path.Count; i++)
        {
            Vector3 a = path[i], b = path[i + 1];
            int per = Mathf.Clamp(Mathf.CeilToInt((b - a).magnitude / h), 1, 400);
            for (int j = 1; j <= per; j++)
                ring.Add(j == per ? b : Vector3.Lerp(a, b, (float)j / per));
            // On reaching the cap the final path point is appended directly, so the result still
            // ends where the path ends.
            if (ring.Count > maxPoints) { ring.Add(path[path.Count - 1]); break; }
        }
        return ring;
    }

    // Frame normals along a path: each point takes the normal of the nearest reference
    // sample (or fallbackN without usable references), projected off the tangent, blurred
    // over win, then re-orthogonalised. Unit normals out.
    public static List<Vector3> BundleNormals(List<Vector3> path, List<Vector3> refPts,
        List<Vector3> refN, Vector3 fallbackN, int win)
    {
        int n = path.Count;
        Vector3 geomIn = fallbackN.sqrMagnitude > 1e-12f ? fallbackN.normalized : Vector3.up;
        // References are used only when both lists are non-empty and the same length.
        bool trust = refPts != null && refN != null && refPts.Count > 0 && refN.Count == refPts.Count;

        var g = new Vector3[n];
        var carry = new Vector3[n];
        // The nearest-reference scan only moves forward along refPts.
        int cur = 0;
        for (int i = 0; i < n; i++)
        {
            Vector3 tan = path[Mathf.Min(i + 1, n - 1)] - path[Mathf.Max(i - 1, 0)];
            if (tan.sqrMagnitude < 1e-14f) tan = i > 0 ? carry[i - 1] : Vector3.forward;
            tan.Normalize(); carry[i] = tan;

            Vector3 face = trust ? Vector3.zero : geomIn;
            if (trust)
            {
                // Assumes path and refPts run in the same direction; the index never steps back.
                while (cur + 1 < refPts.Count && (refPts[cur + 1] - path[i]).sqrMagnitude
                    <= (refPts[cur] - path[i]).sqrMagnitude) cur++;
                // A zero reference normal gives a weak quarter-length pull toward the fallback,
                // which the blur can outweigh.
                face = refN[cur].sqrMagnitude > 1e-12f ? refN[cur].normalized : geomIn * 0.25f;
            }
            g[i] = face - tan * Vector3.Dot(face, tan);
        }
        // Three box-blur passes approximate a smooth, Gaussian-like falloff.
        for (int pass = 0; pass < 3; pass++) BoxBlur(g, win);

        var nA = new List<Vector3>(n);
        Vector3 anchor = geomIn;
        for (int i = 0; i < n; i++)
        {
            // Blurring breaks perpendicularity, so the tangent part is removed again.
            Vector3 s = g[i] - carry[i] * Vector3.Dot(g[i], carry[i]);
            if (s.sqrMagnitude < 1e-10f)
            {
                s = anchor - carry[i] * Vector3.Dot(anchor, carry[i]);
                if (s.sqrMagnitude < 1e-10f) s = TubeSweep.AnyPerpendicular(carry[i]);
            }
            s.Normalize(); nA.Add(s); anchor = s;
        }
        return nA;
    }

    // Shift a path sideways by off along tangent × normal, keeping the side consistent,
    // drop points that don't advance past the last kept one, and smooth lightly.
    // The normal of each kept point goes to nOut.
    public static List<Vector3> Offset(List<Vector3> path, List<Vector3> pathN, float off,
        List<Vector3> nOut)
    {
        int n = path.Count;
        var outp = new List<Vector3>(n);
        var pinned = new List<bool>(n);
        Vector3 prevSide = Vector3.zero;
        float eps = Mathf.Abs(off) * 0.002f + 1e-7f;
        for (int i = 0; i < n; i++)
        {
            Vector3 tan = path[Mathf.Min(i + 1, n - 1)] - path[Mathf.Max(i - 1, 0)];
            if (tan.sqrMagnitude < 1e-14f) tan = Vector3.forward;
            tan.Normalize();
            Vector3 nr = pathN[i];
            Vector3 side = Vector3.Cross(tan, nr);
            if (side.sqrMagnitude < 1e-8f)
                side = prevSide.sqrMagnitude > 0f ? prevSide : TubeSweep.AnyPerpendicular(tan);
            side.Normalize();
            // The side vector is flipped whenever it reverses, so the offset never jumps to the
            // other side.
            if (prevSide.sqrMagnitude > 0f && Vector3.Dot(side, prevSide) < 0f) side = -side;
            prevSide = side;

            Vector3 q = path[i] + side * off;
            // The last point is always kept.
            if (outp.Count > 0 && i < n - 1 && Vector3.Dot(q - outp[outp.Count - 1], tan) <= eps) continue;
            outp.Add(q);
            nOut.Add(nr);
            pinned.Add(false);
        }
        // smoothPasses is a shared static, so it is restored afterwards; this is not thread-safe.
        int keepPasses = smoothPasses;
        smoothPasses = 2;
        Smooth(outp, pinned);
        smoothPasses = keepPasses;
        return outp;
    }

    // Move a run along its normals so it rides lift above the hull: probe each point,
    // carry hits across misses, then max-filter and blur the offsets before applying them.
    public static void HugHull(List<Vector3> run, List<Vector3> runN, float lift, float reach,
        int win, CableRouteContext ctx)
    {
        int n = run.Count;
        if (ctx == null || n < 2 || runN.Count != n) return;

        var raise = new float[n];
        var hit = new bool[n];
        int hits = 0;
        for (int i = 0; i < n; i++)
        {
            Vector3 rn = runN[i];
            if (!ctx.Raycast(new Ray(run[i] + rn * reach, -rn), reach + lift * 4f, out RaycastHit h)) continue;
            if (Vector3.Dot(h.normal, rn) <= 0.25f) continue;
            // Raise is the signed distance to put the point lift above the hit; it may be negative
            // and pull the point down.
            raise[i] = reach - h.distance + lift;
            hit[i] = true;
            hits++;
        }
        if (hits == 0) return;

        // Misses before the first and after the last hit hold its value; between hits they lerp.
        int last = -1;
        for (int i = 0; i < n; i++)
        {
            if (!hit[i]) continue;
            if (last < 0)
                for (int j = 0; j < i; j++) raise[j] = raise[i];
            else
                for (int j = last + 1; j < i; j++)
                    raise[j] = Mathf.Lerp(raise[last], raise[i], (float)(j - last) / (i - last));
            last = i;
        }
        for (int j = last + 1; j < n; j++) raise[j] = raise[last];

        int w = Mathf.Max(1, win);
        var profile = new float[n];
        for (int i = 0; i < n; i++)
        {
            // This max window is twice as wide as the blur, so the blur cannot sink the raise
            // below a peak.
            float m = float.MinValue;
            int lo = Mathf.Max(0, i - 2 * w), hi = Mathf.Min(n - 1, i + 2 * w);
            for (int j = lo; j <= hi; j++) if (raise[j] > m) m = raise[j];
            profile[i] = m;
        }
        BoxBlur(profile, w);
        BoxBlur(profile, w);
        for (int i = 0; i < n; i++) run[i] += runN[i] * profile[i];
    }

    // Moving average over ±w via prefix sums, in place.
    static void BoxBlur(Vector3[] v, int w)
    {
        int n = v.Length;
        if (n < 3 || w < 1) return;
        var sum = new Vector3[n + 1];
        for (int i = 0; i < n; i++) sum[i + 1] = sum[i] + v[i];
        for (int i = 0; i < n; i++)
        {
            int lo = Mathf.Max(0, i - w), hi = Mathf.Min(n - 1, i + w);
            // Windows shrink near the ends, so edge values average fewer samples rather than
            // padding.
            v[i] = (sum[hi + 1] - sum[lo]) / (hi - lo + 1);
        }
    }

    static void BoxBlur(float[] v, int w)
    {
        int n = v.Length;
        if (n < 3 || w < 1) return;
        var sum = new float[n + 1];
        for (int i = 0; i < n; i++) sum[i + 1] = sum[i] + v[i];
        for (int i = 0; i < n; i++)
        {
            int lo = Mathf.Max(0, i - w), hi = Mathf.Min(n - 1, i + w);
            v[i] = (sum[hi + 1] - sum[lo]) / (hi - lo + 1);
        }
    }

    // Resample at needR/8 and relax the interior until the tightest turn radius reaches
    // needR or the pass limit runs out; both endpoints stay put.
    public static List<Vector3> Widen(List<Vector3> path, float needR)
    {
        if (path == null || path.Count < 2 || needR <= 0f) return path;
        // Step is an eighth of the needed radius; needR 4 gives ds 0.5 and s = round(2.8/0.5) = 6.
        float ds = Mathf.Max(needR / 8f, 1e-6f);
        var p = Resample(path, ds);
        int n = p.Count;
        int s = Mathf.Max(1, Mathf.RoundToInt(needR * 0.7f / ds));
        // A path too short to hold two bend windows plus ends is returned resampled but not
        // relaxed.
        if (n < 2 * s + 3) return p;
        var q = new Vector3[n];
        for (int pass = 0; pass < widenMaxPasses; pass++)
        {
            // The radius check runs every fourth pass, and a 3% shortfall is accepted.
            if (pass % 4 == 0 && MinTurnRadius(p, s) >= needR * 0.97f) break;
            q[0] = p[0]; q[n - 1] = p[n - 1];
            for (int i = 1; i < n - 1; i++)
                q[i] = p[i] * 0.5f + (p[i - 1] + p[i + 1]) * 0.25f;
            for (int i = 0; i < n; i++) p[i] = q[i];
        }
        return p;
    }

    // Drop a point every h along the path, endpoints exact.
    public static List<Vector3> Resample(List<Vector3> path, float h)
    {
        var outp = new List<Vector3>();
        outp.Add(path[0]);
        float carry = 0f;
        for (int i = 0; i + 1 < path.Count; i++)
        {
            Vector3 a = path[i], b = path[i + 1];
            float len = (b - a).magnitude;
            if (len < 1e-9f) continue;
            float s = h - carry;
            for (; s < len; s += h) outp.Add(Vector3.Lerp(a, b, s / len));
            // Carry is the distance already walked past the last emitted sample, so spacing stays
            // even across segment joins.
            carry = len - (s - h);
            if (outp.Count > maxPoints) break;
        }
        // A final sample closer than a fifth of h to the path end is snapped onto it; otherwise
        // the path end is appended.
        if ((outp[outp.Count - 1] - path[path.Count - 1]).sqrMagnitude > (h * h * 0.04f))
            outp.Add(path[path.Count - 1]);
        else
            outp[outp.Count - 1] = path[path.Count - 1];
        return outp;
    }

    // Smallest radius of the circles through each window of s+s+1 points = worst local bend.
    static float MinTurnRadius(List<Vector3> p, int s)
    {
        float worst = float.MaxValue;
        for (int i = s; i < p.Count - s; i++)
        {
            Vector3 a = p[i - s], b = p[i], c = p[i + s];
            float cross = Vector3.Cross(b - a, c - a).magnitude;
            if (cross < 1e-12f) continue;
            // Circumradius of the triangle a, b, c: product of the sides over twice the cross
            // magnitude. Collinear windows are skipped.
            float radius = (b - a).magnitude * (c - b).magnitude * (c - a).magnitude / (2f * cross);
            if (radius < worst) worst = radius;
        }
        return worst;
    }

    // ---- smoothing + end dive ----------------------------------------------

    // Neighbour-averaging relaxation in place. `pinned` points and both ends never move.
    static void Smooth(List<Vector3> pts, List<bool> pinned)
    {
        int n = pts.Count;
        if (n < 3) return;
        var q = new Vector3[n];
        for (int pass = 0; pass < smoothPasses; pass++)
        {
            q[0] = pts[0]; q[n - 1] = pts[n - 1];
            for (int i = 1; i < n - 1; i++)
                q[i] = pinned[i] ? pts[i] : pts[i] * 0.5f + (pts[i - 1] + pts[i + 1]) * 0.25f;
            for (int i = 0; i < n; i++) pts[i] = q[i];
        }
    }

    // Replace the start of the path with a quarter arc of radius R (at least r, at most a
    // third of the path length) that comes down from the path onto the anchor S along its
    // normal, preceded by a point buried buryDepth radii below the arc's foot.
    public static List<Vector3> Dive(List<Vector3> pts, Vector3 S, Vector3 nS, float lift, float r, float R)
    {
        Vector3 up = nS.sqrMagnitude > 1e-12f ? nS.normalized : Vector3.up;
        // The arc radius is at least the cable radius and at most a third of the path length, but
        // never below r.
        R = Mathf.Max(r, R);
        Vector3 top = S + up * lift;

        float total = 0f;
        for (int i = 1; i < pts.Count; i++) total += (pts[i] - pts[i - 1]).magnitude;
        R = Mathf.Min(R, Mathf.Max(r, total * 0.33f));

        // First point at least R along the path; the arc rejoins the path after it.
        float walked = 0f;
        int cut = 1;
        for (; cut < pts.Count - 1; cut++)
        {
            walked += (pts[cut] - pts[cut - 1]).magnitude;
            if (walked >= R) break;
        }

        // The arc leaves toward the cut point, projected flat onto the anchor plane.
        Vector3 side = pts[Mathf.Min(cut, pts.Count - 1)] - top;
        side -= up * Vector3.Dot(side, up);
        if (side.sqrMagnitude < 1e-12f) side = TubeSweep.AnyPerpendicular(up);
        side.Normalize();

        var outp = new List<Vector3>(pts.Count + 24);
        // The arc runs from top - side·R, horizontal at the anchor height, to center + up·R, a
        // quarter turn that ends heading sideways.
        Vector3 center = S + up * (lift - R) + side * R;
        // The buried point sits buryDepth radii below the lower of the anchor and the arc's foot.
        float bury = Mathf.Min(lift - R, 0f) - r * buryDepth;
        outp.Add(S + up * bury);
        // One arc step per 0.4 radii, between 8 and 32 steps.
        int steps = Mathf.Clamp(Mathf.CeilToInt(R / (r * 0.4f)), 8, 32);
        for (int k = 0; k <= steps; k++)
        {
            float ang = Mathf.PI * 0.5f * k / steps;
            outp.Add(center - side * (R * Mathf.Cos(ang)) + up * (R * Mathf.Sin(ang)));
        }
        for (int i = cut + 1; i < pts.Count; i++) outp.Add(pts[i]);
        // Keeps at least three points when the arc consumed the whole path.
        if (outp.Count < 3) outp.Add(pts[pts.Count - 1]);
        return outp;
    }
}
