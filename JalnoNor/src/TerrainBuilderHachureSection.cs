/*
 * Builds the hachure-map sidebar controls into a given element and keeps them matched to the
 * settings on the hachure import component. Each slider or toggle reads one hachure field through
 * a getter. It writes that field back through a setter, which then calls Changed to save the
 * options and rewrite the commit sentence. The row handles are kept in two lists, so Sync can
 * re-read every row after a reset, an import or an outside change. The three buttons hand work to
 * the tool or to the settings, then call Sync so the rows and sentence show the result.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Hachure Map section: its settings' card
/// (<see cref="SidebarSliderRow"/> sliders, <see cref="SidebarSegmentRow"/> toggles), its
/// terrain-named commit sentence and its three actions.
/// </summary>
public class TerrainBuilderHachureSection : MonoBehaviour
{
    /// <summary>
    /// May be null: the import buttons then only resync, and the sentence describes building a new
    /// terrain.
    /// </summary>
    public TerrainBuilderTool tool;

    /// <summary>
    /// Required: Build adds nothing when it is missing, and UpdateSentence writes nothing without
    /// it.
    /// </summary>
    public TerrainBuilderHachureImport hachure;

    public UIThemeController theme;

    /// <summary>
    /// Filled by Build, one handle per slider, so Sync can refresh each row from its getter.
    /// </summary>
    private readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();

    private readonly List<SidebarSegmentRow.Handle> segments = new List<SidebarSegmentRow.Handle>();

    /// <summary>
    /// Null until Build creates it; UpdateSentence returns early while it is null.
    /// </summary>
    public Label commitSentence;

    /// <summary>Adds the note, the settings' card, the commit sentence and the three actions to
    /// <paramref name="body"/>, in that order.</summary>
    public void Build(VisualElement body)
    {
        if (body == null || hachure == null) return;
        // The true argument lets the search find an inactive theme controller too; the theme
        // styles the segment rows and the button hover.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        Label note = new Label("Old engraved maps draw slopes as bands of short dark strokes (hachures). This "
            + "reads the bands as slopes and lifts the light ground they ring: inside a ring is higher. Colored "
            + "ink (troops, roads, borders) is ignored.");
        note.AddToClassList("tint-note");
        note.style.whiteSpace = WhiteSpace.Normal;
        body.Add(note);

        // The range comes from the hachure component's own limits; the label shows a share of
        // width, so 0.12 reads "12% of width".
        sliders.Add(SidebarSliderRow.Build(body, "Hill Height", hachure.hillHeightMin, hachure.hillHeightMax,
            () => hachure.hillHeight,
            v =>
            {
                hachure.hillHeight = v;
                Changed();
            },
            v => Mathf.RoundToInt(v * 100f) + "% of width",
            "How tall the highest hills stand, as a share of the terrain's width. The Height knob still scales it after."));

        // The label rounds to whole percent, so 0.155 reads "16%".
        sliders.Add(SidebarSliderRow.Build(body, "Hachure Ink", 0.05f, 0.65f,
            () => hachure.inkThreshold,
            v =>
            {
                hachure.inkThreshold = v;
                Changed();
            },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "How dense the strokes must be to count as a slope. Lower finds faint slopes (and more forest and marsh by mistake); higher keeps only the bold bands."));

        // One decimal place in the label: 1.25 shows as "1.2x" or "1.3x" depending on how ToString
        // rounds.
        sliders.Add(SidebarSliderRow.Build(body, "Stroke Reach", 0.4f, 3f,
            () => hachure.strokeReach,
            v =>
            {
                hachure.strokeReach = v;
                Changed();
            },
            v => v.ToString("0.0") + "x",
            "How wide an area the strokes are counted over. Raise it for a big scan with long strokes; lower it for a small, fine map."));

        // The slider is continuous but the field is an integer: 2.6 is stored as 3 and shows "3
        // cells", and anything rounding to 0 shows "Off".
        sliders.Add(SidebarSliderRow.Build(body, "Ignore Thin Lines", 0f, 4f,
            () => hachure.thinLines,
            v =>
            {
                hachure.thinLines = Mathf.RoundToInt(v);
                Changed();
            },
            v => Mathf.RoundToInt(v) == 0 ? "Off" : Mathf.RoundToInt(v) + " cells",
            "Wipes out lines thinner than this (roads, streams, lettering) so they do not become little ridges."));

        // Stored and labelled the same way as the thin-line slider: rounded to whole cells, with 0
        // shown as "Off".
        sliders.Add(SidebarSliderRow.Build(body, "Seal Gaps", 0f, 8f,
            () => hachure.sealGaps,
            v =>
            {
                hachure.sealGaps = Mathf.RoundToInt(v);
                Changed();
            },
            v => Mathf.RoundToInt(v) == 0 ? "Off" : Mathf.RoundToInt(v) + " cells",
            "Closes small breaks in a band so a hill's ring holds. Too high fills narrow ridge tops in."));

        // Shown as a share of the map, so 0.08 reads "8% of map".
        sliders.Add(SidebarSliderRow.Build(body, "Ring Reach", 0.02f, 0.15f,
            () => hachure.ringReach,
            v =>
            {
                hachure.ringReach = v;
                Changed();
            },
            v => Mathf.RoundToInt(v * 100f) + "% of map",
            "How far to look for the band around a light area. Ground with bands on most sides within this reach "
            + "counts as inside a ring (higher); the rest is open low ground."));

        // The label is the value times 1000 with no unit, so 0.05 reads "50" and the full range is
        // 0 to 100.
        sliders.Add(SidebarSliderRow.Build(body, "Dome Tops", 0f, 0.1f,
            () => hachure.domeTops,
            v =>
            {
                hachure.domeTops = v;
                Changed();
            },
            v => Mathf.RoundToInt(v * 1000f) + "",
            "Hilltops rise gently toward their middle instead of being table flat. 0 = flat plateaus."));

        // Rounded to whole cells before storing, like the other cell counts.
        sliders.Add(SidebarSliderRow.Build(body, "Smooth", 0f, 8f,
            () => hachure.smoothCells,
            v =>
            {
                hachure.smoothCells = Mathf.RoundToInt(v);
                Changed();
            },
            v => Mathf.RoundToInt(v) == 0 ? "Off" : Mathf.RoundToInt(v) + " cells",
            "Softens the result. The map gives the shape, not the fine detail; add Noise after for texture."));

        // Every toggle maps its bool to the option values built by OnOff: true is "a", the first
        // label, and false is "b".
        segments.Add(SidebarSegmentRow.Build(body, theme, "Colored Ink", OnOff("Ignore", "Keep",
            "Red, blue and yellow annotation lines are not terrain.", "Count every dark line, any color."),
            () => hachure.dropColorInk ? "a" : "b", v =>
            {
                hachure.dropColorInk = v == "a";
                Changed();
            },
            "Ignore leaves out troop positions, roads and borders drawn in color."));

        segments.Add(SidebarSegmentRow.Build(body, theme, "Map As Paint", OnOff("On", "Off",
            "The map itself goes on a Hachure Map layer, draped over its hills.", "Shape only, no paint."),
            () => hachure.mapAsPaint ? "a" : "b", v =>
            {
                hachure.mapAsPaint = v == "a";
                Changed();
            },
            "On lays the old map over the ground it describes, on its own layer."));

        segments.Add(SidebarSegmentRow.Build(body, theme, "Match Map Shape", OnOff("On", "Off",
            "A new terrain takes the map's proportions (TERRAIN SIZE, long side kept).", "Use TERRAIN SIZE as it is."),
            () => hachure.matchProportions ? "a" : "b", v =>
            {
                hachure.matchProportions = v == "a";
                Changed();
            },
            "Only when the map builds a NEW terrain. On an existing one the map is stretched to fit."));

        segments.Add(SidebarSegmentRow.Build(body, theme, "Save Analysis", OnOff("On", "Off",
            "Also write the ink, slope, enclosure and height images, for tuning.", "No extra files."),
            () => hachure.saveAnalysis ? "a" : "b", v =>
            {
                hachure.saveAnalysis = v == "a";
                Changed();
            },
            "On writes four PNGs showing each step; the status line says where."));

        // Starts empty; the Sync at the end of Build writes its first text.
        commitSentence = new Label("");
        commitSentence.AddToClassList("tint-note");
        commitSentence.style.whiteSpace = WhiteSpace.Normal;
        commitSentence.style.marginTop = 6;
        body.Add(commitSentence);

        // Sync runs after the tool call, so the sentence picks up a terrain the import may have
        // just created.
        body.Add(MakeButton("Hachure Map...",
            "Pick a scanned hachure map (PNG, JPG, TIFF...). Its slope bands become hills at these settings.",
            () => { if (tool != null) tool.ImportHachureMap(); Sync(); }));
        body.Add(MakeButton("Hachure Map From Clipboard",
            "Use the map image on the system clipboard. Same settings.",
            () => { if (tool != null) tool.ImportHachureMapFromClipboard(); Sync(); }));
        // Needs no tool. Sync re-reads the restored values into every row and the sentence.
        body.Add(MakeButton("Reset Hachure Settings",
            "Back to the tuned defaults. Does not change the terrain until the next read.",
            () => { hachure.ResetOptions(); Sync(); }));

        // Pulls the current settings into every row and sets the sentence once all controls exist.
        Sync();
    }

    /// <summary>
    /// Builds a two-option list whose values are always "a" then "b"; the setters rely on "a"
    /// meaning true.
    /// </summary>
    private List<SegmentedControl.Option> OnOff(string a, string b, string tipA, string tipB)
    {
        List<SegmentedControl.Option> options = new List<SegmentedControl.Option>();
        options.Add(new SegmentedControl.Option { value = "a", label = a, tooltip = tipA });
        options.Add(new SegmentedControl.Option { value = "b", label = b, tooltip = tipB });
        return options;
    }

    /// <summary>A setting changed by hand: save it, and refresh the sentence.</summary>
    private void Changed()
    {
        // Runs after every hand edit, so each slider move or toggle click is saved at once.
        if (hachure != null) hachure.SaveOptions();
        UpdateSentence();
    }

    /// <summary>Refresh the cards and the sentence from the settings (after a reset, or another panel changed them).</summary>
    public void Sync()
    {
        // Only reads the settings into the rows and saves nothing; Changed is the path that saves.
        SidebarSliderRow.RefreshAll(sliders);
        SidebarSegmentRow.RefreshAll(segments);
        UpdateSentence();
    }

    /// <summary>The one commit sentence: it says whether the read replaces or builds a terrain and the height it reaches.</summary>
    public void UpdateSentence()
    {
        if (commitSentence == null || hachure == null) return;
        // Chooses the sentence: an existing terrain gets "replaces", no tool or no terrain gets
        // "builds a NEW terrain".
        bool terrain = tool != null && tool.HasTerrain();
        string paint = hachure.mapAsPaint ? " and lays the map on as paint" : "";
        if (terrain)
        {
            // With hillHeight 0.12 and paint on this reads "…up to 12% of the width and lays the
            // map on as paint. One undo step."
            commitSentence.text = "Hachure Map replaces the terrain's shape with hills read from the map, up to "
                + Mathf.RoundToInt(hachure.hillHeight * 100f) + "% of the width" + paint + ". One undo step.";
        }
        else
        {
            // The proportions clause appears only here, because matching the map's shape applies
            // only to a new terrain.
            commitSentence.text = "Hachure Map builds a NEW terrain" + (hachure.matchProportions ? " at the map's proportions" : "")
                + " with hills up to " + Mathf.RoundToInt(hachure.hillHeight * 100f) + "% of the width" + paint + ".";
        }
    }

    /// <summary>
    /// Every action button gets the "tbtn" class, a 28-unit height and the theme's accent hover, so
    /// all three look alike.
    /// </summary>
    private Button MakeButton(string text, string tooltip, System.Action onClick)
    {
        Button button = new Button { text = text };
        button.tooltip = tooltip;
        button.AddToClassList("tbtn");
        button.style.height = 28f;
        button.style.marginTop = 6;
        button.clicked += onClick;
        AccentHoverButton.AttachAll(theme, button);
        return button;
    }
}
