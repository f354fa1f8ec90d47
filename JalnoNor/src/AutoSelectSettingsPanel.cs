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
        toggle = SettingsToggle.Bind(doc, "section-auto-select", "auto-select-toggle", "Auto select part",
            "Painting on a part selects it. Off, the selected part only changes when you pick one.", on, SetEnabled);
    }

    public void SetEnabled(bool on)
    {
        if (submeshSelection != null) submeshSelection.autoSelect = on;
        UserPreferences.SaveAutoSelectSubmesh(on);
        if (toggle != null) toggle.SetValueWithoutNotify(on);
    }
}
