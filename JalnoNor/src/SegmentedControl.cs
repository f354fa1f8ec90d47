using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

/// <summary>
/// Reusable one-of-many button group. Option values are matched by string equality, so with
/// duplicate values the first match wins in lookups and every match shows as active.
/// </summary>
public class SegmentedControl
{
    /// <summary>
    /// Plain data for one segment. The has* flags decide whether the paired color is applied; the
    /// color alone does nothing while its flag is false.
    /// </summary>
    public class Option
    {
        public string value;
        public string label;
        public Texture2D icon;
        public string tooltip;
        public bool separatorBefore;
        public bool hasTint;
        public Color tint;
        public bool hasActiveFill;
        public Color activeFill;
        public bool hasRestIconTint;
        public Color restIconTint;
    }

    public UIThemeController theme;

    // Opt-in brand treatment for the selected option: the brighter accent fill, a vivid
    // border and the brand icon color instead of the standard accent styling.
    public bool useBrandForeground;

    // Shrink every option button to content (modal group switchers only).
    public bool autoWidth;

    // Stack options top-to-bottom as a single vertical column (the mode switcher on the
    // Tool popup). The segments lose their side radii and exchange the split lines
    // between them (and the right-edge accent on the selection) for top/bottom ones.
    public bool vertical;

    /// <summary>
    /// Raised only by user clicks; SetValue and Build update the selection without invoking it.
    /// </summary>
    public System.Action<string> onChange;

    private VisualElement container;
    private string current;
    /// <summary>
    /// options and buttons are kept index-aligned: buttons[i] belongs to options[i]. Separators and
    /// extra cells live only in container, never in these lists.
    /// </summary>
    private readonly List<Option> options = new List<Option>();
    private readonly List<Button> buttons = new List<Button>();

    public SegmentedControl(UIThemeController themeController)
    {
        theme = themeController;
    }

    /// <summary>
    /// May hold a value that matches no option, in which case every button renders inactive.
    /// </summary>
    public string Value => current;

    /// <summary>
    /// Null until Build has run.
    /// </summary>
    public VisualElement Root => container;

    public Option FindOption(string value)
    {
        for (int i = 0; i < options.Count; i++)
        {
            if (options[i].value == value) return options[i];
        }
        return null;
    }

    public int OptionCount()
    {
        return options.Count;
    }

    public Option OptionAt(int i)
    {
        if (i < 0 || i >= options.Count) return null;
        return options[i];
    }

    /// <summary>
    /// Each call creates a fresh container and drops the previous one. The caller must attach the
    /// returned element in place of any earlier root.
    /// </summary>
    public VisualElement Build(List<Option> opts, string initialValue)
    {
        container = new VisualElement();
        container.AddToClassList("segmented");
        if (vertical) container.AddToClassList("segmented-vertical");
        if (autoWidth) container.AddToClassList("segmented-auto");
        // Clearing both lists together keeps them index-aligned with the new buttons.
        options.Clear();
        buttons.Clear();

        foreach (Option opt in opts)
        {
            // A group boundary between two option buttons: a visible vertical divider.
            if (opt.separatorBefore) container.Add(BuildSeparator());

            options.Add(opt);
            // Captures the option itself, so a click selects by its value as it was at build time.
            Option capturedOpt = opt;
            Button btn = new Button();
            btn.AddToClassList("seg-btn");
            if (!string.IsNullOrEmpty(opt.tooltip)) btn.tooltip = opt.tooltip;

            bool hasIcon = opt.icon != null;
            bool hasLabel = !string.IsNullOrEmpty(opt.label);

            if (hasIcon)
            {
                VisualElement icon = new VisualElement();
                icon.AddToClassList("seg-icon");
                if (hasLabel) icon.AddToClassList("seg-icon-with-label");
                icon.style.backgroundImage = new StyleBackground(opt.icon);
                // The icon and label ignore picking, so clicks land on the button and raise
                // clicked.
                icon.pickingMode = PickingMode.Ignore;
                btn.Add(icon);
            }

            if (hasLabel)
            {
                Label text = new Label(opt.label);
                text.pickingMode = PickingMode.Ignore;
                btn.Add(text);
            }

            btn.clicked += () => Select(capturedOpt.value, true);
            buttons.Add(btn);
            container.Add(btn);
        }

        // Applies the initial styling without firing onChange; null or unknown values leave every
        // button inactive.
        SetValue(initialValue);
        return container;
    }

    public void SetValue(string value)
    {
        Select(value, false);
    }

    // Uniform per-option background override (decoration to match highlight group colors).
    public void SetOptionTint(string value, Color tint, bool tinted)
    {
        for (int i = 0; i < options.Count; i++)
        {
            if (options[i].value != value) continue;
            options[i].hasTint = tinted;
            options[i].tint = tint;
            // Restyles at once, so a tint change shows immediately in the option's current state.
            ApplyButtonState(buttons[i], options[i].value == current, options[i]);
        }
    }

    // Active-state-only fill override; only changes color while the option is active.
    public void SetOptionActiveFill(string value, Color fill, bool tinted)
    {
        for (int i = 0; i < options.Count; i++)
        {
            if (options[i].value != value) continue;
            // Only takes effect while the option is active; an inactive button ignores activeFill.
            options[i].hasActiveFill = tinted;
            options[i].activeFill = fill;
            ApplyButtonState(buttons[i], options[i].value == current, options[i]);
        }
    }

    // Icon tint used while the option is inactive.
    public void SetOptionRestIconTint(string value, Color tint, bool tinted)
    {
        for (int i = 0; i < options.Count; i++)
        {
            if (options[i].value != value) continue;
            options[i].hasRestIconTint = tinted;
            options[i].restIconTint = tint;
            ApplyButtonState(buttons[i], options[i].value == current, options[i]);
        }
    }

    // The option's button element, or null when no option has the given value.
    public VisualElement GetOptionButton(string value)
    {
        for (int i = 0; i < options.Count; i++)
        {
            if (options[i].value == value) return buttons[i];
        }
        return null;
    }

    // The group divider sitting directly before the given cell, or null when the
    // cell is the first one (it has no divider) or not part of this control.
    public VisualElement SeparatorBefore(VisualElement cell)
    {
        // The divider is found by position, so this assumes nothing was inserted between it and
        // the cell.
        if (container == null || cell == null) return null;
        int i = container.IndexOf(cell);
        if (i <= 0) return null;
        VisualElement prev = container[i - 1];
        return prev != null && prev.ClassListContains("seg-separator") ? prev : null;
    }

    // The icon VisualElement inside the option's button; null when the option or its
    // icon is missing. Used to hide an option's icon without losing its layout slot.
    public VisualElement GetOptionIcon(string value)
    {
        for (int i = 0; i < options.Count; i++)
        {
            // Null when the option was built without an icon, because no seg-icon element exists.
            if (options[i].value == value) return buttons[i].Q(null, "seg-icon");
        }
        return null;
    }

    public Texture2D GetOptionTexture(string value)
    {
        for (int i = 0; i < options.Count; i++)
        {
            if (options[i].value == value) return options[i].icon;
        }
        return null;
    }

    // Rename an existing option's label element.
    public void SetLabel(string value, string text)
    {
        for (int i = 0; i < options.Count; i++)
        {
            if (options[i].value != value) continue;
            // Takes the first Label in the button; when the option had no label nothing changes,
            // not even the stored text.
            Label label = buttons[i].Q<Label>(null, (string)null);
            if (label != null)
            {
                label.text = text;
                options[i].label = text;
            }
            return;
        }
    }

    // Append an extra cell (e.g. a counter readout) to the end of the control, after the
    // last option button, optionally preceded by a group divider.
    public void AppendExtra(VisualElement el, bool separatorBefore)
    {
        if (container == null || el == null) return;
        if (separatorBefore) container.Add(BuildSeparator());
        // Detaching first lets an element be moved here from another parent.
        if (el.parent != null) el.parent.Remove(el);
        container.Add(el);
    }

    // Insert an extra cell immediately right of an existing option button, optionally
    // preceded by a divider. Falls back to AppendExtra when the anchor is not part of this control.
    public void InsertExtraAfter(VisualElement anchor, VisualElement el, bool separatorBefore)
    {
        if (container == null || el == null) return;
        // An anchor nested deeper inside a button is not a direct child, so it also falls back to
        // appending.
        if (anchor == null || anchor.parent != container) { AppendExtra(el, separatorBefore); return; }
        if (el.parent != null) el.parent.Remove(el);
        // Example: with the anchor at index 2, the divider goes to 3 and the cell to 4.
        int i = container.IndexOf(anchor) + 1;
        if (separatorBefore) container.Insert(i++, BuildSeparator());
        container.Insert(i, el);
    }

    // A hairline divider between two option buttons in the group. Orientation follows
    // the segment flow: vertical in a row, horizontal when the buttons stack.
    private VisualElement BuildSeparator()
    {
        VisualElement sep = new VisualElement();
        sep.AddToClassList("seg-separator");
        sep.pickingMode = PickingMode.Ignore;
        sep.style.flexGrow = 0f;
        sep.style.flexShrink = 0f;
        sep.style.alignSelf = Align.Stretch;
        // Hardcoded color, so separators do not follow theme swaps.
        sep.style.backgroundColor = new Color(0.30f, 0.33f, 0.39f, 1f);
        if (vertical)
        {
            sep.style.height = 1f;
            sep.style.marginTop = 4f;
            sep.style.marginBottom = 4f;
            sep.style.marginLeft = 3f;
            sep.style.marginRight = 3f;
        }
        else
        {
            sep.style.width = 1f;
            sep.style.marginTop = 3f;
            sep.style.marginBottom = 3f;
            sep.style.marginLeft = 4f;
            sep.style.marginRight = 4f;
        }
        return sep;
    }

    private void Select(string value, bool fire)
    {
        // Stored even when no option matches, so Value reports it as given.
        current = value;
        for (int i = 0; i < options.Count; i++)
        {
            bool active = options[i].value == value;
            ApplyButtonState(buttons[i], active, options[i]);
        }

        // Fires even when the value did not change, for example when the active button is clicked
        // again.
        if (fire && onChange != null) onChange(value);
    }

    private void ApplyButtonState(Button btn, bool active, Option opt)
    {
        // The icon is looked up on each restyle rather than cached.
        VisualElement icon = btn.Q(null, "seg-icon");

        // An option with its own explicit fill: never borrow the accent fill or border;
        // the border is a lightened version of the option's fill.
        if (active && opt != null && opt.hasActiveFill)
        {
            // The explicit-fill branch also clears the accent classes that a previous plain-active
            // pass could have left.
            btn.AddToClassList("seg-btn-active");
            btn.RemoveFromClassList("accent-fill");
            btn.RemoveFromClassList("accent-fill-bright");
            btn.RemoveFromClassList("accent-border");
            btn.RemoveFromClassList("accent-vivid-border");
            btn.AddToClassList("accent-vivid-fg");
            if (icon != null) icon.AddToClassList("accent-vivid-image");

            btn.style.backgroundColor = opt.activeFill;
            // Example: a fill of (0.2, 0.4, 0.6) gives a border of (0.4, 0.55, 0.7).
            Color fillBorder = Color.Lerp(opt.activeFill, Color.white, 0.25f);
            btn.style.borderTopColor = fillBorder;
            btn.style.borderRightColor = fillBorder;
            btn.style.borderBottomColor = fillBorder;
            btn.style.borderLeftColor = fillBorder;

            // Text and image tint follow the theme's vivid accent.
            if (theme != null)
            {
                Color fg = theme.GetAccentVivid();
                btn.style.color = fg;
                if (icon != null) icon.style.unityBackgroundImageTintColor = fg;
            }
        }
        else if (active)
        {
            btn.AddToClassList("seg-btn-active");
            // useBrandForeground swaps the standard selected color for the brighter accent-fill-bright
            // plus a vivid selected border.
            btn.AddToClassList(useBrandForeground ? "accent-fill-bright" : "accent-fill");
            btn.AddToClassList(useBrandForeground ? "accent-vivid-border" : "accent-border");
            if (useBrandForeground)
            {
                btn.AddToClassList("brand-fg");
                if (icon != null) icon.AddToClassList("brand-on-fill-image");
            }
            else
            {
                btn.AddToClassList("accent-vivid-fg");
                if (icon != null) icon.AddToClassList("accent-vivid-image");
            }

            // Inline color fallback: mirror the class styling, resolved from the theme,
            // as direct inline styles that do not depend on the USS selectors.
            if (theme != null)
            {
                Color fill = theme.GetAccent();
                // accentBorder keeps the accent hue at 55% alpha and is only used on the standard
                // path.
                Color accentBorder = new Color(fill.r, fill.g, fill.b, 0.55f);
                if (useBrandForeground)
                {
                    btn.style.backgroundColor = theme.GetAccentFillBright();
                    theme.SetBorderColor(btn, theme.GetAccentVivid());
                }
                else
                {
                    btn.style.backgroundColor = theme.GetAccentFill();
                    theme.SetBorderColor(btn, accentBorder);
                }
                Color fg = useBrandForeground ? theme.BrandIconColor() : theme.GetAccentVivid();
                btn.style.color = fg;
                if (icon != null) icon.style.unityBackgroundImageTintColor = fg;
                btn.style.unityFontStyleAndWeight = FontStyle.Normal;
            }
        }
        else
        {
            // Removes every active-state class any branch can add, plus a few older ones, so
            // switching between branches leaves nothing stale.
            btn.RemoveFromClassList("seg-btn-active");
            btn.RemoveFromClassList("accent-bg");
            btn.RemoveFromClassList("accent-soft-bg");
            btn.RemoveFromClassList("accent-fill");
            btn.RemoveFromClassList("accent-fill-bright");
            btn.RemoveFromClassList("accent-vivid-border");
            btn.RemoveFromClassList("accent-fg");
            btn.RemoveFromClassList("accent-vivid-fg");
            btn.RemoveFromClassList("accent-border");
            btn.RemoveFromClassList("accent-on-fill");
            btn.RemoveFromClassList("accent-on-fill-border");
            btn.RemoveFromClassList("brand-fg");
            if (icon != null) icon.RemoveFromClassList("accent-tint-image");
            if (icon != null) icon.RemoveFromClassList("accent-vivid-image");
            if (icon != null) icon.RemoveFromClassList("accent-on-fill-image");
            if (icon != null) icon.RemoveFromClassList("brand-on-fill-image");

            // Restore the unselected look inline; clearing the inline values falls back
            // to the USS class values.
            if (opt != null && opt.hasTint) btn.style.backgroundColor = opt.tint;
            else btn.style.backgroundColor = StyleKeyword.Null;
            btn.style.color = StyleKeyword.Null;
            btn.style.unityFontStyleAndWeight = StyleKeyword.Null;
            btn.style.borderTopColor = StyleKeyword.Null;
            btn.style.borderRightColor = StyleKeyword.Null;
            btn.style.borderBottomColor = StyleKeyword.Null;
            btn.style.borderLeftColor = StyleKeyword.Null;
            if (icon != null)
            {
                if (opt != null && opt.hasRestIconTint) icon.style.unityBackgroundImageTintColor = opt.restIconTint;
                else icon.style.unityBackgroundImageTintColor = StyleKeyword.Null;
            }
        }
    }
}
