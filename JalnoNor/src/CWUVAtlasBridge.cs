/*
 * Computes the atlas in three stages, all run synchronously by TryUnwrap. A flood fill over welded
 * edges groups faces into charts. Each chart is then projected onto the plane of its seed face's
 * normal, and the chart bounds are shelf-packed into a square of the requested resolution,
 * shrinking the scale until they fit. Progress, the cancel flag and the last warning live in
 * static fields, so GetProgress and RequestCancel can be called from another thread during an
 * unwrap, and each new TryUnwrap resets them. TryUnwrap wraps Unwrap so the running flag is
 * cleared however Unwrap ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

/// <summary>
/// UV atlas generation: splits a triangle mesh into charts, flattens each chart and packs the
/// charts into one square atlas. Vertices are split where charts meet; xrefs maps every output
/// vertex back to its input vertex. Runs on a worker thread; progress and cancel are shared.
/// </summary>
public static class CWUVAtlasBridge
{
    /// <summary>
    /// Only positions and indices are required; each per-face array may be null or shorter than the
    /// face count, and faces past its end get the default (not ignored, group 0, density 1).
    /// </summary>
    public struct UnwrapInput
    {
        public Vector3[] positions;
        public int[] indices;
        public Vector3[] normals;
        public Vector2[] uvs;
        /// <summary>Per face; faces of different groups never share a chart.</summary>
        public int[] faceGroups;
        /// <summary>Per face; non-zero faces are left out of the atlas (their UVs stay at 0).</summary>
        public int[] faceIgnore;
        /// <summary>Per face texel-density weight (1 = normal).</summary>
        public float[] faceDensity;
    }

    /// <summary>
    /// A resolution at or below 0 means 1024 and is raised to at least 16; negative padding counts
    /// as 0; a maxChartArea at or below 0 leaves chart area unlimited; a normalSeamWeight above 1
    /// narrows the seam angle.
    /// </summary>
    public struct UnwrapOptions
    {
        public int resolution;
        public int padding;
        public bool bruteForce;
        public int maxIterations;
        public float normalSeamWeight;
        public float maxChartArea;
        public float maxBoundaryLength;
        public float maxCost;
        public bool repackForDensity;
    }

    /// <summary>
    /// uvs, xrefs and chartOfVertex run in parallel, one entry per output vertex; indices matches
    /// the input index array face for face; atlasWidth and atlasHeight are always equal.
    /// </summary>
    public struct UnwrapResult
    {
        public Vector2[] uvs;
        public int[] indices;
        public int[] xrefs;
        public int[] chartOfVertex;
        public int[] chartMaterial;
        public int chartCount;
        public int atlasWidth;
        public int atlasHeight;
        public float utilization;
    }

    const int Version = 2;
    /// <summary>
    /// volatile so that a request from another thread is seen by the loops that poll the flag.
    /// </summary>
    static volatile bool cancelRequested;
    static volatile bool running;
    /// <summary>
    /// Written and read through Volatile so progress readers on other threads see current values.
    /// </summary>
    static int stage;
    static int stagePercent;
    static string lastWarning = "";

    public static int GetVersion()
    {
        return Version;
    }

    public static string GetLastWarning()
    {
        return lastWarning ?? "";
    }

    public static void RequestCancel()
    {
        cancelRequested = true;
    }

    /// <summary>False when no unwrap is running; else the stage (0 charts, 1 flatten, 2 pack) and its percent.</summary>
    public static bool GetProgress(out int currentStage, out int percent)
    {
        currentStage = Volatile.Read(ref stage);
        percent = Volatile.Read(ref stagePercent);
        // After an unwrap ends, stage and percent keep their last values, so callers must check
        // the returned flag.
        return running;
    }

    public static bool TryUnwrap(UnwrapInput input, UnwrapOptions opts, out UnwrapResult result, out string error)
    {
        result = default(UnwrapResult);
        error = null;
        lastWarning = "";
        // Reset on entry, so a cancel requested before TryUnwrap starts is discarded.
        cancelRequested = false;
        running = true;
        try
        {
            return Unwrap(input, opts, out result, out error);
        }
        finally
        {
            // finally clears running on success, on failure and on exceptions alike.
            running = false;
        }
    }

    static void Report(int s, int done, int total)
    {
        Volatile.Write(ref stage, s);
        // 100L keeps the product in 64 bits for large counts; 3 done of 8 gives 37, and a total of
        // 0 reports 100.
        Volatile.Write(ref stagePercent, total > 0 ? (int)(100L * done / total) : 100);
    }

    static bool Unwrap(UnwrapInput input, UnwrapOptions opts, out UnwrapResult result, out string error)
    {
        result = default(UnwrapResult);
        error = null;
        Vector3[] pos = input.positions;
        int[] idx = input.indices;
        // At least one whole triangle is needed; a trailing partial triangle rejects the whole
        // mesh.
        if (pos == null || idx == null || idx.Length < 3 || idx.Length % 3 != 0)
        {
            error = "The mesh has no triangles to unwrap.";
            return false;
        }
        int faceCount = idx.Length / 3;
        // All indices are checked up front so later loops can index pos directly.
        for (int i = 0; i < idx.Length; i++)
        {
            if (idx[i] < 0 || idx[i] >= pos.Length)
            {
                error = "Index " + idx[i] + " is outside the " + pos.Length + " vertices.";
                return false;
            }
        }

        // Welded position ids, so split seams in the input still count as connected.
        var weld = new Dictionary<Vector3, int>();
        // The weld test is exact float equality: duplicated vertices at the same position share an
        // id, but ones that differ by rounding stay separate.
        int[] wid = new int[pos.Length];
        for (int i = 0; i < pos.Length; i++)
        {
            int id;
            if (!weld.TryGetValue(pos[i], out id))
            {
                id = weld.Count;
                weld.Add(pos[i], id);
            }
            wid[i] = id;
        }

        Vector3[] faceNormal = new Vector3[faceCount];
        float[] faceArea = new float[faceCount];
        for (int f = 0; f < faceCount; f++)
        {
            // The cross product's length is twice the triangle's area. A degenerate face gets a
            // zero normal, whose dot product of 0 is below every seam cosine possible here, so it
            // never joins another chart and, as a seed, gathers no neighbours.
            Vector3 c = Vector3.Cross(pos[idx[f * 3 + 1]] - pos[idx[f * 3]], pos[idx[f * 3 + 2]] - pos[idx[f * 3]]);
            faceArea[f] = c.magnitude * 0.5f;
            faceNormal[f] = c.sqrMagnitude > 0f ? c.normalized : Vector3.zero;
        }

        // Maps each welded edge to every face that uses it; non-manifold edges simply list more
        // than two faces.
        var edgeFaces = new Dictionary<long, List<int>>();
        for (int f = 0; f < faceCount; f++)
        {
            for (int e = 0; e < 3; e++)
            {
                long key = EdgeKey(wid[idx[f * 3 + e]], wid[idx[f * 3 + (e + 1) % 3]]);
                List<int> list;
                if (!edgeFaces.TryGetValue(key, out list))
                {
                    list = new List<int>(2);
                    edgeFaces.Add(key, list);
                }
                list.Add(f);
            }
        }

        // Charts grow from a seed while neighbours face within the seam angle of the seed.
        float seamCos = Mathf.Cos(Mathf.Clamp(60f - 5f * Mathf.Max(0f, opts.normalSeamWeight - 1f), 20f, 75f) * Mathf.Deg2Rad);
        // The seam angle above is 60 degrees for normalSeamWeight up to 1 and 5 degrees less per
        // unit beyond, down to 20: weight 3 gives 50 degrees, a cosine of about 0.64. Faces start
        // at -1, meaning no chart yet.
        int[] chartOfFace = new int[faceCount];
        for (int f = 0; f < faceCount; f++) chartOfFace[f] = -1;
        var chartFaces = new List<List<int>>();
        var chartNormal = new List<Vector3>();
        var queue = new Queue<int>();
        for (int seed = 0; seed < faceCount; seed++)
        {
            if (cancelRequested) { error = "Canceled."; return false; }
            if (chartOfFace[seed] >= 0 || Ignored(input.faceIgnore, seed)) continue;
            int chart = chartFaces.Count;
            var faces = new List<int>();
            // Neighbours are compared with the seed's normal rather than with the face they touch,
            // so a chart cannot creep around a curved surface past the seam angle.
            Vector3 n = faceNormal[seed];
            int group = Group(input.faceGroups, seed);
            float area = 0f;
            // Faces are marked when queued, not when processed, so no face is queued twice.
            chartOfFace[seed] = chart;
            queue.Enqueue(seed);
            while (queue.Count > 0)
            {
                int f = queue.Dequeue();
                faces.Add(f);
                area += faceArea[f];
                for (int e = 0; e < 3; e++)
                {
                    long key = EdgeKey(wid[idx[f * 3 + e]], wid[idx[f * 3 + (e + 1) % 3]]);
                    // The list includes f itself, which the assigned check skips.
                    foreach (int g in edgeFaces[key])
                    {
                        if (chartOfFace[g] >= 0 || Ignored(input.faceIgnore, g) || Group(input.faceGroups, g) != group) continue;
                        if (Vector3.Dot(faceNormal[g], n) < seamCos) continue;
                        // The seed is always kept even if it alone exceeds maxChartArea; a later
                        // face is skipped when it would push the running total past the limit.
                        if (opts.maxChartArea > 0f && area + faceArea[g] > opts.maxChartArea) continue;
                        chartOfFace[g] = chart;
                        queue.Enqueue(g);
                    }
                }
            }
            chartFaces.Add(faces);
            chartNormal.Add(n);
            // Stage 0 progress follows the seed index.
            Report(0, seed, faceCount);
        }
        // Reached only when every face is ignored.
        if (chartFaces.Count == 0)
        {
            error = "Every face is excluded from the atlas.";
            return false;
        }

        // Flatten: one output vertex per (chart, input vertex), projected on the chart's plane.
        var outUv = new List<Vector2>();
        var outXref = new List<int>();
        var outChart = new List<int>();
        // Same length as the input indices; entries of excluded faces are never written in the
        // flatten loop.
        int[] outIdx = new int[idx.Length];
        int chartCount = chartFaces.Count;
        Rect[] bounds = new Rect[chartCount];
        // Each chart's vertices are appended in one run, so chart c owns output vertices
        // firstVertex[c] up to firstVertex[c + 1]; the extra slot holds the end of the last chart.
        int[] firstVertex = new int[chartCount + 1];
        // Maps an input vertex to its output vertex within the current chart only; clearing it per
        // chart is what splits a vertex shared by two charts into two output vertices.
        var local = new Dictionary<int, int>();
        for (int c = 0; c < chartCount; c++)
        {
            if (cancelRequested) { error = "Canceled."; return false; }
            // A degenerate seed has a zero normal, so the projection falls back to the up axis.
            Vector3 n = chartNormal[c].sqrMagnitude > 0f ? chartNormal[c] : Vector3.up;
            // The helper axis switches to right when n is nearly vertical (|y| at least 0.9),
            // keeping the cross product away from zero; v = n × u completes an orthonormal pair on
            // the chart plane.
            Vector3 u = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 v = Vector3.Cross(n, u);
            // Density comes from the chart's seed face only and is clamped to at least 0.01. It
            // scales the projected chart, so under the uniform pack scale a chart with density 2
            // gets twice the texels per side.
            float density = 1f;
            if (input.faceDensity != null && chartFaces[c][0] < input.faceDensity.Length)
                density = Mathf.Max(0.01f, input.faceDensity[chartFaces[c][0]]);
            local.Clear();
            firstVertex[c] = outUv.Count;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            foreach (int f in chartFaces[c])
            {
                for (int k = 0; k < 3; k++)
                {
                    int src = idx[f * 3 + k];
                    int dst;
                    if (!local.TryGetValue(src, out dst))
                    {
                        dst = outUv.Count;
                        local.Add(src, dst);
                        Vector2 p = new Vector2(Vector3.Dot(pos[src], u), Vector3.Dot(pos[src], v)) * density;
                        outUv.Add(p);
                        outXref.Add(src);
                        outChart.Add(c);
                        min = Vector2.Min(min, p);
                        max = Vector2.Max(max, p);
                    }
                    outIdx[f * 3 + k] = dst;
                }
            }
            // Bounds stay in projected units; Pack turns them into texels.
            bounds[c] = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            Report(1, c, chartCount);
        }
        firstVertex[chartCount] = outUv.Count;

        // Example: 0 becomes 1024, and 8 is raised to 16.
        int res = Mathf.Max(16, opts.resolution > 0 ? opts.resolution : 1024);
        int pad = Mathf.Max(0, opts.padding);
        float scale;
        Vector2[] offset;
        // Pack also returns false when a cancel arrives during packing, which ends up here with
        // the packing message.
        if (!Pack(bounds, res, pad, out scale, out offset))
        {
            error = "The charts could not be packed into a " + res + " atlas.";
            return false;
        }

        Vector2[] uvs = outUv.ToArray();
        float used = 0f;
        for (int c = 0; c < chartCount; c++)
        {
            for (int i = firstVertex[c]; i < firstVertex[c + 1]; i++)
            {
                // Shifts the chart so its corner sits at zero, converts to texels, moves it to its
                // packed offset, then divides by res. A point 0.5 by 0.25 past the corner, with
                // scale 100 and offset (10, 10), lands at texel (60, 35), about (0.059, 0.034) in
                // a 1024 atlas.
                Vector2 p = (uvs[i] - bounds[c].min) * scale + offset[c];
                uvs[i] = new Vector2(p.x / res, p.y / res);
            }
            foreach (int f in chartFaces[c])
                used += faceArea[f];
        }
        for (int f = 0; f < faceCount; f++)
        {
            // Excluded faces reference output vertex 0 at all three corners, a zero-area triangle.
            if (chartOfFace[f] < 0) outIdx[f * 3] = outIdx[f * 3 + 1] = outIdx[f * 3 + 2] = 0;
        }
        float areaUv = 0f;
        // Sums UV triangle areas in 0-to-1 units, which is the covered fraction of the atlas; the
        // clamp caps it at 1.
        for (int f = 0; f < faceCount; f++)
        {
            if (chartOfFace[f] < 0) continue;
            Vector2 a = uvs[outIdx[f * 3]], b = uvs[outIdx[f * 3 + 1]], d = uvs[outIdx[f * 3 + 2]];
            areaUv += Mathf.Abs((b.x - a.x) * (d.y - a.y) - (d.x - a.x) * (b.y - a.y)) * 0.5f;
        }
        // Set whenever a faceIgnore array is supplied, whatever its values.
        if (input.faceIgnore != null)
            lastWarning = "Faces marked to ignore were left out of the atlas.";

        result = new UnwrapResult
        {
            uvs = uvs,
            indices = outIdx,
            xrefs = outXref.ToArray(),
            chartOfVertex = outChart.ToArray(),
            chartMaterial = null,
            chartCount = chartCount,
            atlasWidth = res,
            atlasHeight = res,
            utilization = Mathf.Clamp01(areaUv)
        };
        // Reports 100 percent of stage 2 before returning.
        Report(2, 1, 1);
        return true;
    }

    /// <summary>
    /// Shelf packing, tallest chart first. The scale (texels per model unit) starts from the total
    /// area and shrinks until every chart fits with the padding around it.
    /// </summary>
    static bool Pack(Rect[] bounds, int res, int pad, out float scale, out Vector2[] offset)
    {
        int n = bounds.Length;
        offset = new Vector2[n];
        float area = 0f;
        float longest = 0f;
        for (int i = 0; i < n; i++)
        {
            // Each side counts as at least 1e-6 so flat or point-like charts still add some area.
            area += Mathf.Max(bounds[i].width, 1e-6f) * Mathf.Max(bounds[i].height, 1e-6f);
            longest = Mathf.Max(longest, Mathf.Max(bounds[i].width, bounds[i].height));
        }
        int[] order = new int[n];
        for (int i = 0; i < n; i++) order[i] = i;
        // Tallest first, so the first chart on each shelf fixes that shelf's height.
        Array.Sort(order, (a, b) => bounds[b].height.CompareTo(bounds[a].height));
        // Aims to cover 80 percent of the atlas, from scale² × area = 0.8 × res²; with res 1024
        // and a total area of 4, the scale starts near 458.
        scale = Mathf.Sqrt(res * (float)res * 0.8f / Mathf.Max(area, 1e-12f));
        // Also caps the scale so the longest chart side fits between the paddings. If 2 × pad
        // exceeds res, the scale turns negative, the loop below never runs and packing fails.
        if (longest > 0f) scale = Mathf.Min(scale, (res - 2f * pad) / longest);
        // Up to 200 attempts, each 5 percent smaller than the last, so the final one is about
        // 0.95^200 ≈ 3.5e-5 of the starting scale.
        for (int attempt = 0; attempt < 200 && scale > 0f; attempt++)
        {
            if (cancelRequested) return false;
            float x = pad, y = pad, shelf = 0f;
            bool fits = true;
            foreach (int i in order)
            {
                float w = bounds[i].width * scale, h = bounds[i].height * scale;
                // A chart that would cross the right edge starts a new shelf above the tallest
                // chart of the current one.
                if (x + w + pad > res)
                {
                    x = pad;
                    y += shelf + pad;
                    shelf = 0f;
                }
                // Still too tall, or too wide even on a fresh shelf: the whole attempt is dropped
                // and retried at a smaller scale.
                if (y + h + pad > res || x + w + pad > res)
                {
                    fits = false;
                    break;
                }
                // Offsets are in texels and are rewritten by every attempt, so only those from the
                // successful one remain.
                offset[i] = new Vector2(x, y);
                x += w + pad;
                shelf = Mathf.Max(shelf, h);
            }
            if (fits) return true;
            scale *= 0.95f;
            Report(2, attempt, 200);
        }
        return false;
    }

    static long EdgeKey(int a, int b)
    {
        // Order-independent: the smaller id goes in the high 32 bits and the cast to uint keeps
        // the other in the low 32 bits, so (5, 2) and (2, 5) give the same key.
        return a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
    }

    static bool Ignored(int[] faceIgnore, int f)
    {
        // Faces beyond a short array count as not ignored.
        return faceIgnore != null && f < faceIgnore.Length && faceIgnore[f] != 0;
    }

    static int Group(int[] faceGroups, int f)
    {
        // Faces beyond a short or missing array fall into group 0.
        return faceGroups != null && f < faceGroups.Length ? faceGroups[f] : 0;
    }
}
