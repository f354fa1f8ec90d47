/*
 * Checks that the spray panel's Flow and Size sliders sit inside section-spray-settings of the
 * PaintTool layout, and that setting them changes SpraySettings directly.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class SpraySettingsTests
{
    [Fact]
    public void TheSpraySlidersSitInTheirSectionAndSetTheSpray()
    {
        var go = new GameObject("spray settings test");
        var doc = go.AddComponent<UIDocument>();
        // The layout is assigned before the panel initialises, so the section and sliders exist
        // when it looks for them.
        doc.visualTreeAsset = Resources.Load<VisualTreeAsset>("PaintTool");
        var settings = go.AddComponent<SpraySettings>();
        go.AddComponent<SpraySettingsPanel>().Initialize(doc, null, settings);

        VisualElement section = doc.rootVisualElement.Q("section-spray-settings");
        Slider flow = section.Query<Slider>().ToList().Find(s => s.label == "Flow");
        Slider size = section.Query<Slider>().ToList().Find(s => s.label == "Size");
        // The values must come back unchanged: Flow through FlowPerSecond and Size through
        // RadiusPixels.
        flow.value = 777f;
        size.value = 55f;

        Assert.Equal(777f, settings.FlowPerSecond());
        Assert.Equal(55f, settings.RadiusPixels());
        Object.DestroyImmediate(go);
    }
}
