/*
 * Settings for automatic seam fixing. An On/Off segmented control writes the decal manager's
 * brush.autoSeamFix and the saved preference. A slider stores a seam-fix size preference, clamped
 * to 0..128. The saved on/off state is applied before the controls are built; the size is only
 * saved and labelled here, not pushed to the brush.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class SeamFixSettingsPanel : MonoBehaviour
{
    public DecalManager decalManager;
    public UIThemeController theme;

    private bool autoOn = true;
    private SegmentedControl seg;
    private SliderInt sizeSlider;
    private Label sizeValue;

    public void Initialize(UIDocument doc, DecalManager manager)
    {
        decalManager = manager;

        VisualElement root = doc.rootVisualElement;
        if (theme == null) { theme = FindObjectOfType<UIThemeController>(true); }
        autoOn = UserPreferences.GetAutoSeamFix(true);
        // Applied before the UI lookups, so the brush gets the saved state even if the controls
        // are missing.
        Apply(autoOn);

        VisualElement host = root.Q("seamfix-seg");
        if (host != null)
        {
            seg = new SegmentedControl(theme);
            // Any value other than "on" turns the fix off.
            seg.onChange = v => Set(v == "on");
            host.Add(seg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "on",  label = "On" },
                new SegmentedControl.Option { value = "off", label = "Off" }
            }, autoOn ? "on" : "off"));
        }

        sizeSlider = root.Q<SliderInt>("seamfix-size-slider");
        sizeValue = root.Q<Label>("seamfix-size-value");
        if (sizeSlider != null)
        {
            int saved = UserPreferences.GetSeamFixSize();
            // Restored without notify, so loading the value does not re-save it.
            sizeSlider.SetValueWithoutNotify(saved);
            RefreshSizeLabel(saved);
            sizeSlider.RegisterValueChangedCallback(evt =>
            {
                // Clamped before saving, so a slider set outside 0..128 cannot store such a size.
                int v = Mathf.Clamp(evt.newValue, 0, 128);
                UserPreferences.SaveSeamFixSize(v);
                RefreshSizeLabel(v);
            });
        }
    }

    private void RefreshSizeLabel(int size)
    {
        // Zero or less is labelled "Fast"; for example, 16 reads "16 px".
        if (sizeValue != null) { sizeValue.text = size <= 0 ? "Fast" : size.ToString() + " px"; }
    }

    private void Set(bool on)
    {
        autoOn = on;
        UserPreferences.SaveAutoSeamFix(on);
        Apply(on);
    }

    private void Apply(bool on)
    {
        // Does nothing when there is no manager or brush, though the preference is still saved by
        // Set.
        if (decalManager != null && decalManager.brush != null) { decalManager.brush.autoSeamFix = on; }
    }
}
