/*
 * Builds the option rows of a tool sidebar and adds each one to the given body: themed checkbox
 * toggles, wrapping note labels and styled buttons. Toggles and buttons are returned so callers
 * can update them later.
 */
using System;
using UnityEngine.UIElements;

/// <summary>The rows of a tool's options sidebar: checkbox toggles, notes and full-width buttons in the theme.</summary>
public static class SidebarControls
{
    public static Toggle Tick(VisualElement body, UIThemeController theme, string label, string tip, Action<bool> set)
    {
        var t = new Toggle(label);
        t.tooltip = tip;
        t.style.marginTop = 6;
        CheckboxToggle.Attach(t, theme);
        // The handler gets only the new value, and it is not called by SetToggle.
        t.RegisterValueChangedCallback(e => set(e.newValue));
        body.Add(t);
        return t;
    }

    /// <summary>Shows v on the toggle without calling its handler.</summary>
    public static void SetToggle(Toggle t, bool v, UIThemeController theme)
    {
        // A null toggle or an unchanged value returns early, skipping the refresh.
        if (t == null || t.value == v) return;
        t.SetValueWithoutNotify(v);
        // The checkbox look is refreshed by hand after the silent change.
        CheckboxToggle.Refresh(t, theme);
    }

    public static void Note(VisualElement body, string text)
    {
        var n = new Label(text);
        n.AddToClassList("tint-note");
        n.style.whiteSpace = WhiteSpace.Normal;
        body.Add(n);
    }

    public static Button Button(VisualElement body, UIThemeController theme, string text, string tip, Action onClick)
    {
        var b = new Button();
        b.text = text;
        b.tooltip = tip;
        b.AddToClassList("tbtn");
        b.style.height = 28;
        b.style.marginTop = 6;
        b.clicked += onClick;
        AccentHoverButton.AttachAll(theme, b);
        body.Add(b);
        return b;
    }
}
