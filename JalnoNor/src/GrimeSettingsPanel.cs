using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Grime tab's copy of the dirt settings (Distance, Amount, Dig, Patch, Blob), built into the
/// element named "grime-settings" when the document has one. The rows read and write the same
/// DirtBaker as the Dirt tool's bar and sidebar, and SyncFromBaker re-reads them after either
/// changes. A Distance change marks the crevice maps for recompute.
/// </summary>
public class GrimeSettingsPanel : MonoBehaviour
{
    public DirtBaker dirtBaker;
    public DirtToolController dirtTool;

    private readonly List<SidebarSliderRow.Handle> rows = new List<SidebarSliderRow.Handle>();

    public void Initialize(UIDocument doc, DirtBaker baker, DirtToolController tool)
    {
        dirtBaker = baker;
        dirtTool = tool;
        VisualElement host = doc != null && doc.rootVisualElement != null ? doc.rootVisualElement.Q("grime-settings") : null;
        if (host == null || rows.Count > 0) return;

        host.Add(SidebarSliderRow.Heading("DIRT"));
        rows.Add(SidebarSliderRow.Build(host, "Distance", 0.02f, 0.5f,
            () => dirtBaker != null ? dirtBaker.reachFraction : 0.15f,
            v =>
            {
                if (dirtBaker != null) dirtBaker.reachFraction = v;
                if (dirtTool != null) dirtTool.MarkCavityDirty();
                UserPreferences.SaveDirtReach(v);
                Changed();
            },
            v => v.ToString("0.00"),
            "How far a crevice \"sees\" (fraction of the model size). Re-computes the crevice map."));
        rows.Add(SidebarSliderRow.Build(host, "Amount", 0f, 1f,
            () => dirtBaker != null ? dirtBaker.amount : 0.8f,
            v => { if (dirtBaker != null) dirtBaker.amount = v; UserPreferences.SaveDirtAmount(v); Changed(); },
            v => v.ToString("0.00"), "Overall dirt opacity."));
        rows.Add(SidebarSliderRow.Build(host, "Dig", 0.5f, 4f,
            () => dirtBaker != null ? dirtBaker.tightness : 1.6f,
            v => { if (dirtBaker != null) dirtBaker.tightness = v; UserPreferences.SaveDirtTightness(v); Changed(); },
            v => v.ToString("0.0"), "How strongly dirt hugs only the deepest crevices."));
        rows.Add(SidebarSliderRow.Build(host, "Patch", 0f, 1f,
            () => dirtBaker != null ? dirtBaker.grunge : 0.5f,
            v => { if (dirtBaker != null) dirtBaker.grunge = v; UserPreferences.SaveDirtGrunge(v); Changed(); },
            v => v.ToString("0.00"), "Noise breakup. 0 is smooth, AO-like dirt; 1 is patchy grime."));
        rows.Add(SidebarSliderRow.Build(host, "Blob", 0f, 1f,
            () => 1f - (dirtBaker != null ? dirtBaker.grainScale : 0.5f),
            v => { float s = Mathf.Clamp01(1f - v); if (dirtBaker != null) dirtBaker.grainScale = s; UserPreferences.SaveDirtGrain(s); Changed(); },
            v => v.ToString("0.00"), "Size of the grime blobs."));
    }

    public void SyncFromBaker()
    {
        SidebarSliderRow.RefreshAll(rows);
    }

    void Changed()
    {
        if (dirtTool != null) dirtTool.SyncBarFromBaker();
    }
}
