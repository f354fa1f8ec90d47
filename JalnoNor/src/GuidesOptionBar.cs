/*
 * Builds the Guides option bar once, as an absolutely placed row near the top of the viewport
 * overlay. It holds a direction switch and two buttons that act through the controller. Initialize
 * always rebinds the tool but builds the bar only on its first successful call; SetShown only
 * toggles display.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Option bar of the Guides tool: which way a new guide runs, show or hide them, and remove all.
/// Built in code at the top of the viewport; shown while the tool is active.
/// </summary>
public class GuidesOptionBar : MonoBehaviour
{
    public GuidesController tool;
    public UIThemeController theme;

    VisualElement bar;
    SegmentedControl direction;

    public void Initialize(UIDocument doc, GuidesController controller)
    {
        tool = controller;
        if (bar != null || doc == null || doc.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement host = doc.rootVisualElement.Q("viewport-overlay") ?? doc.rootVisualElement;

        bar = new VisualElement { name = "guides-option-bar" };
        bar.AddToClassList("tool-option-bar");
        bar.style.position = Position.Absolute;
        bar.style.top = 8;
        bar.style.alignSelf = Align.Center;
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.alignItems = Align.Center;

        direction = new SegmentedControl(theme);
        // Only the value "h" means horizontal; any other value sets vertical.
        direction.onChange = v => { if (tool != null) tool.newHorizontal = v == "h"; };
        bar.Add(direction.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "h", label = "Horizontal", tooltip = "New guides run across the view." },
            new SegmentedControl.Option { value = "v", label = "Vertical", tooltip = "New guides run up and down the view." },
        }, tool == null || tool.newHorizontal ? "h" : "v"));

        Button show = new Button(() =>
        {
            GuidesStore s = tool != null ? tool.store : null;
            // Flips the store's visibility regardless of whether the tool is active.
            if (s != null) s.SetVisible(!s.visible);
        }) { text = "Show / Hide", tooltip = "Show or hide the guides." };
        show.AddToClassList("valign-toggle");
        show.style.marginLeft = 6;
        bar.Add(show);

        Button clear = new Button(() => { if (tool != null) tool.ClearAll(); }) { text = "Clear", tooltip = "Remove every guide." };
        clear.AddToClassList("valign-toggle");
        clear.style.marginLeft = 6;
        bar.Add(clear);

        // Stays hidden until SetShown(true).
        bar.style.display = DisplayStyle.None;
        host.Add(bar);
    }

    public void SetShown(bool on)
    {
        if (bar != null) bar.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
