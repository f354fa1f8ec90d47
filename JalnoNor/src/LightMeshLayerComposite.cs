using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using JalnoNor.PBR;
using JalnoNor.PBR.Photo;
using UnityEngine;
using XDPaint;
using XDPaint.Core.Layers;
using XDPaint.States;

/// <summary>
/// The parts of the LightMesh cycle that read finished pixels back out: the composite of the
/// layers above the heightmap layer, and the painted height offset of the PBR Height channel.
///
/// The comparison is done in quantised 8-bit space, not float: an untouched layer's
/// snapshot is the map's own RGB after a round-trip, and a difference smaller than the
/// tolerance is not allowed to read as "the layer changed".
/// </summary>
public class LightMeshLayerComposite : MonoBehaviour
{
    /// <summary>
    /// The layer of the Height channel that is switched off while
    /// <see cref="ReadPbrHeightDelta"/> reads the channel back. Cleared when it's no longer
    /// among that channel's layers. Null leaves every layer in.
    /// </summary>
    public object pbrExcludeHandle;

    /// <summary>Enabled layers above the heightmap layer found by the last count.</summary>
    public int lastLayersAbove;

    /// <summary>Pixels the last ReadColorStack found different from the map.</summary>
    public int lastCoveredPixels;

    /// <summary>Pixels outside the dead zone in the last ReadPbrHeightDelta.</summary>
    public int lastPbrPixels;

    /// <summary>Whether the last ReadPbrHeightDelta switched the excluded layer off.</summary>
    public bool lastPbrExcludedOwn;

    /// <summary>Duration of the last ReadColorStack, in milliseconds.</summary>
    public float lastMs;

    /// <summary>
    /// Per-pixel tolerance below which a composite and map pixel count as the same value:
    /// 1.5/255. A difference below it is just how the two got rounded and must not count
    /// as a deviation.
    /// </summary>
    public float sameTolerance = (1.5f / 255.0f);

    /// <summary>
    /// The smallest painted height offset that's acted on at all (1.5/255): anything
    /// smaller reads as the flat level.
    /// </summary>
    public float pbrDeadZone = (1.5f / 255.0f);

    /// <summary>
    /// Comma-separated names of every enabled layer counted as "above" in the last
    /// count, so the caller's log line doesn't have to re-walk the layer list.
    /// </summary>
    public string lastLayersAboveNames = "";

    /// <summary>
    /// Renders the painting with the tool's own two layers hidden and the heightmap layer
    /// shown, resampled to w*h. Pixels matching the map within the tolerance take the map's
    /// value. Null when there's nothing above the heightmap layer or the readback fails.
    /// </summary>
    public Color[] ReadColorStack(PaintEngine pe, LayerManager lm, string heightName,
        string originalName, string overlayName, Color[] map, int w, int h)
    {
        lastLayersAbove = 0;
        lastLayersAboveNames = "";
        lastCoveredPixels = 0;
        // The map must cover at least w*h pixels, because the comparison loop indexes it by every
        // resampled pixel.
        if (pe == null || map == null || w < 1 || h < 1 || map.Length < w * h)
            return null;

        PaintManager pm = pe.GetPaintManagerByIndex(0);
        if (pm == null || !pm.Initialized || pm.LayersController == null) return null;
        ReadOnlyCollection<ILayer> layers = pm.LayersController.Layers;
        if (layers == null) return null;

        int heightIndex = IndexOfName(layers, heightName);
        if (heightIndex < 0) return null;
        // Stops before any layer is toggled or rendered when nothing sits above the heightmap
        // layer, so the common case costs no render.
        if (CountLayersAbove(pe, heightName, originalName, overlayName) == 0)
            return null;

        float t0 = Time.realtimeSinceStartup;
        int n = layers.Count;
        // Enabled states are recorded before anything changes so that finally can restore each
        // layer exactly.
        var wasEnabled = new bool[n];
        for (int i = 0; i < n; i++)
            wasEnabled[i] = layers[i] != null && layers[i].Enabled;

        Color[] colours = null;
        int cw = 0, ch = 0;

        // The earlier flag is kept so a caller that had already suppressed layer-changed events
        // still has them suppressed afterwards.
        bool suppressed = lm != null && lm.suppressLayerChangedEvent;
        if (lm != null) lm.suppressLayerChangedEvent = true;
        // Layer toggles made only for this readback must not turn into undo steps.
        List<StatesController> states = pe.PauseUndoRecording();
        try
        {
            // The heightmap layer is forced on even if the user had hidden it, so the snapshot
            // always holds the map below the layers above.
            layers[heightIndex].Enabled = true;
            for (int i = 0; i < n; i++)
            {
                ILayer l = layers[i];
                if (l == null) continue;
                if (IsOwn(l, originalName, overlayName)) l.Enabled = false;
            }
            pm.Render();

            Texture2D snap = pm.GetResultTexture(true);
            if (snap != null)
            {
                colours = snap.GetPixels();
                cw = snap.width;
                ch = snap.height;
                // The snapshot is a new texture taken for this read, so it is destroyed once its
                // pixels are copied.
                UnityEngine.Object.Destroy(snap);
            }
        }
        finally
        {
            // Enables are restored first, then disables, so a layer is never left off because of
            // the forced changes above.
            for (int i = 0; i < n; i++)
                if (wasEnabled[i] && layers[i] != null) layers[i].Enabled = true;
            for (int i = 0; i < n; i++)
                if (!wasEnabled[i] && layers[i] != null) layers[i].Enabled = false;
            // Renders again so the visible painting goes back to the user's own layer state before
            // undo recording resumes.
            pm.Render();
            pe.ResumeUndoRecording(states);
            if (lm != null) lm.suppressLayerChangedEvent = suppressed;
        }

        if (colours == null || cw < 1 || ch < 1) return null;

        Color[] res = GrayscaleHeightmapBuilder.Resample(colours, cw, ch, w, h);

        // A negative tolerance is clamped to 0, which then means exact equality.
        float tol = Mathf.Max(0f, sameTolerance);
        int coveredPixels = 0;
        for (int i = 0; i < res.Length; i++)
        {
            Color c = res[i]; Color m = map[i];
            // The map is quantised to 8 bits before comparing, as the snapshot went through 8-bit
            // storage; e.g. 0.5004 becomes 128/255 ≈ 0.50196, matching an untouched composite
            // pixel.
            Color cq = new Color(Q(m.r), Q(m.g), Q(m.b), Q(m.a));
            if (Mathf.Abs(c.r - cq.r) <= tol && Mathf.Abs(c.g - cq.g) <= tol
                && Mathf.Abs(c.b - cq.b) <= tol && Mathf.Abs(c.a - cq.a) <= tol)
            {
                // A matching pixel gets the map's own unquantised value, so untouched areas come
                // back unchanged.
                res[i] = m;
            }
            else coveredPixels++;
        }
        lastCoveredPixels = coveredPixels;

        lastMs = (Time.realtimeSinceStartup - t0) * 1000f;
        return res;
    }

    /// <summary>
    /// Counts the enabled layers above the heightmap layer, other than the tool's own two,
    /// and records their names in <see cref="lastLayersAboveNames"/>.
    /// </summary>
    public int CountLayersAbove(PaintEngine pe, string heightName, string originalName, string overlayName)
    {
        lastLayersAbove = 0;
        lastLayersAboveNames = "";
        PaintManager pm = pe != null ? pe.GetPaintManagerByIndex(0) : null;
        if (pm == null || !pm.Initialized || pm.LayersController == null) return 0;
        ReadOnlyCollection<ILayer> layers = pm.LayersController.Layers;
        if (layers == null) return 0;

        int heightIndex = IndexOfName(layers, heightName);
        if (heightIndex < 0) return 0;

        // Only layers with a higher index count as above; the heightmap layer and everything below
        // it are never counted.
        for (int i = heightIndex + 1; i < layers.Count; i++)
        {
            ILayer l = layers[i];
            if (l == null || !l.Enabled || IsOwn(l, originalName, overlayName)) continue;
            lastLayersAbove++;
            lastLayersAboveNames = lastLayersAboveNames + (lastLayersAboveNames.Length > 0 ? ", " : "") + l.Name;
        }
        return lastLayersAbove;
    }

    /// <summary>
    /// The painted height offset of the PBR Height channel, resampled to w*h with its rows
    /// flipped: each pixel's difference from <see cref="HeightLevel"/>, scaled by its alpha.
    /// Offsets inside <see cref="pbrDeadZone"/> read as 0. The layer in
    /// <see cref="pbrExcludeHandle"/> is switched off during the readback.
    /// <para/>
    /// Null when no pixel strays from the flat level or the readback fails.
    /// </summary>
    public PhotoImageGray ReadPbrHeightDelta(PaintEngine pe, int w, int h)
    {
        lastPbrPixels = 0;
        lastPbrExcludedOwn = false;
        if (pe == null || w < 1 || h < 1) return null;

        PaintManager albedoPm = pe.GetPaintManagerByIndex(0);
        if (albedoPm == null) return null;

        PaintManager pm = pe.ChannelManagerFor(albedoPm, PaintChannel.Height);
        if (pm == null || !pm.Initialized || pm.LayersController == null) return null;

        ILayer exclude = null;
        if (pbrExcludeHandle != null)
        {
            ReadOnlyCollection<ILayer> chk = pm.LayersController.Layers;
            for (int i = 0; chk != null && i < chk.Count; i++)
                if (chk[i] == pbrExcludeHandle) { exclude = chk[i]; break; }
            // The handle is dropped once its layer is no longer in the Height channel, so a stale
            // object is not looked up on every later call.
            if (exclude == null)
                pbrExcludeHandle = null; // painting rebuilt, can't be trusted any more
            else if (!exclude.Enabled || !exclude.CanBeDisabled)
                exclude = null;
        }

        Color[] full = null;
        int cw = 0, ch = 0;

        // Undo is paused only when a layer will be toggled.
        List<StatesController> states = exclude != null ? pe.PauseUndoRecording() : null;
        try
        {
            if (exclude != null)
            {
                exclude.Enabled = false;
                pm.Render();
                lastPbrExcludedOwn = true;
            }

            RenderTexture src = pm.GetResultRenderTexture();
            if (src != null)
            {
                Texture2D crop = GrayscaleHeightmapBuilder.ReadRenderTexture(src, "LightMesh PBR Height Read");
                full = crop.GetPixels();
                cw = crop.width;
                ch = crop.height;
                UnityEngine.Object.Destroy(crop);
            }
        }
        finally
        {
            if (exclude != null)
            {
                exclude.Enabled = true;
                // Runs even when the readback throws, so the layer never stays hidden.
                pm.Render(); // put the layer's own pixels back in before anything renders next
            }
            if (states != null) pe.ResumeUndoRecording(states);
        }

        if (full == null || cw < 1 || ch < 1) return null;

        float baseLevel = HeightLevel(pe, albedoPm);
        Color[] res = GrayscaleHeightmapBuilder.Resample(full, cw, ch, w, h);
        var img = new PhotoImageGray(w, h);

        lastPbrPixels = 0;
        float dead = Mathf.Max(0f, pbrDeadZone);
        for (int y = 0; y < h; y++)
        {
            int srcRow = y * w;
            // Rows are written bottom-up: source row 0 ends up as row h - 1 of the image.
            int dstRow = (h - 1 - y) * w;
            for (int x = 0; x < w; x++)
            {
                Color c = res[srcRow + x];
                // Scaled by alpha, so a transparent pixel lands at the flat level.
                float d = (c.r - baseLevel) * Mathf.Clamp01(c.a);
                // A dead zone of 1.5/255 ≈ 0.0059 drops one-step rounding noise; only offsets
                // outside it are counted.
                if (Mathf.Abs(d) < dead) d = 0f; else lastPbrPixels++;
                img.data[dstRow + x] = d;
            }
        }
        if (lastPbrPixels <= 0) return null; // nothing off the level at all
        return img;
    }

    /// <summary>
    /// The flat height level painted heights are measured against: the display material's
    /// _HeightBase, or 0.5 when there's none.
    /// </summary>
    public static float HeightLevel(PaintEngine pe, PaintManager albedoPm)
    {
        Material mat = pe != null && albedoPm != null ? pe.GetDisplayMaterial(albedoPm) : null;
        // The 0.5 fallback is also used when there is no display material at all.
        if (mat == null || !mat.HasProperty("_HeightBase")) return 0.5f;
        return mat.GetFloat("_HeightBase");
    }

    /// <summary>8-bit quantisation.</summary>
    private static float Q(float v) { return Mathf.Round(Mathf.Clamp01(v) * 255f) / 255f; }

    private static bool IsOwn(ILayer l, string originalName, string overlayName)
    {
        // Matched by name, so any layer sharing one of the tool's names is treated as the tool's
        // own.
        return l != null && (l.Name == originalName || l.Name == overlayName);
    }

    private static int IndexOfName(IList<ILayer> layers, string name)
    {
        // The first layer with the name wins when names repeat.
        for (int i = 0; i < layers.Count; i++)
            if (layers[i] != null && layers[i].Name == name) return i;
        return -1;
    }
}
