/*
 * Supplies one tangent per vertex with the handedness sign in w. When the mesh has no full tangent
 * set, each triangle's UV-space tangent and bitangent directions are added onto its three corners.
 * Each summed tangent is then made perpendicular to the vertex normal, and w is set by which side
 * of the normal-tangent plane the bitangent sum falls on.
 */
using UnityEngine;

namespace JalnoNor.Gltf
{
    /// <summary>
    /// Tangents for glTF export: the mesh's own when it has a full set, else computed from the UVs
    /// (per-triangle UV derivatives summed per vertex), else null.
    /// </summary>
    public static class GlbTangentSource
    {
        public static Vector4[] Read(Mesh mesh)
        {
            if (mesh == null) return null;
            Vector3[] v = mesh.vertices;
            Vector4[] own = mesh.tangents;
            // A tangent array whose length differs from the vertex array, or an empty mesh, falls
            // through to computing.
            if (own != null && own.Length == v.Length && v.Length > 0) return own;

            Vector3[] n = mesh.normals;
            Vector2[] uv = mesh.uv;
            int[] tris = mesh.triangles;
            // Normals and the first UV set must cover every vertex; otherwise the mesh gets no
            // tangents at all.
            if (n == null || uv == null || n.Length != v.Length || uv.Length != v.Length || tris == null) return null;

            Vector3[] tan = new Vector3[v.Length];
            Vector3[] bit = new Vector3[v.Length];
            // The t + 2 bound ignores a trailing incomplete triangle.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                Vector3 e1 = v[b] - v[a], e2 = v[c] - v[a];
                Vector2 d1 = uv[b] - uv[a], d2 = uv[c] - uv[a];
                float det = d1.x * d2.y - d2.x * d1.y;
                // Triangles with zero area in UV space add nothing.
                if (Mathf.Abs(det) < 1e-12f) continue;
                float r = 1f / det;
                Vector3 sdir = (e1 * d2.y - e2 * d1.y) * r;
                Vector3 tdir = (e2 * d1.x - e1 * d2.x) * r;
                tan[a] += sdir; tan[b] += sdir; tan[c] += sdir;
                bit[a] += tdir; bit[b] += tdir; bit[c] += tdir;
            }

            Vector4[] result = new Vector4[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 nn = n[i];
                Vector3 t = tan[i] - nn * Vector3.Dot(nn, tan[i]);
                // A vertex that no usable triangle touched, or whose sum lies along its normal,
                // gets some unit vector perpendicular to the normal instead.
                t = t.sqrMagnitude > 1e-12f ? t.normalized : Perpendicular(nn);
                float w = Vector3.Dot(Vector3.Cross(nn, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            return result;
        }

        /// <summary>A unit vector perpendicular to n, crossed with whichever axis is least parallel to it.</summary>
        public static Vector3 Perpendicular(Vector3 n)
        {
            // For n = (1,0,0) the right axis would be parallel, so up is used and the cross
            // product gives (0,0,-1).
            Vector3 axis = Mathf.Abs(n.x) < 0.9f ? Vector3.right : Vector3.up;
            Vector3 t = Vector3.Cross(axis, n);
            return t.sqrMagnitude > 1e-12f ? t.normalized : Vector3.forward;
        }
    }
}
