using System;
using UnityEngine;

// Carves a few zones out of a panel next to a generated tunnel. The distance is
// measured from the first and last mask cell of each line, and cells closer than
// the band width plus a zone's extra depth are removed from the panel.
public static class SkeletonInset
{
    /// <summary>
    /// Mask and region must each hold at least w*h cells, laid out row-major (y * w + x). The
    /// region is never modified, and a fresh copy is returned. steps is left at 0 on every early
    /// return.
    /// </summary>
    public static bool[] Carve(bool[] mask, bool[] region, int w, int h, float W,
                               float maxIn, bool horiz,
                               float a0, float a1, int density, System.Random rnd,
                               out int steps)
    {
        int N = w * h;
        var panel = new bool[N];
        Array.Copy(region, panel, N);
        steps = 0;
        // With horiz set, each line is a column (outer runs over x, inner over y). Otherwise each
        // line is a row.
        int outer = horiz ? w : h, inner = horiz ? h : w;

        var mDist = new bool[N]; var pDist = new bool[N];
        bool any = false;
        for (int a = 0; a < outer; a++)
        {
            int first = -1, last = -1;
            for (int s = 0; s < inner; s++)
            {
                int i = horiz ? s * w + a : a * w + s;
                if (!mask[i]) continue;
                if (first < 0) first = s;
                last = s;
            }
            // A line with no mask cell seeds nothing, so its cells are measured only from other
            // lines' ends.
            if (first < 0) continue;
            mDist[horiz ? first * w + a : a * w + first] = true;
            pDist[horiz ? last * w + a : a * w + last] = true;
            any = true;
        }
        if (!any) return panel;

        float arc = Mathf.Max(1f, a1 - a0);
        // Example: maxIn 20 and W 6 give depthMax 9.8. If maxIn minus W is under about 1.43,
        // depthMax falls below 1 and the panel comes back uncarved.
        float depthMax = (maxIn - W) * 0.7f;
        if (depthMax < 1f) return panel;

        // between 1 and 3 zones, more with higher density
        int zones = Mathf.Clamp(1 + (density - 1) / 4, 1, 3);
        bool atLower = rnd.NextDouble() < 0.5;
        float baseC = a0 + arc * (atLower ? Range(rnd, 0.55f, 0.8f) : Range(rnd, 0.2f, 0.45f));
        int baseSide = rnd.Next(2);

        var zList = new Zone[zones];
        int zc = 0;
        for (int z = 0; z < zones; z++)
        {
            var t = new Zone();
            // The first two zones take opposite sides, so with two or more zones both ends are
            // carved. A third zone picks its side at random.
            t.side = z < 2 ? (baseSide + z) & 1 : rnd.Next(2);
            // a zone shallower than one cell is skipped
            t.extra = Mathf.Min(depthMax, W * Range(rnd, 0.9f, 2f));
            if (t.extra < 1f) continue;

            float bulge = arc * Range(rnd, 0.35f, 0.6f);
            if (rnd.NextDouble() < 0.55)
            {
                // many zones butt directly to an end, but not always
                if (atLower) { t.s0 = a1 - bulge; t.s1 = a1 + arc; }
                else { t.s0 = a0 - arc; t.s1 = a0 + bulge; }
            }
            else
            {
                // centred near the shared base point
                float cc = baseC + arc * Range(rnd, -0.12f, 0.12f);
                t.s0 = cc - bulge * 0.5f; t.s1 = cc + bulge * 0.5f;
            }
            t.ramp = Mathf.Max(1f, t.extra * MechaLineRules.StepAlong(3, rnd));
            zList[zc++] = t;
        }
        if (zc == 0) return panel;

        // SkeletonDistance.Edt is called on all three returns of the zone loop only after zones
        // exist. Side 0 measures from the first mask cell of each line and side 1 from the last.
        var dm = SkeletonDistance.Edt(mDist, w, h);
        var dpDist = SkeletonDistance.Edt(pDist, w, h);

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                if (!panel[i]) continue;
                // The cell centre is taken along the line direction, on the same axis as a0, a1,
                // s0 and s1.
                float c = (horiz ? x : y) + 0.5f;
                for (int z = 0; z < zc; z++)
                {
                    var t = zList[z];
                    float s = Ramp(c, t);
                    if (s <= 0f) continue;
                    float dist = (t.side == 0 ? dm[i] : dpDist[i]) + 0.5f;
                    // Example: W 4, extra 6, and s 0.5 carve every cell closer than 7. The break
                    // stops at the first zone that removes the cell.
                    if (dist < W + t.extra * s)
                    {
                        panel[i] = false;
                        break;
                    }
                }
            }
        }
        // This counts zones that were built, even if none of them removed a cell.
        steps = zc;
        return panel;
    }

    // full depth inside the arc, linear falloff over the ramp beyond it
    static float Ramp(float c, Zone t)
    {
        if (c >= t.s0 && c <= t.s1) return 1f;
        // Example: s0 10 and ramp 4 give 0.5 at c = 8 and 0 from c = 6 down. A ramp of at least 1
        // keeps the division safe.
        if (c < t.s0) return Mathf.Clamp01(1f - (t.s0 - c) / t.ramp);
        return Mathf.Clamp01(1f - (c - t.s1) / t.ramp);
    }

    static float Range(System.Random rnd, float lo, float hi)
    {
        return lo + (hi - lo) * (float)rnd.NextDouble();
    }

    class Zone
    {
        public int side;
        public float s0, s1, ramp, extra;
    }
}
