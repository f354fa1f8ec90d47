/*
 * Glass window panel. Initialize finds the UIDocument elements, restores the saved bead and blur
 * settings, builds the tab row and pages, and subscribes to opacity changes. A tile click goes
 * through Pick and then Apply, which writes the preset's color, channel mask, roughness, metallic,
 * AO and goal opacity onto the brush, then refreshes the highlight and status. The Beads and Blur
 * pages write each slider or toggle straight into the beads and blurShell objects and save it to
 * preferences. LoadBeads builds a bead set and arms it on the material brush. selectedIndex is
 * shared by the grid highlight, the status text and LoadBeads, which clears it.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

// Window: tile grid of ready glass materials. One click sets, on the brush itself: the glass
// color, roughness, metallic, and a goal paint opacity. The mesh turns see-through on the
// first stroke.
public class GlassPresetPanel : MonoBehaviour
{
    public PaintEngine paintEngine;
    public PlainStrokeChannels plainStroke;
    public ChannelWriteMask channelMask;
    public ModelOpacityController modelOpacity;
    public MaterialBrushController materialBrush;
    public GlassBeads beads;
    public GlassBlurShell blurShell;
    public UIThemeController theme;
    public StatusBarController statusBar;

    /// <summary>
    /// RebuildGrid adds one tile per entry in this order, so grid child i always shows Order[i].
    /// RefreshSelection and RefreshStatus rely on that match. Reordering entries changes which
    /// preset a stored selectedIndex points to.
    /// </summary>
    public static readonly GlassMaterialPreset.Kind[] Order = new[]
    {
        GlassMaterialPreset.Kind.ClearGlass, GlassMaterialPreset.Kind.WindowGlass,
        GlassMaterialPreset.Kind.Windshield, GlassMaterialPreset.Kind.DirtyGlass,
        GlassMaterialPreset.Kind.FrostedGlass, GlassMaterialPreset.Kind.SteamedGlass,
        GlassMaterialPreset.Kind.TintedGlass, GlassMaterialPreset.Kind.Acrylic,
        GlassMaterialPreset.Kind.Crystal, GlassMaterialPreset.Kind.Water,
    };

    /// <summary>
    /// These values are the keys of pages, the option values of the segmented control and the
    /// string saved as the glass tab. ShowTab treats any other value as TabPresets.
    /// </summary>
    public const string TabPresets = "presets";
    public const string TabBeads = "beads";
    public const string TabBlur = "blur";

    private ScrollView scroll;
    private SegmentedControl tabsSeg;
    /// <summary>
    /// This stays empty until BuildPages succeeds, and while it is empty ShowTab does nothing.
    /// </summary>
    private readonly Dictionary<string, VisualElement> pages = new Dictionary<string, VisualElement>();
    private Toggle blurToggle;
    private Toggle followToggle;
    private Label beadsInfo;
    private Label blurInfo;

    private VisualElement grid;
    private Label status;
    /// <summary>
    /// Set by RebuildGrid, so OnWindowOpened creates the tiles only on the first open.
    /// </summary>
    private bool built;
    /// <summary>
    /// -1 means no preset. Pick sets it, and LoadBeads resets it to -1 because a bead set replaces
    /// the preset on the brush.
    /// </summary>
    public int selectedIndex = -1;
    public string activeTab = TabPresets;
    /// <summary>
    /// Read only in BuildPages, so a change made after Initialize has no effect.
    /// </summary>
    public float pageMinHeight = 250f;

    public void Initialize(UIDocument doc)
    {
        // Without a document nothing is looked up. grid, status and scroll then stay null, and the
        // later methods return early on those nulls.
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        grid = root.Q("glass-grid");
        status = root.Q<Label>("glass-status");
        scroll = root.Q<ScrollView>("glass-scroll");
        // The bead values are restored before BuildPages, so the Beads sliders start at the saved
        // values. These defaults match the fallbacks in BuildBeadsPage.
        if (beads != null)
        {
            // Keep the last-used bead look.
            beads.beadSize = UserPreferences.GetGlassFloat("beadSize", 1f);
            beads.density = UserPreferences.GetGlassFloat("beadDensity", 0.6f);
            beads.streaks = UserPreferences.GetGlassFloat("beadStreaks", 0.4f);
            beads.fog = UserPreferences.GetGlassFloat("beadFog", 0.7f);
        }
        // Loaded before BuildPages for the same reason: the Blur page reads blurShell's fields for
        // its starting toggle and slider values.
        if (blurShell != null) blurShell.LoadPrefs();
        BuildPages();
        // Paired with the unsubscribe in OnDestroy, so the controller stops calling into a
        // destroyed panel.
        if (modelOpacity != null) modelOpacity.OnChanged += RefreshStatus;
    }

    private void OnDestroy()
    {
        if (modelOpacity != null) modelOpacity.OnChanged -= RefreshStatus;
    }

    public void OnWindowOpened()
    {
        if (!built) RebuildGrid();
        RefreshStatus();
        RefreshBlurInfo();
    }

    public void OnWindowClosed() { }

    public void RebuildGrid()
    {
        if (grid == null) return;
        // Clearing first keeps a rebuild from doubling the tiles.
        grid.Clear();
        for (int i = 0; i < Order.Length; i++)
        {
            var kind = Order[i];
            // A for-loop variable is one variable shared by every pass. Without this copy, each
            // click would call Pick(Order.Length), which Pick ignores.
            int captured = i;
            var tile = new VisualElement();
            tile.AddToClassList("glass-tile");
            tile.tooltip = GlassMaterialPreset.Description(kind);
            var thumb = new VisualElement();
            thumb.AddToClassList("glass-tile-thumb");
            // The thumbnail and the label ignore picking, so a click anywhere on the tile reaches
            // the tile's ClickEvent handler.
            thumb.pickingMode = PickingMode.Ignore;
            var icon = GlassPresetIcons.For(kind);
            if (icon != null) thumb.style.backgroundImage = new StyleBackground(icon);
            tile.Add(thumb);
            var label = new Label(GlassMaterialPreset.DisplayName(kind));
            label.AddToClassList("glass-tile-label");
            label.pickingMode = PickingMode.Ignore;
            tile.Add(label);
            tile.RegisterCallback<ClickEvent>(evt => { Pick(captured); evt.StopPropagation(); });
            grid.Add(tile);
        }
        built = true;
        // Reapplies the highlight to the new tiles when selectedIndex was already set.
        RefreshSelection();
    }

    public void Pick(int index)
    {
        // An out-of-range index changes nothing, not even the current selection.
        if (index < 0 || index >= Order.Length) return;
        selectedIndex = index;
        Apply(Order[index]);
        RefreshSelection();
        RefreshStatus();
    }

    public void Apply(GlassMaterialPreset.Kind kind)
    {
        // An armed material set, such as the bead set LoadBeads arms, is disarmed before the
        // preset's plain values are written.
        if (materialBrush != null && materialBrush.activeSet != null) materialBrush.Disarm();
        var bv = new BaseMaterialValues();
        var gv = new GlassOpticalValues();
        // Fresh value objects are filled for the kind. Only albedo, rough, metallic and ao from
        // bv, and transmission from gv, are used below.
        GlassMaterialPreset.ApplyBoth(bv, gv, kind);
        if (paintEngine != null) paintEngine.SetBrushColorFromTool(bv.albedo);
        if (channelMask != null)
        {
            // Only these four channels are switched on. Channels such as Normal and Height keep
            // whatever state they had.
            channelMask.Set(PaintChannel.Albedo, true);
            channelMask.Set(PaintChannel.Rough, true);
            channelMask.Set(PaintChannel.Metallic, true);
            channelMask.Set(PaintChannel.Opacity, true);
        }
        if (plainStroke != null)
        {
            plainStroke.SetRoughness(bv.rough);
            plainStroke.SetMetallic(bv.metallic);
            plainStroke.SetAmbientOcclusion(bv.ao);
        }
        // Goal paint opacity: the more light the glass lets through, the lower it is.
        float goalOpacity = Mathf.Clamp01(1f - gv.transmission);
        if (plainStroke != null) plainStroke.SetTargetOpacity(goalOpacity);
    }

    private void RefreshSelection()
    {
        if (grid == null) return;
        // Tile i stands for Order[i], so one index comparison is enough.
        for (int i = 0; i < grid.childCount; i++)
        {
            var tile = grid[i];
            if (i == selectedIndex) tile.AddToClassList("glass-tile-selected");
            else tile.RemoveFromClassList("glass-tile-selected");
        }
    }

    public void RefreshStatus()
    {
        if (status == null) return;
        if (selectedIndex < 0)
        {
            status.text = "Pick a glass. It sets the brush color, roughness, metallic and paint opacity.";
            return;
        }
        string name = GlassMaterialPreset.DisplayName(Order[selectedIndex]);
        // Read back from the stroke rather than recomputed, so the text shows the opacity actually
        // in effect. It shows 1 when plainStroke is missing.
        float goalO = plainStroke != null ? plainStroke.ValueFor(PaintChannel.Opacity) : 1f;
        status.text = name + " set - color, roughness, metallic and a goal opacity of "
            + goalO.ToString("0.00") + ". Paint it up to that; the mesh turns see-through on the first stroke.";
    }

    // ==================================================================== Tabs / Beads / Blur

    // One row of tabs between the status line and the scroll; the Presets page is the
    // scroll's original grid.
    private void BuildPages()
    {
        // All three of scroll, grid and the scroll's parent are needed. If any is missing, no tabs
        // are built and pages stays empty.
        if (scroll == null || grid == null) return;
        var host = scroll.parent;
        if (host == null) return;

        tabsSeg = new SegmentedControl(theme);
        // A user tab switch both shows the page and saves the choice, so the next Initialize
        // reopens the same tab.
        tabsSeg.onChange = v => { ShowTab(v); UserPreferences.SaveGlassTab(v); };
        var tabs = tabsSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = TabPresets, label = "Presets",
                tooltip = "Glass looks: one click sets the brush color, roughness, metallic and opacity." },
            new SegmentedControl.Option { value = TabBeads, label = "Beads",
                tooltip = "Water beads and the runs they leave, as a material on the brush." },
            new SegmentedControl.Option { value = TabBlur, label = "Blur",
                tooltip = "Blur what is seen through see-through glass, clear where it is wet." },
        }, TabPresets);
        HeadJarWidgets.Indent(tabs);
        tabs.style.marginTop = 6f;
        tabs.style.marginBottom = 4f;
        // Inserted at the scroll's own index, so the tab row sits directly above the scroll.
        host.Insert(host.IndexOf(scroll), tabs);

        // A height floor on the scroll: without it the window would jump in size on every
        // tab switch.
        scroll.style.minHeight = pageMinHeight;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;

        // The grid is reused as the Presets page. The Beads and Blur pages are new elements that
        // NewPage appends to the scroll.
        pages[TabPresets] = grid;
        pages[TabBeads] = NewPage();
        pages[TabBlur] = NewPage();
        BuildBeadsPage(pages[TabBeads]);
        BuildBlurPage(pages[TabBlur]);
        // A saved value that is empty or unknown falls back to Presets inside ShowTab.
        ShowTab(UserPreferences.GetGlassTab(TabPresets));
    }

    // A page that shares the scroll with the grid, hidden until its tab is shown.
    private VisualElement NewPage()
    {
        var page = new VisualElement();
        page.style.display = DisplayStyle.None;
        page.style.paddingBottom = 10f;
        scroll.Add(page);
        return page;
    }

    public void ShowTab(string value)
    {
        if (pages.Count == 0) return;
        if (string.IsNullOrEmpty(value) || !pages.ContainsKey(value)) value = TabPresets;
        activeTab = value;
        foreach (var kv in pages)
            kv.Value.style.display = kv.Key == value ? DisplayStyle.Flex : DisplayStyle.None;
        // Keeps the segmented control in step when ShowTab is called from code rather than from a
        // click.
        if (tabsSeg != null && tabsSeg.Value != value) tabsSeg.SetValue(value);
        // Each page starts at the top instead of keeping the previous page's scroll position.
        if (scroll != null) scroll.scrollOffset = Vector2.zero;
        // Part transparency can change while the page is hidden, so the blur count is refreshed
        // each time it is shown.
        if (value == TabBlur) RefreshBlurInfo();
    }

    // One indented label + slider row; returns the slider.
    private Slider KnobSlider(VisualElement page, string label, float min, float max,
        float start, string tooltip, System.Action<float> onChange)
    {
        var name = HeadJarWidgets.FieldLabel(label);
        name.style.marginLeft = 12f;
        name.style.marginTop = 8f;
        page.Add(name);
        var slider = new Slider(min, max, SliderDirection.Horizontal, 0f);
        // The start value is clamped to the range. A saved bead size of 5 shows as 3.
        slider.value = Mathf.Clamp(start, min, max);
        slider.tooltip = tooltip;
        HeadJarWidgets.Indent(slider);
        // The callback is registered after the start value is set, so filling the slider does not
        // call onChange or re-save the preference.
        slider.RegisterValueChangedCallback(evt => onChange(evt.newValue));
        page.Add(slider);
        return slider;
    }

    // The Beads page: four knobs, one apply row, one info line.
    private void BuildBeadsPage(VisualElement page)
    {
        var intro = HeadJarWidgets.Prose(
            "Water beads on steamed glass, and the clear runs where a bead slid down. It loads "
            + "onto the brush as a material: paint it on, or use Seed Fill > Model to cover a whole pane.",
            HeadJarWidgets.TextMid);
        HeadJarWidgets.Indent(intro);
        intro.style.marginTop = 6f;
        page.Add(intro);

        // Fallbacks for when beads is not wired. They match the defaults Initialize reads from
        // preferences.
        float beadStart = beads != null ? beads.beadSize : 1f;
        float density = beads != null ? beads.density : 0.6f;
        float streaks = beads != null ? beads.streaks : 0.4f;
        float fog = beads != null ? beads.fog : 0.7f;

        KnobSlider(page, "Bead size", 0.25f, 3f, beadStart,
            "How big the biggest beads are. The material is laid at the same real size on every part.",
            v =>
            {
                if (beads != null) beads.beadSize = v;
                UserPreferences.SaveGlassFloat("beadSize", v);
            });
        KnobSlider(page, "Beads", 0f, 1f, density,
            "How much of the glass is covered in beads.",
            v =>
            {
                if (beads != null) beads.density = v;
                UserPreferences.SaveGlassFloat("beadDensity", v);
            });
        KnobSlider(page, "Runs", 0f, 1f, streaks,
            "Beads that let go and slid down, wiping a clear track through the fog. Runs go down the pane.",
            v =>
            {
                if (beads != null) beads.streaks = v;
                UserPreferences.SaveGlassFloat("beadStreaks", v);
            });
        KnobSlider(page, "Fog", 0f, 1f, fog,
            "How steamed the glass between the beads is: 0 = clear glass, 1 = thick blue-gray fog.",
            v =>
            {
                if (beads != null) beads.fog = v;
                UserPreferences.SaveGlassFloat("beadFog", v);
            });

        var applyRow = HeadJarWidgets.Row();
        HeadJarWidgets.Indent(applyRow);
        applyRow.style.marginTop = 12f;
        var loadBtn = HeadJarWidgets.GreenButton("Load Beads",
            "Build the beads from these settings and load them on the brush.", () => LoadBeads(false));
        var shuffleBtn = HeadJarWidgets.RowButton("Shuffle",
            "Same settings, a different scatter of beads and runs. Loads it on the brush.",
            () => LoadBeads(true), theme);
        shuffleBtn.style.marginLeft = 6f;
        applyRow.Add(loadBtn);
        applyRow.Add(shuffleBtn);
        page.Add(applyRow);

        beadsInfo = HeadJarWidgets.Prose("", HeadJarWidgets.TextDim);
        HeadJarWidgets.Indent(beadsInfo);
        beadsInfo.style.marginTop = 6f;
        page.Add(beadsInfo);
    }

    public void LoadBeads(bool shuffle)
    {
        if (beads == null || materialBrush == null) { Say("Beads are not wired, so nothing was loaded."); return; }
        // A linear congruential step masked to 31 bits. int overflow wraps, and the mask keeps the
        // seed non-negative. Example: seed 0 becomes 12345.
        if (shuffle) beads.seed = (beads.seed * 1103515245 + 12345) & 0x7fffffff;
        // Disarm a previous bead set that is still on the brush first.
        if (beads.set != null && materialBrush.activeSet == beads.set) materialBrush.Disarm();
        var set = beads.Build();
        materialBrush.ArmMaterial(set);
        // On refusal the channel mask, opacity and selection stay as they were, and the reason is
        // reported.
        if (!materialBrush.IsActive)
        {
            Say("The beads did not load: " + materialBrush.ArmRefusal);
            return;
        }
        float opacity = beads.SuggestedOpacity();
        if (channelMask != null)
        {
            // Six channels are turned on here, compared with four in Apply. Normal and Height are
            // added because the bead set carries surface relief.
            channelMask.Set(PaintChannel.Albedo, true);
            channelMask.Set(PaintChannel.Normal, true);
            channelMask.Set(PaintChannel.Rough, true);
            channelMask.Set(PaintChannel.Metallic, true);
            channelMask.Set(PaintChannel.Height, true);
            channelMask.Set(PaintChannel.Opacity, true);
        }
        if (plainStroke != null) plainStroke.SetTargetOpacity(opacity);
        // The preset highlight is cleared because the brush now holds beads, not a preset.
        selectedIndex = -1;
        RefreshSelection();
        string msg = "Water Beads on the brush (" + beads.lastBeadCount + " beads, "
            + beads.lastRunCount + " runs), opacity " + opacity.ToString("0.00")
            + ". Paint the glass, or Seed Fill > Model for the whole pane.";
        // The info line under the buttons shows only the build time. The full message goes to Say.
        if (beadsInfo != null) beadsInfo.text = "Built in " + beads.lastBuildMs.ToString("0") + " ms.";
        Say(msg);
    }

    // The Blur page: the blur shell's switch, its "where it is wet" rule, three knobs, and
    // one status line that also names the refusal when nothing is transparent yet.
    private void BuildBlurPage(VisualElement page)
    {
        var intro = HeadJarWidgets.Prose(
            "Blurs what you see through see-through glass. Works on parts that are Transparent "
            + "(the first glass stroke below opacity 1 makes them so). View only: nothing is "
            + "painted or exported.",
            HeadJarWidgets.TextMid);
        HeadJarWidgets.Indent(intro);
        intro.style.marginTop = 6f;
        page.Add(intro);

        // Blur starts off when blurShell is missing, while Clear where wet starts on in that case.
        bool on = blurShell != null && blurShell.blurOn;
        blurToggle = HeadJarWidgets.Checkbox("Blur through glass",
            "Show the scene behind transparent glass blurred.", on, theme, v =>
        {
            // Each change is applied and saved at once, so the blur state outlives the session.
            if (blurShell != null) { blurShell.SetOn(v); blurShell.SavePrefs(); }
            RefreshBlurInfo();
        });
        HeadJarWidgets.Indent(blurToggle);
        blurToggle.style.marginTop = 8f;
        page.Add(blurToggle);

        followToggle = HeadJarWidgets.Checkbox("Clear where wet",
            "Follow the glass roughness: fogged (rough) glass blurs, beads and runs stay clear. "
            + "Off = one even blur.",
            blurShell == null || blurShell.followRough, theme, v =>
        {
            if (blurShell != null) { blurShell.followRough = v; blurShell.SavePrefs(); }
        });
        HeadJarWidgets.Indent(followToggle);
        followToggle.style.marginTop = 4f;
        page.Add(followToggle);

        KnobSlider(page, "Blur", 0f, 1f, blurShell != null ? blurShell.amount : 0.5f,
            "How far the view through fogged glass is smeared.", v =>
            {
                if (blurShell != null) { blurShell.amount = v; blurShell.SavePrefs(); }
            });
        KnobSlider(page, "Haze", 0f, 1f, blurShell != null ? blurShell.haze : 0.3f,
            "Pull the blurred view toward a cool blue-gray, like steam.", v =>
            {
                if (blurShell != null) { blurShell.haze = v; blurShell.SavePrefs(); }
            });
        KnobSlider(page, "Bend", 0f, 1f, blurShell != null ? blurShell.bend : 0.5f,
            "How much the beads bend the view behind them, like little lenses.", v =>
            {
                if (blurShell != null) { blurShell.bend = v; blurShell.SavePrefs(); }
            });

        blurInfo = HeadJarWidgets.Prose("", HeadJarWidgets.TextDim);
        HeadJarWidgets.Indent(blurInfo);
        blurInfo.style.marginTop = 8f;
        page.Add(blurInfo);
    }

    public void RefreshBlurInfo()
    {
        if (blurInfo == null) return;
        if (blurShell == null) { blurInfo.text = "Blur is not wired."; return; }
        // Counted before the branches. The count is used only when blur is on.
        int n = blurShell.TransparentCount();
        if (!blurShell.blurOn) blurInfo.text = "Off.";
        else if (n == 0)
            blurInfo.text = "On, but no part is Transparent yet. Paint a glass preset or Beads on it first.";
        else blurInfo.text = "On for " + n + (n == 1 ? " transparent part." : " transparent parts.");
    }

    // Reports on the shared footer line and on this window's status label.
    private void Say(string msg)
    {
        // Writes the shared footer and this window's label. The label keeps the message until the
        // next RefreshStatus overwrites it.
        if (statusBar != null) statusBar.SetStatus(msg);
        if (status != null) status.text = msg;
    }
}
