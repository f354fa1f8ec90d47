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
        toggle = SettingsToggle.Bind(doc, "section-brush-angle", "brush-angle-toggle", "Skip steep surfaces",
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
}
