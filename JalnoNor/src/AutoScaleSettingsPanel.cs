using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings toggle for scaling imported models to a standard height, so every model arrives at a
/// size the brushes and camera suit. Saved between runs.
/// </summary>
public class AutoScaleSettingsPanel : MonoBehaviour
{
    public AppManager appManager;

    private Toggle toggle;

    public void Initialize(UIDocument doc, AppManager app)
    {
        appManager = app;
        bool on = UserPreferences.GetAutoScaleOnImport(appManager == null || appManager.autoNormalizeHeight);
        if (appManager != null) appManager.autoNormalizeHeight = on;
        toggle = SettingsToggle.Bind(doc, "section-auto-scale-import", "auto-scale-toggle", "Auto scale on import",
            "Scale every imported model to a standard height. Off keeps the file's own size.", on, SetEnabled);
    }

    public void SetEnabled(bool on)
    {
        if (appManager != null) appManager.autoNormalizeHeight = on;
        UserPreferences.SaveAutoScaleOnImport(on);
        if (toggle != null) toggle.SetValueWithoutNotify(on);
    }
}
