/*
 * Builds and runs a UI Toolkit sidebar that edits the vine tool's current path settings. The page
 * is built lazily: Toggle calls EnsureBuilt, which creates the headings, sliders, segmented rows
 * and channel buttons and keeps every slider and segment handle in a list. Most controls read from
 * Cur(), falling back to a default when the tool has no current data, and write through Set, which
 * hands a change delegate to tool.Apply and then calls Refresh. Refresh re-reads every handle,
 * shows or hides the Paint and Mesh sections, and restyles the four channel buttons. Opening and
 * closing go through ModeController's VineOptions mode.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The options sidebar for the Vine tool.
/// </summary>
public class VinePathOptionsPanel : MonoBehaviour
{
    /// <summary>
    /// The sidebar is built under this document's root; until the root exists, nothing is built.
    /// </summary>
    public UIDocument uiDocument;
    /// <summary>
    /// Found lazily, including inactive objects, when not assigned; it supplies the accent colours
    /// for the channel buttons.
    /// </summary>
    public UIThemeController theme;

    public VinePathTool tool;
    /// <summary>
    /// Resolved lazily through MC() when left unassigned.
    /// </summary>
    public ModeController modeController;

    /// <summary>
    /// Stays null until the page is built, so Refresh and EnsureBuilt use it as the built flag.
    /// </summary>
    VisualElement body;
    /// <summary>
    /// Shown or hidden by Refresh according to the output mode.
    /// </summary>
    VisualElement paintSection;
    VisualElement meshSection;

    /// <summary>
    /// Kept so SyncToggle can restyle them to match the current data.
    /// </summary>
    Button colorBtn, normBtn, roughBtn, heightBtn;

    /// <summary>
    /// String values for the Output segmented control, converted to and from VinePathOut by
    /// OutputValue and OutputOf.
    /// </summary>
    const string OutPaint = "paint";
    const string OutMesh = "mesh";
    const string OutBoth = "both";

    /// <summary>
    /// Every slider and segment row is collected here so Refresh can re-read them all at once.
    /// </summary>
    readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();
    readonly List<SidebarSegmentRow.Handle> segments = new List<SidebarSegmentRow.Handle>();

    ModeController MC()
    {
        // The search covers inactive objects too and runs again on each call while no controller
        // has been found.
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    public bool IsOpen() { return ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.VineOptions); }

    public void Toggle()
    {
        // The page is built before the mode switch so it exists when the sidebar becomes visible.
        EnsureBuilt();
        ModeController mc = MC();
        // With no controller the panel is still built and refreshed, but no mode change happens.
        if (mc != null) mc.OnTabClicked(ModeController.UIMode.VineOptions);
        Refresh();
    }

    /// <summary>
    /// Toggle is only called when IsOpen reports false, so calling Open on an open panel leaves it
    /// as it is.
    /// </summary>
    public void Open() { if (!IsOpen()) Toggle(); }

    public void Close()
    {
        ModeController mc = MC();
        if (mc != null) mc.CloseVineOptions();
    }

    public void Refresh()
    {
        // Before the page is built there are no controls to update.
        if (body == null) return;
        // Handles are refreshed even when there is no current data, so their getters show the
        // fallback defaults.
        SidebarSliderRow.RefreshAll(sliders);
        SidebarSegmentRow.RefreshAll(segments);

        VinePathData d = Cur();
        // With no current data, the sections and channel buttons keep their last state.
        if (d == null) return;
        Show(paintSection, d.WantsPaint);
        Show(meshSection, d.WantsMesh);
        SyncToggle(colorBtn, d.writeColor);
        SyncToggle(normBtn, d.writeNormal);
        SyncToggle(roughBtn, d.writeRough);
        SyncToggle(heightBtn, d.writeHeight);
    }

    static void Show(VisualElement e, bool on)
    {
        // Display None removes the section from layout entirely, rather than just hiding it.
        if (e != null) e.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    VinePathData Cur() { return tool != null ? tool.Current : null; }

    /// <summary>
    /// Refresh runs even when there is no tool, so the controls snap back to what the data actually
    /// holds.
    /// </summary>
    void Set(System.Action<VinePathData> change)
    {
        if (tool != null) tool.Apply(change);
        Refresh();
    }

    void EnsureBuilt()
    {
        // Building happens once; later calls return at once.
        if (body != null) return;
        // If the document is not ready yet, building is retried on the next Toggle.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        body = ToolOptionsSidebarPage.Build(uiDocument.rootVisualElement, "vine-options-sidebar", "vine-options-column");
        // A failed build leaves body null, so the next call tries again.
        if (body == null) return;

        body.Add(SidebarSliderRow.Heading("VINE"));

        Note(body, "These change the selected vine, or the next one you place. Every change regrows the same vine from the same seed; Regrow on the bar grows a new one.");

        // Opacity is stored as 0 to 1 and shown as a percent, e.g. slider 45 gives 0.45.
        sliders.Add(SidebarSliderRow.Build(body, "Opacity", 0f, 100f,
            () => Cur() != null ? Cur().opacity * 100f : 100f,
            (float v) => Set((VinePathData d) => d.opacity = Mathf.Clamp01(v / 100f)),
            (float v) => Mathf.RoundToInt(v) + "%",
            "How strongly the painted vine lays over what is under it, in every channel it writes."));

        // This slider bypasses Set: it writes the shared overlay directly and does not trigger
        // Refresh. Its minimum of 5% keeps the guides from vanishing completely.
        sliders.Add(SidebarSliderRow.Build(body, "Overlay", 5f, 100f,
            () => tool != null && tool.overlay != null ? tool.overlay.GetOverlayOpacity() * 100f : 100f,
            (float v) => { if (tool != null && tool.overlay != null) tool.overlay.SetOverlayOpacity(v / 100f); },
            (float v) => Mathf.RoundToInt(v) + "%",
            "How strongly the guide path, dots and vine lines draw over the model (display only). Turn it down to see the vine itself. Shared with Track, Spider Web and Cable & Pipe, and remembered."));

        VisualElement acts = ButtonRow(body);
        // Reverse acts on the selected vine through the tool, then re-reads the panel.
        PageButton(acts, "Reverse", "Grow the selected vine from the other end of its path.").clicked += () =>
        {
            if (tool != null) tool.ReverseSelected();
            Refresh();
        };

        // ---------------- Growth ----------------
        VisualElement g = Section("GROWTH");

        sliders.Add(SidebarSliderRow.Build(g, "Guidance", 0f, 100f,
            () => Cur() != null ? Cur().guidance * 100f : 70f,
            (float v) => Set((VinePathData d) => d.guidance = Mathf.Clamp01(v / 100f)),
            (float v) => Mathf.RoundToInt(v) + "%",
            "How strongly the path directs the vine. 0% = the path only says where it starts and which way it sets off. 100% = the main stem keeps close to the path. Branches always roam more."));

        // Reach is stored as a fraction of model size: slider 12 gives 0.12. The clamp of 0.005 to
        // 2 is wider than the slider's 0.01 to 0.6, so it only bounds out-of-range input.
        sliders.Add(SidebarSliderRow.Build(g, "Reach", 1f, 60f,
            () => Cur() != null ? Cur().reach * 100f : 12f,
            (float v) => Set((VinePathData d) => d.reach = Mathf.Clamp(v / 100f, 0.005f, 2f)),
            (float v) => Mathf.RoundToInt(v) + "%",
            "How far from the path the vine may stray before it is pulled back, as a percent of the model's size."));

        // Stems are rounded to whole numbers, e.g. 3.6 becomes 4, and then kept within 1 to 6.
        sliders.Add(SidebarSliderRow.Build(g, "Stems", 1f, 6f,
            () => Cur() != null ? Cur().stems : 1,
            (float v) => Set((VinePathData d) => d.stems = Mathf.Clamp(Mathf.RoundToInt(v), 1, 6)),
            (float v) => Mathf.RoundToInt(v).ToString(),
            "Main stems grown from the first dot. Extra stems fan out either side of the first."));

        sliders.Add(SidebarSliderRow.Build(g, "Meander", 0f, 3f,
            () => Cur() != null ? Cur().meander : 1,
            (float v) => Set((VinePathData d) => d.meander = Mathf.Clamp(v, 0f, 3f)),
            (float v) => v.ToString("0.00"),
            "How much the stems wander from side to side as they grow."));

        // Negative values are allowed here, since below 0 the stems climb instead of sagging.
        sliders.Add(SidebarSliderRow.Build(g, "Droop", -2f, 3f,
            () => Cur() != null ? Cur().droop : 0.5f,
            (float v) => Set((VinePathData d) => d.droop = Mathf.Clamp(v, -2f, 3f)),
            (float v) => v.ToString("0.00"),
            "Gravity. Above 0 the stems sag downward, more toward the tip; below 0 they climb. A vine lying on a level surface does not sag."));

        sliders.Add(SidebarSliderRow.Build(g, "Branching", 0f, 6f,
            () => Cur() != null ? Cur().branching : 2,
            (float v) => Set((VinePathData d) => d.branching = Mathf.Clamp(v, 0f, 6f)),
            (float v) => v.ToString("0.00"),
            "How often a stem forks."));

        // Depth is rounded to a whole level from 0 to 4.
        sliders.Add(SidebarSliderRow.Build(g, "Depth", 0f, 4f,
            () => Cur() != null ? Cur().maxDepth : 2,
            (float v) => Set((VinePathData d) => d.maxDepth = Mathf.Clamp(Mathf.RoundToInt(v), 0, 4)),
            (float v) => Mathf.RoundToInt(v).ToString(),
            "How many levels of branch: 0 = the main stem alone, 1 = branches, 2 = branches of branches."));

        // ---------------- Foliage ----------------
        VisualElement f = Section("FOLIAGE");

        // The slider works in percent: 1.55 stores 0.0155. The fallback 1.55 is also in percent,
        // so it matches the getter's units.
        sliders.Add(SidebarSliderRow.Build(f, "Leaf size", 0.3f, 6f,
            () => Cur() != null ? Cur().leafSize * 100f : 1.55f,
            (float v) => Set((VinePathData d) => d.leafSize = Mathf.Clamp(v / 100f, 0.001f, 0.2f)),
            (float v) => v.ToString("0.00") + "%",
            "Leaf length, as a percent of the model's size. Leaves vary in size and get smaller toward the tips."));

        sliders.Add(SidebarSliderRow.Build(f, "Leaves", 0f, 3f,
            () => Cur() != null ? Cur().leafDensity : 1,
            (float v) => Set((VinePathData d) => d.leafDensity = Mathf.Clamp(v, 0f, 3f)),
            (float v) => v.ToString("0.00"),
            "How many leaves. 0 = bare stems."));

        sliders.Add(SidebarSliderRow.Build(f, "Tendrils", 0f, 4f,
            () => Cur() != null ? Cur().tendrils : 1,
            (float v) => Set((VinePathData d) => d.tendrils = Mathf.Clamp(v, 0f, 4f)),
            (float v) => v.ToString("0.0"),
            "How many curling tendrils the thinner stems put out. 0 = none."));

        // ---------------- Output ----------------
        VisualElement o = Section("OUTPUT");
        List<SegmentedControl.Option> outs = new List<SegmentedControl.Option>();
        outs.Add(new SegmentedControl.Option { value = OutPaint, label = "Paint", tooltip = "The vine is painted into its own layers - Color, Normal, Rough, Height." });
        outs.Add(new SegmentedControl.Option { value = OutMesh, label = "Mesh", tooltip = "The stems are built as real geometry, a \"Vine\" child of the model. The leaves are still painted." });
        outs.Add(new SegmentedControl.Option { value = OutBoth, label = "Both", tooltip = "The stems as geometry AND the whole vine painted underneath." });
        // The enum is mapped to the string values and back, with unknown strings treated as Paint.
        segments.Add(SidebarSegmentRow.Build(o, theme, "Output", outs,
            () => OutputValue(Cur() != null ? Cur().output : VinePathOut.Paint),
            (string v) => Set((VinePathData d) => d.output = OutputOf(v)),
            "Paint: painted into its layers. Mesh: round bark tubes as real geometry. Both: geometry plus the paint. Same dots, same seed, same vine."));

        // ---------------- Paint section ----------------
        paintSection = Section("PAINT");
        VisualElement ch = ButtonRow(paintSection);
        colorBtn = PageButton(ch, "Color", "Lit: the vine paints its stem and leaf colors.");
        // Each click flips one flag; Set's Refresh then relights the button through SyncToggle.
        colorBtn.clicked += () => Set((VinePathData d) => d.writeColor = !d.writeColor);
        normBtn = PageButton(ch, "Norm", "Lit: the vine writes Normal - round stems, veined leaves.");
        normBtn.clicked += () => Set((VinePathData d) => d.writeNormal = !d.writeNormal);
        roughBtn = PageButton(ch, "Rough", "Lit: the vine writes Roughness - matte bark, waxier leaves.");
        roughBtn.clicked += () => Set((VinePathData d) => d.writeRough = !d.writeRough);
        heightBtn = PageButton(ch, "Height", "Lit: the vine writes Height (seen with parallax or displacement on).");
        heightBtn.clicked += () => Set((VinePathData d) => d.writeHeight = !d.writeHeight);
        Note(paintSection, "The channels the vine writes. Lit = written.");

        // Relief is not clamped: slider -200 to 300 stores -2 to 3, and negative values press the
        // vine in.
        sliders.Add(SidebarSliderRow.Build(paintSection, "Relief", -200f, 300f,
            () => Cur() != null ? Cur().relief * 100f : 100f,
            (float v) => Set((VinePathData d) => d.relief = v / 100f),
            (float v) => Mathf.RoundToInt(v) + "%",
            "How strongly the vine stands off the surface, in Normal and Height together. Negative presses it in."));

        List<SegmentedControl.Option> below = new List<SegmentedControl.Option>();
        below.Add(new SegmentedControl.Option { value = "on", label = "Blend", tooltip = "Height is added to, and Normal combined with, the layers under the vine's own." });
        below.Add(new SegmentedControl.Option { value = "off", label = "Replace", tooltip = "The vine replaces what is under it." });
        // With no data the row reads "on"; the setter treats anything but "off" as blending.
        segments.Add(SidebarSegmentRow.Build(paintSection, theme, "Below", below,
            () => Cur() != null && !Cur().blendBelow ? "off" : "on",
            (string v) => Set((VinePathData d) => d.blendBelow = v != "off"),
            "Blend: the vine's Height and Normal ride on the surface under it. Replace: the vine covers it."));

        // ---------------- Mesh section ----------------
        meshSection = Section("MESH");

        // The slider stops at 16 sides, while the stored value is clamped to 3 to 32.
        sliders.Add(SidebarSliderRow.Build(meshSection, "Sides", 3f, 16f,
            () => Cur() != null ? Cur().meshSides : 6f,
            (float v) => Set((VinePathData d) => d.meshSides = Mathf.Clamp(Mathf.RoundToInt(v), 3, 32)),
            (float v) => Mathf.RoundToInt(v).ToString(),
            "Sides around the thickest stem. Thin branches and tips use fewer."));

        sliders.Add(SidebarSliderRow.Build(meshSection, "Lift", 0f, 100f,
            () => Cur() != null ? Cur().meshLift * 100f : 30f,
            (float v) => Set((VinePathData d) => d.meshLift = Mathf.Clamp01(v / 100f)),
            (float v) => Mathf.RoundToInt(v) + "%",
            "How far the stems sit off the surface. 0% = half sunk into the model, 100% = resting on top of it."));

        // Slider 10 to 300 stores 0.1 to 3, inside the clamp of 0.1 to 5.
        sliders.Add(SidebarSliderRow.Build(meshSection, "Girth", 10f, 300f,
            () => Cur() != null ? Cur().meshGirth * 100f : 100f,
            (float v) => Set((VinePathData d) => d.meshGirth = Mathf.Clamp(v / 100f, 0.1f, 5f)),
            (float v) => Mathf.RoundToInt(v) + "%",
            "Tube thickness against the painted stem's width. 100% = the same width."));

        List<SegmentedControl.Option> disp = new List<SegmentedControl.Option>();
        disp.Add(new SegmentedControl.Option { value = "show", label = "Show", tooltip = "Show this vine's geometry." });
        disp.Add(new SegmentedControl.Option { value = "hide", label = "Hide", tooltip = "Hide this vine's geometry. It is kept." });
        // Any value but "hide" shows the geometry; with no data the row reads "show".
        segments.Add(SidebarSegmentRow.Build(meshSection, theme, "Display", disp,
            () => Cur() != null && !Cur().meshShow ? "hide" : "show",
            (string v) => Set((VinePathData d) => d.meshShow = v != "hide"),
            "Hide the tubes to see the paint under them. The vine keeps its geometry."));

        // The first Refresh sets section visibility and button highlights before the user sees the
        // page.
        Refresh();
    }

    /// <summary>
    /// Any value other than Both or Mesh is shown as paint.
    /// </summary>
    static string OutputValue(VinePathOut o)
    {
        if (o == VinePathOut.Both) return OutBoth;
        if (o == VinePathOut.Mesh) return OutMesh;
        return OutPaint;
    }

    /// <summary>
    /// Unknown strings fall back to Paint, the inverse of OutputValue.
    /// </summary>
    static VinePathOut OutputOf(string v)
    {
        if (v == OutMesh) return VinePathOut.Mesh;
        if (v == OutBoth) return VinePathOut.Both;
        return VinePathOut.Paint;
    }

    /// <summary>
    /// Each section is appended to body, so the order of the calls in EnsureBuilt sets the order on
    /// the page; body must already be built.
    /// </summary>
    VisualElement Section(string title)
    {
        VisualElement s = new VisualElement();
        s.style.flexDirection = FlexDirection.Column;
        s.Add(SidebarSliderRow.Rule());
        s.Add(SidebarSliderRow.Heading(title));
        body.Add(s);
        return s;
    }

    static VisualElement ButtonRow(VisualElement into)
    {
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        // Wrapping lets the buttons flow onto a second line in a narrow sidebar.
        row.style.flexWrap = Wrap.Wrap;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 6f;
        into.Add(row);
        return row;
    }

    Button PageButton(VisualElement into, string label, string tooltip)
    {
        Button b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        b.style.height = 28f;
        b.style.marginLeft = 0f;
        // Only the right margin is set, so the buttons start flush left and keep a gap between
        // them.
        b.style.marginRight = 6f;
        b.style.marginBottom = 6f;
        into.Add(b);
        return b;
    }

    void SyncToggle(Button b, bool on)
    {
        if (b == null) return;
        // The theme may have appeared since building, so it is looked up again here when still
        // missing.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            b.AddToClassList("accent-fill");
            b.AddToClassList("accent-fg");
            if (theme != null)
            {
                // Inline colours take priority over the class rules, so the lit look follows the
                // live theme.
                b.style.backgroundColor = theme.GetAccentFill();
                b.style.color = theme.GetAccentVivid();
            }
        }
        else
        {
            b.RemoveFromClassList("accent-fill");
            b.RemoveFromClassList("accent-fg");
            // StyleKeyword.Null clears the inline colours, so stylesheet rules apply again.
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
        }
    }

    static void Note(VisualElement into, string text)
    {
        Label l = new Label(text);
        l.AddToClassList("tint-note");
        // Normal whitespace lets long notes wrap within the sidebar width.
        l.style.whiteSpace = WhiteSpace.Normal;
        into.Add(l);
    }
}
