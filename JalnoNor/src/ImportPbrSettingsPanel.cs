using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The settings toggle for Import PBR Maps: when on, an imported model's metal, roughness,
/// normal and other maps are laid into the matching paint channels as their starting paint.
/// Shares the Model Import section's toggle with PbrSettingsPanel; the choice is saved.
/// </summary>
public class ImportPbrSettingsPanel : MonoBehaviour
{
    public ImportedPbrChannelSeeder seeder;
    public StatusBarController statusBar;
    public UIThemeController mpCheckboxTheme;

    private Toggle toggle;

    public void Initialize(UIDocument doc, ImportedPbrChannelSeeder channelSeeder)
    {
        seeder = channelSeeder;
        bool on = UserPreferences.GetImportPbrMaps(seeder == null || seeder.seedEnabled);
        if (seeder != null) seeder.seedEnabled = on;
        toggle = SettingsToggle.Bind(doc, "section-model-import", "import-pbr-maps-toggle", "Import PBR Maps",
            "When a model comes with metal, roughness, normal or other maps, lay them into the matching paint channels as the starting paint. Takes effect on the next import.", on, SetEnabled);
        if (toggle == null) return;
        if (mpCheckboxTheme == null) mpCheckboxTheme = FindObjectOfType<UIThemeController>(true);
        if (mpCheckboxTheme != null) CheckboxToggle.Attach(toggle, mpCheckboxTheme);
    }

    public void SetEnabled(bool on)
    {
        if (seeder != null) seeder.SetSeedEnabled(on);
        else UserPreferences.SaveImportPbrMaps(on);
        if (toggle != null) toggle.SetValueWithoutNotify(on);
        if (statusBar != null) statusBar.SetStatus("Import PBR Maps " + (on ? "on" : "off") + " (from the next import).");
    }
}
