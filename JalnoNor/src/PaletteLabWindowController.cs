using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Palette Lab is a FREE window, same as the Stamps window: chrome on the
/// left, free drag by the body, resize from the bottom-right grip, Escape
/// or the close button to hide it.
/// </summary>
public class PaletteLabWindowController : MonoBehaviour
{
    /// <summary>
    /// Receives open and close notifications; may stay null, and every call on it is guarded.
    /// </summary>
    public PaletteLabPanel panel;

    private VisualElement appRoot;
    private Button openBtn;
    private VisualElement window, header;
    private Button closeBtn;
    private VisualElement resizeGrip;

    private bool open;
    private bool dragging, resizing;
    /// <summary>
    /// -1 means no pointer owns the gesture; move and up events from any other pointer id are
    /// ignored.
    /// </summary>
    private int dragPointerId = -1, resizePointerId = -1;
    private Vector2 resizeStart;
    private float startWidth, startHeight;
    /// <summary>
    /// Set by the first drag step and never cleared, so once the user has placed the window,
    /// reopening keeps it where it was.
    /// </summary>
    private bool userMoved;
    /// <summary>
    /// Pending-center flag: stays set until placement succeeds, so a layout pass that arrives later
    /// can still finish it.
    /// </summary>
    private bool wantCenter;

    public bool IsOpen { get { return open; } }

    /// <summary>
    /// Safe to call with a null document or an empty root, in which case nothing is wired. Ends by
    /// hiding the window, so it always starts closed.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        // style.css lives on the #app subtree, not the panel root.
        appRoot = root.Q(null, "app") ?? root;

        openBtn = root.Q<Button>("palette-lab-btn");
        window = root.Q("palette-lab-window");
        header = root.Q("palette-lab-header");
        resizeGrip = root.Q("palette-lab-resize");

        if (openBtn != null) openBtn.clicked += Toggle;

        BuildHeaderChrome();

        if (window != null)
        {
            // Press starts the drag; move and release are gated on that pointer
            // having started it - a hover right after opening must not yank the
            // window along.
            window.RegisterCallback<PointerDownEvent>(OnFrameDown);
            window.RegisterCallback<PointerMoveEvent>(OnFrameMove);
            window.RegisterCallback<PointerUpEvent>(OnFrameUp);
            // Late first layout: retry the best-effort center once the window
            // has its real size, since Open() may have run before layout pass.
            window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
        }

        if (resizeGrip != null)
        {
            resizeGrip.RegisterCallback<PointerDownEvent>(OnGripDown);
            resizeGrip.RegisterCallback<PointerMoveEvent>(OnGripMove);
            resizeGrip.RegisterCallback<PointerUpEvent>(OnGripUp);
        }

        // Trickle-down so Escape reaches this handler before a focused child control can consume
        // it.
        if (appRoot != null)
            appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        SetOpen(false);
    }

    /// <summary>
    /// Replaces whatever the header held with close button, title and spacer, in that order; the
    /// spacer's position mirrors the button's.
    /// </summary>
    void BuildHeaderChrome()
    {
        if (header == null) return;
        header.Clear();

        closeBtn = WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the Palette Lab window");
        header.Add(closeBtn);

        var title = new Label("Palette Lab");
        title.AddToClassList("stamps-window-title");
        // The title ignores picking so a press on it falls through to the window as a drag
        // surface.
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        // Balances the close button so the centered title sits on the window
        // midline.
        var balancePill = new VisualElement();
        balancePill.pickingMode = PickingMode.Ignore;
        balancePill.style.width = 0;
        // Zero width must not also mean "shrink to nothing": this spacer is a
        // flex item, and a shrinkable one drags the window midline off center.
        balancePill.style.flexShrink = 0;
        header.Add(balancePill);
    }

    public void Toggle() { SetOpen(!open); }

    /// <summary>
    /// Display is set before placement because a hidden element has no layout size to center on.
    /// </summary>
    public void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open) ApplyDefaultPosition();

        if (open)
        {
            if (panel != null) panel.OnWindowOpened();
        }
        else if (panel != null)
        {
            panel.OnWindowClosed();
        }
    }

    // Center only if the user has not already moved the window this session.
    void ApplyDefaultPosition()
    {
        if (window == null || userMoved) return;
        wantCenter = true;
        CenterWindow();
    }

    void CenterWindow()
    {
        // Skips silently until the window and parent report real sizes (above 1 px, not NaN); the
        // geometry callback retries later.
        if (window == null || userMoved || !wantCenter) return;
        var parent = window.parent;
        if (parent == null) return;

        float width = window.layout.width, height = window.layout.height;
        float pw = parent.contentRect.width, ph = parent.contentRect.height;

        if (float.IsNaN(width) || float.IsNaN(height) || width <= 1f || height <= 1f ||
            pw <= 1f || ph <= 1f)
            return;

        // wantCenter clears only when placement reports success, so a failed attempt is retried on
        // the next geometry change.
        if (DockWindowPlacement.Place(window))
            wantCenter = false;
    }

    void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        if (wantCenter) CenterWindow();
    }

    // Dragging by the body, like a Photoshop panel. Controls inside take the press first.
    bool IsDragSurface(VisualElement target)
    {
        for (var v = target; v != null; v = v.parent)
        {
            if (v == window) return true;
            if (v == resizeGrip) return false;
            if (v is Button || v is TextField || v is UnityEngine.UIElements.Toggle || v is SliderInt ||
                v is Slider || v is ScrollView || v is DarkDropdown || v is Image) return false;
        }
        return false;
    }

    void OnFrameDown(PointerDownEvent evt)
    {
        if (!IsDragSurface(evt.target as VisualElement)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Without capture, moving the panel under the cursor out-runs the events
        // and the drag dies mid-stroke.
        window.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnFrameMove(PointerMoveEvent evt)
    {
        // deltaPosition is per event, so each move shifts the window by the step since the last
        // one, not from the press point.
        if (!dragging || evt.pointerId != dragPointerId) return;
        Vector2 d = evt.deltaPosition;
        MoveWindowBy(d.x, d.y);
        evt.StopPropagation();
    }

    void OnFrameUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (window.HasPointerCapture(evt.pointerId))
            window.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        userMoved = true;

        // resolvedStyle left/top are NaN before the first explicit position; layout x/y stand in
        // then.
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;
        left += dx;
        top += dy;

        // Clamp inside the parent so the window can never be dragged out of reach.
        var parent = window.parent;
        if (parent != null)
        {
            // When the window is wider than the parent, maxLeft is 0 and the window pins to the
            // left edge instead of clamping to a negative range.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }

        window.style.left = left;
        window.style.top = top;
    }

    void OnGripDown(PointerDownEvent evt)
    {
        if (window == null) return;
        resizing = true;
        resizePointerId = evt.pointerId;
        // The resize works from the press origin and start size rather than accumulated deltas, so
        // rounding errors do not build up over a long drag.
        resizeStart = evt.position;
        startWidth = window.layout.width;
        startHeight = window.layout.height;
        resizeGrip.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnGripMove(PointerMoveEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId || window == null) return;
        Vector2 d = (Vector2)evt.position - resizeStart;
        // Floors of 380 by 400 px; for example, a 500 px start width dragged 200 px left gives
        // 380, not 300.
        window.style.width = Mathf.Max(380f, startWidth + d.x);
        window.style.height = Mathf.Max(400f, startHeight + d.y);
        evt.StopPropagation();
    }

    void OnGripUp(PointerUpEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId) return;
        resizing = false;
        resizePointerId = -1;
        if (resizeGrip.HasPointerCapture(evt.pointerId))
            resizeGrip.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Escape passes through untouched while closed, so other handlers still see it.
        if (!open) return;
        if (evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }
}
