using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

// The Brush Sliders settings section: which side of the viewport the floating brush size and
// opacity sliders sit on (0 = left, 1 = right). The choice persists through UserPreferences.

public class BrushSlidersSidePanel : MonoBehaviour
{
    public StatusBarController statusBar;
    public UIThemeController theme;

    public int side;                       // committed side: 0 left, 1 right

    private SegmentedControl seg;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        side = Mathf.Clamp(UserPreferences.GetBrushSlidersSide(0), 0, 1);

        VisualElement slot = doc.rootVisualElement.Q("brush-sliders-side-seg");
        if (slot == null)
        {
            VisualElement section = doc.rootVisualElement.Q("section-brush-sliders");
            if (section == null) return;
            slot = section.Q(null, "collapsible-content") ?? section;
        }

        var opts = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "0", label = "Left" },
            new SegmentedControl.Option { value = "1", label = "Right" },
        };
        seg = new SegmentedControl(theme);
        seg.onChange = v => SetSide(v == "1" ? 1 : 0);
        slot.Add(seg.Build(opts, side.ToString()));
    }

    public void SetSide(int value)
    {
        value = Mathf.Clamp(value, 0, 1);
        if (value == side) return;
        side = value;
        UserPreferences.SaveBrushSlidersSide(value);
        if (statusBar != null)
            statusBar.SetStatus("Brush sliders now sit on the " + (value == 0 ? "left" : "right") + " of the viewport.");
    }
}
