using UnityEngine.UIElements;

/// <summary>A settings toggle bound by name, or added to the settings section when the layout has none.</summary>
public static class SettingsToggle
{
    public static Toggle Bind(UIDocument doc, string name, string label, string tip, bool value, System.Action<bool> changed)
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
