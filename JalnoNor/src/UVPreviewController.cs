// The project's UV preview window: shows one part's texture and UV layout, and keeps which part is selected.
using UnityEngine;
using RawImage = UnityEngine.UI.RawImage;
using UnityEngine.UIElements;

/// <summary>
/// The UV window ("uv-panel"). Its <see cref="UVPreviewPanel"/> holds the selected part and the
/// texture to show; this controller builds the window (or takes the one the document already has),
/// opens and closes it, and mirrors the panel's texture and wireframe into the "uv-display" image.
/// A part selected while the window is closed is kept in <see cref="pendingSubmeshIndex"/> and
/// shown when it opens.
/// </summary>
public class UVPreviewController : MonoBehaviour
{
    /// <summary>
    /// Created or added in Initialize if it is unset; its uGUI images are the source of what the
    /// window shows.
    /// </summary>
    public UVPreviewPanel previewPanel;
    public PaintOpacityController paintOpacity;
    public PaintEngine paintEngine;
    public AppManager appManager;
    public float windowWidth = 360f;

    /// <summary>
    /// Kept by Show and Hide, and used to decide whether a selection is shown now or waits.
    /// </summary>
    public bool isVisible;
    /// <summary>Part chosen while the window was closed; -1 when none waits.</summary>
    public int pendingSubmeshIndex = -1;

    private VisualElement panel;
    private Image display;
    private Image wire;
    private Label partLabel;

    public void Initialize(UIDocument doc, PaintEngine engine, AppManager app)
    {
        // The panel is wired before the document check, so selection still works when there is no
        // UI document.
        paintEngine = engine;
        appManager = app;
        if (previewPanel == null) previewPanel = GetComponent<UVPreviewPanel>();
        if (previewPanel == null) previewPanel = gameObject.AddComponent<UVPreviewPanel>();
        previewPanel.paintEngine = engine;
        // The panel draws into uGUI RawImages. Bare ones are made here so it always has targets,
        // and Update copies their textures into the UI Toolkit images.
        if (previewPanel.textureDisplay == null)
            previewPanel.textureDisplay = new GameObject("UVTextureDisplay", typeof(RectTransform)).AddComponent<RawImage>();
        if (previewPanel.wireframeOverlay == null)
            previewPanel.wireframeOverlay = new GameObject("UVWireframe", typeof(RectTransform)).AddComponent<RawImage>();
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        Button uvButton = root.Q<Button>("uvmap-btn");
        if (uvButton != null) uvButton.clicked += Toggle;
        panel = root.Q("uv-panel");
        // An existing "uv-panel" in the document is used as it is. Otherwise a window is built
        // under the first element with class "app", or under the root.
        if (panel == null) panel = BuildWindow(root.Q(null, "app") ?? root);
        display = panel.Q<Image>("uv-display");
        if (display == null)
        {
            display = new Image { name = "uv-display" };
            // The image is square: with the default width of 360 it is 344 × 344.
            display.style.width = windowWidth - 16f;
            display.style.height = windowWidth - 16f;
            panel.Add(display);
        }
        display.scaleMode = ScaleMode.ScaleToFit;
        // The wireframe fills the display and uses the same scale mode, so it lines up over the
        // texture. It ignores picking, so it does not take clicks.
        wire = new Image { pickingMode = PickingMode.Ignore };
        wire.style.position = Position.Absolute;
        wire.style.left = 0; wire.style.top = 0; wire.style.right = 0; wire.style.bottom = 0;
        wire.scaleMode = ScaleMode.ScaleToFit;
        display.Add(wire);
        if (engine != null) engine.OnPaintReady += OnModelReady;
        // The window counts as visible only if neither its resolved style nor its inline style
        // hides it.
        isVisible = panel.resolvedStyle.display != DisplayStyle.None && panel.style.display != DisplayStyle.None;
    }

    VisualElement BuildWindow(VisualElement host)
    {
        var window = new VisualElement { name = "uv-panel" };
        window.AddToClassList("photomesh-window");
        window.style.position = Position.Absolute;
        window.style.right = 12f;
        window.style.top = 64f;
        window.style.width = windowWidth;
        // The built window starts hidden; Show reveals it.
        window.style.display = DisplayStyle.None;

        var header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        WindowTitleBar.StyleHeaderFullBleed(header, 14f, 6f, 4f);
        header.Add(WindowChromeButtons.CreateCloseButton(Hide, "Close the UV window"));
        header.Add(WindowTitleBar.CreateTitle("UV"));
        window.Add(header);

        var nav = new VisualElement();
        nav.style.flexDirection = FlexDirection.Row;
        nav.style.alignItems = Align.Center;
        // These buttons act on the panel's part index, and Update refreshes the label from it.
        var prev = new Button(() => { if (previewPanel != null) previewPanel.PrevSubmesh(); }) { text = "<", tooltip = "Previous part" };
        var next = new Button(() => { if (previewPanel != null) previewPanel.NextSubmesh(); }) { text = ">", tooltip = "Next part" };
        prev.AddToClassList("uv-nav-btn");
        next.AddToClassList("uv-nav-btn");
        partLabel = new Label();
        partLabel.style.flexGrow = 1;
        partLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
        var wireBtn = new Button(() => { if (previewPanel != null) previewPanel.SetWireframeVisible(!previewPanel.wireframeVisible); }) { text = "Wire", tooltip = "Show the UV layout over the texture" };
        wireBtn.AddToClassList("uv-nav-btn");
        nav.Add(prev);
        nav.Add(partLabel);
        nav.Add(next);
        nav.Add(wireBtn);
        window.Add(nav);
        var channels = new VisualElement { name = "uv-channel-toggle" };
        channels.style.flexDirection = FlexDirection.Row;
        window.Add(channels);
        // Beside the row, not in it: the channel toggle clears the row when it fills it.
        var useBtn = new Button { name = "uv-channel-use-btn" };
        // Hidden from the start.
        useBtn.style.display = DisplayStyle.None;
        window.Add(useBtn);

        host.Add(window);
        // The header is passed as the second argument, next to the window it belongs to.
        FloatingWindowDrag.Attach(window, header);
        return window;
    }

    void OnDestroy()
    {
        // Unsubscribes the handler that Initialize added to the engine.
        if (paintEngine != null) paintEngine.OnPaintReady -= OnModelReady;
    }

    void OnModelReady()
    {
        if (previewPanel == null || paintEngine == null) return;
        int count = paintEngine.GetSubmeshCount();
        // An index past the new model's part count goes back to the first part; for example, index
        // 5 with 3 parts becomes 0. The part is shown at once only if the window is open.
        if (previewPanel.currentSubmeshIndex >= count) previewPanel.currentSubmeshIndex = 0;
        if (isVisible) previewPanel.GoToSubmesh(previewPanel.currentSubmeshIndex);
    }

    /// <summary>Makes the part the selected one; while the window is closed it waits in pendingSubmeshIndex.</summary>
    public void SelectSubmesh(int index)
    {
        if (previewPanel == null || !isVisible)
        {
            pendingSubmeshIndex = index;
            // The panel's index is also set, so the part label and later calls already use it
            // while the window is closed.
            if (previewPanel != null) previewPanel.currentSubmeshIndex = index;
            return;
        }
        pendingSubmeshIndex = -1;
        previewPanel.GoToSubmesh(index);
    }

    public void Show()
    {
        if (panel == null) return;
        panel.style.display = DisplayStyle.Flex;
        isVisible = true;
        if (previewPanel != null)
        {
            // A waiting selection takes priority over the panel's current part, and it is used up
            // here.
            int index = pendingSubmeshIndex >= 0 ? pendingSubmeshIndex : previewPanel.currentSubmeshIndex;
            pendingSubmeshIndex = -1;
            previewPanel.GoToSubmesh(index);
        }
    }

    public void Hide()
    {
        if (panel != null) panel.style.display = DisplayStyle.None;
        isVisible = false;
    }

    public void Toggle()
    {
        if (isVisible) Hide();
        else Show();
    }

    void Update()
    {
        // The images are copied every frame only while the window is open, so paint changes show
        // up without an explicit refresh.
        if (!isVisible || previewPanel == null || display == null) return;
        if (previewPanel.textureDisplay != null) display.image = previewPanel.textureDisplay.texture;
        if (wire != null && previewPanel.wireframeOverlay != null)
            wire.image = previewPanel.wireframeVisible ? previewPanel.wireframeOverlay.texture : null;
        if (partLabel != null && paintEngine != null)
            partLabel.text = "Part " + (previewPanel.currentSubmeshIndex + 1) + " / " + Mathf.Max(0, paintEngine.GetSubmeshCount());
    }
}
