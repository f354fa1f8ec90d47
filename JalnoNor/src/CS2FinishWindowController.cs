/*
 * Shows and hides one floating window, keeping the state in the open flag that SetOpen applies to
 * the element's display style. Initialize finds or builds the window through EnsureWindow, wires
 * the toolbar button to Toggle, and replaces the header contents with a close button and a title.
 * It also listens for Escape at the app root. EnsureWindow is static and looks the window up by
 * name first, so this controller and CS2FinishPanel can call it in either order and still share
 * one element.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The CS2 Finish dock window: the layout's "cs2-finish-btn" shows or hides "cs2-finish-window",
/// which Escape also closes. It starts closed.
/// </summary>
public class CS2FinishWindowController : MonoBehaviour
{
    VisualElement window;
    /// <summary>
    /// Backs IsOpen; SetOpen writes it even when no window element exists.
    /// </summary>
    bool open;

    public bool IsOpen { get { return open; } }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        VisualElement appRoot = root.Q(null, "app") ?? root;
        window = EnsureWindow(root);
        Button openBtn = root.Q<Button>("cs2-finish-btn");
        if (openBtn != null) openBtn.clicked += Toggle;
        // Registered in the trickle-down phase so the root sees Escape before a focused field
        // inside the window can handle it.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        VisualElement header = root.Q("cs2-finish-header");
        if (header != null)
        {
            // Any header content from the layout is replaced by the close button and the title.
            header.Clear();
            header.Add(WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the CS2 Finish window"));
            var title = new Label("CS2 Finish");
            title.AddToClassList("stamps-window-title");
            // Ignores pointer picks so presses on the title reach the header beneath it.
            title.pickingMode = PickingMode.Ignore;
            header.Add(title);
        }
        // Starts hidden, whatever display setting the layout gives the window.
        SetOpen(false);
    }

    /// <summary>The layout's "cs2-finish-window", built as a floating window when the layout has none.</summary>
    public static VisualElement EnsureWindow(VisualElement root)
    {
        VisualElement window = root.Q("cs2-finish-window");
        // Found by name, so repeated calls, from this controller or from CS2FinishPanel, all
        // return the same window.
        if (window != null) return window;
        VisualElement appRoot = root.Q(null, "app") ?? root;
        window = new VisualElement { name = "cs2-finish-window" };
        window.style.position = Position.Absolute;
        window.style.right = 40f;
        window.style.top = 100f;
        window.style.width = 320f;
        window.style.backgroundColor = WindowTitleBar.WindowBackground;
        var header = new VisualElement { name = "cs2-finish-header" };
        WindowTitleBar.StyleHeader(header);
        window.Add(header);
        var body = new VisualElement { name = "cs2-finish-body" };
        body.style.paddingLeft = 8f;
        body.style.paddingRight = 8f;
        body.style.paddingTop = 6f;
        body.style.paddingBottom = 8f;
        window.Add(body);
        appRoot.Add(window);
        FloatingWindowDrag.Attach(window, header);
        return window;
    }

    public void Toggle() => SetOpen(!open);

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
        {
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            // Opening raises the window above its siblings.
            if (open) window.BringToFront();
        }
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            // Escape is consumed only when it closed the window; otherwise it continues on to
            // other handlers.
            evt.StopPropagation();
        }
    }
}
