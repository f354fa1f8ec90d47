/*
 * Builds and runs the Decal tool's option strip: a row of buttons and value chips that is added
 * once under the central tool-settings element, plus a second set of controls placed on a sidebar
 * page that ModeController opens and closes. Controls write either through tool.Apply or by
 * flipping flags on tool.baker. SyncFromTool then reads the current decal data back into the
 * toggles and chips, so highlights match the data. SetVisible builds the bar on first show and
 * closes the page and popups on hide, while Update notices page changes made elsewhere and ticks
 * both chip bars each frame. The decal menu is rebuilt on every open and is closed by a root
 * pointer handler.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.PBR;

/// <summary>
/// The options bar that appears when the Decal tool is active.
/// It lives in the central tool-settings row. Its extra settings open as an options page
/// in the right-hand sidebar.
/// </summary>
public class PbrDecalOptionBar : MonoBehaviour
{
    /// <summary>
    /// Root of every element built here (bar, sidebar page content, decal menu). While it or its
    /// rootVisualElement is missing, EnsureBar and EnsureMore build nothing and can be retried
    /// later.
    /// </summary>
    public UIDocument uiDocument;
    /// <summary>
    /// Supplies the accent colours for lit toggles and the highlighted menu entry. If unassigned,
    /// it is found on demand with FindObjectOfType, including inactive objects.
    /// </summary>
    public UIThemeController theme;
    /// <summary>
    /// Every control reads from and writes to this tool. Handlers and chip getters check it for
    /// null and then do nothing or fall back to a default value.
    /// </summary>
    public PbrDecalTool tool;
    /// <summary>
    /// Owner of the sidebar page. If unassigned, MC() looks it up the first time it is needed and
    /// keeps the result.
    /// </summary>
    public ModeController modeController;

    public float topGap = 6f;

    /// <summary>Whether the options page in the right-hand sidebar is open.</summary>
    public bool optionsOpen;

    /// <summary>
    /// One toggle per paint channel, where index i matches PbrDecalData.Channels[i]. EnsureBar
    /// fills them in the same order as its names array, and SyncFromTool walks all six.
    /// </summary>
    readonly Button[] channelBtns = new Button[6];

    /// <summary>
    /// Procedural icon shared by all instances. It is built only when the icon resource fails to
    /// load, and is then reused.
    /// </summary>
    static Texture2D iconFallback;

    // The bar and every control on it.
    VisualElement barRoot;
    /// <summary>
    /// Rounded strip inside barRoot that holds all the bar controls; barRoot itself only centres
    /// it.
    /// </summary>
    VisualElement panel;
    /// <summary>
    /// Container on the sidebar page. It stays null until EnsureMore succeeds, and Update only
    /// ticks moreChips once it exists.
    /// </summary>
    VisualElement moreRoot;
    /// <summary>
    /// Non-null exactly while the decal menu is shown. ToggleDecalPopup and CloseDecalPopup use it
    /// as the open flag.
    /// </summary>
    VisualElement decalPopup;
    PopupChipBar chipBar;                    // Size and Turn on the bar
    PopupChipBar moreChips;                  // Opacity, height, angle and the slice on the options page
    Button decalBtn, newLayerBtn, optionsBtn, blendBtn;
    Button flipXBtn, flipYBtn, sliceBtn;
    Button wrapOffBtn, wrapAcrossBtn, wrapAlongBtn, wrapAroundBtn;

    /// <summary>
    /// Showing builds the bar on first use, then re-reads the tool and theme so the bar reflects
    /// changes made while it was hidden. Hiding closes the options page, the decal menu and both
    /// chip popups so none is left floating without its bar.
    /// </summary>
    public void SetVisible(bool on)
    {
        if (on)
            EnsureBar();
        // barRoot can still be null here when EnsureBar found no UI document. Showing then does
        // nothing visible, and the sync below returns early.
        if (barRoot != null)
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            CloseOptionsPage();
            CloseDecalPopup();
            if (chipBar != null) chipBar.ClosePopup();
            if (moreChips != null) moreChips.ClosePopup();
        }
        else
        {
            SyncFromTool();
            if (chipBar != null) chipBar.RefreshTheme();
            if (moreChips != null) moreChips.RefreshTheme();
        }
    }

    // ---------------------------------------------------------------
    // Sync
    // ---------------------------------------------------------------

    /// <summary>Pushes the selected decal's settings into the controls. Called whenever they
    /// are applied from somewhere else (the sidebar, the viewport, undo), so the strip stays
    /// what the decal actually is.</summary>
    public void SyncFromTool()
    {
        // Nothing to sync before the bar is built. barRoot is set at the start of EnsureBar, in
        // the same call that fills all channel buttons.
        if (barRoot == null || tool == null) return;

        // d is the data being shown and edited. dec is the decal asset it names, and dec may be
        // null; every use below checks for that.
        PbrDecalData d = tool.Current;
        PbrDecal dec = tool.CurrentDecal();

        if (chipBar != null) chipBar.RefreshValues();
        if (moreChips != null) moreChips.RefreshValues();

        // The label falls back to "Decal" for an empty name. Names longer than 16 characters are
        // cut: a 20-character name shows its first 15 characters plus "...", while a 16-character
        // name is shown whole.
        if (decalBtn != null)
        {
            string nm = string.IsNullOrEmpty(d.decalName) ? "Decal" : d.decalName;
            decalBtn.text = nm.Length > 16 ? nm.Substring(0, 15) + "..." : nm;
            decalBtn.tooltip = dec != null ? nm + ": writes " + dec.ChannelList() +
                               ". Click to choose another decal."
                                           : "Choose the decal to place";
        }

        // A channel button is lit only when the decal has that map and the data has the channel
        // on. Buttons for maps the decal lacks are disabled and dimmed to 45% even if the data
        // still marks the channel on. With no decal, all six are disabled.
        for (int i = 0; i < channelBtns.Length; i++)
        {
            PaintChannel ch = PbrDecalData.Channels[i];
            bool has = dec != null && dec.Has(ch);
            SyncToggle(channelBtns[i], has && d.ChannelOn(ch));
            channelBtns[i].SetEnabled(has);
            channelBtns[i].style.opacity = has ? 1f : 0.45f;
        }

        // Lights the Options button from the sidebar's real state, not from the optionsOpen field.
        SyncToggle(optionsBtn, OptionsPageOpen());
        // Both layer flags live on the baker, not on the decal data, so they read as off whenever
        // there is no baker.
        if (newLayerBtn != null) SyncToggle(newLayerBtn, tool.baker != null && tool.baker.newSetNext);
        SyncToggle(blendBtn, tool.baker != null && tool.baker.blendBelow);
        SyncToggle(flipXBtn, d.flipX);
        SyncToggle(flipYBtn, d.flipY);
        SyncToggle(sliceBtn, d.nineSlice);
        // The four wrap buttons act as a radio group for wrapMode 0 to 3. Any other value lights
        // none of them.
        SyncToggle(wrapOffBtn, d.wrapMode == 0);
        SyncToggle(wrapAcrossBtn, d.wrapMode == 1);
        SyncToggle(wrapAlongBtn, d.wrapMode == 2);
        SyncToggle(wrapAroundBtn, d.wrapMode == 3);
    }

    // ---------------------------------------------------------------
    // Update
    // ---------------------------------------------------------------

    void Update()
    {
        // The sidebar page can be opened or closed by ModeController outside this class. Its real
        // state is therefore polled every frame and compared with optionsOpen to catch changes.
        bool optOpen = OptionsPageOpen();
        // A hidden or unbuilt bar must not leave its page open, so the page is closed and the flag
        // cleared before anything is ticked.
        if (barRoot == null || barRoot.style.display != DisplayStyle.Flex)
        {
            if (optOpen) CloseOptionsPage();
            optionsOpen = false;
            return;
        }
        // On a change, the Options button's highlight follows. Opening re-syncs so the page's
        // chips show current values, and closing dismisses any chip popup the page had open.
        if (optOpen != optionsOpen)
        {
            optionsOpen = optOpen;
            SyncToggle(optionsBtn, optOpen);
            if (optOpen) SyncFromTool();
            else if (moreChips != null) moreChips.ClosePopup();
        }
        // The bar's chips tick against barRoot every frame; the page's chips tick only while the
        // page is built and open.
        if (chipBar != null) chipBar.Tick(barRoot);
        if (moreChips != null && moreRoot != null && optOpen) moreChips.Tick(null);
    }

    // ===============================================================
    // The options page instead of a popup
    // ---------------------------------------------------------------
    // A page in the right-hand sidebar that ModeController opens and closes, so this looks
    // like every other Options page opening from the bar.
    // ===============================================================

    ModeController MC()
    {
        // The true argument lets the search find a ModeController on an inactive object. The
        // result is stored so the search runs once.
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    public bool OptionsPageOpen()
    {
        // Asks the sidebar page helper whether the PbrDecalOptions page is the one currently open.
        // With no ModeController it gets null from MC().
        return ToolOptionsSidebarPage.IsOpen(modeController != null ? modeController : MC(),
                                             ModeController.UIMode.PbrDecalOptions);
    }

    /// <summary>
    /// The page content is built first, so the tab has something to show the first time. The call
    /// then goes through ModeController's tab click for PbrDecalOptions, the same route as the
    /// other Options pages, and re-syncs.
    /// </summary>
    public void ToggleOptionsPage()
    {
        EnsureMore();
        var mc = MC();
        if (mc != null) mc.OnTabClicked(ModeController.UIMode.PbrDecalOptions);
        SyncFromTool();
    }

    /// <summary>
    /// Clears optionsOpen directly, so the next Update sees no change and does not repeat the
    /// closing work.
    /// </summary>
    public void CloseOptionsPage()
    {
        var mc = MC();
        if (mc != null) mc.ClosePbrDecalOptions();
        if (moreChips != null) moreChips.ClosePopup();
        optionsOpen = false;
    }

    /// <summary>
    /// On adds the accent classes and, when a theme is found, inline accent colours. Off removes
    /// the classes and resets the inline colours to StyleKeyword.Null, so the stylesheet's own
    /// rules apply again. A null button is ignored, which lets callers pass controls that were
    /// never built.
    /// </summary>
    void SyncToggle(Button b, bool on)
    {
        if (b == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // The on state uses the theme's accent colours, so it stays correct in every theme.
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

    // ===============================================================
    // The bar and every control on it
    // ===============================================================

    void EnsureBar()
    {
        // Builds the bar only once. A missing document returns without setting barRoot, so a later
        // SetVisible(true) tries again.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // Next to the other tool overlay bars: the central tool-settings module holds the mode
        // bars, and viewport-overlay is a fallback.
        VisualElement host = root.Q("central-tool-settings")
                          ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        barRoot = new VisualElement();
        barRoot.name = "pbrdecal-options";
        barRoot.pickingMode = PickingMode.Ignore;      // empty space goes through; controls still catch
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;
        // Like the other overlay bars: no absolute position, so everything lines up.

        panel = new VisualElement();
        // Same dark rounded style as the other bars, at 92% opacity.
        StylePanel(panel.style, 0.92f);
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.height = 48f;

        // Fixed at 140 pixels with an ellipsis from FitLabel. SyncFromTool shortens long names as
        // well, so the text stays within the width.
        decalBtn = MakeButton("Decal", "Choose the decal to place");
        decalBtn.style.width = 140f;
        FitLabel(decalBtn);
        decalBtn.clicked += ToggleDecalPopup;
        panel.Add(decalBtn);

        newLayerBtn = MakeButton("New Layer", "Lit: the next decal you place starts a layer of its own. " +
                                              "Otherwise new decals join the current decal layer (or the newest one), " +
                                              "because every decal layer costs a full-size texture on every part of the model.");
        newLayerBtn.clicked += () =>
        {
            if (tool == null || tool.baker == null) return;
            // Turning the flag off only clears it; the selection and layer are left as they are.
            tool.baker.newSetNext = !tool.baker.newSetNext;
            // Turning it on has to put the tool where the next stamp starts, which happens when
            // the currently selected decal is forgotten: a stamp over it would join it.
            if (tool.baker.newSetNext) { tool.selected = null; tool.RestoreEntryLayer(); }
            SyncFromTool();
        };
        panel.Add(newLayerBtn);

        panel.Add(MakeDivider());

        // Each BuildChip takes a getter, a setter, a text formatter and a tooltip. The getters are
        // read again on every RefreshValues, which is how SyncFromTool updates the chips.
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 108f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        // The range is 0.5% to 60%. When there is no tool, the getter shows 8%, the same fallback
        // SizePercent uses when the decal has no default size.
        VisualElement cSize = chipBar.BuildChip("Size:", 0.5f, 60f,
            () => tool != null ? SizePercent() : 8f,
            v => { if (tool != null) SetSizePercent(v); },
            v => v.ToString("0.0") + "%",
            "The decal's width as a percent of the model's size. Height follows the image. " +
            "Scroll over the model does the same.");
        // Drags land on 0.5% steps, matching the one-decimal display.
        chipBar.SetChipSnapStep(cSize, 0.5f);
        cSize.style.marginRight = 6f;
        panel.Add(cSize);

        // The setter clamps to plus or minus 180 degrees, the chip's own range. The display rounds
        // to whole degrees, so 12.6 shows as "13 deg".
        VisualElement cTurn = chipBar.BuildChip("Turn:", -180f, 180f,
            () => tool != null ? tool.Current.rotationDeg : 0f,
            v => { if (tool != null) tool.Apply(d => d.rotationDeg = Mathf.Clamp(v, -180f, 180f)); },
            v => Mathf.RoundToInt(v) + " deg",
            "Rotation on the surface. The ring handle above the decal does the same; [ and ] turn by 15.");
        chipBar.SetChipSnapStep(cTurn, 1f);
        cTurn.style.marginRight = 8f;
        panel.Add(cTurn);

        chipBar.EnsurePopup();
        panel.Add(MakeDivider());

        string[] names = { "Color", "Norm", "Metal", "Rough", "AO", "Height" };
        string[] what = { "Lit: the decal paints its color.",
                          "Lit: the decal writes Normal - the relief that lights.",
                          "Lit: the decal writes Metal.",
                          "Lit: the decal writes Roughness.",
                          "Lit: the decal writes Ambient Occlusion.",
                          "Lit: the decal writes Height (seen with parallax or displacement on)." };
        // ch is declared inside the loop, so each click handler captures its own channel rather
        // than the shared index i. Each click flips that channel's on flag through tool.Apply.
        for (int i = 0; i < 6; i++)
        {
            PaintChannel ch = PbrDecalData.Channels[i];
            Button b = MakeButton(names[i], what[i] + " Dimmed: this decal has no such map.");
            b.clicked += () =>
            {
                if (tool != null) tool.Apply(d => d.SetChannelOn(ch, !d.ChannelOn(ch)));
            };
            channelBtns[i] = b;
            panel.Add(b);
        }
        panel.Add(MakeDivider());

        optionsBtn = MakeButton("Options", "Show or hide opacity, relief, depth, angle, slice and wrap settings in the right sidebar");
        optionsBtn.clicked += () => ToggleOptionsPage();
        panel.Add(optionsBtn);
        panel.Add(MakeDivider());

        // Icon-only button; its image comes from Resources, and the button stays blank if the icon
        // is missing.
        Button del = MakeIconButton("Icons/trash", "Remove the selected decal (Delete). Ctrl+Z puts its paint back.");
        del.clicked += () => { if (tool != null) tool.DeleteSelected(); };
        panel.Add(del);
        Button bake = MakeButton("Bake Down", "Keep the paint, forget the decals: the Decals layers become ordinary layers (asks first)");
        bake.clicked += () => { if (tool != null) tool.BakeDown(); };
        panel.Add(bake);
        barRoot.Add(panel);

        // Added to the host hidden. SetVisible switches it to Flex right after EnsureBar returns.
        host.Add(barRoot);
        barRoot.style.display = DisplayStyle.None;

        // The sidebar content is built together with the bar, so the page already has controls the
        // first time it opens.
        EnsureMore();
    }

    /// <summary>The Size drag's current value, as a percent of the model's size, so it shows
    /// what the next stamp will be and not how the selected decal happens to be stored.</summary>
    float SizePercent()
    {
        // Width is stored as a fraction of the model's size, so a width of 0.08 shows as 8. A
        // width of zero or less means it is not set yet; the decal's defaultSize is used then, or
        // 8% when there is no decal.
        PbrDecalData d = tool.Current;
        if (d.width > 0f) return d.width * 100f;
        PbrDecal dec = tool.CurrentDecal();
        return dec != null ? dec.defaultSize * 100f : 8f;
    }

    /// <summary>A Size drag sets the width and derives the height from the decal image's shape.</summary>
    void SetSizePercent(float v)
    {
        // The width is clamped to 0.2% to 200%, and the height follows the image's aspect. For
        // example, a drag to 10 gives w = 0.1, and an image with aspect 2 gets height 0.05. The
        // 0.01 floor keeps a zero or negative aspect from dividing by zero or flipping the sign.
        float w = Mathf.Clamp(v / 100f, 0.002f, 2f);
        PbrDecal dec = tool.CurrentDecal();
        float aspect = dec != null ? dec.Aspect() : 1f;
        tool.Apply(d => { d.width = w; d.height = w / Mathf.Max(0.01f, aspect); });
    }

    void EnsureMore()
    {
        // Runs only once. If the sidebar helper cannot build its scroll view, moreRoot stays null
        // and the next call tries again.
        if (moreRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement scroll = ToolOptionsSidebarPage.Build(uiDocument.rootVisualElement,
            "pbrdecal-options-sidebar", "pbrdecal-options-column");
        if (scroll == null) return;

        moreRoot = new VisualElement();
        moreRoot.name = "pbrdecal-more";
        moreRoot.style.flexDirection = FlexDirection.Column;

        VisualElement column = new VisualElement();
        column.style.flexDirection = FlexDirection.Column;
        column.style.alignItems = Align.FlexStart;

        // A separate chip bar with wider chips. Its popup and ticking belong to the page, not to
        // the bar.
        moreChips = new PopupChipBar(uiDocument, theme);
        moreChips.chipWidth = 118f;
        moreChips.useValueBar = true;
        moreChips.compactChip = true;

        // How strongly, and seen from how far away.
        VisualElement row1 = Row("Paint");
        // The chip shows 0 to 100 and stores 0 to 1, so a drag to 45 stores opacity 0.45, with
        // Clamp01 as a second bound.
        Chip(row1, "Opacity:", 0f, 100f, 1f, () => tool.Current.opacity * 100f,
             v => tool.Apply(d => d.opacity = Mathf.Clamp01(v / 100f)),
             v => Mathf.RoundToInt(v) + "%",
             "How strongly the decal lays over what is under it, in every channel it writes. " +
             "Height and Normal get shallower with it.");
        // Stores the Height amount as a signed fraction with no further clamp: -50 stores -0.5,
        // which presses the decal in.
        Chip(row1, "Height:", -200f, 300f, 5f, () => tool.Current.ChannelAmount(PaintChannel.Height) * 100f,
             v => tool.Apply(d => d.SetChannelAmount(PaintChannel.Height, v / 100f)),
             v => Mathf.RoundToInt(v) + "%",
             "How far the decal stands off the surface in Height. Negative presses it in " +
             "(a bolt becomes a bolt hole). A normal built from the height follows the sign.");
        Chip(row1, "Normal:", 0f, 300f, 5f, () => tool.Current.ChannelAmount(PaintChannel.Normal) * 100f,
             v => tool.Apply(d => d.SetChannelAmount(PaintChannel.Normal, v / 100f)),
             v => Mathf.RoundToInt(v) + "%",
             "How strongly the decal's relief lights, in Normal.");
        row1.Add(MakeDivider());
        // On: Height is added to what is under it and Normal is combined with it.
        // Off: the decal replaces those channels outright.
        blendBtn = MakeButton("Blend", "Lit: Height is added to, and Normal combined with, the " +
                                       "layers under the Decals layer. Off: the decal replaces " +
                                       "what is under it. Applies to every decal.");
        // This flag lives on the baker and covers every decal, so it is toggled directly rather
        // than through tool.Apply, which edits only the current decal's data.
        blendBtn.clicked += () =>
        {
            if (tool == null || tool.baker == null) return;
            tool.baker.blendBelow = !tool.baker.blendBelow;
            // Off the stamp work, but it changes every decal's output: rebuild the stack.
            if (tool.store != null) tool.store.Changed(null);
            SyncFromTool();
        };
        row1.Add(blendBtn);
        column.Add(row1);

        // Over the model's slopes and into its recesses, and the mirror images.
        VisualElement row2 = Row("Fit");
        // 5% to 300% maps to 0.05 to 3, and the setter's clamp is the same range.
        Chip(row2, "Depth:", 5f, 300f, 5f, () => tool.Current.depthFactor * 100f,
             v => tool.Apply(d => d.depthFactor = Mathf.Clamp(v / 100f, 0.05f, 3f)),
             v => Mathf.RoundToInt(v) + "%",
             "How far the decal reaches into and out of the surface, as a percent of its half " +
             "size. Small keeps it on one face; large lets it reach over a bump or down a step.");
        // Stored in degrees as shown, with no scaling.
        Chip(row2, "Max angle:", 5f, 90f, 1f, () => tool.Current.maxAngleDeg,
             v => tool.Apply(d => d.maxAngleDeg = Mathf.Clamp(v, 5f, 90f)),
             v => Mathf.RoundToInt(v) + " deg",
             "Faces turned more than this away from the decal are skipped, so a bolt on a panel " +
             "never smears down the panel's edge. 90 = paint every face in reach.");
        row2.Add(MakeDivider());
        flipXBtn = MakeButton("Flip X", "Mirror the decal left-right");
        flipXBtn.clicked += () => { if (tool != null) tool.Apply(d => d.flipX = !d.flipX); };
        row2.Add(flipXBtn);
        flipYBtn = MakeButton("Flip Y", "Mirror the decal top-bottom");
        flipYBtn.clicked += () => { if (tool != null) tool.Apply(d => d.flipY = !d.flipY); };
        row2.Add(flipYBtn);
        column.Add(row2);

        // Corners stay square with it. Only the middle and the edges stretch.
        VisualElement row3 = Row("Slice");
        sliceBtn = MakeButton("9-Slice", "Lit: the decal is cut into a 3 x 3 grid. Its four " +
                                         "corners keep their exact shape and sharpness however far you stretch " +
                                         "it, the edges stretch along their length only, and the middle fills " +
                                         "the rest. For panels, frames, plates and trim pulled long or tall.");
        sliceBtn.clicked += () =>
        {
            if (tool == null) return;
            // The decal asset is read before the edit so the lambda can copy its authored border.
            PbrDecal dec = tool.CurrentDecal();
            tool.Apply(d =>
            {
                d.nineSlice = !d.nineSlice;
                // Turning it on starts from the decal's own border, so a freshly
                // authored decal slices exactly where it was set up.
                if (d.nineSlice && dec != null && dec.sliceBorder > 0f) d.sliceBorder = dec.sliceBorder;
            });
            SyncFromTool();
        };
        row3.Add(sliceBtn);
        // The chip covers 5% to 45% of each side, and the setter clamps to 1% to 49%. Below half,
        // two opposite borders never meet: at 20%, the two sides take 0.4 and leave 0.6 for the
        // middle.
        Chip(row3, "Border:", 5f, 45f, 1f, () => tool.Current.sliceBorder * 100f,
             v => tool.Apply(d => d.sliceBorder = Mathf.Clamp(v / 100f, 0.01f, 0.49f)),
             v => Mathf.RoundToInt(v) + "%",
             "9-Slice: how much of each side of the image is corner and edge, as a percent of the " +
             "image. Set it to just past the detail you want kept sharp (bolts, bevels, rounded " +
             "corners). Needs 9-Slice lit.");
        // The chip covers 25% to 400%, stored as 0.25 to 4. The setter allows a wider 0.05 to 10
        // for values applied from elsewhere.
        Chip(row3, "Corners:", 25f, 400f, 5f, () => tool.Current.sliceCorner * 100f,
             v => tool.Apply(d => d.sliceCorner = Mathf.Clamp(v / 100f, 0.05f, 10f)),
             v => Mathf.RoundToInt(v) + "%",
             "9-Slice: corner size. 100% = the image's own scale at the decal's shorter side; " +
             "larger makes bigger corners on the same footprint. Needs 9-Slice lit.");
        column.Add(row3);

        // How the decal reaches round edges: flat, across, along or all the way round.
        VisualElement row4 = Row("Wrap");
        wrapOffBtn = MakeButton("Flat", "The decal projects onto one surface and stops at an edge.");
        // The four buttons write wrapMode 0 to 3 in the order Flat, Across, Along, Around,
        // matching the radio check in SyncFromTool.
        wrapOffBtn.clicked += () => { if (tool != null) tool.Apply(d => d.wrapMode = 0); };
        row4.Add(wrapOffBtn);
        wrapAcrossBtn = MakeButton("Across", "Wrap round an edge the decal's WIDTH crosses: the image " +
                                             "folds over the corner and carries on down the far face (a hinge, " +
                                             "a strap). Both ends are tried.");
        wrapAcrossBtn.clicked += () => { if (tool != null) tool.Apply(d => d.wrapMode = 1); };
        row4.Add(wrapAcrossBtn);
        wrapAlongBtn = MakeButton("Along", "Wrap round an edge the decal's HEIGHT crosses " +
                                           "(the image's up-down).");
        wrapAlongBtn.clicked += () => { if (tool != null) tool.Apply(d => d.wrapMode = 2); };
        row4.Add(wrapAlongBtn);
        wrapAroundBtn = MakeButton("Around", "Wrap ALL THE WAY ROUND the part: the decal walks sideways " +
                                             "round the surface (level with its own up) until it gets back to " +
                                             "where it started, or until Length runs out. With 9-Slice lit one " +
                                             "image stretches over the whole run and its corners keep their " +
                                             "shape; otherwise the image repeats at the decal's width, evened " +
                                             "out so a full ring has no seam.");
        wrapAroundBtn.clicked += () => { if (tool != null) tool.Apply(d => d.wrapMode = 3); };
        row4.Add(wrapAroundBtn);
        // How far round. Loop = keep going until it closes; each count is a multiple of the
        // decal's own height, so a decal twice as long as it is tall comes round exactly once.
        Chip(row4, "Length:", 0f, 20f, 0.5f, () => tool.Current.wrapLength,
             v => tool.Apply(d => d.wrapLength = Mathf.Clamp(v, 0f, 20f)),
             v => v <= 0.001f ? "Loop"
                 : (Mathf.Round(v * 10f) / 10f).ToString("0.#", CultureInfo.InvariantCulture) + "x",
             "Around: how far the decal walks round the part, in multiples of its height " +
             "(2x = twice as long as it is tall). All the way left (Loop) = keep going until it " +
             "gets back to the start. It always stops when it gets back round.");
        // Fixed help text that ignores pointer events and wraps across the full row width.
        var note = new Label("Across / Along fold at a corner sharper than 30 degrees. " +
                             "Around walks the whole way round.");
        note.pickingMode = PickingMode.Ignore;
        note.style.fontSize = 11f;
        note.style.whiteSpace = WhiteSpace.Normal;
        note.style.width = Length.Percent(100f);
        note.style.marginTop = 4f;
        note.style.color = new Color(0.62f, 0.65f, 0.7f, 1f);
        row4.Add(note);
        column.Add(row4);

        // Applies the shared child spacing to each titled section in turn.
        for (int i = 0; i < column.childCount; i++)
            ToolOptionsSidebarPage.SpaceChildren(column[i]);

        moreChips.EnsurePopup();
        moreRoot.Add(column);
        // Goes into the scroll view that ToolOptionsSidebarPage.Build returned for this page.
        scroll.Add(moreRoot);
    }

    /// <summary>One numeric control on the options page. The getter is read each time the
    /// values are refreshed, so the control does not go stale.</summary>
    void Chip(VisualElement row, string name, float min, float max, float snap,
              Func<float> get, Action<float> set, Func<float, string> format, string tooltip)
    {
        // Wraps the caller's getter and setter in tool null checks, so the lambdas passed in can
        // use tool freely. With no tool, the chip shows its minimum.
        VisualElement c = moreChips.BuildChip(name, min, max,
            () => tool != null ? get() : min,
            v => { if (tool != null) set(v); },
            format, tooltip);
        moreChips.SetChipSnapStep(c, snap);
        c.style.marginRight = 6f;
        row.Add(c);
    }

    // ===============================================================
    // The decal menu
    // ===============================================================

    void ToggleDecalPopup()
    {
        // A second click on the decal button closes the open menu instead of stacking another one.
        if (decalPopup != null) { CloseDecalPopup(); return; }
        if (tool == null || tool.library == null || uiDocument == null) return;
        // Makes sure the library has read its decals before the list is built.
        tool.library.EnsureLoaded();

        VisualElement root = uiDocument.rootVisualElement;
        // The menu is placed absolutely inside "app", or the root if there is none, so it can
        // float over other elements.
        VisualElement parent = root.Q("app") ?? root;

        decalPopup = new VisualElement();
        decalPopup.AddToClassList("dark-popup");
        decalPopup.style.position = Position.Absolute;
        decalPopup.style.width = 250f;

        var scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.style.maxHeight = 380f;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        decalPopup.Add(scroll);

        // The current decal is found by name and shown bold in the accent colour. Decals that are
        // not built in get a "(yours)" suffix.
        string current = tool.Current.decalName;
        List<PbrDecal> all = tool.library.decals;
        for (int i = 0; i < all.Count; i++)
        {
            PbrDecal d = all[i];
            // Null library entries are skipped, not shown as blank rows.
            if (d == null) continue;
            string dName = d.decalName;
            var item = new Button();
            item.AddToClassList("dark-popup-item");
            item.text = d.builtIn ? dName : dName + "  (yours)";
            item.tooltip = dName + ": writes " + d.ChannelList() + ".";
            item.style.unityTextAlign = TextAnchor.MiddleLeft;
            if (dName == current)
            {
                if (theme != null) item.style.color = theme.GetAccentVivid();
                item.style.unityFontStyleAndWeight = FontStyle.Bold;
            }
            // dName is per iteration, so each entry sets its own decal. The menu is closed before
            // SetDecal runs.
            item.clicked += () =>
            {
                CloseDecalPopup();
                if (tool != null) tool.SetDecal(dName);
            };
            scroll.Add(item);
        }

        // Reload, and the way in for your own decals.
        VisualElement line = new VisualElement();
        line.style.height = 1f;
        line.style.marginTop = 4f;
        line.style.marginBottom = 4f;
        line.style.backgroundColor = new Color(1f, 1f, 1f, 0.14f);
        decalPopup.Add(line);

        decalPopup.Add(MenuAction("Load an image...", "Pick one grayscale image and use it as a height decal", () => { if (tool != null) tool.ImportImage(); }));
        decalPopup.Add(MenuAction("Open the decal folder", "Shows the folder that holds your own decals, one folder per decal", () => { if (tool != null) tool.RevealDecalFolder(); }));
        decalPopup.Add(MenuAction("Reload decals", "Reads the decal folder again", () => { if (tool != null) tool.ReloadDecals(); }));

        // Opens 4 pixels below the decal button. The button's world rectangle is converted into
        // the parent's local space because the menu is positioned inside that parent.
        Rect r = decalBtn.worldBound;
        Vector2 local = parent.WorldToLocal(new Vector2(r.xMin, r.yMax + 4f));
        decalPopup.style.left = local.x;
        decalPopup.style.top = local.y;
        parent.Add(decalPopup);
        // Trickle-down registration sees every pointer-down on the document, even when a child
        // handles it. It is added on each open and removed in CloseDecalPopup, so only one
        // registration is live at a time.
        root.RegisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);
    }

    Button MenuAction(string label, string tooltip, System.Action act)
    {
        var b = new Button();
        b.AddToClassList("dark-popup-item");
        b.text = label;
        b.tooltip = tooltip;
        b.style.unityTextAlign = TextAnchor.MiddleLeft;
        // Closes the menu before running the action, so the action never runs with the menu still
        // attached.
        b.clicked += () => { CloseDecalPopup(); act(); };
        return b;
    }

    /// <summary>
    /// Walks up the parent chain from e. A null element, or one outside the container, gives false.
    /// </summary>
    static bool IsInside(VisualElement e, VisualElement container)
    {
        while (e != null) { if (e == container) return true; e = e.parent; }
        return false;
    }

    void OnRootPointerDown(PointerDownEvent evt)
    {
        if (decalPopup == null) return;
        VisualElement t = evt.target as VisualElement;
        // Presses on the decal button are ignored here so that the button's own click closes the
        // menu. Otherwise the pointer-down would close it and the click would reopen it.
        if (IsInside(t, decalPopup) || IsInside(t, decalBtn)) return;
        CloseDecalPopup();
    }

    /// <summary>
    /// Does nothing when no menu is open, so SetVisible and OnDestroy can call it without checking
    /// first.
    /// </summary>
    public void CloseDecalPopup()
    {
        if (decalPopup == null) return;
        if (decalPopup.parent != null) decalPopup.parent.Remove(decalPopup);
        decalPopup = null;
        if (uiDocument != null && uiDocument.rootVisualElement != null)
            uiDocument.rootVisualElement.UnregisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);
    }

    // ===============================================================
    // Style helpers
    // ===============================================================

    static void FitLabel(Button b)
    {
        // Keeps a long label on one line and cuts it with an ellipsis, and stops the button
        // shrinking inside the row.
        b.style.overflow = Overflow.Hidden;
        b.style.textOverflow = TextOverflow.Ellipsis;
        b.style.whiteSpace = WhiteSpace.NoWrap;
        b.style.unityTextAlign = TextAnchor.MiddleLeft;
        b.style.flexShrink = 0f;
    }

    /// <summary>
    /// Gives the bar panel padding, a translucent dark fill at the given alpha, 10-pixel rounded
    /// corners and a faint one-pixel edge.
    /// </summary>
    static void StylePanel(IStyle ps, float alpha)
    {
        ps.paddingLeft = 8f; ps.paddingRight = 8f;
        ps.paddingTop = 5f; ps.paddingBottom = 5f;
        ps.backgroundColor = new Color(0.05f, 0.07f, 0.09f, alpha);
        ps.borderTopLeftRadius = 10f; ps.borderTopRightRadius = 10f;
        ps.borderBottomLeftRadius = 10f; ps.borderBottomRightRadius = 10f;
        Color edge = new Color(1f, 1f, 1f, 0.14f);
        ps.borderTopWidth = 1f; ps.borderBottomWidth = 1f; ps.borderLeftWidth = 1f; ps.borderRightWidth = 1f;
        ps.borderTopColor = edge; ps.borderBottomColor = edge; ps.borderLeftColor = edge; ps.borderRightColor = edge;
    }

    /// <summary>
    /// Each options group is a titled section from ToolOptionsSidebarPage, so it matches the other
    /// sidebar pages.
    /// </summary>
    static VisualElement Row(string title)
    {
        // The same titled group the preview pages use (Procedural Brush, Layer Editor...),
        // so this page is built out of the components every other page already shares.
        return ToolOptionsSidebarPage.Section(title);
    }

    /// <summary>
    /// The right margin of 6 pixels spaces buttons in a row, and a fixed height of 28 pixels keeps
    /// them level with the chips.
    /// </summary>
    static Button MakeButton(string label, string tooltip)
    {
        var b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");      // themed: gradient face, filling hover/press, themed font
        b.AddToClassList("tbtn-edged");
        b.style.height = 28f;
        b.style.marginLeft = 0f;
        b.style.marginRight = 6f;
        b.style.marginTop = 0f; b.style.marginBottom = 0f;
        return b;
    }

    /// <summary>
    /// A square, 30-pixel version of MakeButton with a centred 16-pixel tinted image. The image
    /// ignores picking, so clicks reach the button. A missing resource leaves the image empty.
    /// </summary>
    static Button MakeIconButton(string iconResource, string tooltip)
    {
        Button b = MakeButton("", tooltip);
        IStyle bs = b.style;
        bs.width = 30f; bs.minWidth = 30f;
        bs.paddingLeft = 0f; bs.paddingRight = 0f; bs.paddingTop = 0f; bs.paddingBottom = 0f;
        bs.flexDirection = FlexDirection.Row;
        bs.alignItems = Align.Center; bs.justifyContent = Justify.Center;
        var img = new Image();
        img.pickingMode = PickingMode.Ignore;
        img.image = Resources.Load<Texture2D>(iconResource);
        img.scaleMode = ScaleMode.ScaleToFit;
        img.tintColor = new Color(0.86f, 0.88f, 0.92f, 1f);
        img.style.width = 16f; img.style.height = 16f;
        img.style.flexShrink = 0f; img.style.flexGrow = 0f;
        b.Add(img);
        return b;
    }

    /// <summary>
    /// A thin vertical rule that separates groups of controls. It ignores picking, so it never
    /// takes clicks.
    /// </summary>
    static VisualElement MakeDivider()
    {
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style = { width = 1f, height = 22f,
                      backgroundColor = new Color(1f, 1f, 1f, 0.16f),
                      marginLeft = 2f, marginRight = 8f }
        };
    }

    /// <summary>The decal brush icon: loaded from Resources, or else drawn once as a hexagon
    /// outline with a ring inside it.</summary>
    public static Texture2D PbrDecalIcon()
    {
        // The resource is tried on every call, and the drawn fallback is only built and cached
        // when the load returns null.
        Texture2D tex = Resources.Load<Texture2D>(@"Icons/pbrdecal");
        if (tex != null)
            return tex;

        if (iconFallback != null)
            return iconFallback;

        // White on transparent, 64x64.
        const int size = 64;
        // A new Color32 array starts fully transparent, so only the pixels set below become
        // visible.
        Color32[] px = new Color32[size * size];
        Color32 white = new Color32(255, 255, 255, 255);

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // -1..1 with y up.
                float u = ((x + 0.5f) / size) * 2f - 1f;
                // Pixel centres map to -1..1, and v grows with row index because SetPixels32 fills
                // from the bottom row up.
                float v = ((y + 0.5f) / size) * 2f - 1f;

                // A hexagon of inradius 0.6 drawn as an outline strip, plus a ring in the middle.
                float au = Mathf.Abs(u);
                float av = Mathf.Abs(v);
                float shape = 0.6928203f;                       // 2 * 0.6 / sqrt(3)
                // oct is zero on the hexagon's edge and negative inside it. For example, at u =
                // 0.6, v = 0 the first term is 0.6 - 0.693 = -0.093 and the second is 0.3 - 0.693
                // = -0.393, so oct = -0.093 and the pixel lies in the strip.
                float oct = Mathf.Max(au - shape, au * 0.5f + av * 0.8660254f - shape);
                float corner = Mathf.Sqrt(u * u + v * v);
                // The strip keeps pixels with oct between -0.14 and 0, so the outline is about
                // 0.14 thick in these units and the inside stays empty.
                bool cut = oct > -0.14f && oct <= 0f;   // the outline strip
                // The ring keeps pixels whose distance from the centre is between 0.21 and 0.35.
                // The exact centre, at distance near 0, stays transparent.
                bool ring = Mathf.Abs(corner - 0.28f) < 0.07f;
                if (cut || ring)
                    px[y * size + x] = white;
            }
        }

        // No mipmaps. Apply uploads the pixels so the texture can be drawn.
        iconFallback = new Texture2D(size, size, TextureFormat.RGBA32, false);
        iconFallback.SetPixels32(px);
        iconFallback.Apply();
        return iconFallback;
    }

    /// <summary>
    /// Takes the bar and the page content out of the visual tree, and closing the menu also removes
    /// the root pointer handler, so nothing built here outlives the component.
    /// </summary>
    void OnDestroy()
    {
        CloseDecalPopup();
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
        if (moreRoot != null && moreRoot.parent != null) moreRoot.parent.Remove(moreRoot);
    }
}
