using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Option bar of the eyedropper: pick the single texel under the pointer, or the average over
/// a disc the size of the brush (EyedropperController.SetAverageMode, which remembers it).
/// Built in code at the top of the viewport; shown while the eyedropper is armed.
/// </summary>
public class EyedropperModeBar : MonoBehaviour
{
    public EyedropperController eyedropper;
    public UIThemeController theme;

    VisualElement bar;

    public void Initialize(UIDocument doc)
    {
        if (bar != null || doc == null || doc.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (eyedropper == null) eyedropper = FindObjectOfType<EyedropperController>(true);
        VisualElement host = doc.rootVisualElement.Q("viewport-overlay") ?? doc.rootVisualElement;

        bar = new VisualElement { name = "eyedropper-mode-bar" };
        bar.AddToClassList("tool-option-bar");
        bar.style.position = Position.Absolute;
        bar.style.top = 8;
        bar.style.alignSelf = Align.Center;
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.alignItems = Align.Center;

        var mode = new SegmentedControl(theme);
        mode.onChange = v => { if (eyedropper != null) eyedropper.SetAverageMode(v == "average"); };
        bar.Add(mode.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "point", label = "Point", tooltip = "Pick the colour of the single spot under the pointer." },
            new SegmentedControl.Option { value = "average", label = "Average", tooltip = "Pick the average colour over a disc the size of the brush." },
        }, eyedropper != null && eyedropper.averageMode ? "average" : "point"));
        bar.style.display = DisplayStyle.None;
        host.Add(bar);
    }

    void Update()
    {
        if (bar == null) return;
        bool armed = eyedropper != null && eyedropper.toolsPanel != null && eyedropper.toolsPanel.EyedropperActive;
        bar.style.display = armed ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
