// The project's tone mapping for the PBR display: a global URP volume with a Tonemapping override, on only while the studio look is shown.
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Lit PBR colours run past 1 under the studio lights; tone mapping rolls them off instead of
/// clipping. <see cref="mode"/> is kept in PlayerPrefs; the volume is made on first use and
/// enabled only while <see cref="SetActive"/> says the PBR display is up.
/// </summary>
public class PbrDisplayTonemap : MonoBehaviour
{
    public const string KeyMode = "smp.pbr.tonemap";
    public TonemappingMode mode = TonemappingMode.ACES;
    public float priority = 100f;
    public bool active;

    private Volume volume;
    private VolumeProfile profile;
    private Tonemapping tonemapping;

    private void Awake()
    {
        mode = (TonemappingMode)Mathf.Clamp(PlayerPrefs.GetInt(KeyMode, (int)mode), 0, 2);
    }

    public bool IsActive()
    {
        return volume != null && volume.enabled;
    }

    public void SetActive(bool on)
    {
        active = on;
        Apply();
    }

    public void SetMode(TonemappingMode newMode)
    {
        mode = newMode;
        PlayerPrefs.SetInt(KeyMode, (int)mode);
        Apply();
    }

    private void Apply()
    {
        bool on = active && mode != TonemappingMode.None;
        if (on && volume == null)
        {
            profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.hideFlags = HideFlags.HideAndDontSave;
            tonemapping = profile.Add<Tonemapping>(true);
            volume = gameObject.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = priority;
            volume.sharedProfile = profile;
        }
        if (volume == null) return;
        tonemapping.mode.Override(mode);
        volume.enabled = on;
    }

    private void OnDestroy()
    {
        if (profile != null) Destroy(profile);
    }
}
