/*
 * Builds and drives the option bar for the Bump tool. Initialize must run first: it stores the
 * document and tool, loads Height's Relief and the tool's preferences, then builds the bar once
 * and hides it. Each frame, Update checks the tool's IsActive. When the bar becomes visible it
 * pushes the tool's current values into every control and re-applies relief to the engine; when it
 * becomes hidden it closes the popups. Controls write straight into BumpToolController setters,
 * while relief is held and applied by this class.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// ==============================================================================
//  BumpSettingsPanel
// ------------------------------------------------------------------------------
//  The bar that sits above the viewport while the Bump tool is active. It is
//  BumpToolController's UI.
//
//  It is built on the shared PopupChipBar, which owns the popup machinery.
//  Everything tool-specific lives here.
//
//  Which controls are shown depends on the destination. The bar swaps them
//  rather than disabling them:
//
//      Height  -> Gray + Relief (a view setting applied to the engine)
//      Normal  -> Relief for the stamped normal
//
//  Height's Relief is a view setting: changing it restyles what is already
//  painted. Normal's Relief is baked into the map as you paint, so it only
//  affects strokes painted afterwards.
// ==============================================================================
public class BumpSettingsPanel : MonoBehaviour
{
    public BumpToolController bumpTool;
    public PaintEngine paintEngine;
    public UIThemeController theme;
    public StampManager stampManager;
    public StampsWindowController stampsWindow;

    /// <summary>
    /// None of the tool's own keys covers Height's Relief, so this panel stores it and applies it
    /// to the engine.
    /// </summary>
    public const string KeyRelief = "smp.bump.relief";

    static readonly Color PanelBg = new Color(0.05f, 0.07f, 0.09f, 0.92f);
    static readonly Color EdgeCol = new Color(1f, 1f, 1f, 0.14f);

    /// <summary>
    /// Height's Relief multiplier, kept in 0..8 because both Initialize and ApplyRelief clamp it.
    /// It is 1 until preferences load.
    /// </summary>
    float relief = 1f;

    UIDocument    uiDocument;
    VisualElement barRoot;

    PopupChipBar     chipBar;
    SegmentedControl modeSeg;
    SegmentedControl destSeg;
    DarkDropdown     profileDrop;

    VisualElement reliefChip;
    VisualElement normalReliefChip;
    VisualElement grayChip;

    BumpBrushCell brushCell;
    /// <summary>
    /// Visibility from the previous Update. The sync work runs only when this changes, so a visible
    /// frame costs just a Tick and a non-forced brush refresh.
    /// </summary>
    bool          lastShown;

    public void Initialize(UIDocument doc, BumpToolController tool, PaintEngine engine)
    {
        uiDocument = doc;
        bumpTool   = tool;
        // A null engine keeps the inspector-assigned paintEngine, but the tool is assigned
        // unconditionally, so a null tool leaves every control inert and the bar never shows.
        if (engine != null) paintEngine = engine;

        // These lookups include inactive objects and must happen before EnsureBar, because the
        // controls and brush cell capture theme, stampManager and stampsWindow at build time.
        if (theme        == null) theme        = FindObjectOfType<UIThemeController>(true);
        if (stampManager == null) stampManager = FindObjectOfType<StampManager>(true);
        if (stampsWindow == null) stampsWindow = FindObjectOfType<StampsWindowController>(true);

        // Out-of-range stored values are clamped, for example 12 becomes 8. The value reaches the
        // engine only later, through ApplyRelief on the first show.
        relief = Mathf.Clamp(PlayerPrefs.GetFloat(KeyRelief, 1.0f), 0f, 8f);
        // Loaded before EnsureBar so each control's initial selection reflects the persisted tool
        // state.
        if (bumpTool != null) bumpTool.LoadPreferences();

        EnsureBar();
        // Also covers a second Initialize, where EnsureBar returns early without hiding an
        // existing bar.
        HideBar();
    }

    void Update()
    {
        // If EnsureBar could not build (no root element), barRoot stays null and nothing here
        // retries, so the bar stays hidden.
        bool shown = barRoot != null && bumpTool != null && bumpTool.IsActive;

        if (shown != lastShown)
        {
            lastShown = shown;
            if (shown)
            {
                // Tool values may have changed while the bar was hidden, for instance through
                // LoadPreferences, so every control is re-read on each show.
                if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
                if (modeSeg != null) modeSeg.SetValue(bumpTool.raise ? "raise" : "carve");
                if (destSeg != null) destSeg.SetValue(bumpTool.writeNormalChannel ? "normal" : "height");
                if (profileDrop != null) profileDrop.SetIndex(bumpTool.profile);
                SyncChipVisibility();
                RefreshBrushCell(force: true);
                // This is where a relief loaded in Initialize first reaches the engine; the call
                // also rewrites the pref.
                ApplyRelief(relief);
            }
            else
            {
                if (chipBar != null) chipBar.ClosePopup();
                if (profileDrop != null) profileDrop.ClosePopup();
            }
        }

        // Runs every hidden frame, not only on the transition, so the bar is re-hidden even if its
        // display was changed elsewhere.
        if (!shown) { HideBar(); return; }

        barRoot.style.display = DisplayStyle.Flex;
        if (chipBar != null) chipBar.Tick(barRoot);
        // Non-forced refresh each frame lets the cell follow Gray changes; forced refreshes are
        // kept for transitions and destination swaps.
        RefreshBrushCell(force: false);
    }

    public void ApplyRelief(float value)
    {
        // This range matches the Relief chip's slider, for example 9.3 becomes 8.
        relief = Mathf.Clamp(value, 0f, 8f);
        PlayerPrefs.SetFloat(KeyRelief, relief);
        if (paintEngine != null) paintEngine.SetBumpStrength(relief);
    }

    // ----------------------------------------------------------------------
    //  Build
    // ----------------------------------------------------------------------

    void EnsureBar()
    {
        // Idempotent: a repeated call keeps the existing bar and controls.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        var host = uiDocument.rootVisualElement;
        // The first named container found wins; otherwise the bar attaches to the document root.
        var parent = host.Q("central-tool-settings")
                  ?? host.Q("viewport-overlay")
                  ?? host.Q("app") ?? host;

        barRoot = new VisualElement { name = "bump-options" };
        // The full-width outer row ignores picking so clicks beside the rail fall through, while
        // the rail and its children keep the default picking.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection  = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems     = Align.Center;

        var rail = new VisualElement();
        rail.style.flexDirection = FlexDirection.Row;
        rail.style.alignItems = Align.Center;
        rail.style.height = 48;
        rail.style.paddingLeft = 8f;
        rail.style.paddingRight = 8f;
        rail.style.paddingTop = 5f;
        rail.style.paddingBottom = 5f;
        rail.style.backgroundColor = PanelBg;
        rail.style.borderTopLeftRadius = rail.style.borderTopRightRadius = 10f;
        rail.style.borderBottomLeftRadius = rail.style.borderBottomRightRadius = 10f;
        rail.style.borderTopWidth = rail.style.borderBottomWidth = 1f;
        rail.style.borderLeftWidth = rail.style.borderRightWidth = 1f;
        rail.style.borderTopColor = rail.style.borderBottomColor =
        rail.style.borderLeftColor = rail.style.borderRightColor = EdgeCol;

        // 1. The brush preview.
        brushCell = new BumpBrushCell();
        brushCell.stampManager = stampManager;
        brushCell.stampsWindow = stampsWindow;
        rail.Add(brushCell.Build());

        // 2. Raise / Carve. Mode and Gray are one input in two
        //    vocabularies: Carve sets Gray to black, Raise sets it to white.
        modeSeg = new SegmentedControl(theme);
        modeSeg.autoWidth = true;
        // SetRaise also moves Gray to 0 or 1, so chip values are refreshed to show the new Gray.
        modeSeg.onChange = v =>
        {
            if (bumpTool != null) bumpTool.SetRaise(v != "carve");
            if (chipBar != null) chipBar.RefreshValues();
        };
        // With no tool the segment starts on Raise, matching the tool's default.
        bool raise = bumpTool == null || bumpTool.raise;
        var modeField = modeSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "raise", label = "Raise",
                tooltip = "Raise: the stroke pushes the surface out." },
            new SegmentedControl.Option { value = "carve", label = "Carve",
                tooltip = "Carve: the stroke cuts the surface in. Panel lines, dents, scratches." },
        }, raise ? "raise" : "carve");
        modeField.style.marginRight = 8f;
        rail.Add(modeField);

        // 3. Where the stroke goes: the height or the normal channel.
        destSeg = new SegmentedControl(theme);
        destSeg.autoWidth = true;
        // Switching destination swaps the chips and forces a brush refresh through
        // SyncChipVisibility.
        destSeg.onChange = v =>
        {
            if (bumpTool != null) bumpTool.SetWriteNormalChannel(v == "normal");
            SyncChipVisibility();
        };
        bool normalDest = bumpTool != null && bumpTool.writeNormalChannel;
        var destField = destSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "height", label = "Height",
                tooltip = "Height: sculpt a real scalar. Strokes build up and Relief re-lights it afterwards. Best inside JalnoNor." },
            new SegmentedControl.Option { value = "normal", label = "Normal",
                tooltip = "Normal: stamp a normal map. Baked at paint time, and the only one that exports - glTF has no height slot." },
        }, normalDest ? "normal" : "height");
        destField.style.marginRight = 8f;
        rail.Add(destField);

        // 4. Profile.
        profileDrop = new DarkDropdown();
        profileDrop.theme = theme;
        // Dropdown indices equal the profile constants, from Round = 0 to Peak = 3, and SetProfile
        // clamps any index into that range.
        profileDrop.SetChoices(new List<string>(BumpToolController.ProfileNames));
        profileDrop.SetIndex(bumpTool != null ? bumpTool.profile : 0);
        profileDrop.tooltip =
            "Profile: the stroke's cross-section. Round is a dome, Chisel a flat floor with angled walls, Soft a gentle swell, Peak a narrow crease.";
        profileDrop.style.width = 96f;
        profileDrop.style.flexShrink = 0f;
        profileDrop.style.marginRight = 8f;
        profileDrop.onIndexChanged += i => { if (bumpTool != null) bumpTool.SetProfile(i); };
        rail.Add(profileDrop);

        // 5. Controls.
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        const string depthHint =
            "Depth: how far one stroke moves the surface. Stroke again to go further.";

        // The slider spans 0.02..1 and shows percentages, for example 0.25 is shown as "25%".
        rail.Add(chipBar.BuildChip("Depth", 0.02f, 1f,
            () => bumpTool != null ? bumpTool.step : 0.25f,
            v => { if (bumpTool != null) bumpTool.SetStep(v); },
            v => Mathf.RoundToInt(v * 100f) + "%",
            depthHint));

        // Gray: the signed height value a Height stroke paints toward.
        grayChip = chipBar.BuildChip("Gray", 0f, 1f,
            () => bumpTool != null ? bumpTool.grayValue : 1f,
            v =>
            {
                // SetGray can flip raise when the value is off 50%, for example 0.3 sets Carve. At
                // exactly 50% raise is left unchanged.
                if (bumpTool != null) bumpTool.SetGray(v);
                // Keeps the segment in step with any flip that SetGray made.
                SyncModeSeg();
            },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "Gray: the height value this stroke paints toward. WHITE raises, " +
            "BLACK carves, 50% does nothing - the same signed gray a picked " +
            "texture uses. Depth still sets how far one stroke gets there. " +
            "Height only.");
        rail.Add(grayChip);

        // Height's Relief: a view setting applied to the engine, so turning
        // it down restyles every painted scalar without touching a pixel.
        reliefChip = chipBar.BuildChip("Relief", 0f, 8f,
            () => relief, ApplyRelief,
            v => v.ToString("0.0") + "x",
            "Relief: how hard the painted height catches the light. " +
            "A view setting - turning it down does not flatten what you painted.");
        rail.Add(reliefChip);

        // Normal's Relief controls the stamped normal, so it is hidden while
        // the destination is Height.
        normalReliefChip = chipBar.BuildChip("Relief", 0f, 32f,
            () => bumpTool != null ? bumpTool.normalRelief : 8f,
            v => { if (bumpTool != null) bumpTool.SetNormalRelief(v); },
            v => v.ToString("0.0"),
            "Relief: how steep the stamped normal is. " +
            "BAKED into the map as you paint - unlike Height's Relief, changing it does not restyle what is already down.");
        rail.Add(normalReliefChip);

        chipBar.EnsurePopup();
        // Initial chip visibility follows the tool's destination at build time.
        SyncChipVisibility();

        barRoot.Add(rail);
        parent.Add(barRoot);
        // Built hidden; Update makes it visible once the tool is active.
        barRoot.style.display = DisplayStyle.None;
    }

    // ----------------------------------------------------------------------
    //  Destination-dependent rails
    // ----------------------------------------------------------------------
    //
    //  Each destination owns its own relief chip.

    void SyncChipVisibility()
    {
        // With no tool this falls back to Height, showing Gray and Height's Relief.
        bool normal = bumpTool != null && bumpTool.writeNormalChannel;
        if (reliefChip != null)       reliefChip.style.display       = normal ? DisplayStyle.None : DisplayStyle.Flex;
        if (normalReliefChip != null) normalReliefChip.style.display = normal ? DisplayStyle.Flex : DisplayStyle.None;
        // Gray is hidden for Normal because SignedStep there takes its sign from Raise/Carve
        // instead of from Gray.
        if (grayChip != null)         grayChip.style.display         = normal ? DisplayStyle.None : DisplayStyle.Flex;
        RefreshBrushCell(force: true);
    }

    void SyncModeSeg()
    {
        if (modeSeg == null || bumpTool == null) return;
        modeSeg.SetValue(bumpTool.raise ? "raise" : "carve");
    }

    /// <summary>
    /// Normal previews with the cell's flat gray; Height previews with the
    /// gray the stroke paints.
    /// </summary>
    void RefreshBrushCell(bool force)
    {
        if (brushCell == null) return;
        // With no tool the cell also shows flat gray.
        Color gray = bumpTool == null || bumpTool.writeNormalChannel
            ? brushCell.flatGray
            : bumpTool.GrayColor;
        brushCell.Refresh(gray, force);
    }

    void HideBar()
    {
        if (barRoot != null) barRoot.style.display = DisplayStyle.None;
        if (chipBar != null) chipBar.ClosePopup();
        if (profileDrop != null) profileDrop.ClosePopup();
    }

    /// <summary>
    /// Popups are closed on destroy just as on hide; the bar element itself stays in the document.
    /// </summary>
    void OnDestroy()
    {
        if (chipBar != null) chipBar.ClosePopup();
        if (profileDrop != null) profileDrop.ClosePopup();
    }
}
