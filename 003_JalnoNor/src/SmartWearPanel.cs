// The Smart Wear bake's panel in the inspector, with its region windows.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Initialize takes the baker and layer manager and wires the layout's "smartwear-region-btn" to the Smart Wear
/// region window. The bake controls themselves depend on the wear baker's settings, which no caller names yet.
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

    public void Initialize(UIDocument doc, WearMaskBaker baker, LayerManager layers)
    {
        wearBaker = baker;
        layerManager = layers;
        if (doc == null || doc.rootVisualElement == null || regionButton != null) return;
        regionButton = doc.rootVisualElement.Q<Button>("smartwear-region-btn");
        // The window is looked up at click time, so it can be assigned after Initialize.
        if (regionButton != null) regionButton.clicked += () => { if (bakeRegionWindow != null) bakeRegionWindow.Toggle(); };
    }
}
