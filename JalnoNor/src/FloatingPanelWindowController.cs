// A floating window hosting one panel's elements: drags by its title bar, closes with its button or Escape.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Abstract base for floating windows. A subclass supplies the name, title, panel root and a
/// refresh step. Initialize builds the window once, and SetOpen then only switches its display and
/// refreshes the panel.
/// </summary>
public abstract class FloatingPanelWindowController : MonoBehaviour
{
    private VisualElement window;
    private bool open;
    private bool dragging;
    private Vector2 dragStart;
    private Vector2 dragFrom;

    public bool IsOpen { get { return open; } }

    protected abstract string WindowName { get; }
    protected abstract string Title { get; }
    protected abstract VisualElement PanelRoot { get; }
    protected abstract void RefreshPanel();
    // The dock button that opens the window, if it has one.
    protected virtual string DockButton { get { return null; } }

    public void Initialize(UIDocument doc)
    {
        // The window != null check makes repeated Initialize calls do nothing.
        if (doc == null || doc.rootVisualElement == null || window != null) return;
        VisualElement root = doc.rootVisualElement;
        window = new VisualElement();
        window.name = WindowName;
        window.style.position = Position.Absolute;
        window.style.left = 80f;
        window.style.top = 80f;
        window.style.width = 360f;
        window.style.height = 440f;
        window.style.backgroundColor = new Color(0.141f, 0.153f, 0.18f, 0.98f);
        window.style.paddingLeft = window.style.paddingRight = 8f;
        window.style.paddingBottom = 8f;

        VisualElement bar = new VisualElement();
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.alignItems = Align.Center;
        bar.style.height = 26f;
        bar.Add(WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close"));
        Label title = new Label(Title);
        title.AddToClassList("stamps-window-title");
        title.pickingMode = PickingMode.Ignore;
        bar.Add(title);
        bar.RegisterCallback<PointerDownEvent>(e =>
        {
            // Only the primary button starts a drag, and a press on the bar's close button never
            // does.
            if (e.button != 0 || e.target is Button) return;
            dragging = true;
            dragStart = e.position;
            // resolvedStyle gives the laid-out position, so a drag starts from where the window
            // actually sits.
            dragFrom = new Vector2(window.resolvedStyle.left, window.resolvedStyle.top);
            // Capturing the pointer keeps move and up events coming to the bar when the pointer
            // leaves it.
            bar.CapturePointer(e.pointerId);
        });
        bar.RegisterCallback<PointerMoveEvent>(e =>
        {
            if (!dragging) return;
            // Example: the drag starts at (100,50) with the window at (80,80). When the pointer is
            // at (130,20), the offset is (30,-30), so left becomes 110 and top becomes 50. Top is
            // clamped at 0, so the title bar can't leave the top edge.
            Vector2 d = (Vector2)e.position - dragStart;
            window.style.left = dragFrom.x + d.x;
            window.style.top = Mathf.Max(0f, dragFrom.y + d.y);
        });
        bar.RegisterCallback<PointerUpEvent>(e =>
        {
            dragging = false;
            if (bar.HasPointerCapture(e.pointerId)) bar.ReleasePointer(e.pointerId);
        });
        window.Add(bar);
        if (PanelRoot != null) window.Add(PanelRoot);
        VisualElement app = root.Q(null, "app") ?? root;
        app.Add(window);
        Button dockBtn = DockButton != null ? root.Q<Button>(DockButton) : null;
        if (dockBtn != null) dockBtn.clicked += () => SetOpen(true);
        // Registered with TrickleDown on the app element, so Escape closes the window wherever
        // focus is inside the app.
        app.RegisterCallback<KeyDownEvent>(e => { if (open && e.keyCode == KeyCode.Escape) SetOpen(false); }, TrickleDown.TrickleDown);
        // The window starts hidden.
        SetOpen(false);
    }

    public void SetOpen(bool value)
    {
        // The flag is set before the null check, so IsOpen follows the call even before Initialize
        // has built the window.
        open = value;
        if (window == null) return;
        window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (!open) return;
        // Takes the panel back if it was moved elsewhere while the window was closed.
        if (PanelRoot != null && PanelRoot.parent != window) window.Add(PanelRoot);
        // The panel is refreshed only on opening, never on closing.
        RefreshPanel();
        window.BringToFront();
    }
}
