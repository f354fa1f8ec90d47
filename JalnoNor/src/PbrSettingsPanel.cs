using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Model Import settings: whether the metallic, roughness, occlusion and normal maps a model
/// file carries are kept, seeded into the PBR channels when the model is ready to paint
/// (ImportedPbrChannelSeeder). The choice is saved in UserPreferences.
/// </summary>
public class PbrSettingsPanel : MonoBehaviour
{
    public ImportedPbrChannelSeeder seeder;

    private Toggle keepMapsToggle;

    public void Initialize(UIDocument doc)
    {
        if (seeder == null) seeder = FindObjectOfType<ImportedPbrChannelSeeder>(true);
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        keepMapsToggle = root.Q<Toggle>("import-pbr-maps-toggle");
        if (keepMapsToggle == null)
        {
            VisualElement host = root.Q("section-model-import");
            CollapsibleSection section = host as CollapsibleSection;
            if (section != null) host = section.Content;
            if (host == null) return;
            keepMapsToggle = new Toggle("Keep PBR Maps On Import")
            {
                name = "import-pbr-maps-toggle",
                tooltip = "Keep the metallic, roughness, occlusion and normal maps a model file carries, as paintable PBR channels. Takes effect on the next import."
            };
            host.Add(keepMapsToggle);
        }
        keepMapsToggle.SetValueWithoutNotify(UserPreferences.GetImportPbrMaps(seeder == null || seeder.seedEnabled));
        keepMapsToggle.RegisterValueChangedCallback(e => SetKeepMaps(e.newValue));
    }

    public void SetKeepMaps(bool on)
    {
        if (seeder != null) seeder.SetSeedEnabled(on);
        else UserPreferences.SaveImportPbrMaps(on);
        if (keepMapsToggle != null) keepMapsToggle.SetValueWithoutNotify(on);
    }
}
