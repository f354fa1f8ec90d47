// The settings' Visual Details section: the camera's projection.

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Built into the "section-visual-details" content. Switches the orbit camera between
/// perspective and orthographic projection.
/// </summary>
public class VisualDetailsSettingsPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public OrbitCamera orbitCamera;
    public UIThemeController theme;

    private SegmentedControl projectionSeg;

    public void Initialize(UIDocument doc, OrbitCamera orbit)
    {
        // The references are stored before the guard, so a repeat call with a new camera changes
        // which camera the existing switch drives.
        uiDocument = doc;
        orbitCamera = orbit;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // Builds only once; later calls stop here after updating the references.
        if (projectionSeg != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement section = uiDocument.rootVisualElement.Q("section-visual-details");
        if (section == null) return;
        // Content is found by the collapsible-content class, falling back to the section itself.
        VisualElement host = section.Q(className: "collapsible-content") ?? section;

        // With no camera the switch starts on Perspective.
        bool ortho = orbitCamera != null && orbitCamera.orthographic;
        host.Add(SidebarSliderRow.Heading("PROJECTION"));
        projectionSeg = new SegmentedControl(theme);
        // Any value but "ortho" selects perspective, and nothing happens without a camera. The
        // selection is set only when building; nothing here updates it if the projection changes
        // elsewhere.
        projectionSeg.onChange = v => { if (orbitCamera != null) orbitCamera.SetProjection(v == "ortho"); };
        host.Add(projectionSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "persp", label = "Perspective",
                tooltip = "Distant parts look smaller, as in a photo." },
            new SegmentedControl.Option { value = "ortho", label = "Orthographic",
                tooltip = "No perspective: sizes stay the same at any depth." }
        }, ortho ? "ortho" : "persp"));
    }
}
