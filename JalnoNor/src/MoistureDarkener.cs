using System;
using System.Collections;
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;
using XDPaint.Core;
using XDPaint.Core.Layers;

/// <summary>
/// Generates a Multiply Moisture layer from painted Roughness.
///
/// Each part gets a greyscale map: white (no change under Multiply) where the roughness is at or
/// below the beading point, darker toward full roughness, scaled by the wetness. Parts without a
/// painted Roughness channel use the display material's base roughness and so wet evenly.
/// </summary>
public class MoistureDarkener : MonoBehaviour
{
    /// <summary>Used when the display material carries no base roughness.</summary>
    public const float DefaultBaseRoughness = 0.5f;
    public float wetness = 0.35f;
    /// <summary>Roughness at or below this stays dry.</summary>
    public float beadingPoint = 0.25f;
    public string layerName = "Moisture";

    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public SubmeshVisibilityController submeshVisibility;

    [Header("Debug (read-only)")]
    public bool running;
    public string lastFailure = "";
    public string lastReport = "";
    /// <summary>The submeshes whose Roughness canvas was read; the rest fell to the base value.</summary>
    public int lastPartsFromChannel;
    /// <summary>Parts that had no painted Roughness and so wet uniformly.</summary>
    public int lastPartsFromBase;

    /// <summary>Where the Moisture layer sits.</summary>
    public int lastLayerIndex = -1;
    /// <summary>False until a run lands.</summary>
    public bool hasRun;

    private Coroutine runner;
    private Action<bool> pendingDone;

    // ------------------------------------------------------------------
    // Eligibility, so the panel can disable and explain before anyone presses
    // ------------------------------------------------------------------

    /// <summary>True when Run would have something to write to.</summary>
    public bool CanRun(out string why)
    {
        why = "";
        if (paintEngine == null || layerManager == null)
        {
            why = "The painter is not ready yet.";
            return false;
        }
        if (paintEngine.activePaintManagers == null || paintEngine.activePaintManagers.Count == 0)
        {
            why = "Open a model first.";
            return false;
        }
        if (!layerManager.HasLayers())
        {
            why = "That model has no paint layers yet. Try again in a moment.";
            return false;
        }
        if (ResolveParts().Count == 0)
        {
            why = "Every part is hidden or locked. Show one in the Meshes list first.";
            return false;
        }
        return true;
    }

    // ------------------------------------------------------------------
    // The run
    // ------------------------------------------------------------------

    public bool Run(Action<float, string> onProgress, Action<bool> onDone)
    {
        if (running)
        {
            lastFailure = "Already wetting the model. Wait for it to finish.";
            return false;
        }
        if (!CanRun(out string why))
        {
            lastFailure = why;
            return false;
        }
        lastFailure = "";
        // Kept so OnDisable can report failure if the coroutine is stopped before Finish runs.
        pendingDone = onDone;
        runner = StartCoroutine(RunRoutine(onProgress, onDone));
        return true;
    }

    private IEnumerator RunRoutine(Action<float, string> onProgress, Action<bool> onDone)
    {
        running = true;

        // Hidden and locked parts are left out.
        List<int> parts = ResolveParts();
        // Sized to every manager, hidden and locked ones included, because Commit writes slot i to
        // submesh i.
        int count = paintEngine.activePaintManagers.Count;
        Texture[] perSubmesh = new Texture[count];
        var owned = new List<Texture2D>();
        int fromChannel = 0;
        int fromBase = 0;

        for (int i = 0; i < parts.Count; i++)
        {
            int p = parts[i];
            onProgress?.Invoke((float)i / parts.Count, "Wetting part " + (i + 1) + " of " + parts.Count);
            yield return null;

            Texture2D map = BuildFactorMap(p, out bool usedChannel);
            if (map == null) continue;
            if (usedChannel) fromChannel++; else fromBase++;

            // Parts without a map keep a null slot, so the layer is not written there.
            perSubmesh[p] = map;
            owned.Add(map);
        }

        onProgress?.Invoke(1f, "Writing the layer");

        if (owned.Count == 0)
        {
            lastFailure = "Nothing to wet - no part had a paintable canvas ready.";
            lastReport = "";
            Finish(onDone, false);
            yield break;
        }

        // The maps are destroyed right after Commit, so the layer calls must have taken what they
        // need from them by the time they return.
        int layer = Commit(perSubmesh);
        // Freed on both the success and failure paths.
        for (int i = 0; i < owned.Count; i++) Destroy(owned[i]);
        if (layer < 0)
        {
            lastFailure = "JalnoNor could not add the moisture layer.";
            lastReport = "";
            Finish(onDone, false);
            yield break;
        }

        lastLayerIndex = layer;
        lastPartsFromChannel = fromChannel;
        lastPartsFromBase = fromBase;
        hasRun = true;
        lastFailure = "";
        lastReport = BuildReport(fromChannel, fromBase);
        Finish(onDone, true);
    }

    private void Finish(Action<bool> onDone, bool ok)
    {
        running = false;
        runner = null;
        pendingDone = null;
        onDone?.Invoke(ok);
    }

    // ------------------------------------------------------------------
    // Building one submesh's factor map
    // ------------------------------------------------------------------

    /// <summary>
    /// One submesh's greyscale moisture map at the channel canvas size.
    /// </summary>
    /// <param name="usedChannel">
    /// True when the pattern came from the painted Roughness channel rather than the base value.
    /// </param>
    public Texture2D BuildFactorMap(int positional, out bool usedChannel)
    {
        usedChannel = false;
        PaintManager albedoPm = paintEngine.activePaintManagers[positional];
        if (albedoPm == null || !albedoPm.Initialized) return null;

        Vector2Int canvasSize = paintEngine.GetChannelCanvasSize(albedoPm);
        if (canvasSize.x <= 0 || canvasSize.y <= 0) return null;

        float baseRough = ReadBaseRoughness(albedoPm);

        PaintManager roughPm = paintEngine.ChannelManagerFor(albedoPm, PaintChannel.Rough);
        Color32[] rough = null;
        if (roughPm != null && roughPm.Initialized)
        {
            rough = ReadChannel(roughPm, canvasSize);
            usedChannel = rough != null;
        }

        var tex = new Texture2D(canvasSize.x, canvasSize.y, TextureFormat.RGBA32, false, false);
        tex.name = "Moisture_" + positional;
        int n = canvasSize.x * canvasSize.y;
        var pixels = new Color32[n];

        // Example with beading 0.25: the range is 0.75, so roughness 0.625 gives factor 0.5 and,
        // at wetness 0.35, moisture 1 - 0.175 = 0.825. The 0.0001 floor keeps a beading point of 1
        // from dividing by zero.
        float roughBeadingPoint = Mathf.Clamp01(beadingPoint);
        float roughBeadRange = Mathf.Max(0.0001f, 1f - roughBeadingPoint);
        float wet = Mathf.Clamp01(wetness);

        for (int i = 0; i < n; i++)
        {
            // A painted Rough pixel blends over the base by its alpha; an unpainted pixel takes the base.
            float d = baseRough;
            if (rough != null)
            {
                Color32 image = rough[i];
                float a = image.a / 255f;
                // The canvas bytes are read as gamma-encoded, so in a Linear project they are
                // decoded before blending with the base, which is a linear value from the
                // material.
                float r = QualitySettings.activeColorSpace == ColorSpace.Linear
                    ? Mathf.GammaToLinearSpace(image.r / 255f)
                    : image.r / 255f;
                // Alpha 0 yields exactly the base roughness and alpha 1 the painted value, so
                // partly painted edges fade into the base rather than stepping.
                d = Mathf.Lerp(baseRough, r, a);
            }

            // Roughness at or below the beading point gives 0 (white, no darkening); full
            // roughness gives 1 (darkest allowed by wetness).
            float factor = Mathf.Clamp01((d - roughBeadingPoint) / roughBeadRange);

            float moisture = Mathf.Clamp01(1f - wet * factor);

            // The result is re-encoded to gamma in a Linear project so the stored byte matches the
            // linear factor once sampled; in Gamma space the factor is stored as is.
            float level = Mathf.Clamp01(QualitySettings.activeColorSpace == ColorSpace.Linear
                ? Mathf.LinearToGammaSpace(moisture)
                : moisture);
            byte v = (byte)Mathf.RoundToInt(level * 255f);
            // Grey with full alpha, because Multiply darkens by colour; a transparent pixel would
            // not read as white.
            pixels[i] = new Color32(v, v, v, 255);
        }

        tex.SetPixels32(pixels);
        tex.Apply(false);
        return tex;
    }

    /// <summary>
    /// The display material's base roughness, or the default when it has none.
    /// </summary>
    public float ReadBaseRoughness(PaintManager albedoPm)
    {
        Material display = paintEngine.GetDisplayMaterial(albedoPm);
        if (display != null && display.HasProperty("_RoughBase"))
            return Mathf.Clamp01(display.GetFloat("_RoughBase"));
        return DefaultBaseRoughness;
    }

    /// <summary>
    /// The channel's result at `size`, read back through a temporary render texture.
    /// </summary>
    private Color32[] ReadChannel(PaintManager channelPm, Vector2Int size)
    {
        RenderTexture source = channelPm.GetResultRenderTexture();
        if (source == null) return null;

        // The channel result may differ in size from the albedo canvas, so it is blitted to the
        // canvas size to line up pixel for pixel with the map being built.
        RenderTexture scaled = RenderTexture.GetTemporary(size.x, size.y, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(source, scaled);
        // ReadPixels reads from the active render texture; the previous one is restored so other
        // rendering keeps its target.
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = scaled;
        var readback = new Texture2D(size.x, size.y, TextureFormat.RGBA32, false);
        readback.ReadPixels(new Rect(0f, 0f, size.x, size.y), 0, 0);
        readback.Apply(false);
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(scaled);
        Color32[] pixels = readback.GetPixels32();
        Destroy(readback);
        return pixels;
    }

    // ------------------------------------------------------------------
    // The Moisture layer
    // ------------------------------------------------------------------

    private int Commit(Texture[] perSubmesh)
    {
        // A later run overwrites the existing layer in place instead of stacking a second Moisture
        // layer.
        int existing = FindOurLayer();
        if (existing >= 0)
        {
            for (int i = 0; i < perSubmesh.Length; i++)
            {
                if (perSubmesh[i] == null) continue;
                // Only submeshes that got a map are overwritten; the rest keep what the layer
                // already held.
                layerManager.OverwriteLayerWithImage(existing, perSubmesh[i], i);
            }
            return existing;
        }

        int index = layerManager.AddImageLayerUndoablePerSubmesh(layerName,
            new List<Texture>(perSubmesh));
        // A negative index means the add failed; RunRoutine turns -1 into a failure report.
        if (index < 0) return -1;

        // Multiply: white leaves the paint below untouched, grey darkens it. Dial the water up or
        // down by dragging this layer's opacity.
        layerManager.SetLayerBlendingMode(index, BlendingMode.Multiply);
        return index;
    }

    /// <summary>
    /// The own Moisture layer, if any: found by name and accepted only at the index it was
    /// created at.
    /// </summary>
    public int FindOurLayer()
    {
        // Before any successful run there is nothing to find, so a layer a user named the same is
        // never taken over.
        if (lastLayerIndex < 0) return -1;
        int atName = layerManager.FindLayerByName(layerName);
        // If the layer moved or another layer now carries the name, a fresh one is added instead
        // of overwriting the wrong layer.
        if (atName != lastLayerIndex) return -1;
        return atName;
    }

    public List<int> ResolveParts()
    {
        var parts = new List<int>();
        if (paintEngine == null || paintEngine.activePaintManagers == null) return parts;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized) continue;
            // A missing visibility controller means every initialized part counts.
            if (submeshVisibility != null
                && (submeshVisibility.IsSubmeshHidden(i) || submeshVisibility.IsSubmeshLocked(i)))
                continue;
            parts.Add(i);
        }
        return parts;
    }

    private string BuildReport(int fromChannel, int fromBase)
    {
        string where = "Wet. " + layerName
            + " is a Multiply layer on top - drag its opacity to dial the water up or down.";
        if (fromBase == 0) return where;
        if (fromChannel == 0)
            return where + " Nothing on this model has painted Roughness yet, so it wet evenly. "
                + "Paint some Roughness and run it again to get the rough patches darker than the smooth ones.";
        return where + " " + fromBase + (fromBase == 1 ? " part has" : " parts have")
            + " no painted Roughness, so " + (fromBase == 1 ? "it wet" : "they wet") + " evenly.";
    }

    // ------------------------------------------------------------------
    // Safety
    // ------------------------------------------------------------------

    private void OnDisable()
    {
        if (runner != null) StopCoroutine(runner);
        runner = null;
        running = false;
        // Cleared before the callback so a re-entrant call cannot fire it twice.
        var done = pendingDone;
        pendingDone = null;
        if (done != null)
        {
            lastFailure = "The moisture run was interrupted. Nothing was written.";
            done(false);
        }
    }
}
