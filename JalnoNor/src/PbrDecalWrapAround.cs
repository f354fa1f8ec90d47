/*
 * Traces a path across a model's surface, using physics raycasts, for wrap-mode decals. The path
 * lies in the plane through the decal origin whose normal is the decal's up vector. Find returns a
 * cached result when its inputs match a recent call, otherwise Walk picks a step size. WalkOnce
 * then sends two heads from the origin in opposite directions until they meet, use up their length
 * or point budget, or lose the surface. Points are stored with normals and cumulative arc length,
 * and Mapping turns that arc into texture scale, offset and tile length.
 */
using System.Collections.Generic;
using UnityEngine;

public static class PbrDecalWrapAround
{
    /// <summary>
    /// WalkOnce keeps two of these points free, for the origin point and for the point that closes
    /// a loop.
    /// </summary>
    public const int   MaxPoints   = 257;
    public const float LoopLength  = 0f;

    /// <summary>
    /// The step is the walk length divided by max(8, this); e.g. length 2 gives a step of 0.0125.
    /// </summary>
    public static int targetSegments = 160;
    /// <summary>
    /// With no explicit length, the walk stops after modelSize times this; e.g. size 1 allows 6
    /// units.
    /// </summary>
    public static float loopCapModelSizes = 6f;

    public class Path
    {
        public readonly List<Vector3> points = new List<Vector3>();
        public readonly List<Vector3> normals = new List<Vector3>();
        /// <summary>
        /// Cumulative distance from the first point, parallel to points.
        /// </summary>
        public readonly List<float>   arc     = new List<float>();

        public bool  found;
        public bool  closed;
        public float total;
        /// <summary>
        /// Arc value recorded where the origin was inserted, used to centre the mapping on the
        /// decal.
        /// </summary>
        public float startArc;

        public Vector3 planeNormal;
        public Vector3 planePoint;
        public float   step;

        public int Segments { get { return Mathf.Max(0, points.Count - 1); } }

        public void Clear()
        {
            found = false;
            closed = false;
            points.Clear();
            normals.Clear();
            arc.Clear();
            total = 0f;
            startArc = 0f;
            step = 0f;
        }

        /// <summary>
        /// Unit direction and length of segment k. The normal is the two endpoint normals summed
        /// with their along-component removed. Degenerate cases fall back to Vector3.right and
        /// normals[k].
        /// </summary>
        public void Segment(int k, out Vector3 along, out Vector3 normal, out float len)
        {
            Vector3 d = points[k + 1] - points[k];
            len = d.magnitude;
            along = len > 1e-9f ? d / len : Vector3.right;

            Vector3 n = normals[k] + normals[k + 1];
            n -= along * Vector3.Dot(n, along);
            normal = n.sqrMagnitude > 1e-12f ? n.normalized : normals[k];
        }

        /// <summary>
        /// Cross of the segment normal and direction, falling back to the plane normal when they
        /// are parallel.
        /// </summary>
        public Vector3 SegmentUp(int k)
        {
            Vector3 along, normal;
            float len;
            Segment(k, out along, out normal, out len);
            Vector3 c = Vector3.Cross(normal, along);
            return c.sqrMagnitude > 1e-12f ? c.normalized : planeNormal;
        }

        public void CopyFrom(Path o)
        {
            Clear();
            found = o.found; closed = o.closed;
            points.AddRange(o.points);
            normals.AddRange(o.normals);
            arc.AddRange(o.arc);
            total = o.total; startArc = o.startArc;
            planeNormal = o.planeNormal; planePoint = o.planePoint; step = o.step;
        }
    }

    static readonly List<Entry> cache = new List<Entry>();
    public static int cacheSize = 24;
    public static int walks;

    /// <summary>
    /// Returns (scale, offset, flag, tile length). With no usable path: scale 0, offset 0.5, flag
    /// 0. Stretch spans the whole path once, centring the origin at 0.5 only for closed loops. When
    /// tiling a closed loop, the tile is rounded so the loop holds whole repeats; e.g. total 10 and
    /// tileWorld 3 gives 3 turns of 3.333.
    /// </summary>
    public static Vector4 Mapping(Path p, bool stretch, float tileWorld)
    {
        if (p == null || !p.found || p.total <= 1e-7f)
            return new Vector4(0f, 0.5f, 0f, Mathf.Max(1e-6f, tileWorld));

        float tile;
        if (stretch)
        {
            float v = 1f / p.total;
            return p.closed
                ? new Vector4(v, 0.5f - p.startArc * v, 1f, p.total)
                : new Vector4(v, 0f, 0f, p.total);
        }

        tile = Mathf.Max(1e-6f, tileWorld);
        if (p.closed)
        {
            float turns = Mathf.Max(1f, Mathf.Round(p.total / tile));
            tile = p.total / turns;
        }
        float v2 = 1f / tile;
        return new Vector4(v2, 0.5f - p.startArc * v2, 1f, tile);
    }

    public static void ClearCache() { cache.Clear(); }

    static bool Same(Vector3 a, Vector3 b, float eps) { return (a - b).sqrMagnitude <= eps * eps; }

    public static void Find(Vector3 origin, Vector3 normal, Vector3 right, Vector3 up,
                            float halfH, float lengthWorld, float modelSize, int mask, Path into)
    {
        // Position and length tolerance grows with model size (minimum 1e-6); direction vectors
        // use a fixed 1e-5.
        float eps = Mathf.Max(1e-6f, modelSize * 1e-5f);
        for (int i = 0; i < cache.Count; i++)
        {
            var e = cache[i];
            if (e.mask == mask &&
                Same(e.origin, origin, eps) &&
                Same(e.normal, normal, 1e-5f) &&
                Same(e.right, right, 1e-5f) &&
                Same(e.up, up, 1e-5f) &&
                Mathf.Abs(e.halfH - halfH) <= eps &&
                Mathf.Abs(e.length - lengthWorld) <= eps &&
                Mathf.Abs(e.modelSize - modelSize) <= eps)
            {
                // A hit moves to the front, so the list stays ordered by most recent use.
                if (i > 0) { cache.RemoveAt(i); cache.Insert(0, e); }
                into.CopyFrom(e.path);
                return;
            }
        }

        var ne = new Entry();
        ne.origin = origin; ne.normal = normal; ne.right = right; ne.up = up;
        ne.halfH = halfH; ne.length = lengthWorld; ne.modelSize = modelSize; ne.mask = mask;
        Walk(origin, normal, up, lengthWorld, modelSize, mask, ne.path);

        cache.Insert(0, ne);
        while (cache.Count > Mathf.Max(1, cacheSize)) cache.RemoveAt(cache.Count - 1);
        into.CopyFrom(ne.path);
    }

    class Entry
    {
        public Vector3 origin, normal, right, up;
        public float halfH, length, modelSize;
        public int mask;
        public readonly Path path = new Path();
    }

    static void Walk(Vector3 origin, Vector3 n0, Vector3 up, float lengthWorld,
                     float modelSize, int mask, Path into)
    {
        into.Clear();
        // The normalized up vector is the cutting plane's normal; a zero vector falls back to
        // world up.
        up = up.sqrMagnitude > 1e-12f ? up.normalized : Vector3.up;
        into.planeNormal = up;
        into.planePoint  = origin;

        // A length of 0 or less means walking until the loop closes, bounded by the model-size
        // cap.
        bool uncapped = lengthWorld <= 0f;
        float cap = uncapped
            ? Mathf.Max(1e-4f, modelSize * loopCapModelSizes)
            : lengthWorld;
        float step = cap / Mathf.Max(8, targetSegments);

        WalkOnce(origin, n0, up, cap, step, mask, into);

        // When a closed loop is much shorter than the cap, it is walked again with a finer step to
        // reach about targetSegments segments. E.g. cap 6 and 160 segments give a step of 0.0375;
        // a loop of 2 measures 0.0125, which is below 0.02625, so it is rewalked.
        if (uncapped && into.found && into.closed)
        {
            float measured = into.total / Mathf.Max(8, targetSegments);
            if (measured < step * 0.7f)
                WalkOnce(origin, n0, up, cap, measured, mask, into);
        }
        walks++;
    }

    static void WalkOnce(Vector3 origin, Vector3 n0, Vector3 up, float length, float step,
                         int mask, Path into)
    {
        into.Clear();
        into.planeNormal = up;
        into.planePoint  = origin;
        into.step        = step;
        // A vanishing step leaves the path empty with found false.
        if (step <= 1e-7f) return;

        Vector3 c0 = origin;
        Vector3 n0s = n0;
        RaycastHit hit;
        // Casting from one step outside back toward the surface snaps the start onto it; on a
        // miss, the origin and given normal are used unchanged.
        Vector3 fwd = InPlane(n0, up, n0);

        if (Physics.Raycast(origin + fwd * step, -fwd, out hit, step * 2f, mask))
        {
            c0  = OnPlane(hit.point, origin, up);
            n0s = hit.normal;
        }

        Head hp = new Head { c = c0, n = n0s, sign = +1f };
        Head hn = new Head { c = c0, n = n0s, sign = -1f };

        // Each head may walk half the length, so both together cover about the full length.
        float cap = length * 0.5f;
        int budget = MaxPoints - 2;

        bool met = false;
        float meetGap = 0f;

        // Heads advance alternately, and meeting is tested after each step so a loop closes as
        // soon as their ends come together.
        while ((hp.alive || hn.alive) && (hp.pts.Count + hn.pts.Count) < budget)
        {
            if (hp.alive)
            {
                if (hp.walked >= cap) { hp.alive = false; }
                else Step(hp, up, origin, step, mask);
            }
            if (Met(hp, hn, step, out meetGap)) { met = true; break; }

            if (hn.alive)
            {
                if (hn.walked >= cap) { hn.alive = false; }
                else Step(hn, up, origin, step, mask);
            }
            if (Met(hp, hn, step, out meetGap)) { met = true; break; }
        }

        // Negative-head points are added in reverse, so the path runs from the far negative end
        // through the origin to the positive end.
        for (int i = hn.pts.Count - 1; i >= 0; i--) Add(into, hn.pts[i], hn.nrm[i]);
        into.startArc = into.total;
        Add(into, c0, n0s);
        for (int i = 0; i < hp.pts.Count; i++) Add(into, hp.pts[i], hp.nrm[i]);

        // A loop is closed by repeating the first point, which adds the closing segment to total.
        if (met && into.points.Count > 2)
        {
            Add(into, into.points[0], into.normals[0]);
            into.closed = true;
        }

        // Needs at least two points and more than half a step of length.
        into.found = into.points.Count >= 2 && into.total > step * 0.5f;
    }

    /// <summary>
    /// Both heads must have stepped and together walked at least four steps, so they are not seen
    /// as meeting right at the start; then a gap of 1.5 steps or less counts.
    /// </summary>
    static bool Met(Head a, Head b, float step, out float gap)
    {
        gap = (a.c - b.c).magnitude;
        if (a.pts.Count == 0 || b.pts.Count == 0) return false;
        if (a.walked + b.walked < step * 4f) return false;
        return gap <= step * 1.5f;
    }

    /// <summary>
    /// A point within 1e-7 of the last one is dropped, so no zero-length segment enters the arc.
    /// </summary>
    static void Add(Path p, Vector3 pt, Vector3 n)
    {
        if (p.points.Count > 0)
        {
            float d = (pt - p.points[p.points.Count - 1]).magnitude;
            if (d < 1e-7f) return;
            p.total += d;
        }
        p.points.Add(pt);
        p.normals.Add(n);
        p.arc.Add(p.total);
    }

    /// <summary>
    /// Removes the up component, leaving a direction inside the plane.
    /// </summary>
    static Vector3 InPlane(Vector3 n, Vector3 up, Vector3 fallback)
    {
        Vector3 p = n - up * Vector3.Dot(n, up);
        return p.sqrMagnitude > 1e-8f ? p.normalized : fallback.normalized;
    }

    /// <summary>
    /// Projects a point onto the plane along up.
    /// </summary>
    static Vector3 OnPlane(Vector3 p, Vector3 planePoint, Vector3 up)
    {
        return p - up * Vector3.Dot(p - planePoint, up);
    }

    class Head
    {
        public Vector3 c, n;
        public float walked, sign;
        public bool alive = true;
        public readonly List<Vector3> pts = new List<Vector3>();
        public readonly List<Vector3> nrm = new List<Vector3>();
    }

    /// <summary>
    /// Moves one step along the tangent, up × outward, with sign choosing the side. The first ray
    /// looks ahead for a wall, the second looks down onto the surface at the guess point, and the
    /// third looks back from below to turn around a convex edge. If all three miss, the head stops.
    /// </summary>
    static void Step(Head h, Vector3 up, Vector3 origin, float step, int mask)
    {
        Vector3 outward = InPlane(h.n, up, h.n);
        Vector3 dir = Vector3.Cross(up, outward) * h.sign;
        if (dir.sqrMagnitude < 1e-10f) { h.alive = false; return; }
        dir.Normalize();

        Vector3 guess = h.c + dir * step;
        RaycastHit hit;
        Vector3 p, nm;

        if (Physics.Raycast(h.c + outward * (step * 0.1f), dir,
                            out hit, step * 1.05f, mask)) { p = hit.point; nm = hit.normal; }
        else if (Physics.Raycast(guess + outward * step, -outward,
                                  out hit, step * 2f, mask)) { p = hit.point; nm = hit.normal; }
        else if (Physics.Raycast(guess - outward * step, -dir,
                                  out hit, step * 1.5f, mask)) { p = hit.point; nm = hit.normal; }
        else { h.alive = false; return; }

        p = OnPlane(p, origin, up);
        float d = (p - h.c).magnitude;
        // Moving under 5% of a step means the head is stuck, so it stops.
        if (d < step * 0.05f) { h.alive = false; return; }

        h.c = p;
        h.n = nm.sqrMagnitude > 1e-12f ? nm.normalized : h.n;
        h.walked += d;
        h.pts.Add(h.c);
        h.nrm.Add(h.n);
    }
}
