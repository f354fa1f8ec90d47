using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Opens and closes the Glass window ("glass-window") that hosts GlassPresetPanel. When the
/// layout has no such window, one is built here with the elements the panel binds by name
/// ("glass-scroll", "glass-grid", "glass-status") and the panel is bound to it.
/// </summary>
public class GlassPresetWindowController : MonoBehaviour
{
    public GlassPresetPanel panel;
    public bool isOpen;

    VisualElement window;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        window = root.Q("glass-window");
        if (window == null)
        {
            window = Build(root);
            if (panel != null) panel.Initialize(doc);
        }
        window.style.display = DisplayStyle.None;
        Button dockBtn = root.Q<Button>("glass-btn");
        if (dockBtn != null) dockBtn.clicked += () => SetOpen(true);
    }

    VisualElement Build(VisualElement root)
    {
        var w = new VisualElement { name = "glass-window" };
        w.AddToClassList("mesh-panel");
        w.style.position = Position.Absolute;
        w.style.right = 24; w.style.top = 80;
        w.style.width = 360; w.style.maxHeight = 560;
        w.focusable = true;
        w.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Escape) { SetOpen(false); e.StopPropagation(); } });

        var header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        header.Add(WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close Glass"));
        var title = new Label("Glass");
        title.AddToClassList("stamps-window-title");
        header.Add(title);
        w.Add(header);

        var scroll = new ScrollView { name = "glass-scroll" };
        scroll.style.flexGrow = 1;
        var grid = new VisualElement { name = "glass-grid" };
        grid.style.flexDirection = FlexDirection.Row;
        grid.style.flexWrap = Wrap.Wrap;
        scroll.Add(grid);
        w.Add(scroll);
        var status = new Label { name = "glass-status" };
        status.style.whiteSpace = WhiteSpace.Normal;
        w.Add(status);
        (root.Q("app") ?? root).Add(w);
        return w;
    }

    public void SetOpen(bool open)
    {
        if (window == null) return;
        isOpen = open;
        window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open)
        {
            window.BringToFront();
            if (panel != null) panel.OnWindowOpened();
        }
        else if (panel != null) panel.OnWindowClosed();
    }
}
