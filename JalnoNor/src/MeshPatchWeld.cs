using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Closes the holes left by boolean deletion, selection delete, and decimation.
///
/// Rims are DISCOVERED, never described on a stroke: an edge is an open rim exactly when
/// exactly one undeleted triangle has it -- a closed surface has none, so an untouched Part
/// stays untouched. Each closed rim loop is capped flat on the draw plane.
/// </summary>
public static class MeshPatchWeld {

    public static int lastCaps;
    public static int lastSkipped;
    public static int lastCapTris;
    public static int lastCapPoints;
    public static int lastCut;
    public static int lastPinchTris;
    public static int lastLoopsFound;
    public static int lastLoopsChosen;
    public static string lastSkipWhy = "";

    /// <summary>
    /// How many passes of pinch removal run across the cut tunnels' mouths before giving up.
    /// Each pass sacrifices every cut triangle riding a pinched vertex, then looks again.
    /// </summary>
    public static int pinchPasses = 8;
    public static string lastSealFail = "";

    /// <summary>
    /// A closed rim loop's plane points in reversed order, the outline a flat cap is built on.
    /// </summary>
    public static List<Vector3> CapRim(MeshPatchRimLoop loop) {
        // Reversing the plane points flips the walk direction, so the cap outline runs opposite to
        // the rim's stored order; Preview relies on the same reversal when it maps cap point i
        // back to rim.world[rn - 1 - i].
        List<Vector3> rim = new List<Vector3>(loop.plane);
        rim.Reverse();
        return rim;
    }

    /// <summary>
    /// The patch's single spacing rule, shared by the preview and the commit, so the drawn
    /// shape and the kept shape cannot drift apart.
    /// </summary>
    public static float Target(MeshPatchRimLoop loop, float minEdge) {
        // The rim's own average spacing wins unless it is finer than minEdge. For example, with
        // avgEdge 0.02 and minEdge 0.05, generated points are spaced 0.05 apart.
        return Mathf.Max(loop.avgEdge, minEdge);
    }

    /// <summary>
    /// The patch drawn BEFORE it is committed: the triangles AddCaps will add, as flat fans
    /// on the draw plane. Returns the patched count.
    /// </summary>
    public static int Preview(List<MeshPatchRimLoop> loops, MeshDrawPlane plane, float minEdge, MeshDrawShape into) {
        into.Clear();
        int covered = 0;
        List<Vector3> capPoints = new List<Vector3>();
        List<int> capTris = new List<int>();
        for (int l = 0; l < loops.Count; l++) {
            MeshPatchRimLoop rim = loops[l];
            // A loop the cap builder rejects is skipped silently and does not count toward the
            // returned number.
            if (!MeshPatchCap.Build(CapRim(rim), Target(rim, minEdge), capPoints, capTris)) continue;
            int rn = rim.Count;
            int baseIdx = into.PointCount;
            for (int i = 0; i < capPoints.Count; i++) {
                // The first rn cap points are the rim itself, in reversed order, so they take the
                // rim's exact world positions instead of a round trip through the plane. Only the
                // generated points are lifted from plane space.
                Vector3 w = i < rn
                    ? rim.world[rn - 1 - i]
                    : plane.FromPlane(capPoints[i].x, capPoints[i].y, capPoints[i].z);
                into.Add(w, plane.normal);
            }
            // Cap indices are local to this loop's point list, so they are offset by where this
            // loop's points begin in the shared shape.
            for (int t = 0; t + 2 < capTris.Count; t += 3) into.Tri(baseIdx + capTris[t], baseIdx + capTris[t + 1], baseIdx + capTris[t + 2]);
            covered++;
        }
        return covered;
    }

    /// <summary>
    /// Caps the chosen loops as one commit: the survivors' rims exactly as they stand plus
    /// generated points placed on the draw plane. Returns the triangles added.
    /// </summary>
    public static int AddCaps(DecimateMeshEdit edit, List<MeshPatchRimLoop> loops, MeshDrawPlane plane, float minEdge) {
        lastCaps = 0;
        lastSkipped = 0;
        lastCapTris = 0;
        lastCapPoints = 0;
        lastSkipWhy = "";
        if (edit == null || loops == null) return 0;
        // The winding sign is measured once, before any cap is added, so new triangles cannot sway
        // it.
        float orient = MeshWinding.Sign(edit.verts, edit.triCorner, edit.triCount, edit.normals, edit.dead);
        List<Vector3> capPoints = new List<Vector3>();
        List<int> capTris = new List<int>();
        int tris = 0;
        for (int l = 0; l < loops.Count; l++) {
            MeshPatchRimLoop loop = loops[l];
            int rn = loop.Count;
            // The LIVE rim must still be the rim FindLoops measured: an undo in between moves
            // its verts, and capping the measured rim would shut an outline the mesh no longer has.
            bool sameRim = true;
            for (int i = 0; i < rn && sameRim; i++) {
                int c = loop.entries[i];
                // The tolerance is a squared distance of 1e-12, which is a movement of about 1e-6
                // in local units. An index that is out of range also counts as a changed rim.
                if (c >= 0 && c < edit.verts.Length && (edit.verts[c] - loop.local[i]).sqrMagnitude <= 1e-12f) continue;
                sameRim = false;
            }
            if (!sameRim) { lastSkipped++; lastSkipWhy = "the rim changed (undo?)"; continue; }
            // The rim in reverse order, projected onto the draw plane.
            List<Vector3> loopRim = new List<Vector3>(rn);
            // The rim is projected from the live world positions, not the stored plane points. Its
            // order matches CapRim, so the cap's index layout agrees with Preview.
            for (int p = rn - 1; p >= 0; p--) loopRim.Add(plane.ToPlane(edit.world[loop.entries[p]]));
            if (!MeshPatchCap.Build(loopRim, Target(loop, minEdge), capPoints, capTris)) { lastSkipped++; lastSkipWhy = MeshPatchCap.lastFail; continue; }
            List<int> loopCorners = new List<int>(rn);
            for (int p = rn - 1; p >= 0; p--) loopCorners.Add(loop.entries[p]);
            // The rim corners are remembered before AppendCopies, so an undo can restore them.
            for (int i = 0; i < rn; i++) edit.Remember(loopCorners[i]);
            // The cap gets its own copies of the rim vertices instead of sharing the originals.
            // The seam stays where it is, and the cap's normals cannot disturb the surviving
            // surface.
            int rimBase = edit.AppendCopies(loopCorners);
            MeshDrawCommit.MarkNew(edit, rimBase, rimBase + rn);
            // The cap builder returns the rim points first, then the generated points, so anything
            // past rn is new.
            int gn = capPoints.Count - rn;
            int gridBase = edit.verts.Length;
            if (gn > 0) {
                List<int> srcCorners = new List<int>(gn);
                List<float> w1 = new List<float>(gn);
                for (int i = rn; i < capPoints.Count; i++) {
                    int nearest = 0;
                    float best = float.MaxValue;
                    // Each generated point copies its attributes from the nearest rim corner in
                    // plane XY, with weight 1. Positions are overwritten straight after.
                    for (int r = 0; r < rn; r++) {
                        float dx = capPoints[i].x - capPoints[r].x, dy = capPoints[i].y - capPoints[r].y;
                        float d2 = dx * dx + dy * dy;
                        if (d2 < best) { best = d2; nearest = r; }
                    }
                    srcCorners.Add(loopCorners[nearest]);
                    w1.Add(1f);
                }
                gridBase = edit.AppendWeighted(srcCorners, w1, 1);
                for (int i = 0; i < gn; i++) {
                    Vector3 w = plane.FromPlane(capPoints[rn + i].x, capPoints[rn + i].y, capPoints[rn + i].z);
                    edit.world[gridBase + i] = w;
                    // The local position is derived from the world position through worldToLocal,
                    // so the two stay consistent.
                    edit.verts[gridBase + i] = edit.worldToLocal.MultiplyPoint3x4(w);
                }
                MeshDrawCommit.MarkNew(edit, gridBase, gridBase + gn);
            }
            // Corner indices past rn address the appended point cloud.
            List<int> lcorners = new List<int>(capTris.Count);
            for (int i = 0; i < capTris.Count; i++) {
                int ci = capTris[i];
                // For example, with rn = 5, cap index 3 becomes rimBase + 3 and cap index 7
                // becomes gridBase + 2.
                lcorners.Add(ci < rn ? rimBase + ci : gridBase + (ci - rn));
            }
            edit.AddTriangles(lcorners, loop.sub, false);
            // Only the vertices the cap CREATED take a shading normal, from their own
            // triangles (orient: the mesh's winding sign), with tangents perpendicularized to match.
            if (edit.normals != null && gn > 0) {
                Vector3[] acc = new Vector3[gn];
                for (int k = 0; k + 2 < lcorners.Count; k += 3) {
                    Vector3 a = edit.verts[lcorners[k]], b = edit.verts[lcorners[k + 1]], c = edit.verts[lcorners[k + 2]];
                    // Cross products are not normalised, so larger triangles weigh more in each
                    // vertex normal.
                    Vector3 tn = Vector3.Cross(b - a, c - a) * orient;
                    for (int e = 0; e < 3; e++) { int r = lcorners[k + e] - gridBase; if (r >= 0 && r < gn) acc[r] += tn; }
                }
                for (int r = 0; r < gn; r++) {
                    Vector3 n = MeshWinding.Unit(acc[r]);
                    // A zero accumulated normal leaves the copied normal in place instead of
                    // writing zero.
                    if (n != Vector3.zero) edit.normals[gridBase + r] = n;
                    if (edit.tangents != null) {
                        Vector4 t0 = edit.tangents[gridBase + r];
                        Vector3 t = new Vector3(t0.x, t0.y, t0.z);
                        // This is a Gram-Schmidt step. A tangent that becomes parallel to the
                        // normal falls back to any perpendicular, and a missing handedness (w = 0)
                        // defaults to 1.
                        t -= n * Vector3.Dot(t, n);
                        if (t.sqrMagnitude < 1e-12f) t = TubeSweep.AnyPerpendicular(n);
                        t = MeshWinding.Unit(t);
                        edit.tangents[gridBase + r] = new Vector4(t.x, t.y, t.z, t0.w == 0f ? 1f : t0.w);
                    }
                }
            }
            lastCaps++;
            lastCapTris += capTris.Count / 3;
            lastCapPoints += gn;
            tris += capTris.Count / 3;
        }
        return tris;
    }

    /// <summary>
    /// Open boundary loops of the live edit, restricted to `slab` of the plane. Walks the
    /// unshared edges whose endpoints both lie within the slab and keeps the walks that close
    /// into a loop of at least three points.
    /// </summary>
    public static List<MeshPatchRimLoop> FindLoops(DecimateMeshEdit edit, MeshDrawPlane plane, float slab) {
        List<MeshPatchRimLoop> loops = new List<MeshPatchRimLoop>();
        int n = edit.verts.Length;
        Vector3[] pl = new Vector3[n];
        bool[] near = new bool[n];
        for (int i = 0; i < n; i++) {
            pl[i] = plane.ToPlane(edit.world[i]);
            // The slab is inclusive on both sides of the plane, over [-slab, slab].
            near[i] = pl[i].z <= slab && pl[i].z >= -slab;
        }
        // Every edge undeleted triangles hold, enrolled only when both endpoints sit in the slab.
        Dictionary<long, int> count = new Dictionary<long, int>();
        Dictionary<long, long> oriented = new Dictionary<long, long>(); // key -> first directed edge
        Dictionary<long, int> edgeSub = new Dictionary<long, int>();
        for (int t = 0; t < edit.triCount; t++) {
            if (edit.dead[t]) continue;
            for (int e = 0; e < 3; e++) {
                int a = edit.triCorner[t * 3 + e], b = edit.triCorner[t * 3 + (e + 1) % 3];
                if (!near[a] || !near[b]) continue;
                // Edges are keyed by canon (welded) indices, so split copies of one position count
                // as one edge. A triangle edge that collapses to a single canon is ignored.
                int ca = edit.canon[a], cb = edit.canon[b];
                if (ca == cb) continue;
                // The key puts the smaller canon in the high 32 bits, so both directions of an
                // edge share one key.
                long key = ca < cb ? ((long)ca << 32) | (uint)cb : ((long)cb << 32) | (uint)ca;
                count.TryGetValue(key, out int c);
                count[key] = c + 1;
                // Only the first triangle's directed edge and submesh are kept. A boundary edge
                // has just that one triangle anyway, so the walk follows its winding.
                if (c == 0) { oriented[key] = ((long)a << 32) | (uint)b; edgeSub[key] = edit.triSub[t]; }
            }
        }
        // Boundary edges bucketed by their start canon.
        Dictionary<int, List<long>> leaving = new Dictionary<int, List<long>>();
        foreach (KeyValuePair<long, int> pair in count) {
            if (pair.Value != 1) continue;
            int a = (int)(oriented[pair.Key] >> 32);
            // A canon can start more than one boundary edge where the rim touches itself; the walk
            // takes the first unused one.
            if (!leaving.TryGetValue(edit.canon[a], out List<long> bucket)) { bucket = new List<long>(2); leaving[edit.canon[a]] = bucket; }
            bucket.Add(pair.Key);
        }
        HashSet<long> used = new HashSet<long>();
        foreach (KeyValuePair<long, int> pair in count) {
            if (pair.Value != 1 || used.Contains(pair.Key)) continue;
            MeshPatchRimLoop loop = new MeshPatchRimLoop { part = edit.filter, sub = edgeSub[pair.Key] };
            long edge = pair.Key;
            int startCanon = edit.canon[(int)(oriented[edge] >> 32)];
            bool closed = false;
            // The walk is capped at roughly 20000 entries as a guard against runaway walks. A walk
            // that hits the cap is dropped as unclosed.
            while (loop.entries.Count <= 20000) {
                used.Add(edge);
                long ab2 = oriented[edge];
                int a = (int)(ab2 >> 32), b = (int)(ab2 & 0xffffffff);
                loop.entries.Add(a);
                if (edit.canon[b] == startCanon) { closed = true; break; }
                if (!leaving.TryGetValue(edit.canon[b], out List<long> bucket)) break;
                long next = -1;
                for (int k = 0; k < bucket.Count; k++) if (!used.Contains(bucket[k])) { next = bucket[k]; break; }
                if (next < 0) break;
                edge = next;
            }
            // Open chains, such as a rim that leaves the slab, are dropped, and so are degenerate
            // loops of fewer than three points.
            if (!closed || loop.entries.Count < 3) continue;
            loop.closed = true;
            loop.min = new Vector2(float.MaxValue, float.MaxValue);
            loop.max = new Vector2(float.MinValue, float.MinValue);
            float sum = 0f;
            for (int p = 0; p < loop.entries.Count; p++) {
                int vi = loop.entries[p];
                loop.local.Add(edit.verts[vi]);
                loop.world.Add(edit.world[vi]);
                loop.plane.Add(pl[vi]);
                loop.min = Vector2.Min(loop.min, new Vector2(pl[vi].x, pl[vi].y));
                loop.max = Vector2.Max(loop.max, new Vector2(pl[vi].x, pl[vi].y));
                if (p > 0) sum += Vector3.Distance(loop.world[p - 1], loop.world[p]);
            }
            // Distance back to the first point closes the loop; the rim's average spacing is
            // the target the generated points match.
            sum += Vector3.Distance(loop.world[loop.world.Count - 1], loop.world[0]);
            // For example, a 4-point square rim with side 1 has a perimeter of 4 and an avgEdge of
            // 1.
            loop.avgEdge = sum / loop.entries.Count;
            loops.Add(loop);
        }
        return loops;
    }

    /// <summary>
    /// The cut's pinch triangles: among the live triangles touching a cut point, the mouth
    /// corners that start two or more unshared mouth edges are pinched, and every such
    /// triangle riding a pinched corner is returned; its corners join the cut points.
    /// </summary>
    static List<int> PinchTris(DecimateMeshEdit edit, MeshDrawPlane plane, float slab, HashSet<int> cutPoints) {
        Dictionary<long, int> edgeCount = new Dictionary<long, int>();
        Dictionary<long, int> edgeContact = new Dictionary<long, int>();
        List<int> cusp = new List<int>();
        for (int t = 0; t < edit.triCount; t++) {
            if (edit.dead[t]) continue;
            bool hit = false;
            // The cusp triangles are the live ones with any corner on a cut point.
            for (int e = 0; e < 3 && !hit; e++) if (cutPoints.Contains(edit.canon[edit.triCorner[t * 3 + e]])) hit = true;
            if (hit) cusp.Add(t);
        }
        // The mouth set: every corner of a triangle touching the cut.
        HashSet<int> mouth = new HashSet<int>();
        for (int i = 0; i < cusp.Count; i++) for (int e = 0; e < 3; e++) mouth.Add(edit.canon[edit.triCorner[cusp[i] * 3 + e]]);
        for (int t = 0; t < edit.triCount; t++) {
            if (edit.dead[t]) continue;
            for (int e = 0; e < 3; e++) {
                int ca = edit.canon[edit.triCorner[t * 3 + e]], cb = edit.canon[edit.triCorner[t * 3 + (e + 1) % 3]];
                if (ca == cb || !mouth.Contains(ca) || !mouth.Contains(cb)) continue;
                long key = ca < cb ? ((long)ca << 32) | (uint)cb : ((long)cb << 32) | (uint)ca;
                edgeCount.TryGetValue(key, out int c);
                edgeCount[key] = c + 1;
                // The first triangle's starting canon records which corner "starts" the edge,
                // following that triangle's winding.
                if (c == 0) edgeContact[key] = ca;
            }
        }
        Dictionary<int, int> votes = new Dictionary<int, int>();
        foreach (KeyValuePair<long, int> pair in edgeCount) {
            if (pair.Value != 1) continue;
            int ca = edgeContact[pair.Key];
            votes.TryGetValue(ca, out int v);
            votes[ca] = v + 1;
        }
        HashSet<int> pinched = new HashSet<int>();
        // A corner that starts two or more unshared mouth edges is a bowtie vertex, where two rims
        // meet at one point. FindLoops could not walk such a vertex cleanly.
        foreach (KeyValuePair<int, int> pair in votes) if (pair.Value > 1) pinched.Add(pair.Key);
        List<int> hits = new List<int>();
        if (pinched.Count == 0) return hits;
        // Every cut triangle riding a pinched vertex goes.
        for (int i = 0; i < cusp.Count; i++) {
            int t = cusp[i];
            bool onPinch = false;
            for (int e = 0; e < 3 && !onPinch; e++) onPinch = pinched.Contains(edit.canon[edit.triCorner[t * 3 + e]]);
            if (!onPinch) continue;
            hits.Add(t);
            // Growing cutPoints widens the next pass's mouth, so each pass can reach pinches
            // exposed by the previous one.
            for (int e = 0; e < 3; e++) cutPoints.Add(edit.canon[edit.triCorner[t * 3 + e]]);
        }
        return hits;
    }

    /// <summary>
    /// Cuts the triangles the field reports as tunnel, removes the pinches the cut leaves,
    /// then caps every open rim the paint covers. Returns the cap triangles added, 0 when
    /// nothing is capped, and -1 when a cut tunnel's rim could not be capped.
    /// </summary>
    public static int Seal(DecimateMeshEdit edit, MeshPatchField field, MeshDrawPlane plane,
        float minEdge, float slab, float band, float coverShare) {
        lastCut = 0;
        lastPinchTris = 0;
        lastLoopsFound = 0;
        lastLoopsChosen = 0;
        lastSealFail = "";
        lastCaps = 0;
        lastSkipped = 0;
        lastCapTris = 0;
        lastCapPoints = 0;
        lastSkipWhy = "";
        if (edit == null || field == null || plane == null) return 0;
        List<int> hits = new List<int>();
        HashSet<int> cutPoints = new HashSet<int>();
        if (field.lastCut != null) for (int t = 0; t < edit.triCount; t++) {
            if (edit.dead[t]) continue;
            Vector3 c = (edit.world[edit.triCorner[t * 3]] + edit.world[edit.triCorner[t * 3 + 1]]
                + edit.world[edit.triCorner[t * 3 + 2]]) / 3f;
            Vector3 local = plane.ToPlane(c);
            // Only the centroid is tested against the slab and tunnel band, so a triangle may be
            // cut while some of its corners lie outside.
            if (local.z > slab || local.z < -slab) continue;
            if (!field.TunnelAt(local.x, local.y, out float cutZ)) continue;
            if (Mathf.Abs(local.z - cutZ) > band) continue;
            hits.Add(t);
            for (int e = 0; e < 3; e++) cutPoints.Add(edit.canon[edit.triCorner[t * 3 + e]]);
        }
        if (hits.Count > 0) edit.KillTriangles(hits);
        // A non-manifold vertex left by the cut does not loop at all: unpinch and walk again.
        if (hits.Count > 0) for (int pass = 0; pass < pinchPasses; pass++) {
            List<int> pi = PinchTris(edit, plane, slab, cutPoints);
            if (pi.Count == 0) break;
            edit.KillTriangles(pi);
            hits.AddRange(pi);
            lastPinchTris += pi.Count;
        }
        lastCut = hits.Count;
        List<MeshPatchRimLoop> chosen = FindLoops(edit, plane, slab);
        lastLoopsFound = chosen.Count;
        // Rims the paint COVERS go; uncovered rims stay open.
        List<MeshPatchRimLoop> hole = new List<MeshPatchRimLoop>();
        bool grazing = false;
        List<Vector3> fv = new List<Vector3>();
        List<int> ft = new List<int>();
        for (int l = 0; l < chosen.Count; l++) {
            MeshPatchRimLoop loop = chosen[l];
            int covered = 0;
            bool cut = false;
            for (int c = 0; c < loop.Count; c++) {
                // A rim point counts as covered when coverage at it is at least 0.5. For example,
                // with coverShare 0.8, a 10-point rim needs 8 covered points.
                if (field.CoverageAt(loop.plane[c].x, loop.plane[c].y) >= 0.5f) covered++;
                if (cutPoints.Contains(edit.canon[loop.entries[c]])) cut = true;
            }
            if (covered < loop.Count * coverShare) { if (cut) { grazing = true; lastSealFail = "a cut tunnel's rim runs out from under the paint"; } continue; }
            // A cut tunnel whose rim cannot be capped would leave an exposed hole: report it.
            if (!MeshPatchCap.Build(CapRim(loop), Target(loop, minEdge), fv, ft)) { if (cut) { grazing = true; lastSealFail = "a cut tunnel's rim cannot be capped: " + MeshPatchCap.lastFail; } continue; }
            hole.Add(loop);
        }
        lastLoopsChosen = hole.Count;
        // If any cut rim can't be closed, nothing is capped at all, but the cut and pinch kills
        // above are already applied.
        if (grazing) return -1;
        if (hole.Count == 0) return 0;
        return AddCaps(edit, hole, plane, minEdge);
    }
}
