using System.Collections.Generic;
using UnityEngine;

/// Smooths the open boundary of a gathered region on the snow field grid,
/// optionally snaps its rim outward onto the pile face, and pulls back any
/// move that folds a triangle of the region.
public class SnowOutline : MonoBehaviour
{
    public bool   smoothOutline   = true;

    // Paired shrink/inflate passes, so the outline is smoothed without
    // shrinking as a whole.
    public int    smoothPasses    = 10;
    public float  lambda          = 0.50f; // shrink strength per pass
    public float  mu              = -0.53f; // inflate strength per pass
    public float  maxShiftCells   = 0.85f; // cap on any one sideways move

    // Outward search of the rim snap.
    public float  rimReachCells   = 1.5f;  // far end of the outward search
    public int    rimMarchSteps   = 6;     // coarse outward steps
    public int    rimBisectSteps  = 4;     // refinement of the same boundary

    // Counters of the last solve.
    public int  boundaryVerts;
    public int  smoothedVerts;
    public int  rimSnapped;
    public int  flipsUndone;
    public int  rays;
    public int  cacheHits;

    // The snap results are keyed on the grid build they were computed
    // against; a new build or a different-sized grid drops them.
    int cacheBuilds = -1;
    int cacheN = -1;

    int[]   nbA, nbB, deg;       // the two grid neighbours on the boundary

    // Scratch, reused across solves.
    public float[] pi, pj;   // positions in grid cells
    public float[] ph;       // heights at those positions
    float[] gi, gj;          // unmoved grid positions
    float[] ti, tj;          // smoothing targets
    float[] inI, inJ;        // sum toward interior neighbours
    int[]   inN;
    bool[]  used;

    void Ensure(int n)
    {
        if (pi != null && pi.Length == n) return;
        pi = new float[n]; pj = new float[n]; ph = new float[n];
        nbA = new int[n]; nbB = new int[n]; deg = new int[n];
        inI = new float[n]; inJ = new float[n]; inN = new int[n];
        used = new bool[n];
        gi = new float[n]; gj = new float[n]; ti = new float[n]; tj = new float[n];
    }

    /// Snap results per vert, replayed while the origin and outward
    /// direction still match.
    float[] cFromI, cFromJ, cNi, cNj, cOutI, cOutJ, cOutH; bool[] cValid;
    void EnsureCache(SnowField f, int n)
    {
        // Rebuilt on a new field build or grid size, which drops every stored snap.
        if (cValid != null && cacheBuilds == f.builds && cacheN == n) return;
        cacheBuilds = f.builds; cacheN = n;
        cFromI = new float[n]; cFromJ = new float[n];
        cNi = new float[n]; cNj = new float[n];
        cOutI = new float[n]; cOutJ = new float[n]; cOutH = new float[n];
        cValid = new bool[n];
    }

    /// Smooth the gathered outline and snap its outer edge to the pile face.
    /// The chain is open, so its ends are held fixed.
    public void Solve(SnowField f, SnowRim r, List<int> gt,
                      List<int> openA, List<int> openB, List<int> openT,
                      bool snapRim)
    {
        int nx = f.nx, n = nx * f.ny;
        Ensure(n);
        boundaryVerts = 0; smoothedVerts = 0; rimSnapped = 0;
        flipsUndone = 0; rays = 0; cacheHits = 0;

        System.Array.Clear(used, 0, n);
        // Only verts of the gathered triangles are moved or re-heighted below. Other boundary
        // verts keep their grid position.
        for (int i = 0; i < gt.Count; i++) used[gt[i]] = true;

        for (int k = 0; k < n; k++)
        {
            nbA[k] = -1; nbB[k] = -1; deg[k] = 0;
            inI[k] = 0; inJ[k] = 0; inN[k] = 0;
            // Grid index k is j * nx + i. With nx = 8, k = 19 sits at i = 3, j = 2. Every vert
            // starts unmoved at its grid position and surface height.
            gi[k] = (int)(k % nx); gj[k] = (int)(k / nx);
            pi[k] = gi[k];
            pj[k] = gj[k];
            ph[k] = f.surfH[k];
        }

        for (int e = 0; e < openA.Count; e++)
        {
            int a = openA[e], b = openB[e], t = openT[e];
            Link(a, b); Link(b, a);
            // This side's own interior neighbour, recovered from t.
            float ni = t % nx, nj = t / nx;
            inI[a] += ni; inJ[a] += nj; inN[a]++;
            inI[b] += ni; inJ[b] += nj; inN[b]++;
        }

        for (int k = 0; k < n; k++)
            if (deg[k] > 0) boundaryVerts++;
        if (smoothOutline && boundaryVerts > 0)
        {
            float cap = Mathf.Max(0f, maxShiftCells);
            // Even passes use lambda to shrink and odd passes use mu to inflate. With smoothPasses
            // = 10 this runs 20 passes.
            for (int p = 0; p < smoothPasses * 2; p++)
            {
                float lam = (p % 2 == 0) ? lambda : mu;
                for (int k = 0; k < n; k++)
                {
                    ti[k] = pi[k]; tj[k] = pj[k];
                    // Only verts with exactly two chain neighbours move. Chain ends and verts with
                    // three or more links keep their current position.
                    if (deg[k] != 2) continue;
                    float mi = (pi[nbA[k]] + pi[nbB[k]]) * 0.5f;
                    float mj = (pj[nbA[k]] + pj[nbB[k]]) * 0.5f;
                    float ni = pi[k] + (mi - pi[k]) * lam;
                    float nj = pj[k] + (mj - pj[k]) * lam;
                    float di = ni - gi[k], dj = nj - gj[k];
                    float dm = Mathf.Sqrt(di * di + dj * dj);
                    // The cap is measured from the grid position, not the last pass, so total
                    // drift never exceeds maxShiftCells. A move of (0.9, 0.6) has length 1.08 and
                    // is scaled by 0.85 / 1.08.
                    if (dm > cap && dm > 1e-6f) { di *= cap / dm; dj *= cap / dm; }
                    ti[k] = gi[k] + di;
                    tj[k] = gj[k] + dj;
                }
                // The targets go to separate arrays so every vert in a pass reads its neighbours'
                // old positions. The swap then makes them current.
                float[] swap = pi; pi = ti; ti = swap;
                swap = pj; pj = tj; tj = swap;
            }
            for (int k = 0; k < n; k++)
                if (deg[k] == 2) smoothedVerts++;
        }
        if (boundaryVerts > 0) EnsureCache(f, n);
        for (int k = 0; k < n; k++)
        {
            if (deg[k] == 0 || !used[k]) continue;

            float ox, oj;                 // outward direction in grid cells
            Outward(k, out ox, out oj);
            // A rim break with a usable outward direction is snapped. Everything else just samples
            // the height at its smoothed position.
            if (snapRim && r.breaks[k] != 0 && (ox != 0f || oj != 0f))
                SnapRim(f, r, k, ox, oj);
            else
                ph[k] = SurfaceAt(f, r, k, pi[k], pj[k]);
        }

        // Undo moves that flipped or collapsed a triangle: the first rounds
        // halve them, later rounds put the verts back on the grid.
        for (int round = 0; round < 4; round++)
        {
            int flips = 0;

            for (int t = 0; t < gt.Count; t += 3)
            {
                int a = gt[t], b = gt[t + 1], c = gt[t + 2];
                float area0 = Area(gi[a], gj[a], gi[b], gj[b], gi[c], gj[c]);
                float area1 = Area(pi[a], pj[a], pi[b], pj[b], pi[c], pj[c]);
                // Skipped when the triangle keeps more than 8% of its grid area with the same
                // winding. A flip gives a negative ratio and a collapse gives near zero. Zero grid
                // area is skipped to avoid dividing by it.
                if (area0 == 0 || area1 / area0 > 0.08f) continue;

                flips++;
                PullBack(f, r, a, round); PullBack(f, r, b, round); PullBack(f, r, c, round);
            }

            // At most four rounds. Rounds 0 and 1 halve the move and rounds 2 and 3 reset the
            // vert, so a flip left after round 3 is not checked again.
            if (flips == 0) break;
            flipsUndone += flips;
        }
    }

    // ---- links ------------------------------------------------------------

    void Link(int a, int b)
    {
        // A repeated edge adds nothing. A third distinct neighbour raises deg to 3 without being
        // stored, which keeps the vert out of smoothing.
        if (nbA[a] == b || nbB[a] == b) return;
        if (nbA[a] < 0) nbA[a] = b; else if (nbB[a] < 0) nbB[a] = b;
        deg[a]++;
    }

    // ---- direction out from the pile --------------------------------------

    void Outward(int k, out float oi, out float oj)
    {
        oi = 0; oj = 0;
        float qi = 0, qj = 0;
        // q points from the mean of the interior neighbours to the vert, which is away from the
        // pile.
        if (inN[k] > 0) { qi = pi[k] - inI[k] / inN[k]; qj = pj[k] - inJ[k] / inN[k]; }

        if (deg[k] == 2)
        {
            // Perpendicular to the chain, turned away from the interior.
            float ci = pi[nbB[k]] - pi[nbA[k]], cj = pj[nbB[k]] - pj[nbA[k]];
            // The chain tangent turned 90 degrees.
            float mi = cj, mj = -ci;
            float ml = Mathf.Sqrt(mi * mi + mj * mj);
            if (ml > 1e-6f)
            {
                mi /= ml; mj /= ml;
                // Flipped so it never points toward the interior.
                if (mi * qi + mj * qj < 0) { mi = -mi; mj = -mj; }
                oi = mi; oj = mj;
                return;
            }
        }
        // A chain end or a degenerate chain: straight away from the interior.
        float l = Mathf.Sqrt(qi * qi + qj * qj);
        // If the vert sits on its interior mean, the direction stays zero and the rim snap is
        // skipped.
        if (l > 1e-6f) { oi = qi / l; oj = qj / l; }
    }

    // ---- advance the rim to the outer face --------------------------------

    void SnapRim(SnowField f, SnowRim r, int k, float oi, float oj)
    {
        // Replay the last result if the origin and the outward direction
        // both still match it.
        if (cValid[k] && Mathf.Abs(cFromI[k] - pi[k]) < 0.02f
                     && Mathf.Abs(cFromJ[k] - pj[k]) < 0.02f
                     && cNi[k] * oi + cNj[k] * oj > 0.995f)
        {
            // Replayed only when the origin is within 0.02 cells and the direction is within about
            // 5.7 degrees (dot above 0.995).
            pi[k] = cOutI[k]; pj[k] = cOutJ[k]; ph[k] = cOutH[k];
            cacheHits++; rimSnapped++;
            return;
        }

        float fromI = pi[k], fromJ = pj[k];
        float rimH = f.surfH[k];
        // Tolerance in world height units, given as cells times the cell size.
        float tol = r.rimToleranceCells * f.cell;

        // Start from the smoothed position if the surface there is still the
        // rim's own, otherwise from the unmoved grid position.
        float hi0, hi1;
        float lateral0 = pi[k], lateral1 = pj[k];
        rays++;
        float lateralH;
        if (f.CastDown(lateral0, lateral1, out hi0, out hi1) && hi1 >= r.wallFacing
            && Mathf.Abs(hi0 - rimH) <= tol)
            lateralH = hi0;
        else { lateral0 = gi[k]; lateral1 = gj[k]; lateralH = rimH; }

        // Coarse steps outward to the first cast that no longer finds an
        // up-facing surface within tolerance of the last one, then bisect
        // between the last hit and that miss.
        float reach = Mathf.Max(0.05f, rimReachCells);
        // With reach 1.5 and 6 steps, each step is 0.25 cells.
        int steps = Mathf.Max(1, rimMarchSteps);
        // hiT stays -1 when no step misses. The vert then ends at the full reach.
        float loT = 0f, hiT = -1f;

        for (int s = 1; s <= steps; s++)
        {
            float T = reach * s / steps;
            rays++;
            if (!(f.CastDown(lateral0 + oi * T, lateral1 + oj * T, out hi0, out hi1)
                  && hi1 >= r.wallFacing && Mathf.Abs(hi0 - lateralH) <= tol))
            { hiT = T; break; }
            // The reference height follows the last hit, so a gentle slope is followed step by
            // step rather than compared to the start.
            loT = T; lateralH = hi0;
        }

        if (hiT > 0f)
            for (int s = 0; s < rimBisectSteps; s++)
            {
                // Four halvings shrink a 0.25-cell bracket to about 0.016 cells.
                float midT = (loT + hiT) * 0.5f;
                rays++;
                if (f.CastDown(lateral0 + oi * midT, lateral1 + oj * midT,
                        out hi0, out hi1) && hi1 >= r.wallFacing
                    && Mathf.Abs(hi0 - lateralH) <= tol)
                { loT = midT; lateralH = hi0; }
                else hiT = midT;
            }

        // Always lands on the last accepted hit, never on the miss.
        pi[k] = lateral0 + oi * loT;
        pj[k] = lateral1 + oj * loT;
        ph[k] = lateralH;

        cValid[k] = true;
        // Keyed on the position before the snap, which is what the next solve compares against.
        cFromI[k] = fromI; cFromJ[k] = fromJ;
        cNi[k] = oi;       cNj[k] = oj;
        cOutI[k] = pi[k];  cOutJ[k] = pj[k]; cOutH[k] = ph[k];

        rimSnapped++;
    }

    // ---- heights ----------------------------------------------------------

    // Bilinear height at a grid position from the cell corners joined to k;
    // k's own height off the grid or when no corner is joined.
    float SurfaceAt(SnowField f, SnowRim r, int k, float fi, float fj)
    {
        int nx = f.nx, ny = f.ny;
        int ci = Mathf.FloorToInt(fi), cj = Mathf.FloorToInt(fj);
        // The cell needs its +1 corners inside the grid.
        if (ci < 0 || cj < 0 || ci >= nx - 1 || cj >= ny - 1) return f.surfH[k];

        float u = fi - ci, v = fj - cj;
        float sum = 0f, wsum = 0f;
        for (int c = 0; c < 4; c++)
        {
            int x = ci + (c & 1);
            int idx = (cj + (c >> 1)) * nx + x;
            // Corners not joined to k are left out, so heights from across a break do not bleed
            // into the rim.
            if (idx != k && !r.Joined(k, idx)) continue;
            // Bilinear weight. With u = 0.25 and v = 0.5, corner 0 gets 0.75 * 0.5 = 0.375.
            float w = ((c & 1) == 1 ? u : 1f - u) * ((c >> 1) == 1 ? v : 1f - v);
            sum += f.surfH[idx] * w;
            wsum += w;
        }
        // Also catches a NaN weight sum.
        if (!(wsum > 1e-4f)) return f.surfH[k];
        return sum / wsum;
    }

    // Halve a boundary vert's move; from round 2 on, drop it entirely.
    void PullBack(SnowField f, SnowRim r, int k, int round)
    {
        // Non-boundary verts were never moved, so there is nothing to pull back.
        if (deg[k] == 0) return;
        if (round >= 2)
        {
            pi[k] = gi[k]; pj[k] = gj[k]; ph[k] = f.surfH[k];
            return;
        }
        pi[k] = (pi[k] + gi[k]) * 0.5f;
        pj[k] = (pj[k] + gj[k]) * 0.5f;
        ph[k] = SurfaceAt(f, r, k, pi[k], pj[k]);
    }

    // Twice the signed area of a triangle.
    static float Area(float ai, float aj, float bi, float bj, float ci, float cj)
    {
        return (bi - ai) * (cj - aj) - (bj - aj) * (ci - ai);
    }
}
