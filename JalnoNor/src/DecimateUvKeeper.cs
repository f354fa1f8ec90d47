using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Keep-UV driver of the decimate brush.
///
/// The mesh keeps its UVs. Final faces that touch changed geometry are fitted against a SNAPSHOT
/// of the pre-stroke surface: a face whose corners all match the island under its centroid takes
/// the snapshot's UV there. Faces that reference appended verts, faces in the forced repack range,
/// straddling faces (a corner is closer to another island) and collapsed kept faces are repacked
/// as whole units into free space (DecimateUvPatcher); a unit whose repack fails gets its UVs
/// extended from its snapshot island.
///
/// Afterwards every written vert gets exactly ONE UV; further UV clusters on the same vert are
/// written to fresh weld-free copies, only when the mesh can grow (CanGrow).
/// </summary>
public static class DecimateUvKeeper
{
    public static bool enabled = true;

    /// <summary>Snapshot flood rings passed to DecimateUvSnapshot.Build.</summary>
    public static int refRings = 2;
    /// <summary>a corner straddles when the snapshot's nearest point beats the same island's
    /// best by more than this many texel cells.</summary>
    public static float straddleTol = 0.05f;
    public static float extendLimit = 1.5f;
    /// <summary>repackNewFaces: also REPACK faces that reference appended verts.</summary>
    public static bool repackNewFaces = true;
    /// <summary>collapse (repack) a kept face when the UV area its old mapping gives it is less
    /// than this share of its world area × dens². 0 = never collapse.</summary>
    public static float collapseShare = 0.25f;

    public static int lastFaces, lastKeptFaces, lastRepackFaces, lastExtendedFaces;
    public static int lastCornersMoved, lastCopies;
    /// <summary>diagnostics: snapshot triangles, distinct snapshot islands, and faces that
    /// found no snapshot island.</summary>
    public static int lastRefTris, lastIslands, lastNoSnapshot;
    public static int lastNewRepack, lastCollapseRepack;
    public static float lastMs, lastBuildMs, lastMatchMs, lastPatchMs, lastWriteMs;

    public static void ResetStats()
    {
        lastFaces = lastKeptFaces = lastRepackFaces = lastExtendedFaces = 0;
        lastCornersMoved = lastCopies = 0;
        lastRefTris = lastIslands = lastNoSnapshot = 0;
        lastMs = lastBuildMs = lastMatchMs = lastPatchMs = lastWriteMs = 0;
        lastNewRepack = lastCollapseRepack = 0;
        DecimateUvPatcher.ResetStats();
    }

    /// <summary>
    /// Per-stroke driver. Builds the snapshot (DecimateUvSnapshot), fits every final face that
    /// touches a referenced vert against it, repacks the broken units and writes the result
    /// (WriteAndSplit). Faces touching no referenced vert stay untouched and pin their verts.
    /// Returns true when vertex UVs, UV patches or copies changed (the caller refreshes the
    /// triangulation then).
    /// </summary>
    public static bool Run(DecimateMeshEdit edit, int[][] finalTris, List<int[]> sizes)
    {
        ResetStats();
        if (edit != null) edit.uvPatches.Clear();
        if (!enabled || edit == null || edit.uv == null || finalTris == null || edit.beforeTris == null) return false;
        var sw = Stopwatch.StartNew();
        // Appended verts live in [appendedStart, verts.Length); with no appended range recorded,
        // freshStart equals the vert count, so nothing counts as fresh.
        int freshStart = edit.appendedStart >= 0 ? edit.appendedStart : edit.verts.Length;
        int origVC = edit.verts.Length;

        // 1. reference set: verts with a recorded pre-stroke position,
        var referenced = new bool[origVC];
        // beforePos may hold keys beyond the current vert count; those are skipped so the bool
        // array is never indexed out of range.
        foreach (var kv in edit.beforePos)
            if (kv.Key < origVC) referenced[kv.Key] = true;

        //    appended verts and the corners of live changed or brushed triangles.
        for (int v = freshStart; v < origVC; v++) referenced[v] = true;
        // Dead triangles are skipped even when flagged changed, so their corners never widen the
        // snapshot region.
        for (int i = 0; i < edit.triCount; i++)
        {
            if (edit.dead[i] || !(edit.changed[i] || edit.brushed[i])) continue;
            for (int k = 0; k < 3; k++) referenced[edit.triCorner[i * 3 + k]] = true;
        }

        //    SNAPSHOT of the surface as it was before this stroke.
        bool snapOk = DecimateUvSnapshot.Build(edit, referenced, freshStart, refRings);
        lastBuildMs = (float)sw.Elapsed.TotalMilliseconds;
        // Without a snapshot nothing can be fitted, so the stroke writes no UVs; uvPatches was
        // already cleared above, so the caller sees no change.
        if (!snapOk)
        {
            DecimateUvSnapshot.Release();
            lastMs = (float)sw.Elapsed.TotalMilliseconds;
            return false;
        }
        double tPrev = sw.Elapsed.TotalMilliseconds;
        lastRefTris = DecimateUvSnapshot.count;
        lastIslands = DecimateUvSnapshot.islands;

        // 2. per-face match against the snapshot island under the face's centroid;
        //    forced, new, straddling and collapsed faces are lumped into the repack as
        //    one atomic unit (all their corners).
        int N = finalTris.Length;
        Vector2[][] want = new Vector2[N][];
        bool[][] has = new bool[N][];
        // pinned = a vert of a face that is not written (touches no referenced vert,
        // or found no snapshot island).
        var pinned = new bool[origVC];

        // The straddle band converts texel cells into world units via the snapshot cell size, e.g.
        // 0.05 × a 0.02 cell gives a 0.001 band.
        float bandWorld = straddleTol * DecimateUvSnapshot.cell; // straddleTol texel-cell band
        for (int mi = 0; mi < N; mi++)
        {
            var tr = finalTris[mi]; if (tr == null) continue;
            want[mi] = new Vector2[tr.Length]; has[mi] = new bool[tr.Length];
            var strad = new bool[tr.Length];
            var segS = new List<int>(); var segE = new List<int>(); var segIs = new List<int>();
            // Sizes for a sub-mesh are ignored unless they add up exactly to its index count; the
            // sub-mesh then falls back to one triangle per face.
            var sz = (sizes != null && mi < sizes.Count) ? sizes[mi] : null;
            if (sz != null && !SizesMatch(sz, tr.Length)) sz = null;
            int faceCount = sz != null ? sz.Length : tr.Length / 3;

            // Density is read once per sub-mesh and feeds only the collapse test; a density of 0
            // turns that test off for the sub-mesh.
            float dens = DecimateUvSnapshot.Density(mi, 1, 1);

            int c = 0;
            for (int fi = 0; fi < faceCount; fi++)
            {
                // A face of n corners spans (n − 2) × 3 indices, e.g. a quad (4) takes 6 index
                // slots; without sizes each face is one triangle of 3.
                int first = c; int end = c + (sz != null ? sz[fi] - 2 : 1) * 3; c = end;
                bool touches = false;
                for (int k = first; k < end; k++)
                    if (tr[k] < origVC && referenced[tr[k]]) { touches = true; break; }
                // A face touching no referenced vert keeps its UVs, and its verts are pinned so a
                // later write to a shared vert cannot move this face's mapping.
                if (!touches) { for (int k = first; k < end; k++) if (tr[k] < origVC) pinned[tr[k]] = true; continue; }
                // centroid → snapshot island: the repack unit's target
                Vector3 centroid = Vector3.zero;
                for (int k = first; k < end; k++) centroid += edit.verts[tr[k]];
                centroid /= (end - first);
                float centroidDist;
                // Island −1 means any island; the centroid picks the single island the whole face
                // is fitted to.
                int rIsland = DecimateUvSnapshot.Closest(centroid, mi, -1, out centroidDist);
                // A face with no snapshot island is left unwritten, and its verts are pinned like
                // an untouched face.
                if (rIsland < 0) { lastNoSnapshot++; for (int k = first; k < end; k++) pinned[tr[k]] = true; continue; }
                lastFaces++;
                int island = DecimateUvSnapshot.rIsland[rIsland];

                // This face = one unit: a forced, new or straddling corner breaks ALL corners.
                bool broken = false;
                // forceRepackFrom < 0 disables the forced range; the range is half-open
                // [forceRepackFrom, forceRepackTo).
                if (edit.forceRepackFrom >= 0)
                    for (int k = first; k < end && !broken; k++)
                        if (tr[k] >= edit.forceRepackFrom && tr[k] < edit.forceRepackTo) broken = true;
                if (repackNewFaces && !broken)
                    for (int k = first; k < end && !broken; k++)
                        if (tr[k] >= freshStart && tr[k] < origVC) { broken = true; lastNewRepack++; }
                // A corner straddles when the centroid's island is farther than the nearest island
                // by more than the band; comparing square roots means kd and d0 hold squared
                // distances.
                for (int k = first; k < end && !broken; k++)
                {
                    Vector3 p = edit.verts[tr[k]];
                    float kd, d0;
                    int isl = DecimateUvSnapshot.Closest(p, mi, island, out kd);
                    DecimateUvSnapshot.Closest(p, mi, -1, out d0);
                    if (isl < 0 || Mathf.Sqrt(kd) > Mathf.Sqrt(d0) + bandWorld) { broken = true; break; }
                }
                // A broken face is queued whole: segS/segE is its half-open index range, and every
                // corner is marked so the patcher treats all of them as one unit.
                if (broken) { segS.Add(first); segE.Add(end); segIs.Add(island); for (int k = first; k < end; k++) strad[k] = true; continue; }
                for (int k = first; k < end; k++)
                {
                    Vector3 p = edit.verts[tr[k]];
                    float kd; int isl = DecimateUvSnapshot.Closest(p, mi, island, out kd);
                    want[mi][k] = DecimateUvSnapshot.ClosestUv(p, isl);
                    has[mi][k] = true;
                }
                //    COLLAPSE guard: a kept face whose old mapping gives it too little UV
                //    area for its world area is repacked instead.
                if (collapseShare > 0f && dens > 0f && KeptCollapsed(edit, tr, want[mi], first, end, dens))
                {
                    for (int k = first; k < end; k++) has[mi][k] = false;
                    segS.Add(first); segE.Add(end); segIs.Add(island);
                    for (int k = first; k < end; k++) strad[k] = true;
                    lastCollapseRepack++;
                    continue;
                }
                lastKeptFaces++;
            }
            // A sub-mesh with no broken units skips the patcher and its timing.
            if (segS.Count == 0) continue;

            // 3. repack the broken units into free space.
            lastMatchMs += (float)(sw.Elapsed.TotalMilliseconds - tPrev); tPrev = sw.Elapsed.TotalMilliseconds;
            var fail = DecimateUvPatcher.Run(edit, mi, tr, segS, segE, want[mi], has[mi], strad, edit.uvPatches);
            lastPatchMs += (float)(sw.Elapsed.TotalMilliseconds - tPrev); tPrev = sw.Elapsed.TotalMilliseconds;
            // fail holds indices into segS/segE/segIs of units the patcher could not place; every
            // other unit counts as repacked.
            lastRepackFaces += segS.Count - fail.Count;
            //    failed units get UVs extended from their island, or keep the vert's current UV.
            for (int x = 0; x < fail.Count; x++)
            {
                int si = fail[x];
                for (int k = segS[si]; k < segE[si]; k++)
                {
                    Vector3 p = edit.verts[tr[k]];
                    float d; int isl = DecimateUvSnapshot.Closest(p, mi, segIs[si], out d);
                    // A failed unit is still written: it is extended from its own island, or takes
                    // the vert's current UV when that island is gone, so has stays true for all
                    // its corners.
                    want[mi][k] = isl >= 0 ? DecimateUvSnapshot.ExtendedUv(p, isl, extendLimit) : edit.uv[tr[k]];
                    has[mi][k] = true;
                }
                lastExtendedFaces++;
            }
        }
        lastMatchMs += (float)(sw.Elapsed.TotalMilliseconds - tPrev);
        tPrev = sw.Elapsed.TotalMilliseconds;
        // The snapshot is released before the write step, which needs only want/has.
        DecimateUvSnapshot.Release();

        // 4. write: every written vert takes exactly ONE UV; other UV clusters on it go to
        //    weld-free copies; unwritten verts keep their mapping.
        bool changed = WriteAndSplit(edit, finalTris, want, has, pinned);
        lastWriteMs = (float)(sw.Elapsed.TotalMilliseconds - tPrev);
        lastMs = (float)sw.Elapsed.TotalMilliseconds;
        // A stroke whose only result is patches still counts as changed, so the caller refreshes.
        return changed || edit.uvPatches.Count > 0;
    }

    /// <summary>Write the wanted UVs into final triangles, resolving every vert TO ONE UV.
    /// Per vert, collect the written corners on it and split them into UV clusters: the MAIN
    /// cluster is written to the vert itself (for a pinned vert the cluster matching its
    /// current UV, if any; otherwise the largest), each other cluster gets its own weld-free
    /// copy carrying its UV when the mesh can grow.
    /// Returns true when vertex UVs or copies changed.</summary>
    static bool WriteAndSplit(DecimateMeshEdit edit, int[][] finalTris,
        Vector2[][] want, bool[][] has, bool[] pinned)
    {
        // Each corner key packs the sub-mesh index in the high 32 bits and the index slot in the
        // low 32 bits.
        var map = new Dictionary<int, List<long>>(); // vert → corners it landed on
        for (int mi = 0; mi < finalTris.Length; mi++)
        {
            if (has[mi] == null) continue;
            for (int k = 0; k < has[mi].Length; k++)
            {
                if (!has[mi][k]) continue;
                int v = finalTris[mi][k];
                List<long> ks;
                if (!map.TryGetValue(v, out ks)) { ks = new List<long>(4); map[v] = ks; }
                ks.Add(((long)mi << 32) | (uint)k);
            }
        }

        bool changed = false;
        var copyOf = new List<int>(); var copyUv = new List<Vector2>();
        var copyCorners = new List<List<long>>();
        var cl = new List<Vector2>();
        var clCorners = new List<List<long>>();
        foreach (var kv in map)
        {
            int v = kv.Key;
            // 1. cluster by UV value
            cl.Clear(); clCorners.Clear();
            for (int j = 0; j < kv.Value.Count; j++)
            {
                long key = kv.Value[j];
                Vector2 u = want[(int)(key >> 32)][(int)(key & 0xffffffffL)];
                int c = -1;
                for (int i = 0; i < cl.Count; i++)
                    if (DecimateUvSnapshot.Near(cl[i], u)) { c = i; break; }
                if (c < 0) { cl.Add(u); clCorners.Add(new List<long>(4)); c = cl.Count - 1; }
                clCorners[c].Add(key);
            }

            // 2. main cluster: pinned → the cluster matching its current UV (none: every
            //    cluster is copied); otherwise the largest cluster (the first wins on ties)
            int main;
            // A pinned vert's own UV is fixed by an unwritten face; only a cluster matching it may
            // stay on the vert, and with no match main stays −1, so every cluster goes to a copy.
            if (v < pinned.Length && pinned[v])
            {
                main = -1;
                for (int i = 0; i < cl.Count; i++)
                    if (DecimateUvSnapshot.Near(cl[i], edit.uv[v])) { main = i; break; }
            }
            else
            {
                main = 0;
                for (int i = 1; i < cl.Count; i++) if (clCorners[i].Count > clCorners[main].Count) main = i;
            }

            // Only the main cluster touches the vert; when it is already Near the current UV
            // nothing is written, so such a vert is not counted as moved.
            if (main >= 0 && !DecimateUvSnapshot.Near(edit.uv[v], cl[main]))
            {
                edit.SetUv(v, cl[main]); ++lastCornersMoved; changed = true;
            }
            for (int i = 0; i < cl.Count; i++)
            {
                if (i == main) continue;
                copyOf.Add(v); copyUv.Add(cl[i]);
                copyCorners.Add(new List<long>(clCorners[i]));
            }
        }

        // 3. one copy region for every split cluster; its corners are redirected to the copy
        if (copyOf.Count > 0 && edit.CanGrow)
        {
            // AppendCopies returns the index of the first copy, and copies come in copyOf order,
            // so copy i sits at start + i.
            int start = edit.AppendCopies(copyOf);
            for (int i = 0; i < copyOf.Count; i++)
            {
                int ci = start + i;
                edit.uv[ci] = copyUv[i];
                var ks = copyCorners[i];
                for (int j = 0; j < ks.Count; j++)
                    finalTris[(int)(ks[j] >> 32)][(int)(ks[j] & 0xffffffffL)] = ci;
            }
            lastCopies = copyOf.Count;
            changed = true;
        }
        return changed;
    }

    /// <summary>Collapse test for a KEEP face: collapsed when the UV area its old mapping
    /// delivers is less than collapseShare of its world area × dens1².</summary>
    static bool KeptCollapsed(DecimateMeshEdit edit, int[] tr,
        Vector2[] want, int first, int end, float dens1)
    {
        double dA = 0, faceA = 0;
        // Only whole triangles in [first, end) count; the face is a fan of consecutive index
        // triples.
        for (int k = first; k + 2 < end; k += 3)
        {
            Vector2 da = want[k + 1] - want[k], db = want[k + 2] - want[k];
            dA += System.Math.Abs(da.x * db.y - da.y * db.x) * 0.5;
            faceA += Vector3.Cross(edit.verts[tr[k + 1]] - edit.verts[tr[k]],
                edit.verts[tr[k + 2]] - edit.verts[tr[k]]).magnitude * 0.5;
        }
        // A degenerate face (world area near zero) is never treated as collapsed.
        if (faceA <= 1e-20) return false;
        // e.g. share 0.25, world area 2, density 10: the face collapses when its UV area is below
        // 0.25 × 2 × 100 = 50.
        return dA < collapseShare * faceA * dens1 * dens1;
    }

    static bool SizesMatch(int[] sz, int indexCount)
    {
        long n = 0;
        // Any polygon under 3 corners rejects the whole sizes array; the sum uses long so it
        // cannot overflow.
        for (int i = 0; i < sz.Length; i++) { if (sz[i] < 3) return false; n += sz[i] - 2; }
        return n * 3 == indexCount;
    }
}
