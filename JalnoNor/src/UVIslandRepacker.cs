/*
 * Rebuilds the UVs of an unwrap result so its islands sit side by side in one square atlas of the
 * given resolution. Repack scales the old UVs to texels, joins vertices that share a triangle into
 * islands with Find and Union, lays tall islands on their side and sorts them tallest first. A
 * binary search over the scale calls Fits, which shelf-packs the island boxes and writes each
 * island's corner into a shared slot array; the slots at the best scale place the final UVs.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Repacks the UV islands of an unwrap result into one square atlas. Islands are found
/// through shared vertices and turned so that they lie flat. They are sorted by height
/// and packed in shelves. The largest scale that still fits is found by a binary search.
/// </summary>
public static class UVIslandRepacker
{
    /// <summary>
    /// How many times the scale range is halved; the search stops after this many tries.
    /// </summary>
    public const int SearchSteps = 32;

    /// <summary>
    /// Returns false, with r untouched, on empty input, no used vertex, zero-size islands or no
    /// fitting scale; only on success are the UVs and atlas fields replaced.
    /// </summary>
    public static bool Repack(ref CWUVAtlasBridge.UnwrapResult r, int resolution, int padding)
    {
        if (r.uvs == null || r.indices == null || resolution <= 0) return false;
        if (padding < 0) padding = 0;

        int vertexCount = r.uvs.Length;
        int triangleCount = r.indices.Length / 3;
        float width = r.atlasWidth > 0 ? r.atlasWidth : resolution;
        float height = r.atlasHeight > 0 ? r.atlasHeight : resolution;

        // UVs in texels, so islands keep their proportions
        Vector2[] texel = new Vector2[vertexCount];
        for (int v = 0; v < vertexCount; v++)
            texel[v] = new Vector2(r.uvs[v].x * width, r.uvs[v].y * height);

        // Joining the corners of every triangle puts all vertices linked through shared triangles
        // in one set, which becomes one island.
        int[] parent = new int[vertexCount];
        for (int v = 0; v < vertexCount; v++) parent[v] = v;
        for (int t = 0; t < triangleCount; t++)
        {
            Union(parent, r.indices[t * 3], r.indices[t * 3 + 1]);
            Union(parent, r.indices[t * 3], r.indices[t * 3 + 2]);
        }

        // Vertices that no triangle refers to join no island, keep island -1 and end at (0,0).
        bool[] used = new bool[vertexCount];
        for (int i = 0; i < r.indices.Length; i++) used[r.indices[i]] = true;

        Dictionary<int, int> islandOfRoot = new Dictionary<int, int>();
        List<List<int>> islands = new List<List<int>>();
        int[] islandOf = new int[vertexCount];
        for (int v = 0; v < vertexCount; v++)
        {
            islandOf[v] = -1;
            if (!used[v]) continue;
            int root = Find(parent, v);
            int island;
            if (!islandOfRoot.TryGetValue(root, out island))
            {
                island = islands.Count;
                islandOfRoot[root] = island;
                islands.Add(new List<int>());
            }
            islands[island].Add(v);
            islandOf[v] = island;
        }

        int islandCount = islands.Count;
        if (islandCount == 0) return false;

        Vector2[] min = new Vector2[islandCount];
        Vector2[] size = new Vector2[islandCount];
        for (int k = 0; k < islandCount; k++)
        {
            Bounds2(texel, islands[k], out min[k], out size[k]);
            // A quarter turn, (x, y) to (-y, x), makes every box at least as wide as tall, so
            // shelf rows stay low; the bounds are taken again because the turned points have a new
            // corner.
            if (size[k].y > size[k].x)
            {
                // lay a tall island on its side
                List<int> members = islands[k];
                for (int i = 0; i < members.Count; i++)
                {
                    Vector2 p = texel[members[i]];
                    texel[members[i]] = new Vector2(-p.y, p.x);
                }
                Bounds2(texel, islands[k], out min[k], out size[k]);
            }
        }

        int[] order = new int[islandCount];
        for (int k = 0; k < islandCount; k++) order[k] = k;
        // Tallest first, wider first on ties, so the first island of each shelf sets its row
        // height.
        System.Array.Sort(order, (x, y) =>
        {
            int byHeight = size[y].y.CompareTo(size[x].y);
            if (byHeight == 0) return size[y].x.CompareTo(size[x].x);
            return byHeight;
        });

        float largest = 0f;
        for (int k = 0; k < islandCount; k++)
            largest = Mathf.Max(largest, Mathf.Max(size[k].x, size[k].y));
        if (largest <= 0f) return false;

        // Each box carries its padding and placement adds one more, so packing stays within
        // resolution minus padding. With resolution 1024, padding 4 and a 508-texel largest
        // island, avail is 1020 and high is 1016 / 508 = 2, where that island plus padding just
        // fills a row. If avail is not above padding, high is not positive and the search ends
        // with no result.
        int avail = resolution - padding;
        Vector2Int[] slot = new Vector2Int[islandCount];
        float low = 0f;
        float high = (avail - padding) / largest;
        float best = -1f;
        for (int step = 0; step < SearchSteps; step++)
        {
            float scale = (low + high) * 0.5f;
            if (scale <= 0f) break;
            if (Fits(order, size, scale, padding, avail, slot))
            {
                best = scale;
                low = scale;
            }
            else high = scale;
        }
        // Fits runs again at best because the last scale tried may have failed and left slot
        // written for another scale.
        if (best <= 0f || !Fits(order, size, best, padding, avail, slot)) return false;

        Vector2[] packed = new Vector2[vertexCount];
        for (int v = 0; v < vertexCount; v++)
        {
            int island = islandOf[v];
            if (island < 0)
            {
                packed[v] = Vector2.zero;
                continue;
            }
            // Offset from the island's corner, scaled, moved to its slot plus the padding margin,
            // then divided by the resolution to return to 0..1.
            Vector2 local = (texel[v] - min[island]) * best;
            packed[v] = new Vector2((local.x + slot[island].x + padding) / resolution,
                                    (local.y + slot[island].y + padding) / resolution);
        }

        // Utilization is the summed area of the packed UV triangles, half the absolute cross
        // product each, as a fraction of the unit square.
        float covered = 0f;
        for (int t = 0; t < triangleCount; t++)
        {
            Vector2 a = packed[r.indices[t * 3]];
            Vector2 b = packed[r.indices[t * 3 + 1]];
            Vector2 c = packed[r.indices[t * 3 + 2]];
            covered += Mathf.Abs((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x)) * 0.5f;
        }

        r.uvs = packed;
        r.chartCount = islandCount;
        r.utilization = covered;
        r.atlasWidth = resolution;
        r.atlasHeight = resolution;
        r.chartOfVertex = null;
        r.chartMaterial = null;
        return true;
    }

    /// <summary>
    /// Boxes go left to right in sorted order; one that would cross avail starts a new row above
    /// the tallest box so far in this row. Example with avail 1020: widths 600 then 500 put the
    /// second at x 0 on the next row. Slot is written as it goes, even when the call fails.
    /// </summary>
    static bool Fits(int[] order, Vector2[] size, float s, int padding, int avail, Vector2Int[] slot)
    {
        int x = 0;
        int y = 0;
        int rowHeight = 0;
        for (int i = 0; i < order.Length; i++)
        {
            int island = order[i];
            int w = Mathf.CeilToInt(size[island].x * s) + padding;
            int h = Mathf.CeilToInt(size[island].y * s) + padding;
            if (w > avail || h > avail) return false;
            if (x + w > avail)
            {
                y += rowHeight;
                x = 0;
                rowHeight = 0;
            }
            if (y + h > avail) return false;
            slot[island] = new Vector2Int(x, y);
            x += w;
            if (h > rowHeight) rowHeight = h;
        }
        return true;
    }

    static void Bounds2(Vector2[] p, List<int> vs, out Vector2 min, out Vector2 size)
    {
        Vector2 lo = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 hi = new Vector2(float.MinValue, float.MinValue);
        for (int i = 0; i < vs.Count; i++)
        {
            Vector2 q = p[vs[i]];
            if (q.x < lo.x) lo.x = q.x;
            if (q.y < lo.y) lo.y = q.y;
            if (q.x > hi.x) hi.x = q.x;
            if (q.y > hi.y) hi.y = q.y;
        }
        min = lo;
        size = hi - lo;
    }

    /// <summary>
    /// Path halving: each step points a vertex at its grandparent, so later lookups on that chain
    /// get shorter.
    /// </summary>
    static int Find(int[] parent, int v)
    {
        while (parent[v] != v)
        {
            parent[v] = parent[parent[v]];
            v = parent[v];
        }
        return v;
    }

    /// <summary>
    /// b's root hangs under a's root with no rank; Find's halving keeps the chains short.
    /// </summary>
    static void Union(int[] parent, int a, int b)
    {
        a = Find(parent, a);
        b = Find(parent, b);
        if (a != b) parent[b] = a;
    }
}
