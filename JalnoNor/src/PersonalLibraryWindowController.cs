/*
 * Runs a floating Personal Library window inside a UI Toolkit document. Initialize finds the
 * elements, wires both open buttons to Toggle, registers pointer and key callbacks, and then
 * forces the window closed. SetOpen is the one switch for visibility. Opening loads the library,
 * centres the window unless the user has dragged it, and notifies the panel. Centring can be
 * deferred: wantPlace stays set until a geometry change reports a usable size. Dragging and
 * resizing each follow a single pointer id, with capture held from pointer down to pointer up.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Opens the Personal Library from the dock button and the view-bar button. Both buttons are hidden
/// while the library is not ready.
/// </summary>
public class PersonalLibraryWindowController : MonoBehaviour
{
    public PersonalLibraryPanel panel;
    public PersonalLibrary library;
    /// <summary>
    /// This flag is read only in Initialize, so setting it afterwards does not reveal buttons that
    /// were already hidden.
    /// </summary>
    public bool libraryReady;

    private VisualElement appRoot;
    private VisualElement window;
    private VisualElement header;
    private Button openBtn;
    private Button closeBtn;
    private VisualElement resizeGrip;

    private bool open;
    private bool dragging;
    private bool resizing;
    /// <summary>
    /// A value of -1 means no pointer is being tracked. A move or up event from any other pointer
    /// is ignored.
    /// </summary>
    private int dragPointerId = -1;
    private int resizePointerId = -1;
    private Vector2 resizeStart;
    private float startWidth, startHeight;
    /// <summary>
    /// Set by the first drag and never cleared, so from then on the window keeps its dragged
    /// position across close and reopen instead of being re-centred.
    /// </summary>
    private bool userMoved;
    private bool wantPlace;

    public bool IsOpen => open;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        // Falls back to the document root when no element has the "app" class. The Escape handler
        // is registered here in the trickle-down phase, so it sees the key before descendants do.
        appRoot = root.Q(null, "app") ?? root;

        openBtn     = root.Q<Button>("library-btn");
        window      = root.Q("library-window");
        header      = root.Q("library-header");
        resizeGrip  = root.Q("library-resize");

        if (openBtn != null) openBtn.clicked += Toggle;
        if (openBtn != null && !libraryReady)
            openBtn.style.display = DisplayStyle.None;

        Button dockBtn = root.Q<Button>("library-dock-btn");
        if (dockBtn != null) dockBtn.clicked += Toggle;
        if (dockBtn != null && !libraryReady)
            dockBtn.style.display = DisplayStyle.None;

        BuildHeaderChrome();

        if (window != null)
        {
            window.RegisterCallback<PointerDownEvent>(OnFrameDown, TrickleDown.NoTrickleDown);
            window.RegisterCallback<PointerMoveEvent>(OnFrameMove, TrickleDown.NoTrickleDown);
            window.RegisterCallback<PointerUpEvent>(OnFrameUp, TrickleDown.NoTrickleDown);
            window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
        }
        if (resizeGrip != null)
        {
            resizeGrip.RegisterCallback<PointerDownEvent>(OnGripDown, TrickleDown.NoTrickleDown);
            resizeGrip.RegisterCallback<PointerMoveEvent>(OnGripMove, TrickleDown.NoTrickleDown);
            resizeGrip.RegisterCallback<PointerUpEvent>(OnGripUp, TrickleDown.NoTrickleDown);
        }
        if (appRoot != null)
            appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // The window starts hidden, and panel.OnWindowClosed runs once during setup even though
        // the window was never opened.
        SetOpen(false);
    }

    private void BuildHeaderChrome()
    {
        if (header == null) return;
        // Clearing drops whatever children the document defined in the header and rebuilds it as
        // close button, title and spacer.
        header.Clear();
        closeBtn = WindowChromeButtons.CreateCloseButton(() => SetOpen(false),
            "Close the Personal Library");
        header.Add(closeBtn);
        Label title = new Label("Personal Library");
        title.AddToClassList("stamps-window-title");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        VisualElement spacer = new VisualElement();
        spacer.pickingMode = PickingMode.Ignore;
        spacer.style.width      = 0;
        spacer.style.flexShrink = 0;
        header.Add(spacer);
    }

    public void Toggle() => SetOpen(!open);

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open)
        {
            // The library is loaded before panel.OnWindowOpened is called.
            if (library != null) library.EnsureLoaded();
            ApplyDefaultPosition();
            if (panel != null) panel.OnWindowOpened();
        }
        else if (panel != null)
        {
            panel.OnWindowClosed();
        }
    }

    private void ApplyDefaultPosition()
    {
        if (window == null || userMoved) return;
        wantPlace = true;
        PlaceWindow();
    }

    private void PlaceWindow()
    {
        if (window == null || userMoved || !wantPlace) return;
        VisualElement p = window.parent;
        if (p == null) return;
        float w = window.layout.width;
        float h = window.layout.height;
        float pw = p.contentRect.width;
        float ph = p.contentRect.height;
        // Before the first layout pass the sizes are NaN or zero. Returning here leaves wantPlace
        // true, so OnWindowGeometryChanged retries placement once real sizes arrive.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f
            || pw <= 1f || ph <= 1f) return;

        // In a 1000x700 parent, a 400x300 window gets left 300 and top 200. If the window is wider
        // than the parent (400 in 300), left is -50 and the clamp range is [0, 0], so the window
        // is pinned to 0.
        float left = (pw - w) * 0.5f;
        float top  = (ph - h) * 0.5f;
        window.style.left = Mathf.Clamp(left, 0f, Mathf.Max(0f, pw - w));
        window.style.top  = Mathf.Clamp(top, 0f, Mathf.Max(0f, ph - h));
        wantPlace = false;
    }

    private void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        if (wantPlace) PlaceWindow();
    }

    private bool IsDragSurface(VisualElement target)
    {
        // Walks from the hit element up through its ancestors, and the first match decides.
        // Reaching the window itself means the press landed on bare frame or header, so a drag
        // starts. Controls, tiles and the resize grip stop the drag. A target outside the window
        // returns false.
        for (VisualElement ve = target; ve != null; ve = ve.parent)
        {
            if (ve == window) return true;
            if (ve == resizeGrip) return false;
            if (ve is Button || ve is TextField || ve is UnityEngine.UIElements.Toggle || ve is SliderInt
                || ve is Slider || ve is ScrollView || ve is DarkDropdown || ve is Image) return false;
            if (ve.ClassListContains("library-tile")) return false;
        }
        return false;
    }

    private void OnFrameDown(PointerDownEvent evt)
    {
        if (!(evt.target is VisualElement ve && IsDragSurface(ve))) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        PointerCaptureHelper.CapturePointer(window, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnFrameMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        // Each move event adds its own delta, so the window follows the pointer step by step
        // rather than from a stored origin.
        Vector2 d = evt.deltaPosition;
        MoveWindowBy(d.x, d.y);
        evt.StopPropagation();
    }

    private void OnFrameUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(window, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(window, evt.pointerId);
        evt.StopPropagation();
    }

    private void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        userMoved = true;
        // The resolved style is NaN before any left or top has been applied, so the current layout
        // position is used as the starting point instead.
        float left = window.resolvedStyle.left;
        float top  = window.resolvedStyle.top;
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top))  top  = window.layout.y;
        left += dx;
        top  += dy;
        VisualElement p = window.parent;
        if (p != null)
        {
            // A 400-wide window in a 1000-wide parent can move left between 0 and 600. The window
            // always stays fully inside the parent.
            float maxLeft = Mathf.Max(0, p.contentRect.width  - window.layout.width);
            float maxTop  = Mathf.Max(0, p.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0, maxLeft);
            top  = Mathf.Clamp(top,  0, maxTop);
        }
        window.style.left = left;
        window.style.top  = top;
    }

    private void OnGripDown(PointerDownEvent evt)
    {
        if (window == null) return;
        resizing = true;
        resizePointerId = evt.pointerId;
        // Size is computed from the total offset since the press. With startWidth 500 and the
        // pointer moved 200 left, width becomes 300, which is raised to the 360 minimum.
        resizeStart = evt.position;
        startWidth  = window.layout.width;
        startHeight = window.layout.height;
        PointerCaptureHelper.CapturePointer(resizeGrip, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnGripMove(PointerMoveEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId || window == null) return;
        Vector2 d = (Vector2)evt.position - resizeStart;
        // Resizing does not set userMoved and does not limit size to the parent, so a resized
        // window can extend past the parent's edge.
        window.style.width  = Mathf.Max(360f, startWidth  + d.x);
        window.style.height = Mathf.Max(260f, startHeight + d.y);
        evt.StopPropagation();
    }

    private void OnGripUp(PointerUpEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId) return;
        resizing = false;
        resizePointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(resizeGrip, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(resizeGrip, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnRootKeyDown(KeyDownEvent evt)
    {
        // Escape is consumed only while the window is open. Otherwise it propagates untouched.
        if (!open) return;
        if (evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }
}
