using System.Collections.Generic;
using UnityEngine;

// Builds a per-texel-cell adjacency table for the UV field: for every cell, up to four
// indices of the cells that lie along its local tangent and binormal. The table
// is built ONCE from the source mesh and reused across frames, so tracing against it
// is O(direction) per texel instead of an O(radius^2) spatial search.
//
// Two-pass construction:
//  1. Mesh walk. Every mapped cell examines its four texel-grid neighbours; a neighbour
//     counts if it is mapped and the 3D gap does not exceed the median texel spacing
//     of that axis times IslandJumpFactor (so large jumps across UV seams are rejected).
//  2. Island completion. Cells missing a direction (chart borders, where the next texel
//     belongs to a different UV island, possibly across a hole) are completed by a
//     local nearest-neighbour search in world space, gated by step length, direction
//     agreement and normal opposition.
public class TexelAdjacencyBuilder : MonoBehaviour
{
    // Slot layout: direction k is stored at nbr[i * Directions + k] for k = 0..Directions-1.
    public const int Directions = 4;

    // A grid neighbour further away than this many median texel steps is treated
    // as lying across a UV chart separation.
    public const float IslandJumpFactor = 4f;
    /// <summary>
    /// Search radius around the predicted point, as a fraction of the predicted step length.
    /// </summary>
    public const float SearchRadiusFraction = 1.25f;
    /// <summary>
    /// A candidate's distance from the origin cell must lie between 0.4 and 1.75 predicted steps.
    /// </summary>
    public const float MinStepFraction = 0.4f;
    public const float MaxStepFraction = 1.75f;
    /// <summary>
    /// Minimum cosine between the candidate's direction and the predicted step. Anything near
    /// perpendicular or behind is rejected.
    /// </summary>
    public const float MinStepDirectionDot = 0.1f;
    /// <summary>
    /// Normals whose cosine falls below -0.5 (more than 120 degrees apart) mark a candidate on an
    /// opposing surface layer.
    /// </summary>
    public const float MinNormalDot = -0.5f;
    /// <summary>
    /// During Compose, a second hop must keep a cosine above -0.25 with the first hop, so it may
    /// bend but not reverse.
    /// </summary>
    public const float MinChainDirectionDot = -0.25f;

    // Median per-axis texel spacing, sampled across the whole field.
    public static void MedianTexelSpacing(Vector3[] wpos, bool[] mapped, int res,
        out float spacingU, out float spacingV)
    {
        spacingU = 0f;
        spacingV = 0f;
        int total = res * res;
        if (wpos == null || mapped == null || wpos.Length < total || mapped.Length < total) return;

        List<float> uGaps = new List<float>(4096);
        List<float> vGaps = new List<float>(4096);
        // Samples every 7th cell and stops once both axes hold 4096 gaps. This keeps the cost
        // bounded on large fields.
        for (int i = 0; i < total && (uGaps.Count < 4096 || vGaps.Count < 4096); i += 7)
        {
            if (!mapped[i]) continue;
            // The x + 1 < res test stops a +u step from wrapping onto the next row.
            if (i % res + 1 < res && mapped[i + 1] && uGaps.Count < 4096)
            {
                float gap = (wpos[i + 1] - wpos[i]).magnitude;
                // Coincident positions are skipped so duplicated vertices don't pull the median to
                // zero.
                if (gap > 1e-9f) uGaps.Add(gap);
            }

            int up = i + res;
            if (up < total && mapped[up] && vGaps.Count < 4096)
            {
                float gap = (wpos[up] - wpos[i]).magnitude;
                if (gap > 1e-9f) vGaps.Add(gap);
            }
        }

        if (uGaps.Count > 0)
        {
            uGaps.Sort();
            // For an even count this takes the upper middle value.
            spacingU = uGaps[uGaps.Count / 2];
        }
        if (vGaps.Count > 0)
        {
            vGaps.Sort();
            spacingV = vGaps[vGaps.Count / 2];
        }

        // An axis with no samples borrows the other axis. Both stay 0 when nothing mapped has a
        // mapped neighbour.
        if (spacingU <= 0f) spacingU = spacingV;
        if (spacingV <= 0f) spacingV = spacingU;
    }

    public static float MedianTexelSpacing(Vector3[] wpos, bool[] mapped, int res)
    {
        MedianTexelSpacing(wpos, mapped, res, out float spacingU, out float spacingV);
        return Mathf.Max(spacingU, spacingV);
    }

    // Build the adjacency table including island completion.
    public static int[] Build(Vector3[] wpos, Vector3[] wnrm, bool[] mapped, int res)
    {
        return Build(wpos, wnrm, mapped, res, true);
    }

    public static int[] Build(Vector3[] wpos, Vector3[] wnrm, bool[] mapped, int res,
                              bool completeAcrossSeams)
    {
        int total = res * res;
        // The table is filled with -1 before input checks, so invalid input still yields an
        // all-open table.
        int[] nbr = new int[total * Directions];
        for (int j = 0; j < nbr.Length; j++) nbr[j] = -1;
        if (wpos == null || wnrm == null || mapped == null || res <= 0
            || wpos.Length < total || wnrm.Length < total || mapped.Length < total)
            return nbr;

        MedianTexelSpacing(wpos, mapped, res, out float medU, out float medV);
        float medCross = Mathf.Max(medU, medV);
        float maxStepU = medU * IslandJumpFactor;
        float maxStepV = medV * IslandJumpFactor;

        // Slot 0 = +i, 1 = -i, 2 = +j, 3 = -j.
        int[] delta = { 1, -1, res, -res };
        List<int> missing = new List<int>(res * 4);

        // ---- Pass 1: texel-grid walk (pure adjacency, no spatial hash) -------
        for (int i = 0; i < total; i++)
        {
            if (!mapped[i]) continue;

            int x = i % res;

            // Any direction left open queues the cell for completion.
            bool passesThrough = false;
            for (int k = 0; k < Directions; k++)
            {
                // Only the u axis can wrap across rows. The v axis is caught by the bounds test
                // below.
                if ((k == 0 && x + 1 >= res) || (k == 1 && x - 1 < 0))
                {
                    passesThrough = true;
                    continue;
                }

                int n = i + delta[k];
                if (n < 0 || n >= total || !mapped[n])
                {
                    passesThrough = true;
                    continue;
                }

                float maxStep = k < 2 ? maxStepU : maxStepV;
                // With no spacing estimate, every mapped grid neighbour is accepted.
                if (maxStep <= 0f || (wpos[n] - wpos[i]).magnitude <= maxStep)
                    nbr[i * Directions + k] = n;
                else
                    passesThrough = true;
            }

            if (passesThrough) missing.Add(i);
        }

        // Completion needs a positive spacing to scale the hash cells and steps.
        if (!completeAcrossSeams || medCross <= 0f || missing.Count == 0) return nbr;

        // ---- Build the 3D spatial hash from MAPPED cells only ----------------
        float cs = Mathf.Max(medCross * 1.5f, 1e-6f);
        Dictionary<long, List<int>> hash = new Dictionary<long, List<int>>(total / 4 + 1);
        for (int i = 0; i < total; i++)
        {
            if (!mapped[i]) continue;
            long key = CellKey(wpos[i], cs);
            if (!hash.TryGetValue(key, out List<int> list))
            {
                list = new List<int>(4);
                hash[key] = list;
            }
            list.Add(i);
        }

        // ---- Pass 2: complete cells missing a direction ----------------------
        for (int m = 0; m < missing.Count; m++)
        {
            int i = missing[m];

            // Local step per axis, from adjacent neighbours (forward else reversed
            // backward). A cell with neither axis known is skipped.
            bool haveU = LocalStep(nbr, wpos, i, 0, 1, out Vector3 stepU);
            bool haveV = LocalStep(nbr, wpos, i, 2, 3, out Vector3 stepV);
            if (!haveU && !haveV) continue;

            // With only one axis known, derive the other one from the surface normal
            // and the median spacing of the missing axis.
            if (haveU != haveV)
            {
                Vector3 cellNormal = wnrm[i].sqrMagnitude > 1e-10f ? wnrm[i].normalized : Vector3.zero;
                if (cellNormal != Vector3.zero)
                {
                    if (haveU && medV > 0f)
                    {
                        Vector3 derived = Vector3.Cross(cellNormal, stepU.normalized);
                        if (derived.sqrMagnitude > 1e-10f)
                        {
                            stepV = derived.normalized * medV;
                            haveV = true;
                        }
                    }
                    else if (haveV && medU > 0f)
                    {
                        Vector3 derived = Vector3.Cross(stepV.normalized, cellNormal);
                        if (derived.sqrMagnitude > 1e-10f)
                        {
                            stepU = derived.normalized * medU;
                            haveU = true;
                        }
                    }
                }
            }

            for (int k = 0; k < Directions; k++)
            {
                // Links from pass 1 are kept. Only open slots are searched.
                if (nbr[i * Directions + k] >= 0) continue;

                Vector3 dir;
                if (k < 2)
                {
                    if (!haveU) continue;
                    dir = k == 0 ? stepU : -stepU;
                }
                else
                {
                    if (!haveV) continue;
                    dir = k == 2 ? stepV : -stepV;
                }

                float len = dir.magnitude;
                if (len < 1e-9f) continue;

                int found = FindNearest(hash, cs, wpos, wnrm,
                    wpos[i] + dir, wpos[i], wnrm[i], dir / len, len, i, nbr);
                if (found >= 0) nbr[i * Directions + k] = found;
            }
        }

        return nbr;
    }

    public static int MaxStrideForField(int total)
    {
        // 1 << 20 cells is a 1024x1024 field and 1 << 22 is 2048x2048. Larger fields get smaller
        // stride caps.
        if (total <= 1 << 20) return 32;
        if (total <= 1 << 22) return 8;
        return 2;
    }

    public static int ClampStride(int want, int total)
    {
        if (want < 1) return 1;
        int ceiling = MaxStrideForField(total);
        return want <= ceiling ? want : ceiling;
    }

    public static float StrideForResolution(int res, int referenceRes)
    {
        // res 2048 with reference 1024 gives 2. Non-positive input gives 1.
        return res <= 0 || referenceRes <= 0 ? 1f : (float)res / referenceRes;
    }

    public static int StrideDoublings(int stride)
    {
        int doublings = 0;
        // Ceiling log2: stride 5 gives 3, and stride 1 or less gives 0.
        for (int value = 1; value < stride; value *= 2) doublings++;
        return doublings;
    }

    /// <summary>
    /// For each slot, takes one hop through a. From there it takes b's slot best aligned with that
    /// hop. Assumes a, b and wpos hold at least total cells.
    /// </summary>
    public static int[] Compose(int[] a, int[] b, Vector3[] wpos, int total)
    {
        if (a == null || b == null || wpos == null) return a;
        int[] c = new int[total * Directions];
        for (int i = 0; i < total; i++)
        {
            int row = i * Directions;
            for (int k = 0; k < Directions; k++)
            {
                int next = a[row + k];
                if (next < 0)
                {
                    c[row + k] = -1;
                    continue;
                }

                Vector3 direction = wpos[next] - wpos[i];
                float distance = direction.magnitude;
                if (distance < 1e-9f)
                {
                    // Coincident cells give no direction, so the first hop stands alone.
                    c[row + k] = next;
                    continue;
                }
                direction /= distance;

                int bestNext = -1;
                float bestDot = MinChainDirectionDot;
                for (int j = 0; j < Directions; j++)
                {
                    int candidate = b[next * Directions + j];
                    if (candidate < 0 || candidate == i || candidate == next) continue;

                    Vector3 step = wpos[candidate] - wpos[next];
                    float stepDistance = step.magnitude;
                    if (stepDistance < 1e-9f) continue;

                    float dot = Vector3.Dot(step / stepDistance, direction);
                    if (dot <= bestDot) continue;

                    bestDot = dot;
                    bestNext = candidate;
                }

                // With no acceptable second hop the slot stops at the first hop instead of
                // opening, so chains shorten rather than break.
                c[row + k] = bestNext >= 0 ? bestNext : next;
            }
        }
        return c;
    }

    // Apply directed neighbor pairing for a stride of the given number of steps, composed
    // by repeated squaring. Every intermediate step must continue moving along its
    // tangent or binormal; reverse-direction shortcuts around distorted seams are rejected.
    public static int[] Stride(int[] nbr, Vector3[] wpos, int total, int steps)
    {
        // steps <= 1 returns the same array instance.
        if (nbr == null || steps <= 1) return nbr;

        int[] result = null;
        int[] power = nbr;
        int remaining = steps;
        // Binary exponentiation: steps 5 = 101b composes nbr with nbr^4. That takes about
        // 2*log2(steps) Compose calls.
        while (remaining > 0)
        {
            if ((remaining & 1) != 0)
                result = result == null ? power : Compose(result, power, wpos, total);

            remaining >>= 1;
            if (remaining > 0) power = Compose(power, power, wpos, total);
        }

        return result ?? nbr;
    }

    // Local step for an axis using its adjacent neighbours: the forward neighbour if
    // present, otherwise the reversed backward neighbour.
    static bool LocalStep(int[] nbr, Vector3[] wpos, int i, int kPos, int kNeg, out Vector3 step)
    {
        int plus = nbr[i * Directions + kPos];
        if (plus >= 0)
        {
            step = wpos[plus] - wpos[i];
            // 1e-18 squared is the same 1e-9 length threshold used elsewhere.
            return step.sqrMagnitude > 1e-18f;
        }

        int minus = nbr[i * Directions + kNeg];
        if (minus >= 0)
        {
            step = wpos[i] - wpos[minus];
            return step.sqrMagnitude > 1e-18f;
        }

        step = Vector3.zero;
        return false;
    }

    // Nearest mapped cell near a world-space prediction, with direction + normal gates.
    static int FindNearest(Dictionary<long, List<int>> hash, float cs, Vector3[] wpos, Vector3[] wnrm,
                           Vector3 predicted, Vector3 origin, Vector3 originNormal,
                           Vector3 stepDir, float step, int self, int[] nbr)
    {
        float searchR = step * SearchRadiusFraction;
        float minStep = step * MinStepFraction;
        float maxStep = step * MaxStepFraction;
        Vector3 normal = originNormal.sqrMagnitude > 1e-10f ? originNormal.normalized : Vector3.zero;

        int pcx = CellCoord(predicted.x, cs);
        int pcy = CellCoord(predicted.y, cs);
        int pcz = CellCoord(predicted.z, cs);

        // At least one ring of hash cells is searched even when the radius is smaller than a cell.
        int radius = Mathf.Max(1, Mathf.CeilToInt(searchR / cs));
        int best = -1;
        float bestDist = float.MaxValue;

        for (int dx = -radius; dx <= radius; dx++)
        for (int dy = -radius; dy <= radius; dy++)
        for (int dz = -radius; dz <= radius; dz++)
        {
            if (!hash.TryGetValue(PackCell(pcx + dx, pcy + dy, pcz + dz), out List<int> list)) continue;

            for (int m = 0; m < list.Count; m++)
            {
                int p = list[m];
                if (p == self) continue;

                // Never double-link.
                bool taken = false;
                // Includes slots filled earlier in this same pass, so two directions never point
                // at one cell.
                for (int k = 0; k < Directions; k++)
                    if (nbr[self * Directions + k] == p) { taken = true; break; }
                if (taken) continue;

                float dist = (wpos[p] - predicted).magnitude;
                // On equal distance the first candidate found is kept.
                if (dist > searchR || dist >= bestDist) continue;

                // Must continue roughly along the step (no turn-backs).
                Vector3 toCand = wpos[p] - origin;
                float mag = toCand.magnitude;
                if (mag < minStep || mag > maxStep || Vector3.Dot(toCand / mag, stepDir) < MinStepDirectionDot) continue;

                // Normal check: cells without a normal are accepted; only a clearly
                // opposed normal marks a cell on another surface layer.
                if (normal != Vector3.zero && wnrm[p].sqrMagnitude > 1e-10f
                    && Vector3.Dot(normal, wnrm[p].normalized) < MinNormalDot) continue;

                bestDist = dist;
                best = p;
            }
        }
        return best;
    }

    // ---- Helpers ---------------------------------------------------------------
    public static int CellCoord(float v, float cellSize) { return Mathf.FloorToInt(v / cellSize); }

    public static long PackCell(int x, int y, int z)
    {
        // 21 bits per axis, offset by 2^20. Coordinates in [-2^20, 2^20) pack uniquely, and
        // outside that range they wrap and can share a key. Shared keys only add candidates, since
        // every candidate is gated by real distance.
        long ux = ((long)(x + (1 << 20))) & 0x1FFFFF;
        long uy = ((long)(y + (1 << 20))) & 0x1FFFFF;
        long uz = ((long)(z + (1 << 20))) & 0x1FFFFF;
        return (ux << 42) | (uy << 21) | uz;
    }

    public static long CellKey(Vector3 p, float cellSize)
    {
        return PackCell(CellCoord(p.x, cellSize), CellCoord(p.y, cellSize), CellCoord(p.z, cellSize));
    }

    // Diagnostics: count mapped texels and directions left open (seam/border cells).
    public static void CountCompletions(int[] nbr, bool[] mapped, int res,
                                        out int mappedTexels, out int openDirections)
    {
        mappedTexels = 0;
        openDirections = 0;
        int total = res * res;
        // nbr must hold at least res * res * Directions entries.
        if (nbr == null || mapped == null) return;
        for (int i = 0; i < total; i++)
        {
            if (!mapped[i]) continue;
            mappedTexels++;
            for (int k = 0; k < Directions; k++)
                if (nbr[i * Directions + k] < 0) openDirections++;
        }
    }
}
