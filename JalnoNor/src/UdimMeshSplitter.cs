using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Split a mesh whose submeshes reach past UDIM tile 1001 into one submesh per tile.
///
/// Analyze finds the tile of every triangle (by polygon when the source N-gons are known) and decides
/// per submesh whether it is a UDIM layout. Split then gives each UDIM submesh one new submesh per tile,
/// copies every vertex that more than one tile uses, and moves the UVs of tiles past 1001 by their
/// tile's offset so every tile's UVs lie in 0..1.
/// </summary>
public static class UdimMeshSplitter
{
    /// <summary>
    /// What each submesh of a mesh touches. originalIndex is the submesh; isUdim is false (with a
    /// reason) for one that is not split: no UVs, not triangles, empty, UVs outside the grid, too many
    /// triangles crossing tile edges, or all in 1001. udims lists the tiles in order with
    /// triangleCounts[i] triangles in udims[i].
    /// </summary>
    public static List<UdimSubmeshPlan> Analyze(Mesh mesh, List<int[]> polygonSizesPerSubmesh, float maxStraddleFraction)
    {
        List<UdimSubmeshPlan> plans = new List<UdimSubmeshPlan>();
        if (mesh == null) return plans;
        List<Vector2> uvs = new List<Vector2>();
        mesh.GetUVs(0, uvs);
        // UVs are only used when every vertex has one; a partial or missing set leaves every
        // submesh unsplit.
        bool haveUvs = uvs.Count == mesh.vertexCount && uvs.Count > 0;

        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            UdimSubmeshPlan plan = new UdimSubmeshPlan();
            plan.originalIndex = s;
            plans.Add(plan);
            if (!haveUvs)               { plan.reason = "no UVs";       continue; }
            if (mesh.GetTopology(s) != MeshTopology.Triangles) { plan.reason = "not triangles"; continue; }

            int[] triangles      = mesh.GetTriangles(s);  // local indices into the shared vertices
            int   triangleCount  = triangles.Length / 3;
            plan.triangleCount   = triangleCount;
            plan.triangleTile    = new int[triangleCount];
            if (triangleCount == 0) { plan.reason = "empty"; continue; }

            // with the source N-gons, a polygon's tile is the tile of its UV centroid, so all its
            // triangles land in one tile; triangles crossing that tile's edges count as straddling
            int[]                        polygonSizes = polygonSizesPerSubmesh != null && s < polygonSizesPerSubmesh.Count ? polygonSizesPerSubmesh[s] : null;
            // Sizes that do not cover exactly this submesh's triangles are ignored, and the tile
            // is then found per triangle.
            if (polygonSizes != null && !PolygonRebuilder.SizesFit(polygonSizes, triangles.Length)) polygonSizes = null;
            plan.polygonSizes    = polygonSizes;
            bool illegal         = false;
            if (polygonSizes != null)
            {
                int next = 0;
                for (int p = 0; p < polygonSizes.Length; p++)
                {
                    int size = polygonSizes[p];
                    // An N-gon of n corners is stored as a fan of n - 2 consecutive triangles, so
                    // a quad takes 2 triangles and a pentagon takes 3.
                    int triCount = size - 2;
                    Vector2 sum  = Vector2.zero;
                    for (int t = 0; t < triCount; t++)
                    {
                        int corner = (next + t) * 3;
                        sum += uvs[triangles[corner]] + uvs[triangles[corner + 1]] + uvs[triangles[corner + 2]];
                    }
                    // This is the mean of all corner UVs of the fan, counting shared corners
                    // again. For a quad with 2 triangles the sum is divided by 6.
                    sum /= 3f * triCount;
                    // Flooring places the centroid in its tile. For example (1.4, 0.2) gives u = 1
                    // and v = 0, which is tile 1002.
                    int u = Mathf.FloorToInt(sum.x), v = Mathf.FloorToInt(sum.y);
                    if (!UdimTileMath.IsLegalTile(u, v)) illegal = true;
                    int udim = UdimTileMath.UdimNumber(u, v);
                    for (int t = 0; t < triCount; t++)
                    {
                        int corner = (next + t) * 3;
                        plan.triangleTile[next + t] = udim;
                        if (UdimTileMath.Straddles(uvs[triangles[corner]], uvs[triangles[corner + 1]], uvs[triangles[corner + 2]], u, v)) plan.straddlingTriangles++;
                    }
                    next += triCount;
                }
            }
            else
                for (int t = 0; t < triangleCount; t++)
                {
                    int         corner = t * 3;
                    Vector2     a = uvs[triangles[corner]], b = uvs[triangles[corner + 1]], c = uvs[triangles[corner + 2]];
                    UdimTileMath.TriangleTile(a, b, c, out int u, out int v);
                    if (!UdimTileMath.IsLegalTile(u, v)) illegal = true;
                    plan.triangleTile[t] = UdimTileMath.UdimNumber(u, v);
                    if (UdimTileMath.Straddles(a, b, c, u, v)) plan.straddlingTriangles++;
                }

            // A SortedDictionary keeps udims in rising tile order, and Split uses that order to
            // build the tile submeshes.
            SortedDictionary<int, int> counts = new SortedDictionary<int, int>();
            for (int t = 0; t < triangleCount; t++)
            {
                counts.TryGetValue(plan.triangleTile[t], out int n);
                counts[plan.triangleTile[t]] = n + 1;
            }
            foreach (KeyValuePair<int, int> pair in counts) { plan.udims.Add(pair.Key); plan.triangleCounts.Add(pair.Value); }

            if      (illegal) plan.reason = "UVs outside the UDIM grid (negative, or past u = 10)";
            else if (plan.straddlingTriangles > maxStraddleFraction * triangleCount)
                plan.reason = plan.straddlingTriangles + " of " + triangleCount + " triangles cross tile edges (a repeating texture, not a UDIM layout)";
            else if (plan.udims.Count == 1 && plan.udims[0] == 1001)
                plan.reason = "all in 1001";
            else
                plan.isUdim = true;
        }
        return plans;
    }

    public static bool AnyUdim(List<UdimSubmeshPlan> plans)
    {
        if (plans == null) return false;
        for (int i = 0; i < plans.Count; i++) if (plans[i].isUdim) return true;
        return false;
    }

    /// <summary>
    /// Rebuild the mesh by the plans: each UDIM submesh becomes one submesh per tile, in the plan's
    /// order, with copies of the vertices shared across tiles, and the UV0 of every vertex in a tile past
    /// 1001 moved by the tile's offset. duplicatedVertices is the number of vertices the split added.
    /// </summary>
    public static Mesh Split(Mesh original, List<UdimSubmeshPlan> plans, out int duplicatedVertices)
    {
        duplicatedVertices = 0;
        if (original == null || plans == null) return null;
        // The copy keeps every vertex attribute of the original; the indices and UVs are then
        // rewritten on the copy, and the original is never changed.
        Mesh mesh = Object.Instantiate(original);
        mesh.name = original.name + " (UDIM split)";

        int          originalCount = original.vertexCount;
        int[][]      oldSubmeshTriangles = new int[plans.Count][];
        MeshTopology[] oldTopology = new MeshTopology[plans.Count];
        for (int s = 0; s < plans.Count; s++)
        {
            oldTopology[s]         = original.GetTopology(s);
            oldSubmeshTriangles[s] = original.GetIndices(s);
        }

        // the vertices of the submeshes that are not split stay in tile 1001
        int[] vertexTile = new int[originalCount];
        // -1 marks a vertex that no submesh has claimed yet.
        for (int i = 0; i < originalCount; i++) vertexTile[i] = -1;
        for (int s = 0; s < plans.Count; s++)
        {
            if (plans[s].isUdim) continue;
            int[] indices = oldSubmeshTriangles[s];
            for (int i = 0; i < indices.Length; i++)
                if (vertexTile[indices[i]] == -1) vertexTile[indices[i]] = 1001;
        }

        // a vertex keeps the first tile that uses it; every other tile gets one copy of it
        Dictionary<long, int> copies = new Dictionary<long, int>();
        List<int> copySource = new List<int>();
        List<int> copyTile = new List<int>();
        List<int>[][] newTriangles = new List<int>[plans.Count][];   // [submesh][tile]
        for (int s = 0; s < plans.Count; s++)
        {
            if (!plans[s].isUdim) continue;
            UdimSubmeshPlan plan = plans[s];
            newTriangles[s] = new List<int>[plan.udims.Count];
            Dictionary<int, int> tileToSlot = new Dictionary<int, int>();
            for (int t = 0; t < plan.udims.Count; t++)
            {
                newTriangles[s][t] = new List<int>(plan.triangleCounts[t] * 3);
                tileToSlot[plan.udims[t]] = t;
            }
            int[] indices = oldSubmeshTriangles[s];
            for (int t = 0; t < plan.triangleCount; t++)
            {
                int tile = plan.triangleTile[t];
                List<int> bucket = newTriangles[s][tileToSlot[tile]];
                for (int c = 0; c < 3; c++)
                {
                    int vertex = indices[t * 3 + c];
                    if (vertexTile[vertex] == -1) vertexTile[vertex] = tile;
                    if (vertexTile[vertex] == tile) { bucket.Add(vertex); continue; }
                    // The tile goes in the low 16 bits and the vertex index in the bits above it.
                    // Vertex 5 in tile 1002 gives the key 5 * 65536 + 1002.
                    long   key    = ((long)vertex << 16) | ((long)tile & 0xffff);     // vertex in the top bits, tile in the low 16
                    if (!copies.TryGetValue(key, out int copyIndex))
                    {
                        // Copies are appended after the original vertices in order of first use,
                        // so copy k has index originalCount + k.
                        copyIndex = originalCount + copySource.Count;
                        copies[key] = copyIndex;
                        copySource.Add(vertex);
                        copyTile.Add(tile);
                    }
                    bucket.Add(copyIndex);
                }
            }
        }
        duplicatedVertices = copySource.Count;

        if (copySource.Count > 0)
            UdimVertexDuplicator.AppendCopies(mesh, copySource);

        // every vertex of a tile past 1001 moves by its tile's offset, so each tile's UVs lie in 0..1
        int channels = mesh.HasVertexAttribute(VertexAttribute.TexCoord0) ? mesh.GetVertexAttributeDimension(VertexAttribute.TexCoord0) : 2;
        List<Vector4> uvs = new List<Vector4>();
        mesh.GetUVs(0, uvs);
        for (int i = 0; i < uvs.Count; i++)
        {
            // Copies take their tile from copyTile, and originals from vertexTile. A vertex that
            // nothing uses is still -1, so it is not moved.
            int tile = i < originalCount ? vertexTile[i] : copyTile[i - originalCount];
            if (tile > 1001)
            {
                Vector4 uv = uvs[i];
                uv.x -= UdimTileMath.TileU(tile);
                uv.y -= UdimTileMath.TileV(tile);
                uvs[i] = uv;
            }
        }
        // The UVs are written back with the original channel count, so 3- or 4-component UV0 data
        // keeps its width.
        UdimVertexDuplicator.SetUvs(mesh, 0, uvs, channels);

        // past 65535 vertices the mesh needs 32-bit indices
        if (mesh.vertexCount > 65535) mesh.indexFormat = IndexFormat.UInt32;
        int total = 0;
        for (int s = 0; s < plans.Count; s++) total += plans[s].NewSubmeshCount();
        mesh.subMeshCount = total;
        int submesh = 0;
        for (int s = 0; s < plans.Count; s++)
        {
            UdimSubmeshPlan plan = plans[s];
            plan.firstNewSubmesh = submesh;
            // A submesh that is not split keeps its own topology and indices and takes a single
            // slot.
            if (!plan.isUdim) { mesh.SetIndices(oldSubmeshTriangles[s], oldTopology[s], submesh, false); submesh++; continue; }
            plan.tilePolygonSizes = plan.polygonSizes != null ? TileSizes(plan) : null;
            for (int tile = 0; tile < plan.udims.Count; tile++)
            {
                // The last argument is false, so bounds are not recalculated for each submesh;
                // RecalculateBounds runs once at the end.
                mesh.SetIndices(newTriangles[s][tile].ToArray(), MeshTopology.Triangles, submesh, false);
                submesh++;
            }
        }
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>The plan's N-gons regrouped one list per tile submesh (triangles of a polygon share a tile, by what Analyze made).</summary>
    static List<int[]> TileSizes(UdimSubmeshPlan plan)
    {
        List<int>[] tileSizes = new List<int>[plan.udims.Count];
        Dictionary<int, int> tileSlot = new Dictionary<int, int>();
        for (int t = 0; t < plan.udims.Count; t++) { tileSizes[t] = new List<int>(); tileSlot[plan.udims[t]] = t; }
        int next = 0;
        for (int p = 0; p < plan.polygonSizes.Length; p++)
        {
            // The tile of a polygon is read from its first triangle; Analyze gave all the
            // triangles of a polygon the same tile.
            tileSizes[tileSlot[plan.triangleTile[next]]].Add(plan.polygonSizes[p]);
            next += plan.polygonSizes[p] - 2;
        }
        List<int[]> result = new List<int[]>();
        for (int t = 0; t < tileSizes.Length; t++) result.Add(tileSizes[t].ToArray());
        return result;
    }
}
