// The sharp edges of a triangle mesh (welded by position), with their face normals, for rounding bevels in normal maps.

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Finds edges shared by two triangles whose faces meet at least at the threshold angle, keeping the
/// convex and/or concave ones as asked. Each edge keeps its two face normals; its peak normal (the
/// bisector) is what a rounded bevel shows right on the edge, turning to the face normal at the bevel's rim.
/// </summary>
public class SharpEdgeTable
{
    public class Edge
    {
        public Vector3 a;
        public Vector3 b;
        public Vector3 normal0;
        public Vector3 normal1;
        public float angleDegrees;
        public bool convex;

        public Vector3 Peak
        {
            get
            {
                Vector3 p = normal0 + normal1;
                return p.sqrMagnitude > 1e-12f ? p.normalized : normal0;
            }
        }
    }

    public readonly List<Edge> edges = new List<Edge>();

    public int checkedEdges;
    public int openEdges;
    public int belowThreshold;
    public int skippedConvex;
    public int skippedConcave;
    public float threshold;

    private struct Side
    {
        public int tri;
        public int opposite;
    }

    public static SharpEdgeTable Build(Vector3[] verts, int[] tris, float thresholdDegrees, bool convex, bool concave,
                                       float weldEpsilon, float bevel)
    {
        return Build(verts, tris, null, thresholdDegrees, convex, concave, weldEpsilon, bevel);
    }

    /// <summary>
    /// Builds the table from the listed triangles only (indices into tris / 3), or from all of them when
    /// triangles is null. Vertices closer than weldEpsilon count as one, so split seams still share edges.
    /// </summary>
    public static SharpEdgeTable Build(Vector3[] verts, int[] tris, List<int> triangles, float thresholdDegrees,
                                       bool convex, bool concave, float weldEpsilon, float bevel)
    {
        var table = new SharpEdgeTable();
        table.threshold = thresholdDegrees;
        if (verts == null || tris == null) return table;

        int[] weld = Weld(verts, weldEpsilon);
        int triCount = triangles != null ? triangles.Count : tris.Length / 3;
        var sides = new Dictionary<long, List<Side>>();
        for (int k = 0; k < triCount; k++)
        {
            int t = triangles != null ? triangles[k] : k;
            if (t < 0 || t * 3 + 2 >= tris.Length) continue;
            for (int e = 0; e < 3; e++)
            {
                int i0 = weld[tris[t * 3 + e]], i1 = weld[tris[t * 3 + (e + 1) % 3]];
                if (i0 == i1) continue;
                long key = i0 < i1 ? ((long)i0 << 32) | (uint)i1 : ((long)i1 << 32) | (uint)i0;
                if (!sides.TryGetValue(key, out List<Side> list))
                {
                    list = new List<Side>(2);
                    sides.Add(key, list);
                }
                list.Add(new Side { tri = t, opposite = tris[t * 3 + (e + 2) % 3] });
            }
        }

        foreach (KeyValuePair<long, List<Side>> pair in sides)
        {
            table.checkedEdges++;
            if (pair.Value.Count != 2)
            {
                table.openEdges++;
                continue;
            }
            Side s0 = pair.Value[0], s1 = pair.Value[1];
            Vector3 n0 = FaceNormal(verts, tris, s0.tri), n1 = FaceNormal(verts, tris, s1.tri);
            float angle = Vector3.Angle(n0, n1);
            if (angle < thresholdDegrees)
            {
                table.belowThreshold++;
                continue;
            }
            Vector3 a = verts[(int)(pair.Key >> 32)], b = verts[(int)(pair.Key & 0xffffffffL)];
            bool isConvex = Vector3.Dot(n0, verts[s1.opposite] - a) <= 0f;
            if (isConvex && !convex)
            {
                table.skippedConvex++;
                continue;
            }
            if (!isConvex && !concave)
            {
                table.skippedConcave++;
                continue;
            }
            table.edges.Add(new Edge { a = a, b = b, normal0 = n0, normal1 = n1, angleDegrees = angle, convex = isConvex });
        }
        return table;
    }

    /// <summary>The closest point on any sharp edge within radius of p.</summary>
    public bool NearestPointOnEdge(Vector3 p, float radius, out Vector3 point, out float distSq)
    {
        point = p;
        distSq = float.PositiveInfinity;
        float limit = radius * radius;
        bool found = false;
        for (int i = 0; i < edges.Count; i++)
        {
            Vector3 q = ClosestOnSegment(p, edges[i].a, edges[i].b);
            float d = (q - p).sqrMagnitude;
            if (d <= limit && d < distSq)
            {
                distSq = d;
                point = q;
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// The nearest sharp edge within bevel of p that borders a face turned like faceNormal: its squared
    /// distance and its peak normal.
    /// </summary>
    public bool NearestPeak(Vector3 p, float bevel, Vector3 faceNormal, out float distSq, out Vector3 peakNormal)
    {
        distSq = float.PositiveInfinity;
        peakNormal = faceNormal;
        float limit = bevel * bevel;
        bool found = false;
        for (int i = 0; i < edges.Count; i++)
        {
            Edge e = edges[i];
            if (Mathf.Max(Vector3.Dot(e.normal0, faceNormal), Vector3.Dot(e.normal1, faceNormal)) < 0.5f) continue;
            float d = DistSqPointSegment(p, e.a, e.b);
            if (d <= limit && d < distSq)
            {
                distSq = d;
                peakNormal = e.Peak;
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// The rounded normal at p: each sharp edge within bevel turns baseNormal from its own face towards the
    /// edge's peak, fully on the edge and not at all at the rim. Several edges (a corner) are weighted by
    /// inverse distance to cornerPower (high = nearest wins, 1 = even mix); sumFaces adds their turns instead
    /// of averaging them. bevelDepth is the nearest edge's distance as a fraction of bevel (0 on the edge).
    /// </summary>
    public bool BlendedNormal(Vector3 p, float bevel, Vector3 baseNormal, float cornerPower, bool sumFaces,
                              out Vector3 finalNormal, out float bevelDepth)
    {
        finalNormal = baseNormal;
        bevelDepth = 1f;
        if (bevel <= 0f) return false;
        Vector3 sum = Vector3.zero;
        float weightSum = 0f;
        bool found = false;
        for (int i = 0; i < edges.Count; i++)
        {
            Edge e = edges[i];
            float d = Mathf.Sqrt(DistSqPointSegment(p, e.a, e.b));
            if (d > bevel) continue;
            float t = d / bevel;
            Vector3 face = Vector3.Dot(e.normal0, baseNormal) >= Vector3.Dot(e.normal1, baseNormal) ? e.normal0 : e.normal1;
            Vector3 rounded = Vector3.Slerp(e.Peak, face, t);
            Vector3 turned = Quaternion.FromToRotation(face, rounded) * baseNormal;
            float w = sumFaces ? 1f - t : Mathf.Pow(1f / Mathf.Max(t, 1e-4f), cornerPower);
            sum += (turned - baseNormal) * w;
            weightSum += w;
            if (t < bevelDepth) bevelDepth = t;
            found = true;
        }
        if (!found) return false;
        Vector3 n = sumFaces ? baseNormal + sum : baseNormal + sum / Mathf.Max(weightSum, 1e-12f);
        finalNormal = n.sqrMagnitude > 1e-12f ? n.normalized : baseNormal;
        return true;
    }

    /// <summary>Why no edge qualified, for the status bar.</summary>
    public string RejectionSummary()
    {
        if (checkedEdges == 0) return "No edges under the brush.";
        if (edges.Count > 0) return "No sharp edge close enough to the brush; move nearer to an edge.";
        var parts = new List<string>();
        if (belowThreshold > 0) parts.Add(belowThreshold + " flatter than " + threshold.ToString("0") + " degrees");
        if (skippedConvex > 0) parts.Add(skippedConvex + " convex (rounding convex edges is off)");
        if (skippedConcave > 0) parts.Add(skippedConcave + " concave (rounding concave edges is off)");
        if (openEdges > 0) parts.Add(openEdges + " open");
        return "No sharp edge here: of " + checkedEdges + " edges, " + string.Join(", ", parts.ToArray()) + ".";
    }

    public static float DistSqPointSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        return (ClosestOnSegment(p, a, b) - p).sqrMagnitude;
    }

    private static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float len = ab.sqrMagnitude;
        if (len < 1e-20f) return a;
        float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        return a + ab * t;
    }

    private static Vector3 FaceNormal(Vector3[] verts, int[] tris, int t)
    {
        Vector3 a = verts[tris[t * 3]], b = verts[tris[t * 3 + 1]], c = verts[tris[t * 3 + 2]];
        Vector3 n = Vector3.Cross(b - a, c - a);
        return n.sqrMagnitude > 1e-24f ? n.normalized : Vector3.up;
    }

    // Each vertex maps to the first vertex at (nearly) the same position, found through a grid of weld-sized cells.
    private static int[] Weld(Vector3[] verts, float epsilon)
    {
        int[] map = new int[verts.Length];
        float cell = Mathf.Max(epsilon, 1e-7f);
        var grid = new Dictionary<Vector3Int, List<int>>();
        for (int i = 0; i < verts.Length; i++)
        {
            Vector3 v = verts[i];
            var c = new Vector3Int(Mathf.FloorToInt(v.x / cell), Mathf.FloorToInt(v.y / cell), Mathf.FloorToInt(v.z / cell));
            map[i] = i;
            bool done = false;
            for (int dx = -1; dx <= 1 && !done; dx++)
            for (int dy = -1; dy <= 1 && !done; dy++)
            for (int dz = -1; dz <= 1 && !done; dz++)
            {
                if (!grid.TryGetValue(new Vector3Int(c.x + dx, c.y + dy, c.z + dz), out List<int> list)) continue;
                for (int k = 0; k < list.Count; k++)
                {
                    if ((verts[list[k]] - v).sqrMagnitude <= epsilon * epsilon)
                    {
                        map[i] = list[k];
                        done = true;
                        break;
                    }
                }
            }
            if (done) continue;
            if (!grid.TryGetValue(c, out List<int> own))
            {
                own = new List<int>();
                grid.Add(c, own);
            }
            own.Add(i);
        }
        return map;
    }
}
