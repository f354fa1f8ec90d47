using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// =============================================================================
// UVSeamSettingsPanel - the on/off switch for seam visibility.
//
// Sits in the same strip as the Render Mode selector.
// =============================================================================
public class UVSeamSettingsPanel : MonoBehaviour
{
    public UVSeamOverlay overlay;
    public UIThemeController theme;
    private SegmentedControl seg;
    private bool seamsOn;

    public void Initialize(UIDocument doc, UVSeamOverlay seamOverlay)
    {
        overlay = seamOverlay;
        VisualElement root = doc.rootVisualElement;

        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);

        // Seams are OFF by default: the user turns them on when they actually
        // want to engage with the seam layout.
        seamsOn = false;
        Apply(seamsOn);

        // The On/Off control lives in the "uvseams-seg" host, on the same line as
        // Render Mode.
        VisualElement host = root.Q("uvseams-seg");
        if (host == null) return;

        seg = new SegmentedControl(theme);
        // Only the "on" option turns seams on; any other value, including "off", turns them off.
        seg.onChange = v => Set(v == "on");
        host.Add(seg.Build(new List<SegmentedControl.Option> {
            new SegmentedControl.Option { value = "on",  label = "On" },
            new SegmentedControl.Option { value = "off", label = "Off" }
        }, seamsOn ? "on" : "off"));

        // Keeps the control in step when the overlay is toggled elsewhere; the handler does not
        // call Apply, so there is no loop back into SetEnabled.
        if (overlay != null) overlay.OnEnabledChanged += OnExternalChange;
    }

    private void OnDestroy()
    {
        if (overlay != null) overlay.OnEnabledChanged -= OnExternalChange;
    }

    private void OnExternalChange(bool on)
    {
        seamsOn = on;
        if (seg != null) seg.SetValue(on ? "on" : "off");
    }

    private void Set(bool on)
    {
        seamsOn = on;
        Apply(on);
    }

    private void Apply(bool on)
    {
        if (overlay != null) overlay.SetEnabled(on);
    }
}
