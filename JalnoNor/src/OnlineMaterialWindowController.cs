// The project's Online Materials window: opened from its dock button and other entry points, dragged by its header, closed with Escape.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Shows and hides the "online-window" element built by the layout; the content is
/// <see cref="OnlineMaterialPanel"/>, told on every open and close. The window centres itself the
/// first time it opens and stays where the user drags it afterwards.
/// </summary>
public class OnlineMaterialWindowController : MonoBehaviour
{
    public OnlineMaterialPanel panel;

    private VisualElement window;
    private VisualElement header;
    private bool open;
    private bool dragging;
    private int dragPointer = -1;
    /// <summary>
    /// Set once the window has been centred or dragged; after that, opening keeps its last
    /// position.
    /// </summary>
    private bool placed;

    public bool IsOpen { get { return open; } }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        if (panel == null) panel = FindObjectOfType<OnlineMaterialPanel>(true);
        // The panel is given this controller so it can reach the window.
        if (panel != null) panel.window = this;
        window = root.Q("online-window");
        header = root.Q("online-header");
        Button openBtn = root.Q<Button>("online-materials-btn");
        if (openBtn != null) openBtn.clicked += () => SetOpen(!open);
        if (header != null)
        {
            header.Insert(0, WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close Online Materials"));
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        }
        VisualElement app = root.Q(null, "app") ?? root;
        // Registered on the trickle-down phase of the app root, so Escape is handled before
        // focused children, and stopped so they never see it.
        app.RegisterCallback<KeyDownEvent>(e => { if (open && e.keyCode == KeyCode.Escape) { SetOpen(false); e.StopPropagation(); } }, TrickleDown.TrickleDown);
        // Starting closed also tells the panel OnWindowClosed.
        SetOpen(false);
    }

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
        {
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            if (open)
            {
                window.BringToFront();
                // Centring waits for a scheduled run because the window has no measured size until
                // layout runs after it is displayed.
                if (!placed) window.schedule.Execute(Centre);
            }
        }
        if (panel == null) return;
        // The panel is told on every call, even when the state did not change.
        if (open) panel.OnWindowOpened();
        else panel.OnWindowClosed();
    }

    private void Centre()
    {
        if (window == null || window.parent == null || placed) return;
        float w = window.layout.width, h = window.layout.height;
        float pw = window.parent.contentRect.width, ph = window.parent.contentRect.height;
        // With no measured size yet, placed stays false and the next open tries again.
        if (float.IsNaN(w) || w <= 1f || pw <= 1f) return;
        // A 400-wide window in a 1000-wide parent gets left 300; a window wider than its parent is
        // pinned at 0.
        window.style.left = Mathf.Max(0f, (pw - w) * 0.5f);
        window.style.top = Mathf.Max(0f, (ph - h) * 0.5f);
        placed = true;
    }

    private void OnHeaderDown(PointerDownEvent e)
    {
        // Only the primary button starts a drag, and not on header buttons such as close.
        if (e.button != 0 || e.target is Button) return;
        dragging = true;
        dragPointer = e.pointerId;
        // Capturing the pointer keeps move and up events coming even when it leaves the header.
        header.CapturePointer(e.pointerId);
        e.StopPropagation();
    }

    private void OnHeaderMove(PointerMoveEvent e)
    {
        if (!dragging || e.pointerId != dragPointer || window == null) return;
        float left = window.resolvedStyle.left, top = window.resolvedStyle.top;
        // Before any left or top has resolved, the layout position is used instead.
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;
        window.style.left = left + e.deltaPosition.x;
        // Top is kept at 0 or more so the header stays reachable; left is not clamped.
        window.style.top = Mathf.Max(0f, top + e.deltaPosition.y);
        placed = true;
        e.StopPropagation();
    }

    private void OnHeaderUp(PointerUpEvent e)
    {
        if (!dragging || e.pointerId != dragPointer) return;
        dragging = false;
        if (header.HasPointerCapture(e.pointerId)) header.ReleasePointer(e.pointerId);
        e.StopPropagation();
    }
}
