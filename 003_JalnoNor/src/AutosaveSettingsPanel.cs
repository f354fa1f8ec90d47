using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings toggle for project autosave: on, the open project is snapshotted into the autosave
/// slots every few minutes. The choice is saved by the autosave itself.
/// </summary>
public class AutosaveSettingsPanel : MonoBehaviour
{
    public ProjectAutosave autosave;

    private Toggle toggle;

    public void Initialize(UIDocument doc, ProjectAutosave projectAutosave)
    {
        autosave = projectAutosave;
        bool on = UserPreferences.GetAutosaveEnabled(autosave != null && autosave.autosaveEnabled);
        if (autosave != null) autosave.autosaveEnabled = on;
        string every = autosave != null ? " every " + autosave.intervalMinutes.ToString("0.#") + " minutes" : "";
        toggle = AddToggle(doc, "autosave-toggle", "Autosave",
            "Keep a safety copy of the open project" + every + ", in " + ProjectAutosave.AutosaveFolder() + ".", on, SetEnabled);
    }

    public void SetEnabled(bool on)
    {
        if (autosave != null) autosave.SetEnabled(on);
        else UserPreferences.SaveAutosaveEnabled(on);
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
