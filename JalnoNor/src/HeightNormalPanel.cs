/*
 * Adds a sidebar block that converts Height layers into new Normal layers. Initialize builds the
 * strength slider and two buttons; both buttons call Convert, which finds missing collaborators in
 * the scene. Convert picks the selected part or every part and wraps all conversions in one undo
 * group. ConvertOne reads the part's active Height layer, runs the generator, adds the result as a
 * Normal layer and makes that layer active. The outcome is reported through the status bar.
 */
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using XDPaint.Core.Layers;

/// <summary>
/// "Generate Normal from Height": turns the active Height layer of the selected part (or of every
/// part) into a new, editable "Normal from Height" layer of its Normal channel with
/// HeightNormalGenerator, at the strength on the slider, as one undo step. Built in code into the
/// Meshes sidebar's Generate Normal from Height section.
/// </summary>
public class HeightNormalPanel : MonoBehaviour
{
    /// <summary>
    /// Element name used to find and remove an earlier block, so a repeated Initialize leaves only
    /// one.
    /// </summary>
    public const string BlockName = "pbr-height-normal-block";
    public const string LayerName = "Normal from Height";

    public PaintEngine paintEngine;
    public HeightNormalGenerator generator;
    public ChannelLayerManager channelLayers;
    public SubmeshSelectionController submeshSelection;
    public StatusBarController statusBar;
    /// <summary>
    /// Slider-controlled; the slider spans 0.5 to 16.
    /// </summary>
    public float strength = 4f;
    /// <summary>
    /// Passed unchanged to the generator as the base height of every conversion.
    /// </summary>
    public float baseHeight = 0.5f;
    /// <summary>
    /// Parts converted by the most recent Convert call; reset to 0 at the start of each call.
    /// </summary>
    public int lastConverted;

    Slider strengthSlider;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        VisualElement existing = root.Q(BlockName);
        if (existing != null) existing.RemoveFromHierarchy();
        VisualElement host = SettingsToggle.SectionContent(root, "section-normal-from-height");
        // Nothing is built when the sidebar has no Normal-from-Height section.
        if (host == null) return;

        var block = new VisualElement { name = BlockName };
        block.style.marginTop = 6;
        block.Add(new Label("Height to Normal"));
        strengthSlider = new Slider("Strength", 0.5f, 16f) { value = strength };
        strengthSlider.RegisterValueChangedCallback(e => strength = e.newValue);
        block.Add(strengthSlider);
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        var one = new Button(() => Convert(false)) { text = "This Mesh", tooltip = "Add a Normal layer made from the selected part's Height map." };
        var all = new Button(() => Convert(true)) { text = "All Meshes", tooltip = "Add a Normal layer made from every part's Height map." };
        one.AddToClassList("tbtn");
        all.AddToClassList("tbtn");
        row.Add(one);
        row.Add(all);
        block.Add(row);
        host.Add(block);
    }

    /// <summary>Converts the selected part, or all; returns how many parts were converted.</summary>
    public int Convert(bool allParts)
    {
        // Collaborators left unassigned are looked up in the scene, inactive objects included, on
        // every call.
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (generator == null) generator = FindObjectOfType<HeightNormalGenerator>(true);
        if (submeshSelection == null) submeshSelection = FindObjectOfType<SubmeshSelectionController>(true);
        if (channelLayers == null) channelLayers = FindObjectOfType<ChannelLayerManager>(true);
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        lastConverted = 0;
        if (paintEngine == null || generator == null || channelLayers == null) return 0;
        int count = paintEngine.activePaintManagers.Count;
        // With no selection controller, the single-part case gets -1 and stops with a prompt.
        int first = allParts ? 0 : (submeshSelection != null ? submeshSelection.SelectedIndex : -1);
        // For one part, first and last are the same index; for all parts with none loaded, last is
        // -1 and the loop does nothing.
        int last = allParts ? count - 1 : first;
        if (first < 0)
        {
            Say("Select a part first.");
            return 0;
        }
        // try/finally closes the undo group even if a conversion throws, so later edits are not
        // swallowed into it.
        paintEngine.BeginUndoGroup(true);
        try
        {
            // The i < count check also stops a selected index that is out of range.
            for (int i = first; i <= last && i < count; i++)
                if (ConvertOne(i)) lastConverted++;
        }
        finally
        {
            paintEngine.EndUndoGroup(true);
        }
        // The PBR display is switched on so the new normals are visible, but only when something
        // was added.
        if (lastConverted > 0 && !paintEngine.useSmpPbrDisplay) paintEngine.SetSmpPbrDisplay(true);
        Say(lastConverted > 0 ? "\"" + LayerName + "\" layer added on " + lastConverted + " part(s)." : "No part has a painted Height map.");
        return lastConverted;
    }

    // The Height channel's active layer is converted; the Normal channel is made when the part has none yet.
    bool ConvertOne(int positional)
    {
        // Looked up by position in the active paint managers, the same index the channel layers
        // use.
        PaintManager albedo = paintEngine.GetPaintManagerByIndex(positional);
        if (albedo == null || !albedo.Initialized) return false;
        ILayer height = ActiveLayer(paintEngine.ChannelManagerFor(albedo, PaintChannel.Height));
        // A part without a Height layer is skipped; the Normal channel is created here when
        // missing.
        if (height == null || paintEngine.EnsureChannelManager(albedo, PaintChannel.Normal) == null) return false;
        RenderTexture result = generator.Convert(height.RenderTexture, null, baseHeight, strength);
        if (result == null) return false;
        int idx = channelLayers.AddImageLayerUndoable(positional, PaintChannel.Normal, LayerName, result);
        // The generator's texture is released whether or not the layer was added.
        result.Release();
        if (idx < 0) return false;
        // The new layer becomes the active Normal layer so it can be edited right away.
        channelLayers.SetActiveLayer(positional, PaintChannel.Normal, idx);
        return true;
    }

    static ILayer ActiveLayer(PaintManager pm)
    {
        // A missing, uninitialized or layerless manager, or an active layer without a texture,
        // counts as no Height map.
        if (pm == null || !pm.Initialized || pm.LayersController == null) return null;
        ILayer layer = pm.LayersController.ActiveLayer;
        return layer != null && layer.RenderTexture != null ? layer : null;
    }

    void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
