using System;
using UnityEngine;
using UnityEngine.UIElements;

// Shared window-titlebar button chrome, so every panel/window titlebar matches:
// the red close X (WindowTitleBar.CreateCloseButton) and the minimal 22px grey
// hover-lit icon button (scale, minimize, ...).
public static class WindowChromeButtons
{
    // Close X colors (red plate alphas at rest, hover and press).
    public static readonly Color CloseRed = WindowTitleBar.CloseHover;
    /// <summary>
    /// Alphas of the red plate at rest, hover and press; they rise with each state.
    /// </summary>
    public const float CloseRestAlpha = 0.16f;
    public const float CloseHoverAlpha = 0.28f;
    public const float CloseDownAlpha = 0.42f;

    // Icon button colors.
    public static readonly Color IconGray = new Color(0.5f, 0.5f, 0.5f, 1f);
    // Rest plate and border; hover steps them up 75%, press further.
    public static readonly Color IconRestPlate = Hex(34, 35, 35);
    public static readonly Color IconRestEdge = Hex(91, 93, 95);
    /// <summary>
    /// DownStep is HoverStep × 1.5 (1.75 × 1.5 = 2.625).
    /// </summary>
    public static readonly float HoverStep = 1.75f;
    public static readonly float DownStep = 2.625f;

    public const float CloseSize = 22f;                  // panel X button
    public const float IconSize = 22f;                   // square buttons (panel X size)
    public const float IconGlyphSize = 15f;              // icon inset inside a 22px button
    /// <summary>
    /// Edge factor is 1 + (f − 1) × 0.5, so hover lifts the border by 1.375 and press by 1.8125.
    /// </summary>
    public const float EdgeStepDamping = 0.5f;           // icon edge brightening vs its plate
    /// <summary>
    /// A negative right margin moves the button outward past the padding into the corner.
    /// </summary>
    public const float CornerInsetPull = -8f;            // right margin pulling a button into the corner
    public const float CloseBoxAdvance = 0f;

    private static Color Hex(int r, int g, int b)
    {
        return new Color(r / 255f, g / 255f, b / 255f, 1f);
    }

    /// <summary>
    /// Each channel is clamped to 1, so large factors saturate at white; alpha is kept.
    /// </summary>
    private static Color Brighten(Color c, float factor)
    {
        return new Color(
            Mathf.Clamp01(c.r * factor),
            Mathf.Clamp01(c.g * factor),
            Mathf.Clamp01(c.b * factor),
            c.a);
    }

    private static void SetAllBorderColors(VisualElement e, Color c)
    {
        e.style.borderTopColor = c;
        e.style.borderRightColor = c;
        e.style.borderBottomColor = c;
        e.style.borderLeftColor = c;
    }

    /// <summary>
    /// Uses the close red with a chosen alpha, e.g. CloseHoverAlpha gives a 28% opaque red plate.
    /// </summary>
    private static void SetPlate(VisualElement e, float alpha)
    {
        var c = CloseRed;
        e.style.backgroundColor = new Color(c.r, c.g, c.b, alpha);
    }

    // The standard red X close button, identical to the panel X.
    public static Button CreateCloseButton(Action onClick, string tooltip)
    {
        return WindowTitleBar.CreateCloseButton(onClick, tooltip);
    }

    // Minimal grey icon button: a square plate with rounded corners and a 1px
    // border, and a grey icon inset over it. Hover brightens plate + border;
    // press brightens them further. cornerPull pulls it into the window's
    // top-right corner.
    public static Button CreateIconButton(string iconResourcePath, string tooltip, Action onClick, bool cornerPull)
    {
        var btn = new Button();
        btn.text = string.Empty;
        btn.tooltip = tooltip;
        btn.style.width = IconSize;
        btn.style.height = IconSize;
        btn.style.paddingLeft = 0f;
        btn.style.paddingRight = 0f;
        btn.style.paddingTop = 0f;
        btn.style.paddingBottom = 0f;
        btn.style.marginLeft = 0f;
        btn.style.marginRight = cornerPull ? CornerInsetPull : 0f;
        btn.style.marginTop = 0f;
        btn.style.marginBottom = 0f;
        btn.style.alignItems = Align.Center;
        btn.style.justifyContent = Justify.Center;
        btn.style.backgroundColor = IconRestPlate;
        btn.style.borderTopWidth = 1f;
        btn.style.borderRightWidth = 1f;
        btn.style.borderBottomWidth = 1f;
        btn.style.borderLeftWidth = 1f;
        SetAllBorderColors(btn, IconRestEdge);
        // Rounded corners, 6px radius.
        const float cornerRadius = 6f;
        btn.style.borderTopLeftRadius = cornerRadius;
        btn.style.borderTopRightRadius = cornerRadius;
        btn.style.borderBottomLeftRadius = cornerRadius;
        btn.style.borderBottomRightRadius = cornerRadius;

        // Icon: gray tinted glyph at 15px; falls back to a "-" label when missing.
        var icon = new VisualElement();
        // Ignoring picks keeps pointer events on the button, so hover and press still fire over
        // the glyph.
        icon.pickingMode = PickingMode.Ignore;
        icon.style.width = IconGlyphSize;
        icon.style.height = IconGlyphSize;
        icon.style.flexShrink = 0f;
        Color restTint = IconGray;
        icon.style.unityBackgroundImageTintColor = restTint;
        var tex = Resources.Load<Texture2D>(iconResourcePath);
        if (tex != null) icon.style.backgroundImage = new StyleBackground(tex);
        else btn.text = "-";
        btn.Add(icon);

        bool held = false;
        bool over = false;
        // Plate and border brighten together (the border by a damped factor),
        // so the whole button steps as one.
        Action paint = () =>
        {
            // Press takes priority over hover; neither gives factor 1, i.e. the rest colours.
            float f = held ? DownStep : (over ? HoverStep : 1f);
            btn.style.backgroundColor = Brighten(IconRestPlate, f);
            SetAllBorderColors(btn, Brighten(IconRestEdge, 1f + (f - 1f) * EdgeStepDamping));
            // The glyph stays at its rest tint.
        };
        btn.RegisterCallback<PointerEnterEvent>(_ => { over = true; paint(); });
        btn.RegisterCallback<PointerLeaveEvent>(_ => { over = false; paint(); });
        btn.RegisterCallback<PointerDownEvent>(_ => { held = true; paint(); });
        btn.RegisterCallback<PointerUpEvent>(_ => { held = false; paint(); });
        // Losing capture without a pointer-up would otherwise leave the button painted as pressed.
        btn.RegisterCallback<PointerCaptureOutEvent>(_ => { held = false; paint(); });

        // A null callback gives a button with only hover and press visuals.
        if (onClick != null) btn.clicked += onClick;
        return btn;
    }
}
