// The project's Wear tool: a brush stroke fans out into the preset's PBR channels (bare metal by default).
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Wear tool. Active while the Tools panel's current tool is Wear; the brush then writes
/// the <see cref="preset"/>'s value into each channel it turns on (see
/// DecalBrushController's wear fan-out). The preset's switches and values are kept in
/// PlayerPrefs between sessions.
/// </summary>
public class WearToolController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public AppManager appManager;
    public StatusBarController statusBar;
    public ToolsPanel toolsPanel;

    /// <summary>
    /// Starts as Reveal Metal; LoadPreferences replaces it and applies any saved switches and
    /// values.
    /// </summary>
    public WearToolPreset preset = WearToolPreset.RevealMetal();
    /// <summary>Non-albedo writes are pre-converted to gamma so a linear-space bake lands them as written.</summary>
    public bool compensateColorSpace;

    bool active;
    /// <summary>
    /// Set once the PBR display hint has been handled for the current activation, and cleared on
    /// deactivation so the next one can show it again.
    /// </summary>
    bool warnedDisplayOff;

    public bool IsActive => active;

    /// <summary>
    /// Stored keys are this prefix plus "w." or "v." and the channel name, or plus "albedo".
    /// </summary>
    const string KeyPrefix = "smp.wear.";

    public void Initialize(UIDocument doc, PaintEngine engine, AppManager app)
    {
        if (engine != null) paintEngine = engine;
        if (app != null) appManager = app;
        // Worked out from the project's colour space at each Initialize, not saved.
        compensateColorSpace = QualitySettings.activeColorSpace == ColorSpace.Linear;
        LoadPreferences();
        if (toolsPanel == null) toolsPanel = FindObjectOfType<ToolsPanel>(true);
        if (toolsPanel != null)
        {
            // Removing before adding keeps a repeated Initialize from subscribing twice.
            toolsPanel.OnToolChanged -= HandleToolChanged;
            toolsPanel.OnToolChanged += HandleToolChanged;
            // Matches the current tool at once instead of waiting for the next change.
            SetActive(toolsPanel.CurrentTool == ToolsPanel.ToolWear);
        }
    }

    void OnDestroy()
    {
        if (toolsPanel != null) toolsPanel.OnToolChanged -= HandleToolChanged;
    }

    void HandleToolChanged(string tool)
    {
        SetActive(tool == ToolsPanel.ToolWear);
    }

    public void SetActive(bool on)
    {
        // Repeated calls with the same state return here, so the hint below runs only on an
        // off-to-on switch.
        if (active == on) return;
        active = on;
        if (!on)
        {
            warnedDisplayOff = false;
            return;
        }
        if (warnedDisplayOff) return;
        warnedDisplayOff = true;
        // The message appears only when the engine's PBR display is off and a status bar is
        // assigned.
        if (paintEngine != null && !paintEngine.useSmpPbrDisplay && statusBar != null)
            statusBar.SetStatus("Wear paints the PBR channels. Turn on Lighting > BASE MATERIAL > PBR Display to see it.");
    }

    public void SetWrites(PaintChannel ch, bool on)
    {
        switch (ch)
        {
            case PaintChannel.Albedo: preset.writeAlbedo = on; break;
            case PaintChannel.Metallic: preset.writeMetallic = on; break;
            case PaintChannel.Rough: preset.writeRough = on; break;
            case PaintChannel.Normal: preset.writeNormal = on; break;
            case PaintChannel.AO: preset.writeAO = on; break;
            case PaintChannel.Height: preset.writeHeight = on; break;
            // Any other channel returns before saving, so only these six are ever stored.
            default: return;
        }
        // Saved as 1 or 0 under a key such as smp.wear.w.Metallic, built from the enum's name.
        PlayerPrefs.SetInt(KeyPrefix + "w." + ch, on ? 1 : 0);
    }

    public void SetValue(PaintChannel ch, float value)
    {
        // Clamped before going into both the preset and the stored value, so 1.4 is kept as 1.
        float v = Mathf.Clamp01(value);
        switch (ch)
        {
            case PaintChannel.Metallic: preset.metallic = v; break;
            case PaintChannel.Rough: preset.rough = v; break;
            case PaintChannel.AO: preset.ao = v; break;
            case PaintChannel.Height: preset.height = v; break;
            // Albedo and Normal have no scalar value and return without saving.
            default: return;
        }
        PlayerPrefs.SetFloat(KeyPrefix + "v." + ch, v);
    }

    public void SetAlbedo(Color c)
    {
        // Alpha is forced to 1 and only RGB is stored, as a six-digit hex string without '#'.
        c.a = 1f;
        preset.albedo = c;
        PlayerPrefs.SetString(KeyPrefix + "albedo", ColorUtility.ToHtmlStringRGB(c));
    }

    /// <summary>Back to the Reveal Metal starter preset.</summary>
    public void ResetPreset()
    {
        preset = WearToolPreset.RevealMetal();
        // Deleting every per-channel key makes the next LoadPreferences fall back to the starter
        // values.
        foreach (PaintChannel ch in Channels)
        {
            PlayerPrefs.DeleteKey(KeyPrefix + "w." + ch);
            PlayerPrefs.DeleteKey(KeyPrefix + "v." + ch);
        }
        PlayerPrefs.DeleteKey(KeyPrefix + "albedo");
    }

    /// <summary>
    /// Order of the toggles in the option bar and of the keys handled in load and reset.
    /// </summary>
    public static readonly PaintChannel[] Channels =
    {
        PaintChannel.Albedo, PaintChannel.Metallic, PaintChannel.Rough, PaintChannel.Normal, PaintChannel.AO, PaintChannel.Height
    };

    public void LoadPreferences()
    {
        WearToolPreset p = WearToolPreset.RevealMetal();
        // Assigned before the loop because SetWrites and SetValue write into preset; they also
        // save each loaded value back again.
        preset = p;
        foreach (PaintChannel ch in Channels)
        {
            string wk = KeyPrefix + "w." + ch;
            if (PlayerPrefs.HasKey(wk)) SetWrites(ch, PlayerPrefs.GetInt(wk, 0) != 0);
            string vk = KeyPrefix + "v." + ch;
            if (PlayerPrefs.HasKey(vk)) SetValue(ch, PlayerPrefs.GetFloat(vk, p.ValueFor(ch)));
        }
        Color c;
        // The saved colour has no '#', so it is added before parsing; if parsing fails, the
        // starter albedo stays.
        if (ColorUtility.TryParseHtmlString("#" + PlayerPrefs.GetString(KeyPrefix + "albedo", ""), out c)) SetAlbedo(c);
    }
}
