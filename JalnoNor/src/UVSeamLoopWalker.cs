using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Follows the surface and marks a whole seam ring from one chosen edge.
///
/// A UV seam is a closed ring on a sphere, which is why a person wants it. Asking the
/// artist to click every edge of that ring is exactly the work this removes. The edge
/// that started the ring is always part of it.
///
/// WHAT MAKES A RING, and when it stops being one
///
/// A ring only exists where a strip of faces runs continuously from one end to the other.
/// At an open rim there is no such strip and the walk stops.
///
/// At a fork - where two or more edges continue the boundary almost equally well - the
/// ring could go either way. Taking one of them silently is worse than stopping, so the
/// walk stops instead, and says so.
///
/// THE TURN LIMIT
///
/// A turn of more than 50 degrees ends the walk. What it refuses is a discontinuity in the
/// direction of travel, and a discontinuity is usually a different feature.
/// </summary>
public static class UVSeamLoopWalker
{
    public class Report
    {
        public int edgesMarked;
        public bool closedLoop;
        public string stopReason = "";

        public string Describe()
        {
            if (edgesMarked == 0)
                return "Seams: could not follow a ring from that edge.";
            if (closedLoop)
                return "Seams: marked a closed ring of " + edgesMarked + " edges.";
            return "Seams: marked " + edgesMarked + " edges, then stopped - " + stopReason
                + ". The ring is not closed, so finish it by hand or it will not cut.";
        }
    }

    struct Candidate
    {
        public float dot;
        public int faceA;
        public int faceB;
        public Vector3 far;
    }

    // Degrees. A larger turn than this ends the walk.
    public const float MaxTurnDegrees = 50f;

    /// <summary>
    /// Minimum gap between the best and second-best turn cosines. Two continuations whose dot
    /// products differ by less than this count as a fork, e.g. 0.95 against 0.90 stops the walk.
    /// </summary>
    public const float MinSeparation = 0.08f;

    // Past this the walker stops with a stated reason rather than marking the whole object
    // because of a mistake.
    public const int MaxSteps = 4096;

    /// <summary>
    /// Marks the ring containing seedFaceA/seedFaceB's shared edge. A ring that comes out
    /// open still reports what was marked, with closedLoop false and a stopReason so the
    /// caller can show that honestly.
    ///
    /// polygon membership is what makes a quad's interior diagonal refused even when it
    /// happens to lead somewhere plausible.
    /// </summary>
    public static Report MarkLoop(MeshAdjacency adj, UVSeamMarks marks,
                                  int seedFaceA, int seedFaceB,
                                  float weldTolerance, int[] polygonOfFace)
    {
        var report = new Report();
        if (adj == null || marks == null)
        {
            report.stopReason = "nothing to walk";
            return report;
        }
        if (!UVSeamEdgePicker.TryGetSharedEdge(adj, seedFaceA, seedFaceB,
                                               weldTolerance, out var s0, out var s1))
        {
            report.stopReason = "that edge could not be read";
            return report;
        }

        // The seed is marked before walking, so it counts towards edgesMarked even when both walks
        // stop at once. Mark returning false means it was already marked and is not counted again.
        if (marks.Mark(seedFaceA, seedFaceB)) report.edgesMarked++;

        long seedKey = UVSeamMarks.PairKey(seedFaceA, seedFaceB);
        // Welded vertices share a grid cell of size weldTolerance. The floor of 1e-9 keeps a zero
        // tolerance from dividing by zero.
        float quantize = 1f / Mathf.Max(weldTolerance, 1e-9f);
        var vertexFaces = BuildVertexFaces(adj, quantize);

        // Walk both directions along the ring, starting from the seed edge. Each pass
        // carries its own set of visited edges, so the two directions do not stop each other.
        bool closed = Walk(adj, marks, seedFaceA, seedFaceB, s1, s0,
                           weldTolerance, polygonOfFace, seedKey, report, vertexFaces, quantize);
        if (!closed)
        {
            Walk(adj, marks, seedFaceA, seedFaceB, s0, s1,
                 weldTolerance, polygonOfFace, seedKey, report, vertexFaces, quantize);
        }
        report.closedLoop = closed;
        // A closed ring has no stop reason, even if an earlier check had set one.
        if (closed) report.stopReason = "";
        return report;
    }

    static bool Walk(MeshAdjacency adj, UVSeamMarks marks,
                     int faceA, int faceB,
                     Vector3 at, Vector3 from,
                     float tol, int[] polygonOfFace, long seedKey,
                     Report report, Dictionary<Vector3Int, List<int>> vertexFaces,
                     float quantize)
    {
        float tolSq = tol * tol;
        // The cosine of 50 degrees, about 0.643. A continuation whose direction dot product falls
        // below this turns too sharply.
        float turnLimit = Mathf.Cos(MaxTurnDegrees * Mathf.Deg2Rad);

        int curFaceA = faceA, curFaceB = faceB;
        Vector3 p = at;
        Vector3 dir = at - from;
        // A degenerate seed edge gives no direction to measure turns against.
        if (dir.sqrMagnitude <= 1e-20f)
        {
            report.stopReason = "the edge has no length";
            return false;
        }
        dir = dir.normalized;

        // The seed is already seen, so a return to it is caught first by the closing check rather
        // than by the self-intersection check.
        var seen = new HashSet<long> { seedKey };

        for (int step = 0; step < MaxSteps; step++)
        {
            int nextA = -1, nextB = -1;
            // -2 lies below any real cosine, so it means no candidate yet. The fork test depends
            // on that sentinel.
            float bestDot = -2f;
            float secondDot = -2f;
            Vector3 bestFar = Vector3.zero;

            // One entry per edge, keeping the straightest way on that its faces offer.
            var candidates = new Dictionary<long, Candidate>();
            long currentKey = UVSeamMarks.PairKey(curFaceA, curFaceB);

            foreach (int face in FacesAt(vertexFaces, quantize, p))
            {
                for (int e = 0; e < 3; e++)
                {
                    EdgeOf(adj, face, e, out var v0, out var v1);
                    Vector3 far;
                    // Only edges with one endpoint welded to the current point can continue the
                    // ring. The other endpoint becomes the next point.
                    if ((v0 - p).sqrMagnitude <= tolSq) far = v1;
                    else if ((v1 - p).sqrMagnitude <= tolSq) far = v0;
                    else continue;

                    int twin = UVSeamEdgePicker.FindTwin(adj, face, (v0 + v1) * 0.5f, tol);
                    // An edge with no twin face is an open rim. It is never a candidate, so a rim
                    // end shows up as no candidates at all.
                    if (twin < 0) continue;

                    // Both faces belong to one polygon, so the edge between them is an
                    // interior diagonal and not part of the ring, whatever angle it makes.
                    if (polygonOfFace != null && face < polygonOfFace.Length
                        && twin < polygonOfFace.Length
                        && polygonOfFace[twin] == polygonOfFace[face]) continue;

                    long key = UVSeamMarks.PairKey(face, twin);
                    // The edge just walked is skipped, so the walk cannot reverse onto itself.
                    if (key == currentKey) continue;

                    Vector3 side = far - p;
                    if (side.sqrMagnitude <= 1e-20f) continue;
                    float dotProduct = Vector3.Dot(side.normalized, dir);

                    // Both faces of an edge report it, and only the better direction is kept. This
                    // keeps one edge from counting as its own fork.
                    if (candidates.TryGetValue(key, out var known) && known.dot >= dotProduct) continue;
                    candidates[key] = new Candidate
                    {
                        dot = dotProduct,
                        faceA = face,
                        faceB = twin,
                        far = far,
                    };
                }
            }

            foreach (var candidate in candidates.Values)
            {
                if (candidate.dot > bestDot)
                {
                    secondDot = bestDot;
                    bestDot = candidate.dot;
                    nextA = candidate.faceA;
                    nextB = candidate.faceB;
                    bestFar = candidate.far;
                }
                else if (candidate.dot > secondDot)
                {
                    secondDot = candidate.dot;
                }
            }

            if (nextA < 0)
            {
                report.stopReason = "the ring runs into an open edge";
                return false;
            }
            if (bestDot < turnLimit)
            {
                // No usable continuation. Stopping here leaves an open ring with a reason,
                // which is the honest answer - continuing would mark something unrelated.
                report.stopReason = "the next edge turns too sharply";
                return false;
            }
            // A lone candidate leaves secondDot at -2 and can never count as a fork.
            if (secondDot > -2f && bestDot - secondDot < MinSeparation)
            {
                report.stopReason = "the edges fork here and there is no obvious way on";
                return false;
            }

            long next = UVSeamMarks.PairKey(nextA, nextB);
            if (next == seedKey) return true;      // back to where the loop began
            // The edge is checked against seen before marking, so an edge met twice is marked only
            // once and is never counted twice.
            if (!seen.Add(next))
            {
                // Returning to an edge that is not the seed means the walk looped without
                // closing. Stop rather than spin to MaxSteps.
                report.stopReason = "the walk met itself without closing";
                return false;
            }
            if (marks.Mark(nextA, nextB)) report.edgesMarked++;

            // The new direction is the edge just taken, so each turn is measured against the
            // previous edge and not against the seed.
            dir = (bestFar - p).normalized;
            p = bestFar;
            curFaceA = nextA;
            curFaceB = nextB;
        }

        // Reached only after MaxSteps edges without closing or another stop.
        report.stopReason = "the ring is longer than this tool will follow";
        return false;
    }

    // ------------------------------------------------------------------
    // Welded vertex -> faces, so a turn at a vertex can look at every face that meets
    // there.
    // ------------------------------------------------------------------

    static Dictionary<Vector3Int, List<int>> BuildVertexFaces(MeshAdjacency adj, float quantize)
    {
        var map = new Dictionary<Vector3Int, List<int>>();
        for (int f = 0; f < adj.triangleCount; f++)
        {
            for (int c = 0; c < 3; c++)
            {
                int i = adj.triangles[f * 3 + c];
                if (i < 0 || i >= adj.vertices.Length) continue;
                var key = Quantize(adj.vertices[i], quantize);
                if (!map.TryGetValue(key, out var list))
                {
                    list = new List<int>(6);
                    map[key] = list;
                }
                // A face with two corners welded to the same point is still listed once.
                if (!list.Contains(f)) list.Add(f);
            }
        }
        return map;
    }

    static List<int> FacesAt(Dictionary<Vector3Int, List<int>> map, float quantize, Vector3 p)
    {
        var result = new List<int>(12);
        var key = Quantize(p, quantize);
        // Searching the 27 neighbouring cells catches vertices within tolerance that rounded into
        // an adjacent cell.
        for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    var k = new Vector3Int(key.x + dx, key.y + dy, key.z + dz);
                    if (!map.TryGetValue(k, out var list)) continue;
                    for (int i = 0; i < list.Count; i++)
                        if (!result.Contains(list[i])) result.Add(list[i]);
                }
        return result;
    }

    static Vector3Int Quantize(Vector3 p, float quantize)
    {
        return new Vector3Int(
            Mathf.RoundToInt(p.x * quantize),
            Mathf.RoundToInt(p.y * quantize),
            Mathf.RoundToInt(p.z * quantize));
    }

    // Edge e of a triangle, as its two endpoints in order.
    static void EdgeOf(MeshAdjacency adj, int face, int e, out Vector3 p0, out Vector3 p1)
    {
        // The triangle's corners are taken in stored order, giving edges ab, bc and ca for e = 0,
        // 1 and 2.
        int i0 = adj.triangles[face * 3];
        int i1 = adj.triangles[face * 3 + 1];
        int i2 = adj.triangles[face * 3 + 2];
        Vector3 a = adj.vertices[i0], b = adj.vertices[i1], c = adj.vertices[i2];
        if (e == 0) { p0 = a; p1 = b; }
        else if (e == 1) { p0 = b; p1 = c; }
        else { p0 = c; p1 = a; }
    }
}
