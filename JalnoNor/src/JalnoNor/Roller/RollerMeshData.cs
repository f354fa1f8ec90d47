using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.Roller
{
    /// The shape of the reel, as a list of points and the groups that join them.
    public class RollerMeshData
    {
        public List<Vector3> vertices = new List<Vector3>();
        public List<Vector3> normals = new List<Vector3>();
        public List<Vector2> uv = new List<Vector2>();
        public List<int> triangles = new List<int>();

        /// <summary>
        /// The three lists grow together, so the index returned serves for all of them.
        /// </summary>
        public int Add(Vector3 p, Vector3 n, Vector2 u)
        {
            vertices.Add(p); normals.Add(n); uv.Add(u);
            return vertices.Count - 1;
        }

        /// Makes a flat bit and makes sure its normal points away from where the mesh is filled
        /// in, so it agrees with the shading.
        public void Tri(int a, int b, int c, Vector3 outward)
        {
            // The winding is read from the positions as they stand, so vertices must be added
            // before Tri is called.
            Vector3 n = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
            triangles.Add(a);
            // If the cross product faces away from outward, b and c are swapped to flip the
            // winding.
            if (Vector3.Dot(n, outward) < 0f) { triangles.Add(c); triangles.Add(b); }
            else { triangles.Add(b); triangles.Add(c); }
        }

        /// Six times the enclosed volume, for the maths check.
        public double SignedVolume6()
        {
            double v = 0;
            // Stepping by three reads whole triangles; a trailing partial triangle is skipped.
            for (int i = 0; i + 2 < triangles.Count; i += 3)
            {
                Vector3 p = vertices[triangles[i]];
                Vector3 q = vertices[triangles[i + 1]];
                Vector3 r = vertices[triangles[i + 2]];
                Vector3 c = Vector3.Cross(q - p, r - p);
                // Each term is p dotted with the cross product, done in double to hold precision
                // across many triangles; the sign follows the winding.
                v += (double)p.x * c.x + (double)p.y * c.y + (double)p.z * c.z;
            }
            return v;
        }
    }
}
