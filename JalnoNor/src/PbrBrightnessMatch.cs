// The PBR Display's "Match Brightness" switch: whether the lit view is scaled to look as bright as the plain view.

using System;
using UnityEngine;

/// <summary>
/// matchOn is kept in PlayerPrefs. SetMatch stores it, hands it to the shaders as the global
/// _PbrMatchBrightness (1 = on, 0 = the sky's own brightness) and tells listeners.
/// </summary>
public class PbrBrightnessMatch : MonoBehaviour
{
    public const string PrefKey = "smp.pbr.matchbrightness";
    public static readonly int MatchId = Shader.PropertyToID("_PbrMatchBrightness");

    public bool matchOn = true;
    public event Action<bool> OnChanged;

    private void Awake()
    {
        matchOn = PlayerPrefs.GetInt(PrefKey, matchOn ? 1 : 0) != 0;
        Shader.SetGlobalFloat(MatchId, matchOn ? 1f : 0f);
    }

    public void SetMatch(bool on)
    {
        bool changed = on != matchOn;
        matchOn = on;
        PlayerPrefs.SetInt(PrefKey, on ? 1 : 0);
        PlayerPrefs.Save();
        Shader.SetGlobalFloat(MatchId, on ? 1f : 0f);
        if (changed) OnChanged?.Invoke(on);
    }
}
