/*
 * Keeps one shared settings bar in step with five paint-under-the-brush tools: Blur, Smudge,
 * Sharpen, Thin and Streak. Initialize loads each tool's saved values, falling back to what its
 * brush controller already holds, pushes them all to the brushes and builds the bar hidden. Each
 * frame Update asks the controllers which tool is active, shows or hides the bar, and keeps the
 * mode dropdown and the visible chips matched to that tool. The Amount and Falloff chips read and
 * write whichever tool is `current`. Every setter clamps the value, saves it as a preference and
 * pushes every stored value back to every brush.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

public class BlurGroupSettingsPanel : MonoBehaviour
{
    public ToolsPanel toolsPanel;
    public BlurBrushController blurBrush;
    public SmudgeBrushController smudgeBrush;
    public SharpenBrushController sharpenBrush;
    public ThinBrushController thinBrush;
    public StreakBrushController streakBrush;
    public UIThemeController theme;

    /// <summary>
    /// These ids are the keys every per-mode branch compares `current` against, and their position
    /// in ModeIds is the dropdown row index.
    /// </summary>
    public const string ModeBlur = "blur";
    public const string ModeSmudge = "smudge";
    public const string ModeSharpen = "sharpen";
    public const string ModeThin = "thin";
    public const string ModeStreak = "streak";

    // Mode ids, in dropdown order.
    public static readonly string[] ModeIds = new string[] { ModeBlur, ModeSmudge, ModeSharpen, ModeThin, ModeStreak };
    /// <summary>
    /// Must stay parallel to ModeIds: the dropdown's row i is sent to OnToggle as ModeIds[i], so
    /// reordering one array without the other selects the wrong tool.
    /// </summary>
    public static readonly string[] ModeNames = new string[] { "Blur", "Smudge", "Sharpen", "Thin", "Streak" };
    // Per-mode tooltips, shown on hover of the dropdown rows and values.
    public static readonly string[] ModeTips = new string[] {
        "Blur: soften the paint under the brush.",
        "Smudge: drag colors together, like a finger through wet paint.",
        "Sharpen: accentuate detail under the brush.",
        "Thin: bright lines get thinner - centers kept, dark gaps widen. Amount = how far each edge moves in; stroke again to thin more.",
        "Streak: hold and the paint runs downhill like water; it keeps running for a moment after you let go.",
    };

    /// <summary>
    /// Panel-side copies of every tool's settings; PushAllToBrushes copies them onto the
    /// controllers, so these fields, not the brushes, hold the values the chips show.
    /// </summary>
    float blurAmount = 0.5f;
    float blurFalloff = 0.5f;
    float smudgeStrength = 0.5f;
    float smudgeFalloff = 0.5f;
    float sharpenAmount = 0.5f;
    float sharpenFalloff = 0.5f;
    float thinAmount = 0.5f;
    float thinFalloff = 0.5f;
    float streakAmount = 0.5f;
    float streakFalloff = 0.5f;
    float streakMomentum = 0.4f;

    UIDocument uiDocument;
    VisualElement uiRoot;
    VisualElement barRoot;
    /// <summary>
    /// Only changes when a tool is active or the dropdown is used, so while no tool is active it
    /// keeps the last mode and the bar reopens on it.
    /// </summary>
    string current = ModeBlur;
    PopupChipBar chipBar;
    DarkDropdown modeDrop;
    DarkDropdown edgesDrop;
    VisualElement momentumChip;
    VisualElement amountChip;
    /// <summary>
    /// Cache for SyncChipVisibility so restyling only happens when the mode changes; setting it to
    /// null forces the next call to restyle.
    /// </summary>
    string lastChipMode;
    int thinEdgeMode;
    /// <summary>
    /// Starts false, so the first frame a tool is active counts as a change and the bar is shown.
    /// </summary>
    bool lastActive;

    static readonly Color PanelBg = new Color(0.05f, 0.07f, 0.09f, 0.92f);
    static readonly Color EdgeCol = new Color(1f, 1f, 1f, 0.14f);

    public void Initialize(UIDocument doc, BlurBrushController blur, SmudgeBrushController smudge, SharpenBrushController sharpen, StreakBrushController streak)
    {
        uiDocument = doc;
        blurBrush = blur;
        smudgeBrush = smudge;
        sharpenBrush = sharpen;
        streakBrush = streak;
        // With no document, the brush references are still stored but no preferences are loaded,
        // nothing is pushed, and EnsureBar later fails because uiRoot stays null. thinBrush is not
        // a parameter, so it must already be set on the component.
        if (doc == null || doc.rootVisualElement == null) return;
        uiRoot = doc.rootVisualElement;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        // Bind to whatever each controller already carries (scene defaults), with any saved preference winning.
        blurAmount = UserPreferences.GetBlurAmount(blurBrush != null ? blurBrush.blurAmount : 0.5f);
        blurFalloff = UserPreferences.GetBlurFalloff(blurBrush != null ? blurBrush.blurFalloff : 0.5f);
        smudgeStrength = UserPreferences.GetSmudgeStrength(smudgeBrush != null ? smudgeBrush.smudgeStrength : 0.5f);
        smudgeFalloff = UserPreferences.GetSmudgeFalloff(smudgeBrush != null ? smudgeBrush.smudgeFalloff : 0.5f);
        sharpenAmount = UserPreferences.GetSharpenAmount(sharpenBrush != null ? sharpenBrush.sharpenAmount : 0.5f);
        sharpenFalloff = UserPreferences.GetSharpenFalloff(sharpenBrush != null ? sharpenBrush.sharpenFalloff : 0.5f);
        thinAmount = UserPreferences.GetThinAmount(thinBrush != null ? thinBrush.thinAmount : 0.5f);
        thinFalloff = UserPreferences.GetThinFalloff(thinBrush != null ? thinBrush.thinFalloff : 0.5f);
        thinEdgeMode = UserPreferences.GetThinEdgeMode(thinBrush != null ? thinBrush.edgeMode : 0);
        // Without a streak brush, Amount and Momentum fall back to 1 rather than the field
        // defaults.
        streakAmount = UserPreferences.GetStreakAmount(streakBrush != null ? streakBrush.streakAmount : 1f);
        streakFalloff = UserPreferences.GetStreakFalloff(streakBrush != null ? streakBrush.streakFalloff : 0.5f);
        streakMomentum = UserPreferences.GetStreakMomentum(streakBrush != null ? streakBrush.streakMomentum : 1f);
        PushAllToBrushes();   // every brush already holds its own value before its first use
        // The bar is built hidden here; Update reveals it once a tool becomes active.
        EnsureBar();
    }

    void Update()
    {
        string m = ActiveMode();
        bool active = m != null;
        // Catches a tool switch made elsewhere, such as from the tools panel, and moves the
        // dropdown and chip values to that tool.
        if (active && m != current) { current = m; if (modeDrop != null) modeDrop.SetIndex(System.Array.IndexOf(ModeIds, current)); if (chipBar != null) chipBar.RefreshValues(); }
        // Called every frame but returns at once unless the mode changed. The Amount chip's
        // opacity lock is therefore only re-checked on a mode change.
        SyncChipVisibility();
        // Show, hide and popup closing run only on the frame activity flips, not every frame.
        if (active != lastActive)
        {
            lastActive = active;
            // Retries building if it failed earlier; this still fails while uiRoot is null.
            if (barRoot == null && active) EnsureBar();
            if (barRoot != null) barRoot.style.display = active ? DisplayStyle.Flex : DisplayStyle.None;
            if (active && chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
            // Closing every popup on deactivation keeps no open list floating over the viewport
            // after the bar is hidden.
            if (!active && chipBar != null) chipBar.ClosePopup();
            if (!active && modeDrop != null) modeDrop.ClosePopup();
            if (!active && edgesDrop != null) edgesDrop.ClosePopup();
        }
        if (active && chipBar != null) chipBar.Tick(barRoot);
    }

    string ActiveMode()
    {
        // The first active controller in this order wins; for example, if both blurActive and
        // smudgeActive are true, the panel treats the tool as Blur.
        if (blurBrush != null && blurBrush.blurActive) return ModeBlur;
        if (smudgeBrush != null && smudgeBrush.smudgeActive) return ModeSmudge;
        if (sharpenBrush != null && sharpenBrush.sharpenActive) return ModeSharpen;
        if (thinBrush != null && thinBrush.thinActive) return ModeThin;
        if (streakBrush != null && streakBrush.streakActive) return ModeStreak;
        return null;
    }

    bool EnsureBar()
    {
        // Idempotent: Initialize and Update can both call it, and only the first successful call
        // builds anything.
        if (barRoot != null) return true;
        if (uiRoot == null) return false;
        var central = uiRoot.Q<VisualElement>("central-tool-settings");
        // Host fallback chain: the tool-settings slot, then the viewport overlay, then the app
        // element, then the document root itself.
        if (central == null) central = uiRoot.Q<VisualElement>("viewport-overlay") ?? uiRoot.Q<VisualElement>("app") ?? uiRoot;
        barRoot = new VisualElement();
        barRoot.name = "blur-smudge-sharpen-options";
        // The full-width wrapper ignores picking so the empty space around the centered bar does
        // not swallow viewport clicks; the inner bar keeps normal picking.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        var bar = new VisualElement();
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.alignItems = Align.Center;
        bar.style.height = 48; bar.style.paddingLeft = 8; bar.style.paddingRight = 8;
        bar.style.paddingTop = 5; bar.style.paddingBottom = 5;
        bar.style.backgroundColor = PanelBg;
        bar.style.borderTopLeftRadius = bar.style.borderTopRightRadius = bar.style.borderBottomLeftRadius = bar.style.borderBottomRightRadius = 10;
        bar.style.borderTopWidth = bar.style.borderBottomWidth = bar.style.borderLeftWidth = bar.style.borderRightWidth = 1;
        bar.style.borderTopColor = bar.style.borderBottomColor = bar.style.borderLeftColor = bar.style.borderRightColor = EdgeCol;

        modeDrop = new DarkDropdown();
        modeDrop.name = "blur-group-mode-dropdown";
        modeDrop.theme = theme;
        modeDrop.valuePrefix = "Mode: ";
        modeDrop.SetChoices(new List<string>(ModeNames));
        modeDrop.SetRowTooltips(new List<string>(ModeTips));
        modeDrop.tooltip = "Mode: which Blur-group brush. Blur, Smudge, Sharpen, Thin and Streak all work on the paint already under the brush.";
        modeDrop.style.width = 150;
        modeDrop.style.flexShrink = 0;
        modeDrop.style.marginRight = 8;
        modeDrop.SetIndex(System.Array.IndexOf(ModeIds, current));
        // Guards the index before it is used to look up ModeIds, so an out-of-range index from the
        // dropdown is ignored.
        modeDrop.onIndexChanged += i => { if (i >= 0 && i < ModeIds.Length) OnToggle(ModeIds[i]); };
        bar.Add(modeDrop);

        // Amount + Falloff as compact NUMBER capsules - the same component + value formatting as the
        // brush size/falloff chips. Width tuned so the wider falloff value fits its capsule.
        chipBar = new PopupChipBar(uiDocument, theme);
        // chipWidth is assigned before each BuildChip call: Amount is built at 126, Falloff at
        // 118, and Momentum is built while it is still 118.
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        chipBar.chipWidth = 126f;
        // The getter and setter go through CurrentAmount and SetAmount, so this one chip edits
        // whichever of the five tools is current.
        amountChip = chipBar.BuildChip("Amount", 0f, 1f,
            () => CurrentAmount(), v => SetAmount(v), v => v.ToString("0.00"),
            "How strong the effect is under the brush.");
        bar.Add(amountChip);
        chipBar.chipWidth = 118f;
        bar.Add(chipBar.BuildChip("Falloff", 0f, 1f,
            () => CurrentFalloff(), v => SetFalloff(v), v => v.ToString("0.00"),
            "How softly the effect fades from the brush center to its edge."));
        // Only Streak uses Momentum, so SyncChipVisibility hides this chip in every other mode.
        momentumChip = chipBar.BuildChip("Momentum", 0f, 1f,
            () => streakMomentum, v => SetMomentum(v), v => v.ToString("0.00"),
            "How long the paint keeps running after you release the button.");
        bar.Add(momentumChip);

        // Thin: what the thinned-away edge of a line turns into (blend / darken / erase).
        edgesDrop = new DarkDropdown();
        edgesDrop.name = "thin-edges-dropdown";
        edgesDrop.theme = theme;
        edgesDrop.valuePrefix = "Edges: ";
        edgesDrop.SetChoices(new List<string> { "Blend", "Darken", "Erase" });
        edgesDrop.SetRowTooltips(new List<string> {
            "Blend: the thinned-away edge takes the AVERAGE of the colors around it, leaving the bright line out - works on a single layer.",
            "Darken: the thinned-away edge takes the color of the dark gap next to it.",
            "Erase: the thinned-away edge goes transparent - the line thins on its own layer and whatever is below shows through.",
        });
        edgesDrop.tooltip = "Edges: what the Thin brush turns the outside of a line into. Blend keeps the surface color.";
        edgesDrop.style.width = 140;
        edgesDrop.style.flexShrink = 0;
        edgesDrop.style.marginLeft = 6;
        // Row indices 0 to 2 match the Blend, Darken and Erase values that SetEdgeMode clamps to.
        edgesDrop.SetIndex(thinEdgeMode);
        edgesDrop.onIndexChanged += i => SetEdgeMode(i);
        bar.Add(edgesDrop);

        chipBar.EnsurePopup();
        // momentumChip exists only from this point, so the cache is cleared to make sure the first
        // sync actually applies visibility.
        lastChipMode = null; SyncChipVisibility();

        barRoot.Add(bar);
        central.Add(barRoot);
        // Starts hidden even though it is attached; Update decides when to show it.
        barRoot.style.display = DisplayStyle.None;
        return true;
    }

    void OnToggle(string mode)
    {
        // current is set before the tools panel switches tools, so RefreshValues below already
        // shows the new tool's values; Update later agrees once ActiveMode reports the same tool.
        current = mode;
        if (toolsPanel != null)
        {
            if (mode == ModeBlur) toolsPanel.SelectBlur();
            else if (mode == ModeSmudge) toolsPanel.SelectSmudge();
            else if (mode == ModeSharpen) toolsPanel.SelectSharpen();
            else if (mode == ModeThin) toolsPanel.SelectThin();
            else if (mode == ModeStreak) toolsPanel.SelectStreak();
        }
        if (chipBar != null) chipBar.RefreshValues();
        SyncChipVisibility();
    }

    void SyncChipVisibility()
    {
        // Returns before caching while the bar is unbuilt, so the first call after EnsureBar still
        // applies visibility.
        if (momentumChip == null) return;
        if (lastChipMode == current) return;
        lastChipMode = current;
        momentumChip.style.display = current == ModeStreak ? DisplayStyle.Flex : DisplayStyle.None;
        if (edgesDrop != null) edgesDrop.style.display = current == ModeThin ? DisplayStyle.Flex : DisplayStyle.None;
        // In PaintOver Opacity Mode, Blur Strength is driven by the selected color's alpha - hide the manual dial.
        if (amountChip != null) { bool lockAmount = current == ModeBlur && blurBrush != null && blurBrush.amountFromOpacity; amountChip.style.display = lockAmount ? DisplayStyle.None : DisplayStyle.Flex; }
    }

    float CurrentAmount()
    {
        // Any mode not matched here, including Blur, reads the Blur values; CurrentFalloff,
        // SetAmount and SetFalloff use the same fallback.
        if (current == ModeSmudge) return smudgeStrength;
        if (current == ModeSharpen) return sharpenAmount;
        if (current == ModeThin) return thinAmount;
        if (current == ModeStreak) return streakAmount;
        return blurAmount;
    }
    float CurrentFalloff()
    {
        if (current == ModeSmudge) return smudgeFalloff;
        if (current == ModeSharpen) return sharpenFalloff;
        if (current == ModeThin) return thinFalloff;
        if (current == ModeStreak) return streakFalloff;
        return blurFalloff;
    }
    void SetAmount(float v)
    {
        // Clamped before storing and saving, so for example 1.3 is stored as 1 and -0.2 as 0.
        v = Mathf.Clamp01(v);
        if (current == ModeSmudge) { smudgeStrength = v; UserPreferences.SaveSmudgeStrength(v); }
        else if (current == ModeSharpen) { sharpenAmount = v; UserPreferences.SaveSharpenAmount(v); }
        else if (current == ModeThin) { thinAmount = v; UserPreferences.SaveThinAmount(v); }
        else if (current == ModeStreak) { streakAmount = v; UserPreferences.SaveStreakAmount(v); }
        else { blurAmount = v; UserPreferences.SaveBlurAmount(v); }
        // Pushes every tool's values, not just the edited one; this is simple and leaves every
        // brush matching the panel.
        PushAllToBrushes();
    }
    void SetFalloff(float v)
    {
        v = Mathf.Clamp01(v);
        if (current == ModeSmudge) { smudgeFalloff = v; UserPreferences.SaveSmudgeFalloff(v); }
        else if (current == ModeSharpen) { sharpenFalloff = v; UserPreferences.SaveSharpenFalloff(v); }
        else if (current == ModeThin) { thinFalloff = v; UserPreferences.SaveThinFalloff(v); }
        else if (current == ModeStreak) { streakFalloff = v; UserPreferences.SaveStreakFalloff(v); }
        else { blurFalloff = v; UserPreferences.SaveBlurFalloff(v); }
        PushAllToBrushes();
    }

    void SetMomentum(float v)
    {
        streakMomentum = Mathf.Clamp01(v);
        UserPreferences.SaveStreakMomentum(streakMomentum);
        PushAllToBrushes();
    }

    // Thin's Edges setting: 0 blend (single layer) / 1 darken (single layer) / 2 erase (own layer).
    public void SetEdgeMode(int mode)
    {
        // Out-of-range modes are pinned to the nearest valid one, so 5 becomes 2 (Erase) and -1
        // becomes 0 (Blend).
        thinEdgeMode = Mathf.Clamp(mode, 0, 2);
        UserPreferences.SaveThinEdgeMode(thinEdgeMode);
        PushAllToBrushes();
    }

    void PushAllToBrushes()
    {
        // Each brush is null-checked on its own, so a missing controller is skipped while the
        // others still update.
        if (blurBrush != null) { blurBrush.blurAmount = blurAmount; blurBrush.blurFalloff = blurFalloff; }
        if (smudgeBrush != null) { smudgeBrush.smudgeStrength = smudgeStrength; smudgeBrush.smudgeFalloff = smudgeFalloff; }
        if (sharpenBrush != null) { sharpenBrush.sharpenAmount = sharpenAmount; sharpenBrush.sharpenFalloff = sharpenFalloff; }
        if (thinBrush != null) { thinBrush.thinAmount = thinAmount; thinBrush.thinFalloff = thinFalloff; thinBrush.edgeMode = thinEdgeMode; }
        if (streakBrush != null) { streakBrush.streakAmount = streakAmount; streakBrush.streakFalloff = streakFalloff; streakBrush.streakMomentum = streakMomentum; }
    }
}
