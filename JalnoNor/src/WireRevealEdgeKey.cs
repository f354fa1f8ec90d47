using System;
using UnityEngine;

// A welded wire edge, named by its two endpoints in a grid of the given quantum, so the
// shared position each triangle defines for itself collapses to one key. The endpoints are
// ordered by x, then y, then z, so (lo,hi) is canonical.
public struct WireRevealEdgeKey : IEquatable<WireRevealEdgeKey>
{
    public long ax, ay, az, bx, by, bz;

    public static WireRevealEdgeKey Of(Vector3 a, Vector3 b, float quantum)
    {
        // Rounding to the grid makes points within half a quantum of one grid point share a key;
        // quantum must be non-zero.
        long ax = (long)Math.Round(a.x / quantum);
        long ay = (long)Math.Round(a.y / quantum);
        long az = (long)Math.Round(a.z / quantum);
        long bx = (long)Math.Round(b.x / quantum);
        long by = (long)Math.Round(b.y / quantum);
        long bz = (long)Math.Round(b.z / quantum);
        WireRevealEdgeKey k;
        // Lexicographic swap, so (a,b) and (b,a) give the same key.
        if (ax > bx || (ax == bx && (ay > by || (ay == by && az > bz))))
        {
            k.ax = bx; k.ay = by; k.az = bz;
            k.bx = ax; k.by = ay; k.bz = az;
        }
        else
        {
            k.ax = ax; k.ay = ay; k.az = az;
            k.bx = bx; k.by = by; k.bz = bz;
        }
        return k;
    }

    public bool Equals(WireRevealEdgeKey o)
    {
        return ax == o.ax && ay == o.ay && az == o.az && bx == o.bx && by == o.by && bz == o.bz;
    }
    public override bool Equals(object obj) { return obj is WireRevealEdgeKey && Equals((WireRevealEdgeKey)obj); }
    public override int GetHashCode()
    {
        // Large primes mix the three axes; the high and low words are folded before the cast to
        // int.
        long h0 = ax * 73856093L ^ ay * 19349663L ^ az * 83492791L;
        long h1 = bx * 73856093L ^ by * 19349663L ^ bz * 83492791L;
        return (int)((h0 ^ (h0 >> 32)) * 31 + (h1 ^ (h1 >> 32)));
    }
}
