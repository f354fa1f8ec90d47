/*
 * Generates a tileable cellular pattern on the CPU from one jittered seed per cell of an n×n grid.
 * For each pixel it finds the nearest and second-nearest seeds, wrapping cells around the edges.
 * The nearest distance raised to pinch gives height, normalized by the largest value. The distance
 * to the bisector of the two seeds gives edge lines, with a smooth core and Gaussian glow. Build
 * fills heightPixels and edgePixels and creates no Unity objects.
 */
using System;
using UnityEngine;

public class PinchedCellsField
{
    public int   size         = 1024;
    public int   cellsAcross  = 5;
    public float jitter      = 0.85f;
    public float pinch       = 1.8f;
    public float lineWidthPixels = 2.2f;
    public float glowWidthPixels = 9f;
    public float glowAmount      = 0.35f;
    public int   seed        = 1977;

    public Color32[] heightPixels;
    public Color32[] edgePixels;

    /// <summary>
    /// Seed offsets inside their unit cell, indexed y * n + x.
    /// </summary>
    Vector2[] seeds;

    public void Build()
    {
        int n = Mathf.Max(1, cellsAcross);
        MakeSeeds(n);

        int total = size * size;
        heightPixels = new Color32[total];
        edgePixels   = new Color32[total];

        float[] sample = new float[total];
        float maxRadius = 0.0001f;

        // u and v are in cell units; e.g. size 1024 with 5 cells gives 204.8 pixels per cell, so a
        // 2.2-pixel line is about 0.0107 cells wide.
        float pixelsPerCell = (float)size / n;
        float lineWorld = Mathf.Max(0.3f, lineWidthPixels) / pixelsPerCell;
        float glowWorld = Mathf.Max(0.3f, glowWidthPixels) / pixelsPerCell;

        for (int py = 0; py < size; py++)
        {
            float v   = (py + 0.5f) / pixelsPerCell;
            int   cellY = Mathf.FloorToInt(v);

            for (int px = 0; px < size; px++)
            {
                float u   = (px + 0.5f) / pixelsPerCell;
                int   cellX = Mathf.FloorToInt(u);

                float  bestSq  = float.MaxValue;
                float  secondSq = float.MaxValue;
                Vector2 bestPt   = Vector2.zero;
                Vector2 secondPt = Vector2.zero;

                // Searches cells up to two away in each direction for the two nearest seeds.
                for (int dy = -2; dy <= 2; dy++)
                {
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        int wrapX = cellX + dx;
                        int wrapY = cellY + dy;

                        // Wraps the cell index into 0..n-1, also for negatives (e.g. -1 gives 4
                        // when n is 5), so the pattern repeats and the texture tiles.
                        int sourceX = ((wrapX % n) + n) % n;
                        int sourceY = ((wrapY % n) + n) % n;

                        Vector2 offset = seeds[sourceY * n + sourceX];

                        // Uses the unwrapped cell position, so distances stay continuous across
                        // the texture border.
                        float sx = wrapX + offset.x;
                        float sy = wrapY + offset.y;

                        float ex = sx - u;
                        float ey = sy - v;
                        float dsq = ex * ex + ey * ey;

                        if (dsq < bestSq)
                        {
                            secondSq = bestSq;
                            secondPt = bestPt;
                            bestSq   = dsq;
                            bestPt   = new Vector2(sx, sy);
                        }
                        else if (dsq < secondSq)
                        {
                            secondSq = dsq;
                            secondPt = new Vector2(sx, sy);
                        }
                    }
                }

                // Pinch is held at 0.5 or more before it shapes the distance curve.
                float radius = Mathf.Pow(Mathf.Sqrt(bestSq), Mathf.Max(0.5f, pinch));

                int  index = py * size + px;
                sample[index] = radius;
                if (radius > maxRadius) maxRadius = radius;

                Vector2 diff = secondPt - bestPt;
                float   diffMag = diff.magnitude;
                float   lineSignal = 0f;
                if (diffMag > 1e-5f)
                {
                    diff /= diffMag;
                    Vector2 midpoint = (bestPt + secondPt) * 0.5f;
                    // Projects the pixel's offset from the seeds' midpoint onto their unit
                    // direction, which gives the distance to the border between the two cells.
                    lineSignal = Mathf.Abs((u - midpoint.x) * diff.x + (v - midpoint.y) * diff.y);
                }

                // 1 on the border, falling to 0 at lineWorld, then smoothstepped.
                float crisp = Mathf.Clamp01(1f - lineSignal / lineWorld);
                crisp = crisp * crisp * (3f - 2f * crisp);

                // Gaussian falloff over glowWorld scaled by glowAmount; its sum with crisp is
                // clamped to 1 below.
                float glow = Mathf.Exp(-(lineSignal * lineSignal) / (glowWorld * glowWorld)) * glowAmount;

                byte edge = (byte)Mathf.RoundToInt(Mathf.Clamp01(crisp + glow) * 255f);
                // The edge value fills all four channels, alpha included.
                edgePixels[index] = new Color32(edge, edge, edge, edge);
            }
        }

        for (int i = 0; i < total; i++)
        {
            // The starting maxRadius of 0.0001 keeps this division nonzero; height alpha is always
            // 255.
            byte value = (byte)Mathf.RoundToInt(Mathf.Clamp01(sample[i] / maxRadius) * 255f);
            heightPixels[i] = new Color32(value, value, value, 255);
        }
    }

    void MakeSeeds(int n)
    {
        seeds = new Vector2[n * n];
        // A fixed seed gives the same pattern each time; clamped jitter keeps each offset within
        // 0.5 ± 0.5·jitter of its cell centre.
        var rng = new System.Random(seed);
        float amount = Mathf.Clamp01(jitter);
        for (int i = 0; i < seeds.Length; i++)
        {
            float rx = (float)rng.NextDouble() - 0.5f;
            float ry = (float)rng.NextDouble() - 0.5f;
            seeds[i] = new Vector2(0.5f + rx * amount, 0.5f + ry * amount);
        }
    }
}
