/*
 * Closes an arbitrary triangle sheet into a solid mesh. This is the route PhotoMeshSolidGeometry
 * takes when the front is not a full grid. Only vertices used by some triangle are kept,
 * renumbered in order of first use. Edges used by exactly one triangle count as boundary. Every
 * kept vertex is copied onto a flat back plane behind the deepest front point, and each boundary
 * edge becomes a wall quad with four vertices of its own. At the end, the wall normals are checked
 * against the front's winding and all of them are flipped if they disagree.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.PBR
{
    public static class PhotoMeshSolidFromTriangles
    {
        /// <summary>
        /// Pulls the back-plane corners of each wall 2% of the way toward the UV centre.
        /// </summary>
        private const float WallUVInset = 0.02f;

        public static Mesh Build(Mesh front, float depthScale)
        {
            if (front == null) return null;

            Vector3[] src = front.vertices;
            Vector2[] srcUV = front.uv;
            Vector3[] srcN = front.normals;
            int[] srcTris = front.triangles;
            // Null is returned for no vertices, fewer than three indices, or UVs that do not match
            // the vertex count. Normals are optional.
            if (src == null || src.Length == 0 || srcTris == null || srcTris.Length < 3) return null;
            if (srcUV == null || srcUV.Length != src.Length) return null;
            bool hasNormals = srcN != null && srcN.Length == src.Length;

            // Vertices no triangle uses keep -1. The others get compact indices in order of first
            // use; for example, a first triangle [5,2,7] maps 5→0, 2→1 and 7→2.
            int[] remap = new int[src.Length];
            for (int i = 0; i < remap.Length; i++) remap[i] = -1;

            int uniqueCount = 0;
            for (int t = 0; t < srcTris.Length; t++)
            {
                if (remap[srcTris[t]] < 0) remap[srcTris[t]] = uniqueCount++;
            }

            // Counts are keyed on compacted indices, not positions. Two source vertices at the
            // same spot with different indices therefore form separate edges.
            Dictionary<long, int> edgeUse = new Dictionary<long, int>(srcTris.Length);
            for (int t = 0; t < srcTris.Length; t += 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    long key = EdgeKey(remap[srcTris[t + k]], remap[srcTris[t + (k + 1) % 3]]);
                    int count;
                    edgeUse.TryGetValue(key, out count);
                    edgeUse[key] = count + 1;
                }
            }

            List<int> boundaryA = new List<int>();
            List<int> boundaryB = new List<int>();
            for (int t = 0; t < srcTris.Length; t += 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = remap[srcTris[t + k]];
                    int b = remap[srcTris[t + (k + 1) % 3]];
                    // Edges used twice (interior) or three or more times are skipped. Each kept
                    // edge retains its direction a→b from the triangle's winding.
                    if (edgeUse[EdgeKey(a, b)] != 1) continue;
                    boundaryA.Add(a);
                    boundaryB.Add(b);
                }
            }

            // Vertex layout: front [0,u), back [u,2u), then four per boundary edge. For example,
            // 100 used vertices and 36 boundary edges give 344 vertices.
            int backStart = uniqueCount;
            int wallStart = backStart + uniqueCount;
            int wallVertCount = boundaryA.Count * 4;
            int total = wallStart + wallVertCount;

            Vector3[] v = new Vector3[total];
            Vector2[] u = new Vector2[total];
            Vector3[] n = new Vector3[total];

            // The clamp applies only to the normal scaling, so x and y never collapse to zero.
            // Positions use depthScale unclamped.
            float ds = Mathf.Max(1e-6f, depthScale);
            float minZ = float.MaxValue;
            for (int i = 0; i < src.Length; i++)
            {
                int dest = remap[i];
                if (dest < 0) continue;

                Vector3 p = src[i];
                p.z *= depthScale;
                v[dest] = p;
                u[dest] = srcUV[i];
                Vector3 pn = hasNormals ? srcN[i] : Vector3.forward;
                // Scaling z by s turns a normal (x,y,z) into one proportional to (x·s, y·s, z).
                // With s=2, (0.6,0,0.8) becomes (1.2,0,0.8) normalised.
                n[dest] = new Vector3(pn.x * ds, pn.y * ds, pn.z).normalized;
                if (p.z < minZ) minZ = p.z;
            }

            // The back plane sits WallMargin below the lowest scaled front z, so it never touches
            // the front surface.
            float offZ = minZ - PhotoMeshSolidGeometry.WallMargin;
            for (int i = 0; i < uniqueCount; i++)
            {
                Vector3 p = v[i];
                v[backStart + i] = new Vector3(p.x, p.y, offZ);
                u[backStart + i] = u[i];
                n[backStart + i] = new Vector3(0f, 0f, -1f);
            }

            int triCount = srcTris.Length / 3;
            // Two triangles per source triangle (front and back), plus two per boundary edge.
            int[] tris = new int[(triCount * 2 + boundaryA.Count * 2) * 3];
            int ti = 0;

            for (int t = 0; t < srcTris.Length; t += 3)
            {
                int a = remap[srcTris[t]];
                int b = remap[srcTris[t + 1]];
                int c = remap[srcTris[t + 2]];

                tris[ti++] = a;
                tris[ti++] = b;
                tris[ti++] = c;

                // The back copy uses reversed winding (a,c,b). Writing front and back in pairs
                // puts each front triangle at stride 6, which OutwardSignWrong relies on.
                tris[ti++] = backStart + a;
                tris[ti++] = backStart + c;
                tris[ti++] = backStart + b;
            }

            for (int i = 0; i < boundaryA.Count; i++)
            {
                int a0 = boundaryA[i];
                int b0 = boundaryB[i];

                // The quad's top corners repeat the front positions of b0 and a0, and its bottom
                // corners repeat them on the back plane. Separate copies give the walls flat
                // normals and their own UVs.
                int a1 = wallStart + i * 4;
                int b1 = a1 + 1;
                int b0n = a1 + 2;
                int a0n = a1 + 3;

                v[a1] = v[b0];
                v[b1] = v[a0];
                v[b0n] = new Vector3(v[a0].x, v[a0].y, offZ);
                v[a0n] = new Vector3(v[b0].x, v[b0].y, offZ);

                u[a1] = u[b0];
                u[b1] = u[a0];
                u[b0n] = Inset(u[a0]);
                u[a0n] = Inset(u[b0]);

                Vector3 edge = v[b0] - v[a0];
                // The edge is rotated 90° in XY, so an edge (1,0,0) gives (0,-1,0). An edge with
                // no XY length falls back to -Z.
                Vector3 wall = new Vector3(edge.y, -edge.x, 0f);
                if (wall.sqrMagnitude < 1e-12f) wall = new Vector3(0f, 0f, -1f);
                wall.Normalize();
                n[a1] = wall;
                n[b1] = wall;
                n[b0n] = wall;
                n[a0n] = wall;

                tris[ti++] = a1;
                tris[ti++] = b1;
                tris[ti++] = b0n;

                tris[ti++] = a1;
                tris[ti++] = b0n;
                tris[ti++] = a0n;
            }

            // Only normals are flipped. Wall positions and winding stay as written.
            if (boundaryA.Count > 0 && OutwardSignWrong(v, n, tris, triCount, wallStart, boundaryA.Count))
            {
                for (int i = wallStart; i < total; i++) n[i] = -n[i];
            }

            Mesh mesh = new Mesh();
            mesh.name = "PhotoMeshSolid";
            // 32-bit indices let the mesh exceed 65535 vertices.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = v;
            mesh.uv = u;
            mesh.normals = n;
            mesh.triangles = tris;
            // Tangents need the UVs and normals set above. Bounds are recalculated last.
            MeshTangentSanitizer.RecalculateAndSanitize(mesh);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The key is order-independent, so (7,3) and (3,7) both give 3&lt;&lt;32 | 7, with the
        /// smaller index in the high half.
        /// </summary>
        private static long EdgeKey(int a, int b)
        {
            int lo = a < b ? a : b;
            int hi = a < b ? b : a;
            return ((long)lo << 32) | (uint)hi;
        }

        /// <summary>
        /// A 2% lerp toward 0.5, so (0,1) becomes (0.01,0.99).
        /// </summary>
        private static Vector2 Inset(Vector2 uv)
        {
            return new Vector2(
                Mathf.Lerp(uv.x, 0.5f, WallUVInset),
                Mathf.Lerp(uv.y, 0.5f, WallUVInset));
        }

        /// <summary>
        /// Finds the first non-degenerate front triangle whose geometric cross product clearly
        /// agrees or disagrees with its averaged vertex normals, and takes that sign. The first
        /// non-degenerate wall triangle's cross product, times that sign, is then compared with its
        /// stored normal. A negative dot means the walls point the wrong way. False is returned
        /// when no front or wall triangle can decide.
        /// </summary>
        private static bool OutwardSignWrong(Vector3[] v, Vector3[] n, int[] tris, int triCount, int wallStart, int walls)
        {
            float facing = 0f;
            for (int f = 0; f < triCount && facing == 0f; f++)
            {
                int i = f * 6;
                Vector3 a = v[tris[i]];
                Vector3 b = v[tris[i + 1]];
                Vector3 c = v[tris[i + 2]];
                Vector3 cross = Vector3.Cross(b - a, c - a);
                if (cross.sqrMagnitude < 1e-14f) continue;

                Vector3 avgN = n[tris[i]] + n[tris[i + 1]] + n[tris[i + 2]];
                float d = Vector3.Dot(cross, avgN);
                if (Mathf.Abs(d) > 1e-9f) facing = Mathf.Sign(d);
            }
            if (facing == 0f) return false;

            int start = triCount * 6;
            for (int w = 0; w < walls; w++)
            {
                int i = start + w * 6;
                Vector3 a = v[tris[i]];
                Vector3 b = v[tris[i + 1]];
                Vector3 c = v[tris[i + 2]];
                Vector3 cross = Vector3.Cross(b - a, c - a) * facing;
                if (cross.sqrMagnitude < 1e-14f) continue;

                return Vector3.Dot(cross, n[tris[i]]) < 0f;
            }
            return false;
        }
    }
}
