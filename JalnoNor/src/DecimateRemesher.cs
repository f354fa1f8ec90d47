/*
 * Rebuilds a brushed region of a triangle mesh as a coarser square grid. Remesh gathers the
 * vertices under the stroke's spheres and keeps the largest connected set of whole, roughly
 * co-facing triangles from the sub-mesh most of them use. It then finds that set's single outline
 * and unrolls it into a plane. The grid's angle comes from quads already laid at this Cell, from
 * the mesh's quad flow or from the patch's long axis, and its offset comes from the earlier grid
 * or from a search for the most whole cells. Grid points are put back on the surface as
 * barycentric blends of the triangles they land in, and a band of quads, or else triangles, joins
 * the grid's loop to the old outline. The old triangles are replaced only when the result has
 * fewer faces, and every last-prefixed static is reset at the start of each call and describes
 * that call's outcome.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Replaces the faces under a stroke with a regular grid of cells, laid in the patch's unrolled plane. A band
/// joins the grid to the untouched outline. The band is made of quads, or of triangles when no quad band fits.</summary>
public static class DecimateRemesher {
    /// <summary>Largest angle between a face and the patch's mean normal for the face to be remeshed.</summary>
    public static float maxNormalDegrees = 85f;

    /// <summary>How far the patch is grown past the stroke, in cells.</summary>
    public static float patchGrowCells = 0.75f;

    /// <summary>How far a grid point stays from the outline, in cells.</summary>
    public static float marginCells = 0.6f;

    /// <summary>Widest band allowed between the outline and the grid, in cells.</summary>
    public static float maxBandCells = 2.5f;

    public static float minGridShare = 0f;

    /// <summary>Grid offsets tried along each axis. The lay with the most whole cells is kept.</summary>
    public static int offsetSteps = 4;

    /// <summary>Fewest whole cells a patch may be remeshed into.</summary>
    public static int minCells = 1;

    /// <summary>Flip the triangle band's edges toward Delaunay.</summary>
    public static bool doFlip = true;

    /// <summary>Least agreement of the patch's quad edges for "mesh flow" to set the grid's angle.</summary>
    public static float flowStrengthMin = 0.35f;

    /// <summary>Aspect the stroke's footprint must reach for "stroke shape" to set the grid's angle.</summary>
    public static float strokeElongation = 1.6f;

    /// <summary>How far a quad's side may differ from the Cell, as a share of it, for the quad to count as earlier grid.</summary>
    public static float gridLockSideShare = 0.25f;

    /// <summary>Least squareness of a quad for it to count as earlier grid.</summary>
    public static float gridLockSquareness = 0.7f;

    /// <summary>Why the last remesh stopped, for the finished-note line. Empty on success.</summary>
    public static string lastAbort = "";

    /// <summary>Where the grid's orientation came from, for the note.</summary>
    public static string lastDirection = "";

    /// <summary>Why the quad band could not be built.</summary>
    public static string lastBandWhy = "";

    /// <summary>Angle the grid was turned by, degrees, for the note.</summary>
    public static float lastAngleDegrees;

    /// <summary>How well the patch's quad edges agree on one direction: 1 when all agree, 0 when they cancel.</summary>
    public static float lastFlowStrength;

    /// <summary>Whole patch triangles, for the note.</summary>
    public static int lastPatchTris;

    /// <summary>Points of the patch's outline loop.</summary>
    public static int lastOuterPoints;

    /// <summary>Points of the replacement loop.</summary>
    public static int lastInnerPoints;

    /// <summary>Cells of the grid.</summary>
    public static int lastCells;

    /// <summary>New points the re-triangulation added.</summary>
    public static int lastNewPoints;

    /// <summary>Triangles in the band between outline and replacement.</summary>
    public static int lastBandTris;

    /// <summary>Quads in the band between outline and replacement.</summary>
    public static int lastBandQuads;

    /// <summary>True when the quad band had to be backed off to triangles.</summary>
    public static bool lastBandFallback;

    /// <summary>True when the Cell was too fine for the faces already there.</summary>
    public static bool lastTooFine;

    /// <summary>Mean edge length of the patch.</summary>
    public static float lastMeshEdge;

    /// <summary>Quads of an earlier grid found in the patch.</summary>
    public static int lastLockedCells;

    /// <summary>Mean distance of the earlier grid's corners from the lay, in cells.</summary>
    public static float lastLockError;

    /// <summary>Widest gap between the outline and the grid, in cells.</summary>
    public static float lastBandCells;

    /// <summary>True when the Cell was too coarse for the stroke.</summary>
    public static bool lastTooCoarse;

    /// <summary>Grid area over outline area.</summary>
    public static float lastGridShare;

    /// <summary>
    /// One list reused by every call as the output of edit.TrisOf, read straight after each call
    /// for the vertex just asked about.
    /// </summary>
    static readonly List<int> tris = new List<int>();

    /// <summary>
    /// Returns true only after the mesh has been changed; every false return leaves the mesh as it
    /// was and names the reason in lastAbort. Each of the count stamps pairs centers[s] with
    /// maxCams[s], and cell is the grid's side in the same units as edit.world.
    /// </summary>
    public static bool Remesh(DecimateMeshEdit edit, Vector3[] centers, float[] maxCams, int count, float radius, Vector3 cameraPos, float cell, Vector3 viewRight) {
        // Every stat is cleared first, so a call that stops early never shows numbers left from an
        // earlier one.
        lastAbort = ""; lastDirection = ""; lastAngleDegrees = 0f; lastFlowStrength = 0f;
        lastPatchTris = lastOuterPoints = lastInnerPoints = lastCells = lastNewPoints = lastBandTris = 0;
        lastTooFine = false; lastMeshEdge = 0f; lastBandQuads = 0; lastBandFallback = false; lastBandWhy = "";
        lastLockedCells = 0; lastLockError = 0f;
        lastTooCoarse = false; lastGridShare = 0f; lastBandCells = 0f;
        // centers and maxCams are indexed up to count, so they must hold at least count entries.
        if (edit == null || !edit.Valid || count <= 0 || radius <= 0f || cell <= 0f) { lastAbort = "nothing to do"; return false; }
        if (!edit.CanGrow) { lastAbort = "the part has blend shapes"; return false; }

        // The spheres are widened so the patch reaches past the stroke; with radius 0.1, cell 0.04
        // and patchGrowCells 0.75 the radius used is 0.13.
        radius += Mathf.Max(0f, patchGrowCells) * cell;
        float r2 = radius * radius;

        // 1. Vertices inside the stroke's spheres and no farther from the camera than each stamp allows.
        HashSet<int> cover = new HashSet<int>();
        // One box round all the spheres rejects most vertices before the per-sphere distance
        // tests.
        Bounds box = new Bounds(centers[0], Vector3.one * (2f * radius));
        for (int s = 1; s < count; s++) box.Encapsulate(new Bounds(centers[s], Vector3.one * (2f * radius)));
        int vertCount = edit.verts.Length;
        for (int vi = 0; vi < vertCount; vi++) {
            // Only vertices that are their own canon entry are tested, so vertices sharing one
            // position are counted once, through CanonCorner below.
            if (edit.canon[vi] != vi) continue;
            Vector3 w = edit.world[vi];
            if (!box.Contains(w)) continue;
            float camD2 = (w - cameraPos).sqrMagnitude;
            for (int s = 0; s < count; s++) {
                if ((w - centers[s]).sqrMagnitude > r2) continue;
                // A maxCams value of zero or less puts no limit on camera distance for that stamp;
                // a positive value drops vertices farther from the camera than it.
                if (maxCams[s] > 0f && camD2 > maxCams[s] * maxCams[s]) continue;
                cover.Add(vi);
                break;
            }
        }

        //    Triangles whose three corners are all covered, voted by sub-mesh.
        HashSet<int> whole = new HashSet<int>();
        Dictionary<int, int> votes = new Dictionary<int, int>();
        // A triangle counts only when all three canonical corners are covered, and the whole set
        // stops it being counted again from its other corners.
        foreach (int vi in cover) {
            edit.TrisOf(vi, tris);
            for (int k = 0; k < tris.Count; k++) {
                int t = tris[k];
                if (!whole.Contains(t) && cover.Contains(edit.CanonCorner(t, 0)) && cover.Contains(edit.CanonCorner(t, 1)) && cover.Contains(edit.CanonCorner(t, 2))) {
                    whole.Add(t); int v; votes.TryGetValue(edit.triSub[t], out v); votes[edit.triSub[t]] = v + 1;
                }
            }
        }
        if (whole.Count == 0) { lastAbort = "no whole faces under the stroke (brush bigger)"; return false; }

        // The sub-mesh with the most whole triangles wins; on a tie the one met first in the
        // dictionary's order stays.
        int bestSub = 0, bestV = -1;
        foreach (KeyValuePair<int, int> kv in votes)
            if (kv.Value > bestV) { bestV = kv.Value; bestSub = kv.Key; }

        // 2. The patch: faces of that sub-mesh facing within maxNormalDegrees of their mean normal, largest piece.
        Vector3 bent = Vector3.zero;
        // Summing unnormalised cross products weights each normal by twice its triangle's area, so
        // large faces steer the mean normal most.
        foreach (int t in whole) if (edit.triSub[t] == bestSub) bent += TriCross(edit, t);
        if (bent.sqrMagnitude < 1e-30f) { lastAbort = "the faces under the stroke cancel out"; return false; }
        Vector3 n = bent.normalized;
        // At 85 degrees the cosine is about 0.087, so any face tilted less than 85 degrees from
        // the mean normal is kept.
        float cosMax = Mathf.Cos(maxNormalDegrees * Mathf.Deg2Rad);
        List<int> chosen = new List<int>();
        foreach (int t in whole) {
            if (edit.triSub[t] != bestSub) continue;
            Vector3 pn = TriCross(edit, t);
            // Zero-area triangles have no direction and are left out of the patch.
            if (pn.sqrMagnitude < 1e-30f) continue;
            if (Vector3.Dot(pn.normalized, n) >= cosMax) chosen.Add(t);
        }

        // BiggestPiece keeps one edge-connected piece, so two separate islands under one stroke
        // are never remeshed together.
        List<int> patch = BiggestPiece(edit, chosen);
        if (patch.Count < 2) { lastAbort = "too few faces under the stroke"; return false; }
        lastPatchTris = patch.Count;

        float edgeSum = 0f; int edgeCount = 0;
        for (int i = 0; i < patch.Count; i++)
            for (int c = 0; c < 3; c++) {
                // Each inner edge is met once from each side, so the mean counts it twice, the
                // same as the outline edges it is compared with.
                edgeSum += (edit.world[edit.CanonCorner(patch[i], c)] - edit.world[edit.CanonCorner(patch[i], (c + 1) % 3)]).magnitude;
                edgeCount++;
            }
        lastMeshEdge = edgeCount > 0 ? edgeSum / edgeCount : 0f;

        //    The cell has to be big compared with the faces already here, or the grid would add faces.
        float patchArea = 0f;
        for (int i = 0; i < patch.Count; i++) patchArea += TriCross(edit, patch[i]).magnitude * 0.5f;
        // Each grid cell becomes two triangles, so patchArea / cell² * 2 is the triangle count a
        // full grid would need; for an area of 1, a cell of 0.5 and 8 patch triangles this is 4 *
        // 2 = 8 ≥ 8, so the call stops.
        if (patchArea / (cell * cell) * 2f >= patch.Count) {
            lastTooFine = true; lastAbort = "the Cell is finer than the faces already here - a grid would ADD faces"; return false;
        }
        HashSet<int> patchSet = new HashSet<int>(patch);

        // 3. The patch's outline: directed edges with no twin, walked into one loop.
        Dictionary<long, int> halfEdges = new Dictionary<long, int>();
        for (int i = 0; i < patch.Count; i++) {
            int t = patch[i];
            for (int c = 0; c < 3; c++) {
                int a = edit.CanonCorner(t, c);
                int b = edit.CanonCorner(t, (c + 1) % 3);
                // A directed edge packs both corners into one long, the start in the high 32 bits:
                // a = 5, b = 9 gives 5 · 2³² + 9, which the loop below unpacks again.
                long key = (long)a << 32 | (uint)b;
                // A directed edge met twice means two patch triangles use it in the same
                // direction, so no consistent outline can be walked.
                if (halfEdges.ContainsKey(key)) { lastAbort = "the patch is not a clean surface (an edge used twice the same way)"; return false; }
                // The value is the triangle-corner entry where the edge starts; entryOf later
                // hands it to the band so the band's outline corners reuse the patch's own corner
                // entries.
                halfEdges[key] = edit.triCorner[t * 3 + c];
            }
        }
        Dictionary<int, int> next = new Dictionary<int, int>();
        Dictionary<int, int> entryOf = new Dictionary<int, int>();
        foreach (KeyValuePair<long, int> kv in halfEdges) {
            int a = (int)(kv.Key >> 32);
            int b = (int)(kv.Key & 0xFFFFFFFFL);
            // An edge whose reverse is also in the patch is inner; only edges with no twin lie on
            // the outline.
            if (halfEdges.ContainsKey((long)b << 32 | (uint)a)) continue;
            // Two outline edges leaving one vertex means the outline pinches there, and the
            // single-successor walk below could not follow it.
            if (next.ContainsKey(a)) { lastAbort = "the patch outline touches itself"; return false; }
            next[a] = b;
            entryOf[a] = kv.Value;
        }
        if (next.Count < 3) { lastAbort = "the patch has no outline (a closed piece)"; return false; }
        List<int> outer = new List<int>();
        int start = -1;
        foreach (KeyValuePair<int, int> kv in next) { start = kv.Key; break; }
        int walk = start;
        // The walk is capped at next.Count + 1 steps, so a successor chain that never gets back to
        // start cannot loop for ever.
        for (int i = 0; i <= next.Count; i++) {
            outer.Add(walk);
            walk = next[walk];
            if (walk == start) break;
            if (!next.ContainsKey(walk)) { lastAbort = "the patch outline is broken"; return false; }
        }
        // If the walk closes before it has visited every outline edge, the rest form another loop,
        // which means the patch has a hole.
        if (outer.Count != next.Count) { lastAbort = "the patch has a hole (more than one outline)"; return false; }
        lastOuterPoints = outer.Count;

        // The lookups below read p2 by canonical vertex index and by outline vertex, so every
        // patch corner must have a plane point in it; null means the unroll failed.
        Dictionary<int, Vector2> p2 = DecimatePatchFlattener.Flatten(edit, patch, n, outer);
        if (p2 == null) { lastAbort = "the patch would not unroll (" + DecimatePatchFlattener.lastFail + ") - brush a less curled part"; return false; }

        // 4. Which way the grid lies: an earlier grid, then the mesh's flow, then the stroke's shape.
        List<int[]> lockCells = GridCellsIn(edit, patchSet, p2, cell);
        lastLockedCells = lockCells.Count;
        float turn;
        // The first source that gives an angle wins: an earlier grid, then quad flow strong
        // enough, then a long enough patch, and otherwise the plane is left as the flattener gave
        // it.
        if (lockCells.Count > 0 && LockAngle(lockCells, p2, out turn)) lastDirection = "earlier grid";
        else if (FlowAngle(edit, patchSet, p2, out turn)) lastDirection = "mesh flow";
        else if (ShapeAngle(edit, patch, p2, out turn)) lastDirection = "stroke shape";
        else { turn = 0f; lastDirection = "as unrolled"; }
        lastAngleDegrees = turn * Mathf.Rad2Deg;
        // Turning every point by -turn lays the chosen direction on the x axis; with turn 30°, a
        // point on the 30° line ends up on x.
        float cos = Mathf.Cos(-turn), sin = Mathf.Sin(-turn);
        List<int> keys = new List<int>(p2.Keys);
        for (int i = 0; i < keys.Count; i++) {
            Vector2 q = p2[keys[i]];
            p2[keys[i]] = new Vector2(q.x * cos - q.y * sin, q.x * sin + q.y * cos);
        }

        // The sign of the first triangle's plane area sets the winding every other patch triangle
        // must share; later stages use it to orient the grid, the outline loop and the band.
        float sign = 0f;
        for (int i = 0; i < patch.Count; i++) {
            int t = patch[i];
            float area = Area2(p2[edit.CanonCorner(t, 0)], p2[edit.CanonCorner(t, 1)], p2[edit.CanonCorner(t, 2)]);
            if (i == 0) sign = Mathf.Sign(area);
            // A triangle with the opposite sign, or with zero area, means the unrolled patch
            // overlaps itself, and grid points could not be placed on it uniquely.
            if (area * sign <= 0f) { lastAbort = "the unrolled patch folds"; return false; }
        }

        Vector2[] outerPoly = new Vector2[outer.Count];
        for (int i = 0; i < outer.Count; i++) outerPoly[i] = p2[outer[i]];

        // 5. Lay the grid. An earlier grid keeps its own offset; otherwise the offset with the most whole cells wins.
        float ox = 0f, oy = 0f;
        if (lastDirection == "earlier grid") {
            // LockOffset reads p2 after the rotation, so the earlier grid's corners are measured
            // in the same frame the new grid is laid in.
            LockOffset(lockCells, p2, cell, out ox, out oy);
            float err = 0f; int errCount = 0;
            for (int c = 0; c < lockCells.Count; c++)
                for (int k = 0; k < 4; k++) {
                    Vector2 q = p2[lockCells[c][k]];
                    // The error is each corner's distance to its nearest lattice node, in cells: a
                    // corner at (1.1, 2.95) with cell 1 and offset 0 is off by (0.1, -0.05), about
                    // 0.112.
                    float fx = (q.x - ox) / cell;
                    float fy = (q.y - oy) / cell;
                    fx -= Mathf.Round(fx);
                    fy -= Mathf.Round(fy);
                    err += Mathf.Sqrt(fx * fx + fy * fy);
                    errCount++;
                }
            lastLockError = errCount > 0 ? err / errCount : 0f;
        }
        // Margin keeps grid points at least marginCells from the outline, leaving room for the
        // band's faces.
        float margin = marginCells * cell;
        int cells, i0, j0, W, H;
        bool[] cellIn;
        // An earlier grid keeps its own offset, and offsetSteps of 1 or less tries only the zero
        // offset.
        if (lastDirection == "earlier grid" || offsetSteps <= 1) {
            cells = LayCells(outerPoly, cell, ox, oy, margin, out i0, out j0, out W, out H, out cellIn);
        } else {
            // Starting at -2 lets a lay that returns -1 (grid too big) be recorded, so if every
            // offset returns -1 the call reports that case instead of "no cell fits".
            cells = -2; i0 = 0; j0 = 0; W = 0; H = 0; cellIn = null;
            float bestX = 0f, bestY = 0f;
            for (int sx = 0; sx < offsetSteps; sx++)
                for (int sy = 0; sy < offsetSteps; sy++) {
                    // With offsetSteps 4, each axis tries 0, 0.25, 0.5 and 0.75 of a cell, 16 lays
                    // in all.
                    float tx = cell * sx / offsetSteps;
                    float ty = cell * sy / offsetSteps;
                    int ti0, tj0, tW, tH;
                    bool[] tIn;
                    int tCells = LayCells(outerPoly, cell, tx, ty, margin, out ti0, out tj0, out tW, out tH, out tIn);
                    // A strict comparison keeps the first lay on ties, which favours smaller
                    // offsets.
                    if (tCells > cells) {
                        cells = tCells; i0 = ti0; j0 = tj0; W = tW; H = tH; cellIn = tIn;
                        bestX = tx; bestY = ty;
                    }
                }
            ox = bestX; oy = bestY;
        }
        // -1 from LayCells means the grid's bounding lattice went over its size cap.
        if (cells == -1) { lastAbort = "the Cell is far too small for this stroke"; return false; }
        if (cells <= 0) { lastAbort = "no whole grid cell fits inside the stroke (brush wider or lower Cell)"; lastTooCoarse = true; return false; }
        lastCells = cells;
        float outlineArea = 0f;
        for (int i = 0; i < outerPoly.Length; i++)
            outlineArea += outerPoly[i].x * outerPoly[(i + 1) % outerPoly.Length].y - outerPoly[(i + 1) % outerPoly.Length].x * outerPoly[i].y;
        outlineArea = Mathf.Abs(outlineArea) * 0.5f;
        // The grid share is grid area over outline area; for 6 cells of side 1 inside an outline
        // of area 10 it is 0.6.
        lastGridShare = outlineArea > 0f ? cells * cell * cell / outlineArea : 1f;
        if (cells < minCells) {
            lastTooCoarse = true;
            lastAbort = "only " + cells.ToString() + " whole cell" + (cells == 1 ? "" : "s") + " fit (fewer than " + minCells.ToString() + ")";
            return false;
        }
        // The ccw flag makes the grid loop wind the same way as the patch's triangles, so it runs
        // in step with the outer loop for the band.
        List<int> inner = GridOutline(cellIn, W, H, sign > 0f);
        if (inner == null) { lastAbort = "the grid outline is not one simple loop"; return false; }
        lastInnerPoints = inner.Count;

        // 6. Every grid point a cell uses, placed on the surface by the triangle it falls in.
        Dictionary<int, int> nodeIndex = new Dictionary<int, int>();
        List<int> newCorners = new List<int>();
        List<float> newWeights = new List<float>();
        // The locator buckets triangles at the Cell's size, so each grid point needs to search
        // only one bucket.
        TriLocator locator = new TriLocator(edit, patch, p2, cell);
        // New points are numbered after the mesh's current vertices, in the order they are placed
        // here.
        int baseVert = edit.verts.Length;
        for (int gi = 0; gi < W; gi++)
            for (int gj = 0; gj < H; gj++) {
                // A node is needed when any of the up to four cells around it is kept: node (gi,
                // gj) is the lower-left corner of cell (gi, gj), the lower-right of (gi-1, gj),
                // the upper-left of (gi, gj-1) and the upper-right of (gi-1, gj-1).
                bool used = (gi < W - 1 && gj < H - 1 && cellIn[gi * H + gj])
                    || (gi > 0 && gj < H - 1 && cellIn[(gi - 1) * H + gj])
                    || (gi < W - 1 && gj > 0 && cellIn[gi * H + gj - 1])
                    || (gi > 0 && gj > 0 && cellIn[(gi - 1) * H + gj - 1]);
                if (!used) continue;
                // Node (gi, gj) sits at lattice position (gi + i0, gj + j0) scaled by the cell and
                // shifted by the offset, the same formula LayCells used to test it.
                Vector2 q = new Vector2((gi + i0) * cell + ox, (gj + j0) * cell + oy);
                int tri; float wa, wb, wc;
                if (!locator.Find(q, out tri, out wa, out wb, out wc)) { lastAbort = "a grid point fell outside the surface"; return false; }
                // Each new point takes three entries in newCorners, so Count / 3 is its index
                // among the new points; the third point placed gets baseVert + 2.
                nodeIndex[gi * H + gj] = baseVert + newCorners.Count / 3;
                // Each new point is stored as the three corner entries of the triangle it fell in,
                // with its barycentric weights in the same order.
                newCorners.Add(edit.triCorner[tri * 3]);
                newCorners.Add(edit.triCorner[tri * 3 + 1]);
                newCorners.Add(edit.triCorner[tri * 3 + 2]);
                newWeights.Add(wa);
                newWeights.Add(wb);
                newWeights.Add(wc);
            }

        List<Vector2> innerPoly = new List<Vector2>(inner.Count);
        for (int i = 0; i < inner.Count; i++) {
            int node = inner[i];
            // Node ids are gi * H + gj, so dividing by H gives the column and the remainder gives
            // the row.
            innerPoly.Add(new Vector2((node / H + i0) * cell + ox, (node % H + j0) * cell + oy));
        }
        Vector2[] innerArr = innerPoly.ToArray();
        float widest = 0f;
        // The widest gap is measured from each outline point to the grid loop, so long spokes from
        // a far outline corner are caught.
        for (int i = 0; i < outerPoly.Length; i++) widest = Mathf.Max(widest, DistToPoly(innerArr, outerPoly[i]));
        lastBandCells = widest / cell;
        if (lastBandCells > maxBandCells) {
            lastTooCoarse = true;
            lastAbort = "the grid would be " + cells.ToString() + " cell" + (cells == 1 ? "" : "s") + " with a band " + lastBandCells.ToString("F1") + " cells wide round it (long spokes)";
            return false;
        }

        // 7. The band between the outline and the grid: quads where they fit, else triangles.
        List<int> bandTris = new List<int>();
        List<int> bandQuads = new List<int>();
        // The quad band is tried first. If it fails, both lists are emptied so no half-built quads
        // leak into the triangle band.
        if (!QuadZip(outer, outerPoly, inner, innerPoly, sign, bandQuads, bandTris)) {
            bandQuads.Clear();
            bandTris.Clear();
            lastBandFallback = true;
            if (!Zip(outer, outerPoly, inner, innerPoly, sign, bandTris)) { lastAbort = "the band between the old outline and the grid would fold"; return false; }
        }
        lastBandQuads = bandQuads.Count / 4;
        // Each cell is two triangles and each quad is two, which is four ids over two; with 10
        // cells, 16 quad ids and 18 triangle ids the count is 20 + 8 + 6 = 34, and it must be
        // below patch.Count.
        if (cells * 2 + bandTris.Count / 3 + bandQuads.Count / 2 >= patch.Count) {
            lastTooFine = true;
            lastAbort = "the rebuilt patch would not have fewer faces (Cell too fine for this spot)";
            return false;
        }

        // 8. Commit.
        edit.AppendWeighted(newCorners, newWeights, 3);
        lastNewPoints = newCorners.Count / 3;
        List<int> gridTris = new List<int>();
        // Only cells kept by LayCells become faces; their corners were all given indices above
        // because a kept cell marks its four nodes as used.
        for (int ci = 0; ci + 1 < W; ci++)
            for (int cj = 0; cj + 1 < H; cj++) {
                if (!cellIn[ci * H + cj]) continue;
                int a = nodeIndex[ci * H + cj];
                int b = nodeIndex[(ci + 1) * H + cj];
                int c = nodeIndex[(ci + 1) * H + cj + 1];
                int d = nodeIndex[ci * H + cj + 1];
                // Swapping b and d reverses both triangles, so the cell's faces match the patch's
                // winding when the plane's sign is negative.
                if (sign < 0f) { int swap = b; b = d; d = swap; }
                gridTris.Add(a); gridTris.Add(b); gridTris.Add(c);
                gridTris.Add(a); gridTris.Add(c); gridTris.Add(d);
            }
        List<int> triBand = new List<int>(bandTris.Count);
        // Band ids are either outline vertices or encoded grid nodes, and BandEntry turns both
        // into the indices AddTriangles is given.
        for (int i = 0; i < bandTris.Count; i++) triBand.Add(BandEntry(bandTris[i], entryOf, nodeIndex));
        List<int> quadBand = new List<int>(bandQuads.Count / 4 * 6);
        // Each band quad is split along its a-c diagonal into two triangles.
        for (int i = 0; i + 3 < bandQuads.Count; i += 4) {
            int a = BandEntry(bandQuads[i], entryOf, nodeIndex);
            int b = BandEntry(bandQuads[i + 1], entryOf, nodeIndex);
            int c = BandEntry(bandQuads[i + 2], entryOf, nodeIndex);
            int d = BandEntry(bandQuads[i + 3], entryOf, nodeIndex);
            quadBand.Add(a); quadBand.Add(b); quadBand.Add(c);
            quadBand.Add(a); quadBand.Add(c); quadBand.Add(d);
        }
        // The old triangles are removed before the new ones go in; from here on nothing returns
        // false.
        edit.KillTriangles(patch);
        edit.AddTriangles(gridTris, bestSub, true);
        edit.AddTriangles(quadBand, bestSub, true);
        // The triangles added by the next call are given numbers from firstRelaxed up to the new
        // triCount, so the loop below marks exactly the triangle band in relaxedPairing.
        int firstRelaxed = edit.triCount;
        edit.AddTriangles(triBand, bestSub, false);
        for (int t = firstRelaxed; t < edit.triCount; t++) edit.relaxedPairing.Add(t);
        lastBandTris = triBand.Count / 3;
        return true;
    }

    /// <summary>
    /// Returns the cross product of two edges from corner 0: its length is twice the triangle's
    /// area, and its direction follows the corner order.
    /// </summary>
    static Vector3 TriCross(DecimateMeshEdit edit, int t) {
        Vector3 a = edit.world[edit.CanonCorner(t, 0)];
        Vector3 b = edit.world[edit.CanonCorner(t, 1)];
        Vector3 c = edit.world[edit.CanonCorner(t, 2)];
        return Vector3.Cross(b - a, c - a);
    }

    /// <summary>
    /// Twice the signed area of a, b, c: positive when they turn counter-clockwise, zero when they
    /// are collinear.
    /// </summary>
    static float Area2(Vector2 a, Vector2 b, Vector2 c) {
        return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
    }

    /// <summary>The largest edge-connected piece of the set.</summary>
    static List<int> BiggestPiece(DecimateMeshEdit edit, List<int> set) {
        // Edges are keyed with the smaller corner first, so both triangles sharing an edge land in
        // the same list whatever their windings.
        Dictionary<long, List<int>> byEdge = new Dictionary<long, List<int>>();
        for (int i = 0; i < set.Count; i++) {
            int t = set[i];
            for (int c = 0; c < 3; c++) {
                int a = edit.CanonCorner(t, c);
                int b = edit.CanonCorner(t, (c + 1) % 3);
                long key = a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a;
                List<int> list;
                if (!byEdge.TryGetValue(key, out list)) { list = new List<int>(2); byEdge[key] = list; }
                list.Add(t);
            }
        }
        HashSet<int> seen = new HashSet<int>();
        List<int> best = new List<int>();
        Queue<int> queue = new Queue<int>();
        for (int i = 0; i < set.Count; i++) {
            if (seen.Contains(set[i])) continue;
            List<int> piece = new List<int>();
            queue.Enqueue(set[i]);
            seen.Add(set[i]);
            while (queue.Count > 0) {
                int t = queue.Dequeue();
                piece.Add(t);
                for (int c = 0; c < 3; c++) {
                    int a = edit.CanonCorner(t, c);
                    int b = edit.CanonCorner(t, (c + 1) % 3);
                    long key = a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a;
                    // Every edge of a set triangle was put into byEdge above, so this lookup
                    // always finds a list.
                    List<int> list = byEdge[key];
                    for (int k = 0; k < list.Count; k++)
                        if (seen.Add(list[k])) queue.Enqueue(list[k]);
                }
            }
            // On a tie the piece found first stays.
            if (piece.Count > best.Count) best = piece;
        }
        return best;
    }

    /// <summary>The direction the patch's quad edges agree on, averaged with a fourfold symmetry.</summary>
    static bool FlowAngle(DecimateMeshEdit edit, HashSet<int> patchSet, Dictionary<int, Vector2> p2, out float angle) {
        // Edge directions are measured four times over, so edges at 0°, 90°, 180° and 270° all map
        // to 0 and a quad's two directions reinforce instead of cancelling.
        angle = 0f;
        float sumCos = 0f, sumSin = 0f, sumLen = 0f;
        HashSet<int> faces = new HashSet<int>();
        foreach (int t in patchSet) {
            int face = edit.triFace[t];
            // A face can own several patch triangles, so each face id is counted once; a negative
            // id is skipped.
            if (face < 0 || !faces.Add(face)) continue;
            int[] ring = DecimateQuadFlowShaver.FaceRing(edit, face);
            if (ring == null) continue;
            for (int i = 0; i < 4; i++) {
                Vector2 a, b;
                // A quad whose corners are not all in the plane is only partly counted; the edges
                // it can still measure are used.
                if (!p2.TryGetValue(ring[i], out a) || !p2.TryGetValue(ring[(i + 1) & 3], out b)) continue;
                Vector2 e = b - a;
                float len = e.magnitude;
                if (len < 1e-12f) continue;
                // Each edge votes with its length, so long edges steer the direction more.
                float ang4 = 4f * Mathf.Atan2(e.y, e.x);
                sumCos += Mathf.Cos(ang4) * len;
                sumSin += Mathf.Sin(ang4) * len;
                sumLen += len;
            }
        }
        if (sumLen <= 0f) return false;
        // Strength is the length of the summed vector over the total length: 1 when every edge
        // lies on one square lattice, and 0 when edges at 0° and 45° balance, since these map to
        // 0° and 180°.
        lastFlowStrength = Mathf.Sqrt(sumCos * sumCos + sumSin * sumSin) / sumLen;
        if (lastFlowStrength < flowStrengthMin) return false;
        // Dividing by four maps the mean back into (-45°, 45°], the one grid angle that stands for
        // all four directions.
        angle = Mathf.Atan2(sumSin, sumCos) / 4f;
        return true;
    }

    /// <summary>Marks the whole cells that fit inside the outline with the margin. Returns their count, or -1 when the
    /// grid would be far too big.</summary>
    static int LayCells(Vector2[] poly, float cell, float ox, float oy, float margin, out int i0, out int j0, out int W, out int H, out bool[] cellIn) {
        // The lattice spans the outline's bounding box, rounded out to whole cells from the
        // offset.
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (int i = 0; i < poly.Length; i++) {
            minX = Mathf.Min(minX, poly[i].x);
            maxX = Mathf.Max(maxX, poly[i].x);
            minY = Mathf.Min(minY, poly[i].y);
            maxY = Mathf.Max(maxY, poly[i].y);
        }
        // With minX 0.3, maxX 2.1, cell 1 and offset 0, i0 is 0 and i1 is 3, giving W = 4 nodes
        // and three cell columns.
        i0 = Mathf.FloorToInt((minX - ox) / cell);
        int i1 = Mathf.CeilToInt((maxX - ox) / cell);
        j0 = Mathf.FloorToInt((minY - oy) / cell);
        int j1 = Mathf.CeilToInt((maxY - oy) / cell);
        W = i1 - i0 + 1;
        H = j1 - j0 + 1;
        cellIn = null;
        // Over 400000 lattice nodes the lay is refused, which bounds the point tests below.
        if ((long)W * (long)H > 400000L) return -1;
        bool[] pointIn = new bool[W * H];
        for (int i = 0; i < W; i++)
            for (int j = 0; j < H; j++) {
                Vector2 p = new Vector2((i + i0) * cell + ox, (j + j0) * cell + oy);
                // A node counts only when it is inside the outline and at least the margin from
                // it.
                pointIn[i * H + j] = InsidePoly(poly, p) && DistToPoly(poly, p) >= margin;
            }
        cellIn = new bool[W * H];
        // Cells use the same i * H + j index as their lower-left node, so the last column and the
        // last row of cellIn stay false.
        for (int i = 0; i + 1 < W; i++)
            for (int j = 0; j + 1 < H; j++)
                cellIn[i * H + j] = pointIn[i * H + j] && pointIn[(i + 1) * H + j] && pointIn[(i + 1) * H + j + 1] && pointIn[i * H + j + 1];
        // CleanCells reshapes the kept cells so GridOutline can walk them as one loop; the count
        // is taken after it.
        CleanCells(cellIn, W, H);
        int cells = 0;
        for (int i = 0; i < cellIn.Length; i++) if (cellIn[i]) cells++;
        return cells;
    }

    /// <summary>The patch's quads whose sides are about one Cell long and which are square enough to be an earlier grid.</summary>
    static List<int[]> GridCellsIn(DecimateMeshEdit edit, HashSet<int> patchSet, Dictionary<int, Vector2> p2, float cell) {
        // The found rings are quads of the patch laid at this Cell, and they set both the grid's
        // angle and its offset.
        List<int[]> found = new List<int[]>();
        HashSet<int> faces = new HashSet<int>();
        // With gridLockSideShare 0.25 and cell 1, every side must be between 0.75 and 1.25 in the
        // plane.
        float minSide = cell * (1f - gridLockSideShare);
        float maxSide = cell * (1f + gridLockSideShare);
        foreach (int t in patchSet) {
            int face = edit.triFace[t];
            if (face < 0 || !faces.Add(face)) continue;
            int[] ring = DecimateQuadFlowShaver.FaceRing(edit, face);
            if (ring == null) continue;
            bool ok = true;
            for (int i = 0; i < 4 && ok; i++) {
                Vector2 a, b;
                if (!p2.TryGetValue(ring[i], out a) || !p2.TryGetValue(ring[(i + 1) & 3], out b)) { ok = false; break; }
                float side = (b - a).magnitude;
                if (side < minSide || side > maxSide) ok = false;
            }
            // Squareness is measured on the world-space corners, while the side lengths are
            // measured in the plane.
            if (ok && !(DecimateQuadPairer.Squareness(edit.world[ring[0]], edit.world[ring[1]], edit.world[ring[2]], edit.world[ring[3]]) < gridLockSquareness))
                found.Add(ring);
        }
        return found;
    }

    /// <summary>
    /// Same fourfold averaging as FlowAngle, but every edge votes equally; false only when the
    /// votes cancel.
    /// </summary>
    static bool LockAngle(List<int[]> cells, Dictionary<int, Vector2> p2, out float angle) {
        angle = 0f;
        float sumCos = 0f, sumSin = 0f;
        for (int c = 0; c < cells.Count; c++)
            for (int i = 0; i < 4; i++) {
                Vector2 e = p2[cells[c][(i + 1) & 3]] - p2[cells[c][i]];
                float ang4 = 4f * Mathf.Atan2(e.y, e.x);
                sumCos += Mathf.Cos(ang4);
                sumSin += Mathf.Sin(ang4);
            }
        if (sumCos * sumCos + sumSin * sumSin < 1e-12f) return false;
        angle = Mathf.Atan2(sumSin, sumCos) / 4f;
        return true;
    }

    /// <summary>The offset that puts the earlier grid's corners closest to whole cells, as a circular mean per axis.</summary>
    static void LockOffset(List<int[]> cells, Dictionary<int, Vector2> p2, float cell, out float ox, out float oy) {
        // Each corner's position is treated as an angle on a circle one cell around, so corners on
        // either side of a lattice line average together instead of splitting.
        float cosX = 0f, sinX = 0f, cosY = 0f, sinY = 0f;
        float tau = 2f * Mathf.PI;
        for (int c = 0; c < cells.Count; c++)
            for (int i = 0; i < 4; i++) {
                Vector2 p = p2[cells[c][i]];
                float ax = p.x / cell * tau;
                float ay = p.y / cell * tau;
                cosX += Mathf.Cos(ax);
                sinX += Mathf.Sin(ax);
                cosY += Mathf.Cos(ay);
                sinY += Mathf.Sin(ay);
            }
        // With cell 1, corners at x = 0.95 and 0.05 give angles just under and just over a full
        // turn, so ox comes out near 0, not 0.5.
        ox = Mathf.Atan2(sinX, cosX) / tau * cell;
        oy = Mathf.Atan2(sinY, cosY) / tau * cell;
    }

    /// <summary>The long axis of the patch's area, when it is elongated enough.</summary>
    static bool ShapeAngle(DecimateMeshEdit edit, List<int> patch, Dictionary<int, Vector2> p2, out float angle) {
        // Builds the area-weighted spread of the triangle centroids; its major axis is the patch's
        // long direction.
        angle = 0f;
        double total = 0d, cx = 0d, cy = 0d;
        Vector2[] centroid = new Vector2[patch.Count];
        double[] weight = new double[patch.Count];
        for (int i = 0; i < patch.Count; i++) {
            int t = patch[i];
            Vector2 a = p2[edit.CanonCorner(t, 0)];
            Vector2 b = p2[edit.CanonCorner(t, 1)];
            Vector2 c = p2[edit.CanonCorner(t, 2)];
            centroid[i] = new Vector2((a.x + b.x + c.x) / 3f, (a.y + b.y + c.y) / 3f);
            // Weights are plane areas, so a patch of many small triangles on one side does not
            // outweigh a few large ones.
            weight[i] = Mathf.Abs(Area2(a, b, c));
            total += weight[i];
            cx += centroid[i].x * weight[i];
            cy += centroid[i].y * weight[i];
        }
        if (total <= 0d) return false;
        cx /= total;
        cy /= total;
        double sxx = 0d, syy = 0d, sxy = 0d;
        for (int i = 0; i < patch.Count; i++) {
            double dx = centroid[i].x - cx;
            double dy = centroid[i].y - cy;
            sxx += dx * dx * weight[i];
            syy += dy * dy * weight[i];
            sxy += dx * dy * weight[i];
        }
        double trace = sxx + syy;
        double det = sxx * syy - sxy * sxy;
        // These are the two eigenvalues of the 2×2 covariance, the spread along the long and the
        // short axis; the square root is clamped at zero against rounding.
        double root = System.Math.Sqrt(System.Math.Max(0d, trace * trace * 0.25 - det));
        double major = trace * 0.5 + root;
        double minor = trace * 0.5 - root;
        // The eigenvalues are squared spreads, so a 1.6 ratio of lengths means major ≥ 2.56 ×
        // minor; a footprint twice as long as wide gives 4 and passes.
        if (major <= 1e-30 || major < strokeElongation * strokeElongation * System.Math.Max(minor, 1e-30)) return false;
        // Half the angle of (2sxy, sxx - syy) is the major axis's direction.
        angle = (float)(0.5 * System.Math.Atan2(2d * sxy, sxx - syy));
        return true;
    }

    /// <summary>
    /// Even-odd ray test: each outline edge crossing the horizontal ray to the right of p toggles
    /// the result.
    /// </summary>
    static bool InsidePoly(Vector2[] poly, Vector2 p) {
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            if ((poly[i].y > p.y) != (poly[j].y > p.y) && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                inside = !inside;
        return inside;
    }

    /// <summary>
    /// Distance from p to the nearest point on any outline segment, each segment's parameter
    /// clamped to its ends.
    /// </summary>
    static float DistToPoly(Vector2[] poly, Vector2 p) {
        float best = float.MaxValue;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++) {
            Vector2 a = poly[j];
            Vector2 e = poly[i] - a;
            float f = Mathf.Clamp01(Vector2.Dot(p - a, e) / Mathf.Max(1e-20f, e.sqrMagnitude));
            best = Mathf.Min(best, (a + e * f - p).magnitude);
        }
        return best;
    }

    /// <summary>Leaves one simple piece of cells: no two cells meeting only at a corner, only the biggest connected
    /// piece, and no holes.</summary>
    static void CleanCells(bool[] cellIn, int W, int H) {
        // The first stage breaks cells that meet only at a corner, since such a pinch would give
        // GridOutline two edges leaving one node.
        for (int pass = 0; pass < 64; pass++) {
            bool changed = false;
            for (int i = 1; i < W - 1; i++)
                for (int j = 1; j < H - 1; j++) {
                    bool lowLeft = cellIn[(i - 1) * H + j - 1];
                    bool lowRight = cellIn[i * H + j - 1];
                    bool upLeft = cellIn[(i - 1) * H + j];
                    bool upRight = cellIn[i * H + j];
                    // Two kept cells on one diagonal of a 2×2 block, with the other two empty,
                    // form a corner-only touch.
                    if ((lowLeft && upRight && !lowRight && !upLeft) || (lowRight && upLeft && !lowLeft && !upRight)) {
                        bool diag = lowLeft && upRight;
                        int ai = diag ? i - 1 : i, aj = j - 1;
                        int bi = diag ? i : i - 1, bj = j;
                        // The cell with fewer edge neighbours is dropped, losing the least; on a
                        // tie the lower one of the pair goes.
                        int drop = Neighbours(cellIn, W, H, ai, aj) <= Neighbours(cellIn, W, H, bi, bj) ? ai * H + aj : bi * H + bj;
                        cellIn[drop] = false;
                        changed = true;
                    }
                }
            if (!changed) break;
        }

        // The second stage labels 4-connected pieces breadth-first and keeps only the largest.
        int[] label = new int[cellIn.Length];
        for (int i = 0; i < label.Length; i++) label[i] = -1;
        int bestLabel = -1, bestSize = 0, labels = 0;
        Queue<int> queue = new Queue<int>();
        for (int s = 0; s < cellIn.Length; s++) {
            if (!cellIn[s] || label[s] >= 0) continue;
            int size = 0;
            queue.Enqueue(s);
            label[s] = labels;
            while (queue.Count > 0) {
                int c = queue.Dequeue();
                size++;
                int ci = c / H, cj = c % H;
                // Cells run from 0 to W-2 and 0 to H-2, so the upper neighbour bounds use W - 2
                // and H - 2.
                int[] nb = new int[] { ci > 0 ? c - H : -1, ci < W - 2 ? c + H : -1, cj > 0 ? c - 1 : -1, cj < H - 2 ? c + 1 : -1 };
                for (int k = 0; k < 4; k++)
                    if (nb[k] >= 0 && cellIn[nb[k]] && label[nb[k]] < 0) { label[nb[k]] = labels; queue.Enqueue(nb[k]); }
            }
            if (size > bestSize) { bestSize = size; bestLabel = labels; }
            labels++;
        }
        for (int s = 0; s < cellIn.Length; s++)
            if (cellIn[s] && label[s] != bestLabel) cellIn[s] = false;

        // The third stage floods the empty cells reachable from the cell array's rim; empty cells
        // it does not reach are enclosed holes and are filled.
        bool[] outside = new bool[cellIn.Length];
        for (int i = 0; i < W - 1; i++)
            for (int j = 0; j < H - 1; j++)
                if ((i == 0 || j == 0 || i == W - 2 || j == H - 2) && !cellIn[i * H + j] && !outside[i * H + j]) {
                    outside[i * H + j] = true;
                    queue.Enqueue(i * H + j);
                }
        while (queue.Count > 0) {
            int c = queue.Dequeue();
            int ci = c / H, cj = c % H;
            int[] nb = new int[] { ci > 0 ? c - H : -1, ci < W - 2 ? c + H : -1, cj > 0 ? c - 1 : -1, cj < H - 2 ? c + 1 : -1 };
            for (int k = 0; k < 4; k++)
                if (nb[k] >= 0 && !cellIn[nb[k]] && !outside[nb[k]]) { outside[nb[k]] = true; queue.Enqueue(nb[k]); }
        }
        for (int i = 0; i < W - 1; i++)
            for (int j = 0; j < H - 1; j++)
                if (!cellIn[i * H + j] && !outside[i * H + j]) cellIn[i * H + j] = true;
    }

    static int CountCells(bool[] cellIn) {
        int count = 0;
        for (int i = 0; i < cellIn.Length; i++) if (cellIn[i]) count++;
        return count;
    }

    /// <summary>
    /// Counts edge-sharing kept cells, with the same W - 2 and H - 2 bounds as the cell array.
    /// </summary>
    static int Neighbours(bool[] cellIn, int W, int H, int i, int j) {
        int count = 0;
        if (i > 0 && cellIn[(i - 1) * H + j]) count++;
        if (i < W - 2 && cellIn[(i + 1) * H + j]) count++;
        if (j > 0 && cellIn[i * H + j - 1]) count++;
        if (j < H - 2 && cellIn[i * H + j + 1]) count++;
        return count;
    }

    /// <summary>The outline of the cells as one loop of grid nodes, or null when it is not one simple loop.</summary>
    static List<int> GridOutline(bool[] cellIn, int W, int H, bool ccw) {
        // Each kept cell adds its four directed edges; edges shared by two cells appear in both
        // directions and are dropped, leaving the outline.
        Dictionary<long, bool> edges = new Dictionary<long, bool>();
        for (int i = 0; i + 1 < W; i++)
            for (int j = 0; j + 1 < H; j++) {
                if (!cellIn[i * H + j]) continue;
                int a = i * H + j;
                int b = (i + 1) * H + j;
                int c = (i + 1) * H + j + 1;
                int d = i * H + j + 1;
                // Reversing the corner order flips every edge, so the loop runs clockwise in the
                // plane when ccw is false.
                int[] ring = ccw ? new int[] { a, b, c, d } : new int[] { a, d, c, b };
                for (int k = 0; k < 4; k++) edges[(long)ring[k] << 32 | (uint)ring[(k + 1) & 3]] = true;
            }
        Dictionary<int, int> next = new Dictionary<int, int>();
        foreach (KeyValuePair<long, bool> kv in edges) {
            int tail = (int)(kv.Key >> 32);
            int head = (int)(kv.Key & 0xFFFFFFFFL);
            if (edges.ContainsKey((long)head << 32 | (uint)tail)) continue;
            // Two outline edges leaving one node means the outline pinches there, so it is not one
            // simple loop.
            if (next.ContainsKey(tail)) return null;
            next[tail] = head;
        }
        if (next.Count < 4) return null;
        List<int> loop = new List<int>();
        int start = -1;
        foreach (KeyValuePair<int, int> kv in next) { start = kv.Key; break; }
        int at = start;
        for (int i = 0; i <= next.Count; i++) {
            loop.Add(at);
            // A node with no successor means the chain breaks.
            if (!next.TryGetValue(at, out at)) return null;
            if (at == start) break;
        }
        // Stopping short of every outline edge means a second loop exists.
        if (loop.Count != next.Count) return null;
        return loop;
    }

    /// <summary>An outline vertex maps to its triangle-corner entry; a grid node (stored as -(node + 1)) to its new point.</summary>
    static int BandEntry(int v, Dictionary<int, int> entryOf, Dictionary<int, int> nodeIndex) {
        // Grid nodes are stored as -(node + 1), so node 0 becomes -1 and never clashes with an
        // outline vertex at 0 or above; an outline vertex with no entry is passed through
        // unchanged.
        if (v >= 0) return entryOf.ContainsKey(v) ? entryOf[v] : v;
        return nodeIndex[-v - 1];
    }

    /// <summary>Joins the outline to the grid's loop with the cheapest path of triangles and quads round the ring, and
    /// checks that the band covers exactly the area between them.</summary>
    static bool QuadZip(List<int> outer, Vector2[] o2, List<int> inner, List<Vector2> i2, float sgn, List<int> quads, List<int> tris) {
        // A shortest-path search over steps along both loops: state (a, b) means a outline edges
        // and b grid edges are already covered, and the goal is (no, ni).
        int no = outer.Count;
        int ni = inner.Count;
        float[] cum = new float[ni + 1];
        // cum[i] is the grid loop's arc length up to point i, with cum[ni] the whole perimeter.
        for (int i = 0; i < ni; i++) cum[i + 1] = cum[i] + (i2[(i + 1) % ni] - i2[i]).magnitude;
        float perim = cum[ni];
        if (perim <= 0f) return false;

        float[] proj = new float[no];
        // Each outline point is projected to its nearest spot on the grid loop, recorded as arc
        // length, so the two walks can be kept level.
        for (int w = 0; w < no; w++) {
            float best = float.MaxValue;
            float along = 0f;
            for (int z = 0; z < ni; z++) {
                Vector2 a = i2[z];
                Vector2 e = i2[(z + 1) % ni] - a;
                float f = Mathf.Clamp01(Vector2.Dot(o2[w] - a, e) / Mathf.Max(1e-20f, e.sqrMagnitude));
                float d2 = (a + e * f - o2[w]).sqrMagnitude;
                if (d2 < best) { best = d2; along = cum[z] + f * (cum[z + 1] - cum[z]); }
            }
            proj[w] = along;
        }
        int first = 0;
        float nearest = float.MaxValue;
        // The walk starts at the outline point whose projection is nearest the grid loop's start,
        // measured either way round.
        for (int w = 0; w < no; w++) {
            float d = Mathf.Min(proj[w], perim - proj[w]);
            if (d < nearest) { nearest = d; first = w; }
        }
        float[] po = new float[no + 1];
        float run = 0f;
        // Projections are made non-decreasing: a value more than half a perimeter behind the
        // running maximum is treated as wrapped; with perimeter 10, a run of 8 and p = 0.5, p
        // becomes 10.5 and is clamped to 10.
        for (int s = 1; s < no; s++) {
            float p = proj[(first + s) % no];
            if (p < run - perim * 0.5f) p += perim;
            run = Mathf.Max(run, Mathf.Min(p, perim));
            po[s] = run;
        }
        po[no] = perim;

        int stride = ni + 1;
        // Costs are filled in increasing a and b, and every move only raises them, so each state
        // is final before it is read.
        float[] cost = new float[(no + 1) * stride];
        byte[] move = new byte[(no + 1) * stride];
        for (int i = 0; i < cost.Length; i++) cost[i] = float.MaxValue;
        cost[0] = 0f;
        Vector2[] q = new Vector2[4];
        for (int a = 0; a <= no; a++)
            for (int b = 0; b <= ni; b++) {
                float here = cost[a * stride + b];
                if (here == float.MaxValue) continue;
                int oa = (first + a) % no;
                int ib = b % ni;
                // Move 1 is a triangle of two outline points and one grid point, allowed only when
                // it winds with the patch.
                if (a + 1 <= no && Area2(o2[oa], o2[(oa + 1) % no], i2[ib]) * sgn > 0f)
                    Relax(cost, move, (a + 1) * stride + b, here + 1f + Drift(po, cum, a + 1, b, perim), 1);
                // Move 2 is a triangle of one outline point and two grid points, listed in the
                // band's winding.
                if (b + 1 <= ni && Area2(o2[oa], i2[(ib + 1) % ni], i2[ib]) * sgn > 0f)
                    Relax(cost, move, a * stride + b + 1, here + 1f + Drift(po, cum, a, b + 1, perim), 2);
                // Move 3 is a quad of three outline points and one grid point.
                if (a + 2 <= no) {
                    q[0] = o2[oa]; q[1] = o2[(oa + 1) % no]; q[2] = o2[(oa + 2) % no]; q[3] = i2[ib];
                    // Quads cost at most 0.2 against a triangle's 1, so the search prefers quads
                    // wherever a valid one exists.
                    if (QuadOk(q, sgn) > 0f)
                        Relax(cost, move, (a + 2) * stride + b, here + (1f - Sq(q)) * 0.2f + Drift(po, cum, a + 2, b, perim), 3);
                }
                // Move 4 is a quad of one outline point and three grid points.
                if (b + 2 <= ni) {
                    q[0] = o2[oa]; q[1] = i2[(ib + 2) % ni]; q[2] = i2[(ib + 1) % ni]; q[3] = i2[ib];
                    if (QuadOk(q, sgn) > 0f)
                        Relax(cost, move, a * stride + b + 2, here + (1f - Sq(q)) * 0.2f + Drift(po, cum, a, b + 2, perim), 4);
                }
                // Move 5 is the quad of two outline points and two grid points, the regular band
                // step.
                if (a + 1 <= no && b + 1 <= ni) {
                    q[0] = o2[oa]; q[1] = o2[(oa + 1) % no]; q[2] = i2[(ib + 1) % ni]; q[3] = i2[ib];
                    if (QuadOk(q, sgn) > 0f)
                        Relax(cost, move, (a + 1) * stride + b + 1, here + (1f - Sq(q)) * 0.2f + Drift(po, cum, a + 1, b + 1, perim), 5);
                }
            }
        // An unreachable goal means no chain of valid faces closes the ring.
        if (cost[no * stride + ni] == float.MaxValue) { lastBandWhy = "no path round the ring"; return false; }

        List<byte> path = new List<byte>();
        int pa = no, pb = ni;
        // The moves are read back from the goal; each undoes the steps it took, and the list is
        // reversed into walking order.
        while (pa > 0 || pb > 0) {
            byte m = move[pa * stride + pb];
            path.Add(m);
            if (m == 1) pa--;
            else if (m == 2) pb--;
            else if (m == 3) pa -= 2;
            else if (m == 4) pb -= 2;
            else { pa--; pb--; }
            if (pa < 0 || pb < 0) { lastBandWhy = "bad path"; return false; }
        }
        path.Reverse();

        // The ring's area is the gap between the two loops, which the band must fill exactly.
        float ringArea = Mathf.Abs(PolyArea(o2)) - Mathf.Abs(PolyArea(i2));
        float bandArea = 0f;
        int so = 0, si = 0;
        for (int k = 0; k < path.Count; k++) {
            int oi = (first + so) % no;
            int ii = si % ni;
            byte m = path[k];
            int[] ids;
            Vector2[] pts;
            if (m == 1) {
                // Grid nodes are encoded as -(node + 1) here and decoded later by BandEntry.
                ids = new int[] { outer[oi], outer[(oi + 1) % no], -(inner[ii] + 1) };
                pts = new Vector2[] { o2[oi], o2[(oi + 1) % no], i2[ii] };
                so++;
            } else if (m == 2) {
                ids = new int[] { outer[oi], -(inner[(ii + 1) % ni] + 1), -(inner[ii] + 1) };
                pts = new Vector2[] { o2[oi], i2[(ii + 1) % ni], i2[ii] };
                si++;
            } else if (m == 3) {
                ids = new int[] { outer[oi], outer[(oi + 1) % no], outer[(oi + 2) % no], -(inner[ii] + 1) };
                pts = new Vector2[] { o2[oi], o2[(oi + 1) % no], o2[(oi + 2) % no], i2[ii] };
                so += 2;
            } else if (m == 4) {
                ids = new int[] { outer[oi], -(inner[(ii + 2) % ni] + 1), -(inner[(ii + 1) % ni] + 1), -(inner[ii] + 1) };
                pts = new Vector2[] { o2[oi], i2[(ii + 2) % ni], i2[(ii + 1) % ni], i2[ii] };
                si += 2;
            } else {
                ids = new int[] { outer[oi], outer[(oi + 1) % no], -(inner[(ii + 1) % ni] + 1), -(inner[ii] + 1) };
                pts = new Vector2[] { o2[oi], o2[(oi + 1) % no], i2[(ii + 1) % ni], i2[ii] };
                so++;
                si++;
            }
            if (ids.Length == 3) {
                for (int c = 0; c < 3; c++) tris.Add(ids[c]);
                bandArea += Area2(pts[0], pts[1], pts[2]) * sgn * 0.5f;
            } else {
                for (int c = 0; c < 4; c++) quads.Add(ids[c]);
                bandArea += QuadOk(pts, sgn);
            }
        }
        // Every face was checked only on its own, so matching the ring area within 0.1% catches
        // bands that overlap or leave gaps.
        bool ok = Mathf.Abs(bandArea - ringArea) <= ringArea * 0.001f + 1e-9f;
        if (!ok) lastBandWhy = "area " + bandArea.ToString() + " vs ring " + ringArea.ToString();
        return ok;
    }

    /// <summary>
    /// Keeps the cheaper way into a state and the move that reached it.
    /// </summary>
    static void Relax(float[] cost, byte[] move, int at, float c, byte m) {
        if (c < cost[at]) { cost[at] = c; move[at] = m; }
    }

    /// <summary>Penalty for the two loops' walks drifting apart along the ring.</summary>
    static float Drift(float[] po, float[] cum, int a, int b, float perim) {
        // The penalty grows with the square of the walks' distance apart as a share of the
        // perimeter: 10% apart costs 0.01 × 50 = 0.5.
        float d = Mathf.Abs(po[a] - cum[b]) / perim;
        return d * d * 50f;
    }

    /// <summary>
    /// Lifts the plane quad into 3D at z = 0 so the same squareness measure is used as for mesh
    /// quads.
    /// </summary>
    static float Sq(Vector2[] q) {
        return DecimateQuadPairer.Squareness(new Vector3(q[0].x, q[0].y, 0f), new Vector3(q[1].x, q[1].y, 0f), new Vector3(q[2].x, q[2].y, 0f), new Vector3(q[3].x, q[3].y, 0f));
    }

    /// <summary>The quad's area when it is convex with sane corners, else -1.</summary>
    static float QuadOk(Vector2[] q, float sgn) {
        // Each corner must turn with the band's winding, which also rejects collinear corners.
        for (int i = 0; i < 4; i++) {
            Vector2 prev = q[(i + 3) & 3];
            Vector2 here = q[i];
            Vector2 next = q[(i + 1) & 3];
            if (Area2(prev, here, next) * sgn <= 0f) return -1f;
            float angle = Vector2Angle(prev - here, next - here);
            // Corners sharper than 10 degrees or wider than the pairer's relaxed limit make the
            // quad invalid.
            if (angle < 10f || angle > DecimateQuadPairer.relaxedCornerDegrees) return -1f;
        }
        // The area is the sum of the two triangles on the 0-2 diagonal, positive in the band's
        // winding.
        return (Area2(q[0], q[1], q[2]) + Area2(q[0], q[2], q[3])) * sgn * 0.5f;
    }

    static float Vector2Angle(Vector2 a, Vector2 b) {
        float len = a.magnitude * b.magnitude;
        if (len < 1e-20f) return 0f;
        return Mathf.Acos(Mathf.Clamp(Vector2.Dot(a, b) / len, -1f, 1f)) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Shoelace formula, giving signed area positive for counter-clockwise loops.
    /// </summary>
    static float PolyArea(Vector2[] p) {
        float area = 0f;
        for (int i = 0, j = p.Length - 1; i < p.Length; j = i++) area += p[j].x * p[i].y - p[i].x * p[j].y;
        return area * 0.5f;
    }

    static float PolyArea(List<Vector2> p) {
        float area = 0f;
        for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) area += p[j].x * p[i].y - p[i].x * p[j].y;
        return area * 0.5f;
    }

    /// <summary>Triangle band: the ring is cut open at the closest pair of points and ear-clipped.</summary>
    static bool Zip(List<int> outer, Vector2[] o2, List<int> inner, List<Vector2> i2, float sgn, List<int> band) {
        // The outline is walked forward, and the grid loop backward, into one polygon whose start
        // and end join by a doubled bridge edge.
        int no = outer.Count;
        int ni = inner.Count;
        // Mirroring y when the winding is negative makes positive Area2 the wanted turn, which
        // EarClip, Flip and the final check all assume.
        float flipY = sgn > 0f ? 1f : -1f;
        int oStart = 0, iStart = 0;
        float best = float.MaxValue;
        // The bridge joins the closest outline and grid points, so it is short and unlikely to
        // cross either loop.
        for (int i = 0; i < no; i++)
            for (int j = 0; j < ni; j++) {
                float d2 = (o2[i] - i2[j]).sqrMagnitude;
                if (d2 < best) { best = d2; oStart = i; iStart = j; }
            }
        List<int> ids = new List<int>(no + ni + 2);
        List<Vector2> pts = new List<Vector2>(no + ni + 2);
        // The loop includes the start point again at its end, so no + 1 outline points and ni + 1
        // grid points are added.
        for (int s = 0; s <= no; s++) {
            int o = (oStart + s) % no;
            ids.Add(outer[o]);
            pts.Add(new Vector2(o2[o].x, o2[o].y * flipY));
        }
        for (int s = 0; s <= ni; s++) {
            int k = ((iStart - s) % ni + ni) % ni;
            ids.Add(-(inner[k] + 1));
            pts.Add(new Vector2(i2[k].x, i2[k].y * flipY));
        }
        List<int> tri = new List<int>();
        // Triangles are made on point positions and read back through ids, so the bridge's
        // duplicated points merge into single vertices.
        if (!EarClip(pts, tri)) return false;
        if (doFlip) Flip(pts, ids, tri);
        for (int t = 0; t < tri.Count; t += 3) {
            // Any triangle that is not strictly positive after flipping folds the band, and the
            // whole triangle band is refused.
            if (Area2(pts[tri[t]], pts[tri[t + 1]], pts[tri[t + 2]]) <= 0f) return false;
            band.Add(ids[tri[t]]);
            band.Add(ids[tri[t + 1]]);
            band.Add(ids[tri[t + 2]]);
        }
        return true;
    }

    /// <summary>
    /// Clips ears from a counter-clockwise polygon until three points remain, within a budget of
    /// twice the squared point count.
    /// </summary>
    static bool EarClip(List<Vector2> pts, List<int> tri) {
        List<int> ring = new List<int>(pts.Count);
        for (int i = 0; i < pts.Count; i++) ring.Add(i);
        int budget = pts.Count * pts.Count * 2;
        int from = 0;
        while (ring.Count > 3 && budget-- > 0) {
            int count = ring.Count;
            bool clipped = false;
            for (int s = 0; s < count && !clipped; s++) {
                int h = (from + s) % count;
                int ia = ring[(h + count - 1) % count];
                int ib = ring[h];
                int ic = ring[(h + 1) % count];
                Vector2 a = pts[ia];
                Vector2 b = pts[ib];
                Vector2 c = pts[ic];
                // Reflex or near-flat corners are not ears.
                if (Area2(a, b, c) <= 1e-12f) continue;
                bool blocked = false;
                for (int k = 0; k < count && !blocked; k++) {
                    int iq = ring[k];
                    if (iq == ia || iq == ib || iq == ic) continue;
                    Vector2 q = pts[iq];
                    // Any other ring point inside or on the ear blocks it, unless it sits exactly
                    // on one of the ear's corners, as the bridge duplicates do.
                    if (q != a && q != b && q != c && Area2(a, b, q) >= 0f && Area2(b, c, q) >= 0f && Area2(c, a, q) >= 0f) blocked = true;
                }
                for (int k = 0; k < count && !blocked; k++) {
                    Vector2 e0 = pts[ring[k]];
                    Vector2 e1 = pts[ring[(k + 1) % count]];
                    // The new diagonal a-c must not cross any ring edge; edges touching a or c by
                    // position are skipped.
                    if (e0 != a && e0 != c && e1 != a && e1 != c && Cross(a, c, e0, e1)) blocked = true;
                }
                if (blocked) continue;
                tri.Add(ia);
                tri.Add(ib);
                tri.Add(ic);
                ring.RemoveAt(h);
                // The search resumes where the ear was cut, keeping the clipping local.
                from = h % Mathf.Max(1, ring.Count);
                clipped = true;
            }
            // A pass that finds no ear means the polygon cannot be split.
            if (!clipped) return false;
        }
        // The last three points form the final triangle, which must also be positive.
        if (ring.Count == 3) {
            if (Area2(pts[ring[0]], pts[ring[1]], pts[ring[2]]) <= 1e-12f) return false;
            tri.Add(ring[0]);
            tri.Add(ring[1]);
            tri.Add(ring[2]);
        }
        return true;
    }

    /// <summary>True when segments a-b and c-d cross properly.</summary>
    static bool Cross(Vector2 a, Vector2 b, Vector2 c, Vector2 d) {
        // Strict signs mean touching or collinear segments do not count as crossing.
        float sa = Area2(c, d, a);
        float sb = Area2(c, d, b);
        float sc = Area2(a, b, c);
        float sd = Area2(a, b, d);
        return ((sa > 0f && sb < 0f) || (sa < 0f && sb > 0f)) && ((sc > 0f && sd < 0f) || (sc < 0f && sd > 0f));
    }

    /// <summary>Flips shared edges whose opposite point lies inside the other triangle's circumcircle.</summary>
    static void Flip(List<Vector2> pts, List<int> ids, List<int> tri) {
        // Makes one flip per pass and rebuilds the edge map before the next, so the map always
        // matches the triangles.
        for (int pass = 0; pass < 50; pass++) {
            bool flipped = false;
            // Edges are keyed by id, so triangles on either side of the bridge cut still find each
            // other.
            Dictionary<long, int> edgeAt = new Dictionary<long, int>();
            for (int t = 0; t < tri.Count; t += 3)
                for (int c = 0; c < 3; c++)
                    edgeAt[(long)ids[tri[t + c]] << 32 | (uint)ids[tri[t + (c + 1) % 3]]] = t + c;
            for (int t = 0; t < tri.Count && !flipped; t += 3)
                for (int c = 0; c < 3 && !flipped; c++) {
                    int a = tri[t + c];
                    int b = tri[t + (c + 1) % 3];
                    int opp = tri[t + (c + 2) % 3];
                    int other;
                    // The neighbour across a-b holds the same edge reversed, b to a.
                    if (!edgeAt.TryGetValue((long)ids[b] << 32 | (uint)ids[a], out other)) continue;
                    int ot = other - other % 3;
                    int oc = other % 3;
                    int far = tri[ot + (oc + 2) % 3];
                    Vector2 pa = pts[a];
                    Vector2 pb = pts[b];
                    Vector2 pOpp = pts[opp];
                    Vector2 pFar = pts[far];
                    // A flip goes ahead only if both new triangles stay positive and the far point
                    // lies inside the circle through a, b and the opposite point.
                    if (Area2(pa, pFar, pOpp) <= 1e-12f || Area2(pFar, pb, pOpp) <= 1e-12f || !InCircle(pa, pb, pOpp, pFar)) continue;
                    // The shared edge a-b is replaced by far-opp, and both triangles keep their
                    // positive winding.
                    tri[t] = a; tri[t + 1] = far; tri[t + 2] = opp;
                    tri[ot] = far; tri[ot + 1] = b; tri[ot + 2] = opp;
                    flipped = true;
                }
            if (!flipped) break;
            pass--;
            if (pass < -tri.Count) break;
        }
    }

    /// <summary>
    /// Standard in-circle determinant: positive when d lies inside the circle through a, b and c
    /// taken counter-clockwise.
    /// </summary>
    static bool InCircle(Vector2 a, Vector2 b, Vector2 c, Vector2 d) {
        double ax = a.x - d.x, ay = a.y - d.y;
        double bx = b.x - d.x, by = b.y - d.y;
        double cx = c.x - d.x, cy = c.y - d.y;
        return (ax * ax + ay * ay) * (bx * cy - cx * by) - (bx * bx + by * by) * (ax * cy - cx * ay) + (cx * cx + cy * cy) * (ax * by - bx * ay) > 1e-12;
    }

    /// <summary>Finds the patch triangle under a point of the unrolled plane, bucketed by cell.</summary>
    class TriLocator {
        readonly DecimateMeshEdit edit;
        readonly Dictionary<int, Vector2> p2;
        readonly float size;
        /// <summary>
        /// Each bucket is a cell-sized square keyed by packed floor coordinates and lists the
        /// triangles whose bounding box touches it.
        /// </summary>
        readonly Dictionary<long, List<int>> buckets = new Dictionary<long, List<int>>();

        /// <summary>
        /// A triangle is listed in every bucket its bounding box covers, so any point inside it
        /// finds it from the one bucket holding that point.
        /// </summary>
        public TriLocator(DecimateMeshEdit e, List<int> patch, Dictionary<int, Vector2> pts, float cell) {
            edit = e;
            p2 = pts;
            size = Mathf.Max(1e-9f, cell);
            for (int i = 0; i < patch.Count; i++) {
                int t = patch[i];
                Vector2 a = p2[e.CanonCorner(t, 0)];
                Vector2 b = p2[e.CanonCorner(t, 1)];
                Vector2 c = p2[e.CanonCorner(t, 2)];
                int x0 = Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x)) / size);
                int x1 = Mathf.FloorToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x)) / size);
                int y0 = Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y)) / size);
                int y1 = Mathf.FloorToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y)) / size);
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++) {
                        long key = (long)x << 32 | (uint)y;
                        List<int> list;
                        if (!buckets.TryGetValue(key, out list)) { list = new List<int>(); buckets[key] = list; }
                        list.Add(t);
                    }
            }
        }

        /// <summary>
        /// Returns the triangle containing q, with weights for its three corners that sum to 1.
        /// </summary>
        public bool Find(Vector2 q, out int tri, out float wa, out float wb, out float wc) {
            tri = -1;
            wa = wb = wc = 0f;
            // The point's bucket uses the same packed key as the constructor.
            long key = (long)Mathf.FloorToInt(q.x / size) << 32 | (uint)Mathf.FloorToInt(q.y / size);
            List<int> list;
            if (!buckets.TryGetValue(key, out list)) return false;
            float best = float.MaxValue;
            for (int i = 0; i < list.Count; i++) {
                int t = list[i];
                Vector2 a = p2[edit.CanonCorner(t, 0)];
                Vector2 b = p2[edit.CanonCorner(t, 1)];
                Vector2 c = p2[edit.CanonCorner(t, 2)];
                float area = DecimateRemesher.Area2(a, b, c);
                if (Mathf.Abs(area) < 1e-30f) continue;
                float la = DecimateRemesher.Area2(q, b, c) / area;
                float lb = DecimateRemesher.Area2(a, q, c) / area;
                float lc = 1f - la - lb;
                // How far the point lies outside is the most negative barycentric weight; 0 means
                // inside or on an edge.
                float outside = Mathf.Max(0f, -Mathf.Min(la, Mathf.Min(lb, lc)));
                if (outside < best) { best = outside; tri = t; wa = la; wb = lb; wc = lc; }
                // An exact hit ends the search; otherwise the nearest miss is kept.
                if (outside == 0f) break;
            }
            // A miss up to 0.001 is accepted to absorb rounding at shared edges.
            if (tri < 0 || best > 0.001f) return false;
            // Negative weights are clamped and the rest renormalised: weights of -0.0005, 0.5 and
            // 0.5005 become 0, about 0.49975 and about 0.50025.
            wa = Mathf.Max(0f, wa);
            wb = Mathf.Max(0f, wb);
            wc = Mathf.Max(0f, wc);
            float sum = wa + wb + wc;
            wa = wa / sum;
            wb = wb / sum;
            wc = wc / sum;
            return true;
        }
    }
}
