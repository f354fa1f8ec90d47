/*
 * Turns one object's mesh data from a parsed document into a Unity Mesh plus per-submesh
 * bookkeeping. Build first moves every point once into world space and Unity axes, then groups
 * face indices by material slot and walks each group in ascending slot order. For each face it
 * emits welded vertices, triangle indices and outline edge pairs. The vertex-welding dictionary is
 * shared by all groups. The result's submeshSlots, edges, faceSizes and the triangle arrays are
 * appended together, so one index addresses the same submesh in each.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Builds a Unity mesh from a Blender object's mesh: points are placed by the object's world
/// matrix and turned into Unity's axes, faces are triangulated (winding reversed for the axis
/// reflection), one submesh per material slot in use. Vertices are shared between smooth faces
/// with the same point and UV; flat faces get their own, so their edges stay sharp. The polygon
/// outlines and sizes of each submesh are kept for the painter.
/// </summary>
public static class BlendMeshBuilder
{
    public static BlendBuiltMesh Build(BlendDocument doc, BlendObjectData obj)
    {
        // Returns null instead of throwing when there is no object, no document or a mesh index
        // outside the document's list, so callers must handle a null result.
        if (doc == null || obj == null || obj.meshIndex < 0 || obj.meshIndex >= doc.meshes.Count) return null;
        BlendMeshData m = doc.meshes[obj.meshIndex];
        int faceCount = m.FaceCount;
        int points = m.PointCount;
        // A mesh with no faces or no points also yields null, so no empty Mesh is ever created.
        if (faceCount == 0 || points == 0) return null;

        Vector3[] world = new Vector3[points];
        // The matrix is read as 16 doubles with the translation in entries 12 to 14, so a point
        // (x,y,z) maps to x' = w[0]x + w[4]y + w[8]z + w[12], and likewise for y' and z'. A
        // missing matrix falls back to the identity.
        double[] w = obj.world ?? BlendObjectData.Identity();
        for (int p = 0; p < points; p++)
        {
            // Positions are a flat array of three floats per point, so point p starts at p*3.
            double x = m.positions[p * 3], y = m.positions[p * 3 + 1], z = m.positions[p * 3 + 2];
            world[p] = BlendAxis.ToUnity(
                w[0] * x + w[4] * y + w[8] * z + w[12],
                w[1] * x + w[5] * y + w[9] * z + w[13],
                w[2] * x + w[6] * y + w[10] * z + w[14]);
        }
        // A negative-determinant matrix mirrors the object, which flips its winding once more.
        double det = w[0] * (w[5] * w[10] - w[9] * w[6]) - w[4] * (w[1] * w[10] - w[9] * w[2]) + w[8] * (w[1] * w[6] - w[5] * w[2]);
        // The two reflections cancel each other. For example, if the axis conversion reflects and
        // det is -2, reverse is false and the original winding is kept. Only the upper-left 3x3 of
        // the matrix enters det.
        bool reverse = BlendAxis.Reflects != (det < 0);

        // Only the layer chosen by PaintUv supplies texture coordinates. Without one, every corner
        // gets (0,0) and no UV channel is written to the mesh.
        BlendUvLayer uvLayer = m.PaintUv();
        float[] uv = uvLayer != null ? uvLayer.uv : null;

        // Negative material indices and faces beyond the material array go to slot 0. For example,
        // faceMaterial {2,0,-1} gives slot 0 = faces {1,2} and slot 2 = face {0}, and the sorted
        // keys emit slot 0's submesh first.
        SortedDictionary<int, List<int>> facesBySlot = new SortedDictionary<int, List<int>>();
        for (int f = 0; f < faceCount; f++)
        {
            int slot = m.faceMaterial != null && f < m.faceMaterial.Length ? Mathf.Max(0, m.faceMaterial[f]) : 0;
            List<int> list;
            if (!facesBySlot.TryGetValue(slot, out list)) facesBySlot[slot] = list = new List<int>();
            list.Add(f);
        }

        BlendBuiltMesh built = new BlendBuiltMesh();
        List<Vector3> verts = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        // The dictionary is shared across slots, so a smooth corner with the same point and UV
        // reuses a vertex even when its faces belong to different submeshes.
        Dictionary<VertexKey, int> shared = new Dictionary<VertexKey, int>();
        List<int[]> submeshTris = new List<int[]>();
        List<int> local = new List<int>();
        // Maps corner c of the current face to its output vertex index. It is cleared and refilled
        // for every face.
        List<int> corner = new List<int>();
        foreach (KeyValuePair<int, List<int>> kv in facesBySlot)
        {
            List<int> tris = new List<int>();
            List<int> edges = new List<int>();
            List<int> sizes = new List<int>();
            foreach (int f in kv.Value)
            {
                // faceOffsets holds one more entry than there are faces, and face f's corners run
                // from start up to, but not including, end.
                int start = m.faceOffsets[f], end = m.faceOffsets[f + 1];
                int n = end - start;
                // Faces with fewer than three corners, or with offsets outside the corner array,
                // are skipped and are not counted in sourceFaces.
                if (n < 3 || start < 0 || end > m.cornerVerts.Length) continue;
                bool sharp = m.faceSharp != null && f < m.faceSharp.Length && m.faceSharp[f];
                corner.Clear();
                double[] pts = new double[n * 3];
                bool valid = true;
                for (int c = 0; c < n; c++)
                {
                    int l = start + c;
                    int p = m.cornerVerts[l];
                    if (p < 0 || p >= points)
                    {
                        valid = false;
                        break;
                    }
                    // UVs are stored per corner, two floats at l*2, not per point. A corner past
                    // the end of the UV array gets (0,0).
                    Vector2 t = uv != null && uv.Length >= (l + 1) * 2 ? new Vector2(uv[l * 2], uv[l * 2 + 1]) : Vector2.zero;
                    // Sharp faces put their own face index into the key, so no other face can
                    // share their vertices and each gets its own normals. Smooth faces use -1 and
                    // weld with any corner that has the same point and exactly the same UV. Two
                    // smooth quads sharing an edge with continuous UVs use 6 vertices; marked
                    // sharp, they use 8.
                    VertexKey key = new VertexKey(p, t, sharp ? f : -1);
                    int index;
                    if (!shared.TryGetValue(key, out index))
                    {
                        index = verts.Count;
                        verts.Add(world[p]);
                        uvs.Add(t);
                        shared.Add(key, index);
                    }
                    corner.Add(index);
                    // Triangulation is given the raw positions before the world matrix and axis
                    // change; only the index order it returns is used.
                    pts[c * 3] = m.positions[p * 3];
                    pts[c * 3 + 1] = m.positions[p * 3 + 1];
                    pts[c * 3 + 2] = m.positions[p * 3 + 2];
                }
                if (!valid) continue;
                local.Clear();
                // Triangulate fills local with triples of corner positions 0..n-1, which corner
                // then turns into mesh vertex indices.
                BlendPolygonTriangulator.Triangulate(pts, n, local);
                // The t + 2 bound drops any incomplete trailing triple.
                for (int t = 0; t + 2 < local.Count; t += 3)
                {
                    tris.Add(corner[local[t]]);
                    // Swapping the second and third index flips a triangle's facing, so local
                    // (0,1,2) becomes (corner[0], corner[2], corner[1]).
                    if (reverse)
                    {
                        tris.Add(corner[local[t + 2]]);
                        tris.Add(corner[local[t + 1]]);
                    }
                    else
                    {
                        tris.Add(corner[local[t + 1]]);
                        tris.Add(corner[local[t + 2]]);
                    }
                }
                // Edges are consecutive index pairs around the outline, including the closing one:
                // corners a,b,c,d add a-b, b-c, c-d, d-a.
                for (int c = 0; c < n; c++)
                {
                    edges.Add(corner[c]);
                    edges.Add(corner[(c + 1) % n]);
                }
                // sizes follows the same face order as edges, so outline pairs can be split back
                // into faces using these counts.
                sizes.Add(n);
                built.sourceFaces++;
                if (n == 4) built.quads++;
                else if (n > 4) built.ngons++;
            }
            // A slot whose faces were all skipped produces no submesh. submeshSlots is what maps a
            // submesh index back to its material slot.
            if (tris.Count == 0) continue;
            built.submeshSlots.Add(kv.Key);
            built.edges.Add(edges);
            built.faceSizes.Add(sizes.ToArray());
            submeshTris.Add(tris.ToArray());
        }
        if (submeshTris.Count == 0) return null;

        Mesh mesh = new Mesh();
        mesh.name = string.IsNullOrEmpty(m.name) ? obj.name : m.name;
        // 16-bit indices can address at most 65535 vertices, so larger meshes switch to 32-bit
        // before any vertices are set.
        if (verts.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(verts);
        if (uv != null) mesh.SetUVs(0, uvs);
        mesh.subMeshCount = submeshTris.Count;
        // false skips per-submesh bounds, which RecalculateBounds computes once afterwards.
        for (int s = 0; s < submeshTris.Count; s++) mesh.SetTriangles(submeshTris[s], s, false);
        mesh.RecalculateBounds();
        // Normals are averaged across triangles that share a vertex, which is why sharp faces
        // needed vertices of their own.
        mesh.RecalculateNormals();
        // Tangents are derived from UVs, so they are only computed when a UV layer was written.
        if (uv != null) mesh.RecalculateTangents();
        built.mesh = mesh;
        return built;
    }

    /// <summary>
    /// Identifies one output vertex by source point, exact UV floats and face index (or -1 for
    /// smooth faces). UVs differing by any rounding produce separate vertices.
    /// </summary>
    struct VertexKey : System.IEquatable<VertexKey>
    {
        readonly int point;
        readonly float u, v;
        readonly int face;

        public VertexKey(int point, Vector2 uv, int face)
        {
            this.point = point;
            u = uv.x;
            v = uv.y;
            this.face = face;
        }

        public bool Equals(VertexKey o)
        {
            return point == o.point && u == o.u && v == o.v && face == o.face;
        }

        public override bool Equals(object obj)
        {
            return obj is VertexKey && Equals((VertexKey)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((point * 397) ^ u.GetHashCode() * 31 ^ v.GetHashCode()) * 17 + face;
            }
        }
    }
}
