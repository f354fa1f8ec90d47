using System.Collections.Generic;
using UnityEngine;
namespace JalnoNor.Planet
{
    /// <summary>Turns a PlanetGrid into a Mesh (one n x n grid per cube face, 6 faces), and updates an existing mesh when only the
    /// heights change (the common case: raising land), which keeps the same vertex count.</summary>
    public static class PlanetMeshBuilder
    {
        /// <summary>Number of seam groups welded by the last WeldSeamNormals call.</summary>
        public static int lastSeamWelds;

        public static Mesh Make(PlanetGrid g, float radius, int textureSize, string name)
        {
            // Each face is its own n x n block of vertices, so edge and corner positions are
            // duplicated across faces. For example n = 33 gives 1089 vertices per face, 6534 in
            // total and 6144 quads.
            int n = g.n, per = n * n, verts = per * 6, quads = (n - 1) * (n - 1) * 6;
            Vector3[] vertices = new Vector3[verts];
            Vector2[] uvs = new Vector2[verts];
            // Six indices per quad, because each quad becomes two triangles.
            int[] tris = new int[quads * 6];
            // Column j maps to u = -1 + j * step and row i maps to v the same way, so index 0
            // lands on -1 and index n - 1 lands on +1. n must be at least 2, or step divides by
            // zero.
            float step = 2f / (n - 1);                                            // the i->(u in -1..1) walk
            int t = 0;
            for (int f = 0; f < 6; f++)
            {
                int vBase = f * per;
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < n; j++)
                    {
                        int idx = i * n + j;
                        // A height of 0 puts the vertex on the sphere of the given radius, and
                        // 0.05 pushes it 5% further out along its direction.
                        vertices[vBase + idx] = g.dir[f][idx] * (radius * (1f + g.height[f][idx]));
                        uvs[vBase + idx] = PlanetUv.ToUv(f, -1f + j * step, -1f + i * step, textureSize);
                    }
                }
                for (int i = 0; i < n - 1; i++)                                   // two triangles per quad
                {
                    for (int j = 0; j < n - 1; j++)
                    {
                        // a is the quad's top-left corner, b is one column right, c is one row
                        // down and d is diagonal. Both triangles share the b-c edge and keep the
                        // same turning order.
                        int a = vBase + i * n + j, b = a + 1, c = a + n, d = c + 1;
                        tris[t++] = a; tris[t++] = b; tris[t++] = c;
                        tris[t++] = b; tris[t++] = d; tris[t++] = c;
                    }
                }
            }
            Mesh m = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = vertices, uv = uvs, triangles = tris };
            m.RecalculateNormals();
            // This runs before the seam weld, because it may rewrite the triangles and recalculate
            // normals, and that would undo any weld done earlier.
            FixWinding(m, vertices, tris);
            WeldSeamNormals(m, g);   // seam vertices on a cube edge/corner get ONE averaged normal, so the seam lighting matches across faces
            // Tangents come from the final, welded normals.
            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Samples the normals against the positions; if they point inward on average, flips every triangle and
        /// recalculates the normals.</summary>
        private static void FixWinding(Mesh m, Vector3[] pos, int[] tris)
        {
            Vector3[] norms = m.normals;
            int count = 0; float sum = 0f;
            // This probes about 64 evenly spaced vertices instead of all of them. A positive dot
            // product of normal and position means the normal points away from the centre.
            for (int i = 0; i < norms.Length; i += Mathf.Max(1, norms.Length / 64)) { sum += Vector3.Dot(norms[i], pos[i]); count++; }
            // A sum of exactly zero counts as outward and leaves the winding unchanged.
            if (sum >= 0f) { return; }
            // Swapping the second and third index of every triangle reverses its winding, which
            // flips its recalculated normal.
            for (int i = 0; i < tris.Length; i += 3) { int tmp = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = tmp; }
            m.triangles = tris;
            m.RecalculateNormals();
            Debug.LogWarning("[PlanetMeshBuilder] Winding came out inward (probe " + count + "); flipped.");
        }

        /// <summary>Moves the vertices to new heights and recalcs normals/bounds, but only if the mesh is the right size. Returns false if it
        /// isn't, so the caller can rebuild instead.</summary>
        public static bool UpdatePositions(Mesh m, PlanetGrid g, float radius)
        {
            int n = g.n, per = n * n;
            // A null mesh or a different vertex count, such as after n changes, returns false
            // without touching the mesh.
            if (m == null || m.vertexCount != per * 6) { return false; }
            // Only positions are rewritten. UVs, triangles and the winding chosen in Make stay as
            // they are on the mesh.
            Vector3[] vertices = new Vector3[m.vertexCount];
            for (int f = 0; f < 6; f++)
            {
                Vector3[] dir = g.dir[f];
                float[] h = g.height[f];
                int vBase = f * per;
                for (int k = 0; k < per; k++)
                {
                    vertices[vBase + k] = dir[k] * (radius * (1f + h[k]));
                }
            }
            m.vertices = vertices;
            m.RecalculateNormals();
            WeldSeamNormals(m, g);       // after recalc, as in Make
            m.RecalculateBounds();
            return true;
        }

        /// <summary>Gives every seam vertex (one at a cube edge/corner, present on 2-3 faces) the AVERAGE of its copies' normals:
        /// across the seam the averaged normal is identical on both sides, so the lighting matches.</summary>
        public static void WeldSeamNormals(Mesh m, PlanetGrid g)
        {
            // Seam groups are cached on the grid and built once, since they depend only on n and
            // the directions, not on the heights.
            if (g.seamGroups == null)
            {
                g.seamGroups = FindSeamGroups(g);
            }
            Vector3[] normals = m.normals;
            int[][] groups = g.seamGroups;
            for (int i = 0; i < groups.Length; i++)
            {
                int[] group = groups[i];
                Vector3 sum = Vector3.zero;
                for (int k = 0; k < group.Length; k++) { sum += normals[group[k]]; }
                // Copies whose normals cancel to zero stay zero after Normalize.
                sum.Normalize();
                for (int k = 0; k < group.Length; k++) { normals[group[k]] = sum; }
            }
            m.normals = normals;
            lastSeamWelds = groups.Length;
        }

        /// <summary>Each distinct cube position that lies on 2+ faces becomes one group of its copies. Corners have 3, edges have 2.
        /// Positions are quantised (1/8 cell, far coarser than the float error of sharing a direction from both sides).</summary>
        private static int[][] FindSeamGroups(PlanetGrid g)
        {
            int n = g.n, per = n * n;
            Dictionary<long, List<int>> byPos = new Dictionary<long, List<int>>();
            // The scale puts 8 quantisation steps in each grid cell, since a cell spans 2 / (n -
            // 1) on the cube and (n - 1) * 8 steps cover that length of 2.
            float q = (n - 1) * 8f;
            for (int f = 0; f < 6; f++)
            {
                Vector3[] d = g.dir[f];
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < n; j++)
                    {
                        // Only border rows and columns can be shared with another face, so
                        // interior vertices are skipped.
                        if (i != 0 && j != 0 && i != n - 1 && j != n - 1) { continue; }
                        Vector3 p = d[i * n + j];
                        // This packs three offset integer coordinates into one long. The offset of
                        // 100000 keeps negatives positive, and y and z each get their own
                        // multiplier band so different positions don't collide while the rounded
                        // values stay small.
                        long key = ((Mathf.RoundToInt(p.x * q) + 100000L) * 40000000000L)
                                 + ((Mathf.RoundToInt(p.y * q) + 100000L) * 200000L)
                                 + (Mathf.RoundToInt(p.z * q) + 100000L);
                        List<int> list;
                        if (!byPos.TryGetValue(key, out list)) { list = new List<int>(3); byPos[key] = list; }
                        list.Add(f * per + i * n + j);
                    }
                }
            }
            List<int[]> groups = new List<int[]>();
            foreach (KeyValuePair<long, List<int>> kv in byPos)
            {
                // A position found on only one face is not a seam and gets no group.
                if (kv.Value.Count >= 2) { groups.Add(kv.Value.ToArray()); }
            }
            return groups.ToArray();
        }
    }
}
