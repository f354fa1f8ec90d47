using System;
using UnityEngine;
using UnityEngine.UIElements;

// Binds the left-handed toggle in the settings panel: a themed checkbox is
// attached to the toggle, its value is loaded from the user preferences, and
// changing it switches the quiver's handedness.
public class QuiverSettingsPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public QuiverController quiver;   // optional; found by scene search otherwise

    private Toggle toggle;
    public UIThemeController mpCheckboxTheme;
    public bool wired;

    void Update()
    {
        if (wired)
            return;
        TryWire();
    }

    public void TryWire()
    {
        if (uiDocument == null)
            uiDocument = FindObjectOfType<UIDocument>();
        // Any missing piece leaves wired false, so Update tries again on the next frame.
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return;
        toggle = uiDocument.rootVisualElement.Q<Toggle>("quiver-left-handed-toggle");
        if (toggle == null)
            return;

        if (mpCheckboxTheme == null)
            mpCheckboxTheme = FindObjectOfType<UIThemeController>(true);
        // The theme is looked up including inactive objects and may still be null when passed
        // here.
        CheckboxToggle.Attach(toggle, mpCheckboxTheme);

        // The saved preference decides the initial state; set without notify
        // so loading it doesn't trigger SetLeftHanded.
        toggle.SetValueWithoutNotify(UserPreferences.GetQuiverLeftHanded(false));
        CheckboxToggle.Refresh(toggle, mpCheckboxTheme);

        toggle.RegisterValueChangedCallback(evt => SetLeftHanded(evt.newValue));
        wired = true;
    }

    // Applies the handedness to the quiver (or saves it if there is none) and
    // keeps the toggle in sync.
    public void SetLeftHanded(bool on)
    {
        if (quiver == null)
            quiver = UnityEngine.Object.FindObjectOfType<QuiverController>();
        if (quiver != null)
            quiver.SetLeftHanded(on);
        else
            UserPreferences.SaveQuiverLeftHanded(on);

        // SetValueWithoutNotify, or the toggle's change callback would loop
        // straight back into this method. Refresh only on an actual change.
        if (toggle != null && toggle.value != on)
        {
            toggle.SetValueWithoutNotify(on);
            CheckboxToggle.Refresh(toggle, mpCheckboxTheme);
        }
    }
}
