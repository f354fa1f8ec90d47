// The view settings' rotation style: turntable (the model stays upright) or trackball (free tumbling).

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Built into the layout's "rotation-style-settings" element. The choice is applied to the orbit camera and
/// kept in the preferences, and the saved choice is applied when the panel starts.
/// </summary>
public class RotationStyleSettingsPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public OrbitCamera orbitCamera;
    public UIThemeController theme;

    private SegmentedControl styleSeg;

    public void Initialize(UIDocument doc, OrbitCamera orbit)
    {
        uiDocument = doc;
        orbitCamera = orbit;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        bool trackball = UserPreferences.GetTrackballRotate(orbitCamera != null && orbitCamera.trackballMode);
        if (orbitCamera != null) orbitCamera.SetTrackballMode(trackball);
        if (styleSeg != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement host = uiDocument.rootVisualElement.Q("rotation-style-settings");
        if (host == null) return;

        host.Add(SidebarSliderRow.Heading("ROTATION"));
        styleSeg = new SegmentedControl(theme);
        styleSeg.onChange = v => Apply(v == "trackball");
        host.Add(styleSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "turntable", label = "Turntable",
                tooltip = "Dragging turns the model around its up axis and tilts it; it never rolls over." },
            new SegmentedControl.Option { value = "trackball", label = "Trackball",
                tooltip = "Dragging tumbles the model freely in any direction." }
        }, trackball ? "trackball" : "turntable"));
    }

    private void Apply(bool trackball)
    {
        if (orbitCamera != null) orbitCamera.SetTrackballMode(trackball);
        UserPreferences.SaveTrackballRotate(trackball);
    }
}
