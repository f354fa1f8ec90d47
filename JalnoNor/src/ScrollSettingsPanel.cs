/*
 * Settings for the mouse wheel. A Zoom/Brush segmented control sets orbitCamera.plainScrollZooms,
 * and a slider sets the camera's wheel speed multiplier. Initialize restores both from
 * UserPreferences and pushes them into the camera before looking up any UI. Later changes each
 * save the preference and reapply it to the camera.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class ScrollSettingsPanel : MonoBehaviour
{
    public OrbitCamera orbitCamera;
    public BrushSettingsPanel brushSettingsPanel;
    public UIThemeController theme;

    private SegmentedControl seg;
    private Slider speedSlider;
    private Label speedValue;

    // plainZoom decides whether plain scroll zooms the camera ("zoom", the default) or steps
    // the brush ("brush").
    public float defaultWheelSpeed = 3f;
    private bool plainZoom = true;
    private float wheelSpeed = 3f;

    public void Initialize(UIDocument doc, OrbitCamera cam)
    {
        orbitCamera = cam;

        VisualElement root = doc.rootVisualElement;
        if (theme == null) { theme = FindObjectOfType<UIThemeController>(true); }
        plainZoom = UserPreferences.GetPlainScrollZooms(true);
        // Applied before the UI lookups, so the camera gets the saved setting even if the controls
        // are missing.
        Apply(plainZoom);

        // Restore the saved speed; with no saved value fall back to defaultWheelSpeed.
        wheelSpeed = UserPreferences.GetWheelSpeed(defaultWheelSpeed);
        ApplyWheelSpeed(wheelSpeed);
        speedSlider = root.Q<Slider>("scroll-speed-slider");
        speedValue = root.Q<Label>("scroll-speed-value");
        if (speedSlider != null)
        {
            // SetValueWithoutNotify keeps restoring the value from firing the callback and saving
            // it straight back.
            speedSlider.SetValueWithoutNotify(wheelSpeed);
            speedSlider.RegisterValueChangedCallback(evt => SetWheelSpeed(evt.newValue));
        }
        UpdateSpeedLabel();

        VisualElement host = root.Q("scroll-seg");
        // Returning here still leaves the speed slider wired, since it was set up above.
        if (host == null) { return; }

        seg = new SegmentedControl(theme);
        // Any value other than "zoom" is treated as Brush.
        seg.onChange = v => Set(v == "zoom");
        host.Add(seg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "zoom",  label = "Zoom" },
            new SegmentedControl.Option { value = "brush", label = "Brush" }
        }, plainZoom ? "zoom" : "brush"));
    }

    private void Set(bool zoom)
    {
        plainZoom = zoom;
        UserPreferences.SavePlainScrollZooms(zoom);
        Apply(zoom);
    }

    private void Apply(bool zoom)
    {
        if (orbitCamera != null) { orbitCamera.plainScrollZooms = zoom; }
    }

    public void SetWheelSpeed(float v)
    {
        // Floored at 0.05, so the multiplier can never reach zero or go negative, whatever the
        // slider sends.
        wheelSpeed = Mathf.Max(0.05f, v);
        UserPreferences.SaveWheelSpeed(wheelSpeed);
        ApplyWheelSpeed(wheelSpeed);
        UpdateSpeedLabel();
    }

    private void ApplyWheelSpeed(float v)
    {
        if (orbitCamera != null) { orbitCamera.wheelSpeedMultiplier = v; }
    }

    private void UpdateSpeedLabel()
    {
        // Shown with one decimal, so 3 reads "3.0x".
        if (speedValue != null) { speedValue.text = wheelSpeed.ToString("0.0") + "x"; }
    }
}
