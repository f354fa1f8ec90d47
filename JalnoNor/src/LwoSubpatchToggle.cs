using System;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Turns SubPatch smoothing of the loaded LightWave (or MODO) model on and off, by reloading
/// it with LwoImporter's per-file override, and with Tab when the user allows it. A new level
/// chosen while SubPatch is live is applied the same way.
/// </summary>
public class LwoSubpatchToggle : MonoBehaviour
{
    public ModelImporter modelImporter;
    public OrbitCamera orbitCamera;
    public StatusBarController statusBar;

    /// <summary>Whether Tab toggles when the user never chose (off by default).</summary>
    public bool hotkeyDefault;
    public bool hotkeyEnabled;

    void Start()
    {
        hotkeyEnabled = UserPreferences.GetLwoSubpatchTabKey(hotkeyDefault);
    }

    public void SetHotkeyEnabled(bool on)
    {
        hotkeyEnabled = on;
        UserPreferences.SaveLwoSubpatchTabKey(on);
    }

    string CurrentPath()
    {
        if (modelImporter == null) modelImporter = FindObjectOfType<ModelImporter>(true);
        return modelImporter != null ? modelImporter.currentFilePath : "";
    }

    static bool IsSubpatchFormat(string path)
    {
        string ext = string.IsNullOrEmpty(path) ? "" : Path.GetExtension(path).ToLowerInvariant();
        return ext == ".lwo" || ext == ".lxo";
    }

    /// <summary>True when the loaded model is showing SubPatch smoothing.</summary>
    public bool IsLive()
    {
        string path = CurrentPath();
        return IsSubpatchFormat(path) && LwoImporter.lastSubpatchLevel > 0;
    }

    void Update()
    {
        if (!hotkeyEnabled) return;
        Keyboard kb = Keyboard.current;
        if (kb == null || !kb[Key.Tab].wasPressedThisFrame) return;
        if (orbitCamera != null && orbitCamera.keyboardNav != null && orbitCamera.keyboardNav.IsTextInputFocused()) return;
        Toggle();
    }

    /// <summary>Reloads the model with smoothing flipped; false when no LightWave model is loaded.</summary>
    public bool Toggle()
    {
        string path = CurrentPath();
        if (!IsSubpatchFormat(path) || !File.Exists(path)) return false;
        bool on = !IsLive();
        LwoImporter.subpatchOverridePath = path;
        LwoImporter.subpatchOverrideOn = on;
        Say(on ? "SubPatch on." : "SubPatch off - showing the cage.");
        modelImporter.LoadModel(path);
        return true;
    }

    /// <summary>Rebuilds a live SubPatch model at the saved level; false when SubPatch is not live.</summary>
    public bool ReapplyLevel()
    {
        if (!IsLive()) return false;
        string path = CurrentPath();
        if (!File.Exists(path)) return false;
        int level = Mathf.Clamp(UserPreferences.GetLwoSubpatchLevel(LwoImporter.defaultSubpatchLevel), 1, 4);
        if (level == LwoImporter.lastSubpatchLevel) return false;
        Say("SubPatch level " + level + " - rebuilding the model.");
        modelImporter.LoadModel(path);
        return true;
    }

    void Say(string message)
    {
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
