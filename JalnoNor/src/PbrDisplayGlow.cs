using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using XDPaint;
using JalnoNor.PBR;

/// <summary>
/// Makes PAINTED EMISSION glow in the PBR display.
///
/// The glow strength goes to the shaders as a global; a global bloom volume, created on first
/// need, spreads the result. The glow only runs while the display is on and the model has
/// emissive paint.
/// </summary>
public class PbrDisplayGlow : MonoBehaviour
{
    public Camera viewCamera;
    public bool logChanges;

    public PaintEngine paintEngine;
    public bool emissionPresent;

    // --- The remembered preferences -------------------------------------------------------------
    public const string KeyGlowOn = "smp.pbr.glow";
    public const string KeyGlowAmount = "smp.pbr.glowamount";
    public const float MaxGlowAmount = 8f;
    public bool glowOn = true;

    /// <summary>
    /// The emission strength handed to the shaders.
    /// </summary>
    public float glowAmount = 3f;

    public float bloomThreshold = 2f;
    public float bloomIntensity = 1f;
    public float bloomScatter = 0.7f;
    public bool highQualityFiltering = true;

    /// <summary>The volume's priority.</summary>
    public float priority = 101f;

    /// <summary>
    /// How many frames pass between emission rechecks, only while glow is on and the display is
    /// engaged.
    /// </summary>
    public int gateCheckFrames = 15;

    // --- state -----------------------------------------------------------------------------------

    public bool displayActive;

    private Volume volume;
    private VolumeProfile profile;
    private Bloom bloom;
    private bool loaded;
    private bool warnedNoPost;
    public event System.Action OnChanged;

    private int gateCounter;

    private void Awake()
    {
        LoadPreferences();
        Apply();
    }

    /// <summary>
    /// Runs before ANY setter, since callers can reach this script before its own Awake().
    /// </summary>
    public void LoadPreferences()
    {
        if (loaded) return;
        loaded = true;
        // ON by default; a stored choice is kept.
        glowOn = PlayerPrefs.GetInt(KeyGlowOn, 1) != 0;
        // The stored amount is clamped too, so an out-of-range saved value cannot reach the
        // shaders.
        glowAmount = Mathf.Clamp(PlayerPrefs.GetFloat(KeyGlowAmount, glowAmount), 0f, MaxGlowAmount);
    }

    /// <summary>Glow only ever exists while the display is on.</summary>
    public void SetDisplayActive(bool on)
    {
        LoadPreferences();
        displayActive = on;
        Apply();
    }

    public void SetGlowOn(bool on)
    {
        LoadPreferences();
        glowOn = on;
        PlayerPrefs.SetInt(KeyGlowOn, on ? 1 : 0);
        Apply();
        OnChanged?.Invoke();
    }

    public void SetGlowAmount(float amount)
    {
        LoadPreferences();
        glowAmount = Mathf.Clamp(amount, 0f, MaxGlowAmount);
        PlayerPrefs.SetFloat(KeyGlowAmount, glowAmount);
        Apply();
        OnChanged?.Invoke();
    }

    /// <summary>
    /// True while the glow volume exists and is enabled.
    /// </summary>
    public bool IsActive() => volume != null && volume.enabled;

    public void Apply()
    {
        emissionPresent = AnyEmission();
        bool on = glowOn && displayActive && emissionPresent;

        // The global follows glowOn alone, not the display or emission gate; only the bloom volume
        // depends on those.
        Shader.SetGlobalFloat(GlowId, glowOn ? glowAmount : 0f);

        // The volume is not created until something is on.
        if (on)
        {
            Ensure();
        }

        // Until the first time glow is needed there is no volume, and bloom is null with it, so
        // nothing below may run.
        if (volume == null) return;

        bloom.threshold.Override(bloomThreshold);
        bloom.intensity.Override(bloomIntensity);
        bloom.scatter.Override(bloomScatter);
        bloom.highQualityFiltering.Override(highQualityFiltering);
        bloom.active = true;    // the component itself stays active; Volume.enabled is the switch

        // Turning off only disables the volume; it is kept for reuse, not destroyed.
        volume.enabled = on;

        // Warn once when the camera cannot show the bloom, so it does not look like a shader bug.
        if (on && viewCamera != null && !warnedNoPost)
        {
            UniversalAdditionalCameraData cd = viewCamera.GetUniversalAdditionalCameraData();
            if (cd != null && !cd.renderPostProcessing)
            {
                warnedNoPost = true;
                Debug.LogWarning("[PbrDisplayGlow] the view camera has post-processing OFF, so emissive glow has no bloom.");
            }
            // The HDR check runs even when the post-processing warning fired in the same call;
            // after either, neither warns again.
            if (!viewCamera.allowHDR)
            {
                // Without HDR nothing goes above the bloom threshold.
                warnedNoPost = true;
                Debug.LogWarning("[PbrDisplayGlow] the view camera has HDR OFF, so nothing passes the bloom threshold.");
            }
        }

        if (logChanges)
            Debug.Log($"[PbrDisplayGlow] {(on ? "on" : "off")} boost {(glowOn ? glowAmount : 0f):F2} threshold {bloomThreshold:F2}");
    }

    /// <summary>
    /// True when any Emissive channel manager exists, and also when there is no paint engine to ask.
    /// </summary>
    public bool AnyEmission()
    {
        // With no engine to ask, emission is assumed present so glow is not gated off.
        if (paintEngine == null) return true;
        var managers = paintEngine.ChannelManagers(PaintChannel.Emissive);
        if (managers == null) return false;
        for (int i = 0; i < managers.Count; i++)
            if (managers[i] != null) return true;
        return false;
    }

    private void Update()
    {
        // Rechecks stop while glow or the display is off; emission changes then are picked up by
        // the next Apply.
        if (paintEngine == null || !glowOn || !displayActive) return;
        gateCounter++;
        if (gateCounter < gateCheckFrames) return;
        gateCounter = 0;
        // Apply runs only when the emission state flips, not every check.
        if (AnyEmission() != emissionPresent) Apply();
    }

    private void Ensure()
    {
        if (volume != null) return;

        profile = ScriptableObject.CreateInstance<VolumeProfile>();
        // HideAndDontSave keeps the runtime profile out of saves; OnDestroy destroys it.
        profile.hideFlags = HideFlags.HideAndDontSave;

        bloom = profile.Add<Bloom>(overrides: true);

        var go = new GameObject("PbrDisplayGlowVolume");
        go.transform.SetParent(transform, false);

        volume = go.AddComponent<Volume>();
        volume.isGlobal = true;
        // Priority 101 by default places this global volume above volumes of lower priority, so
        // its bloom settings win.
        volume.priority = priority;
        volume.weight = 1f;
        volume.sharedProfile = profile;
        volume.enabled = false;     // Apply() switches it on
    }

    private void OnDestroy()
    {
        // The global is reset on destroy so shaders do not keep boosting emission after this
        // component is gone.
        Shader.SetGlobalFloat(GlowId, 0f);
        if (volume != null) volume.enabled = false;
        if (profile != null) Destroy(profile);
        profile = null;
        bloom = null;
    }

    // property ids
    private static readonly int GlowId = Shader.PropertyToID("_SMPEmissiveGlow");
}
