using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pairs triangles that share their longest edge, so the two halves of a quad
/// land in the same chart along their shared diagonal.
/// </summary>
public static class UVTrianglePairer
{
    /// <summary>
    /// The shared edge must be at least this fraction of a triangle's longest
    /// edge to count as its diagonal.
    /// </summary>
    public const float LongestEdgeSlack = 0.995f;

    /// <summary>
    /// Two triangles may share a chart only if their normals point within
    /// this of each other, i.e. no harder a turn than ~45 degrees.
    /// </summary>
    public const float MinNormalDot = 0.7f;

    /// <summary>
    /// A chart id per triangle. Paired triangles share a chart id; unpaired
    /// triangles each keep their own. <paramref name="pairs"/> receives how
    /// many pairs formed.
    /// </summary>
    /// <param name="indices">Triangle list.</param>
    /// <param name="positions">Vertex positions; coincident positions are
    /// treated as one vertex.</param>
    public static int[] Pair(Vector3[] positions, int[] indices, out int pairs)
    {
        pairs = 0;
        int faceCount = indices != null ? indices.Length / 3 : 0;
        var chart = new int[faceCount];
        for (int t = 0; t < faceCount; t++) chart[t] = t;
        if (positions == null || faceCount == 0) return chart;

        // Weld coincident positions, exact match.
        var dict = new Dictionary<Vector3, int>();
        var weld = new int[positions.Length];
        for (int v = 0; v < positions.Length; v++)
        {
            // Exact float equality, so nearly coincident positions stay apart.
            if (!dict.TryGetValue(positions[v], out int w)) { w = dict.Count; dict[positions[v]] = w; }
            weld[v] = w;
        }

        // Edge -> first two triangles using it.
        var edgeTris = new Dictionary<long, Vector2Int>(MixedLongComparer.Instance);
        for (int t = 0; t < faceCount; t++)
            for (int k = 0; k < 3; k++)
            {
                int a = weld[indices[t * 3 + k]];
                int b = weld[indices[t * 3 + (k + 1) % 3]];
                // Edges collapsed by welding are not real edges.
                if (a == b) continue;
                long key = Key(a, b);
                if (!edgeTris.TryGetValue(key, out Vector2Int tris)) tris = new Vector2Int(t, -1);
                else if (tris.y == -1 && tris.x != t) tris.y = t;
                // More than two triangles share this edge. That is not a pair.
                else tris.y = -2;
                edgeTris[key] = tris;
            }

        var used = new bool[faceCount];
        for (int t = 0; t < faceCount; t++)
        {
            if (used[t]) continue;
            // Degenerate triangles are left unpaired.
            if (!LongestEdge(positions, indices, t, out int a, out int b)) continue;

            if (!edgeTris.TryGetValue(Key(weld[a], weld[b]), out Vector2Int tris)) continue;
            // A boundary edge (-1) or an edge with three or more users (-2) cannot pair.
            if (tris.y < 0) continue;
            int u = tris.x == t ? tris.y : tris.x;
            if (u == t || used[u]) continue;

            // The shared edge must be the partner's longest edge too. Otherwise
            // a neighbour that shares a collinear extension of the diagonal - a
            // uniform grid - merges with the wrong triangle.
            if (!IsLongest(positions, indices, u, weld, weld[a], weld[b])) continue;
            if (!Compatible(positions, indices, t, u, weld, weld[a], weld[b])) continue;

            used[t] = true; used[u] = true;
            // u takes t's id; t's id is its own index since t was not yet used.
            chart[u] = chart[t];
            pairs++;
        }

        return chart;
    }

    private static long Key(int a, int b)
    {
        if (a > b) { int tmp = a; a = b; b = tmp; }
        // Same packing as UVSeamMarks.PairKey, but on welded position ids.
        return ((long)a << 32) | (uint)b;
    }

    /// <summary>
    /// Longest edge of triangle t, reported as the vertex indices of its two
    /// corners. False for a degenerate triangle.
    /// </summary>
    private static bool LongestEdge(Vector3[] p, int[] idx, int t, out int a, out int b)
    {
        a = -1; b = -1;
        float best = -1f;
        for (int i = 0; i < 3; i++)
        {
            int va = idx[t * 3 + i];
            int vb = idx[t * 3 + (i + 1) % 3];
            float d = (p[vb] - p[va]).sqrMagnitude;
            // Ties keep the first edge found.
            if (d > best) { best = d; a = va; b = vb; }
        }
        return best > 0f;
    }

    /// <summary>
    /// True if the edge between welded ids <paramref name="wa"/> and
    /// <paramref name="wb"/> is, within <see cref="LongestEdgeSlack"/>, the
    /// longest edge of triangle t. Matched on welded position ids, never raw
    /// indices.
    /// </summary>
    private static bool IsLongest(Vector3[] p, int[] idx, int t, int[] weld, int wa, int wb)
    {
        float longest = 0f;
        float sharedLen = -1f;
        for (int i = 0; i < 3; i++)
        {
            int va = idx[t * 3 + i];
            int vb = idx[t * 3 + (i + 1) % 3];
            float len = (p[vb] - p[va]).magnitude;
            if (len > longest) longest = len;
            int ja = weld[va], jb = weld[vb];
            if ((ja == wa && jb == wb) || (ja == wb && jb == wa)) sharedLen = len;
        }
        // A shared edge of 0.996 against a longest 1.0 passes; 0.99 fails.
        return sharedLen > 0f && sharedLen >= longest * LongestEdgeSlack;
    }

    /// <summary>
    /// The normals of both triangles must agree, and once both are laid out in
    /// one plane the shared diagonal and the segment between the two
    /// non-shared corners must properly cross.
    /// </summary>
    private static bool Compatible(Vector3[] p, int[] idx, int t, int u, int[] weld, int wa, int wb)
    {
        Vector3 nt = Normal(p, idx, t);
        Vector3 nu = Normal(p, idx, u);
        // A degenerate triangle has no normal and never pairs.
        if (nt == Vector3.zero || nu == Vector3.zero) return false;
        // 0.7 is the cosine of about 45.6 degrees.
        if (Vector3.Dot(nt, nu) < MinNormalDot) return false;

        if (!Corners(p, idx, t, weld, wa, wb, out Vector3 ta, out Vector3 tb, out Vector3 tc)) return false;
        if (!Corners(p, idx, u, weld, wa, wb, out _, out _, out Vector3 ud)) return false;

        // Flatten both over the averaged normal, with the shared edge as x.
        Vector3 normal = (nt + nu).normalized;
        Vector3 x = (tb - ta).normalized;
        // With x along the shared edge, ta lands at the origin and tb on the positive x axis.
        Vector3 y = Vector3.Cross(normal, x);
        var A = new Vector2(0f, 0f);
        var B = new Vector2(Vector3.Dot(tb - ta, x), Vector3.Dot(tb - ta, y));
        var C = new Vector2(Vector3.Dot(tc - ta, x), Vector3.Dot(tc - ta, y));
        var D = new Vector2(Vector3.Dot(ud - ta, x), Vector3.Dot(ud - ta, y));
        // The two far corners must lie on opposite sides of the diagonal and the segment between
        // them must cross it, so the pair forms a convex quad.
        return SegmentsCross(A, B, C, D);
    }

    /// <summary>
    /// The corners of triangle t at welded ids <paramref name="wa"/> and
    /// <paramref name="wb"/>, and its remaining corner.
    /// </summary>
    private static bool Corners(Vector3[] p, int[] idx, int t, int[] weld, int wa, int wb,
                                out Vector3 a, out Vector3 b, out Vector3 c)
    {
        a = b = c = Vector3.zero;
        bool ha = false, hb = false, hc = false;
        for (int k = 0; k < 3; k++)
        {
            int v = idx[t * 3 + k];
            // The !ha and !hb guards keep a second vertex welded to the same id from overwriting
            // the first corner.
            if (weld[v] == wa && !ha)
            {
                a = p[v];
                ha = true;
            }
            else if (weld[v] == wb && !hb)
            {
                b = p[v];
                hb = true;
            }
            else
            {
                c = p[v];
                hc = true;
            }
        }
        // False when the triangle does not hold both shared ids plus one other corner.
        return ha && hb && hc;
    }

    private static Vector3 Normal(Vector3[] p, int[] idx, int t)
    {
        Vector3 a = p[idx[t * 3]], b = p[idx[t * 3 + 1]], c = p[idx[t * 3 + 2]];
        Vector3 n = Vector3.Cross(b - a, c - a);
        float m = n.magnitude;
        // Zero for a degenerate triangle; callers test for that.
        return m > 0f ? n / m : Vector3.zero;
    }

    private static float Cross2(Vector2 o, Vector2 p, Vector2 q)
    {
        return (p.x - o.x) * (q.y - o.y) - (p.y - o.y) * (q.x - o.x);
    }

    /// <summary>True if segments ab and cd properly cross; touching does not count.</summary>
    private static bool SegmentsCross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        float d1 = Cross2(a, b, c);
        float d2 = Cross2(a, b, d);
        float d3 = Cross2(c, d, a);
        float d4 = Cross2(c, d, b);
        // Strict signs: a zero from a collinear point counts as not crossing.
        return ((d1 > 0f && d2 < 0f) || (d1 < 0f && d2 > 0f))
            && ((d3 > 0f && d4 < 0f) || (d3 < 0f && d4 > 0f));
    }
}
