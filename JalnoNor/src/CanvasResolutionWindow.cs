/*
 * Shows the canvas size reported by the CanvasResizer and offers one button per long-edge size. A
 * press runs a chain of checks, and if all of them pass it hands the size to the confirm dialog,
 * which does the resize. Initialize fills in missing references and subscribes to the resizer's
 * finish event, and OnDestroy removes that subscription. Each open and each finished resize
 * rebuilds the size line and the status line, and a finished resize then puts its own message in
 * the status line.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The floating canvas-size window opened from the Layers title: the current size of the canvas
/// and 512 / 1K / 2K / 4K / 8K buttons. It resizes the same way the Settings section does:
/// through the CanvasResizer, always asking first with the confirm dialog.
/// </summary>
public class CanvasResolutionWindow : FloatingToolWindow
{
    public CanvasResizer resizer;
    public CanvasResizeConfirmDialog confirmDialog;

    /// <summary>
    /// Long-edge targets in pixels, one button each, laid out in this order.
    /// </summary>
    private static readonly int[] Sizes = { 512, 1024, 2048, 4096, 8192 };

    private Label currentLabel;
    private Label statusLabel;

    protected override string WindowName { get { return "canvas-resolution-window"; } }
    protected override string WindowTitle { get { return "Canvas Resolution"; } }

    public override void Initialize(UIDocument doc)
    {
        base.Initialize(doc);
        if (resizer == null) resizer = FindObjectOfType<CanvasResizer>(true);
        if (confirmDialog == null) confirmDialog = FindObjectOfType<CanvasResizeConfirmDialog>(true);
        // The handler is attached only when a resizer was found, and OnDestroy detaches it through
        // the same field.
        if (resizer != null) resizer.OnResizeFinished += HandleResizeFinished;
    }

    void OnDestroy()
    {
        if (resizer != null) resizer.OnResizeFinished -= HandleResizeFinished;
    }

    protected override void OnOpened()
    {
        Refresh();
    }

    protected override void BuildContent()
    {
        window.style.left = 160f;
        window.style.top = 120f;
        window.style.width = 360f;
        VisualElement body = PaddedBody(10f, 8f, 10f);
        currentLabel = new Label("");
        body.Add(currentLabel);
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.marginTop = 6f;
        foreach (int size in Sizes)
        {
            // Each button's handler gets its own copy of the size, so pressing 2K requests 2048.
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
    }

    void Refresh()
    {
        // The labels exist only once BuildContent has run, so a refresh before that does nothing.
        if (currentLabel == null) return;
        currentLabel.text = Describe();
        string refusal = resizer != null ? resizer.RefusalReason() : "Canvas resizing is not wired up.";
        // A null refusal means resizing is allowed, and the status line is emptied.
        statusLabel.text = refusal ?? "";
    }

    string Describe()
    {
        if (resizer == null) return "Canvas: unknown";
        List<Vector2Int> sizes = resizer.GetCurrentSizes();
        if (sizes.Count == 0) return "Canvas: nothing loaded";
        // With uniform sizes only the first is shown: three 2048 x 2048 parts read "Canvas: 2048 x
        // 2048 on 3 parts", and a single part drops the " on ..." suffix.
        if (resizer.IsUniform()) return "Canvas: " + sizes[0].x + " x " + sizes[0].y + (sizes.Count > 1 ? " on " + sizes.Count + " parts" : "");
        return "Canvas: mixed sizes up to " + resizer.GetLargestLongEdge() + "px across " + sizes.Count + " parts";
    }

    void Request(int longEdge)
    {
        // The checks stop at the first failure, in this order: the graphics card's texture limit,
        // then the resizer's refusal, then a missing dialog. With a 4096 limit, the 8K button only
        // prints the limit and no dialog opens.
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
        // This is written after Refresh, so the resize's own message replaces any refusal text
        // that Refresh just set.
        if (statusLabel != null) statusLabel.text = message;
    }
}
