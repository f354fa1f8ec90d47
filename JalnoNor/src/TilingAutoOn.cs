using UnityEngine;

/// <summary>
/// A texture fill needs tiling: when a tool is about to lay the brush's texture and tiling is
/// off, it is switched on through the Brush Settings (so the toggle and the saved preference
/// follow), and the status bar says which tool did it.
/// </summary>
public class TilingAutoOn : MonoBehaviour
{
    public BrushSettingsPanel brushSettingsPanel;
    public DecalSettings decalSettings;
    public StatusBarController statusBar;

    public void EnsureOnForTexture(string who)
    {
        if (decalSettings == null && brushSettingsPanel != null) decalSettings = brushSettingsPanel.decalSettings;
        if (decalSettings == null) decalSettings = FindObjectOfType<DecalSettings>(true);
        if (decalSettings == null || decalSettings.patternTexture == null || decalSettings.tiling) return;
        if (brushSettingsPanel != null) brushSettingsPanel.SetTilingOn(true);
        else decalSettings.tiling = true;
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar != null) statusBar.SetStatus("Tiling turned on for the " + who + " - the texture repeats across the surface.");
    }
}
