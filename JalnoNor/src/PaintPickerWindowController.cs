// The project's floating window for the real-paint picker.
using UnityEngine.UIElements;

/// <summary>
/// Gives the floating-window base its window name, title, dock button and the picker panel's root;
/// refreshing the panel reruns the picker's search.
/// </summary>
public class PaintPickerWindowController : FloatingPanelWindowController
{
    public PaintPickerPanel panel;

    protected override string WindowName { get { return "paintpicker-window"; } }
    protected override string Title { get { return "Real Paints"; } }
    protected override VisualElement PanelRoot { get { return panel != null ? panel.root : null; } }
    protected override string DockButton { get { return "paint-picker-btn"; } }

    protected override void RefreshPanel()
    {
        if (panel != null) panel.Refresh();
    }
}
