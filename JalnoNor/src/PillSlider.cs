// A compact pill-shaped slider with a live value readout, tinted with the theme accent.

using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A horizontal Slider in a rounded pill with the current value at its right. User changes go to
/// onChanged; SetValueWithoutNotify moves it quietly. ApplyAccent re-tints it after a theme change.
/// </summary>
public class PillSlider
{
    /// <summary>
    /// This is invoked only for user changes, not for the start value set in Build or for
    /// SetValueWithoutNotify.
    /// </summary>
    public Action<float> onChanged;

    /// <summary>
    /// The theme may be absent. The UnityEngine.Object casts below use Unity's null test, so a
    /// destroyed controller also counts as missing.
    /// </summary>
    private readonly UIThemeController theme;
    private VisualElement root;
    private Slider slider;
    private Label valueLabel;

    public PillSlider(UIThemeController theme)
    {
        this.theme = theme;
    }

    /// <summary>
    /// This must run before SetValueWithoutNotify or ApplyAccent, which do nothing until root and
    /// slider exist.
    /// </summary>
    public VisualElement Build(float min, float max, float start)
    {
        root = new VisualElement();
        root.AddToClassList("pill-slider");
        root.style.flexDirection = FlexDirection.Row;
        root.style.alignItems = Align.Center;
        root.style.flexShrink = 0;
        root.style.height = 22f;
        root.style.paddingLeft = 8f;
        root.style.paddingRight = 8f;
        // A radius of 11 is half the 22 height, which gives the pill its fully rounded ends.
        root.style.borderTopLeftRadius = 11f;
        root.style.borderTopRightRadius = 11f;
        root.style.borderBottomLeftRadius = 11f;
        root.style.borderBottomRightRadius = 11f;
        root.style.borderTopWidth = 1f;
        root.style.borderRightWidth = 1f;
        root.style.borderBottomWidth = 1f;
        root.style.borderLeftWidth = 1f;

        slider = new Slider(min, max);
        slider.style.width = 110f;
        slider.style.marginTop = 0f;
        slider.style.marginBottom = 0f;
        // The start value is clamped to the range; for example, Build(0, 1, 1.5f) starts at 1 and
        // shows "1.00".
        slider.SetValueWithoutNotify(Mathf.Clamp(start, min, max));
        slider.RegisterValueChangedCallback(evt =>
        {
            ShowValue(evt.newValue);
            onChanged?.Invoke(evt.newValue);
        });
        root.Add(slider);

        valueLabel = new Label();
        valueLabel.style.minWidth = 34f;
        valueLabel.style.marginLeft = 6f;
        valueLabel.style.unityTextAlign = TextAnchor.MiddleRight;
        // The readout ignores the pointer, so it never takes clicks meant for the slider.
        valueLabel.pickingMode = PickingMode.Ignore;
        root.Add(valueLabel);

        ShowValue(slider.value);
        ApplyAccent();
        return root;
    }

    public void SetValueWithoutNotify(float value)
    {
        if (slider == null) return;
        // Out-of-range values are clamped to the slider's own limits before the readout updates.
        slider.SetValueWithoutNotify(Mathf.Clamp(value, slider.lowValue, slider.highValue));
        ShowValue(slider.value);
    }

    public void ApplyAccent()
    {
        if (root == null) return;
        // Without a theme, this fixed accent is used and the four borders are coloured directly.
        Color accent = (UnityEngine.Object)theme != null ? theme.GetAccent() : new Color(1f, 0.55f, 0.15f, 1f);
        if ((UnityEngine.Object)theme != null) theme.SetBorderColor(root, accent);
        else
        {
            root.style.borderTopColor = accent;
            root.style.borderRightColor = accent;
            root.style.borderBottomColor = accent;
            root.style.borderLeftColor = accent;
        }
        valueLabel.style.color = accent;
    }

    private void ShowValue(float value)
    {
        // The readout has two decimals; for example, 0.456 shows as "0.46".
        if (valueLabel != null) valueLabel.text = value.ToString("0.00");
    }
}
