/*
 * Shows a floating window in which every BlendingMode value is a thumbnail cell for one layer. The
 * window is built once on demand and reused while it stays attached to a panel. Opening records
 * the layer and its current mode, asks the scanner for one backdrop and source, and renders a
 * thumbnail per mode. These textures are destroyed on refill, close and destroy. Hovering goes
 * through the layer manager's preview calls, and leaving the grid or closing restores the recorded
 * mode. A click commits through SetLayerBlendingMode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint.Core;

/// <summary>
/// Blend Preview: a floating window with a thumbnail of one layer in each of the 26 blend modes.
/// Hovering a cell tries that mode on the model live (no undo step); leaving puts the layer's
/// mode back; clicking applies it. Opened from the stack button of a layer row.
/// </summary>
public class BlendPreviewWindow : MonoBehaviour
{
    public LayerManager layerManager;
    public PaintEngine paintEngine;
    public BlendPreviewModelScanner scanner;
    public int columns = 5;
    public int thumbnailSize = 72;

    private UIDocument uiDocument;
    private VisualElement window;
    private Label titleLabel;
    private VisualElement grid;
    private readonly List<Texture2D> thumbs = new List<Texture2D>();
    /// <summary>
    /// -1 until a layer is opened; Preview and Apply do nothing before then.
    /// </summary>
    private int layerIndex = -1;
    /// <summary>
    /// The mode restored when a preview ends; Apply updates it to the chosen one.
    /// </summary>
    private BlendingMode originalMode;
    /// <summary>
    /// True from the first hover until the matching end, so the restore runs once per preview and
    /// never when nothing was previewed.
    /// </summary>
    private bool previewing;
    private bool open;

    public bool IsOpen { get { return open; } }

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
    }

    public void OpenForActiveLayer()
    {
        if (layerManager == null || !layerManager.HasLayers()) return;
        OpenForLayer(layerManager.GetActiveLayerIndex());
    }

    public void OpenForLayer(int index)
    {
        if (layerManager == null || !layerManager.HasLayers() || index < 0 || index >= layerManager.GetLayerCount()) return;
        // The window must exist before the title label and grid are used below.
        if (!Build()) return;
        // Any preview is ended first because the restore uses the stored layer index, which is
        // replaced next.
        EndPreview();
        layerIndex = index;
        originalMode = layerManager.GetLayerBlendingMode(index);
        titleLabel.text = "Blend Preview - " + layerManager.GetLayerName(index);
        Fill();
        open = true;
        window.style.display = DisplayStyle.Flex;
        window.BringToFront();
    }

    public void Close()
    {
        EndPreview();
        open = false;
        if (window != null) window.style.display = DisplayStyle.None;
        ClearThumbs();
    }

    bool Build()
    {
        // A window already attached to a panel is reused. A detached one is rebuilt from scratch.
        if (window != null && window.panel != null) return true;
        // Falls back to the first UIDocument found in the scene when none was passed to
        // Initialize.
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null) return false;
        // The window is added to the element with class "app" if there is one, otherwise to the
        // root.
        VisualElement layer = root.Q(null, "app") ?? root;

        window = new VisualElement();
        window.name = "blend-preview-window";
        window.style.position = Position.Absolute;
        window.style.left = 120f;
        window.style.top = 90f;
        window.style.backgroundColor = WindowTitleBar.WindowBackground;

        VisualElement header = new VisualElement();
        WindowTitleBar.StyleHeader(header);
        header.Add(WindowTitleBar.CreateCloseButton(Close, "Close Blend Preview"));
        titleLabel = WindowTitleBar.CreateTitle("Blend Preview");
        titleLabel.pickingMode = PickingMode.Ignore;
        header.Add(titleLabel);
        window.Add(header);

        grid = new VisualElement();
        grid.style.flexDirection = FlexDirection.Row;
        grid.style.flexWrap = Wrap.Wrap;
        // The width matches one row of cells, each thumbnail + 4 wide plus a 4 margin: with the
        // defaults, 5 × 80 = 400.
        grid.style.width = columns * (thumbnailSize + 8f);
        grid.style.paddingLeft = 4f;
        grid.style.paddingTop = 4f;
        grid.style.paddingBottom = 4f;
        // Leaving the whole grid restores the layer's mode. Moving from cell to cell only switches
        // the previewed mode.
        grid.RegisterCallback<PointerLeaveEvent>(evt => EndPreview());
        window.Add(grid);

        window.style.display = DisplayStyle.None;
        layer.Add(window);
        FloatingWindowDrag.Attach(window, header);
        return true;
    }

    void Fill()
    {
        grid.Clear();
        ClearThumbs();
        Color[] backdrop = null, source = null;
        float opacity = 1f;
        // If the scan fails, the cells are still built and still work, just without images.
        bool scanned = scanner != null && scanner.Scan(layerIndex, thumbnailSize, out backdrop, out source, out opacity);
        foreach (BlendingMode mode in (BlendingMode[])Enum.GetValues(typeof(BlendingMode)))
        {
            // A local copy gives each callback its own mode value.
            BlendingMode m = mode;
            VisualElement cell = new VisualElement();
            cell.style.width = thumbnailSize + 4f;
            cell.style.marginRight = 4f;
            cell.style.marginBottom = 4f;
            cell.tooltip = Pretty(m) + (m == originalMode ? " (current)" : "") + " - hover to try it, click to apply";
            VisualElement image = new VisualElement();
            image.style.width = thumbnailSize;
            image.style.height = thumbnailSize;
            if (scanned)
            {
                Texture2D t = scanner.Thumbnail(backdrop, source, opacity, m, thumbnailSize);
                thumbs.Add(t);
                image.style.backgroundImage = new StyleBackground(t);
            }
            // The image and label ignore the pointer so hover and click reach the cell itself.
            image.pickingMode = PickingMode.Ignore;
            cell.Add(image);
            Label label = new Label(Pretty(m));
            label.style.fontSize = 10;
            label.pickingMode = PickingMode.Ignore;
            if (m == originalMode) label.style.unityFontStyleAndWeight = FontStyle.Bold;
            cell.Add(label);
            cell.RegisterCallback<PointerEnterEvent>(evt => Preview(m));
            cell.RegisterCallback<ClickEvent>(evt => Apply(m));
            grid.Add(cell);
        }
    }

    void Preview(BlendingMode mode)
    {
        if (layerManager == null || layerIndex < 0) return;
        previewing = true;
        layerManager.PreviewLayerBlendingMode(layerIndex, mode);
    }

    void EndPreview()
    {
        if (!previewing || layerManager == null) return;
        previewing = false;
        layerManager.EndLayerBlendingPreview(layerIndex, originalMode);
    }

    void Apply(BlendingMode mode)
    {
        if (layerManager == null || layerIndex < 0) return;
        // The preview is ended before the new mode is set. In the other order, the restore would
        // overwrite the applied mode with the old one.
        EndPreview();
        layerManager.SetLayerBlendingMode(layerIndex, mode);
        originalMode = mode;
        Close();
    }

    void ClearThumbs()
    {
        foreach (Texture2D t in thumbs)
        {
            if (t != null) Destroy(t);
        }
        thumbs.Clear();
    }

    /// <summary>"LinearBurn" reads as "Linear Burn".</summary>
    static string Pretty(BlendingMode mode)
    {
        string s = mode.ToString();
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            // A space goes before every capital except the first: "ColorBurn" becomes "Color
            // Burn".
            if (i > 0 && char.IsUpper(s[i])) sb.Append(' ');
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    void OnDestroy()
    {
        // Puts the layer's mode back if the window is destroyed during a hover, and frees the
        // thumbnails.
        EndPreview();
        ClearThumbs();
    }
}
