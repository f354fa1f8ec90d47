using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings toggle for scaling imported models to a standard height, so every model arrives at a
/// size the brushes and camera suit. Saved between runs.
/// </summary>
public class AutoScaleSettingsPanel : MonoBehaviour
{
    public AppManager appManager;

    private Toggle toggle;

    public void Initialize(UIDocument doc, AppManager app)
    {
        appManager = app;
        bool on = UserPreferences.GetAutoScaleOnImport(appManager == null || appManager.autoNormalizeHeight);
        if (appManager != null) appManager.autoNormalizeHeight = on;
        toggle = AddToggle(doc, "auto-scale-toggle", "Auto scale on import",
            "Scale every imported model to a standard height. Off keeps the file's own size.", on, SetEnabled);
    }

    public void SetEnabled(bool on)
    {
        if (appManager != null) appManager.autoNormalizeHeight = on;
        UserPreferences.SaveAutoScaleOnImport(on);
        if (toggle != null) toggle.SetValueWithoutNotify(on);
    }

    /// <summary>A toggle bound by name, or added to the settings section when the layout has none.</summary>
    static Toggle AddToggle(UIDocument doc, string name, string label, string tip, bool value, System.Action<bool> changed)
    {
        if (doc == null || doc.rootVisualElement == null) return null;
        VisualElement root = doc.rootVisualElement;
        Toggle t = root.Q<Toggle>(name);
        if (t == null)
        {
            VisualElement host = root.Q("section-settings") ?? root.Q("settings-content");
            CollapsibleSection section = host as CollapsibleSection;
            if (section != null) host = section.Content;
            if (host == null) return null;
            t = new Toggle(label);
            t.name = name;
            t.tooltip = tip;
            host.Add(t);
        }
        t.SetValueWithoutNotify(value);
        t.RegisterValueChangedCallback(evt => changed(evt.newValue));
        return t;
    }
}
