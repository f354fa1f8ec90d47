using System.Collections.Generic;
using UnityEngine;

/// <summary>Collapses selected regions of a <see cref="DecimateMeshEdit"/> until a target triangle count is reached or no collapse qualifies.</summary>
public static class DecimateCollapser
{
    static readonly List<int> regionPoints = new List<int>();
    static readonly HashSet<int> regionTris = new HashSet<int>();   // every triangle of the region (new + surviving)
    static readonly HashSet<int> inRegion = new HashSet<int>();     // regionPoints as a set, for the per-pass endpoint test
    static readonly HashSet<long> edgeSeen = new HashSet<long>();

    // A pass's collapses run before the queue is rebuilt, so a collapse could judge its flip
    // against triangles an earlier collapse of the same pass just reshaped. Two candidates that
    // are not adjacent cannot do that to each other, so a pass takes an independent set by
    // locking out the 1-ring of each collapse it commits.
    static readonly List<Candidate> candidates = new List<Candidate>();
    static readonly HashSet<int> locked = new HashSet<int>();
    static readonly List<int> trisU = new List<int>();
    static readonly List<int> trisV = new List<int>();
    static readonly List<int> shared = new List<int>();
    static readonly List<int> scratchU = new List<int>();
    static readonly List<int> scratchV = new List<int>();
    static readonly HashSet<int> nu = new HashSet<int>();
    static readonly HashSet<int> nv = new HashSet<int>();
    static readonly HashSet<int> opposite = new HashSet<int>();
    static readonly List<int> borderNbrs = new List<int>();

    /// <summary>Largest valence (vertex neighbour count) a collapse may produce, unless the
    /// target vertex already had at least that many neighbours.</summary>
    public static int maxValence = 12;

    /// <summary>Smallest triangle angle, in degrees, a collapse may leave behind unless the
    /// triangle was already that thin.</summary>
    public static float minAngleDegrees = 6f;

    /// <summary>Smallest interior angle of the triangle, in degrees.</summary>
    public static float MinAngle(Vector3 a, Vector3 b, Vector3 c)
    {
        float a1 = Vector3.Angle(b - a, c - a);
        float a2 = Vector3.Angle(a - b, c - b);
        // The three angles of a triangle sum to 180, so the third angle is derived from the first
        // two instead of measured.
        return Mathf.Min(a1, Mathf.Min(a2, 180f - a1 - a2));
    }

    /// <summary>How large a triangle is relative to <paramref name="maxSide"/>: the larger of its
    /// middle edge over maxSide and its longest edge over maxSide·√2. Above 1 is too large.</summary>
    public static float SizeOver(Vector3 a, Vector3 b, Vector3 c, float maxSide)
    {
        float x = (b - a).magnitude, y = (c - b).magnitude, z = (a - c).magnitude;
        float longest = Mathf.Max(x, Mathf.Max(y, z));
        float shortest = Mathf.Min(x, Mathf.Min(y, z));
        // The middle edge equals the sum minus the longest minus the shortest. For example, sides
        // 3, 4 and 5 with maxSide 4 give max(4/4, 5/5.657), which is 1.0, so this triangle is at
        // the limit.
        return Mathf.Max((x + y + z - longest - shortest) / maxSide, longest / (maxSide * Mathf.Sqrt(2f)));
    }

    public static int lastRegionTris;
    public static int lastNewTris;        // region triangles that were not in the previous dab's region
    public static int lastTarget;
    public static int lastRemoved;
    public static int lastCollapses;
    public static int lastRefused;        // candidates the guards refused in both directions
    public static int lastPasses;         // candidate rebuilds the dab ran
    public static int lastShapeRefused;   // collapses refused on angle or valence grounds
    public static int lastSizeRefused;    // collapses that would make a triangle larger than the ceiling

    /// <summary>The live-topology and shape checks without a size ceiling.</summary>
    public static bool CanCollapse(DecimateMeshEdit edit, int u, int v, float cosFlip, float cosBorder) =>
        CanCollapse(edit, u, v, cosFlip, cosBorder, 0f);

    /// <summary>Collapses `u` into `v` if the live-topology checks pass; returns the number of triangle
    /// points removed, or -1 if it was refused.</summary>
    public static int TryCollapse(DecimateMeshEdit edit, int u, int v, float cosFlip, float cosBorder, float maxSide)
    {
        return CanCollapse(edit, u, v, cosFlip, cosBorder, maxSide)
            ? edit.Collapse(u, v, shared, scratchU, scratchV) : -1;
    }

    public static bool CanCollapse(DecimateMeshEdit edit, int u, int v, float cosFlip, float cosBorder, float maxSide)
    {
        // live topology, recomputed from the union-find
        edit.TrisOf(u, trisU);
        edit.TrisOf(v, trisV);
        // triangles containing BOTH u and v — the ones the collapse destroys
        shared.Clear();
        // the opposite corner of each shared triangle
        opposite.Clear();
        for (int i = 0; i < trisU.Count; i++)
        {
            int tri = trisU[i];
            if (!edit.TriHas(tri, v)) continue;
            shared.Add(tri);
            for (int k = 0; k < 3; k++)
            {
                int w = edit.CanonCorner(tri, k);
                if (w != u && w != v) opposite.Add(w);
            }
        }
        // A valid collapse shares one triangle (border edge) or two (interior edge). Zero means u
        // and v are not adjacent, and more than two means a non-manifold edge.
        if (shared.Count == 0 || shared.Count > 2) return false;

        // neighbour sets of u and v
        nu.Clear(); nv.Clear();
        for (int i = 0; i < trisU.Count; i++)
            for (int k = 0; k < 3; k++)
            {
                int w = edit.CanonCorner(trisU[i], k);
                if (w != u) nu.Add(w);
            }
        for (int i = 0; i < trisV.Count; i++)
            for (int k = 0; k < 3; k++)
            {
                int w = edit.CanonCorner(trisV[i], k);
                if (w != v) nv.Add(w);
            }

        // link condition: every common neighbour must be the opposite corner of a shared
        // triangle, and every opposite corner must be a common neighbour
        int commonCount = 0;
        foreach (int w in nu)
        {
            if (w == v || !nv.Contains(w)) continue;
            if (!opposite.Contains(w)) return false;
            commonCount++;
        }
        // Any opposite corner that is not a common neighbour fails this count. Together with the
        // loop above, the two sets must match exactly, or the merge would pinch the surface.
        if (commonCount != opposite.Count) return false;
        int union = 0;
        foreach (int w in nu) if (w != v) union++;
        foreach (int w in nv)
            if (w != u && !nu.Contains(w)) union++;
        // With two or fewer distinct neighbours in total, the merge would leave too few to form
        // any surviving triangle.
        if (union <= 2) return false;

        // border guard: neighbours of u that share only one of u's triangles lie on a boundary
        borderNbrs.Clear();
        foreach (int w in nu)
        {
            int faces = 0;
            for (int i = 0; i < trisU.Count; i++) if (edit.TriHas(trisU[i], w)) faces++;
            if (faces == 1) borderNbrs.Add(w);
        }
        if (borderNbrs.Count > 0)
        {
            // On a boundary only a collapse along the boundary edge is allowed: one shared
            // triangle, exactly two border neighbours, one of them v, and u's other border
            // neighbour lying roughly opposite v.
            if (shared.Count != 1) return false;
            if (borderNbrs.Count != 2) return false;
            int other = borderNbrs[0] == v ? borderNbrs[1] : borderNbrs[0];
            if (other == v || (borderNbrs[0] != v && borderNbrs[1] != v)) return false;
            Vector3 bu = edit.P(u);
            Vector3 a = (edit.P(v) - bu).normalized;
            Vector3 b = (edit.P(other) - bu).normalized;
            // The dot product must be at most -cosBorder. With a 10° bend, cosBorder is about
            // 0.985, so v and the other border neighbour must lie within 10° of straight opposite
            // across u, keeping the border line straight.
            if (Vector3.Dot(a, b) > -cosBorder) return false;
        }
        else if (nu.Count < 3) return false;

        // normal flip: every surviving triangle of u must keep its orientation once u sits on v
        Vector3 fv = edit.P(v);
        for (int i = 0; i < trisU.Count; i++)
        {
            int t = trisU[i];
            if (shared.Contains(t)) continue;            // destroyed by the merge — no normal
            Vector3 p0 = edit.P(edit.CanonCorner(t, 0));
            Vector3 p1 = edit.P(edit.CanonCorner(t, 1));
            Vector3 p2 = edit.P(edit.CanonCorner(t, 2));
            Vector3 before = Vector3.Cross(p1 - p0, p2 - p0);
            if (edit.CanonCorner(t, 0) == u) p0 = fv;
            else if (edit.CanonCorner(t, 1) == u) p1 = fv;
            else p2 = fv;
            Vector3 after = Vector3.Cross(p1 - p0, p2 - p0);
            float lenB = before.magnitude, lenA = after.magnitude;
            // a new triangle that is degenerate is refused outright
            if (lenA < 1e-20f) return false;
            // an already-degenerate old triangle has no normal to judge a flip against
            if (lenB < 1e-20f) continue;
            // The cosine of the angle between the old and new unit normals must stay at or above
            // cosFlip. For example, with maxFlip at 60° the normal may rotate up to 60°.
            if (Vector3.Dot(before / lenB, after / lenA) < cosFlip) return false;
        }
        // after the merge: v's neighbours plus u's own, with the shared ones counted once each
        int finalValence = nv.Count;
        foreach (int w in nu) if (w != v && !nv.Contains(w)) finalValence++;
        // u is counted in nv but vanishes in the merge. v is not counted, because the loop skips
        // it.
        if (nv.Contains(u)) finalValence--;   // u is about to be removed — it is not v's neighbour
        // This only refuses a merge that raises valence above the cap. A vertex already above the
        // cap is not blocked from merges that leave its count unchanged.
        if (finalValence > maxValence && finalValence > nv.Count)
        {
            lastShapeRefused++;
            return false;
        }
        for (int i = 0; i < trisU.Count; i++)
        {
            int t = trisU[i];
            if (shared.Contains(t)) continue;            // destroyed by the merge — nothing left to shape
            int ia = edit.CanonCorner(t, 0), ib = edit.CanonCorner(t, 1), ic = edit.CanonCorner(t, 2);
            Vector3 pa = edit.world[ia], pb = edit.world[ib], pc = edit.world[ic];
            float oldAngle = MinAngle(pa, pb, pc);
            Vector3 nw = edit.world[v];
            if (ia == u) pa = nw;
            else if (ib == u) pb = nw;
            else pc = nw;
            float newAngle = MinAngle(pa, pb, pc);
            // The 0.01° slack stops rounding noise from refusing a triangle whose thin angle
            // merely stays the same.
            if (newAngle < minAngleDegrees && newAngle < oldAngle - 0.01f) { lastShapeRefused++; return false; }
        }
        if (maxSide > 0f)
        {
            Vector3 nw = edit.world[v];
            for (int i = 0; i < trisU.Count; i++)
            {
                int t = trisU[i];
                if (shared.Contains(t)) continue;
                int ia = edit.CanonCorner(t, 0), ib = edit.CanonCorner(t, 1), ic = edit.CanonCorner(t, 2);
                Vector3 pa = edit.world[ia], pb = edit.world[ib], pc = edit.world[ic];
                float oldSide = SizeOver(pa, pb, pc, maxSide);
                if (ia == u) pa = nw;
                else if (ib == u) pb = nw;
                else pc = nw;
                // This refuses only triangles that end above the ceiling and grow by more than
                // 1e-4. An already oversized triangle may shrink or stay the same.
                if (SizeOver(pa, pb, pc, maxSide) > 1f && SizeOver(pa, pb, pc, maxSide) > oldSide + 1e-4f)
                {
                    lastSizeRefused++;
                    return false;
                }
            }
        }
        return true;
    }

    struct Candidate { public int u, v; public float cost; }

    /// <summary>Sum of squared distances from `p` to the planes of the triangles touching `u`:
    /// the cost of pulling `u` onto `p`.</summary>
    public static float PlaneError(DecimateMeshEdit edit, int u, Vector3 p)
    {
        edit.TrisOf(u, scratchU);
        float cost = 0f;
        for (int i = 0; i < scratchU.Count; i++)
        {
            int t = scratchU[i];
            Vector3 p0 = edit.P(edit.CanonCorner(t, 0));
            Vector3 p1 = edit.P(edit.CanonCorner(t, 1));
            Vector3 p2 = edit.P(edit.CanonCorner(t, 2));
            Vector3 n = Vector3.Cross(p1 - p0, p2 - p0);
            float len = n.magnitude;
            if (len < 1e-20f) continue;
            n /= len;
            float d = Vector3.Dot(n, p - p0);
            cost += d * d;                       // squared distance from the triangle's plane
        }
        return cost;
    }

    /// <summary>Collapses live mesh vertices within `worldRadius` (and within `maxCameraDist`
    /// of the camera, when that is positive) of `worldCenter`, until the region's new triangles
    /// have fallen by `fraction`, no candidate can be collapsed, or the passes run out.
    /// Returns the number of triangle points removed.</summary>
    public static int Dab(DecimateMeshEdit edit, Vector3 worldCenter, float worldRadius, Vector3 cameraPos,
        float maxCameraDist, float fraction, float lengthWeight, float maxFlipDegrees, float borderBendDegrees, int maxPasses,
        float maxSide = 0f)
    {
        lastRegionTris = 0; lastNewTris = 0; lastTarget = 0; lastRemoved = 0; lastCollapses = 0; lastRefused = 0; lastPasses = 0; lastSizeRefused = 0; lastShapeRefused = 0;
        if (edit == null || !edit.Valid || worldRadius <= 0f) return 0;

        // ---- the region: live points inside the brush footprint ----------------
        regionPoints.Clear(); inRegion.Clear(); regionTris.Clear();
        float r2 = worldRadius * worldRadius;
        bool clipCamera = maxCameraDist > 0f;
        float cd2 = maxCameraDist * maxCameraDist;
        int n = edit.verts.Length;
        for (int v = 0; v < n; v++)
        {
            if (edit.canon[v] != v) continue;             // consumed / stale
            Vector3 w = edit.world[v];
            Vector3 d = w - worldCenter;
            if (d.sqrMagnitude > r2) continue;            // outside the brush sphere
            if (clipCamera)
            {
                d = w - cameraPos;
                if (d.sqrMagnitude > cd2) continue;       // too far from the camera
            }
            edit.TrisOf(v, trisU);
            if (trisU.Count == 0) continue;
            regionPoints.Add(v);
            inRegion.Add(v);
            for (int i = 0; i < trisU.Count; i++) regionTris.Add(trisU[i]);
        }
        lastRegionTris = regionTris.Count;
        // mark every triangle of the footprint as brushed
        foreach (int brushed in regionTris) edit.brushed[brushed] = true;
        // lastRegion is emptied here, so the next dab treats all of its triangles as fresh.
        if (regionTris.Count == 0) { edit.lastRegion.Clear(); return 0; }

        // the target is `fraction` of the region triangles that were not in the previous dab's
        // region, so holding the brush still does not keep eating the same area
        int fresh = 0;
        foreach (int t in regionTris) if (!edit.lastRegion.Contains(t)) fresh++;
        edit.lastRegion.Clear();
        foreach (int t in regionTris) edit.lastRegion.Add(t);
        lastNewTris = fresh;
        // For example, 37 fresh triangles at a fraction of 0.25 gives a target of ceil(9.25),
        // which is 10.
        int target = Mathf.CeilToInt(fresh * Mathf.Clamp01(fraction));
        lastTarget = target;
        if (target <= 0) return 0;

        // The flip limit is clamped to 1–179° so its cosine stays strictly between -1 and 1. The
        // border bend is clamped to 0–90°, giving a cosBorder in 0..1.
        float cosFlip = Mathf.Cos(Mathf.Clamp(maxFlipDegrees, 1f, 179f) * Mathf.Deg2Rad);
        float cosBorder = Mathf.Cos(Mathf.Clamp(borderBendDegrees, 0f, 90f) * Mathf.Deg2Rad);
        int removed = 0;

        // ---- passes: collapse, rebuild, repeat until nothing more qualifies ----
        for (int pass = 0; pass < Mathf.Max(1, maxPasses) && removed < target; pass++)
        {
            lastPasses = pass + 1;
            BuildCandidates(edit, lengthWeight);
            if (candidates.Count == 0) break;                                   // no legal collapses remaining
            candidates.Sort((a, b) => a.cost.CompareTo(b.cost));
            locked.Clear();
            int since = 0;
            for (int i = 0; i < candidates.Count && removed < target; i++)
            {
                Candidate c = candidates[i];
                int u = c.u, v = c.v;
                if (locked.Contains(u) || locked.Contains(v)) continue;
                if (edit.canon[u] != u || edit.canon[v] != v) continue;         // consumed earlier this pass

                if (!CanCollapse(edit, u, v, cosFlip, cosBorder, maxSide))
                {
                    // refused this way round — try to absorb the other endpoint instead
                    if (!inRegion.Contains(v) || !CanCollapse(edit, v, u, cosFlip, cosBorder, maxSide)) { lastRefused++; continue; }
                    int swap = u; u = v; v = swap;
                }

                int removedNow = edit.Collapse(u, v, shared, scratchU, scratchV);
                removed += removedNow;
                since++;
                lastCollapses++;
                // u no longer exists after the merge. Removing it keeps later passes from building
                // candidates that pull it.
                inRegion.Remove(u);
                locked.Add(u);
                locked.Add(v);
                // and the 1-ring of v, whose triangles this collapse rewired
                edit.TrisOf(v, trisV);
                for (int k = 0; k < trisV.Count; k++)
                    for (int c2 = 0; c2 < 3; c2++) locked.Add(edit.CanonCorner(trisV[k], c2));
            }
            if (since == 0) break;                                              // every candidate refused
        }
        lastRemoved = removed;
        return removed;
    }

    private static void BuildCandidates(DecimateMeshEdit edit, float lengthWeight)
    {
        candidates.Clear();
        edgeSeen.Clear();
        foreach (int t in regionTris)
        {
            if (edit.dead[t]) continue;
            for (int e = 0; e < 3; e++)
            {
                int a = edit.CanonCorner(t, e);
                int b = edit.CanonCorner(t, (e + 1) % 3);
                int lo = a < b ? a : b, hi = a < b ? b : a;
                // The lower index goes in the high 32 bits, so both directions of an edge map to
                // one key. The uint cast stops hi from sign-extending into those bits.
                long key = ((long)lo << 32) | (uint)hi;
                if (!edgeSeen.Add(key)) continue;
                bool aIn = inRegion.Contains(a), bIn = inRegion.Contains(b);
                if (!aIn && !bIn) continue;             // an edge of a kept triangle, not ours to touch

                // lengthWeight adds a squared edge length to the cost, so among equally flat
                // merges the shorter edges go first.
                float outward = (edit.P(a) - edit.P(b)).sqrMagnitude * lengthWeight;
                // float.MaxValue marks a direction where the moving point lies outside the region.
                // The comparison below therefore always picks the in-region endpoint when only one
                // qualifies.
                float costAOnB = aIn ? PlaneError(edit, a, edit.P(b)) + outward : float.MaxValue;   // pull a onto b
                float costBOnA = bIn ? PlaneError(edit, b, edit.P(a)) + outward : float.MaxValue;

                Candidate cd = default;
                if (costAOnB <= costBOnA) { cd.u = a; cd.v = b; cd.cost = costAOnB; }
                else { cd.u = b; cd.v = a; cd.cost = costBOnA; }
                candidates.Add(cd);
            }
        }
    }
}
