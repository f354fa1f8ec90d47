// The Smart Wear bake's region window: bake wear into a chosen region of the model.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Initialize finds the layout's "smartwear-region-window"; Toggle shows or hides it. Its contents depend on the
/// wear baker, which no caller names members of yet.
/// </summary>
public class SmartWearRegionWindow : MonoBehaviour
{
    public WearMaskBaker wearBaker;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;
    public AppManager appManager;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;

    private VisualElement window;

    public bool IsOpen
    {
        get { return window != null && window.style.display == DisplayStyle.Flex; }
    }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        window = doc.rootVisualElement.Q("smartwear-region-window");
    }

    public void Toggle()
    {
        if (window == null)
        {
            if (statusBar != null) statusBar.SetStatus("The Smart Wear region window is not in this layout.");
            return;
        }
        window.style.display = IsOpen ? DisplayStyle.None : DisplayStyle.Flex;
    }
}
