// The photo mesh's relief face alone (no walls or back), at a given depth scale.
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Copies the front mesh with every z multiplied by depthScale; normals are scaled the
    /// inverse way (x and y by depthScale before renormalising) so they stay true to the
    /// stretched surface. Returns null for a mesh without vertices or triangles.
    /// </summary>
    public static class PhotoMeshFaceGeometry
    {
        public static Mesh Build(Mesh front, float depthScale)
        {
            if (front == null) return null;
            Vector3[] src = front.vertices;
            int[] tris = front.triangles;
            if (src == null || src.Length == 0 || tris == null || tris.Length < 3) return null;
            Vector2[] uv = front.uv;
            Vector3[] srcN = front.normals;
            bool haveN = srcN != null && srcN.Length == src.Length;
            float ds = Mathf.Max(1e-6f, depthScale);

            Vector3[] v = new Vector3[src.Length];
            Vector3[] n = new Vector3[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                Vector3 p = src[i];
                p.z *= depthScale;
                v[i] = p;
                Vector3 fn = haveN ? srcN[i] : Vector3.forward;
                n[i] = new Vector3(fn.x * ds, fn.y * ds, fn.z).normalized;
            }

            Mesh m = new Mesh();
            m.name = "PhotoMeshFace";
            if (src.Length > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.vertices = v;
            if (uv != null && uv.Length == src.Length) m.uv = uv;
            m.normals = n;
            m.triangles = (int[])tris.Clone();
            m.RecalculateBounds();
            return m;
        }
    }
}
