/*
 * Builds a sidebar of sliders and checkboxes inside an existing UI Toolkit element and binds each
 * control to a field on the sanding tool or on its detail maps. Initialize stores the document and
 * tool and then calls Build, which runs to completion at most once and records a Row for each
 * control. Each Row holds a getter and, for sliders, a formatter. When the user changes a control,
 * its setter writes the field (most of them also persist it through UserPreferences), Refresh
 * re-reads every row from the tool, and the tool is told to SyncBarFromFields. The syncing flag
 * makes the change callbacks ignore the writes that Refresh itself makes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class SandingOptionsPanel : MonoBehaviour
{
    /// <summary>
    /// Every row reads and writes this controller, and Build creates nothing while it is null.
    /// </summary>
    public SandingToolController sandTool;
    /// <summary>
    /// This theme is handed to CheckboxToggle for every checkbox. If it is unset when the first
    /// toggle is built, AddToggle looks one up in the scene, inactive objects included.
    /// </summary>
    public UIThemeController mpCheckboxTheme;

    private UIDocument uiDocument;
    private VisualElement sidebar;
    /// <summary>
    /// This flag becomes true only after every control exists. Any early return in Build leaves it
    /// false, so a later Initialize can try again. Refresh does nothing until it is set.
    /// </summary>
    private bool built;
    /// <summary>
    /// Stays true while Refresh pushes tool values into the controls. Both kinds of change callback
    /// return at once while it is set, so that syncing does not call the setters again.
    /// </summary>
    private bool syncing;

    /// <summary>
    /// A slider row fills slider, value, get and format, and a checkbox row fills toggle and
    /// getBool. Refresh tells the two apart by whether toggle and getBool are set.
    /// </summary>
    private class Row
    {
        public Slider slider;
        public Label value;
        public Func<float> get;
        public Func<float, string> format;
        public Toggle toggle;
        public Func<bool> getBool;
    }

    /// <summary>
    /// Rows are kept in creation order and are never removed. That is consistent with Build adding
    /// them only once.
    /// </summary>
    private readonly List<Row> rows = new List<Row>();

    /// <summary>
    /// Setting optionsPanel gives the tool a reference back to this panel. If Build bailed out on
    /// an earlier call, a repeat call can still complete it.
    /// </summary>
    public void Initialize(UIDocument doc, SandingToolController tool)
    {
        uiDocument = doc;
        sandTool = tool;
        if (sandTool != null)
        {
            sandTool.optionsPanel = this;
        }
        Build();
    }

    void Build()
    {
        if (built)
        {
            return;
        }
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }
        if (sandTool == null)
        {
            return;
        }

        // Q returns the first descendant with this name. The panel fills an element the document
        // already contains, and if that element is absent nothing is built.
        sidebar = uiDocument.rootVisualElement.Q("sanding-options-sidebar");
        if (sidebar == null)
        {
            return;
        }

        VisualElement header = new VisualElement();
        header.AddToClassList("panel-header");
        sidebar.Add(header);

        VisualElement column = new VisualElement();
        column.name = "sanding-options-column";
        // flexGrow 1 together with minHeight 0 lets the column shrink below its content's height.
        // The ScrollView inside it then scrolls the overflow instead of the sidebar growing.
        column.style.flexGrow = 1;
        column.style.minHeight = 0;
        column.style.flexDirection = FlexDirection.Column;
        column.style.paddingLeft = 16;
        column.style.paddingRight = 12;
        column.style.overflow = Overflow.Hidden;

        ScrollView scroll = new ScrollView();
        scroll.AddToClassList("sidebar-body");
        scroll.style.flexGrow = 1;
        // Only vertical scrolling is used, and the horizontal scroller is hidden so long notes
        // wrap instead.
        scroll.mode = ScrollViewMode.Vertical;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.contentContainer.style.paddingTop = 12;
        scroll.contentContainer.style.paddingBottom = 24;

        column.Add(scroll);
        sidebar.Add(column);

        scroll.Add(Heading("MODE"));
        // The MODE toggles only assign the tool field; unlike the rows below, their setters make
        // no UserPreferences call.
        AddToggle(scroll, "Invert",
            () => sandTool.invert,
            v => sandTool.invert = v,
            "Sands everything EXCEPT the edges - masking tape over the crests. Same calculation, flipped over, so every setting below keeps its meaning: Edge Angle still says what an edge is, it is now the part being spared, and Flats becomes the rate ON the edges. Turn Flats to 0 to protect them completely.");
        AddToggle(scroll, "Erase",
            () => sandTool.eraseAlbedo,
            v => sandTool.eraseAlbedo = v,
            "Takes the color away instead of laying it down, in exactly the places and at exactly the rate it would have painted - so the layers underneath show through along the wear. The PBR channels still WRITE, which is how you get a bare edge with its own roughness; switch a channel's chip off to leave that one alone.");
        scroll.Add(Heading("SAND"));
        scroll.Add(Note("Every setting here stands on its own - moving one never moves another. The one exception is named for it: Corners is a MULTIPLIER on Edges, and it only applies where edges converge."));
        // The low and high arguments bound only what the user can drag. The getter can return
        // anything the tool holds, and Refresh clamps it for the slider but formats the raw value
        // for the label.
        AddRow(scroll, "Edges", 0f, 1f,
            () => sandTool.edgeRate,
            v => { sandTool.edgeRate = v; UserPreferences.SaveSandEdgeRate(v); },
            v => v.ToString("0.00"),
            "How fast an EDGE sands, as a fraction of the brush Speed below. 1.00 is full speed on an edge. Flats have their own rate and are not affected by this. How FAR the wear can go is the brush Opacity slider.");
        AddRow(scroll, "Flats", 0f, 0.6f,
            () => sandTool.flatRate,
            v => { sandTool.flatRate = v; UserPreferences.SaveSandFlats(v); },
            v => v.ToString("0.00"),
            "How fast a flat surface - or the inside of a hollow - sands, in the same units as Edges. At 0.10 against Edges 1.00 a flat takes about ten times as long: harder work, never impossible. 0 makes edges and corners the only thing the brush can mark.");
        // The formatter prefixes an x, so 2 is shown as "x2.00".
        AddRow(scroll, "Corners", 1f, 4f,
            () => sandTool.corner,
            v => { sandTool.corner = v; UserPreferences.SaveSandCornerMultiplier(v); },
            v => "x" + v.ToString("0.00"),
            "A MULTIPLIER on Edges, applied where edges converge. At 1.00 a corner sands exactly like the plain edge running into it, which reads as tape. At 2.00 a corner goes twice as fast, so the wear pools into junctions - the way a knocked-about corner rounds off first. A plain edge is untouched by this at any setting.");
        AddRow(scroll, "Scuff", 0f, 1f,
            () => sandTool.scratch,
            v => { sandTool.scratch = v; UserPreferences.SaveSandScratch(v); },
            v => v.ToString("0.00"),
            "Noise breakup. 0 is an even wear band, 1 is broken scratches.");
        AddRow(scroll, "Scuff Density", 0f, 1f,
            () => sandTool.grainScale,
            v => { sandTool.grainScale = v; UserPreferences.SaveSandGrain(v); },
            v => v.ToString("0.00"),
            "How the scuffing is divided up. Left is a great many tiny marks, right is a few massive ones.");
        scroll.Add(Rule());
        scroll.Add(Heading("BRUSH"));
        AddRow(scroll, "Speed", 0.005f, 0.4f,
            () => sandTool.flow,
            v => { sandTool.flow = v; UserPreferences.SaveSandSpeed(v); },
            v => v.ToString("0.000"),
            "How much one dab takes off. This is a SPEED, not a limit - the wear keeps building the longer you work, so a low value is slower and more controllable, never weaker. The limit is the brush Opacity slider: at 50% the wear stops halfway however long you stay.");
        AddRow(scroll, "Focus", 0.25f, 6f,
            () => sandTool.proximity,
            v => { sandTool.proximity = v; UserPreferences.SaveSandFocus(v); },
            v => v.ToString("0.0"),
            "How much harder the middle of the brush bites than the rim. The inner ring on the cursor is drawn where the bite is half its center value, so this moves that ring.");
        scroll.Add(Rule());
        scroll.Add(Heading("DETAIL"));
        scroll.Add(Note("The first three decide what COUNTS as an edge, before any of the rates above apply. Blobbiness then grows whatever passed. They are set by hand and stay put."));
        // The label rounds to whole degrees, but the stored value keeps whatever fraction the
        // slider produced.
        AddRow(scroll, "Edge Angle", 0f, 89f,
            () => sandTool.edgeDegrees,
            v => { sandTool.edgeDegrees = v; UserPreferences.SaveSandEdgeAngle(v); },
            v => Mathf.RoundToInt(v) + " deg",
            "How sharply a surface has to bend outward before it counts as an edge, in degrees - 0 is dead flat, 90 is a square box corner. It means the same thing on every model.");
        AddRow(scroll, "Angle Range", 1f, 60f,
            () => sandTool.edgeSoftDegrees,
            v => { sandTool.edgeSoftDegrees = v; UserPreferences.SaveSandAngleRange(v); },
            v => Mathf.RoundToInt(v) + " deg",
            "How many further degrees of bend it takes to go from barely worn to fully worn. Small draws a hard line between chamfers and corners; large is a gradual preference for sharper geometry.");
        AddRow(scroll, "Thickness", 0f, 1f,
            () => sandTool.thickness,
            v => { sandTool.thickness = v; UserPreferences.SaveSandThickness(v); },
            v => v.ToString("0.00"),
            "How wide the wear band is. Left is thin - the crest only (right for hard-faceted parts); right is thick - the band spread out from the edge (right for chamfered and bevelled parts). Both read the same angles, so this does not change what Edge Angle means.");
        // The setter snaps to half pixels and turns anything under 0.5 into 0, which reads "Off".
        // For example, 2.3 becomes Round(4.6)/2 = 2.5, and 0.4 becomes 0. Because Refresh then
        // resets the slider to the stored value, the handle jumps to the snapped position.
        AddRow(scroll, "Fine Line", 0f, 8f,
            () => sandTool.fineLinePx,
            v => { v = v < 0.5f ? 0f : Mathf.Round(v * 2f) / 2f; sandTool.fineLinePx = v; UserPreferences.SaveSandFineLine(v); },
            v => v < 0.5f ? "Off" : v.ToString("0.#") + " px",
            "A hairline instead of a band. Off uses Thickness, which cannot get thinner than about 30-50 pixels on a big layer. Turn this up to draw the wear as a line exactly this many layer pixels wide right on the edge. Flats is ignored while it is on, so only the line wears. On a hard edge with a UV seam each face gets half.");
        // Rounds to whole texture pixels, and 0 is labelled "All".
        AddRow(scroll, "Line Feature Size", 0f, 256f,
            () => sandTool.lineFeatureSize,
            v => { v = Mathf.Round(v); sandTool.lineFeatureSize = v; UserPreferences.SaveSandLineFeature(v); },
            v => v < 0.5f ? "All" : Mathf.RoundToInt(v) + " px",
            "With Fine Line on. Smooths the surface before the lines are found, so cracks and bumps narrower than this melt away and only the edges of bigger shapes keep a line. Measured in TEXTURE pixels of the layer, so it does not care how big the whole model is or how many polygons it has - same UVs, same lines. Above All, sharp-cornered models use it too. The first dab after a change takes a moment.");
        // Snaps to multiples of 8. Mathf.Round sends .5 to the even integer, so 100 becomes
        // Round(12.5) = 12, which gives 96, while 104 stays 104. Anything under 4 becomes 0, which
        // is labelled "All".
        AddRow(scroll, "Line Min Length", 0f, 2048f,
            () => sandTool.lineMinLength,
            v => { v = Mathf.Round(v / 8f) * 8f; sandTool.lineMinLength = v; UserPreferences.SaveSandLineMinLength(v); },
            v => v < 0.5f ? "All" : Mathf.RoundToInt(v) + " px",
            "With Fine Line on. Drops any line shorter than this, measured along the line in TEXTURE pixels of the layer, so short squiggles go and long edges stay. Left keeps everything.");
        AddRow(scroll, "Blobbiness", 0f, 1f,
            () => sandTool.blobbiness,
            v => { sandTool.blobbiness = v; UserPreferences.SaveSandBlobbiness(v); },
            v => v.ToString("0.00"),
            "Adds a wide, speckled wear halo along every edge, densest at the edge and thinning out across the face, pooling out around the corners. 0 is the band exactly as Thickness left it; right, the halo reaches a good fraction of a face and its dots sand at full edge speed. Keep working and the dots fill to solid. With Fine Line on, the halo grows out of the lines only, so low values give tiny specks hugging each line.");
        AddRow(scroll, "Blob at Corners", 0f, 1f,
            () => sandTool.blobCornerBias,
            v => { sandTool.blobCornerBias = v; UserPreferences.SaveSandBlobCorner(v); },
            v => v.ToString("0.00"),
            "Where the halo goes. Left, every edge gets the full wide band. Right, a straight edge keeps a modest band and the halo pools out only around the corners, where edges converge.");
        AddRow(scroll, "Chipping", 0f, 1f,
            () => sandTool.chipping,
            v => { sandTool.chipping = v; UserPreferences.SaveSandChipping(v); },
            v => v.ToString("0.00"),
            "Lets the wear keep eating inward instead of stopping at a fixed width. Wherever paint is already worn, the paint next to it flakes off too - fast through weak spots, slowly through tough ones - so edges break up into irregular chips that grow the longer you work. 0 is off.");
        AddRow(scroll, "Chip Size", 0f, 1f,
            () => sandTool.chipSize,
            v => { sandTool.chipSize = v; UserPreferences.SaveSandChipSize(v); },
            v => v.ToString("0.00"),
            "Left, many small chips. Right, a few big bites.");
        AddRow(scroll, "Chip Streaks", 0f, 1f,
            () => sandTool.chipStreak,
            v => { sandTool.chipStreak = v; UserPreferences.SaveSandChipStreak(v); },
            v => v.ToString("0.00"),
            "Stretches the chips up and down, so they run down vertical faces as streaks, like weathered paint. 0 is round chips.");

        scroll.Add(Rule());
        // EnsureDetailMaps has to run before detailMaps is read. The MAPS lambdas capture this one
        // reference, so they keep reading and writing this same object even if the tool later
        // assigns another.
        sandTool.EnsureDetailMaps();
        SandingDetailMaps maps = sandTool.detailMaps;
        scroll.Add(Heading("MAPS"));
        scroll.Add(Note("Sand the raised detail in the part's own maps as well as the mesh edges. Edge Angle and every setting above apply to it the same way. A part with no such map is unaffected."));
        AddToggle(scroll, "Use Normal Map",
            () => maps.useNormalMap,
            v => { maps.useNormalMap = v; UserPreferences.SaveSandUseNormalMap(v); },
            "Ridges, rivets and bevels in the Normal channel count as edges. Read once at the start of each stroke, so the flat normal the sanding lays down does not erase the pattern mid-stroke.");
        AddToggle(scroll, "Use Height Map",
            () => maps.useHeightMap,
            v => { maps.useHeightMap = v; UserPreferences.SaveSandUseHeightMap(v); },
            "Peaks and ridges in the Height channel count as edges - whatever sticks up above its surroundings wears first.");
        AddRow(scroll, "Map Strength", 0f, 4f,
            () => maps.mapStrength,
            v => { maps.mapStrength = v; UserPreferences.SaveSandMapStrength(v); },
            v => v.ToString("0.00"),
            "How much relief the maps are read as having. Raise it if the map detail barely registers against Edge Angle; lower it if the whole map lights up.");
        // Built must be set before Refresh is called, because Refresh returns early otherwise.
        // Sliders are created at their low value with empty labels, so this first Refresh is what
        // shows the tool's actual settings.
        built = true;
        Refresh();
    }

    /// <summary>
    /// Pushes the tool's current values into every control without running any setter. Change
    /// callbacks call it after each user edit, so setter adjustments such as the Fine Line snapping
    /// show up at once.
    /// </summary>
    public void Refresh()
    {
        if (!built || sandTool == null)
        {
            return;
        }
        syncing = true;
        for (int i = 0; i < rows.Count; i++)
        {
            Row row = rows[i];
            if (row == null)
            {
                continue;
            }
            if (row.toggle != null && row.getBool != null)
            {
                // Checkbox rows are set through CheckboxToggle with the theme, then skip the float
                // handling below.
                CheckboxToggle.Set(row.toggle, row.getBool(), mpCheckboxTheme);
                continue;
            }
            if (row.get == null)
            {
                continue;
            }
            float v = row.get();
            if (row.slider != null)
            {
                // SetValueWithoutNotify moves the slider without raising its change event. The
                // clamp keeps it inside its range: a Corners value of 5 puts the handle at the
                // right end (4) while the label still reads "x5.00".
                row.slider.SetValueWithoutNotify(Mathf.Clamp(v, row.slider.lowValue, row.slider.highValue));
            }
            if (row.value != null && row.format != null)
            {
                row.value.text = row.format(v);
            }
        }
        syncing = false;
    }

    /// <summary>
    /// Creates a labelled checkbox with an optional note, styled like a slider row and seeded from
    /// get. It registers the checkbox as a Row so Refresh can keep it in step with the tool.
    /// </summary>
    void AddToggle(VisualElement parent, string label, Func<bool> get, Action<bool> set, string explanation)
    {
        VisualElement container = new VisualElement();
        container.AddToClassList("slider-row");

        Toggle toggle = new Toggle(label);
        toggle.value = get();
        container.Add(toggle);

        // The scene search runs only while no theme is assigned, so it happens at most once if a
        // theme is found.
        if (mpCheckboxTheme == null)
        {
            mpCheckboxTheme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        }
        CheckboxToggle.Attach(toggle, mpCheckboxTheme);

        if (!string.IsNullOrEmpty(explanation))
        {
            Label info = new Label(explanation);
            info.AddToClassList("tint-note");
            container.Add(info);
        }

        Row row = new Row();
        row.toggle = toggle;
        row.getBool = get;
        rows.Add(row);

        // Order matters here. The setter writes the field first, Refresh then re-reads every row,
        // and only then is the tool asked to update its bar from the new field values.
        toggle.RegisterValueChangedCallback(evt =>
        {
            if (syncing)
            {
                return;
            }
            set(evt.newValue);
            Refresh();
            if (sandTool != null)
            {
                sandTool.SyncBarFromFields();
            }
        });
        parent.Add(container);
    }

    /// <summary>
    /// Lays out a header holding the name and value labels, then the slider, then the optional
    /// note. The slider's starting value is not set here; the Refresh at the end of Build sets it.
    /// </summary>
    void AddRow(VisualElement parent, string label, float low, float high, Func<float> get, Action<float> set, Func<float, string> format, string explanation)
    {
        VisualElement container = new VisualElement();
        container.AddToClassList("slider-row");

        VisualElement head = new VisualElement();
        head.AddToClassList("slider-head");

        Label name = new Label(label);
        name.AddToClassList("slider-label");

        Label value = new Label();
        value.AddToClassList("slider-value");

        head.Add(name);
        head.Add(value);
        container.Add(head);

        Slider slider = new Slider(low, high, SliderDirection.Horizontal);
        container.Add(slider);

        if (!string.IsNullOrEmpty(explanation))
        {
            Label info = new Label(explanation);
            info.AddToClassList("tint-note");
            container.Add(info);
        }

        Row row = new Row();
        row.slider = slider;
        row.value = value;
        row.get = get;
        row.format = format;
        rows.Add(row);

        // Follows the same order as the checkbox callback: setter, full Refresh, then
        // SyncBarFromFields. A setter that changes the value, such as the Fine Line snap, is
        // reflected in both the slider and its label.
        slider.RegisterValueChangedCallback(evt =>
        {
            if (syncing)
            {
                return;
            }
            set(evt.newValue);
            Refresh();
            if (sandTool != null)
            {
                sandTool.SyncBarFromFields();
            }
        });
        parent.Add(container);
    }

    /// <summary>
    /// Section headings come from SidebarSliderRow.Heading, so they match that sidebar's styling.
    /// </summary>
    static Label Heading(string text)
    {
        return SidebarSliderRow.Heading(text);
    }

    /// <summary>
    /// Uses the same tint-note class as the per-control explanations, but with small fixed margins
    /// that fit it between a heading and its rows.
    /// </summary>
    static Label Note(string text)
    {
        Label label = new Label(text);
        label.AddToClassList("tint-note");
        label.style.marginTop = 2;
        label.style.marginBottom = 6;
        return label;
    }

    /// <summary>
    /// A one-pixel divider in white at 8% alpha, with more space above it than below.
    /// </summary>
    static VisualElement Rule()
    {
        return new VisualElement
        {
            style =
            {
                height = 1,
                marginTop = 14,
                marginBottom = 4,
                backgroundColor = new Color(1f, 1f, 1f, 0.08f)
            }
        };
    }

}
