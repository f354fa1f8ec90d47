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
        toggle = SettingsToggle.Bind(doc, "section-autosave", "autosave-toggle", "Autosave",
            "Keep a safety copy of the open project" + every + ", in " + ProjectAutosave.AutosaveFolder() + ".", on, SetEnabled);
    }

    public void SetEnabled(bool on)
    {
        if (autosave != null) autosave.SetEnabled(on);
        else UserPreferences.SaveAutosaveEnabled(on);
        if (toggle != null) toggle.SetValueWithoutNotify(on);
    }
}
