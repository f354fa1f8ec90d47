/*
 * Binds the threshold slider to OrientationGizmoPanel.clickThresholdPixels, loading the saved
 * value once in Initialize and saving again on every change.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Drives the gizmo's click/drag-threshold slider: applies the value to the gizmo
/// panel, shows it in pixels and saves it to the user preferences.</summary>
public class GizmoSettingsPanel : MonoBehaviour
{
    public OrientationGizmoPanel gizmoPanel;

    Slider thresholdSlider;
    Label thresholdValue;

    public void Initialize(UIDocument doc, OrientationGizmoPanel panel)
    {
        gizmoPanel = panel;
        VisualElement root = doc.rootVisualElement;

        thresholdSlider = root.Q<Slider>("gizmo-threshold-slider");
        thresholdValue = root.Q<Label>("gizmo-threshold-value");
        if (thresholdSlider != null)
        {
            thresholdSlider.RegisterValueChangedCallback(evt => Apply(evt.newValue));
            // The slider's current value is the fallback for the lookup; setting it without notify
            // and then calling Apply once avoids a second Apply from the callback.
            float loaded = UserPreferences.GetClickDragThreshold(thresholdSlider.value);
            thresholdSlider.SetValueWithoutNotify(loaded);
            Apply(loaded);
        }
    }

    void Apply(float px)
    {
        // Negative values clamp to 0 before they are applied, shown and saved.
        if (px < 0f)
        {
            px = 0f;
        }
        if (gizmoPanel != null)
        {
            gizmoPanel.clickThresholdPixels = px;
        }
        if (thresholdValue != null)
        {
            thresholdValue.text = Mathf.RoundToInt(px) + " px";
        }
        UserPreferences.SaveClickDragThreshold(px);
    }
}
