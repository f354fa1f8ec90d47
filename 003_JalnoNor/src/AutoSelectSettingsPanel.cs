using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings toggle for auto-selecting the part under the brush: on, painting on a part makes it
/// the selected submesh (and highlights it); off, the selection only changes when picked.
/// </summary>
public class AutoSelectSettingsPanel : MonoBehaviour
{
    public SubmeshSelectionController submeshSelection;
    public SelectedSubmeshHighlight highlight;

    private Toggle toggle;

    public void Initialize(UIDocument doc, SubmeshSelectionController selection)
    {
        submeshSelection = selection;
        bool on = UserPreferences.GetAutoSelectSubmesh(submeshSelection == null || submeshSelection.autoSelect);
        if (submeshSelection != null) submeshSelection.autoSelect = on;
        toggle = AddToggle(doc, "auto-select-toggle", "Auto select part",
            "Painting on a part selects it. Off, the selected part only changes when you pick one.", on, SetEnabled);
    }

    public void SetEnabled(bool on)
    {
        if (submeshSelection != null) submeshSelection.autoSelect = on;
        UserPreferences.SaveAutoSelectSubmesh(on);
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
