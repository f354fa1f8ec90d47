using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The settings toggle for Auto Transparent: when on, a stroke that starts on an opaque or
/// cut-out mesh switches that mesh to Transparent so translucent paint shows. Built in code into
/// the settings page; the choice is saved.
/// </summary>
public class AutoTransparentSettingsPanel : MonoBehaviour
{
    public AutoTransparentPaint autoTransparent;
    public StatusBarController statusBar;
    public UIThemeController mpCheckboxTheme;

    private Toggle toggle;

    public void Initialize(UIDocument doc)
    {
        bool on = UserPreferences.GetAutoTransparent(autoTransparent != null && autoTransparent.enableAutoTransparent);
        if (autoTransparent != null) autoTransparent.SetEnabled(on, false);
        toggle = SettingsToggle.Bind(doc, "section-auto-transparent", "auto-transparent-toggle", "Auto Transparent",
            "Painting with less than full opacity on an opaque mesh switches that mesh to Transparent, so the see-through paint shows. Undo takes the switch back with the stroke.", on, SetEnabled);
        if (toggle == null) return;
        if (mpCheckboxTheme == null) mpCheckboxTheme = FindObjectOfType<UIThemeController>(true);
        if (mpCheckboxTheme != null) CheckboxToggle.Attach(toggle, mpCheckboxTheme);
    }

    public void SetEnabled(bool on)
    {
        if (autoTransparent != null) autoTransparent.SetEnabled(on, true);
        else UserPreferences.SaveAutoTransparent(on);
        if (toggle != null) toggle.SetValueWithoutNotify(on);
        if (statusBar != null) statusBar.SetStatus("Auto Transparent " + (on ? "on" : "off") + ".");
    }
}
