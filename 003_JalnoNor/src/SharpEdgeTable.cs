using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The sharp edges of a triangle mesh (world space), for painting rounded-bevel normals: an
/// edge shared by two faces whose normals differ by more than the sharp angle, kept when its
/// kind (convex ridge or concave valley) is asked for. Corners closer than weldEpsilon count as
/// one, so split normals or UVs do not hide an edge. Near an edge the normal turns from the
/// face toward the edge's peak (the two faces' bisector), over the bevel width.
/// </summary>
public class SharpEdgeTable
{
    public class Edge
    {
        public Vector3 a, b;
        public Vector3 n1, n2;
        /// <summary>The bisector of the two face normals: the normal on the ridge or valley line.</summary>
        public Vector3 peak;
        public bool convex;
        public float angle;
    }

    public readonly List<Edge> edges = new List<Edge>();

    int candidateEdges, flatEdges, skippedConvex, skippedConcave, openEdges;
    float sharpAngle;
    float cell = 1f;
    readonly Dictionary<long, List<int>> buckets = new Dictionary<long, List<int>>();

    public static SharpEdgeTable Build(Vector3[] verts, int[] tris, float sharpAngleDegrees,
        bool roundConvex, bool roundConcave, float weldEpsilon, float bevel)
    {
        var all = new List<int>(tris.Length / 3);
        for (int t = 0; t < tris.Length / 3; t++) all.Add(t);
        return Build(verts, tris, all, sharpAngleDegrees, roundConvex, roundConcave, weldEpsilon, bevel);
    }

    /// <summary>Only the triangles listed (triangle numbers, not index offsets) are read.</summary>
    public static SharpEdgeTable Build(Vector3[] verts, int[] tris, List<int> triangles, float sharpAngleDegrees,
        bool roundConvex, bool roundConcave, float weldEpsilon, float bevel)
    {
        var table = new SharpEdgeTable { sharpAngle = sharpAngleDegrees, cell = Mathf.Max(bevel * 2f, 1e-5f) };
        float q = Mathf.Max(weldEpsilon, 1e-7f);
        var weld = new Dictionary<Vector3Int, int>();
        var sides = new Dictionary<long, List<int>>();
        var normals = new Dictionary<int, Vector3>();
        var ids = new int[3];
        foreach (int t in triangles)
        {
            if (t < 0 || 3 * t + 2 >= tris.Length) continue;
            Vector3 p0 = verts[tris[3 * t]], p1 = verts[tris[3 * t + 1]], p2 = verts[tris[3 * t + 2]];
            Vector3 n = Vector3.Cross(p1 - p0, p2 - p0);
            if (n.sqrMagnitude < 1e-24f) continue;
            normals[t] = n.normalized;
            for (int k = 0; k < 3; k++)
            {
                Vector3 p = verts[tris[3 * t + k]];
                var key = new Vector3Int(Mathf.RoundToInt(p.x / q), Mathf.RoundToInt(p.y / q), Mathf.RoundToInt(p.z / q));
                int id;
                if (!weld.TryGetValue(key, out id)) { id = weld.Count; weld[key] = id; }
                ids[k] = id;
            }
            for (int k = 0; k < 3; k++)
            {
                int a = ids[k], b = ids[(k + 1) % 3];
                if (a == b) continue;
                long e = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                List<int> list;
                if (!sides.TryGetValue(e, out list)) sides[e] = list = new List<int>(2);
                list.Add(3 * t + k);
            }
        }
        foreach (var kv in sides)
        {
            table.candidateEdges++;
            if (kv.Value.Count != 2) { table.openEdges++; continue; }
            int c1 = kv.Value[0], c2 = kv.Value[1];
            Vector3 n1 = normals[c1 / 3], n2 = normals[c2 / 3];
            float angle = Vector3.Angle(n1, n2);
            if (angle <= sharpAngleDegrees) { table.flatEdges++; continue; }
            Vector3 a = verts[tris[c1]], b = verts[tris[c1 / 3 * 3 + (c1 % 3 + 1) % 3]];
            // The far corner of the second face lies behind the first face on a ridge.
            Vector3 far = verts[tris[c2 / 3 * 3 + (c2 % 3 + 2) % 3]];
            bool convex = Vector3.Dot(n1, far - a) < 0f;
            if (convex && !roundConvex) { table.skippedConvex++; continue; }
            if (!convex && !roundConcave) { table.skippedConcave++; continue; }
            Vector3 peak = n1 + n2;
            table.Add(new Edge { a = a, b = b, n1 = n1, n2 = n2, convex = convex, angle = angle,
                peak = peak.sqrMagnitude > 1e-12f ? peak.normalized : n1 });
        }
        return table;
    }

    // Each edge is filed under every grid cell its box (grown by a cell) touches.
    void Add(Edge e)
    {
        int index = edges.Count;
        edges.Add(e);
        Vector3 lo = Vector3.Min(e.a, e.b), hi = Vector3.Max(e.a, e.b);
        Vector3Int c0 = Cell(lo), c1 = Cell(hi);
        long cells = (long)(c1.x - c0.x + 3) * (c1.y - c0.y + 3) * (c1.z - c0.z + 3);
        if (cells > 4096) { File(long.MaxValue, index); return; }
        for (int x = c0.x - 1; x <= c1.x + 1; x++)
            for (int y = c0.y - 1; y <= c1.y + 1; y++)
                for (int z = c0.z - 1; z <= c1.z + 1; z++)
                    File(Key(x, y, z), index);
    }

    void File(long key, int index)
    {
        List<int> list;
        if (!buckets.TryGetValue(key, out list)) buckets[key] = list = new List<int>();
        list.Add(index);
    }

    Vector3Int Cell(Vector3 p)
    {
        return new Vector3Int(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell), Mathf.FloorToInt(p.z / cell));
    }

    static long Key(int x, int y, int z)
    {
        return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (uint)(z & 0x1FFFFF);
    }

    // the edges filed near p (its cell, plus the few too long to file)
    IEnumerable<int> Near(Vector3 p)
    {
        Vector3Int c = Cell(p);
        List<int> list;
        if (buckets.TryGetValue(Key(c.x, c.y, c.z), out list)) foreach (int i in list) yield return i;
        if (buckets.TryGetValue(long.MaxValue, out list)) foreach (int i in list) yield return i;
    }

    /// <summary>The closest point on any sharp edge within radius of p.</summary>
    public bool NearestPointOnEdge(Vector3 p, float radius, out Vector3 point, out float distSq)
    {
        point = p;
        distSq = float.MaxValue;
        bool found = false;
        float r2 = radius * radius;
        foreach (Edge e in edges)
        {
            Vector3 c = ClosestOnSegment(p, e.a, e.b);
            float d2 = (c - p).sqrMagnitude;
            if (d2 > r2 || d2 >= distSq) continue;
            distSq = d2;
            point = c;
            found = true;
        }
        return found;
    }

    /// <summary>Why no edge was found: the counts of edges left out and the reason for each.</summary>
    public string RejectionSummary()
    {
        if (candidateEdges == 0) return "Edge Normal: no mesh under the brush.";
        if (edges.Count > 0) return "Edge Normal: no sharp edge close enough to the brush - move nearer an edge.";
        return "Edge Normal: no sharp edge here - " + flatEdges + " edge(s) flatter than " + sharpAngle.ToString("0") + " degrees"
            + (skippedConvex > 0 ? ", " + skippedConvex + " ridge(s) with Convex off" : "")
            + (skippedConcave > 0 ? ", " + skippedConcave + " valley(s) with Concave off" : "")
            + (openEdges > 0 ? ", " + openEdges + " open edge(s)" : "") + ".";
    }

    /// <summary>
    /// The bevelled normal at p: each edge within bevel turns the normal from the face (on p's
    /// side) toward its peak, fully at the edge and not at all at the bevel's rim. Edges are
    /// weighted by (1 - d)^cornerPower, d the distance as a share of the bevel; sumFaces adds
    /// their turns instead of averaging. bevelDepth is the nearest edge's d.
    /// </summary>
    public bool BlendedNormal(Vector3 p, float bevel, Vector3 baseNormal, float cornerPower, bool sumFaces,
        out Vector3 normal, out float bevelDepth)
    {
        normal = baseNormal;
        bevelDepth = 1f;
        Vector3 avg = Vector3.zero, sum = Vector3.zero;
        float weights = 0f;
        bool any = false;
        foreach (int i in Near(p))
        {
            Edge e = edges[i];
            float d = Mathf.Sqrt(DistSqPointSegment(p, e.a, e.b)) / bevel;
            if (d >= 1f) continue;
            Vector3 face = Vector3.Dot(baseNormal, e.n1) >= Vector3.Dot(baseNormal, e.n2) ? e.n1 : e.n2;
            Vector3 turned = Vector3.Slerp(e.peak, face, d);
            float w = Mathf.Pow(1f - d, cornerPower);
            avg += turned * w;
            weights += w;
            sum += turned - face;
            if (d < bevelDepth) bevelDepth = d;
            any = true;
        }
        if (!any) return false;
        Vector3 n = sumFaces ? baseNormal + sum : (weights > 1e-12f ? avg / weights : baseNormal);
        normal = n.sqrMagnitude > 1e-12f ? n.normalized : baseNormal;
        return true;
    }

    /// <summary>The nearest edge within bevel that borders a face facing like faceNormal: its squared distance and peak.</summary>
    public bool NearestPeak(Vector3 p, float bevel, Vector3 faceNormal, out float distSq, out Vector3 peak)
    {
        distSq = float.MaxValue;
        peak = faceNormal;
        float r2 = bevel * bevel;
        foreach (int i in Near(p))
        {
            Edge e = edges[i];
            if (Mathf.Max(Vector3.Dot(e.n1, faceNormal), Vector3.Dot(e.n2, faceNormal)) < 0.985f) continue;
            float d2 = DistSqPointSegment(p, e.a, e.b);
            if (d2 > r2 || d2 >= distSq) continue;
            distSq = d2;
            peak = e.peak;
        }
        return distSq < float.MaxValue;
    }

    static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float l2 = ab.sqrMagnitude;
        float t = l2 > 1e-20f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2) : 0f;
        return a + ab * t;
    }

    public static float DistSqPointSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        return (ClosestOnSegment(p, a, b) - p).sqrMagnitude;
    }
}
