using System.Collections.Generic;
using UnityEngine;
using JalnoNor.PBR;

namespace JalnoNor.Gltf
{
    /// <summary>
    /// Pulls the geometry of one submesh out of a Unity mesh and converts it from Unity's left-handed convention into glTF's right-handed one.
    ///
    /// X is negated, the winding is reversed where the transform requires it, and V is flipped. Only the vertices that the selected
    /// submesh references are emitted, each of them once.
    /// </summary>
    public static class GlbMeshEncoder
    {
        /// <summary>
        /// The three-argument overload leaves tangents out, so a caller that needs them for normal
        /// maps must use the four-argument one.
        /// </summary>
        public static GlbEncodedMesh Encode(Mesh mesh, int submeshIndex, Matrix4x4 toRootLocal)
        {
            return Encode(mesh, submeshIndex, toRootLocal, false);
        }

        public static GlbEncodedMesh Encode(Mesh mesh, int submeshIndex, Matrix4x4 toRootLocal, bool withTangents)
        {
            if (mesh == null) return null;

            Vector3[] srcPositions = mesh.vertices;
            if (srcPositions == null || srcPositions.Length == 0) return null;

            int[] triangles = ReadTriangles(mesh, submeshIndex);
            if (triangles == null || triangles.Length < 3) return null;

            Vector3[] srcNormals = mesh.normals;
            Vector2[] srcUVs = mesh.uv;
            bool hasNormals = srcNormals != null && srcNormals.Length == srcPositions.Length;
            bool hasUVs = srcUVs != null && srcUVs.Length == srcPositions.Length;
            // Tangents are only read when normals exist, because each tangent is projected against
            // its normal. Any array whose length does not match the vertex count is treated as
            // absent.
            Vector4[] srcTangents = (withTangents && hasNormals) ? GlbTangentSource.Read(mesh) : null;
            bool hasTangents = srcTangents != null && srcTangents.Length == srcPositions.Length;

            // Negating X is itself a mirror, so a transform that keeps handedness (determinant
            // zero or above) needs its winding reversed to keep the front faces facing out after
            // export. A transform that already mirrors has its second mirror cancelled by the X
            // flip.
            bool reverseWinding = toRootLocal.determinant >= 0f;
            // Normals go through the inverse-transpose so they stay perpendicular under non-uniform scale.
            Matrix4x4 normalMatrix = toRootLocal.inverse.transpose;

            // Re-indexed: every vertex of this mesh that is referenced by this submesh gets its own slot, once.
            Dictionary<int, int> remap = new Dictionary<int, int>(srcPositions.Length);
            List<float> positions = new List<float>(srcPositions.Length * 3);
            List<float> normals = hasNormals ? new List<float>(srcPositions.Length * 3) : null;
            List<float> uvs = hasUVs ? new List<float>(srcPositions.Length * 2) : null;
            List<float> tangents = hasTangents ? new List<float>(srcPositions.Length * 4) : null;
            List<int> sourceIndices = new List<int>(srcPositions.Length);
            uint[] indices = new uint[triangles.Length];

            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            int nextIndex = 0;

            // Returns the output slot for a source vertex, writing it only on first use. Vertices
            // that the submesh never references are never emitted, so the output can be shorter
            // than the source.
            int Emit(int src)
            {
                if (remap.TryGetValue(src, out int existing)) return existing;

                // Left-handed (Unity) -> right-handed (glTF): negate X after the transform into root space.
                Vector3 w = toRootLocal.MultiplyPoint3x4(srcPositions[src]);
                float x = -w.x, y = w.y, z = w.z;
                positions.Add(x);
                positions.Add(y);
                positions.Add(z);

                // The bounds are taken from the converted coordinates, because glTF requires the
                // position accessor min and max to match the written data.
                if (x < minX) minX = x; if (x > maxX) maxX = x;
                if (y < minY) minY = y; if (y > maxY) maxY = y;
                if (z < minZ) minZ = z; if (z > maxZ) maxZ = z;

                if (normals != null)
                {
                    Vector3 n = normalMatrix.MultiplyVector(srcNormals[src]); // a direction, not a point
                    float sq = n.sqrMagnitude;
                    // A zero-length normal, such as one collapsed by a degenerate transform, is
                    // replaced with +Y rather than normalized into NaNs.
                    n = sq > 1e-12f ? n.normalized : new Vector3(0f, 1f, 0f);
                    normals.Add(-n.x);
                    normals.Add(n.y);
                    normals.Add(n.z);

                    if (tangents != null)
                    {
                        // w carries the handedness (glTF tangent_w = ±1).
                        // The tangent is re-projected against the final normal first, so the basis stays orthonormal after the transform.
                        Vector4 st = srcTangents[src];
                        Vector3 t = toRootLocal.MultiplyVector(new Vector3(st.x, st.y, st.z));
                        // This is one Gram-Schmidt step. Removing the part of the tangent along
                        // the normal keeps the two perpendicular under non-uniform scale.
                        t -= n * Vector3.Dot(n, t);
                        float tsq = t.sqrMagnitude;
                        t = tsq > 1e-12f
                            ? t.normalized
                            : GlbTangentSource.Perpendicular(n);

                        // Any non-negative source w counts as +1, so a w of 0 still produces a
                        // valid glTF ±1.
                        float w4 = st.w < 0f ? -1f : 1f;
                        // The X mirror already flips the basis. When winding is reversed as well,
                        // the bitangent sign has to flip to keep normal-map shading consistent.
                        if (reverseWinding) w4 = -w4;

                        tangents.Add(-t.x);
                        tangents.Add(t.y);
                        tangents.Add(t.z);
                        tangents.Add(w4);
                    }
                }

                if (uvs != null)
                {
                    Vector2 uv = srcUVs[src];
                    uvs.Add(uv.x);
                    // glTF puts the UV origin at the top left and Unity puts it at the bottom
                    // left. For example, v = 0.25 becomes 0.75.
                    uvs.Add(1f - uv.y);
                }

                sourceIndices.Add(src);
                int dst = nextIndex++;
                remap[src] = dst;
                return dst;
            }

            // The t + 2 bound ignores a trailing partial triangle, while indices keeps its full
            // length.
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int ia = triangles[t];
                int ib = triangles[t + 1];
                int ic = triangles[t + 2];
                int i0 = ia;
                int i1 = reverseWinding ? ic : ib;
                int i2 = reverseWinding ? ib : ic;
                // The first index stays in place and the other two swap, which reverses the order
                // without rotating the triangle. For example, (a, b, c) becomes (a, c, b).
                indices[t] = (uint)Emit(i0);
                indices[t + 1] = (uint)Emit(i1);
                indices[t + 2] = (uint)Emit(i2);
            }

            GlbEncodedMesh result = new GlbEncodedMesh
            {
                positions = positions.ToArray(),
                normals = normals != null ? normals.ToArray() : null,
                uvs = uvs != null ? uvs.ToArray() : null,
                tangents = tangents != null ? tangents.ToArray() : null,
                indices = indices,
                vertexCount = nextIndex,
                sourceIndices = sourceIndices.ToArray(),
            };
            result.minPosition[0] = minX;
            result.minPosition[1] = minY;
            result.minPosition[2] = minZ;
            result.maxPosition[0] = maxX;
            result.maxPosition[1] = maxY;
            result.maxPosition[2] = maxZ;
            return result;
        }

        private static int[] ReadTriangles(Mesh mesh, int submeshIndex)
        {
            // With a negative index or a single submesh, the whole mesh's triangles are used. An
            // index past the last submesh yields null, and Encode then reports null.
            if (submeshIndex < 0 || mesh.subMeshCount <= 1)
                return mesh.triangles;
            if (submeshIndex >= mesh.subMeshCount)
                return null;
            return mesh.GetTriangles(submeshIndex);
        }
    }
}
