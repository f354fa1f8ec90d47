/*
 * Builds procedural meshes for gizmo-style visuals: an arrow, a wire box, oriented box segments,
 * scaled cubes and spheres, a torus and flat quads. Arrow, Torus, Quad and LineQuad fill vertex
 * and index lists by hand, while Cube and Sphere copy Unity's built-in primitive mesh from a
 * temporary GameObject and rescale its vertices. BoxBetween builds on Cube, and LineBox builds on
 * BoxBetween, merging twelve segments into one mesh. Nothing is cached, so each call allocates a
 * new Mesh that is handed to the caller.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GameViewEditor
{
    public static class GameViewPrimitives
    {
        /// <summary>
        /// Arrow pointing along +Z from the origin: a capped tube of radius shaftR from z = 0 to z
        /// = shaft, then a cone of base radius headR from z = shaft to a tip at shaft + head, so
        /// the defaults give a total length of 0.94.
        /// </summary>
        public static Mesh Arrow(float shaft = 0.72f, float shaftR = 0.018f, float head = 0.22f, float headR = 0.05f)
        {
            var m = new Mesh { name = "GVE_Arrow" };
            // Each ring has exactly seg vertices, plus one centre vertex when capped; the start
            // indices computed below depend on that count.
            const int seg = 10;
            var verts = new List<Vector3>();
            var tris = new List<int>();

            // Appends seg vertices evenly spaced on a circle at depth z; with cap it also adds a
            // centre vertex and a triangle fan that closes the circle.
            void Ring(float z, float r, bool cap)
            {
                int start = verts.Count;
                for (int i = 0; i < seg; i++)
                {
                    float a = i / (float)seg * Mathf.PI * 2f;
                    verts.Add(new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, z));
                }
                if (cap)
                {
                    int c = verts.Count;
                    verts.Add(new Vector3(0, 0, z));
                    for (int i = 0; i < seg; i++)
                    {
                        tris.Add(c);
                        tris.Add(start + i);
                        tris.Add(start + (i + 1) % seg);
                    }
                }
            }

            // Joins the rings starting at indices a and b with two triangles per segment; both
            // rings must have seg vertices in the same angular order, and the modulo wraps the
            // last segment back to the first.
            void Tube(int a, int b)
            {
                for (int i = 0; i < seg; i++)
                {
                    int ia = a + i, ii = a + (i + 1) % seg;
                    int ja = b + i, jj = b + (i + 1) % seg;
                    tris.Add(ia); tris.Add(ja); tris.Add(ii);
                    tris.Add(ii); tris.Add(ja); tris.Add(jj);
                }
            }

            Ring(0f, shaftR, true);
            // The first ring is capped, so it fills indices 0 to 9 plus its centre at 10, and the
            // second ring therefore starts at seg + 1 = 11.
            int sA = 0;
            Ring(shaft, shaftR, false);
            int sB = seg + 1;
            Tube(sA, sB);

            // The head base ring shares depth with the shaft end and is tubed to the near-zero
            // radius tip ring to form the cone's side.
            Ring(shaft, headR, false);
            // With seg = 10 the head base ring starts at 11 + 10 = 21 and the tip ring at 31,
            // followed by the tip centre at 41.
            int hA = sB + seg;
            Ring(shaft + head, 0.001f, true);
            Tube(hA, hA + seg);

            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            // Normals are averaged over shared vertices, so the shaft and cone sides shade
            // smoothly.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Unit wire cube built from twelve thin box edges with a square cross-section.</summary>
        public static Mesh LineBox(float thickness = 0.012f)
        {
            // Each edge is a separate box mesh already placed in cube space, which is why every
            // entry uses the identity transform.
            var combine = new List<CombineInstance>();
            void Edge(Vector3 a, Vector3 b)
            {
                var mesh = BoxBetween(a, b, thickness);
                combine.Add(new CombineInstance { mesh = mesh, transform = Matrix4x4.identity });
            }

            // The corner index encodes position in its bits: bit 0 set means +X, bit 1 +Y, bit 2
            // +Z; for example c[5] is (0.5, -0.5, 0.5).
            var c = new Vector3[]
            {
                new Vector3(-0.5f,-0.5f,-0.5f), new Vector3(0.5f,-0.5f,-0.5f),
                new Vector3(-0.5f, 0.5f,-0.5f), new Vector3(0.5f, 0.5f,-0.5f),
                new Vector3(-0.5f,-0.5f, 0.5f), new Vector3(0.5f,-0.5f, 0.5f),
                new Vector3(-0.5f, 0.5f, 0.5f), new Vector3(0.5f, 0.5f, 0.5f),
            };
            // These four pairs differ only in bit 0 and form the X-direction edges; the next row
            // differs in bit 1 (Y) and the last in bit 2 (Z).
            Edge(c[0], c[1]); Edge(c[2], c[3]); Edge(c[4], c[5]); Edge(c[6], c[7]);
            Edge(c[0], c[2]); Edge(c[1], c[3]); Edge(c[4], c[6]); Edge(c[5], c[7]);
            Edge(c[0], c[4]); Edge(c[1], c[5]); Edge(c[2], c[6]); Edge(c[3], c[7]);

            var m = new Mesh { name = "GVE_LineBox" };
            // Merges all twelve boxes into one submesh without applying the transforms.
            m.CombineMeshes(combine.ToArray(), true, false);
            // CombineMeshes copies the vertex data into m, so the temporary edge meshes can be
            // destroyed at once; DestroyImmediate also works outside play mode.
            foreach (var ci in combine) Object.DestroyImmediate(ci.mesh);
            return m;
        }

        /// <summary>Box spanning from a to b (Z = length) with a square cross-section of size r.</summary>
        public static Mesh BoxBetween(Vector3 a, Vector3 b, float r)
        {
            var m = new Mesh { name = "GVE_BoxSeg" };
            var d = b - a;
            float len = d.magnitude;
            // Clamping the length keeps the division and the box size finite when a and b
            // coincide.
            if (len < 1e-6f) len = 1e-6f;
            var center = (a + b) * 0.5f;
            var dir = d / len;
            // Rotation that maps the box's local +Z onto the segment direction.
            var rot = Quaternion.FromToRotation(Vector3.forward, dir);
            // The box is centred on the origin with its length along Z, so rotating and then
            // adding center puts its end faces at a and b; for a = (0,0,0) and b = (0,2,0), len is
            // 2, center is (0,1,0) and +Z turns to +Y, giving ends at y = 0 and y = 2.
            var cube = Cube(r, r, len);
            var verts = cube.vertices;
            for (int i = 0; i < verts.Length; i++)
                verts[i] = rot * verts[i] + center;
            cube.vertices = verts;
            cube.RecalculateBounds();
            cube.RecalculateNormals();
            return cube;
        }

        /// <summary>
        /// Scales Unity's built-in cube (side 1, centred on the origin) to x by y by z.
        /// </summary>
        public static Mesh Cube(float x, float y, float z)
        {
            // The temporary GameObject exists only to reach the built-in mesh and is destroyed
            // before returning.
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Instantiate gives a private copy, so rewriting vertices leaves the shared built-in
            // mesh untouched.
            var m = Object.Instantiate(go.GetComponent<MeshFilter>().sharedMesh);
            m.name = "GVE_Cube";
            var v = m.vertices;
            for (int i = 0; i < v.Length; i++) v[i] = new Vector3(v[i].x * x, v[i].y * y, v[i].z * z);
            // Normals are not recalculated because scaling each axis separately leaves the cube's
            // axis-aligned face normals unchanged.
            m.vertices = v;
            m.RecalculateBounds();
            Object.DestroyImmediate(go);
            return m;
        }

        public static Mesh Sphere(float radius, int lon = 16, int lat = 10)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var m = Object.Instantiate(go.GetComponent<MeshFilter>().sharedMesh);
            m.name = "GVE_Sphere";
            var v = m.vertices;
            // The built-in sphere's vertices lie at radius 0.5, so normalizing and scaling puts
            // each exactly at radius, and its radial normals stay valid.
            for (int i = 0; i < v.Length; i++) v[i] = v[i].normalized * radius;
            m.vertices = v;
            m.RecalculateBounds();
            Object.DestroyImmediate(go);
            return m;
        }

        /// <summary>
        /// Ring of radius major in the XY plane around the Z axis, with a circular tube
        /// cross-section of radius minor.
        /// </summary>
        public static Mesh Torus(float major = 1f, float minor = 0.03f, int seg = 48, int tube = 8)
        {
            var m = new Mesh { name = "GVE_Torus" };
            // Rings and tube circles repeat their first vertex at the end so indices never wrap:
            // the defaults give 49 × 9 = 441 vertices and 48 × 8 × 6 = 2304 indices.
            var verts = new Vector3[(seg + 1) * (tube + 1)];
            var tris = new int[seg * tube * 6];
            int v = 0;
            for (int i = 0; i <= seg; i++)
            {
                float u = i / (float)seg * Mathf.PI * 2f;
                var c = new Vector3(Mathf.Cos(u) * major, Mathf.Sin(u) * major, 0f);
                // Outward radial direction; together with up (+Z) it spans the plane of the tube
                // circle at this ring.
                var nrm = new Vector3(Mathf.Cos(u), Mathf.Sin(u), 0f);
                var up = Vector3.forward;
                for (int j = 0; j <= tube; j++)
                {
                    float w = j / (float)tube * Mathf.PI * 2f;
                    verts[v++] = c + (nrm * Mathf.Cos(w) + up * Mathf.Sin(w)) * minor;
                }
            }
            int t = 0;
            for (int i = 0; i < seg; i++)
                for (int j = 0; j < tube; j++)
                {
                    // a is vertex j on ring i and b is the same j on ring i + 1; the two triangles
                    // cover the quad between them.
                    int a = i * (tube + 1) + j, b = a + tube + 1;
                    tris[t++] = a; tris[t++] = b; tris[t++] = a + 1;
                    tris[t++] = a + 1; tris[t++] = b; tris[t++] = b + 1;
                }
            m.vertices = verts;
            m.triangles = tris;
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Square of side size in the XY plane, centred on the origin, with UVs running 0 to 1
        /// across it.
        /// </summary>
        public static Mesh Quad(float size)
        {
            var m = new Mesh { name = "GVE_Quad" };
            float h = size * 0.5f;
            m.vertices = new[]
            {
                new Vector3(-h,-h,0), new Vector3(h,-h,0), new Vector3(-h,h,0), new Vector3(h,h,0)
            };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Thin rectangle in the local XZ plane: width 1 along X, length along Z from 0 to 1.
        /// </summary>
        public static Mesh LineQuad()
        {
            // Anchored at z = 0, so scaling Z sets the length out from the origin and scaling X
            // sets the width; no normals are computed.
            var m = new Mesh { name = "GVE_LineQuad" };
            m.vertices = new[]
            {
                new Vector3(-0.5f, 0f, 0f), new Vector3( 0.5f, 0f, 0f),
                new Vector3(-0.5f, 0f, 1f), new Vector3( 0.5f, 0f, 1f)
            };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            m.RecalculateBounds();
            return m;
        }
    }
}
