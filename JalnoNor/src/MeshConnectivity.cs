/*
 * Splits a mesh's triangles into connected pieces with a union-find, then builds a spatial index
 * so a triangle can be found again from its corner positions. Build welds vertices to an epsilon
 * grid and numbers triangles globally in submesh order. It then unions triangles that share a
 * welded edge key or welded corner key, and renumbers the roots into dense labels. Index hashes
 * each triangle's first corner into a coarser grid, and FindTriangle searches that grid.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Connected pieces of a mesh across all its submeshes: vertices are welded by position
/// (within an epsilon), and triangles join when they share a welded edge, or with
/// connectByEdge off, any welded corner. Triangles are numbered globally, submesh by submesh.
/// </summary>
public static class MeshConnectivity
{
    /// <summary>
    /// Filled by Build; FindTriangle returns -1 until Index has run.
    /// </summary>
    public class Components
    {
        /// <summary>
        /// Triangles over all non-null submeshes; every per-triangle array has this length.
        /// </summary>
        public int globalCount;
        /// <summary>Piece label of each global triangle.</summary>
        public int[] labelByGlobal;
        /// <summary>Submesh and triangle number within it, per global triangle.</summary>
        public int[] globalSub;
        /// <summary>
        /// The triangle's index-buffer offset within its submesh, divided by 3.
        /// </summary>
        public int[] globalLocal;
        /// <summary>
        /// Labels in labelByGlobal run from 0 to labelCount - 1.
        /// </summary>
        public int labelCount;

        /// <summary>
        /// Cell hash to the triangles whose first corner falls in that cell; colliding cells share
        /// a list, and FindTriangle scores every candidate by distance anyway.
        /// </summary>
        readonly Dictionary<long, List<int>> byCorner = new Dictionary<long, List<int>>();
        /// <summary>
        /// Three positions per global triangle in index-buffer order; out-of-range indices were
        /// stored as zero.
        /// </summary>
        Vector3[] corners;
        /// <summary>
        /// Grid cell size: four times the weld epsilon, floored at 4e-6, so a zero epsilon still
        /// gives a grid.
        /// </summary>
        float cell;

        /// <summary>
        /// Only the first corner is hashed, so each triangle sits in exactly one list; FindTriangle
        /// probes around all three query corners to cover every rotation.
        /// </summary>
        internal void Index(Vector3[] triCorners, float weld)
        {
            corners = triCorners;
            cell = Mathf.Max(weld, 1e-6f) * 4f;
            for (int g = 0; g < globalCount; g++)
            {
                long key = Key(triCorners[g * 3]);
                List<int> list;
                if (!byCorner.TryGetValue(key, out list)) { list = new List<int>(2); byCorner[key] = list; }
                list.Add(g);
            }
        }

        long Key(Vector3 p)
        {
            // Cell coordinates; e.g. with cell 0.4, x = -0.1 gives -1 and x = 0.5 gives 1.
            long x = Mathf.FloorToInt(p.x / cell), y = Mathf.FloorToInt(p.y / cell), z = Mathf.FloorToInt(p.z / cell);
            return (x * 73856093L) ^ (y * 19349663L) ^ (z * 83492791L);
        }

        /// <summary>The global triangle with these corner positions (in any rotation), -1 when none.</summary>
        public int FindTriangle(Vector3 a, Vector3 b, Vector3 c)
        {
            if (corners == null) return -1;
            int best = -1;
            float bestErr = float.MaxValue;
            // Depending on rotation, any query corner may be the stored first corner, so each one
            // is tried as the probe point.
            foreach (Vector3 start in new[] { a, b, c })
            {
                // The 27 surrounding cells catch a stored corner lying just across a cell border.
                for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    List<int> list;
                    if (!byCorner.TryGetValue(Key(start + new Vector3(dx, dy, dz) * cell), out list)) continue;
                    foreach (int g in list)
                    {
                        Vector3 p = corners[g * 3], q = corners[g * 3 + 1], r = corners[g * 3 + 2];
                        // Best of the three cyclic rotations of the stored corners; mirrored
                        // orders are not compared.
                        float err = Mathf.Min(Err(p, q, r, a, b, c), Mathf.Min(Err(q, r, p, a, b, c), Err(r, p, q, a, b, c)));
                        if (err < bestErr) { bestErr = err; best = g; }
                    }
                }
                // Stops early once the summed squared error is within one cell size squared;
                // otherwise probes from the next corner.
                if (best >= 0 && bestErr <= cell * cell) return best;
            }
            return bestErr <= cell * cell ? best : -1;
        }

        static float Err(Vector3 p, Vector3 q, Vector3 r, Vector3 a, Vector3 b, Vector3 c)
        {
            return (p - a).sqrMagnitude + (q - b).sqrMagnitude + (r - c).sqrMagnitude;
        }
    }

    /// <summary>
    /// Returns an empty Components (count 0, null arrays) when verts or subTris is null; null
    /// submeshes are skipped but keep their submesh number.
    /// </summary>
    public static Components Build(Vector3[] verts, int[][] subTris, float weldEpsilon, bool connectByEdge)
    {
        var comps = new Components();
        if (verts == null || subTris == null) return comps;
        int total = 0;
        // Integer division drops a trailing partial triangle, matching the t + 2 < Length loop
        // below.
        for (int s = 0; s < subTris.Length; s++) if (subTris[s] != null) total += subTris[s].Length / 3;
        comps.globalCount = total;
        comps.labelByGlobal = new int[total];
        comps.globalSub = new int[total];
        comps.globalLocal = new int[total];
        var triCorners = new Vector3[total * 3];

        // Weld vertices on a grid of weldEpsilon (exact positions when it is 0).
        var weld = new int[verts.Length];
        var byPos = new Dictionary<Vector3, int>();
        float eps = Mathf.Max(0f, weldEpsilon);
        for (int i = 0; i < verts.Length; i++)
        {
            // Rounding welds points within about half an epsilon; e.g. with eps 0.01, x = 0.104
            // and 0.096 both become 10.
            Vector3 p = eps > 0f ? new Vector3(Mathf.Round(verts[i].x / eps), Mathf.Round(verts[i].y / eps), Mathf.Round(verts[i].z / eps)) : verts[i];
            int w;
            if (!byPos.TryGetValue(p, out w)) { w = byPos.Count; byPos[p] = w; }
            weld[i] = w;
        }

        var parent = new int[total];
        for (int i = 0; i < total; i++) parent[i] = i;
        // Edge or corner key to the first triangle that used it; later triangles with the same key
        // are unioned with it.
        var owner = new Dictionary<long, int>();
        int g = 0;
        for (int s = 0; s < subTris.Length; s++)
        {
            int[] tris = subTris[s];
            if (tris == null) continue;
            for (int t = 0; t + 2 < tris.Length; t += 3, g++)
            {
                comps.globalSub[g] = s;
                comps.globalLocal[g] = t / 3;
                for (int k = 0; k < 3; k++)
                {
                    int v = tris[t + k];
                    // An out-of-range index gives a zero corner and adds no connection.
                    triCorners[g * 3 + k] = v >= 0 && v < verts.Length ? verts[v] : Vector3.zero;
                    if (v < 0 || v >= verts.Length) continue;
                    long key;
                    if (connectByEdge)
                    {
                        // Edge from this corner to the next, so k = 0..2 covers all three edges.
                        int n = tris[t + (k + 1) % 3];
                        if (n < 0 || n >= verts.Length) continue;
                        int a = weld[v], b = weld[n];
                        // An edge collapsed by welding joins nothing.
                        if (a == b) continue;
                        // Order-independent key with the smaller welded id in the high 32 bits, so
                        // (7,3) and (3,7) both give 3<<32 | 7.
                        key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    }
                    else key = weld[v];
                    int other;
                    if (owner.TryGetValue(key, out other)) Union(parent, g, other);
                    else owner[key] = g;
                }
            }
        }
        // Labels 0, 1, 2... go to pieces in order of their lowest-numbered triangle.
        var labels = new Dictionary<int, int>();
        for (int i = 0; i < total; i++)
        {
            int root = Find(parent, i);
            int label;
            if (!labels.TryGetValue(root, out label)) { label = labels.Count; labels[root] = label; }
            comps.labelByGlobal[i] = label;
        }
        comps.labelCount = labels.Count;
        comps.Index(triCorners, eps);
        return comps;
    }

    static int Find(int[] parent, int i)
    {
        // Path halving: each step points a node at its grandparent, flattening the tree.
        while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
        return i;
    }

    static void Union(int[] parent, int a, int b)
    {
        int ra = Find(parent, a), rb = Find(parent, b);
        // Attaches a's root under b's root.
        if (ra != rb) parent[ra] = rb;
    }
}
