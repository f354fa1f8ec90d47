using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings for the Steep filter (BrushAngleCutoff): on/off and the largest angle, in degrees,
/// between the surface under the brush and the rest of the dab that still takes paint.
/// </summary>
public class BrushAngleSettingsPanel : MonoBehaviour
{
    public BrushAngleCutoff cutoff;

    private Toggle toggle;
    private Slider angleSlider;

    public void Initialize(UIDocument doc, BrushAngleCutoff angleCutoff)
    {
        cutoff = angleCutoff;
        bool on = UserPreferences.GetBrushAngleEnabled(cutoff != null && cutoff.cutoffEnabled);
        float degrees = UserPreferences.GetBrushAngleDegrees(cutoff != null ? cutoff.maxAngleDegrees : 30f);
        if (cutoff != null)
        {
            cutoff.SetEnabled(on);
            cutoff.SetAngle(degrees);
        }
        toggle = AddToggle(doc, "brush-angle-toggle", "Skip steep surfaces",
            "The brush leaves out surface turned away from where you paint by more than the angle below.", on, SetEnabled);
        if (toggle == null || toggle.parent == null) return;
        angleSlider = new Slider("Max angle", 5f, 180f);
        angleSlider.name = "brush-angle-slider";
        angleSlider.SetValueWithoutNotify(cutoff != null ? cutoff.maxAngleDegrees : degrees);
        angleSlider.RegisterValueChangedCallback(evt => SetAngle(evt.newValue));
        toggle.parent.Add(angleSlider);
    }

    public void SetEnabled(bool on)
    {
        if (cutoff != null) cutoff.SetEnabled(on);
        UserPreferences.SaveBrushAngleEnabled(on);
        if (toggle != null) toggle.SetValueWithoutNotify(on);
    }

    public void SetAngle(float degrees)
    {
        if (cutoff != null) cutoff.SetAngle(degrees);
        float v = cutoff != null ? cutoff.maxAngleDegrees : degrees;
        UserPreferences.SaveBrushAngleDegrees(v);
        if (angleSlider != null) angleSlider.SetValueWithoutNotify(v);
    }

    /// <summary>A toggle bound by name, or added to the settings section when the layout has none.</summary>
    static Toggle AddToggle(UIDocument doc, string name, string label, string tip, bool value, System.Action<bool> changed)
    {
        if (doc == null || doc.rootVisualElement == null) return null;
        VisualElement root = doc.rootVisualElement;
        Toggle t = root.Q<Toggle>(name);
        if (t == null)
        {
            VisualElement host = root.Q("section-settings") ?? root.Q("settings-content");
            CollapsibleSection section = host as CollapsibleSection;
            if (section != null) host = section.Content;
            if (host == null) return null;
            t = new Toggle(label);
            t.name = name;
            t.tooltip = tip;
            host.Add(t);
        }
        t.SetValueWithoutNotify(value);
        t.RegisterValueChangedCallback(evt => changed(evt.newValue));
        return t;
    }
}
