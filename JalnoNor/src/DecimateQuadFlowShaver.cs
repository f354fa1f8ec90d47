using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Quad-flow shaving of a DecimateMeshEdit working mesh inside a brush region.
///
/// The untouched 4-corner quads of the region form the frame. Their corners get
/// two-bit flow labels, spread quad by quad (breadth first across shared edges)
/// starting from the quad nearest the brush centre.
///
/// Every label-0 corner is a keeper and the id of its own cluster. Every other
/// labelled corner joins the cluster of its nearest label-0 neighbour: along a
/// side of its quad, or across the diagonal for label 3. A joining corner that
/// touches any triangle outside the quad frame is frozen and joins nothing.
///
/// DecimateClusterCollapse then merges the clusters into their keepers, but only
/// where the keeper sits at most "joinEdges" average edge lengths from the
/// absorbing point.
/// </summary>
public static class DecimateQuadFlowShaver
{
    //fraction of the region's live tris that must be surviving quads before shaving
    public static float minQuadShare = 0.6f;
    //how many average edge lengths a cluster's keeper may sit from its absorber to allow the merge
    public static float joinEdges = 1.6f;

    /// <summary>
    /// These shared buffers are reused by every call, so the class is not reentrant and the statics
    /// hold only the latest pass.
    /// </summary>
    static readonly List<int> regionPoints = new List<int>();
    static readonly HashSet<int> inRegion = new HashSet<int>();
    static readonly HashSet<int> regionTris = new HashSet<int>();
    static readonly List<int> tris = new List<int>();

    public static int lastRegionTris,
        lastQuads,
        lastKeepers,
        lastClustered,
        lastFrozen,
        lastConflicts,
        lastCollapses,
        lastStuck,
        lastRemoved;
    public static float lastQuadShare;

    //read-only: the share of LIVE region tris that are untouched 4-corner quad halves (the shaver's input quality)
    public static float QuadShare(DecimateMeshEdit edit, Vector3 worldCenter, float worldRadius, Vector3 cameraPos, float maxCameraDist)
    {
        Collect(edit, worldCenter, worldRadius, cameraPos, maxCameraDist);
        if (regionTris.Count == 0) return 0f;
        int quads = 0;
        foreach (int tri in regionTris)
        {
            int f = edit.triFace[tri];
            // A quad half here means its face has four corners split into two triangles, and the
            // triangle itself is unchanged.
            if (f >= 0 && edit.faceCorners[f] == 4 && edit.faceTriCount[f] == 2 && !edit.changed[tri])
                quads++;
        }
        return (float)quads / regionTris.Count;
    }

    static readonly Vector3[] centers1 = new Vector3[1];
    static readonly float[] maxCam1 = new float[1];

    public static int Dab(DecimateMeshEdit edit, Vector3 worldCenter, float worldRadius, Vector3 cameraPos, float maxCameraDist, float maxFlipDegrees, float borderBendDegrees, float maxSide, int maxPasses)
    {
        centers1[0] = worldCenter; maxCam1[0] = maxCameraDist;
        return DabMany(edit, centers1, maxCam1, 1, worldRadius, cameraPos, maxFlipDegrees, borderBendDegrees, maxSide, maxPasses);
    }

    //several brush centers in one pass: each center is a sphere, camera-capped on its own
    public static int DabMany(DecimateMeshEdit edit, Vector3[] centers, float[] maxCameraDists, int count, float worldRadius, Vector3 cameraPos, float maxFlipDegrees, float borderBendDegrees, float maxSide, int maxPasses)
    {
        // The statistics are reset first so an early return never reports figures from an earlier
        // pass.
        lastRegionTris = lastQuads = lastKeepers = lastClustered = lastFrozen = lastConflicts = lastCollapses = lastStuck = lastRemoved = 0;
        if (edit == null || !edit.Valid || worldRadius <= 0f || count <= 0) return 0;
        CollectMany(edit, centers, maxCameraDists, count, worldRadius, cameraPos);
        var center = centers[0];
        lastRegionTris = regionTris.Count;

        // Every region triangle is marked brushed before the early returns, so it is marked even
        // when nothing is shaved.
        foreach (int tri in regionTris) edit.brushed[tri] = true;
        if (regionPoints.Count == 0) return 0;

        //the region's survivors that are untouched 4-corner quad halves (the surviving frame)
        var rings = new List<int[]>();
        var ringOfFace = new Dictionary<int, int>();
        var faceDone = new HashSet<int>();
        foreach (int tri in regionTris)
        {
            int f = edit.triFace[tri];
            if (f < 0 || faceDone.Contains(f)) continue;
            faceDone.Add(f);
            var ring = FaceRing(edit, f);
            if (ring == null) continue;
            bool inside = true;
            // A quad counts as frame only when all four corners lie in the region, so half-brushed
            // quads are never relabelled.
            for (int i = 0; i < 4 && inside; i++) inside = inRegion.Contains(ring[i]);
            if (!inside) continue;
            ringOfFace[f] = rings.Count;
            rings.Add(ring);
        }
        lastQuads = rings.Count;
        if (rings.Count == 0) return 0;

        //adjacency: edgeKey(lo,hi) -> the quads sharing that edge
        var quadsOfKey = new Dictionary<long, List<int>>();
        float aveEdge = 0f; int edgeCount = 0;
        for (int r = 0; r < rings.Count; r++)
        {
            var ring = rings[r];
            for (int s = 0; s < 4; s++)
            {
                int a = ring[s], b = ring[(s + 1) & 3];
                long key = Key(a, b);
                if (!quadsOfKey.TryGetValue(key, out var arr)) quadsOfKey[key] = arr = new List<int>(2);
                arr.Add(r);
                aveEdge += (edit.world[a] - edit.world[b]).magnitude;
                edgeCount++;
            }
        }
        // Shared edges are counted once for each quad, so interior edges weigh twice in the
        // average. With no edges the brush radius stands in.
        aveEdge = edgeCount > 0 ? aveEdge / edgeCount : worldRadius;

        var label = edit.flowLabel;

        //flow label propagation, seeds first by distance to the brush centre
        //(BFS across quads sharing an edge)
        var order = new int[rings.Count];
        var dist = new float[rings.Count];
        for (int r = 0; r < rings.Count; r++)
        {
            order[r] = r;
            Vector3 sum = Vector3.zero;
            for (int s = 0; s < 4; s++) sum += edit.world[rings[r][s]];
            dist[r] = (sum * 0.25f - center).sqrMagnitude;
        }
        // Array.Sort reorders order together with dist, so seeds are tried from the quad whose
        // centroid is nearest the first brush centre.
        System.Array.Sort(dist, order);
        var visited = new bool[rings.Count];
        var queue = new Queue<int>();
        for (int o = 0; o < order.Length; o++)
        {
            int seed = order[o];
            // Each unvisited quad starts a new BFS, so disconnected frame patches still get
            // labels.
            if (visited[seed]) continue;
            queue.Enqueue(seed);
            visited[seed] = true;
            while (queue.Count > 0)
            {
                int r = queue.Dequeue();
                LabelFace(edit, rings[r], label, center);
                var ring = rings[r];
                for (int s = 0; s < 4; s++)
                {
                    if (!quadsOfKey.TryGetValue(Key(ring[s], ring[(s + 1) & 3]), out var arr)) continue;
                    foreach (int other in arr)
                    {
                        if (visited[other]) continue;
                        visited[other] = true;
                        queue.Enqueue(other);
                    }
                }
            }
        }

        //clusters: every label-0 corner is a keeper, the other labelled corners join the nearest one
        var clusterOf = new Dictionary<int, long>(); //vert -> cluster id
        var keeperOf = new Dictionary<long, int>();
        var keeperDist = new Dictionary<int, float>();
        for (int r = 0; r < rings.Count; r++)
        {
            var ring = rings[r];
            for (int s = 0; s < 4; s++)
            {
                int v = ring[s];
                if (label.TryGetValue(v, out int lab) && lab == 0 && !clusterOf.ContainsKey(v))
                {
                    // The cluster id is the keeper's own vertex index widened to long, so keeperOf
                    // maps each id back to that index.
                    long id = v; //a keeper is the id of its own cluster
                    clusterOf[v] = id;
                    keeperOf[id] = v;
                }
            }
        }
        lastKeepers = keeperOf.Count;
        for (int r = 0; r < rings.Count; r++)
        {
            var ring = rings[r];
            for (int s = 0; s < 4; s++)
            {
                if (!label.TryGetValue(ring[s], out int lab) || lab == 0) continue; //keepers join nothing
                for (int t = 1; t <= 3; t++)
                {
                    // The offset t picks a neighbour in ring order: 1 and 3 are the two sides, 2
                    // is the diagonal.
                    bool side = t != 2;
                    //label 3 joins across the diagonal, the other labels along the sides
                    if (lab == 3 ? side : !side) continue;
                    int other = ring[(s + t) & 3];
                    if (!label.TryGetValue(other, out int olab) || olab != 0) continue;
                    float d2 = (edit.world[other] - edit.world[ring[s]]).sqrMagnitude;
                    // A corner shared by several quads may see several label-0 neighbours; the
                    // nearest one wins, and the first one on a tie.
                    if (!keeperDist.TryGetValue(ring[s], out float best) || best > d2)
                    {
                        keeperDist[ring[s]] = d2;
                        clusterOf[ring[s]] = other; //the cluster of the nearest label-0 neighbour
                    }
                }
            }
        }

        //the frame's own triangles
        var frameTris = new HashSet<int>();
        for (int r = 0; r < rings.Count; r++)
        {
            // Every frame face touches its own ring's first corner, so scanning that corner's
            // triangles finds both halves.
            edit.TrisOf(rings[r][0], tris);
            foreach (int tri in tris)
            {
                int f = edit.triFace[tri];
                if (f >= 0 && ringOfFace.TryGetValue(f, out int rf) && rf == r)
                {
                    // A two-tri quad face uses the consecutive triangles faceFirstTri and
                    // faceFirstTri+1, the same pair FaceRing checks.
                    frameTris.Add(edit.faceFirstTri[f]);
                    frameTris.Add(edit.faceFirstTri[f] + 1);
                }
            }
        }
        //a joining corner that touches any triangle outside the frame stays where it is
        var frozen = new List<int>();
        foreach (var kv in keeperDist)
        {
            edit.TrisOf(kv.Key, tris);
            for (int i = 0; i < tris.Count; i++)
            {
                // One triangle outside the frame is enough to freeze the corner, because moving it
                // would distort faces that are not part of the quad pattern.
                if (!frameTris.Contains(tris[i])) { frozen.Add(kv.Key); break; }
            }
        }
        // Frozen corners leave clusterOf but stay in keeperDist, which is why lastClustered
        // subtracts them.
        foreach (int c in frozen) clusterOf.Remove(c);
        lastFrozen = frozen.Count;
        lastClustered = keeperDist.Count - frozen.Count;

        //normal flip budget for a collapse
        float cosFlip = Mathf.Cos(Mathf.Clamp(maxFlipDegrees, 1f, 179f) * Mathf.Deg2Rad);
        //how far an open mesh border may bend
        float cosBorderFlip = Mathf.Cos(Mathf.Clamp(borderBendDegrees, 0f, 90f) * Mathf.Deg2Rad);
        // Worked example: joinEdges 1.6 with an average edge of 0.5 gives a reach of 0.8 and
        // reach2 of 0.64; this stays squared to match sqrMagnitude.
        float reach2 = joinEdges * aveEdge * joinEdges * aveEdge;
        System.Func<int, int, float> clusterEdgeCandidate = (absorber, other) =>
        {
            // A return of -1 tells the collapse that the pair is not a candidate: the corner has
            // no cluster, its cluster has no keeper, or the keeper is beyond reach.
            if (!clusterOf.TryGetValue(other, out long id)) return -1f;
            if (!keeperOf.TryGetValue(id, out int keeperId)) return -1f;
            float d2 = (edit.world[keeperId] - edit.world[absorber]).sqrMagnitude;
            if (d2 > reach2) return -1f;
            return d2;
        };

        int removed = DecimateClusterCollapse.Run(edit, regionPoints, clusterOf, keeperOf, cosFlip, cosBorderFlip, maxSide, maxPasses, clusterEdgeCandidate);
        lastCollapses = DecimateClusterCollapse.lastCollapses;
        lastStuck = DecimateClusterCollapse.lastStuck;
        lastRemoved = removed;
        return removed;
    }

    //the four canonical corners of an untouched two-tri quad face in ring order, or null
    public static int[] FaceRing(DecimateMeshEdit edit, int f)
    {
        if (f < 0 || edit.faceCorners[f] != 4 || edit.faceTriCount[f] != 2) return null;
        int t0 = edit.faceFirstTri[f], t1 = t0 + 1;
        if (edit.dead[t0] || edit.dead[t1] || edit.changed[t0] || edit.changed[t1]) return null;
        for (int e = 0; e < 3; e++)
        {
            int a = edit.CanonCorner(t0, e);
            int b = edit.CanonCorner(t0, (e + 1) % 3);
            int c = edit.CanonCorner(t0, (e + 2) % 3);
            if (!edit.TriHas(t1, a) || !edit.TriHas(t1, b)) continue;
            int d = -1;
            for (int i = 0; i < 3; i++)
            {
                int k = edit.CanonCorner(t1, i);
                if (k != a && k != b) d = k;
            }
            // When the second triangle's free corner is missing or equals the first triangle's,
            // the two halves do not form a four-corner quad.
            if (d < 0 || d == c) return null;
            // The result runs a, d, b, c: the shared diagonal a-b sits at positions 0 and 2, so
            // each index and the next one with & 3 make a side.
            return new[] { a, d, b, c };
        }
        return null;
    }

    static void LabelFace(DecimateMeshEdit edit, int[] ring, Dictionary<int, int> label, Vector3 center)
    {
        var r = new int[4];
        //the seed edge's two corners differ by the seed bit, the opposite side by the other bit
        int seed = -1, seedLabel = 1, a, b;
        for (int s = 0; s < 4 && seed < 0; s++)
        {
            // A seed edge must already carry two labels that differ by exactly one bit; an XOR of
            // 3 marks a diagonal pair and is not a usable side.
            if (label.TryGetValue(ring[s], out int p) && label.TryGetValue(ring[(s + 1) & 3], out int q) && ((p ^ q) == 1 || (p ^ q) == 2))
            { seed = s; seedLabel = p ^ q; }
        }
        int known = 0;
        if (seed < 0)
        {
            for (int s = 0; s < 4 && seed < 0; s++)
            {
                // With only one labelled corner, that corner keeps its label and the next corner
                // in ring order takes the 1 bit.
                if (label.TryGetValue(ring[s], out known)) { seed = s; seedLabel = 1; }
            }
            if (seed < 0)
            {
                float best = float.MaxValue;
                for (int s = 0; s < 4; s++)
                {
                    float d = (edit.world[ring[s]] - center).sqrMagnitude;
                    if (d < best) { best = d; seed = s; }
                }
                // With no labelled corner, the corner nearest the brush centre starts at label 0.
                known = 0; seedLabel = 1;
            }
        }
        else label.TryGetValue(ring[seed], out known);
        a = known; b = known ^ seedLabel;
        int cross = 3 ^ seedLabel;
        // Worked example: known=2, seedLabel=1 gives a=2, b=3, cross=2, so the ring reads 2,3,1,0.
        // Adjacent corners always differ by one bit and diagonal corners by both, so every quad
        // gets each of the four labels once.
        r[seed] = a; r[(seed + 1) & 3] = b; r[(seed + 2) & 3] = b ^ cross; r[(seed + 3) & 3] = a ^ cross;
        for (int s = 0; s < 4; s++)
        {
            // Existing labels are never overwritten; a mismatch is only counted in lastConflicts,
            // so one pass always leaves the labels stable.
            if (label.TryGetValue(ring[s], out int existing))
            {
                if (existing != r[s]) lastConflicts++;
            }
            else label[ring[s]] = r[s];
        }
    }

    static long Key(int a, int b)
    {
        int lo = a < b ? a : b, hi = a < b ? b : a;
        // The smaller index goes in the high 32 bits, so both directions of an edge give the same
        // key; the uint cast stops sign extension of hi.
        return ((long)lo << 32) | (uint)hi;
    }

    static void Collect(DecimateMeshEdit edit, Vector3 worldCenter, float worldRadius, Vector3 cameraPos, float maxCameraDist)
    {
        centers1[0] = worldCenter; maxCam1[0] = maxCameraDist;
        CollectMany(edit, centers1, maxCam1, 1, worldRadius, cameraPos);
    }

    static void CollectMany(DecimateMeshEdit edit, Vector3[] centers, float[] maxCams, int count, float worldRadius, Vector3 cameraPos)
    {
        regionPoints.Clear();
        inRegion.Clear();
        regionTris.Clear();
        float r2 = worldRadius * worldRadius;
        // The box around all spheres rejects far vertices before the per-centre distance tests.
        var bounded = new Bounds(centers[0], Vector3.one * (2f * worldRadius));
        for (int i = 1; i < count; i++) bounded.Encapsulate(new Bounds(centers[i], Vector3.one * (2f * worldRadius)));
        int len = edit.verts.Length;
        for (int v = 0; v < len; v++)
        {
            // Only canonical vertices are collected, so duplicates that share a position are
            // counted once.
            if (edit.canon[v] != v) continue;
            Vector3 pos = edit.world[v];
            if (!bounded.Contains(pos)) continue;
            bool innd = false;
            float camD2 = (pos - cameraPos).sqrMagnitude;
            for (int c = 0; c < count && !innd; c++)
            {
                if ((pos - centers[c]).sqrMagnitude > r2) continue;
                // A centre's camera cap of zero or less means no cap. The vertex only needs to
                // meet one centre's sphere and that same centre's cap.
                innd = maxCams[c] <= 0f || camD2 <= maxCams[c] * maxCams[c];
            }
            if (!innd) continue;
            edit.TrisOf(v, tris);
            // Vertices with no triangles are left out of the region.
            if (tris.Count == 0) continue;
            regionPoints.Add(v); inRegion.Add(v);
            for (int i = 0; i < tris.Count; i++) regionTris.Add(tris[i]);
        }
    }
}
