using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Smart Wear region: a floating window to bake wear (WearMaskBaker) into only part of the model -
/// the parts ticked in its list, and optionally only the surface the view shows right now (the
/// rest of the layer keeps its paint). Bakes into the active layer.
/// </summary>
public class SmartWearRegionWindow : RegionBakeWindow
{
    public WearMaskBaker wearBaker;

    protected override string WindowName { get { return "smartwear-region-window"; } }
    protected override string WindowTitle { get { return "Bake Smart Wear Region"; } }
    protected override string BakeLabel { get { return "Bake wear"; } }
    protected override string Subject { get { return "wear"; } }
    protected override PaintEngine Engine { get { return wearBaker != null ? wearBaker.paintEngine : null; } }
    protected override bool Ready { get { return wearBaker != null && !wearBaker.isBaking; } }

    protected override void StartBake(int layerIndex)
    {
        HashSet<int> parts;
        Camera regionCamera;
        if (!PickRegion(out parts, out regionCamera)) return;
        wearBaker.onlyParts = parts;
        wearBaker.regionCamera = regionCamera;
        ShowProgress("Baking Smart Wear (Region)", "Finding the worn edges of the chosen region. You can cancel any time.", () => wearBaker.RequestCancel());
        wearBaker.StartBakeWearIntoLayer(layerIndex, ReportProgress, ok =>
        {
            wearBaker.onlyParts = null;
            wearBaker.regionCamera = null;
            Finish(ok, ok ? "Wear baked into the region." : wearBaker.lastBakeCanceled ? "Wear bake canceled." : "Wear bake failed (" + wearBaker.lastError + ").");
        });
    }
}
