/*
 * Connects the settings panel's dock-labels toggle to the DockLabelOverlay. Initialize finds the
 * overlay and checkbox theme when they are not supplied, loads the saved choice into both the
 * toggle and the overlay, and then sends later toggle changes through SetEnabled. SetEnabled can
 * also be called from elsewhere and keeps the toggle in step.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Wires Window &gt; Settings &gt; ICONS ON DOCK.
/// Interactive toggles use visual CheckboxToggle, not native checkbox glyphs.
/// </summary>
public class DockLabelSettingsPanel : MonoBehaviour
{
    public DockLabelOverlay overlay;
    public UIThemeController mpCheckboxTheme;

    private Toggle toggle;

    public void Initialize(UIDocument doc, DockLabelOverlay dockLabels)
    {
        if (dockLabels != null)
        {
            overlay = dockLabels;
        }

        if (overlay == null)
        {
            overlay = Object.FindObjectOfType<DockLabelOverlay>(true);
        }

        if (doc == null || doc.rootVisualElement == null)
        {
            return;
        }

        toggle = doc.rootVisualElement.Q<Toggle>("dock-labels-toggle");
        if (toggle == null)
        {
            return;
        }

        if (mpCheckboxTheme == null)
        {
            mpCheckboxTheme = Object.FindObjectOfType<UIThemeController>(true);
        }

        CheckboxToggle.Attach(toggle, mpCheckboxTheme);

        // The stored preference wins. When none is stored, the default is the overlay's own
        // enableDockLabels, or true when no overlay was found.
        bool on = UserPreferences.GetDockLabels(overlay != null ? overlay.enableDockLabels : true);
        toggle.SetValueWithoutNotify(on);
        CheckboxToggle.Refresh(toggle, mpCheckboxTheme);

        if (overlay != null)
        {
            overlay.SetEnabled(on);
        }

        toggle.RegisterValueChangedCallback(evt => SetEnabled(evt.newValue));
    }

    public void SetEnabled(bool on)
    {
        if (overlay == null)
        {
            overlay = Object.FindObjectOfType<DockLabelOverlay>(true);
        }

        if (overlay != null)
        {
            overlay.SetEnabled(on);
        }
        else
        {
            // With no overlay to pass the choice to, it is still saved here.
            UserPreferences.SaveDockLabels(on);
        }

        // SetValueWithoutNotify does not fire the value-changed callback, so syncing from outside
        // never re-enters SetEnabled through the toggle.
        if (toggle != null && toggle.value != on)
        {
            toggle.SetValueWithoutNotify(on);
            CheckboxToggle.Refresh(toggle, mpCheckboxTheme);
        }
    }
}
