/*
 * Keeps one on/off reticle preference and pushes it to every assigned cursor overlay. Initialize
 * reads the saved value, applies it at once, then builds an On/Off segmented control inside the
 * "brush-cursor-seg" element. Choosing an option saves the preference and applies it again. The
 * show field mirrors the current choice and seeds the control's starting option.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class BrushCursorSettingsPanel : MonoBehaviour
{
    public BrushCursorOverlay brushCursorOverlay;
    public EraseCursorOverlay eraseCursorOverlay;
    public MirrorCursorOverlay mirrorCursorOverlay;
    public MultiverseCursorOverlay multiverseCursorOverlay;
    public QuickTextureCursorOverlay quickTextureCursorOverlay;
    public BlurCursorOverlay blurCursorOverlay;
    public GlowCursorOverlay glowCursorOverlay;
    public DodgeBurnCursorOverlay dodgeBurnCursorOverlay;
    public SmudgeCursorOverlay smudgeCursorOverlay;
    public SharpenCursorOverlay sharpenCursorOverlay;
    public StreakCursorOverlay streakCursorOverlay;
    public DirtCursorOverlay dirtCursorOverlay;
    public SandCursorOverlay sandCursorOverlay;
    public FaceViewCursorOverlay faceViewCursorOverlay;
    public ReferenceOverlayCursorOverlay referenceOverlayCursorOverlay;
    public UIThemeController theme;

    /// <summary>
    /// Current reticle choice; starts on and is replaced by the saved preference in Initialize.
    /// </summary>
    bool show = true;
    SegmentedControl seg;

    public void Initialize(UIDocument doc, BrushCursorOverlay overlay)
    {
        brushCursorOverlay = overlay;
        // Without a document root nothing is applied, so the overlays keep their own state; the
        // passed overlay is still stored first.
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);

        show = UserPreferences.GetBrushReticle(true);
        // Applied before the container lookup, so overlays follow the saved preference even when
        // that element is missing.
        Apply(show);

        VisualElement segit = root.Q("brush-cursor-seg");
        if (segit == null) return;
        seg = new SegmentedControl(theme);
        // Any value other than "on" turns the reticle off.
        seg.onChange = (v) => { Set(v == "on"); };
        segit.Add(seg.Build(new System.Collections.Generic.List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "on", label = "On" },
            new SegmentedControl.Option { value = "off", label = "Off" },
        }, show ? "on" : "off"));
    }

    void Set(bool on)
    {
        show = on;
        // Saving before Apply keeps the stored preference in step with the overlays;
        // BrushCursorOverlay.Initialize reads this same preference on startup.
        UserPreferences.SaveBrushReticle(on);
        Apply(on);
    }

    void Apply(bool on)
    {
        // Unassigned overlays are skipped; each assigned one gets the same flag, and
        // BrushCursorOverlay hides its current frame when turned off.
        if (brushCursorOverlay != null) brushCursorOverlay.SetReticleEnabled(on);
        if (eraseCursorOverlay != null) eraseCursorOverlay.SetReticleEnabled(on);
        if (mirrorCursorOverlay != null) mirrorCursorOverlay.SetReticleEnabled(on);
        if (multiverseCursorOverlay != null) multiverseCursorOverlay.SetReticleEnabled(on);
        if (quickTextureCursorOverlay != null) quickTextureCursorOverlay.SetReticleEnabled(on);
        if (blurCursorOverlay != null) blurCursorOverlay.SetReticleEnabled(on);
        if (glowCursorOverlay != null) glowCursorOverlay.SetReticleEnabled(on);
        if (dodgeBurnCursorOverlay != null) dodgeBurnCursorOverlay.SetReticleEnabled(on);
        if (smudgeCursorOverlay != null) smudgeCursorOverlay.SetReticleEnabled(on);
        if (sharpenCursorOverlay != null) sharpenCursorOverlay.SetReticleEnabled(on);
        if (streakCursorOverlay != null) streakCursorOverlay.SetReticleEnabled(on);
        if (dirtCursorOverlay != null) dirtCursorOverlay.SetReticleEnabled(on);
        if (sandCursorOverlay != null) sandCursorOverlay.SetReticleEnabled(on);
        if (faceViewCursorOverlay != null) faceViewCursorOverlay.SetReticleEnabled(on);
        if (referenceOverlayCursorOverlay != null) referenceOverlayCursorOverlay.SetReticleEnabled(on);
    }
}
