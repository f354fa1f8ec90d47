using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The marked edge graph's connected component containing one face pair, as face pair
/// keys.
///
/// This walker is read-only: it enumerates the connected marked edges, and the caller
/// decides what to do with them afterwards.
/// </summary>
public static class UVSeamMarkRun
{
    /// <summary>
    /// Returns the run in discovery order, the seed first. Empty when the seed edge is not
    /// marked or cannot be read.
    /// </summary>
    public static List<long> Collect(MeshAdjacency adj, UVSeamMarks marks,
                                     int seedFaceA, int seedFaceB, float weldTolerance)
    {
        var run = new List<long>();
        if (adj == null || marks == null) return run;

        long seedKey = UVSeamMarks.PairKey(seedFaceA, seedFaceB);
        // An unmarked seed gives an empty run, even if marked edges touch it.
        if (!marks.IsMarked(seedFaceA, seedFaceB)) return run;

        float quantize = 1f / Mathf.Max(weldTolerance, 1e-9f);

        // Welded endpoints of every marked edge, and the reverse map: for a given welded
        // point, which marked edges have an endpoint there.
        var ends = new Dictionary<long, Vector3Int[]>();
        var atPoint = new Dictionary<Vector3Int, List<long>>();
        long[] all = marks.ToArray();
        for (int i = 0; i < all.Length; i++)
        {
            UVSeamMarks.SplitKey(all[i], out int a, out int b);
            // Marks whose edge no longer exists on the mesh are left out of the graph, so they
            // cannot link runs together.
            if (!UVSeamEdgePicker.TryGetSharedEdge(adj, a, b, weldTolerance,
                                                   out var p0, out var p1)) continue;
            var k0 = Quantize(p0, quantize);
            var k1 = Quantize(p1, quantize);
            ends[all[i]] = new[] { k0, k1 };
            Add(atPoint, k0, all[i]);
            Add(atPoint, k1, all[i]);
        }
        // If the seed's own edge cannot be read, the run is empty.
        if (!ends.ContainsKey(seedKey)) return run;

        var seen = new HashSet<long> { seedKey };
        var stack = new Stack<long>();
        stack.Push(seedKey);
        while (stack.Count > 0)
        {
            long current = stack.Pop();
            // The stack is depth-first, so discovery order follows branches rather than rings.
            // Only the seed is guaranteed first.
            run.Add(current);
            var kk = ends[current];
            for (int e = 0; e < 2; e++)
            {
                // Welded keys are compared exactly, so an edge whose endpoint landed a
                // rounding step away from this one would not join the run. Neighbour cells
                // remove that failure.
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            var key = new Vector3Int(kk[e].x + dx, kk[e].y + dy, kk[e].z + dz);
                            if (!atPoint.TryGetValue(key, out var near)) continue;
                            for (int n = 0; n < near.Count; n++)
                                if (seen.Add(near[n])) stack.Push(near[n]);
                        }
            }
        }
        return run;
    }

    static void Add(Dictionary<Vector3Int, List<long>> map, Vector3Int key, long value)
    {
        if (!map.TryGetValue(key, out var list))
        {
            list = new List<long>(4);
            map[key] = list;
        }
        list.Add(value);
    }

    static Vector3Int Quantize(Vector3 p, float quantize)
    {
        return new Vector3Int(
            Mathf.RoundToInt(p.x * quantize),
            Mathf.RoundToInt(p.y * quantize),
            Mathf.RoundToInt(p.z * quantize));
    }
}
