using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The floating canvas-size window opened from the Layers title: the current size of the canvas
/// and 512 / 1K / 2K / 4K / 8K buttons. It resizes the same way the Settings section does:
/// through the CanvasResizer, always asking first with the confirm dialog.
/// </summary>
public class CanvasResolutionWindow : MonoBehaviour
{
    public CanvasResizer resizer;
    public CanvasResizeConfirmDialog confirmDialog;

    private static readonly int[] Sizes = { 512, 1024, 2048, 4096, 8192 };

    private UIDocument uiDocument;
    private VisualElement window;
    private Label currentLabel;
    private Label statusLabel;
    private bool open;

    public bool IsOpen { get { return open; } }

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (resizer == null) resizer = FindObjectOfType<CanvasResizer>(true);
        if (confirmDialog == null) confirmDialog = FindObjectOfType<CanvasResizeConfirmDialog>(true);
        if (resizer != null) resizer.OnResizeFinished += HandleResizeFinished;
    }

    void OnDestroy()
    {
        if (resizer != null) resizer.OnResizeFinished -= HandleResizeFinished;
    }

    public void SetOpen(bool value)
    {
        if (value && !Build()) return;
        open = value;
        if (window == null) return;
        window.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
        if (value)
        {
            window.BringToFront();
            Refresh();
        }
    }

    public void Toggle()
    {
        SetOpen(!open);
    }

    bool Build()
    {
        if (window != null && window.panel != null) return true;
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null) return false;
        VisualElement layer = root.Q(null, "app") ?? root;
        window = new VisualElement();
        window.name = "canvas-resolution-window";
        window.style.position = Position.Absolute;
        window.style.left = 160f;
        window.style.top = 120f;
        window.style.width = 360f;
        window.style.backgroundColor = WindowTitleBar.WindowBackground;
        VisualElement header = new VisualElement();
        WindowTitleBar.StyleHeader(header);
        header.Add(WindowTitleBar.CreateCloseButton(() => SetOpen(false), "Close"));
        Label title = WindowTitleBar.CreateTitle("Canvas Resolution");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        window.Add(header);
        VisualElement body = new VisualElement();
        body.style.paddingLeft = 10f;
        body.style.paddingRight = 10f;
        body.style.paddingTop = 8f;
        body.style.paddingBottom = 10f;
        currentLabel = new Label("");
        body.Add(currentLabel);
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.marginTop = 6f;
        foreach (int size in Sizes)
        {
            int s = size;
            Button b = new Button(() => Request(s));
            b.text = CanvasResizeConfirmDialog.SizeLabel(s);
            b.tooltip = "Resize the canvas to " + s + " px on its long edge (asks first).";
            b.AddToClassList("tbtn");
            row.Add(b);
        }
        body.Add(row);
        statusLabel = new Label("");
        statusLabel.style.whiteSpace = WhiteSpace.Normal;
        statusLabel.style.marginTop = 6f;
        body.Add(statusLabel);
        window.Add(body);
        window.style.display = DisplayStyle.None;
        layer.Add(window);
        FloatingWindowDrag.Attach(window, header);
        return true;
    }

    void Refresh()
    {
        if (currentLabel == null) return;
        currentLabel.text = Describe();
        string refusal = resizer != null ? resizer.RefusalReason() : "Canvas resizing is not wired up.";
        statusLabel.text = refusal ?? "";
    }

    string Describe()
    {
        if (resizer == null) return "Canvas: unknown";
        List<Vector2Int> sizes = resizer.GetCurrentSizes();
        if (sizes.Count == 0) return "Canvas: nothing loaded";
        if (resizer.IsUniform()) return "Canvas: " + sizes[0].x + " x " + sizes[0].y + (sizes.Count > 1 ? " on " + sizes.Count + " parts" : "");
        return "Canvas: mixed sizes up to " + resizer.GetLargestLongEdge() + "px across " + sizes.Count + " parts";
    }

    void Request(int longEdge)
    {
        if (longEdge > SystemInfo.maxTextureSize)
        {
            statusLabel.text = "This graphics card's largest texture is " + SystemInfo.maxTextureSize + "px.";
            return;
        }
        string refusal = resizer != null ? resizer.RefusalReason() : "Canvas resizing is not wired up.";
        if (refusal != null)
        {
            statusLabel.text = refusal;
            return;
        }
        if (confirmDialog == null)
        {
            statusLabel.text = "No confirm dialog is wired, so the canvas is not resized.";
            return;
        }
        confirmDialog.AskThenResize(longEdge);
    }

    void HandleResizeFinished(bool succeeded, string message)
    {
        if (!open) return;
        Refresh();
        if (statusLabel != null) statusLabel.text = message;
    }
}
