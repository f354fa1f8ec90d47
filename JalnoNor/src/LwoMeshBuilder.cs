/*
 * Turns one LwoLayer's points and polygons into a Unity Mesh with one submesh per surface that
 * ends up with triangles. Build first maps each polygon's surface tag to a surface index and picks
 * a UV map per surface. It then walks the polygons: each corner becomes a vertex keyed by point
 * index plus its UV after any flip, so a point whose corners carry different UVs is split and
 * identical corners are shared. Each polygon's outline edges go into a PolygonEdgeSet, and its
 * triangulation is appended to its surface's triangle list. Surfaces left without triangles are
 * then dropped from the names, face sizes and edge set together, so all of them stay aligned with
 * the submesh indices.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public static class LwoMeshBuilder
{
    private const string LogPrefix = "[LwoMeshBuilder]";

    public const string DefaultSurfaceName = "Default";

    /// <summary>
    /// Dictionary key for one polygon corner. Floats compare exactly, so two corners of the same
    /// point share a vertex only when u and v match bit for bit after flipV.
    /// </summary>
    private struct CornerKey : System.IEquatable<CornerKey>
    {
        public int point;

        public float u;

        public float v;

        public bool Equals(CornerKey other)
        {
            return point == other.point && u == other.u && v == other.v;
        }

        public override bool Equals(object obj)
        {
            return obj is CornerKey && Equals((CornerKey)obj);
        }

        public override int GetHashCode()
        {
            return ((point * 397) ^ u.GetHashCode()) * 397 ^ v.GetHashCode();
        }
    }

    public static Mesh Build(LwoDocument doc, LwoLayer layer, bool flipV, bool flipWinding,
        out List<string> surfaceNames)
    {
        // The shorter overloads forward to the full Build and discard the outputs they do not
        // expose.
        PolygonEdgeSet discarded;
        return Build(doc, layer, flipV, flipWinding, out surfaceNames, out discarded);
    }

    // Also hands back the real polygon edges, not the triangulation's diagonals.
    public static Mesh Build(LwoDocument doc, LwoLayer layer, bool flipV, bool flipWinding,
        out List<string> surfaceNames, out PolygonEdgeSet polygonEdges)
    {
        List<int[]> unusedFaceSizes;
        return Build(doc, layer, flipV, flipWinding, out surfaceNames, out polygonEdges, out unusedFaceSizes);
    }

    // faceSizes parallels the submesh lists: each packed face's original size, in the order submesh m's
    // triangles appear. The packed triangulation cannot tell a quad from the two triangles it became.
    public static Mesh Build(LwoDocument doc, LwoLayer layer, bool flipV, bool flipWinding,
        out List<string> surfaceNames, out PolygonEdgeSet polygonEdges, out List<int[]> faceSizes)
    {
        // The outputs are assigned before any early return, so a caller gets empty collections
        // rather than unassigned ones when null comes back.
        surfaceNames = new List<string>();

        polygonEdges = new PolygonEdgeSet();
        faceSizes = new List<int[]>();
        if (layer == null || layer.points.Count == 0 || layer.polygons.Count == 0)
        {
            return null;
        }

        // Surfaces are numbered in order of first appearance: polygons tagged "Skin", "Skin",
        // "Cloth" get indices 0, 0, 1. A negative or out-of-range tag falls to DefaultSurfaceName
        // and shares an index with a tag literally named that.
        Dictionary<string, int> surfaceIndex = new Dictionary<string, int>();
        int[] polygonSurface = new int[layer.polygons.Count];
        for (int p = 0; p < layer.polygons.Count; p++)
        {
            int tag = layer.polygonSurfaceTag[p];
            string name = tag >= 0 && tag < doc.tags.Count ? doc.tags[tag] : DefaultSurfaceName;
            int index;
            if (!surfaceIndex.TryGetValue(name, out index))
            {
                index = surfaceNames.Count;
                surfaceIndex.Add(name, index);
                surfaceNames.Add(name);
            }

            polygonSurface[p] = index;
        }

        // Each surface uses its named UV map when the layer has one by that name, otherwise the
        // layer's first UV map, which may be null.
        LwoUvMap[] surfaceUv = new LwoUvMap[surfaceNames.Count];
        for (int s = 0; s < surfaceNames.Count; s++)
        {
            LwoUvMap uv = null;
            LwoSurface surface = doc.FindSurface(surfaceNames[s]);
            if (surface != null && !string.IsNullOrEmpty(surface.uvMapName))
            {
                uv = layer.FindUvMap(surface.uvMapName);
            }

            if (uv == null)
            {
                uv = layer.FirstUvMap();
            }

            surfaceUv[s] = uv;
            // Apart from mode 5, any non-negative projection mode only logs a warning; the UVs
            // still come from the map chosen above.
            if (surface != null && surface.projectionMode >= 0 && surface.projectionMode != 5)
            {
                Debug.LogWarning(LogPrefix + " Surface '" + surfaceNames[s] +
                                 "' uses a non-UV projection (mode " + surface.projectionMode +
                                 "); its texture is applied through the UV map instead.");
            }
        }

        List<Vector3> vertices = new List<Vector3>(layer.points.Count);
        List<Vector2> uvs = new List<Vector2>(layer.points.Count);
        Dictionary<CornerKey, int> cornerIndex = new Dictionary<CornerKey, int>(layer.points.Count);
        // Both arrays are indexed by surface index until the compaction after the polygon loop.
        List<int>[] submeshTriangles = new List<int>[surfaceNames.Count];
        List<int>[] perPolygonOffsets = new List<int>[surfaceNames.Count];
        for (int s = 0; s < surfaceNames.Count; s++)
        {
            submeshTriangles[s] = new List<int>();
            perPolygonOffsets[s] = new List<int>();
        }

        polygonEdges.EnsureSubmeshCount(surfaceNames.Count);
        // The UV channel is written only if at least one corner found a UV.
        bool haveUv = false;
        List<int> triScratch = new List<int>(16);
        for (int p = 0; p < layer.polygons.Count; p++)
        {
            int[] poly = layer.polygons[p];
            // Polygons with fewer than three points, or with any point index outside the layer,
            // are skipped whole: no vertices, edges, face size or triangles.
            if (poly.Length < 3)
            {
                continue;
            }

            bool indicesOk = true;
            for (int i = 0; i < poly.Length; i++)
            {
                if (poly[i] < 0 || poly[i] >= layer.points.Count)
                {
                    indicesOk = false;
                    break;
                }
            }

            if (!indicesOk)
            {
                continue;
            }

            LwoUvMap uvMap = surfaceUv[polygonSurface[p]];
            int[] corners = new int[poly.Length];
            for (int i = 0; i < poly.Length; i++)
            {
                // Needed when uvMap is null, since the short-circuit then skips TryGetCorner.
                Vector2 uv = Vector2.zero;
                if (uvMap != null && uvMap.TryGetCorner(poly[i], p, out uv))
                {
                    haveUv = true;
                }

                // The flip is applied before the key is built, so sharing is decided on the
                // flipped value.
                if (flipV)
                {
                    uv.y = 1f - uv.y;
                }

                CornerKey key;
                key.point = poly[i];
                key.u = uv.x;
                key.v = uv.y;
                int vertex;
                if (!cornerIndex.TryGetValue(key, out vertex))
                {
                    vertex = vertices.Count;
                    cornerIndex.Add(key, vertex);
                    // The layer pivot shifts the mesh. The morph maps key on these positions, so they
                    // must be the same shifted ones the maps were read against.
                    vertices.Add(layer.points[poly[i]] + layer.pivot);
                    uvs.Add(uv);
                }

                corners[i] = vertex;
            }

            // Edges join consecutive corners and wrap around: corners a, b, c, d give ab, bc, cd,
            // da. They use vertex indices, so they follow any UV split.
            polygonEdges.CountPolygon(poly.Length);
            for (int i = 0; i < corners.Length; i++)
            {
                polygonEdges.AddEdge(polygonSurface[p], corners[i], corners[(i + 1) % corners.Length]);
            }

            triScratch.Clear();
            Triangulate(layer, poly, triScratch);
            List<int> tris = submeshTriangles[polygonSurface[p]];
            // An n-corner polygon triangulates to n - 2 triangles, so the size is recovered as
            // triangles + 2: a quad gives 6 indices, 2 triangles, size 4. A polygon yielding no
            // triangles records no size.
            int packedPairs = triScratch.Count / 3;
            if (packedPairs > 0)
            {
                perPolygonOffsets[polygonSurface[p]].Add(packedPairs + 2);
            }

            for (int t = 0; t + 2 < triScratch.Count; t += 3)
            {
                // Swapping the second and third index reverses the triangle's facing.
                if (flipWinding)
                {
                    tris.Add(corners[triScratch[t]]);
                    tris.Add(corners[triScratch[t + 2]]);
                    tris.Add(corners[triScratch[t + 1]]);
                }
                else
                {
                    tris.Add(corners[triScratch[t]]);
                    tris.Add(corners[triScratch[t + 1]]);
                    tris.Add(corners[triScratch[t + 2]]);
                }
            }
        }

        int totalTriangles = 0;
        for (int s = 0; s < submeshTriangles.Length; s++)
        {
            totalTriangles += submeshTriangles[s].Count;
        }

        // With nothing to draw, null is returned even though surfaceNames may already be filled.
        if (totalTriangles == 0)
        {
            return null;
        }

        Mesh mesh = new Mesh();
        // Past 65535 vertices the default 16-bit indices cannot address them all.
        if (vertices.Count > 65535)
        {
            mesh.indexFormat = IndexFormat.UInt32;
        }

        mesh.SetVertices(vertices);
        if (haveUv)
        {
            mesh.SetUVs(0, uvs);
        }

        // keptSurface maps each new submesh index to its old surface index; Compact uses it to
        // renumber the edge set the same way.
        List<string> kept = new List<string>();
        List<List<int>> submeshLists = new List<List<int>>();
        List<int> keptSurface = new List<int>();
        for (int s = 0; s < submeshTriangles.Length; s++)
        {
            if (submeshTriangles[s].Count == 0)
            {
                continue;
            }

            kept.Add(surfaceNames[s]);
            submeshLists.Add(submeshTriangles[s]);
            faceSizes.Add(perPolygonOffsets[s].ToArray());
            keptSurface.Add(s);
        }

        surfaceNames.Clear();
        surfaceNames.AddRange(kept);

        polygonEdges.Compact(keptSurface);
        mesh.subMeshCount = submeshLists.Count;
        for (int s = 0; s < submeshLists.Count; s++)
        {
            // Bounds are skipped per submesh here and computed once below.
            mesh.SetTriangles(submeshLists[s], s, false);
        }

        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // Passing false keeps the mesh data readable on the CPU after upload.
        mesh.UploadMeshData(false);
        return mesh;
    }

    /// <summary>
    /// Writes positions within the polygon, not point indices. A quad is always split along the 0-2
    /// diagonal, with no convexity check; five or more corners go to the ear clip.
    /// </summary>
    private static void Triangulate(LwoLayer layer, int[] poly, List<int> result)
    {
        int count = poly.Length;
        if (count == 3)
        {
            result.Add(0);
            result.Add(1);
            result.Add(2);
            return;
        }

        if (count == 4)
        {
            result.Add(0);
            result.Add(1);
            result.Add(2);
            result.Add(0);
            result.Add(2);
            result.Add(3);
            return;
        }

        EarClip(layer, poly, result);
    }

    // Newell's method for the plane normal (robust for non-planar and reflex polygons), then a projected
    // ear clip. Indices produced are positions within the polygon, 0..count-1.
    private static void EarClip(LwoLayer layer, int[] poly, List<int> result)
    {
        int count = poly.Length;
        Vector3 normal = Vector3.zero;
        for (int i = 0; i < count; i++)
        {
            Vector3 a = layer.points[poly[i]];
            Vector3 b = layer.points[poly[(i + 1) % count]];
            normal.x += (a.y - b.y) * (a.z + b.z);
            normal.y += (a.z - b.z) * (a.x + b.x);
            normal.z += (a.x - b.x) * (a.y + b.y);
        }

        // The axis where the normal is largest is dropped: a normal of (0, 0, 5) projects onto x
        // and y.
        float nx = Mathf.Abs(normal.x);
        float ny = Mathf.Abs(normal.y);
        float nz = Mathf.Abs(normal.z);
        Vector2[] flat = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            Vector3 q = layer.points[poly[i]];
            if (nx >= ny && nx >= nz)
            {
                flat[i] = new Vector2(q.y, q.z);
            }
            else if (ny >= nz)
            {
                flat[i] = new Vector2(q.z, q.x);
            }
            else
            {
                flat[i] = new Vector2(q.x, q.y);
            }
        }

        // Twice the signed area of the projected outline; sense records its winding so the
        // convexity and containment tests work for either orientation.
        float area = 0f;
        for (int i = 0; i < count; i++)
        {
            Vector2 a = flat[i];
            Vector2 b = flat[(i + 1) % count];
            area += a.x * b.y - b.x * a.y;
        }

        float sense = area >= 0f ? 1f : -1f;
        // A near-zero area leaves no usable orientation, so a plain fan from position 0 is used.
        if (Mathf.Abs(area) < 1e-12f)
        {
            FanFallback(count, 0, null, result);
            return;
        }

        List<int> ring = new List<int>(count);
        for (int i = 0; i < count; i++)
        {
            ring.Add(i);
        }

        int guard = 0;
        // The guard caps the number of passes at count * count + 1 in case no progress is made.
        while (ring.Count > 3 && guard++ <= count * count)
        {
            bool cut = false;
            for (int i = 0; i < ring.Count; i++)
            {
                int prev = ring[(i + ring.Count - 1) % ring.Count];
                int cur = ring[i];
                int next = ring[(i + 1) % ring.Count];
                Vector2 a = flat[prev];
                Vector2 b = flat[cur];
                Vector2 c = flat[next];
                // Reflex and collinear corners are not ears.
                if (Cross(a, b, c) * sense <= 1e-12f)
                {
                    continue;
                }

                bool blocked = false;
                // Any other remaining vertex inside or on the candidate triangle blocks it.
                for (int j = 0; j < ring.Count; j++)
                {
                    int vertex = ring[j];
                    if (vertex == prev || vertex == cur || vertex == next)
                    {
                        continue;
                    }

                    if (PointInTriangle(flat[vertex], a, b, c, sense))
                    {
                        blocked = true;
                        break;
                    }
                }

                if (blocked)
                {
                    continue;
                }

                result.Add(prev);
                result.Add(cur);
                result.Add(next);
                // After removing an ear the scan restarts from the first ring entry.
                ring.RemoveAt(i);
                cut = true;
                break;
            }

            // With no ear left, the remaining ring is fanned from its first entry.
            if (!cut)
            {
                FanFallback(ring.Count, 0, ring, result);
                return;
            }
        }

        // If the guard ends the loop with more than three entries left, nothing more is added.
        if (ring.Count == 3)
        {
            result.Add(ring[0]);
            result.Add(ring[1]);
            result.Add(ring[2]);
        }
    }

    /// <summary>
    /// With a null ring, positions are emitted directly: count 5 gives (0,1,2), (0,2,3), (0,3,4).
    /// With a ring, the same positions are looked up in it.
    /// </summary>
    private static void FanFallback(int count, int start, List<int> ring, List<int> result)
    {
        for (int i = 1; i + 1 < count; i++)
        {
            result.Add(ring == null ? start : ring[start]);
            result.Add(ring == null ? i : ring[i]);
            result.Add(ring == null ? i + 1 : ring[i + 1]);
        }
    }

    /// <summary>
    /// Twice the signed area of triangle abc; positive when a, b, c turn counterclockwise in the
    /// projected plane.
    /// </summary>
    private static float Cross(Vector2 a, Vector2 b, Vector2 c)
    {
        return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
    }

    /// <summary>
    /// All three edge tests, scaled by sense, must be non-negative, so points on an edge or corner
    /// count as inside.
    /// </summary>
    private static bool PointInTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c, float sense)
    {
        float d1 = Cross(a, b, p) * sense;
        float d2 = Cross(b, c, p) * sense;
        float d3 = Cross(c, a, p) * sense;
        return d1 >= 0f && d2 >= 0f && d3 >= 0f;
    }
}
