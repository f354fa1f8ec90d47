// The project's Skybox Maker settings window and its open button.
using JalnoNor.Skybox;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// While a skybox is open, a "Skybox" button ("skybox-settings-btn") opens a floating window
/// with the preset summary, Export, Import Faces, the reference skybox (load, show, opacity),
/// the inside view's zoom and the viewport guide.
/// </summary>
public class SkyboxControlsPanel : MonoBehaviour
{
    public SkyboxController skybox;
    public SkyHorizonPainter horizonPainter;
    public SkyboxViewportGuide viewportGuide;
    public Camera viewCamera;
    public SkyboxExporter exporter;
    public SkyboxLayerImporter layerImporter;
    public SkyboxReferenceCube referenceCube;
    public SkyboxInteriorView interiorView;

    /// <summary>Hides the open button (another control opens the window instead).</summary>
    public bool suppressOpenButton;
    public float windowWidth = 320f;

    private Button openBtn;
    private VisualElement window;
    private Label summary;
    private Button refShowBtn;
    private Button guideBtn;
    /// <summary>
    /// Can only be true while the sky cube is loaded; SetWindowOpen and Update both enforce this.
    /// </summary>
    private bool windowOpen;

    public bool IsWindowOpen() { return windowOpen; }

    /// <summary>
    /// Builds the button and window under the element with class "app", or the root when there is
    /// none; it returns early without building anything when the document or its root is missing.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        VisualElement appRoot = root.Q(null, "app") ?? root;
        // Falls back to the controller's interior view so the zoom slider has a target.
        if (interiorView == null && skybox != null) interiorView = skybox.interiorView;

        openBtn = new Button(() => SetWindowOpen(!windowOpen)) { name = "skybox-settings-btn", text = "Skybox", tooltip = "Skybox settings" };
        openBtn.style.position = Position.Absolute;
        openBtn.style.right = 12f;
        openBtn.style.bottom = 48f;
        // Hidden at first; Update shows it once a skybox is the current model.
        openBtn.style.display = DisplayStyle.None;
        appRoot.Add(openBtn);

        window = new VisualElement { name = "skybox-settings-window" };
        window.AddToClassList("photomesh-window");
        window.style.position = Position.Absolute;
        window.style.right = 12f;
        window.style.bottom = 84f;
        window.style.width = windowWidth;
        window.style.display = DisplayStyle.None;

        var header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        WindowTitleBar.StyleHeaderFullBleed(header, 14f, 6f, 4f);
        header.Add(WindowChromeButtons.CreateCloseButton(() => SetWindowOpen(false), "Close"));
        header.Add(WindowTitleBar.CreateTitle("Skybox"));
        window.Add(header);

        summary = new Label();
        summary.style.whiteSpace = WhiteSpace.Normal;
        window.Add(summary);

        // Each action goes through its wired component and does nothing when that component is
        // unset.
        window.Add(Row(
            new Button(() => { if (exporter != null) exporter.ExportSkybox(); }) { text = "Export...", tooltip = "Save the faces or the panorama for the chosen platform" },
            new Button(() => { if (layerImporter != null) layerImporter.ImportSkyboxAsLayer(); }) { text = "Import Faces...", tooltip = "Put an existing skybox into a new layer" }));

        // Toggles reference visibility, then Sync updates the label to Show or Hide.
        refShowBtn = new Button(() => { if (referenceCube != null) referenceCube.SetVisible(!referenceCube.visible); Sync(); }) { text = "Show" };
        window.Add(Row(
            new Button(() => { if (referenceCube != null) referenceCube.LoadReference(); }) { text = "Reference...", tooltip = "Load a skybox to trace, see-through inside the sky" },
            refShowBtn));
        // Starts at the reference cube's current opacity, or 0.5 when none is wired.
        var refOpacity = new Slider("Reference", 0f, 1f) { value = referenceCube != null ? referenceCube.opacity : 0.5f };
        refOpacity.RegisterValueChangedCallback(e => { if (referenceCube != null) referenceCube.SetOpacity(e.newValue); });
        window.Add(refOpacity);

        // The initial value comes from the saved preference, not from the interior view; changes
        // are passed to the interior view only.
        var zoom = new Slider("Zoom FOV", SkyboxMap.MinZoomFov, SkyboxMap.MaxZoomFov)
        {
            value = UserPreferences.GetSkyboxZoomFov(SkyboxMap.DefaultZoomFov)
        };
        zoom.RegisterValueChangedCallback(e => { if (interiorView != null) interiorView.SetZoomFov(e.newValue); });
        window.Add(zoom);

        guideBtn = new Button(() => { if (viewportGuide != null) viewportGuide.SetVisible(!viewportGuide.visible); Sync(); }) { text = "Viewport Guide" };
        window.Add(Row(guideBtn));

        appRoot.Add(window);
        // The header serves as the drag handle for moving the window.
        FloatingWindowDrag.Attach(window, header);
        Sync();
    }

    /// <summary>
    /// Lays its items left to right with a small top gap.
    /// </summary>
    static VisualElement Row(params VisualElement[] items)
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.marginTop = 4;
        for (int i = 0; i < items.Length; i++) row.Add(items[i]);
        return row;
    }

    public void SetWindowOpen(bool open)
    {
        // Opening is refused unless a skybox is loaded, so a request with nothing loaded leaves
        // the window closed.
        windowOpen = open && skybox != null && skybox.IsSkyboxLoaded();
        if (window != null) window.style.display = windowOpen ? DisplayStyle.Flex : DisplayStyle.None;
        Sync();
    }

    /// <summary>
    /// Refreshes the summary and toggle labels from current state; the Show button stays disabled
    /// until a reference is loaded.
    /// </summary>
    void Sync()
    {
        if (summary != null && skybox != null) summary.text = SkyboxMap.PresetSummary(skybox.presetIndex);
        if (refShowBtn != null)
        {
            refShowBtn.SetEnabled(referenceCube != null && referenceCube.HasReference());
            refShowBtn.text = referenceCube != null && referenceCube.visible ? "Hide" : "Show";
        }
        if (guideBtn != null)
            guideBtn.text = viewportGuide != null && viewportGuide.visible ? "Viewport Guide: On" : "Viewport Guide: Off";
    }

    /// <summary>
    /// Polls each frame: the button shows only while the sky cube is the current model and the
    /// button is not suppressed, and an open window closes as soon as another model replaces the
    /// skybox.
    /// </summary>
    void Update()
    {
        if (openBtn == null) return;
        bool loaded = skybox != null && skybox.IsSkyboxLoaded();
        openBtn.style.display = loaded && !suppressOpenButton ? DisplayStyle.Flex : DisplayStyle.None;
        if (!loaded && windowOpen) SetWindowOpen(false);
    }
}
