/*
 * Builds the Droplets options sidebar once, on demand, as a column of slider and segmented rows.
 * Each row gets a getter closure that reads the droplet tool's current settings, and a setter
 * closure that writes them back. Most setters go through Set into tool.Apply. Overlay opacity,
 * preset, color copy, fill, display and clear call their own tool or overlay methods instead.
 * Every row handle is kept in one of two lists, so Refresh can push the current values back into
 * all controls and update the drop-count line. Toggle builds the page, switches the mode tab, then
 * refreshes; Close only asks the mode controller to close the page.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The Droplets options sidebar. Drops are sprayed like paint, but with a different
// brush: the whole look lives here - how big, how many, the streaks that make it
// rain, where the spray goes. The drop settings are written through DropletTool.Apply.
public class DropletOptionsPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public DropletTool tool;
    public ModeController modeController;

    /// <summary>
    /// Looks up the mode controller lazily, including inactive objects. The result is cached only
    /// once found, so a null result is searched for again on the next call.
    /// </summary>
    ModeController MC()
    {
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    /// <summary>
    /// Stays null until EnsureBuilt succeeds, so it also marks whether the page has been built.
    /// </summary>
    VisualElement body;
    /// <summary>
    /// Row handles are kept here so Refresh can re-sync every control after a preset, a fill or an
    /// outside change.
    /// </summary>
    readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();
    readonly List<SidebarSegmentRow.Handle> segments = new List<SidebarSegmentRow.Handle>();
    /// <summary>
    /// Created near the end of EnsureBuilt; Refresh leaves it alone while it is still null.
    /// </summary>
    Label countLabel;

    public bool IsOpen() { return ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.DropletOptions); }

    public void Toggle()
    {
        // The page must exist before the tab switch shows it, so building comes first.
        EnsureBuilt();
        ModeController mc = MC();
        if (mc != null) mc.OnTabClicked(ModeController.UIMode.DropletOptions);
        // Refreshing after the switch makes the controls show the tool's settings as they are now,
        // not as they were when the rows were built.
        Refresh();
    }

    public void Close()
    {
        ModeController mc = MC();
        if (mc != null) mc.CloseDropletOptions();
    }

    public void Refresh()
    {
        SidebarSliderRow.RefreshAll(sliders);
        SidebarSegmentRow.RefreshAll(segments);
        // Before the page is built, the lists are empty and the label is null, so an early Refresh
        // does nothing visible.
        if (countLabel != null && tool != null && tool.store != null)
        {
            int n = tool.store.Count;
            // For example, 12 drops produce "12 drops, " followed by the store's triangle count;
            // an empty store shows the "No drops yet." text instead.
            countLabel.text = n == 0 ? "No drops yet."
                : n + " drops, " + tool.store.TriangleCount() + " triangles.";
        }
    }

    void EnsureBuilt()
    {
        // The page is built only once; later calls return here.
        if (body != null) return;
        // If the UI document is not ready, nothing is built, body stays null, and the next Toggle
        // tries again.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        body = ToolOptionsSidebarPage.Build(uiDocument.rootVisualElement, "droplets-options-sidebar", "droplets-options-column");
        // A null page from Build likewise leaves body null, so nothing is added and a later call
        // retries.
        if (body == null) return;

        body.Add(SidebarSliderRow.Heading("LOOK"));
        Note("These set the NEXT drops you spray. Each drop is a few tiny two-sided quads - real geometry that exports with the model.");
        // The slider works in percent while the overlay stores a fraction. For example, 40 on the
        // slider sets 0.4, and an opacity of 0.4 reads back as 40. With no tool or overlay, it
        // shows 100.
        sliders.Add(SidebarSliderRow.Build(body, "Overlay", 5f, 100f,
            () => tool != null && tool.overlay != null ? tool.overlay.GetOverlayOpacity() * 100f : 100f,
            (v) => { if (tool != null && tool.overlay != null) tool.overlay.SetOverlayOpacity(v / 100f); },
            (v) => Mathf.RoundToInt(v) + "%",
            "How strongly the brush sphere draws over the model (display only). Shared with Track, Vine, Spider Web and Cable & Pipe."));

        // A preset picks the whole look. Size, Flow and placement are left alone:
        // how big and how fast you paint is yours, whatever the preset.
        {
            var p = new List<SegmentedControl.Option>();
            p.Add(new SegmentedControl.Option { value = "snow", label = "Snow", tooltip = "White star flakes, round, a little sparkle." });
            p.Add(new SegmentedControl.Option { value = "rain", label = "Rain", tooltip = "Thin streaks falling straight down, pale blue-gray." });
            p.Add(new SegmentedControl.Option { value = "molten", label = "Molten", tooltip = "Short glowing orange streaks. Glow needs bloom on to shine." });
            p.Add(new SegmentedControl.Option { value = "dust", label = "Dust", tooltip = "Very fine brown-gray specks." });
            // The getter shows the tool's last applied preset name. After ApplyPreset, Refresh
            // re-reads every row so the sliders move to the preset's values.
            segments.Add(SidebarSegmentRow.Build(body, theme, "Preset", p,
                () => Cur() != null ? Cur().lastPreset : "",
                (v) => { if (tool != null) tool.ApplyPreset(v); Refresh(); },
                "Sets the drop's shape, size, streak, color and glow in one go. Size, Flow and placement stay as they are."));
        }

        // The drop's own shape. Three crossed quads read from every angle.
        {
            var shapeOpts = new List<SegmentedControl.Option>();
            shapeOpts.Add(new SegmentedControl.Option { value = "0", label = "Quad", tooltip = "One flat quad (2 triangles). Lightest, but it can vanish edge-on." });
            shapeOpts.Add(new SegmentedControl.Option { value = "1", label = "Cross", tooltip = "Two quads crossed along the drop (4 triangles). Best for streaks." });
            shapeOpts.Add(new SegmentedControl.Option { value = "2", label = "Star", tooltip = "Three quads at right angles (6 triangles). Seen from every side." });
            // The shape is stored as an int, while the option values are digit strings. The getter
            // uses ToString and the setter uses ParseInt, so "1" stores 1. Without a tool, the row
            // shows "2".
            segments.Add(SidebarSegmentRow.Build(body, theme, "Shape", shapeOpts,
                () => Cur() != null ? Cur().shape.ToString() : "2",
                (v) => Set(s => s.shape = ParseInt(v)),
                "The geometry of one drop. Star reads from any angle; Quad is the lightest export."));
        }

        // The setting is a fraction from 0 to 1, shown as a percent: 35 on the slider stores 0.35.
        sliders.Add(SidebarSliderRow.Build(body, "Size Vary", 0f, 100f,
            () => Cur() != null ? Cur().sizeVary * 100f : 35f, (v) => Set(s => s.sizeVary = v / 100f),
            (v) => Mathf.RoundToInt(v) + "%",
            "How much drops differ from Drop on the bar. 0 = all the same size."));

        {
            var colOpts = new List<SegmentedControl.Option>();
            colOpts.Add(new SegmentedControl.Option { value = "brush", label = "Brush", tooltip = "Each drop takes the paint brush color at the moment it lands, so you can change color mid-spray." });
            colOpts.Add(new SegmentedControl.Option { value = "own", label = "Own", tooltip = "The drops' own color, picked below." });
            // Any value other than "brush" stores useBrushColor as false.
            segments.Add(SidebarSegmentRow.Build(body, theme, "Color", colOpts,
                () => Cur() != null && !Cur().useBrushColor ? "own" : "brush",
                (v) => Set(s => s.useBrushColor = (v == "brush")),
                "Brush: the current paint color. Own: one of the colors below (Use Brush Color copies the paint color into Own)."));

            // Splits the swatches into rows of three. Row 0 takes indices 0 to 2 and row 1 takes
            // indices 3 to 5. The length check stops a row early if there are fewer names.
            for (int row = 0; row < 2; row++)
            {
                var swatches = new List<SegmentedControl.Option>();
                for (int i = row * 3; i < ColorNames.Length && i < row * 3 + 3; i++)
                    swatches.Add(new SegmentedControl.Option { value = ColorNames[i], label = ColorNames[i], tooltip = "Own color: " + ColorNames[i] + "." });
                // The getter returns a swatch name only in Own mode and only when the stored color
                // matches a swatch; otherwise it returns an empty string. Only the first row
                // carries the "Own" label.
                segments.Add(SidebarSegmentRow.Build(body, theme, row == 0 ? "Own" : "", swatches,
                    () => Cur() != null && !Cur().useBrushColor ? ColorName(Cur().color) : "",
                    (v) => {
                        // Swatch values are the names themselves, so the index into ColorNames is
                        // also the index into Colors. A name that is not found is ignored.
                        int k = System.Array.IndexOf(ColorNames, v);
                        if (k < 0) return;
                        Color c = Colors[k];
                        // Setting the color and clearing useBrushColor in one Apply is what makes
                        // picking a swatch switch the Color row to Own.
                        Set(s => { s.color = c; s.useBrushColor = false; });
                    },
                    row == 1 ? "Picking one switches Color to Own." : null));
            }
            Button copyBtn = new Button { text = "Use Brush Color" };
            copyBtn.tooltip = "Copy the current paint brush color into the drops' Own color.";
            copyBtn.AddToClassList("tbtn");
            copyBtn.style.height = 28;
            copyBtn.style.marginTop = 6;
            // Refresh follows the copy so the Color and Own rows show the new state.
            copyBtn.clicked += () => { if (tool != null) tool.UseBrushColorNow(); Refresh(); };
            body.Add(copyBtn);
            AccentHoverButton.AttachAll(theme, new[] { copyBtn });
        }

        // The range is 0 to 60 percent, stored as 0 to 0.6. For example, 12 stores 0.12.
        sliders.Add(SidebarSliderRow.Build(body, "Brightness", 0f, 60f,
            () => Cur() != null ? Cur().brightVary * 100f : 12f, (v) => Set(s => s.brightVary = v / 100f),
            (v) => Mathf.RoundToInt(v) + "%",
            "Each drop a little lighter or darker than the color, so a cloud of them sparkles instead of reading flat."));
        // Glow is stored as the raw slider value from 0 to 8 and shown with one decimal.
        sliders.Add(SidebarSliderRow.Build(body, "Glow", 0f, 8f,
            () => Cur() != null ? Cur().glow : 0f, (v) => Set(s => s.glow = v),
            (v) => v.ToString("0.0"),
            "Makes EVERY drop on the model shine in its own color - molten rain, sparks, fireflies. Display and screenshots only; the export carries the color, not the glow."));

        // ---------------------------------------------------------------- streaks
        Section("STREAKS");
        Note("Stretch the drops into streaks for rain and falling sparks. 0 = round dots.");
        // Values below 0.05 are labelled "off". Otherwise the value is shown as a multiple, such
        // as "12.5x".
        sliders.Add(SidebarSliderRow.Build(body, "Streak", 0f, 40f,
            () => Cur() != null ? Cur().streak : 0f, (v) => Set(s => s.streak = v),
            (v) => v < 0.05f ? "off" : v.ToString("0.0") + "x",
            "How long a drop is, in drop widths. 10 to 25 reads as rain."));
        // This is a fraction like Size Vary: 30 on the slider stores 0.3.
        sliders.Add(SidebarSliderRow.Build(body, "Streak Vary", 0f, 100f,
            () => Cur() != null ? Cur().streakVary * 100f : 30f, (v) => Set(s => s.streakVary = v / 100f),
            (v) => Mathf.RoundToInt(v) + "%",
            "How much the streaks differ in length."));
        {
            var dirOpts = new List<SegmentedControl.Option>();
            dirOpts.Add(new SegmentedControl.Option { value = "0", label = "Down", tooltip = "Straight down in the world, like rain." });
            dirOpts.Add(new SegmentedControl.Option { value = "1", label = "Stroke", tooltip = "Along the way the brush is moving - drag to paint wind-blown rain." });
            dirOpts.Add(new SegmentedControl.Option { value = "2", label = "Random", tooltip = "Every way at once, like sparks from a grinder." });
            // The direction is stored as an int parsed from the option value, as with Shape.
            // Without a tool, the row shows "0".
            segments.Add(SidebarSegmentRow.Build(body, theme, "Direction", dirOpts,
                () => Cur() != null ? Cur().streakDir.ToString() : "0",
                (v) => Set(s => s.streakDir = ParseInt(v)),
                "Which way the streaks point. Stroke falls back to Down while the brush is still."));
        }
        sliders.Add(SidebarSliderRow.Build(body, "Wobble", 0f, 45f,
            () => Cur() != null ? Cur().wobble : 4f, (v) => Set(s => s.wobble = v),
            (v) => Mathf.RoundToInt(v) + " deg",
            "How far a streak may lean off its direction. A few degrees keeps rain from looking ruled."));

        // ------------------------------------------------------------------ spray
        Section("SPRAY");
        {
            var placeOpts = new List<SegmentedControl.Option>();
            placeOpts.Add(new SegmentedControl.Option { value = "0", label = "Surface", tooltip = "The sphere sits on the model under the cursor. Off the model the mouse orbits as usual." });
            placeOpts.Add(new SegmentedControl.Option { value = "1", label = "Air", tooltip = "The sphere hangs in the air at the depth of what is under the cursor when you press, pushed in by Push, and keeps that depth for the stroke. Alt+drag orbits." });
            segments.Add(SidebarSegmentRow.Build(body, theme, "Place", placeOpts,
                () => Cur() != null ? Cur().place.ToString() : "0",
                (v) => Set(s => s.place = ParseInt(v)),
                "Surface: spray over the model. Air: spray anywhere, through glass, round a figure - the depth is caught when you press."));
        }
        // Lift and Push are stored raw, in radii, and shown with one decimal and an "r". Their
        // ranges allow negative values.
        sliders.Add(SidebarSliderRow.Build(body, "Lift", -1f, 4f,
            () => Cur() != null ? Cur().lift : 1f, (v) => Set(s => s.lift = v),
            (v) => v.ToString("0.0") + "r",
            "Surface: how far the sphere's center sits off the surface, in radii. 1 = the sphere just touches it; 0 = half of it is inside."));
        sliders.Add(SidebarSliderRow.Build(body, "Push", -4f, 8f,
            () => Cur() != null ? Cur().push : 1f, (v) => Set(s => s.push = v),
            (v) => v.ToString("0.0") + "r",
            "Air: how far past what is under the cursor the sphere's center goes, in radii. Raise it to spray deeper inside a glass."));
        // Stored as a fraction from 0 to 1. The overlay uses the same value to size its inner
        // ring.
        sliders.Add(SidebarSliderRow.Build(body, "Spread", 0f, 100f,
            () => Cur() != null ? Cur().spread * 100f : 25f, (v) => Set(s => s.spread = v / 100f),
            (v) => Mathf.RoundToInt(v) + "%",
            "0 = drops fill the sphere evenly. Higher packs them toward the center and thins them at the edge (the inner ring holds half)."));

        // ------------------------------------------------------------------ fill
        Section("FILL");
        // The slider is continuous, so the setter rounds to a whole count. For example, 2000.4
        // stores 2000.
        sliders.Add(SidebarSliderRow.Build(body, "Count", 100f, 50000f,
            () => Cur() != null ? Cur().fillCount : 2000f, (v) => Set(s => s.fillCount = Mathf.RoundToInt(v)),
            (v) => Mathf.RoundToInt(v).ToString(),
            "How many drops Fill Inside puts down."));
        {
            Button fillBtn = new Button { text = "Fill Inside" };
            fillBtn.tooltip = "Drop Count drops at random points inside the model's closed shapes - a snow globe, a bottle, a lantern - with the look above. One undo step.";
            fillBtn.AddToClassList("tbtn");
            fillBtn.style.height = 28;
            fillBtn.style.marginTop = 6;
            // The refresh after filling updates the count label with the new drop and triangle
            // totals.
            fillBtn.clicked += () => { if (tool != null) tool.FillInside(); Refresh(); };
            body.Add(fillBtn);
            AccentHoverButton.AttachAll(theme, new[] { fillBtn });
            Note("Inside = enclosed by the model's surface. A part inside another (a globe's base) counts as outside, so nothing lands in it.");
        }

        // ----------------------------------------------------------------- drops
        Section("DROPS");
        {
            var showOpts = new List<SegmentedControl.Option>();
            showOpts.Add(new SegmentedControl.Option { value = "show", label = "Show", tooltip = "Show the drops." });
            showOpts.Add(new SegmentedControl.Option { value = "hide", label = "Hide", tooltip = "Hide the drops. They are kept, but do not export." });
            // Any value other than "hide" turns display on.
            segments.Add(SidebarSegmentRow.Build(body, theme, "Display", showOpts,
                () => tool != null && !tool.showDrops ? "hide" : "show",
                (v) => { if (tool != null) tool.SetShow(v != "hide"); },
                "Hidden drops are kept with the project but do not export."));
        }
        countLabel = new Label("");
        countLabel.AddToClassList("tint-note");
        countLabel.style.whiteSpace = WhiteSpace.Normal;
        body.Add(countLabel);
        {
            Button clearBtn = new Button { text = "Clear All Droplets" };
            clearBtn.tooltip = "Take every drop off the model (asks first; Undo brings them back).";
            clearBtn.AddToClassList("tbtn");
            clearBtn.style.height = 28;
            clearBtn.style.marginTop = 6;
            clearBtn.clicked += () => { if (tool != null) tool.DeleteAll(); };
            body.Add(clearBtn);
            AccentHoverButton.AttachAll(theme, new[] { clearBtn });
        }
        Note("Ctrl+hold on the model erases the drops inside the sphere. The drops save with the project and export with the model as one \"Droplets\" part with a small color map.");
    }

    /// <summary>
    /// Returns null when there is no tool. Each getter then falls back to its own default.
    /// </summary>
    DropletSettings Cur()
    {
        return tool != null ? tool.settings : null;
    }

    /// <summary>
    /// Every drop-setting write goes through Apply; with no tool, the change is dropped.
    /// </summary>
    void Set(System.Action<DropletSettings> change)
    {
        if (tool != null) tool.Apply(change);
    }

    /// <summary>
    /// Text that is not a number parses to 0. Every option value passed in here is a digit string.
    /// </summary>
    static int ParseInt(string v)
    {
        int i;
        return int.TryParse(v, out i) ? i : 0;
    }

    /// <summary>
    /// Names and colors are parallel arrays matched by index, so both must keep the same order and
    /// length.
    /// </summary>
    static readonly string[] ColorNames = { "Snow", "Water", "Lava", "Ash", "Gold", "Blood" };
    static readonly Color[] Colors =
    {
        new Color(0.96f, 0.97f, 1.00f, 1f),         // Snow   - a blue-white
        new Color(0.72f, 0.80f, 0.90f, 1f),         // Water  - a light blue-gray
        new Color(1.00f, 0.42f, 0.06f, 1f),         // Lava   - a saturated orange
        new Color(0.40f, 0.39f, 0.38f, 1f),         // Ash    - a warm gray
        new Color(1.00f, 0.78f, 0.25f, 1f),         // Gold
        new Color(0.55f, 0.03f, 0.03f, 1f),         // Blood
    };

    // The swatch that matches a color. A color that matches no swatch lands on "".
    static string ColorName(Color c)
    {
        // Matches on red, green and blue within 0.01 each and ignores alpha; the first match wins.
        // For example, (0.955, 0.975, 1.0) returns "Snow". A color no swatch matches returns an
        // empty string.
        for (int i = 0; i < Colors.Length; i++)
        {
            if (Mathf.Abs(Colors[i].r - c.r) < 0.01f && Mathf.Abs(Colors[i].g - c.g) < 0.01f && Mathf.Abs(Colors[i].b - c.b) < 0.01f)
                return ColorNames[i];
        }
        return "";
    }

    /// <summary>
    /// A section is a rule followed by a heading, both appended to the end of the page.
    /// </summary>
    void Section(string title)
    {
        body.Add(SidebarSliderRow.Rule());
        body.Add(SidebarSliderRow.Heading(title));
    }

    /// <summary>
    /// Notes are wrapping labels appended in build order, so each one appears right after the row
    /// added before it.
    /// </summary>
    void Note(string text)
    {
        Label l = new Label(text);
        l.AddToClassList("tint-note");
        l.style.whiteSpace = WhiteSpace.Normal;
        body.Add(l);
    }
}
