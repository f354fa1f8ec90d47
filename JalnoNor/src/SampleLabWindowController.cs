/*
 * Looks up the Sample Lab's named elements in a UIDocument, then drives showing and hiding,
 * default placement, dragging, resizing and Escape-to-close. Initialize must run first, since
 * every handler checks the references it resolves. SetOpen switches the display style, tells the
 * panel, and on open asks for a default placement that waits until layout has real sizes and
 * retries on geometry changes. Dragging and resizing each follow one pointer id under pointer
 * capture: dragging applies move deltas clamped inside the parent, while resizing measures from
 * the press point with a 420 by 320 minimum.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Movable utility window for the Sample Lab: a header with a close (X) button, a title that sits on the
/// header drag surface, a bottom-right resize grip, ESC to close, and a toggle button.
/// This controller only wires node references, default placement and input.
/// </summary>
public class SampleLabWindowController : MonoBehaviour
{
    /// <summary>
    /// Receives OnWindowOpened and OnWindowClosed from SetOpen; it may be left null.
    /// </summary>
    public SampleLabPanel panel;

    VisualElement appRoot;
    Button openBtn;
    VisualElement window;
    VisualElement header;
    Button closeBtn;
    Label titleLabel;
    VisualElement resizeGrip;

    bool open;
    bool dragging;
    bool resizing;
    /// <summary>
    /// -1 means no pointer is being followed; handlers ignore events from other pointer ids.
    /// </summary>
    int dragPointerId = -1;
    int resizePointerId = -1;
    Vector2 resizeStart;
    float startWidth;
    float startHeight;
    /// <summary>
    /// Set by the first drag step and never cleared here, so default placement stops once the user
    /// has moved the window.
    /// </summary>
    bool userMoved;

    // True while a default placement is pending because the layout hadn't resolved its size yet;
    // placement is retried on the next GeometryChanged event.
    bool wantPlace;

    public bool IsOpen { get { return open; } }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        // Falls back to the document root when no element has the "app" class; the Escape handler
        // attaches to whichever one is chosen.
        appRoot = root.Q(null, "app") ?? root;
        openBtn = root.Q<Button>("samplelab-btn");
        window = root.Q("samplelab-window");
        header = root.Q("samplelab-header");
        resizeGrip = root.Q("samplelab-resize");
        if (openBtn != null) openBtn.clicked += Toggle;
        BuildHeaderChrome();
        if (window != null)
        {
            window.RegisterCallback<PointerDownEvent>(OnFrameDown);
            window.RegisterCallback<PointerMoveEvent>(OnFrameMove);
            window.RegisterCallback<PointerUpEvent>(OnFrameUp);
            window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
        }
        if (resizeGrip != null)
        {
            resizeGrip.RegisterCallback<PointerDownEvent>(OnGripDown);
            resizeGrip.RegisterCallback<PointerMoveEvent>(OnGripMove);
            resizeGrip.RegisterCallback<PointerUpEvent>(OnGripUp);
        }
        // TrickleDown Escape capture: close before any child (e.g. the search field) consumes the key.
        if (appRoot != null) appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        // Starts hidden, and the panel gets OnWindowClosed during initialization.
        SetOpen(false);
    }

    void BuildHeaderChrome()
    {
        if (header == null) return;
        // Clearing first means the header's existing children are replaced by the close button,
        // the title and the trailing spacer.
        header.Clear();
        closeBtn = WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the Sample Lab");
        header.Add(closeBtn);
        titleLabel = new Label("Sample Lab");
        titleLabel.AddToClassList("stamps-window-title");
        // Ignore picking so presses on the title fall through to the header and the whole header stays a
        // drag surface.
        titleLabel.pickingMode = PickingMode.Ignore;
        header.Add(titleLabel);
        // A zero-width, non-shrinking spacer that also ignores picking, so presses still reach the
        // header.
        VisualElement headerTrail = new VisualElement();
        headerTrail.pickingMode = PickingMode.Ignore;
        headerTrail.style.width = 0;
        headerTrail.style.flexShrink = 0;
        header.Add(headerTrail);
    }

    public void Toggle() { SetOpen(!open); }

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        // Placement is requested before the panel hears about the open.
        if (open) ApplyDefaultPosition();
        if (open)
        {
            if (panel != null) panel.OnWindowOpened();
        }
        else
        {
            if (panel != null) panel.OnWindowClosed();
        }
    }

    /// <summary>Places the window at its default dock position unless the user has already dragged it
    /// somewhere.</summary>
    void ApplyDefaultPosition()
    {
        if (window == null || userMoved) return;
        wantPlace = true;
        PlaceWindow();
    }

    void PlaceWindow()
    {
        if (window == null || userMoved || !wantPlace) return;
        VisualElement parent = window.parent;
        if (parent == null) return;
        float winW = window.layout.width;
        float winH = window.layout.height;
        float parentW = parent.contentRect.width;
        float parentH = parent.contentRect.height;
        // Right after the display turns to Flex, layout can still be NaN or zero. Returning here
        // leaves wantPlace set, so OnWindowGeometryChanged tries again once sizes resolve.
        if (float.IsNaN(winW) || float.IsNaN(winH) || winW <= 1f || winH <= 1f || parentW <= 1f || parentH <= 1f) return;
        // Cleared only when Place reports success; otherwise the next geometry change retries.
        if (DockWindowPlacement.Place(window)) wantPlace = false;
    }

    void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        if (wantPlace) PlaceWindow();
    }

    bool IsDragSurface(VisualElement target)
    {
        // Walks up from the pressed element, and the first match decides. The grip, input
        // controls, images, scroll views and sample rows keep their own input. Anything else
        // inside the window starts a drag, and targets outside it do not.
        for (VisualElement e = target; e != null; e = e.parent)
        {
            if (e == window) return true;
            if (e == resizeGrip) return false;
            if (e is Button || e is TextField || e is UnityEngine.UIElements.Toggle || e is SliderInt || e is Slider || e is ScrollView || e is DarkDropdown || e is Image) return false;
            if (e.ClassListContains("samplelab-row")) return false;
        }
        return false;
    }

    void OnFrameDown(PointerDownEvent evt)
    {
        if (!IsDragSurface(evt.target as VisualElement)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        PointerCaptureHelper.CapturePointer(window, evt.pointerId);
        evt.StopPropagation();
    }

    void OnFrameMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        // deltaPosition is per event, so the position builds up step by step from where the window
        // already sits.
        Vector2 delta = evt.deltaPosition;
        MoveWindowBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    void OnFrameUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(window, evt.pointerId)) PointerCaptureHelper.ReleasePointer(window, evt.pointerId);
        evt.StopPropagation();
    }

    void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        userMoved = true;
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        // left and top may not have been set yet, so the current layout position serves as the
        // starting point.
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;
        left += dx;
        top += dy;
        VisualElement parent = window.parent;
        if (parent != null)
        {
            // Keeps the whole window inside the parent's content. With a 1000-wide parent and a
            // 450-wide window, left stays in 0..550, and a window wider than its parent is pinned
            // at 0.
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
        // Resizing uses the total offset from this press point rather than per-event deltas. A
        // 500-wide window dragged 120 to the left gives 380, which is then raised to the 420
        // minimum.
        resizeStart = evt.position;
        startWidth = window.layout.width;
        startHeight = window.layout.height;
        PointerCaptureHelper.CapturePointer(resizeGrip, evt.pointerId);
        evt.StopPropagation();
    }

    void OnGripMove(PointerMoveEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId || window == null) return;
        Vector2 delta = (Vector2)evt.position - resizeStart;
        window.style.width = Mathf.Max(420f, startWidth + delta.x);
        window.style.height = Mathf.Max(320f, startHeight + delta.y);
        evt.StopPropagation();
    }

    void OnGripUp(PointerUpEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId) return;
        resizing = false;
        resizePointerId = -1;
        // Capture is released only if the grip still holds it.
        if (PointerCaptureHelper.HasPointerCapture(resizeGrip, evt.pointerId)) PointerCaptureHelper.ReleasePointer(resizeGrip, evt.pointerId);
        evt.StopPropagation();
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Acts only while open, so Escape passes on normally when the window is hidden.
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }
}
