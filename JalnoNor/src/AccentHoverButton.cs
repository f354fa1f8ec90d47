using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Gives a button the app's accent hover: while the pointer is over it (and it is enabled) its
/// background takes the accent fill and its border the vivid accent; leaving puts back the
/// stylesheet's own colours. The colours are read at hover time, so a changed accent applies at once.
/// </summary>
public static class AccentHoverButton
{
    public static void AttachAll(UIThemeController theme, params VisualElement[] buttons)
    {
        if (buttons == null) return;
        foreach (VisualElement b in buttons)
            Attach(b, theme);
    }

    public static void Attach(VisualElement button, UIThemeController theme)
    {
        if (button == null) return;
        button.RegisterCallback<PointerEnterEvent>(evt =>
        {
            if (!button.enabledInHierarchy) return;
            UIThemeController t = theme != null ? theme : Object.FindObjectOfType<UIThemeController>(true);
            if (t == null) return;
            button.style.backgroundColor = t.GetAccentFill();
            t.SetBorderColor(button, t.GetAccentVivid());
        });
        button.RegisterCallback<PointerLeaveEvent>(evt => Clear(button));
        button.RegisterCallback<DetachFromPanelEvent>(evt => Clear(button));
    }

    static void Clear(VisualElement button)
    {
        button.style.backgroundColor = StyleKeyword.Null;
        button.style.borderTopColor = StyleKeyword.Null;
        button.style.borderRightColor = StyleKeyword.Null;
        button.style.borderBottomColor = StyleKeyword.Null;
        button.style.borderLeftColor = StyleKeyword.Null;
    }
}
