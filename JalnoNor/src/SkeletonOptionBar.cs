/*
 * Builds and drives the Skeleton tool's UI Toolkit controls: a top options row and a sidebar More
 * page, both built in code on first need and wired to the tool's settings object. Control runs one
 * way: a button or chip writes a field on the settings, then either asks the tool to regenerate
 * through Changed or Chip, or only saves, and SyncFromTool then repaints every label and lit state
 * from those settings. Update polls each frame for state that nothing pushes here: whether the
 * sidebar page is open, the selection count, and the shared paint engine's brush colour and
 * opacity. EnsureBar must run before anything shows, and it also builds the More page.
 */
using UnityEngine;
using UnityEngine.UIElements;

// Options bar (the top overlay) and the More... page for the Skeleton tool.
//
// The bar holds Pattern / From / chips ribbon / color swatch / Opacity /
// Generate / More..., in the central tool settings area. "More..." opens the
// right options page, which has every detail: the outline source, the bars,
// the pockets, the wrap, the pattern detail, and what gets written into
// Normal and Height.
//
// Draw the outline by brushing - drag over the faces, Shift removes, Enter
// generates.
public class SkeletonOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public SkeletonTool tool;
    public ModeController modeController;
    /// <summary>
    /// Last open state Update saw for the sidebar page; when the page's real state differs from it,
    /// Update knows the page opened or closed by another route.
    /// </summary>
    public bool optionsOpen;

    /// <summary>
    /// Outer row added to the central settings container; its display style is the shown/hidden
    /// switch that Update checks.
    /// </summary>
    private VisualElement barRoot;
    private VisualElement panel;
    /// <summary>
    /// Content column of the More page inside the sidebar column; it stays null until EnsureMore
    /// succeeds, and its being set is what stops EnsureMore from building twice.
    /// </summary>
    private VisualElement moreRoot;
    /// <summary>
    /// Non-null exactly while the pattern list is on screen; TogglePatternPopup uses that as its
    /// open flag.
    /// </summary>
    private VisualElement patternPopup;

    /// <summary>
    /// Two separate chip bars, one for the top row and one for the More page, each with its own
    /// popup.
    /// </summary>
    private PopupChipBar chipBar;
    private PopupChipBar moreChips;

    private Button patternBtn, moreBtn;
    private Button roundBtn, cutBtn, insetBtn;
    private Button d64, d256, d512, d1024, d2048;
    private Label countLabel;
    private Button colorBtn;
    private VisualElement colorSwatch;
    private Label colorLabel;
    private Button opacityBtn;
    private Button fromBtn;
    private Button facesBtn;
    private Button trackBtn;
    private Button hideTrackBtn;
    private Button fenceBtn;
    private Button wrapFlatBtn, wrapAcrossBtn, wrapAlongBtn, wrapAroundBtn;
    /// <summary>
    /// Last text written to the Opacity button; SyncOpacity skips its work when the new text
    /// matches, and SyncColor clears it to force a rewrite.
    /// </summary>
    private string lastOpacityText = "";
    /// <summary>
    /// Sentinel with alpha 0: SyncSwatch always compares against a colour whose alpha is forced to
    /// 1, so the first call never matches and always paints the swatch.
    /// </summary>
    private Color lastSwatch = new Color(-1, 0, 0, 0);

    /// <summary>
    /// Static so the generated icon is built at most once and shared by every instance.
    /// </summary>
    private static Texture2D iconFallback;

    /// <summary>
    /// Null when no tool is assigned; most handlers test it first because buttons can fire with no
    /// tool set.
    /// </summary>
    private SkeletonSettings S
    {
        get { return tool != null ? tool.settings : null; }
    }

    // ------------------------------------------------------------------
    // Shown / hidden
    // ------------------------------------------------------------------

    public void SetVisible(bool on)
    {
        // Showing builds the bar on first use; if the document is not ready, barRoot stays null
        // and SyncFromTool below returns at once.
        if (on) EnsureBar();
        if (barRoot != null)
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // Hiding also closes the page and every popup, so none is left floating over the viewport
        // without its bar.
        if (!on)
        {
            CloseOptionsPage();
            ClosePatternPopup();
            if (chipBar != null) chipBar.ClosePopup();
            if (moreChips != null) moreChips.ClosePopup();
            return;
        }
        // Settings may have changed while the bar was hidden, so values and lit states are pulled
        // fresh and the chips re-read the theme colours.
        SyncFromTool();
        if (chipBar != null) chipBar.RefreshTheme();
        if (moreChips != null) moreChips.RefreshTheme();
    }

    // ------------------------------------------------------------------
    // Sync
    // ------------------------------------------------------------------

    public void SyncFromTool()
    {
        // Reads the settings into the controls and writes no setting; it needs the row to exist
        // and a tool with settings.
        if (barRoot == null || S == null) return;
        if (chipBar != null) chipBar.RefreshValues();
        if (moreChips != null) moreChips.RefreshValues();

        if (patternBtn != null)
        {
            // Clamped so an out-of-range stored layout still names a pattern; for example, with
            // five names a stored 7 would show name 4.
            int layout = Mathf.Clamp(S.layout, 0, SkeletonPattern.LayoutNames.Length - 1);
            patternBtn.text = SkeletonPattern.LayoutNames[layout];
            patternBtn.tooltip = "Pattern: " + SkeletonPattern.LayoutTips[layout] + ". Click to choose another.";
        }

        // The More button is always drawn unlit; the page's open state is not shown on it.
        SyncToggle(moreBtn, false);
        SyncToggle(roundBtn, S.roundCorners);
        // Round and 45 share one bool, so exactly one of the two is lit.
        SyncToggle(cutBtn, !S.roundCorners);
        SyncToggle(insetBtn, S.insetLine);
        // Only an exact match lights a detail button; a value that is none of these five leaves
        // the whole row unlit.
        SyncToggle(d64, S.detail == 64);
        SyncToggle(d256, S.detail == 256);
        SyncToggle(d512, S.detail == 512);
        SyncToggle(d1024, S.detail == 1024);
        SyncToggle(d2048, S.detail == 2048);

        if (countLabel != null) countLabel.text = SelectText();

        // Source 0 is Faces, 1 Track and 2 Fence; the From button is lit for either non-Faces
        // source, so source 1 shows "From: Track" lit.
        bool track = S.source == 1, fence = S.source == 2;
        if (fromBtn != null) fromBtn.text = fence ? "From: Fence" : track ? "From: Track" : "From: Faces";
        SyncToggle(fromBtn, fence || track);
        SyncToggle(facesBtn, S.source == 0);
        SyncToggle(trackBtn, track);
        SyncToggle(fenceBtn, fence);
        SyncToggle(hideTrackBtn, S.hideTrackPaint);

        // The lit style, like the other toggles.
        SyncToggle(wrapFlatBtn, S.wrapMode == 0);
        SyncToggle(wrapAcrossBtn, S.wrapMode == 1);
        SyncToggle(wrapAlongBtn, S.wrapMode == 2);
        SyncToggle(wrapAroundBtn, S.wrapMode == 3);
        SyncColor();   // also refreshes the Opacity line, which depends on Color
    }

    private void Update()
    {
        // The real open state is read once so both branches below act on the same answer.
        bool open = OptionsPageOpen();

        // Bar gone (the tab went away): the page goes with it.
        if (barRoot == null || barRoot.style.display != DisplayStyle.Flex)
        {
            if (open) CloseOptionsPage();
            // Reset so that when the bar returns with the page open, the mismatch check below sees
            // a change and syncs.
            optionsOpen = false;
            return;
        }

        if (open != optionsOpen)
        {
            optionsOpen = open;
            SyncToggle(moreBtn, false);
            // The page opened or closed by another route: refresh it when it
            // opens, close its popup when it closes.
            if (open) SyncFromTool(); else if (moreChips != null) moreChips.ClosePopup();
        }

        // The textbox count (dots placed, faces brushed, track name).
        if (countLabel != null && tool != null)
        {
            // The label is only reassigned when its text differs, not every frame.
            string c = SelectText();
            if (countLabel.text != c) countLabel.text = c;
        }

        // The paint settings that colour the biomech (the shared Decal brush).
        SyncSwatch();
        // Swatch and opacity are polled because the brush colour and target opacity live on the
        // paint engine and brush settings, which other tools can change without telling this bar;
        // both return early when nothing changed.
        SyncOpacity();

        // The top chips tick every frame while the bar shows; the More chips tick only while the
        // page is open and are given no root element.
        if (chipBar != null) chipBar.Tick(barRoot);
        if (moreChips != null && moreRoot != null && open) moreChips.Tick(null);
    }

    // ------------------------------------------------------------------
    // The More... page
    // ------------------------------------------------------------------

    private ModeController MC()
    {
        // Looked up on first need, inactive objects included, and cached in the field.
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    public bool OptionsPageOpen()
    {
        // The open state is held by the sidebar page helper and mode controller, not by this
        // class.
        return ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.SkeletonOptions);
    }

    public void ToggleOptionsPage()
    {
        // The page content is built first, in case EnsureBar ran before the sidebar column could
        // be made.
        EnsureMore();
        ModeController mc = MC();
        if (mc != null) mc.OnTabClicked(ModeController.UIMode.SkeletonOptions);
        // Refreshes so a page that has just opened shows current values.
        SyncFromTool();
    }

    public void CloseOptionsPage()
    {
        ModeController mc = MC();
        // optionsOpen is cleared here directly, so Update sees no mismatch on its next pass and
        // does not treat this close as one made by another route.
        if (mc != null) mc.CloseSkeletonOptions();
        if (moreChips != null) moreChips.ClosePopup();
        optionsOpen = false;
    }

    // The textbox: how much you have picked, or that nothing is picked yet.
    // In Fence source the textbox walks you through the phases: place dots,
    // close on the first, then edit.
    private string SelectText()
    {
        // Returns an empty string when there is no tool or settings.
        if (tool == null || S == null) return "";
        if (S.source == 2)
        {
            SkeletonFence f = tool.fence;
            // A fence with no dots, or no fence object, gets the first-phase instruction.
            if (f == null || f.Count == 0)
                return "Outline: fence - click dots round the area";
            // While placing, the loop is still open; for example, 5 dots placed gives "Outline:
            // fence, 5 dots (click the first dot to close)".
            if (f.placing)
                return "Outline: fence, " + f.Count + " dots (click the first dot to close)";
            return "Outline: fence, " + f.Count + " dots";
        }
        if (S.source == 1)
        {
            // A null path is shown as no track picked; otherwise the track's label is quoted.
            RibbonPathData path = tool.OutlineTrack();
            return path == null ? "Outline: no track picked - click one" : "Outline: track \"" + path.Label() + "\"";
        }
        // Any source other than 1 or 2 falls through to the Faces count, and a missing selection
        // counts as 0.
        return (tool.selection != null ? tool.selection.selectedCount : 0) + " faces selected";
    }

    // A setting just changed: let the tool redo the biomech, then refresh the bar.
    private void Changed()
    {
        // Order matters: the tool updates from the new settings first, then the bar reads them
        // back, so the controls show the settings as they stand afterwards.
        if (tool != null) tool.SettingsChanged();
        SyncFromTool();
    }

    // ------------------------------------------------------------------
    // The bar row
    // ------------------------------------------------------------------

    private void EnsureBar()
    {
        // Built once; the null checks below let a later SetVisible retry if the document was not
        // ready.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // Prefers the central tool settings slot, then the viewport overlay, then the app element,
        // and finally the document root itself.
        VisualElement s = root.Q<VisualElement>("central-tool-settings");
        if (s == null)
            s = root.Q<VisualElement>("viewport-overlay") ?? root.Q<VisualElement>("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "skeleton-options";
        // Ignore lets presses on the empty parts of the row pass through to what lies beneath; the
        // panel and its buttons still take them.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = new VisualElement();
        StylePanel(panel.style);
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        // A fixed height for the row, so the buttons keep their places.
        panel.style.height = 48;

        // ---- FIXED START: pattern, the source toggle -----------------
        patternBtn = MakeButton("Random", "Choose the pattern");
        patternBtn.style.width = 110;
        patternBtn.style.unityTextAlign = TextAnchor.MiddleLeft;
        patternBtn.clicked += TogglePatternPopup;
        panel.Add(patternBtn);

        // A button, not a switch: one word saying where the biomech's outline
        // comes from right now, like the pattern button says which pattern.
        // Faces -> Fence -> Faces; Track comes from the More page.
        fromBtn = MakeButton("From: Faces",
            "Where the biomech's outline comes from. Faces: brush over the faces. Fence: click dots round the area right here - click the first dot to close the loop and it fills; drag the dots to reshape. (Track, in More..., uses a Track tool path.) Click to switch Faces / Fence.");
        fromBtn.clicked += () =>
        {
            // Toggles only between Fence and Faces: Fence (2) goes to Faces (0), while Faces or
            // Track (1) goes to Fence.
            if (tool != null && S != null) tool.SetSource(S.source == 2 ? 0 : 2);
        };
        panel.Add(fromBtn);

        panel.Add(MakeDivider());

        // ---- CENTRAL RIBBON: the value chips, with a popup on click --
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 118;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        // The chip shows the stored 0-1 brightness as a percent, and 80 when there are no
        // settings; dragging to 65 stores 0.65.
        VisualElement fenceBrightChip = chipBar.BuildChip("Fence:", 0f, 100f,
            () => (S != null ? S.fenceBrightness * 100f : 80f),
            v =>
            {
                if (S == null) return;
                S.fenceBrightness = Mathf.Clamp01(v / 100f);
                // Saved and redrawn only: fence brightness does not go through Changed, so moving
                // it never regenerates the biomech.
                S.Save();
                if (tool != null && tool.fenceOverlay != null) tool.fenceOverlay.MarkDirty();
            },
            v => Mathf.RoundToInt(v) + "%",
            "Brightness of the fence line (From: Fence). Low = a faint dark line that stays out of the way of the biomech; high = bright.");
        // A snap step of 1 keeps the chip on whole percents.
        chipBar.SetChipSnapStep(fenceBrightChip, 1f);
        fenceBrightChip.style.marginRight = 8;
        panel.Add(fenceBrightChip);

        // Stored as a fraction of the bar width, clamped to 0-1.5: a chip value of 150 stores 1.5,
        // and 45 stores 0.45.
        VisualElement chamChip = chipBar.BuildChip("Chamfer:", 0f, 150f,
            () => (S != null ? S.chamfer * 100f : 45f),
            v => { if (S != null) { S.chamfer = Mathf.Clamp(v / 100f, 0f, 1.5f); Changed(); } },
            v => Mathf.RoundToInt(v) + "%",
            "Width of the flat bevel running down every pocket wall, as a percent of the bar width. 0 = a hard vertical step; larger = a wider angled edge.");
        chipBar.SetChipSnapStep(chamChip, 1f);
        chamChip.style.marginRight = 8;
        panel.Add(chamChip);

        chipBar.EnsurePopup();

        panel.Add(MakeDivider());

        // ---- FIXED MIDDLE: Color, Opacity (the shared Decal brush) ----
        // A small swatch of the brush colour followed by the mode text, and an
        // Opacity text button.
        colorBtn = MakeButton("", "");
        colorBtn.style.flexDirection = FlexDirection.Row;
        colorBtn.style.alignItems = Align.Center;
        colorSwatch = new VisualElement();
        colorSwatch.pickingMode = PickingMode.Ignore;
        colorSwatch.style.width = 12;
        colorSwatch.style.height = 12;
        colorSwatch.style.marginRight = 6;
        colorSwatch.style.borderTopLeftRadius = 2; colorSwatch.style.borderTopRightRadius = 2;
        colorSwatch.style.borderBottomLeftRadius = 2; colorSwatch.style.borderBottomRightRadius = 2;
        Color cq = new Color(1f, 1f, 1f, 0.35f);
        colorSwatch.style.borderTopWidth = 1; colorSwatch.style.borderBottomWidth = 1;
        colorSwatch.style.borderLeftWidth = 1; colorSwatch.style.borderRightWidth = 1;
        colorSwatch.style.borderTopColor = cq; colorSwatch.style.borderBottomColor = cq;
        colorSwatch.style.borderLeftColor = cq; colorSwatch.style.borderRightColor = cq;
        colorBtn.Add(colorSwatch);
        colorLabel = new Label("Color: Off");
        colorLabel.pickingMode = PickingMode.Ignore;
        colorLabel.style.paddingLeft = 0; colorLabel.style.paddingRight = 0;
        colorLabel.style.marginLeft = 0; colorLabel.style.marginRight = 0;
        colorBtn.Add(colorLabel);
        colorBtn.clicked += () =>
        {
            if (S == null) return;
            // Off -> Pockets -> Inset -> Frame -> Off. Inset colours only the
            // pocket floors; Frame takes the rest of the selection.
            switch (S.colorMode)
            {
                // The stored numbers are not in click order (0 Off, 1 Pockets, 2 Frame, 3 Inset),
                // so Pockets (1) steps to Inset (3), Inset steps to Frame (2), and any other value
                // resets to Off.
                case 0: S.colorMode = 1; break;
                case 1: S.colorMode = 3; break;
                case 3: S.colorMode = 2; break;
                default: S.colorMode = 0; break;
            }
            Changed();
        };
        panel.Add(colorBtn);

        // Starting text only; SyncColor clears the cache and calls SyncOpacity, which always
        // rewrites it.
        opacityBtn = MakeButton("Opacity: Off", "");
        opacityBtn.style.marginLeft = 6;
        opacityBtn.clicked += () =>
        {
            if (S == null) return;
            // Flips copy opacity; the text and lit state follow because Changed runs SyncFromTool,
            // which reaches SyncColor and SyncOpacity.
            S.copyOpacity = !S.copyOpacity;
            Changed();
        };
        panel.Add(opacityBtn);

        panel.Add(MakeDivider());

        // ---- FIXED END: Generate, More... ----------------------------
        Button gen = MakeButton("Generate", "Cut a biomech into the selected faces (Enter). Press again to re-roll it. To make another one, just select new faces - the first one stays.");
        gen.AddToClassList("accent-fill");
        // Generate is a plain action with no lit state, so no field holds it.
        gen.clicked += () => { if (tool != null) tool.Generate(); };
        panel.Add(gen);

        panel.Add(MakeDivider());

        moreBtn = MakeButton("More...", "Brush, bars, pocket depths and what gets written, in the right sidebar");
        moreBtn.clicked += ToggleOptionsPage;
        panel.Add(moreBtn);

        barRoot.Add(panel);
        // Attached hidden; SetVisible decides when it shows, and Update treats any display other
        // than Flex as the bar being gone.
        s.Add(barRoot);
        barRoot.style.display = DisplayStyle.None;

        // The More page is part of this same box: built now, shown on demand.
        EnsureMore();
    }

    // ------------------------------------------------------------------
    // More... (the right options page)
    // ------------------------------------------------------------------

    private void EnsureMore()
    {
        // Runs once; if the sidebar column cannot be built, it returns without setting moreRoot,
        // so a later call tries again.
        if (moreRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        VisualElement col = ToolOptionsSidebarPage.Build(uiDocument.rootVisualElement,
            "skeleton-options-sidebar", "skeleton-options-column");
        if (col == null) return;

        moreRoot = new VisualElement();
        moreRoot.name = "skeleton-more";
        moreRoot.style.flexDirection = FlexDirection.Column;

        // A second chip bar, wider than the top row's and owned by the page; the Chip helper
        // builds every page slider through it.
        moreChips = new PopupChipBar(uiDocument, theme);
        moreChips.chipWidth = 146;
        moreChips.useValueBar = true;
        moreChips.compactChip = true;

        // ---- Select: where the outline comes from ----
        VisualElement sel = ToolOptionsSidebarPage.Section("Select");

        // One way: brush over the faces. Drag on the model marks them, Shift
        // removes, double-click a flat face marks the panel.
        facesBtn = MakeButton("Faces", "Outline = the faces you brush over (drag, Shift removes, double-click a flat panel).");
        facesBtn.clicked += () => { if (tool != null) tool.SetSource(0); };
        sel.Add(facesBtn);

        // The other way: a fence drawn right here in the view, clicked round
        // the pattern's area.
        fenceBtn = MakeButton("Fence", "Outline = a fence drawn right here: click dots round the area, click the first dot to close and fill it. Drag dots to reshape, click an edge to add one.");
        fenceBtn.clicked += () => { if (tool != null) tool.SetSource(2); };
        sel.Add(fenceBtn);

        // The third way: a track the Track tool has drawn.
        trackBtn = MakeButton("Track", "Outline = a track: draw a loop round the area with the Track tool, then click it here. The curve is the exact outer edge; reshape the track and the biomech re-fits.");
        trackBtn.clicked += () => { if (tool != null) tool.SetSource(1); };
        sel.Add(trackBtn);

        hideTrackBtn = MakeButton("Hide track paint", "From Track: switch the outline track's own paint off so only the biomech shows. Its channels can be turned back on in the Track tool.");
        // Hide track paint is only saved and relit; it does not regenerate.
        hideTrackBtn.clicked += () => { if (S != null) { S.hideTrackPaint = !S.hideTrackPaint; S.Save(); SyncFromTool(); } };
        sel.Add(hideTrackBtn);

        // The one page slider with refits false: a change is clamped and saved, but the biomech is
        // not redone.
        Chip(sel, "Flat angle:", 1f, 89f, 1f, () => S.flatAngleDeg, v => S.flatAngleDeg = v,
            v => Mathf.RoundToInt(v) + " deg",
            "Double-click takes the connected faces turned less than this from the one you clicked - a whole flat panel in one go.", false);

        Button clear = MakeButton("Clear selection", "Deselect every face (Esc). The biomech you made stays.");
        // Syncs right away so the face count in the label updates now rather than on the next
        // frame.
        clear.clicked += () => { if (tool != null) tool.ClearSelection(); SyncFromTool(); };
        sel.Add(clear);

        // The same label is the count that SyncFromTool and Update rewrite; this text is only its
        // starting value.
        countLabel = Hint("0 faces selected");
        sel.Add(countLabel);
        sel.Add(Hint("Faces: drag on the model to select faces. Shift+drag removes. Double-click selects a flat panel. The brush is the shared brush Size: [ and ] change it. Fence: click dots round the area, click the first dot to close and fill. Track: draw a loop with the Track tool, click it here, Generate."));
        moreRoot.Add(sel);

        // ---- Bars, Pockets, Write ----
        VisualElement bars = ToolOptionsSidebarPage.Section("Bars");
        // Stored as a 0-1 fraction and shown as a 1-100 percent; 35 on the chip stores 0.35.
        Chip(bars, "Bar width:", 1f, 100f, 1f, () => S.barWidth * 100f,
            v => S.barWidth = v / 100f, v => Mathf.RoundToInt(v) + "%",
            "Rim and crossbar width. 100% = the widest bars that still leave one pocket in the selection. The rim and the bars are always the same width; wide bars mean fewer bays.", true);
        Chip(bars, "Density:", 1f, 10f, 1f, () => S.density, v => S.density = v,
            v => Mathf.RoundToInt(v).ToString(),
            "How many sections (bays) the crossbars cut the part into along its long side: 1 = one, 10 = ten. A long thin part gets a few more. Hub: spokes; Free: number of bars.", true);
        Chip(bars, "Turn:", 0f, 179f, 1f, () => S.turnDeg, v => S.turnDeg = v,
            v => Mathf.RoundToInt(v) + " deg",
            "Turns the pattern on the surface. 0 runs the bars along the selection's long side.", true);
        Chip(bars, "Corner chamfer:", 0f, 100f, 1f, () => S.cornerCut * 100f,
            v => S.cornerCut = v / 100f, v => Mathf.RoundToInt(v) + "%",
            "Corner chamfer: how much each pocket's corners are cut, seen from above (the first Chamfer). 0 = sharp corners, 100 = big cuts. Round or 45 beside it picks rounded or straight 45 degree cuts.", true);

        roundBtn = MakeButton("Round", "Pocket corners are filleted");
        roundBtn.clicked += () => { if (S != null) { S.roundCorners = true; Changed(); } };
        bars.Add(roundBtn);
        cutBtn = MakeButton("45", "Pocket corners are cut at 45 degrees");
        cutBtn.clicked += () => { if (S != null) { S.roundCorners = false; Changed(); } };
        bars.Add(cutBtn);
        moreRoot.Add(bars);

        VisualElement pockets = ToolOptionsSidebarPage.Section("Pockets");
        Chip(pockets, "Open:", 0f, 100f, 1f, () => S.openShare * 100f,
            v => S.openShare = v / 100f, v => Mathf.RoundToInt(v) + "%",
            "Share of pockets cut deep (open). The rest are shallow (filled). Usually one end of the part leans open and the other filled.", true);
        Chip(pockets, "Solid:", 0f, 60f, 1f, () => S.solidShare * 100f,
            v => S.solidShare = v / 100f, v => Mathf.RoundToInt(v) + "%",
            "Chance a pocket is left solid.", true);
        Chip(pockets, "Open depth:", 0f, 100f, 1f, () => S.openDepth * 100f,
            v => S.openDepth = v / 100f, v => Mathf.RoundToInt(v) + "%",
            "How deep the open pockets are cut.", true);
        Chip(pockets, "Filled depth:", 0f, 100f, 1f, () => S.filledDepth * 100f,
            v => S.filledDepth = v / 100f, v => Mathf.RoundToInt(v) + "%",
            "How deep the filled pockets sit.", true);
        insetBtn = MakeButton("Inset line", "A thin groove just inside each filled pocket");
        insetBtn.clicked += () => { if (S != null) { S.insetLine = !S.insetLine; Changed(); } };
        pockets.Add(insetBtn);
        moreRoot.Add(pockets);

        // The seam wrap: Flat / Across / Along / Around.
        VisualElement wrap = ToolOptionsSidebarPage.Section("Wrap");
        wrapFlatBtn = MakeButton("Flat", "The biomech is cut on one face and stops at an edge.");
        wrapFlatBtn.clicked += () => { if (tool != null) tool.SetWrap(0); SyncFromTool(); };
        wrap.Add(wrapFlatBtn);
        wrapAcrossBtn = MakeButton("Across", "Over an edge the biomech's WIDTH crosses: the outline is unfolded flat, the pattern cut at full size, then folded back over the corner and down the far face. Both ends are tried.");
        wrapAcrossBtn.clicked += () => { if (tool != null) tool.SetWrap(1); SyncFromTool(); };
        wrap.Add(wrapAcrossBtn);
        wrapAlongBtn = MakeButton("Along", "Over an edge the biomech's HEIGHT crosses (its up-down). Turn on the Bars page swaps which is which.");
        wrapAlongBtn.clicked += () => { if (tool != null) tool.SetWrap(2); SyncFromTool(); };
        wrap.Add(wrapAlongBtn);
        // Around: instead of one fold over one edge the biomech walks sideways
        // round the surface until Length runs out.
        wrapAroundBtn = MakeButton("Around", "ALL THE WAY ROUND the part: the biomech walks sideways round the surface until it gets back to where it started, or until Length runs out.");
        wrapAroundBtn.clicked += () => { if (tool != null) tool.SetWrap(3); SyncFromTool(); };
        wrap.Add(wrapAroundBtn);
        // Snap step 0.5; 0 or below reads "all round", 3 reads "3x" and 2.5 reads "2.5x" through
        // the 0.# format.
        Chip(wrap, "Length:", 0f, 20f, 0.5f, () => S.wrapLength, v => S.wrapLength = v,
            v => v <= 0f ? "all round" : v.ToString("0.#") + "x",
            "Around only: how far round the part, in biomech heights. 0 = until it meets itself.", true);
        wrap.Add(Hint("Same as the PBR Decal's Wrap. Across / Along fold over one edge each side; Around keeps going. Faces two folds from the main face are close, not exact."));
        moreRoot.Add(wrap);

        VisualElement write = ToolOptionsSidebarPage.Section("Write");
        // Height and Normal snap in steps of 5 up to 300 percent, which stores up to 3.0.
        Chip(write, "Height:", 0f, 300f, 5f, () => S.heightAmount * 100f,
            v => S.heightAmount = v / 100f, v => Mathf.RoundToInt(v) + "%",
            "How far the pockets press into the Height channel.", true);
        Chip(write, "Normal:", 0f, 300f, 5f, () => S.normalAmount * 100f,
            v => S.normalAmount = v / 100f, v => Mathf.RoundToInt(v) + "%",
            "How strongly the pocket walls light, in the Normal channel.", true);
        // Relief starts at 5 percent, so this chip never stores less than 0.05.
        Chip(write, "Relief:", 5f, 300f, 5f, () => S.reliefScale * 100f,
            v => S.reliefScale = v / 100f, v => Mathf.RoundToInt(v) + "%",
            "How deep a full-depth pocket is, as a percent of the bar width. Deeper = steeper walls in the Normal.", true);
        Chip(write, "Max angle:", 5f, 90f, 1f, () => S.maxAngleDeg, v => S.maxAngleDeg = v,
            v => Mathf.RoundToInt(v) + " deg",
            "Faces turned more than this from the selection's average normal are left alone.", true);

        Label detailLabel = new Label("Pattern detail (pixels on its long side):");
        detailLabel.pickingMode = PickingMode.Ignore;
        detailLabel.style.width = Length.Percent(100);
        detailLabel.style.fontSize = 12;
        detailLabel.style.marginTop = 2;
        detailLabel.style.color = new Color(0.78f, 0.80f, 0.84f, 1f);
        write.Add(detailLabel);

        VisualElement dRow = new VisualElement();
        dRow.style.flexDirection = FlexDirection.Row;
        dRow.style.width = Length.Percent(100);
        d64 = MakeButton("64", "Pattern image 64 pixels along its long side (instant, rough - for blocking out)");
        // Each detail button writes one fixed size and regenerates; SyncFromTool lights the one
        // that matches S.detail.
        d64.clicked += () => { if (S != null) { S.detail = 64; Changed(); } };
        dRow.Add(d64);
        d256 = MakeButton("256", "Pattern image 256 pixels along its long side (snappiest, softest)");
        d256.clicked += () => { if (S != null) { S.detail = 256; Changed(); } };
        dRow.Add(d256);
        d512 = MakeButton("512", "Pattern image 512 pixels along its long side (fast)");
        d512.clicked += () => { if (S != null) { S.detail = 512; Changed(); } };
        dRow.Add(d512);
        write.Add(dRow);

        VisualElement dRow2 = new VisualElement();
        dRow2.style.flexDirection = FlexDirection.Row;
        dRow2.style.width = Length.Percent(100);
        dRow2.style.marginTop = 6;
        d1024 = MakeButton("1024", "Pattern image 1024 pixels along its long side");
        d1024.clicked += () => { if (S != null) { S.detail = 1024; Changed(); } };
        dRow2.Add(d1024);
        d2048 = MakeButton("2048", "Pattern image 2048 pixels along its long side (sharpest, slowest)");
        d2048.clicked += () => { if (S != null) { S.detail = 2048; Changed(); } };
        dRow2.Add(d2048);
        write.Add(dRow2);

        Button remove = MakeButton("Remove biomech", "Take the biomech you just made back off the model (Delete). Ctrl+Z puts it back.");
        remove.clicked += () => { if (tool != null) tool.RemoveCurrent(); };
        write.Add(remove);

        write.Add(Hint("Writes into the Decals layer of Normal and Height. Move or turn it later with the Decal tool or the Pointer."));
        moreRoot.Add(write);

        // Space out the children of every section.
        for (int i = 0; i < moreRoot.childCount; i++)
            ToolOptionsSidebarPage.SpaceChildren(moreRoot[i]);

        // The popup is prepared once every page chip exists, then the page is placed in the
        // sidebar column.
        moreChips.EnsurePopup();
        col.Add(moreRoot);
    }

    /// <summary>One More... slider chip. Settings that change the fit redo the
    /// biomech; the others are just saved.
    /// </summary>
    private void Chip(VisualElement row, string name, float min, float max, float snap,
        System.Func<float> get, System.Action<float> set, System.Func<float, string> format,
        string tooltip, bool refits)
    {
        // The getter falls back to the slider minimum when there are no settings, so the lambdas
        // passed in can read S without their own null checks.
        VisualElement chip = moreChips.BuildChip(name, min, max,
            () => S != null ? get() : min,
            v =>
            {
                if (S == null) return;
                set(v);
                // The settings' own Clamp runs after every set, before the refit or the save.
                S.Clamp();
                // Refitting settings go to the tool and the rest are only saved; this path does
                // not call SyncFromTool.
                if (refits) { if (tool != null) tool.SettingsChanged(); }
                else S.Save();
            },
            format, tooltip);
        moreChips.SetChipSnapStep(chip, snap);
        chip.style.marginRight = 6;
        row.Add(chip);
    }

    // ------------------------------------------------------------------
    // Pattern popup
    // ------------------------------------------------------------------

    private void TogglePatternPopup()
    {
        // A second click on the button closes an open list instead of making another.
        if (patternPopup != null) { ClosePatternPopup(); return; }
        if (uiDocument == null || S == null) return;

        VisualElement root = uiDocument.rootVisualElement;
        // Hosted in the app element, or else the root, so the absolutely placed list sits over
        // other UI rather than inside the row.
        VisualElement host = root.Q<VisualElement>("app") ?? root;

        patternPopup = new VisualElement();
        patternPopup.AddToClassList("dark-popup");
        patternPopup.style.position = Position.Absolute;
        patternPopup.style.width = 260;

        for (int i = 0; i < SkeletonPattern.LayoutNames.Length; i++)
        {
            // Copied on each loop pass so each item's handler keeps its own index, not the loop's
            // final value.
            int idx = i;
            Button item = new Button();
            item.AddToClassList("dark-popup-item");
            item.text = SkeletonPattern.LayoutNames[i] + "  -  " + SkeletonPattern.LayoutTips[i];
            item.style.unityTextAlign = TextAnchor.MiddleLeft;
            // The current layout is drawn bold and, when a theme is found, in the accent colour.
            if (i == S.layout)
            {
                if (theme != null) item.style.color = theme.GetAccentVivid();
                item.style.unityFontStyleAndWeight = FontStyle.Bold;
            }
            item.clicked += () =>
            {
                // Closes first, so the list is gone before the regeneration that Changed starts.
                ClosePatternPopup();
                if (S == null) return;
                S.layout = idx;
                Changed();
            };
            patternPopup.Add(item);
        }

        // Placed 4 pixels below the button's bottom-left corner, converted from world space into
        // the host's space.
        Rect wb = patternBtn.worldBound;
        Vector2 loc = host.WorldToLocal(new Vector2(wb.xMin, wb.yMax + 4f));
        patternPopup.style.left = loc.x;
        patternPopup.style.top = loc.y;
        host.Add(patternPopup);

        // Trickle-down on the root sees each pointer press before its target does, so a press
        // anywhere outside the list can close it.
        root.RegisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);
    }

    /// <summary>
    /// Walks up from the pressed element; a press inside the list or on the pattern button leaves
    /// the list open, because closing on the button's press would let its click open the list
    /// again.
    /// </summary>
    private void OnRootPointerDown(PointerDownEvent evt)
    {
        if (patternPopup == null) return;
        VisualElement v = evt.target as VisualElement;
        while (v != null)
        {
            if (v == patternPopup || v == patternBtn) return;
            v = v.parent;
        }
        ClosePatternPopup();
    }

    public void ClosePatternPopup()
    {
        if (patternPopup == null) return;
        // Removed from whatever holds it, then the field is cleared so the popup counts as closed.
        if (patternPopup.parent != null) patternPopup.parent.Remove(patternPopup);
        patternPopup = null;
        // Unregisters the root handler, matching the single registration made on each opening.
        if (uiDocument != null && uiDocument.rootVisualElement != null)
            uiDocument.rootVisualElement.UnregisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);
    }

    // ------------------------------------------------------------------
    // Paint settings (shared with the Decal Tool)
    // ------------------------------------------------------------------

    /// <summary>The pressed look of a toggle button.</summary>
    private void SyncToggle(Button b, bool on)
    {
        if (b == null) return;
        // The theme is looked up on first need because toggles can be synced before EnsureBar has
        // set it.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            // The lit style uses both the classes and, when a theme is found, inline accent
            // colours.
            b.AddToClassList("accent-fill");
            b.AddToClassList("accent-fg");
            if (theme != null)
            {
                b.style.backgroundColor = theme.GetAccentFill();
                b.style.color = theme.GetAccentVivid();
            }
        }
        else
        {
            b.RemoveFromClassList("accent-fill");
            b.RemoveFromClassList("accent-fg");
            // Null keywords drop the inline colours so the stylesheet's look comes back.
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
        }
    }

    // The colour painted in the Color modes: the paint engine's brush colour.
    private Color BrushColor()
    {
        // A missing tool, decal tool or paint engine gives white.
        if (tool != null && tool.decalTool != null && tool.decalTool.paintEngine != null)
            return tool.decalTool.paintEngine.brushColor;
        return Color.white;
    }

    private void SyncSwatch()
    {
        if (colorSwatch == null) return;
        Color c = BrushColor();
        // Alpha is forced to 1 so the swatch shows the hue even for a see-through brush.
        c.a = 1f;
        if (c == lastSwatch) return;
        lastSwatch = c;
        colorSwatch.style.backgroundColor = c;
    }

    // The Opacity line: Copy ON puts the brush's target opacity into the
    // coloured area; OFF leaves Opacity alone.
    private void SyncOpacity()
    {
        if (opacityBtn == null || S == null) return;
        // Target alpha is clamped to 0-1 and reads as 100 percent with no brush settings; 0.37
        // shows "Opacity: 37%".
        float val = tool != null && tool.brushSettings != null
            ? Mathf.Clamp01(tool.brushSettings.targetAlpha) : 1f;
        bool colorOn = S.colorMode != 0;
        string t = S.copyOpacity
            ? "Opacity: " + Mathf.RoundToInt(val * 100f) + "%"
            : "Opacity: Off";
        // The lit state and tooltip are set only when the text changes; the text does not include
        // the colour mode, so SyncColor clears the cache to force the tooltip's Color note to
        // update.
        if (t == lastOpacityText) return;
        lastOpacityText = t;
        opacityBtn.text = t;
        SyncToggle(opacityBtn, S.copyOpacity);
        opacityBtn.tooltip = "On: the colored area (Color: Pockets / Inset / Frame) is also see-through at the PBR Opacity chip (now " + Mathf.RoundToInt(val * 100f) + "%) - a window. Needs Color on" + (colorOn ? "" : " (it is Off)") + " and the mesh marked Transparent in the MESHES list. Change the Opacity chip, then any setting (or Generate), to use the new value.";
    }

    private void SyncColor()
    {
        if (colorBtn == null || S == null) return;
        // 0 Off, 1 Pockets, 2 Frame, 3 Inset.
        string[] modeNames = { "Color: Off", "Color: Pockets", "Color: Frame", "Color: Inset" };
        string[] tips =
        {
            "Off: the biomech writes only Normal and Height. Click: put the current brush color into the knocked-out pockets.",
            "Pockets: the current brush color (the swatch) goes into the knocked-out pockets, walls and all. Click: Inset.",
            "Frame: the current brush color (the swatch) covers the selection EXCEPT the knocked-out pockets. Click: color off.",
            "Inset: the current brush color (the swatch) goes only on the flat floor of each pocket - not the chamfer walls or the inset groove. A window you can recolor later. Click: Frame."
        };
        // Clamped to 0-3 so both arrays can always be indexed; a stored 5 shows Inset.
        int m = Mathf.Clamp(S.colorMode, 0, 3);
        if (colorLabel != null) colorLabel.text = modeNames[m];
        colorBtn.tooltip = tips[m] + " Painted into the Decals color layer; pick a new brush color and change any setting (or Generate) to use it.";
        SyncToggle(colorBtn, m != 0);
        lastOpacityText = "";
        SyncOpacity();
        // Dimmed to 0.45 while Color is Off, full strength in any colour mode.
        colorSwatch.style.opacity = (m == 0 ? 0.45f : 1f);
        SyncSwatch();
    }

    // ------------------------------------------------------------------
    // Style helpers
    // ------------------------------------------------------------------

    private static void StylePanel(IStyle ps)
    {
        // The rounded dark panel look with faint white edges, applied to the row's panel.
        ps.paddingLeft = 8; ps.paddingRight = 8; ps.paddingTop = 5; ps.paddingBottom = 5;
        ps.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        ps.borderTopLeftRadius = 10; ps.borderTopRightRadius = 10;
        ps.borderBottomLeftRadius = 10; ps.borderBottomRightRadius = 10;
        ps.borderTopWidth = 1; ps.borderBottomWidth = 1; ps.borderLeftWidth = 1; ps.borderRightWidth = 1;
        Color cream = new Color(1f, 1f, 1f, 0.14f);
        ps.borderTopColor = cream; ps.borderBottomColor = cream; ps.borderLeftColor = cream; ps.borderRightColor = cream;
    }

    private static Label Hint(string text)
    {
        // Small grey text that wraps across the full row width and ignores the pointer.
        return new Label(text)
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                fontSize = 11, whiteSpace = WhiteSpace.Normal,
                width = Length.Percent(100), marginTop = 4,
                color = new Color(0.62f, 0.65f, 0.7f, 1f)
            }
        };
    }

    /// <summary>
    /// Every button gets the same two classes, a 28 px height and a 6 px right gap, which spaces
    /// the row without extra elements.
    /// </summary>
    private static Button MakeButton(string label, string tooltip)
    {
        Button b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        IStyle s = b.style;
        s.height = 28;
        s.marginLeft = 0; s.marginRight = 6; s.marginTop = 0; s.marginBottom = 0;
        return b;
    }

    /// <summary>
    /// A thin vertical rule between button groups; picking is ignored so it never takes a click.
    /// </summary>
    private static VisualElement MakeDivider()
    {
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                width = 1, height = 22,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f),
                marginLeft = 2, marginRight = 8
            }
        };
    }

    public static Texture2D SkeletonIcon()
    {
        // A loaded resource wins; otherwise the cached drawing is returned, so the pixel loop runs
        // at most once.
        Texture2D tex = Resources.Load<Texture2D>("Icons/skeleton");
        if (tex != null) return tex;
        if (iconFallback != null) return iconFallback;
        // Fallback: a frame with cut corners and zigzag bars, white on transparent.
        Color32[] px = new Color32[64 * 64];
        Color32 clear = new Color32(0, 0, 0, 0);
        Color32 ice = new Color32(255, 255, 255, 255);
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // Pixel centres are mapped to -1..1: x 0 gives -0.984 and x 63 gives 0.984.
                float u = (x + 0.5f) / 64f * 2f - 1f;
                float v = (y + 0.5f) / 64f * 2f - 1f;
                float au = Mathf.Abs(u), av = Mathf.Abs(v);
                // Positive outside a rectangle of half-size 0.86 by 0.56, negative inside it.
                float frame = Mathf.Max(au - 0.86f, av - 0.56f);  // outside the rectangle
                // Positive past the diagonal where au + av = 1.2; the 0.7071 factor scales it to a
                // distance across that diagonal, like frame.
                float cross = (au + av - 1.2f) * 0.7071f;         // past the cut corners
                float rim = Mathf.Max(frame, cross);
                // Solid in a band 0.13 deep just inside the combined edge.
                bool solid = rim <= 0 && rim > -0.13f;            // the rim, a sliver in
                // Zigzag bars across the inside, in thirds.
                bool bar = false;
                if (rim <= 0)
                {
                    // Maps u from -0.86..0.86 to t 0..3; u 0 gives t 1.5, so k is 1 and f is 0.5.
                    float t = (u + 0.86f) / (2f * 0.86f / 3f);    // which third
                    int k = Mathf.FloorToInt(t);
                    float f = t - k;
                    // Even thirds climb from v -0.56 to 0.56 and odd thirds fall back; for u 0, w
                    // = 0.56 - 0.5 * 1.12 = 0, a bar through the centre.
                    float w = (k % 2 == 0) ? -0.56f + f * (2f * 0.56f) : 0.56f - f * (2f * 0.56f);
                    // The bar's half-thickness is 0.11 in v.
                    bar = Mathf.Abs(v - w) < 0.11f;
                }
                // Row-major index; SetPixels32 fills from the bottom row, so y 0 is the icon's
                // bottom.
                if (solid || bar) px[y * 64 + x] = ice;
                else px[y * 64 + x] = clear;
            }
        // RGBA32 with no mipmaps; Apply uploads the pixels.
        iconFallback = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        iconFallback.SetPixels32(px);
        iconFallback.Apply();
        return iconFallback;
    }

    private void OnDestroy()
    {
        // Closing the popup also unregisters the root pointer handler, and then both built trees
        // are detached from their parents.
        ClosePatternPopup();
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
        if (moreRoot != null && moreRoot.parent != null) moreRoot.parent.Remove(moreRoot);
    }
}
