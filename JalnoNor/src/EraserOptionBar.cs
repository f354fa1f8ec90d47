using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Option bar of the eraser: erase with the brush or with a lasso (EraserLassoController).
/// Built in code at the top of the viewport; shown while the eraser is armed. Leaving the
/// eraser turns the lasso off.
/// </summary>
public class EraserOptionBar : MonoBehaviour
{
    public DecalBrushController decalBrush;
    public EraserLassoController lasso;
    public UIThemeController theme;

    VisualElement bar;
    bool lassoMode;

    public void Initialize(UIDocument doc)
    {
        if (bar != null || doc == null || doc.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement host = doc.rootVisualElement.Q("viewport-overlay") ?? doc.rootVisualElement;

        bar = new VisualElement { name = "eraser-option-bar" };
        bar.AddToClassList("tool-option-bar");
        bar.style.position = Position.Absolute;
        bar.style.top = 8;
        bar.style.alignSelf = Align.Center;
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.alignItems = Align.Center;

        var mode = new SegmentedControl(theme);
        mode.onChange = v => SetLasso(v == "lasso");
        bar.Add(mode.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "brush", label = "Brush", tooltip = "Erase with the brush." },
            new SegmentedControl.Option { value = "lasso", label = "Lasso", tooltip = "Draw a loop; everything inside it on the active layer is erased." },
        }, "brush"));
        bar.style.display = DisplayStyle.None;
        host.Add(bar);
    }

    void SetLasso(bool on)
    {
        lassoMode = on;
        if (lasso == null) lasso = FindObjectOfType<EraserLassoController>(true);
        if (lasso != null) lasso.SetActive(on);
    }

    void Update()
    {
        if (bar == null) return;
        if (decalBrush == null) decalBrush = FindObjectOfType<DecalBrushController>(true);
        bool armed = decalBrush != null && decalBrush.brushActive && decalBrush.eraseMode;
        bar.style.display = armed ? DisplayStyle.Flex : DisplayStyle.None;
        if (!armed && lassoMode && lasso != null && lasso.active) lasso.SetActive(false);
        else if (armed && lassoMode && lasso != null && !lasso.active) lasso.SetActive(true);
    }
}
