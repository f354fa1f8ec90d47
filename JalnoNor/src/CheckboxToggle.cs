using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Draws the project's checkbox over Unity's built-in <see cref="Toggle"/>.
///
/// The stock checkmark is hidden and a drawn box is inserted as the toggle's first child, with the
/// label placed right beside it.
///
/// Icons are the two `CheckboxIcon_*` 64px PNGs loaded from Resources, tinted per state with the
/// theme's vivid accent. A flat-fill fallback is retained so a missing asset can never leave a
/// checked box unindicated.
///
/// One `RegisterValueChangedCallback` repaints on every change; paths that only call
/// `SetValueWithoutNotify` should use <see cref="Set"/> or <see cref="Refresh"/>.
/// </summary>
public static class CheckboxToggle
{
    /// <summary>Resources path of the bare empty-checkbox art.</summary>
    public const string EmptyIconPath = "Icons/Checkbox/CheckboxIcon_Empty_64";

    /// <summary>Resources path of the ticked-checkbox art.</summary>
    public const string CheckIconPath = "Icons/Checkbox/CheckboxIcon_Check_64";

    public const string             BoxName   = "mp-checkbox-box";
    public const float              BoxSize   = 16f;
    public const float              BoxGap    = 8f;

    /// <summary>
    /// The textures are loaded once per domain, on first Paint, and shared by every toggle.
    /// </summary>
    static Texture2D emptyTex, checkTex;
    /// <summary>
    /// Set even when loading fails, so a missing asset is not retried on each repaint. The fallback
    /// fill is used from then on.
    /// </summary>
    static bool texTried;

    // ---- Attach ----------------------------------------------------
    /// <summary>
    /// Hide the built-in checkmark on <paramref name="toggle"/> and put the drawn checkbox in
    /// its place, synced to its current value. Idempotent - safe to call more than once.
    ///
    /// `theme` decides the check colour and may be null, in which case the fixed project orange is
    /// used.
    /// </summary>
    public static void Attach(Toggle toggle, UIThemeController theme)
    {
        if (toggle == null) return;

        // ---- Lay out box and label in one row ------------------------------------------
        toggle.style.flexDirection  = FlexDirection.Row;
        toggle.style.justifyContent = Justify.FlexStart;
        toggle.style.alignItems     = Align.Center;

        // ---- Hide the stock checkmark ----------------------------------------
        var radio = toggle.Q(null, "unity-toggle__checkmark");
        if (radio != null) radio.style.display = DisplayStyle.None;

        // ---- Drawn box ---------------------------------------------------
        var box = toggle.Q<VisualElement>(BoxName);
        // The box is found by name, so repeated Attach calls reuse one box rather than inserting
        // duplicates.
        if (box == null)
        {
            box = new VisualElement();
            box.name        = BoxName;
            box.pickingMode = PickingMode.Ignore;   // the widget takes the click, not the drawn square
            box.style.width           = BoxSize;
            box.style.height          = BoxSize;
            box.style.flexGrow        = 0;          // keep a flex row from squashing the square
            box.style.flexShrink      = 0;
            box.style.marginRight     = BoxGap;
            box.style.borderTopWidth = box.style.borderRightWidth     =
            box.style.borderBottomWidth = box.style.borderLeftWidth   = 1;
            box.style.borderTopLeftRadius = box.style.borderTopRightRadius = 3;
            box.style.borderBottomLeftRadius = box.style.borderBottomRightRadius = 3;
            // Index 0 places the box before the label in the row.
            toggle.Insert(0, box);
        }

        // ---- Label beside it, without the stock inset ------------------------
        var label = toggle.Q<Label>(null, "unity-toggle__label");
        if (label != null)
        {
            // The label may shrink to zero width, so long text narrows instead of pushing the box
            // out.
            label.style.flexShrink = 1f;
            label.style.minWidth   = 0;
            label.style.marginLeft = 0;
        }

        // The class marks a toggle that has already been attached, so the value callback is
        // registered only once. That callback keeps the theme from the first Attach even if later
        // calls pass a different one.
        if (!toggle.ClassListContains("mp-checkbox"))
        {
            toggle.AddToClassList("mp-checkbox");
            toggle.RegisterValueChangedCallback(evt => Paint(toggle, evt.newValue, theme));
        }

        // The paint runs on every Attach so the box matches the current value right away.
        Paint(toggle, toggle.value, theme);
    }

    // ---- Refresh / value ---------------------------------------------
    /// <summary>
    /// Repaint `toggle`'s box from its CURRENT value. Call this after changing state that does
    /// NOT fire the value-changed callback.
    /// </summary>
    public static void Refresh(Toggle toggle, UIThemeController theme)
    {
        if (toggle == null) return;
        Paint(toggle, toggle.value, theme);
    }

    /// <summary>
    /// Write `value` WITHOUT firing the value-changed callback and repaint.
    /// </summary>
    public static void Set(Toggle toggle, bool value, UIThemeController theme)
    {
        if (toggle == null) return;
        toggle.SetValueWithoutNotify(value);
        Paint(toggle, value, theme);
    }

    // ---- Paint -----------------------------------------------------------
    // Colours for the unchecked state and the accent used when no theme is given.
    static readonly Color OffFill   = new Color(0.13f, 0.14f, 0.17f, 1f);
    static readonly Color OffBorder = new Color(0.55f, 0.58f, 0.64f, 1f);
    static readonly Color FallbackAccent = new Color(1f, 0.55f, 0.15f, 1f);

    static void Paint(Toggle toggle, bool on, UIThemeController theme)
    {
        if (toggle == null) return;
        var box = toggle.Q<VisualElement>(BoxName);
        if (box == null) return;

        Color accent = theme != null ? theme.GetAccentVivid() : FallbackAccent;

        // ---- PNG path ----------------------------------------------------------------
        if (!texTried)
        {
            texTried = true;
            emptyTex = Resources.Load<Texture2D>(EmptyIconPath);
            checkTex = Resources.Load<Texture2D>(CheckIconPath);
        }

        Texture2D art = on ? checkTex : emptyTex;
        if (art != null)
        {
            box.style.backgroundImage             = new StyleBackground(art);
            // The same art serves both states: checked is tinted with the accent, unchecked with
            // the neutral border colour.
            box.style.unityBackgroundImageTintColor = on ? accent : OffBorder;
            box.style.backgroundColor                = Color.clear;   // the art IS the fill/border
            // The borders are cleared because the fallback branch, or the widths set in Attach,
            // would otherwise frame the art.
            box.style.borderTopWidth = box.style.borderRightWidth =
            box.style.borderBottomWidth = box.style.borderLeftWidth = 0;
        }
        else
        {
            // ---- Fallback: flat fill and border -------------------------------
            box.style.backgroundImage         = new StyleBackground((Texture2D)null);
            box.style.backgroundColor         = on ? accent  : OffFill;
            box.style.borderTopWidth    = box.style.borderRightWidth =
            box.style.borderBottomWidth = box.style.borderLeftWidth = 1;
            box.style.borderTopColor    = box.style.borderRightColor =
            box.style.borderBottomColor = box.style.borderLeftColor = on ? accent : OffBorder;
        }

        // Checked = accent-coloured label, unchecked = white.
        var label = toggle.Q<Label>(null, "unity-toggle__label");
        if (label != null) label.style.color = on ? accent : Color.white;
    }
}
