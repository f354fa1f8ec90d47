using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A window laid out in the document: shown and hidden, dragged by its header (which gets the
/// close button and title), closed with Escape.
/// </summary>
public abstract class DocumentWindowController : MonoBehaviour
{
    VisualElement appRoot;
    VisualElement window;
    VisualElement header;
    bool open;
    bool dragging;
    int dragPointerId = -1;

    public bool IsOpen => open;

    /// <summary>The document names "&lt;Prefix&gt;-window" and "&lt;Prefix&gt;-header".</summary>
    protected abstract string Prefix { get; }
    protected abstract string Title { get; }
    protected abstract void OnOpened();

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        appRoot = root.Q(null, "app") ?? root;
        window = root.Q(Prefix + "-window");
        header = root.Q(Prefix + "-header");
        BuildHeaderChrome();
        if (header != null)
        {
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        }
        // Trickle-down, so Escape closes the window before a focused field takes the key.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        SetOpen(false);
    }

    void BuildHeaderChrome()
    {
        if (header == null) return;
        header.Clear();
        header.Add(WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the " + Title + " window"));
        var title = new Label(Title);
        title.AddToClassList("stamps-window-title");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
    }

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open && window != null) window.BringToFront();
        if (open) OnOpened();
    }

    public void Toggle() => SetOpen(!open);

    void OnHeaderDown(PointerDownEvent evt)
    {
        // The close button handles its own clicks.
        if (evt.target is Button) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId || window == null) return;
        window.style.left = window.resolvedStyle.left + evt.deltaPosition.x;
        window.style.top = window.resolvedStyle.top + evt.deltaPosition.y;
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (header.HasPointerCapture(evt.pointerId)) header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }
}
