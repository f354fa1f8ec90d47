/*
 * Builds an options row for the Dodge/Burn brush the first time it is shown, and mounts it into
 * the first matching container of the UI document. The row holds a Dodge/Burn segmented control, a
 * tonal range dropdown, and Exposure and Falloff popup chips. Every control writes straight into
 * the brush's fields and calls SaveOptions on each change. SyncFromBrush pushes mode and range
 * back from the brush whenever the bar is shown. Update ticks the chip bar only while the row is
 * displayed, and OnDestroy detaches the row from the document tree.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// Options bar for Dodge and Burn, mounted inside central-tool-settings.
///
/// Mount parent, in order:
///   central-tool-settings
///   then viewport-overlay
///   then app, then the document root.
public class DodgeBurnOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public DodgeBurnBrushController dodgeBurnBrush;

    VisualElement barRoot;
    VisualElement panel;
    PopupChipBar chipBar;
    VisualElement exposureChip;
    VisualElement falloffChip;
    SegmentedControl modeSeg;
    DarkDropdown rangeDrop;

    // Tonal range labels, indexed by the brush's range value.
    public static readonly string[] RangeLabels =
    {
        "Shadows", "Mids", "Highlights"
    };

    /// <summary>
    /// Value keys the segmented control passes to OnModeChanged; only the burn key turns burn mode
    /// on.
    /// </summary>
    const string ModeDodge = "dodge";
    const string ModeBurn = "burn";

    public void SetVisible(bool on)
    {
        // The bar is built lazily on the first show. If the document has no root yet, barRoot
        // stays null and the show has no visible effect.
        if (on) EnsureBar();
        if (barRoot != null)
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            // Hiding also closes any open chip popup, so it is not left over the viewport without
            // its bar.
            if (chipBar != null) chipBar.ClosePopup();
            return;
        }
        // Controls are re-read from the brush on every show, so brush values changed while the bar
        // was hidden appear correctly.
        SyncFromBrush();
        if (chipBar != null)
        {
            chipBar.RefreshTheme();
            chipBar.RefreshValues();
        }
    }

    void Update()
    {
        // The chip bar is ticked only when the row is in the Flex state that SetVisible sets; it
        // is passed the row element.
        if (chipBar != null && barRoot != null && barRoot.style.display == DisplayStyle.Flex)
            chipBar.Tick(barRoot);
    }

    public void SyncFromBrush()
    {
        if (dodgeBurnBrush == null) return;
        if (modeSeg != null) modeSeg.SetValue(dodgeBurnBrush.burnMode ? ModeBurn : ModeDodge);
        if (rangeDrop != null) rangeDrop.SetIndex(RangeIndexOf(dodgeBurnBrush.range));
    }

    /// <summary>
    /// Maps a brush range value to a dropdown index: 0 and 2 pass through, and any other value,
    /// such as 5 or -1, shows as Mids at index 1.
    /// </summary>
    static int RangeIndexOf(int range)
    {
        if (range == 0) return 0;
        if (range == 2) return 2;
        return 1;                   // default: 1 = Mids
    }

    /// <summary>
    /// Inverse of RangeIndexOf with the same fallback, so an unexpected index such as -1 writes
    /// range 1 to the brush.
    /// </summary>
    static int RangeFromIndex(int i)
    {
        if (i == 0) return 0;
        if (i == 2) return 2;
        return 1;
    }

    void EnsureBar()
    {
        // This guard makes construction run once, which also keeps the dropdown's onIndexChanged
        // handler from being added twice.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);

        VisualElement host = uiDocument.rootVisualElement;
        // Q returns null when no element has the name, so ?? falls through the containers in order
        // and ends at the document root, which is non-null here.
        VisualElement mount =
            host.Q<VisualElement>("central-tool-settings")
            ?? host.Q<VisualElement>("viewport-overlay")
            ?? host.Q<VisualElement>("app")
            ?? host;

        // ---- root ---------------------------------------------------------
        // A centred row holding the bar's panel.
        barRoot = new VisualElement();
        barRoot.name = "dodgeburn-options";
        // The row ignores picking, so its empty space beside the panel does not catch pointer
        // input; the panel keeps default picking and still takes clicks.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = 8f;
        panel.style.paddingRight = 8f;
        panel.style.paddingTop = 5f;
        panel.style.paddingBottom = 5f;
        panel.style.height = 48f;
        panel.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        panel.style.borderTopLeftRadius = 10f;
        panel.style.borderTopRightRadius = 10f;
        panel.style.borderBottomLeftRadius = 10f;
        panel.style.borderBottomRightRadius = 10f;
        Color border = new Color(1f, 1f, 1f, 0.14f);
        panel.style.borderTopWidth = 1f;
        panel.style.borderBottomWidth = 1f;
        panel.style.borderLeftWidth = 1f;
        panel.style.borderRightWidth = 1f;
        panel.style.borderTopColor = border;
        panel.style.borderBottomColor = border;
        panel.style.borderLeftColor = border;
        panel.style.borderRightColor = border;

        // ---- mode segments: Dodge | Burn ----------------------------------
        modeSeg = new SegmentedControl(theme);
        modeSeg.autoWidth = true;
        modeSeg.onChange = OnModeChanged;

        var options = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option
            {
                value = ModeDodge, label = "Dodge",
                tooltip = "LIGHTEN the paint under the brush. Press Shift+X to swap to Burn."
            },
            new SegmentedControl.Option
            {
                value = ModeBurn, label = "Burn",
                tooltip = "DARKEN the paint under the brush. Press Shift+X to swap to Dodge."
            }
        };
        // Starts on Burn only when a brush exists and is in burn mode; otherwise it starts on
        // Dodge.
        VisualElement modeEl = modeSeg.Build(options,
            dodgeBurnBrush != null && dodgeBurnBrush.burnMode ? ModeBurn : ModeDodge);
        panel.Add(modeEl);

        panel.Add(MakeDivider());

        // ---- RANGE ---------------------------------------------------------
        // A DarkDropdown, not a SegmentedControl.
        rangeDrop = new DarkDropdown();
        rangeDrop.theme = theme;
        rangeDrop.SetChoices(new List<string>(RangeLabels));
        // Without a brush the dropdown starts on Mids.
        rangeDrop.SetIndex(RangeIndexOf(dodgeBurnBrush != null ? dodgeBurnBrush.range : 1));
        rangeDrop.tooltip =
            "Range: which end of the tonal scale the push is weighted toward. Shadows opens " +
            "up a crevice or a grimed panel without moving the speculars on it. Mids is the " +
            "everyday one - it shapes the body of a surface and leaves both extremes where " +
            "they are. Highlights is how you make an edge catch the light, or pull a blown " +
            "highlight back down without graying what it sits on.";
        rangeDrop.style.width = 110f;
        rangeDrop.style.flexShrink = 0f;
        rangeDrop.onIndexChanged += OnRangeIndexChanged;
        panel.Add(rangeDrop);

        panel.Add(MakeDivider());

        // ---- chips: Exposure, Falloff --------------------------------------
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 148f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        // Exposure and Falloff use the same pattern: the getter reads 0 without a brush, and the
        // setter writes the value and saves options on each change. The formatter shows 0.37 as
        // 37%, and the 0.01 snap step matches one displayed percent.
        exposureChip = chipBar.BuildChip("Exposure", 0f, 1f,
            () => dodgeBurnBrush != null ? dodgeBurnBrush.exposure : 0f,
            v =>
            {
                if (dodgeBurnBrush == null) return;
                dodgeBurnBrush.exposure = v;
                dodgeBurnBrush.SaveOptions();
            },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "Dodge and Burn only move tone that is already there - paint something first " +
            "or the brush does nothing. How hard each pass pushes. The effect BUILDS the " +
            "longer you hold the brush on one spot - the same as a real darkroom dodge - so " +
            "this is the size of one step, not a ceiling. Keep it low and work up to the " +
            "amount you want; at a high setting the last part of a slow stroke will have " +
            "gone further than the first.");
        chipBar.SetChipSnapStep(exposureChip, 0.01f);
        panel.Add(exposureChip);

        falloffChip = chipBar.BuildChip("Falloff", 0f, 1f,
            () => dodgeBurnBrush != null ? dodgeBurnBrush.falloff : 0f,
            v =>
            {
                if (dodgeBurnBrush == null) return;
                dodgeBurnBrush.falloff = v;
                dodgeBurnBrush.SaveOptions();
            },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "How softly the brush's OWN edge fades, exactly as on the Blur brush. Keep it " +
            "high: light does not have a circular edge, and a hard-edged dodge reads as a " +
            "stamp the moment you stop moving.");
        chipBar.SetChipSnapStep(falloffChip, 0.01f);
        falloffChip.style.marginLeft = 8f;
        panel.Add(falloffChip);

        chipBar.EnsurePopup();

        barRoot.Add(panel);
        mount.Add(barRoot);
        // The row is built hidden; SetVisible switches it to Flex right after EnsureBar returns.
        barRoot.style.display = DisplayStyle.None;
    }

    static VisualElement MakeDivider()
    {
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                width = 1f,
                height = 22f,
                marginLeft = 8f,
                marginRight = 8f,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f)
            }
        };
    }

    void OnModeChanged(string value)
    {
        if (dodgeBurnBrush == null) return;
        // Any value other than the burn key sets dodge.
        dodgeBurnBrush.burnMode = value == ModeBurn;
        dodgeBurnBrush.SaveOptions();
    }

    void OnRangeIndexChanged(int index)
    {
        if (dodgeBurnBrush == null) return;
        dodgeBurnBrush.range = RangeFromIndex(index);
        dodgeBurnBrush.SaveOptions();
    }

    public void RefreshTheme()
    {
        // Does nothing before the bar is built; only the chip bar is refreshed here.
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
    }

    void OnDestroy()
    {
        // The row lives in the document's tree, not under this GameObject, so it is removed
        // explicitly when the component is destroyed.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
