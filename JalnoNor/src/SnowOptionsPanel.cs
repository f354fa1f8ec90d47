/*
 * Builds the SNOW OPTIONS sidebar once, on the first Toggle, as slider and segment rows whose
 * getter and setter lambdas read and write the SnowTool, its SnowLook and LeafLook, and the
 * IcicleBuilder. Setters either save at once or raise the lookDirty or meshDirty flag. Update then
 * turns those flags into at most one look regeneration or mesh rebuild per interval. The body
 * field holds whichever section is being filled, so LookRow must run while the Snow Look section
 * is current. Refresh re-reads every row so the panel matches values that changed elsewhere.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

/// <summary>
/// The SNOW OPTIONS sidebar: the Pack mode snow brush, leaf litter, snow look, icicles
/// and packed snow settings, grouped into collapsible sections. Look changes regenerate
/// after a short pause; the brush settings save as they change.
/// </summary>
public class SnowOptionsPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public SnowTool tool;
    public ModeController modeController;
    public IcicleBuilder icicles;

    /// <summary>Seconds after the last change before the snow look regenerates.</summary>
    public float lookRegenInterval = 0.08f;
    // Leaves regenerate the look less often while a slider is moving.
    public float leafRegenInterval = 0.35f;

    /// <summary>
    /// Setters raise these flags and Update clears them. lookDirty leads to SaveOptions plus
    /// Regenerate on the look, and meshDirty to a mesh rebuild.
    /// </summary>
    public bool lookDirty, meshDirty;
    VisualElement page, body;
    public VisualElement colorSwatch;
    /// <summary>
    /// Rows are added in build order and kept only so Refresh can re-read them all.
    /// </summary>
    readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();
    /// <summary>
    /// This list is also handed to LookColorRows.Build, so the colour control is refreshed with the
    /// other segment rows.
    /// </summary>
    readonly List<SidebarSegmentRow.Handle> segments = new List<SidebarSegmentRow.Handle>();
    /// <summary>
    /// Starting at -10 means the first raised flag passes its interval check at once, even at
    /// startup when unscaledTime is near 0.
    /// </summary>
    float lastRegenTime = -10f;

    /// <summary>
    /// Looks the mode controller up lazily, including inactive objects, and caches it. It stays
    /// null if none exists, so every caller checks for null.
    /// </summary>
    ModeController MC()
    {
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    public bool IsOpen() { return ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.SnowOptions); }

    /// <summary>
    /// The page is built before the tab switch, and Refresh runs after it so every row shows the
    /// current values.
    /// </summary>
    public void Toggle()
    {
        EnsureBuilt();
        if (MC() != null) MC().OnTabClicked(ModeController.UIMode.SnowOptions);
        Refresh();
    }

    public void Close()
    {
        if (MC() != null) MC().CloseSnowOptions();
    }

    public void Refresh()
    {
        SidebarSliderRow.RefreshAll(sliders);
        SidebarSegmentRow.RefreshAll(segments);
        // The swatch always shows customColor, even while the Tint mode is in use.
        if (Look() != null) LookColorRows.SetSwatch(colorSwatch, Look().customColor);
    }

    void Update()
    {
        // While leaves are the cover, the look regenerates at most every 0.35 s instead of 0.08 s.
        float interval = Look() != null && Look().IsLeaves() ? leafRegenInterval : lookRegenInterval;
        // This is measured from the last regeneration, not from the last change. With
        // lastRegenTime 5.00 and a change at 5.05, the flag stays set and the regeneration runs on
        // the first frame at or after 5.08.
        if (lookDirty && Time.unscaledTime - lastRegenTime >= interval)
        {
            // The flag is cleared before regenerating, so a change made during or after this frame
            // raises it again for a later pass.
            lookDirty = false;
            lastRegenTime = Time.unscaledTime;
            SnowLook l = Look();
            if (l != null)
            {
                // Look sliders made by LookRow and the Sides control do not save when they change,
                // so their values are saved here just before each regeneration.
                l.SaveOptions();
                l.Regenerate();
            }
        }
        // Mesh rebuilds share lastRegenTime with look regeneration. If both flags are set in one
        // frame, the look goes first and the rebuild waits at least another 0.08 s.
        if (meshDirty && Time.unscaledTime - lastRegenTime >= lookRegenInterval)
        {
            meshDirty = false;
            lastRegenTime = Time.unscaledTime;
            if (tool != null && tool.meshBuilder != null) tool.meshBuilder.Rebuild();
        }
    }

    SnowLook Look() { return tool != null ? tool.look : null; }
    /// <summary>
    /// Returns null when the tool, its look or the look's leaves are missing, so every leaf row
    /// checks before use.
    /// </summary>
    LeafLook Leaf() { return Look() != null ? Look().Leaves() : null; }

    // ------------------------------------------------------------------
    // Build
    // ------------------------------------------------------------------

    void EnsureBuilt()
    {
        // A non-null page marks the panel as built, which makes later calls do nothing.
        if (page != null) return;
        // Without a root element nothing is built, and page stays null so the next Toggle tries
        // again.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // If the page can't be created, nothing else is built, and the next Toggle retries the
        // whole build.
        page = ToolOptionsSidebarPage.BuildCollapsible(
            uiDocument.rootVisualElement, "snow-options-sidebar", "snow-options-body");
        if (page == null) return;

        // ---------------- Pack ----------------
        body = ToolOptionsSidebarPage.AddSection(page, "Pack").Content;

        Label packNote = new Label(
            "These set the PACK mode brush: real snow on the tops of the model, with its own " +
            "material, exported with the model. Add | Erase is on the top bar. Hold SHIFT and " +
            "drag to SMOOTH the snow - the brush rides the top of the snow, not the model under it.");
        packNote.AddToClassList("tint-note");
        packNote.style.whiteSpace = WhiteSpace.Normal;
        body.Add(packNote);

        // Depth is stored as a fraction of model size. A value of 0.025 reads "2.5%". The setter
        // saves at once and raises no dirty flag.
        sliders.Add(SidebarSliderRow.Build(body, "Depth",
            0.002f, 0.15f,
            () => tool != null ? tool.depthFraction : 0.025f,
            (float v) => { if (tool != null) { tool.depthFraction = v; tool.SaveOptions(); } },
            (float v) => (v * 100f).ToString("0.0") + "%",
            "The deepest the snow gets, as a percentage of the model's size. Flat tops reach it; " +
            "slopes hold less. Snow already down is not changed by moving this."));
        // Flow is a 0 to 1 value shown as a whole percent, so 0.5 reads "50%".
        sliders.Add(SidebarSliderRow.Build(body, "Flow",
            0f, 1f,
            () => tool != null ? tool.flow : 0.5f,
            (float v) => { if (tool != null) { tool.flow = v; tool.SaveOptions(); } },
            (float v) => Mathf.RoundToInt(v * 100f).ToString() + "%",
            "How fast a stroke piles snow up (or clears it). Low builds a drift gradually; high " +
            "reaches Depth in a pass or two. Holding still keeps piling."));

        var detailOptions = new List<SegmentedControl.Option>();
        detailOptions.Add(new SegmentedControl.Option { value = "low", label = "Low",
            tooltip = "128 points across the model." });
        detailOptions.Add(new SegmentedControl.Option { value = "med", label = "Med",
            tooltip = "256 points across the model." });
        detailOptions.Add(new SegmentedControl.Option { value = "high", label = "High",
            tooltip = "512 points across the model." });
        // The getter maps the tool's integer resolution through DetailValue, so values other than
        // 128, 256 or 512 still light up the nearest segment.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Detail", detailOptions,
            () => DetailValue(tool != null ? tool.resolution : 256),
            (string v) =>
            {
                if (tool == null) return;
                // Any value other than "low" or "high" becomes 256. ApplyResolution runs at once,
                // with no throttling.
                tool.resolution = v == "low" ? 128 : v == "high" ? 512 : 256;
                tool.ApplyResolution();
            },
            "Low = light, soft drifts. High = crisp edges and a heavier mesh."));

        // ---------------- Leaves (the same mode painting leaf litter) ----------------
        body = ToolOptionsSidebarPage.AddSection(page, "Leaves").Content;

        Label leafNote = new Label(
            "Set Cover: Leaves on the top bar and Pack piles FALLEN LEAVES instead of snow: " +
            "leaf litter on top, packed leaf layers on the sides, lumpy heaps and loose 3D " +
            "leaves lying on the pile. Same brush, Depth, Flow, smoothing, save and export " +
            "(parts Leaves, LeavesSide, LooseLeaves). Rough in SNOW LOOK sets how dull the leaves are.");
        leafNote.AddToClassList("tint-note");
        leafNote.style.whiteSpace = WhiteSpace.Normal;
        body.Add(leafNote);

        // Leaf Color changes the look, so it raises lookDirty. The size, loose and lumps rows
        // below raise meshDirty instead. All leaf rows save their options at once.
        sliders.Add(SidebarSliderRow.Build(body, "Leaf Color",
            0f, 1f,
            () => Leaf() != null ? Leaf().age : 0.35f,
            (float v) => { if (Leaf() != null) { Leaf().age = v; Leaf().SaveOptions(); lookDirty = true; } },
            (float v) => Mathf.RoundToInt(v * 100f).ToString(),
            "0 = just fallen: gold, yellow, orange and red. 100 = old: tan, brown and dark brown. " +
            "Leaves under the top layer are always a little older and darker."));
        sliders.Add(SidebarSliderRow.Build(body, "Leaf Size",
            0.002f, 0.05f,
            () => Leaf() != null ? Leaf().leafSize : 0.012f,
            (float v) => { if (Leaf() != null) { Leaf().leafSize = v; Leaf().SaveOptions(); meshDirty = true; } },
            (float v) => (v * 100f).ToString("0.0") + "%",
            "One leaf's length as a percentage of the model's size - the loose leaves and the " +
            "leaves in the litter texture together. A real leaf is 5 to 10 cm."));
        // The "At most" count in this tooltip is read once, at build time. It falls back to 3000
        // if the leaves are missing then, and it does not update later.
        sliders.Add(SidebarSliderRow.Build(body, "Loose Leaves",
            0f, 1f,
            () => Leaf() != null ? Leaf().loose : 0.6f,
            (float v) => { if (Leaf() != null) { Leaf().loose = v; Leaf().SaveOptions(); meshDirty = true; } },
            (float v) => Mathf.RoundToInt(v * 100f).ToString(),
            "Real 3D leaves lying on top of the pile - cupped, curled, tilted every which way. " +
            "0 = none (the litter texture only). Thin piles get fewer. At most " +
            (Leaf() != null ? Leaf().maxLeaves : 3000) + " on the model."));
        sliders.Add(SidebarSliderRow.Build(body, "Lumps",
            0f, 1f,
            () => Leaf() != null ? Leaf().lumps : 0.5f,
            (float v) => { if (Leaf() != null) { Leaf().lumps = v; Leaf().SaveOptions(); meshDirty = true; } },
            (float v) => Mathf.RoundToInt(v * 100f).ToString(),
            "How heaped the pile's top is. 0 = a smooth blanket like snow; 100 = loose, lumpy heaps."));

        Button newLeaves = new Button();
        newLeaves.text = "New Leaves";
        newLeaves.tooltip = "A different random litter, side layers and loose leaf scatter.";
        newLeaves.AddToClassList("tbtn");
        newLeaves.style.height = 28;
        newLeaves.style.marginTop = 6;
        // Regeneration and rebuild run right away here, bypassing the Update throttle, and both
        // dirty flags are left untouched.
        newLeaves.clicked += () =>
        {
            if (Leaf() == null) return;
            Leaf().Reseed();
            if (Look() != null) Look().Regenerate();
            if (tool != null && tool.meshBuilder != null) tool.meshBuilder.Rebuild();
        };
        body.Add(newLeaves);
        AccentHoverButton.AttachAll(theme, newLeaves);

		// From here on, body is the Snow Look section, which LookRow adds its sliders to.
		body = ToolOptionsSidebarPage.AddSection(page, "Snow Look").Content;
        // The set lambda does not check Look() for null itself; LookRow's wrapper skips it when
        // the look is missing.
        LookRow("Tint", () => Look() != null ? Look().tint : 0.25f, (float v) => Look().tint = v,
            "Snow color (when Color is Tint): 0 = clean white, 100 = icy blue, shadowed snow.");
        // Color: Tint, or a picked color that replaces the snow's white/blue.
        colorSwatch = LookColorRows.Build(body, theme, segments, "snow",
            () => Look() != null && Look().useCustomColor,
            (bool v) => { if (Look() != null) Look().useCustomColor = v; },
            () => Look() != null ? Look().customColor : RegolithColors.Get(0),
            (Color c) => { if (Look() != null) Look().customColor = c; }, delegate
            {
                lookDirty = true;
                Refresh();
            },
            (string msg) => { if (tool != null) tool.Status(msg); });
        LookRow("Rough", () => Look() != null ? Look().rough : 0.7f, (float v) => Look().rough = v,
            "Snow roughness. Fresh powder is rough (around 70); packed, icy snow is smoother.");
        LookRow("Sparkle", () => Look() != null ? Look().sparkle : 0.45f, (float v) => Look().sparkle = v,
            "Glints: tiny near-mirror specks and crystal facets in the snow's surface. 0 = matte.");

        var sideOptions = new List<SegmentedControl.Option>();
        sideOptions.Add(new SegmentedControl.Option { value = "0", label = "Strata",
            tooltip = "Level layers of different snow, with hard crust lines between some of them." });
        sideOptions.Add(new SegmentedControl.Option { value = "1", label = "Drifted",
            tooltip = "Wind-laid lenses: layers swell, thin and pinch out along the wall." });
        sideOptions.Add(new SegmentedControl.Option { value = "2", label = "Crusted",
            tooltip = "Many thin glossy ice crusts, and a few frozen melt channels running down." });
        sideOptions.Add(new SegmentedControl.Option { value = "3", label = "Folded",
            tooltip = "The layers bend in slow waves." });
        sideOptions.Add(new SegmentedControl.Option { value = "4", label = "Plain",
            tooltip = "Dense snow with only a ghost of layering." });
        // Segment values are the side pattern's integer as text. Text that does not parse is
        // ignored. A valid value is saved only with the next look regeneration in Update.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Sides", sideOptions,
            () => Look() != null ? Look().sidePattern.ToString() : "0",
            (string v) => { if (Look() == null) return; int p; if (int.TryParse(v, out p)) { Look().sidePattern = p; lookDirty = true; } },
            "The layering on the sides and walls of the packed snow. Each layer is its own kind " +
            "of snow - fresh, wind-packed, coarse hoar, a thin ice lens or a dusty line."));
        // Side break up saves at once and asks for a mesh rebuild, not a look regeneration.
        sliders.Add(SidebarSliderRow.Build(body, "Side break up", 0f, 1f,
            () => Look() != null ? Look().sideBreakup : 0.6f,
            (float v) => { if (Look() == null) return; Look().sideBreakup = v; Look().SaveOptions(); meshDirty = true; },
            (float v) => Mathf.RoundToInt(v * 100f).ToString(),
            "Shifts the layers from place to place on the model, so walls at the same height do " +
            "not show the same bands, and lets the bands dip a little. 0 = level, repeating layers."));

        Button newSides = new Button();
        newSides.text = "New Layers";
        newSides.tooltip = "Roll a different random stack of layers for the snow's sides.";
        newSides.AddToClassList("tbtn");
        newSides.style.height = 28;
        newSides.style.marginTop = 6;
        // Only the side layers are reseeded here; no dirty flag is raised.
        newSides.clicked += () => { if (Look() != null) Look().ReseedSides(); };
        body.Add(newSides);
        AccentHoverButton.AttachAll(theme, newSides);

        // ---------------- Icicles ----------------
        body = ToolOptionsSidebarPage.AddSection(page, "Icicles").Content;

        Label icicleNote = new Label(
            "Pick Icicles on the top bar and brush along the bottom edges of overhangs - eaves, " +
            "ledges, the lower rims of plates. Icicles grow only on those edges and their " +
            "corners, only where you brush, and never into what is below. Add | Erase is on " +
            "the top bar. They export with the model.");
        icicleNote.AddToClassList("tint-note");
        icicleNote.style.whiteSpace = WhiteSpace.Normal;
        body.Add(icicleNote);

        // Growth is a tool setting, saved at once, like Depth and Flow.
        sliders.Add(SidebarSliderRow.Build(body, "Growth",
            0f, 1f,
            () => tool != null ? tool.icicleGrowth : 0.5f,
            (float v) => { if (tool != null) { tool.icicleGrowth = v; tool.SaveOptions(); } },
            (float v) => Mathf.RoundToInt(v * 100f).ToString(),
            "How much meltwater each pass of the brush adds. Water is what makes icicles big: go " +
            "over a spot again, or HOLD THE BRUSH STILL, and they keep growing - longer, thicker, " +
            "fused into a curtain. Corners, low points and the low ends of sloped edges get the most."));
        // The icicle rows report changes through SettingsChanged on the icicle builder rather than
        // through this panel's dirty flags.
        sliders.Add(SidebarSliderRow.Build(body, "Amount",
            0f, 1f,
            () => icicles != null ? icicles.amount : 0.5f,
            (float v) => { if (icicles != null) { icicles.amount = v; icicles.SettingsChanged(); } },
            (float v) => Mathf.RoundToInt(v * 100f).ToString(),
            "How closely the icicles crowd along a brushed edge. Low = a few, in clusters; high = a dense fringe."));
        sliders.Add(SidebarSliderRow.Build(body, "Length",
            0.005f, 0.25f,
            () => icicles != null ? icicles.lengthFraction : 0.06f,
            (float v) => { if (icicles != null) { icicles.lengthFraction = v; icicles.SettingsChanged(); } },
            (float v) => (v * 100f).ToString("0.0") + "%",
            "The longest icicle, as a percentage of the model's size. Most are shorter, the " +
            "corners get the long ones, and none runs into what is under it."));
        sliders.Add(SidebarSliderRow.Build(body, "Thickness",
            0f, 1f,
            () => icicles != null ? icicles.thickness : 0.4f,
            (float v) => { if (icicles != null) { icicles.thickness = v; icicles.SettingsChanged(); } },
            (float v) => Mathf.RoundToInt(v * 100f).ToString(),
            "0 = needle thin, 100 = thick, heavy icicles."));
        // Glaze goes through SetAmount and needs both the icicle builder and its glaze. If either
        // is missing, the row shows 0.6 and ignores changes.
        sliders.Add(SidebarSliderRow.Build(body, "Ice Glaze",
            0f, 1f,
            () => icicles != null && icicles.glaze != null ? icicles.glaze.amount : 0.6f,
            (float v) => { if (icicles != null && icicles.glaze != null) icicles.glaze.SetAmount(v); },
            (float v) => Mathf.RoundToInt(v * 100f).ToString(),
            "Where icicles hang under packed snow, meltwater freezes over the edge first: a " +
            "sheet of clear, lumpy ice down the face (vertical or sloped) from the snow to the " +
            "icicles, ribbed where each icicle drips. Needs snow above the edge. 0 = no glaze."));

        Button newPattern = new Button();
        newPattern.text = "New Pattern";
        newPattern.tooltip = "Grow a different random set of icicles.";
        newPattern.AddToClassList("tbtn");
        newPattern.style.height = 28;
        newPattern.style.marginTop = 6;
        newPattern.clicked += () => { if (icicles != null) icicles.Reseed(); };
        body.Add(newPattern);
        AccentHoverButton.AttachAll(theme, newPattern);

        Button clearIc = new Button();
        clearIc.text = "Clear Icicles";
        clearIc.tooltip = "Take every icicle off the model. One undo step.";
        clearIc.AddToClassList("tbtn");
        clearIc.style.height = 28;
        clearIc.style.marginTop = 6;
        clearIc.clicked += () => { if (tool != null) tool.ClearIcicles(); };
        body.Add(clearIc);
        AccentHoverButton.AttachAll(theme, clearIc);

        // ---------------- Packed Snow ----------------
        body = ToolOptionsSidebarPage.AddSection(page, "Packed Snow").Content;

        var dispOptions = new List<SegmentedControl.Option>();
        dispOptions.Add(new SegmentedControl.Option { value = "show", label = "Show",
            tooltip = "Show the packed snow on the model." });
        dispOptions.Add(new SegmentedControl.Option { value = "hide", label = "Hide",
            tooltip = "Hide the packed snow. It is kept, but does not export." });
        // With no tool or mesh builder, the row reads "show", and choosing either segment does
        // nothing.
        segments.Add(SidebarSegmentRow.Build(body, theme, "Display", dispOptions,
            () => tool == null || tool.meshBuilder == null || tool.meshBuilder.showSnow ? "show" : "hide",
            (string v) => { if (tool != null && tool.meshBuilder != null) tool.meshBuilder.SetShow(v == "show"); },
            "Hidden snow is kept, but does not export."));

		Button clear = new Button();
        clear.text = "Clear All Snow";
        clear.tooltip = "Take all the packed snow off the model. One undo step.";
        clear.AddToClassList("tbtn");
        clear.style.height = 28;
        clear.style.marginTop = 6;
        // Clearing goes straight to the tool; this panel raises no dirty flag for it.
        clear.clicked += () => { if (tool != null) tool.ClearSnow(); };
        body.Add(clear);
        AccentHoverButton.AttachAll(theme, clear);
        Label clearNote = new Label("Takes every bit of packed snow off the model. One undo step.");
        clearNote.AddToClassList("tint-note");
        clearNote.style.whiteSpace = WhiteSpace.Normal;
        body.Add(clearNote);
    }

    /// <summary>
    /// Every Snow Look slider runs from 0 to 1 and is shown as 0 to 100. The wrapper does nothing
    /// without a look. Otherwise it applies the value and raises lookDirty, and saving waits for
    /// the regeneration in Update.
    /// </summary>
    void LookRow(string name, System.Func<float> get, System.Action<float> set, string explanation)
    {
        sliders.Add(SidebarSliderRow.Build(body, name, 0f, 1f, get,
            (float v) => { if (Look() == null) return; set(v); lookDirty = true; },
            (float v) => Mathf.RoundToInt(v * 100f).ToString(),
            explanation));
    }

    /// <summary>
    /// Maps a resolution to a segment value using cut points between the three presets. For
    /// example, 128 and 160 give "low", 200 and 256 give "med", and 384 and 512 give "high".
    /// </summary>
    static string DetailValue(int res)
    {
        if (res <= 160) return "low";
        if (res < 384) return "med";
        return "high";
    }
}
