using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lookup structures for a RetopoMeshBuilder - and nothing else. The builder
/// owns the geometry and the revision counter; this sits on the same object
/// and keeps tables that answer edge, face and nearby-point questions without
/// walking the whole mesh.
/// </summary>
public class RetopoMeshIndex : MonoBehaviour
{
    // What the tables were built against.
    private int builtRevision = int.MinValue;
    /// <summary>
    /// Written on every rebuild but never read; cell is what the grid is built against.
    /// </summary>
    private float builtWeld = -1f;

    /// <summary>
    /// The largest weld distance ever in use. The grid cell is this wide, so a
    /// search one cell around a point always covers one weld distance. Never
    /// shrinks.
    /// </summary>
    public float largestWeld = -1f;

    /// <summary>
    /// The cell size only grows, so a cell wider than the weld still finds every candidate, just
    /// with more points per cell.
    /// </summary>
    private float cell = 0.01f;

    // -------- edge use counts --------
    // Undirected edge -> how many polygons use it. A face is a dictionary
    // lookup per edge instead of a walk over every face, and the same count
    // answers IsBoundaryEdge (== 1) and the two-polygon limit (>= 2).
    private readonly Dictionary<long, int> edgeUses = new Dictionary<long, int>();

    // -------- duplicate faces --------
    // A face is its points in sorted order, so the same points in any order
    // give the same key.
    private readonly HashSet<FaceKey> faceKeys = new HashSet<FaceKey>();

    // -------- point -> faces --------
    // Point index -> the faces that use it. Kept in step by NoteFaceAdded,
    // which the builder calls as it appends.
    private readonly Dictionary<int, List<int>> vertexFaces = new Dictionary<int, List<int>>();

    // -------- spatial cells --------
    // One weld-sized cell per point so a search only looks at what is next
    // door, instead of every point in the mesh.
    private readonly Dictionary<Vector3Int, List<int>> grid = new Dictionary<Vector3Int, List<int>>();

    // -------- derived lists --------
    // Boundary and interior edges, filtered out of the edge table and cached
    // until it changes.
    private int listsRevision = int.MinValue;
    private readonly List<int> boundary = new List<int>();
    private readonly List<int> interior = new List<int>();

    // Diagnostic counters.
    public int fullRebuilds;
    public int indexedVertices;
    public int indexedEdges;

    /// <summary>
    /// Rebuild everything if anything changed since the last sync, or the
    /// weld reach has grown past the cell the grid was built with. One weld
    /// reach is at most one cell, so a walk over the cells around a point can
    /// never come up one ring short.
    /// </summary>
    public void Sync(RetopoMeshBuilder m)
    {
        // The small slack absorbs float error, so a weld equal to the cell does not trigger a
        // rebuild on every call.
        bool wideEnough = m.weldDistance <= cell * 1.0001f;
        if (builtRevision == m.revision && wideEnough) return;

        fullRebuilds++;
        edgeUses.Clear();
        faceKeys.Clear();
        grid.Clear();
        vertexFaces.Clear();
        builtWeld = m.weldDistance;

        // The cell follows the largest weld ever in use, so a smaller weld
        // after a larger one does not force a new grid.
        if (m.weldDistance > largestWeld)
            largestWeld = m.weldDistance;
        // The floor keeps the cell above zero, so Cell never divides by zero when the weld is zero
        // or negative.
        cell = Mathf.Max(largestWeld, 1e-6f);

        for (int i = 0; i < m.vertices.Count; i++)
            GridAdd(m.vertices[i].basePosition, i);
        for (int f = 0; f < m.faces.Count; f++)
            AddFaceTables(m.faces[f].indices, f);

        builtRevision = m.revision;
        // Forces the boundary and interior lists to rebuild from the new edge table.
        listsRevision = int.MinValue;
        indexedVertices = m.vertices.Count;
    }

    /// <summary>
    /// AddVertex calls this after appending point i and bumping the revision,
    /// passing the revision from before. When the index was in step before,
    /// the point goes straight into the grid and the next lookup does not pay
    /// for the whole mesh again. Otherwise this does nothing and Sync rebuilds
    /// on the next use.
    /// </summary>
    public void NoteVertexAdded(RetopoMeshBuilder m, int i, int revisionBefore)
    {
        // If the index was behind before this add, a partial update would hide the older change,
        // so Sync does the full rebuild.
        if (builtRevision != revisionBefore) return;
        GridAdd(m.vertices[i].basePosition, i);
        builtRevision = m.revision;
        indexedVertices = m.vertices.Count;
    }

    /// <summary>
    /// AddFace calls this after appending the face at the end of faces and
    /// bumping the revision. When the index was in step before, the new face's
    /// edges and points fold straight into the tables. If the index was stale,
    /// versions disagree and Sync rebuilds whole on the next use.
    /// </summary>
    public void NoteFaceAdded(RetopoMeshBuilder m, int[] indices, int revisionBefore)
    {
        if (builtRevision != revisionBefore) return;
        // The face's number is its position at the end of the builder's faces list.
        AddFaceTables(indices, m.faces.Count - 1);
        builtRevision = m.revision;
    }

    /// <summary>
    /// The nearest point within one weld distance, or -1. On an exact tie the
    /// higher index wins, so the result does not depend on the grid's order.
    /// </summary>
    public int FindNear(RetopoMeshBuilder m, Vector3 p)
    {
        Sync(m);
        float limit = m.weldDistance * m.weldDistance;
        // Starting at the squared weld limit means only points strictly closer can win, with ties
        // at the limit won by the higher index.
        float best = limit;
        int hit = -1;
        Vector3Int c = Cell(p);
        // The 3x3x3 block covers one weld distance in every direction, because the cell is at
        // least the weld width.
        for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    List<int> here;
                    if (!grid.TryGetValue(new Vector3Int(c.x + dx, c.y + dy, c.z + dz), out here)) continue;
                    for (int i = 0; i < here.Count; i++)
                    {
                        int j = here[i];
                        float d = (m.vertices[j].basePosition - p).sqrMagnitude;
                        if (d < best || (d == best && j > hit)) { best = d; hit = j; }
                    }
                }
        return hit;
    }

    /// <summary>How many polygons use the edge, in either direction.</summary>
    public int EdgeUseCount(RetopoMeshBuilder m, int a, int b)
    {
        // A zero-length edge is never counted, and this returns before a Sync.
        if (a == b) return 0;
        Sync(m);
        edgeUses.TryGetValue(EdgeKey(a, b), out int n);
        return n;
    }

    public bool HasFace(RetopoMeshBuilder m, int[] indices)
    {
        if (indices == null || indices.Length < 3
            || indices.Length > 4) return false;
        Sync(m);
        return faceKeys.Contains(MakeFaceKey(indices));
    }

    /// <summary>
    /// The faces using a point, or null if it is not in the mesh. The list is
    /// the index's own - read it, do not keep it past the next edit.
    /// </summary>
    public List<int> FacesOf(RetopoMeshBuilder m, int v)
    {
        Sync(m);
        List<int> list;
        return vertexFaces.TryGetValue(v, out list) ? list : null;
    }

    /// <summary>
    /// True if the point is used by some face and every face edge running
    /// through it is shared with a second polygon.
    /// </summary>
    public bool IsClosedVertex(RetopoMeshBuilder m, int v)
    {
        Sync(m);
        List<int> these;
        if (!vertexFaces.TryGetValue(v, out these) || these.Count == 0) return false;

        for (int i = 0; i < these.Count; i++)
        {
            int[] idx = m.faces[these[i]].indices;
            for (int k = 0; k < idx.Length; k++)
            {
                if (idx[k] != v) continue;
                int prev = idx[(k + idx.Length - 1) % idx.Length];
                int next = idx[(k + 1) % idx.Length];
                int uses;
                // Edge counts are read straight from the table, since Sync above has already run.
                edgeUses.TryGetValue(EdgeKey(v, prev), out uses);
                if (uses < 2) return false;
                edgeUses.TryGetValue(EdgeKey(v, next), out uses);
                if (uses < 2) return false;
            }
        }
        return true;
    }

    public bool SharesFace(RetopoMeshBuilder m, int a, int b)
    {
        Sync(m);
        List<int> on;
        if (!vertexFaces.TryGetValue(a, out on)) return false;
        for (int i = 0; i < on.Count; i++)
            foreach (int p in m.faces[on[i]].indices)
                if (p == b) return true;
        return false;
    }

    /// <summary>
    /// Edges used by exactly one polygon: [a0, b0, a1, b1, ...]. A copy of the
    /// cached list, so a caller may sort or keep it.
    /// </summary>
    public List<int> Boundary(RetopoMeshBuilder m)
    {
        BuildLists(m);
        return new List<int>(boundary);
    }

    /// <summary>Edges used by two or more polygons.</summary>
    public List<int> Interior(RetopoMeshBuilder m)
    {
        BuildLists(m);
        return new List<int>(interior);
    }

    private void BuildLists(RetopoMeshBuilder m)
    {
        Sync(m);
        if (listsRevision == builtRevision) return;

        boundary.Clear();
        interior.Clear();
        foreach (var kv in edgeUses)
        {
            // A count of zero never occurs, because entries are only added with at least one use.
            List<int> list = kv.Value == 1 ? boundary : (kv.Value >= 2 ? interior : null);
            if (list == null) continue;
            list.Add((int)(kv.Key >> 32));
            list.Add((int)(kv.Key & 0xFFFFFFFF));
        }

        listsRevision = builtRevision;
        indexedEdges = edgeUses.Count;
    }

    // ==================================================================
    // Tables
    // ==================================================================

    private void AddFaceTables(int[] idx, int faceIndex)
    {
        for (int i = 0; i < idx.Length; i++)
        {
            List<int> on;
            if (!vertexFaces.TryGetValue(idx[i], out on))
            {
                on = new List<int>(4);
                vertexFaces[idx[i]] = on;
            }
            on.Add(faceIndex);
        }

        for (int i = 0; i < idx.Length; i++)
        {
            long key = EdgeKey(idx[i], idx[(i + 1) % idx.Length]);
            int n;
            edgeUses.TryGetValue(key, out n);
            edgeUses[key] = n + 1;
        }

        // Only triangles and quads get a key, as MakeFaceKey reads at most four slots.
        if (idx.Length >= 3 && idx.Length <= 4)
            faceKeys.Add(MakeFaceKey(idx));
    }

    private void GridAdd(Vector3 p, int i)
    {
        Vector3Int c = Cell(p);
        List<int> cell;
        if (!grid.TryGetValue(c, out cell))
        {
            cell = new List<int>(4);
            grid[c] = cell;
        }
        cell.Add(i);
    }

    private Vector3Int Cell(Vector3 p)
    {
        // Floor, not truncation, so negative coordinates fall in their own cells and are not
        // folded into cell 0.
        return new Vector3Int(
            Mathf.FloorToInt(p.x / cell),
            Mathf.FloorToInt(p.y / cell),
            Mathf.FloorToInt(p.z / cell));
    }

    // ==================================================================
    // Keys
    // ==================================================================

    /// <summary>A face as its points in sorted order.</summary>
    private struct FaceKey : System.IEquatable<FaceKey>
    {
        public long a, b;
        public bool Equals(FaceKey o) { return a == o.a && b == o.b; }
        public override bool Equals(object o) { return o is FaceKey && Equals((FaceKey)o); }
        /// <summary>
        /// The multiply spreads the first half before the XOR, so swapping halves does not give the
        /// same hash.
        /// </summary>
        public override int GetHashCode() { return a.GetHashCode() * 486187739 ^ b.GetHashCode(); }
    }

    private static FaceKey MakeFaceKey(int[] idx)
    {
        int n = idx.Length;
        int a = idx[0], b = idx[1], c = idx[2];
        // -1 sorts below every real index, so a triangle's key always starts with -1 and never
        // matches a quad's.
        int d = n > 3 ? idx[3] : -1;

        // Sort the four slots, so the same points in any order give the same
        // key. A triangle's fourth slot is -1.
        if (a > b) { int t = a; a = b; b = t; }
        if (c > d) { int t = c; c = d; d = t; }
        if (a > c) { int t = a; a = c; c = t; }
        if (b > d) { int t = b; b = d; d = t; }
        if (b > c) { int t = b; b = c; c = t; }
        // Two longs each hold an ordered pair, using the same packing as EdgeKey.
        return new FaceKey { a = ((long)a << 32) | (uint)b, b = ((long)c << 32) | (uint)d };
    }

    private static long EdgeKey(int i, int j)
    {
        int lo = i < j ? i : j;
        int hi = i < j ? j : i;
        return ((long)lo << 32) | (uint)hi;
    }
}
