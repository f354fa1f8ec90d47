/*
 * Builds a sidebar page of controls for cable and pipe runs and keeps it in step with the run the
 * tool holds. EnsureBuilt creates the page once, section by section. Each row gets a getter that
 * reads the current run and a setter that sends a change through the tool. Sliders and segment
 * rows are kept in lists, so Refresh can re-read them all, show the cable or pipe groups, and
 * rewrite the map and surface labels. Toggle and Close pass the open and closed state to the
 * ModeController.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Cable and Pipe options, on the CABLE / PIPE tab's sidebar page. This panel holds the run's
/// look - pattern, tiling, sides, color, surface and PBR maps - and each kind's own settings: how
/// a cable bundles, drapes and plugs in, how far a pipe stands off, how it routes, whether it is
/// flanged or supported, what it does at crossings, and the sharp / round corner on the selected
/// dot. It reads and writes the ACTIVE run, and it follows whether the selected run is a cable or
/// a pipe. Built in code, onto the shared sidebar page.
/// </summary>
public class CableOptionsPanel : MonoBehaviour
{
    // Quick jacket / finish colors, with their picker names.
    static readonly string[] CableColorNames = { "Black", "Gray", "Red", "Blue", "Yellow", "Orange" };
    static readonly Color[] CableColors =
    {
        new Color(0.10f, 0.10f, 0.11f), new Color(0.45f, 0.46f, 0.48f), new Color(0.70f, 0.10f, 0.08f),
        new Color(0.12f, 0.25f, 0.62f), new Color(0.92f, 0.74f, 0.10f), new Color(0.90f, 0.42f, 0.08f),
    };

    /// <summary>
    /// Parallel pair for pipes, used in the same way as the cable arrays; each must keep the same
    /// length as its color array.
    /// </summary>
    static readonly string[] PipeColorNames = { "Steel", "Gray", "Red", "Green", "Blue", "Yellow" };
    static readonly Color[] PipeColors =
    {
        new Color(0.55f, 0.57f, 0.60f), new Color(0.32f, 0.33f, 0.35f), new Color(0.62f, 0.10f, 0.08f),
        new Color(0.20f, 0.42f, 0.22f), new Color(0.16f, 0.30f, 0.58f), new Color(0.88f, 0.70f, 0.12f),
    };

    /// <summary>
    /// Scene references; every use of tool, mapLoader and colorWheel checks for null first, so rows
    /// still build and read defaults without them.
    /// </summary>
    public UIDocument uiDocument;
    public UIThemeController theme;
    public CableTool tool;
    public CableMapLoader mapLoader;
    public ModeController modeController;
    public SidebarColorWheel colorWheel;

    /// <summary>
    /// Every slider and segment handle created in EnsureBuilt is added here so Refresh can re-run
    /// all of their getters in one call.
    /// </summary>
    readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();
    readonly List<SidebarSegmentRow.Handle> segments = new List<SidebarSegmentRow.Handle>();

    /// <summary>
    /// Kept in lock-step by MapRow: mapChannels[i] is the channel whose file name Refresh writes
    /// into mapLabels[i].
    /// </summary>
    readonly List<string> mapChannels = new List<string>();
    readonly List<Label> mapLabels = new List<Label>();

    /// <summary>
    /// page stays null until a build succeeds, and EnsureBuilt uses that to tell whether it has
    /// already run; body is reassigned to each new section's content as the page is built.
    /// </summary>
    VisualElement page;
    VisualElement body;
    VisualElement cableSection;
    VisualElement pipeSection;

    /// <summary>
    /// Wrapper groups that Refresh shows or hides by run kind; cableSection and pipeSection are
    /// section contents whose whole collapsible section is hidden through SectionOf.
    /// </summary>
    VisualElement cableLook;
    VisualElement pipeLook;
    VisualElement cableColors;
    VisualElement pipeColors;
    Label tileLabel;
    Label surfaceLabel;

    ModeController MC()
    {
        // Lazy lookup, cached after the first hit; inactive objects are included so the controller
        // is found even while disabled.
        if (modeController == null) modeController = FindFirstObjectByType<ModeController>(FindObjectsInactive.Include);
        return modeController;
    }

    public bool IsOpen()
    {
        return ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.CablePipeOptions);
    }

    public void Toggle()
    {
        // The page must exist before the tab opens; if the UIDocument is not ready yet, the build
        // is skipped and tried again on the next call.
        EnsureBuilt();
        ModeController mc = MC();
        if (mc != null) mc.OnTabClicked(ModeController.UIMode.CablePipeOptions);
        // Re-reads every row after the mode switch so the controls show the active run rather than
        // values from the last time the page was open.
        Refresh();
    }

    public void Close()
    {
        ModeController mc = MC();
        if (mc != null) mc.CloseCablePipeOptions();
    }

    public void Refresh()
    {
        // Re-runs every row getter; rows pick up run changes made elsewhere, such as a new
        // selection or a loaded map.
        SidebarSliderRow.RefreshAll(sliders);
        SidebarSegmentRow.RefreshAll(segments);
        if (colorWheel != null) colorWheel.Refresh();

        // With no tool, pipe is false, so the cable groups show by default.
        bool pipe = tool != null && tool.Current.kind == CableData.KindPipe;
        // Cable and pipe groups are switched in opposite directions, so only one kind's rows are
        // visible at a time, even though both kinds edit shared fields such as count and spread.
        Show(SectionOf(cableSection), !pipe);
        Show(cableLook, !pipe);
        Show(cableColors, !pipe);
        Show(SectionOf(pipeSection), pipe);
        Show(pipeLook, pipe);
        Show(pipeColors, pipe);

        CableData d = Cur();
        if (tileLabel != null)
        {
            // A non-empty customTile means a loaded Color map replaces the drawn pattern; only its
            // file name is shown, not the full path.
            string map = d != null ? d.customTile : "";
            tileLabel.text = string.IsNullOrEmpty(map)
                ? "Pattern: drawn. Load a Color map under PBR MAPS to use your own image."
                : "Pattern: your Color map " + System.IO.Path.GetFileName(map) + ". Picking a Pattern goes back to the drawn one.";
        }
        // Loops over the channels registered by MapRow; an unloaded channel shows "-", and the
        // full path goes into the tooltip when one is loaded.
        for (int i = 0; i < mapLabels.Count; i++)
        {
            string mp = CableMapLoader.PathOf(d, mapChannels[i]);
            mapLabels[i].text = string.IsNullOrEmpty(mp) ? "-" : System.IO.Path.GetFileName(mp);
            mapLabels[i].tooltip = string.IsNullOrEmpty(mp) ? "Not loaded: this channel comes from the pattern." : mp;
        }
        // d is non-null only when tool is non-null (see Cur), so the SourceMeans call below cannot
        // run without a tool.
        if (surfaceLabel != null && d != null)
        {
            float sr, sm;
            // sr and sm are the roughness and metallic of the pattern or maps themselves, the
            // values the surface sliders show while the run's own values are unset.
            tool.SourceMeans(out sr, out sm);
            // Says "maps'" when any channel map or a custom Color tile is loaded, otherwise
            // "pattern's".
            surfaceLabel.text = "The " + (d.HasChannelMaps() || !string.IsNullOrEmpty(d.customTile) ? "maps'" : "pattern's") +
                " own: roughness " + sr.ToString("0.00") + ", metallic " + sm.ToString("0.00") + ". " +
                (d.roughness < 0f && d.metallic < 0f && Mathf.Approximately(d.normalStrength, 1f) && Mathf.Approximately(d.roughVariation, 1f) ? "Nothing changed yet." : "Reset goes back to these.");
        }
    }

    static void Show(VisualElement e, bool on)
    {
        // Toggles display, not visibility, so hidden groups take no space; a null element, for
        // example before the page is built, is ignored.
        if (e != null) e.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    CableData Cur()
    {
        // The run every getter reads; null when there is no tool, and getters then fall back to
        // their own default values.
        return tool == null ? null : tool.Current;
    }

    void Set(System.Action<CableData> change)
    {
        // Routes a field change through tool.Apply; with no tool the change is dropped.
        if (tool != null) tool.Apply(change);
    }

    void SetLook(System.Action<CableData> change)
    {
        // Like Set but through tool.ApplyLook; the pattern, color, surface and map-flag rows use
        // this path, while tiling, sides and run settings use Set.
        if (tool != null) tool.ApplyLook(change);
    }

    // The picker name of a color, or "" for one that is not a quick pick (a wheel color).
    static string ColorName(Color c, string[] names, Color[] colors)
    {
        // Matches within 0.01 on each of r, g and b, ignoring alpha; for example (0.105, 0.10,
        // 0.11) matches index 0 and returns "Black". The first match wins.
        for (int i = 0; i < colors.Length; i++)
            if (Mathf.Abs(colors[i].r - c.r) < 0.01f && Mathf.Abs(colors[i].g - c.g) < 0.01f && Mathf.Abs(colors[i].b - c.b) < 0.01f)
                return names[i];
        // An empty name matches no option value, so a wheel-picked color leaves both quick-pick
        // rows without a match.
        return "";
    }

    void ColorRows(VisualElement into, bool pipe, string[] names, Color[] colors, string explanation)
    {
        // Six names are laid out as two rows of up to three: row 0 takes indices 0-2 and carries
        // the "Color" label, row 1 takes 3-5 and carries the explanation.
        for (int row = 0; row < 2; row++)
        {
            var opts = new List<SegmentedControl.Option>();
            for (int i = row * 3; i < names.Length && i < row * 3 + 3; i++)
                opts.Add(new SegmentedControl.Option { value = names[i], label = names[i], tooltip = (pipe ? "Pipe" : "Cable") + " color: " + names[i] + "." });
            segments.Add(SidebarSegmentRow.Build(into, theme, row == 0 ? "Color" : "", opts,
                () => { if (Cur() == null) return ""; return ColorName(pipe ? Cur().pipeColor : Cur().cableColor, names, colors); },
                v =>
                {
                    // Looks the picked name up in names and uses the same index in colors; an
                    // unknown value returns without changing anything.
                    int i = System.Array.IndexOf(names, v);
                    if (i < 0) return;
                    Color c = colors[i];
                    // pipe is captured per call, so the cable rows write cableColor and the pipe
                    // rows write pipeColor, while both read their own field in the getter above.
                    SetLook(d => { if (pipe) d.pipeColor = c; else d.cableColor = c; });
                },
                row == 1 ? explanation : null));
        }
    }

    void EnsureBuilt()
    {
        // Builds only once; a null page means no earlier call got as far as creating it.
        if (page != null) return;
        // Returns early without setting page, so a later Toggle can build once the document's root
        // exists.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindFirstObjectByType<UIThemeController>(FindObjectsInactive.Include);

        // If the page can't be created, page stays null and the next call tries again from the
        // top.
        page = ToolOptionsSidebarPage.BuildCollapsible(uiDocument.rootVisualElement, "cablepipe-options-sidebar", "cablepipe-options-body");
        if (page == null) return;

        // From here on, Note(string), MapRow and the rows that target body add to whichever
        // section body was last set to, so the order of these statements decides where each
        // control lands.
        body = ToolOptionsSidebarPage.AddSection(page, "Look").Content;
        Note("These change the selected cable or pipe, or the next one you place. The look TILES along the run on real UVs (once round the tube, repeating along it) and exports as its own maps.");
        // Reads and writes the opacity as a 0-1 value while showing 0-100; for example, slider 40
        // stores 0.40. With no overlay the slider reads 100.
        sliders.Add(SidebarSliderRow.Build(body, "Overlay", 5, 100,
            () => tool != null && tool.overlay != null ? tool.overlay.GetOverlayOpacity() * 100f : 100f,
            v => { if (tool != null && tool.overlay != null) tool.overlay.SetOverlayOpacity(v / 100f); },
            v => Mathf.RoundToInt(v) + "%",
            "How strongly the dots and guide lines draw over the model (display only). Turn it down to see the cable itself. Shared with Track, Vine and Spider Web, and remembered."));

        // CABLE and PIPE looks: two groups on the same page, the one that matches the selected
        // run shown. Jacket on the cable, finish on the pipe.
        cableLook = new VisualElement { style = { flexDirection = FlexDirection.Column } };
        // cableLook and pipeLook sit in the same section; Refresh shows the one that matches the
        // run's kind.
        body.Add(cableLook);
        var jackets = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "0", label = "Rubber", tooltip = "A plain rubber jacket with a fine grain." },
            new SegmentedControl.Option { value = "1", label = "Ribbed", tooltip = "Corrugated conduit: rings along the run." },
            new SegmentedControl.Option { value = "2", label = "Braided", tooltip = "A woven over-under sleeve." },
            new SegmentedControl.Option { value = "3", label = "Hazard", tooltip = "A spiral stripe: the color and black." },
        };
        // Reads "" while a custom Color tile is loaded, so no pattern appears chosen. Picking one
        // clamps the index to 0-3 and clears customTile, which brings back the drawn pattern.
        segments.Add(SidebarSegmentRow.Build(cableLook, theme, "Pattern", jackets,
            () => Cur() != null && string.IsNullOrEmpty(Cur().customTile) ? Cur().cablePattern.ToString() : "",
            v => SetLook(d => { d.cablePattern = Mathf.Clamp(ParseInt(v), 0, 3); d.customTile = ""; }),
            "The cable's jacket. Each one is a seamless tile with its own normal and roughness."));
        pipeLook = new VisualElement { style = { flexDirection = FlexDirection.Column } };
        body.Add(pipeLook);
        var finishes = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "0", label = "Painted", tooltip = "Painted pipe, a little orange peel." },
            new SegmentedControl.Option { value = "1", label = "Brushed", tooltip = "Bare brushed steel, streaks along the run (metallic)." },
            new SegmentedControl.Option { value = "2", label = "Rusty", tooltip = "Paint eaten through by rust patches." },
            new SegmentedControl.Option { value = "3", label = "Banded", tooltip = "Painted, with a contrasting ID band round it every tile." },
        };
        // Same scheme as the cable jacket row, stored in pipePattern instead.
        segments.Add(SidebarSegmentRow.Build(pipeLook, theme, "Pattern", finishes,
            () => Cur() != null && string.IsNullOrEmpty(Cur().customTile) ? Cur().pipePattern.ToString() : "",
            v => SetLook(d => { d.pipePattern = Mathf.Clamp(ParseInt(v), 0, 3); d.customTile = ""; }),
            "The pipe's finish. Each one is a seamless tile with its own normal, roughness and metal."));

        // Text is filled in by Refresh, depending on whether a custom Color tile is loaded.
        tileLabel = new Label("") { };
        tileLabel.AddToClassList("tint-note");
        tileLabel.style.whiteSpace = WhiteSpace.Normal;
        body.Add(tileLabel);
        // The stored tile is clamped to 0.1-20, a wider range than the slider's own 0.25-8.
        sliders.Add(SidebarSliderRow.Build(body, "Tile", 0.25f, 8, () => Cur() != null ? Cur().tile : 1f,
            v => Set(d => d.tile = Mathf.Clamp(v, 0.1f, 20f)),
            v => v.ToString("0.00") + "x",
            "How long one tile runs along the tube, in trips round it. 1 = square (no stretch); 2 = twice as long."));
        var tileBy = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "tube", label = "Tube", tooltip = "The tile scales with the tube: once round it, Tile x as long." },
            new SegmentedControl.Option { value = "world", label = "World", tooltip = "The tile is Tile Length long on every run, thick or thin, so they all match." },
        };
        // "world" only when a run exists and tileWorld is set; any other value written turns
        // tileWorld off.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Tile By", tileBy,
            () => Cur() != null && Cur().tileWorld ? "world" : "tube",
            v => Set(d => d.tileWorld = v == "world"),
            "Tube: the pattern follows the tube's size (Tile above). World: the same pattern scale on every run (Tile Length below); fat tubes wrap it several times round."));
        // Shown as a percentage, stored as a fraction: slider 4 stores 0.04, clamped to 0.0005-2.
        // With no run, the slider reads 4.
        sliders.Add(SidebarSliderRow.Build(body, "Tile Length", 0.5f, 20f, () => Cur() != null ? Cur().tileLength * 100f : 4f,
            v => Set(d => d.tileLength = Mathf.Clamp(v / 100f, 0.0005f, 2f)),
            v => v.ToString("0.0") + "%",
            "Tile By World: one tile's length, as a percentage of the model's size."));
        // Reads the run's Sides, but writes pipeSides or cableSides depending on the run's kind,
        // rounded and clamped to 3-48.
        sliders.Add(SidebarSliderRow.Build(body, "Sides", 4, 32, () => Cur() != null ? Cur().Sides : 12,
            v => Set(d => { int s = Mathf.Clamp(Mathf.RoundToInt(v), 3, 48);
                if (d.kind == CableData.KindPipe) d.pipeSides = s; else d.cableSides = s; }),
            v => Mathf.RoundToInt(v).ToString(), "Ring sides round the tube. More = rounder and heavier. Fittings never go below 12."));

        // Both color row groups go into the Color section; Refresh shows only the one matching the
        // run.
        body = ToolOptionsSidebarPage.AddSection(page, "Color").Content;
        cableColors = new VisualElement { style = { flexDirection = FlexDirection.Column } };
        body.Add(cableColors);
        ColorRows(cableColors, false, CableColorNames, CableColors, "Quick jacket colors. The wheel below sets any other.");
        pipeColors = new VisualElement { style = { flexDirection = FlexDirection.Column } };
        body.Add(pipeColors);
        ColorRows(pipeColors, true, PipeColorNames, PipeColors, "Quick paint colors (or the steel's tint). The wheel below sets any other.");
        // If no wheel was assigned, one is added to this object on the first build and kept in the
        // field, so later Refresh calls update it.
        if (colorWheel == null) colorWheel = gameObject.AddComponent<SidebarColorWheel>();
        colorWheel.Build(body, () => Cur() != null ? Cur().TubeColor : Color.gray,
            c => { if (tool != null) tool.SetColor(c); },
            "The run's color. Type #RRGGBB to set it exactly.");
        var quick = new VisualElement { style = { flexDirection = FlexDirection.Row, marginTop = 6 } };
        // Refresh follows so the quick-pick rows and the wheel show the new color at once.
        SmallButton(quick, "Use Brush Color", "Color the run with the current paint brush color.", () => { if (tool != null) tool.UseBrushColor(); Refresh(); }).style.flexGrow = 1;
        // No Refresh here: the color is taken on a later click on the model, not when this button
        // is pressed.
        var pick = SmallButton(quick, "Pick From Model", "Then click the model: the run takes the average color around the click.", () => { if (tool != null) tool.PickColorFromModel(); });
        pick.style.flexGrow = 1; pick.style.marginLeft = 6;
        body.Add(quick);
        var tintGroup = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "off", label = "As Is", tooltip = "Your Color map is used as it is." },
            new SegmentedControl.Option { value = "on", label = "Tinted", tooltip = "Your Color map is multiplied by the color above." },
        };
        // "on" only when a run exists with tintTile set.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Color Map", tintGroup,
            () => Cur() != null && Cur().tintTile ? "on" : "off",
            v => SetLook(d => d.tintTile = v == "on"),
            "Only with your own Color map loaded (PBR MAPS): use it as it is, or tint it with the color. The drawn patterns always wear the color."));

        // Switches body to the Surface section, so the Note below is added there.
        body = ToolOptionsSidebarPage.AddSection(page, "Surface").Content;
        Note("PBR values over the pattern or your maps. They start at the pattern's (or maps') own; Reset puts them back.");
        // A negative stored roughness means "own": the slider then shows the source mean. For
        // example, roughness -1 with a mean of 0.6 reads 60 and labels "60% (own)"; dragging
        // stores 0.60 clamped to 0-1, which ends the "(own)" state.
        sliders.Add(SidebarSliderRow.Build(body, "Roughness", 0, 100,
            () => { CableData d = Cur(); if (d == null) return 50f; if (d.roughness >= 0f) return d.roughness * 100f; float r, m; tool.SourceMeans(out r, out m); return r * 100f; },
            v => SetLook(d => d.roughness = Mathf.Clamp01(v / 100f)),
            v => Mathf.RoundToInt(v) + "%" + (Cur() != null && Cur().roughness < 0f ? " (own)" : ""),
            "0 = mirror, 100 = chalk. Moves the whole surface; the pattern's rough and shiny spots stay (Rough Detail)."));
        // The slider goes from 0 to 200 and is stored divided by 100, clamped to 0-4.
        sliders.Add(SidebarSliderRow.Build(body, "Rough Detail", 0, 200, () => Cur() != null ? Cur().roughVariation * 100f : 100f,
            v => SetLook(d => d.roughVariation = Mathf.Clamp(v / 100f, 0f, 4f)),
            v => Mathf.RoundToInt(v) + "%",
            "How much the roughness varies across the surface: 0 = one even value, 100 = as drawn / as the map, 200 = doubled."));
        // Same "own" scheme as Roughness, using the metallic source mean; with no run it reads 0.
        sliders.Add(SidebarSliderRow.Build(body, "Metallic", 0, 100,
            () => { CableData d = Cur(); if (d == null) return 0f; if (d.metallic >= 0f) return d.metallic * 100f; float r, m; tool.SourceMeans(out r, out m); return m * 100f; },
            v => SetLook(d => d.metallic = Mathf.Clamp01(v / 100f)),
            v => Mathf.RoundToInt(v) + "%" + (Cur() != null && Cur().metallic < 0f ? " (own)" : ""),
            "0 = paint, rubber, plastic; 100 = bare metal. Set here it is the same everywhere on the run."));
        // The slider goes from 0 to 400 and is stored divided by 100, clamped to 0-8; for example,
        // 250 stores 2.5.
        sliders.Add(SidebarSliderRow.Build(body, "Bumps", 0, 400, () => Cur() != null ? Cur().normalStrength * 100f : 100f,
            v => SetLook(d => d.normalStrength = Mathf.Clamp(v / 100f, 0f, 8f)),
            v => Mathf.RoundToInt(v) + "%",
            "Normal map strength: 0 = smooth, 100 = as drawn / as the map, 400 = four times as deep."));
        // Text is written by Refresh from the source means and from whether any surface value has
        // been set.
        surfaceLabel = new Label("") { };
        surfaceLabel.AddToClassList("tint-note");
        surfaceLabel.style.whiteSpace = WhiteSpace.Normal;
        body.Add(surfaceLabel);
        // Refresh follows the reset so the sliders drop back to the source values and the "(own)"
        // tags show again.
        SmallButton(body, "Reset Surface", "Roughness, Rough Detail, Metallic and Bumps back to the pattern's (or maps') own.",
            () => { if (tool != null) tool.ResetSurface(); Refresh(); }).style.marginTop = 6;

        // body now points at the PBR Maps section; the MapRow calls below add their rows here.
        body = ToolOptionsSidebarPage.AddSection(page, "PBR Maps").Content;
        Note("Your own images, tiled along the run like the patterns (a tileable set has no seams). Any channel you do not load comes from the pattern.");
        SmallButton(body, "Load PBR Set...", "Pick one file of a set (the rest are found beside it by name: _BaseColor, _Normal, _Roughness, _Metallic, _Height, _ORM...) or pick several.",
            () => { if (mapLoader != null) mapLoader.LoadSet(); Refresh(); }).style.marginTop = 4;
        // Each MapRow adds one row and registers its channel name; the strings here are the keys
        // passed to CableMapLoader.
        MapRow("color", "The color tile (sRGB).");
        MapRow("normal", "Tangent-space normal map.");
        MapRow("rough", "Roughness (or gloss, see below).");
        MapRow("metal", "Metallic, white = metal.");
        MapRow("height", "Height: the bumps come from it when no Normal map is loaded.");
        MapRow("packed", "Packed ORM / ARM / MetallicSmoothness / HDRP mask: roughness + metal where those maps are not loaded.");
        var greenGroup = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "gl", label = "OpenGL", tooltip = "Green up (Blender, Unity, JalnoNor)." },
            new SegmentedControl.Option { value = "dx", label = "DirectX", tooltip = "Green down (Unreal, Substance DirectX export): flipped when read." },
        };
        // Reads "dx" only when a run exists with normalDirectX set.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Normal Green", greenGroup,
            () => Cur() != null && Cur().normalDirectX ? "dx" : "gl",
            v => SetLook(d => d.normalDirectX = v == "dx"),
            "Set from the file name when loaded (_NormalDX). If the bumps look dented instead of raised, switch it."));
        var roughGroup = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "rough", label = "Roughness", tooltip = "White = rough." },
            new SegmentedControl.Option { value = "gloss", label = "Gloss", tooltip = "White = shiny (a gloss / smoothness map): inverted when read." },
        };
        segments.Add(SidebarSegmentRow.Build(body, theme, "Rough Map Is", roughGroup,
            () => Cur() != null && Cur().roughIsGloss ? "gloss" : "rough",
            v => SetLook(d => d.roughIsGloss = v == "gloss"),
            "Set from the file name when loaded (_Gloss, _Smoothness)."));
        // Refresh follows so the map labels drop back to "-" and the pattern text returns.
        SmallButton(body, "Clear All Maps", "Drop every image: back to the drawn pattern.",
            () => { if (mapLoader != null) mapLoader.ClearAll(); Refresh(); }).style.marginTop = 6;
        Note("No AO or emission on tubes. Maps are copied into the project when you save.");

        // Section returns the section's content, which Refresh later hides or shows through
        // SectionOf.
        cableSection = Section("Cable");
        // Uses the overload with an explicit target, because body still points at the PBR Maps
        // section.
        Note(cableSection, "Sags between the dots (Sag on the bar). End dots on the model plug in; middle dots on the model hold it up; a dot on a pipe hangs it over the pipe, or bands it on at an end.");
        // Rounded and clamped to 1-6; the pipe section's Count row writes the same field.
        sliders.Add(SidebarSliderRow.Build(cableSection, "Count", 1, 6, () => Cur() != null ? Cur().count : 1,
            v => Set(d => d.count = Mathf.Clamp(Mathf.RoundToInt(v), 1, 6)),
            v => Mathf.RoundToInt(v).ToString(), "Cables in the bundle, side by side. Each one sags a little differently."));
        // The stored spread is clamped to 0-10, wider than the slider's 0-3; this is the same
        // field the pipe Spread row edits.
        sliders.Add(SidebarSliderRow.Build(cableSection, "Spread", 0, 3, () => Cur() != null ? Cur().spread : 0.25f,
            v => Set(d => d.spread = Mathf.Clamp(v, 0f, 10f)),
            v => v.ToString("0.00"), "Gap between bundled cables, in cable widths."));
        var bundle = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "flat", label = "Flat", tooltip = "Side by side, each with its own sag." },
            new SegmentedControl.Option { value = "twist", label = "Twisted", tooltip = "Twisted round each other into one rope-like bundle." },
        };
        // Any value other than "twist" stores flat.
        segments.Add(SidebarSegmentRow.Build(cableSection, theme, "Bundle", bundle, () => Cur() != null && Cur().twist ? "twist" : "flat",
            v => Set(d => d.twist = v == "twist"), "How a bundle of 2 or more cables runs: flat ribbon, or twisted into a rope."));
        // The slider goes from 2 to 30, while the stored lay is clamped to 0.5-100.
        sliders.Add(SidebarSliderRow.Build(cableSection, "Lay", 2, 30, () => Cur() != null ? Cur().lay : 8f,
            v => Set(d => d.lay = Mathf.Clamp(v, 0.5f, 100f)),
            v => v.ToString("0.0"), "Twisted bundle: one full turn every this many bundle widths. Low = tight twist."));
        var offOn = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "on", label = "On", tooltip = "On." },
            new SegmentedControl.Option { value = "off", label = "Off", tooltip = "Off." },
        };
        // Shows "on" when there is no run; only the exact value "off" turns drape off.
        segments.Add(SidebarSegmentRow.Build(cableSection, theme, "Drape", offOn, () => Cur() != null && !Cur().drape ? "off" : "on",
            v => Set(d => d.drape = v != "off"), "On: a cable that would sag through the model rests on it instead. Off: it hangs straight through."));
        // Gets its own copy of the option list rather than sharing the Drape row's list instance.
        segments.Add(SidebarSegmentRow.Build(cableSection, theme, "Plugs", new List<SegmentedControl.Option>(offOn),
            () => Cur() != null && !Cur().plugs ? "off" : "on",
            v => Set(d => d.plugs = v != "off"), "Connector boots where the cable plugs into the model."));

        // The pipe rows below write several fields the cable rows also use (count, spread), but
        // only one of the two sections is visible at a time.
        pipeSection = Section("Pipe");
        Note(pipeSection, "Straight runs dot to dot, bending round each one (Bend on the bar). Click another pipe while placing to tee into it or cross it; Shift+click a pipe to branch a new one off it. Count lays several pipes side by side.");
        sliders.Add(SidebarSliderRow.Build(pipeSection, "Count", 1, 6, () => Cur() != null ? Cur().count : 1,
            v => Set(d => d.count = Mathf.Clamp(Mathf.RoundToInt(v), 1, 6)),
            v => Mathf.RoundToInt(v).ToString(), "Pipes in the run, side by side along the same dots. On the Hull route each one hugs the hull and dives in on its own."));
        sliders.Add(SidebarSliderRow.Build(pipeSection, "Spread", 0, 3, () => Cur() != null ? Cur().spread : 0.25f,
            v => Set(d => d.spread = Mathf.Clamp(v, 0f, 10f)),
            v => v.ToString("0.00"), "Gap between the pipes in a run, in pipe widths."));
        var flanges = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "0", label = "Off", tooltip = "No flanges." },
            new SegmentedControl.Option { value = "1", label = "Ends", tooltip = "Flanges at the free ends, plates where a pipe comes out of a wall, a hull fitting (plate + collar) where a Hull pipe goes into the model." },
            new SegmentedControl.Option { value = "2", label = "Joints", tooltip = "Flanges at the ends and both sides of every bend." },
        };
        // Shows "1" (Ends) when there is no run; the stored value is clamped to 0-2, and a value
        // that doesn't parse becomes 0.
        segments.Add(SidebarSegmentRow.Build(pipeSection, theme, "Flanges", flanges, () => Cur() != null ? Cur().flanges.ToString() : "1",
            v => Set(d => d.flanges = Mathf.Clamp(ParseInt(v), 0, 2)), "The bolted rings at a pipe's ends and joints."));
        // Measured in pipe radii and clamped to 0-20.
        sliders.Add(SidebarSliderRow.Build(pipeSection, "Gap", 0, 4, () => Cur() != null ? Cur().gap : 0.3f,
            v => Set(d => d.gap = Mathf.Clamp(v, 0f, 20f)),
            v => v.ToString("0.00") + "r", "How far a pipe stands off the surface it runs along, in pipe radii."));
        var routes = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "0", label = "Straight", tooltip = "Straight from dot to dot." },
            new SegmentedControl.Option { value = "1", label = "Square", tooltip = "Only along the model's X, Y and Z, with elbows at the turns - process piping." },
            new SegmentedControl.Option { value = "2", label = "Hull", tooltip = "Lies along the model's surface between the dots (Gap above it); end dots on the model curve up out of the hull and back into it (curve size = Bend)." },
        };
        // Shows "0" (Straight) with no run; the stored value is clamped to 0-2.
        segments.Add(SidebarSegmentRow.Build(pipeSection, theme, "Route", routes, () => Cur() != null ? Cur().route.ToString() : "0",
            v => Set(d => d.route = Mathf.Clamp(ParseInt(v), 0, 2)),
            "Square runs along the wall first, straight out of a wall first and straight into a wall last. Hull hugs the surface and dives in at the end dots."));
        var supports = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "0", label = "Off", tooltip = "No supports." },
            new SegmentedControl.Option { value = "1", label = "Clamps", tooltip = "Clamp bands along the straight runs." },
            new SegmentedControl.Option { value = "2", label = "Brackets", tooltip = "Clamp bands with a post and foot down to the nearest surface." },
        };
        // Shows "0" (Off) with no run; the stored value is clamped to 0-2.
        segments.Add(SidebarSegmentRow.Build(pipeSection, theme, "Supports", supports, () => Cur() != null ? Cur().supports.ToString() : "0",
            v => Set(d => d.supports = Mathf.Clamp(ParseInt(v), 0, 2)),
            "Supports go on the straight runs only, clear of bends, flanges and crossings."));
        // The slider goes from 6 to 80, while the stored spacing is clamped to 4-400.
        sliders.Add(SidebarSliderRow.Build(pipeSection, "Spacing", 6, 80,
            () => Cur() != null ? Cur().supportSpacing : 24f,
            v => Set(d => d.supportSpacing = Mathf.Clamp(v, 4f, 400f)),
            v => Mathf.RoundToInt(v) + "r", "Gap between supports, in pipe radii."));
        var crossings = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "0", label = "Ignore", tooltip = "Pipes pass through each other." },
            new SegmentedControl.Option { value = "1", label = "Hop", tooltip = "This pipe bows over (or round) any earlier pipe it would pass through." },
            new SegmentedControl.Option { value = "2", label = "Join", tooltip = "A cross fitting where it passes through an earlier pipe." },
        };
        // Shows "0" (Ignore) with no run; the stored value is clamped to 0-2.
        segments.Add(SidebarSegmentRow.Build(pipeSection, theme, "Crossings", crossings, () => Cur() != null ? Cur().crossings.ToString() : "0",
            v => Set(d => d.crossings = Mathf.Clamp(ParseInt(v), 0, 2)),
            "Where this pipe meets an EARLIER pipe without a shared dot. Only the later of two pipes reacts, so they never both hop."));
        // Built by hand rather than through SmallButton because it is added to pipeSection, not
        // body; it applies to the selected dot, not to the whole run.
        var cornerButton = new Button { text = "Sharp / Round Corner",
            tooltip = "Turn the selected dot's bend into a sharp mitered elbow, or back into a round bend." };
        cornerButton.AddToClassList("tbtn");
        cornerButton.style.height = 28;
        cornerButton.style.marginTop = 6;
        // No Refresh follows, as none of the panel's rows read the sharp state.
        cornerButton.clicked += () => { if (tool != null) tool.ToggleSharpDot(); };
        pipeSection.Add(cornerButton);
        AccentHoverButton.AttachAll(theme, cornerButton);

        // The final section; the closing Note is added here through body.
        body = ToolOptionsSidebarPage.AddSection(page, "Runs").Content;
        var show = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "show", label = "Show", tooltip = "Show this run on the model." },
            new SegmentedControl.Option { value = "hide", label = "Hide", tooltip = "Hide this run. It is kept, but does not export." },
        };
        // Shows "hide" only when a run exists with show cleared; any value other than "hide" shows
        // the run.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Display", show, () => Cur() != null && !Cur().show ? "hide" : "show",
            v => Set(d => d.show = v != "hide"), "A hidden run is kept with the project but does not export."));
        // Refresh follows so the page re-reads the current run after the look has been copied to
        // the others.
        SmallButton(body, "Look To All Of This Kind", "Put this run's look (pattern, color, surface, maps, tiling) on every other cable - or every other pipe.",
            () => { if (tool != null) tool.ApplyLookToAll(); Refresh(); }).style.marginTop = 6;
        var clearBoth = new Button { text = "Clear All Cables + Pipes", tooltip = "Take every cable and pipe off the model (asks first)." };
        clearBoth.AddToClassList("tbtn");
        clearBoth.style.height = 28;
        clearBoth.style.marginTop = 6;
        // Calls tool.DeleteAll without a Refresh afterwards.
        clearBoth.clicked += () => { if (tool != null) tool.DeleteAll(); };
        body.Add(clearBoth);
        AccentHoverButton.AttachAll(theme, clearBoth);
        Note("Cables and pipes save with the project and export with the model, each as its own part (\"Cable 1\", \"Pipe 1\"...) with its own tiling base color, normal, roughness and metallic maps.");
    }

    /// <summary>
    /// Any string that is not an integer, including "", becomes 0, which the callers then clamp
    /// into their range.
    /// </summary>
    static int ParseInt(string v) { int n; return int.TryParse(v, out n) ? n : 0; }

    VisualElement Section(string title)
    {
        // Returns only the content element; SectionOf finds the surrounding section again when it
        // has to be hidden.
        return ToolOptionsSidebarPage.AddSection(page, title).Content;
    }

    // The collapsible section around a content VisualElement: shown and hidden as a whole.
    static VisualElement SectionOf(VisualElement content)
    {
        // Walks up the parents to the nearest CollapsibleSection so the whole section, header
        // included, can be hidden. If none is found it returns content itself, and a null content
        // returns null, which Show ignores.
        VisualElement e = content;
        while (e != null && !(e is CollapsibleSection)) e = e.parent;
        return e != null ? e : content;
    }

    Button SmallButton(VisualElement into, string text, string tip, System.Action click)
    {
        // Returns the button so callers can set extra style such as margins or flexGrow; the
        // button is already added to into and has the accent hover attached.
        var b = new Button { text = text, tooltip = tip };
        b.AddToClassList("tbtn");
        b.style.height = 28;
        b.clicked += click;
        into.Add(b);
        AccentHoverButton.AttachAll(theme, b);
        return b;
    }

    // One map row: the channel's name, the file loaded for it, a Load and a Clear.
    void MapRow(string ch, string tip)
    {
        // Each row holds a channel label, a file label, and Load and Clear buttons; Refresh writes
        // the file label.
        var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, marginTop = 4 } };
        var name = new Label(CableMapLoader.Label(ch));
        name.AddToClassList("slider-label");
        name.style.width = 70;
        name.tooltip = tip;
        row.Add(name);
        // Starts as "-" and ellipsizes long names on a single line so the buttons stay in view.
        var file = new Label("-");
        file.AddToClassList("tint-note");
        file.style.flexGrow = 1;
        file.style.flexShrink = 1;
        file.style.overflow = Overflow.Hidden;
        file.style.textOverflow = TextOverflow.Ellipsis;
        file.style.whiteSpace = WhiteSpace.NoWrap;
        row.Add(file);
        // ch is captured, so each button loads or clears its own channel; Refresh runs afterwards
        // to update the file label and the surface note.
        var open = SmallButton(row, "Load...", "Load the " + CableMapLoader.Label(ch) + " map. " + tip,
            () => { if (mapLoader != null) mapLoader.LoadChannel(ch); Refresh(); });
        open.style.marginLeft = 4;
        var clearBtn = SmallButton(row, "Clear", "Clear the " + CableMapLoader.Label(ch) + " map: back to the pattern's.",
            () => { if (mapLoader != null) mapLoader.Clear(ch); Refresh(); });
        clearBtn.style.marginLeft = 4;
        // Added to body, so MapRow has to be called while body is the PBR Maps section.
        body.Add(row);
        // Pushed together with the label so index i of both lists refers to the same channel in
        // Refresh.
        mapChannels.Add(ch);
        mapLabels.Add(file);
    }

    void Note(string text)
    {
        // Adds to the current body, so the note lands in whichever section was set last.
        Note(body, text);
    }

    static void Note(VisualElement into, string text)
    {
        // Wrapping note text in the tint-note style, the same style as the tile and surface
        // labels.
        var label = new Label(text);
        label.AddToClassList("tint-note");
        label.style.whiteSpace = WhiteSpace.Normal;
        into.Add(label);
    }
}
