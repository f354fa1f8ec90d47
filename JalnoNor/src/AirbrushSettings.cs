using System;
using UnityEngine;

/// <summary>
/// The airbrush's feel, as 0..1 settings the panel shows (saved between runs), and the working
/// numbers the airbrush derives from them each frame.
/// </summary>
public class AirbrushSettings : MonoBehaviour
{
    const string Prefix = "smp.airbrush.";

    [Range(0.25f, 4f)] public float sizeMultiplier = 1f;
    [Range(0f, 1f)] public float flow = 0.35f;
    [Range(0f, 1f)] public float softness = 0.85f;
    [Range(0f, 1f)] public float spacing = 0.25f;
    [Range(0f, 1f)] public float buildUp = 0.5f;
    [Range(0f, 1f)] public float grain = 0.4f;
    public int maxDabsPerFrame = 64;

    public event Action OnChanged;

    void Awake()
    {
        Load();
    }

    /// <summary>Brush size multiplier on the engine's brush size.</summary>
    public float SizeScale() { return Mathf.Clamp(sizeMultiplier, 0.25f, 4f); }

    /// <summary>Distance between dabs along a stroke, as a share of the spray's foot radius.</summary>
    public float SpacingFraction() { return Mathf.Lerp(0.05f, 0.6f, spacing); }

    public int MaxDabsPerFrame() { return Mathf.Max(1, maxDabsPerFrame); }

    /// <summary>Dabs per second while the pointer rests in one place.</summary>
    public float DabsPerSecond() { return Mathf.Lerp(4f, 120f, buildUp); }

    /// <summary>Size of each droplet cluster relative to the foot (smaller means finer grain and more of them).</summary>
    public float SubDabScale() { return Mathf.Lerp(1f, 0.12f, grain); }

    /// <summary>Paint laid per dab: an airbrush builds colour gradually.</summary>
    public float FlowStrength() { return Mathf.Lerp(0.01f, 0.3f, flow); }

    public float DabHardness() { return Mathf.Clamp01(1f - softness); }

    public void Load()
    {
        sizeMultiplier = PlayerPrefs.GetFloat(Prefix + "size", sizeMultiplier);
        flow = PlayerPrefs.GetFloat(Prefix + "flow", flow);
        softness = PlayerPrefs.GetFloat(Prefix + "softness", softness);
        spacing = PlayerPrefs.GetFloat(Prefix + "spacing", spacing);
        buildUp = PlayerPrefs.GetFloat(Prefix + "buildup", buildUp);
        grain = PlayerPrefs.GetFloat(Prefix + "grain", grain);
    }

    public void Save()
    {
        PlayerPrefs.SetFloat(Prefix + "size", sizeMultiplier);
        PlayerPrefs.SetFloat(Prefix + "flow", flow);
        PlayerPrefs.SetFloat(Prefix + "softness", softness);
        PlayerPrefs.SetFloat(Prefix + "spacing", spacing);
        PlayerPrefs.SetFloat(Prefix + "buildup", buildUp);
        PlayerPrefs.SetFloat(Prefix + "grain", grain);
        PlayerPrefs.Save();
        if (OnChanged != null) OnChanged();
    }
}
