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
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        toggle = root.Q<Toggle>("auto-transparent-toggle");
        if (toggle == null)
        {
            VisualElement host = root.Q("section-settings") ?? root.Q("settings-content");
            if (host == null) return;
            CollapsibleSection section = host as CollapsibleSection;
            if (section != null) host = section.Content;
            toggle = new Toggle("Auto Transparent");
            toggle.name = "auto-transparent-toggle";
            toggle.tooltip = "Painting with less than full opacity on an opaque mesh switches that mesh to Transparent, so the see-through paint shows. Undo takes the switch back with the stroke.";
            host.Add(toggle);
        }
        if (mpCheckboxTheme == null) mpCheckboxTheme = FindObjectOfType<UIThemeController>(true);
        if (mpCheckboxTheme != null) CheckboxToggle.Attach(toggle, mpCheckboxTheme);
        toggle.SetValueWithoutNotify(on);
        toggle.RegisterValueChangedCallback(evt => SetEnabled(evt.newValue));
    }

    public void SetEnabled(bool on)
    {
        if (autoTransparent != null) autoTransparent.SetEnabled(on, true);
        else UserPreferences.SaveAutoTransparent(on);
        if (toggle != null) toggle.SetValueWithoutNotify(on);
        if (statusBar != null) statusBar.SetStatus("Auto Transparent " + (on ? "on" : "off") + ".");
    }
}
