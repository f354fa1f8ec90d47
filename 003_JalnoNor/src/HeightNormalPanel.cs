using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using XDPaint.Core.Layers;

/// <summary>
/// "Height to Normal": turns the painted Height channel of the selected part (or of every part)
/// into its Normal channel with HeightNormalGenerator, at the strength on the slider, as one
/// undo step. Built in code into the Meshes sidebar's Generate Normal from Height section.
/// </summary>
public class HeightNormalPanel : MonoBehaviour
{
    public const string BlockName = "pbr-height-normal-block";

    public PaintEngine paintEngine;
    public HeightNormalGenerator generator;
    public SubmeshSelectionController submeshSelection;
    public StatusBarController statusBar;
    public float strength = 4f;
    public float baseHeight = 0.5f;
    public int lastConverted;

    Slider strengthSlider;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        VisualElement existing = root.Q(BlockName);
        if (existing != null) existing.RemoveFromHierarchy();
        VisualElement host = SettingsToggle.SectionContent(root, "section-normal-from-height");
        if (host == null) return;

        var block = new VisualElement { name = BlockName };
        block.style.marginTop = 6;
        block.Add(new Label("Height to Normal"));
        strengthSlider = new Slider("Strength", 0.5f, 16f) { value = strength };
        strengthSlider.RegisterValueChangedCallback(e => strength = e.newValue);
        block.Add(strengthSlider);
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        var one = new Button(() => Convert(false)) { text = "This Mesh", tooltip = "Make the selected part's Normal map from its Height map." };
        var all = new Button(() => Convert(true)) { text = "All Meshes", tooltip = "Make every part's Normal map from its Height map." };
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
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (generator == null) generator = FindObjectOfType<HeightNormalGenerator>(true);
        if (submeshSelection == null) submeshSelection = FindObjectOfType<SubmeshSelectionController>(true);
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        lastConverted = 0;
        if (paintEngine == null || generator == null) return 0;
        int count = paintEngine.activePaintManagers.Count;
        int first = allParts ? 0 : (submeshSelection != null ? submeshSelection.SelectedIndex : -1);
        int last = allParts ? count - 1 : first;
        if (first < 0)
        {
            Say("Select a part first.");
            return 0;
        }
        paintEngine.BeginUndoGroup(true);
        try
        {
            for (int i = first; i <= last && i < count; i++)
                if (ConvertOne(i)) lastConverted++;
        }
        finally
        {
            paintEngine.EndUndoGroup(true);
        }
        Say(lastConverted > 0 ? "Normal map made from height on " + lastConverted + " part(s)." : "No part has both a Height and a Normal channel.");
        return lastConverted;
    }

    bool ConvertOne(int positional)
    {
        PaintManager albedo = paintEngine.GetPaintManagerByIndex(positional);
        if (albedo == null || !albedo.Initialized) return false;
        PaintManager heightPm = paintEngine.ChannelManagerFor(albedo, PaintChannel.Height);
        PaintManager normalPm = paintEngine.ChannelManagerFor(albedo, PaintChannel.Normal);
        ILayer height = ActiveLayer(heightPm);
        ILayer normal = ActiveLayer(normalPm);
        if (height == null || normal == null) return false;
        RenderTexture result = generator.Convert(height.RenderTexture, null, baseHeight, strength);
        if (result == null) return false;
        Graphics.Blit(result, normal.RenderTexture);
        result.Release();
        normal.SaveState();
        normalPm.Render();
        return true;
    }

    static ILayer ActiveLayer(PaintManager pm)
    {
        if (pm == null || !pm.Initialized || pm.LayersController == null) return null;
        ILayer layer = pm.LayersController.ActiveLayer;
        return layer != null && layer.RenderTexture != null ? layer : null;
    }

    void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
