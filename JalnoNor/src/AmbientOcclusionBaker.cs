/*
 * Bakes ambient occlusion into one paint layer, one painted submesh at a time. BakeAOIntoLayer
 * drives the Run enumerator to its end within the call. StartBakeAOIntoLayer hands the same
 * enumerator to StartBake so it runs across frames. For each part, Run rasterizes the UVs into
 * per-texel positions and normals and casts hemisphere rays from each texel. It pads the UV seams
 * and writes the result into the layer for that submesh. Cancellation and the frame budget are
 * checked per texel, and done always receives the outcome through Finish.
 */
using System;
using System.Collections;
using System.Diagnostics;
using UnityEngine;
using XDPaint;

/// <summary>
/// Bakes ambient occlusion into a paint layer: every texel of every visible painted submesh is
/// placed on the model through its UVs, rays are cast over the hemisphere above it (cosine
/// weighted) against the model's colliders, and the share that escapes within reach becomes its
/// brightness. Breakup noise can make it uneven; seams are padded; the result replaces the
/// layer's content for each submesh.
/// </summary>
public class AmbientOcclusionBaker : RegionLayerBaker
{
    public TextureExporter textureExporter;
    public HemisphereTracer tracer;
    public HemisphereTraceCache traceCache;

    [Range(4, 256)] public int samples = 32;
    [Tooltip("Ray reach as a share of the model's size.")]
    [Range(0.01f, 1f)] public float reachFraction = 0.15f;
    [Tooltip("How fast a blocker's darkening fades with its distance: 0 counts every hit fully, higher keeps only near blockers.")]
    [Range(0f, 4f)] public float falloff = 1f;
    [Tooltip("Multiplies the rays per texel for smoother results.")]
    [Range(1, 4)] public int supersample = 1;
    public int maxResolution = 1024;

    /// <summary>Bakes at once, blocking; true when at least one submesh was written.</summary>
    public bool BakeAOIntoLayer(int layerIndex)
    {
        // A second bake while one is running would share the same run state, so it is refused.
        if (isBaking) return false;
        bool ok = false;
        // With synchronous set, Run never yields null, so this loop drains it in one call; ok is
        // set by the done callback.
        IEnumerator run = Run(layerIndex, true, null, r => ok = r);
        while (run.MoveNext())
        {
        }
        return ok;
    }

    /// <summary>Bakes over several frames, reporting progress (0..1, detail) and the outcome.</summary>
    public void StartBakeAOIntoLayer(int layerIndex, Action<float, string> progress, Action<bool> done)
    {
        StartBake(Run(layerIndex, false, progress, done), done);
    }

    IEnumerator Run(int layerIndex, bool synchronous, Action<float, string> progress, Action<bool> done)
    {
        BeginRun();
        int written = 0;
        if (paintEngine == null || layerManager == null || !layerManager.HasLayers())
        {
            lastError = "no painted model";
            Finish(done, false);
            yield break;
        }
        // Parts are indexed by position in activePaintManagers, and that index is the submesh
        // passed to the hidden check, the resolution lookup and the layer overwrite.
        int parts = paintEngine.activePaintManagers.Count;
        Stopwatch clock = Stopwatch.StartNew();
        for (int i = 0; i < parts; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.ObjectForPainting == null) continue;
            if (layerManager.IsPositionalSubmeshHidden(i)) continue;
            if (onlyParts != null && !onlyParts.Contains(i)) continue;
            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;
            Vector2Int size = paintEngine.GetSubmeshResolution(i);
            // The square size is the larger side of the submesh, kept between 16 and
            // maxResolution: a 2048x1024 submesh with maxResolution 1024 gives 1024, and an 8x8
            // one gives 16.
            int res = Mathf.Clamp(Mathf.Max(size.x, size.y), 16, Mathf.Max(16, maxResolution));
            int total = res * res;
            bool[] mapped = new bool[total];
            Vector3[] pos = new Vector3[total];
            Vector3[] nrm = new Vector3[total];
            // The submesh index is clamped into the mesh's range so a stale index cannot go out of
            // bounds.
            CurvatureBaker.Rasterize(mesh, Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1)), res, mapped, pos, nrm);
            Transform xf = pm.ObjectForPainting.transform;
            Bounds wb = pm.ObjectForPainting.GetComponent<Renderer>() != null ? pm.ObjectForPainting.GetComponent<Renderer>().bounds : new Bounds(xf.position, Vector3.one);
            // Reach and bias scale with the world bounds' diagonal: a diagonal of 2 with
            // reachFraction 0.15 gives a reach of 0.3 and a bias of 0.0002, which lifts each ray's
            // start just off the surface it leaves.
            float modelSize = Mathf.Max(1e-4f, wb.size.magnitude);
            float reach = modelSize * reachFraction;
            float bias = modelSize * 1e-4f;
            // The seed depends only on the part, so rebaking a part reuses the same directions; 32
            // samples at supersample 2 give 64 rays per texel.
            Vector3[] dirs = HemisphereDirections(samples * Mathf.Clamp(supersample, 1, 4), 1234 + i);
            Color[] pixels = new Color[total];
            for (int t = 0; t < total; t++)
            {
                if (!mapped[t]) continue;
                Vector3 p = xf.TransformPoint(pos[t]);
                Vector3 n = xf.TransformDirection(nrm[t]).normalized;
                // Texels the region camera cannot see are marked unmapped, so they count as empty
                // from here on.
                if (regionCamera != null && !InView(regionCamera, p, n))
                {
                    mapped[t] = false;
                    continue;
                }
                // The directions are built around +Y, and this rotation turns them around the
                // texel's normal.
                Quaternion frame = Quaternion.FromToRotation(Vector3.up, n);
                float blocked = 0f;
                for (int s = 0; s < dirs.Length; s++)
                {
                    RaycastHit hit;
                    // A hit at half the reach adds 0.5 with falloff 1 and 0.25 with falloff 2;
                    // with falloff 0 every hit adds 1.
                    if (Physics.Raycast(p + n * bias, frame * dirs[s], out hit, reach))
                        blocked += falloff <= 0f ? 1f : Mathf.Pow(Mathf.Clamp01(1f - hit.distance / reach), falloff);
                }
                // For example, 16 of 64 rays blocked at strength 1 gives 0.75.
                float ao = 1f - (blocked / dirs.Length) * strength;
                // Breakup works on the occlusion amount (1 - ao), not on the brightness.
                if (breakup != null) ao = 1f - breakup.Apply(1f - ao, p, modelSize);
                ao = Mathf.Clamp01(ao);
                pixels[t] = new Color(ao, ao, ao, 1f);
                if (cancelRequested) break;
                // Progress for part index 1 of 4, halfway through its texels, is (1 + 0.5) / 4 =
                // 0.375; only the asynchronous run yields here.
                if (clock.Elapsed.TotalMilliseconds > frameBudgetMs)
                {
                    if (progress != null) progress((i + t / (float)total) / parts, "Part " + (i + 1) + " of " + parts);
                    if (!synchronous) yield return null;
                    clock.Reset();
                    clock.Start();
                }
            }
            if (cancelRequested)
            {
                lastBakeCanceled = true;
                Finish(done, false);
                yield break;
            }
            // Without a seam dilator the padding is 4 pixels.
            int pad = seamDilator != null ? seamDilator.padPixels : 4;
            AOSeamDilator.Dilate(pixels, (bool[])mapped.Clone(), res, res, pad, true);
            bool region = regionCamera != null;
            Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
            if (region)
            {
                // A region bake keeps the layer's paint outside the region.
                RenderTexture rt = layerManager.GetLayerRenderTexture(layerIndex);
                Color[] old = ReadLayer(rt, res);
                for (int t = 0; t < total; t++)
                {
                    // In a region bake, texels still empty after padding take the layer's existing
                    // pixel.
                    if (pixels[t].a <= 0f && old != null) pixels[t] = old[t];
                }
            }
            for (int t = 0; t < total; t++)
            {
                // Texels still empty become opaque white (no occlusion) in a full bake and
                // transparent white in a region bake.
                if (pixels[t].a <= 0f) pixels[t] = region ? new Color(1f, 1f, 1f, 0f) : Color.white;
            }
            tex.SetPixels(pixels);
            tex.Apply();
            layerManager.OverwriteLayerWithImage(layerIndex, tex, i);
            Destroy(tex);
            written++;
        }
        if (progress != null) progress(1f, written + " part(s) baked");
        if (written == 0) lastError = "no visible painted part to bake";
        Finish(done, written > 0);
    }

    /// <summary>Cosine-weighted directions over the +Y hemisphere, stratified so few samples still cover it.</summary>
    static Vector3[] HemisphereDirections(int count, int seed)
    {
        System.Random rng = new System.Random(seed);
        Vector3[] dirs = new Vector3[count];
        // Directions are stratified on a side x side grid: 32 samples give side 6, so 36 cells
        // with only the first 32 used.
        int side = Mathf.CeilToInt(Mathf.Sqrt(count));
        for (int k = 0; k < count; k++)
        {
            float u = ((k % side) + (float)rng.NextDouble()) / side;
            float v = ((k / side) + (float)rng.NextDouble()) / side;
            // Taking r = sqrt(u) and y = sqrt(1 - u) spreads the directions with cosine weighting
            // over the hemisphere.
            float r = Mathf.Sqrt(Mathf.Clamp01(u));
            float phi = 2f * Mathf.PI * Mathf.Clamp01(v);
            dirs[k] = new Vector3(r * Mathf.Cos(phi), Mathf.Sqrt(Mathf.Max(0f, 1f - u)), r * Mathf.Sin(phi));
        }
        return dirs;
    }
}
