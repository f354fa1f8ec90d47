/*
 * Runs a mask generator over every part in the shared input cache, or builds one of the raw maps,
 * and overwrites a named layer once per part positional. Both paths go through
 * WriteIntoLayerRoutine. It first drives the cache build, scaled to 0..0.9 of progress. It then
 * asks countParts for a part count and makeTexture for one texture per part index, scaled to
 * 0.9..1. isRunning rejects a second start while a write is in flight. GenerateAll fills lastMasks
 * in cache part order, and the generator's texture callback reads them back by the same index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Builds the shared input cache, hosts the generator list, picks one, runs it,
// and writes the result into a layer.
public class MaskGeneratorRunner : MonoBehaviour
{
    /// <summary>
    /// Part index k means the same part in GenerateAll, in the texture callbacks and in the write
    /// loop.
    /// </summary>
    public MaskGenInputCache cache;
    public LayerManager layerManager;
    public RawMapView rawMapView;

    // Generators to pick from.
    public List<MaskGenerator> generators = new List<MaskGenerator>();

    /// <summary>
    /// RemovePreviewLayers and CountPreviewLayers recognise this tool's layers only by these name
    /// prefixes. Layers made under old prefixes are no longer matched.
    /// </summary>
    public string layerPrefix = "Gen - ";
    public string mapPrefix = "Map - ";

    public int previewMode;     // 1 = previewColor with the mask in alpha, otherwise greyscale
    // Tint of the paintable preview; the mask goes into its alpha.
    public Color previewColor = new Color(1f, 0.55f, 0.15f, 1f);
    /// <summary>
    /// Pixels padded past island edges by AOSeamDilator before upload. 0 or less skips padding.
    /// </summary>
    public int seamPadPixels = 4;
    /// <summary>
    /// True from the start to the end of WriteIntoLayerRoutine. Both Start methods call
    /// onDone(false) and return while it is set.
    /// </summary>
    public bool isRunning;
    public float progress;
    /// <summary>
    /// Reset at the start of every write. It counts parts whose submesh the paint engine blocks.
    /// </summary>
    public int lastSkippedLocked;
    public string lastReport = "";

    // Last run: one mask and the positional of its part, in cache part order.
    public List<int> lastPositionals = new List<int>();
    public List<float[]> lastMasks = new List<float[]>();

    /// <summary>
    /// Returns the first non-null generator whose DisplayName or class name matches, ignoring case,
    /// or null.
    /// </summary>
    public MaskGenerator Find(string name)
    {
        for (int i = 0; i < generators.Count; i++)
        {
            MaskGenerator g = generators[i];
            if (g == null) continue;
            if (string.Equals(g.DisplayName, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(g.GetType().Name, name, StringComparison.OrdinalIgnoreCase)) return g;
        }
        return null;
    }

    // Render every mapped part with one generator. Returns how many parts rendered.
    public int GenerateAll(MaskGenerator gen)
    {
        // Cleared before the null checks, so a failed call leaves no masks from an earlier run.
        lastPositionals.Clear();
        lastMasks.Clear();
        if (gen == null || cache == null) return 0;
        for (int p = 0; p < cache.parts.Count; p++)
        {
            MaskGenInputs part = cache.parts[p];
            lastPositionals.Add(part.positional);
            // Generate also overwrites the generator's lastMean, lastCoverage and lastGenerateMs.
            // After the loop they describe the final part only.
            lastMasks.Add(gen.Generate(part, cache));
        }
        return lastMasks.Count;
    }

    // ---------------- UI-facing entry points ----------------

    public IEnumerator EnsureInputs(bool synchronous, Action<float, string> onProgress, Action<bool> onDone)
    {
        bool ok = false;
        IEnumerator build = cache.BuildRoutine(synchronous, onProgress, r => ok = r);
        // In synchronous mode the whole build runs inside this loop without yielding. ok is set by
        // the build's callback before onDone.
        while (build.MoveNext()) { if (!synchronous) yield return build.Current; }
        if (onDone != null) onDone(ok);
    }

    public void StartGenerateIntoLayer(MaskGenerator gen, Action<float, string> onProgress, Action<bool> onDone)
    {
        // Only one write runs at a time, and every early exit still reports false through onDone.
        if (isRunning || gen == null || cache == null || layerManager == null)
        {
            if (onDone != null) onDone(false);
            return;
        }
        StartCoroutine(GenerateIntoLayerRoutine(gen, onProgress, onDone));
    }

    private IEnumerator GenerateIntoLayerRoutine(MaskGenerator gen, Action<float, string> onProgress, Action<bool> onDone)
    {
        // countParts runs GenerateAll, so masks are computed only after the inputs are built.
        // honorTape is true here but false for raw maps.
        IEnumerator run = WriteIntoLayerRoutine(layerPrefix + gen.DisplayName, true,
            () => GenerateAll(gen),
            k => { MaskGenInputs p = cache.parts[k]; return MaskToTexture(lastMasks[k], p.mapped, p.resolution); },
            onProgress,
            (ok, written) =>
            {
                // A "nothing written" report with ok true means the build succeeded but there were
                // no layers or parts. Otherwise it shows the cache's own report.
                lastReport = written > 0
                    ? gen.DisplayName + " written to " + written + " part(s) (mean " + gen.lastMean.ToString("0.000")
                      + ", " + (gen.lastCoverage * 100f).ToString("0.0") + "% above half, " + gen.lastGenerateMs.ToString("0.0") + " ms last part"
                      + (lastSkippedLocked > 0 ? ", " + lastSkippedLocked + " locked skipped" : "") + ")"
                    : gen.DisplayName + ": nothing written (" + (ok ? "no layers" : cache.lastReport) + ")";
                Debug.Log("[MaskGeneratorRunner] " + lastReport);
                if (onDone != null) onDone(written > 0);
            });
        while (run.MoveNext()) yield return run.Current;
    }

    // Writes one of the raw maps into a layer.
    public void StartMapIntoLayer(int map, Action<float, string> onProgress, Action<bool> onDone)
    {
        // Raw map indices run 0..4.
        if (isRunning || cache == null || layerManager == null || map < 0 || map >= 5)
        {
            if (onDone != null) onDone(false);
            return;
        }
        // Uses a RawMapView on this object first, then any in the scene, then adds one here.
        if (rawMapView == null) rawMapView = GetComponent<RawMapView>();
        if (rawMapView == null) rawMapView = FindAnyObjectByType<RawMapView>();
        if (rawMapView == null) rawMapView = gameObject.AddComponent<RawMapView>();
        // Set before the routine starts so the build in EnsureInputs sees them. They are never
        // switched back off here.
        if (RawMapView.NeedsOcclusion(map) && !cache.buildOcclusion) cache.buildOcclusion = true;
        if (RawMapView.NeedsThickness(map) && !cache.buildThickness) cache.buildThickness = true;
        StartCoroutine(MapIntoLayerRoutine(map, onProgress, onDone));
    }

    private IEnumerator MapIntoLayerRoutine(int map, Action<float, string> onProgress, Action<bool> onDone)
    {
        string name = RawMapView.NameOf(map);
        IEnumerator run = WriteIntoLayerRoutine(mapPrefix + name, false, () => cache.parts.Count,
            k =>
            {
                MaskGenInputs p = cache.parts[k];
                Color[] px = rawMapView.Build(map, p, cache);
                // A null map for a part skips that part without counting it as written.
                return px == null ? null : ColorsToTexture(px, p.mapped, p.resolution, true);
            },
            onProgress,
            (ok, written) =>
            {
                lastReport = written > 0
                    ? name + " map written to " + written + " part(s) at " + cache.resolution + "px"
                      + (lastSkippedLocked > 0 ? " (" + lastSkippedLocked + " locked skipped)" : "")
                    : name + " map: nothing written (" + (ok ? "no layers or the map is missing" : cache.lastReport) + ")";
                Debug.Log("[MaskGeneratorRunner] " + lastReport);
                if (onDone != null) onDone(written > 0);
            });
        while (run.MoveNext()) yield return run.Current;
    }

    // Shared write path. makeTexture returns a fresh texture per part index, or null to skip it.
    public IEnumerator WriteIntoLayerRoutine(string layerName, bool honorTape,
        Func<int> countParts, Func<int, Texture2D> makeTexture,
        Action<float, string> onProgress, Action<bool, int> onFinished)
    {
        isRunning = true;
        progress = 0f;
        lastSkippedLocked = 0;
        bool ok = false;
        // The input build fills progress 0..0.9. The write loop fills the rest.
        IEnumerator inputs = EnsureInputs(false,
            (f, m) => { progress = f * 0.9f; if (onProgress != null) onProgress(progress, m); },
            r => ok = r);
        while (inputs.MoveNext()) yield return inputs.Current;

        int written = 0;
        // If the build failed or there are no layers, nothing is written and written stays 0.
        if (ok && layerManager.HasLayers())
        {
            int n = countParts();
            // The layer is created only when there is at least one part. A negative index ends the
            // loop at once.
            int idx = n > 0 ? EnsureLayer(layerName) : -1;
            for (int k = 0; k < n && idx >= 0; k++)
            {
                if (onProgress != null) onProgress(0.9f + 0.1f * k / Mathf.Max(1, n), "Writing part " + (k + 1) + " of " + n);
                // Guards against countParts returning more parts than the cache holds.
                var part = k < cache.parts.Count ? cache.parts[k] : null;
                if (part == null) continue;
                // Submesh locks are per part, so a map can have some parts locked while the
                // rest still get the write.
                if (cache.paintEngine != null && part.pm != null &&
                    cache.paintEngine.IsSubmeshPaintBlocked(part.pm))
                {
                    lastSkippedLocked++;
                    continue;
                }
                // Called after the lock check, so locked parts never build a texture.
                Texture2D tex = makeTexture(k);
                if (tex == null) continue;
                layerManager.OverwriteLayerWithImage(idx, tex, part.positional, honorTape);
                // Each texture is destroyed right after its overwrite call, so at most one exists
                // at a time.
                Destroy(tex);
                written++;
                // Yields one frame per written part. Skipped parts do not yield.
                yield return null;
            }
            // Shows, activates and redraws the layer only when some part was written.
            if (idx >= 0 && written > 0)
            {
                layerManager.SetLayerVisible(idx, true);
                layerManager.SetActiveLayer(idx);
                layerManager.RenderAll();
            }
        }
        isRunning = false;
        progress = 1f;
        if (onProgress != null) onProgress(1f, null);
        // Reports build success and the written count separately, so callers can tell a failed
        // build from an empty write.
        if (onFinished != null) onFinished(ok, written);
    }

    // Removes every layer this tool created. Returns how many were removed.
    public int RemovePreviewLayers()
    {
        if (layerManager == null || !layerManager.HasLayers()) return 0;
        int removed = 0;
        // Walks backward so removing a layer does not shift the indices still to visit.
        for (int i = layerManager.GetLayerCount() - 1; i >= 0; i--)
        {
            string nm = layerManager.GetLayerName(i);
            if (string.IsNullOrEmpty(nm)) continue;
            if (nm.StartsWith(layerPrefix) || nm.StartsWith(mapPrefix))
            {
                // Stops the whole sweep the first time the layer manager refuses a removal.
                if (!layerManager.CanRemoveLayer()) break;
                layerManager.RemoveLayer(i);
                removed++;
            }
        }
        if (removed > 0) layerManager.RenderAll();
        return removed;
    }

    public int CountPreviewLayers()
    {
        if (layerManager == null || !layerManager.HasLayers()) return 0;
        int n = 0;
        for (int i = 0; i < layerManager.GetLayerCount(); i++)
        {
            string nm = layerManager.GetLayerName(i);
            if (!string.IsNullOrEmpty(nm) && (nm.StartsWith(layerPrefix) || nm.StartsWith(mapPrefix))) n++;
        }
        return n;
    }

    public int EnsureLayer(string name)
    {
        int idx = layerManager.FindLayerByName(name);
        // A missing layer is created from the black texture.
        if (idx < 0) idx = layerManager.AddLayerWithTexture(name, Texture2D.blackTexture, false);
        return idx;
    }

    // ---------------- texture building ----------------

    // Mask preview: in the paintable mode previewColor with the mask as alpha, otherwise
    // opaque greyscale; transparent where there are no UVs. fillAlpha is off in the paintable mode.
    public Texture2D MaskToTexture(float[] mask, bool[] mapped, int res)
    {
        // mask and mapped must hold at least res * res entries.
        int n = res * res;
        Color[] px = new Color[n];
        bool paintable = previewMode == 1;
        for (int i = 0; i < n; i++)
        {
            if (!mapped[i]) { px[i] = new Color(0f, 0f, 0f, 0f); continue; }
            float v = mask[i];
            px[i] = paintable ? new Color(previewColor.r, previewColor.g, previewColor.b, v) : new Color(v, v, v, 1f);
        }
        // fillAlpha is passed as true only in greyscale mode.
        return ColorsToTexture(px, mapped, res, !paintable);
    }

    // Seam pad then upload.
    public Texture2D ColorsToTexture(Color[] px, bool[] mapped, int res, bool fillAlpha)
    {
        if (seamPadPixels > 0)
            AOSeamDilator.Dilate(px, (bool[])mapped.Clone(), res, res, seamPadPixels, fillAlpha);
        // No mips and sRGB sampling. WritePng below uses linear instead.
        Texture2D t = new Texture2D(res, res, TextureFormat.RGBA32, false, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.SetPixels(px);
        t.Apply(false);
        return t;
    }

    // Greyscale PNG of a mask for the test scenes: values 0..1 as grey, dark blue for unmapped.
    public static string WritePng(float[] values, bool[] mapped, int res, string path)
    {
        Texture2D t = new Texture2D(res, res, TextureFormat.RGBA32, false, true);
        Color[] px = new Color[res * res];
        Color unmapped = new Color(0.05f, 0.05f, 0.2f, 1f);
        for (int i = 0; i < px.Length; i++)
        {
            if (!mapped[i]) { px[i] = unmapped; continue; }
            float v = Mathf.Clamp01(values[i]);
            px[i] = new Color(v, v, v, 1f);
        }
        t.SetPixels(px);
        t.Apply(false);
        string dir = System.IO.Path.GetDirectoryName(path);
        // Creates the target folder when the path has one.
        if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
        System.IO.File.WriteAllBytes(path, t.EncodeToPNG());
        // The texture exists only to encode the PNG.
        Destroy(t);
        return path;
    }
}
