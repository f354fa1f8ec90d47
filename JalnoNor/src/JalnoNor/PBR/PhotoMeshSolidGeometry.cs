/*
 * Closes a regular gw×gh grid photo mesh, with vertices in row-major order r*gw+c, into a solid.
 * When submesh 0's triangle count does not match a full grid, it hands off to
 * PhotoMeshSolidFromTriangles. Front triangles are rebuilt from the grid, not copied from the
 * source. The border ring is duplicated twice: wall tops at front positions, and a back ring on a
 * plane WallMargin behind the deepest point. Walls join consecutive ring vertices, and the back is
 * closed as a fan around a single centre vertex.
 */
using UnityEngine;

namespace JalnoNor.PBR
{
    public static class PhotoMeshSolidGeometry
    {
        /// <summary>
        /// Public so the triangle fallback uses the same back-plane gap. Here it also serves as the
        /// UV inset for the back ring.
        /// </summary>
        public const float WallMargin = 0.04f;
        private const float WallUVInset = 0.02f;

        public static Mesh Build(Mesh front, int gw, int gh, float depthScale)
        {
            // Each dimension needs at least two so the ring and the grid cells exist.
            if (front == null || gw < 2 || gh < 2) return null;

            Vector3[] src = front.vertices;
            Vector2[] srcUV = front.uv;
            Vector3[] srcN = front.normals;
            if (src == null || src.Length != gw * gh) return null;
            if (srcUV == null || srcUV.Length != src.Length) return null;

            long expectedTris = (long)(gw - 1) * (gh - 1) * 2;
            // For example, gw=4 and gh=3 expect 12 triangles. Any other count, such as a sheet
            // with triangles removed, goes to the fallback.
            if ((long)(front.GetIndexCount(0) / 3) != expectedTris) return PhotoMeshSolidFromTriangles.Build(front, depthScale);

            // Border vertices with each corner counted once: 4×3 gives 10.
            int ringLen = 2 * (gw + gh) - 4;
            int frontCount = gw * gh;
            int wallStart = frontCount;
            // Vertex layout: front grid, wall-top ring, back ring, then one centre vertex.
            int backStart = wallStart + ringLen;
            int center = backStart + ringLen;

            Vector3[] v = new Vector3[center + 1];
            Vector2[] u = new Vector2[center + 1];
            Vector3[] n = new Vector3[center + 1];

            float minZ = float.MaxValue;
            for (int i = 0; i < frontCount; i++)
            {
                Vector3 p = src[i];
                p.z *= depthScale;
                v[i] = p;
                u[i] = srcUV[i];
                // Source normals are used only when there is one per front vertex; otherwise +Z.
                // The depth rescale matches the fallback's normal handling.
                Vector3 fn = srcN != null && srcN.Length == frontCount ? srcN[i] : Vector3.forward;
                float ds = Mathf.Max(1e-6f, depthScale);
                n[i] = new Vector3(fn.x * ds, fn.y * ds, fn.z).normalized;
                if (p.z < minZ) minZ = p.z;
            }

            float offZ = minZ - WallMargin;

            int[] ring = BuildRing(gw, gh);
            for (int k = 0; k < ringLen; k++)
            {
                int src_i = ring[k];
                Vector3 p = v[src_i];

                v[wallStart + k] = p;
                // The wall top and back ring get the same UV-derived normal. Their UVs are inset
                // by 2% and 4% respectively.
                n[wallStart + k] = OutwardNormal(srcUV[src_i]);
                u[wallStart + k] = InsetUV(srcUV[src_i], WallUVInset);

                v[backStart + k] = new Vector3(p.x, p.y, offZ);
                n[backStart + k] = OutwardNormal(srcUV[src_i]);
                u[backStart + k] = InsetUV(srcUV[src_i], WallMargin);
            }

            // The fan centre sits at x=y=0 on the back plane, with the middle of the UV square.
            v[center] = new Vector3(0f, 0f, offZ);
            n[center] = new Vector3(0f, 0f, -1f);
            u[center] = new Vector2(0.5f, 0.5f);

            int triFront = (gw - 1) * (gh - 1) * 2;
            int triWalls = ringLen * 2;
            int triBack = ringLen;
            int[] tris = new int[(triFront + triWalls + triBack) * 3];
            int ti = 0;

            for (int r = 0; r < gh - 1; r++)
            {
                for (int c = 0; c < gw - 1; c++)
                {
                    int tl = r * gw + c;
                    int tr = r * gw + c + 1;
                    int bl = (r + 1) * gw + c;
                    int br = (r + 1) * gw + c + 1;

                    // Each cell splits into (tl,bl,tr) and (tr,bl,br).
                    tris[ti++] = tl;
                    tris[ti++] = bl;
                    tris[ti++] = tr;
                    tris[ti++] = tr;
                    tris[ti++] = bl;
                    tris[ti++] = br;
                }
            }

            for (int k = 0; k < ringLen; k++)
            {
                // The wrap joins the last ring vertex back to the first, closing the loop.
                int k2 = (k + 1) % ringLen;

                int a0 = wallStart + k;
                int b0 = wallStart + k2;
                int a1 = backStart + k;
                int b1 = backStart + k2;

                tris[ti++] = a0;
                tris[ti++] = b0;
                tris[ti++] = a1;
                tris[ti++] = b0;
                tris[ti++] = b1;
                tris[ti++] = a1;
            }

            // The back fan uses ringLen triangles, one per ring edge.
            for (int k = 0; k < ringLen; k++)
            {
                int k2 = (k + 1) % ringLen;

                tris[ti++] = center;
                tris[ti++] = backStart + k;
                tris[ti++] = backStart + k2;
            }

            Mesh mesh = new Mesh();
            mesh.name = "PhotoMeshSolid";
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = v;
            mesh.uv = u;
            mesh.normals = n;
            mesh.triangles = tris;
            MeshTangentSanitizer.RecalculateAndSanitize(mesh);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Walks the top row left to right, then down the right column, then the bottom row right
        /// to left, then up the left column without its corners. For 3×3 this gives
        /// 0,1,2,5,8,7,6,3.
        /// </summary>
        private static int[] BuildRing(int gw, int gh)
        {
            int[] ring = new int[2 * (gw + gh) - 4];
            int k = 0;

            for (int c = 0; c < gw; c++) ring[k++] = c;
            for (int r = 1; r < gh; r++) ring[k++] = r * gw + (gw - 1);
            for (int c = gw - 2; c >= 0; c--) ring[k++] = (gh - 1) * gw + c;
            for (int r = gh - 2; r >= 1; r--) ring[k++] = r * gw;

            return ring;
        }

        /// <summary>
        /// u≈0 gives +X and u≈1 gives -X; v≈0 gives -Y and v≈1 gives +Y. Corners combine both, so
        /// (0,0) gives (0.707,-0.707,0). UVs away from every edge get -Z.
        /// </summary>
        private static Vector3 OutwardNormal(Vector2 uv)
        {
            float nx = 0f, ny = 0f;

            if (uv.x <= 0.0001f) nx = 1f;
            else if (uv.x >= 0.9999f) nx = -1f;

            if (uv.y <= 0.0001f) ny = -1f;
            else if (uv.y >= 0.9999f) ny = 1f;

            Vector3 o = new Vector3(nx, ny, 0f);
            if (o.sqrMagnitude < 1e-6f) return new Vector3(0f, 0f, -1f);
            return o.normalized;
        }

        private static Vector2 InsetUV(Vector2 uv, float inset)
        {
            return new Vector2(
                Mathf.Lerp(uv.x, 0.5f, inset),
                Mathf.Lerp(uv.y, 0.5f, inset));
        }
    }
}
