/*
 * Runs a floating UI Toolkit window that a toolbar button toggles, that is dragged by its frame
 * and resized from a corner grip, and that Escape or a header close button shuts. Initialize must
 * run first with the UIDocument: it finds the elements by name, rebuilds the header and registers
 * every pointer, geometry and key callback. Opening sets the input blocker's flag, initializes the
 * catalog and tells the panel; closing tells the panel only. Default placement waits until layout
 * gives the window a real size, and it stops for good once the user has dragged it.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class CS2WeaponWindowController : MonoBehaviour
{
    public CS2WeaponPanel panel;
    public CS2WeaponCatalog catalog;
    public PaintInputBlocker inputBlocker;

    VisualElement appRoot;
    Button openBtn;
    VisualElement window;
    VisualElement header;
    Button closeBtn;
    VisualElement resizeGrip;
    bool open;
    bool dragging;
    /// <summary>
    /// A value of -1 means no pointer is tracked; the move and up handlers ignore every other
    /// pointer id.
    /// </summary>
    int dragPointerId = -1;
    bool resizing;
    int resizePointerId = -1;
    Vector2 resizeStart;
    float startWidth;
    float startHeight;
    /// <summary>
    /// Only MoveWindowBy sets this, and no shown code clears it, so after one drag
    /// ApplyDefaultPosition and PlaceWindow do nothing.
    /// </summary>
    bool userMoved;
    bool wantPlace; // retried each layout pass until the window is actually placed

    public bool IsOpen => open;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        appRoot = root.Q(null, "app") ?? root;
        openBtn = root.Q<Button>("cs2-weapons-btn");
        window = root.Q("cs2-weapons-window");
        header = root.Q("cs2-weapons-header");
        resizeGrip = root.Q("cs2-weapons-resize");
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
        // Registering in the trickle-down phase lets the root see Escape before a focused child,
        // such as a text field, handles the key.
        if (appRoot != null) appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        // This hides the window and syncs the input blocker and panel to the closed state from the
        // start.
        SetOpen(false);
    }

    void BuildHeaderChrome()
    {
        if (header == null) return;
        // Clearing the header first means rebuilding it replaces the existing children instead of
        // adding a second set.
        header.Clear();
        closeBtn = WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the CS2 Weapons window");
        header.Add(closeBtn);
        var title = new Label("CS2 Weapons");
        title.AddToClassList("stamps-window-title");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        var spacer = new VisualElement();
        spacer.pickingMode = PickingMode.Ignore;
        spacer.style.width = 0f;
        spacer.style.flexShrink = 0f;
        header.Add(spacer);
    }

    public void Toggle() => SetOpen(!open);

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open) ApplyDefaultPosition();
        if (inputBlocker != null) inputBlocker.cs2WeaponsActive = open;
        if (open)
        {
            if (catalog != null) catalog.Initialize();
            if (panel != null) panel.OnWindowOpened();
        }
        else
        {
            if (panel != null) panel.OnWindowClosed();
        }
    }

    void ApplyDefaultPosition()
    {
        if (window == null || userMoved) return;
        wantPlace = true;
        PlaceWindow();
    }

    void PlaceWindow()
    {
        if (window == null || userMoved || !wantPlace) return;
        if (window.parent == null) return;
        float winW = window.layout.width;
        float winH = window.layout.height;
        // Before the first layout pass the size is NaN or zero, so this returns with wantPlace
        // still true, and OnWindowGeometryChanged calls again once a size exists.
        if (float.IsNaN(winW) || float.IsNaN(winH) || winW <= 1f || winH <= 1f) return;
        // wantPlace stays set while Place returns false, so the next geometry change tries again.
        if (DockWindowPlacement.Place(window)) wantPlace = false;
    }

    void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        if (wantPlace) PlaceWindow();
    }

    bool IsDragSurface(VisualElement target)
    {
        for (var current = target; current != null; current = current.parent)
        {
            if (current == window) return true;
            if (current == resizeGrip) return false;
            // Walking up from the pressed element, a hit on a control or on the grip returns false
            // first, so those keep their own input and only bare window area starts a drag.
            if (current is Button || current is TextField || current is UnityEngine.UIElements.Toggle || current is SliderInt || current is Slider || current is ScrollView || current is DarkDropdown) return false;
        }
        return false;
    }

    void OnFrameDown(PointerDownEvent evt)
    {
        if (!IsDragSurface(evt.target as VisualElement)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events coming to the window even when the cursor
        // leaves its bounds during a fast drag.
        window.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnFrameMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        var d = evt.deltaPosition;
        MoveWindowBy(d.x, d.y);
        evt.StopPropagation();
    }

    void OnFrameUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (window.HasPointerCapture(evt.pointerId)) window.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        userMoved = true;
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        // Without an explicit left style the resolved value can be NaN, so the current layout
        // position is used instead.
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;
        left += dx;
        top += dy;
        var parent = window.parent;
        if (parent != null)
        {
            // For a 1000-wide parent and a 400-wide window, left is kept within 0 to 600; a window
            // wider than its parent gets maxLeft 0 and is pinned at the left edge.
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
        resizeStart = evt.position;
        startWidth = window.layout.width;
        startHeight = window.layout.height;
        resizeGrip.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnGripMove(PointerMoveEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId || window == null) return;
        // The delta is measured from the grip-down position, not per event, so for a start width
        // of 500 and a pointer moved 200 left the width becomes 300, then is raised to the 360
        // minimum.
        var delta = (Vector2)evt.position - resizeStart;
        window.style.width = Mathf.Max(360f, startWidth + delta.x);
        window.style.height = Mathf.Max(440f, startHeight + delta.y);
        evt.StopPropagation();
    }

    void OnGripUp(PointerUpEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId) return;
        resizing = false;
        resizePointerId = -1;
        if (resizeGrip.HasPointerCapture(evt.pointerId)) resizeGrip.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // When the window is closed, Escape is left alone and keeps propagating to other handlers.
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }
}
