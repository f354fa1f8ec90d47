// The toolbar's PBR button: switches model-wide PBR painting on and off and shows which is on.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Uses the layout's "pbr-mode-btn" button, or adds one to the viewport overlay. A click toggles the
/// PbrPaintMode; the button lights while PBR painting is on and follows changes made elsewhere.
/// </summary>
public class PbrModeButton : MonoBehaviour
{
    public PbrPaintMode mode;
    public PaintEngine paintEngine;
    public UIDocument uiDocument;
    public UIThemeController theme;

    private Button button;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        button = root.Q<Button>("pbr-mode-btn");
        if (button == null)
        {
            button = new Button();
            button.name = "pbr-mode-btn";
            button.AddToClassList("tbtn");
            (root.Q("viewport-overlay") ?? root).Add(button);
        }
        button.clicked -= Toggle;
        button.clicked += Toggle;
        if (mode != null)
        {
            mode.OnChanged -= Show;
            mode.OnChanged += Show;
        }
        Show();
    }

    private void Toggle()
    {
        if (mode != null) mode.Toggle();
        Show();
    }

    private void Show()
    {
        if (button == null) return;
        bool on = mode != null && mode.on;
        button.text = "PBR";
        button.tooltip = on
            ? "PBR painting is on: strokes also write metal, roughness, height and the other channels. Click to paint colour only."
            : "PBR painting is off: strokes write colour only. Click to paint the PBR channels too.";
        if (theme != null) theme.SetAccentBorder(button, on);
        if (on) button.AddToClassList("selected");
        else button.RemoveFromClassList("selected");
    }

    private void OnDestroy()
    {
        if (mode != null) mode.OnChanged -= Show;
        if (button != null) button.clicked -= Toggle;
    }
}
