using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Check indicators for tool rows, rendered as icons (empty / check 64 px
/// sprites) instead of hand-drawn geometry. Checked items share this helper.
///
/// A UI Toolkit Button built from decorated spans, not a GUI.Button: a GUI
/// panel is merely DRAWN over the UI Toolkit panel in player builds, so
/// its clicks never reach it.
/// </summary>
public static class TickBoxButton
{
    public const string EmptyIconPath = "Icons/Checkbox/CheckboxIcon_Empty_64";
    public const string CheckIconPath = "Icons/Checkbox/CheckboxIcon_Check_64";
    public const float BoxSize = 16f;

    /// <summary>
    /// Off-state tint: soft light gray, legible on the dark UI, clearly
    /// "not engaged" next to the vivid ORANGE accent that means yes.
    /// </summary>
    public static readonly Color OffTint = new Color(0.72f, 0.74f, 0.78f, 1f);

    static Texture2D emptyTex;
    static Texture2D checkTex;

    /// <summary>
    /// Decorates an EXISTING tool-row Button (keeping its clicked handler,
    /// so radio siblings stay correct for free) with a check icon + label.
    /// The returned delegate repaints the icon for a new on/off state.
    /// </summary>
    public static Action<bool> Decorate(Button button, string label,
        UIThemeController theme)
    {
        // A null button yields a no-op repaint delegate, so callers can call it without checking.
        if (button == null) return on => { };
        button.text = string.Empty;
        button.style.flexDirection = FlexDirection.Row;
        button.style.alignItems = Align.Center;
        button.style.justifyContent = Justify.Center;

        var box = new VisualElement();
        // Without ignoring picks here, the icon would swallow clicks meant for the button.
        box.pickingMode = PickingMode.Ignore;   // clicks pass to the button
        box.style.width = BoxSize;
        box.style.height = BoxSize;
        box.style.flexShrink = 0f;
        box.style.marginRight = 6f;
        button.Add(box);

        var text = new Label(label);
        text.pickingMode = PickingMode.Ignore;
        button.Add(text);

        return on => Paint(box, text, on, theme);
    }

    /// <summary>
    /// Builds a self-contained one-toggle row button (clicking flips and
    /// fires onChange). Tool rows that double as radio buttons call
    /// Decorate on an existing Button instead, so radio siblings stay
    /// correct for free.
    /// </summary>
    public static Button Create(string label, bool initialOn,
        UIThemeController theme, Action<bool> onChange)
    {
        var b = new Button();
        var repaint = Decorate(b, label, theme);
        bool state = initialOn;
        // The state lives in this closure, so the button itself holds no checked value.
        b.clicked += () =>
        {
            state = !state;
            repaint(state);
            if (onChange != null) onChange(state);
        };
        // The initial repaint shows initialOn without firing onChange.
        repaint(state);
        return b;
    }

    static void Paint(VisualElement box, Label text, bool on,
        UIThemeController theme)
    {
        // The textures load lazily and are cached statically. If a load fails it returns null, is
        // retried on the next paint, and the previous image is kept.
        if (emptyTex == null) emptyTex = Resources.Load<Texture2D>(EmptyIconPath);
        if (checkTex == null) checkTex = Resources.Load<Texture2D>(CheckIconPath);
        // The theme's accent, with an orange fallback when no theme is set.
        Color accent = theme != null ? theme.GetAccentVivid()
            : new Color(1f, 0.55f, 0.15f, 1f);

        if (box != null)
        {
            var tex = on ? checkTex : emptyTex;
            if (tex != null)
                box.style.backgroundImage = new StyleBackground(tex);
            box.style.unityBackgroundImageTintColor = on ? accent : OffTint;
        }
        if (text != null)
            text.style.color = on ? accent : Color.white;
    }
}
