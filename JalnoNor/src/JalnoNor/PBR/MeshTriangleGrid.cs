using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.PBR {
    /// <summary>
    /// A uniform grid over a mesh's triangles for local queries: each triangle is listed in
    /// every cell its bounds touch; the cell size aims at a given average number of triangles
    /// per cell.
    /// </summary>
    public class MeshTriangleGrid {
        public float cell;
        public Vector3 origin;
        readonly Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();
        Vector3[] verts;
        int[] tris;
        int[] stamp;
        int query;

        public static MeshTriangleGrid Build(Vector3[] verts, int[] tris, int trianglesPerCell) {
            var g = new MeshTriangleGrid();
            g.verts = verts;
            g.tris = tris;
            int triCount = tris != null ? tris.Length / 3 : 0;
            g.stamp = new int[triCount];
            if (verts == null || verts.Length == 0 || triCount == 0) { g.cell = 1f; return g; }
            Bounds b = new Bounds(verts[tris[0]], Vector3.zero);
            for (int i = 0; i < tris.Length; i++) b.Encapsulate(verts[tris[i]]);
            g.origin = b.min;
            // Cells are sized from the surface a triangle covers on average, so about
            // trianglesPerCell triangles share a cell on a surface of that extent.
            double area = 0;
            for (int t = 0; t < triCount; t++)
                area += Vector3.Cross(verts[tris[t * 3 + 1]] - verts[tris[t * 3]], verts[tris[t * 3 + 2]] - verts[tris[t * 3]]).magnitude * 0.5;
            float perTri = (float)(area / triCount);
            float side = Mathf.Sqrt(Mathf.Max(perTri, 1e-12f) * Mathf.Max(1, trianglesPerCell));
            float extent = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            g.cell = Mathf.Max(side, extent / 1024f, 1e-6f);
            for (int t = 0; t < triCount; t++) {
                Vector3 a = verts[tris[t * 3]], c1 = verts[tris[t * 3 + 1]], c2 = verts[tris[t * 3 + 2]];
                Vector3 mn = Vector3.Min(a, Vector3.Min(c1, c2)), mx = Vector3.Max(a, Vector3.Max(c1, c2));
                g.ForCells(mn, mx, key => {
                    List<int> list;
                    if (!g.cells.TryGetValue(key, out list)) { list = new List<int>(8); g.cells[key] = list; }
                    list.Add(t);
                });
            }
            return g;
        }

        void ForCells(Vector3 mn, Vector3 mx, System.Action<long> visit) {
            int x0 = Mathf.FloorToInt((mn.x - origin.x) / cell), x1 = Mathf.FloorToInt((mx.x - origin.x) / cell);
            int y0 = Mathf.FloorToInt((mn.y - origin.y) / cell), y1 = Mathf.FloorToInt((mx.y - origin.y) / cell);
            int z0 = Mathf.FloorToInt((mn.z - origin.z) / cell), z1 = Mathf.FloorToInt((mx.z - origin.z) / cell);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                        visit(((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (long)(z & 0x1FFFFF));
        }

        /// <summary>Triangle numbers whose bounds may reach within radius of point, each once
        /// (the list is cleared first).</summary>
        public void Query(Vector3 point, float radius, List<int> results) {
            results.Clear();
            if (cells.Count == 0) return;
            query++;
            Vector3 r = new Vector3(radius, radius, radius);
            Vector3 mn = point - r, mx = point + r;
            double span = (double)((mx.x - mn.x) / cell + 1) * ((mx.y - mn.y) / cell + 1) * ((mx.z - mn.z) / cell + 1);
            if (span > cells.Count) {
                // A query wider than the grid itself: every triangle is a candidate.
                for (int t = 0; t < stamp.Length; t++) results.Add(t);
                return;
            }
            ForCells(mn, mx, key => {
                List<int> list;
                if (!cells.TryGetValue(key, out list)) return;
                for (int i = 0; i < list.Count; i++) {
                    int t = list[i];
                    if (stamp[t] == query) continue;
                    stamp[t] = query;
                    results.Add(t);
                }
            });
        }
    }
}
