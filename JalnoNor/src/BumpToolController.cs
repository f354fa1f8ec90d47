using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

// ==============================================================================
//  BumpToolController
// ------------------------------------------------------------------------------
//  The Bump tool: a stroke paints a bump where you drag.
//
//    Height  the signed gray onto the layer's height channel (the default).
//    Normal  a stamped normal map, baked at paint time.
//
//  The tool's settings are kept in PlayerPrefs between sessions.
// ==============================================================================
public class BumpToolController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public AppManager appManager;
    public StatusBarController statusBar;

    bool active;
    bool warnedDisplayOff;

    public bool IsActive => active;

    // Channel the next bump stroke is written to: false = Height (default),
    // true = Normal.
    public bool writeNormalChannel;

    // Raise / Carve: the stroke's sign.
    public bool raise = true;

    // Depth: how far one stroke moves the surface, 0..1.
    public float step = 0.25f;

    /// <summary>
    /// Marks the midpoint where Gray does nothing.
    /// </summary>
    public float neutral = 0.5f;

    // Gray, normalized 0..1: 0 carves, 0.5 does nothing, 1 raises.
    public float grayValue = 1f;

    // How steep the stamped normal is (Normal destination only).
    public float normalRelief = 8.0f;

    public const string KeyRaise     = "smp.bump.raise";
    public const string KeyStep      = "smp.bump.step";
    public const string KeyChannel   = "smp.bump.normalchannel";
    public const string KeyNormalRelief = "smp.bump.normalrelief";
    public const string KeyProfile   = "smp.bump.profile";
    public const string KeyGray      = "smp.bump.grey";

    // The per-stroke step with its sign: Normal takes it from Raise/Carve,
    // Height from Gray.
    public float SignedStep
    {
        // For Height the sign and size come from Gray: step 0.25 with Gray 0.75 gives 0.25 * 0.5 =
        // 0.125; Gray 0.5 gives 0, so the stroke holds. Raise/Carve is not consulted.
        get
        {
            // For Normal, Gray is ignored: step 0.25 with Carve gives -0.25.
            if (writeNormalChannel) return (raise ? 1f : -1f) * Mathf.Clamp01(step);
            return Mathf.Clamp01(step) * GrayFactor;
        }
    }

    /// <summary>
    /// Gray as a signed factor: -1 carves, 0 holds, 1 raises.
    /// </summary>
    public float GrayFactor => Mathf.Clamp01(grayValue) * 2f - 1f;

    /// <summary>
    /// Gray as the colour the stroke writes, for the preview cell.
    /// </summary>
    public Color GrayColor
    {
        get
        {
            float g = Mathf.Clamp01(grayValue);
            return new Color(g, g, g, 1f);
        }
    }

    /// <summary>
    /// The paint channel the stroke targets.
    /// </summary>
    public JalnoNor.PBR.PaintChannel Channel
    {
        get
        {
            if (!writeNormalChannel) return JalnoNor.PBR.PaintChannel.Height;
            return JalnoNor.PBR.PaintChannel.Normal;
        }
    }

    public static readonly string[] ProfileNames = { "Round", "Chisel", "Soft", "Peak" };
    public const int ProfileRound  = 0;
    public const int ProfileChisel = 1;
    public const int ProfileSoft   = 2;
    public const int ProfilePeak   = 3;

    public int profile;

    public void Initialize(UIDocument doc, PaintEngine engine, AppManager app)
    {
        if (engine != null) paintEngine = engine;
        if (app != null) appManager = app;
        LoadPreferences();
    }

    public void SetActive(bool on)
    {
        // Repeated calls with the same state do nothing, so the display warning is not re-armed or
        // repeated.
        if (active == on) return;
        active = on;
        // The warning is shown at most once per activation; deactivating re-arms it.
        if (on) ReportDisplayStateOnce();
        else warnedDisplayOff = false;
    }

    public void SetRaise(bool on)
    {
        raise = on;
        PlayerPrefs.SetInt(KeyRaise, raise ? 1 : 0);
        // Raise and Carve are Gray's two extremes: Carve sets black, Raise
        // sets white.
        SetGrayInternal(on ? 1f : 0f);
    }

    /// <summary>
    /// Sets Gray; any value off the midpoint also sets Raise/Carve to match.
    /// </summary>
    public void SetGray(float value)
    {
        SetGrayInternal(value);
        // Exactly 50% leaves Raise/Carve as it was, since the midpoint has no sign.
        if (!Mathf.Approximately(Mathf.Clamp01(value), 0.5f))
        {
            // Values just off the midpoint still pick a side: 0.51 raises, 0.49 carves.
            raise = Mathf.Clamp01(value) > 0.5f;
            PlayerPrefs.SetInt(KeyRaise, raise ? 1 : 0);
        }
    }

    void SetGrayInternal(float value)
    {
        grayValue = Mathf.Clamp01(value);
        PlayerPrefs.SetFloat(KeyGray, grayValue);
    }

    public void SetStep(float value)
    {
        step = Mathf.Clamp01(value);
        PlayerPrefs.SetFloat(KeyStep, step);
    }

    public void SetWriteNormalChannel(bool on)
    {
        writeNormalChannel = on;
        PlayerPrefs.SetInt(KeyChannel, writeNormalChannel ? 1 : 0);
    }

    public void SetNormalRelief(float value)
    {
        normalRelief = Mathf.Clamp(value, 0f, 32f);
        PlayerPrefs.SetFloat(KeyNormalRelief, normalRelief);
    }

    public void SetProfile(int index)
    {
        profile = Mathf.Clamp(index, 0, ProfileNames.Length - 1);
        PlayerPrefs.SetInt(KeyProfile, profile);
    }

    public void LoadPreferences()
    {
        raise = PlayerPrefs.GetInt(KeyRaise, 1) != 0;
        // When no Gray is stored it defaults to the extreme matching the stored mode, so Raise
        // gives 1 and Carve gives 0; raise is loaded first for that reason.
        grayValue = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyGray, raise ? 1f : 0f));
        step  = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyStep, 0.25f));
        writeNormalChannel = PlayerPrefs.GetInt(KeyChannel, 0) != 0;
        normalRelief       = Mathf.Clamp(PlayerPrefs.GetFloat(KeyNormalRelief, 8.0f), 0f, 32f);
        // Clamped so a stored index can never fall outside ProfileNames.
        profile            = Mathf.Clamp(PlayerPrefs.GetInt(KeyProfile, ProfileRound), 0, ProfileNames.Length - 1);
    }

    void ReportDisplayStateOnce()
    {
        if (warnedDisplayOff) return;
        warnedDisplayOff = true;
        // The warning counts as given even when the engine is missing or the display is already
        // on, so it is not checked again until the tool is deactivated.
        if (paintEngine == null || paintEngine.useSmpPbrDisplay) return;
        if (statusBar != null)
            statusBar.SetStatus("Bump paints the " +
                (writeNormalChannel ? "normal" : "height") +
                " channel. Turn on Lighting > BASE MATERIAL > PBR Display to see it.");
    }
}
