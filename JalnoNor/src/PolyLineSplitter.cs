using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The edge-creating tool of the polygon editor: pick two points and a straight
/// cut is laid through every triangle that crosses the line between them,
/// and the crossed triangles are replaced by new ones on either side of the line.
///
/// The two points do not have to be joined by an edge - the line may pass through
/// triangles, one after another, until it reaches the second point. Those triangles
/// are what gets recut; the rest of the mesh is not touched. Connecting two points
/// already joined by an edge is therefore a no-op.
///
/// It uses the shared <see cref="DecimateMeshEdit"/> topology.
///
/// A line that crosses onto another material, runs off an open edge or crosses an
/// edge shared by more than two faces is refused.
/// </summary>
public static class PolyLineSplitter
{
    /// <summary>
    /// Share of the line's length a corner has to be within to be "on" the line.
    /// </summary>
    public static float onLineFraction = 0.01f;

    /// <summary>Safety cap on the number of triangles one drawn line may cross.</summary>
    public static int maxWalk = 4000;

    /// <summary>The line itself goes this far past the second point (as a multiple of its length) before being refused.</summary>
    public static float maxReach = 3f;

    /// <summary>
    /// The lowest cosine between an edge out of the first point and the line for the
    /// line to count as running along that edge when no face round the point leads on.
    /// </summary>
    public static float alongEdgeCos = 0.97f;

    /// <summary>
    /// A new triangle may not face away from the cavity's surface more than this cosine
    /// allows - anything steeper is a ridge or fold the line runs along.
    /// </summary>
    public static float minFacing = 0.1f;

    /// <summary>
    /// How many straight parts of the last line were not already an existing edge.
    /// </summary>
    public static int lastPieces;

    /// <summary>How many triangles the last line actually crossed.</summary>
    public static int lastCrossed;

    /// <summary>How many existing triangles the last line removed.</summary>
    public static int lastRemoved;

    /// <summary>How many replacement triangles the last line added.</summary>
    public static int lastAdded;

    /// <summary>How many points the last line passed straight through before reaching its end point.</summary>
    public static int lastThroughPoints;

    /// <summary>
    /// Lay a straight cut through every triangle between two picked points.
    /// </summary>
    /// <param name="edit">The crumbled part's mesh edit (it supplies the shared welded topology).</param>
    /// <param name="a">Index (into edit.canon) of the first picked point.</param>
    /// <param name="b">Index (into edit.canon) of the second picked point.</param>
    /// <param name="why">When it returns false, what was wrong.</param>
    /// <returns>True when a line was cut; false when there is nothing to do.</returns>
    public static bool Connect(DecimateMeshEdit edit, int a, int b, out string why)
    {
        lastPieces = 0;
        lastCrossed = 0;
        lastRemoved = 0;
        lastAdded = 0;
        lastThroughPoints = 0;
        why = "";
        if (edit == null || !edit.Valid)
        {
            why = "the part could not be read";
            return false;
        }
        // Indices are mapped to the welded (canonical) point first, so picks on split copies of
        // one point compare as equal.
        a = edit.canon[a];
        b = edit.canon[b];
        if (a == b)
        {
            why = "both clicks are on the same point";
            return false;
        }

        HashSet<int> reshade = new HashSet<int>();
        int from = a;
        // A line can pass through several points in a row; this cap is only a runaway guard.
        int guard = 0;
        // Each Piece either reaches b or stops at a point lying on the line. The next piece then
        // starts from there, so the line is cut in straight runs.
        while (from != b)
        {
            if (++guard > 256)
            {
                why = "the line passes through too many points";
                return false;
            }
            int reached;
            if (!Piece(edit, from, b, reshade, out reached, out why))
            {
                return false;
            }
            if (reached != b)
            {
                lastThroughPoints++;
            }
            from = reached;
        }
        // Every piece found an existing edge, so nothing was added.
        if (lastAdded == 0)
        {
            why = "those two points are already joined by an edge (or a straight run of edges)";
            return false;
        }
        ScalpelHoleFiller.Reshade(edit, reshade);
        return true;
    }

    /// <summary>True when two vertex indices are corners of one common triangle.</summary>
    public static bool HasEdge(DecimateMeshEdit edit, int a, int b)
    {
        List<int> mine = new List<int>();
        edit.TrisOf(a, mine);
        for (int i = 0; i < mine.Count; i++)
        {
            if (edit.TriHas(mine[i], b))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// One straight part of the line, from one point to the next: the faces of
    /// its material the line crosses and a refill of them - or, when this point is
    /// already joined to the next by an edge, nothing.
    /// </summary>
    /// <param name="reached">
    /// The point this part ended at: <paramref name="b"/> when it ran all the way, or a
    /// point the straight line passes through on its way.
    /// </param>
    /// <returns>False (with <paramref name="why"/>) when this part couldn't be cut.</returns>
    static bool Piece(DecimateMeshEdit edit, int a, int b, HashSet<int> reshade, out int reached, out string why)
    {
        reached = b;
        why = "";
        // An existing edge needs no cut. Its piece still counts as reached b.
        if (HasEdge(edit, a, b))
        {
            return true;
        }
        lastPieces++;

        Vector3 pa = edit.world[a];
        Vector3 pb = edit.world[b];
        Vector3 dir = pb - pa;
        float len = dir.magnitude;
        if (len < 1e-9f)
        {
            why = "the two points sit on top of each other";
            return false;
        }
        Vector3 dirN = dir / len;

        // Lay the cut plane through the line and the averaged normal of both end points;
        // when that is degenerate, fall back to a plane through the line and a world axis.
        Vector3 n1 = PointNormal(edit, a);
        Vector3 n2 = PointNormal(edit, b);
        // Opposite-facing end normals would cancel out in the sum. Flipping one keeps lineNormal
        // meaningful.
        if (Vector3.Dot(n1, n2) < 0f)
        {
            n2 = -n2;
        }
        Vector3 lineNormal = n1 + n2;
        Vector3 pieceCut = Vector3.Cross(dir, lineNormal);
        // The threshold is scaled by the line's squared length, so the degeneracy test does not
        // depend on model size.
        if (pieceCut.sqrMagnitude < 1e-20f * Mathf.Max(1e-12f, dir.sqrMagnitude))
        {
            // A world axis not nearly parallel to the line is used, so the cross product cannot
            // vanish.
            pieceCut = Vector3.Cross(dir, Mathf.Abs(dirN.y) < 0.9f ? Vector3.up : Vector3.right);
        }
        pieceCut = pieceCut.normalized;

        // The tolerance is a share of this piece's length. For example, a 2-unit line with
        // onLineFraction 0.01 gives eps = 0.02.
        float eps = len * onLineFraction;

        // ---- Walk the crossed triangles from one to the other ----

        List<int> start = new List<int>();
        edit.TrisOf(a, start);
        List<int> cavity = new List<int>();
        int sub = -1;
        // The two points are opposite corners of two triangles sharing an edge: those two
        // triangles are the whole cavity.
        for (int i = 0; i < start.Count && cavity.Count == 0; i++)
        {
            int t = start[i];
            int opp;
            int btj;
            Opposite(edit, t, a, out opp, out btj);
            int other = Across(edit, t, opp, btj);
            if (other >= 0 && edit.TriHas(other, b) && edit.triSub[other] == edit.triSub[t])
            {
                cavity.Add(t);
                cavity.Add(other);
                sub = edit.triSub[t];
            }
        }
        if (cavity.Count == 0)
        {
        // Find the face round the first point the line heads into, then walk across
        // edge after edge until the second point, or a point on the line, is reached.
        int face = -1;
        int trip = -1;
        int crossed = -1;
        int overlappedB = -1;
        float gotAlong = -2f;
        for (int i = 0; i < start.Count; i++)
        {
            int t = start[i];
            int tp, ta;
            Opposite(edit, t, a, out tp, out ta);
            Vector3 faceCut = CutFor(edit, t, dir, pieceCut);
            float sp = Side(edit, tp, pa, faceCut);
            float s_ = Side(edit, ta, pa, faceCut);
            // A corner of a start face lying on the line and ahead counts as a point to stop at.
            // The best-aligned candidate wins, whether corner or crossed edge.
            if (Near(edit, tp, sp, pa, pieceCut) <= eps && Ahead(edit, tp, pa, dirN, len, eps))
            {
                float al = Vector3.Dot((edit.world[tp] - pa).normalized, dirN);
                if (al > gotAlong)
                {
                    gotAlong = al;
                    face = -1;
                    overlappedB = tp;
                }
            }
            if (Near(edit, ta, s_, pa, pieceCut) <= eps && Ahead(edit, ta, pa, dirN, len, eps))
            {
                float al = Vector3.Dot((edit.world[ta] - pa).normalized, dirN);
                if (al > gotAlong)
                {
                    gotAlong = al;
                    face = -1;
                    overlappedB = ta;
                }
            }
            // Only an edge whose ends lie strictly on opposite sides (beyond eps) counts as
            // crossed. That excludes grazing an end corner.
            if ((sp > eps && s_ < -eps) || (sp < -eps && s_ > eps))
            {
                // This is the interpolation factor where the signed distance reaches zero. For
                // example, sp = 1 and s_ = -3 give t = 0.25 from tp toward ta.
                Vector3 hit = Vector3.Lerp(edit.world[tp], edit.world[ta], sp / (sp - s_));
                Vector3 d2 = hit - pa;
                // The crossing must lie ahead of a, not behind it.
                if (Vector3.Dot(d2, dirN) <= 0f)
                {
                    continue;
                }
                float al = Vector3.Dot(d2.normalized, dirN);
                if (al > gotAlong)
                {
                    gotAlong = al;
                    face = t;
                    trip = tp;
                    crossed = ta;
                    overlappedB = -1;
                }
            }
        }
        if (face < 0 && overlappedB >= 0)
        {
            reached = overlappedB;
            return true;
        }
        // No face round this point is crossed by the line: step along whichever edge out
        // of the point runs closest to the line's heading, if any runs close enough.
        if (face < 0)
        {
            int corner = -1;
            float best = alongEdgeCos;
            for (int i = 0; i < start.Count; i++)
            {
                int opp;
                int opp2;
                Opposite(edit, start[i], a, out opp, out opp2);
                Vector3 dOpp = edit.world[opp] - pa;
                Vector3 dOpp2 = edit.world[opp2] - pa;
                float cOpp = Vector3.Dot(dOpp.normalized, dirN);
                float cOpp2 = Vector3.Dot(dOpp2.normalized, dirN);
                // An edge leading past b (beyond len + eps) is not taken.
                if (cOpp > best && Vector3.Dot(dOpp, dirN) < len + eps)
                {
                    best = cOpp;
                    corner = opp;
                }
                if (cOpp2 > best && Vector3.Dot(dOpp2, dirN) < len + eps)
                {
                    best = cOpp2;
                    corner = opp2;
                }
            }
            if (corner >= 0)
            {
                reached = corner;
                return true;
            }
            why = "no face round the first point leads toward the second (a hole or an open edge is in the way)";
            return false;
        }
        sub = edit.triSub[face];

        HashSet<int> seenSet = new HashSet<int>();
        cavity.Add(face);
        seenSet.Add(face);
        int from = face;
        while (true)
        {
            if (cavity.Count > maxWalk)
            {
                why = "the line crosses more than " + maxWalk + " faces";
                return false;
            }
            // Going much further along the line than its own length means the walk has
            // wandered off (a hole or a fold in the way).
            if (Vector3.Dot((edit.world[trip] + edit.world[crossed]) * 0.5f - pa, dirN) > len * maxReach)
            {
                why = "the line wandered off past the second point (a hole or a fold in the way)";
                return false;
            }
            int across = Across(edit, from, trip, crossed);
            if (across == -1)
            {
                why = "the line runs off an open edge of the mesh before it reaches the second point";
                return false;
            }
            if (across == -2)
            {
                why = "the line crosses an edge shared by more than two faces";
                return false;
            }
            // Re-entering a triangle already on the walk would loop forever.
            if (seenSet.Contains(across))
            {
                why = "the line went round in a circle";
                return false;
            }
            if (edit.triSub[across] != sub)
            {
                why = "the line crosses onto another material (surface) - both sides must be one";
                return false;
            }
            cavity.Add(across);
            seenSet.Add(across);
            from = across;

            int other = -1;
            for (int c = 0; c < 3; c++)
            {
                int corner = edit.CanonCorner(across, c);
                if (corner != trip && corner != crossed)
                {
                    other = corner;
                }
            }
            if (other < 0)
            {
                why = "a broken face is in the way";
                return false;
            }
            if (other == b)
            {
                // The last crossed triangle has the second point as a corner.
                reached = b;
                break;
            }
            Vector3 sideCut = CutFor(edit, across, dir, pieceCut);
            float st = Side(edit, trip, pa, sideCut);
            float sc = Side(edit, crossed, pa, sideCut);
            float so = Side(edit, other, pa, sideCut);
            int on = -1;
            float onAlong = float.MaxValue;
            OnLine(edit, trip, Near(edit, trip, st, pa, pieceCut), pa, dirN, len, eps, ref on, ref onAlong);
            OnLine(edit, crossed, Near(edit, crossed, sc, pa, pieceCut), pa, dirN, len, eps, ref on, ref onAlong);
            OnLine(edit, other, Near(edit, other, so, pa, pieceCut), pa, dirN, len, eps, ref on, ref onAlong);
            if (on >= 0)
            {
                reached = on;
                break;
            }
            // The crossed edge is trip-crossed. Out of the new triangle, the line leaves through
            // trip-other or crossed-other, depending on which pair straddles the cut.
            bool crossTO = (st > 0f) != (so > 0f);
            bool crossCO = (sc > 0f) != (so > 0f);
            if (crossTO && crossCO)
            {
                // Both edges seem crossed - keep the one whose corner lies farther from the cut.
                if (Mathf.Abs(st) < Mathf.Abs(sc))
                {
                    crossTO = false;
                }
                else
                {
                    crossCO = false;
                }
            }
            if (!crossTO && !crossCO)
            {
                // Neither edge seems crossed - step through the one whose corner lies nearer the cut.
                if (Mathf.Abs(st) <= Mathf.Abs(sc))
                {
                    crossTO = true;
                }
                else
                {
                    crossCO = true;
                }
            }
            // Move on through the crossed edge.
            if (crossTO)
            {
                crossed = other;
            }
            else
            {
                trip = other;
            }
        }
        }

        // The count is taken before whole polygons are added, so it holds only triangles the line
        // itself crossed.
        lastCrossed += cavity.Count;

        // A crossed triangle that is part of a larger polygon takes the rest of that
        // polygon's live triangles along, so the whole polygon is recut.
        List<int> cavTris = new List<int>();
        HashSet<int> cavSeen = new HashSet<int>();
        for (int i = 0; i < cavity.Count; i++)
        {
            int t = cavity[i];
            int fo = edit.triFace[t];
            // Only polygons made of more than one triangle are expanded. Dead triangles inside the
            // polygon's range are skipped.
            if (fo >= 0 && edit.faceTriCount[fo] > 1)
            {
                int first = edit.faceFirstTri[fo];
                for (int j = 0; j < edit.faceTriCount[fo]; j++)
                {
                    int ft = first + j;
                    if (edit.dead[ft] || cavSeen.Contains(ft))
                    {
                        continue;
                    }
                    // A polygon is taken whole, so all of it must share the cut's material.
                    if (edit.triSub[ft] != sub)
                    {
                        why = "a polygon on the line spans two materials";
                        return false;
                    }
                    cavSeen.Add(ft);
                    cavTris.Add(ft);
                }
                continue;
            }
            if (cavSeen.Add(t))
            {
                cavTris.Add(t);
            }
        }
        // The refill runs to reached, which may be a point on the line short of b.
        return Refill(edit, cavTris, a, reached, sub, reshade, out why);
    }

    /// <summary>
    /// Refill a cavity's boundary with new triangles: the outline is split at
    /// <paramref name="a"/> and <paramref name="z"/> into two sides, and each side
    /// is filled on its own, so the new edge runs from one point to the other.
    /// </summary>
    static bool Refill(DecimateMeshEdit edit, List<int> cavity, int a, int z, int sub, HashSet<int> reshade, out string why)
    {
        why = "";
        HashSet<long> dirEdges = new HashSet<long>();
        HashSet<int> ringPoints = new HashSet<int>();
        for (int i = 0; i < cavity.Count; i++)
        {
            int t = cavity[i];
            for (int c = 0; c < 3; c++)
            {
                int from = edit.CanonCorner(t, c);
                int to = edit.CanonCorner(t, (c + 1) % 3);
                ringPoints.Add(from);
                long key = Key(from, to);
                // Each directed edge may occur only once in a consistently wound patch. A repeat
                // means two faces run the shared edge the same way.
                if (!dirEdges.Add(key))
                {
                    why = "the faces on the line are wound against each other";
                    return false;
                }
            }
        }

        // A directed edge without its reverse is on the cavity's outline.
        Dictionary<int, int> bIn = new Dictionary<int, int>();
        foreach (long key in dirEdges)
        {
            // Unpacks Key: the high half is the edge's start, the low half its end. The reversed
            // edge then decides whether this one lies on the outline.
            int u = (int)(key >> 32);
            int v = (int)(key & 0xFFFFFFFFL);
            if (!dirEdges.Contains(Key(v, u)))
            {
                // A corner with two outgoing outline edges means the outline touches itself there
                // (a pinch). Such an outline cannot be walked as one loop.
                if (bIn.ContainsKey(u))
                {
                    why = "the faces on the line do not make one simple patch";
                    return false;
                }
                bIn[u] = v;
            }
        }

        // Walk the outline round from the first point.
        List<int> rawLoop = new List<int>();
        int cur = a;
        // Each outline edge is visited at most once, so bIn.Count + 2 steps is enough to close any
        // simple loop.
        int guard = bIn.Count + 2;
        while (guard-- > 0)
        {
            rawLoop.Add(cur);
            if (!bIn.TryGetValue(cur, out cur))
            {
                why = "the outline of the faces on the line is broken";
                return false;
            }
            if (cur == a)
            {
                break;
            }
        }
        // The walk must come back to the first point having used every outline edge. Leftover
        // edges mean a second loop, i.e. a hole inside the patch.
        if (cur != a || rawLoop.Count != bIn.Count)
        {
            why = "the faces on the line do not make one simple patch";
            return false;
        }
        // Every corner of the removed faces has to be on the outline. An interior point would be
        // lost by the refill.
        if (rawLoop.Count != ringPoints.Count)
        {
            why = "a point sits inside the faces on the line";
            return false;
        }
        int k = rawLoop.IndexOf(z);
        if (k < 0)
        {
            why = "the second point is not on the outline";
            return false;
        }
        List<int> rawSideA = new List<int>();
        // Both sides include a and z at their ends, so the new edge a-z closes each side. With a
        // loop of 4 and z at index 2, side A is [0,1,2] and side B is [2,3,0].
        for (int i = 0; i <= k; i++)
        {
            rawSideA.Add(rawLoop[i]);
        }
        List<int> rawSideB = new List<int>();
        for (int i = k; i < rawLoop.Count; i++)
        {
            rawSideB.Add(rawLoop[i]);
        }
        rawSideB.Add(a);
        // A side of only two points means a and z are neighbours on the outline, so there is
        // nothing to cut.
        if (rawSideA.Count < 3 || rawSideB.Count < 3)
        {
            why = "those two points are already joined by an edge";
            return false;
        }

        // The cavity's summed (area-weighted) normal is the plane both sides are filled on first.
        Vector3 dirF = Vector3.zero;
        for (int i = 0; i < cavity.Count; i++)
        {
            int t = cavity[i];
            Vector3 p0 = edit.world[edit.triCorner[t * 3]];
            dirF += Vector3.Cross(edit.world[edit.triCorner[t * 3 + 1]] - p0, edit.world[edit.triCorner[t * 3 + 2]] - p0);
        }
        List<int> outPts = new List<int>();
        if (!FillSide(edit, rawSideA, dirF, outPts) || !FillSide(edit, rawSideB, dirF, outPts))
        {
            why = "the faces on one side of the line fold over too much to fill - try a shorter line";
            return false;
        }
        // Every new triangle has to face the way the cavity did - see [minFacing].
        Vector3 fillN = dirF.sqrMagnitude > 1e-24f ? dirF.normalized : Vector3.zero;
        // With two triangles the cavity is a quad split along its other diagonal, and the facing
        // check is skipped. fillN is zero when the faces cancel out, and then there is no
        // reference to compare against.
        if (cavity.Count > 2 && fillN != Vector3.zero)
        {
            for (int i = 0; i + 2 < outPts.Count; i += 3)
            {
                Vector3 p0 = edit.world[outPts[i]];
                Vector3 fn = Vector3.Cross(edit.world[outPts[i + 1]] - p0, edit.world[outPts[i + 2]] - p0);
                float fm = fn.magnitude;
                // This compares the cosine without normalising: dot(fn, fillN) / |fn| < minFacing.
                // Degenerate slivers (fm near zero) are refused too.
                if (fm < 1e-20f || Vector3.Dot(fn, fillN) < minFacing * fm)
                {
                    why = "the line runs along a ridge or fold here and would stand a face on its edge - pick a point on the ridge in between first";
                    return false;
                }
            }
        }

        // Map every fill corner back onto the copy of that point used by the removed
        // triangle whose centre lies nearest the new triangle's centre.
        List<Vector3> centroidOldTris = new List<Vector3>(cavity.Count);
        for (int i = 0; i < cavity.Count; i++)
        {
            int t = cavity[i];
            centroidOldTris.Add((edit.world[edit.triCorner[t * 3]] + edit.world[edit.triCorner[t * 3 + 1]] + edit.world[edit.triCorner[t * 3 + 2]]) / 3f);
        }
        List<int> mapped = new List<int>(outPts.Count);
        for (int f = 0; f + 2 < outPts.Count; f += 3)
        {
            Vector3 centroid = (edit.world[outPts[f]] + edit.world[outPts[f + 1]] + edit.world[outPts[f + 2]]) / 3f;
            for (int j = 0; j < 3; j++)
            {
                int target = outPts[f + j];
                // If no removed triangle uses this point, the canonical index itself is kept.
                int result = target;
                float best = float.MaxValue;
                for (int c = 0; c < cavity.Count; c++)
                {
                    int t = cavity[c];
                    for (int k2 = 0; k2 < 3; k2++)
                    {
                        int corner = edit.triCorner[t * 3 + k2];
                        if (edit.canon[corner] == target)
                        {
                            float d = (centroidOldTris[c] - centroid).sqrMagnitude;
                            if (d < best)
                            {
                                best = d;
                                result = corner;
                            }
                        }
                    }
                }
                mapped.Add(result);
            }
        }

        // Removal comes before adding: triangles appended after this start at triCount, which
        // marks the first new index.
        edit.KillTriangles(cavity);
        int firstNew = edit.triCount;
        edit.AddTriangles(mapped, sub, false);
        // Every new triangle becomes its own one-triangle polygon, so later cuts do not pull it
        // into a larger face.
        for (int t = firstNew; t < edit.triCount; t++)
        {
            int face = edit.faceFirstTri.Count;
            edit.faceFirstTri.Add(t);
            edit.faceTriCount.Add(1);
            edit.faceCorners.Add(3);
            edit.triFace[t] = face;
            edit.changed[t] = false;
            edit.brushed[t] = false;
        }
        lastRemoved += cavity.Count;
        lastAdded += mapped.Count / 3;
        // The whole cavity outline has to be reshaded.
        foreach (int corner in ringPoints)
        {
            reshade.Add(corner);
        }
        return true;
    }

    /// <summary>
    /// One side of a refill's boundary, ear-clipped flat; the clip adds no points, so
    /// every corner written to <paramref name="outPts"/> is one of the side's own.
    /// </summary>
    static bool FillSide(DecimateMeshEdit edit, List<int> side, Vector3 surface, List<int> outPts)
    {
        int n = side.Count;
        // Three points: the triangle itself.
        if (n == 3)
        {
            outPts.Add(side[0]);
            outPts.Add(side[1]);
            outPts.Add(side[2]);
            return true;
        }

        Vector3 c = Vector3.zero;
        // The centroid anchors the projection plane, and the fallback normal is summed about it.
        for (int i = 0; i < n; i++)
        {
            c += edit.world[side[i]];
        }
        c /= n;
        // Prefer the cavity's own surface normal; fall back to the side's own polygon normal.
        if (surface.sqrMagnitude > 1e-24f && ClipOn(edit, side, c, surface.normalized, outPts))
        {
            return true;
        }
        Vector3 nrm = Vector3.zero;
        for (int i = 0; i < n; i++)
        {
            // This is the Newell-style polygon normal: the sum of fan cross products about the
            // centroid.
            nrm += Vector3.Cross(edit.world[side[i]] - c, edit.world[side[(i + 1) % n]] - c);
        }
        if (nrm.sqrMagnitude > 1e-24f && ClipOn(edit, side, c, nrm.normalized, outPts))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Clip <paramref name="side"/> flat on its own plane (through <paramref name="c"/>
    /// with normal <paramref name="nrm"/>), checking it doesn't fold on itself first.
    /// </summary>
    static bool ClipOn(DecimateMeshEdit edit, List<int> side, Vector3 c, Vector3 nrm, List<int> outPts)
    {
        int n = side.Count;
        // The in-plane axes avoid a helper nearly parallel to nrm, so u never degenerates.
        Vector3 u = Vector3.Cross(nrm, Mathf.Abs(nrm.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        Vector3 v = Vector3.Cross(nrm, u);
        List<Vector2> flat = new List<Vector2>(n);
        for (int i = 0; i < n; i++)
        {
            Vector3 d = edit.world[side[i]] - c;
            flat.Add(new Vector2(Vector3.Dot(d, u), Vector3.Dot(d, v)));
        }
        // A projected outline that crosses itself cannot be clipped properly.
        if (SelfCrossing(flat))
        {
            return false;
        }
        List<int> pieces = new List<int>();
        // Only a positive (counter-clockwise) area in this frame is clipped. A side wound the
        // other way under this normal is refused, so the caller can try the next normal.
        if (ScalpelHoleFiller.SignedArea(flat) <= 0f || !ScalpelHoleFiller.EarClip(flat, pieces))
        {
            return false;
        }
        ScalpelHoleFiller.Flip(flat, pieces);
        for (int i = 0; i < pieces.Count; i++)
        {
            outPts.Add(side[pieces[i]]);
        }
        return true;
    }

    /// <summary>Does this flat closed polyline cross one of its own edges?</summary>
    static bool SelfCrossing(List<Vector2> p)
    {
        int n = p.Count;
        for (int i = 0; i < n; i++)
        {
            Vector2 a = p[i];
            Vector2 b = p[(i + 1) % n];
            for (int j = i + 2; j < n; j++)
            {
                // The first and last edges share a corner, so they are not tested against each
                // other. Neighbouring edges are never tested because j starts at i + 2.
                if (i == 0 && j == n - 1)
                {
                    continue;
                }
                Vector2 c = p[j];
                Vector2 d = p[(j + 1) % n];
                float o1 = Cross2(c, d, a);
                float o2 = Cross2(c, d, b);
                float o3 = Cross2(a, b, c);
                float o4 = Cross2(a, b, d);
                // Only strict sign changes count, so touching or collinear edges do not count as
                // crossing.
                if (o1 > 0f && o2 < 0f || o1 < 0f && o2 > 0f)
                {
                    if (o3 > 0f && o4 < 0f || o3 < 0f && o4 > 0f)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    static float Cross2(Vector2 a, Vector2 b, Vector2 c)
    {
        return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
    }

    /// <summary>The two corners of triangle <paramref name="t"/> other than <paramref name="c"/>.</summary>
    static void Opposite(DecimateMeshEdit edit, int t, int c, out int u, out int v)
    {
        int at = 0;
        for (int i = 0; i < 3; i++)
        {
            if (edit.CanonCorner(t, i) == c)
            {
                at = i;
            }
        }
        // Taking the next two corners in winding order keeps (u, v) in the triangle's own
        // orientation.
        u = edit.CanonCorner(t, (at + 1) % 3);
        v = edit.CanonCorner(t, (at + 2) % 3);
    }

    /// <summary>The triangle, other than t, that also has both u and v on it (-1 when the edge is open, -2 when it is shared by more than two).</summary>
    static int Across(DecimateMeshEdit edit, int t, int u, int v)
    {
        List<int> mine = new List<int>();
        edit.TrisOf(u, mine);
        int other = -1;
        int count = 0;
        for (int i = 0; i < mine.Count; i++)
        {
            int o = mine[i];
            if (o == t || !edit.TriHas(o, v))
            {
                continue;
            }
            other = o;
            count++;
        }
        // A non-manifold edge is reported as -2 rather than guessing which neighbour to use.
        if (count > 1)
        {
            return -2;
        }
        return other;
    }

    /// <summary>
    /// World direction across the cut through triangle <paramref name="t"/>: at right
    /// angles to both the line and the triangle's normal. A degenerate triangle (flat,
    /// or parallel to the line) falls back to <paramref name="fallback"/>.
    /// </summary>
    static Vector3 CutFor(DecimateMeshEdit edit, int t, Vector3 dir, Vector3 fallback)
    {
        Vector3 c0 = edit.world[edit.triCorner[t * 3]];
        Vector3 c1 = edit.world[edit.triCorner[t * 3 + 1]];
        Vector3 c2 = edit.world[edit.triCorner[t * 3 + 2]];
        Vector3 n = Vector3.Cross(c1 - c0, c2 - c0);
        Vector3 cut = Vector3.Cross(dir, n);
        // The tolerance is relative to |dir|²|n|², so only near-parallel or near-zero-area cases
        // fall back.
        if (cut.sqrMagnitude < 1e-12f * Mathf.Max(1e-12f, dir.sqrMagnitude * n.sqrMagnitude))
        {
            return fallback;
        }
        return cut.normalized;
    }

    /// <summary>Signed distance of a corner from the plane through <paramref name="pa"/> with normal <paramref name="cut"/>.</summary>
    static float Side(DecimateMeshEdit edit, int c, Vector3 pa, Vector3 cut)
    {
        return Vector3.Dot(edit.world[c] - pa, cut);
    }

    /// <summary>
    /// How close corner <paramref name="c"/> is to the line: the smaller of its distance
    /// from the face's cut and its distance from the line's own cut plane.
    /// </summary>
    static float Near(DecimateMeshEdit edit, int c, float faceSide, Vector3 pa, Vector3 lineCut)
    {
        // The smaller of the two distances is used, so a corner near either plane counts as near
        // the line.
        return Mathf.Min(Mathf.Abs(faceSide), Mathf.Abs(Side(edit, c, pa, lineCut)));
    }

    /// <summary>
    /// A corner close enough to the line and between the two points counts as on the
    /// line; the one nearest the start found so far is kept.
    /// </summary>
    static void OnLine(DecimateMeshEdit edit, int c, float side, Vector3 pa, Vector3 dirN, float len, float eps, ref int on, ref float onAlong)
    {
        if (Mathf.Abs(side) > eps || !Ahead(edit, c, pa, dirN, len, eps))
        {
            return;
        }
        float a = Vector3.Dot(edit.world[c] - pa, dirN);
        // Only the on-line corner closest to the start is kept, so the cut stops at the first
        // point it meets.
        if (a >= onAlong)
        {
            return;
        }
        onAlong = a;
        on = c;
    }

    /// <summary>True when the corner's own projection onto the line lies between the two clicked points.</summary>
    static bool Ahead(DecimateMeshEdit edit, int c, Vector3 pa, Vector3 dirN, float len, float eps)
    {
        float a = Vector3.Dot(edit.world[c] - pa, dirN);
        // The corner must be more than eps past a and at most eps past b. For a line of length 2
        // with eps 0.02, that is 0.02 < a < 2.02.
        return a > eps && a < len + eps;
    }

    /// <summary>Area-weighted average normal of the faces around vertex <paramref name="c"/>.</summary>
    static Vector3 PointNormal(DecimateMeshEdit edit, int c)
    {
        List<int> near = new List<int>();
        edit.TrisOf(c, near);
        Vector3 n = Vector3.zero;
        for (int i = 0; i < near.Count; i++)
        {
            int t = near[i];
            Vector3 c0 = edit.world[edit.triCorner[t * 3]];
            Vector3 c1 = edit.world[edit.triCorner[t * 3 + 1]];
            Vector3 c2 = edit.world[edit.triCorner[t * 3 + 2]];
            n += Vector3.Cross(c1 - c0, c2 - c0);
        }
        // A vertex with no or only degenerate faces falls back to the up axis.
        return n.sqrMagnitude > 0f ? n.normalized : Vector3.up;
    }

    /// <summary>
    /// Packs a directed edge u-&gt;v into one key: u in the high 32 bits, v in the low 32 bits. The
    /// uint cast keeps v's sign bit from spilling into the high half, so Key(1, 2) =
    /// 0x0000000100000002.
    /// </summary>
    static long Key(int u, int v) => ((long)u << 32) | (uint)v;
}
