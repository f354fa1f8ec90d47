using UnityEngine;

/// <summary>
/// Maps every captured triangle of a mesh to a polygon number that is unique across all
/// submeshes. The source polygon sizes are used first. When they are missing, the
/// triangle pairer can be used as a fallback. Returns null when no submesh could be
/// grouped into polygons.
/// </summary>
public static class UVGlobalPolygonMap
{
    public static int[] Build(MeshAdjacency adj, GameObject rendererObject, Mesh mesh, bool usePairerFallback)
    {
        if (adj == null || adj.triangleCount <= 0) return null;
        if (adj.capturedSubmeshStart == null || adj.capturedSubmeshCount == null) return null;

        // Every triangle starts at -1; triangles outside all captured submeshes keep it.
        int[] polygonOf = new int[adj.triangleCount];
        for (int i = 0; i < polygonOf.Length; i++) polygonOf[i] = -1;

        int submeshCount = adj.capturedSubmeshStart.Length;
        int nextPolygon = 0;
        bool anyGrouped = false;
        for (int s = 0; s < submeshCount; s++)
        {
            // Submesh start and count are index counts, three per triangle.
            int firstTriangle = adj.capturedSubmeshStart[s] / 3;
            int triangleCount = adj.capturedSubmeshCount[s] / 3;
            if (triangleCount <= 0) continue;

            int[] local = null;
            int[] sizes = rendererObject != null && mesh != null
                ? SourcePolygons.SizesUnder(rendererObject, mesh, s) : null;
            if (sizes != null) local = UVPolygonMap.FromSizes(sizes, triangleCount);

            if (local == null && usePairerFallback)
            {
                // The pairer gets a copy of just this submesh's indices, so its triangle numbers
                // are local.
                int[] triangles = new int[triangleCount * 3];
                for (int i = 0; i < triangles.Length; i++)
                    triangles[i] = adj.triangles[adj.capturedSubmeshStart[s] + i];
                int pairCount;
                int[] paired = UVTrianglePairer.Pair(adj.vertices, triangles, out pairCount);
                if (paired != null && pairCount > 0) local = paired;
            }

            if (local == null)
            {
                // every triangle is its own polygon
                for (int t = 0; t < triangleCount; t++) polygonOf[firstTriangle + t] = nextPolygon + t;
                nextPolygon += triangleCount;
            }
            else
            {
                anyGrouped = true;
                int highest = -1;
                for (int t = 0; t < triangleCount; t++)
                {
                    int polygon = local[t];
                    // A triangle left without a polygon gets a number past all numbers seen so
                    // far, so it never joins another polygon.
                    if (polygon < 0) polygon = highest + 1 + t;
                    polygonOf[firstTriangle + t] = nextPolygon + polygon;
                    if (polygon > highest) highest = polygon;
                }
                // Reserving highest + 1 + triangleCount covers the largest number any ungrouped
                // triangle can get. Example: highest 4, 3 triangles gives 8 numbers.
                nextPolygon += highest + 1 + triangleCount;
            }
        }

        // When only the one-triangle-per-polygon path ran, null tells the caller no real grouping
        // exists.
        if (!anyGrouped) return null;
        return polygonOf;
    }
}
