/*
 * Bakes per-texel inputs for each eligible paint part and caches them. Rasterization first maps
 * texels to world positions and normals, and curvature is computed and normalized from those.
 * Occlusion and thickness are then ray-traced against temporary colliders covering the whole
 * model. BuildRoutine runs all geometry first, as progress 0 to 0.3, and only then takes model
 * bounds, because ray reach depends on the model's diagonal; rays fill the remaining 0.7. A
 * successful build records a settings signature, the model and the eligible part count, which
 * IsFresh compares. Invalidate runs whenever paint is cleared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Builds the baked inputs for the mask generator: curvature via CurvatureBaker (fed by the
/// per-texel rasterization of MeshBakeRasterizer), plus longer-reach occlusion and thickness rays.
/// Geometry and curvature reflect the current poses, so rebuild after moving anything.
/// </summary>
public class MaskGenInputCache : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public MeshBakeRasterizer rasterizer;
    public CurvatureBaker curvatureBaker;
    public BakeRayBatch rayBatch;
    public MaskGenColliders colliders;

    // Settings.
    public int resolution = 512;
    public int curvatureBlurPasses = 3;
    public float curvaturePercentile = 0.98f;
    public bool buildOcclusion = true;
    public int occlusionSamples = 32;
    public float occlusionReachFraction = 0.15f;    // of the model's diagonal, exterior rays
    public float occlusionFalloff = 1f;
    /// <summary>
    /// Scales the reach, not the diagonal. For example, diagonal 2 and reach fraction 0.15 give
    /// reach 0.3 and bias 0.0006.
    /// </summary>
    public float occlusionBiasFraction = 0.002f;
    public bool buildThickness = true;
    public int thicknessSamples = 24;
    public float thicknessReachFraction = 0.25f;    // of the model's diagonal, backface rays
    public float thicknessBiasFraction = 0.002f;
    public bool skipHiddenParts = true;
    public bool logBuilds = true;

    // Result.
    public bool isBuilding;
    public float progress;
    public bool lastBuildCanceled;
    public float lastBuildSeconds;
    public string lastReport = "";
    public long lastRayCount;
    public Vector3 boundsMin, boundsMax;           // across all parts
    public float modelDiag = 1f;
    public float occlusionReachUsed, thicknessReachUsed;
    public List<MaskGenInputs> parts = new List<MaskGenInputs>();

    /// <summary>
    /// Zero means nothing is built; SettingsSignature never returns 0, so the two cannot be
    /// confused.
    /// </summary>
    int builtSignature;
    GameObject builtModel;
    /// <summary>
    /// -1 never equals a real part count, so IsFresh fails until a build succeeds.
    /// </summary>
    int builtPartCount = -1;
    bool cancelRequested;

    void Start()
    {
        // Clearing the paint discards every cached part.
        if (paintEngine != null) paintEngine.OnPaintCleared += Invalidate;
    }

    void OnDestroy()
    {
        if (paintEngine != null) paintEngine.OnPaintCleared -= Invalidate;
    }

    public void Invalidate()
    {
        parts.Clear();
        builtSignature = 0;
        builtModel = null;
        builtPartCount = -1;
    }

    /// <summary>
    /// Folds the bake settings into a hash. Floats are rounded first, so changes smaller than
    /// 1/1000 (or 1/10000 for the reach fractions) leave it unchanged. The bias fractions and
    /// skipHiddenParts are not part of it.
    /// </summary>
    public int SettingsSignature()
    {
        int h = 17;
        h = h * 31 + resolution;
        h = h * 31 + curvatureBlurPasses;
        h = h * 31 + Mathf.RoundToInt(curvaturePercentile * 1000f);
        h = h * 31 + (buildOcclusion ? 1 : 0);
        h = h * 31 + occlusionSamples;
        h = h * 31 + Mathf.RoundToInt(occlusionReachFraction * 10000f);
        h = h * 31 + Mathf.RoundToInt(occlusionFalloff * 1000f);
        h = h * 31 + (buildThickness ? 1 : 0);
        h = h * 31 + thicknessSamples;
        h = h * 31 + Mathf.RoundToInt(thicknessReachFraction * 10000f);
        // Includes the stride the baker reports for this resolution and texel count, so a baker
        // change that alters the stride also invalidates the cache.
        if (curvatureBaker != null) h = h * 31 + curvatureBaker.StrideFor(resolution, resolution * resolution);
        // Zero is reserved for "not built".
        return h == 0 ? 1 : h;
    }

    /// <summary>True when the cache holds inputs for the current model and settings.</summary>
    public bool IsFresh()
    {
        if (parts.Count == 0 || builtSignature == 0) return false;
        if (builtSignature != SettingsSignature()) return false;
        // Loading a different model makes the cache stale even when the settings match.
        if (builtModel == null || builtModel != CurrentModel()) return false;
        // Catches parts being hidden, shown or initialized since the build.
        return builtPartCount == CountEligibleParts();
    }

    /// <summary>
    /// Linear search by positional. Returns null for positionals that were skipped or whose
    /// geometry failed.
    /// </summary>
    public MaskGenInputs GetPart(int positional)
    {
        for (int i = 0; i < parts.Count; i++)
            if (parts[i].positional == positional) return parts[i];
        return null;
    }

    /// <summary>Model-normalized 0..1 per axis across the whole model.</summary>
    public Vector3 NormalizedPosition(Vector3 world)
    {
        // An axis with no extent maps to 0.5. Example: bounds x from 2 to 6 put world x 3 at 0.25.
        Vector3 e = boundsMax - boundsMin;
        return new Vector3(e.x > 1e-6f ? (world.x - boundsMin.x) / e.x : 0.5f,
                           e.y > 1e-6f ? (world.y - boundsMin.y) / e.y : 0.5f,
                           e.z > 1e-6f ? (world.z - boundsMin.z) / e.z : 0.5f);
    }

    /// <summary>Build and wait.</summary>
    [ContextMenu("Build Inputs Now")]
    public bool BuildNow()
    {
        bool ok = false;
        // Runs the synchronous path, whose loops don't yield. Draining with MoveNext finishes the
        // whole build inside this call, and onDone captures the result.
        IEnumerator e = BuildRoutine(true, null, r => ok = r);
        while (e.MoveNext()) { }
        return ok;
    }

    public void StartBuild(Action<float, string> onProgress, Action<bool> onDone)
    {
        // A second concurrent build is refused at once and reported as failed.
        if (isBuilding) { onDone?.Invoke(false); return; }
        StartCoroutine(BuildRoutine(false, onProgress, onDone));
    }

    public void RequestCancel()
    {
        // The flag is only polled between parts, between the occlusion and thickness passes, and
        // by the ray batch's cancel callback.
        if (isBuilding) cancelRequested = true;
    }

    public IEnumerator BuildRoutine(bool synchronous, Action<float, string> onProgress, Action<bool> onDone)
    {
        if (isBuilding) { onDone?.Invoke(false); yield break; }
        // A fresh cache succeeds immediately, leaving lastReport and the timing untouched.
        if (IsFresh()) { onDone?.Invoke(true); yield break; }

        isBuilding = true;
        cancelRequested = false;
        lastBuildCanceled = false;
        progress = 0f;
        lastRayCount = 0;
        float start = Time.realtimeSinceStartup;
        Report(onProgress, 0f, "Preparing...");

        GameObject model = CurrentModel();
        // May add a BakeRayBatch and a MaskGenColliders to this object when none can be found.
        EnsureHelpers();
        // This early exit skips Finish, so lastBuildSeconds is not updated and nothing is logged.
        if (model == null || paintEngine == null || rasterizer == null)
        {
            lastReport = "No model loaded.";
            isBuilding = false;
            onDone?.Invoke(false);
            yield break;
        }

        // Cleared up front, so a failed or canceled build leaves the cache empty and not fresh.
        parts.Clear();
        builtSignature = 0;
        List<int> eligible = EligiblePositionals();
        for (int e = 0; e < eligible.Count && !cancelRequested; e++)
        {
            int positional = eligible[e];
            PaintManager pm = paintEngine.activePaintManagers[positional];
            // Geometry takes progress 0 to 0.3. With 4 parts, e = 2 reports 0.15.
            Report(onProgress, 0.3f * e / Mathf.Max(1, eligible.Count), "Part " + (e + 1) + " of " + eligible.Count + " - mapping");

            MaskGenInputs part = BuildGeometry(pm, positional);
            // Parts without a posed mesh or with a failed rasterization are dropped.
            // builtPartCount still records every eligible positional.
            if (part != null) parts.Add(part);
            if (!synchronous) yield return null;
        }

        if (cancelRequested || parts.Count == 0)
        {
            Finish(start, false, onProgress, onDone, parts.Count == 0 ? "No visible parts with UVs." : "Canceled.");
            yield break;
        }

        ComputeBounds();
        // Reach is the model diagonal times the fraction, with both floored. A diagonal of 2 and a
        // fraction of 0.15 give 0.3.
        occlusionReachUsed = Mathf.Max(1e-4f, modelDiag * Mathf.Max(0.001f, occlusionReachFraction));
        thicknessReachUsed = Mathf.Max(1e-4f, modelDiag * Mathf.Max(0.001f, thicknessReachFraction));
        // Rays collide with the whole model, so make sure there are colliders,
        // and leave things as we found them afterwards.
        bool needRays = (buildOcclusion || buildThickness) && rayBatch != null;
        // Without a rayBatch no rays run, and each part's ao and thickness arrays stay null.
        if (needRays) colliders.Setup(model);

        for (int k = 0; k < parts.Count && !cancelRequested; k++)
        {
            MaskGenInputs part = parts[k];
            // Each part gets an equal slice of 0.3 to 1. With 2 parts, k = 1 starts at 0.65 and
            // spans 0.35.
            float baseP = 0.3f + 0.7f * k / parts.Count;
            float span = 0.7f / parts.Count;

            if (needRays)
            {
                if (buildOcclusion)
                {
                    // When both passes run, occlusion fills the first half of the slice and
                    // thickness the second.
                    float half = buildThickness ? 0.5f : 1f;
                    IEnumerator occ = TraceOcclusion(part, synchronous, f => Report(onProgress, baseP + span * half * f, "Part " + (k + 1) + " of " + parts.Count + " - occlusion"));
                    // Drains the pass; in asynchronous mode each step costs one frame.
                    while (occ.MoveNext()) { if (!synchronous) yield return null; }
                }
                if (cancelRequested) break;
                if (buildThickness)
                {
                    float from = buildOcclusion ? 0.5f : 0f;
                    IEnumerator th = TraceThickness(part, synchronous, f => Report(onProgress, baseP + span * (from + (1f - from) * f), "Part " + (k + 1) + " of " + parts.Count + " - thickness"));
                    while (th.MoveNext()) { if (!synchronous) yield return null; }
                }
            }
        }

        // Also reached after a cancel, because the loop breaks instead of returning, so the added
        // colliders are always removed.
        if (needRays) colliders.Cleanup();

        if (cancelRequested)
        {
            // Partial ray results are discarded rather than cached.
            parts.Clear();
            Finish(start, false, onProgress, onDone, "Canceled.");
            yield break;
        }

        // The cache becomes fresh only here, after every part has finished.
        builtSignature = SettingsSignature();
        builtModel = model;
        builtPartCount = eligible.Count;
        Finish(start, true, onProgress, onDone, null);
    }

    void Finish(float start, bool ok, Action<float, string> onProgress, Action<bool> onDone, string failure)
    {
        lastBuildSeconds = Time.realtimeSinceStartup - start;
        // Reflects the cancel flag, even when the failure message is about missing parts.
        lastBuildCanceled = cancelRequested;
        isBuilding = false;
        progress = 1f;
        // A null message marks the end of the build for progress listeners.
        onProgress?.Invoke(1f, null);

        if (ok)
        {
            int mapped = 0;
            for (int i = 0; i < parts.Count; i++) mapped += parts[i].mappedCount;
            lastReport = parts.Count + " part(s) at " + resolution + "px, " + mapped.ToString("N0") + " mapped texels, " + lastRayCount.ToString("N0") + " rays, " + lastBuildSeconds.ToString("0.00") + " s (occlusion " + (buildOcclusion ? "reach " + occlusionReachUsed.ToString("0.###") : "off") + ", thickness " + (buildThickness ? "reach " + thicknessReachUsed.ToString("0.###") : "off") + ")";
        }
        else lastReport = failure;

        if (logBuilds) Debug.Log("[MaskGenInputCache] " + lastReport);
        onDone?.Invoke(ok);
    }

    void Report(Action<float, string> onProgress, float f, string msg)
    {
        progress = Mathf.Clamp01(f);
        onProgress?.Invoke(progress, msg);
    }

    // ---------- geometry ----------

    MaskGenInputs BuildGeometry(PaintManager pm, int positional)
    {
        // The mesh in its current pose, so the baked positions follow the pose at build time.
        Mesh posed = PaintEngine.GetPaintManagerPosedMesh(pm);
        if (posed == null) return null;

        // Uses the painted object's transform when there is one, otherwise the paint manager's
        // own.
        Transform xform = pm.ObjectForPainting != null ? pm.ObjectForPainting.transform : pm.transform;
        // Clamps the submesh into range. SubMesh 3 on a mesh with one submesh becomes 0.
        int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, posed.subMeshCount - 1));
        // A local copy clamped to 16 to 4096. Parts store this clamped value, while
        // SettingsSignature hashes the raw field.
        int resolution = Mathf.Clamp(this.resolution, 16, 4096);

        // The rasterizer is shared by all parts, so its arrays are cloned below to keep this
        // part's data separate from later Rasterize calls.
        rasterizer.resolution = resolution;
        if (!rasterizer.Rasterize(posed, xform, submesh)) return null;

        int total = resolution * resolution;
        MaskGenInputs part = new MaskGenInputs();
        part.pm = pm;
        part.positional = positional;
        part.partName = pm.gameObject.name;
        part.xform = xform;
        part.resolution = resolution;
        part.mapped = (bool[])rasterizer.texelMapped.Clone();
        part.worldPos = (Vector3[])rasterizer.texelWorldPos.Clone();
        part.worldNormal = (Vector3[])rasterizer.texelWorldNormal.Clone();
        part.localPos = new Vector3[total];

        int mapped = 0;
        Vector3 lmin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 lmax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        for (int i = 0; i < total; i++)
        {
            if (!part.mapped[i]) continue;
            mapped++;
            // Local positions and bounds cover mapped texels only; unmapped entries stay zero.
            Vector3 lp = xform.InverseTransformPoint(part.worldPos[i]);
            part.localPos[i] = lp;
            lmin = Vector3.Min(lmin, lp);
            lmax = Vector3.Max(lmax, lp);
        }
        part.mappedCount = mapped;
        // A part with nothing mapped gets unit bounds instead of inverted infinities.
        if (mapped == 0) { lmin = Vector3.zero; lmax = Vector3.one; }
        part.localMin = lmin;
        part.localMax = lmax;
        // Taken from the whole posed mesh's bounds, not from the mapped texels, with a fallback of
        // 1 for empty bounds.
        part.localDiag = posed.bounds.size.magnitude;
        if (part.localDiag <= 0f) part.localDiag = 1f;

        // Curvature via CurvatureBaker when present; otherwise flat, with adjacency built directly.
        int stride = 1;
        float[] curvature;
        if (curvatureBaker != null)
        {
            float[] raw = curvatureBaker.ComputeTexelCurvature(part.worldPos, part.worldNormal, part.mapped, resolution, curvatureBlurPasses, out float[] areaWeight, out int[] adjacency, out int[] offs, out stride);
            curvature = raw;
            part.neighbors = adjacency;
        }
        else
        {
            // Without a baker, curvature is all zeros and neighbors come from
            // TexelAdjacencyBuilder.
            curvature = new float[total];
            part.neighbors = TexelAdjacencyBuilder.Build(part.worldPos, part.worldNormal, part.mapped, resolution);
        }
        part.curvatureStride = stride;
        part.convexReference = CurvatureBaker.PositivePercentile(curvature, part.mapped, false, curvaturePercentile);
        part.concaveReference = CurvatureBaker.PositivePercentile(curvature, part.mapped, true, curvaturePercentile);

        // Positive curvature is divided by the convex reference and negative curvature by the
        // concave one, each floored at 1e-4. Convex reference 0.2 maps 0.1 to 0.5; concave
        // reference 0.4 maps -0.2 to -0.5. Results are not clamped, so values past the percentile
        // exceed magnitude 1.
        float cx = 1f / Mathf.Max(1e-4f, part.convexReference);
        float cc = 1f / Mathf.Max(1e-4f, part.concaveReference);
        part.curvature = new float[total];
        for (int i = 0; i < total; i++)
        {
            if (!part.mapped[i]) continue;
            float v = curvature[i];
            part.curvature[i] = v >= 0f ? v * cx : v * cc;
        }
        return part;
    }

    /// <summary>
    /// Combines mapped world positions across all parts. With nothing mapped it falls back to a
    /// unit box, and modelDiag is floored so later divisions by it stay finite.
    /// </summary>
    void ComputeBounds()
    {
        Vector3 mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 mx = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        bool any = false;
        for (int p = 0; p < parts.Count; p++)
        {
            MaskGenInputs part = parts[p];
            int total = part.Total();
            for (int i = 0; i < total; i++)
            {
                if (!part.mapped[i]) continue;
                mn = Vector3.Min(mn, part.worldPos[i]);
                mx = Vector3.Max(mx, part.worldPos[i]);
                any = true;
            }
        }
        if (!any) { mn = Vector3.zero; mx = Vector3.one; }
        boundsMin = mn;
        boundsMax = mx;
        modelDiag = Mathf.Max(1e-4f, (mx - mn).magnitude);
    }

    // ---------- rays ----------

    IEnumerator TraceOcclusion(MaskGenInputs part, bool synchronous, Action<float> onProgress)
    {
        int total = part.Total();
        int count = part.mappedCount;
        // Allocated before the empty check, so the array is never null after this pass.
        part.ao = new float[total];
        if (count == 0) yield break;

        // Clamped to 1 to 512.
        int samples = Mathf.Clamp(occlusionSamples, 1, 512);
        Vector3[] dirs = HemisphereTracer.GenerateHemisphereSamples(samples);
        float reach = occlusionReachUsed;
        float bias = reach * occlusionBiasFraction;
        float falloff = Mathf.Max(0.01f, occlusionFalloff);
        int[] mapToTexel = new int[count];
        Vector3[] origins = new Vector3[count];
        Quaternion[] frames = new Quaternion[count];
        int k = 0;
        for (int i = 0; i < total; i++)
        {
            if (!part.mapped[i]) continue;
            mapToTexel[k] = i;
            // Each ray starts slightly off the surface along the normal, and the frame rotates the
            // hemisphere's up axis onto the normal.
            origins[k] = part.worldPos[i] + part.worldNormal[i] * bias;
            frames[k] = Quaternion.FromToRotation(Vector3.up, part.worldNormal[i]);
            k++;
        }

        float[] occ = new float[count];
        // Computed as long because 4096 squared texels times 512 samples, about 8.6 billion,
        // overflows int.
        long rays = (long)count * samples;
        lastRayCount += rays;

        IEnumerator trace = rayBatch.TraceRoutine(rays, reach, false, synchronous,
            (int r, out Vector3 o, out Vector3 d) =>
            {
                // Ray r belongs to compact slot r / samples and uses direction r % samples. With
                // 32 samples, r = 70 is slot 2, direction 6.
                int c = r / samples;
                o = origins[c];
                d = frames[c] * dirs[r % samples];
            },
            (int r, bool hit, float dist) =>
            {
                if (!hit) return;
                // Near hits weigh close to 1 and hits at the reach weigh 0; the weight is raised
                // to the falloff power unless the falloff is exactly 1.
                float w = 1f - Mathf.Clamp01(dist / reach);
                occ[r / samples] += falloff == 1f ? w : Mathf.Pow(w, falloff);
            },
            onProgress, () => cancelRequested);
        while (trace.MoveNext()) yield return null;

        float inv = 1f / samples;
        // One minus the mean weight. With 32 samples, 8 contact hits give occ 8 and ao 0.75.
        for (k = 0; k < count; k++) part.ao[mapToTexel[k]] = Mathf.Clamp01(1f - occ[k] * inv);
    }

    IEnumerator TraceThickness(MaskGenInputs part, bool synchronous, Action<float> onProgress)
    {
        int total = part.Total();
        int count = part.mappedCount;
        part.thickness = new float[total];
        if (count == 0) yield break;

        int samples = Mathf.Clamp(thicknessSamples, 1, 512);
        Vector3[] dirs = HemisphereTracer.GenerateHemisphereSamples(samples);
        float reach = thicknessReachUsed;
        float bias = reach * thicknessBiasFraction;
        int[] mapToTexel = new int[count];
        Vector3[] origins = new Vector3[count];
        Quaternion[] frames = new Quaternion[count];
        int k = 0;
        for (int i = 0; i < total; i++)
        {
            if (!part.mapped[i]) continue;
            mapToTexel[k] = i;
            // Starts just inside the surface, and the hemisphere is rotated to the inward normal.
            origins[k] = part.worldPos[i] - part.worldNormal[i] * bias;
            frames[k] = Quaternion.FromToRotation(Vector3.up, -part.worldNormal[i]);
            k++;
        }

        float[] sum = new float[count];
        long rays = (long)count * samples;
        lastRayCount += rays;

        IEnumerator trace = rayBatch.TraceRoutine(rays, reach, true, synchronous,
            (int r, out Vector3 o, out Vector3 d) =>
            {
                int c = r / samples;
                o = origins[c];
                d = frames[c] * dirs[r % samples];
            },
            (int r, bool hit, float dist) =>
            {
                // A miss counts as a full reach, so open space reads as thick.
                sum[r / samples] += hit ? Mathf.Min(dist, reach) : reach;
            },
            onProgress, () => cancelRequested);
        while (trace.MoveNext()) yield return null;

        float inv = 1f / (samples * reach);
        // Mean distance over reach. With reach 0.5 and 24 samples, 12 hits at 0.1 plus 12 misses
        // give 7.2 / 12 = 0.6.
        for (k = 0; k < count; k++) part.thickness[mapToTexel[k]] = Mathf.Clamp01(sum[k] * inv);
    }

    // ---------- lookups ----------

    public GameObject CurrentModel()
    {
        // Found lazily and kept in the field for later calls.
        if (appManager == null) appManager = FindAnyObjectByType<AppManager>();
        return (appManager != null && appManager.modelImporter != null) ? appManager.modelImporter.currentModel : null;
    }

    public List<int> EligiblePositionals()
    {
        List<int> list = new List<int>();
        if (paintEngine == null) return list;
        for (int p = 0; p < paintEngine.activePaintManagers.Count; p++)
        {
            PaintManager pm = paintEngine.activePaintManagers[p];
            if (pm == null || !pm.Initialized) continue;
            // Hidden parts are skipped only when a layerManager is assigned.
            if (skipHiddenParts && layerManager != null && layerManager.IsPositionalSubmeshHidden(p)) continue;
            list.Add(p);
        }
        return list;
    }

    int CountEligibleParts()
    {
        return EligiblePositionals().Count;
    }

    /// <summary>
    /// Finds the helpers in the scene first, then adds BakeRayBatch and MaskGenColliders to this
    /// object if they are still missing. The rasterizer is never added.
    /// </summary>
    void EnsureHelpers()
    {
        if (rasterizer == null) rasterizer = FindAnyObjectByType<MeshBakeRasterizer>();
        if (rayBatch == null) rayBatch = FindAnyObjectByType<BakeRayBatch>();
        if (rayBatch == null) rayBatch = gameObject.AddComponent<BakeRayBatch>();
        if (colliders == null) colliders = GetComponent<MaskGenColliders>();
        if (colliders == null) colliders = gameObject.AddComponent<MaskGenColliders>();
    }
}

/// <summary>Baked inputs for one positional: fixed (current-pose) world geometry plus per-texel channels.</summary>
public class MaskGenInputs
{
    public PaintManager pm;
    public int positional;
    public string partName = "";
    public Transform xform;
    /// <summary>
    /// The clamped resolution; every per-texel array has resolution squared entries.
    /// </summary>
    public int resolution;
    public int mappedCount;
    public float localDiag = 1f;

    public bool[] mapped;
    public Vector3[] worldPos;
    public Vector3[] worldNormal;
    public Vector3[] localPos;        // zero where unmapped
    public Vector3 localMin, localMax; // mapped local-space bounds
    /// <summary>
    /// Adjacency from CurvatureBaker or TexelAdjacencyBuilder, whichever ran.
    /// </summary>
    public int[] neighbors;

    public float[] curvature;         // signed, normalized per the percentile references
    public float[] ao;                // occlusion proxy, 1 exposed / 0 enclosed
    public float[] thickness;         // 1 thick / 0 thin

    /// <summary>
    /// The percentile magnitudes that curvature was divided by.
    /// </summary>
    public float convexReference;
    public float concaveReference;
    /// <summary>
    /// Stays 1 when no curvature baker ran.
    /// </summary>
    public int curvatureStride;

    public bool IsMapped(int i)
    {
        // Out-of-range indexes and missing arrays read as unmapped instead of throwing.
        return mapped != null && i >= 0 && i < mapped.Length && mapped[i];
    }

    public int Total()
    {
        return resolution * resolution;
    }
}
