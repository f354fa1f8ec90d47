// The Smart Wear bake's panel in the inspector, with its region windows.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Initialize takes the baker and layer manager, wires the layout's "smartwear-region-btn" to the Smart Wear
/// region window and adds a Bake Smart Wear button before it: the wear baker (WearMaskBaker) bakes wear off
/// the convex edges of every visible part into the active layer, through the progress dialog.
/// </summary>
public class SmartWearPanel : MonoBehaviour
{
    public WearMaskBaker wearBaker;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public NormalDebugBaker normalDebugBaker;
    public BakeProgressDialogController bakeProgress;
    public SmartWearRegionWindow bakeRegionWindow;
    public GrimeRegionWindow grimeRegionWindow;

    private Button regionButton;
    private Button bakeButton;

    public void Initialize(UIDocument doc, WearMaskBaker baker, LayerManager layers)
    {
        wearBaker = baker;
        layerManager = layers;
        if (doc == null || doc.rootVisualElement == null || regionButton != null) return;
        regionButton = doc.rootVisualElement.Q<Button>("smartwear-region-btn");
        // The window is looked up at click time, so it can be assigned after Initialize.
        if (regionButton != null) regionButton.clicked += () => { if (bakeRegionWindow != null) bakeRegionWindow.Toggle(); };
        if (regionButton != null && string.IsNullOrEmpty(regionButton.text)) regionButton.text = "Bake Region...";
        VisualElement host = regionButton != null ? regionButton.parent : null;
        if (host == null) return;
        bakeButton = new Button(BakeNow) { name = "smartwear-bake-btn", text = "Bake Smart Wear" };
        bakeButton.tooltip = "Wear the paint off the model's convex edges into the active layer.";
        bakeButton.AddToClassList("tbtn");
        host.Insert(host.IndexOf(regionButton), bakeButton);
    }

    /// <summary>Bakes wear into the active layer; the button and status bar say how it went.</summary>
    public void BakeNow()
    {
        if (wearBaker == null || layerManager == null || wearBaker.isBaking) return;
        int idx = layerManager.GetActiveLayerIndex();
        if (idx < 0) { Say("Load a model before baking wear."); return; }
        string original = bakeButton != null ? bakeButton.text : "Bake Smart Wear";
        if (bakeButton != null) { bakeButton.text = "Baking..."; bakeButton.SetEnabled(false); }
        Say("Baking smart wear...");
        if (bakeProgress != null)
            bakeProgress.Show("Baking Smart Wear", "Finding the model's worn edges and wearing the paint off them. You can cancel any time.", () => wearBaker.RequestCancel());
        wearBaker.StartBakeWearIntoLayer(idx,
            (float p, string detail) => { if (bakeProgress != null) bakeProgress.SetProgress(p, detail); },
            (bool ok) =>
            {
                if (bakeButton != null) { bakeButton.text = original; bakeButton.SetEnabled(true); }
                string msg = ok ? "Smart wear baked into the active layer."
                    : (wearBaker.lastBakeCanceled ? "Smart wear bake canceled." : "Smart wear bake failed (" + wearBaker.lastError + ").");
                if (bakeProgress != null) bakeProgress.Finish(ok, msg);
                Say(msg);
            });
    }

    private void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
