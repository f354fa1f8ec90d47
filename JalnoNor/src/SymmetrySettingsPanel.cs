// The symmetry settings in the sidebar: on/off, the mirror axis, and whether mirrored strokes paint hidden sides.

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Built into the layout's "symmetry-settings" element. Every control writes the SymmetrySettings, and the
/// panel follows changes made elsewhere (the toolbar button) through its OnChanged event.
/// </summary>
public class SymmetrySettingsPanel : MonoBehaviour
{
    /// <summary>
    /// Initialize overwrites this field with the document it is given, so a value set beforehand is
    /// replaced on every call.
    /// </summary>
    public UIDocument uiDocument;
    public SymmetrySettings symmetry;
    public UIThemeController theme;

    /// <summary>
    /// onToggle also works as the built flag: while it is null, Initialize still has to create the
    /// controls.
    /// </summary>
    private Toggle onToggle;
    private Toggle hiddenToggle;
    private SegmentedControl axisSeg;

    public void Initialize(UIDocument doc, SymmetrySettings settings)
    {
        uiDocument = doc;
        // The Refresh handler moves from the old settings object to the new one. A repeated
        // Initialize then never leaves Refresh subscribed twice or still listening to a replaced
        // object.
        if (symmetry != null) symmetry.OnChanged -= Refresh;
        symmetry = settings;
        if (symmetry != null) symmetry.OnChanged += Refresh;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // Once the controls exist, a later call only rebinds the settings and stops here. The host
        // element therefore never receives a second set of rows.
        if (uiDocument == null || uiDocument.rootVisualElement == null || onToggle != null) return;
        VisualElement host = uiDocument.rootVisualElement.Q("symmetry-settings");
        if (host == null) return;

        host.Add(SidebarSliderRow.Heading("SYMMETRY"));
        onToggle = new Toggle("Mirror Strokes");
        onToggle.tooltip = "Paint every stroke on both sides of the mirror plane.";
        CheckboxToggle.Attach(onToggle, theme);
        // Turning mirroring on or off keeps the current axis. The axis control below keeps the
        // current on state, so each control changes only its own part.
        onToggle.RegisterValueChangedCallback(e => { if (symmetry != null) symmetry.SetEnabledAxis(e.newValue, symmetry.axis); });
        host.Add(onToggle);

        axisSeg = new SegmentedControl(theme);
        axisSeg.onChange = v =>
        {
            if (symmetry == null) return;
            // Any value other than "y" or "z" falls back to the X axis.
            SymmetrySettings.Axis a = v == "y" ? SymmetrySettings.Axis.Y : v == "z" ? SymmetrySettings.Axis.Z : SymmetrySettings.Axis.X;
            symmetry.SetEnabledAxis(symmetry.enabled, a);
        };
        host.Add(axisSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "x", label = "X", tooltip = "Mirror left and right." },
            new SegmentedControl.Option { value = "y", label = "Y", tooltip = "Mirror top and bottom." },
            new SegmentedControl.Option { value = "z", label = "Z", tooltip = "Mirror front and back." }
        }, "x"));

        hiddenToggle = new Toggle("Paint Hidden Side");
        hiddenToggle.tooltip = "The mirrored stroke also lands where the camera cannot see.";
        CheckboxToggle.Attach(hiddenToggle, theme);
        hiddenToggle.RegisterValueChangedCallback(e => { if (symmetry != null) symmetry.paintsHidden = e.newValue; });
        host.Add(hiddenToggle);
        // Copies the bound settings into the freshly built controls so they do not keep their
        // default values.
        Refresh();
    }

    private void Refresh()
    {
        // Does nothing until the controls are built or while no settings object is bound.
        if (symmetry == null || onToggle == null) return;
        // SetValueWithoutNotify skips the value-changed callbacks. Without it, showing the stored
        // state would call SetEnabledAxis or paintsHidden straight back into the settings.
        onToggle.SetValueWithoutNotify(symmetry.enabled);
        CheckboxToggle.Refresh(onToggle, theme);
        hiddenToggle.SetValueWithoutNotify(symmetry.paintsHidden);
        CheckboxToggle.Refresh(hiddenToggle, theme);
        // Maps the axis back to the option values used when the control was built. Anything other
        // than Y or Z shows as "x".
        axisSeg.SetValue(symmetry.axis == SymmetrySettings.Axis.Y ? "y" : symmetry.axis == SymmetrySettings.Axis.Z ? "z" : "x");
    }

    private void OnDestroy()
    {
        // Unsubscribes so a later OnChanged no longer calls Refresh on this destroyed panel.
        if (symmetry != null) symmetry.OnChanged -= Refresh;
    }
}
