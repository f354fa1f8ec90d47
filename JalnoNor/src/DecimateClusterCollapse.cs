using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Final cluster phase of the remesh: collapse each cluster's members down to its keeper
/// vertex, then retry the points that are left over. All collapses run through
/// <see cref="DecimateCollapser.TryCollapse"/>, so the manifold, flip, border, valence,
/// angle and size checks hold here exactly as they do for the plane-error pass.
/// </summary>
public static class DecimateClusterCollapse
{
    static readonly List<int> tris = new List<int>();
    static readonly List<int> nbrs = new List<int>();
    static readonly List<int> order = new List<int>();
    static readonly List<float> scores = new List<float>();

    public static int lastCollapses;
    public static int lastStuck;

    /// <summary>
    /// <paramref name="keeperOf"/> and <paramref name="clusterOf"/> are indexed by canonical
    /// vertex; each cluster has one keeper. Phase 1 collapses the keeper's same-cluster
    /// neighbours into it, sweep after sweep; phase 2 retries the remaining cluster points,
    /// farthest from their keeper first, until nothing moves; phase 3 optionally joins
    /// stranded points to a neighbouring cluster, cheapest join first.
    /// </summary>
    public static int Run(DecimateMeshEdit edit, List<int> points, Dictionary<int, long> clusterOf,
        Dictionary<long, int> keeperOf, float cosFlip, float cosBorder, float maxSide, int maxPasses,
        Func<int, int, float> joinScore)
    {
        lastCollapses = 0;
        lastStuck = 0;
        int removed = 0;

        // ---- Phase 1 -----------------------------------------------------------
        // Per keeper: collapse every live same-cluster neighbour into it, and repeat
        // (at most 64 sweeps) while any collapse succeeded.
        foreach (KeyValuePair<long, int> cluster in keeperOf)
        {
            int keeper = cluster.Value;
            for (int guard = 0; guard < 64; guard++)
            {
                if (edit.canon[keeper] != keeper) break;
                edit.TrisOf(keeper, tris);
                nbrs.Clear();
                for (int i = 0; i < tris.Count; i++)
                    for (int c = 0; c < 3; c++)
                    {
                        int w = edit.CanonCorner(tris[i], c);
                        if (w == keeper || nbrs.Contains(w)) continue;
                        long owner;
                        if (clusterOf.TryGetValue(w, out owner) && owner == cluster.Key) nbrs.Add(w);
                    }
                bool moved = false;
                for (int k = 0; k < nbrs.Count; k++)
                {
                    int w = nbrs[k];
                    if (edit.canon[w] != w) continue;
                    // 0 from TryCollapse is still a success.
                    int c = DecimateCollapser.TryCollapse(edit, w, keeper, cosFlip, cosBorder, maxSide);
                    if (c >= 0)
                    {
                        removed += c;
                        lastCollapses++;
                        moved = true;
                    }
                }
                if (!moved) break;
            }
        }

        // ---- Phase 2 -----------------------------------------------------------
        // Every clustered point that is not its cluster's keeper, farthest from its keeper
        // first. Each is collapsed into a same-cluster neighbour (nearest the keeper first),
        // or that neighbour into it, until a round moves nothing.
        order.Clear();
        for (int i = 0; i < points.Count; i++)
        {
            int v = points[i];
            long cid;
            int k;
            if (clusterOf.TryGetValue(v, out cid) && keeperOf.TryGetValue(cid, out k) && k != v) order.Add(v);
        }
        // Sorted by descending squared distance to the keeper, so points far from their keeper are
        // handled first in each round. The comparator reads clusterOf and keeperOf again; every
        // entry in order was checked for both when it was added.
        order.Sort((x, y) => (edit.world[y] - edit.world[keeperOf[clusterOf[y]]]).sqrMagnitude
            .CompareTo((edit.world[x] - edit.world[keeperOf[clusterOf[x]]]).sqrMagnitude));
        // The round budget is three times maxPasses and is never below 3. For example, maxPasses
        // of 0 or 1 gives 3 rounds, and 4 gives 12.
        int maxRounds = Mathf.Max(1, maxPasses) * 3;
        for (int round = 0; round < maxRounds; round++)
        {
            int moved = 0;
            int stuck = 0;
            for (int i = 0; i < order.Count; i++)
            {
                int v = order[i];
                if (edit.canon[v] != v) continue;
                long cid = clusterOf[v];
                int keeper = keeperOf[cid];
                edit.TrisOf(v, tris);
                // A point with no live triangles cannot be collapsed. It is skipped without
                // counting as stuck.
                if (tris.Count == 0) continue;
                nbrs.Clear();
                for (int j = 0; j < tris.Count; j++)
                    for (int c = 0; c < 3; c++)
                    {
                        int w = edit.CanonCorner(tris[j], c);
                        if (w == v || nbrs.Contains(w)) continue;
                        long wc;
                        if (clusterOf.TryGetValue(w, out wc) && wc == cid) nbrs.Add(w);
                    }
                // A point left with no same-cluster neighbour cannot be merged within its cluster.
                // It counts as stuck and is left for phase 3.
                if (nbrs.Count == 0) { stuck++; continue; }
                Vector3 keeperW = edit.world[keeper];
                nbrs.Sort((x, y) =>
                {
                    // The keeper sorts as -1 so it is always tried first. Real squared distances
                    // are never negative.
                    float dx = x == keeper ? -1f : (edit.world[x] - keeperW).sqrMagnitude;
                    float dy = y == keeper ? -1f : (edit.world[y] - keeperW).sqrMagnitude;
                    return dx.CompareTo(dy);
                });
                bool done = false;
                for (int j = 0; j < nbrs.Count && !done; j++)
                {
                    int w = nbrs[j];
                    int c = DecimateCollapser.TryCollapse(edit, v, w, cosFlip, cosBorder, maxSide);
                    // The reverse direction is only tried for non-keepers. The keeper must
                    // survive, so it is never absorbed into v.
                    if (c < 0 && w != keeper)
                        c = DecimateCollapser.TryCollapse(edit, w, v, cosFlip, cosBorder, maxSide);
                    if (c < 0) continue;
                    removed += c;
                    lastCollapses++;
                    moved++;
                    done = true;
                }
                if (!done) stuck++;
            }
            // This holds only the last round's count, so it reflects the points still unmerged
            // when the loop ended.
            lastStuck = stuck;
            if (moved == 0) break;
        }
        // ---- Phase 3: joining stranded points to another cluster ---------------
        // A point that still has a same-cluster neighbour, or whose keeper is still live,
        // is offered to its neighbours of other clusters, cheapest join first. Neighbours
        // the score rejects (negative) are never tried.
        if (joinScore != null)
        for (int round2 = 0; round2 < maxRounds; round2++)
        {
            int moved = 0;
            int stuck = 0;
            for (int i = 0; i < order.Count; i++)
            {
                int v = order[i];
                if (edit.canon[v] != v) continue;
                edit.TrisOf(v, tris);
                if (tris.Count == 0) continue;
                long cid = clusterOf[v];
                nbrs.Clear();
                for (int j = 0; j < tris.Count; j++)
                    for (int c = 0; c < 3; c++)
                    {
                        int w = edit.CanonCorner(tris[j], c);
                        if (w != v && !nbrs.Contains(w)) nbrs.Add(w);
                    }
                bool belongs = false;
                for (int j = 0; j < nbrs.Count && !belongs; j++)
                {
                    long wc;
                    belongs = clusterOf.TryGetValue(nbrs[j], out wc) && wc == cid;
                }
                int keeper = keeperOf[cid];
                // A point with no same-cluster neighbour still qualifies while its keeper is live
                // and is not the point itself.
                if (!belongs && keeper != v && edit.canon[keeper] == keeper) belongs = true;
                if (!belongs) continue;

                scores.Clear();
                for (int j = nbrs.Count - 1; j >= 0; j--)
                {
                    long wc;
                    // This drops unclustered and same-cluster neighbours, plus any that joinScore
                    // rejects with a negative score. joinScore is then called again for the
                    // survivors, so it must return the same value for the same pair.
                    if (!clusterOf.TryGetValue(nbrs[j], out wc) || wc == cid) nbrs.RemoveAt(j);
                    else if (joinScore(v, nbrs[j]) < 0f) nbrs.RemoveAt(j);
                }
                for (int j = 0; j < nbrs.Count; j++) scores.Add(joinScore(v, nbrs[j]));
                bool done = false;
                while (nbrs.Count > 0 && !done)
                {
                    // This is a linear selection of the lowest score. Each pick is removed from
                    // both lists, so nbrs and scores stay aligned by index.
                    int best = 0;
                    for (int j = 1; j < nbrs.Count; j++)
                        if (scores[j] < scores[best]) best = j;
                    int w = nbrs[best];
                    nbrs.RemoveAt(best);
                    scores.RemoveAt(best);
                    int c = DecimateCollapser.TryCollapse(edit, v, w, cosFlip, cosBorder, maxSide);
                    if (c < 0) continue;
                    removed += c;
                    lastCollapses++;
                    moved++;
                    done = true;
                }
                if (!done) stuck++;
            }
            lastStuck = stuck;
            if (moved == 0) break;
        }

        return removed;
    }
}
