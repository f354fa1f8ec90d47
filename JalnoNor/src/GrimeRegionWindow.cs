using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Grime region: a floating window to bake grime (GrimeMaskBaker) into only part of the model -
/// the parts ticked in its list, and optionally only the surface the view shows right now (the
/// rest of the layer keeps its paint). Bakes into the active layer.
/// </summary>
public class GrimeRegionWindow : RegionBakeWindow
{
    public GrimeMaskBaker grimeBaker;

    protected override string WindowName { get { return "grime-region-window"; } }
    protected override string WindowTitle { get { return "Bake Grime Region"; } }
    protected override string BakeLabel { get { return "Bake grime"; } }
    protected override string Subject { get { return "grime"; } }
    protected override PaintEngine Engine { get { return grimeBaker != null ? grimeBaker.paintEngine : null; } }
    protected override bool Ready { get { return grimeBaker != null && !grimeBaker.isBaking; } }

    protected override void StartBake(int layerIndex)
    {
        HashSet<int> parts;
        Camera regionCamera;
        if (!PickRegion(out parts, out regionCamera)) return;
        grimeBaker.onlyParts = parts;
        grimeBaker.regionCamera = regionCamera;
        ShowProgress("Baking Grime (Region)", "Finding the crevices of the chosen region. You can cancel any time.", () => grimeBaker.RequestCancel());
        grimeBaker.StartBakeGrimeIntoLayer(layerIndex, ReportProgress, ok =>
        {
            grimeBaker.onlyParts = null;
            grimeBaker.regionCamera = null;
            Finish(ok, ok ? "Grime baked into the region." : grimeBaker.lastBakeCanceled ? "Grime bake canceled." : "Grime bake failed (" + grimeBaker.lastError + ").");
        });
    }
}
