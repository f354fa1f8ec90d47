/*
 * Builds and runs a UI Toolkit option bar for the ribbon path tool, plus a sidebar page that holds
 * its other settings. EnsureBar creates the bar row once inside the viewport column and then calls
 * EnsureMore, which fills the sidebar page that ToolOptionsSidebarPage provides. Each control
 * writes into the tool's current path data through tool.Apply. SyncFromTool reads that data back
 * into the buttons, dropdowns and chips. SetVisible shows or hides the bar, while Update checks
 * the sidebar mode every frame, ticks the chip bars and refreshes after the brush library reloads.
 * The brush menu is a popup built on each open and closed by a trickle-down pointer listener on
 * the document root.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UIElements = UnityEngine.UIElements;

/// <summary>
/// The option bar for the RibbonPath tool: a track painted along a line of dots.
/// The bar holds the Brush menu, the Edge menu, the Width chip, the More... button
/// and Done (while placing dots). The rest of the track's settings live on a page
/// in the right sidebar, which More... opens and closes.
/// </summary>
public class RibbonPathOptionBar : MonoBehaviour
{
    /// <summary>
    /// Supplies the root element that hosts both the bar and the sidebar page. EnsureBar and
    /// EnsureMore do nothing while this or its rootVisualElement is null.
    /// </summary>
    public UIDocument uiDocument;
    /// <summary>
    /// When left unassigned, this is looked up in the scene the first time EnsureBar or SyncToggle
    /// needs it. It is then handed to both chip bars and to every dropdown.
    /// </summary>
    public UIThemeController theme;
    /// <summary>
    /// The source of every value SyncFromTool shows and the target of every edit. Click handlers
    /// check it for null, and Dropdown only forwards picks while it is set.
    /// </summary>
    public RibbonPathTool tool;
    public RibbonPbrControlsSync pbrSync;
    public RibbonKitPanel kitPanel;                  // the kits section inside the sidebar page
    public TickMarksPanel tickPanel;                 // the "Tick marks" section inside the sidebar page
    /// <summary>
    /// Resolved lazily by MC when the Inspector leaves it empty.
    /// </summary>
    public ModeController modeController;

    public float topGap = 6f;

    /// <summary>
    /// Open the sidebar page by itself whenever the bar is shown.
    /// </summary>
    public bool autoOpenOptions = true;

    /// <summary>
    /// The full-width row added to the viewport column. It stays null until EnsureBar succeeds, and
    /// its display style is the bar's visible state that Update reads.
    /// </summary>
    UIElements.VisualElement barRoot;
    /// <summary>
    /// The rounded strip inside barRoot that holds the bar's own controls.
    /// </summary>
    UIElements.VisualElement panel;
    /// <summary>
    /// Content of the sidebar page. It stays null until EnsureMore succeeds, so ToggleOptionsPage
    /// can retry building it.
    /// </summary>
    UIElements.VisualElement moreRoot;
    /// <summary>
    /// Two separate chip bars, each with its own popup. chipBar holds the Width chip on the bar,
    /// and moreChips holds every chip on the sidebar page.
    /// </summary>
    PopupChipBar chipBar;
    PopupChipBar moreChips;
    /// <summary>
    /// Controls that SyncFromTool lights or sets. Those on the sidebar page stay null if EnsureMore
    /// could not build it, so every use checks for null first.
    /// </summary>
    UIElements.Button brushBtn;
    UIElements.Button optionsBtn;
    UIElements.Button flipBtn;
    UIElements.Button doneBtn;
    UIElements.Button sharpBtn;
    UIElements.Button handlesBtn;
    UIElements.Button loopBtn, loopCapsBtn;
    UIElements.Button capsBtn, mirrorBtn, wholeBtn;
    UIElements.Button acrossMirrorBtn, acrossStaggerBtn;
    DarkDropdown acrossModeDd;
    UIElements.Button symmetryBtn, blendBtn, tintBtn;
    /// <summary>
    /// Each dropdown's index is the int stored in the matching RibbonPathData field, so a list's
    /// order must match the values that field uses.
    /// </summary>
    DarkDropdown fitDd, tilesDd, keepDd, alignDd, cornerDd, edgeDd, ovAlphaDd, ovHeightDd, ovNormalDd;

    /// <summary>What the Edge menu shows for a PBR Controls brush: every shape,
    /// Smooth first.</summary>
    static readonly List<string> EdgeFillChoices =
        new List<string> { "Smooth", "Chamfer", "Round", "Cove", "Step", "Groove" };

    /// <summary>Strip brushes: "Brush" (keep their own cross-section) first, then
    /// the same shapes. Re-listed only when the brush kind changes.</summary>
    static readonly List<string> EdgeStripChoices =
        new List<string> { "Brush", "Smooth", "Chamfer", "Round", "Cove", "Step", "Groove" };

    /// <summary>
    /// Shared tooltip of the Edge dropdown, for both the strip list and the fill list.
    /// </summary>
    const string EdgeTooltip =
        "The SHAPE of the dip. Strip brushes: Brush = the brush's own cross-section; any other " +
        "choice replaces it with a cut across the full Width (Height % sets the depth, negative raises it). " +
        "PBR Controls: the shape of the region's edge across the bevel band (Width). Smooth: an S curve. " +
        "Chamfer: a straight slope. Round: rounded over at the rim, easing into the floor. " +
        "Cove: a scooped edge, steep at the floor. Step: a hard wall (Width ignored). " +
        "Groove: a channel just inside the edge, the middle left alone - a panel line.";

    /// <summary>Whether the Edge menu currently holds the strip list.</summary>
    public bool edgeListIsStrip;
    /// <summary>
    /// False until SyncEdgeDropdown first loads a list. This forces that first sync to set the
    /// choices even when the brush kind matches the default of edgeListIsStrip.
    /// </summary>
    bool edgeListSet;

    /// <summary>
    /// Showing builds the bar on first use, syncs it and may open the sidebar page. Hiding closes
    /// the page and every popup and dropdown, so nothing is left floating over the viewport once
    /// the bar is gone.
    /// </summary>
    public void SetVisible(bool on)
    {
        // EnsureBar can return without building when the document is not ready. barRoot then stays
        // null and the display change below is skipped.
        if (on) EnsureBar();
        if (barRoot != null)
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;

        if (!on)
        {
            CloseOptionsPage();
            if (chipBar != null) chipBar.ClosePopup();
            if (moreChips != null) moreChips.ClosePopup();
            CloseBrushPopup(); CloseDropdowns();
            return;
        }
        // Sync before the auto-open, so the bar shows the current path even if the page is already
        // open.
        SyncFromTool();
        if (chipBar != null) chipBar.RefreshTheme();
        if (moreChips != null) moreChips.RefreshTheme();
        // The OptionsPageOpen check matters because ToggleOptionsPage goes through the same tab
        // click that opens or closes the page. Calling it on an already open page could close the
        // page.
        if (autoOpenOptions && !OptionsPageOpen())
            ToggleOptionsPage();
    }

    /// <summary>Refreshes only the chip readouts.</summary>
    public void SyncReadouts()
    {
        if (barRoot == null) return;
        if (chipBar != null) chipBar.RefreshValues();
        if (moreChips != null) moreChips.RefreshValues();
    }

    /// <summary>
    /// Pushes tool.Current and the tool's selection state into every built control. It runs when
    /// the bar is shown, after More... or Done, when the page opens and after a library reload.
    /// </summary>
    public void SyncFromTool()
    {
        // With no bar or no tool there is nothing to read or to show.
        if (barRoot == null || tool == null) return;
        RibbonPathData d = tool.Current;

        SyncReadouts();
        if (brushBtn != null)
        {
            // A tool still running under a saved name whose brush is no longer
            // loaded is said so, not shown as if all were well.
            string label = string.IsNullOrEmpty(d.brushName) ? "(no brush)" : d.brushName;
            // A null brush selects the tooltip saying the path paints nothing; the label still
            // shows the saved name.
            RibbonBrush br = tool.CurrentBrush();
            brushBtn.text = label.Length > 16 ? label.Substring(0, 15) + "..." : label;
            brushBtn.tooltip = br != null
                ? $"Brush: {label}. Writes {tool.ChannelList(br)}. Click to choose another."
                : $"Brush: {label} is not in this machine's library, so this path paints nothing. " +
                  "Click to choose another.";
        }
        SyncToggle(flipBtn, d.flipAcross);
        // Lit from the mode's actual page state, not from optionsOpen, so it is right even before
        // Update has seen the change.
        SyncToggle(optionsBtn, OptionsPageOpen());

        // Done appears only while the tool is placing dots. Its click handler syncs again
        // afterwards, which hides it.
        if (doneBtn != null)
            doneBtn.style.display = tool.placing ? DisplayStyle.Flex : DisplayStyle.None;

        if (fitDd != null) fitDd.SetIndex(d.fitMode);
        if (tilesDd != null) tilesDd.SetIndex(d.tiling);
        if (keepDd != null) keepDd.SetIndex(d.keepAspectMode);
        if (alignDd != null) alignDd.SetIndex(d.alignment);
        if (cornerDd != null) cornerDd.SetIndex(d.corner);
        // The Edge menu is handled on its own because both its list and its index offset depend on
        // the brush kind.
        SyncEdgeDropdown(d);
        if (kitPanel != null) kitPanel.Sync(d);
        if (tickPanel != null) tickPanel.Sync(d);
        if (ovAlphaDd != null) ovAlphaDd.SetIndex(d.overlapAlpha);
        if (ovHeightDd != null) ovHeightDd.SetIndex(d.overlapHeight);
        if (ovNormalDd != null) ovNormalDd.SetIndex(d.overlapNormal);
        SyncToggle(capsBtn, d.useCaps);
        SyncToggle(mirrorBtn, d.mirrorEverySecond);
        SyncToggle(wholeBtn, d.removeClippedTiles);
        if (acrossModeDd != null) acrossModeDd.SetIndex(d.acrossMode);
        SyncToggle(acrossMirrorBtn, d.acrossMirror);
        SyncToggle(acrossStaggerBtn, d.acrossStagger);
        // Sharp and Handles follow the tool's selected dot rather than the path data, so they
        // change with the selection.
        SyncToggle(sharpBtn, tool.SelectedDotIsSharp());
        SyncToggle(handlesBtn, tool.SelectedDotHasHandles());
        // Unlit when no path is selected, even if the path being drawn is closed.
        SyncToggle(loopBtn, tool.selected != null && tool.selected.closed);
        // Inverted: Loop Caps is lit when omitEndsWhenClosed is false, which means a loop keeps
        // its end caps.
        SyncToggle(loopCapsBtn, !d.omitEndsWhenClosed);
        SyncToggle(symmetryBtn, d.symmetry);
        SyncToggle(blendBtn, d.blendBelow);
        // Alpha is forced to 1 so the swatch shows the tint's color even when the stored tint is
        // transparent.
        if (tintBtn != null)
            tintBtn.style.backgroundColor = new Color(d.tint.r, d.tint.g, d.tint.b, 1f);
    }

    // ----- The settings page (a tab in the right-side sidebar) ------

    ModeController MC()
    {
        // The true argument lets the search find a ModeController on an inactive object. If none
        // is found, the field stays null and the next call searches again.
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    /// <summary>
    /// The page counts as open when ToolOptionsSidebarPage reports the RibbonOptions mode open.
    /// Nothing in this class keeps its own copy of that state.
    /// </summary>
    public bool OptionsPageOpen()
    {
        return ToolOptionsSidebarPage.IsOpen(modeController != null ? modeController : MC(),
            ModeController.UIMode.RibbonOptions);
    }

    // The Options button opens or closes the sidebar page. The button keeps
    // no state of its own - it reads back from the mode.
    public void ToggleOptionsPage()
    {
        // EnsureMore runs first so the page has its content before the mode shows it.
        EnsureMore();
        ModeController mc = MC();
        // The mode switch opens or closes the page; the sync that follows lights or clears More...
        // from the new state.
        if (mc != null) mc.OnTabClicked(ModeController.UIMode.RibbonOptions);
        SyncFromTool();
    }

    // Closes the sidebar page and its chip popup.
    public void CloseOptionsPage()
    {
        ModeController mc = MC();
        // optionsOpen is reset as well, so Update sees no open-to-closed change left to handle
        // after this call.
        if (mc != null) mc.CloseRibbonOptions();
        if (moreChips != null) moreChips.ClosePopup();
        optionsOpen = false;
    }

    /// <summary>
    /// The page state Update saw on its last frame. A difference from the live state triggers one
    /// sync when the page opens, or closes its popups when it shuts.
    /// </summary>
    public bool optionsOpen;

    /// <summary>
    /// Runs every frame. It keeps the page tied to the bar's visibility, reacts to the page opening
    /// or closing by any route, ticks the chip bars and watches for library reloads.
    /// </summary>
    void Update()
    {
        bool open = OptionsPageOpen();

        // If the bar is hidden or was never built, an open page is closed, so the sidebar page
        // never outlives the bar.
        if (barRoot == null || barRoot.style.display != DisplayStyle.Flex)
        {
            if (open) CloseOptionsPage();
            optionsOpen = false;
            return;
        }
        // Catches the page opening or closing by any route, not only through More.... On opening
        // the page is synced; on closing its chip popup and dropdowns are closed.
        if (open != optionsOpen)
        {
            optionsOpen = open;
            SyncToggle(optionsBtn, open);
            if (open) SyncFromTool();
            else
            {
                if (moreChips != null) moreChips.ClosePopup();
                CloseDropdowns();
            }
        }
        // The bar's chips are ticked every frame while the bar is shown; the sidebar chips are
        // ticked only while the page is open.
        if (chipBar != null)
            chipBar.Tick(barRoot);
        if (moreChips != null && moreRoot != null && open)
            moreChips.Tick(null);

        // Reloaded brushes: close the Brush menu and refresh the bar.
        if (tool != null && tool.library != null && tool.library.revision != libraryRevisionSeen)
        {
            libraryRevisionSeen = tool.library.revision;
            CloseBrushPopup();
            SyncFromTool();
        }
    }

    int libraryRevisionSeen = -1;

    // Lit buttons get the accent classes and the theme's accent colors;
    // unlit ones go back to the stylesheet's look.
    void SyncToggle(UIElements.Button b, bool on)
    {
        if (b == null) return;
        // Same lazy lookup as in EnsureBar, in case SyncToggle runs before the bar has been built.
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        if (on)
        {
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
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
        }
    }

    /// <summary>
    /// Tries two Resources textures in turn, then the cached fallback. The fallback is drawn only
    /// once: a 64x64 white strip with cross-strokes on a transparent background, kept in the static
    /// field for every later call.
    /// </summary>
    public static UnityEngine.Texture2D RibbonPathIcon()
    {
        // The icon from Resources first, then the sticker; a drawn
        // fallback for projects without either.
        var tex = UnityEngine.Resources.Load<UnityEngine.Texture2D>("Icons/TrackIcon_48");
        if (tex != null) return tex;
        tex = UnityEngine.Resources.Load<UnityEngine.Texture2D>("Icons/ribbonpath");
        if (tex != null) return tex;       // the generated PNG sticker when one is in the project
        if (iconFallback != null) return iconFallback;
        // A new Color32 array is all transparent black, so only the pixels Line writes become
        // visible.
        var px = new Color32[64 * 64];
        // A short smooth path drawn as a strip with cross-strokes.
        int n = 48;
        Vector2 prevA = Vector2.zero, prevB = Vector2.zero;
        for (int i = 0; i <= n; i++)
        {
            // The centre line runs from x = 6 to x = 58 along a sine. At t = 0: x = 6, y = 32 +
            // sin(-0.8π)·15 ≈ 23.2. At t = 0.5: (32, 32). At t = 1: x = 58, y ≈ 40.8.
            float t = i / (float)n;
            float x = Mathf.Lerp(6f, 58f, t);
            float y = 32f + Mathf.Sin((t - 0.5f) * Mathf.PI * 1.6f) * 15f;
            // dx is the x step per sample. The expression in nrm's x is the per-sample y step, the
            // sine's derivative times 15·1.6π/n. Together (-dy, dx), normalised and scaled by 8,
            // set the two edges 8 px either side of the centre.
            float dx = 52f / n;                        // step along x; normal = (-dy, dx)
            Vector2 nrm = new Vector2(-Mathf.Cos((t-0.5f)*Mathf.PI*1.6f)*15f*Mathf.PI*1.6f/n, dx).normalized * 8f;
            Vector2 a = new Vector2(x, y) + nrm, b = new Vector2(x, y) - nrm;
            // Edges are joined from the previous sample, so the first sample only records its
            // points.
            if (i > 0)
            {
                Line(px, 64, prevA, a, 1); Line(px, 64, prevB, b, 1);
            }
            // True for i = 4, 12, 20, 28, 36 and 44, which gives six cross-strokes.
            if (i % 8 == 4) Line(px, 64, a, b, 1);     // cross-stroke = tile outline
            prevA = a; prevB = b;
        }
        // Apply uploads the pixel array; the static field then answers every later call without
        // redrawing.
        iconFallback = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        iconFallback.SetPixels32(px); iconFallback.Apply();
        return iconFallback;
    }
    static Texture2D iconFallback;

    /// <summary>
    /// Steps from p0 to p1 in integer increments over the longer axis and stamps a (2·halfW+1)²
    /// white square at each step. With halfW = 1 that is 3x3. Pixels off the texture are skipped.
    /// Rows are flipped (size-1-yy) because SetPixels32 starts at the bottom row, so y counts down
    /// from the top.
    /// </summary>
    static void Line(Color32[] px, int size, Vector2 p0, Vector2 p1, int halfW)
    {
        int x0 = Mathf.RoundToInt(p0.x), y0 = Mathf.RoundToInt(p0.y);
        int x1 = Mathf.RoundToInt(p1.x), y1 = Mathf.RoundToInt(p1.y);
        // Example: from (6, 23) to (10, 25), steps = 4. At s = 2 the point is x = 6 + 4·2/4 = 8, y
        // = 23 + 2·2/4 = 24.
        int steps = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
        for (int s = 0; s <= steps; s++)
        {
            // Max(1, steps) avoids dividing by zero when both ends round to the same pixel; steps
            // is then 0 and a single square is stamped.
            int x = x0 + (x1 - x0) * s / Mathf.Max(1, steps);
            int y = y0 + (y1 - y0) * s / Mathf.Max(1, steps);
            for (int dy = -halfW; dy <= halfW; dy++)
            for (int dx = -halfW; dx <= halfW; dx++)
            {
                int xx = x + dx, yy = y + dy;
                if (xx < 0 || xx >= size || yy < 0 || yy >= size) continue;
                px[(size - 1 - yy) * size + xx] = new Color32(255, 255, 255, 255);
            }
        }
    }

    /// <summary>
    /// Builds the bar once. Later calls return at once, and a call made before the document is
    /// ready builds nothing, so the next SetVisible tries again.
    /// </summary>
    void EnsureBar()
    {
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);

        UIElements.VisualElement root = uiDocument.rootVisualElement;
        // Inside the viewport column: a row beside it would take width from
        // the canvas.
        UIElements.VisualElement targetCol =
            root.Q("central-tool-settings")
         ?? root.Q("viewport-overlay")
         ?? root.Q("app") ?? root;

        barRoot = new UIElements.VisualElement();
        barRoot.name = "ribbonpath-options";
        // Ignore applies to the row alone, so presses beside the panel fall through to the
        // viewport while the panel's own controls still receive them.
        barRoot.pickingMode = UIElements.PickingMode.Ignore;
        barRoot.style.flexDirection = UIElements.FlexDirection.Row;
        barRoot.style.justifyContent = UIElements.Justify.Center;
        barRoot.style.alignItems = UIElements.Align.Center;

        panel = new UIElements.VisualElement();
        StylePanel(panel.style, 0.92f);
        panel.style.flexDirection = UIElements.FlexDirection.Row;
        panel.style.alignItems = UIElements.Align.Center;
        panel.style.height = 48;

        brushBtn = MakeButton("Brush", "Choose the track brush");
        brushBtn.style.width = 150; FitLabel(brushBtn);
        brushBtn.clicked += () => ToggleBrushPopup();
        panel.Add(brushBtn);

        panel.Add(MakeDivider());

        // Starts with the fill list; SyncEdgeDropdown swaps in the strip list when the brush needs
        // it. The pick goes through EdgeFromIndex, which reads whichever list is loaded at the
        // moment.
        edgeDd = Dropdown(panel, 96, new List<string>(EdgeFillChoices), EdgeTooltip,
            i => tool.Apply(d => d.edgeProfile = EdgeFromIndex(i)));

        // The Width chip rides the bar itself.
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 112;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        UIElements.VisualElement width = chipBar.BuildChip("Width:", 0.2f, 10f,
            () => tool != null ? tool.Current.width * 100f : 3f,
            v => { if (tool != null) tool.Apply(d => d.width = Mathf.Clamp(v / 100f, .001f, .1f)); },
            v => v.ToString(v < 10f ? "0.0" : "0") + "%",
            "Track width, as a percent of the model's size. With Keep Shape the tiles keep their " +
            "proportions, so a wider track also has longer tiles.");
        chipBar.SetChipSnapStep(width, 0.1f);     // scroll quantised to 0.1%
        width.style.marginRight = 6;
        panel.Add(width);

        // Called after the Width chip exists, so the popup covers it.
        chipBar.EnsurePopup();
        panel.Add(MakeDivider());

        optionsBtn = MakeButton("More...",
            "Show or hide the rest of the track's settings (opacity, flip, reverse, fit, delete, " +
            "tiling, path, channels) in the right sidebar. It opens by itself when the tool comes up.");
        optionsBtn.clicked += () => ToggleOptionsPage();
        panel.Add(optionsBtn);

        // Finish placing without having to hit the last dot again.
        doneBtn = MakeButton("Done", "Finish placing dots on this path (or click its last dot, or press Enter)");
        // FinishPlacing ends placement, and the following sync hides Done again because the tool
        // is no longer placing.
        doneBtn.clicked += () => { if (tool != null) tool.FinishPlacing(); SyncFromTool(); };
        doneBtn.style.display = DisplayStyle.None;      // only while placing
        panel.Add(doneBtn);

        barRoot.Add(panel);
        targetCol.Add(barRoot);
        // Built hidden; SetVisible is what shows it.
        barRoot.style.display = DisplayStyle.None;
        // Building the page here means its controls already exist for the first SyncFromTool after
        // the bar is shown.
        EnsureMore();
    }

    /// <summary>
    /// Shared panel look: dark fill at the given alpha, 10 px rounded corners, a faint 1 px white
    /// border and 8/5 px padding.
    /// </summary>
    static void StylePanel(UIElements.IStyle ps, float alpha)
    {
        ps.paddingLeft = 8; ps.paddingRight = 8; ps.paddingTop = 5; ps.paddingBottom = 5;
        ps.backgroundColor = new Color(0.05f, 0.07f, 0.09f, alpha);
        ps.borderTopLeftRadius = 10; ps.borderTopRightRadius = 10;
        ps.borderBottomLeftRadius = 10; ps.borderBottomRightRadius = 10;
        Color border = new Color(1f, 1f, 1f, 0.14f);
        ps.borderTopWidth = 1; ps.borderBottomWidth = 1; ps.borderLeftWidth = 1; ps.borderRightWidth = 1;
        ps.borderTopColor = border; ps.borderBottomColor = border;
        ps.borderLeftColor = border; ps.borderRightColor = border;
    }

    /// <summary>
    /// Builds the page once. If ToolOptionsSidebarPage.Build returns no column, moreRoot stays
    /// null, the page controls stay null, and the next call tries again.
    /// </summary>
    void EnsureMore()
    {
        if (moreRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        // The right-side sidebar page.
        UIElements.VisualElement col = ToolOptionsSidebarPage.Build(uiDocument.rootVisualElement,
            "ribbon-options-sidebar", "ribbon-options-column");
        if (col == null) return;

        moreRoot = new UIElements.VisualElement();
        moreRoot.name = "ribbonpath-more";
        moreRoot.style.flexDirection = UIElements.FlexDirection.Column;

        // Sections, top to bottom: Track, Tick marks, Tiling, Across, Path,
        // Channels, then the kits.

        UIElements.VisualElement OSpace = new UIElements.VisualElement();
        OSpace.style.flexDirection = UIElements.FlexDirection.Column;
        OSpace.style.alignItems = UIElements.Align.Stretch;
        moreChips = new PopupChipBar(uiDocument, theme);
        moreChips.chipWidth = 104;
        moreChips.useValueBar = true;
        moreChips.compactChip = true;

        var row = Row("Track");
        // The chip runs 0..100 and stores a fraction clamped to 0..1. With no tool it reads 100.
        var opacity = moreChips.BuildChip("Opacity:", 0f, 100f,
            () => tool != null ? tool.Current.opacity * 100f : 100f,
            v => { if (tool != null) tool.Apply(d => d.opacity = Mathf.Clamp01(v / 100f)); },
            v => Mathf.RoundToInt(v) + "%",
            "How strongly the track lays over what is under it, in every channel it writes.");
        moreChips.SetChipSnapStep(opacity, 1f);
        Pad(opacity, row);

        // Fades the path lines, dots and handles drawn over the model -
        // never the paint.
        var overlay = moreChips.BuildChip("Overlay:", 5f, 100f,
            () => tool != null && tool.overlay != null ? tool.overlay.GetOverlayOpacity() * 100f : 100f,
            v => { if (tool != null && tool.overlay != null) tool.overlay.SetOverlayOpacity(v / 100f); },
            v => Mathf.RoundToInt(v) + "%",
            "How strongly the purple path lines, dots and handles draw over the model. " +
            "Turn it down to see the track while you tweak it. Applies to every track " +
            "and is remembered.");
        moreChips.SetChipSnapStep(overlay, 1f);
        Pad(overlay, row);

        flipBtn = MakeButton("Flip", "Lit: the strip is turned over across the path, so its top edge lies on the other side.");
        flipBtn.clicked += () => { if (tool != null) tool.Apply(d => d.flipAcross = !d.flipAcross); };
        row.Add(flipBtn);

        UIElements.Button revBtn = MakeButton("Reverse", "Run the brush the other way along the selected path");
        revBtn.clicked += () => { if (tool != null) tool.ReverseSelected(); };
        row.Add(revBtn);

        UIElements.Button fitBtn = MakeButton("Fit", "Run the track along the whole of the selected path (both end handles back to the ends)");
        fitBtn.clicked += () => { if (tool != null) tool.FitToPath(); };
        row.Add(fitBtn);

        UIElements.Button levelBtn = MakeButton("Level",
            "Put every dot of the selected track at the same height off the ground (their average), sliding " +
            "each one along the wall it sits on. For lids, rims and belt lines. Ctrl+Z undoes it.");
        levelBtn.clicked += () => { if (tool != null) tool.LevelSelected(); };
        row.Add(levelBtn);

        // Delete, as a trash icon.
        UIElements.Button delBtn = MakeIconButton("Icons/trash",
            "Delete the selected track and its layers in every channel (asks first)");
        delBtn.clicked += () => { if (tool != null) tool.DeleteSelected(); };
        row.Add(delBtn);

        OSpace.Add(row);

        // --- Tick marks: the selected dot stamps repeats along the track ---
        if (tickPanel != null) OSpace.Add(tickPanel.Build());

        // --- Tiling: how the brush fills the track ---
        var tilingRow = Row("Tiling");
        fitDd = Dropdown(tilingRow, 104, new List<string> { "Stretch", "Keep Shape" },
            "Stretch: the tiles are stretched to fill the track exactly. Keep Shape: each tile keeps its proportions.",
            i => tool.Apply(d => d.fitMode = i));
        tilesDd = Dropdown(tilingRow, 84, new List<string> { "One", "Auto", "Count" },
            "How many times the brush repeats. One: a single tile. Auto: as many as " +
            "fit at the brush's own shape. Count: the number on the Count chip.",
            i => tool.Apply(d => d.tiling = i));
        // The setter rounds to 1/20 of a tile with a floor of 0.05, and it sets tiling to 2, the
        // "Count" entry of the Tiles menu. Example: v = 1.33 gives round(26.6)/20 = 1.35.
        var count = moreChips.BuildChip("Count:", 0.1f, 200f,
            () => tool != null ? tool.Current.tileCount : 4f,
            v => { if (tool != null) tool.Apply(d => { d.tileCount = Mathf.Max(0.05f, Mathf.Round(v * 20f) / 20f); d.tiling = 2; }); },
            v => CountText(v),
            "Number of tiles when Tiles is set to Count. Fractions work: 1.3 = one tile and a third, " +
            "the last one cut (Stretch, or Keep Shape Exact Tiles; loops, Whole Fit and Spaced Tiles round to whole tiles). " +
            "Dragging it switches Tiles to Count.");
        moreChips.SetChipSnapStep(count, 0.05f);    // scroll steps are 1/20 tile: 0.7 stays 0.7
        moreChips.SetChipCurve(count, 3f);          // small counts move in finer steps
        Pad(count, tilingRow);
        // Shape: each tile's own proportions, squeezed or stretched along
        // the path.
        var aspect = moreChips.BuildChip("Shape:", 25f, 400f,
            () => tool != null ? tool.Current.aspectFactor * 100f : 100f,
            v => { if (tool != null) tool.Apply(d => d.aspectFactor = Mathf.Clamp(v / 100f, .05f, 20f)); },
            v => Mathf.RoundToInt(v) + "%",
            "Squeezes or stretches each tile along the path. 100% is the brush's own shape.");
        moreChips.SetChipSnapStep(aspect, 5f);
        Pad(aspect, tilingRow);
        // Shifts where the pattern lands on the path, in percent of one
        // tile. The readout wraps into -100%..100%.
        var slide = moreChips.BuildChip("Slide:", -100f, 100f,
            () => tool != null ? Mathf.Repeat(tool.Current.slide + 1f, 2f) * 100f - 100f : 0f,
            v => { if (tool != null) tool.Apply(d => d.slide = v / 100f); },
            v => Mathf.RoundToInt(v) + "%",
            "Slides the pattern along the path, in percent of one tile. Dragging the diamond " +
            "on a full-length or looped track does the same.");
        moreChips.SetChipSnapStep(slide, 1f);       // quantised scroll ticks
        Pad(slide, tilingRow);

        // --- Tiling options: which tiles keep their own shape ---
        tilingRow.Add(MakeDivider());
        keepDd = Dropdown(tilingRow, 104, new List<string> { "Exact Tiles", "Whole Fit", "Spaced Tiles" },
            "With Keep Shape. Exact Tiles: tiles keep their exact shape, so the last one may be cut. " +
            "Whole Fit: a whole number of tiles, resized slightly so they fill the track. " +
            "Spaced Tiles: exact tiles, one at the start and one at the end, the rest evenly " +
            "spaced with gaps between - Count sets how many (Auto: as many as fit).",
            i => tool.Apply(d => d.keepAspectMode = i));
        alignDd = Dropdown(tilingRow, 84, new List<string> { "Start", "Center", "End" },
            "When the tiles do not fill the track: where along it they sit.",
            i => tool.Apply(d => d.alignment = i));

        tilingRow.Add(MakeDivider());
        capsBtn = MakeButton("Caps", "Lit: a brush with end caps keeps its first and last parts whole at the track's ends and repeats only the middle. Off: the whole strip repeats.");
        capsBtn.clicked += () => { if (tool != null) tool.Apply(d => d.useCaps = !d.useCaps); };
        tilingRow.Add(capsBtn);

        mirrorBtn = MakeButton("Mirror", "Lit: every second tile runs backwards, so a brush that does not tile cleanly still meets itself.");
        mirrorBtn.clicked += () => { if (tool != null) tool.Apply(d => d.mirrorEverySecond = !d.mirrorEverySecond); };
        tilingRow.Add(mirrorBtn);

        wholeBtn = MakeButton("Whole", "Lit: a tile that would be cut off at the end is left out, so only whole tiles are painted (Keep Shape, Exact Tiles).");
        wholeBtn.clicked += () => { if (tool != null) tool.Apply(d => d.removeClippedTiles = !d.removeClippedTiles); };
        tilingRow.Add(wholeBtn);
        OSpace.Add(tilingRow);

        // --- Across the track: the brush's cross-section repeated ACROSS it
        // (lanes), so a one-lane road brush becomes a several-lane road.
        var acrossRow = Row("Across");
        // The setter rounds to 1/20 of a lane and clamps to 0.05..64. The chip itself stops at 16.
        var across = moreChips.BuildChip("Across:", 0.1f, 16f,
            () => tool != null ? tool.Current.acrossCount : 1f,
            v => { if (tool != null) tool.Apply(d => d.acrossCount = Mathf.Clamp(Mathf.Round(v * 20f) / 20f, .05f, 64f)); },
            v => CountText(v),
            "How many times the brush repeats ACROSS the track (lanes). 1 = the plain strip. 2 turns a " +
            "one-lane road brush into a two-lane road. Fractions work: 1.25 = one lane and a quarter, the " +
            "last one cut. Each tile keeps the shape of one lane, so tiles get shorter as lanes are added.");
        moreChips.SetChipSnapStep(across, 0.05f);   // scroll steps are 1/20 lane
        moreChips.SetChipCurve(across, 2f);         // small counts move in finer steps
        Pad(across, acrossRow);
        acrossModeDd = Dropdown(acrossRow, 104, new List<string> { "Fixed Lanes", "Lane Size" },
            "Fixed Lanes: the Across lanes always fill the track, so they narrow where it tapers. " +
            "Lane Size: every lane keeps its full-width size, so a narrower stretch shows fewer " +
            "lanes, centered, the outer ones cut - for cobblestones on a path that changes width.",
            i => tool.Apply(d => d.acrossMode = i));
        acrossRow.Add(MakeDivider());
        acrossMirrorBtn = MakeButton("Mirror Lanes", "Lit (with Across 2 or more): every second lane is flipped across, so a one-lane road brush's center line meets itself in the middle of a two-lane road.");
        acrossMirrorBtn.clicked += () => { if (tool != null) tool.Apply(d => d.acrossMirror = !d.acrossMirror); };
        acrossRow.Add(acrossMirrorBtn);
        acrossStaggerBtn = MakeButton("Stagger", "Lit (with Across 2 or more): every second lane slides half a tile along the path, like bricks or cobblestone rows.");
        acrossStaggerBtn.clicked += () => { if (tool != null) tool.Apply(d => d.acrossStagger = !d.acrossStagger); };
        acrossRow.Add(acrossStaggerBtn);
        OSpace.Add(acrossRow);

        // --- Path shape: corners, loops, taper ---
        var pathRow = Row("Path");
        cornerDd = Dropdown(pathRow, 84, new List<string> { "Round", "Miter", "Bevel", "Cut" },
            "How the track turns a SHARP dot. Round: a smooth fan. Miter: a point. Bevel: the point cut off square. "
            + "Cut: the track ends and starts again, with its own caps.",
            i => tool.Apply(d => d.corner = i));
        sharpBtn = MakeButton("Sharp", "Makes the selected dot a sharp corner (lit) or a smooth dot. Ctrl+click places the other corner kind while drawing (sharp on a curved path, smooth on a sharp one). Sharp dots draw as squares.");
        sharpBtn.clicked += () => { if (tool != null) tool.ToggleSharpDot(); };
        pathRow.Add(sharpBtn);
        handlesBtn = MakeButton("Handles", "Lit: the selected dot has its own bezier handles - drag a tip to bend the curve on that side; Ctrl+drag breaks the pair (the dot goes Sharp). Click (or H) to go back to the automatic curve. The selected dot always shows its handles, faint until you drag one.");
        handlesBtn.clicked += () => { if (tool != null) tool.ToggleHandles(); };
        pathRow.Add(handlesBtn);
        // Loop: opens or closes the selected path; with no path selected it
        // closes the one being drawn.
        loopBtn = MakeButton("Loop", "Lit: the selected path is closed - its last dot joins its first. Clicking the first dot while drawing does the same.");
        // With a path selected, this flips that path's closed flag; with none selected, it asks
        // the tool to close, which per the comment above is the path being drawn.
        loopBtn.clicked += () => { if (tool != null && tool.selected != null) tool.SetClosed(!tool.selected.closed); else if (tool != null) tool.SetClosed(true); };
        pathRow.Add(loopBtn);
        // Whether a looped track still draws its end caps where it joins.
        loopCapsBtn = MakeButton("Loop Caps", "Lit: a looped track still draws the brush's end caps where the loop joins. Off: a loop has no ends, so the caps are left out.");
        // Toggles omitEndsWhenClosed. The button's light is the inverse of this flag, as set in
        // SyncFromTool.
        loopCapsBtn.clicked += () => { if (tool != null) tool.Apply(d => d.omitEndsWhenClosed = !d.omitEndsWhenClosed); };
        pathRow.Add(loopCapsBtn);

        pathRow.Add(MakeDivider());
        var taperIn = moreChips.BuildChip("Taper in:", 0f, 100f,
            () => tool != null ? tool.Current.taperIn * 100f : 0f,
            v => { if (tool != null) tool.Apply(d => d.taperIn = Mathf.Clamp01(v / 100f)); },
            v => Mathf.RoundToInt(v) + "%",
            "The track grows from the Tip width to full width over this much of its length, from the start. 0 = no taper.");
        moreChips.SetChipSnapStep(taperIn, 1f);
        Pad(taperIn, pathRow);
        var taperOut = moreChips.BuildChip("Taper out:", 0f, 100f,
            () => tool != null ? tool.Current.taperOut * 100f : 0f,
            v => { if (tool != null) tool.Apply(d => d.taperOut = Mathf.Clamp01(v / 100f)); },
            v => Mathf.RoundToInt(v) + "%",
            "The track narrows to the Tip width over this much of its length, at the end. 0 = no taper.");
        moreChips.SetChipSnapStep(taperOut, 1f);
        Pad(taperOut, pathRow);
        var tip = moreChips.BuildChip("Tip:", 0f, 100f,
            () => tool != null ? tool.Current.taperScale * 100f : 0f,
            v => { if (tool != null) tool.Apply(d => d.taperScale = Mathf.Clamp01(v / 100f)); },
            v => Mathf.RoundToInt(v) + "%",
            "Width at the tapered tip, as a percent of the track's width. 0 = a point.");
        moreChips.SetChipSnapStep(tip, 1f);
        Pad(tip, pathRow);

        pathRow.Add(MakeDivider());
        symmetryBtn = MakeButton("Symmetry", "Lit: when the app's Symmetry is on, this track is also painted mirrored across the symmetry plane.");
        symmetryBtn.clicked += () => { if (tool != null) tool.Apply(d => d.symmetry = !d.symmetry); };
        pathRow.Add(symmetryBtn);
        OSpace.Add(pathRow);

        // --- Channel: the track's own values, blend and color ---
        var amtRow = Row("Channels");
        // Writes slot 5 of channelAmount, while the readout goes through
        // ChannelAmount(PaintChannel.Height); the two must name the same channel. The range is
        // -300..300%, stored as -3..3 with no clamp in the setter.
        var height = moreChips.BuildChip("Height:", -300f, 300f,
            () => tool != null ? tool.Current.ChannelAmount(JalnoNor.PBR.PaintChannel.Height) * 100f : 100f,
            v => { if (tool != null) tool.Apply(d => d.channelAmount[5] = v / 100f); },
            v => Mathf.RoundToInt(v) + "%",
            "Strength of the track's Height, as a percent of the brush's own. Negative turns a raised brush into a cut one.");
        moreChips.SetChipSnapStep(height, 5f);
        Pad(height, amtRow);
        // Same scheme as Height, but writing slot 1, which ChannelAmount(PaintChannel.Normal) must
        // read back.
        var normal = moreChips.BuildChip("Normal:", -300f, 300f,
            () => tool != null ? tool.Current.ChannelAmount(JalnoNor.PBR.PaintChannel.Normal) * 100f : 100f,
            v => { if (tool != null) tool.Apply(d => d.channelAmount[1] = v / 100f); },
            v => Mathf.RoundToInt(v) + "%",
            "Strength of the track's Normal, as a percent of the brush's own. Negative turns bumps into dents.");
        moreChips.SetChipSnapStep(normal, 5f);
        Pad(normal, amtRow);

        // The track's color swatch; clicking it opens the color picker.
        tintBtn = new UIElements.Button();
        tintBtn.tooltip = "The track's color. A brush with a color strip is MULTIPLIED by it; a brush " +
            "without one is FILLED with it when Color is lit. Click to open the color picker; " +
            "the colors picked next set it.";
        tintBtn.style.width = 26; tintBtn.style.height = 26;
        tintBtn.style.marginLeft = 0; tintBtn.style.marginRight = 8;
        tintBtn.style.marginTop = 0; tintBtn.style.marginBottom = 0;
        tintBtn.style.borderTopLeftRadius = 6; tintBtn.style.borderTopRightRadius = 6;
        tintBtn.style.borderBottomLeftRadius = 6; tintBtn.style.borderBottomRightRadius = 6;
        Color th = new Color(1f, 1f, 1f, 0.35f);
        tintBtn.style.borderTopWidth = 1; tintBtn.style.borderBottomWidth = 1;
        tintBtn.style.borderLeftWidth = 1; tintBtn.style.borderRightWidth = 1;
        tintBtn.style.borderTopColor = th; tintBtn.style.borderBottomColor = th;
        tintBtn.style.borderLeftColor = th; tintBtn.style.borderRightColor = th;
        tintBtn.clicked += () => { if (tool != null) tool.OpenTintPicker(); };
        amtRow.Add(tintBtn);

        blendBtn = MakeButton("Blend",
            "Lit: Height is added to, and Normal combined with, the layers under the track's own. Off: the track replaces what is under it.");
        blendBtn.clicked += () => { if (tool != null) tool.Apply(d => d.blendBelow = !d.blendBelow); };
        amtRow.Add(blendBtn);

        amtRow.Add(MakeDivider());
        amtRow.Add(Caption("Crossing:"));
        // These three menus store their index directly in overlapAlpha, overlapHeight and
        // overlapNormal.
        ovAlphaDd = Dropdown(amtRow, 76, new List<string> { "Top", "Max", "Add" },
            "Where the track lies over itself, its coverage is: Top - the later pass. " +
            "Max - the more opaque. Add - both together.",
            i => tool.Apply(d => d.overlapAlpha = i));
        ovHeightDd = Dropdown(amtRow, 92, new List<string> { "H Top", "H Add", "H Min", "H Max", "H Screen" },
            "Where the track lies over itself, its Height is: Top - the later pass. Add - both. " +
            "Min - the lower. Max - the higher. Screen - both, softened.",
            i => tool.Apply(d => d.overlapHeight = i));
        ovNormalDd = Dropdown(amtRow, 104, new List<string> { "N Top", "N Combine", "N Detail" },
            "Where the track lies over itself, its Normal is: Top - the later pass. Combine - both, equally. " +
            "Detail - the later pass as fine detail over the earlier.",
            i => tool.Apply(d => d.overlapNormal = i));
        OSpace.Add(amtRow);

        // The kits section, when a kit panel is set.
        if (kitPanel != null) OSpace.Add(kitPanel.Build());

        // Space out the children of every section.
        for (int i = 0; i < OSpace.childCount; i++)
            ToolOptionsSidebarPage.SpaceChildren(OSpace[i]);

        // Called after all sidebar chips are built, so the shared popup covers each of them.
        moreChips.EnsurePopup();
        moreRoot.Add(OSpace);
        col.Add(moreRoot);
    }

    /// <summary>Point the Edge menu at the brush's kind, and keep the loaded
    /// shape selected when the list is rebuilt (the indices differ between
    /// kinds: a strip has "Brush" at 0, a fill's menu starts at Smooth).</summary>
    void SyncEdgeDropdown(RibbonPathData d)
    {
        if (edgeDd == null) return;

        RibbonBrush br = tool != null ? tool.CurrentBrush() : null;
        bool strip = br == null || !br.pbrControls;

        if (!edgeListSet || strip != edgeListIsStrip)
        {
            edgeDd.SetChoices(strip ? EdgeStripChoices : EdgeFillChoices);
            edgeListIsStrip = strip;
            edgeListSet = true;
        }

        edgeDd.SetIndex(strip ? d.edgeProfile + 1 : Mathf.Max(0, d.edgeProfile));
    }

    /// <summary>Menu position -> edgeProfile value (strips have "Brush" first).</summary>
    int EdgeFromIndex(int i)
    {
        return edgeListIsStrip ? i - 1 : i;
    }

    // A titled section of the sidebar page.
    static UIElements.VisualElement Row(string title)
    {
        return ToolOptionsSidebarPage.Section(title);
    }

    // A plain caption for chipless notes inside a Channels row.
    static UIElements.Label Caption(string text)
    {
        return new UIElements.Label(text)
        {
            pickingMode = UIElements.PickingMode.Ignore,
            style =
            {
                fontSize = 11,
                marginRight = 6,
                color = new Color(0.62f, 0.65f, 0.7f, 1f)
            }
        };
    }

    /// <summary>
    /// Rounds to hundredths, then drops the decimals when the result is whole. Examples: 1.25 gives
    /// "1.25", 2.999 gives "3", 1.3 gives "1.3". InvariantCulture keeps the decimal point a dot in
    /// every locale.
    /// </summary>
    static string CountText(float v)
    {
        float r = Mathf.Round(v * 100f) / 100f;
        if (Mathf.Abs(r - Mathf.Round(r)) < 0.001f) return Mathf.RoundToInt(r).ToString();
        return r.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Adds a chip to a row with a 6px gap after it.</summary>
    static void Pad(UIElements.VisualElement chip, UIElements.VisualElement row)
    {
        chip.style.marginRight = 6;
        row.Add(chip);
    }

    /// <summary>
    /// Creates a themed dropdown at index 0 and adds it to the row. onPick runs only while tool is
    /// set, which is why the handlers passed in call tool.Apply without their own null check.
    /// </summary>
    DarkDropdown Dropdown(UIElements.VisualElement row, float width, List<string> choices,
                          string tooltip, Action<int> onPick)
    {
        DarkDropdown dd = new DarkDropdown();
        dd.theme = theme;
        dd.style.width = width;
        dd.style.marginRight = 6;
        dd.SetChoices(choices);
        dd.SetIndex(0);
        if (dd.field != null) dd.field.tooltip = tooltip;
        dd.onIndexChanged += i => { if (tool != null) onPick(i); };
        row.Add(dd);
        return dd;
    }

    /// <summary>
    /// Closes every dropdown popup on the bar and the page, plus the tick panel's alignment menu.
    /// </summary>
    void CloseDropdowns()
    {
        if (fitDd != null) fitDd.ClosePopup();
        if (tilesDd != null) tilesDd.ClosePopup();
        if (keepDd != null) keepDd.ClosePopup();
        if (alignDd != null) alignDd.ClosePopup();
        if (cornerDd != null) cornerDd.ClosePopup();
        if (edgeDd != null) edgeDd.ClosePopup();
        if (ovAlphaDd != null) ovAlphaDd.ClosePopup();
        if (ovHeightDd != null) ovHeightDd.ClosePopup();
        if (ovNormalDd != null) ovNormalDd.ClosePopup();
        if (tickPanel != null && tickPanel.alignDd != null) tickPanel.alignDd.ClosePopup();
    }

    // ----- The brush menu (a popup over the viewport, like the chip popups) --
    void ToggleBrushPopup()
    {
        if (brushPopup != null) { CloseBrushPopup(); return; }
        if (tool == null || tool.library == null || uiDocument == null) return;
        tool.library.EnsureLoaded();

        UIElements.VisualElement root = uiDocument.rootVisualElement;
        UIElements.VisualElement overlay = root.Q("app") ?? root;

        brushPopup = new UIElements.VisualElement();
        brushPopup.AddToClassList("dark-popup");
        brushPopup.style.position = UIElements.Position.Absolute;
        brushPopup.style.width = 250;
        UIElements.ScrollView popScroll = new UIElements.ScrollView(UIElements.ScrollViewMode.Vertical);
        popScroll.style.maxHeight = 380;
        popScroll.horizontalScrollerVisibility = UIElements.ScrollerVisibility.Hidden;
        brushPopup.Add(popScroll);

        string current = tool.Current.brushName;
        List<RibbonBrush> brushList = new List<RibbonBrush>();
        RibbonBrush pbrControls = null;
        var userBrushes = new List<RibbonBrush>();
        // Null, hidden and kit-part brushes are skipped. "PBR Controls" is held back and placed
        // after the other built-ins, and non-built-in brushes follow. Example: three built-ins,
        // PBR Controls and two user brushes give kitStart = 4, and the rule is drawn before item
        // 4.
        for (int i = 0; i < tool.library.brushes.Count; i++)
        {
            RibbonBrush br = tool.library.brushes[i];
            if (br == null || br.hiddenFromMenu || br.kitPart) continue;
            if (br.brushName == "PBR Controls") { pbrControls = br; continue; }   // listed after the other built-in brushes
            if (br.builtIn) brushList.Add(br); else userBrushes.Add(br);
        }
        if (pbrControls != null) brushList.Add(pbrControls);
        int kitStart = brushList.Count;
        brushList.AddRange(userBrushes);
        for (int i = 0; i < brushList.Count; i++)
        {
            RibbonBrush b = brushList[i];
            // No rule is drawn when the list opens with user brushes (kitStart 0) or when there
            // are none (i never reaches kitStart).
            if (i == kitStart && i > 0) popScroll.Add(MenuRule());

            string name = b.brushName;
            UIElements.Button item = new UIElements.Button();
            item.AddToClassList("dark-popup-item");
            item.text = b.builtIn ? name : (b.isKit ? name + "  (kit)" : name + "  (yours)");
            item.tooltip = $"{name}: writes {tool.ChannelList(b)}" + (b.HasCaps ? ". Has end caps." : ".");
            item.style.unityTextAlign = TextAnchor.MiddleLeft;
            // The current brush is found by name match and shown bold in the accent color.
            if (name == current)
            {
                if (theme != null) item.style.color = theme.GetAccentVivid();
                item.style.unityFontStyleAndWeight = FontStyle.Bold;
            }
            // name is declared inside the loop, so each item's handler keeps its own brush name.
            item.clicked += () => { CloseBrushPopup(); if (tool != null) tool.SetBrush(name); };
            popScroll.Add(item);
        }

        // Actions sit away from the names they would otherwise be picked up
        // as: a rule, then the "do it" rows under it together.
        brushPopup.Add(MenuRule());
        brushPopup.Add(MenuAction("Load a strip image...",
            "Pick one image: it paints as Color, with Height (and the Normal) from its gray and a Mask from its " +
            "transparency. U runs along the track. A map of a PBR set loads the whole set.", () => { if (tool != null) tool.ImportStrip(); }));
        brushPopup.Add(MenuAction("Load a stamp graphic...",
            "Pick a picture (logo, symbol, PNG with transparency) and repeat it along the track in color. Saved to your brush folder.", () => { if (tool != null) tool.ImportStamp(); }));
        brushPopup.Add(MenuAction("Open the brush folder",
            "Shows the folder that holds your own track brushes, one folder per brush", () => { if (tool != null) tool.RevealBrushFolder(); }));
        brushPopup.Add(MenuAction("Reload brushes", "Reads the brush folder again", () => { if (tool != null) tool.ReloadBrushes(); }));

        // Places the popup's top-left 4 px below the Brush button, converting the button's world
        // rectangle into the overlay's local space.
        Rect brRect = brushBtn.worldBound;
        Vector2 tl = overlay.WorldToLocal(new Vector2(brRect.xMin, brRect.yMax + 4));
        brushPopup.style.left = tl.x;
        brushPopup.style.top = tl.y;
        overlay.Add(brushPopup);
        // Registered in the trickle-down phase so the root sees every press before its target
        // does. CloseBrushPopup removes the same registration.
        root.RegisterCallback<UIElements.PointerDownEvent>(OnRootPointerDown, UIElements.TrickleDown.TrickleDown);
    }

    /// <summary>
    /// A popup row that closes the menu before running its action.
    /// </summary>
    UIElements.Button MenuAction(string label, string tooltip, Action act)
    {
        UIElements.Button b = new UIElements.Button();
        b.AddToClassList("dark-popup-item");
        b.text = label;
        b.tooltip = tooltip;
        b.style.unityTextAlign = TextAnchor.MiddleLeft;
        b.clicked += () => { CloseBrushPopup(); act(); };
        return b;
    }

    /// <summary>
    /// Walks up the parent chain from e; a null e returns false.
    /// </summary>
    static bool IsInside(UIElements.VisualElement e, UIElements.VisualElement container)
    {
        while (e != null) { if (e == container) return true; e = e.parent; }
        return false;
    }

    /// <summary>
    /// Presses inside the popup are left alone. Presses on the Brush button are left to its own
    /// toggle; closing here as well would make that click reopen the menu straight away.
    /// </summary>
    void OnRootPointerDown(UIElements.PointerDownEvent evt)
    {
        if (brushPopup == null) return;
        UIElements.VisualElement t = evt.target as UIElements.VisualElement;
        if (IsInside(t, brushPopup) || IsInside(t, brushBtn)) return;
        CloseBrushPopup();
    }

    /// <summary>
    /// Safe to call repeatedly: it does nothing once brushPopup is null, and it both detaches the
    /// popup and removes the root listener.
    /// </summary>
    public void CloseBrushPopup()
    {
        if (brushPopup == null) return;
        if (brushPopup.parent != null) brushPopup.parent.Remove(brushPopup);
        brushPopup = null;
        if (uiDocument != null && uiDocument.rootVisualElement != null)
            uiDocument.rootVisualElement.UnregisterCallback<UIElements.PointerDownEvent>(OnRootPointerDown, UIElements.TrickleDown.TrickleDown);
    }

    static UIElements.VisualElement MenuRule()
    {
        return new UIElements.VisualElement
        {
            style =
            {
                height = 1,
                marginTop = 4,
                marginBottom = 4,
                flexShrink = 0,
                backgroundColor = new Color(1f, 1f, 1f, 0.14f)
            }
        };
    }

    /// <summary>
    /// Non-null exactly while the brush menu is shown; ToggleBrushPopup and OnRootPointerDown use
    /// it as the open flag.
    /// </summary>
    UIElements.VisualElement brushPopup;

    // A long brush name inside the fixed-width button is cut off with an
    // ellipsis on one line instead of wrapping.
    static void FitLabel(UIElements.Button b)
    {
        b.style.overflow = UIElements.Overflow.Hidden;
        b.style.textOverflow = UIElements.TextOverflow.Ellipsis;
        b.style.whiteSpace = UIElements.WhiteSpace.NoWrap;
        b.style.unityTextAlign = TextAnchor.MiddleLeft;
        // flexShrink 0 keeps the fixed width when the bar row runs short of space.
        b.style.flexShrink = 0;
    }

    // ===== Small UI helpers =====

    /// <summary>A text button in the bar's edged style.</summary>
    static UIElements.Button MakeButton(string label, string tooltip)
    {
        UIElements.Button b = new UIElements.Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");

        UIElements.IStyle bs = b.style;
        bs.height = 28;
        bs.marginLeft = 0; bs.marginRight = 6; bs.marginTop = 0; bs.marginBottom = 0;
        return b;
    }

    /// <summary>
    /// A 30 px square button holding a 16 px tinted image from Resources. The image ignores
    /// picking, so presses land on the button.
    /// </summary>
    static UIElements.Button MakeIconButton(string iconResource, string tooltip)
    {
        UIElements.Button b = MakeButton("", tooltip);
        UIElements.IStyle bs = b.style;
        bs.width = 30; bs.minWidth = 30;
        bs.paddingLeft = 0; bs.paddingRight = 0; bs.paddingTop = 0; bs.paddingBottom = 0;
        bs.flexDirection = UIElements.FlexDirection.Row;
        bs.alignItems = UIElements.Align.Center;
        bs.justifyContent = UIElements.Justify.Center;
        UIElements.Image icon = new UIElements.Image();
        icon.pickingMode = UIElements.PickingMode.Ignore;
        icon.image = UnityEngine.Resources.Load<UnityEngine.Texture2D>(iconResource);
        icon.scaleMode = ScaleMode.ScaleToFit;
        icon.tintColor = new Color(0.86f, 0.88f, 0.92f, 1f);
        icon.style.width = 16; icon.style.height = 16;
        icon.style.flexShrink = 0; icon.style.flexGrow = 0;
        b.Add(icon);
        return b;
    }

    /// <summary>
    /// A thin vertical separator that ignores picking, so it never takes clicks meant for its
    /// neighbours.
    /// </summary>
    static UIElements.VisualElement MakeDivider()
    {
        return new UIElements.VisualElement
        {
            pickingMode = UIElements.PickingMode.Ignore,
            style =
            {
                width = 1,
                height = 22,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f),
                marginLeft = 2, marginRight = 8
            }
        };
    }

    /// <summary>
    /// Closes every popup and removes the bar and page elements from the document, so they do not
    /// stay on screen after this component is destroyed.
    /// </summary>
    void OnDestroy()
    {
        CloseBrushPopup();
        CloseDropdowns();
        if (chipBar != null) chipBar.ClosePopup();
        if (moreChips != null) moreChips.ClosePopup();
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
        if (moreRoot != null && moreRoot.parent != null) moreRoot.parent.Remove(moreRoot);
    }
}
