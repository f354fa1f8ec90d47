/*
 * Adds a help button and a hidden popover listing the controls from the fixed Rows table.
 * Initialize reuses an existing "help-button" or makes one. It wires the button to Toggle, builds
 * the popover with a close button and one row per table entry, and hides it. Toggle flips
 * visibility and focuses the popover, so Escape can close it through its key handler.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The controls legend: the "?" button at the bottom left of the viewport ("help-button", made
/// here when the layout has none) opens a popover listing the mouse and keyboard controls of
/// the camera and the app's shortcuts. A second press, the X or Esc closes it.
/// </summary>
public class HelpLegendController : MonoBehaviour
{
    /// <summary>
    /// Each row pairs the keys or mouse action with what it does, shown in this order.
    /// </summary>
    static readonly string[,] Rows =
    {
        { "Left drag", "Paint on the model; off the model, rotate the view" },
        { "Alt + left drag", "Rotate the view" },
        { "Right drag", "Pan" },
        { "Alt + right drag", "Zoom" },
        { "Middle drag", "Zoom; over the model with a brush, adjust the brush" },
        { "Wheel", "Zoom (off the model, or with the right button held)" },
        { "F", "Frame the model" },
        { "Ctrl+Z / Ctrl+Shift+Z, Ctrl+Y", "Undo / Redo" },
        { "Ctrl+S / Ctrl+Shift+S", "Save project / Save as" },
        { "Ctrl+O / Ctrl+N", "Open / New project" },
        { "Ctrl+I", "Import a mesh" },
        { "Ctrl+R", "Add a reference image" },
        { "Ctrl+E", "Export" },
        { "Ctrl+K", "Search features" },
    };

    VisualElement popover;
    VisualElement button;

    public void Initialize(UIDocument doc)
    {
        // A non-null popover means the legend was already built, so Initialize runs only once.
        if (doc == null || doc.rootVisualElement == null || popover != null) return;
        VisualElement root = doc.rootVisualElement;
        // Both the button and the popover are placed in the viewport overlay when it exists, else
        // in the root.
        VisualElement host = root.Q("viewport-overlay") ?? root;
        button = root.Q("help-button");
        if (button == null)
        {
            var b = new Button { name = "help-button", text = "?" };
            b.tooltip = "Mouse and keyboard controls";
            b.style.position = Position.Absolute;
            b.style.left = 8; b.style.bottom = 8;
            host.Add(b);
            button = b;
        }
        // A real Button uses its clicked event; any other element named help-button gets a click
        // callback instead.
        Button asButton = button as Button;
        if (asButton != null) asButton.clicked += Toggle;
        else button.RegisterCallback<ClickEvent>(e => Toggle());

        popover = new VisualElement { name = "help-legend" };
        popover.AddToClassList("mesh-panel");
        popover.style.position = Position.Absolute;
        // Sits 44 px from the bottom, just above the button placed 8 px from the bottom.
        popover.style.left = 8; popover.style.bottom = 44;
        popover.style.width = 420;
        // Must be focusable so Focus in Toggle works and Escape reaches the key handler.
        popover.focusable = true;
        popover.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Escape) { Close(); e.StopPropagation(); } });
        var header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        header.Add(WindowChromeButtons.CreateCloseButton(Close, "Close"));
        var title = new Label("Controls");
        title.AddToClassList("stamps-window-title");
        header.Add(title);
        popover.Add(header);
        for (int i = 0; i < Rows.GetLength(0); i++)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            var key = new Label(Rows[i, 0]);
            // A fixed key column width lines up all descriptions.
            key.style.width = 170;
            key.style.unityFontStyleAndWeight = FontStyle.Bold;
            row.Add(key);
            var what = new Label(Rows[i, 1]);
            what.style.flexShrink = 1;
            what.style.whiteSpace = WhiteSpace.Normal;
            row.Add(what);
            popover.Add(row);
        }
        // Starts hidden; Toggle relies on this inline None value to detect the closed state.
        popover.style.display = DisplayStyle.None;
        host.Add(popover);
    }

    void Toggle()
    {
        if (popover == null) return;
        // The inline style is read, not the resolved one, because only this code sets the
        // popover's display.
        bool show = popover.style.display == DisplayStyle.None;
        popover.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (show)
        {
            // Brought to the front so it draws over later siblings in the overlay.
            popover.BringToFront();
            popover.Focus();
        }
    }

    void Close()
    {
        if (popover != null) popover.style.display = DisplayStyle.None;
    }
}
