using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Finds the ridges of a mesh from its own geometry. A ridge here is where the surface turns: across every edge the change between the averaged normals at its two
/// ends, divided by the length of the edge. The crossings found inside triangles are stored as texture-space segments, joined into lines through shared mesh edges,
/// filtered by length and angle and finally smoothed along each line.
///
/// Welding happens first: meshes are often built with a vertex per face, so attribute seams go through the same positions repeatedly, and measuring across them
/// would report a line at every attribute boundary.
/// </summary>
public class RoundedEdgeRidges : MonoBehaviour
{
    /// <summary>Drops every cached table.</summary>
    public void Clear()
    {
        cache.Clear();
    }

    /// <summary>The table for <paramref name="mesh"/>, built once and reused while the mesh and the settings it depends on stay the same.</summary>
    public ConvexEdgeTable GetTable(Mesh mesh, float floorDeg, int layerRes)
    {
        if (mesh == null) { return null; }

        Entry entry;
        // A cached table is reused only while the vertex count, floor, Feature Size, Min Length
        // and layer resolution all match. Edits to the mesh that keep its vertex count, and
        // changes to any other field on this component, return the old table until Clear is
        // called.
        var cached = cache.TryGetValue(mesh, out entry) && entry != null && entry.table != null && entry.vertexCount == mesh.vertexCount
                     && Mathf.Approximately(entry.floorDeg, floorDeg) && Mathf.Approximately(entry.featurePx, featurePx)
                     && Mathf.Approximately(entry.minLengthPx, minLengthPx)
                     && entry.layerRes == layerRes;
        if (cached) { return entry.table; }

        entry = new Entry { table = Build(mesh, floorDeg, layerRes), vertexCount = mesh.vertexCount, floorDeg = floorDeg,
                            featurePx = featurePx, minLengthPx = minLengthPx, layerRes = layerRes };
        cache[mesh] = entry;
        return entry.table;
    }

    /// <summary>The ridges of the mesh itself. <paramref name="floorDeg"/> is the turn below which a crossing is not drawn;
    /// <paramref name="layerRes"/> is the resolution of the layer being worked on, which is the unit the pixel settings are measured in.</summary>
    public ConvexEdgeTable Build(Mesh mesh, float floorDeg, int layerRes)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var table = new ConvexEdgeTable { vertexCount = mesh.vertexCount, bands = new ConvexEdgeTable.Band[0] };
        var pos = mesh.vertices;
        var uvs = mesh.uv;
        // Without one UV per vertex there is no texture space to place segments in, so an empty
        // table is returned.
        if (uvs == null || uvs.Length != pos.Length) { return table; }

        var elements = mesh.normals;
        bool haveNormals = elements != null && elements.Length == pos.Length;

        // Weld coincident positions (positions as exact keys: copies of a vertex carry the same position value).
        var map = new int[pos.Length];
        var first = new Dictionary<Vector3, int>(pos.Length);
        var elementSum = new List<Vector3>(pos.Length / 2);
        for (int v = 0; v < pos.Length; v++)
        {
            int w;
            if (!first.TryGetValue(pos[v], out w)) { w = elementSum.Count; first[pos[v]] = w; elementSum.Add(pos[v]); }
            map[v] = w;
        }

        int W = elementSum.Count;
        var weldPos = elementSum.ToArray();
        var weldN = new Vector3[W];

        var triList = new List<int>();
        var triSub = new List<int>();
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            if (mesh.GetTopology(s) != MeshTopology.Triangles) { continue; }
            var indices = mesh.GetTriangles(s);
            for (int i = 0; i + 2 < indices.Length; i += 3) { triList.Add(indices[i]); triList.Add(indices[i + 1]); triList.Add(indices[i + 2]); triSub.Add(s); }
        }

        // Texture pixels per unit of mesh length, from the ratio of the total texture area to the total surface area.
        int triN = triSub.Count;
        double uvArea = 0, jacArea = 0;
        for (int i = 0; i < triN; i++)
        {
            int a = triList[i * 3], b = triList[i * 3 + 1], c = triList[i * 3 + 2];
            var e1 = uvs[b] - uvs[a]; var e2 = uvs[c] - uvs[a];
            uvArea += Mathf.Abs(e1.x * e2.y - e1.y * e2.x) * 0.5;
            jacArea += Vector3.Cross(pos[b] - pos[a], pos[c] - pos[a]).magnitude * 0.5;
        }

        float pxPerWorld;
        if (!(uvArea > 1e-20) || !(jacArea > 1e-20))
        {
            // No texture or surface area to compare: fall back to the scale the mesh's own bounds imply.
            var bounds = mesh.bounds;
            pxPerWorld = Mathf.Max(1, layerRes) / Mathf.Max(1e-6f, bounds.size.magnitude);
        }
        else
        {
            // Layer pixels per mesh unit is the layer resolution times the square root of the
            // ratio of texture area to surface area. For example, 1024 px with a UV area of 0.5
            // and a surface area of 2 gives 1024 × 0.5 = 512 px per unit.
            pxPerWorld = (float)(Mathf.Max(1, layerRes) * System.Math.Sqrt(uvArea / jacArea));
        }

        this.lastPxPerWorld = pxPerWorld;

        // Normal sums at welded vertices: the mesh's own normals when it has them, area-weighted face normals otherwise.
        if (haveNormals) { for (int v = 0; v < pos.Length; v++) { weldN[map[v]] += elements[v]; } }
        else
        {
            for (int i = 0; i < triN; i++)
            {
                int wa = map[triList[i * 3]], wb = map[triList[i * 3 + 1]], wc = map[triList[i * 3 + 2]];
                var face = Vector3.Cross(weldPos[wb] - weldPos[wa], weldPos[wc] - weldPos[wa]);
                weldN[wa] += face; weldN[wb] += face; weldN[wc] += face;
            }
        }

        // A vertex whose normals cancel out, or that no triangle touches, gets an up normal so
        // that later angles stay defined.
        for (int w = 0; w < W; w++) { weldN[w] = weldN[w].sqrMagnitude > 1e-20f ? weldN[w].normalized : Vector3.up; }

        // Unique edges: child (lowest welded index) and parent (highest).
        var childParent = new Dictionary<long, int>(triN * 2);
        var childIndex = new List<int>(triN * 2);
        var parentIndex = new List<int>(triN * 2);
        for (int i = 0; i < triN; i++) for (int k = 0; k < 3; k++)
        {
            int a = map[triList[i * 3 + k]], b = map[triList[i * 3 + (k + 1) % 3]];
            // An edge whose two ends welded into one vertex has no length and is skipped.
            if (a == b) { continue; }
            int c = a < b ? a : b, p = a < b ? b : a;
            // The child index goes in the high 32 bits and the parent in the low 32 bits. The cast
            // to uint keeps a parent index from sign-extending into the child bits, so c=1, p=2
            // gives 0x1_00000002, and the two directions of an edge share one key.
            long key = (long)c << 32 | (uint)p;
            if (childParent.ContainsKey(key)) { continue; }
            childParent[key] = childIndex.Count; childIndex.Add(c); parentIndex.Add(p);
        }

        // Neighbour lists in compressed rows.
        int E = childIndex.Count;
        var degree = new int[W + 1];
        for (int e = 0; e < E; e++) { degree[childIndex[e]]++; degree[parentIndex[e]]++; }
        var csrStart = new int[W + 1];
        // Prefix sum of the degrees. For example, degrees 2 and 3 give starts 0, 2 and 5, and each
        // vertex's neighbours lie in the range from its start to the next start.
        for (int v = 0; v < W; v++) { csrStart[v + 1] = csrStart[v] + degree[v]; }
        var csrFill = new int[W];
        var csrNeighbour = new int[csrStart[W]];
        for (int e = 0; e < E; e++)
        {
            int c = childIndex[e], p = parentIndex[e];
            csrNeighbour[csrStart[c] + csrFill[c]] = p; csrFill[c]++;
            csrNeighbour[csrStart[p] + csrFill[p]] = c; csrFill[p]++;
        }

        double edgeLength = 0;
        for (int e = 0; e < E; e++) { edgeLength += (weldPos[parentIndex[e]] - weldPos[childIndex[e]]).magnitude; }
        float averageEdgeLength = E > 0 ? (float)(edgeLength / E) : 0f;
        lastAvgEdgePx = averageEdgeLength * pxPerWorld;
        lastSmoothCapped = false;

        // The Feature Size in mesh-space units, and the fine smoothing, which never reaches past the Feature Size.
        float reach = Mathf.Max(0f, featurePx) / pxPerWorld;
        float fineNeedPx = featurePx > 0f ? Mathf.Min(Mathf.Max(0f, fineSmoothPx), featurePx) : 0f;
        int finePasses = PassesFor(fineNeedPx, pxPerWorld, averageEdgeLength);
        int featurePasses = PassesFor(featurePx, pxPerWorld, averageEdgeLength);

        // The turn of a copy of the normals smoothed over the Feature Size, per vertex.
        float[] fineDetail = null;
        if (featurePasses > 0)
        {
            // The Feature Size smoothing runs on a copy, because weldN must keep only the fine
            // smoothing for the ridge search.
            var fineNormals = (Vector3[])weldN.Clone();
            SmoothNormals(fineNormals, featurePasses, W, csrStart, csrNeighbour);
            fineDetail = new float[W];
            for (int e = 0; e < E; e++)
            {
                int c = childIndex[e], p = parentIndex[e];
                var delta = weldPos[p] - weldPos[c];
                float el = delta.magnitude;
                // Only convex turns count: the normals must spread apart in the direction of the
                // edge. Zero-length edges are skipped to avoid a division by zero.
                if (el <= 1e-12f || Vector3.Dot(fineNormals[p] - fineNormals[c], delta) <= 0f) { continue; }
                // The turn is in radians per unit of length. For example, 90° across an edge of
                // 0.5 gives (π/2) / 0.5 ≈ 3.14.
                float turn = Vector3.Angle(fineNormals[c], fineNormals[p]) * Mathf.Deg2Rad / el;
                if (turn > fineDetail[c]) { fineDetail[c] = turn; }
                if (turn > fineDetail[p]) { fineDetail[p] = turn; }
            }
        }

        if (finePasses > 0) { SmoothNormals(weldN, finePasses, W, csrStart, csrNeighbour); }

        lastSmoothIterations = featurePasses;
        lastFineIterations = finePasses;

        // Reach of the peak test, in mesh-space units.
        float ridgeReach = Mathf.Max(fineNeedPx / pxPerWorld, 2f * averageEdgeLength);

        // Per vertex: the steepest convex turn over its edges and the direction it was found along.
        var ridgeTurn = new float[W];
        var ridgeDir = new Vector3[W];
        for (int e = 0; e < E; e++)
        {
            int c = childIndex[e], p = parentIndex[e];
            var delta = weldPos[p] - weldPos[c];
            float el = delta.magnitude;
            float turn = 0f;
            if (el > 1e-12f && Vector3.Dot(weldN[p] - weldN[c], delta) > 0f) { turn = Vector3.Angle(weldN[c], weldN[p]) * Mathf.Deg2Rad / el; }
            if (turn > ridgeTurn[c]) { ridgeTurn[c] = turn; ridgeDir[c] = delta; }
            if (turn > ridgeTurn[p]) { ridgeTurn[p] = turn; ridgeDir[p] = -delta; }
        }

        // Project each direction onto the vertex's tangent plane.
        for (int v = 0; v < W; v++)
        {
            // Removes the component along the normal. A direction that is parallel to the normal,
            // or that no edge set, becomes zero and the vertex is skipped.
            var tangent = ridgeDir[v] - weldN[v] * Vector3.Dot(ridgeDir[v], weldN[v]);
            ridgeDir[v] = tangent.sqrMagnitude > 1e-24f ? tangent.normalized : Vector3.zero;
        }

        // Slope of the turn along that direction: a least-squares fit over the vertex's neighbours.
        var turnSlope = new float[W];
        for (int v = 0; v < W; v++)
        {
            if (ridgeDir[v] == Vector3.zero) { continue; }
            float num = 0f, den = 0f;
            for (int q = csrStart[v]; q < csrStart[v + 1]; q++)
            {
                int nb = csrNeighbour[q];
                float along = Vector3.Dot(weldPos[nb] - weldPos[v], ridgeDir[v]);
                // Least-squares slope through the vertex: the sum of Δturn × distance over the sum
                // of distance².
                num += (ridgeTurn[nb] - ridgeTurn[v]) * along;
                den += along * along;
            }
            turnSlope[v] = den > 1e-24f ? num / den : 0f;
        }

        float scale = Mathf.Max(0.01f, scalePx) / pxPerWorld;
        // The floor in degrees is spread over the scale distance to get a turn rate. For example,
        // 10° with scalePx 4 at 512 px per unit gives a scale of 0.0078, so the gate is 0.1745 /
        // 0.0078 ≈ 22.3 rad per unit.
        float gate = Mathf.Max(0f, floorDeg) * Mathf.Deg2Rad / Mathf.Max(1e-12f, scale);
        var bands = new List<ConvexEdgeTable.Band>();
        var corner = new int[3];
        var triWeld = new int[3];
        var sep = new float[3];
        var brK = new Vector2[2];
        var brTurn = new float[2];
        var brW = new float[2];
        var brFine = new float[2];
        int coarseRejected = 0, flatPeaks = 0;
        var endKeyA = new long[2];
        var endKey = new Vector3[2];
        var crossA = new List<long>();
        var crossB = new List<long>();
        var bandLength = new List<float>();
        float worstDeviation = 0f;

        for (int i = 0; i < triN; i++)
        {
            for (int k = 0; k < 3; k++) { corner[k] = triList[i * 3 + k]; triWeld[k] = map[corner[k]]; }
            if (ridgeTurn[triWeld[0]] < gate && ridgeTurn[triWeld[1]] < gate && ridgeTurn[triWeld[2]] < gate) { continue; }

            var dir = ridgeDir[triWeld[0]];
            if (dir == Vector3.zero) { continue; }
            // The ridge direction of each corner is only defined up to sign. A corner whose
            // direction points against corner 0 has its slope negated, so a sign change below
            // means a real peak and not a flipped axis.
            for (int k = 0; k < 3; k++) { sep[k] = Vector3.Dot(ridgeDir[triWeld[k]], dir) < 0f ? -turnSlope[triWeld[k]] : turnSlope[triWeld[k]]; }

            // A ridge crosses where the slope of the turn changes sign along a triangle edge.
            int zc = 0;
            // The loop stops at two crossings, so each triangle yields at most one segment.
            for (int k1 = 0; k1 < 3 && zc < 2; k1++)
            {
                int a = k1, b = (k1 + 1) % 3;
                float ca = sep[a], cb = sep[b];
                if (!((ca > 0f && cb < 0f) || (ca < 0f && cb > 0f))) { continue; }
                int hi = ca > 0f ? a : b, lo = ca > 0f ? b : a;
                var delta = weldPos[triWeld[lo]] - weldPos[triWeld[hi]];
                float dOfT = Vector3.Dot(delta, dir);
                // The corner with the positive slope must lie behind the negative one along the
                // direction. Otherwise the turn falls rather than peaks across the crossing.
                if (dOfT <= 0f) { continue; }
                brW[zc] = (sep[hi] - sep[lo]) / Mathf.Max(1e-12f, dOfT);
                // Linear position of the zero along the edge. For example, slopes of 2 and -1 give
                // t = 2 / 3, closer to the negative end.
                float t = ca / (ca - cb);
                brK[zc] = Vector2.Lerp(uvs[corner[a]], uvs[corner[b]], t);
                brTurn[zc] = Mathf.Lerp(ridgeTurn[triWeld[a]], ridgeTurn[triWeld[b]], t);
                brFine[zc] = fineDetail != null ? Mathf.Lerp(fineDetail[triWeld[a]], fineDetail[triWeld[b]], t) : 0f;
                endKey[zc] = Vector3.Lerp(weldPos[triWeld[a]], weldPos[triWeld[b]], t);
                int wA = triWeld[a] < triWeld[b] ? triWeld[a] : triWeld[b], wB = triWeld[a] < triWeld[b] ? triWeld[b] : triWeld[a];
                // Two segments in neighbouring triangles that cross the same welded edge get the
                // same key here. This is what joins them into lines later, across UV seams too.
                endKeyA[zc] = (long)wA << 32 | (uint)wB; // the welded edge crossed, shared by the segments on either side of it
                zc++;
            }

            if (zc < 2) { continue; }
            float peak = 0.5f * (brTurn[0] + brTurn[1]);
            if (peak < gate) { continue; } // sub-gate crossing

            // Reject a crossing whose turn does not peak sharply across it.
            if (ridgeSharpness > 0f && ridgeReach > 1e-12f)
            {
                float half = ridgeReach * 0.5f;
                // This is the curvature a parabola would need to fall from the peak to zero over
                // half the reach. The averaged slope change across the two crossings must at least
                // match it. For example, sharpness 1, a peak of 20 and half = 0.01 require 200000.
                float broad = ridgeSharpness * peak / (half * half);
                if (0.5f * (brW[0] + brW[1]) < broad) { flatPeaks++; continue; }
            }

            // Without a Feature Size, the angle is the peak rate applied over the scale distance,
            // capped at 160°.
            float cap = Mathf.Min(160f, peak * scale * Mathf.Rad2Deg);

            // With a Feature Size, the angle is the turn measured over it, and crossings that stay too soft there are dropped.
            if (fineDetail != null)
            {
                // The fine turn rate times the Feature Size distance gives the bend in degrees
                // across the feature.
                float bendDeg = 0.5f * (brFine[0] + brFine[1]) * reach * Mathf.Rad2Deg;
                // A single crossing needs only a fraction of the coarse angle. For example, 20° ×
                // 0.5 = 10°. The whole line must still reach the full 20° below.
                if (bendDeg < coarseBendDeg * Mathf.Clamp01(holdFraction))
                {
                    coarseRejected++;
                    continue;
                }
                cap = Mathf.Min(160f, bendDeg);
            }

            if (cap > worstDeviation) { worstDeviation = cap; }
            var band = new ConvexEdgeTable.Band { deviation = cap, uvA = brK[0], uvB = brK[1], submesh = triSub[i] };
            bands.Add(band);
            crossA.Add(endKeyA[0]); crossB.Add(endKeyA[1]);
            bandLength.Add(Vector3.Distance(endKey[0], endKey[1]));
        }

        // Join segments that share a crossed edge into lines.
        int result = bands.Count;
        var parent = new int[result];
        for (int i = 0; i < result; i++) { parent[i] = i; }
        var slots = new Dictionary<long, int>(result * 2);
        for (int i = 0; i < result; i++) for (int end = 0; end < 2; end++)
        {
            long key = end == 0 ? crossA[i] : crossB[i];
            int j;
            // The first segment to reach an edge key claims it. Later segments on the same key are
            // unioned with it, so three or more segments on one edge end up in a single group.
            if (slots.TryGetValue(key, out j)) { Union(parent, i, j); }
            else { slots[key] = i; }
        }

        var length = new Dictionary<int, float>();
        for (int i = 0; i < result; i++)
        {
            int group = Find(parent, i);
            float l;
            length.TryGetValue(group, out l);
            length[group] = l + bandLength[i];
        }

        lastLines = length.Count;
        lastLinesDropped = 0;
        lastWeakLinesDropped = 0;

        // The sharpest turn of each line.
        var maximum = new Dictionary<int, float>();
        for (int i = 0; i < result; i++)
        {
            int group = Find(parent, i);
            float m;
            if (!maximum.TryGetValue(group, out m) || bands[i].deviation > m) { maximum[group] = bands[i].deviation; }
        }

        // A line is dropped whole when it is shorter than the minimum length, or, with a Feature Size, when it never reaches the coarse angle.
        float minLength = Mathf.Max(Mathf.Max(0f, minLengthPx), Mathf.Max(0f, featurePx) * Mathf.Max(0f, autoMinLengthFactor)) / pxPerWorld;
        var drop = new HashSet<int>();
        foreach (var line in length)
        {
            if (minLength > 0f && line.Value < minLength) { drop.Add(line.Key); lastLinesDropped++; }
            else if (fineDetail != null && maximum[line.Key] < coarseBendDeg) { drop.Add(line.Key); lastWeakLinesDropped++; }
        }

        var kept = new List<ConvexEdgeTable.Band>(result);
        var keptA = new List<long>(result);
        var keptB = new List<long>(result);
        worstDeviation = 0f;
        for (int i = 0; i < result; i++)
        {
            int group = Find(parent, i);
            if (drop.Contains(group)) { continue; }
            var keep = bands[i];
            if (fineDetail != null)
            {
                // Every segment takes the sharpest angle of its line, so a line shows one angle
                // along its whole length.
                keep.deviation = maximum[group];
            }
            kept.Add(keep); keptA.Add(crossA[i]); keptB.Add(crossB[i]);
            if (keep.deviation > worstDeviation) { worstDeviation = keep.deviation; }
        }

        bands = kept;
        SmoothLines(bands, keptA, keptB);

        lastFlatRejected = flatPeaks;
        lastCoarseRejected = coarseRejected;
        table.bands = bands.ToArray();
        lastWelded = W;
        lastSegments = table.bands.Length;
        lastSharpest = worstDeviation;
        lastBuildMs = clock.ElapsedMilliseconds;
        if (logBuild)
        {
            Debug.Log($"[RoundedEdgeRidges] '{mesh.name}' {pos.Length} verts ({W} welded), {triN} tris: {lastSegments} ridge segment(s) over {floorDeg} deg per {scale:G3} units, sharpest {worstDeviation:F1} deg | " +
                      $"layer {layerRes} px, {pxPerWorld:G4} px per unit, avg edge {lastAvgEdgePx:F2} px | " +
                      $"Feature Size {featurePx:0} px = {featurePasses} smoothing passes" + (lastSmoothCapped ? " (CAPPED at maxSmoothIterations)" : string.Empty) + " | " +
                      $"fine {fineNeedPx:0.#} px = {finePasses} passes, " +
                      $"{coarseRejected} crossing(s) under {coarseBendDeg:0} deg across the feature dropped | peak test {ridgeSharpness:0.00}: " +
                      $"{flatPeaks} flat crossing(s) dropped | " +
                      $"Min Length {minLengthPx:0} px (at least Feature Size x {autoMinLengthFactor:0.##}): {lastLines} lines, {lastLinesDropped} too short dropped, {lastWeakLinesDropped} never reach {coarseBendDeg:0} deg dropped | " +
                      $"{lastBuildMs} ms");
        }

        return table;
    }

    /// <summary>The narrowest corner that should be picked out, in layer pixels.</summary>
    public float featurePx;
    /// <summary>Lines shorter than this, in layer pixels, are dropped.</summary>
    public float minLengthPx;
    /// <summary>How sharply the turn must peak across a crossing for it to be kept; 0 turns the test off.</summary>
    public float ridgeSharpness;

    /// <summary>Readouts of the last build.</summary>
    public int lastWeakLinesDropped;
    public int lastWelded;
    public int lastSegments;
    public float lastSharpest;
    public long lastBuildMs;
    public int lastSmoothIterations;
    public int lastLines;
    public int lastLinesDropped;
    public float lastPxPerWorld;
    public float lastAvgEdgePx;
    public bool lastSmoothCapped;
    public int lastFlatRejected;
    public int lastCoarseRejected;
    public int lastFineIterations;

    public bool logBuild = true;
    public float scalePx = 4f;

    /// <summary>Smoothing passes per squared edge-length of the distance to be smoothed over.</summary>
    public float smoothPassScale = 0.6f;

    /// <summary>The most passes a single smoothing is allowed to run.</summary>
    public int maxSmoothIterations = 1500;

    /// <summary>The fine smoothing of the normals the ridges are found on, in layer pixels; never more than the Feature Size.</summary>
    public float fineSmoothPx = 4f;

    /// <summary>With a Feature Size, lines whose sharpest turn stays below this angle are dropped.</summary>
    public float coarseBendDeg = 20f;

    /// <summary>Fraction of <see cref="coarseBendDeg"/> below which a single crossing is dropped.</summary>
    public float holdFraction = 0.5f;

    /// <summary>Iterations of the smoothing along each found line.</summary>
    public int lineSmoothPasses = 8;

    /// <summary>How many Feature Sizes a line must run at least to be kept, past the explicit Min Length (whichever is longer wins).</summary>
    public float autoMinLengthFactor = 1f;

    readonly Dictionary<Mesh, Entry> cache = new Dictionary<Mesh, Entry>();

    /// <summary>Plain averaging of each vertex's normal with its neighbours', renormalised. Jacobi: each pass writes a fresh array from the previous one, so the
    /// result does not depend on the order vertices are visited; vertices are processed in parallel chunks.</summary>
    static void SmoothNormals(Vector3[] N, int iters, int W, int[] start, int[] nbr)
    {
        var sx = new float[W]; var sy = new float[W]; var sz = new float[W];
        var dx = new float[W]; var dy = new float[W]; var dz = new float[W];
        for (int v = 0; v < W; v++) { sx[v] = N[v].x; sy[v] = N[v].y; sz[v] = N[v].z; }
        for (int it = 0; it < iters; it++)
        {
            float[] rx = sx, ry = sy, rz = sz, x = dx, y = dy, z = dz;
            // Work is split into chunks of 4096 vertices. Each chunk writes only its own range of
            // the target arrays and reads only the source arrays, so the chunks do not conflict.
            System.Threading.Tasks.Parallel.For(0, (W + 4095) / 4096, chunk =>
            {
                int wMin = chunk * 4096, wMax = System.Math.Min(W, wMin + 4096);
                for (int v = wMin; v < wMax; v++)
                {
                    float ax = rx[v], ay = ry[v], az = rz[v];
                    for (int q = start[v]; q < start[v + 1]; q++) { int w = nbr[q]; ax += rx[w]; ay += ry[w]; az += rz[w]; }
                    float lenSq = ax * ax + ay * ay + az * az;
                    if (lenSq > 1e-20f) { float inv = 1f / (float)System.Math.Sqrt(lenSq); x[v] = ax * inv; y[v] = ay * inv; z[v] = az * inv; }
                    else { x[v] = rx[v]; y[v] = ry[v]; z[v] = rz[v]; }
                }
            });
            // Swaps the buffers so the next pass reads this pass's result. After the last pass,
            // sx, sy and sz hold the result.
            var tx = sx; sx = dx; dx = tx; var ty = sy; sy = dy; dy = ty; var tz = sz; sz = dz; dz = tz;
        }
        for (int v = 0; v < W; v++) { N[v] = new Vector3(sx[v], sy[v], sz[v]); }
    }

    /// <summary>Jacobi smoothing of the segments' UV endpoints along their lines: each iteration moves every endpoint joined to exactly two others to
    /// (center * 2 + a + b) / 4 of the previous iteration; ends and junctions keep their value.</summary>
    void SmoothLines(List<ConvexEdgeTable.Band> bands, List<long> keyA, List<long> keyB)
    {
        int n = bands.Count;
        if (lineSmoothPasses <= 0 || n == 0) { return; }
        var indexOf = new Dictionary<(long comp, int u, int v), int>(n * 2);
        var px = new List<Vector2>(n * 2); var nA = new List<int>(n * 2); var nB = new List<int>(n * 2);
        var deg = new List<int>(n * 2);
        var startIdx = new int[n]; var endIdx = new int[n];
        for (int i = 0; i < n; i++)
        {
            for (int e = 0; e < 2; e++)
            {
                var p = e == 0 ? bands[i].uvA : bands[i].uvB;
                long comp = e == 0 ? keyA[i] : keyB[i];
                // Endpoints are matched by the crossed edge key plus the UV rounded to 2^20 steps
                // per unit. Ends on one edge meet only when their UVs agree, which keeps the two
                // sides of a UV seam apart.
                var key = (comp, Mathf.RoundToInt(p.x * 0x100000), Mathf.RoundToInt(p.y * 0x100000));
                if (!indexOf.TryGetValue(key, out int v)) { v = px.Count; indexOf[key] = v; px.Add(p); nA.Add(-1); nB.Add(-1); deg.Add(0); }
                if (e == 0) startIdx[i] = v; else endIdx[i] = v;
            }
            int a = startIdx[i], b = endIdx[i];
            // A segment whose two ends land on the same point adds no link.
            if (a != b)
            {
                Link(nA, nB, deg, a, b);
                Link(nA, nB, deg, b, a);
            }
        }
        int pointCount = px.Count;
        var tap = px.ToArray(); var nextTaps = new Vector2[pointCount];

        for (int it = 0; it < lineSmoothPasses; it++)
        {
            for (int v = 0; v < pointCount; v++)
            {
                if (deg[v] == 2)
                {
                    // Half the point's own value plus a quarter of each neighbour. The weights sum
                    // to 1, so a straight, evenly spaced line does not move.
                    nextTaps[v] = tap[v] * 0.5f + (tap[nA[v]] + tap[nB[v]]) * 0.25f;
                }
                else { nextTaps[v] = tap[v]; }
            }
            var swap = tap; tap = nextTaps; nextTaps = swap;
        }
        for (int i = 0; i < n; i++)
        {
            var b = bands[i];
            b.uvA = tap[startIdx[i]]; b.uvB = tap[endIdx[i]];
            bands[i] = b;
        }
    }

    /// <summary>Records 'to' as a partner of 'from': the first two distinct partners fill the two slots, every partner counts toward the degree.</summary>
    static void Link(List<int> nA, List<int> nB, List<int> nDeg, int from, int to)
    {
        // A repeated partner is ignored. A third distinct partner still raises the degree, which
        // marks a junction that is never moved.
        if (nA[from] == to || nB[from] == to) { return; }
        int d = nDeg[from];
        if (d == 0) nA[from] = to;
        else if (d == 1) nB[from] = to;
        nDeg[from] = d + 1;
    }

    /// <summary>Smoothing passes needed to reach <paramref name="px"/> layer pixels: <see cref="smoothPassScale"/> times the square of that distance in
    /// average edge lengths, capped at <see cref="maxSmoothIterations"/> and at least one.</summary>
    int PassesFor(float px, float pxPerWorld, float avgEdge)
    {
        if (px <= 0f || avgEdge <= 1e-12f) { return 0; }
        // The distance is measured in average edges and the passes grow with its square. For
        // example, 32 px at 512 px per unit with 0.01-unit edges gives n = 6.25 and 0.6 × 39 =
        // 23.4, which rounds up to 24 passes.
        float n = px / pxPerWorld / avgEdge;
        double passes = (double)smoothPassScale * n * n;
        int limit = Mathf.Max(0, maxSmoothIterations);
        if (passes > limit)
        {
            lastSmoothCapped = true;
            passes = limit;
        }
        // Any positive request runs at least one pass. A zero cap still yields one pass.
        return Mathf.Max(1, (int)System.Math.Ceiling(passes));
    }

    static void Union(int[] parent, int a, int b)
    {
        int ra = Find(parent, a), rb = Find(parent, b);
        if (ra != rb) parent[ra] = rb;
    }

    static int Find(int[] parent, int i)
    {
        // Path halving: each step points a node at its grandparent, which shortens later lookups.
        while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
        return i;
    }

    class Entry
    {
        public ConvexEdgeTable table;
        public int vertexCount;
        public float floorDeg;
        public float featurePx;
        public float minLengthPx;
        public int layerRes;
    }
}
