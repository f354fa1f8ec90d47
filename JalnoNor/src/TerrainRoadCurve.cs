using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A road's centreline: a centripetal Catmull-Rom spline through its dots, resampled at an
/// even arc-length step ds. Each sample carries its plan position and tangent, and the
/// per-sample profile the road builder fills in: ground and road heights, crown, structure
/// (bridge) flags, pavement and stripe gaps, and the cut and fill reach.
/// </summary>
public class TerrainRoadCurve
{
    public bool closed;
    public float length;
    public float ds;
    public Vector2[] pos;
    public Vector2[] tan;
    public float[] s;
    public float[] ground;
    public float[] z;
    /// <summary>Crown factor: 1 full cross slope, 0 flat, negative dished.</summary>
    public float[] crown;
    public bool[] structure;
    public bool[] noPave;
    public bool[] noStripe;
    public float[] cutDist;
    public float[] cutWing;
    public Vector2[] cutPoint;
    public Vector2[] cutInto;
    public float[] reach;
    public float maxReach;

    public int Count { get { return pos != null ? pos.Length : 0; } }

    /// <summary>Segments between samples; a loop's last sample joins its first.</summary>
    public int SegmentCount { get { return Count < 2 ? 0 : (closed ? Count : Count - 1); } }

    public bool Usable()
    {
        return Count >= 2 && length > 1e-4f;
    }

    public int Next(int i)
    {
        return closed ? (i + 1) % Count : Mathf.Min(i + 1, Count - 1);
    }

    public static TerrainRoadCurve Build(List<Vector2> points, bool closed, float step)
    {
        if (points == null || points.Count < 2) return null;
        var dense = Spline(points, closed);
        int m = dense.Count;
        var acc = new float[m];
        for (int i = 1; i < m; i++) acc[i] = acc[i - 1] + Vector2.Distance(dense[i - 1], dense[i]);
        float total = acc[m - 1];
        if (total <= 1e-4f) return null;

        var c = new TerrainRoadCurve();
        c.closed = closed;
        c.length = total;
        step = Mathf.Max(0.01f, step);
        int n = closed ? Mathf.Max(3, Mathf.RoundToInt(total / step)) : Mathf.Max(2, Mathf.CeilToInt(total / step) + 1);
        c.ds = closed ? total / n : total / (n - 1);
        c.Allocate(n);
        int k = 0;
        for (int i = 0; i < n; i++)
        {
            float si = Mathf.Min(i * c.ds, total);
            while (k < m - 2 && acc[k + 1] < si) k++;
            float seg = acc[k + 1] - acc[k];
            float t = seg > 1e-9f ? (si - acc[k]) / seg : 0f;
            c.s[i] = si;
            c.pos[i] = Vector2.Lerp(dense[k], dense[k + 1], t);
        }
        for (int i = 0; i < n; i++)
        {
            Vector2 a = closed || i > 0 ? c.pos[(i - 1 + n) % n] : c.pos[i];
            Vector2 b = closed || i < n - 1 ? c.pos[(i + 1) % n] : c.pos[i];
            Vector2 d = b - a;
            c.tan[i] = d.sqrMagnitude > 1e-12f ? d.normalized : Vector2.right;
        }
        return c;
    }

    void Allocate(int n)
    {
        pos = new Vector2[n]; tan = new Vector2[n]; s = new float[n];
        ground = new float[n]; z = new float[n]; crown = new float[n];
        structure = new bool[n]; noPave = new bool[n]; noStripe = new bool[n];
        cutDist = new float[n]; cutWing = new float[n];
        cutPoint = new Vector2[n]; cutInto = new Vector2[n]; reach = new float[n];
        for (int i = 0; i < n; i++) { crown[i] = 1f; cutDist[i] = 1e9f; }
    }

    // centripetal Catmull-Rom through the points, 16 steps a span
    static List<Vector2> Spline(List<Vector2> p, bool closed)
    {
        var o = new List<Vector2>();
        int n = p.Count, spans = closed ? n : n - 1;
        const int Steps = 16;
        for (int i = 0; i < spans; i++)
        {
            Vector2 p1 = p[i], p2 = p[(i + 1) % n];
            Vector2 p0 = closed ? p[(i - 1 + n) % n] : (i > 0 ? p[i - 1] : p1 + (p1 - p2));
            Vector2 p3 = closed ? p[(i + 2) % n] : (i + 2 < n ? p[i + 2] : p2 + (p2 - p1));
            for (int k = 0; k < Steps; k++) o.Add(CatmullRom(p0, p1, p2, p3, k / (float)Steps));
        }
        o.Add(closed ? p[0] : p[n - 1]);
        return o;
    }

    static Vector2 CatmullRom(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float u)
    {
        float t0 = 0f;
        float t1 = t0 + Mathf.Max(1e-4f, Mathf.Sqrt(Vector2.Distance(p0, p1)));
        float t2 = t1 + Mathf.Max(1e-4f, Mathf.Sqrt(Vector2.Distance(p1, p2)));
        float t3 = t2 + Mathf.Max(1e-4f, Mathf.Sqrt(Vector2.Distance(p2, p3)));
        float t = Mathf.Lerp(t1, t2, u);
        Vector2 a1 = (t1 - t) / (t1 - t0) * p0 + (t - t0) / (t1 - t0) * p1;
        Vector2 a2 = (t2 - t) / (t2 - t1) * p1 + (t - t1) / (t2 - t1) * p2;
        Vector2 a3 = (t3 - t) / (t3 - t2) * p2 + (t - t2) / (t3 - t2) * p3;
        Vector2 b1 = (t2 - t) / (t2 - t0) * a1 + (t - t0) / (t2 - t0) * a2;
        Vector2 b2 = (t3 - t) / (t3 - t1) * a2 + (t - t1) / (t3 - t1) * a3;
        return (t2 - t) / (t2 - t1) * b1 + (t - t1) / (t2 - t1) * b2;
    }

    /// <summary>Arc distance folded onto the curve: wrapped on a loop, clamped on an open line.</summary>
    public float WrapS(float v)
    {
        if (!closed) return Mathf.Clamp(v, 0f, length);
        v %= length;
        return v < 0f ? v + length : v;
    }

    /// <summary>a minus b along the curve; on a loop the shorter way round, sign kept.</summary>
    public float ArcDelta(float a, float b)
    {
        float d = a - b;
        if (closed && length > 0f)
        {
            d %= length;
            if (d > length * 0.5f) d -= length;
            else if (d < -length * 0.5f) d += length;
        }
        return d;
    }

    public float ArcDistance(float a, float b)
    {
        return Mathf.Abs(ArcDelta(a, b));
    }

    // the samples either side of arc distance v and the blend between them
    void Locate(float v, out int i, out int j, out float t)
    {
        v = WrapS(v);
        float f = v / Mathf.Max(1e-6f, ds);
        i = Mathf.Clamp(Mathf.FloorToInt(f), 0, Count - 1);
        j = Next(i);
        t = i == j ? 0f : Mathf.Clamp01(f - i);
    }

    public Vector2 PosAt(float v)
    {
        int i, j; float t;
        Locate(v, out i, out j, out t);
        return Vector2.Lerp(pos[i], pos[j], t);
    }

    public Vector2 TanAt(float v)
    {
        int i, j; float t;
        Locate(v, out i, out j, out t);
        Vector2 d = Vector2.Lerp(tan[i], tan[j], t);
        return d.sqrMagnitude > 1e-12f ? d.normalized : tan[i];
    }

    public float ZAt(float v)
    {
        int i, j; float t;
        Locate(v, out i, out j, out t);
        return Mathf.Lerp(z[i], z[j], t);
    }

    public float GroundAt(float v)
    {
        int i, j; float t;
        Locate(v, out i, out j, out t);
        return Mathf.Lerp(ground[i], ground[j], t);
    }

    /// <summary>
    /// The closest point of the centreline to q: its arc distance, the distance from q to it
    /// (across), and the segment it lies on.
    /// </summary>
    public bool Nearest(Vector2 q, out float sOut, out float across, out int seg)
    {
        sOut = 0f; across = float.MaxValue; seg = -1;
        for (int i = 0, n = SegmentCount; i < n; i++)
        {
            Vector2 a = pos[i], b = pos[Next(i)];
            Vector2 ab = b - a;
            float l2 = ab.sqrMagnitude;
            float t = l2 > 1e-12f ? Mathf.Clamp01(Vector2.Dot(q - a, ab) / l2) : 0f;
            float d = Vector2.Distance(q, a + ab * t);
            if (d >= across) continue;
            across = d;
            seg = i;
            sOut = WrapS(s[i] + t * ds);
        }
        return seg >= 0;
    }

    /// <summary>The plan box of the centreline grown by margin.</summary>
    public void PlanBounds(float margin, out Vector2 lo, out Vector2 hi)
    {
        lo = new Vector2(float.MaxValue, float.MaxValue);
        hi = new Vector2(float.MinValue, float.MinValue);
        for (int i = 0; i < Count; i++)
        {
            lo = Vector2.Min(lo, pos[i]);
            hi = Vector2.Max(hi, pos[i]);
        }
        lo -= new Vector2(margin, margin);
        hi += new Vector2(margin, margin);
    }
}
