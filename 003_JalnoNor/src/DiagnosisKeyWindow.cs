using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The key to the Diagnose tool's colours: what green, amber and red marks mean. Esc or the X
/// closes it.
/// </summary>
public class DiagnosisKeyWindow : MonoBehaviour
{
    UIDocument uiDocument;
    VisualElement window;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
    }

    void Build()
    {
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        window = new VisualElement { name = "diagnosis-key-window" };
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.right = 24; window.style.top = 80;
        window.style.width = 320;
        window.focusable = true;
        window.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Escape) { Close(); e.StopPropagation(); } });

        var header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        header.Add(WindowChromeButtons.CreateCloseButton(Close, "Close the key"));
        var title = new Label("Diagnosis key");
        title.AddToClassList("stamps-window-title");
        header.Add(title);
        window.Add(header);

        Row(DiagnosisMeshOverlay.PaintableColor, "Paintable: a stroke lands here.");
        Row(DiagnosisMeshOverlay.LimitedColor, "Limited: outside the selected parts, beyond the brush angle cutoff, or cut out.");
        Row(DiagnosisMeshOverlay.BlockedColor, "Blocked: the part is hidden or locked.");
        (root.Q("app") ?? root).Add(window);
    }

    void Row(Color c, string text)
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 4; row.style.marginBottom = 4;
        var swatch = new VisualElement();
        swatch.style.width = 14; swatch.style.height = 14;
        swatch.style.marginRight = 8;
        swatch.style.flexShrink = 0;
        swatch.style.backgroundColor = c;
        row.Add(swatch);
        var label = new Label(text);
        label.style.whiteSpace = WhiteSpace.Normal;
        label.style.flexShrink = 1;
        row.Add(label);
        window.Add(row);
    }

    public void Open()
    {
        if (window == null) Build();
        if (window == null) return;
        window.style.display = DisplayStyle.Flex;
        window.BringToFront();
        window.Focus();
    }

    void Close()
    {
        if (window != null) window.style.display = DisplayStyle.None;
    }
}
