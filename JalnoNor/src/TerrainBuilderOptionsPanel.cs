/*
 * Builds a terrain-tool settings page in the shared sidebar and keeps its controls in step with
 * the objects they edit. The page is built once, lazily, on the first Open or Toggle, and the
 * sections are added in a fixed order. A section whose backing component is missing is skipped.
 * Each slider and segment row gets a getter and a setter lambda bound to the tool, height import,
 * road network or exporter, and the rows' handles are kept so Refresh can re-read every value.
 * Setters write the field and then persist it through SaveOptions or RoadChanged. Opening and
 * closing go through ModeController as the TerrainOptions UI mode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// TERRAIN TOOL OPTIONS: its own page on the shared sidebar host.
/// </summary>
public class TerrainBuilderOptionsPanel : MonoBehaviour
{
    /// <summary>
    /// Needed at build time: EnsureBuilt builds nothing until this document and its root visual
    /// element exist.
    /// </summary>
    public UIDocument uiDocument;
    /// <summary>
    /// Passed to segment rows, the file-aspect checkbox and every button for styling; EnsureBuilt
    /// looks it up if it is left empty.
    /// </summary>
    public UIThemeController theme;
    public TerrainBuilderTool tool;
    public ModeController modeController;

    /// <summary>
    /// Built-once guard: null means the page has not been built yet, so EnsureBuilt will try again
    /// on the next call.
    /// </summary>
    private VisualElement page;

    /// <summary>
    /// Handles for every slider and segment row built so far; Refresh walks both lists so the
    /// controls re-read their getters.
    /// </summary>
    private readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();
    private readonly List<SidebarSegmentRow.Handle> segments = new List<SidebarSegmentRow.Handle>();

    public TerrainRoadNetwork roadNetwork;
    public TerrainBuilderHeightImport heightImport;
    public TerrainBuilderColorSection colorSection;
    public TerrainBuilderHachureSection hachureSection;
    public TerrainBuilderSizeSection sizeSection;
    public TerrainBuilderModelScaleSection modelScaleSection;
    public TerrainRoadOptionBar roadBar;
    /// <summary>
    /// Only set when sizeSection is present at build time.
    /// </summary>
    private CollapsibleSection sizeSec;
    /// <summary>
    /// Scratch slot for the current section's content element, reassigned by each builder before it
    /// adds rows, so every Build method must set it before adding anything.
    /// </summary>
    private VisualElement body;
    /// <summary>
    /// Stays null when heightImport was missing at build time; Refresh checks for that case.
    /// </summary>
    private Toggle fileAspectToggle;

    /// <summary>
    /// Caches the lookup; FindObjectOfType with true also finds inactive objects. It can still
    /// return null, so every caller checks the result.
    /// </summary>
    private ModeController MC()
    {
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    public bool IsOpen()
    {
        return ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.TerrainOptions);
    }

    /// <summary>Opens/closes the terrain options page, like switching a real mode.</summary>
    public void Toggle()
    {
        // Builds first so the page exists before the mode switch, then refreshes so it shows
        // current values.
        EnsureBuilt();
        ModeController mc = MC();
        // Routes through the same tab-click path the mode tabs use.
        if (mc != null) mc.OnTabClicked(ModeController.UIMode.TerrainOptions);
        Refresh();
    }

    public void Close()
    {
        ModeController mc = MC();
        // Neither builds nor refreshes the page, since closing needs neither.
        if (mc != null) mc.CloseTerrainOptions();
    }

    public void Open()
    {
        EnsureBuilt();
        // When the page is already showing, this only re-syncs values instead of setting the mode
        // again.
        if (IsOpen()) { Refresh(); return; }
        ModeController mc = MC();
        if (mc != null) mc.SetMode(ModeController.UIMode.TerrainOptions);
        Refresh();
    }

    public void Refresh()
    {
        // Before the page is built both lists are empty and fileAspectToggle is null, so only the
        // section Syncs do anything.
        SidebarSliderRow.RefreshAll(sliders);
        SidebarSegmentRow.RefreshAll(segments);
        if (colorSection != null) colorSection.Sync();
        if (sizeSection != null) sizeSection.Sync();
        if (modelScaleSection != null) modelScaleSection.Sync();
        if (hachureSection != null) hachureSection.Sync();
        // The file-aspect switch syncs on first build and on every open.
        if (fileAspectToggle != null && heightImport != null
            && fileAspectToggle.value != heightImport.useFileAspect)
        {
            // SetValueWithoutNotify keeps the change callback from firing, so no redundant
            // SaveOptions runs. The themed checkbox is then restyled to match the new value.
            fileAspectToggle.SetValueWithoutNotify(heightImport.useFileAspect);
            CheckboxToggle.Refresh(fileAspectToggle, theme);
        }
    }

    private void EnsureBuilt()
    {
        if (page != null) return;
        // With no document or root yet, it returns without building and leaves page null, so a
        // later call retries.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // If the sidebar page cannot be made, page stays null and the whole build is retried next
        // time.
        page = ToolOptionsSidebarPage.BuildCollapsible(uiDocument.rootVisualElement,
            "terrain-options-sidebar", "terrain-options-body");
        if (page == null) return;

        // The road bar is found lazily, including inactive objects, and is built into the first
        // section.
        if (roadBar == null) roadBar = FindObjectOfType<TerrainRoadOptionBar>(true);
        if (roadBar != null) roadBar.BuildInto(ToolOptionsSidebarPage.AddSection(page, "Road Tools"));
        if (sizeSection != null)
        {
            sizeSec = ToolOptionsSidebarPage.AddSection(page, "Terrain Size");
            body = sizeSec.Content;
            sizeSection.Build(body);
        }
        if (modelScaleSection != null)
        {
            body = ToolOptionsSidebarPage.AddSection(page, "Model Scale").Content;
            modelScaleSection.Build(body);
        }
        // The Brush section is always built, even when tool is null; its rows then show fallbacks
        // and ignore edits.
        body = ToolOptionsSidebarPage.AddSection(page, "Brush").Content;
        Label hint = new Label("Drag on the terrain to sculpt it with the mode picked on the top bar. "
                             + "Hold SHIFT and drag to smooth in any mode. To color it, pick the regular "
                             + "Brush - the terrain paints like any other model.");
        hint.AddToClassList("tint-note");
        hint.style.whiteSpace = WhiteSpace.Normal;
        body.Add(hint);
        // The slider shows softness, which is 1 minus hardness. For example, moving it to 0.75
        // sets hardness to 0.25. Its minimum of 0.05 gives 1 - 0.05 = 0.95, which is also the
        // clamp's upper bound, and 1 gives hardness 0. The label shows 0.75 as "75%". With no tool
        // it reads 0.75.
        sliders.Add(SidebarSliderRow.Build(body, "Soft", 0.05f, 1f,
            () => tool != null ? (1f - tool.hardness) : 0.75f,
            v => { if (tool != null) { tool.hardness = Mathf.Clamp(1f - v, 0f, 0.95f); tool.SaveOptions(); } },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "How soft the brush edge is. Low = a hard-edged stamp (cliffs, steps); high = a gentle rounded falloff (rolling hills)."));

        // The Noise brush: type (Bumps / Ridges), scale, and New Pattern to reroll the seed.
        body = ToolOptionsSidebarPage.AddSection(page, "Noise Brush").Content;

        // Noise scale from 1 to 64, labelled as a rounded whole number; it reads 12 when there is
        // no tool.
        sliders.Add(SidebarSliderRow.Build(body, "Scale", 1f, 64f,
            () => tool != null ? tool.noiseFrequency : 12f,
            v => { if (tool != null) { tool.noiseFrequency = v; tool.SaveOptions(); } },
            v => Mathf.RoundToInt(v).ToString(),
            "How many bumps fit across the whole terrain. Low = big rolling forms; high = fine, rocky detail."));

        // Any value other than "ridges" turns noiseRidges off, so only "ridges" sets it.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Type",
            new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "bumps", label = "Bumps", tooltip = "Rounded bumps and dents, up and down." },
                new SegmentedControl.Option { value = "ridges", label = "Ridges", tooltip = "Sharp crests that only build up - mountain ridges." },
            },
            () => (tool != null && tool.noiseRidges) ? "ridges" : "bumps",
            v => { if (tool != null) { tool.noiseRidges = (v == "ridges"); tool.SaveOptions(); } },
            "Bumps raise and dent; Ridges build sharp crests like eroded mountains."));

        // Only rerolls the seed through the tool; the button itself holds no state.
        body.Add(MakeButton("New Pattern", "Roll a new noise pattern. Strokes already made keep theirs.",
            () => { if (tool != null) tool.NewNoiseSeed(); }));

        // Adds the Road section only when a road network with a design exists.
        BuildRoadSection();

        // Adds the Import section only when heightImport is set; otherwise fileAspectToggle stays
        // null.
        BuildImportSection();

        if (hachureSection != null)
        {
            body = ToolOptionsSidebarPage.AddSection(page, "Hachure Map").Content;
            hachureSection.Build(body);
        }

        body = ToolOptionsSidebarPage.AddSection(page, "Terrain").Content;
        // The getter passes the stored resolution through ClampResolution before turning it into
        // text, so the string is compared with the option values "256", "512" and "1024". The
        // setter parses the chosen value and clamps it again; a failed parse changes nothing. It
        // reads "512" with no tool.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Grid", new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "256", label = "256", tooltip = "256 x 256 points: light and fast." },
            new SegmentedControl.Option { value = "512", label = "512", tooltip = "512 x 512 points: the default." },
            new SegmentedControl.Option { value = "1024", label = "1024", tooltip = "1024 x 1024 points: crisp detail, a heavy mesh (2 million triangles)." },
        },
            () => tool != null ? TerrainBuilderTool.ClampResolution(tool.resolution).ToString() : "512",
            v => { if (tool == null) return; int r; if (int.TryParse(v, out r)) { tool.resolution = TerrainBuilderTool.ClampResolution(r); tool.SaveOptions(); } },
            "Points along each side of the NEXT New Terrain. More points = finer detail and a heavier mesh."));

        // Calls NewTerrain(false).
        body.Add(MakeButton("New Terrain", "Start a new flat terrain at this Grid size. Replaces the current model and its paint.",
            () => { if (tool != null) tool.NewTerrain(false); }));

        body.Add(MakeButton("Flatten All", "Put the whole terrain back to flat ground. The paint stays. One undo step.",
            () => { if (tool != null) tool.FlattenAll(); }));

        if (colorSection != null)
        {
            body = ToolOptionsSidebarPage.AddSection(page, "Color").Content;
            colorSection.Build(body);
        }

        // Export is always built; its buttons call the tool only when it is present.
        body = ToolOptionsSidebarPage.AddSection(page, "Export").Content;
        Label hint2 = new Label("File > Export writes the terrain mesh and its painted maps like any model. "
                              + "These two write the maps other terrain tools want: one pixel per grid point, "
                              + "lined up with the paint.");
        hint2.AddToClassList("tint-note");
        hint2.style.whiteSpace = WhiteSpace.Normal;
        body.Add(hint2);
        body.Add(MakeButton("Export Heightmap...",
            "A 16-bit grayscale PNG: lowest point black, highest white. A .txt beside it gives the real "
            + "height range, for setting the vertical scale in Unity, Unreal, Blender, Gaea...",
            () => { if (tool != null) tool.ExportHeightmap(); }));
        body.Add(MakeButton("Export Normal Map...",
            "A tangent-space normal map (OpenGL, +Y up) of the terrain at the current Height.",
            () => { if (tool != null) tool.ExportNormalMap(); }));
        // Added last, so the Terrain Map section sits at the bottom of the page.
        BuildTerrainMapFooter();
    }

    /// <summary>The terrain's height alone as its own little map panel (8-bit or 16-bit PNG),
    /// the one at the bottom of the sidebar.</summary>
    private void BuildTerrainMapFooter()
    {
        // Captured once at build time. If tool or its exporter is null then, the Bits row always
        // reads "16" and ignores changes, even if an exporter appears later.
        TerrainBuilderExport ex = tool != null ? tool.exporter : null;
        body = ToolOptionsSidebarPage.AddSection(page, "Terrain Map").Content;
        Label note = new Label("Just the terrain's height as a separate grayscale image: lowest black, "
                             + "highest white. Edit it anywhere and bring it back with Import Heightmap.");
        note.AddToClassList("tint-note");
        note.style.whiteSpace = WhiteSpace.Normal;
        body.Add(note);
        // Only a mapBits of exactly 8 reads as "8"; any other value shows as 16-bit. The setter
        // maps "8" to 8 and everything else to 16.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Bits", new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "8", label = "8-bit", tooltip = "256 gray levels. Opens in every paint program and viewer." },
            new SegmentedControl.Option { value = "16", label = "16-bit", tooltip = "65536 gray levels. No stair steps on gentle slopes; what game engines and terrain tools want." },
        },
            () => (ex != null && ex.mapBits == 8) ? "8" : "16",
            v => { if (ex != null) ex.SetMapBits(v == "8" ? 8 : 16); },
            "8-bit for painting over in any program; 16-bit for engines and terrain tools (no terracing)."));
        // Export of the height-only map is handled entirely by the tool.
        body.Add(MakeButton("Export Terrain Map...",
            "Save the terrain's height alone as a grayscale PNG (plus a .txt with the real height range).",
            () => { if (tool != null) tool.ExportTerrainMap(); }));
    }

    /// <summary>IMPORT HEIGHTMAP: an image's brightness becomes the terrain's height - one undo step,
    /// the paint stays; on its own it starts a new terrain.</summary>
    private void BuildImportSection()
    {
        // With no heightImport the section is skipped entirely, and the rows below can dereference
        // it without checks.
        if (heightImport == null) return;
        body = ToolOptionsSidebarPage.AddSection(page, "Import Heightmap").Content;
        Label note = new Label("Any image becomes the ground: its brightness is the height, "
                             + "black low and white high. On a terrain it replaces the shape (one undo step, "
                             + "the paint stays); with none it starts a new terrain.");
        note.AddToClassList("tint-note");
        note.style.whiteSpace = WhiteSpace.Normal;
        body.Add(note);
        // The slider range is read from heightImport's min and max once, at build time. The value
        // is a share of the terrain width, so 0.5 is labelled "50% of width".
        sliders.Add(SidebarSliderRow.Build(body, "Import Height",
            heightImport.importHeightMin, heightImport.importHeightMax,
            () => heightImport.importHeight,
            v => { heightImport.importHeight = v; heightImport.SaveOptions(); },
            v => Mathf.RoundToInt(v * 100f) + "% of width",
            "How tall the brightest pixel stands, as a share of the terrain's width. The Height knob on the top bar still scales it after."));
        // Stored as a whole number of cells. For example, dragging to 2.6 stores 3 and shows "3
        // cells", while 0 is shown as "Off".
        sliders.Add(SidebarSliderRow.Build(body, "Smooth Steps", 0f, 8f,
            () => heightImport.smoothCells,
            v => { heightImport.smoothCells = Mathf.RoundToInt(v); heightImport.SaveOptions(); },
            v => Mathf.RoundToInt(v) == 0 ? "Off" : Mathf.RoundToInt(v) + " cells",
            "Softens the stair steps an 8-bit image leaves. Off = the exact pixels (best for 16-bit PNG and EXR)."));
        // The getter and setter map only "high" to darkIsHigh = true; "low" or anything else gives
        // false.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Dark Is", new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "low", label = "Low", tooltip = "Black is the lowest ground (the usual heightmap)." },
            new SegmentedControl.Option { value = "high", label = "High", tooltip = "Black is the highest ground (a depth map)." },
        },
            () => heightImport.darkIsHigh ? "high" : "low",
            v => { heightImport.darkIsHigh = (v == "high"); heightImport.SaveOptions(); },
            "Which way round the image is read. Heightmaps put black at the bottom; depth maps put it on top."));
        // Drive the terrain's shape from the image's.
        fileAspectToggle = new Toggle();
        fileAspectToggle.text = "Use File Aspect Ratio";
        fileAspectToggle.tooltip = "On: the terrain takes the image's proportions (long side of TERRAIN SIZE kept). "
                                 + "An existing terrain of another shape is rebuilt at them (paint and roads "
                                 + "cleared, asks for a second click). Off: the image is stretched onto the "
                                 + "terrain as it is.";
        fileAspectToggle.style.marginTop = 6;
        // The starting value is set without notifying, before the callback is registered, so
        // building the page does not trigger a save.
        fileAspectToggle.SetValueWithoutNotify(heightImport.useFileAspect);
        // Applies the themed checkbox look; Refresh later uses CheckboxToggle.Refresh to update
        // it.
        CheckboxToggle.Attach(fileAspectToggle, theme);
        // User clicks write the new value straight to heightImport and save it.
        fileAspectToggle.RegisterValueChangedCallback(evt =>
        {
            heightImport.useFileAspect = evt.newValue;
            heightImport.SaveOptions();
        });
        body.Add(fileAspectToggle);
        // Both import buttons use the settings above; each is a no-op without a tool.
        body.Add(MakeButton("Import Heightmap...",
            "Pick an image (PNG, JPG, TIFF, EXR...). Its brightness becomes the terrain's height at these settings.",
            () => { if (tool != null) tool.ImportHeightmap(); }));
        body.Add(MakeButton("Heightmap From Clipboard",
            "Use the image on the system clipboard (copied from a browser, Photoshop, a screenshot...). "
            + "Same settings as Import Heightmap.",
            () => { if (tool != null) tool.ImportHeightmapFromClipboard(); }));
    }
    /// <summary>
    /// Re-reads roadNetwork.design on each call, so the road rows always act on the current design
    /// object. It is null when there is no network.
    /// </summary>
    private TerrainRoadDesign RD()
    {
        return roadNetwork != null ? roadNetwork.design : null;
    }

    /// <summary>
    /// Every road setting change is saved first; an existing road network is then rebuilt so the
    /// change shows, and one with no roads is only saved.
    /// </summary>
    private void RoadChanged()
    {
        // Does nothing without a road network.
        if (roadNetwork == null) return;
        roadNetwork.SaveSettings();
        // Calls RequestRebuild(true).
        if (roadNetwork.HasRoads()) roadNetwork.RequestRebuild(true);
    }

    /// <summary>A length in metres, shown in the app's chosen unit.</summary>
    private static string Len(float meters)
    {
        // Negative lengths are shown as zero. Metres are multiplied by 1000, so UnitDisplay.Format
        // receives millimetres; for example, 5.03 m is passed as 5030.
        return UnitDisplay.Format(Mathf.Max(0f, meters) * 1000f);
    }

    /// <summary>The ROAD tool's own settings: grade, overpass clearance, bridges, banks, cuts,
    /// gutters and surface. Each road's Lanes, Shoulder, Raise and Edge live on the road bar.</summary>
    private void BuildRoadSection()
    {
        // Skips the section without a road network or a design; the rows' RD() checks still guard
        // each call.
        if (roadNetwork == null || roadNetwork.design == null) return;
        body = ToolOptionsSidebarPage.AddSection(page, "Road").Content;
        Label hint = new Label("Pick Road on the top bar and click dots on the terrain. "
                             + "These set how every road is built, to US highway practice; each road's own "
                             + "Lanes, Shoulder, Raise and Edge are in ROAD TOOLS at the top of this page. "
                             + "Lanes are real size on the terrain's TERRAIN SIZE (top of this page).");
        hint.AddToClassList("tint-note");
        hint.style.whiteSpace = WhiteSpace.Normal;
        body.Add(hint);
        // Grade is stored as a fraction and labelled as a percentage with one decimal, so 0.06
        // shows "6.0%". It reads 0.06 when there is no design.
        sliders.Add(SidebarSliderRow.Build(body, "Max Grade", 0.02f, 0.12f,
            () => RD() != null ? RD().maxGrade : 0.06f,
            v => { if (RD() != null) { RD().maxGrade = v; RoadChanged(); } },
            v => (v * 100f).ToString("0.0") + "%",
            "The steepest a road may climb. Interstates hold 3 to 6%; mountain roads go to 8 to 10%. "
            + "Overpass ramps climb at this grade too."));
        // Clearance in metres, shown through Len in the chosen unit; it reads 5.03 when there is
        // no design.
        sliders.Add(SidebarSliderRow.Build(body, "Clearance", 4f, 8f,
            () => RD() != null ? RD().clearance : 5.03f,
            v => { if (RD() != null) { RD().clearance = v; RoadChanged(); } },
            v => Len(v),
            "Room under an overpass, from the lower road to the girders. US interstates need 16 ft; "
            + "16 ft 6 in leaves room to repave."));
        // Height in metres above the ground beyond which a road becomes a bridge; it reads 6 when
        // there is no design.
        sliders.Add(SidebarSliderRow.Build(body, "Bridge Above", 3f, 30f,
            () => RD() != null ? RD().maxFillHeight : 6f,
            v => { if (RD() != null) { RD().maxFillHeight = v; RoadChanged(); } },
            v => Len(v),
            "Where a road stands higher than this over the ground it is carried on a concrete bridge "
            + "instead of an earth fill - across a valley, or a high Raise."));
        // Run per unit of rise, so 2 is labelled "2.0:1".
        sliders.Add(SidebarSliderRow.Build(body, "Bank Slope", 1f, 6f,
            () => RD() != null ? RD().sideSlopeRun : 2f,
            v => { if (RD() != null) { RD().sideSlopeRun = v; RoadChanged(); } },
            v => v.ToString("0.0") + ":1",
            "Bank side slopes, across : up. 2:1 is the usual fill; 4:1 and flatter can be driven off and mowed."));
        // Finer two-decimal label than Bank Slope, because the range starts at 0.05; for example
        // 0.25 is shown as "0.25:1".
        sliders.Add(SidebarSliderRow.Build(body, "Cut Slope", 0.05f, 3f,
            () => RD() != null ? RD().cutSlopeRun : 0.25f,
            v => { if (RD() != null) { RD().cutSlopeRun = v; RoadChanged(); } },
            v => v.ToString("0.00") + ":1",
            "Where a road runs below the ground (through a hill), the side climbs back up at this slope, "
            + "across : up, until it meets the hillside. 0.25:1 is a blasted rock cut (narrow pass), "
            + "1:1 a firm earth cut, 2:1 soft ground."));
        // A wander distance in metres, where 0 means a flat wall; it reads 1.5 when there is no
        // design.
        sliders.Add(SidebarSliderRow.Build(body, "Cut Rough", 0f, 4f,
            () => RD() != null ? RD().cutRoughness : 1.5f,
            v => { if (RD() != null) { RD().cutRoughness = v; RoadChanged(); } },
            v => Len(v),
            "How far a cut wall wanders in and out - ribs, gullies and rock ledges. 0 is a clean flat wall."));
        // Reach in metres from the road edge; it reads 20 when there is no design.
        sliders.Add(SidebarSliderRow.Build(body, "Bank Reach", 5f, 80f,
            () => RD() != null ? RD().bankReach : 20f,
            v => { if (RD() != null) { RD().bankReach = v; RoadChanged(); } },
            v => Len(v),
            "The furthest a bank or a gutter's backslope reaches from the road edge before it eases into the ground."));
        // Ditch depth in metres below the road edge; it reads 0.9 when there is no design.
        sliders.Add(SidebarSliderRow.Build(body, "Gutter Depth", 0.3f, 2f,
            () => RD() != null ? RD().gutterDepth : 0.9f,
            v => { if (RD() != null) { RD().gutterDepth = v; RoadChanged(); } },
            v => Len(v),
            "Edge Gutter: how deep the roadside ditch is below the road edge (3 ft is typical)."));
        // A bottom width of 0 gives a V ditch; it reads 1.2 when there is no design.
        sliders.Add(SidebarSliderRow.Build(body, "Gutter Width", 0f, 4f,
            () => RD() != null ? RD().gutterBottom : 1.2f,
            v => { if (RD() != null) { RD().gutterBottom = v; RoadChanged(); } },
            v => Len(v),
            "Edge Gutter: the flat bottom of the ditch. Zero makes a V ditch."));

        // Surfacing: a striped asphalt mesh riding every road, or plain shaped ground.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Surface", new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "asphalt", label = "Asphalt", tooltip = "A striped asphalt surface mesh rides on every road and bridge deck." },
            new SegmentedControl.Option { value = "earth", label = "Earth", tooltip = "No surface mesh: the road is shaped ground (paint it yourself); bridges show a bare concrete deck." },
        },
            () => (roadNetwork != null && !roadNetwork.pavementOn) ? "earth" : "asphalt",
            v => { if (roadNetwork != null) { roadNetwork.pavementOn = (v != "earth"); RoadChanged(); } },
            "Asphalt lays a striped pavement mesh (US markings) that exports with the terrain; "
            + "Earth leaves the shaped ground for you to paint."));
    }

    /// <summary>
    /// Shared factory giving every action button the same class, size, spacing and themed hover;
    /// the click handler is attached as given.
    /// </summary>
    private Button MakeButton(string text, string tooltip, Action onClick)
    {
        Button b = new Button();
        b.text = text;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.style.height = 28;
        b.style.marginTop = 6;
        // Callers pass lambdas that null-check the tool themselves, so this adds no guard.
        b.clicked += onClick;
        // Hover styling depends on theme, which EnsureBuilt may have filled in by lookup just
        // before.
        AccentHoverButton.AttachAll(theme, new Button[] { b });
        return b;
    }
}
