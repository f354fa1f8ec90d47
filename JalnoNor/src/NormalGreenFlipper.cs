using System.Collections.Generic;
using UnityEngine;
using XDPaint;
using XDPaint.Core;
using XDPaint.Core.Layers;
using JalnoNor.PBR;

/// <summary>
/// Inverts the painted Normal layers' GREEN (Y) channel - the switch between OpenGL and DirectX
/// normal maps.
///
/// Scope is the Normal channel only.
///
/// Run it twice and you are back where you started.
/// </summary>
public class NormalGreenFlipper : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ChannelLayerManager channelLayers;

    public int lastSubmeshesFlipped;
    public int lastLayersFlipped;
    public int lastSubmeshesWithoutNormal;

    public const string UndoTag = "flipNormalGreen";
    public const string ShaderName = "Hidden/SMP/NormalFlipGreen";

    /// <summary>
    /// The material that does the flipping, created on first real use.
    /// </summary>
    private Material flipMaterial;
    public bool logFlips = true;

    public void Initialize(PaintEngine engine, ChannelLayerManager layers)
    {
        paintEngine = engine;
        channelLayers = layers;
    }

    private void OnDestroy()
    {
        if (flipMaterial != null) Destroy(flipMaterial);
    }

    // ------------------------------------------------------------------
    // Eligibility, for the UI
    // ------------------------------------------------------------------

    /// <summary>How many submeshes the open model has at all.</summary>
    public int SubmeshCount()
    {
        if (paintEngine == null) return 0;
        return paintEngine.activePaintManagers.Count;
    }

    /// <summary>True when a submesh has a Normal channel to flip.</summary>
    public bool HasNormal(int positional) => NormalManager(positional) != null;

    public int CountWithNormal()
    {
        int count = 0;
        int total = SubmeshCount();
        for (int i = 0; i < total; i++)
            if (HasNormal(i)) count++;
        return count;
    }

    // ------------------------------------------------------------------
    // The flip
    // ------------------------------------------------------------------

    /// <summary>One painted submesh. Returns the number of layers flipped on it.</summary>
    public int FlipSubmesh(int positional)
    {
        var one = new List<int>();
        one.Add(positional);
        return FlipSubmeshes(one);
    }

    public int FlipAll()
    {
        var all = new List<int>();
        int total = SubmeshCount();
        for (int i = 0; i < total; i++) all.Add(i);
        return FlipSubmeshes(all);
    }

    /// <summary>
    /// Flips the listed submeshes. One undo step, and the model shows the change the moment this
    /// returns.
    /// </summary>
    public int FlipSubmeshes(List<int> positionals)
    {
        lastSubmeshesFlipped = 0;
        lastLayersFlipped = 0;
        lastSubmeshesWithoutNormal = 0;

        // The counters are reset first, so an early return still leaves zeros rather than a
        // previous run's figures.
        if (paintEngine == null || positionals == null || positionals.Count == 0) return 0;
        if (!EnsureMaterial()) return 0;

        // Every submesh that actually had layers, so they can be recomposited after the loop.
        var touched = new List<PaintManager>();
        var touchedIndex = new List<int>();

        // One undo step however many submeshes are flipped.
        paintEngine.BeginUndoGroup(true);
        // The finally always closes the coalesce and group it opened, even if a flip throws, so
        // later edits do not fall into this undo step.
        try
        {
            paintEngine.BeginUndoCoalesce(UndoTag);

            for (int i = 0; i < positionals.Count; i++)
            {
                int positional = positionals[i];
                PaintManager pm = NormalManager(positional);
                if (pm == null) { lastSubmeshesWithoutNormal++; continue; }

                ILayersController controller = pm.LayersController;
                if (controller == null || controller.Layers == null || controller.Layers.Count == 0)
                {
                    lastSubmeshesWithoutNormal++;
                    continue;
                }

                // Grouping holds the states until the whole submesh has been flipped.
                if (pm.StatesController != null)
                {
                    pm.StatesController.EnableGrouping(true);
                    touched.Add(pm);
                }

                int flippedHere = 0;
                for (int l = 0; l < controller.Layers.Count; l++)
                {
                    ILayer layer = controller.Layers[l];
                    if (layer == null || layer.RenderTexture == null) continue;
                    // SaveState follows each flip so the undo history records the flipped pixels.
                    FlipRenderTexture(layer.RenderTexture);
                    layer.SaveState();
                    flippedHere++;
                }

                // A submesh whose layers all lacked a texture is counted neither as flipped nor as
                // without Normal.
                if (flippedHere > 0)
                {
                    lastLayersFlipped += flippedHere;
                    lastSubmeshesFlipped++;
                    touchedIndex.Add(positional);
                }
            }
        }
        finally
        {
            // The grouped states commit as ONE undo step, recorded inside this group.
            for (int i = 0; i < touched.Count; i++)
            {
                if (touched[i] != null && touched[i].StatesController != null)
                    touched[i].StatesController.DisableGrouping(true);
            }
            paintEngine.EndUndoCoalesce();
            paintEngine.EndUndoGroup(true);
        }

        // Redraw the flipped submeshes, Normal channel only.
        for (int i = 0; i < touchedIndex.Count; i++)
        {
            // Without the channel layer manager, the Normal manager's own Render is the fallback.
            if (channelLayers != null)
                channelLayers.Recomposite(touchedIndex[i], PaintChannel.Normal);
            else
            {
                PaintManager pm = NormalManager(touchedIndex[i]);
                if (pm != null && pm.Initialized) pm.Render();
            }
        }

        if (logFlips)
            Debug.Log("[NormalGreenFlipper] Flipped green (OpenGL <-> DirectX) on "
                + lastLayersFlipped + " layer(s) across " + lastSubmeshesFlipped + " mesh(es); "
                + lastSubmeshesWithoutNormal + " target mesh(es) had no Normal channel.");

        return lastLayersFlipped;
    }

    /// <summary>
    /// The submesh's own Normal-channel manager, or null when it has no Normal channel.
    /// </summary>
    private PaintManager NormalManager(int positional)
    {
        if (paintEngine == null || positional < 0) return null;
        PaintManager albedo = paintEngine.GetPaintManagerByIndex(positional);
        if (albedo == null || !albedo.Initialized) return null;

        PaintManager pm = paintEngine.ChannelManagerFor(albedo, PaintChannel.Normal);
        if (pm == null || !pm.Initialized) return null;   // no Normal channel on this part
        return pm;
    }

    /// <summary>
    /// Creates the flip material on first use.
    /// </summary>
    private bool EnsureMaterial()
    {
        if (flipMaterial != null) return true;

        Shader shader = Shader.Find(ShaderName);
        if (shader == null)
        {
            Debug.LogWarning("[NormalGreenFlipper] Shader '" + ShaderName
                + "' is missing (expected in Assets/Resources/Shaders), so nothing was flipped.");
            return false;
        }

        flipMaterial = new Material(shader);
        flipMaterial.name = "NormalFlipGreen (runtime)";
        // DontSave keeps the runtime material out of scene saves; OnDestroy frees it.
        flipMaterial.hideFlags = HideFlags.DontSave;
        return true;
    }

    /// <summary>
    /// Inverts G through a temporary copy, because Unity cannot blit a texture onto itself.
    /// Point filtering keeps the inversion exact all the way to the edge of the paint.
    /// </summary>
    private void FlipRenderTexture(RenderTexture rt)
    {
        // The layer's own dimensions, with mips, MSAA and depth off.
        RenderTextureDescriptor descriptor = rt.descriptor;
        // The copy must match the layer in size and format; mips, MSAA and depth are not needed
        // for a one-pass copy.
        descriptor.useMipMap = false;
        descriptor.autoGenerateMips = false;
        descriptor.msaaSamples = 1;
        descriptor.depthBufferBits = 0;

        RenderTexture temporary = RenderTexture.GetTemporary(descriptor);
        temporary.filterMode = FilterMode.Point;

        FilterMode original = rt.filterMode;
        // The layer's filter mode is switched only for the blit and restored right after, so its
        // display is unchanged.
        rt.filterMode = FilterMode.Point;

        Graphics.Blit(rt, temporary, flipMaterial);
        rt.filterMode = original;

        Graphics.Blit(temporary, rt);
        RenderTexture.ReleaseTemporary(temporary);

        // A layer with manual mips would otherwise show stale, unflipped lower mip levels.
        if (rt.useMipMap && !rt.autoGenerateMips) rt.GenerateMips();
    }
}
