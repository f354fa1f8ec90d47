using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Welds a CUT quad back inside its own UV island.
///
/// <para>
/// xatlas packs a triangle-based mesh, so it has no idea two triangles used to be
/// one quad, and it can put the two halves of one quad in different islands.
/// </para>
///
/// <para>
/// The weld: the triangle that has to move keeps the two corners it shares with
/// its neighbour at the neighbour's uvs, and its third corner gets a uv beside
/// that edge, placed so the triangle keeps the proportions it has in 3D. A uv the
/// island already has at the same 3D point is reused when one is near enough.
/// </para>
///
/// <para>
/// This runs after packing, on copies of the index, uv and xref arrays. Uvs that
/// no triangle uses any more are dropped at the end.
/// </para>
///
/// <para>
/// Editing the uvs invalidates chart classification for merge/paint/export, so the
/// chart arrays are cleared after moving vertices.
/// </para>
/// </summary>
public static class UVQuadIslandFixer
{
    /// <summary>
    /// Search radius for reusing an existing uv, as a fraction of the shared edge's uv length: an
    /// edge 0.2 long in uv lets a candidate lie up to 0.05 from the computed spot.
    /// </summary>
    public const float ReuseTolerance = 0.25f;
    /// <summary>
    /// Triangles whose absolute uv area is below this count as degenerate; they are skipped when
    /// checking and rejoining, so a zero-area sliver never blocks or drives a weld.
    /// </summary>
    public const float IgnoredUvArea = 1e-14f;

    /// <summary>
    /// Returns true only when at least one triangle was moved; then r gets the edited indices,
    /// compacted uvs and xrefs, and its chart arrays are nulled. On false, r is left untouched.
    /// </summary>
    public static bool Apply(
        Vector3[] positions,
        int[] polygonOfTriangle,
        ref CWUVAtlasBridge.UnwrapResult r,
        UVQuadFixReport report)
    {
        // A null report is replaced so the counters below can always be written; the caller then
        // just never sees them.
        if (report == null)
            report = new UVQuadFixReport();
        if (r.indices == null || r.uvs == null || r.xrefs == null || positions == null)
        {
            report.note = "no unwrap result";
            return false;
        }

        // A trailing partial triangle (length not a multiple of 3) is ignored by this division.
        var triangleCount = r.indices.Length / 3;
        if (polygonOfTriangle == null || polygonOfTriangle.Length != triangleCount)
        {
            report.note = "polygon map does not match the triangle count";
            return false;
        }

        var work = new Work
        {
            positions = positions,
            idx = (int[])r.indices.Clone(),
            uvs = new List<Vector2>(r.uvs),
            xrefs = new List<int>(r.xrefs),
            report = report,
        };
        if (!work.Prepare())
            return false;

        // Negative polygon ids mark triangles that belong to no polygon; if every id is negative
        // there is nothing to group.
        int polygonCount = -1;
        for (int i = 0; i < triangleCount; ++i)
            if (polygonOfTriangle[i] > polygonCount)
                polygonCount = polygonOfTriangle[i];
        if (polygonCount < 0)
            return false;

        // Counting sort of triangles by polygon: start[p]..start[p+1] becomes the range of polygon
        // p in members. The extra slot holds the total, e.g. ids {0,0,1} give start {0,2,3}.
        var start = new int[polygonCount + 2];
        for (int t = 0; t < triangleCount; ++t)
            if (polygonOfTriangle[t] >= 0)
                start[polygonOfTriangle[t] + 1]++;
        for (int i = 1; i < start.Length; ++i)
            start[i] += start[i - 1];
        var fill = (int[])start.Clone();
        var members = new int[triangleCount];
        for (int t = 0; t < triangleCount; ++t)
        {
            int p = polygonOfTriangle[t];
            if (p >= 0) members[fill[p]++] = t;
        }

        var members2 = new List<int>(8);
        for (int p = 0; p <= polygonCount; ++p)
        {
            // A single-triangle polygon cannot be split across islands.
            if (start[p + 1] - start[p] < 2)
                continue;
            members2.Clear();
            for (int k = start[p]; k < start[p + 1]; ++k)
                members2.Add(members[k]);
            report.polygonsChecked++;

            if (work.IsWhole(members2))
                continue;
            report.polygonsCut++;

            // IsWhole is checked again after Rejoin because a rejoin can succeed edge by edge yet
            // still leave two members disagreeing on a shared corner.
            if (!work.Rejoin(members2) || !work.IsWhole(members2))
                report.polygonsLeftCut++;
        }

        // Nothing moved: the copies are discarded so the caller keeps the original unwrap.
        if (report.trianglesMoved == 0)
            return false;

        // Compact renumbers idx in place, so indices are taken from work only after it runs.
        work.Compact(out r.uvs, out r.xrefs);
        r.indices = work.idx;
        
        // Quad-fix can rewrite the index/xref layout after xatlas, so a chart classification
        // built before this call may no longer be buildable. Drop it — anything downstream
        // (merge, paint, export) re-derives it from the current uvs.
        r.chartOfVertex = null;
        r.chartMaterial = null;
        return true;
    }


    class Work
    {
        public Vector3[] positions;
        public int[] idx;
        public List<Vector2> uvs;
        public List<int> xrefs;
        public UVQuadFixReport report;

        /// <summary>
        /// Maps each position index to a weld id shared by all positions that are exactly equal, so
        /// corners split for seams still compare as one 3D point.
        /// </summary>
        int[] weld;
        // Findings per (island, 3d point), so two outer triangles cut away at the same point
        // take the same new vertex instead of being given one each.
        Dictionary<long, List<int>> byIslandWeld =
            new Dictionary<long, List<int>>(MixedLongComparer.Instance);
        int[] islandOfTri;
        int[] islandSize;
        bool[] ignored;

        /// <summary>
        /// Validates every index and xref before any lookup depends on them; false leaves
        /// report.note saying which range failed.
        /// </summary>
        public bool Prepare()
        {
            int tris = idx.Length / 3;
            for (int i = 0; i < idx.Length; ++i)
            {
                if (idx[i] < 0 || idx[i] >= uvs.Count)
                {
                    report.note = "index out of range";
                    return false;
                }
                int x = xrefs[idx[i]];
                if (x < 0 || x >= positions.Length)
                {
                    report.note = "xref out of range";
                    return false;
                }
            }

            // The 3d point a vertex is at, by exact position.
            var at = new Dictionary<Vector3, int>();
            // Exact Vector3 equality: points that differ by any rounding get different weld ids.
            weld = new int[positions.Length];
            for (int i = 0; i < positions.Length; ++i)
            {
                if (!at.TryGetValue(positions[i], out int w))
                {
                    w = at.Count;
                    at[positions[i]] = w;
                }
                weld[i] = w;
            }

            // Union-find over uv slots: slots joined by any triangle end in one set, and that set
            // is a uv island.
            var parent = new int[uvs.Count];
            for (int i = 0; i < parent.Length; ++i)
                parent[i] = i;
            for (int t = 0; t < tris; ++t)
            {
                Union(parent, idx[t * 3], idx[t * 3 + 1]);
                Union(parent, idx[t * 3], idx[t * 3 + 2]);
            }

            islandOfTri = new int[tris];
            islandSize = new int[uvs.Count];
            ignored = new bool[tris];
            // Registration is per uv slot, not per triangle use: a vertex several
            // triangles use is registered once.
            var done = new bool[uvs.Count];
            for (int t = 0; t < tris; ++t)
            {
                int isl = Find(parent, idx[t * 3]);
                islandOfTri[t] = isl;
                // islandSize is indexed by root slot, so it counts triangles, not vertices, per
                // island.
                islandSize[isl]++;
                ignored[t] = Mathf.Abs(UvArea(idx[t * 3], idx[t * 3 + 1], idx[t * 3 + 2]))
                    < IgnoredUvArea;
                for (int k = 0; k < 3; ++k)
                {
                    int v = idx[t * 3 + k];
                    if (!done[v])
                    {
                        done[v] = true;
                        Register(isl, v);
                    }
                }
            }
            return true;
        }

        void Register(int island, int v)
        {
            // Island in the high 32 bits, weld id in the low; the uint cast keeps the weld from
            // sign-extending into the island bits.
            long key = ((long)island << 32) | (uint)weld[xrefs[v]];
            if (!byIslandWeld.TryGetValue(key, out var list))
            {
                list = new List<int>(2);
                byIslandWeld[key] = list;
            }
            list.Add(v);
        }

        float UvArea(int a, int b, int c)
        {
            var A = uvs[a]; var B = uvs[b]; var C = uvs[c];
            return ((B.x - A.x) * (C.y - A.y) - (B.y - A.y) * (C.x - A.x)) * 0.5f;
        }

        /// <summary>
        /// Weld id of corner k of triangle t.
        /// </summary>
        int W(int t, int k) { return weld[xrefs[idx[t * 3 + k]]]; }

        int CornerOut(int t, int w)
        {
            for (int k = 0; k < 3; ++k)
                if (W(t, k) == w)
                    return idx[t * 3 + k];
            return -1;
        }

        int CornerSlot(int t, int w)
        {
            for (int k = 0; k < 3; ++k)
                if (W(t, k) == w)
                    return k;
            return -1;
        }

        // By weld, not by uv slot: a mesh that has been cut along an edge has two slots
        // for each corner of that edge.
        bool SharedEdge(int t, int u, out int a, out int b)
        {
            a = b = -1;
            int n = 0;
            for (int k = 0; k < 3; ++k)
            {
                int w = W(t, k);
                // Skips a second corner at the same weld as the first match, so a triangle with
                // two corners on one 3D point is not counted as sharing an edge.
                if (w == a) continue;
                for (int m = 0; m < 3; ++m)
                {
                    if (W(u, m) == w)
                    {
                        if (n == 0) a = w; else b = w;
                        n++;
                        break;
                    }
                }
                if (n == 2)
                    break;
            }
            return n == 2 && a != b && a >= 0 && b >= 0;
        }

        /// <summary>
        /// Whole means every pair of non-degenerate members that share an edge by weld also use the
        /// same uv slots at both ends of it.
        /// </summary>
        public bool IsWhole(List<int> poly)
        {
            for (int i = 0; i < poly.Count; ++i)
            {
                if (ignored[poly[i]]) continue;
                for (int j = i + 1; j < poly.Count; ++j)
                {
                    if (ignored[poly[j]]) continue;
                    if (!SharedEdge(poly[i], poly[j], out int a, out int b))
                        continue;
                    if (CornerOut(poly[i], a) != CornerOut(poly[j], a)) return false;
                    if (CornerOut(poly[i], b) != CornerOut(poly[j], b)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rooted at the member whose island holds most of the polygon, ties going to the larger
        /// island, so the fewest triangles move and the rest are pulled to them.
        /// </summary>
        public bool Rejoin(List<int> poly)
        {
            int root = -1; int bestRun = 0; int bestIsland = 0;
            for (int i = 0; i < poly.Count; ++i)
            {
                int t = poly[i];
                if (ignored[t]) continue;
                int isl = islandOfTri[t];
                int run = 0;
                for (int k = 0; k < poly.Count; ++k)
                    if (!ignored[poly[k]] && islandOfTri[poly[k]] == isl) run++;
                int size = islandSize[isl];
                if (run > bestRun || (run == bestRun && size > bestIsland))
                { root = t; bestRun = run; bestIsland = size; }
            }
            if (root < 0)
                return false;

            var done = new List<int>(poly.Count) { root };
            bool grew = true;
            // Repeats until a pass adds nothing, so members that touch the root only through
            // another member still get attached.
            while (grew)
            {
                grew = false;
                for (int i = 0; i < poly.Count; ++i)
                {
                    int t = poly[i];
                    if (ignored[t] || done.Contains(t))
                        continue;
                    for (int d = 0; d < done.Count; ++d)
                    {
                        if (!SharedEdge(t, done[d], out int a, out int b))
                            continue;
                        // Any failed attach abandons the polygon; triangles already moved stay
                        // moved and the caller counts it as still cut.
                        if (!Attach(t, done[d], a, b)) return false;
                        done.Add(t);
                        grew = true;
                        break;
                    }
                }
            }

            // A member with no weld-shared edge to the grown set is never reached, and the polygon
            // is reported as not rejoined.
            for (int i = 0; i < poly.Count; ++i)
                if (!ignored[poly[i]] && !done.Contains(poly[i]))
                    return false;
            return true;
        }

        bool Attach(int t, int u, int a, int b)
        {
            int aU = CornerOut(u, a); int bU = CornerOut(u, b);
            int aT = CornerOut(t, a); int bT = CornerOut(t, b);
            if (aU < 0 || bU < 0 || aT < 0 || bT < 0)
                return false;

            // Both corners already shared: nothing to rejoin.
            if (aT == aU && bT == bU)
                return true;

            int slotA = CornerSlot(t, a); int slotB = CornerSlot(t, b);
            // Slots are 0, 1 and 2, so the third is 3 minus the other two; a missing corner (-1)
            // makes it fall outside 0..2.
            int slotC = 3 - slotA - slotB;
            if (slotA < 0 || slotB < 0 || slotC < 0 || slotC > 2) return false;
            int oC = idx[t * 3 + slotC];
            int xc = xrefs[oC];

            Vector2 A = uvs[aU]; Vector2 B = uvs[bU];
            Vector3 pA = positions[xrefs[aU]];
            Vector3 pB = positions[xrefs[bU]];
            Vector3 pC = positions[xc];

            // The third corner goes where the triangle has the shape it has in 3D,
            // scaled by the ratio of the shared edge's uv length to its 3D length.
            Vector3 edge = pB - pA;
            float edgeLen = edge.magnitude;
            Vector2 duv = B - A;
            float duvLen = duv.magnitude;
            // A zero-length shared edge in 3D or uv gives no scale or direction to place the
            // corner with.
            if (edgeLen <= 0f || duvLen <= 0f)
                return false;

            Vector3 fC = pC - pA;
            float along = Vector3.Dot(fC, edge) / edgeLen;
            // Distance of the third corner from the shared edge's line: the vector minus its
            // projection onto the edge.
            float height3d = (fC - edge * (along / edgeLen)).magnitude;

            // The triangle is rebuilt from its own 3D corners rather than mirrored
            // across the shared edge.

            float scale = duvLen / edgeLen;
            Vector2 dir = duv / duvLen;
            Vector2 perp = new Vector2(-dir.y, dir.x);
            Vector2 uvEdge = A + dir * (along * scale);
            Vector2 best = uvEdge + perp * (height3d * scale);

            // Of the two sides of the edge, pick the one whose uv winding matches
            // the triangle it is attached to.
            int isO = islandOfTri[u];
            // The winding of the triangle that stays put is the target; Sign of 0 gives 0, which
            // no placed corner with nonzero area matches.
            float want = Mathf.Sign(UvArea(idx[u * 3], idx[u * 3 + 1], idx[u * 3 + 2]));
            if (Mathf.Sign(AreaWith(t, slotA, aU, slotB, bU, slotC, best)) != want)
                best = uvEdge - perp * (height3d * scale);

            // Reuse a uv the island already has at this 3D point when it is close
            // enough and keeps the winding; otherwise add a new one.
            int reuse = -1;
            // Starts at the reuse radius and shrinks to each accepted distance, so the nearest
            // valid candidate wins.
            float bestDist = ReuseTolerance * duvLen;
            if (byIslandWeld.TryGetValue(((long)isO << 32) | (uint)weld[xc], out var candidates))
            {
                for (int k = 0; k < candidates.Count; ++k)
                {
                    Vector2 c = uvs[candidates[k]];
                    float d = (c - best).magnitude;
                    if (d > bestDist)
                        continue;
                    if (Mathf.Sign(AreaWith(t, slotA, aU, slotB, bU, slotC, c)) != want)
                        continue;
                    bestDist = d;
                    reuse = candidates[k];
                }
            }

            if (reuse < 0)
            {
                reuse = uvs.Count;
                uvs.Add(best);
                xrefs.Add(xc);
                // Registering the new uv lets a later triangle cut away at the same 3D point reuse
                // it instead of adding another.
                Register(isO, reuse);
                report.verticesAdded++;
            }

            idx[t * 3 + slotA] = aU;
            idx[t * 3 + slotB] = bU;
            idx[t * 3 + slotC] = reuse;
            // Island bookkeeping follows the move so later root choices in Rejoin see current
            // sizes.
            if (islandOfTri[t] != isO)
            {
                islandSize[islandOfTri[t]]--;
                islandSize[isO]++;
                islandOfTri[t] = isO;
            }
            report.trianglesMoved++;
            return true;
        }

        float AreaWith(int t, int sa, int va, int sb, int vb, int sc, Vector2 c)
        {
            var p = new Vector2[3];
            p[sa] = uvs[va]; p[sb] = uvs[vb]; p[sc] = c;
            return ((p[1].x - p[0].x) * (p[2].y - p[0].y) - (p[1].y - p[0].y) * (p[2].x - p[0].x)) * 0.5f;
        }

        public void Compact(out Vector2[] outUvs, out int[] outXrefs)
        {
            // Slots no triangle references any more, including those orphaned by moves, are
            // dropped and the rest renumbered in their original order.
            var map = new int[uvs.Count];
            for (int i = 0; i < map.Length; ++i) map[i] = -1;
            var newUvs = new List<Vector2>(uvs.Count);
            var newXrefs = new List<int>(uvs.Count);
            var used = new bool[uvs.Count];
            for (int i = 0; i < idx.Length; ++i)
                used[idx[i]] = true;
            for (int i = 0; i < uvs.Count; ++i)
                if (used[i])
                {
                    map[i] = newUvs.Count;
                    newUvs.Add(uvs[i]);
                    newXrefs.Add(xrefs[i]);
                }
            for (int i = 0; i < idx.Length; ++i)
                idx[i] = map[idx[i]];
            outUvs = newUvs.ToArray();
            outXrefs = newXrefs.ToArray();
        }

        static int Find(int[] parent, int v)
        {
            while (parent[v] != v)
            {
                // Path halving: each step points a node at its grandparent, shortening later
                // searches.
                parent[v] = parent[parent[v]];
                v = parent[v];
            }
            return v;
        }

        static void Union(int[] parent, int a, int b)
        {
            a = Find(parent, a);
            b = Find(parent, b);
            if (a != b)
                parent[b] = a;
        }
    }
}
