// The project's floating window for the list of real paints used.
using UnityEngine.UIElements;

public class PaintListWindowController : FloatingPanelWindowController
{
    public PaintListPanel panel;

    protected override string WindowName { get { return "paintlist-window"; } }
    protected override string Title { get { return "Paints Used"; } }
    protected override VisualElement PanelRoot { get { return panel != null ? panel.root : null; } }

    protected override void RefreshPanel()
    {
        if (panel != null) panel.Refresh();
    }
}
