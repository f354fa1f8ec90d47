using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The settings toggle for Import Silhouette: when on, a freshly imported model is shown beside
/// a human silhouette for scale instead of the height ruler. Built in code into the settings
/// page like Auto Transparent; the choice is saved and read by AppManager at start.
/// </summary>
public class ImportSilhouetteSettingsPanel : MonoBehaviour
{
    public AppManager appManager;
    public StatusBarController statusBar;
    public UIThemeController mpCheckboxTheme;

    private Toggle toggle;

    public void Initialize(UIDocument doc, AppManager app)
    {
        appManager = app;
        bool on = UserPreferences.GetImportSilhouette(appManager != null && appManager.useSilhouette);
        if (appManager != null) appManager.useSilhouette = on;
        toggle = SettingsToggle.Bind(doc, "section-import-silhouettes", "import-silhouette-toggle", "Import Silhouette",
            "Show a newly imported model beside a human silhouette for scale, instead of the height ruler.", on, SetEnabled);
        if (toggle == null) return;
        if (mpCheckboxTheme == null) mpCheckboxTheme = FindObjectOfType<UIThemeController>(true);
        if (mpCheckboxTheme != null) CheckboxToggle.Attach(toggle, mpCheckboxTheme);
    }

    public void SetEnabled(bool on)
    {
        if (appManager != null) appManager.useSilhouette = on;
        UserPreferences.SaveImportSilhouette(on);
        if (toggle != null) toggle.SetValueWithoutNotify(on);
        if (statusBar != null) statusBar.SetStatus("Import Silhouette " + (on ? "on" : "off") + ".");
    }
}
