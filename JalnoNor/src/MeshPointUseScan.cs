using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Mesh health scan.
///
/// Counts loose vertices, vertices used by a single triangle, empty and
/// single-triangle submeshes, plus welded vertices and edges. Results are
/// cached per mesh and invalidated when the vertex or index count changes.
/// </summary>
public class MeshPointUseScan : MonoBehaviour
{
    // One measurement.
    public class Result
    {
        // Set when the model can't be read (Read/Write off) or nothing was
        // measurable — the caller then can't trust any count below.
        public bool unknown;

        public int vertexCount;
        public int triangleCount;
        public int submeshCount;
        public int looseVertices;
        public int singleTriangleVertices;
        public int emptySubmeshes;
        public int singleTriangleSubmeshes;

        public bool Clean => !unknown &&
                             looseVertices == 0 && singleTriangleVertices == 0 &&
                             emptySubmeshes == 0 && singleTriangleSubmeshes == 0;

        // Topological (edge-connectivity) diagnostic, filled by CountWeldedEdges.
        // -1 = not computed.
        public int weldedVertexCount = -1;
        public int edgeCount = -1;
    }

    /// <summary>
    /// Shared instance; callers must not modify it, since every unreadable mesh returns the same
    /// object.
    /// </summary>
    public static readonly Result Unreadable = MakeUnreadable();

    private static Result MakeUnreadable()
    {
        return new Result { unknown = true };
    }

    private readonly Dictionary<long, Result> cache = new Dictionary<long, Result>();
    private readonly Dictionary<long, int> cacheVertexCount = new Dictionary<long, int>();
    private readonly Dictionary<long, long> cacheIndexCount = new Dictionary<long, long>();
    private readonly List<int> triScratch = new List<int>();

    public Result Measure(Mesh mesh)
    {
        return Measure(mesh, null);
    }

    public Result Measure(Mesh mesh, GameObject owner)
    {
        if (mesh == null)
            return Unreadable;

        // A mesh Unity can't hand us CPU data for (Read/Write off) can't be scanned
        // either: fall through to this same unknown shape and let the caller say so.
        if (!mesh.isReadable)
            return Unreadable;

        // Key by mesh identity; counts are checked below because the same mesh object can change
        // contents.
        long key = UnityIds.Of(mesh);

        // Cheap invalidation: bail out the moment vertex count or total index
        // count differs from what we cached. This handles model reloads and
        // LOD switches without ever requiring an explicit ClearCache call.
        long indexTotal = 0;
        // The index total is summed over all submeshes, so moving indices between submeshes with
        // an unchanged total still hits the cache.
        for (int s = 0; s < mesh.subMeshCount; s++)
            indexTotal += mesh.GetIndexCount(s);

        if (cache.TryGetValue(key, out Result cached)
            && cacheVertexCount.TryGetValue(key, out int v) && v == mesh.vertexCount
            && cacheIndexCount.TryGetValue(key, out long i) && i == indexTotal)
        {
            return cached;
        }

        Result result = Scan(mesh, owner);
        cache[key] = result;
        cacheVertexCount[key] = mesh.vertexCount;
        cacheIndexCount[key] = indexTotal;
        return result;
    }

    // Kept for callers that want an explicit reset.
    public void ClearCache()
    {
        cache.Clear();
        cacheVertexCount.Clear();
        cacheIndexCount.Clear();
    }

    private Result Scan(Mesh mesh, GameObject owner)
    {
        int subCount = mesh.subMeshCount;
        int[][] tris = new int[subCount][];
        int[][] faces = new int[subCount][];
        for (int s = 0; s < subCount; s++)
        {
            mesh.GetTriangles(triScratch, s);
            // Copied because triScratch is reused and overwritten by the next submesh.
            tris[s] = triScratch.ToArray();
            // Use the authored polygon sizes when they fit this submesh's triangles.
            if (owner != null && mesh.GetTopology(s) == MeshTopology.Triangles)
            {
                var polys = SourcePolygons.ForRendererObject(owner, mesh, s);
                int[] sz = polys != null ? polys.SizesFor(s) : null;
                // Authored polygon sizes are only used when they account exactly for this
                // submesh's triangles; otherwise faces stays null and plain triangle edges are
                // counted.
                if (sz != null && PolygonRebuilder.SizesFit(sz, tris[s].Length))
                    faces[s] = sz;
            }
        }
        Result planning = Count(tris, mesh.vertexCount, subCount);
        // Welded counts stay -1 when the basic count was unknown.
        if (!planning.unknown) CountWeldedEdges(tris, faces, mesh.vertices, planning);

        return planning;
    }

    // Topological diagnostic filled onto `r` in place. Used vertices are welded
    // when their POSITIONS coincide (Vector3 hash/equality, UV-free); edges are
    // then counted between distinct welded vertices, taken from polygon rings
    // where face sizes are known and from triangle edges otherwise.
    public static void CountWeldedEdges(int[][] submeshTriangles, int[][] faceSizes, Vector3[] verts, Result r)
    {
        if (submeshTriangles == null || verts == null || verts.Length == 0)
            return;
        int vc = verts.Length;

        bool[] used = new bool[vc];
        for (int s = 0; s < submeshTriangles.Length; s++)
        {
            int[] tris = submeshTriangles[s];
            if (tris == null) continue;
            for (int i = 0; i < tris.Length; i++)
            {
                int v = tris[i];
                if (v >= 0 && v < vc) used[v] = true;
            }
        }

        int[] weld = new int[vc];
        var posToWeld = new Dictionary<Vector3, int>(vc);
        for (int v = 0; v < vc; v++)
        {
            // Unused vertices get -1 so they never join an edge or the welded count.
            if (!used[v]) { weld[v] = -1; continue; }
            if (!posToWeld.TryGetValue(verts[v], out int w))
            {
                // Each new position receives the next dense id, so ids run from 0 to the welded
                // count minus one.
                w = posToWeld.Count;
                posToWeld[verts[v]] = w;
            }
            weld[v] = w;
        }
        r.weldedVertexCount = posToWeld.Count;

        var edges = new HashSet<long>();
        var fv = new Dictionary<long, int>();
        var fReal = new Dictionary<int, int>();
        var fring = new List<int>(8);
        for (int s = 0; s < submeshTriangles.Length; s++)
        {
            int[] tris = submeshTriangles[s];
            if (tris == null) continue;
            int[] sizes = faceSizes != null && s < faceSizes.Length ? faceSizes[s] : null;
            if (sizes != null)
            {
                int ti = 0;
                for (int f = 0; f < sizes.Length; f++)
                {
                    // An n-gon is stored as n-2 triangles; a quad uses 6 indices.
                    int n = sizes[f]; int cnt = (n - 2) * 3;
                    // n == 3: its one triangle IS the polygon.
                    if (n > 3 && PolygonRebuilder.TryFoldFace(tris, ti, n, fv, fReal, fring))
                    {
                        // A folded ring gives the polygon's outer edges only, so internal
                        // triangulation diagonals are not counted.
                        for (int j = 0; j < n; j++) AddWeldedEdge(fring[j], fring[(j + 1) % n], weld, edges);
                    }
                    else
                    {
                        for (int i = 0; i + 2 < cnt; i += 3)
                        {
                            AddWeldedEdge(tris[ti + i], tris[ti + i + 1], weld, edges);
                            AddWeldedEdge(tris[ti + i + 1], tris[ti + i + 2], weld, edges);
                            AddWeldedEdge(tris[ti + i + 2], tris[ti + i], weld, edges);
                        }
                    }
                    // Advances by the face's triangles whether or not it folded, keeping later
                    // faces aligned.
                    ti += cnt;
                }
            }
            else
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    AddWeldedEdge(tris[i], tris[i + 1], weld, edges);
                    AddWeldedEdge(tris[i + 1], tris[i + 2], weld, edges);
                    AddWeldedEdge(tris[i + 2], tris[i], weld, edges);
                }
            }
        }
        r.edgeCount = edges.Count;
    }

    private static void AddWeldedEdge(int a, int b, int[] weld, HashSet<long> edges)
    {
        // Out-of-range indices are skipped instead of throwing.
        if (a < 0 || a >= weld.Length || b < 0 || b >= weld.Length) return;
        int wa = weld[a], wb = weld[b];
        if (wa < 0 || wb < 0 || wa == wb) return;
        // Ordering the pair makes A-B and B-A the same key, so shared edges are counted once.
        int lo = wa < wb ? wa : wb, hi = wa < wb ? wb : wa;
        // The uint cast stops sign extension from overwriting the low id's bits.
        edges.Add(((long)lo << 32) | (uint)hi);
    }

    // Pure counting core. `submeshTriangles` is one int[] per submesh, each
    // laid out triangle-major (every 3 ints is one triangle's vertex indices).
    // An empty or short submesh array still counts: any vertex referenced by
    // at least one triangle is "used"; everything else is "loose."
    public static Result Count(int[][] submeshTriangles, int vertexCount, int submeshCount)
    {
        var r = new Result { vertexCount = vertexCount, submeshCount = submeshCount };

        // No vertices or no triangle data cannot be measured, so the result is marked unknown.
        if (submeshTriangles == null || vertexCount <= 0)
        {
            r.unknown = true;
            return r;
        }

        int[] touched = new int[vertexCount];

        for (int s = 0; s < submeshTriangles.Length; s++)
        {
            var tris = submeshTriangles[s];
            // A trailing partial triangle is dropped; 7 indices count as 2 triangles.
            int triCount = tris == null ? 0 : tris.Length / 3;
            r.triangleCount += triCount;

            // A null submesh counts as empty too.
            if (triCount == 0) r.emptySubmeshes++;
            if (triCount == 1) r.singleTriangleSubmeshes++;

            if (tris == null) continue;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    int vi = tris[i + k];
                    // Invalid indices are ignored, so a vertex they point at may still count as
                    // loose.
                    if (vi < 0 || vi >= vertexCount) continue;
                    touched[vi]++;
                }
            }
        }

        for (int v = 0; v < touched.Length; v++)
        {
            // A vertex used twice within one triangle counts as touched twice, so it is not
            // single-triangle.
            if (touched[v] == 0) r.looseVertices++;
            else if (touched[v] == 1) r.singleTriangleVertices++;
        }

        return r;
    }
}
