using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The floating Brush Builder window: a title bar with close button around the Brush Builder
/// panel (its canvas and controls). Opened from the stamps window or the feature search.
/// </summary>
public class BrushBuilderWindowController : MonoBehaviour
{
    public BrushBuilderPanel panel;

    private UIDocument uiDocument;
    private VisualElement window;
    private bool open;

    public bool IsOpen { get { return open; } }

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (panel == null) panel = FindObjectOfType<BrushBuilderPanel>(true);
    }

    public void Toggle()
    {
        SetOpen(!open);
    }

    public void SetOpen(bool value)
    {
        if (value && !Build()) return;
        open = value;
        if (window == null) return;
        window.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
        if (value) window.BringToFront();
    }

    bool Build()
    {
        if (window != null && window.panel != null) return true;
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null || panel == null || panel.Root == null) return false;
        window = new VisualElement();
        window.name = "brush-builder-window";
        window.style.position = Position.Absolute;
        window.style.left = 140f;
        window.style.top = 90f;
        window.style.backgroundColor = WindowTitleBar.WindowBackground;
        VisualElement header = new VisualElement();
        WindowTitleBar.StyleHeader(header);
        header.Add(WindowTitleBar.CreateCloseButton(() => SetOpen(false), "Close the Brush Builder"));
        Label title = WindowTitleBar.CreateTitle("Brush Builder");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        window.Add(header);
        panel.Root.style.paddingLeft = 8f;
        panel.Root.style.paddingRight = 8f;
        panel.Root.style.paddingBottom = 8f;
        window.Add(panel.Root);
        window.style.display = DisplayStyle.None;
        (root.Q(null, "app") ?? root).Add(window);
        FloatingWindowDrag.Attach(window, header);
        return true;
    }
}
