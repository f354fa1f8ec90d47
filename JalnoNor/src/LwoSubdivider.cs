/*
 * Smooths a layer by Catmull-Clark subdivision. Subdivide checks each level against the polygon
 * budget and runs Step once per level, feeding each result into the next. Step builds a fresh
 * layer in a fixed order: it copies the points and maps, adds face points, then edge points (which
 * read the face points), then moves the original corners, then writes the polygons and their
 * per-corner UVs. AddAverage appends each new point and averages its weight and morph values.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Smooths an LWO layer's SubPatch polygons (or, with everyPolygon, all of them) by
/// Catmull-Clark subdivision, level times: every n-gon becomes n quads around a face point,
/// edges shared by two smoothed faces get the averaged edge point, and corner points move to
/// the weighted average of their faces and edges (boundary and creased points follow their
/// boundary). Points also used by unsmoothed polygons stay put. UVs, weight and morph maps are
/// carried along linearly; surfaces stay with their polygons.
/// </summary>
public static class LwoSubdivider
{
    /// <summary>Polygons a layer may reach; a level that would pass it is not run.</summary>
    public static int MaxPolygons = 2000000;

    /// <summary>
    /// Overwritten on every Subdivide call with that run's outcome.
    /// </summary>
    public static string lastReport = "";

    public static int CountSubpatch(LwoLayer layer)
    {
        if (layer == null) return 0;
        int n = 0;
        for (int i = 0; i < layer.polygons.Count; i++) if (layer.IsSubpatch(i)) n++;
        return n;
    }

    /// <summary>A new layer, smoothed up to <paramref name="level"/> times; levelsRun says how
    /// many levels ran (0 leaves a copy of the input).</summary>
    public static LwoLayer Subdivide(LwoLayer layer, int level, bool everyPolygon, out int levelsRun)
    {
        levelsRun = 0;
        if (layer == null) { lastReport = "[LwoSubdivider] no layer"; return null; }
        LwoLayer current = layer;
        int before = layer.polygons.Count;
        // Before each level, grown predicts the polygon count after it: a smoothed n-gon becomes n
        // quads and every other polygon stays one. For example, 10 smoothed quads plus 2 lines
        // give 42.
        for (int l = 0; l < level; l++)
        {
            int smoothed = 0, grown = 0;
            for (int i = 0; i < current.polygons.Count; i++)
            {
                bool sub = everyPolygon || current.IsSubpatch(i);
                if (sub && current.polygons[i].Length >= 3) { smoothed++; grown += current.polygons[i].Length; }
                else grown++;
            }
            // Once a level has nothing to smooth or would pass the budget, no later level runs,
            // since later levels could only grow further.
            if (smoothed == 0 || grown > MaxPolygons) break;
            current = Step(current, everyPolygon);
            levelsRun++;
        }
        // A copy-only step means the caller always gets a new layer, never the input itself.
        if (levelsRun == 0) current = Step(layer, false, true);
        // Step returns a fresh LwoLayer, so the layer's identity fields are copied back here.
        current.name = layer.name;
        current.number = layer.number;
        current.hidden = layer.hidden;
        current.pivot = layer.pivot;
        lastReport = "[LwoSubdivider] layer '" + layer.name + "': " + levelsRun + " of " + level + " level(s), "
            + before + " -> " + current.polygons.Count + " polygons, " + layer.points.Count + " -> " + current.points.Count + " points";
        return current;
    }

    /// <summary>
    /// One undirected edge of the smoothed faces: its ends as first seen, how many smoothed faces
    /// use it, the first two of those faces, and the index of its new point in the output layer.
    /// </summary>
    struct EdgeInfo
    {
        public int a, b;
        public int faces;
        public int faceA, faceB;
        public int point;
    }

    static long EdgeKey(int a, int b)
    {
        // Orders the pair so both directions share one key; (7,3) and (3,7) both give (3<<32)|7.
        return a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
    }

    static LwoLayer Step(LwoLayer src, bool everyPolygon, bool copyOnly = false)
    {
        int np = src.points.Count;
        int nf = src.polygons.Count;
        var smooth = new bool[nf];
        var fixedPoint = new bool[np];
        for (int f = 0; f < nf; f++)
        {
            smooth[f] = !copyOnly && src.polygons[f].Length >= 3 && (everyPolygon || src.IsSubpatch(f));
            // Points used by any unsmoothed polygon are fixed: they never move, and edges ending
            // at them keep a plain midpoint.
            if (!smooth[f]) foreach (int p in src.polygons[f]) if (p >= 0 && p < np) fixedPoint[p] = true;
        }

        var dst = new LwoLayer();
        // The output starts with the source points at the same indices, so old indices stay valid
        // and new points are appended after them.
        dst.points.AddRange(src.points);
        var weights = new List<Dictionary<int, float>>();
        for (int i = 0; i < src.weightMapNames.Count; i++) weights.Add(dst.GetOrAddWeightMap(src.weightMapNames[i]));
        var morphs = new List<Dictionary<int, Vector3>>();
        for (int i = 0; i < src.morphMapNames.Count; i++) morphs.Add(dst.GetOrAddMorphMap(src.morphMapNames[i]));
        for (int i = 0; i < src.weightMapNames.Count; i++) foreach (var kv in src.weightMapValues[i]) weights[i][kv.Key] = kv.Value;
        for (int i = 0; i < src.morphMapNames.Count; i++) foreach (var kv in src.morphMapValues[i]) morphs[i][kv.Key] = kv.Value;
        var uvMaps = new List<LwoUvMap>();
        // UV maps start empty and are filled per corner in the polygon pass.
        foreach (LwoUvMap m in src.uvMaps) { var c = new LwoUvMap { name = m.name }; dst.uvMaps.Add(c); uvMaps.Add(c); }

        // Face points.
        var facePoint = new int[nf];
        for (int f = 0; f < nf; f++)
        {
            facePoint[f] = -1;
            if (!smooth[f]) continue;
            facePoint[f] = AddAverage(src, dst, weights, morphs, src.polygons[f]);
        }

        // Edges of smoothed faces.
        var edges = new Dictionary<long, EdgeInfo>();
        for (int f = 0; f < nf; f++)
        {
            if (!smooth[f]) continue;
            int[] poly = src.polygons[f];
            for (int k = 0; k < poly.Length; k++)
            {
                int a = poly[k], b = poly[(k + 1) % poly.Length];
                long key = EdgeKey(a, b);
                EdgeInfo e;
                // The first face creates the entry and the second sets faceB; a third or later
                // face only raises the count.
                if (!edges.TryGetValue(key, out e)) e = new EdgeInfo { a = a, b = b, faceA = f, faceB = -1 };
                else if (e.faces == 1) e.faceB = f;
                e.faces++;
                edges[key] = e;
            }
        }
        // The keys are copied first because assigning edges[key] while enumerating the dictionary
        // would throw.
        var keys = new List<long>(edges.Keys);
        foreach (long key in keys)
        {
            EdgeInfo e = edges[key];
            e.point = AddAverage(src, dst, weights, morphs, new[] { e.a, e.b });
            // An interior edge with two smoothed faces and no fixed end goes to the average of its
            // ends and both face points; ends (0,0,0) and (2,0,0) with face points (1,1,0) and
            // (1,-1,0) give (1,0,0). Other edges keep the midpoint.
            if (e.faces == 2 && !fixedPoint[e.a] && !fixedPoint[e.b])
                dst.points[e.point] = (src.points[e.a] + src.points[e.b] + dst.points[facePoint[e.faceA]] + dst.points[facePoint[e.faceB]]) * 0.25f;
            edges[key] = e;
        }

        // Corner points.
        var faceSum = new Vector3[np];
        var faceCount = new int[np];
        var edgeSum = new Vector3[np];
        var edgeCount = new int[np];
        var boundarySum = new Vector3[np];
        var boundaryCount = new int[np];
        for (int f = 0; f < nf; f++)
        {
            if (!smooth[f]) continue;
            // A point listed twice in one polygon adds that face point twice.
            foreach (int p in src.polygons[f]) { faceSum[p] += dst.points[facePoint[f]]; faceCount[p]++; }
        }
        foreach (EdgeInfo e in edges.Values)
        {
            // R uses the original edge midpoints, not the moved edge points.
            Vector3 mid = (src.points[e.a] + src.points[e.b]) * 0.5f;
            edgeSum[e.a] += mid; edgeCount[e.a]++;
            edgeSum[e.b] += mid; edgeCount[e.b]++;
            // An edge used by one smoothed face, or by more than two, counts as boundary or
            // crease.
            if (e.faces != 2)
            {
                boundarySum[e.a] += mid; boundaryCount[e.a]++;
                boundarySum[e.b] += mid; boundaryCount[e.b]++;
            }
        }
        for (int p = 0; p < np; p++)
        {
            // Points on no smoothed face, and fixed points, keep their copied position.
            if (faceCount[p] == 0 || fixedPoint[p]) continue;
            Vector3 P = src.points[p];
            // A point on exactly two boundary edges goes to (m1+m2+2P)/4; with P at the origin and
            // midpoints (1,0,0) and (0,1,0) it lands at (0.25,0.25,0).
            if (boundaryCount[p] == 2)
                dst.points[p] = (boundarySum[p] + 2f * P) * 0.25f;
            else if (boundaryCount[p] == 0 && edgeCount[p] == faceCount[p])
            {
                float n = faceCount[p];
                Vector3 Q = faceSum[p] / n, R = edgeSum[p] / n;
                dst.points[p] = (Q + 2f * R + (n - 3f) * P) / n;
            }
        }

        // Polygons.
        for (int f = 0; f < nf; f++)
        {
            int[] poly = src.polygons[f];
            // Polygons beyond the tag list get tag 0.
            int tag = f < src.polygonSurfaceTag.Count ? src.polygonSurfaceTag[f] : 0;
            bool isSub = src.IsSubpatch(f);
            if (!smooth[f])
            {
                int q = dst.polygons.Count;
                dst.polygons.Add((int[])poly.Clone());
                dst.polygonSurfaceTag.Add(tag);
                dst.polygonIsSubpatch.Add(isSub);
                for (int m = 0; m < uvMaps.Count; m++)
                    foreach (int p in poly)
                    {
                        Vector2 uv;
                        // Corner UVs are keyed by polygon index, so they are re-keyed to the
                        // polygon's new index q.
                        if (src.uvMaps[m].TryGetCorner(p, f, out uv)) uvMaps[m].perCorner[LwoUvMap.CornerKey(p, q)] = uv;
                    }
                continue;
            }
            int n = poly.Length;
            for (int k = 0; k < n; k++)
            {
                // Each corner k yields the quad of cur, its next edge point, the face point and
                // its previous edge point, keeping the original winding.
                int prev = poly[(k + n - 1) % n], cur = poly[k], next = poly[(k + 1) % n];
                // These lookups cannot miss because every edge of a smoothed face was added above.
                int eNext = edges[EdgeKey(cur, next)].point, ePrev = edges[EdgeKey(prev, cur)].point;
                int q = dst.polygons.Count;
                dst.polygons.Add(new[] { cur, eNext, facePoint[f], ePrev });
                dst.polygonSurfaceTag.Add(tag);
                dst.polygonIsSubpatch.Add(isSub);
                for (int m = 0; m < uvMaps.Count; m++)
                {
                    Vector2 uvPrev, uvCur, uvNext;
                    // A corner with no UV in this map gives its quad no UVs in it; a missing
                    // neighbour UV falls back to the corner's own.
                    if (!src.uvMaps[m].TryGetCorner(cur, f, out uvCur)) continue;
                    if (!src.uvMaps[m].TryGetCorner(prev, f, out uvPrev)) uvPrev = uvCur;
                    if (!src.uvMaps[m].TryGetCorner(next, f, out uvNext)) uvNext = uvCur;
                    Vector2 uvFace = Vector2.zero;
                    int have = 0;
                    foreach (int p in poly)
                    {
                        Vector2 u;
                        if (src.uvMaps[m].TryGetCorner(p, f, out u)) { uvFace += u; have++; }
                    }
                    // The face UV averages only the corners that have one.
                    uvFace = have > 0 ? uvFace / have : uvCur;
                    var map = uvMaps[m].perCorner;
                    map[LwoUvMap.CornerKey(cur, q)] = uvCur;
                    // Edge UVs are computed per face, so a UV seam along a shared edge stays split
                    // between its polygons.
                    map[LwoUvMap.CornerKey(eNext, q)] = (uvCur + uvNext) * 0.5f;
                    map[LwoUvMap.CornerKey(facePoint[f], q)] = uvFace;
                    map[LwoUvMap.CornerKey(ePrev, q)] = (uvPrev + uvCur) * 0.5f;
                }
            }
        }
        return dst;
    }

    /// <summary>Adds a point at the average of the given points, with their weights and
    /// morphs averaged too; returns its index.</summary>
    static int AddAverage(LwoLayer src, LwoLayer dst, List<Dictionary<int, float>> weights, List<Dictionary<int, Vector3>> morphs, int[] pts)
    {
        Vector3 sum = Vector3.zero;
        foreach (int p in pts) sum += src.points[p];
        int index = dst.points.Count;
        dst.points.Add(sum / pts.Length);
        for (int w = 0; w < weights.Count; w++)
        {
            float s = 0f;
            int have = 0;
            foreach (int p in pts) { float v; if (src.weightMapValues[w].TryGetValue(p, out v)) { s += v; have++; } }
            // The sum is divided by the full point count, so an absent value counts as 0: weights
            // 1 and absent give 0.5. The entry is only written when at least one value exists.
            if (have > 0) weights[w][index] = s / pts.Length;
        }
        for (int m = 0; m < morphs.Count; m++)
        {
            Vector3 s = Vector3.zero;
            int have = 0;
            foreach (int p in pts) { Vector3 v; if (src.morphMapValues[m].TryGetValue(p, out v)) { s += v; have++; } }
            if (have > 0) morphs[m][index] = s / pts.Length;
        }
        return index;
    }
}
