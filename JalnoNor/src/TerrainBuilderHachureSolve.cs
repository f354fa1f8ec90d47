using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The hachure read's morphology, its enclosure field and its hill-height solve, kept free of
/// the read's file and undo work.
///
/// The ink mask is cleaned with grey-scale opening and closing over a disk, turned into an
/// <b>enclosure</b> field (how many of a ring of directions meet ink within reach), and the
/// heights are solved as a weighted distance from the flat, open cells; see
/// <see cref="Heights"/>.
/// </summary>
public static class TerrainBuilderHachureSolve
{
    // --- The cleanup: opening and closing over a disk ---

    /// <summary>The integer offsets of a disk of radius r, for the morphology below.</summary>
    private static void DiskOffsets(int r, out int[] dxs, out int[] dys)
    {
        List<int> xs = new List<int>();
        List<int> ys = new List<int>();
        // The 0.3 pad rounds the disk outward. At r = 1 the limit is 1.69, so the diagonals
        // (distance 2) stay out and the disk is a plus of 5 cells.
        float lim = (r + 0.3f) * (r + 0.3f);
        for (int dy = -r; dy <= r; dy++)
        {
            for (int dx = -r; dx <= r; dx++)
            {
                if (dx * dx + dy * dy > lim) continue;
                xs.Add(dx);
                ys.Add(dy);
            }
        }
        dxs = xs.ToArray();
        dys = ys.ToArray();
    }

    /// <summary>Grey-scale morphology over a disk: dilate reaches the neighbourhood MAXIMUM,
    /// erode the MINIMUM. Edges clamp, so a result never invents land off the map.</summary>
    public static float[] Morph(float[] a, int w, int h, int r, bool dilate)
    {
        // Radius 0 returns a copy, not the same array, so a caller can write to the result without
        // touching the input.
        if (r < 1) return (float[])a.Clone();
        DiskOffsets(r, out int[] dxs, out int[] dys);
        float[] outp = new float[a.Length];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float best = dilate ? float.MinValue : float.MaxValue;
                for (int i = 0; i < dxs.Length; i++)
                {
                    int sx = x + dxs[i];
                    // Samples past the edge take the edge value, so dilate and erode never bring
                    // in values from off the map.
                    if (sx < 0) sx = 0; else if (sx >= w) sx = w - 1;
                    int sy = y + dys[i];
                    if (sy < 0) sy = 0; else if (sy >= h) sy = h - 1;
                    float v = a[sy * w + sx];
                    if (dilate) { if (v > best) best = v; } else if (v < best) best = v;
                }
                outp[y * w + x] = best;
            }
        }
        return outp;
    }

    /// <summary>Thin lines go (open), then small gaps fill (close). A pass of 0 is off, and
    /// the field comes back unchanged when both are off.</summary>
    public static float[] Clean(float[] s, int w, int h, int thin, int seal)
    {
        float[] outp = s;
        // Opening first erases ink narrower than the disk before closing can bridge it; swapping
        // the order would let closing join roads and lettering into bands that opening then keeps.
        if (thin > 0) outp = Morph(Morph(outp, w, h, thin, false), w, h, thin, true);
        // Closing is dilate then erode, so gaps up to about twice the radius fill while band edges
        // return close to where they were. A large radius also fills narrow light ridge tops.
        if (seal > 0) outp = Morph(Morph(outp, w, h, seal, true), w, h, seal, false);
        return outp;
    }

    // --- The enclosure field, and the heights ---

    /// <summary>How enclosed each cell is: the share of K ring directions whose spoke, from two
    /// cells out to <paramref name="reach"/>, meets ink before it leaves the map. Ink cells
    /// count as fully enclosed.</summary>
    public static float[] Enclosure(bool[] band, int w, int h, int K, int reach)
    {
        float[] enc = new float[w * h];
        // With no directions or a reach under 2 no spoke can take a step, so every cell returns as
        // 0, even ink.
        if (K < 1 || reach < 2) return enc;
        // Each ring direction's steps out, rounded once and shared by every cell.
        int[][] rx = new int[K][];
        int[][] ry = new int[K][];
        for (int t = 0; t < K; t++)
        {
            float ang = t * Mathf.PI * 2f / K;
            float cdx = Mathf.Cos(ang), cdy = Mathf.Sin(ang);
            rx[t] = new int[reach + 1];
            ry[t] = new int[reach + 1];
            for (int s = 0; s <= reach; s++)
            {
                // The spoke offsets are rounded once per direction and shared by every cell; this
                // keeps the inner loop to integer lookups.
                rx[t][s] = Mathf.RoundToInt(cdx * s);
                ry[t][s] = Mathf.RoundToInt(cdy * s);
            }
        }
        float inv = 1f / K;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                if (band[i]) { enc[i] = 1f; continue; } // Ink counts as enclosed.
                int hit = 0;
                for (int t = 0; t < K; t++)
                {
                    int[] px = rx[t], py = ry[t];
                    // Steps 0 and 1 are skipped, so ink right beside a light cell does not count
                    // as a ring on its own.
                    for (int s = 2; s <= reach; s++)
                    {
                        int cx = x + px[s], cy = y + py[s];
                        // A spoke that leaves the map counts as open, so light ground near the map
                        // edge reads as low.
                        if (cx < 0 || cy < 0 || cx >= w || cy >= h) break; // Past the edge: open land.
                        if (band[cy * w + cx]) { hit++; break; }
                    }
                }
                enc[i] = hit * inv;
            }
        }
        return enc;
    }

    /// <summary>The heights as a weighted distance from the flat ground. A cell below
    /// <paramref name="flatLevel"/> whose enclosure is below <paramref name="seedBelow"/> is a
    /// seed at 0. Each cell carries a step cost: flat cells the crown plus the leak times their
    /// enclosure over seedBelow, the rest their own slope. A step between 8-neighbours costs the
    /// mean of the two cells' costs times the step's length, and each cell's height is its
    /// cheapest path to a seed. With no seed at all the map's border seeds instead; cells no
    /// path reaches are 0.</summary>
    public static float[] Heights(float[] slope, float[] enc, int w, int h, float flatLevel,
        float seedBelow, float crown, float leak, out int seeds)
    {
        int cells = w * h;
        float[] heights = new float[cells];
        float[] dist = new float[cells];
        var pq = new TerrainBuilderMinHeap(cells);
        seeds = 0;

        for (int i = 0; i < cells; i++)
        {
            bool isFlat = slope[i] < flatLevel;
            // The step cost of the cell: flats pay the crown plus the leak over seedBelow.
            heights[i] = isFlat ? crown + leak * Mathf.Max(0f, enc[i] - seedBelow) : slope[i];
            dist[i] = float.MaxValue;
            // Only open flat cells seed at 0. Flat cells inside a ring keep their cost and rise
            // with the distance from the seeds.
            if (!isFlat || enc[i] >= seedBelow) continue;
            dist[i] = 0f;
            pq.Push(0f, i);
            seeds++;
        }

        // The border is seeded only when no cell qualified, so the solve always has somewhere to
        // start.
        if (seeds == 0)
        {
            // No open flat anywhere: seed the border ring so the field still rises from the edges.
            for (int x = 0; x < w; x++)
            {
                Seed(dist, pq, x);
                Seed(dist, pq, (h - 1) * w + x);
            }
            for (int y = 0; y < h; y++)
            {
                Seed(dist, pq, y * w);
                Seed(dist, pq, y * w + w - 1);
            }
        }

        int[] ngx = { -1, 1, 0, 0, -1, 1, -1, 1 };
        int[] ngy = { 0, 0, -1, 1, -1, -1, 1, 1 };
        float[] ncost = { 1, 1, 1, 1, 1.41421f, 1.41421f, 1.41421f, 1.41421f };
        while (pq.Pop(out float d, out int ci))
        {
            // A cell can sit in the heap several times, because it is pushed again each time a
            // cheaper distance is found. Only the entry matching its settled distance expands it.
            if (d > dist[ci]) continue; // Stale: settled lower already.
            int cy = ci / w, cx = ci - cy * w;
            float cs = heights[ci];
            for (int k = 0; k < 8; k++)
            {
                int nx = cx + ngx[k], ny = cy + ngy[k];
                if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                int np_ = ny * w + nx;
                // The step cost is the mean of both cells' costs times the step length, so a
                // diagonal step over slope 0.2 adds 1.41421 * 0.2, about 0.283.
                float nd = d + ncost[k] * 0.5f * (cs + heights[np_]);
                if (nd < dist[np_])
                {
                    dist[np_] = nd;
                    pq.Push(nd, np_);
                }
            }
        }

        for (int i = 0; i < cells; i++)
            if (dist[i] == float.MaxValue) dist[i] = 0f;
        return dist;
    }

    /// <summary>Seed a boundary cell at distance zero.</summary>
    private static void Seed(float[] dist, TerrainBuilderMinHeap heap, int k)
    {
        // The corner cells come up in both the row loop and the column loop; this keeps them from
        // being pushed twice.
        if (dist[k] == 0f) return;
        dist[k] = 0f;
        heap.Push(0f, k);
    }

    /// <summary>The p-th percentile of a field (p in 0 .. 1), by sorting a clone.</summary>
    public static float Percentile(float[] a, float p)
    {
        if (a == null || a.Length == 0) return 0f;
        float[] c = (float[])a.Clone();
        System.Array.Sort(c);
        // The index is rounded, not interpolated. Example: p 0.5 over 5 values picks c[2].
        int i = Mathf.Clamp(Mathf.RoundToInt(p * (c.Length - 1)), 0, c.Length - 1);
        return c[i];
    }
}
