/*
 * Shows the controller's laid-out sheet as a floating overlay panel, with one scaled image and a
 * "Page n of m" caption per page and the sheet summary underneath. Initialize must run first: it
 * builds the element tree into the host, subscribes Refresh to the controller's OnRebuilt, and
 * starts closed. Opening places the panel once, then rebuilds the page cells. LayoutPages sizes
 * every page to the panel's current width, both after a rebuild and on each geometry change.
 * Pointer events on the header drag the panel, using pointer capture and a remembered pointer id.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class HeadJarPrintPreviewWindow : MonoBehaviour
{
    /// <summary>
    /// Set by Initialize, which also hooks Refresh to its OnRebuilt event.
    /// </summary>
    public HeadJarController controller;
    public bool open;
    public Action<bool> OnOpenChanged;

    public float startWidth = 560f;
    public float minWidth = 260f;
    public float minHeight = 200f;

    VisualElement host;
    VisualElement window;
    VisualElement header;
    VisualElement pageRow;
    Label infoLabel;
    public Button closeBox;
    /// <summary>
    /// The default position is applied only on the first open, so later opens keep wherever the
    /// panel was dragged.
    /// </summary>
    bool placed;

    bool dragging;
    /// <summary>
    /// -1 means no drag is in progress; move and up events from any other pointer are ignored.
    /// </summary>
    int dragPointerId = -1;

    /// <summary>
    /// host must be non-null, because Build adds the panel to it; Build also creates the elements
    /// that SetOpen and Refresh rely on.
    /// </summary>
    public void Initialize(VisualElement overlayHost, HeadJarController backend)
    {
        host = overlayHost; controller = backend;
        Build();
        if (controller != null) controller.OnRebuilt += Refresh;
        SetOpen(false);
    }

    void OnDestroy()
    {
        // Unsubscribing keeps later controller rebuilds from calling Refresh on a destroyed
        // component.
        if (controller != null) controller.OnRebuilt -= Refresh;
    }

    public void Toggle() { SetOpen(!open); }

    public void SetOpen(bool value)
    {
        open = value;
        // Hiding with DisplayStyle.None keeps the element in the tree, so its position survives
        // between opens.
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open)
        {
            if (!placed) { window.style.left = 420f; window.style.top = 60f; placed = true; }
            // Refresh returns early while the panel is closed, so rebuilds made while it was
            // hidden are only picked up here.
            Refresh();
        }
        // Listeners are told on every call, even when the value did not change.
        if (OnOpenChanged != null) OnOpenChanged(open);
    }

    void Build()
    {
        window = new VisualElement { name = "headjar-print-preview" };
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = startWidth;
        window.style.maxHeight = Length.Percent(92f);

        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        // The title ignores picking, so presses on it reach the header and start a drag.
        closeBox = WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the print preview");
        header.Add(closeBox);
        var title = new Label("Print Preview");
        title.AddToClassList("mesh-panel-title");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        window.Add(header);

        var scroll = new ScrollView(ScrollViewMode.VerticalAndHorizontal);
        scroll.style.flexGrow = 1f;
        scroll.style.flexShrink = 1f;
        window.Add(scroll);

        pageRow = new VisualElement();
        pageRow.style.flexDirection = FlexDirection.Row;
        pageRow.style.flexWrap = Wrap.Wrap;
        pageRow.style.paddingLeft = 12f;
        pageRow.style.paddingRight = 12f;
        pageRow.style.paddingTop = 10f;
        scroll.Add(pageRow);

        infoLabel = HeadJarWidgets.Prose("", HeadJarWidgets.TextDim);
        infoLabel.style.marginTop = 6f;
        infoLabel.style.marginBottom = 14f;
        window.Add(infoLabel);

        WindowResizeGrip.Attach(window, minWidth, minHeight, null);

        host.Add(window);

        // The resolved width is only known after layout runs, so pages are re-fit on every
        // geometry change, including resizes from the grip, but only while open.
        window.RegisterCallback<GeometryChangedEvent>(delegate { if (open) LayoutPages(); });
    }

    public void Refresh()
    {
        if (!open || pageRow == null) return;
        // Old cells are always cleared, so a sheet with no pages leaves the row empty instead of
        // showing stale pages.
        pageRow.Clear();
        HeadJarSheetBuilder.Sheet sheet = controller != null ? controller.sheet : null;
        if (sheet == null || sheet.pages == null || sheet.pages.Count == 0)
        {
            infoLabel.text = "Load a photo to lay out a sheet.";
            return;
        }

        for (int i = 0; i < sheet.pages.Count; i++)
        {
            Texture2D t = sheet.pages[i];
            // Null pages are skipped, but captions still use i and the full Count, so the numbers
            // can have gaps.
            if (t == null) continue;

            var cell = new VisualElement();
            cell.style.marginRight = 10f;
            cell.style.marginBottom = 10f;

            var img = new Image { image = t, scaleMode = ScaleMode.ScaleToFit };
            // LayoutPages reads the texture back from userData to get each page's aspect ratio.
            img.userData = t;
            img.style.borderTopWidth = 1f; img.style.borderBottomWidth = 1f;
            img.style.borderLeftWidth = 1f; img.style.borderRightWidth = 1f;
            Color edge = HeadJarWidgets.LineStrong;
            img.style.borderTopColor = edge; img.style.borderBottomColor = edge;
            img.style.borderLeftColor = edge; img.style.borderRightColor = edge;
            cell.Add(img);

            var pl = HeadJarWidgets.Prose("Page " + (i + 1) + " of " + sheet.pages.Count, HeadJarWidgets.TextDim);
            pl.style.marginLeft = 0f;
            pl.style.marginTop = 4f;
            cell.Add(pl);

            pageRow.Add(cell);
        }

        infoLabel.text = sheet.summary;
        // Sizing here is needed because no GeometryChangedEvent follows a rebuild if the panel's
        // size stays the same.
        LayoutPages();
    }

    void LayoutPages()
    {
        if (pageRow == null) return;
        float panelW = window.resolvedStyle.width;
        // Before the first layout the resolved width can be NaN; that, or any width under 50,
        // falls back to startWidth.
        if (float.IsNaN(panelW) || panelW < 50f) panelW = startWidth;
        float avail = panelW - 40f;

        foreach (var child in pageRow.Children())
        {
            if (child.childCount == 0) continue;
            Image img = child[0] as Image;
            Texture2D tex = img != null ? img.userData as Texture2D : null;
            if (tex == null) continue;
            float w = avail;
            // Height keeps the page's aspect ratio, e.g. avail 520 and a 2480x3508 texture give h
            // = 520*3508/2480 ≈ 735.6; Max(1, width) avoids dividing by zero.
            float h = w * tex.height / Mathf.Max(1f, tex.width);
            img.style.width = w;
            img.style.height = h;
        }
    }

    void OnHeaderDown(PointerDownEvent evt)
    {
        var from = evt.target as VisualElement;
        // A press on the close button or its child must not start a drag, or the button would not
        // get its click.
        if (from is Button || (from != null && from.parent is Button)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capture keeps move events coming to the header after the pointer leaves it.
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        // resolvedStyle can be NaN before the first layout, so the layout rect gives the starting
        // position instead.
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;
        // Each move adds only its delta, so the panel keeps the grab offset it started with.
        window.style.left = left + evt.deltaPosition.x;
        window.style.top = top + evt.deltaPosition.y;
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        // Capture is released only if the header still holds it.
        if (PointerCaptureHelper.HasPointerCapture(header, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        evt.StopPropagation();
    }
}
