using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The CS2 Finish dock window: the layout's "cs2-finish-btn" shows or hides "cs2-finish-window",
/// which Escape also closes. It starts closed.
/// </summary>
public class CS2FinishWindowController : MonoBehaviour
{
    VisualElement window;
    bool open;

    public bool IsOpen { get { return open; } }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        window = root.Q("cs2-finish-window");
        Button openBtn = root.Q<Button>("cs2-finish-btn");
        if (openBtn != null) openBtn.clicked += Toggle;
        VisualElement appRoot = root.Q(null, "app") ?? root;
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        if (window != null)
        {
            VisualElement header = root.Q("cs2-finish-header");
            if (header != null)
            {
                header.Clear();
                header.Add(WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the CS2 Finish window"));
                var title = new Label("CS2 Finish");
                title.AddToClassList("stamps-window-title");
                title.pickingMode = PickingMode.Ignore;
                header.Add(title);
            }
        }
        SetOpen(false);
    }

    public void Toggle() => SetOpen(!open);

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
        {
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            if (open) window.BringToFront();
        }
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
