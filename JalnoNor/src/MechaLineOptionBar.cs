/*
 * Builds the "Panel Lines" tool's option controls at runtime and keeps them in step with the
 * tool's settings. EnsureBar builds a slim row of chips and buttons inside the shared UIDocument.
 * EnsureMore builds a sidebar page and moves several of the bar's buttons into its Track section.
 * Each click or chip drag writes to MechaLineSettings (or calls the tool directly) and notifies
 * the tool. SyncFromTool then repaints every toggle, label and enabled state from that state.
 * Update polls each frame for sidebar open/close changes made elsewhere, and refreshes the pick
 * label, the color swatch and the chip bars.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Options for the "Panel Lines" tool (MechaLineTool). A slim bar (Lines / Width chips,
/// Round / Chamfer line type, Generate and "More...") is built at runtime under
/// "central-tool-settings" (or "viewport-overlay"). "More..." opens a sidebar page
/// (ToolOptionsSidebarPage) with the Track, Lines, Path, Panel rules, Ends and Relief
/// sections. Every control reads and writes the tool's MechaLineSettings and tells the
/// tool about each change.
/// </summary>
public class MechaLineOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;           // same UIDocument as the other tool bars
    public UIThemeController theme;         // the app theme, used for the toggled buttons' accent colors
    /// <summary>
    /// Source of the settings, the picked track (target), the shaper, the overlay and the paint
    /// engine; every use checks it for null.
    /// </summary>
    public MechaLineTool tool;
    public ModeController modeController;   // the "More..." sidebar page is opened and closed through ModeController
    // true while the More sidebar page is open
    public bool optionsOpen;
    /// <summary>
    /// Stays null until EnsureBar succeeds. Its display style is what Update and SetVisible treat
    /// as "bar shown".
    /// </summary>
    private VisualElement barRoot;
    private VisualElement panel;            // the bar's content panel (styled box)
    /// <summary>
    /// Stays null until EnsureMore finds a sidebar column; EnsureMore returns early while it is
    /// set, so the page is built once.
    /// </summary>
    private VisualElement moreRoot;         // the More sidebar page's content
    private PopupChipBar chipBar;           // the bar's value chips
    private PopupChipBar moreChips;         // the same chip language for the More sidebar
    private Button moreBtn;
    // "Track" controls
    private Button endsBtn, colorBtn;       // line ends + paint color
    private VisualElement colorSwatch;
    private Label colorLabel;
    /// <summary>
    /// Created in EnsureBar but placed only on the More page, so it is null if the bar was never
    /// built.
    /// </summary>
    private Button revertBtn;               // "Revert": enabled only on a baked mecha-line track
    // the More sidebar's own controls, synced from the same MechaLineTool state
    private Button varyBtn, raisedBtn;
    private Button sharpBtn, levelBtn, straightBtn;    // geometry + level ops, options page only
    private Button roundBtn, chamferBtn;               // the two cross-section shapes
    private Button d64, d128, d256;
    /// <summary>
    /// Button index equals the value stored in the settings (ends, stepShape, treatment); array
    /// lengths follow the matching name tables.
    /// </summary>
    private Button[] endBtns, stepBtns, treatBtns;
    private Button flowBtn;                 // the panel rules: bundle flow
    private Label pickLabel, readLabel;

    /// <summary>
    /// Null whenever no tool is wired, which is why every click handler and chip getter checks S
    /// before touching it.
    /// </summary>
    MechaLineSettings S => tool != null ? tool.settings : null;

    /// <summary>
    /// Sentinel with alpha 0. SyncSwatch forces alpha to 1 before comparing, so no brush color can
    /// match it and the first call always paints the swatch.
    /// </summary>
    Color lastSwatch = new Color(-1, 0, 0, 0);

    /// <summary>
    /// Polls every frame rather than using callbacks: the sidebar page can be opened or closed
    /// through ModeController's tabs, and the picked track can change by clicking the model.
    /// </summary>
    void Update()
    {
        bool page = OptionsPageOpen();
        // With the bar hidden or not yet built, the page may not stay open, so it is closed and
        // the flag cleared every frame.
        if (barRoot == null || barRoot.style.display != DisplayStyle.Flex)
        {
            if (page)
                CloseOptionsPage();
            optionsOpen = false;
            return;
        }
        // Catches a change of page state made outside this class, e.g. the user clicking another
        // sidebar tab.
        if (page != optionsOpen)
        {
            // page switched (More clicked or another tool's More) - sync
            // the button states only when opening; closing hides the popup
            optionsOpen = page;
            // The More button is never drawn as toggled; the open sidebar tab itself shows that
            // state.
            SyncToggle(moreBtn, false);
            if (page) SyncFromTool();
            else moreChips?.ClosePopup();
        }
        if (pickLabel != null)
        {
            // Rebuilt each frame because the picked track can change without any call into this
            // class; the comparison avoids reassigning an unchanged text.
            string text = PickText();
            if (pickLabel.text != text) pickLabel.text = text;
        }
        SyncSwatch();
        // The bar's chips tick against barRoot; the More chips tick, with no root, only while
        // their page is open.
        chipBar?.Tick(barRoot);
        if (moreChips != null && moreRoot != null && page) moreChips.Tick(null);
    }

    // More is a sidebar tab owned by ModeController.
    ModeController MC()
    {
        // Found lazily, including inactive objects, and cached in the public field so later calls
        // skip the search.
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    public bool OptionsPageOpen()
    {
        // The real open state lives in the sidebar; optionsOpen is only this class's last seen
        // copy of it.
        return ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.MechaLineOptions);
    }

    /// <summary>
    /// Builds the page if needed and hands the click to ModeController as if its MechaLineOptions
    /// tab were clicked; optionsOpen catches up on the next Update.
    /// </summary>
    public void ToggleOptionsPage()
    {
        EnsureMore();
        var mc = MC();
        if (mc != null) mc.OnTabClicked(ModeController.UIMode.MechaLineOptions);
        SyncFromTool();
    }

    /// <summary>
    /// Safe to call when nothing is open; it also clears the flag so Update does not see a stale
    /// change.
    /// </summary>
    public void CloseOptionsPage()
    {
        var mc = MC();
        if (mc != null) mc.CloseMechaLineOptions();
        moreChips?.ClosePopup();
        optionsOpen = false;
    }

    /// <summary>
    /// Order matters: the bar is built before its display is set, and showing it resyncs values and
    /// theme colors that may have changed while it was hidden.
    /// </summary>
    public void SetVisible(bool on)     // the model-tool enable switch: the whole bar comes and goes with it
    {
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            // Hiding the bar closes the page and both chip popups so none are left floating
            // without it.
            CloseOptionsPage();
            chipBar?.ClosePopup();
            moreChips?.ClosePopup();
        }
        if (on)
        {
            SyncFromTool();
            chipBar?.RefreshTheme();     // popup cards follow the active theme
            moreChips?.RefreshTheme();   // same for the More sidebar's chips
        }
    }

    /// <summary>
    /// Pushes the current settings and target into every control. Each control is null-checked
    /// because the More page may not have been built.
    /// </summary>
    public void SyncFromTool()
    {
        // Nothing to sync before EnsureBar has run or while no tool is wired.
        if (barRoot == null || S == null) return;
        chipBar?.RefreshValues();
        moreChips?.RefreshValues();
        SyncToggle(moreBtn, false);
        // Clamped before indexing EndNames, e.g. an ends value of -1 shows the first end name and
        // lights its button.
        int end = Mathf.Clamp(S.ends, 0, MechaLineSettings.EndNames.Length - 1);
        if (endsBtn != null) endsBtn.text = "Ends: " + MechaLineSettings.EndNames[end];
        if (endBtns != null)
        {
            for (int i = 0; i < endBtns.Length; i++) SyncToggle(endBtns[i], i == end);
        }
        SyncToggle(varyBtn, S.vary);
        SyncToggle(flowBtn, S.flow);
        if (stepBtns != null)
        {
            // Exact index match: a stepShape outside the array lights no button; the same holds
            // for treatment below.
            for (int i = 0; i < stepBtns.Length; i++) SyncToggle(stepBtns[i], i == S.stepShape);
        }
        if (treatBtns != null)
        {
            for (int i = 0; i < treatBtns.Length; i++) SyncToggle(treatBtns[i], i == S.treatment);
        }
        if (readLabel != null) readLabel.text = ReadText();
        SyncToggle(raisedBtn, S.raised);
        // Profile 0 is Round and 1 is Chamfer, matching the two click handlers; any other value
        // lights neither.
        SyncToggle(roundBtn, S.profile == 0);
        SyncToggle(chamferBtn, S.profile == 1);
        SyncToggle(sharpBtn, tool != null && tool.TargetSharp());
        // Sharp corners and Level act on the picked track, so they are disabled while none is
        // picked.
        if (sharpBtn != null) sharpBtn.SetEnabled(tool != null && tool.target != null);
        if (levelBtn != null) levelBtn.SetEnabled(tool != null && tool.target != null);
        if (straightBtn != null)
            straightBtn.SetEnabled(tool != null && tool.target != null && !tool.target.closed && tool.target.Count >= 3);
        // Detail only lights a button on exactly 64, 128 or 256, the three values the buttons
        // store.
        SyncToggle(d64, S.detail == 64);
        SyncToggle(d128, S.detail == 128);
        SyncToggle(d256, S.detail == 256);
        if (colorLabel != null) colorLabel.text = S.color ? "Color: On" : "Color: Off";
        SyncToggle(colorBtn, S.color);
        // The swatch stays visible but dims to 45% opacity when painting color is off.
        if (colorSwatch != null) colorSwatch.style.opacity = S.color ? 1f : 0.45f;
        // Revert only makes sense on a track already baked into a mecha line.
        bool baked = tool != null && MechaLineTool.IsMechaLine(tool.target);
        if (revertBtn != null) revertBtn.SetEnabled(baked);
        if (pickLabel != null) pickLabel.text = PickText();
    }

    string ReadText()
    {
        // Shows a placeholder until the tool's readability check has produced a verdict.
        MechaLineReadability read = tool != null ? tool.readability : null;
        if (read == null || string.IsNullOrEmpty(read.lastVerdict))
            return "Readability: shown after the lines are built (a line needs about 2 px on the texture).";
        return "Readability: " + read.lastVerdict;
    }

    string PickText()
    {
        // Explains what to do when nothing is picked; otherwise it names the track and whether it
        // is already a mecha line.
        if (tool == null || tool.target == null) return "No track picked - click one on the model.";
        return "Picked: " + tool.target.Label() + (MechaLineTool.IsMechaLine(tool.target) ? " (mecha line)" : " (plain track - press Generate)");
    }

    /// <summary>
    /// Shared tail of every button click: the tool reacts first, then the UI is redrawn from the
    /// resulting state so toggles show what the tool holds.
    /// </summary>
    void Changed()
    {
        if (tool != null) tool.SettingsChanged();
        SyncFromTool();
    }

    void EnsureBar()
    {
        // Idempotent; if the document has no root yet it returns quietly, and the next
        // SetVisible(true) tries again.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement root = uiDocument.rootVisualElement;
        // Falls back through the known containers to the document root, so the bar always has a
        // parent.
        VisualElement host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "mechaline-options";
        // The full-width row ignores picks so its empty area does not swallow viewport clicks;
        // only the panel and its children take input.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        // one slim row - every chip takes the toolbar drag-chip look with a popup
        // control card and a value fill
        panel = new VisualElement();
        StylePanel(panel.style);
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.height = 48f;

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 100f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        // 1 to 8 with a snap of 1; the setter rounds, e.g. a drag to 3.6 stores 4 lines.
        BarChip("Lines:", 1f, 8f, 1f,
            () => S.lines, v => S.lines = Mathf.RoundToInt(v), v => Mathf.RoundToInt(v).ToString(),
            "Parallel lines in each lane, 1 to 8. With Vary on, each lane picks up to this many.");
        {
            // Built without BarChip because the value belongs to the picked track rather than
            // MechaLineSettings. It shows the track width as a percent, e.g. 0.025 shows as 2.5%
            // and a chip value of 4 stores 0.04. Without a tool it reads 4.
            VisualElement widthChip = chipBar.BuildChip("Width:", 0.5f, 25f,
                () => tool != null ? tool.TargetWidth() * 100f : 4f,
                v => { if (tool != null) tool.SetWidth(v / 100f); }, v => v.ToString("0.0") + "%",
                "The picked track's width, as a percent of the model's size. Wider = more room for the bundle and its jogs.");
            // A 0.1 snap matches the one-decimal label.
            chipBar.SetChipSnapStep(widthChip, 0.1f);
            widthChip.style.marginRight = 8f;
            panel.Add(widthChip);
        }
        // Called after the bar's chips are built.
        chipBar.EnsurePopup();
        panel.Add(MakeDivider());
        roundBtn = MakeButton("Round", "Line type: rounded lines - a cable, or a rounded groove when cut in.");
        // Writes the profile index that SyncFromTool reads back for the Round/Chamfer toggles.
        roundBtn.clicked += () => { if (S != null) { S.profile = 0; Changed(); } };
        panel.Add(roundBtn);
        chamferBtn = MakeButton("Chamfer", "Line type: a flat top with crisp 45 degree bevels down each side - machined trim, or a V-sided cut when grooved.");
        chamferBtn.clicked += () => { if (S != null) { S.profile = 1; Changed(); } };
        panel.Add(chamferBtn);
        panel.Add(MakeDivider());

        // The color toggle is built here but never added to the bar; EnsureMore places it in the
        // Track section. Its text stays empty so the swatch and colorLabel children form the
        // content.
        colorBtn = MakeButton("", "On: the lines are also painted in the current brush color (the swatch). Pick a color, then change any setting or Generate to use it.");
        colorBtn.style.flexDirection = FlexDirection.Row;
        colorBtn.style.alignItems = Align.Center;
        colorSwatch = new VisualElement();
        colorSwatch.pickingMode = PickingMode.Ignore;
        colorSwatch.style.width = 12f;
        colorSwatch.style.height = 12f;
        colorSwatch.style.marginRight = 6f;
        colorSwatch.style.borderTopLeftRadius = 2f;
        colorSwatch.style.borderTopRightRadius = 2f;
        colorSwatch.style.borderBottomLeftRadius = 2f;
        colorSwatch.style.borderBottomRightRadius = 2f;
        // Faint white border so a dark brush color still shows an outline.
        Color ring = new Color(1, 1, 1, 0.35f);
        colorSwatch.style.borderTopWidth = 1f; colorSwatch.style.borderBottomWidth = 1f;
        colorSwatch.style.borderLeftWidth = 1f; colorSwatch.style.borderRightWidth = 1f;
        colorSwatch.style.borderTopColor = ring; colorSwatch.style.borderBottomColor = ring;
        colorSwatch.style.borderLeftColor = ring; colorSwatch.style.borderRightColor = ring;
        colorBtn.Add(colorSwatch);
        colorLabel = new Label("Color: Off");
        colorLabel.pickingMode = PickingMode.Ignore;
        colorLabel.style.paddingLeft = 0f; colorLabel.style.paddingRight = 0f;
        colorLabel.style.marginLeft = 0f; colorLabel.style.marginRight = 0f;
        colorBtn.Add(colorLabel);
        // Flips the flag only; the brush color itself is read from the paint engine by SyncSwatch.
        colorBtn.clicked += () => { if (S != null) { S.color = !S.color; Changed(); } };
        {
            Button generateBtn = MakeButton("Generate", "Turn the picked track into mecha lines (Enter). Press again for a new pattern.");
            generateBtn.AddToClassList("accent-fill");
            // Calls the tool directly and skips Changed, so the toggles are not resynced here.
            generateBtn.clicked += () => { if (tool != null) tool.Generate(); };
            panel.Add(generateBtn);
        }
        // Created here but only added to the More page; the shaper buttons below are handled the
        // same way.
        revertBtn = MakeButton("Revert", "Put the picked track's old brush back (Delete). Ctrl+Z undoes it."); // shown on the More page
        revertBtn.clicked += () => { if (tool != null) tool.Revert(); };
        levelBtn = MakeButton("Level", "Put every dot of the picked line at the same height off the ground, slid along the wall it sits on (the Track's Level). Ctrl+Z undoes it.");
        // Needs both the tool and its shaper.
        levelBtn.clicked += () => { if (tool != null && tool.shaper != null) tool.shaper.Level(); };
        straightBtn = MakeButton("Straighten", "Keep the first and last dots; space every dot between evenly on the straight line from first to last, laid onto the model in one average plane (over curves and round corners too). Ctrl+Z undoes it.");
        straightBtn.clicked += () => { if (tool != null && tool.shaper != null) tool.shaper.Straighten(); };

        {
            panel.Add(MakeDivider());
            moreBtn = MakeButton("More...", "Everything else, in the right sidebar: overlay strength, color, Revert / Level / Straighten, lanes, mix, swells, jogs, hex splits, vias, the panel rules (guide recipe, flow, focus, step shape, treatment), line ends and the height / normal relief");
            // The More button toggles the page through ModeController rather than opening it
            // outright.
            moreBtn.clicked += ToggleOptionsPage;
            panel.Add(moreBtn);
        }

        barRoot.Add(panel);
        host.Add(barRoot);
        // Starts hidden; SetVisible(true) shows it.
        barRoot.style.display = DisplayStyle.None;
        // Runs after the color, Revert, Level and Straighten buttons exist, so the Track section
        // can take them.
        EnsureMore();
    }

    // one slim-bar chip
    void BarChip(string name, float min, float max, float snap,
        System.Func<float> get, System.Action<float> set, System.Func<float, string> format, string tooltip)
    {
        VisualElement chip = chipBar.BuildChip(name, min, max,
            () => S != null ? get() : min,
            v => { if (S == null) return; set(v); S.Clamp(); tool?.SettingsChanged(); },
            format, tooltip);
        chipBar.SetChipSnapStep(chip, snap);
        chip.style.marginRight = 8f;
        panel.Add(chip);
    }

    // one More-page chip
    void Chip(VisualElement row, string name, float min, float max, float snap,
        System.Func<float> get, System.Action<float> set, System.Func<float, string> format, string tooltip)
    {
        VisualElement chip = moreChips.BuildChip(name, min, max,
            () => S != null ? get() : min,
            v => { if (S == null) return; set(v); S.Clamp(); tool?.SettingsChanged(); },
            format, tooltip);
        moreChips.SetChipSnapStep(chip, snap);
        chip.style.marginRight = 6f;
        row.Add(chip);
    }

    // the More page: a sidebar page built once under its own sidebar column
    void EnsureMore()
    {
        if (moreRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // Returns the column the page's content goes into; null means there is nowhere to put it.
        VisualElement leftColumn = ToolOptionsSidebarPage.Build(uiDocument.rootVisualElement, "mechaline-options-sidebar", "mechaline-options-column");
        if (leftColumn == null) return;

        moreRoot = new VisualElement();
        moreRoot.name = "mechaline-more";
        moreRoot.style.flexDirection = FlexDirection.Column;   // sections stack vertically

        // A separate chip bar with wider chips, so its popups belong to this page.
        moreChips = new PopupChipBar(uiDocument, theme);
        moreChips.chipWidth = 146f;
        moreChips.useValueBar = true;
        moreChips.compactChip = true;

        {
            // "Track" section: overlay + paint/path controls + hints
            VisualElement trackSection = ToolOptionsSidebarPage.Section("Track");
            // Display only: it changes how strongly the overlay draws, in percent (5 to 100), and
            // marks the overlay dirty so it redraws.
            VisualElement olc = moreChips.BuildChip("Overlay:", 5f, 100f,
                () => tool != null && tool.overlay != null ? tool.overlay.GetOverlayOpacity() * 100f : 100f,
                v => { if (tool != null && tool.overlay != null) { tool.overlay.SetOverlayOpacity(v / 100f); tool.overlay.MarkDirty(); } },
                v => Mathf.RoundToInt(v) + "%", "How strongly the guide lines and dots draw over the model (display only - the paint is not changed). Turn it down to see the lines under them.");
            moreChips.SetChipSnapStep(olc, 1f);
            olc.style.marginRight = 6f;
            trackSection.Add(olc);
            sharpBtn = MakeButton("Sharp corners", "Straight runs between the dots; every line of the bundle turns its own mitred corner. Off = a smooth curve through the dots (a wide bundle folds on a tight turn).");
            // Toggles from the picked track's current corner state, not from a stored setting.
            sharpBtn.clicked += () => { if (tool != null) tool.SetSharpCorners(!tool.TargetSharp()); };
            trackSection.Add(sharpBtn);
            // Adding an element that already has a parent moves it in UI Toolkit, so these
            // controls live only on this page.
            if (colorBtn != null) trackSection.Add(colorBtn);
            if (revertBtn != null) trackSection.Add(revertBtn);
            if (levelBtn != null) trackSection.Add(levelBtn);
            if (straightBtn != null) trackSection.Add(straightBtn);
            // Kept in a field so Update and SyncFromTool can rewrite it as the pick changes.
            pickLabel = Hint(PickText());
            trackSection.Add(pickLabel);
            trackSection.Add(Hint("Click the model to start a line, then click each next point - the mecha line follows. Double-click, Enter or Esc finishes; click the first dot to close a loop; Backspace takes a dot back. Afterwards: drag a dot to move it, click the last dot to carry on, click a dot + Delete to remove it. For a curved path, draw it with the Track tool and click it here. Guide lines only show while this tool is up."));
            moreRoot.Add(trackSection);
        }

        {
            VisualElement linesSection = ToolOptionsSidebarPage.Section("Lines");
            Chip(linesSection, "Lines:", 1f, 8f, 1f, () => S.lines, v => S.lines = Mathf.RoundToInt(v), v => Mathf.RoundToInt(v).ToString(),
                "Parallel lines in each lane.");
            Chip(linesSection, "Lanes:", 1f, 4f, 1f, () => S.lanes, v => S.lanes = Mathf.RoundToInt(v), v => Mathf.RoundToInt(v).ToString(),
                "Bundles side by side across the track, each walking its own way.");
            // Stored as a fraction of a grid unit, e.g. 150% stores 1.5; Weight, Mix, Swells and
            // the other percent chips convert the same way.
            Chip(linesSection, "Spacing:", 40f, 300f, 5f, () => S.spacing * 100f, v => S.spacing = v / 100f, v => Mathf.RoundToInt(v) + "%",
                "Gap between parallel lines, in grid units (100% = one unit; a jog moves whole units).");
            Chip(linesSection, "Weight:", 30f, 300f, 5f, () => S.weight * 100f, v => S.weight = v / 100f, v => Mathf.RoundToInt(v) + "%",
                "Line thickness.");
            Chip(linesSection, "Mix:", 0f, 100f, 1f, () => S.mix * 100f, v => S.mix = v / 100f, v => Mathf.RoundToInt(v) + "%",
                "Share of lines drawn heavy (thick, dark) or thin (narrow, light) instead of normal - about 2 heavy to 3 thin.");
            Chip(linesSection, "Swells:", 0f, 100f, 1f, () => S.swells * 100f, v => S.swells = v / 100f, v => Mathf.RoundToInt(v) + "%",
                "Chance a straight run of the main line swells thick, with 45 degree steps out and back.");
            varyBtn = MakeButton("Vary", "Each lane picks its own line count (up to Lines) and style: heavy single lines, a thick core with thin sides, or even.");
            varyBtn.clicked += () => { if (S != null) { S.vary = !S.vary; Changed(); } };
            linesSection.Add(varyBtn);
            moreRoot.Add(linesSection);
        }

        {
            VisualElement pathSection = ToolOptionsSidebarPage.Section("Path");
            Chip(pathSection, "Jogs:", 0f, 100f, 1f, () => S.jogs * 100f, v => S.jogs = v / 100f, v => Mathf.RoundToInt(v) + "%",
                "How often the lines step sideways at 45 degrees.");
            // Whole units from 1 to 4; the setter rounds like the Lines chip.
            Chip(pathSection, "Jog size:", 1f, 4f, 1f, () => S.jogSize, v => S.jogSize = Mathf.RoundToInt(v), v => Mathf.RoundToInt(v).ToString(),
                "Largest sideways step, in units. Each lane keeps this much room on both sides.");
            Chip(pathSection, "Straights:", 2f, 30f, 1f, () => S.straights, v => S.straights = Mathf.RoundToInt(v), v => Mathf.RoundToInt(v).ToString(),
                "Longest straight run between jogs, in units (the shortest is a third of it).");
            // Capped at 40%, stored as 0 to 0.4; Vias uses the same range.
            Chip(pathSection, "Hex splits:", 0f, 40f, 1f, () => S.hexSplits * 100f, v => S.hexSplits = v / 100f, v => Mathf.RoundToInt(v) + "%",
                "Chance, at each bend point, of a HEX SPLIT: a single line forks round an elongated hexagon and rejoins; a bundle of lines parts round one and closes again.");
            Chip(pathSection, "Vias:", 0f, 40f, 1f, () => S.vias * 100f, v => S.vias = v / 100f, v => Mathf.RoundToInt(v) + "%",
                "Chance of a small ring at a corner of a single line.");
            moreRoot.Add(pathSection);
        }

        {
            VisualElement panelSection = ToolOptionsSidebarPage.Section("Panel rules");
            Button rec = MakeButton("Use guide recipe", "Set every panel rule the guide's way in one click: Flow on, Focus 60%, mixed 45 degree and long steps with a heavy diagonal, tapered ends, a primary / accent line mix. Lines, lanes, width and relief stay as they are.");
            rec.AddToClassList("accent-fill");
            rec.style.marginBottom = 4f;
            // Overwrites the panel rules through the settings object, then redraws every toggle so
            // the new Flow, step and treatment states show.
            rec.clicked += () => { if (S != null) { S.ApplyGuideRecipe(); Changed(); } };
            panelSection.Add(rec);
            flowBtn = MakeButton("Flow", "Give every line a direction: jogs keep heading one way (turning only at the lane edge), with a long run after each step, so steps never stack into a staircase.");
            flowBtn.clicked += () => { if (S != null) { S.flow = !S.flow; Changed(); } };
            panelSection.Add(flowBtn);
            Chip(panelSection, "Focus:", 0f, 100f, 1f, () => S.focus * 100f, v => S.focus = v / 100f, v => Mathf.RoundToInt(v) + "%",
                "Big, medium and small: gather the jogs, splits, vias and swells into one busy stretch of the line and leave the rest a quiet panel. 0% = detail spread evenly.");
            panelSection.Add(RowLabel("Step shape:"));
            {
                VisualElement row = ButtonRow();
                // Sized from StepNames; stepTips is read with the same index, so it needs an entry
                // for each step name.
                stepBtns = new Button[MechaLineSettings.StepNames.Length];
                string[] stepTips = {
                    "45 degree steps: the default, reads as a deliberate offset at any scale.",
                    "Long diagonal steps: good on long parts like legs and shield edges - carries the eye a long way.",
                    "Steep jogs: compact, for small parts where a 45 degree step would not fit.",
                    "Mixed: about half 45 degree, a third long, the rest steep."
                };
                for (int i = 0; i < stepBtns.Length; i++)
                {
                    // Copies the loop variable so each button's handler keeps its own index
                    // instead of sharing i.
                    int idx = i;
                    Button b = MakeButton(MechaLineSettings.StepNames[i], stepTips[i]);
                    b.style.marginBottom = 4f;
                    b.clicked += () => { if (S != null) { S.stepShape = idx; Changed(); } };
                    stepBtns[i] = b;
                    row.Add(b);
                }
                panelSection.Add(row);
            }
            panelSection.Add(RowLabel("Treatment:"));
            {
                VisualElement row = ButtonRow();
                // Sized from TreatmentNames; treatTips likewise needs an entry for each treatment
                // name.
                treatBtns = new Button[MechaLineSettings.TreatmentNames.Length];
                string[] treatTips = {
                    "Uniform: one width. Clean and safe where there is strong detail nearby.",
                    "Heavy diagonal: only the step's diagonal thickens - the weight change adds contrast to the whole line.",
                    "Heavy one side: the high side and the diagonal heavy, the low side light - the panel above reads as sitting higher.",
                    "Y nub: a short spur carries the diagonal on past its corner, a small Y - a mechanical, cut-in feel.",
                    "Mixed: each lane picks its own treatment."
                };
                for (int i = 0; i < treatBtns.Length; i++)
                {
                    int idx = i;
                    Button b = MakeButton(MechaLineSettings.TreatmentNames[i], treatTips[i]);
                    b.style.marginBottom = 4f;
                    b.clicked += () => { if (S != null) { S.treatment = idx; Changed(); } };
                    treatBtns[i] = b;
                    row.Add(b);
                }
                panelSection.Add(row);
            }
            // Kept in a field so SyncFromTool can show the latest verdict after a build.
            readLabel = Hint(ReadText());
            panelSection.Add(readLabel);
            panelSection.Add(Hint("From the panel line guide: give every line a direction, join in a Y not a T, cut from the form, and divide into big, medium and small. Ends > Taper thins each line into its ends, so it reads as a groove, not a sticker."));
            moreRoot.Add(panelSection);
        }

        {
            VisualElement endsSec = ToolOptionsSidebarPage.Section("Ends");
            // One button per end name; the stored index is the array position, matching the clamp
            // in SyncFromTool.
            endBtns = new Button[MechaLineSettings.EndNames.Length];
            for (int i = 0; i < endBtns.Length; i++)
            {
                int idx = i;
                Button b = MakeButton(MechaLineSettings.EndNames[i], "Line ends: " + MechaLineSettings.EndNames[i]);
                b.style.marginBottom = 4f;
                b.clicked += () => { if (S != null) { S.ends = idx; Changed(); } };
                endBtns[i] = b;
                endsSec.Add(b);
            }
            moreRoot.Add(endsSec);
        }

        {
            VisualElement reliefSection = ToolOptionsSidebarPage.Section("Relief (Height + Normal)");
            // Stored as fractions, e.g. 100% depth stores 1.0; Normal goes up to 300%, i.e. 3.0.
            Chip(reliefSection, "Depth:", 0f, 200f, 5f, () => S.depth * 100f, v => S.depth = v / 100f, v => Mathf.RoundToInt(v) + "%",
                "How far the lines cut into (or rise out of) the Height channel.");
            Chip(reliefSection, "Normal:", 0f, 300f, 5f, () => S.normal * 100f, v => S.normal = v / 100f, v => Mathf.RoundToInt(v) + "%",
                "How strongly the line walls light, in the Normal channel.");
            raisedBtn = MakeButton("Raised", "Raised traces instead of cut grooves.");
            raisedBtn.clicked += () => { if (S != null) { S.raised = !S.raised; Changed(); } };
            reliefSection.Add(raisedBtn);
            Label detailLbl = new Label("Detail (pixels across the track):");
            detailLbl.pickingMode = PickingMode.Ignore;
            detailLbl.style.width = Length.Percent(100);
            detailLbl.style.fontSize = 12f;
            detailLbl.style.marginTop = 2f;
            detailLbl.style.color = new Color(0.78f, 0.8f, 0.84f, 1f);
            reliefSection.Add(detailLbl);
            VisualElement detailRow = new VisualElement();
            detailRow.style.flexDirection = FlexDirection.Row;
            detailRow.style.width = Length.Percent(100);
            // Each detail button stores its exact pixel count, the values SyncFromTool compares
            // against.
            d64 = MakeButton("64", "64 pixels across the track (fast, soft)");
            d64.clicked += () => { if (S != null) { S.detail = 64; Changed(); } };
            detailRow.Add(d64);
            d128 = MakeButton("128", "128 pixels across the track");
            d128.clicked += () => { if (S != null) { S.detail = 128; Changed(); } };
            detailRow.Add(d128);
            d256 = MakeButton("256", "256 pixels across the track (sharpest; a long track is capped at 16384 along)");
            d256.clicked += () => { if (S != null) { S.detail = 256; Changed(); } };
            detailRow.Add(d256);
            reliefSection.Add(detailRow);
            reliefSection.Add(Hint("Painted by the Track baker into the track's own layers (Height, Normal, plus Color when on). Revert puts the track's old brush back."));
            moreRoot.Add(reliefSection);
        }
        // Runs once every section is complete, so the spacing covers all children, including the
        // buttons moved in from the bar.
        for (int sp = 0; sp < moreRoot.childCount; sp++) ToolOptionsSidebarPage.SpaceChildren(moreRoot[sp]);

        // Called after all of the page's chips are built; the page is then added to the sidebar
        // column.
        moreChips.EnsurePopup();
        leftColumn.Add(moreRoot);
    }

    // ---- sync ----

    void SyncToggle(Button b, bool on)
    {
        if (b == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            b.AddToClassList("accent-fill");
            b.AddToClassList("accent-fg");
            // Inline colors from the theme take precedence over stylesheet rules, so the active
            // look follows the current theme's accent.
            if (theme != null) { b.style.backgroundColor = theme.GetAccentFill(); b.style.color = theme.GetAccentVivid(); }
        }
        else
        {
            b.RemoveFromClassList("accent-fill");
            b.RemoveFromClassList("accent-fg");
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
        }
    }

    /// <summary>
    /// Runs every frame from Update. It mirrors the current brush color, or white without a paint
    /// engine, and restyles only when that color changes.
    /// </summary>
    void SyncSwatch()
    {
        if (colorSwatch == null) return;
        Color c = tool != null && tool.paintEngine != null ? tool.paintEngine.brushColor : Color.white;
        // Forced opaque so a translucent brush still shows a solid swatch.
        c.a = 1f;
        if (c == lastSwatch) return;
        lastSwatch = c;
        colorSwatch.style.backgroundColor = c;
    }

    // ---- style helpers ----

    static void StylePanel(IStyle ps)
    {
        ps.paddingLeft = 8f;
        ps.paddingRight = 8f;
        ps.paddingTop = 5f;
        ps.paddingBottom = 5f;
        ps.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        ps.borderTopLeftRadius = 10f;
        ps.borderTopRightRadius = 10f;
        ps.borderBottomLeftRadius = 10f;
        ps.borderBottomRightRadius = 10f;
        Color ringBorder = new Color(1, 1, 1, 0.14f);
        ps.borderTopWidth = 1f; ps.borderBottomWidth = 1f;
        ps.borderLeftWidth = 1f; ps.borderRightWidth = 1f;
        ps.borderTopColor = ringBorder; ps.borderBottomColor = ringBorder;
        ps.borderLeftColor = ringBorder; ps.borderRightColor = ringBorder;
    }

    /// <summary>
    /// Small grey caption above a button row that ignores picks.
    /// </summary>
    static Label RowLabel(string text)
    {
        return new Label(text)
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                width = Length.Percent(100),
                fontSize = 12f,
                marginTop = 2f,
                color = new Color(0.78f, 0.8f, 0.84f, 1f)
            }
        };
    }

    /// <summary>
    /// Row that wraps its buttons onto further lines when the sidebar is too narrow.
    /// </summary>
    static VisualElement ButtonRow()
    {
        return new VisualElement
        {
            style =
            {
                flexDirection = FlexDirection.Row,
                flexWrap = Wrap.Wrap,
                width = Length.Percent(100)
            }
        };
    }

    /// <summary>
    /// Wrapping, non-interactive help text in a dimmer, smaller font.
    /// </summary>
    static Label Hint(string text)
    {
        return new Label(text)
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                fontSize = 11f,
                whiteSpace = WhiteSpace.Normal,
                width = Length.Percent(100),
                marginTop = 4f,
                color = new Color(0.62f, 0.65f, 0.7f, 1f)
            }
        };
    }

    /// <summary>
    /// Every toolbar button in this class comes from here: shared classes, a fixed 28px height and
    /// a 6px right gap.
    /// </summary>
    static Button MakeButton(string label, string tooltip)
    {
        Button b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        // the toolbar-button look: fixed height
        var s = b.style;
        s.height = 28;
        s.marginLeft = 0;
        s.marginRight = 6;
        s.marginTop = 0;
        s.marginBottom = 0;
        return b;
    }

    /// <summary>
    /// Thin vertical line that separates groups in the slim bar.
    /// </summary>
    static VisualElement MakeDivider()
    {
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                width = 1f,
                height = 22f,
                backgroundColor = new Color(1, 1, 1, 0.16f),
                marginLeft = 2f,
                marginRight = 8f
            }
        };
    }

    // ---- icon ----

    static Texture2D iconFallback;

    /// <summary>
    /// Looks up the icon asset on every call and prefers it; only without it does it draw and cache
    /// a 64x64 fallback.
    /// </summary>
    public static Texture2D MechaLineIcon()
    {
        Texture2D art = Resources.Load<Texture2D>("Icons/mechaline");
        if (art != null) return art;
        if (iconFallback != null) return iconFallback;
        // Fallback (if the asset is missing): three offset lines with a diagonal
        // step, a ring at the start and a dot at the end, drawn at 64px
        // (white cov -> alpha).
        var img = new MechaLineRaster.Image(64, 64);
        float weight = 2.2f;
        for (int row = 0; row < 3; row++)
        {
            // Three rows at y = 44, 35 and 26; each runs from x 12 to 52 and steps 12px at the
            // diagonal, whose x start moves 3.7px left per row.
            float y = 44f - row * 9f;
            var p = new List<Vector2>
            {
                new Vector2(12, y), new Vector2(26 - row * 3.7f, y),
                new Vector2(38 - row * 3.7f, y - 12f), new Vector2(52, y - 12f)
            };
            // The middle row is drawn thinner, 2.2 * 0.8 = 1.76.
            MechaLineRaster.Polyline(img, p, row == 1 ? weight * 0.8f : weight);
            // Clears a spot at the start point before the ring is drawn around it.
            MechaLineRaster.Erase(img, new Vector2(8, y), 1.6f);
            MechaLineRaster.Ring(img, new Vector2(8, y), 3.6f, 1.4f);
            // Solid dot on the end point of each row's path.
            MechaLineRaster.Disc(img, new Vector2(56, y - 12f), 3.2f);
        }
        var cols = new Color32[64 * 64];
        for (int i = 0; i < cols.Length; i++)
        {
            // Coverage becomes alpha, e.g. 0.5 gives RoundToInt(127.5) = 128; the clamp keeps
            // coverage above 1 at 255.
            byte a = (byte)Mathf.Clamp(Mathf.RoundToInt(img.cov[i] * 255f), 0, 255);
            cols[i] = new Color32(255, 255, 255, a);
        }
        // No mipmaps; Apply uploads the pixels before the texture is returned.
        iconFallback = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        iconFallback.SetPixels32(cols);
        iconFallback.Apply();
        return iconFallback;
    }

    /// <summary>
    /// The bar and page were added to the shared document, so they are removed from their parents
    /// here or they would outlive this component.
    /// </summary>
    void OnDestroy()
    {
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
        if (moreRoot != null && moreRoot.parent != null) moreRoot.parent.Remove(moreRoot);
    }
}
