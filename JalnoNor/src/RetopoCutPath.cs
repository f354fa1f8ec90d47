// The retopo tool's knife: finds where a dragged screen line crosses the cage's edges and splits the faces it passes through.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// <see cref="Plan"/> projects every face and intersects the screen line with its edges,
/// one crossing per crossed edge. The caller adds a point for each crossing
/// (<see cref="Crossing.newIndex"/>) and <see cref="Apply"/> rebuilds the faces: a face crossed
/// on two edges is split along the line (a quad across opposite edges into two quads, across
/// neighbouring edges into a triangle, a quad and a triangle; a triangle into a triangle and
/// a quad), and a face crossed on one edge is split at that point so no neighbour is left
/// with a point in the middle of its edge. Faces crossed more than twice are left alone.
/// </summary>
public static class RetopoCutPath
{
    /// <summary>Why the last <see cref="Plan"/> found nothing.</summary>
    public static string LastReason = "";

    /// <summary>Where the line crosses the edge a-b, at t along it (screen space).</summary>
    public class Crossing
    {
        public int a;
        public int b;
        public float t;
        /// <summary>Distance along the screen line, 0 at the start and 1 at the end.</summary>
        public float along;
        public int newIndex = -1;

        public Vector3 Position(RetopoMeshBuilder builder)
        {
            return Vector3.Lerp(builder.vertices[a].basePosition, builder.vertices[b].basePosition, t);
        }

        public Vector3 Normal(RetopoMeshBuilder builder)
        {
            Vector3 n = Vector3.Lerp(builder.vertices[a].normal, builder.vertices[b].normal, t);
            return n.sqrMagnitude > 1e-12f ? n.normalized : builder.vertices[a].normal;
        }
    }

    public static List<Crossing> Plan(Camera cam, Transform modelRoot, RetopoMeshBuilder builder, float normalOffset, Vector2 start, Vector2 end)
    {
        List<Crossing> list = new List<Crossing>();
        LastReason = "";
        if (builder == null || cam == null || modelRoot == null)
        {
            LastReason = "no cage";
            return list;
        }
        if ((end - start).sqrMagnitude < 4f)
        {
            LastReason = "the line is too short";
            return list;
        }
        Dictionary<long, Crossing> byEdge = new Dictionary<long, Crossing>();
        for (int f = 0; f < builder.FaceCount; f++)
        {
            int[] idx = builder.faces[f].indices;
            Vector2[] sp = new Vector2[idx.Length];
            bool projected = true;
            for (int i = 0; i < idx.Length && projected; i++)
                projected = RetopoPick.ScreenPoint(cam, modelRoot, builder.Displayed(idx[i], normalOffset), out sp[i]);
            if (!projected) continue;
            for (int i = 0; i < idx.Length; i++)
            {
                int j = (i + 1) % idx.Length;
                long key = EdgeKey(idx[i], idx[j]);
                if (byEdge.ContainsKey(key)) continue;
                float s, t;
                if (!Segments(start, end, sp[i], sp[j], out s, out t)) continue;
                // A crossing at a corner would make a zero-length edge.
                if (t < 0.02f || t > 0.98f) continue;
                byEdge[key] = new Crossing { a = idx[i], b = idx[j], t = t, along = s };
            }
        }
        list.AddRange(byEdge.Values);
        list.Sort((x, y) => x.along.CompareTo(y.along));
        if (list.Count == 0) LastReason = "the line crosses no edge of the cage";
        return list;
    }

    /// <summary>Rebuilds the crossed faces; returns how many were split along the line.</summary>
    public static int Apply(RetopoMeshBuilder builder, List<Crossing> crossings, Camera cam, Transform modelRoot, float normalOffset, Vector2 start, Vector2 end)
    {
        if (builder == null || crossings == null || crossings.Count == 0) return 0;
        Dictionary<long, Crossing> byEdge = new Dictionary<long, Crossing>();
        foreach (Crossing c in crossings)
            if (c.newIndex >= 0) byEdge[EdgeKey(c.a, c.b)] = c;
        List<RetopoFace> result = new List<RetopoFace>(builder.faces.Count + crossings.Count * 2);
        int cut = 0;
        bool changed = false;
        foreach (RetopoFace face in builder.faces)
        {
            int[] v = face.indices;
            int n = v.Length;
            List<int> hit = new List<int>();
            for (int i = 0; i < n; i++)
                if (byEdge.ContainsKey(EdgeKey(v[i], v[(i + 1) % n]))) hit.Add(i);
            if (hit.Count == 0 || hit.Count > 2 || (n != 3 && n != 4))
            {
                result.Add(face);
                continue;
            }
            changed = true;
            int p = byEdge[EdgeKey(v[hit[0]], v[(hit[0] + 1) % n])].newIndex;
            if (hit.Count == 1)
            {
                // Point p on edge e = v[e]..v[e+1].
                int e = hit[0];
                int v0 = v[e], v1 = v[(e + 1) % n], v2 = v[(e + 2) % n];
                if (n == 3)
                {
                    result.Add(new RetopoFace(new[] { v0, p, v2 }));
                    result.Add(new RetopoFace(new[] { p, v1, v2 }));
                }
                else
                {
                    int v3 = v[(e + 3) % n];
                    result.Add(new RetopoFace(new[] { v0, p, v3 }));
                    result.Add(new RetopoFace(new[] { p, v1, v2, v3 }));
                }
                continue;
            }
            cut++;
            int q = byEdge[EdgeKey(v[hit[1]], v[(hit[1] + 1) % n])].newIndex;
            int e0 = hit[0], e1 = hit[1];
            if (n == 4 && e1 - e0 == 2)
            {
                // Opposite edges: p on v0..v1, q on v2..v3.
                int v0 = v[e0], v1 = v[e0 + 1], v2 = v[e1], v3 = v[(e1 + 1) % n];
                result.Add(new RetopoFace(new[] { v0, p, q, v3 }));
                result.Add(new RetopoFace(new[] { p, v1, v2, q }));
                continue;
            }
            // Neighbouring edges sharing corner c: make the first edge the one ending at c.
            int first = e0, second = e1;
            if ((e0 + 1) % n != e1)
            {
                first = e1;
                second = e0;
                int swap = p; p = q; q = swap;
            }
            int a = v[first], c = v[(first + 1) % n], d = v[(second + 1) % n];
            result.Add(new RetopoFace(new[] { p, c, q }));
            if (n == 3)
            {
                result.Add(new RetopoFace(new[] { a, p, q, d }));
            }
            else
            {
                int rest = v[(second + 2) % n];
                result.Add(new RetopoFace(new[] { a, p, q, d }));
                result.Add(new RetopoFace(new[] { a, d, rest }));
            }
        }
        if (changed)
        {
            builder.faces.Clear();
            builder.faces.AddRange(result);
            builder.revision++;
        }
        return cut;
    }

    static long EdgeKey(int a, int b)
    {
        int lo = Mathf.Min(a, b), hi = Mathf.Max(a, b);
        return ((long)lo << 32) | (uint)hi;
    }

    /// <summary>Intersection of p0-p1 with q0-q1: s along the first, t along the second, both in 0..1.</summary>
    static bool Segments(Vector2 p0, Vector2 p1, Vector2 q0, Vector2 q1, out float s, out float t)
    {
        s = t = 0f;
        Vector2 r = p1 - p0, d = q1 - q0;
        float den = r.x * d.y - r.y * d.x;
        if (Mathf.Abs(den) < 1e-9f) return false;
        Vector2 w = q0 - p0;
        s = (w.x * d.y - w.y * d.x) / den;
        t = (w.x * r.y - w.y * r.x) / den;
        return s >= 0f && s <= 1f && t >= 0f && t <= 1f;
    }
}
