using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A floating tool window built in code on first open: a titled, draggable header with a close
/// button over the content the subclass adds. SetOpen/Toggle show or hide it; opening brings it
/// to the front and calls OnOpened.
/// </summary>
public abstract class FloatingToolWindow : MonoBehaviour
{
    protected UIDocument uiDocument;
    protected VisualElement window;
    protected bool open;

    public bool IsOpen { get { return open; } }

    public virtual void Initialize(UIDocument doc)
    {
        uiDocument = doc;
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
            OnOpened();
        }
    }

    public void Toggle()
    {
        SetOpen(!open);
    }

    protected virtual void OnOpened()
    {
    }

    protected abstract string WindowName { get; }

    protected abstract string WindowTitle { get; }

    /// <summary>Place and size the window, then add its content below the header.</summary>
    protected abstract void BuildContent();

    protected static VisualElement PaddedBody(float side, float top, float bottom)
    {
        VisualElement body = new VisualElement();
        body.style.paddingLeft = side;
        body.style.paddingRight = side;
        body.style.paddingTop = top;
        body.style.paddingBottom = bottom;
        return body;
    }

    bool Build()
    {
        if (window != null && window.panel != null) return true;
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null) return false;
        window = new VisualElement();
        window.name = WindowName;
        window.style.position = Position.Absolute;
        window.style.backgroundColor = WindowTitleBar.WindowBackground;
        VisualElement header = new VisualElement();
        WindowTitleBar.StyleHeader(header);
        header.Add(WindowTitleBar.CreateCloseButton(() => SetOpen(false), "Close"));
        Label title = WindowTitleBar.CreateTitle(WindowTitle);
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        window.Add(header);
        BuildContent();
        window.style.display = DisplayStyle.None;
        (root.Q(null, "app") ?? root).Add(window);
        FloatingWindowDrag.Attach(window, header);
        return true;
    }
}
