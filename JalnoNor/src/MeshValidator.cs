using System.Collections.Generic;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Loop quad bookkeeping: four corners in ring order with one entry per corner.
/// </summary>
public class LoopQuad
{
    public int[] e = new int[4];     // per-corner entry
    public int[] p = new int[4];     // corner ring order
    public int sub;
    public int tri0 = -1, tri1 = -1;
    public bool alive = true;
    public float err;

    /// <summary>
    /// Returns the slot 0..3 of corner c in ring order, or -1 when c is not one of the four
    /// corners.
    /// </summary>
    public int CornerOf(int c)
    {
        for (int k = 0; k < 4; k++) if (p[k] == c) return k;
        return -1;
    }

    public int EntryOf(int c)
    {
        int k = CornerOf(c);
        return k >= 0 ? e[k] : -1;
    }

    /// Ring neighbor of corner x that is not notThis (-1 if none).
    public int Neighbor(int x, int notThis)
    {
        int k = CornerOf(x);
        if (k < 0) return -1;
        // Ring neighbors sit at k+1 and k+3 mod 4; with k = 0 these are p[1] and p[3], while p[2]
        // is the opposite corner.
        int a = p[(k + 1) & 3], b = p[(k + 3) & 3];
        if (a == notThis) return b;
        if (b == notThis) return a;
        // -1 also when notThis is neither neighbor, for example the opposite corner.
        return -1;
    }
}

/// <summary>
/// Loop trace: anchor points joined into an open or closed polyline.
/// </summary>
public class LoopTrace
{
    public List<int> pts = new List<int>();      // anchor points, in trace order
    public List<int> vs = new List<int>();
    public List<int> ws = new List<int>();
    public List<int> segA = new List<int>();
    public List<int> segB = new List<int>();
    public bool closed;
    public bool startKept, endKept;
    public List<long> edgeKeys = new List<long>();

    public void Clear()
    {
        pts.Clear(); vs.Clear(); ws.Clear(); segA.Clear(); segB.Clear(); edgeKeys.Clear();
        closed = false;
        startKept = false;
        endKept = false;
    }

    /// <summary>
    /// edgeKeys is not copied, so the copy starts with an empty edgeKeys list.
    /// </summary>
    public LoopTrace Copy()
    {
        LoopTrace t = new LoopTrace();
        t.pts.AddRange(pts); t.vs.AddRange(vs); t.ws.AddRange(ws);
        t.segA.AddRange(segA); t.segB.AddRange(segB);
        t.closed = closed;
        t.startKept = startKept; t.endKept = endKept;
        return t;
    }

    /// <summary>
    /// For an open trace, i must be below pts.Count - 1; a closed trace joins the last point back
    /// to pts[0], e.g. with 4 points segment 3 ends at pts[0].
    /// </summary>
    public int SegEnd(int i) { return !closed ? pts[i + 1] : pts[(i + 1) % pts.Count]; }
    public int SegEndIndex(int i) { return !closed ? i + 1 : (i + 1) % pts.Count; }
}
