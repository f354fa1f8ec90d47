using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Bake Region for edge wear: a floating window that bakes edge wear into the active layer with
/// its own edge angle, strength and width. The edge-wear baker covers every part that is not
/// hidden, so the window lists which parts the bake will reach; hiding a part keeps it out.
/// </summary>
public class BakeEdgeWearRegionWindow : RegionBakeWindow
{
    public EdgeWearBaker edgeWearBaker;

    private Slider angleSlider;
    private Slider strengthSlider;
    private Slider widthSlider;

    protected override string WindowName { get { return "bake-edgewear-region-window"; } }
    protected override string WindowTitle { get { return "Bake Edge Wear Region"; } }
    protected override string BakeLabel { get { return "Bake Edge Wear"; } }
    protected override string ListLabel { get { return "The bake reaches these parts (hide a part to keep it out):"; } }
    protected override string Subject { get { return "edge wear"; } }
    protected override PaintEngine Engine { get { return edgeWearBaker != null ? edgeWearBaker.paintEngine : null; } }
    protected override bool Ready { get { return edgeWearBaker != null && !edgeWearBaker.isBaking; } }

    protected override void AddOptions(VisualElement body)
    {
        float angle = edgeWearBaker != null ? edgeWearBaker.minAngleDegrees : 30f;
        float strength = edgeWearBaker != null ? edgeWearBaker.strength : 0.8f;
        float width = edgeWearBaker != null ? edgeWearBaker.widthScale : 1f;
        angleSlider = new Slider("Edge angle", 1f, 90f) { value = angle };
        angleSlider.tooltip = "Only edges sharper than this many degrees wear.";
        body.Add(angleSlider);
        strengthSlider = new Slider("Strength", 0f, 1f) { value = strength };
        body.Add(strengthSlider);
        widthSlider = new Slider("Width", 0.1f, 4f) { value = width };
        body.Add(widthSlider);
    }

    protected override void AddPart(int index, string name, bool hidden)
    {
        partList.Add(new Label((hidden ? "(hidden) " : "") + name));
    }

    protected override void StartBake(int layerIndex)
    {
        edgeWearBaker.minAngleDegrees = angleSlider.value;
        edgeWearBaker.strength = strengthSlider.value;
        edgeWearBaker.widthScale = widthSlider.value;
        ShowProgress("Baking Edge Wear", "Finding sharp edges and wearing them. You can cancel any time.", () => edgeWearBaker.RequestCancel());
        edgeWearBaker.StartBakeEdgeWearIntoLayer(layerIndex, ReportProgress, ok => Finish(ok, ok
            ? "Edge wear baked (" + edgeWearBaker.lastEdgeCount + " edges)."
            : edgeWearBaker.lastBakeCanceled ? "Edge wear bake canceled." : "Edge wear bake found nothing to wear."));
    }
}
