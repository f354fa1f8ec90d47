// Vertex, normal, uv and triangle lists of a built ornament mesh.

using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.Ornament
{
    public class OrnamentMeshData
    {
        public List<Vector3> vertices = new List<Vector3>();
        public List<Vector3> normals = new List<Vector3>();
        public List<Vector2> uv = new List<Vector2>();
        public List<int> triangles = new List<int>();

        public int Add(Vector3 position, Vector3 normal, Vector2 texcoord)
        {
            vertices.Add(position);
            normals.Add(normal);
            uv.Add(texcoord);
            return vertices.Count - 1;
        }

        public void Tri(int a, int b, int c)
        {
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }

        // Appends the grid's quads as two triangles each, wound to face along the grid's normals
        // (or against them, with the normals reversed, when flip is set). Quads collapsed at a pole are skipped.
        public void AddGrid(OrnamentGrid g, bool flip)
        {
            int b0 = vertices.Count;
            for (int i = 0; i < g.pos.Length; i++) Add(g.pos[i], flip ? -g.nrm[i] : g.nrm[i], g.uv[i]);
            for (int ring = 0; ring < g.K; ring++)
            {
                for (int s = 0; s < g.S; s++)
                {
                    int a = g.Index(ring, s), b = g.Index(ring, s + 1), c = g.Index(ring + 1, s + 1), d = g.Index(ring + 1, s);
                    Vector3 facing = g.nrm[a] + g.nrm[b] + g.nrm[c] + g.nrm[d];
                    if (flip) facing = -facing;
                    bool keepOrder = Vector3.Dot(Vector3.Cross(g.pos[b] - g.pos[a], g.pos[c] - g.pos[a])
                                                 + Vector3.Cross(g.pos[c] - g.pos[a], g.pos[d] - g.pos[a]), facing) >= 0f;
                    if (!g.IsPole(ring)) AddTri(b0 + a, b0 + b, b0 + c, keepOrder);
                    if (!g.IsPole(ring + 1)) AddTri(b0 + a, b0 + c, b0 + d, keepOrder);
                }
            }
        }

        private void AddTri(int a, int b, int c, bool keepOrder)
        {
            if (keepOrder) Tri(a, b, c);
            else Tri(a, c, b);
        }
    }
}
