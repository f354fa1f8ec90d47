using System.Collections.Generic;
using UnityEngine;

// The editor-side mathematics for Strata: sampling a shape's points into a smooth curve and querying that curve.
// Nothing here needs Unity beyond Vector2 and Mathf.
public static class StrataCurve
{
    // Sampling density: a span gets one step per StepShare of its length, clamped to [MinStepsPerSpan, MaxStepsPerSpan].
    public const int MaxStepsPerSpan = 64;
    public const int MinStepsPerSpan = 4;
    public const float StepShare = 0.004f;

    // Samples the shape into a polyline, cached per edit revision. sampleSpan records which span each sample came from.
    public static List<Vector2> Sample(StrataShape s)
    {
        if (s == null) return null;
        // The cached list itself is returned, so callers share and must not mutate it. Edits must
        // bump revision or stale samples are served.
        if (s.sampledRevision == s.revision) return s.samples;

        s.samples.Clear();
        s.sampleSpan.Clear();
        // The revision is recorded before sampling, so every early return below still caches its
        // result.
        s.sampledRevision = s.revision;

        int n = s.Count;
        if (n == 0) return s.samples;
        if (n == 1)
        {
            s.samples.Add(s.points[0]);
            s.sampleSpan.Add(0);
            return s.samples;
        }

        // One span per consecutive pair, plus the closing span when the shape loops.
        bool loops = s.LoopsAsCurve;
        int spans = loops ? n : n - 1;

        for (int seg = 0; seg < spans; seg++)
        {
            int i0 = seg;
            int i1 = (seg + 1) % n;
            Vector2 a = s.points[i0];
            Vector2 b = s.points[i1];
            // Hard points and open ends get a mirrored phantom neighbour, so the curve meets them with a corner.
            bool aR = loops || i0 > 0;
            bool bR = loops || i1 < n - 1;
            // A mirrored phantom a*2-b puts the tangent along the chord. For example, a=(0,0) and
            // b=(1,0) give p0=(-1,0).
            Vector2 p0 = aR && !s.IsHard(i0) ? s.points[(i0 - 1 + n) % n] : a * 2f - b;
            Vector2 p3 = bR && !s.IsHard(i1) ? s.points[(i1 + 1) % n] : b * 2f - a;

            // Explicit handles on either end replace the span's Catmull-Rom with a cubic Bezier. Ends without handles use the
            // Catmull-Rom tangent converted to a Bezier control.
            bool h0 = s.HasHandles(i0);
            bool h1 = s.HasHandles(i1);
            bool bezier = h0 || h1;
            // One sixth of the neighbour difference is the Bezier control that reproduces a
            // uniform Catmull-Rom tangent. It is not the centripetal one.
            Vector2 c1b = h0 ? a + s.handleOut[i0] : a + (b - p0) / 6f;
            Vector2 c2b = h1 ? b + s.handleIn[i1] : b - (p3 - a) / 6f;

            // Step count from the span's length (the chord, plus half the control arms when it is a Bezier), clamped.
            // A straight span between two hard points needs a single step.
            float chord = (b - a).magnitude;
            float length = chord + (bezier ? ((c1b - a).magnitude + (c2b - b).magnitude) * 0.5f : 0f);
            // With StepShare 0.004, a 0.1-long span asks for 25 steps. Anything shorter than 0.016
            // gets the minimum of 4.
            int steps = Mathf.Clamp(Mathf.CeilToInt(length / StepShare), MinStepsPerSpan, MaxStepsPerSpan);
            if (s.IsHard(i0) && s.IsHard(i1) && !bezier) steps = 1;
            // Later spans skip their first sample: it is the previous span's last.
            for (int k = seg == 0 ? 0 : 1; k <= steps; k++)
            {
                float t = (float)k / steps;
                s.samples.Add(bezier
                    ? Bezier(a, c1b, c2b, b, t)
                    : CentripetalCR(p0, a, b, p3, t));
                s.sampleSpan.Add(seg);
            }
        }
        return s.samples;
    }

    // Handle offsets at point i: the explicit ones if present, else those derived from the Catmull-Rom tangents over its
    // neighbours (mirrored phantoms at hard points and open ends).
    public static void AutoHandles(StrataShape s, int i, out Vector2 inOff, out Vector2 outOff, out bool hasIn, out bool hasOut)
    {
        inOff = outOff = Vector2.zero;
        hasIn = hasOut = false;
        if (s == null || i < 0 || i >= s.Count) return;
        int n = s.Count;
        bool loops = s.LoopsAsCurve;
        // A single point has no neighbours, so it reports no handles even if explicit ones are
        // stored.
        bool hasPrev = (loops || i > 0) && n >= 2;
        bool hasNext = (loops || i < n - 1) && n >= 2;

        if (s.HasHandles(i))
        {
            inOff = s.handleIn[i];
            outOff = s.handleOut[i];
            hasIn = hasPrev;
            hasOut = hasNext;
            return;
        }
        if (n < 2) return;
        Vector2 here = s.points[i];
        Vector2 prev = hasPrev ? s.points[(i - 1 + n) % n] : here;
        Vector2 next = hasNext ? s.points[(i + 1) % n] : here;
        bool hard = s.IsHard(i);
        if (hasNext)
        {
            Vector2 pPhantom = hasPrev && !hard ? prev : here * 2f - next;
            outOff = (next - pPhantom) / 6f;
            hasOut = true;
        }
        if (hasPrev)
        {
            Vector2 nPhantom = hasNext && !hard ? next : here * 2f - prev;
            // The in offset is the negated out tangent, so both handles lie on one line through
            // the point.
            inOff = -(nPhantom - prev) / 6f;
            hasIn = true;
        }
    }

    // Nearest point on the sampled curve to q. seg is the index of the nearest sample segment; withChord also tests the
    // closing chord of an open curve, reported as seg -1.
    public static bool Nearest(StrataShape s, Vector2 q, bool withChord, out Vector2 best, out float dist, out int seg)
    {
        best = Vector2.zero; dist = float.MaxValue; seg = -1;
        var sampled = Sample(s);
        if (sampled == null || sampled.Count < 2) return false;
        for (int i = 0, last = sampled.Count - 1; i < last; i++)
        {
            Vector2 c = ClosestOnSegment(sampled[i], sampled[i + 1], q);
            float d = (c - q).magnitude;
            if (d < dist) { dist = d; best = c; seg = i; }
        }
        // A looping curve's samples already end on their start point, so the chord is only tested
        // for open curves.
        if (withChord && !s.LoopsAsCurve && sampled.Count >= 3)
        {
            Vector2 c = ClosestOnSegment(sampled[sampled.Count - 1], sampled[0], q);
            float d = (c - q).magnitude;
            if (d < dist) { dist = d; best = c; seg = -1; }
        }
        return true;
    }

    // Enclosed area of the sampled polygon (shoelace formula; the closing edge is always included).
    public static float Area(StrataShape s)
    {
        var p = Sample(s);
        if (p == null || p.Count < 3) return 0f;
        float twice = 0f;
        // The modulo edge closes the polygon, so open curves are measured as if their ends were
        // joined.
        for (int i = 0, last = p.Count; i < last; i++)
        {
            Vector2 a = p[i];
            Vector2 b = p[(i + 1) % last];
            twice += a.x * b.y - b.x * a.y;
        }
        return Mathf.Abs(twice) * 0.5f;
    }

    // Point-in-region by even-odd ray casting over the sampled polygon, for either winding.
    public static bool Contains(StrataShape s, Vector2 q)
    {
        var p = Sample(s);
        if (p == null || p.Count < 3) return false;
        bool inside = false;
        for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
        {
            Vector2 a = p[i];
            Vector2 b = p[j];
            // The straddle test guarantees a.y != b.y, so the division never divides by zero.
            if ((a.y > q.y) != (b.y > q.y) && q.x < b.x + (q.y - b.y) * (a.x - b.x) / (a.y - b.y)) inside = !inside;
        }
        return inside;
    }

    // Area centroid, shoelace-weighted. A degenerate (collinear) polygon falls back to the mean of its samples.
    public static Vector2 Centroid(StrataShape s)
    {
        var p = Sample(s);
        if (p == null || p.Count == 0) return Vector2.zero;
        float twice = 0f, cx = 0f, cy = 0f;
        for (int i = 0, last = p.Count; i < last; i++)
        {
            Vector2 a = p[i];
            Vector2 b = p[(i + 1) % last];
            float cross = a.x * b.y - b.x * a.y;
            twice += cross;
            cx += (a.x + b.x) * cross;
            cy += (a.y + b.y) * cross;
        }
        // Zero signed area covers collinear samples and also figures whose lobes cancel by
        // winding.
        if (Mathf.Abs(twice) < 1e-12f)
        {
            Vector2 sum = Vector2.zero;
            for (int i = 0; i < p.Count; i++) sum += p[i];
            return sum / p.Count;
        }
        // The signed twice-area is used here, not its absolute value, so either winding yields the
        // same centroid.
        return new Vector2(cx / (3f * twice), cy / (3f * twice));
    }

    // Closest point to q on the segment ab.
    public static Vector2 ClosestOnSegment(Vector2 a, Vector2 b, Vector2 q)
    {
        Vector2 ab = b - a;
        float sq = ab.sqrMagnitude;
        // Degenerate segments, such as those from coincident samples, return their start point.
        if (sq < 1e-14f) return a;
        float t = Mathf.Clamp01(Vector2.Dot(q - a, ab) / sq);
        return a + ab * t;
    }

    public static Vector2 Bezier(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
    {
        float u = 1f - t;
        return p0 * (u * u * u) + p1 * (3f * u * u * t) + p2 * (3f * u * t * t) + p3 * (t * t * t);
    }

    // Centripetal Catmull-Rom, alpha 0.5 (knot intervals are the square roots of the chord lengths). Unlike the uniform form
    // it does not overshoot a sharp turn.
    static Vector2 CentripetalCR(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
    {
        float t0 = 0f;
        float t1 = t0 + Knot(p0, p1);
        float t2 = t1 + Knot(p1, p2);
        float t3 = t2 + Knot(p2, p3);
        // Curve parameter t in [0,1] maps onto the middle knot interval [t1,t2], so the span runs
        // exactly from p1 to p2.
        float u = Mathf.Lerp(t1, t2, t);

        Vector2 a1 = Mix(p0, p1, t0, t1, u);
        Vector2 a2 = Mix(p1, p2, t1, t2, u);
        Vector2 a3 = Mix(p2, p3, t2, t3, u);
        Vector2 b1 = Mix(a1, a2, t0, t2, u);
        Vector2 b2 = Mix(a2, a3, t1, t3, u);
        return Mix(b1, b2, t1, t2, u);
    }

    static float Knot(Vector2 a, Vector2 b)
    {
        // A tiny floor keeps the alpha = 0.5 weights finite when two anchors coincide.
        return Mathf.Max(1e-5f, Mathf.Sqrt((b - a).magnitude));
    }

    static Vector2 Mix(Vector2 a, Vector2 b, float ta, float tb, float t)
    {
        float d = tb - ta;
        // Zero-length intervals return a instead of dividing by zero. Knot's floor normally keeps
        // d positive.
        if (Mathf.Abs(d) < 1e-9f) return a;
        return a * ((tb - t) / d) + b * ((t - ta) / d);
    }
}
