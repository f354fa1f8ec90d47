/*
 * Runs a floating window that keeps the PaintMask in tape edit mode while the window is attached
 * to the UI. Its slider, toggle and button write straight to PaintMask fields or call its methods.
 * Open finds the PaintMask and UIDocument on demand, builds the window once, and reattaches that
 * same element on later opens. Close detaches it and turns edit mode off. Status messages go to a
 * StatusBarController that is looked up lazily.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The masking tape window: turns tape editing on while it is open, and holds the tape's
/// strength, a switch to ignore the tape for a while, and Clear All Tape.
/// </summary>
public class MaskPanel : MonoBehaviour
{
    public PaintMask paintMask;
    public UIDocument uiDocument;
    public StatusBarController statusBar;

    VisualElement window;

    /// <summary>
    /// Open means the built window currently has a parent; Close detaches the window rather than
    /// destroying it.
    /// </summary>
    public bool IsOpen { get { return window != null && window.parent != null; } }

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
    }

    public void Open()
    {
        if (IsOpen) return;
        if (paintMask == null) paintMask = FindObjectOfType<PaintMask>(true);
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        // Without both references nothing is built or shown, and edit mode is left untouched.
        if (uiDocument == null || paintMask == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        // Falls back from the overlay to the app element to the root, so the window always has a
        // parent.
        VisualElement host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        if (window == null) window = Build();
        host.Add(window);
        paintMask.SetMaskEditMode(true);
        Say("Masking tape: paint tape where paint must not land. Close the window to finish.");
    }

    public void Close()
    {
        if (!IsOpen) return;
        window.RemoveFromHierarchy();
        if (paintMask != null) paintMask.SetMaskEditMode(false);
    }

    VisualElement Build()
    {
        var w = new VisualElement();
        w.name = "mask-panel";
        w.AddToClassList("floating-window");
        w.style.position = Position.Absolute;
        w.style.right = 12f;
        w.style.top = 48f;
        w.style.width = 240f;

        var header = new VisualElement();
        header.AddToClassList("floating-window-header");
        header.style.flexDirection = FlexDirection.Row;
        var title = new Label("Masking Tape");
        title.AddToClassList("floating-window-title");
        title.style.flexGrow = 1f;
        header.Add(title);
        var close = new Button(Close) { text = "x" };
        close.tooltip = "Close (finishes tape editing)";
        header.Add(close);
        w.Add(header);

        // The initial values are read only once, when the window is first built; reopening reuses
        // these controls without reading the PaintMask again.
        var strength = new Slider("Strength", 0f, 1f) { value = paintMask.tapeStrength };
        strength.tooltip = "How strongly the tape holds paint back (1 = fully protected)";
        strength.RegisterValueChangedCallback(evt => paintMask.tapeStrength = evt.newValue);
        w.Add(strength);

        var suspend = new Toggle("Ignore tape") { value = paintMask.suspended };
        suspend.tooltip = "Paint over the tape for now; the tape is kept";
        // Incrementing tapeVersion signals a tape change even though the tape itself is kept.
        suspend.RegisterValueChangedCallback(evt => { paintMask.suspended = evt.newValue; paintMask.tapeVersion++; });
        w.Add(suspend);

        var clear = new Button(() => { paintMask.ClearAllTape(); Say("Masking tape: all tape removed."); }) { text = "Clear All Tape" };
        w.Add(clear);
        return w;
    }

    void Say(string message)
    {
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
