using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Measures whether a submesh's triangles are mapped to any UV area: a submesh
/// with no UV channel, or whose triangles all collapse to zero UV area, has
/// nothing paintable. This class ONLY measures; other code decides what to do
/// with the verdict.
/// </summary>
public class SubmeshUvCoverage : MonoBehaviour
{
    public enum Verdict
    {
        Unknown,
        NoUvChannel,
        Collapsed,
        Mapped,
    }

    public class Result
    {
        public bool uvPresent;
        public int mappedTriangles;
        public int unmappedTriangles;
        /// <summary>
        /// Unknown results report Paintable false and FullyUnmapped false, so callers must read
        /// this flag separately.
        /// </summary>
        public bool unknown;                 // e.g. non-readable mesh; fail open
        public int TotalTriangles { get { return mappedTriangles + unmappedTriangles; } }
        public bool Paintable { get { return uvPresent && mappedTriangles > 0; } }
        public bool FullyUnmapped { get { return uvPresent && TotalTriangles > 0 && mappedTriangles == 0; } }
    }

    /// <summary>
    /// A single shared instance, so callers must not change its fields.
    /// </summary>
    private static Result MakeUnreadable() { return new Result { unknown = true }; }

    // Shared read-only sentinel for unreadable meshes.
    public static readonly Result Unreadable = MakeUnreadable();

    // Triangles whose UV area falls below this count as collapsed.
    // UV units (0..1 per tile); 1e-12 is well under one 4K texel's area.
    public double uvAreaEpsilon = 1e-12;

    private Dictionary<(long meshId, int slot), Result> cache =
        new Dictionary<(long meshId, int slot), Result>();
    private Dictionary<(long meshId, int slot), int> cacheVertexCount =
        new Dictionary<(long meshId, int slot), int>();

    // Reusable buffers: avoids the per-call GetUVs/GetTriangles array allocations.
    private List<Vector2> uvScratch = new List<Vector2>();
    private List<int> triScratch = new List<int>();

    public Result Measure(Mesh mesh, int slot)
    {
        if (mesh == null) return Unreadable;
        // An out-of-range slot returns the sentinel rather than throwing in GetTriangles.
        if (slot < 0 || slot >= mesh.subMeshCount) return Unreadable;
        if (!mesh.isReadable) return Unreadable;

        // The vertex count is stored with each entry, so an edit that changes it rescans; an edit
        // keeping the count returns the cached result.
        var key = (UnityIds.Of(mesh), slot);
        Result cached;
        int cachedVertexCount;
        if (cache.TryGetValue(key, out cached) && cacheVertexCount.TryGetValue(key, out cachedVertexCount)
            && cachedVertexCount == mesh.vertexCount)
            return cached;

        Result r = Scan(mesh, slot);
        cache[key] = r;
        cacheVertexCount[key] = mesh.vertexCount;
        return r;
    }

    // Per-TRIANGLE verdict over the whole mesh's triangle list, using the same
    // area test Measure() applies to every triangle of a slot.
    public Verdict MeasureTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || triangleIndex < 0) return Verdict.Unknown;
        if (!mesh.isReadable) return Verdict.Unknown;

        MeshTris d = TrisFor(mesh);
        if (d == null) return Verdict.Unknown;
        if (!d.uvPresent) return Verdict.NoUvChannel;

        int i0 = triangleIndex * 3;
        // Triangle indices span all slots in order; an index past the end is Unknown, not an
        // exception.
        if (i0 + 2 >= d.triangles.Length) return Verdict.Unknown;
        int a = d.triangles[i0], b = d.triangles[i0 + 1], c = d.triangles[i0 + 2];

        int n = d.uvs.Length;
        // Out-of-range vertex indices give Unknown here, whereas Scan counts them as unmapped.
        if (a < 0 || b < 0 || c < 0 || a >= n || b >= n || c >= n) return Verdict.Unknown;

        Vector2 ua = d.uvs[a], ub = d.uvs[b], uc = d.uvs[c];
        if (UvArea(ua, ub, uc) < uvAreaEpsilon) return Verdict.Collapsed;
        return Verdict.Mapped;
    }

    // The cached whole-mesh triangle and UV arrays, plus slotFirstTri, which maps
    // any triangle index back to its owning slot. False without a usable UV channel.
    public bool TryGetMeshData(Mesh mesh, out int[] triangles, out Vector2[] uvs, out int[] slotFirstTri)
    {
        triangles = null; uvs = null; slotFirstTri = null;
        if (mesh == null || !mesh.isReadable) return false;
        MeshTris d = TrisFor(mesh);
        if (d == null || !d.uvPresent) return false;
        triangles = d.triangles; uvs = d.uvs; slotFirstTri = d.slotFirstTri;
        return true;
    }

    // Owning slot of any triangle index via the cumulative ranges TryGetMeshData exports.
    public int SlotOfTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || !mesh.isReadable || triangleIndex < 0) return -1;
        MeshTris d = TrisFor(mesh);
        if (d == null || d.slotFirstTri == null) return -1;
        // Ranges are half-open; example with prefixes [0, 10, 25]: triangle 9 is slot 0, 10 is
        // slot 1, 25 and beyond give -1.
        for (int i = 0; i + 1 < d.slotFirstTri.Length; i++)
            if (triangleIndex >= d.slotFirstTri[i] && triangleIndex < d.slotFirstTri[i + 1]) return i;
        return -1;
    }

    public void ClearCache()
    {
        cache.Clear();
        cacheVertexCount.Clear();
        // Also drops the whole-mesh copies, which can be large.
        triCache.Clear();
    }

    // ---- cached mesh.triangles/mesh.uv read: the two whole-mesh copies are paid
    // ---- once per mesh instance and vertex count ----
    private class MeshTris
    {
        public int[] triangles;
        public Vector2[] uvs;
        public bool uvPresent;
        public int vertexCount;
        public int[] slotFirstTri;     // prefix sums across mesh.subMeshCount; [i]..[i+1] = slot i's range
    }
    private Dictionary<long, MeshTris> triCache = new Dictionary<long, MeshTris>();

    private MeshTris TrisFor(Mesh mesh)
    {
        long id = UnityIds.Of(mesh);
        MeshTris cached;
        if (triCache.TryGetValue(id, out cached) && cached.vertexCount == mesh.vertexCount) return cached;
        var d = new MeshTris();
        d.vertexCount = mesh.vertexCount;
        d.triangles = mesh.triangles;
        d.uvs = mesh.uv;
        // UVs must cover every vertex; a channel shorter or longer than the vertex list counts as
        // absent.
        d.uvPresent = d.uvs != null && d.uvs.Length == mesh.vertexCount && d.uvs.Length > 0;
        int n = mesh.subMeshCount;
        d.slotFirstTri = new int[n + 1];
        int acc = 0;
        // GetTriangles allocates a new array per slot; this runs only on a cache miss.
        for (int s = 0; s < n; s++) { d.slotFirstTri[s] = acc; acc += mesh.GetTriangles(s).Length / 3; }
        d.slotFirstTri[n] = acc;
        triCache[id] = d;
        return d;
    }

    private Result Scan(Mesh mesh, int slot)
    {
        var r = new Result();
        mesh.GetUVs(0, uvScratch);
        // Same presence rule as TrisFor: a UV list that does not match the vertex count is treated
        // as no channel.
        r.uvPresent = uvScratch.Count > 0 && uvScratch.Count == mesh.vertexCount;
        if (!r.uvPresent) return r;

        mesh.GetTriangles(triScratch, slot);

        int vertexCount = uvScratch.Count;
        // A trailing partial triangle of one or two indices is ignored.
        for (int i = 0; i + 2 < triScratch.Count; i += 3)
        {
            int a = triScratch[i], b = triScratch[i + 1], c = triScratch[i + 2];
            if (a < 0 || b < 0 || c < 0 || a >= vertexCount || b >= vertexCount || c >= vertexCount)
            {
                r.unmappedTriangles++;
                continue;
            }

            Vector2 ua = uvScratch[a], ub = uvScratch[b], uc = uvScratch[c];
            // Zero area means the triangle has no 2D footprint in UV space.
            if (UvArea(ua, ub, uc) < uvAreaEpsilon)
                r.unmappedTriangles++;
            else
                r.mappedTriangles++;
        }
        return r;
    }

    private static double UvArea(Vector2 ua, Vector2 ub, Vector2 uc)
    {
        double dx1 = (double)ub.x - ua.x, dy1 = (double)ub.y - ua.y;
        double dx2 = (double)uc.x - ua.x, dy2 = (double)uc.y - ua.y;
        // Half the absolute cross product; example: (0,0), (1,0), (0,1) gives 0.5, and collinear
        // points give 0.
        return 0.5 * System.Math.Abs(dx1 * dy2 - dy1 * dx2);
    }
}
