// Stand-in for the project's missing ImportSilhouetteSettingsPanel, written from its callers.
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
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        toggle = root.Q<Toggle>("import-silhouette-toggle");
        if (toggle == null)
        {
            VisualElement host = root.Q("section-settings") ?? root.Q("settings-content");
            if (host == null) return;
            CollapsibleSection section = host as CollapsibleSection;
            if (section != null) host = section.Content;
            toggle = new Toggle("Import Silhouette");
            toggle.name = "import-silhouette-toggle";
            toggle.tooltip = "Show a newly imported model beside a human silhouette for scale, instead of the height ruler.";
            host.Add(toggle);
        }
        if (mpCheckboxTheme == null) mpCheckboxTheme = FindObjectOfType<UIThemeController>(true);
        if (mpCheckboxTheme != null) CheckboxToggle.Attach(toggle, mpCheckboxTheme);
        toggle.SetValueWithoutNotify(on);
        toggle.RegisterValueChangedCallback(evt => SetEnabled(evt.newValue));
    }

    public void SetEnabled(bool on)
    {
        if (appManager != null) appManager.useSilhouette = on;
        UserPreferences.SaveImportSilhouette(on);
        if (toggle != null) toggle.SetValueWithoutNotify(on);
        if (statusBar != null) statusBar.SetStatus("Import Silhouette " + (on ? "on" : "off") + ".");
    }
}
