using UnityEngine.UIElements;

/// <summary>A settings toggle bound by name, or added to its sidebar section when the layout has none.</summary>
public static class SettingsToggle
{
    public static Toggle Bind(UIDocument doc, string section, string name, string label, string tip, bool value, System.Action<bool> changed)
    {
        if (doc == null || doc.rootVisualElement == null) return null;
        VisualElement root = doc.rootVisualElement;
        Toggle t = root.Q<Toggle>(name);
        if (t == null)
        {
            VisualElement host = SectionContent(root, section);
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

    /// <summary>Where controls of the named sidebar section go: its content, wired or still as laid out.</summary>
    public static VisualElement SectionContent(VisualElement root, string section)
    {
        VisualElement host = root != null ? root.Q(section) : null;
        CollapsibleSection wired = host as CollapsibleSection;
        if (wired != null) return wired.Content;
        if (host == null) return null;
        return host.Q(null, CollapsibleSection.contentClass) ?? host;
    }
}
