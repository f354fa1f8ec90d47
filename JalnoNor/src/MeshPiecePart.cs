/*
 * Prepares one mesh instance for spatial queries: its vertices are baked to world space, vertices
 * at the same quantized position are welded, and triangles are grouped into connected islands with
 * union-find. MeshPieceGrid buckets the triangles into a uniform grid so a nearest-triangle search
 * only tests nearby candidates; IslandTouches layers a bounds test and then vertex-to-triangle
 * distance checks in both directions on top of that search. EnsureDrawMesh lazily makes a mesh
 * copy with one submesh per source-submesh and island pair. Build must run before any query,
 * IsStale tells the caller when to rebuild, and Release destroys the copy.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Triangles are stored per cell in flattened arrays: cellStart and cellCount select a slice of
/// cellTris. Triangles whose bounding box covers more than maxCellsPerTri cells go to big instead,
/// and every query returns them.
/// </summary>
public class MeshPieceGrid
{
    public float cell = 1f;
    public Vector3 origin;
    public int nx, ny, nz;
    public int[] cellStart, cellCount, cellTris;
    public List<int> big = new List<int>();
    public int maxCellsPerTri = 4096;

    public void Build(Vector3[] v, int[] tris, Bounds b)
    {
        int tn = tris.Length / 3;
        float maxSize = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
        // Cells along the longest axis are about 1.5 times the cube root of the triangle count,
        // clamped to 4..96. For example, 1000 triangles give 15, so cell is a fifteenth of the
        // largest extent.
        int dim = Mathf.Clamp(Mathf.RoundToInt(Mathf.Pow(Mathf.Max(1, tn), 1f / 3f) * 1.5f), 4, 96);
        cell = Mathf.Max(maxSize / dim, 1e-6f);
        // The half-cell shift and the extra cell per axis keep vertices on the bounds' max face
        // inside the grid.
        origin = b.min - Vector3.one * cell * 0.5f;
        nx = Mathf.Max(1, Mathf.CeilToInt(b.size.x / cell) + 1);
        ny = Mathf.Max(1, Mathf.CeilToInt(b.size.y / cell) + 1);
        nz = Mathf.Max(1, Mathf.CeilToInt(b.size.z / cell) + 1);
        int cells = nx * ny * nz;
        cellStart = new int[cells];
        cellCount = new int[cells];
        big.Clear();

        for (int t = 0; t < tn; t++)
        {
            int ix0, iy0, iz0, ix1, iy1, iz1;
            if (!TriRange(v, tris, t, out ix0, out iy0, out iz0, out ix1, out iy1, out iz1)) continue;
            for (int z = iz0; z <= iz1; z++)
                for (int y = iy0; y <= iy1; y++)
                    for (int x = ix0; x <= ix1; x++)
                        cellCount[x + nx * (y + ny * z)]++;
        }
        int acc = 0;
        // Prefix sum turning counts into slice starts: counts 2,0,3 give starts 0,2,2 and 5 slots
        // in all. The counts are reset so the second pass can use them as fill cursors.
        for (int i = 0; i < cells; i++) { cellStart[i] = acc; acc += cellCount[i]; cellCount[i] = 0; }
        cellTris = new int[acc];
        for (int t = 0; t < tn; t++)
        {
            int ix0, iy0, iz0, ix1, iy1, iz1;
            if (!TriRange(v, tris, t, out ix0, out iy0, out iz0, out ix1, out iy1, out iz1))
            {
                // The first pass skipped these triangles, so no cell slots were reserved for them.
                big.Add(t);
                continue;
            }
            for (int z = iz0; z <= iz1; z++)
                for (int y = iy0; y <= iy1; y++)
                    for (int x = ix0; x <= ix1; x++)
                    {
                        int c = x + nx * (y + ny * z);
                        cellTris[cellStart[c] + cellCount[c]] = t;
                        cellCount[c]++;
                    }
        }
    }

    /// <summary>
    /// Gives the cell range covered by triangle t's axis-aligned box. It returns false when that
    /// range is larger than maxCellsPerTri.
    /// </summary>
    bool TriRange(Vector3[] v, int[] tris, int t, out int x0, out int y0, out int z0, out int x1, out int y1, out int z1)
    {
        Vector3 a = v[tris[t * 3]], b = v[tris[t * 3 + 1]], c = v[tris[t * 3 + 2]];
        Vector3 lo = Vector3.Min(a, Vector3.Min(b, c)), hi = Vector3.Max(a, Vector3.Max(b, c));
        CellOf(lo, out x0, out y0, out z0);
        CellOf(hi, out x1, out y1, out z1);
        // Computed in long so that huge ranges cannot overflow. A 20×20×20 range is 8000 cells and
        // exceeds the default 4096.
        long span = (long)(x1 - x0 + 1) * (y1 - y0 + 1) * (z1 - z0 + 1);
        return span <= maxCellsPerTri;
    }

    public void CellOf(Vector3 p, out int x, out int y, out int z)
    {
        Vector3 q = (p - origin) / cell;
        // Clamping maps points outside the grid onto its border cells instead of indexing out of
        // range.
        x = Mathf.Clamp(Mathf.FloorToInt(q.x), 0, nx - 1);
        y = Mathf.Clamp(Mathf.FloorToInt(q.y), 0, ny - 1);
        z = Mathf.Clamp(Mathf.FloorToInt(q.z), 0, nz - 1);
    }

    /// <summary>
    /// Adds every triangle in the cells touched by a cube of half-size r around p, plus all big
    /// triangles. A triangle shows up once per overlapping cell, so duplicates are expected.
    /// </summary>
    public void Near(Vector3 p, float r, List<int> into)
    {
        int ax, ay, az, bx, by, bz;
        CellOf(p - Vector3.one * r, out ax, out ay, out az);
        CellOf(p + Vector3.one * r, out bx, out by, out bz);
        for (int z = az; z <= bz; z++)
            for (int y = ay; y <= by; y++)
                for (int x = ax; x <= bx; x++)
                {
                    int c = x + nx * (y + ny * z);
                    int s = cellStart[c], n = cellCount[c];
                    for (int i = 0; i < n; i++) into.Add(cellTris[s + i]);
                }
        for (int i = 0; i < big.Count; i++) into.Add(big[i]);
    }

    /// <summary>
    /// Squared distance from p to triangle abc. It finds which vertex, edge or interior region of
    /// the triangle holds the closest point, using the dot products d1..d6, and measures the
    /// distance to that point.
    /// </summary>
    public static float SqrDistPointTri(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ab = b - a, ac = c - a, ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        if (d1 <= 0 && d2 <= 0) return ap.sqrMagnitude;
        Vector3 bp = p - b;
        float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return bp.sqrMagnitude;
        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) { float v0 = d1 / (d1 - d3); return (p - (a + ab * v0)).sqrMagnitude; }
        Vector3 cp = p - c;
        float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return cp.sqrMagnitude;
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) { float w0 = d2 / (d2 - d6); return (p - (a + ac * w0)).sqrMagnitude; }
        float va = d3 * d6 - d5 * d4;
        if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) { float w = (d4 - d3) / ((d4 - d3) + (d5 - d6)); return (p - (b + (c - b) * w)).sqrMagnitude; }
        // In the interior case, v and w2 are barycentric weights on ab and ac obtained from the
        // region determinants.
        float denom = 1f / (va + vb + vc);
        float v = vb * denom, w2 = vc * denom;
        return (p - (a + ab * v + ac * w2)).sqrMagnitude;
    }
}

public class MeshPiecePart
{
    public GameObject go;
    public Mesh mesh;
    public Matrix4x4 matrix;

    public Bounds meshBounds;
    public int meshVertexCount;
    public Vector3[] worldVerts;
    public int[] tris;
    public int[] triSubmesh;
    public int[] triIsland;
    public int[] weldOf;
    public int weldCount;
    public int islandCount;
    public Bounds[] islandBounds;
    public int[] islandStart;
    public int[] islandTriCount;
    public int[] islandTris;
    public Bounds bounds;

    public MeshPieceGrid grid = new MeshPieceGrid();
    public float buildMs;

    public Mesh drawMesh;
    public Dictionary<int, int> drawSub;

    readonly List<int> scratch = new List<int>();

    /// <summary>
    /// True when the object, the mesh, its vertex count or bounds, or any matrix element (beyond
    /// 1e-6) differs from what the last Build recorded, or when the mesh is null.
    /// </summary>
    public bool IsStale(GameObject g, Mesh m, Matrix4x4 mtx)
    {
        if (g != go || m != mesh || m == null) return true;
        if (m.vertexCount != meshVertexCount) return true;
        if (m.bounds != meshBounds) return true;
        for (int i = 0; i < 16; i++)
            if (Mathf.Abs(mtx[i] - matrix[i]) > 1e-6f) return true;
        return false;
    }

    public bool Build(GameObject g, Mesh m, Matrix4x4 mtx)
    {
        Release();
        go = g;
        mesh = m;
        matrix = mtx;
        // go, mesh and matrix are recorded before this check, so a failed build still remembers
        // what it was asked for.
        if (m == null || !m.isReadable) return false;
        var sw = Stopwatch.StartNew();

        meshBounds = m.bounds;
        meshVertexCount = m.vertexCount;

        var lv = m.vertices;
        worldVerts = new Vector3[lv.Length];
        for (int i = 0; i < lv.Length; i++) worldVerts[i] = mtx.MultiplyPoint3x4(lv[i]);

        var allTris = new List<int>();
        var triSub = new List<int>();
        for (int k = 0; k < m.subMeshCount; k++)
        {
            // Non-triangle submeshes are left out. triSubmesh keeps the original submesh index for
            // each kept triangle.
            if (m.GetTopology(k) != MeshTopology.Triangles) continue;
            var st = m.GetTriangles(k);
            allTris.AddRange(st);
            for (int t = 0; t < st.Length / 3; t++) triSub.Add(k);
        }
        tris = allTris.ToArray();
        triSubmesh = triSub.ToArray();
        int tn = tris.Length / 3;

        bounds = new Bounds(worldVerts.Length > 0 ? worldVerts[0] : Vector3.zero, Vector3.zero);
        for (int i = 0; i < worldVerts.Length; i++) bounds.Encapsulate(worldVerts[i]);
        // The weld tolerance is one millionth of the bounds diagonal, with a floor of 1e-7.
        float scale = Mathf.Max(bounds.size.magnitude * 1e-6f, 1e-7f);

        var keyToId = new Dictionary<Vector3Int, int>(worldVerts.Length);
        var weld = new int[worldVerts.Length];
        for (int i = 0; i < worldVerts.Length; i++)
        {
            // Positions are rounded to multiples of scale, and equal keys share a weld id numbered
            // in order of first appearance. For example, with a diagonal of 10 the step is 1e-5,
            // so copies of a seam vertex split by normals or UVs fall into one id.
            Vector3 q = worldVerts[i] / scale;
            var key = new Vector3Int(Mathf.RoundToInt(q.x), Mathf.RoundToInt(q.y), Mathf.RoundToInt(q.z));
            int id;
            if (!keyToId.TryGetValue(key, out id))
            {
                id = keyToId.Count;
                keyToId[key] = id;
            }
            weld[i] = id;
        }
        weldOf = weld;
        weldCount = keyToId.Count;

        var parent = new int[weldCount];
        for (int i = 0; i < weldCount; i++) parent[i] = i;
        for (int t = 0; t < tn; t++)
        {
            int a = weld[tris[t * 3]], b = weld[tris[t * 3 + 1]], c = weld[tris[t * 3 + 2]];
            // Joining a with b and a with c puts all three corners of the triangle in one set, so
            // triangles that share a welded vertex end up in the same island.
            Union(parent, a, b);
            Union(parent, a, c);
        }

        var rootToIsland = new Dictionary<int, int>();
        triIsland = new int[tn];
        // Island ids are numbered in the order of each island's first triangle.
        for (int t = 0; t < tn; t++)
        {
            int r = Find(parent, weld[tris[t * 3]]);
            int id;
            if (!rootToIsland.TryGetValue(r, out id))
            {
                id = rootToIsland.Count;
                rootToIsland[r] = id;
            }
            triIsland[t] = id;
        }
        islandCount = rootToIsland.Count;
        islandTriCount = new int[islandCount];
        islandStart = new int[islandCount];
        islandBounds = new Bounds[islandCount];
        var seen = new bool[islandCount];
        for (int t = 0; t < tn; t++)
        {
            int id = triIsland[t];
            islandTriCount[id]++;
            for (int k = 0; k < 3; k++)
            {
                Vector3 p = worldVerts[tris[t * 3 + k]];
                // The seen flag avoids encapsulating into a default Bounds at the origin, which
                // would wrongly stretch the island's box to include the origin.
                if (!seen[id])
                {
                    islandBounds[id] = new Bounds(p, Vector3.zero);
                    seen[id] = true;
                }
                else islandBounds[id].Encapsulate(p);
            }
        }
        // Same flattened layout as the grid: islandTris lists each island's triangles, in
        // ascending order, starting at islandStart.
        int acc = 0;
        for (int i = 0; i < islandCount; i++) { islandStart[i] = acc; acc += islandTriCount[i]; }
        islandTris = new int[tn];
        var fill = new int[islandCount];
        for (int t = 0; t < tn; t++)
        {
            int id = triIsland[t];
            islandTris[islandStart[id] + fill[id]] = t;
            fill[id]++;
        }

        grid.Build(worldVerts, tris, bounds);
        buildMs = (float)sw.Elapsed.TotalMilliseconds;
        return true;
    }

    /// <summary>
    /// Path halving: each visited node is re-pointed to its grandparent while walking to the root.
    /// </summary>
    static int Find(int[] p, int x)
    {
        while (p[x] != x) { p[x] = p[p[x]]; x = p[x]; }
        return x;
    }

    static void Union(int[] p, int a, int b)
    {
        a = Find(p, a);
        b = Find(p, b);
        // Links root a under root b without rank balancing.
        if (a != b) p[a] = b;
    }

    /// <summary>
    /// Returns the closest triangle within maxDist, or -1. Pass onlyIsland = -1 to search every
    /// island. sqrDist stays float.MaxValue when nothing qualifies.
    /// </summary>
    public int NearestTriangle(Vector3 p, float maxDist, int onlyIsland, out float sqrDist)
    {
        sqrDist = float.MaxValue;
        if (tris == null || tris.Length == 0) return -1;
        var bb = bounds;
        // Expand grows the total size, so this widens each side by maxDist and rejects far points
        // before the grid is touched.
        bb.Expand(maxDist * 2f);
        if (!bb.Contains(p)) return -1;

        scratch.Clear();
        grid.Near(p, maxDist, scratch);
        int best = -1;
        float bestD = maxDist * maxDist;
        for (int i = 0; i < scratch.Count; i++)
        {
            int t = scratch[i];
            if (onlyIsland >= 0 && triIsland[t] != onlyIsland) continue;
            float d = MeshPieceGrid.SqrDistPointTri(p, worldVerts[tris[t * 3]], worldVerts[tris[t * 3 + 1]], worldVerts[tris[t * 3 + 2]]);
            // The first test caps hits at maxDist squared. The second keeps the nearest, so
            // duplicate candidates from Near do no harm.
            if (d <= bestD && d < sqrDist)
            {
                sqrDist = d;
                best = t;
            }
        }
        return best;
    }

    /// <summary>
    /// Checks bounds overlap padded by gap, then whether any vertex of either island lies within
    /// gap of the other island's triangles. Both directions are tested because one island's
    /// vertices may be far from the other's while the reverse holds.
    /// </summary>
    public bool IslandTouches(int a, MeshPiecePart other, int b, float gap)
    {
        if (other == null || a < 0 || b < 0 || a >= islandCount || b >= other.islandCount) return false;
        var ba = islandBounds[a];
        ba.Expand(gap * 2f);
        if (!ba.Intersects(other.islandBounds[b])) return false;
        if (CornersNear(a, other, b, gap)) return true;
        return other.CornersNear(b, this, a, gap);
    }

    bool CornersNear(int a, MeshPiecePart other, int b, float gap)
    {
        var bb = other.islandBounds[b];
        bb.Expand(gap * 2f);
        int start = islandStart[a], cnt = islandTriCount[a];
        for (int i = 0; i < cnt; i++)
        {
            int t = islandTris[start + i];
            for (int k = 0; k < 3; k++)
            {
                Vector3 p = worldVerts[tris[t * 3 + k]];
                // Only vertices inside the other island's padded box reach the costlier
                // nearest-triangle search.
                if (!bb.Contains(p)) continue;
                float d;
                if (other.NearestTriangle(p, gap, b, out d) >= 0) return true;
            }
        }
        return false;
    }

    public bool SubmeshHasIsland(int sub, int island)
    {
        EnsureDrawMesh();
        return drawSub != null && drawSub.ContainsKey(sub * islandCount + island);
    }

    /// <summary>
    /// Builds the copy once and keeps it until Release. Triangles are bucketed by source submesh
    /// and island, and each bucket becomes one submesh of the copy.
    /// </summary>
    public void EnsureDrawMesh()
    {
        if (drawMesh != null || mesh == null || tris == null) return;
        var buckets = new Dictionary<int, List<int>>();
        int tn = tris.Length / 3;
        for (int t = 0; t < tn; t++)
        {
            // Unique because island is always below islandCount. For example, with 3 islands,
            // submesh 2 and island 1 give key 7.
            int key = triSubmesh[t] * islandCount + triIsland[t];
            List<int> list;
            if (!buckets.TryGetValue(key, out list))
            {
                list = new List<int>();
                buckets[key] = list;
            }
            list.Add(tris[t * 3]);
            list.Add(tris[t * 3 + 1]);
            list.Add(tris[t * 3 + 2]);
        }
        // The copy keeps the source vertices, so the original triangle indices stay valid.
        // HideAndDontSave keeps it out of the hierarchy and out of saved scenes.
        drawMesh = UnityEngine.Object.Instantiate(mesh);
        drawMesh.name = mesh.name + " (pieces)";
        drawMesh.hideFlags = HideFlags.HideAndDontSave;
        drawMesh.subMeshCount = buckets.Count;
        drawSub = new Dictionary<int, int>();
        int s = 0;
        foreach (var kv in buckets)
        {
            drawMesh.SetTriangles(kv.Value, s, false);
            // Submesh order follows dictionary enumeration, so drawSub is the only way to find
            // which submesh holds a given key.
            drawSub[kv.Key] = s;
            s++;
        }
    }

    /// <summary>
    /// Destroys only the draw copy. The query data from Build stays in place.
    /// </summary>
    public void Release()
    {
        if (drawMesh != null) UnityEngine.Object.Destroy(drawMesh);
        drawMesh = null;
        drawSub = null;
    }
}
