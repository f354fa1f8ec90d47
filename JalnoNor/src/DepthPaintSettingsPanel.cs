/*
 * Loads the Depth Lock switch and tolerance from saved preferences, falling back to the backend's
 * current values, snaps the tolerance and pushes both to the backend before binding the toggle,
 * slider and value label. Later toggle and slider changes go through SetEnabled and SetRadii,
 * which update the backend, save the preference, sync the control without re-firing it, and
 * refresh the dimming and label text.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Depth Lock controls: an enable toggle and a tolerance slider. Values are read from and
/// saved to UserPreferences and pushed to the StrokeDepthLock backend.
/// </summary>
public class DepthPaintSettingsPanel : MonoBehaviour
{
    public StrokeDepthLock depthLock;
    public UIThemeController theme;

    /// <summary>
    /// Snapped tolerance last applied; the value label is built from it.
    /// </summary>
    private float radii = 1f;
    public float snapRadii = 0.1f;
    private Toggle enableToggle;
    private Slider rangeSlider;
    private Label rangeValue;

    public void Initialize(UIDocument doc, StrokeDepthLock backend)
    {
        // A null backend keeps any depthLock already assigned.
        if (backend != null) depthLock = backend;
        if (doc == null || doc.rootVisualElement == null) return;

        var root = doc.rootVisualElement;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);

        bool on = UserPreferences.GetDepthPaintEnabled(depthLock != null && depthLock.featureEnabled);

        // Without a backend the stored value defaults to 1 before snapping.
        radii = Snap(UserPreferences.GetDepthPaintRadii(depthLock != null ? depthLock.toleranceRadii : 1f));

        if (depthLock != null)
        {
            depthLock.SetToleranceRadii(radii);
            depthLock.SetEnabled(on);
        }

        enableToggle = root.Q<Toggle>("depth-paint-enable");
        if (enableToggle != null)
        {
            // Set without notify so restoring the saved value does not call SetEnabled and save it
            // again.
            enableToggle.SetValueWithoutNotify(on);
            enableToggle.RegisterValueChangedCallback(evt => SetEnabled(evt.newValue));
            CheckboxToggle.Attach(enableToggle, theme);
            enableToggle.RegisterValueChangedCallback(evt => ApplyLabelTone());
            ApplyLabelTone();
        }

        rangeSlider = root.Q<Slider>("depth-paint-slider");
        rangeValue = root.Q<Label>("depth-paint-value");
        if (rangeSlider != null)
        {
            rangeSlider.SetValueWithoutNotify(radii);
            rangeSlider.RegisterValueChangedCallback(evt => SetRadii(evt.newValue));
        }

        ApplyEnabledLook(on);
        RefreshLabel();
    }

    public void SetEnabled(bool on)
    {
        if (depthLock != null)
            depthLock.SetEnabled(on);

        UserPreferences.SaveDepthPaintEnabled(on);

        // The toggle is written only when it differs and without notify, so a call from its own
        // callback does not recurse.
        if (enableToggle != null && enableToggle.value != on)
        {
            enableToggle.SetValueWithoutNotify(on);
            CheckboxToggle.Refresh(enableToggle, theme);
            ApplyLabelTone();
        }

        ApplyEnabledLook(on);
    }

    // While the toggle is off, the label is given a fixed light colour directly on its style.
    private void ApplyLabelTone()
    {
        // Only the off state is styled; switching on leaves the colour already set.
        if (enableToggle == null || enableToggle.value) return;

        var label = enableToggle.Q<Label>(null, "unity-toggle__label");
        if (label == null) return;

        label.style.color = new Color(0.9019608f, 0.9137255f, 0.9372549f, 1f);
    }

    public void SetRadii(float value)
    {
        float snapped = Snap(value);

        // Written without notify so the slider does not call SetRadii again.
        if (rangeSlider != null && !Mathf.Approximately(rangeSlider.value, snapped))
            rangeSlider.SetValueWithoutNotify(snapped);

        radii = snapped;

        if (depthLock != null)
            depthLock.SetToleranceRadii(snapped);

        UserPreferences.SaveDepthPaintRadii(snapped);
        RefreshLabel();
    }

    private void ApplyEnabledLook(bool on)
    {
        // Disabled controls are only dimmed; they still accept input.
        float opacity = on ? 1f : 0.4f;

        if (rangeSlider != null) rangeSlider.style.opacity = opacity;
        if (rangeValue != null) rangeValue.style.opacity = opacity;
    }

    float Snap(float value)
    {
        // With step 0.1, 2.37 becomes 2.4, 0.02 rounds to 0 and clamps to 0.1, and 12 clamps to 8.
        float step = Mathf.Max(0.01f, snapRadii);
        return Mathf.Clamp(Mathf.Round(value / step) * step, 0.1f, 8f);
    }

    void RefreshLabel()
    {
        if (rangeValue != null)
            rangeValue.text = radii.ToString("0.0") + " x size";
    }
}
