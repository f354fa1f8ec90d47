// The viewport's Mirror button: turns stroke symmetry on and off and shows its axis.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Uses the "symmetry-toggle-btn" button of the layout, or adds one to the viewport overlay. A click switches
/// symmetry on or off on the current axis; the button follows every change to the settings.
/// </summary>
public class SymmetryToolbarToggle : MonoBehaviour
{
    public UIDocument uiDocument;
    public SymmetrySettings symmetry;
    public UIThemeController theme;

    private Button button;

    public void Initialize(UIDocument doc, SymmetrySettings settings)
    {
        uiDocument = doc;
        if (symmetry != null) symmetry.OnChanged -= Refresh;
        symmetry = settings;
        if (symmetry != null) symmetry.OnChanged += Refresh;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        button = root.Q<Button>("symmetry-toggle-btn");
        if (button == null)
        {
            button = new Button();
            button.name = "symmetry-toggle-btn";
            button.AddToClassList("tbtn");
            (root.Q("viewport-overlay") ?? root).Add(button);
        }
        button.clicked -= Toggle;
        button.clicked += Toggle;
        Refresh();
    }

    private void Toggle()
    {
        if (symmetry == null) return;
        symmetry.SetEnabledAxis(!symmetry.enabled, symmetry.axis);
    }

    private void Refresh()
    {
        if (button == null) return;
        bool on = symmetry != null && symmetry.enabled;
        string axis = symmetry != null ? symmetry.axis.ToString() : "X";
        button.text = on ? "Mirror " + axis : "Mirror";
        button.tooltip = on
            ? "Symmetry is on across " + axis + ": every stroke is painted on both sides. Click to turn it off."
            : "Symmetry is off. Click to mirror every stroke across " + axis + ".";
        if (theme != null) theme.SetAccentBorder(button, on);
        if (on) button.AddToClassList("selected");
        else button.RemoveFromClassList("selected");
    }

    private void OnDestroy()
    {
        if (symmetry != null) symmetry.OnChanged -= Refresh;
        if (button != null) button.clicked -= Toggle;
    }
}
