using JalnoNor.PBR;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;

// LightMesh: UI-Toolkit-native floating window that owns the whole flow.
// The user picks an image (file dialog or clipboard) or starts from a blank
// canvas; the chosen file is fed into GrayscaleHeightmapBuilder.LoadImage;
// "Generate Mesh" builds the mesh, closes the window and selects the
// LightMesh tool so the user immediately sees and tweaks the result.
public class GrayscaleHeightmapPanel : MonoBehaviour {
    public GrayscaleHeightmapBuilder builder;
    public ToolsPanel toolsPanel;
    public StatusBarController statusBar;
    public UIThemeController theme;
    public ImageCacheManager imageCache;

    public const int ThumbSize = 84;

    [HideInInspector] public Button closeBox;

    private UIDocument uiDocument;
    private VisualElement appRoot, window, header, preview;
    private Label nameLabel, infoLabel;
    private Button buildBtn;
    private Label statusNote;
    private bool open;

    // Floating-window drag/center state.
    private bool dragging;
    private Vector2 dragOffset;
    private bool userMoved, wantCenter;

    public void Initialize(UIDocument doc) {
        uiDocument = doc;
        // Without a document or root there is nowhere to attach the window; window stays null, and
        // the later methods that check for null do nothing.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        var root = uiDocument.rootVisualElement;
        // Falls back to the document root when no element with the "app" class exists, so the
        // window always has a parent for positioning and clamping.
        appRoot = root.Q(null, "app") ?? root;

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        BuildWindow();
        appRoot.Add(window);
        SetOpen(false);
    }

    public bool IsOpen() { return open; }
    public void Toggle() { SetOpen(!open); }

    public void SetOpen(bool value) {
        open = value;
        if (window == null) return;
        window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open) {
            // Re-center on every open until the user has moved the window by hand.
            if (!userMoved) { wantCenter = true; CenterWindow(); }
            window.BringToFront();
            Refresh();
        }
    }

    private void BuildWindow() {
        window = new VisualElement();
        window.name = "lightmesh-picker-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = 320;
        window.style.display = DisplayStyle.None;

        BuildHeader();

        var content = new VisualElement();
        content.style.marginLeft = 12; content.style.marginRight = 12;
        content.style.marginTop = 8; content.style.marginBottom = 10;
        window.Add(content);

        // Preview swatch (square, rounded thumb frame).
        preview = new VisualElement();
        preview.AddToClassList("stamp-thumb");
        preview.style.width = ThumbSize;
        preview.style.height = ThumbSize;
        preview.style.marginBottom = 6;
        content.Add(preview);

        nameLabel = new Label("No image chosen.");
        nameLabel.AddToClassList("tint-note");
        content.Add(nameLabel);

        infoLabel = new Label("");
        infoLabel.AddToClassList("tint-note");
        content.Add(infoLabel);

        var chooseBtn = new Button(() => ChooseImage()) { text = "Choose Image..." };
        chooseBtn.AddToClassList("tbtn");
        chooseBtn.AddToClassList("tbtn-edged");
        chooseBtn.style.marginTop = 4;
        content.Add(chooseBtn);

        var fromClip = new Button(() => UseClipboardImage()) { text = "From Clipboard" };
        fromClip.tooltip = "Use the image on the system clipboard as the heightmap.";
        fromClip.AddToClassList("tbtn");
        fromClip.AddToClassList("tbtn-edged");
        fromClip.style.marginTop = 4;
        content.Add(fromClip);

        // "Blank Canvas" is a peer of the two image sources: instead of
        // feeding an existing picture, it spawns a flat black square so the
        // artist can paint the height in from scratch.
        var blank = new Button(() => StartBlank()) { text = "Blank Canvas" };
        blank.tooltip = "No image: start from a black square and draw the height on it (white raises), then press Update on the top bar. Builds right away and REPLACES the current model.";
        blank.AddToClassList("tbtn");
        blank.AddToClassList("tbtn-edged");
        blank.style.marginTop = 4;
        content.Add(blank);

        buildBtn = new Button(() => DoBuild()) { text = "Generate Mesh" };
        buildBtn.AddToClassList("tbtn");
        buildBtn.AddToClassList("tbtn-edged");
        buildBtn.style.marginTop = 12;
        content.Add(buildBtn);

        statusNote = new Label("Choose an image to begin.");
        statusNote.AddToClassList("tint-note");
        statusNote.style.marginTop = 3;
        content.Add(statusNote);

        // Centering is deferred to the first layout pass after opening: SetOpen sets wantCenter,
        // and this keeps retrying CenterWindow until it succeeds, after which wantCenter is false
        // and later geometry changes leave the position alone.
        window.RegisterCallback<GeometryChangedEvent>(evt => {
            if (wantCenter) CenterWindow();
        });
    }

    private void BuildHeader() {
        // Single-row title bar: [ close box ][ LightMesh title ][ ...spacer ].
        // The whole header is the drag handle: PointerDown arms `dragging`,
        // PointerMove mutates left/top with clamping, PointerUp releases
        // capture.
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");

        closeBox = WindowChromeButtons.CreateCloseButton(() => SetOpen(false),
            "Close the LightMesh window");
        header.Add(closeBox);

        var title = new Label("LightMesh");
        title.AddToClassList("mesh-panel-title");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        var spacer = new VisualElement(); spacer.AddToClassList("spacer"); spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);

        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);

        window.Add(header);
    }

    // ------------------------------------------------------------
    // Picker actions
    // ------------------------------------------------------------

    private void ChooseImage() {
        var filters = ImageFileExtensions.Filters();
        string startDir = ImageDialogFolder.Start();
        FilePicker.Open("Choose Heightmap Image", startDir, filters, false, paths => {
            // Multi-select is off, so only the first path is used; a cancelled dialog gives an
            // empty list and changes nothing.
            if (paths.Count > 0)
                LoadImage(paths[0]);
        });
    }

    /// <summary>
    /// Saves the clipboard image as a PNG into the image cache and then
    /// defers to LoadImage so every downstream code path stays identical
    /// to a Choose... pick.
    /// </summary>
    public void UseClipboardImage() {
        if (imageCache == null) imageCache = FindObjectOfType<ImageCacheManager>(true);
        if (imageCache == null) { Say("LightMesh: the image cache is not available."); return; }

        if (!CWClipboardBridge.HasImage()) {
            Say("LightMesh: there is no image on the clipboard. Copy one first, then try again.");
            return;
        }
        byte[] png;
        // A reported image can still fail to convert; null or empty bytes are treated the same as
        // a failed read.
        if (!CWClipboardBridge.TryGetImagePng(out png) || png == null || png.Length == 0) {
            Say("LightMesh: the image on the clipboard could not be read.");
            return;
        }
        // The bytes are written to a file so the clipboard path goes through the same
        // LoadImage(path) flow as a file pick.
        string path = imageCache.SaveBytes(png, "png");
        if (string.IsNullOrEmpty(path)) { Say("LightMesh: the pasted image could not be saved."); return; }
        LoadImage(path);
    }

    private void Say(string msg) {
        // The message is always logged, even when there is no status bar to show it.
        if (statusBar != null) statusBar.SetStatus(msg);
        Debug.Log("[LightMesh] " + msg);
    }

    /// <summary>
    /// Hand a file path to the builder and refresh the preview/labels.
    /// Safe to call before the window is open; the panel will show the
    /// updated state when the user reopens it.
    /// </summary>
    public void LoadImage(string filePath) {
        if (builder == null) return;
        builder.LoadImage(filePath);
        Refresh();
    }

    private void DoBuild() {
        if (builder == null) return;
        // A failed build leaves the picker open and the tool unchanged so the user can pick
        // another image.
        if (!builder.Build()) return;
        // Closing comes after a successful build only.
        SetOpen(false);                        // close the picker (act then close)
        if (toolsPanel != null) toolsPanel.SelectLightMesh();
    }

    /// <summary>
    /// Start a LightMesh from an empty black canvas instead of an image. We
    /// spawn the canvas, then build it straight away so the mesh appears on
    /// the same click. This REPLACES the current model.
    /// </summary>
    public void StartBlank() {
        if (builder == null) return;
        // The canvas is built straight away, so this click replaces the current model without a
        // separate Generate step.
        builder.NewBlankCanvas(builder.blankCanvasSize);
        // Refresh before Build so the preview and labels show the new canvas even when Build fails
        // and the window stays open.
        Refresh();
        if (!builder.Build()) return;
        SetOpen(false);
        if (toolsPanel != null) toolsPanel.SelectLightMesh();
        Say("LightMesh Blank Canvas: paint white on the Heightmap layer to raise it, then press Update. Hide Black keeps only what you drew.");
    }

    public void Refresh() {
        Texture2D color = builder != null ? builder.colorImage : null;
        Texture2D height = builder != null ? builder.heightImage : null;

        if (preview != null) {
            if (color != null) preview.style.backgroundImage = new StyleBackground(color);
            else preview.style.backgroundImage = StyleKeyword.None;
        }
        // The height texture decides whether an image is loaded; the preview uses the color
        // texture, which may be null on its own.
        if (nameLabel != null) nameLabel.text = (height != null) ? height.name : "No image chosen.";
        if (infoLabel != null) {
            infoLabel.text = (height != null)
                ? height.width + " x " + height.height + ", " + GrayscaleHeightSource.DescribeDepth(height.format)
                : "";
        }
        // Generate stays disabled until a height image exists.
        if (buildBtn != null) buildBtn.SetEnabled(height != null);
        if (statusNote != null) {
            statusNote.text = height == null
                ? "Choose an image to begin."
                : "Generate Mesh REPLACES the current model.";
        }
    }

    // -------------------------------------------------------------
    // Floater drag/center/clamp
    // -------------------------------------------------------------

    private void OnHeaderDown(PointerDownEvent evt) {
        var src = evt.target as VisualElement;
        // Presses on the close box or its direct child must not start a drag or capture the
        // pointer, or the button would never receive its click.
        if (src != null && (src == closeBox || src.parent == closeBox)) return; // button swallows its own click
        dragging = true;
        // Once the user has dragged the window, reopening keeps their position instead of
        // re-centering it.
        userMoved = true;
        wantCenter = false;
        // Offset from the window's top-left to the pointer, so the window keeps the same grab
        // point while moving. E.g. pointer at (500, 120) on a window at left 400, top 100 gives
        // offset (100, 20).
        dragOffset = (Vector2)evt.position - new Vector2(window.resolvedStyle.left, window.resolvedStyle.top);
        // Capturing keeps move/up events arriving at the header even when the pointer leaves it
        // during a fast drag.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }
    private void OnHeaderMove(PointerMoveEvent evt) {
        if (!dragging) return;
        Vector2 off = (Vector2)evt.position - dragOffset;
        ClampInto(off.x, off.y);
        evt.StopPropagation();
    }
    private void OnHeaderUp(PointerUpEvent evt) {
        if (!dragging) return;
        dragging = false;
        header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void ClampInto(float left, float top) {
        if (appRoot == null || window == null) return;
        float parentW = appRoot.resolvedStyle.width;
        float parentH = appRoot.resolvedStyle.height;
        float w = window.resolvedStyle.width;
        float h = window.resolvedStyle.height;
        // Max(0, ...) keeps the clamp range valid when the window is larger than the app root; the
        // window then pins to the top-left edge. E.g. parent 1000 wide and window 320 gives left
        // in [0, 680].
        window.style.left = Mathf.Clamp(left, 0f, Mathf.Max(0f, parentW - w));
        window.style.top = Mathf.Clamp(top, 0f, Mathf.Max(0f, parentH - h));
    }

    private void CenterWindow() {
        if (appRoot == null || window == null) return;
        float parentW = appRoot.resolvedStyle.width;
        float parentH = appRoot.resolvedStyle.height;
        float w = window.resolvedStyle.width;
        float h = window.resolvedStyle.height;
        // Layout may not be resolved yet (zero or NaN sizes before the first layout pass); bail
        // out and leave wantCenter set so the GeometryChangedEvent callback retries once real
        // sizes exist.
        if (!(parentW > 0f) || !(parentH > 0f) || !(w > 0f) || !(h > 0f)) return;
        // Half the spare space on each axis, floored at 0 so an oversized window stays at the
        // top-left instead of going negative. E.g. (1000 - 320) * 0.5 = 340.
        window.style.left = Mathf.Max(0f, (parentW - w) * 0.5f);
        window.style.top = Mathf.Max(0f, (parentH - h) * 0.5f);
        wantCenter = false;
    }
}
