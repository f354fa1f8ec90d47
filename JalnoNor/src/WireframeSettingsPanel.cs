using UnityEngine;
using UnityEngine.UIElements;

// On or off, applied the moment it changes. The colour lives in its own window now;
// this panel is just the switch.
public class WireframeSettingsPanel : MonoBehaviour
{
    public WireframeOverlay overlay;
    public UIThemeController theme;
    private SegmentedControl seg;
    private bool wireOn;

    public void Initialize(UIDocument doc, WireframeOverlay wireframeOverlay)
    {
        overlay = wireframeOverlay;
        VisualElement root = doc.rootVisualElement;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // Always open with the wireframe OFF; the user opts in. Set it off now, BEFORE
        // the control is built, so the control starts out agreeing with it.
        wireOn = false;
        // The overlay is asked to turn off on every Initialize, whatever state it was left in.
        Apply(wireOn);

        VisualElement segSlot = root.Q<VisualElement>("wireframe-seg");
        // Without the slot no control is built and no overlay event is subscribed, so OnDestroy's
        // removal does nothing.
        if (segSlot == null) return;
        seg = new SegmentedControl(theme);
        seg.onChange = v => Set(v == "on");
        segSlot.Add(seg.Build(new System.Collections.Generic.List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "on",  label = "On" },
            new SegmentedControl.Option { value = "off", label = "Off" }
        }, wireOn ? "on" : "off"));

        // Subscribed only after the control exists; the handler also checks seg in case the
        // overlay fires early.
        if (overlay != null) overlay.OnEnabledChanged += OnExternalChange;
    }

    private void OnDestroy()
    {
        if (overlay != null) overlay.OnEnabledChanged -= OnExternalChange;
    }

    // Keep the segment in sync when something else toggles the overlay.
    private void OnExternalChange(bool on)
    {
        wireOn = on;
        // SetValue on the control is taken here not to fire onChange back, so this does not call
        // RequestEnable again.
        if (seg != null) seg.SetValue(on ? "on" : "off");
    }

    private void Set(bool on)
    {
        wireOn = on;
        Apply(on);
    }

    // Ask the overlay to turn on or off.
    private void Apply(bool on)
    {
        if (overlay != null) overlay.RequestEnable(on);
    }
}
