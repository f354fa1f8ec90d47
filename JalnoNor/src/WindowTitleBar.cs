using UnityEngine;
using UnityEngine.UIElements;

// WindowTitleBar is the shared title, close button and header style of every
// draggable panel (docked windows use it too). One copy here, so a close
// button looks like every other close button and a panel head looks like every
// other panel head. Panels call these; they do not build their own.
public static class WindowTitleBar
{
    // Tokens, so a recolour is one edit.
    public static readonly Color TitleText      = new Color(0.902f, 0.914f, 0.937f);
    public static readonly Color CloseRest      = new Color(0.761f, 0.78f,  0.816f);
    public static readonly Color CloseHover     = new Color(1.000f, 0.420f, 0.471f);
    public static readonly Color HeaderBackground = new Color(0.051f, 0.055f, 0.067f);
    public static readonly Color WindowBackground = new Color(0.059f, 0.071f, 0.090f);
    public const float CloseHoverPlateAlpha = 0.16f;

    public const float CloseSize = 22f;
    public const float CloseRadius = 6f;
    public const float CloseFontSize = 12f;
    public const float CloseInset = 3f;
    public const float CloseMarginRight = 2f;
    public const float TitleMarginLeft = 6f;
    public const float TitleFontSize = 12f;
    public const float HeaderHeight = 28f;
    public const float HeaderCornerRadius = 9f;

    // A small X button: dim at rest, rose on hover, with a faint warm tint
    // behind it so the target reads at the right size.
    public static Button CreateCloseButton(System.Action onClick, string tooltip)
    {
        // With a null handler the button is built without a click action, so the caller can hook
        // clicked later.
        var btn = onClick != null ? new Button(onClick) : new Button();
        btn.name = "window-close-btn";
        btn.text = "X";
        btn.tooltip = "";
        btn.style.width = CloseSize;
        btn.style.height = CloseSize;
        btn.style.minWidth = CloseSize;
        btn.style.flexShrink = 0;
        btn.style.paddingLeft = 0; btn.style.paddingRight = 0;
        btn.style.paddingTop = 0; btn.style.paddingBottom = 0;
        btn.style.marginLeft = CloseInset;
        btn.style.marginRight = CloseMarginRight;
        btn.style.marginTop = 0; btn.style.marginBottom = 0;
        btn.style.fontSize = CloseFontSize;
        btn.style.unityFontStyleAndWeight = FontStyle.Normal;
        btn.style.unityTextAlign = TextAnchor.MiddleCenter;
        btn.style.borderTopWidth = 0; btn.style.borderRightWidth = 0;
        btn.style.borderBottomWidth = 0; btn.style.borderLeftWidth = 0;
        btn.style.borderTopLeftRadius = CloseRadius; btn.style.borderTopRightRadius = CloseRadius;
        btn.style.borderBottomLeftRadius = CloseRadius; btn.style.borderBottomRightRadius = CloseRadius;
        // Paint the rest state before any hover callback exists, so a new button never shows an
        // unset colour.
        SetRest(btn);
        btn.RegisterCallback<MouseEnterEvent>(_ => SetHover(btn));
        btn.RegisterCallback<MouseLeaveEvent>(_ => SetRest(btn));
        // Losing pointer capture can skip MouseLeave (for example a press dragged off the button),
        // so this also resets to rest and no hover tint is left stuck.
        btn.RegisterCallback<PointerCaptureOutEvent>(_ => SetRest(btn));
        return btn;
    }

    public static void SetRest(Button btn)
    {
        if (btn == null) return;
        btn.style.color = CloseRest;
        btn.style.backgroundColor = Color.clear;
    }

    public static void SetHover(Button btn)
    {
        if (btn == null) return;
        btn.style.color = CloseHover;
        // The hover plate is the hover colour at 0.16 alpha: the rose hue shows faintly behind the
        // X, while the solid rose stays on the glyph itself.
        btn.style.backgroundColor = new Color(CloseHover.r, CloseHover.g, CloseHover.b, CloseHoverPlateAlpha);
    }

    // The shared title look.
    public static void StyleTitle(Label title)
    {
        if (title == null) return;
        // Ignoring picks lets a press on the title text reach the header underneath, so the panel
        // can be dragged by its title.
        title.pickingMode = PickingMode.Ignore; // drag passes through
        title.style.color = TitleText;
        title.style.fontSize = TitleFontSize;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.unityTextAlign = TextAnchor.MiddleLeft;
        // The title takes all the free width, which pushes a close button added after it to the
        // right edge.
        title.style.flexGrow = 1;
        title.style.marginLeft = TitleMarginLeft;
        title.style.marginRight = 0;
        title.style.marginTop = 0; title.style.marginBottom = 0;
    }

    public static Label CreateTitle(string text)
    {
        var label = new Label(text);
        StyleTitle(label);
        return label;
    }

    // Header shell: fixed height, a row of controls, rounded top corners.
    public static void StyleHeader(VisualElement header)
    {
        if (header == null) return;
        // Height, minHeight and maxHeight all pinned to 28 and flexShrink 0, so neither content
        // nor a cramped panel can change the strip's height.
        header.style.height = HeaderHeight;
        header.style.minHeight = HeaderHeight;
        header.style.maxHeight = HeaderHeight;
        header.style.flexShrink = 0;
        header.style.flexDirection = FlexDirection.Row;
        header.style.alignItems = Align.Center;
        header.style.backgroundColor = HeaderBackground;
        header.style.paddingLeft = 0; header.style.paddingRight = 0;
        header.style.paddingTop = 0; header.style.paddingBottom = 0;
        header.style.borderTopLeftRadius = HeaderCornerRadius;
        header.style.borderTopRightRadius = HeaderCornerRadius;
    }

    // The shared shell for the docked panels: their stylesheet gives the panel
    // its padding, so negative margins walk the header strip out over that
    // padding and it runs edge to edge, with a gap below it.
    public static void StyleHeaderFullBleed(VisualElement header, float sidePadding, float topPadding, float gapBelow)
    {
        if (header == null) return;
        StyleHeader(header); // height, background, radii
        // Margins are the negated paddings: with a side padding of 8, a margin of -8 moves each
        // edge out by exactly the padding, so the strip meets the panel's border.
        header.style.marginLeft = -sidePadding;
        header.style.marginRight = -sidePadding;
        header.style.marginTop = -topPadding;
        // Only the bottom margin is positive, so gapBelow is the real space between the header and
        // the panel's content.
        header.style.marginBottom = gapBelow;
    }
}
