using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Cuts the marked triangles, whole faces at a time, out of the decimate
/// mesh and caps each hole it leaves.
///
/// Pure computation over DecimateMeshEdit.
/// </summary>
public static class ScalpelHoleFiller
{
    /// <summary>
    /// How far, as a fraction of the chain's size, the cut triangles touching
    /// an open chain may stray from the chain's own plane for a cap to count
    /// as rebuilding the surface that was just cut away.
    /// </summary>
    public static float FlatTolerance = 0.02f;

    /// <summary>Triangles Cut() deleted.</summary>
    public static int lastCutTris;
    /// <summary>Closed rim loops walked around the cut region.</summary>
    public static int lastLoops;
    /// <summary>Rim chains that ran out rather than closing.</summary>
    public static int lastOpenChains;
    /// <summary>Triangles written to cap holes.</summary>
    public static int lastCapTris;
    /// <summary>
    /// Open chains left uncapped because their cap would have rebuilt the
    /// surface the cut removed.
    /// </summary>
    public static int lastOpenLeft;
    /// <summary>Caps that needed an added centre vertex.</summary>
    public static int lastFans;
    /// <summary>Loops that could not be capped and were left open.</summary>
    public static int lastFailed;
    /// <summary>Points whose normals were recomputed after capping.</summary>
    public static int lastRimPoints;

    /// <summary>
    /// One edge of the hole outline, oriented as the killed triangle ran it, with the corner
    /// entries and submesh of the surviving neighbour.
    /// </summary>
    class RimEdge
    {
        public int from;
        public int to;
        public int entFrom;   // corner entry the surviving triangle uses
        public int entTo;
        public int sub;
    }

    // ------------------------------------------------------------------ Cut

    /// <summary>
    /// Delete the marked triangles and, when <paramref name="fill"/> is set,
    /// cover each outline left behind with new triangles of the submesh most
    /// of its surviving rim uses.
    /// </summary>
    public static bool Cut(DecimateMeshEdit edit, List<int> marked, bool fill, out string why)
    {
        why = "";
        lastCutTris = lastLoops = lastOpenChains = lastCapTris =
            lastFans = lastFailed = lastOpenLeft = lastRimPoints = 0;
        if (edit == null || !edit.Valid) { why = "the part cannot be changed"; return false; }

        var kill = new HashSet<int>();
        for (int i = 0; i < marked.Count; i++)
        {
            int t = marked[i];
            // Out-of-range and already-dead indices are ignored, so stale or duplicate marks cost
            // nothing.
            if (t < 0 || t >= edit.triCount || edit.dead[t]) continue;
            int f = edit.triFace[t];
            // A marked triangle pulls in every live triangle of its face; triangles without a
            // valid face go alone.
            if (f >= 0 && f < edit.faceFirstTri.Count)
            {
                int first = edit.faceFirstTri[f];
                for (int s = 0; s < edit.faceTriCount[f]; s++)
                    if (!edit.dead[first + s]) kill.Add(first + s);
            }
            else kill.Add(t);
        }
        if (kill.Count == 0) { why = "nothing under the cut"; return false; }
        // Refuses to leave a part with no live triangles.
        if (kill.Count >= edit.liveTris)
        { why = "that would cut away the whole part"; return false; }

        // ---- Boundary: edges of the cut whose neighbour survives.
        var rim = new List<RimEdge>();
        var nb = new List<int>();
        foreach (var t in kill)
            for (int k = 0; k < 3; k++)
            {
                int u = edit.CanonCorner(t, k), v = edit.CanonCorner(t, (k + 1) % 3);
                // A collapsed edge whose two ends share one canonical point has no neighbour to
                // border.
                if (u == v) continue;
                edit.TrisOf(u, nb);
                for (int i = 0; i < nb.Count; i++)
                {
                    int o = nb[i];
                    if (o == t || kill.Contains(o)) continue;
                    // The neighbour must hold both ends to share the edge; only the first such
                    // survivor is recorded.
                    if (!edit.TriHas(o, v)) continue;
                    var re = new RimEdge();
                    re.from = u; re.to = v;
                    re.sub = edit.triSub[o];
                    re.entFrom = EntryAt(edit, o, u);
                    re.entTo = EntryAt(edit, o, v);
                    rim.Add(re);
                    break;
                }
            }

        var killList = new List<int>(kill);
        // The rim is gathered first because the neighbour search needs the killed triangles still
        // in place.
        edit.KillTriangles(killList);
        lastCutTris = killList.Count;
        if (!fill || rim.Count == 0) return true;

        // ---- Walk the rim into loops ------------------------------------
        //
        // Chains that run out instead of closing lie on an open mesh; they
        // are capped only when the cap would not rebuild the surface that
        // was just cut away.
        var loops = new List<List<RimEdge>>();
        var closed = new List<bool>();
        WalkLoops(rim, loops, closed);

        var moved = new HashSet<int>();
        var corners = new List<int>();
        for (int i = 0; i < loops.Count; i++)
        {
            var loop = loops[i];
            var ents = new List<int>(loop.Count);
            for (int k = 0; k < loop.Count; k++) ents.Add(loop[k].entFrom);
            if (!closed[i])
            {
                lastOpenChains++;
                // An open chain's last edge ends on a corner no following edge starts from, so it
                // is added to close the corner list.
                ents.Add(loop[loop.Count - 1].entTo);
                if (CapWouldRebuildCut(edit, ents, killList)) { lastOpenLeft++; continue; }
            }
            else lastLoops++;

            // Two-point chains cannot hold a triangle and are skipped without counting as a
            // failure.
            if (ents.Count < 3) continue;
            int sub = CommonSub(loop);

            corners.Clear();
            int fanCentre;
            if (!Triangulate(edit, ents, corners, out fanCentre)) { lastFailed++; continue; }

            edit.AddTriangles(corners, sub, false);

            lastCapTris += corners.Count / 3;
            // Only canonical points are reshaded, so split corners sharing a position are handled
            // together in Reshade.
            for (int k = 0; k < ents.Count; k++) moved.Add(edit.canon[ents[k]]);
            if (fanCentre >= 0) moved.Add(edit.canon[fanCentre]);
        }

        // ---- Shade the moved points like the survivors around them ------
        lastRimPoints = moved.Count;
        Reshade(edit, moved);
        return true;
    }

    static int EntryAt(DecimateMeshEdit edit, int tri, int c)
    {
        for (int k = 0; k < 3; k++)
            if (edit.CanonCorner(tri, k) == c) return edit.triCorner[tri * 3 + k];
        // A surviving triangle that shares the edge always holds both ends, so this fallback
        // should not be reached.
        return c; // unreachable for a boundary pair
    }

    /// <summary>
    /// The submesh the outline's surviving triangles use. Caps go there so
    /// they read as part of what they finish.
    /// </summary>
    static int CommonSub(List<RimEdge> loop)
    {
        var counts = new Dictionary<int, int>();
        int sub = loop[0].sub;
        int best = 0;
        for (int i = 0; i < loop.Count; i++)
        {
            counts.TryGetValue(loop[i].sub, out int c);
            counts[loop[i].sub] = ++c;
            // Ties keep the first submesh reaching the count, so equal splits favour the earlier
            // edge.
            if (c > best) { best = c; sub = loop[i].sub; }
        }
        return sub;
    }

    static void WalkLoops(List<RimEdge> rim, List<List<RimEdge>> loops, List<bool> closed)
    {
        var succ = new Dictionary<int, List<int>>();
        var incoming = new Dictionary<int, int>();
        for (int i = 0; i < rim.Count; i++)
        {
            List<int> l;
            if (!succ.TryGetValue(rim[i].from, out l)) { l = new List<int>(); succ[rim[i].from] = l; }
            l.Add(i);
            int n; incoming.TryGetValue(rim[i].to, out n); incoming[rim[i].to] = n + 1;
        }
        var used = new bool[rim.Count];

        // Edges with no unused edge coming into them go first, so open
        // chains are walked from their ends.
        for (int i = 0; i < rim.Count; i++)
        {
            if (used[i]) continue;
            // A zero count means nothing leads into this edge's start, so it begins an open chain.
            int inC; incoming.TryGetValue(rim[i].from, out inC);
            if (inC == 0) Walk(rim, i, succ, incoming, used, loops, closed);
        }
        for (int i = 0; i < rim.Count; i++)
            if (!used[i]) Walk(rim, i, succ, incoming, used, loops, closed);
    }

    static void Walk(List<RimEdge> rim, int start, Dictionary<int, List<int>> succ,
        Dictionary<int, int> incoming, bool[] used,
        List<List<RimEdge>> loops, List<bool> closed)
    {
        var path = new List<RimEdge>();
        var pos = new Dictionary<int, int>();   // corner -> index into path
        int origin = rim[start].from;
        pos[origin] = 0;
        path.Add(rim[start]);
        Use(rim, start, used, incoming);
        int cur = rim[start].to;

        // Each step either uses an edge or emits a loop, so a walk that
        // stops making progress cannot loop forever.
        int guard = rim.Count * 2 + 4;
        while (guard-- > 0)
        {
            if (cur == origin) { loops.Add(path); closed.Add(true); return; }

            int start2;
            if (pos.TryGetValue(cur, out start2))
            {
                // A vertex pinch: split off the ring back to the corner seen
                // before and keep going from there.
                var ring = path.GetRange(start2, path.Count - start2);
                // Drops the ring's corners from the position map so the rest of the path can
                // revisit them.
                for (int i = start2; i < path.Count; i++) pos.Remove(path[i].from);
                path.RemoveRange(start2, path.Count - start2);
                loops.Add(ring);
                closed.Add(true);
            }

            int next = -1;
            List<int> outs;
            if (succ.TryGetValue(cur, out outs))
                for (int i = 0; i < outs.Count; i++)
                    if (!used[outs[i]]) { next = outs[i]; break; }

            if (next < 0)
            {
                if (path.Count > 0) { loops.Add(path); closed.Add(false); }
                return;
            }
            // Recorded before stepping so a later return to this corner is seen as a pinch.
            pos[cur] = path.Count;
            path.Add(rim[next]);
            Use(rim, next, used, incoming);
            cur = rim[next].to;
        }
        if (path.Count > 0) { loops.Add(path); closed.Add(false); }
    }

    static void Use(List<RimEdge> rim, int i, bool[] used, Dictionary<int, int> incoming)
    {
        used[i] = true;
        int n;
        if (incoming.TryGetValue(rim[i].to, out n)) incoming[rim[i].to] = n - 1;
    }

    /// <summary>
    /// Whether the cut triangles touching the chain lie flat in the chain's
    /// own plane, so that a cap across it would rebuild the surface just
    /// removed. A degenerate chain counts as rebuilding.
    /// </summary>
    public static bool CapWouldRebuildCut(DecimateMeshEdit edit, List<int> ents, List<int> cutTris)
    {
        int n = ents.Count;
        // Fewer than three corners span no plane, so the chain is treated as rebuilding and left
        // open.
        if (n < 3) return true;

        var c = Vector3.zero;
        for (int i = 0; i < n; i++) c += edit.world[ents[i]];
        c /= n;
        float scale = 0f;
        for (int i = 0; i < n; i++)
            scale = Mathf.Max(scale, (edit.world[ents[i]] - c).magnitude);
        if (scale <= 0f) return true;

        var nrm = Vector3.zero;
        for (int i = 0; i < n; i++)
            nrm += Vector3.Cross(edit.world[ents[i]] - c, edit.world[ents[(i + 1) % n]] - c);
        // Summed cross products give twice the enclosed area; a near-zero value relative to scale
        // squared means the chain is collinear.
        if (nrm.magnitude <= 1e-4f * scale * scale) return true;
        nrm = nrm.normalized;

        var rimSet = new HashSet<int>();
        for (int i = 0; i < n; i++) rimSet.Add(edit.canon[ents[i]]);

        float spread = 0f;
        int reached = 0;
        for (int t = 0; t < cutTris.Count; t++)
        {
            int tri = cutTris[t];
            bool hit = false;
            for (int k = 0; k < 3 && !hit; k++) hit = rimSet.Contains(edit.CanonCorner(tri, k));
            if (!hit) continue;
            reached++;
            for (int k = 0; k < 3; k++)
                spread = Mathf.Max(spread, Mathf.Abs(
                    Vector3.Dot(edit.world[edit.triCorner[tri * 3 + k]] - c, nrm)));
        }
        // With no cut triangle touching the chain there is no surface to compare, so the cap is
        // allowed.
        return reached > 0 && spread <= FlatTolerance * scale;
    }

    static bool Triangulate(DecimateMeshEdit edit, List<int> ents, List<int> corners, out int fanCentre)
    {
        fanCentre = -1;
        int m = ents.Count;
        if (m == 3)
        {
            corners.Add(ents[0]); corners.Add(ents[1]); corners.Add(ents[2]);
            return true;
        }

        var c = Vector3.zero;
        for (int i = 0; i < m; i++) c += edit.world[ents[i]];
        c /= m;
        var nrm = Vector3.zero;
        for (int i = 0; i < m; i++)
            nrm += Vector3.Cross(edit.world[ents[i]] - c, edit.world[ents[(i + 1) % m]] - c);
        // Threshold on the squared length rejects chains with no usable normal before normalizing.
        if (nrm.sqrMagnitude > 1e-24f)
        {
            nrm = nrm.normalized;
            // Picks a reference axis not parallel to the normal so the cross product cannot
            // vanish.
            var uAxis = Vector3.Cross(nrm, Mathf.Abs(nrm.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            var vAxis = Vector3.Cross(nrm, uAxis);
            var pts = new List<Vector2>(m);
            for (int i = 0; i < m; i++)
            {
                var p = edit.world[ents[i]] - c;
                pts.Add(new Vector2(Vector3.Dot(p, uAxis), Vector3.Dot(p, vAxis)));
            }
            var local = new List<int>();
            // Ear clipping expects counter-clockwise order; a clockwise or failing projection
            // falls through to the fan.
            if (SignedArea(pts) > 0f && EarClip(pts, local))
            {
                Flip(pts, local);
                for (int i = 0; i < local.Count; i++) corners.Add(ents[local[i]]);
                return true;
            }
        }

        // The fan needs a new vertex; a mesh that cannot grow gets no cap.
        if (!edit.CanGrow) return false;

        // No flat triangulation: fan around an added centre vertex.
        var weights = new List<float>(m);
        for (int i = 0; i < m; i++) weights.Add(1f);
        // Equal weights place the centre at the plain average of the outline's corners.
        int centre = edit.AppendWeighted(new List<int>(ents), weights, m);
        fanCentre = centre;
        lastFans++;
        for (int i = 0; i < m; i++)
        {
            corners.Add(ents[i]);
            corners.Add(ents[(i + 1) % m]);
            corners.Add(centre);
        }
        return true;
    }

    /// <summary>
    /// Recompute the vertex normals at the points from the live triangles
    /// around them, area-weighted. A split normal only takes in triangles
    /// whose own corner normal lies within 60 degrees of it, so hard edges
    /// stay hard.
    /// </summary>
    public static void Reshade(DecimateMeshEdit edit, HashSet<int> points)
    {
        if (edit.normals == null) return;
        // The sign aligns recomputed normals with the mesh's winding so they do not point inward.
        float sign = MeshWinding.Sign(edit.verts, edit.triCorner, edit.triCount, edit.normals, edit.dead);
        int real = edit.mesh != null ? edit.mesh.vertexCount : edit.verts.Length;

        var tris = new List<int>();
        var distinct = new List<int>();
        var pid = new List<Vector3>();
        foreach (int p in points)
        {
            edit.TrisOf(p, tris);
            distinct.Clear(); pid.Clear();
            // Walks every split corner sharing this canonical point; each keeps its own normal.
            int chain = edit.head[p];
            while (chain >= 0)
            {
                var pidUp = edit.normals[chain];
                var sum = Vector3.zero;
                for (int t = 0; t < tris.Count; t++)
                {
                    int tri = tris[t];
                    int c0 = edit.triCorner[tri * 3], c1 = edit.triCorner[tri * 3 + 1], c2 = edit.triCorner[tri * 3 + 2];
                    int self = edit.canon[c0] == p ? c0 : (edit.canon[c1] == p ? c1 : c2);
                    // A dot above 0.5 means within 60 degrees; the corner's own triangles always
                    // count.
                    if (self == chain || Vector3.Dot(edit.normals[self], pidUp) > 0.5f)
                        sum += Vector3.Cross(edit.verts[c1] - edit.verts[c0], edit.verts[c2] - edit.verts[c0]);
                }
                // A zero sum means no contributing area, so the old normal is kept.
                if (sum.x != 0f || sum.y != 0f || sum.z != 0f)
                {
                    distinct.Add(chain);
                    pid.Add(MeshWinding.Unit(sum) * sign);
                }
                chain = edit.next[chain];
            }
            for (int i = 0; i < distinct.Count; i++)
            {
                // Only corners of the original mesh are remembered; appended ones have no prior
                // state.
                if (distinct[i] < real) edit.Remember(distinct[i]);
                edit.normals[distinct[i]] = pid[i];
            }
        }
        edit.dirty = true;
    }

    // ------------------------------------------------------------- Geometry

    static float Area2(Vector2 a, Vector2 b, Vector2 c)
    { return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x); }

    public static float SignedArea(List<Vector2> p)
    {
        float a = 0f;
        for (int i = 0; i < p.Count; i++)
        {
            var q = p[i]; var r = p[(i + 1) % p.Count];
            a += q.x * r.y - r.x * q.y;
        }
        return a * 0.5f;
    }

    /// <summary>
    /// Ear clipping of a counter-clockwise simple polygon. Returns false when
    /// no ear can be cut.
    /// </summary>
    public static bool EarClip(List<Vector2> pts, List<int> tri)
    {
        var idx = new List<int>(pts.Count);
        for (int i = 0; i < pts.Count; i++) idx.Add(i);
        int guard = pts.Count * pts.Count * 2 + 8;
        int start = 0;
        while (idx.Count > 3 && guard-- > 0)
        {
            int n = idx.Count;
            bool cut = false;
            for (int step = 0; step < n && !cut; step++)
            {
                int e = (start + step) % n;
                int i0 = idx[(e + n - 1) % n], i1 = idx[e], i2 = idx[(e + 1) % n];
                var p0 = pts[i0]; Vector2 p1 = pts[i1], p2 = pts[i2];
                // Skips reflex and degenerate corners; only strictly convex corners can be ears.
                if (Area2(p0, p1, p2) <= 1e-12f) continue;
                bool ear = true;
                for (int j = 0; j < n && ear; j++)
                {
                    int k = idx[j];
                    if (k == i0 || k == i1 || k == i2) continue;
                    var p = pts[k];
                    // Points coinciding with the ear's corners, as at pinches, are not treated as
                    // inside it.
                    if (p == p0 || p == p1 || p == p2) continue;
                    // A point outside any edge is outside the ear; only points inside or on it
                    // block the ear.
                    if (Area2(p0, p1, p) < 0f || Area2(p1, p2, p) < 0f || Area2(p2, p0, p) < 0f) continue;
                    ear = false;
                }
                for (int j = 0; j < n && ear; j++)
                {
                    var pa = pts[idx[j]]; var pb = pts[idx[(j + 1) % n]];
                    if (pa == p0 || pa == p2 || pb == p0 || pb == p2) continue;
                    if (Cross(p0, p2, pa, pb)) ear = false;
                }
                if (!ear) continue;
                tri.Add(i0); tri.Add(i1); tri.Add(i2);
                idx.RemoveAt(e);
                // Resuming near the last cut spreads ears around the outline instead of fanning
                // from one corner.
                start = e % Mathf.Max(1, idx.Count);
                cut = true;
            }
            if (!cut) return false;
        }
        if (idx.Count == 3)
        {
            if (Area2(pts[idx[0]], pts[idx[1]], pts[idx[2]]) <= 1e-12f) return false;
            tri.Add(idx[0]); tri.Add(idx[1]); tri.Add(idx[2]);
        }
        return true;
    }

    static bool Cross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        float d1 = Area2(c, d, a), d2 = Area2(c, d, b);
        float d3 = Area2(a, b, c), d4 = Area2(a, b, d);
        return ((d1 > 0f && d2 < 0f) || (d1 < 0f && d2 > 0f))
            && ((d3 > 0f && d4 < 0f) || (d3 < 0f && d4 > 0f));
    }

    /// <summary>Lawson flipping toward locally Delaunay triangles.</summary>
    public static void Flip(List<Vector2> pts, List<int> tri)
    {
        int guard = tri.Count * 4 + 16;
        bool changed = true;
        while (changed && guard-- > 0)
        {
            changed = false;
            var edgePos = new Dictionary<long, int>();
            for (int t = 0; t < tri.Count; t += 3)
                for (int k = 0; k < 3; k++)
                    edgePos[((long)tri[t + k] << 32) | (uint)tri[t + (k + 1) % 3]] = t + k;

            for (int t = 0; t < tri.Count && !changed; t += 3)
                for (int k = 0; k < 3 && !changed; k++)
                {
                    int a = tri[t + k], b = tri[t + (k + 1) % 3], c = tri[t + (k + 2) % 3];
                    int opp;
                    if (!edgePos.TryGetValue(((long)b << 32) | (uint)a, out opp)) continue;
                    int t2 = opp - opp % 3, m = opp % 3;
                    int d = tri[t2 + (m + 2) % 3];
                    var pa = pts[a]; var pb = pts[b]; Vector2 pc = pts[c]; var pd = pts[d];
                    // Only flips a convex quad; a flip across a reflex corner would fold the
                    // triangles over.
                    if (Area2(pa, pd, pc) <= 1e-12f || Area2(pd, pb, pc) <= 1e-12f) continue;
                    if (!InCircle(pa, pb, pc, pd)) continue;
                    tri[t] = a; tri[t + 1] = d; tri[t + 2] = c;
                    tri[t2] = d; tri[t2 + 1] = b; tri[t2 + 2] = c;
                    // Edge keys are stale after a flip, so the scan restarts with a rebuilt map.
                    changed = true;
                }
        }
    }

    static bool InCircle(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        double ax = a.x - d.x, ay = a.y - d.y, bx = b.x - d.x, by = b.y - d.y,
               cx = c.x - d.x, cy = c.y - d.y;
        // Positive when d lies inside the circle through counter-clockwise a, b, c; computed in
        // double to reduce rounding.
        return (ax * ax + ay * ay) * (bx * cy - cx * by)
             - (bx * bx + by * by) * (ax * cy - cx * ay)
             + (cx * cx + cy * cy) * (ax * by - bx * ay) > 1e-12;
    }
}
