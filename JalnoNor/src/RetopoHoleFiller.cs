using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Fills open regions of the retopology mesh with NEW faces only (never moves or restructures any
/// existing geometry). Boundary edges are gathered from the current faces, then every short boundary
/// path that closes into a triangle or quad around a seed (or near a point) becomes a new face.
/// </summary>
public class RetopoHoleFiller : MonoBehaviour
{
    static readonly List<int> Empty = new List<int>();
    public RetopoMeshBuilder builder;
    public int lastFilled, totalFilled;

    /// <summary>Seed-driven fill: looks at the faces up to two rings around the seed vertices, builds the
    /// boundary graph of that region and closes every 3- or 4-vertex boundary loop that starts at a seed.
    /// The first pass follows the faces' winding; the second pass ignores direction and orients each new
    /// face by the vertex normals. Returns how many faces were added.</summary>
    public int FillHolesAround(List<int> seeds, bool quads)
    {
        lastFilled = 0;
        if (builder == null || builder.faces.Count == 0 || seeds == null || seeds.Count == 0) return 0;
        // Vertex-to-face index; built once here and reused by every ring step below.
        var idx = builder.Index();
        var reached = new HashSet<int>();
        var seedSet = new HashSet<int>();
        var wave = new List<int>();
        // Out-of-range and duplicate seeds are dropped; reached doubles as the visited set so a
        // vertex enters a wave at most once.
        for (int i = 0; i < seeds.Count; i++)
        {
            if (seeds[i] >= 0 && seeds[i] < builder.vertices.Count && reached.Add(seeds[i])) { seedSet.Add(seeds[i]); wave.Add(seeds[i]); }
        }
        // Grow the region through up to TWO rings of the seeds' surrounding faces.
        var region = new HashSet<int>();
        for (int d = 0; d < 2; d++)
        {
            var next = new List<int>();
            for (int k = 0; k < wave.Count; k++)
            {
                var fs = idx.FacesOf(builder, wave[k]);
                if (fs == null) continue;
                for (int i = 0; i < fs.Count; i++)
                {
                    // A face already in the region is skipped, so shared faces do not re-add their
                    // vertices.
                    if (!region.Add(fs[i])) continue;
                    var f = builder.faces[fs[i]];
                    for (int j = 0; j < f.indices.Length; j++)
                    {
                        if (reached.Add(f.indices[j])) next.Add(f.indices[j]);
                    }
                }
            }
            // After two rings, wave holds the vertices first reached in the second ring.
            wave = next;
        }
        // The faces around the outermost ring belong to the region too.
        for (int k = 0; k < wave.Count; k++)
        {
            var fs = idx.FacesOf(builder, wave[k]);
            if (fs == null) continue;
            for (int i = 0; i < fs.Count; i++) region.Add(fs[i]);
        }
        // outSet follows the opposite of the face winding; linked holds boundary edges both ways.
        var outSet = new Dictionary<int, List<int>>();
        var linked = new Dictionary<int, List<int>>();
        // Only edges of region faces are seen, so a hole whose rim lies outside the region is not
        // closed from these seeds.
        foreach (int fi in region)
        {
            int[] ind = builder.faces[fi].indices;
            for (int j = 0; j < ind.Length; j++)
            {
                int a = ind[j]; int b = ind[(j + 1) % ind.Length];
                if (!builder.IsBoundaryEdge(a, b)) continue;
                Link(outSet, b, a);
                Link(linked, a, b);
                Link(linked, b, a);
            }
        }
        // Fewer than three boundary vertices cannot form even a triangle loop.
        if (linked.Count < 3) return 0;

        // Shared by both passes, so a loop closed in pass 1 is not tried again in pass 2.
        var done = new HashSet<long>();
        // Pass 1 — directed boundary loops starting at a seed.
        foreach (int x0 in new List<int>(outSet.Keys))
        {
            if (!seedSet.Contains(x0)) continue;
            // Copies are iterated because TryFill adds faces; the adjacency lists themselves are
            // not changed here.
            foreach (int a in Out(outSet, x0).ToArray())
            {
                foreach (int y in Out(outSet, a).ToArray())
                {
                    if (y == x0) continue;
                    if (Has(outSet, y, x0)) TryFill(new[] { x0, a, y }, quads, done, false);
                    foreach (int z in Out(outSet, y).ToArray())
                    {
                        // z must differ from x0 and a, or the quad would repeat a vertex.
                        if (z != x0 && z != a && Has(outSet, z, x0)) TryFill(new[] { x0, a, y, z }, quads, done, false);
                    }
                }
            }
        }
        // Pass 2 — undirected boundary loops starting at a seed, oriented by the vertex normals.
        foreach (int x0 in new List<int>(linked.Keys))
        {
            if (!seedSet.Contains(x0)) continue;
            foreach (int a in Out(linked, x0).ToArray())
            {
                foreach (int y in Out(linked, a).ToArray())
                {
                    if (y == x0) continue;
                    if (Has(linked, y, x0)) TryFill(new[] { x0, a, y }, quads, done, true);
                    foreach (int z in Out(linked, y).ToArray())
                    {
                        if (z != x0 && z != a && Has(linked, z, x0)) TryFill(new[] { x0, a, y, z }, quads, done, true);
                    }
                }
            }
        }
        totalFilled += lastFilled;
        return lastFilled;
    }

    /// <summary>Closes the boundary loops around every boundary vertex within radius of center.
    /// Only NEW faces are added (never moves an existing patch).</summary>
    public int FillHoles(Vector3 center, float radius, bool quads)
    {
        lastFilled = 0;
        if (builder == null || builder.faces.Count == 0) return 0;
        float r2 = radius * radius;
        var boundary = new HashSet<long>();          // undirected boundary edges
        var out_ = new Dictionary<int, List<int>>();
        var in_ = new Dictionary<int, List<int>>();
        var border = builder.BoundaryEdges();
        // BoundaryEdges returns a flat list of pairs: entries k and k+1 are one edge.
        for (int k = 0; k < border.Count; k += 2) boundary.Add(UKey(border[k], border[k + 1]));
        // Under three boundary edges no closed loop can exist.
        if (boundary.Count < 3) return 0;
        // A boundary edge seen from its face runs opposite to the face winding in out_; in_ holds it both ways.
        for (int f = 0; f < builder.faces.Count; f++)
        {
            int[] ind = builder.faces[f].indices;
            for (int j = 0; j < ind.Length; j++)
            {
                int a = ind[j]; int b = ind[(j + 1) % ind.Length];
                if (boundary.Contains(UKey(a, b)))
                {
                    Link(out_, b, a);                    // opposite of the face winding
                    Link(in_, a, b); Link(in_, b, a);    // symmetric
                }
            }
        }
        var done = new HashSet<long>();
        foreach (var kv in out_)
        {
            int x = kv.Key;
            // Only the start vertex must lie within the radius; the other loop vertices may fall
            // outside it.
            if (!Near(x, center, r2)) continue;
            foreach (int a in kv.Value)              // path x -> a -> y
                foreach (int y in Out(out_, a))
                {
                    if (y == x) continue;
                    if (Has(out_, y, x)) TryFill(new[] { x, a, y }, quads, done, false);
                    foreach (int z in Out(out_, y))
                        if (z != x && z != a && Has(out_, z, x)) TryFill(new[] { x, a, y, z }, quads, done, false);
                }
        }
        foreach (var kv in in_)
        {
            int x = kv.Key;
            if (!Near(x, center, r2)) continue;
            foreach (int a in kv.Value)              // path x -> a -> y
                foreach (int y in Out(in_, a))
                {
                    if (y == x) continue;
                    if (Has(in_, y, x)) TryFill(new[] { x, a, y }, quads, done, true);
                    foreach (int z in Out(in_, y))
                        if (z != x && z != a && Has(in_, z, x)) TryFill(new[] { x, a, y, z }, quads, done, true);
                }
        }
        totalFilled += lastFilled;
        return lastFilled;
    }

    void TryFill(int[] ring, bool quads, HashSet<long> done, bool orientByNormals)
    {
        // RingKey ignores order, so the same loop found from another start vertex or direction
        // hits done and is skipped.
        long key = RingKey(ring);
        if (done.Contains(key)) return;
        done.Add(key);
        // Checked after marking done, so a ring that already exists as a face is not rechecked
        // later.
        if (builder.HasFace(ring)) return;
        // A quad whose diagonal is already an edge would overlap faces on that diagonal, so it is
        // skipped.
        if (ring.Length == 4 && (builder.HasEdge(ring[0], ring[2]) || builder.HasEdge(ring[1], ring[3]))) return;
        if (orientByNormals)
        {
            // Flip the ring when its winding disagrees with the summed vertex normals.
            Vector3 normalSum = Vector3.zero;
            for (int i = 0; i < ring.Length; i++) normalSum += builder.vertices[ring[i]].normal;
            Vector3 origin = builder.vertices[ring[0]].basePosition;
            // For a quad the two fan triangles (0,1,2) and (0,2,3) are summed to get the face
            // normal.
            Vector3 faceNormal = Vector3.Cross(builder.vertices[ring[1]].basePosition - origin, builder.vertices[ring[2]].basePosition - origin);
            if (ring.Length == 4)
                faceNormal += Vector3.Cross(builder.vertices[ring[2]].basePosition - origin, builder.vertices[ring[3]].basePosition - origin);
            // Reversing the ring in place is safe: done already holds its order-independent key.
            if (Vector3.Dot(faceNormal, normalSum) < 0f) System.Array.Reverse(ring);
        }
        if (ring.Length == 3 || quads)
        {
            // Only a successful AddFace counts toward lastFilled.
            if (builder.AddFace((int[])ring.Clone())) lastFilled++;
            return;
        }
        // Split along the shorter diagonal.
        Vector3 p0 = builder.vertices[ring[0]].basePosition;
        Vector3 p1 = builder.vertices[ring[1]].basePosition;
        Vector3 p2 = builder.vertices[ring[2]].basePosition;
        Vector3 p3 = builder.vertices[ring[3]].basePosition;
        // Rotating by one makes the shorter diagonal run from ring[0] to ring[2]; equal lengths
        // keep the 0-2 diagonal.
        if ((p0 - p2).sqrMagnitude > (p1 - p3).sqrMagnitude) ring = new[] { ring[1], ring[2], ring[3], ring[0] };
        if (builder.AddQuadPatch(ring, false) > 0) lastFilled++;
    }

    bool Near(int v, Vector3 center, float r2)
    {
        // Guards against indices outside the vertex list before reading them.
        if (v < 0 || v >= builder.vertices.Count) return false;
        return (builder.vertices[v].basePosition - center).sqrMagnitude <= r2;
    }

    /// <summary>
    /// Missing vertices map to the shared Empty list, which must never be changed.
    /// </summary>
    static List<int> Out(Dictionary<int, List<int>> g, int v) { List<int> l; return g.TryGetValue(v, out l) ? l : Empty; }
    static bool Has(Dictionary<int, List<int>> g, int from, int to) { return Out(g, from).Contains(to); }
    static void Link(Dictionary<int, List<int>> g, int from, int to)
    {
        List<int> l; if (!g.TryGetValue(from, out l)) { l = new List<int>(); g[from] = l; }
        // Duplicate links are ignored, so each neighbor appears once.
        if (!l.Contains(to)) l.Add(to);
    }

    // Canonical undirected edge key (smaller index first).
    static long UKey(int a, int b) { if (a > b) { int t = a; a = b; b = t; } return ((long)a << 32) | (uint)b; }

    /// <summary>Rotation/order-independent key for a ring.</summary>
    static long RingKey(int[] ring)
    {
        var s = (int[])ring.Clone();
        System.Array.Sort(s);
        long h = 17L;
        // Sorting loses the vertex order, so rings with the same vertex set share a key. Overflow
        // wraps silently, and distinct rings may collide.
        for (int i = 0; i < s.Length; i++) h = h * 1000003L + s[i];
        // Length is mixed in so a triangle and a quad over overlapping vertices differ.
        return h * 31L + s.Length;
    }
}
