/*
 * Builds a Strata settings page in the tool sidebar and keeps it in step with the strata tool and
 * generator. The page is built lazily, on the first Toggle once the UI document's root exists. Its
 * sliders and Base choice read and write generator fields through getter and setter lambdas, and
 * each setter saves the options. Two text readouts, the shape count and the level-plan sentence,
 * refresh after edits and button clicks, and four times a second while the page is open.
 * ModeController decides which page is open.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Strata Options toolbox: the generation settings (level height, edge softness, base) and the
/// shape list that drives the generator. Same sidebar frame and slider rows as Terrain Options.
/// </summary>
public class StrataOptionsPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public StrataTool tool;
    public StrataGenerator generator;
    public ModeController modeController;

    VisualElement body;
    Label countLabel;
    Label sentence;
    float nextSentence;

    /// <summary>
    /// Searches once, including inactive objects, then caches the result; it can still return null
    /// if no ModeController exists.
    /// </summary>
    ModeController MC()
    {
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    public bool IsOpen() => ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.StrataOptions);

    public void Toggle()
    {
        // Building first means the page exists before the mode switch shows it, and the Refresh
        // afterwards loads current values into it.
        EnsureBuilt();
        ModeController mc = MC();
        if (mc != null) mc.OnTabClicked(ModeController.UIMode.StrataOptions);
        Refresh();
    }

    public void Close()
    {
        ModeController mc = MC();
        if (mc != null) mc.CloseStrataOptions();
    }

    public void Refresh()
    {
        // Before the page is built there are no rows or labels, so Refresh does nothing.
        if (body == null) return;
        SidebarSliderRow.RefreshAll(sliders);
        SidebarSegmentRow.RefreshAll(segments);
        RefreshText();
    }

    // live readouts
    void Update()
    {
        if (body == null || !IsOpen()) return;
        // Unscaled time keeps the readouts updating at 0.25 s intervals even when the game's time
        // scale is zero.
        if (Time.unscaledTime < nextSentence) return;
        nextSentence = Time.unscaledTime + 0.25f;
        RefreshText();
    }

    void RefreshText()
    {
        if (tool == null) return;
        // With 3 shapes and shape 2 selected at level 4 as a terrace in 3 steps, this reads "3
        // shapes - shape 2 selected (level 4, terrace in 3 steps).".
        int n = tool.ShapeCount();
        if (countLabel != null)
            countLabel.text = n == 0 ? "No shapes yet."
                : n + " shape" + (n == 1 ? "" : "s")
                      + (tool.Selected() != null
                            ? " - shape " + tool.Selected().id + " selected (level " + tool.Selected().level
                              + (tool.Selected().terrace ? ", terrace in " + tool.Selected().terraceSteps + " steps" : "") + ")."
                            : ".");
        if (sentence != null) sentence.text = GenerateSentence();
    }

    /// <summary>The level plan in full: e.g. "Standing 5 shapes at levels 0 to 20, 2.0 m a level, on flat ground.".</summary>
    public string GenerateSentence()
    {
        // Returns an empty string while the tool or generator is unbound, which blanks the footer
        // sentence.
        if (tool == null || generator == null) return "";
        if (!tool.HasTerrain()) return "No terrain yet - New Terrain on the top bar first.";
        int shapes = 0, terraces = 0;
        int lo = 20, hi = 0;
        for (int i = 0; i < tool.shapes.Count; i++)
        {
            StrataShape s = tool.shapes[i];
            // Null shapes and shapes with fewer than three dots are not counted and do not affect
            // the level range.
            if (s == null || s.Count < 3) continue;
            shapes++;
            if (s.terrace) terraces++;
            lo = Mathf.Min(lo, s.level);
            hi = Mathf.Max(hi, s.level);
        }
        // Only baseMode 1 counts as On Sculpt; any other value is described as flat ground.
        string on = generator.baseMode == 1 ? "on top of the sculpt" : "on flat ground";
        if (shapes == 0) return "Making the terrain " + (generator.baseMode == 1 ? "the captured base" : "flat") + " (no shapes).";
        // Levels 2, 5 and 5 give "at levels 2 to 5"; if all counted shapes share level 5 it reads
        // "at level 5".
        return "Standing " + shapes + " shape" + (shapes == 1 ? "" : "s") + " at level" + (lo == hi ? " " + lo : "s " + lo + " to " + hi)
               + (terraces > 0 ? " (" + terraces + " as terrace" + (terraces == 1 ? "" : "s") + ")" : "") + ", "
               + tool.StepText() + " a level, " + on + ".";
    }

    /// The step value as the sidebar reads it: real length on a terrain that already has one, percent of it otherwise.
    string StepFormat(float v)
    {
        if (tool != null && tool.size != null && tool.HasTerrain())
        {
            // v is a fraction that MetersPerLocalZ turns into metres, so 0.05 at 40 metres per
            // unit gives 2 m. A zero or negative result falls back to the percent text, here
            // "5.0%".
            float m = v * tool.size.MetersPerLocalZ();
            if (m > 0f) return UnitDisplay.FormatSpanMeters(m);
        }
        return (v * 100f).ToString("0.0") + "%";
    }

    /// The edge-softness value as the sidebar reads it: real length on a terrain that already has one, percent of it otherwise.
    string EdgeFormat(float v)
    {
        // Zero and negative values both read "Cliff". Positive values scale by LongMeters, unlike
        // step height.
        if (v <= 0f) return "Cliff";
        if (tool != null && tool.size != null && tool.HasTerrain()) return UnitDisplay.FormatSpanMeters(v * tool.size.LongMeters());
        return (v * 100f).ToString("0.0") + "%";
    }

    // ----- build -----

    void EnsureBuilt()
    {
        // Repeat calls return at once after a successful build. If the UI is not ready, body stays
        // null and the next Toggle tries again.
        if (body != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // A null page leaves body null, so Refresh and Update stay inert and a later Toggle
        // retries.
        body = ToolOptionsSidebarPage.Build(uiDocument.rootVisualElement, "strata-options-sidebar", "strata-options-column");
        if (body == null) return;

        body.Add(SidebarSliderRow.Heading("DRAWING"));
        body.Add(Note("Click on the terrain to drop dots; press and drag to pull a curve out of a dot. Click the first dot to close the loop, the last dot or Enter to finish. Clicks land on the FLAT plate (the origin), not on the hills, so use Top View to line outlines up with the steps."));
        body.Add(Note("Double click a dot: hard corner (square) or soft (round). Click a dot to move it or bend its handles; H = automatic curve. Click the selected outline to add a dot. Delete removes the dot, or the shape when no dot is selected (Esc)."));
        body.Add(Note("A shape drawn inside another starts one level above it. Shapes inside shapes stand on them: the innermost shape around a point decides its level, so a level 0 shape cuts a pit."));
        body.Add(Note("TERRACE (top bar): the selected shape becomes Steps concentric rings, each an even share of the way in from its outline, climbing from the ground around it to its Level in the middle. The tag reads L8 T4 = up to level 8 in 4 steps. Edge Soft rounds the ring walls too."));
        body.Add(MakeButton("Top View", "Look straight down on the terrain", () => { if (tool != null) tool.TopView(); }));

        body.Add(SidebarSliderRow.Rule());
        body.Add(SidebarSliderRow.Heading("LEVELS"));
        // Without a generator the LEVELS section has only its heading and no controls, and the
        // slider and segment lists stay empty.
        if (generator != null)
        {
            // This setter calls RefreshText because the plan sentence shows the step height
            // through StepText. Edge Soft does not, because the sentence never mentions it.
            sliders.Add(SidebarSliderRow.Build(body, "Step Height", generator.stepHeightMin, generator.stepHeightMax,
                () => generator.stepHeight,
                v => { generator.stepHeight = v; generator.SaveOptions(); RefreshText(); },
                StepFormat,
                "How much higher each level stands than the one below (at the live Height knob). Generate again to see it."));
            sliders.Add(SidebarSliderRow.Build(body, "Edge Soft", 0f, generator.edgeSoftMax,
                () => generator.edgeSoft,
                v => { generator.edgeSoft = v; generator.SaveOptions(); },
                EdgeFormat,
                "How wide the walls between levels are. Cliff = sheer steps (stair-stepped at the grid size); a little = clean cliffs; more = slopes and rolling terraces."));

            var baseModes = new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "flat", label = "Flat", tooltip = "The levels ARE the ground: level 0 is flat." },
                new SegmentedControl.Option { value = "sculpt", label = "On Sculpt", tooltip = "The levels are added on top of the ground as it was captured (the first Generate on this terrain, or Recapture Base)." },
            };
            // The control works in the strings "flat" and "sculpt", mapped to baseMode 0 and 1 in
            // both directions.
            segments.Add(SidebarSegmentRow.Build(body, theme, "Base", baseModes,
                () => generator.baseMode == 1 ? "sculpt" : "flat",
                v => { generator.baseMode = v == "sculpt" ? 1 : 0; generator.SaveOptions(); RefreshText(); },
                "On Sculpt keeps your hills and noise under the strata. Generating again never stacks: the levels always go on the captured base."));
            body.Add(MakeButton("Recapture Base", "On Sculpt: take the ground as it is right now as the base the levels sit on", () => { if (tool != null) tool.RecaptureBase(); }));
        }

        body.Add(SidebarSliderRow.Rule());
        body.Add(SidebarSliderRow.Heading("SHAPES"));
        // Empty at build time; RefreshText fills it in.
        countLabel = Note("");
        body.Add(countLabel);
        // RefreshText runs straight after the tool call, so the count label shows the new total
        // without waiting for the next throttled update.
        body.Add(MakeButton("Delete Shape", "Remove the selected shape (undo brings it back)", () => { if (tool != null) tool.DeleteSelected(); RefreshText(); }));
        body.Add(MakeButton("Clear All Shapes", "Remove every shape (undo brings them back). The terrain stays until Generate", () => { if (tool != null) tool.ClearAll(); RefreshText(); }));
        body.Add(Note("Shapes are kept while the app is open; they are not saved with the project yet."));

        body.Add(SidebarSliderRow.Rule());
        body.Add(SidebarSliderRow.Heading("GENERATE"));
        // Footer row: the sentence grows and shrinks to fill the width, while the Generate button
        // keeps its size.
        VisualElement footer = new VisualElement();
        footer.style.flexDirection = FlexDirection.Row;
        footer.style.alignItems = Align.Center;
        footer.style.marginTop = 6;
        footer.style.paddingLeft = 6; footer.style.paddingRight = 6; footer.style.paddingTop = 6; footer.style.paddingBottom = 6;
        footer.style.backgroundColor = new Color(1f, 1f, 1f, 0.04f);
        footer.style.borderTopWidth = 1;
        footer.style.borderTopColor = new Color(1f, 1f, 1f, 0.10f);

        sentence = Note("");
        sentence.style.flexGrow = 1; sentence.style.flexShrink = 1;
        sentence.style.marginTop = 0; sentence.style.marginRight = 6;
        footer.Add(sentence);

        // The green class styles the button; RefreshText then reports the result at once.
        Button go = MakeButton("Generate", "Put every shape on the terrain. One undo step", () => { if (tool != null) tool.Generate(); RefreshText(); });
        go.AddToClassList("btn-green");
        go.style.marginTop = 0;
        go.style.flexShrink = 0;
        footer.Add(go);
        body.Add(footer);

        // Loads current generator values into the freshly built rows and fills both readouts.
        Refresh();
    }

    // ----- small builders (same vocabulary as TerrainOptionsPanel) -----

    static Label Note(string text)
    {
        Label l = new Label(text);
        l.AddToClassList("tint-note");
        // Normal white space lets long notes wrap within the sidebar column.
        l.style.whiteSpace = WhiteSpace.Normal;
        l.style.marginTop = 4;
        return l;
    }

    Button MakeButton(string text, string tooltip, System.Action onClick)
    {
        Button b = new Button();
        b.text = text;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        b.style.height = 28;
        b.style.marginTop = 6;
        // Each button runs its lambda on click, and every lambda checks tool for null first.
        b.clicked += onClick;
        return b;
    }

    /// <summary>
    /// Filled while the page is built and re-read as a group by Refresh.
    /// </summary>
    readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();
    readonly List<SidebarSegmentRow.Handle> segments = new List<SidebarSegmentRow.Handle>();
}
