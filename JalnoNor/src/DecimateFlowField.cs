using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Flow-segment grid around the Decimate cursor - a hashed cell grid over the wound's
/// segments. Each query only needs the segments within reach of a point, so it reads only
/// the cells around that point instead of scanning every segment. The grid is rebuilt lazily
/// after a segment is added.
/// </summary>
public class DecimateFlowField
{
    // A segment at squared distance d2 from the query point contributes with weight
    // w * (1 - d2 / reach^2) / (d2 + nearDistance^2); a segment past reach contributes nothing.
    public float reach = 1f;
    /// <summary>
    /// Keeps the weight finite when a segment passes through the query point: at distance 0 it is w
    /// / nearDistance^2.
    /// </summary>
    public float nearDistance = 0.01f;
    public bool squareVotes;

    public readonly List<Vector3> segA = new List<Vector3>();
    public readonly List<Vector3> segB = new List<Vector3>();
    public readonly List<float> segW = new List<float>();
    // The wound points each end of a segment was recorded at. A segment whose owner is
    // excludeA or excludeB is skipped when gathering; an owner of -1 is never skipped.
    public readonly List<int> segOwnerA = new List<int>();
    public readonly List<int> segOwnerB = new List<int>();
    public int excludeA = -1, excludeB = -1;
    public string source = "";

    // Per-call scratch kept here so a gather does not allocate.
    readonly HashSet<int> seen = new HashSet<int>();
    readonly List<int> near = new List<int>();
    readonly List<float> nearW = new List<float>();
    public int Count => segA.Count;

    public void AddSegment(Vector3 a, Vector3 b, float weight) { AddSegment(a, b, weight, -1, -1); }

    public void AddSegment(Vector3 a, Vector3 b, float weight, int ownerA, int ownerB)
    {
        if ((b - a).sqrMagnitude < 1e-16f) return;
        segA.Add(a);
        segB.Add(b);
        segW.Add(weight);
        segOwnerA.Add(ownerA);
        segOwnerB.Add(ownerB);
        // Any added segment invalidates the grid; it is rebuilt on the next gather.
        cells = null;
    }

    // Hash grid with cells the size of the reach. A segment is filed in the cells of its two
    // ends and its middle.
    Dictionary<long, List<int>> cells;
    float cell;

    void Build()
    {
        // Cells the size of reach mean every segment within reach of a point has an end or middle
        // within the 27 cells around it only while segments are no longer than about the reach; a
        // longer segment can pass by with all three filing points farther away.
        cell = Mathf.Max(1e-5f, reach);
        cells = new Dictionary<long, List<int>>(MixedLongComparer.Instance);
        for (int s = 0; s < segA.Count; s++)
        {
            AddTo(Key(segA[s]), s);
            AddTo(Key(segB[s]), s);
            AddTo(Key((segA[s] + segB[s]) * 0.5f), s);
        }
    }

    void AddTo(long key, int i)
    {
        if (!cells.TryGetValue(key, out List<int> l))
        {
            l = new List<int>(4);
            cells[key] = l;
        }
        // Skips the duplicate when a segment's ends or middle fall in the same cell, since filing
        // happens consecutively for one index.
        if (l.Count == 0 || l[l.Count - 1] != i) l.Add(i);
    }

    long Key(Vector3 p)
    {
        return Pack(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell), Mathf.FloorToInt(p.z / cell));
    }

    static long Pack(int x, int y, int z)
    {
        // 21 bits per axis, wrapping negatives by two's complement; cells 2^21 apart share a key
        // and are told apart only by the distance check.
        return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (z & 0x1FFFFF);
    }

    /// <summary>
    /// Gathers the segments within reach of p from the 27 cells around it, with their falloff
    /// weights, and returns the total weight.
    /// </summary>
    float Gather(Vector3 p)
    {
        near.Clear();
        nearW.Clear();
        if (segA.Count == 0) return 0f;
        if (cells == null) Build();

        int cx = Mathf.FloorToInt(p.x / cell);
        int cy = Mathf.FloorToInt(p.y / cell);
        int cz = Mathf.FloorToInt(p.z / cell);
        float reach2 = reach * reach;
        float near2 = nearDistance * nearDistance;
        float wSum = 0f;
        // A segment is filed in up to three cells, so it is weighed only the first time it is seen.
        seen.Clear();
        for (int di = -1; di <= 1; di++)
        {
            for (int dj = -1; dj <= 1; dj++)
            {
                for (int dk = -1; dk <= 1; dk++)
                {
                    if (!cells.TryGetValue(Pack(cx + di, cy + dj, cz + dk), out List<int> list)) continue;
                    for (int q = 0; q < list.Count; q++)
                    {
                        int s = list[q];
                        if (!seen.Add(s)) continue;
                        // Segments owned by an excluded point are skipped.
                        int oa = segOwnerA[s], ob = segOwnerB[s];
                        // Owner -1 on the A end disables the exclusion test for that segment
                        // entirely.
                        if (oa >= 0 && (oa == excludeA || oa == excludeB || ob == excludeA || ob == excludeB)) continue;
                        Vector3 a = segA[s];
                        Vector3 ab = segB[s] - a;
                        float ab2 = ab.sqrMagnitude;
                        // Closest point on the segment clamped to its ends; ab2 is never zero
                        // because near-zero segments are not stored.
                        float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab2);
                        float rr = (a + ab * t - p).sqrMagnitude;
                        if (rr > reach2) continue;
                        float w = segW[s] * (1f - rr / reach2) / (rr + near2);
                        near.Add(s);
                        nearW.Add(w);
                        wSum += w;
                    }
                }
            }
        }
        return wSum;
    }

    /// <summary>
    /// Weighted alignment in [0,1] of direction e, projected onto the plane of n, with the
    /// gathered segments.
    /// </summary>
    float Along(Vector3 e, Vector3 n)
    {
        e -= n * Vector3.Dot(e, n);
        float length = e.magnitude;
        if (length < 1e-20f) return 0f;
        e /= length;
        float wSum = 0f, aSum = 0f;
        for (int j = 0; j < near.Count; j++)
        {
            int s = near[j];
            Vector3 c = segB[s] - segA[s];
            c -= n * Vector3.Dot(c, n);
            float cl = c.magnitude;
            if (cl < 1e-20f) continue;
            c /= cl;
            float w = nearW[j];
            float dot = Vector3.Dot(e, c);
            // dot squared makes direction sign irrelevant, and Peak raises it to the sharpness
            // power: at 8, a 30 degree offset (cos^2 0.75) scores about 0.10.
            aSum += w * Peak(dot * dot);
            wSum += w;
            if (squareVotes)
            {
                // Also vote for the direction across the segment.
                float dot2 = Vector3.Dot(e, Vector3.Cross(n, c));
                // Cross(n, c) is the in-plane perpendicular of the segment, so a quad side at
                // right angles to the wound also scores.
                aSum += w * squareVoteWeight * Peak(dot2 * dot2);
                wSum += w * squareVoteWeight;
            }
        }
        if (wSum <= 0f) return 0f;
        return aSum / wSum;
    }

    /// <summary>Weight of the votes across each segment when squareVotes is on.</summary>
    public float squareVoteWeight = 0.35f;
    public int sharpness = 8;

    float Peak(float cos2)
    {
        float s = cos2;
        // Returns cos2 to the sharpness power; sharpness 1 or less returns cos2 unchanged.
        for (int k = 1; k < sharpness; k++) s *= cos2;
        return s;
    }

    /// <summary>
    /// How strongly the gathered wound runs along the sides of quad i-j-k-l rather than its
    /// diagonal i-k, in [0,1]; -1 when no segment is within reach. strength is the gathered
    /// weight relative to one unit-weight segment at half the reach.
    /// </summary>
    public float Alignment(Vector3 i, Vector3 j, Vector3 k, Vector3 l, out float strength)
    {
        strength = 0f;
        // The normal from the two diagonals' cross product, so it works for non-planar quads.
        Vector3 n = Vector3.Cross(k - i, l - j);
        float nl = n.magnitude;
        if (nl < 1e-20f) return -1f;
        n /= nl;

        float there = Gather((i + j + k + l) * 0.25f);
        if (near.Count == 0 || there <= 0f) return -1f;
        float r = reach * 0.5f;
        // A unit-weight segment at half the reach weighs (1 - 0.25) / (r^2 + near^2), which is
        // this norm.
        float norm = 0.75f / (r * r + nearDistance * nearDistance);
        strength = Mathf.Clamp01(there / Mathf.Max(1e-20f, norm));

        float onSides = (Along(j - i, n) + Along(k - j, n) + Along(l - k, n) + Along(i - l, n)) * 0.25f;
        float onDiag = Along(k - i, n);
        // The small epsilon avoids 0/0 when neither sides nor the diagonal align; the result is
        // then 0.
        return Mathf.Clamp01(onSides / (onSides + onDiag + 1e-6f));
    }
}
