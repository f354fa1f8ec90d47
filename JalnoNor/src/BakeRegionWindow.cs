using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Bake Region for ambient occlusion: a floating window to bake AO into only part of the model -
/// the parts ticked in its list, and optionally only the surface the view shows right now (the
/// rest of the layer keeps its paint). Bakes into the active layer.
/// </summary>
public class BakeRegionWindow : RegionBakeWindow
{
    public AmbientOcclusionBaker aoBaker;

    protected override string WindowName { get { return "bake-region-window"; } }
    protected override string WindowTitle { get { return "Bake AO Region"; } }
    protected override string BakeLabel { get { return "Bake AO"; } }
    protected override string Subject { get { return "ambient occlusion"; } }
    protected override PaintEngine Engine { get { return aoBaker != null ? aoBaker.paintEngine : null; } }
    protected override bool Ready { get { return aoBaker != null && !aoBaker.isBaking; } }

    protected override void StartBake(int layerIndex)
    {
        HashSet<int> parts;
        Camera regionCamera;
        if (!PickRegion(out parts, out regionCamera)) return;
        aoBaker.onlyParts = parts;
        aoBaker.regionCamera = regionCamera;
        ShowProgress("Baking Ambient Occlusion (Region)", "Casting occlusion rays over the chosen region. You can cancel any time.", () => aoBaker.RequestCancel());
        aoBaker.StartBakeAOIntoLayer(layerIndex, ReportProgress, ok =>
        {
            aoBaker.onlyParts = null;
            aoBaker.regionCamera = null;
            Finish(ok, ok ? "AO baked into the region." : aoBaker.lastBakeCanceled ? "AO bake canceled." : "AO bake failed (" + aoBaker.lastError + ").");
        });
    }
}
