/*
 * Cuts the live triangles of a mesh edit along a screen-space lasso loop and returns the indices
 * of the triangles that end up inside it. SliceAndMark simplifies the loop and buckets it in a
 * LassoGrid, then projects every vertex and picks candidate triangles. When frontOnly is set, it
 * keeps only the candidates reached by a flood from ray-picked seeds, plus loose islands that
 * TakeLoosePieces finds unblocked. Touched triangles become LT pieces over LP points, and loop
 * corners and per-segment cutting planes split them. CollapseShortNewEdges then folds
 * near-coincident new points together, and the surviving pieces are written back as new vertices
 * and triangles, with faces that are only partly inside dissolved. Most of the last* statics are
 * zeroed at the start of each call and hold counters from the latest run.
 */
using System.Collections.Generic;
using UnityEngine;

public static class ScalpelLassoSplitter
{
    /// <summary>
    /// When true, a front-only cut also takes candidate islands that the flood missed, as long as a
    /// probe through one of their faces inside the loop is not blocked by a reached candidate.
    /// </summary>
    public static bool FrontTakesLoosePieces = true;
    /// <summary>
    /// Sets the sampling stride in TakeLoosePieces as stride = islandSize / LooseProbes. An island
    /// of 20 faces with 8 probes gets stride 2, so faces 0, 2, …, 18 are tried, which is up to 10
    /// samples. Values below 1 act as 1.
    /// </summary>
    public static int LooseProbes = 8;
    /// <summary>
    /// Side count of the probe lattice laid over the loop's bounding box in Seeds. Values below 2
    /// act as 2, so 16 gives at most 256 probes, and only those inside the loop are used.
    /// </summary>
    public static int SeedGrid = 16;
    /// <summary>
    /// Douglas-Peucker tolerance, in screen pixels, passed to Simplify.
    /// </summary>
    public static float SimplifyPx = 2f;
    /// <summary>
    /// Fraction of the touched points' world-space diagonal used as the snap distance. A diagonal
    /// of 2 units gives a snap of 2e-4, and the snap is floored at 1e-12.
    /// </summary>
    public static float SnapOfScale = 1e-4f;
    /// <summary>
    /// Diagnostics from the latest call to SliceAndMark; the code reads none of them.
    /// </summary>
    public static int lastCandidates, lastReached, lastSeeds, lastCorners, lastSplits, lastNewPoints, lastPieces,
        lastMarked, lastDissolved;
    /// <summary>
    /// Wall-clock time of the latest call, in milliseconds. It is written only when the call
    /// reaches its end, so an early return leaves the previous value.
    /// </summary>
    public static float lastMs;
    public static int lastLooseTaken, lastLooseHidden;
    /// <summary>
    /// Snap distance used by the latest call that got past candidate selection.
    /// </summary>
    public static float lastSnap;
    public static int lastMerged;

    /// <summary>
    /// A working point. For an existing vertex, entry is its slot, weld is edit.canon of that slot,
    /// and src is left null. For a new point, weld is negative, src/w hold the blended source slots
    /// and weights, and entry stays -1 until a slot is allocated. merged marks points folded into a
    /// neighbour.
    /// </summary>
    private class LP
    {
        /// <summary>
        /// Points that share a weld end up sharing one canonical vertex once slots are allocated.
        /// </summary>
        public long weld;
        public Vector3 world;
        public Vector2 scr;
        /// <summary>
        /// src and w are parallel lists: source vertex slot and its blend weight.
        /// </summary>
        public List<int> src;
        public List<float> w;
        public int entry = -1;
        public bool merged;
    }

    /// <summary>
    /// A working triangle whose a, b and c are indices into the LP list. sub carries triSub of the
    /// source triangle. orig is the mesh triangle for pieces taken straight from the mesh and -1
    /// for split products. dead marks a piece that has been replaced by its splits or collapsed to
    /// a degenerate shape.
    /// </summary>
    private class LT
    {
        public int a, b, c;
        public int sub;
        public bool dead;
        public int orig = -1;
    }

    /// <summary>
    /// A uniform grid over the loop's bounding box. Each cell lists the loop segments whose
    /// bounding boxes overlap it, so point-in-loop and triangle-overlap tests only look at nearby
    /// segments.
    /// </summary>
    private class LassoGrid
    {
        public List<Vector2> pts;
        public Vector2 min, max;
        public float cell;
        public int nx, ny;
        public List<int>[] segs;
        public bool[] cellInside;
        /// <summary>
        /// Per-segment visit marks. Bumping stampId starts a fresh set of marks in Crosses, so a
        /// segment listed in several cells is tested once, and the array never needs clearing.
        /// </summary>
        int[] stamp;
        int stampId;

        public LassoGrid(List<Vector2> p)
        {
            pts = p;
            min = p[0];
            max = p[0];
            for (int i = 1; i < p.Count; i++)
            {
                if (p[i].x < min.x) min.x = p[i].x;
                if (p[i].y < min.y) min.y = p[i].y;
                if (p[i].x > max.x) max.x = p[i].x;
                if (p[i].y > max.y) max.y = p[i].y;
            }
            // The cell side is at least 6 px, otherwise 1/64 of the larger box side. For a 640×320
            // box: s = 640, cell = 10, nx = ceil(64)+1 = 65, ny = ceil(32)+1 = 33.
            float s = Mathf.Max(max.x - min.x, max.y - min.y);
            cell = Mathf.Max(6f, s / 64f);
            nx = Mathf.Max(1, Mathf.CeilToInt((max.x - min.x) / cell) + 1);
            ny = Mathf.Max(1, Mathf.CeilToInt((max.y - min.y) / cell) + 1);
            segs = new List<int>[nx * ny];
            // One stamp per segment: segment i runs from p[i] to p[(i+1) % n], so n points give n
            // segments, including the closing one.
            stamp = new int[p.Count];
            // Each segment goes into every cell its bounding box covers. The buckets are
            // conservative: a cell may list a segment that does not actually pass through it.
            for (int i = 0; i < p.Count; i++)
            {
                Vector2 a = p[i], b = p[(i + 1) % p.Count];
                int x0 = CX(Mathf.Min(a.x, b.x)), x1 = CX(Mathf.Max(a.x, b.x));
                int y0 = CY(Mathf.Min(a.y, b.y)), y1 = CY(Mathf.Max(a.y, b.y));
                for (int cy = y0; cy <= y1; cy++)
                    for (int cx = x0; cx <= x1; cx++)
                    {
                        int c = cy * nx + cx;
                        if (segs[c] == null) segs[c] = new List<int>();
                        segs[c].Add(i);
                    }
            }
            // A cell with no segment lies wholly inside or wholly outside the loop, so one exact
            // test at its centre answers for every point in it.
            cellInside = new bool[nx * ny];
            for (int cy = 0; cy < ny; cy++)
                for (int cx = 0; cx < nx; cx++)
                    cellInside[cy * nx + cx] = Exact(new Vector2(min.x + (cx + 0.5f) * cell, min.y + (cy + 0.5f) * cell));
        }

        /// <summary>
        /// Clamping puts points on the max edge, or slightly outside the box, into the border cells
        /// instead of indexing past the arrays.
        /// </summary>
        int CX(float x) => Mathf.Clamp(Mathf.FloorToInt((x - min.x) / cell), 0, nx - 1);
        int CY(float y) => Mathf.Clamp(Mathf.FloorToInt((y - min.y) / cell), 0, ny - 1);

        /// <summary>
        /// Outside the box means outside. A cell without segments uses its precomputed flag, and
        /// only cells a segment passes near fall back to the full crossing test.
        /// </summary>
        public bool Inside(Vector2 q)
        {
            if (q.x < min.x || q.x > max.x || q.y < min.y || q.y > max.y) return false;
            int c = CY(q.y) * nx + CX(q.x);
            if (segs[c] == null) return cellInside[c];
            return Exact(q);
        }

        /// <summary>
        /// Even-odd rule with a ray towards +x: each edge that straddles q.y and crosses to the
        /// right of q flips the result. The strict &gt; on both ends counts a vertex lying on the
        /// ray once, and it guarantees pi.y != pj.y, so the division below is never by zero.
        /// </summary>
        public bool Exact(Vector2 q)
        {
            bool inside = false;
            int n = pts.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Vector2 pi = pts[i], pj = pts[j];
                if ((pi.y > q.y) != (pj.y > q.y))
                {
                    float x = (pj.x - pi.x) * (q.y - pi.y) / (pj.y - pi.y) + pi.x;
                    if (q.x < x) inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Reports whether any loop segment in the cells under the triangle's box (x0..y1) properly
        /// crosses an edge of triangle a,b,c, or has its start point inside it. The second case
        /// catches a loop that lies wholly within one triangle.
        /// </summary>
        public bool Crosses(Vector2 a, Vector2 b, Vector2 c, float x0, float y0, float x1, float y1)
        {
            int ix0 = CX(x0), ix1 = CX(x1), iy0 = CY(y0), iy1 = CY(y1);
            if (x1 < min.x || x0 > max.x || y1 < min.y || y0 > max.y) return false;
            // New visit id for this call; segments already tested under it are skipped below.
            stampId++;
            for (int cy = iy0; cy <= iy1; cy++)
                for (int cx = ix0; cx <= ix1; cx++)
                {
                    var list = segs[cy * nx + cx];
                    if (list == null) continue;
                    for (int k = 0; k < list.Count; k++)
                    {
                        int s = list[k];
                        if (stamp[s] == stampId) continue;
                        stamp[s] = stampId;
                        Vector2 p1 = pts[s], p2 = pts[(s + 1) % pts.Count];
                        if (SegHit(p1, p2, a, b) || SegHit(p1, p2, b, c) || SegHit(p1, p2, c, a)) return true;
                        if (InTri(p1, a, b, c)) return true;
                    }
                }
            return false;
        }

        /// <summary>
        /// Proper crossing only: each segment's ends must fall strictly on opposite sides of the
        /// other. Touching or collinear segments return false.
        /// </summary>
        static bool SegHit(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4)
        {
            float d1 = Cross(p4 - p3, p1 - p3), d2 = Cross(p4 - p3, p2 - p3);
            float d3 = Cross(p2 - p1, p3 - p1), d4 = Cross(p2 - p1, p4 - p1);
            return (d1 > 0 && d2 < 0 || d1 < 0 && d2 > 0) && (d3 > 0 && d4 < 0 || d3 < 0 && d4 > 0);
        }

        /// <summary>
        /// Rejects p only when the edge cross products have mixed strict signs, so points on an
        /// edge or corner count as inside, whatever the winding.
        /// </summary>
        static bool InTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = Cross(b - a, p - a), d2 = Cross(c - b, p - b), d3 = Cross(a - c, p - c);
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }
    }

    /// <summary>
    /// Maps a world point to the screen. The bool result fills front[] and gates candidate
    /// triangles, cutting, and edge intercepts.
    /// </summary>
    public delegate bool ProjectFn(Vector3 world, out Vector2 screen);
    /// <summary>
    /// Gives the world ray through a screen point. It is used for seeds, loose-piece probes, loop
    /// corners and cutting planes.
    /// </summary>
    public delegate void RayFn(Vector2 screen, out Vector3 origin, out Vector3 dir);

    /// <summary>
    /// Returns the marked triangle indices, or null with a reason in why. The edit is not changed
    /// before the CanGrow check, so each early return leaves the edit unchanged.
    /// </summary>
    public static List<int> SliceAndMark(DecimateMeshEdit edit, ProjectFn project, RayFn rayOf,
        List<Vector2> lassoIn, bool frontOnly, out string why)
    {
        why = "";
        var sw = System.Diagnostics.Stopwatch.StartNew();
        lastCandidates = lastReached = lastSeeds = lastCorners = lastSplits = lastNewPoints = lastPieces =
            lastMarked = lastDissolved = lastMerged = lastLooseTaken = lastLooseHidden = 0;
        // All early exits leave the counters zeroed, apart from any set before the exit.
        if (edit == null || !edit.Valid || project == null || rayOf == null || lassoIn == null)
        {
            why = "nothing to cut";
            return null;
        }
        // The simplified loop is used for every later step. Fewer than three points cannot enclose
        // an area.
        var lasso = Simplify(lassoIn, SimplifyPx);
        if (lasso.Count < 3) { why = "the loop is too small"; return null; }
        LassoGrid grid = new LassoGrid(lasso);

        int vc = edit.verts.Length;
        Vector2[] scr = new Vector2[vc];
        bool[] front = new bool[vc];
        // Every vertex is projected once, and front[i] comes from the projector's result.
        for (int i = 0; i < vc; i++) front[i] = project(edit.world[i], out scr[i]);

        // candidate triangles: own faces, all corners in front, and screen-overlapping the loop
        var cand = new List<int>();
        var hits = new List<bool>();      // the loop crosses this triangle
        // A candidate is live, has all three corners in front, and overlaps the loop on screen.
        for (int t = 0; t < edit.triCount; t++)
        {
            if (edit.dead[t]) continue;
            int c0 = edit.triCorner[t * 3], c1 = edit.triCorner[t * 3 + 1], c2 = edit.triCorner[t * 3 + 2];
            if (!front[c0] || !front[c1] || !front[c2]) continue;
            Vector2 a = scr[c0], b = scr[c1], c = scr[c2];
            float x0 = Mathf.Min(a.x, Mathf.Min(b.x, c.x)), x1 = Mathf.Max(a.x, Mathf.Max(b.x, c.x));
            float y0 = Mathf.Min(a.y, Mathf.Min(b.y, c.y)), y1 = Mathf.Max(a.y, Mathf.Max(b.y, c.y));
            // A cheap box reject before the per-corner inside tests and the segment scan.
            if (x1 < grid.min.x || x0 > grid.max.x || y1 < grid.min.y || y0 > grid.max.y) continue;
            bool ia = grid.Inside(a), ib = grid.Inside(b), ic = grid.Inside(c);
            bool cross = grid.Crosses(a, b, c, x0, y0, x1, y1);
            // A triangle counts if any corner is inside the loop or a loop segment crosses it; the
            // Crosses test also covers a loop drawn entirely within the triangle.
            if (!ia && !ib && !ic && !cross) continue;
            cand.Add(t);
            // A triangle needs cutting when the loop crosses it or a corner lies outside. One with
            // all corners inside but a segment through it, from a concave notch, is still cut.
            hits.Add(cross || !(ia && ib && ic));
        }
        lastCandidates = cand.Count;
        if (cand.Count == 0) { why = "the loop is not over this part"; return null; }

        bool[] reached = new bool[cand.Count];
        // Without frontOnly, every candidate is taken, including faces hidden behind others.
        if (!frontOnly)
            for (int i = 0; i < reached.Length; i++) reached[i] = true;
        else
        {
            var seeds = Seeds(edit, rayOf, grid, cand, scr);
            lastSeeds = seeds.Count;
            // When no probe ray hits a candidate, the code falls back to taking every candidate
            // rather than none.
            if (seeds.Count == 0)
                for (int i = 0; i < reached.Length; i++) reached[i] = true;
            else
            {
                var nb = Flood(edit, cand, seeds, reached);
                if (FrontTakesLoosePieces) TakeLoosePieces(edit, cand, reached, nb, scr, grid, rayOf);
            }
        }

        // materialise corner vertices lazily: existing ones keep their weld identity
        var lps = new List<LP>();
        // Maps a vertex slot to its LP index, so a corner shared by several pieces becomes one LP.
        var lpOf = new Dictionary<int, int>();

        // triangles the loop touches become pieces to cut; fully inside ones are kept whole
        var lts = new List<LT>();
        // Untouched triangles fully inside the loop, kept whole. This list later becomes the
        // returned marked list.
        var frontOrig = new List<int>();
        for (int i = 0; i < cand.Count; i++)
        {
            if (!reached[i]) continue;
            lastReached++;
            int t = cand[i];
            // Fully inside and not crossed: marked as-is and not turned into a piece.
            if (!hits[i]) { frontOrig.Add(t); continue; }
            var p = new LT { a = LpFor(edit, lps, lpOf, edit.triCorner[t * 3], scr),
                             b = LpFor(edit, lps, lpOf, edit.triCorner[t * 3 + 1], scr),
                             c = LpFor(edit, lps, lpOf, edit.triCorner[t * 3 + 2], scr), sub = edit.triSub[t], orig = t };
            lts.Add(p);
        }

        // twice over, front triangles sharing an edge with a piece to cut become pieces to cut too
        var triCandIdx = new int[edit.triCount];
        for (int i = 0; i < triCandIdx.Length; i++) triCandIdx[i] = -1;
        for (int i = 0; i < cand.Count; i++) triCandIdx[cand[i]] = i;
        var cutSet = new HashSet<int>();
        for (int i = 0; i < lts.Count; i++) cutSet.Add(lts[i].orig);
        var deadSet = new HashSet<int>(frontOrig);
        // Each pass adds triangles that share a CanonCorner edge with the cut set. Pass two starts
        // from the grown set, so neighbours of neighbours join too. Added triangles must be live
        // and have all corners in front, and unreached candidates are excluded. Non-candidates may
        // join.
        for (int pass = 0; pass < 2; pass++)
        {
            var origEdges = new HashSet<long>();
            foreach (int t in cutSet)
                for (int j = 0; j < 3; j++)
                    origEdges.Add(EdgeKey(edit.CanonCorner(t, j), edit.CanonCorner(t, (j + 1) % 3)));
            var more = new List<int>();
            for (int t = 0; t < edit.triCount; t++)
            {
                if (edit.dead[t] || cutSet.Contains(t)) continue;
                int oi = triCandIdx[t];
                // Non-candidates (oi < 0) pass this check; only candidates the flood did not reach
                // are excluded.
                if (oi >= 0 && !reached[oi]) continue;
                int c0 = edit.triCorner[t * 3], c1 = edit.triCorner[t * 3 + 1], c2 = edit.triCorner[t * 3 + 2];
                if (!front[c0] || !front[c1] || !front[c2]) continue;
                bool borders = false;
                for (int e = 0; e < 3 && !borders; e++)
                    borders = origEdges.Contains(EdgeKey(edit.CanonCorner(t, e), edit.CanonCorner(t, (e + 1) % 3)));
                if (borders) more.Add(t);
            }
            for (int u = 0; u < more.Count; u++)
            {
                int t = more[u];
                cutSet.Add(t);
                // A whole-inside triangle pulled into cutting leaves frontOrig here. If it
                // survives unsplit, it is re-marked later by its centroid test.
                if (deadSet.Remove(t)) frontOrig.Remove(t);
                lts.Add(new LT { a = LpFor(edit, lps, lpOf, edit.triCorner[t * 3], scr),
                                 b = LpFor(edit, lps, lpOf, edit.triCorner[t * 3 + 1], scr),
                                 c = LpFor(edit, lps, lpOf, edit.triCorner[t * 3 + 2], scr), sub = edit.triSub[t], orig = t });
            }
        }

        // the extent of the touched points sets the snap distance and anchors the cutting planes
        float bandW = 0f;
        Vector3 bandCen = Vector3.zero;
        {
            if (lps.Count > 0)
            {
                Vector3 lo = lps[0].world, hi = lps[0].world;
                for (int i = 1; i < lps.Count; i++) { lo = Vector3.Min(lo, lps[i].world); hi = Vector3.Max(hi, lps[i].world); }
                bandW = (hi - lo).magnitude;
                bandCen = (lo + hi) * 0.5f;
            }
        }
        // points closer than this to a cutting plane count as lying on it
        float snap = Mathf.Max(1e-12f, bandW * SnapOfScale);
        lastSnap = snap;
        // a corner of the loop that falls inside a piece splits it into three around the new point
        long nextWeld = -1;
        for (int j = 0; j < lasso.Count; j++)
        {
            Vector2 lc = lasso[j];
            rayOf(lc, out Vector3 ro, out Vector3 rd);
            // The count is taken before the loop, so the three pieces made for this corner are not
            // tested again against the same corner; later corners do see them.
            for (int i = 0, n = lts.Count; i < n; i++)
            {
                LT lt = lts[i];
                if (lt.dead) continue;
                LP A = lps[lt.a], B = lps[lt.b], C = lps[lt.c];
                // The 0.35 px margin skips corners that lie almost on a piece edge, so those
                // corners are left to the segment-plane splits rather than making sliver fans.
                if (!StrictlyInside2D(lc, A.scr, B.scr, C.scr, 0.35f)) continue;
                Vector3 tn = Vector3.Cross(B.world - A.world, C.world - A.world);
                float den = Vector3.Dot(tn, rd);
                if (Mathf.Abs(den) < 1e-12f) continue;
                // Intersects the corner's ray with the piece's plane. The barycentric test below
                // then rejects hits that fall outside the world triangle.
                float tt = Vector3.Dot(tn, A.world - ro) / den;
                Vector3 hit = ro + rd * tt;
                Vector3 bar = Bary(hit, A.world, B.world, C.world);
                if (bar.x < 0 || bar.y < 0 || bar.z < 0) continue;
                // The new point keeps the loop corner as its screen position, and its weights are
                // the piece corners' weights blended by the barycentric coordinates.
                var lpc = new LP { weld = nextWeld--, world = hit, scr = lc, src = new List<int>(), w = new List<float>() };
                AddWeights(lpc, A, bar.x);
                AddWeights(lpc, B, bar.y);
                AddWeights(lpc, C, bar.z);
                int lpi = lps.Count; lps.Add(lpc);
                // The piece is replaced by a fan of three around the new point, keeping its
                // winding order a,b,c.
                lt.dead = true;
                AddLt(lts, lt.a, lt.b, lpi, lt.sub);
                AddLt(lts, lt.b, lt.c, lpi, lt.sub);
                AddLt(lts, lt.c, lt.a, lpi, lt.sub);
                lastCorners++;
            }
        }

        // Keys are "i:j:seg" with i and j ordered by EdgePoint, so one edge is split once per
        // segment and adjacent pieces reuse the same point.
        var edgeLp = new Dictionary<string, int>();      // split point per (pair,segment), -1 = off the segment
        var edgeWeld = new Dictionary<string, long>();   // weld id per weld pair and segment
        var edgeOk = new Dictionary<string, bool>();     // whether the intercept lies on the segment, per weld pair

        for (int s = 0; s < lasso.Count; s++)
        {
            Vector2 p1 = lasso[s], p2 = lasso[(s + 1) % lasso.Count];
            Vector2 d = p2 - p1;
            float len2 = d.sqrMagnitude;
            // Segments shorter than 0.5 px are skipped, so they do not cut.
            if (len2 < 0.25f) continue;
            // tolerance along the segment: 0.75 px in its parameter
            float tolU = 0.75f / Mathf.Sqrt(len2);

            rayOf(p1, out Vector3 o1, out Vector3 dr1);
            rayOf(p2, out Vector3 o2, out Vector3 dr2);
            // cut on the plane spanned by the segment's rays, passing the centre of the band
            Vector3 n = Vector3.Cross(dr1, o2 - o1);
            if (n.sqrMagnitude < 1e-20f) n = Vector3.Cross(dr1, dr2);
            if (n.sqrMagnitude < 1e-20f) continue;
            n /= n.magnitude;
            // pn is bandCen projected onto the plane through o1. The plane itself is unchanged;
            // signed distances are simply measured from a point near the touched geometry.
            Vector3 pn = bandCen - n * Vector3.Dot(n, bandCen - o1);
            // The segment's screen box is padded by 1 px so that pieces touching its ends are
            // still tested.
            float segX0 = Mathf.Min(p1.x, p2.x) - 1f, segX1 = Mathf.Max(p1.x, p2.x) + 1f;
            float segY0 = Mathf.Min(p1.y, p2.y) - 1f, segY1 = Mathf.Max(p1.y, p2.y) + 1f;

            for (int i = 0, n0 = lts.Count; i < n0; i++)
            {
                LT lt = lts[i];
                if (lt.dead) continue;
                int ia = lt.a, ib = lt.b, ic = lt.c;
                LP A = lps[ia], B = lps[ib], C = lps[ic];
                // bx0 is the piece's maximum x and bx1 its minimum, so these four checks reject
                // pieces whose screen box misses the padded segment box.
                float bx0 = Mathf.Max(A.scr.x, Mathf.Max(B.scr.x, C.scr.x));
                if (bx0 < segX0) continue;
                float bx1 = Mathf.Min(A.scr.x, Mathf.Min(B.scr.x, C.scr.x));
                if (bx1 > segX1) continue;
                float by0 = Mathf.Max(A.scr.y, Mathf.Max(B.scr.y, C.scr.y));
                if (by0 < segY0) continue;
                float by1 = Mathf.Min(A.scr.y, Mathf.Min(B.scr.y, C.scr.y));
                if (by1 > segY1) continue;

                float[] sd = new float[3];
                int[] sgn = new int[3];
                int np = 0, nm = 0;
                for (int k = 0; k < 3; k++)
                {
                    sd[k] = Vector3.Dot(n, lps[new[] { ia, ib, ic }[k]].world - pn);
                    // Corners within ±snap of the plane count as lying on it (sign 0).
                    sgn[k] = sd[k] > snap ? 1 : sd[k] < -snap ? -1 : 0;
                    if (sgn[k] > 0) np++; else if (sgn[k] < 0) nm++;
                }
                // The plane must strictly separate at least one pair of corners; pieces on one
                // side, or touching the plane only at corners, are left alone.
                if (np == 0 || nm == 0) continue;

                // a corner on the plane: only the opposite edge is split, giving two pieces
                int apex = -1;
                // With at least one corner strictly on each side, at most one corner can be on the
                // plane.
                for (int k = 0; k < 3; k++) if (sgn[k] == 0) apex = k;
                if (apex >= 0)
                {
                    int apexLp = new[] { ia, ib, ic }[apex];
                    int q = new[] { ia, ib, ic }[(apex + 1) % 3], rr = new[] { ia, ib, ic }[(apex + 2) % 3];
                    // A -1 result means the intercept does not project onto this segment, and the
                    // piece is left whole.
                    int e1 = EdgePoint(lps, edgeLp, edgeWeld, edgeOk, q, rr, s, n, pn, project, p1, d, len2, tolU, ref nextWeld);
                    if (e1 >= 0)
                    {
                        lt.dead = true;
                        lastSplits++;
                        AddLt(lts, apexLp, q, e1, lt.sub);
                        AddLt(lts, apexLp, e1, rr, lt.sub);
                    }
                }
                else
                {
                    // The corner whose sign differs from the other two is the lone one. If corners
                    // 0 and 1 agree, corner 2 is alone; otherwise 1 is alone if 0 and 2 agree,
                    // else 0.
                    int alone = (sgn[0] == sgn[1]) ? 2 : (sgn[0] == sgn[2]) ? 1 : 0;
                    int al = new[] { ia, ib, ic }[alone], g1 = new[] { ia, ib, ic }[(alone + 1) % 3],
                        g2 = new[] { ia, ib, ic }[(alone + 2) % 3];
                    int x1 = EdgePoint(lps, edgeLp, edgeWeld, edgeOk, al, g1, s, n, pn, project, p1, d, len2, tolU, ref nextWeld);
                    int x2 = EdgePoint(lps, edgeLp, edgeWeld, edgeOk, al, g2, s, n, pn, project, p1, d, len2, tolU, ref nextWeld);
                    if (x1 >= 0 || x2 >= 0)
                    {
                        lt.dead = true;
                        lastSplits++;
                        // With both intercepts, this gives one triangle on the lone side and a
                        // quad on the other, split along x1–g2, for three pieces in the original
                        // winding.
                        if (x1 >= 0 && x2 >= 0)
                        {
                            AddLt(lts, al, x1, x2, lt.sub); AddLt(lts, x1, g1, g2, lt.sub); AddLt(lts, x1, g2, x2, lt.sub);
                        }
                        else if (x1 >= 0)
                        {
                            AddLt(lts, al, x1, g2, lt.sub); AddLt(lts, x1, g1, g2, lt.sub);
                        }
                        else
                        {
                            AddLt(lts, al, g1, x2, lt.sub); AddLt(lts, g1, g2, x2, lt.sub);
                        }
                    }
                }
            }
        }

        // Runs before any slot is allocated, so merged new points never get vertices.
        lastMerged = CollapseShortNewEdges(lps, lts, snap);

        // new points get vertices; points sharing a weld share one canonical vertex
        var onNew = new List<int>();
        // maxSrc is the row width of the flat source arrays. It is at least 1 even when every new
        // point has fewer sources.
        int maxSrc = 1;
        for (int i = 0; i < lps.Count; i++)
            if (lps[i].entry < 0 && !lps[i].merged)
            {
                onNew.Add(i);
                if (lps[i].src.Count > maxSrc) maxSrc = lps[i].src.Count;
            }
        if (onNew.Count > 0)
        {
            // Nothing in edit has been written yet, so refusing here leaves the mesh untouched.
            if (!edit.CanGrow)
            {
                why = "this part has blend shapes, so its polygons cannot be sliced (try Reach or a lasso along existing edges)";
                return null;
            }
            // The rows are padded to maxSrc with slot -1 and weight 0. With maxSrc = 3, a point
            // with sources [s0,s1] gives ids [s0,s1,-1] and weights [w0,w1,0].
            var srcIds = new List<int>(onNew.Count * maxSrc);
            var srcW = new List<float>(onNew.Count * maxSrc);
            for (int i = 0; i < onNew.Count; i++)
            {
                LP p = lps[onNew[i]];
                for (int j = 0; j < maxSrc; j++)
                {
                    srcIds.Add(j < p.src.Count ? p.src[j] : -1);
                    srcW.Add(j < p.w.Count ? p.w[j] : 0f);
                }
            }
            // The result is used as the slot of the first new point, and onNew[i] takes newStart +
            // i.
            int newStart = edit.AppendWeighted(srcIds, srcW, maxSrc);
            var weldSlot = new Dictionary<long, int>();
            for (int i = 0; i < onNew.Count; i++)
            {
                LP p = lps[onNew[i]];
                int slot = newStart + i;
                p.entry = slot;
                edit.world[slot] = p.world;
                // Non-skinned edits get their local position from the world position here; skinned
                // ones keep what AppendWeighted wrote unless they are a weld duplicate below.
                if (!edit.skinned) edit.verts[slot] = edit.worldToLocal.MultiplyPoint3x4(p.world);
                // A later point with an already-seen weld points canon at the first slot and is
                // pushed to the front of that slot's head/next chain.
                if (weldSlot.TryGetValue(p.weld, out int canonSlot))
                {
                    if (edit.skinned) edit.verts[slot] = edit.verts[canonSlot];
                    edit.canon[slot] = canonSlot;
                    edit.head[slot] = -1;
                    edit.next[slot] = edit.head[canonSlot];
                    edit.head[canonSlot] = slot;
                }
                else weldSlot[p.weld] = slot;
            }
            lastNewPoints = onNew.Count;
        }

        // materialise: originals keep theirs (unless being cut away), pieces become new triangles
        var deadOrig = new List<int>();
        var pieceByOrig = new Dictionary<int, List<int>>();
        var pieceInsideByOrig = new Dictionary<int, List<bool>>();
        for (int i = 0; i < lts.Count; i++)
        {
            LT lt = lts[i];
            // Source pieces that were split are killed. Unsplit ones stay and are marked when
            // their screen centroid lies inside the loop, which also re-adds whole triangles
            // removed at the edge-sharing step.
            if (lt.orig >= 0)
            {
                if (lt.dead) deadOrig.Add(lt.orig);
                else if (CentreInside(grid, lps, lt)) frontOrig.Add(lt.orig);
                continue;
            }
            if (lt.dead) continue;
            // Despite the name, this map is keyed by submesh id, so all pieces of one submesh are
            // added in a single AddTriangles call.
            if (!pieceByOrig.TryGetValue(lt.sub, out var pv))
            {
                pv = new List<int>();
                pieceByOrig[lt.sub] = pv;
                pieceInsideByOrig[lt.sub] = new List<bool>();
            }
            pv.Add(lps[lt.a].entry);
            pv.Add(lps[lt.b].entry);
            pv.Add(lps[lt.c].entry);
            pieceInsideByOrig[lt.sub].Add(CentreInside(grid, lps, lt));
            lastPieces++;
        }
        // marked aliases frontOrig, so the new piece indices are appended to that same list.
        var marked = frontOrig;
        if (deadOrig.Count > 0) edit.KillTriangles(deadOrig);
        foreach (var kv in pieceByOrig)
        {
            // Added triangles are indexed as start + i in the order of their keep flags.
            int start = edit.triCount;
            edit.AddTriangles(kv.Value, kv.Key, false);
            var keep = pieceInsideByOrig[kv.Key];
            for (int i = 0; i < keep.Count; i++) if (keep[i]) marked.Add(start + i);
        }
        var markedSet = new HashSet<int>(marked);

        // a face only partly inside the loop is dissolved into plain triangles,
        // so it is no longer treated as one face
        var touchedFaces = new HashSet<int>();
        foreach (int t in marked)
        {
            int f = edit.triFace[t];
            // Skips triangles with no face, faces outside the face tables, and faces already
            // checked.
            if (f < 0 || f >= edit.faceFirstTri.Count || !touchedFaces.Add(f)) continue;
            int f0 = edit.faceFirstTri[f];
            bool partlyCut = false;
            for (int j = 0; j < edit.faceTriCount[f]; j++)
            {
                int tt = f0 + j;
                if (!edit.dead[tt] && edit.triFace[tt] == f && !markedSet.Contains(tt)) { partlyCut = true; break; }
            }
            if (!partlyCut) continue;
            for (int j = 0; j < edit.faceTriCount[f]; j++)
            {
                int tt = f0 + j;
                if (edit.triFace[tt] != f) continue;
                edit.triFace[tt] = -1;
                edit.changed[tt] = true;
                edit.brushed[tt] = true;
            }
            lastDissolved++;
        }

        lastMarked = marked.Count;
        lastMs = (float)sw.Elapsed.TotalMilliseconds;
        // Split work is already applied to the edit when this returns null.
        if (marked.Count == 0) { why = "no faces inside the loop"; return null; }
        return marked;
    }

    /// <summary>
    /// Returns the LP for vertex slot e, creating it on first use with entry = e and a null src,
    /// which AddWeights reads as the vertex itself.
    /// </summary>
    static int LpFor(DecimateMeshEdit edit, List<LP> lps, Dictionary<int, int> map, int e, Vector2[] scr)
    {
        if (map.TryGetValue(e, out int i)) return i;
        var p = new LP { entry = e, weld = edit.canon[e], world = edit.world[e], scr = scr[e] };
        i = lps.Count; lps.Add(p); map[e] = i;
        return i;
    }

    // Merges new points lying within the snap distance of a neighbouring point, so that
    // no near-zero-area slivers are left between them.
    static int CollapseShortNewEdges(List<LP> lps, List<LT> lts, float snap)
    {
        // Compared against squared lengths, which avoids square roots.
        float lim = snap * snap;
        int merged = 0;
        // Up to four passes, since merging can bring new short edges together. It stops early once
        // a pass merges nothing.
        for (int pass = 0; pass < 4; pass++)
        {
            // Groups the new points used by live split pieces by weld. One weld can have several
            // LPs, for example seam copies of an edge intercept.
            var byWeld = new Dictionary<long, List<int>>();
            for (int i = 0; i < lts.Count; i++)
            {
                LT lt = lts[i];
                if (lt.dead || lt.orig >= 0) continue;
                int[] V = { lt.a, lt.b, lt.c };
                for (int k = 0; k < 3; k++)
                {
                    LP p = lps[V[k]];
                    if (p.entry >= 0) continue;
                    if (!byWeld.TryGetValue(p.weld, out var l)) { l = new List<int>(); byWeld[p.weld] = l; }
                    if (!l.Contains(V[k])) l.Add(V[k]);
                }
            }
            // record neighbours, and the short edges that have at least one new end
            var cand = new List<long>();
            // Short edges with at least one new end, recorded once per unordered weld pair and
            // stored as consecutive (from, to) pairs in cand.
            var seen = new HashSet<string>();
            var nbr = new Dictionary<int, List<int>>();
            for (int i = 0; i < lts.Count; i++)
            {
                LT lt = lts[i];
                if (lt.dead || lt.orig >= 0) continue;
                int[] V = { lt.a, lt.b, lt.c };
                for (int k = 0; k < 3; k++)
                {
                    int x = V[k], y = V[(k + 1) % 3];
                    LP lx = lps[x], ly = lps[y];
                    if (lx.weld == ly.weld) continue;
                    AddNbr(nbr, x, y);
                    AddNbr(nbr, y, x);
                    // Edges between two existing vertices are never collapsed, but they still
                    // count as neighbours above.
                    if (lx.entry >= 0 && ly.entry >= 0) continue;
                    Vector3 dl = lx.world - ly.world;
                    if (dl.sqrMagnitude > lim) continue;
                    long lo = lx.weld < ly.weld ? lx.weld : ly.weld, hi = lx.weld < ly.weld ? ly.weld : lx.weld;
                    if (!seen.Add(lo + ":" + hi)) continue;
                    cand.Add(lx.weld);
                    cand.Add(ly.weld);
                }
            }
            var into = new Dictionary<int, int>();
            var used = new HashSet<long>();
            // Each weld takes part in at most one merge per pass. The points carrying weld to are
            // folded onto neighbours carrying from. When to has no new points, from is folded onto
            // to instead, so existing vertices are never the side that moves.
            for (int u = 0; u < cand.Count; u += 2)
            {
                long from = cand[u], to = cand[u + 1];
                if (used.Contains(from) || used.Contains(to)) continue;
                Dictionary<int, int> map = null;
                if (byWeld.ContainsKey(to)) map = PartnerMap(byWeld[to], from, lps, nbr);
                if (map == null && byWeld.ContainsKey(from)) map = PartnerMap(byWeld[from], to, lps, nbr);
                if (map == null) continue;
                used.Add(from); used.Add(to);
                foreach (var kv in map) into[kv.Key] = kv.Value;
            }
            if (into.Count == 0) break;
            var weldsMerged = new HashSet<long>();
            for (int i = 0; i < lts.Count; i++)
            {
                LT lt = lts[i];
                if (lt.dead || lt.orig >= 0) continue;
                if (into.TryGetValue(lt.a, out int j)) lt.a = j;
                if (into.TryGetValue(lt.b, out j)) lt.b = j;
                if (into.TryGetValue(lt.c, out j)) lt.c = j;
                // A piece that now repeats a point has collapsed and is dropped.
                if (lt.a == lt.b || lt.b == lt.c || lt.c == lt.a) lt.dead = true;
            }
            // Merged points are flagged so they get no slot, and the count is per weld rather than
            // per LP.
            foreach (var kv in into)
            {
                lps[kv.Key].merged = true;
                if (weldsMerged.Add(lps[kv.Key].weld)) merged++;
            }
        }
        return merged;
    }

    /// <summary>
    /// Adds y to x's neighbour list without duplicates.
    /// </summary>
    static void AddNbr(Dictionary<int, List<int>> nbr, int x, int y)
    {
        if (!nbr.TryGetValue(x, out var l)) { l = new List<int>(); nbr[x] = l; }
        if (!l.Contains(y)) l.Add(y);
    }

    // Pairs each point of the group with a neighbouring point that carries the target weld;
    // fails when any point of the group has no such neighbour.
    static Dictionary<int, int> PartnerMap(List<int> group, long to, List<LP> lps,
        Dictionary<int, List<int>> nbr)
    {
        var map = new Dictionary<int, int>();
        for (int i = 0; i < group.Count; i++)
        {
            if (!nbr.TryGetValue(group[i], out var l)) return null;
            int hit = -1;
            for (int k = 0; k < l.Count && hit < 0; k++)
                if (lps[l[k]].weld == to) hit = l[k];
            if (hit < 0) return null;
            map[group[i]] = hit;
        }
        return map;
    }

    static void AddLt(List<LT> lts, int a, int b, int c, int sub)
    { lts.Add(new LT { a = a, b = b, c = c, sub = sub }); }

    /// <summary>
    /// An existing vertex contributes its own slot, and a new point contributes its sources scaled
    /// by f. At u = 0.25 between slots 10 and 11 the result is [10: 0.75, 11: 0.25]; a corner
    /// taking 0.5 of that point then gets [10: 0.375, 11: 0.125].
    /// </summary>
    static void AddWeights(LP into, LP from, float f)
    {
        // Zero factors are skipped, so no zero-weight sources are added.
        if (f == 0f) return;
        if (from.entry >= 0 && from.src == null) { Accumulate(into, from.entry, f); return; }
        for (int i = 0; i < from.src.Count; i++)
            Accumulate(into, from.src[i], from.w[i] * f);
    }

    /// <summary>
    /// A repeated source slot sums into its existing weight instead of adding a second entry.
    /// </summary>
    static void Accumulate(LP into, int e, float w)
    {
        int j = into.src.IndexOf(e);
        if (j >= 0) into.w[j] += w; else { into.src.Add(e); into.w.Add(w); }
    }

    // where a segment's plane crosses an edge; the new point blends the source weights
    // of the edge's ends

    static int EdgePoint(List<LP> lps, Dictionary<string, int> edgeLp, Dictionary<string, long> edgeWeld,
        Dictionary<string, bool> edgeOk, int i, int j, int seg, Vector3 pn, Vector3 po,
        ProjectFn project, Vector2 sa, Vector2 sd, float len2, float tolU, ref long nextWeld)
    {
        // In this method pn is the plane normal and po the plane point, passed as n and pn by the
        // caller.
        LP pi = lps[i], pj = lps[j];
        // The ends are ordered by weld, then by index, so both pieces sharing an edge, which see
        // it in opposite directions, get the same key and the same u.
        if (pi.weld > pj.weld || (pi.weld == pj.weld && i > j)) { var tp = pi; pi = pj; pj = tp; int ti = i; i = j; j = ti; }
        string key = i + ":" + j + ":" + seg;     // a segment's plane can cross an edge only once
        if (edgeLp.TryGetValue(key, out int found)) return found;

        float da = Vector3.Dot(pn, pi.world - po), db = Vector3.Dot(pn, pj.world - po);
        // u = da/(da−db), clamped to 0..1; for da = 2 and db = −6, u = 0.25. Equal distances give
        // the midpoint.
        float u = Mathf.Abs(da - db) > 1e-20f ? Mathf.Clamp01(da / (da - db)) : 0.5f;
        var world = Vector3.Lerp(pi.world, pj.world, u);
        // ew is keyed by the weld pair, so seam copies of one edge share the on-segment verdict
        // and the same new weld, and their split points end up welded.
        string ew = pi.weld + ":" + pj.weld + ":" + seg;
        // the intercept counts only where it projects onto the segment, within the tolerance
        if (!edgeOk.TryGetValue(ew, out bool onDepth))
        {
            // An intercept that fails to project counts as off the segment.
            onDepth = project(world, out Vector2 q);
            if (onDepth)
            {
                float t = Vector2.Dot(q - sa, sd) / len2;
                onDepth = t >= -tolU && t <= 1 + tolU;
            }
            edgeOk[ew] = onDepth;
        }
        // The -1 is cached, so later pieces on this edge skip the work.
        if (!onDepth) { edgeLp[key] = -1; return -1; }

        var le = new LP();
        if (!edgeWeld.TryGetValue(ew, out long welded)) { welded = nextWeld--; edgeWeld[ew] = welded; }
        le.weld = welded;
        le.world = world;
        project(le.world, out le.scr);
        le.src = new List<int>();
        le.w = new List<float>();
        AddWeights(le, pi, 1f - u);
        AddWeights(le, pj, u);
        int idx = lps.Count;
        lps.Add(le);
        edgeLp[key] = idx;
        return idx;
    }

    /// <summary>
    /// Packs two indices into a key that does not depend on order: (7,3) and (3,7) both give (3
    /// &lt;&lt; 32) | 7.
    /// </summary>
    static long EdgeKey(int a, int b)
    { return a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a; }

    /// <summary>
    /// Tests the piece's screen centroid against the loop.
    /// </summary>
    static bool CentreInside(LassoGrid g, List<LP> lps, LT lt)
    {
        Vector2 c = (lps[lt.a].scr + lps[lt.b].scr + lps[lt.c].scr) / 3f;
        return g.Inside(c);
    }

    // strictly inside the triangle, by a margin in screen pixels
    static bool StrictlyInside2D(Vector2 p, Vector2 a, Vector2 b, Vector2 c, float marginPx)
    {
        // Multiplying by the sign of area2 makes the test independent of winding. Near-zero-area
        // triangles on screen always fail.
        float area2 = Cross(b - a, c - a);
        if (Mathf.Abs(area2) < 1e-6f) return false;
        float s = Mathf.Sign(area2);
        // Each d is the signed pixel distance from p to one edge, positive on the inside.
        float d1 = Cross(b - a, p - a) * s / (b - a).magnitude;
        float d2 = Cross(c - b, p - b) * s / (c - b).magnitude;
        float d3 = Cross(a - c, p - c) * s / (a - c).magnitude;
        return d1 > marginPx && d2 > marginPx && d3 > marginPx;
    }

    static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }

    /// <summary>
    /// Returns weights for a, b and c of p's projection onto the triangle's plane. A degenerate
    /// triangle puts all the weight on a.
    /// </summary>
    static Vector3 Bary(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 v0 = b - a, v1 = c - a, v2 = p - a;
        float d00 = Vector3.Dot(v0, v0), d01 = Vector3.Dot(v0, v1), d11 = Vector3.Dot(v1, v1);
        float d20 = Vector3.Dot(v2, v0), d21 = Vector3.Dot(v2, v1);
        float den = d00 * d11 - d01 * d01;
        if (Mathf.Abs(den) < 1e-30f) return new Vector3(1, 0, 0);
        float v = (d11 * d20 - d01 * d21) / den, w = (d00 * d21 - d01 * d20) / den;
        return new Vector3(1 - v - w, v, w);
    }

    /// <summary>
    /// Each lattice probe inside the loop casts a ray and seeds the nearest candidate it hits. Each
    /// candidate is seeded once.
    /// </summary>
    static List<int> Seeds(DecimateMeshEdit edit, RayFn rayOf, LassoGrid g, List<int> cand, Vector2[] scr)
    {
        var seeds = new List<int>();
        int N = Mathf.Max(2, SeedGrid);
        var probes = new List<Vector2>();
        for (int j = 0; j < N; j++)
            for (int i = 0; i < N; i++)
            {
                Vector2 q = new Vector2(Mathf.Lerp(g.min.x, g.max.x, (i + 0.5f) / N),
                                        Mathf.Lerp(g.min.y, g.max.y, (j + 0.5f) / N));
                if (g.Inside(q)) probes.Add(q);
            }
        var seeded = new HashSet<int>();
        for (int p = 0; p < probes.Count; p++)
        {
            Vector2 q = probes[p];
            rayOf(q, out Vector3 ro, out Vector3 rd);
            float best = float.MaxValue;
            int bi = -1;
            for (int i = 0; i < cand.Count; i++)
            {
                int t = cand[i];
                int c0 = edit.triCorner[t * 3], c1 = edit.triCorner[t * 3 + 1], c2 = edit.triCorner[t * 3 + 2];
                Vector2 a = scr[c0], b = scr[c1], c = scr[c2];
                // A screen-box prefilter before the more costly ray test.
                if (q.x < Mathf.Min(a.x, Mathf.Min(b.x, c.x)) || q.x > Mathf.Max(a.x, Mathf.Max(b.x, c.x)) ||
                    q.y < Mathf.Min(a.y, Mathf.Min(b.y, c.y)) || q.y > Mathf.Max(a.y, Mathf.Max(b.y, c.y))) continue;
                if (!RayTri(ro, rd, edit.world[c0], edit.world[c1], edit.world[c2], out float tr)) continue;
                if (tr < best) { best = tr; bi = i; }
            }
            if (bi >= 0 && seeded.Add(bi)) seeds.Add(bi);
        }
        return seeds;
    }

    // flood out along shared triangle edges from the seeds; nb ends up holding, per candidate,
    // the candidates it shares an edge with — kept so loose pieces can be added to the cut later
    static List<int>[] Flood(DecimateMeshEdit edit, List<int> cand, List<int> seeds, bool[] reached)
    {
        // Records the first candidate seen on each canonical edge, and a later candidate on the
        // same edge links with it. On an edge shared by three or more triangles, the later ones
        // link only to the first.
        var edgeFace = new Dictionary<long, int>();
        var nb = new List<int>[cand.Count];
        for (int i = 0; i < cand.Count; i++)
        {
            int t = cand[i];
            for (int e = 0; e < 3; e++)
            {
                int a = edit.CanonCorner(t, e), b = edit.CanonCorner(t, (e + 1) % 3);
                // Edges whose two ends share a canonical corner are degenerate and link nothing.
                if (a == b) continue;
                long k = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (edgeFace.TryGetValue(k, out int other))
                {
                    if (nb[i] == null) nb[i] = new List<int>();
                    if (nb[other] == null) nb[other] = new List<int>();
                    nb[i].Add(other);
                    nb[other].Add(i);
                }
                else edgeFace[k] = i;
            }
        }
        // Breadth-first flood from the seeds over shared edges; reached is filled in place.
        var queue = new Queue<int>();
        for (int i = 0; i < seeds.Count; i++) { reached[seeds[i]] = true; queue.Enqueue(seeds[i]); }
        while (queue.Count > 0)
        {
            int n = queue.Dequeue();
            if (nb[n] == null) continue;
            for (int k = 0; k < nb[n].Count; k++)
            {
                int o = nb[n][k];
                if (!reached[o]) { reached[o] = true; queue.Enqueue(o); }
            }
        }
        return nb;
    }

    // ---- loose front pieces ----
    // An island of candidates the flood did not reach is taken when a probe ray through one of
    // its faces inside the loop is not blocked by a reached candidate in front of it.

    static void TakeLoosePieces(DecimateMeshEdit edit, List<int> cand, bool[] reached, List<int>[] nb,
        Vector2[] scr, LassoGrid g, RayFn rayOf)
    {
        int n = cand.Count;
        // A fixed 48×48 grid over the loop's box, with cell sizes floored at 1e-3 so a flat loop
        // does not divide by zero.
        float cw = Mathf.Max(1e-3f, (g.max.x - g.min.x) / 48f), ch = Mathf.Max(1e-3f, (g.max.y - g.min.y) / 48f);
        var grid = new List<int>[48 * 48];
        // Only reached candidates are bucketed, since only they can block a loose piece.
        for (int i = 0; i < n; i++)
        {
            if (!reached[i]) continue;
            int t = cand[i];
            Vector2 a = scr[edit.triCorner[t * 3]], b = scr[edit.triCorner[t * 3 + 1]], c = scr[edit.triCorner[t * 3 + 2]];
            int ix0 = Mathf.Clamp((int)((Mathf.Min(a.x, Mathf.Min(b.x, c.x)) - g.min.x) / cw), 0, 47);
            int ix1 = Mathf.Clamp((int)((Mathf.Max(a.x, Mathf.Max(b.x, c.x)) - g.min.x) / cw), 0, 47);
            int iy0 = Mathf.Clamp((int)((Mathf.Min(a.y, Mathf.Min(b.y, c.y)) - g.min.y) / ch), 0, 47);
            int iy1 = Mathf.Clamp((int)((Mathf.Max(a.y, Mathf.Max(b.y, c.y)) - g.min.y) / ch), 0, 47);
            for (int cy = iy0; cy <= iy1; cy++)
                for (int cx = ix0; cx <= ix1; cx++)
                {
                    int c2 = cy * 48 + cx;
                    if (grid[c2] == null) grid[c2] = new List<int>();
                    grid[c2].Add(i);
                }
        }
        var island = new bool[n];
        var stack = new List<int>();
        var queue = new Queue<int>();
        // Gathers each island of unreached candidates connected by nb, breadth-first, into stack.
        for (int s = 0; s < n; s++)
        {
            if (reached[s] || island[s]) continue;
            stack.Clear();
            island[s] = true;
            queue.Enqueue(s);
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                stack.Add(i);
                // A null nb ends the island at this face, so the face forms an island on its own.
                if (nb == null || nb[i] == null) continue;
                for (int k = 0; k < nb[i].Count; k++)
                {
                    int o = nb[i][k];
                    if (!island[o] && !reached[o]) { island[o] = true; queue.Enqueue(o); }
                }
            }
            int probes = Mathf.Max(1, LooseProbes);
            int stride = Mathf.Max(1, stack.Count / probes);
            bool faceInside = false, frontWins = false;
            for (int k = 0; k < stack.Count && !frontWins; k += stride)
            {
                int t = cand[stack[k]];
                Vector2 a = scr[edit.triCorner[t * 3]], b = scr[edit.triCorner[t * 3 + 1]], c = scr[edit.triCorner[t * 3 + 2]];
                Vector2 q = (a + b + c) / 3f;
                // Only samples whose screen centroid lies inside the loop can take the island.
                if (!g.Inside(q)) continue;
                faceInside = true;
                rayOf(q, out Vector3 ro, out Vector3 rd);
                // The sample's depth is its ray hit, or the centroid's distance along the ray when
                // the ray misses.
                if (!RayTri(ro, rd, edit.world[edit.triCorner[t * 3]], edit.world[edit.triCorner[t * 3 + 1]],
                        edit.world[edit.triCorner[t * 3 + 2]], out float td))
                    td = Vector3.Dot((edit.world[edit.triCorner[t * 3]] + edit.world[edit.triCorner[t * 3 + 1]]
                        + edit.world[edit.triCorner[t * 3 + 2]]) / 3f - ro, rd);
                int cx = Mathf.Clamp((int)((q.x - g.min.x) / cw), 0, 47), cy = Mathf.Clamp((int)((q.y - g.min.y) / ch), 0, 47);
                var bucket = grid[cy * 48 + cx];
                bool hidden = false;
                if (bucket != null)
                    for (int u = 0; u < bucket.Count && !hidden; u++)
                    {
                        int o = cand[bucket[u]];
                        int c0 = edit.triCorner[o * 3], c1 = edit.triCorner[o * 3 + 1], c2 = edit.triCorner[o * 3 + 2];
                        Vector2 A = scr[c0], B = scr[c1], C = scr[c2];
                        if (q.x < Mathf.Min(A.x, Mathf.Min(B.x, C.x)) || q.x > Mathf.Max(A.x, Mathf.Max(B.x, C.x)) ||
                            q.y < Mathf.Min(A.y, Mathf.Min(B.y, C.y)) || q.y > Mathf.Max(A.y, Mathf.Max(B.y, C.y))) continue;
                        // A reached face hit nearer than 0.9999 of the sample depth blocks it. The
                        // factor keeps faces at the same depth from blocking each other.
                        if (RayTri(ro, rd, edit.world[c0], edit.world[c1], edit.world[c2], out float to)
                            && to < td * 0.9999f) hidden = true;
                    }
                if (!hidden) frontWins = true;
            }
            // An island is taken if at least one inside sample is unblocked. Islands with no
            // inside sample are skipped without counting.
            if (!faceInside || !frontWins)
            {
                if (faceInside) lastLooseHidden++;
                continue;
            }
            for (int k = 0; k < stack.Count; k++) reached[stack[k]] = true;
            lastLooseTaken++;
        }
    }

    /// <summary>
    /// Möller–Trumbore ray/triangle test. Edges count as hits, and only hits in front of the origin
    /// (t &gt; 0) count.
    /// </summary>
    static bool RayTri(Vector3 ro, Vector3 rd, Vector3 a, Vector3 b, Vector3 c, out float t)
    {
        t = 0;
        Vector3 e1 = b - a, e2 = c - a;
        Vector3 pv = Vector3.Cross(rd, e2);
        float det = Vector3.Dot(e1, pv);
        if (Mathf.Abs(det) < 1e-14f) return false;
        float iv = 1f / det;
        Vector3 tv = ro - a;
        float u = Vector3.Dot(tv, pv) * iv;
        if (u < 0 || u > 1) return false;
        Vector3 qv = Vector3.Cross(tv, e1);
        float v = Vector3.Dot(rd, qv) * iv;
        if (v < 0 || u + v > 1) return false;
        t = Vector3.Dot(e2, qv) * iv;
        return t > 0;
    }

    // ---- lasso polyline ----
    // Drops near-duplicate points, then keeps only the points that stand out from the chord by
    // more than the tolerance (Douglas-Peucker over the closed loop).

    public static List<Vector2> Simplify(List<Vector2> pts, float tol)
    {
        // Points within 0.5 px of the last kept point are dropped.
        var raw = new List<Vector2>();
        for (int i = 0; i < pts.Count; i++)
            if (raw.Count == 0 || (pts[i] - raw[raw.Count - 1]).sqrMagnitude > 0.25f) raw.Add(pts[i]);
        // A closing point that repeats the start is removed, so the loop is not doubled there.
        if (raw.Count > 2 && (raw[0] - raw[raw.Count - 1]).sqrMagnitude <= 0.25f) raw.RemoveAt(raw.Count - 1);
        // Loops of fewer than four points are returned unsimplified; the caller rejects fewer than
        // three.
        if (raw.Count < 4) return raw;

        int far = 0;
        float farD = -1;
        for (int i = 1; i < raw.Count; i++)
        {
            float d = (raw[i] - raw[0]).sqrMagnitude;
            if (d > farD) { farD = d; far = i; }
        }
        // the loop is closed by repeating its start, and split at the point farthest from it
        var keep = new bool[raw.Count + 1];
        var ring = new List<Vector2>(raw);
        ring.Add(raw[0]);
        keep[0] = true;
        keep[far] = true;
        keep[ring.Count - 1] = true;
        DP(ring, 0, far, tol, keep);
        DP(ring, far, ring.Count - 1, tol, keep);

        var lasso = new List<Vector2>();
        // The last ring point is the copy of the start, so it is left out.
        for (int i = 0; i < ring.Count - 1; i++)
            if (keep[i]) lasso.Add(ring[i]);
        return lasso;
    }

    /// <summary>
    /// Finds the point between a and b farthest from chord a–b. If the chord is shorter than 1e-6,
    /// distance to A is used instead. Points farther than tol are kept, and the two halves are
    /// recursed.
    /// </summary>
    static void DP(List<Vector2> p, int a, int b, float tol, bool[] keep)
    {
        if (b <= a + 1) return;
        Vector2 A = p[a];
        Vector2 ab = p[b] - A;
        float len = ab.magnitude;
        float worst = -1;
        int wi = -1;
        for (int i = a + 1; i < b; i++)
        {
            float d = len > 1e-6f ? Mathf.Abs(Cross(ab, p[i] - A)) / len : (p[i] - A).magnitude;
            if (d > worst) { worst = d; wi = i; }
        }
        if (worst > tol)
        {
            keep[wi] = true;
            DP(p, a, wi, tol, keep);
            DP(p, wi, b, tol, keep);
        }
    }
}
