using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The LightMesh options panel: the builder's controls, laid out as sidebar sections. Shape comes
/// first, then Texture (the image the Overlay layer starts from), then Resolution. Every switch and
/// slider edits the GrayscaleHeightmapBuilder and then refreshes the model.
/// </summary>
public class LightMeshOptionsPanel : MonoBehaviour
{
    public LightMeshTool    tool;
    public UIThemeController theme;
    public LightMeshGradientList gradientList;

    /// <summary>
    /// Assigned only in Initialize; Build checks it before building anything.
    /// </summary>
    UIDocument    uiDocument;
    VisualElement sidebar;
    /// <summary>
    /// Guards Build so the sidebar is filled once; it stays false if the sidebar element was not
    /// found, so a later Initialize can try again.
    /// </summary>
    bool          built;
    /// <summary>
    /// Set only while SyncFromBuilder writes builder values into the controls; every value handler
    /// returns early while it is true, so syncing never writes back to the builder or triggers a
    /// refresh.
    /// </summary>
    bool          syncing;

    Button    invertBtn, normalizeBtn, flattenBtn, averageBtn, hideBlackBtn;
    Button allLayersBtn, pbrAddBtn;
    SegmentedControl textureSeg, resolutionSeg;
    Slider    stairSlider;
    Label     stairValue;

    /// <summary>
    /// Null whenever no tool is set, so each handler checks B before touching the builder.
    /// </summary>
    GrayscaleHeightmapBuilder B => tool != null ? tool.builder : null;

    /// <summary>
    /// Links the panel and the tool both ways by setting the tool's optionsPanel, then builds the
    /// controls. The theme lookup passes true so an inactive theme object is still found.
    /// </summary>
    public void Initialize(UIDocument doc, LightMeshTool t)
    {
        uiDocument = doc;
        tool       = t;
        if (tool != null) tool.optionsPanel = this;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Build();
    }

    void Build()
    {
        // All four conditions must hold. If any fails, nothing is built and built stays false.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null || tool == null) return;

        sidebar = uiDocument.rootVisualElement.Q("lightmesh-options-sidebar");
        if (sidebar == null) return;

        var header = new VisualElement();
        header.AddToClassList("panel-header");
        sidebar.Add(header);

        // In a column layout, minHeight 0 lets the body shrink below its content so the ScrollView
        // inside scrolls instead of pushing past the sidebar; overflow Hidden clips anything left
        // over.
        var body = new VisualElement { style = {
            flexGrow = 1f, minHeight = 0f, flexDirection = FlexDirection.Column,
            paddingLeft = 16f, paddingRight = 12f, overflow = Overflow.Hidden
        }};

        var scroll = new ScrollView { style = { flexGrow = 1f }};
        scroll.AddToClassList("sidebar-body");
        scroll.mode = ScrollViewMode.Vertical;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.contentContainer.style.paddingTop    = 12f;
        scroll.contentContainer.style.paddingBottom = 24f;
        body.Add(scroll);
        sidebar.Add(body);

        // ---------- shape ----------
        scroll.Add(Heading("SHAPE"));
        // Each Switch lambda only flips one builder flag. The shared click handler in Switch then
        // restyles every control and asks the tool to refresh.
        invertBtn = Switch(scroll, "Invert",
            "Off: white is high. On: black is high.", () => B.invert = !B.invert);
        normalizeBtn = Switch(scroll, "Normalize",
            "On: darkest pixel = 0, brightest = full height. Off: the stored value is the height.",
            () => B.normalize = !B.normalize);
        flattenBtn = Switch(scroll, "Flatten Edges",
            "Ramp the rim down to 0 over a few grid cells.", () => B.flattenBorder = !B.flattenBorder);
        averageBtn = Switch(scroll, "Average Edges",
            "Average the pixels " + 5 +
            "px in from every side and write that value across the whole " +
            5 + "px border, so the rim sits at the image's " +
            "typical edge height. Works with Flatten Edges.", () => B.averageEdges = !B.averageEdges);
        hideBlackBtn = Switch(scroll, "Hide Black",
            "Leave solid black (0) areas out of the mesh: their triangles are not drawn and do not " +
            "export. Import a circle on black and the LightMesh is a disc. Changing the black areas " +
            "reloads the mesh.", () => B.hideBlack = !B.hideBlack);

        var stair = new VisualElement();
        stair.AddToClassList("slider-row");
        stair.style.marginTop = 10f;
        var stairHead = new VisualElement();
        stairHead.AddToClassList("slider-head");
        var stairLabel = new Label("Stair Step");
        stairLabel.AddToClassList("slider-label");
        stairHead.Add(stairLabel);
        stairValue = new Label();
        stairValue.AddToClassList("slider-value");
        stairHead.Add(stairValue);
        stair.Add(stairHead);
        // The slider is continuous from 0 to 20; the handler rounds it to a whole number of
        // levels.
        stairSlider = new Slider(0f, 20f)
        {
            direction = SliderDirection.Horizontal
        };
        // The label updates on every move, but the builder and mesh change only when the rounded
        // value differs. Dragging from 3.2 to 3.4 rounds to 3 both times, so no refresh happens; a
        // value of 0 shows as Off.
        stairSlider.RegisterValueChangedCallback(e =>
        {
            int v = Mathf.RoundToInt(e.newValue);
            stairValue.text = v == 0 ? "Off" : v.ToString();
            if (syncing || B == null || v == B.stairSteps) return;
            B.stairSteps = v; tool.RequestRefresh();
        });
        stair.Add(stairSlider);
        stair.Add(Note("Rounds every height to the nearest of this many levels (up to " +
                       20 + ") - a terraced look. Off = smooth."));
        scroll.Add(stair);

        scroll.Add(Rule());

        // ---------- texture (the Overlay layer image) ----------
        scroll.Add(Heading("TEXTURE"));
        // The option values "0", "1" and "2" are parsed back to the builder's texture mode; text
        // that does not parse falls back to mode 0 (Source). The gradient builder is shown only
        // for mode 2.
        textureSeg = new SegmentedControl(theme) { onChange = v =>
        {
            if (syncing || B == null) return;
            if (!int.TryParse(v, out int mode)) mode = 0;
            if (gradientList != null) gradientList.SetShown(mode == 2);
            B.SetTextureMode(mode);
        }};
        scroll.Add(textureSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "0",
                label = "Source",
                tooltip = "The color layer shows the image as it was loaded." },
            new SegmentedControl.Option { value = "1",
                label = "Height",
                tooltip = "The color layer shows the blurred / squared / hexed grayscale image the height is built from." },
            new SegmentedControl.Option { value = "2",
                label = "Gradient",
                tooltip = "The color layer shows the height painted through a gradient: low ground " +
                          "the left end, high ground the right." }
        }, "0"));
        scroll.Add(Note("Overwrites the Overlay layer with the chosen image. The Original and Heightmap " +
                        "layers are kept underneath, hidden."));
        // The gradient builder sits under that note so it appears when the Gradient tab is picked.
        if (gradientList == null) gradientList = GetComponent<LightMeshGradientList>();
        // Reuses a gradient list already on this GameObject, or adds one, so Build always has one
        // to fill in.
        if (gradientList == null) gradientList = gameObject.AddComponent<LightMeshGradientList>();
        // Build runs here, after the texture note, so the gradient controls sit directly under the
        // Texture section in the scroll view.
        gradientList.Build(scroll, tool, this, theme);

        scroll.Add(Rule());

        // ---------- resolution ----------
        scroll.Add(Heading("RESOLUTION"));
        // Unlike the texture handler, a value that does not parse is ignored rather than
        // defaulted. It calls tool.RefreshNow(true) instead of the RequestRefresh used by the
        // switches and slider.
        resolutionSeg = new SegmentedControl(theme) { onChange = v =>
        {
            if (syncing || B == null) return;
            if (!int.TryParse(v, out int t)) return;
            B.tessellation = t;
            tool.RefreshNow(true);
        }};
        scroll.Add(resolutionSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "-1",   label = "65K",
                tooltip = "Under 65,000 triangles for the whole mesh - the grid is sized from the image " +
                          "shape. For games, phones and AR." },
            new SegmentedControl.Option { value = "256",  label = "256",  tooltip = "256 vertices along the long side." },
            new SegmentedControl.Option { value = "512",  label = "512",  tooltip = "512 vertices along the long side." },
            new SegmentedControl.Option { value = "1024", label = "1024", tooltip = "1024 vertices along the long side. Heavy." },
            new SegmentedControl.Option { value = "0",    label = "Pixel", tooltip = "One vertex per pixel (up to 2048)." }
        }, "512"));
        // For a regular grid with two triangles per cell, 181 x 181 vertices give 180 x 180 x 2 =
        // 64,800 triangles, just under 65,000. On the same grid, 256 x 256 gives 255 x 255 x 2 =
        // 130,050.
        scroll.Add(Note("65K keeps the whole mesh under 65,000 triangles (a square image gets about 181 x 181). " +
                        "256 is already about 130,000. Changing resolution RELOADS the mesh - paint on it is lost."));

        scroll.Add(Rule());

        // ---------- height pipeline (where the height comes from) ----------
        scroll.Add(Heading("HEIGHT"));
        allLayersBtn = Switch(scroll, "Height From All Layers",
            "On: the height is read from the Heightmap layer with every visible layer above it laid over " +
            "it - decals, Tracks, Vines, Mecha Lines, the Vector layer and anything you paint on other " +
            "layers. Hide a layer to leave it out. The Original and Overlay layers never count. " +
            "Off: the Heightmap layer alone.", () => B.heightFromAllLayers = !B.heightFromAllLayers);
        pbrAddBtn = Switch(scroll, "Add PBR Height",
            "On: the relief in the PBR Height channel - decal bolts and vents, PBR Tracks, the Height " +
            "brush - is added on top as real geometry. What Heightmap to PBR Heightmap wrote is left " +
            "out, so the height is never doubled.",
            () => B.addPbrHeight = !B.addPbrHeight);
        scroll.Add(Note("Both are read when the mesh updates: press Update on the top bar after adding " +
                        "a decal or painting, or change any setting."));
        var rebuildHeightBtn = SidebarButton("Rebuild Height From Layers",
            "Read the Heightmap layer - paint on it (black to lower, white to raise, blur, add a logo) - " +
            "and rebuild the relief from it. Only when pressed. Blur, Type and the other settings keep " +
            "what you painted and work on top of it.");
        // Controls are re-synced only when the builder reports success, since a failed rebuild
        // leaves the settings unchanged.
        rebuildHeightBtn.clicked += () =>
        {
            if (B != null && B.RebuildHeightFromLayers()) SyncFromBuilder();
        };
        scroll.Add(rebuildHeightBtn);

        var toPbrBtn = SidebarButton("Heightmap to PBR Heightmap",
            "Write the current height (with blur, type, stair step and all) into the PBR Height channel.");
        // The return value of HeightmapToPbr is not used, and the controls are not re-synced
        // afterwards.
        toPbrBtn.clicked += () => { if (B != null) B.HeightmapToPbr(); };
        scroll.Add(toPbrBtn);

        var fromPbrBtn = SidebarButton("PBR Heightmap to Heightmap",
            "Build the mesh relief from the PBR Height channel - apply a PBR material, then press this " +
            "to see it as real geometry. Color and every other channel stay.");
        // As with the rebuild button, the controls are re-synced only when the builder returns
        // true.
        fromPbrBtn.clicked += () => { if (B != null && B.PbrToHeightmap()) SyncFromBuilder(); };
        scroll.Add(fromPbrBtn);

        scroll.Add(Rule());

        // ---------- freeze (turn it into a normal model) ----------
        scroll.Add(Heading("FREEZE"));
        var freezeRow = new VisualElement();
        freezeRow.style.flexDirection = FlexDirection.Row;
        var freezeBtn = SidebarButton("Freeze Model",
            "Turn this LightMesh into a normal model exactly as it looks - height baked in, layers " +
            "kept. The LightMesh settings stop applying.");
        freezeBtn.clicked += () =>
        {
            // Freezing goes through the tool's settings panel. The button does nothing if either
            // the tool or that panel is missing.
            if (tool != null && tool.settingsPanel != null) tool.settingsPanel.FreezeModel();
        };
        // flexGrow 1 with flexBasis 0 gives the two freeze buttons equal widths however long their
        // labels are.
        freezeBtn.style.flexGrow = 1f; freezeBtn.style.flexBasis = 0f; freezeBtn.style.marginRight = 4f;
        freezeRow.Add(freezeBtn);
        var freezeWideBtn = SidebarButton("Freeze Watertight",
            "The same model closed into a solid - side walls and a back plate - then the UVs are " +
            "rebaked and you choose where to save it.");
        freezeWideBtn.clicked += () =>
        {
            if (tool != null && tool.settingsPanel != null) tool.settingsPanel.FreezeWatertight();
        };
        freezeWideBtn.style.flexGrow = 1f; freezeWideBtn.style.flexBasis = 0f;
        freezeRow.Add(freezeWideBtn);
        scroll.Add(freezeRow);
        scroll.Add(Note("Freeze replaces the LightMesh with a plain model: what you see is what you keep. " +
                        "Watertight adds walls and a back, rebakes the UVs and asks where to save."));

        scroll.Add(Rule());

        // ---------- image / start over ----------
        scroll.Add(Heading("IMAGE"));
        var navRow = new VisualElement();
        navRow.style.flexDirection = FlexDirection.Row;
        var prevBtn = SidebarButton("<", "Previous image in this folder (wraps around)");
        // StepFolder(-1) and StepFolder(1) move backward and forward through the folder.
        prevBtn.clicked += () => { if (tool != null && tool.settingsPanel != null) tool.settingsPanel.StepFolder(-1); };
        prevBtn.style.width = 36;
        navRow.Add(prevBtn);
        var newBtn = SidebarButton("Start Over...", "Choose a different image and generate a new LightMesh. " +
                                                    "Nothing is replaced until you press Generate Mesh.");
        newBtn.clicked += () =>
        {
            // Falls back to opening the picker window when the tool has no settings panel.
            if (tool != null && tool.settingsPanel != null) tool.settingsPanel.StartOver();
            else if (tool != null && tool.pickerWindow != null) tool.pickerWindow.SetOpen(true);
        };
        newBtn.style.flexGrow = 1f; newBtn.style.marginLeft = 4f; newBtn.style.marginRight = 4f;
        navRow.Add(newBtn);
        var nextBtn = SidebarButton(">", "Next image in this folder (wraps around)");
        nextBtn.clicked += () => { if (tool != null && tool.settingsPanel != null) tool.settingsPanel.StepFolder(1); };
        nextBtn.style.width = 36;
        navRow.Add(nextBtn);
        scroll.Add(navRow);
        scroll.Add(Note("The arrows load the previous or next image in the same folder, with these " +
                        "settings and this height."));

        var blankBtn = SidebarButton("Blank Canvas", "Start a new LightMesh from a black square - no image. " +
                                     "Draw on it (white raises), then press Update on the top bar. " +
                                     "Replaces this LightMesh: press twice.");
        blankBtn.clicked += () =>
        {
            if (tool == null) return;
            // This is a two-click confirmation that applies only when a heightmap mesh already
            // exists. The first click opens a 4-second window on unscaled time and returns. A
            // click at t=10 sets the limit to 14; a second click at t=12 fails the test (12 > 14
            // is false) and goes ahead.
            if (B != null && B.HasHeightmapMesh() && Time.unscaledTime > blankConfirmUntil)
            {
                blankConfirmUntil = Time.unscaledTime + 4f;
                var bar = tool.statusBar;
                // The status bar is optional; without it, the first click still only arms the
                // confirmation.
                if (bar != null) bar.SetStatus("LightMesh: Blank Canvas REPLACES this LightMesh and its " +
                                               "paint. Click Blank Canvas again to go ahead.");
                return;
            }
            // Resetting to -1 means the next Blank Canvas click on an existing mesh needs
            // confirming again.
            blankConfirmUntil = -1f;
            tool.StartBlank();
            SyncFromBuilder();
        };
        scroll.Add(blankBtn);
        scroll.Add(Note("Blank Canvas: draw the height with the regular brushes on the Heightmap layer " +
                        "(shown and selected for you), white up, black down, then Update. Turn on " +
                        "Hide Black to keep only what you drew."));

        // built must be set before SyncFromBuilder, because SyncFromBuilder returns at once while
        // it is false.
        built = true;
        SyncFromBuilder();
    }

    /// <summary>
    /// Unscaled time until which a second Blank Canvas click is treated as confirmed; -1 means no
    /// window is pending.
    /// </summary>
    float blankConfirmUntil = -1f;

    /// <summary>
    /// Copies every builder setting into the controls, so the panel stays correct after the builder
    /// changes outside it. It is also called after each switch click, rebuild or blank start.
    /// </summary>
    public void SyncFromBuilder()
    {
        if (!built || B == null) return;
        // Any change event raised by the SetValue calls below is dropped by the handlers while
        // this flag is set.
        syncing = true;
        SetSwitch(invertBtn, B.invert);
        SetSwitch(normalizeBtn, B.normalize);
        SetSwitch(flattenBtn, B.flattenBorder);
        SetSwitch(averageBtn, B.averageEdges);
        SetSwitch(hideBlackBtn, B.hideBlack);
        SetSwitch(allLayersBtn, B.heightFromAllLayers);
        SetSwitch(pbrAddBtn, B.addPbrHeight);
        // SetValueWithoutNotify skips the value callback, so the label text is written here by
        // hand with the same Off rule.
        stairSlider.SetValueWithoutNotify(B.stairSteps);
        stairValue.text = B.stairSteps == 0 ? "Off" : B.stairSteps.ToString();
        textureSeg.SetValue(B.textureMode.ToString());
        if (gradientList != null)
        {
            gradientList.SetShown(B.textureMode == 2);
            gradientList.Sync();
        }
        // The tessellation number must match an option value as text, for example -1 becomes "-1"
        // and selects 65K.
        resolutionSeg.SetValue(B.tessellation.ToString());
        syncing = false;
    }

    // ---------- small builders ----------
    Button Switch(VisualElement parent, string text, string tip, System.Action flip)
    {
        var btn = new Button();
        btn.clicked += () =>
        {
            if (B == null) return;
            flip();
            SyncFromBuilder();
            tool.RequestRefresh();
        };
        btn.text = text;
        btn.tooltip = tip;
        btn.AddToClassList("tbtn");
        btn.AddToClassList("tbtn-edged");
        btn.style.marginTop = 4f;
        parent.Add(btn);
        return btn;
    }

    /// <summary>
    /// Shows a button's state through styling only. On sets the accent text colour and a 1-pixel
    /// accent border; off clears those inline values with StyleKeyword.Null so the stylesheet's
    /// values apply again.
    /// </summary>
    public void SetSwitch(Button b, bool on)
    {
        if (b == null) return;
        // The theme is looked up here again when it is missing. Without a theme, the fixed orange
        // fallback is used and no border colour is set.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);
        if (on)
        {
            b.AddToClassList("accent-vivid-fg");
            b.style.color = accent;
            b.style.borderTopWidth = 1f;
            b.style.borderRightWidth = 1f;
            b.style.borderBottomWidth = 1f;
            b.style.borderLeftWidth = 1f;
            if (theme != null) theme.SetBorderColor(b, accent);
        }
        else
        {
            b.RemoveFromClassList("accent-vivid-fg");
            b.style.color = Color.white;
            b.style.borderTopWidth = StyleKeyword.Null;
            b.style.borderRightWidth = StyleKeyword.Null;
            b.style.borderBottomWidth = StyleKeyword.Null;
            b.style.borderLeftWidth = StyleKeyword.Null;
            b.style.borderTopColor = StyleKeyword.Null;
            b.style.borderRightColor = StyleKeyword.Null;
            b.style.borderBottomColor = StyleKeyword.Null;
            b.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    /// <summary>
    /// Unlike Switch, this does not add the button to any parent; each caller adds it itself.
    /// </summary>
    static Button SidebarButton(string text, string tooltip)
    {
        var btn = new Button();
        btn.text = text;
        btn.tooltip = tooltip;
        btn.AddToClassList("tbtn");
        btn.AddToClassList("tbtn-edged");
        btn.style.marginTop = 8f;
        btn.style.height = 30f;
        return btn;
    }

    static Label Heading(string text) => SidebarSliderRow.Heading(text);

    /// <summary>
    /// whiteSpace Normal lets long notes wrap within the sidebar width instead of running off in
    /// one line.
    /// </summary>
    static Label Note(string text)
    {
        var l = new Label(text);
        l.AddToClassList("tint-note");
        l.style.marginTop    = 2f;
        l.style.marginBottom = 6f;
        l.style.whiteSpace   = WhiteSpace.Normal;
        return l;
    }

    /// <summary>
    /// A 1-pixel divider line in white at 8% opacity, with more space above than below.
    /// </summary>
    static VisualElement Rule()
    {
        return new VisualElement { style = {
            height = 1f, marginTop = 14f, marginBottom = 4f,
            backgroundColor = new Color(1f, 1f, 1f, 0.08f) } };
    }
}
