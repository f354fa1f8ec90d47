using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Owns the list of brush presets and which one is active.
///
/// Initialize fills the list with the built-in defaults when it is empty and restores the
/// preset the user picked last. When the active preset changes it writes the preset's
/// values into DecalSettings and into the drawing brush, so the same numbers drive both
/// the stamp that's shown and the stamp that actually paints.
/// </summary>
public class BrushPresetLibrary : MonoBehaviour
{
    public DecalSettings settings;       // what the drawing brush reads for its stamp
    public DecalBridge bridge;
    public DecalBrushController brush;   // the thing that actually paints

    public List<BrushPreset> presets = new List<BrushPreset>();
    public int activePresetIndex;

    public event System.Action OnActiveChanged;

    int appliedIndex = -1;

    /// <summary>
    /// An out-of-range index is clamped on read rather than rejected, so a stale activePresetIndex
    /// still yields a preset; an empty or null list gives null.
    /// </summary>
    public BrushPreset ActivePreset =>
        presets != null && presets.Count > 0
            ? presets[Mathf.Clamp(activePresetIndex, 0, presets.Count - 1)]
            : null;

    public void Initialize()
    {
        if (presets == null) presets = new List<BrushPreset>();

        if (presets.Count == 0) BuildDefaults();

        // The saved name is matched by presetName, the first match wins, and an unknown name
        // leaves activePresetIndex as it was.
        string savedPresetName = UserPreferences.GetBrushPreset(string.Empty);
        if (!string.IsNullOrEmpty(savedPresetName))
        {
            for (int i = 0; i < presets.Count; i++)
            {
                BrushPreset preset = presets[i];
                if (preset != null && preset.presetName == savedPresetName)
                {
                    activePresetIndex = i;
                    break;
                }
            }
        }

        // Marking the index as applied here means Update won't fire ApplyActive for it, so
        // Initialize itself never pushes values into settings or brush.
        appliedIndex = activePresetIndex;
    }

    void Update()
    {
        // Notices when another script picked a different preset by writing directly to
        // activePresetIndex.
        if (activePresetIndex != appliedIndex) ApplyActive();
    }

    /// <summary>Copies the active preset's values into the live brush and stamp settings.</summary>
    public void ApplyActive()
    {
        if (presets == null || presets.Count == 0) return;

        // Writing the clamped value back keeps appliedIndex equal to activePresetIndex, otherwise
        // an out-of-range index would reapply every frame.
        activePresetIndex = Mathf.Clamp(activePresetIndex, 0, presets.Count - 1);
        appliedIndex = activePresetIndex;

        BrushPreset p = presets[activePresetIndex];
        // appliedIndex is already updated, so a null slot is not retried each frame.
        if (p == null) return;

        // Stamp shape: the 0 to 1 slider goes straight onto the hard core's share of the dab.
        if (settings != null)
        {
            settings.edgeHardness = Mathf.Clamp01(p.hardness);
            settings.opacity = Mathf.Clamp01(p.opacity);
        }

        if (brush != null)
        {
            // Spacing is floored at 0.05 of the brush size so a zero or negative preset value
            // can't put dabs at no distance apart.
            brush.dabSpacingFraction = Mathf.Max(0.05f, p.spacingFraction);
        }

        // Saving the name and not the index lets the choice survive the list being rebuilt or
        // reordered.
        UserPreferences.SaveBrushPreset(p.presetName);

        OnActiveChanged?.Invoke();
    }

    // ------------------------------------------------- built-in defaults

    /// <summary>
    /// Four stock brushes, used when the list is empty.
    /// Hardness is the share of the brush radius that stays at full strength; everything
    /// past it fades out.
    /// </summary>
    public void BuildDefaults()
    {
        // Arguments: name, hardness, falloffGamma, opacity, flow, sizeByPressure, minSizeFactor,
        // opacityByPressure, minOpacityFactor.
        presets.Add(MakePreset("Hard Round",   1f,    1f,   1f, 1f, true,  -1f, false, 0f));
        presets.Add(MakePreset("Soft Round",   0.35f, 1.2f, 1f, 1f, true,  -1f, false, 0f));
        presets.Add(MakePreset("Feather",       0f,    2f,   1f, 1f, true,  -1f, true, .15f));
        presets.Add(MakePreset("Airbrush",      0f,    1.5f, 0.35f, 1f, true, -1f, true, 0f));
    }

    /// <summary>
    /// Builds a disc preset for an imported brush, with its own hardness and spacing,
    /// and adds it to the list. Returns the new preset.
    /// </summary>
    public BrushPreset AddImportedPreset(string presetName, float hardness, float spacingFraction)
    {
        if (presets == null) presets = new List<BrushPreset>();

        string name = string.IsNullOrEmpty(presetName) ? "Imported" : presetName;

        BrushPreset preset = MakePreset(name, Mathf.Clamp01(hardness), 1f, 1f, 1f, true, -1f, false, 0f);
        preset.spacingFraction = Mathf.Max(0.05f, spacingFraction);

        presets.Add(preset);

        // Fires the change event even though the active preset is unchanged, so listeners can
        // refresh the list.
        OnActiveChanged?.Invoke();
        return preset;
    }

    BrushPreset MakePreset(string name, float hardness, float falloffGamma, float opacity, float flow,
                           bool sizeByPressure, float minSizeFactor, bool opacityByPressure, float minOpacityFactor)
    {
        // Each preset is a component on its own child GameObject under this library, so it lives
        // and dies with this object.
        GameObject loc = new GameObject("BrushPreset - " + name);
        loc.transform.SetParent(transform, false);

        BrushPreset p = loc.AddComponent<BrushPreset>();
        p.presetName = name;
        p.engine = BrushPreset.BrushEngine.Disc;
        p.hardness = hardness;
        p.falloffGamma = falloffGamma;
        p.opacity = opacity;
        p.flow = flow;
        p.sizeByPressure = sizeByPressure;
        p.minSizeFactor = minSizeFactor;
        p.opacityByPressure = opacityByPressure;
        p.minOpacityFactor = minOpacityFactor;

        return p;
    }
}
