using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Gives every fillable cell of the sandstorm field its distance, in cells, to the nearest bound: a taller wall, a higher
/// non-fillable neighbour, or a solid column beside it. The distances are seeded at cells next to a bound and relaxed
/// outward over the 8-neighbourhood. They drive the taper (T, Hold), the depth cap near walls (CapDepth, WallDepth)
/// and the wave speed near bounds (Speed). The rebuild runs only when the field geometry or the settings change.
/// </summary>
public class SandstormCorners : MonoBehaviour
{
    public SandstormField field;
    public SandstormRim rim;

    public float reachCells = 12f;
    public float slopeCells;
    public float slopeRatio = 2f;
    public float cornerBoost = 2f;
    public int topScanCells = 4;

    public int builtFor = -1;
    public float builtReach = -1f;
    public float builtSlope = -1f;
    public float[] cornerCells;
    /// <summary>Surface height of the bound each cell's distance came from (float.MaxValue when there is none).</summary>
    public float[] backingTop;
    /// <summary>The cell that set backingTop[k] (-1 when there is none or the bound was a solid column).</summary>
    public int[] backingK;
    public const float NoBacking = 1e9f;

    public int seeds, inReach, buildMs;

    /// <summary>True when the distances exist for the field's current geometry and settings.</summary>
    public bool Ensure()
    {
        if (field == null || rim == null || field.hit == null) return false;
        int nx = field.nx, ny = field.ny, n = nx * ny;
        // The cached result stays valid only while the field build count and both settings that
        // affect the reach match.
        if (builtFor == field.builds && Mathf.Approximately(builtReach, reachCells)
            && Mathf.Approximately(builtSlope, slopeCells) && cornerCells != null && cornerCells.Length == n) return true;
        if (!rim.Ensure()) return false;
        Build();
        return true;
    }

    void Build()
    {
        var sw = Stopwatch.StartNew();
        int nx = field.nx, ny = field.ny, n = nx * ny;
        bool[] hit = field.hit;
        bool[] valid = rim.valid;
        float[] surf = field.surfH;
        float hCliff = rim.cliffCells * field.cell;
        // farCells is at least 1 and covers the larger of reachCells and slopeCells, so CapDepth's
        // ramp has distances to read.
        float farCells = Mathf.Max(1f, Mathf.Max(reachCells, slopeCells)); // beyond here distances are not spread further
        cornerCells = new float[n];
        backingTop = new float[n];
        backingK = new int[n];
        for (int k = 0; k < n; k++) { cornerCells[k] = NoBacking; backingTop[k] = float.MaxValue; backingK[k] = -1; }

        // Queue order is not by distance, so distances relax until no neighbour improves.
        var q = new Queue<int>(); bool[] inQ = new bool[n];
        seeds = 0;
        for (int j = 0; j < ny; j++)
            for (int i = 0; i < nx; i++)
            {
                int k = j * nx + i;
                if (!valid[k]) continue;
                // A bound is a side neighbour that is a solid column above this cell's surface, a wall taller than the
                // cliff height, or a non-fillable neighbour clearly above this cell.
                float seedV = NoBacking; float seedBack = float.MaxValue; int seedBackOf = -1;
                for (int d = 0; d < 4; d++)
                {
                    int ni = i + SandstormRim.DI[d], nj = j + SandstormRim.DJ[d];
                    if (ni < 0 || nj < 0 || ni >= nx || nj >= ny) continue;
                    int nk = nj * nx + ni;
                    float back; int backOf;
                    if (!hit[nk])
                    {
                        // An empty neighbour counts as a bound only if its column is solid 1.5
                        // cells above this cell's surface. That margin keeps a mere ledge at the
                        // same level from counting.
                        if (!field.ColumnSolidAt(nk, surf[k] + field.cell * 1.5f, out float backY)) continue;
                        back = backY; backOf = -1;
                    }
                    else
                    {
                        // A valid neighbour must rise more than hCliff. A neighbour that is not
                        // fillable only has to rise a quarter cell.
                        bool wall = surf[nk] - surf[k] > hCliff, foreign = !valid[nk] && surf[nk] > surf[k] + field.cell * 0.25f;
                        if (!wall && !foreign) continue;
                        back = surf[nk];                           // the neighbour cell surface itself is part of the bound
                        backOf = nk;
                        // Follow the rise further out in the same direction while it keeps climbing.
                        for (int step = 2; step <= topScanCells; step++)
                        {
                            int mi = i + SandstormRim.DI[d] * step, mj = j + SandstormRim.DJ[d] * step;
                            if (mi < 0 || mj < 0 || mi >= nx || mj >= ny) break;
                            int mk = mj * nx + mi;
                            // The scan stops at the first empty cell or dip, so back ends up as
                            // the top of a steadily rising run within topScanCells.
                            if (!hit[mk] || surf[mk] < back) break;
                            back = surf[mk];
                            backOf = mk;
                        }
                    }
                    // The seed distance comes from the rim, not from 0, so a seed can start
                    // partway into a cell.
                    float v = rim.RimDist(k, d);
                    // Of several bounding sides, the one with the smallest rim distance supplies
                    // the backing data.
                    if (v < seedV) { seedV = v; seedBack = back; seedBackOf = backOf; }
                }
                if (seedV >= NoBacking) continue;               // no bound in reach
                cornerCells[k] = seedV;
                backingTop[k] = seedBack;
                backingK[k] = seedBackOf;
                q.Enqueue(k); inQ[k] = true; seeds++;
            }
        while (q.Count > 0)
        {
            int k = q.Dequeue(); inQ[k] = false;
            float v = cornerCells[k];
            // Cells at or beyond farCells are not spread further. Their neighbours may keep
            // NoBacking.
            if (v >= farCells) continue;
            int ci = k % nx, cj = k / nx;
            for (int dj = -1; dj <= 1; dj++)
                for (int di = -1; di <= 1; di++)
                {
                    if (di == 0 && dj == 0) continue;
                    int i = ci + di, j = cj + dj;
                    if (i < 0 || j < 0 || i >= nx || j >= ny) continue;
                    int nk = j * nx + i;
                    // Propagation only crosses cells the rim reports as joined, so distances do
                    // not leak across a cliff or gap.
                    if (!rim.Joined(k, nk)) continue;
                    float nv = v + (di == 0 || dj == 0 ? 1f : 1.41421f);          // side step 1, diagonal step sqrt 2
                    // The small tolerance stops float noise from re-queueing cells endlessly.
                    if (nv >= cornerCells[nk] - 0.0001f) continue;
                    cornerCells[nk] = nv;
                    // The backing data travels with the distance, so each cell points at the bound
                    // its shortest path came from.
                    backingTop[nk] = backingTop[k];
                    backingK[nk] = backingK[k];
                    if (!inQ[nk]) { q.Enqueue(nk); inQ[nk] = true; }
                }
        }

        inReach = 0;
        for (int k = 0; k < n; k++) if (cornerCells[k] < farCells) inReach++;
        builtFor = field.builds; builtReach = reachCells; builtSlope = slopeCells;
        buildMs = (int)sw.ElapsedMilliseconds;
    }

    /// <summary>0 at a bound, rising to 1 at reachCells and beyond (1 also where no bound is in reach).</summary>
    public float T(int k)
    {
        if (cornerCells == null || k < 0 || k >= cornerCells.Length) return 1f;
        float v = cornerCells[k];
        if (v >= NoBacking) return 1f;
        // The floor of 1 on reachCells avoids a division by zero; with reachCells 12, a distance
        // of 3 gives 0.25.
        return Mathf.Clamp01(v / Mathf.Max(1f, reachCells));
    }

    /// <summary>flat is the uncorrected 0..1 level; near a bound it is pushed toward 1.</summary>
    public float Hold(int k, float flat)
    {
        float f = Mathf.Clamp01(flat);
        float m = 1f - T(k);
        // This is a quadratic ease: at T = 0.5, m = 0.5, so flat 0.4 becomes 0.4 + 0.6*0.25 =
        // 0.55.
        return f + (1f - f) * m * m;
    }

    /// <summary>
    /// The cap on a cell's raised depth: flat * maxDepth away from bounds, blended toward the wall's remaining climb
    /// (WallDepth) as the cell nears a bound, over a ramp at least reachCells long and longer for taller walls.
    /// </summary>
    public float CapDepth(int k, float maxDepth, float flat)
    {
        float cap = Mathf.Clamp01(flat) * maxDepth;
        if (cornerCells == null || k < 0 || k >= cornerCells.Length) return cap;
        float v = cornerCells[k];
        if (v >= NoBacking) return cap;
        float wall = WallDepth(k, maxDepth);
        // Taller walls lengthen the ramp. For example, wall = 2, cell = 0.1 and slopeRatio = 2
        // give 40 cells, which beats reachCells 12.
        float ramp = Mathf.Max(Mathf.Max(1f, reachCells), slopeRatio * wall / Mathf.Max(1e-6f, field.cell));
        float f = 1f - Mathf.Clamp01(v / ramp);
        if (f <= 0f) return cap;
        // The Max keeps a wall lower than cap from lowering the cap.
        return Mathf.Max(cap, Mathf.Lerp(cap, wall, f * f));
    }

    /// <summary>
    /// The wall's remaining climb at this cell: the bound's surface plus the depth already on the bound's cell, above this
    /// cell's surface, capped at maxDepth.
    /// </summary>
    public float WallDepth(int k, float maxDepth)
    {
        float wall = maxDepth;
        if (backingTop != null && k >= 0 && k < backingTop.Length && backingTop[k] < float.MaxValue && field != null && field.surfH != null)
        {
            int bk = backingK[k];
            // The depth on the bound's cell raises the wall it offers. A solid-column bound (bk =
            // -1) adds nothing.
            float depth = bk >= 0 && field.depth != null && bk < field.depth.Length ? field.depth[bk] : 0f;
            float room = backingTop[k] + depth - field.surfH[k];
            // A bound below this cell's surface gives zero room, never a negative value.
            if (room < wall) wall = Mathf.Max(0f, room);
        }
        return wall;
    }

    /// <summary>The cell whose surface bounds this cell (-1 when there is none or the bound was a solid column).</summary>
    public int BackingCell(int k)
    {
        if (backingK == null || k < 0 || k >= backingK.Length) return -1;
        return backingK[k];
    }

    /// <summary>True where the wall, not maxDepth, is what caps this cell.</summary>
    public bool AtTop(int k, float maxDepth) { return WallDepth(k, maxDepth) < maxDepth - 1e-6f; }

    /// <summary>Per-cell speed factor for the wave: 1 away from bounds, up to 1 + cornerBoost at a bound.</summary>
    public float Speed(int k)
    {
        float x = 1f - T(k);
        return 1f + Mathf.Max(0f, cornerBoost) * x * x;
    }
}
