/*
 * Holds the shared palette, spacing constants and factory helpers used to build the head-jar
 * panels. Each helper creates a new element, gives it class names, inline styles or a theme hook,
 * wires an optional callback and returns it without adding it anywhere, so callers decide where it
 * goes. Colours are fixed RGBA values: Text, TextMid and TextDim are label greys of falling
 * brightness, and LineStrong is used for borders. The indent and prose margin constants keep
 * section labels, indented rows and prose lined up across panels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public static class HeadJarWidgets
{
    public static readonly Color Text = new Color(0.9019608f, 0.9137255f, 0.9372549f, 1f);
    public static readonly Color TextMid = new Color(0.7607843f, 0.78039217f, 0.8156863f, 1f);
    public static readonly Color TextDim = new Color(0.5411765f, 0.5686275f, 0.627451f, 1f);
    public static readonly Color WarnAmber = new Color(1.00f, 0.78f, 0.35f, 1f);
    public static readonly Color Panel2 = new Color(0.08627451f, 0.101960786f, 0.12941177f, 1f);
    public static readonly Color LineStrong = new Color(0.14901961f, 0.16862746f, 0.20392157f, 1f);

    /// <summary>
    /// SectionLabel and Indent both use this value, so section headings line up with indented
    /// control rows.
    /// </summary>
    public const float ControlIndent = 12f;
    public const float ProseLeft = 16f;
    public const float ProseRight = 20f;

    public static Button RowButton(string text, string tooltip, Action onClick, UIThemeController theme)
    {
        // The wrapper lets callers pass a null onClick.
        Button b = new Button(() => { if (onClick != null) onClick(); });
        b.text = text;
        b.tooltip = tooltip;
        b.AddToClassList("mesh-btn-row");
        AccentHoverButton.Attach(b, theme);
        return b;
    }

    /// <summary>
    /// Unlike RowButton, it takes no theme and attaches no hover handler.
    /// </summary>
    public static Button GreenButton(string text, string tooltip, Action onClick)
    {
        Button b = new Button(() => { if (onClick != null) onClick(); });
        b.text = text;
        b.tooltip = tooltip;
        b.AddToClassList("mesh-btn-row");
        b.AddToClassList("mesh-btn-green");
        return b;
    }

    public static DarkDropdown Dropdown(List<string> choices, int index, string tooltip, UIThemeController theme, Action<int> onPicked)
    {
        DarkDropdown dd = new DarkDropdown();
        dd.theme = theme;
        dd.SetChoices(choices);
        dd.SetIndex(index);
        dd.tooltip = tooltip;
        // The handler is added only when one is given; it gets the picked index unchanged.
        if (onPicked != null) dd.onIndexChanged += (int i) => onPicked(i);
        return dd;
    }

    public static TextField NumberField(string tooltip)
    {
        TextField f = new TextField { tooltip = tooltip };
        ToolbarNumberField.Apply(f);
        return f;
    }

    public static Toggle Checkbox(string label, string tooltip, bool value, UIThemeController theme, Action<bool> onChanged)
    {
        Toggle t = new Toggle(label);
        t.tooltip = tooltip;
        // Setting the value without notify, before any callback exists, means the starting value
        // never calls onChanged.
        t.SetValueWithoutNotify(value);
        CheckboxToggle.Attach(t, theme);
        if (onChanged != null) t.RegisterValueChangedCallback(delegate (ChangeEvent<bool> e) { onChanged(e.newValue); });
        return t;
    }

    public static void SetCheckbox(Toggle t, bool value, UIThemeController theme)
    {
        if (t == null) return;
        // The value is set without notify so programmatic syncing does not call onChanged, and
        // CheckboxToggle.Refresh is then called with the theme.
        t.SetValueWithoutNotify(value);
        CheckboxToggle.Refresh(t, theme);
    }

    public static Label SectionLabel(string text)
    {
        Label l = new Label(text);
        l.AddToClassList("mesh-section-label");
        l.style.marginLeft = ControlIndent;
        l.style.marginTop = 8f;
        // Labels ignore picking so pointer events go to whatever lies beneath them.
        l.pickingMode = PickingMode.Ignore;
        return l;
    }

    public static Label FieldLabel(string text)
    {
        Label l = new Label(text);
        l.AddToClassList("slider-label");
        l.pickingMode = PickingMode.Ignore;
        return l;
    }

    public static Label Prose(string text, Color color)
    {
        // WhiteSpace.Normal lets long text wrap inside the ProseLeft and ProseRight margins.
        return new Label(text)
        {
            style =
            {
                fontSize = 11f,
                color = color,
                whiteSpace = WhiteSpace.Normal,
                marginLeft = ProseLeft,
                marginRight = ProseRight
            },
            pickingMode = PickingMode.Ignore
        };
    }

    public static VisualElement Row()
    {
        // Children are laid out left to right and centred vertically.
        return new VisualElement
        {
            style =
            {
                flexDirection = FlexDirection.Row,
                alignItems = Align.Center
            }
        };
    }

    public static void Indent(VisualElement e)
    {
        // A null element is ignored.
        if (e == null) return;
        e.style.marginLeft = ControlIndent;
        e.style.marginRight = ControlIndent;
        e.style.marginTop = 2f;
    }
}
