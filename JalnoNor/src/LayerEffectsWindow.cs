/*
 * Builds and runs a floating UI Toolkit panel that edits one layer's effect settings held in a
 * LayerEffectsRegistry. Initialize resolves the host element, builds the window chrome once and
 * subscribes to paint and layer events; Open then points the window at a layer index and fills the
 * controls from that layer's settings. Each tab switch tears down and rebuilds the page, and every
 * row's callback re-fetches the settings, writes its field and reports the change to the registry.
 * A shared suppress flag stops programmatic fills from echoing back as edits. Color rows arm a
 * target string, so brush-color events from the picker go into that effect until it is disarmed,
 * the window closes or another layer is opened.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Layer Effects: per-layer drop shadow, inner shadow, outer glow, stroke,
/// color overlay, and thin-film interference.
///
/// The window is a docked, non-modal floating panel, exactly like Stroke
/// Settings / Selection Tools: drag it by its header, close it with the
/// red box, or press Escape. Every slider change notifies the registry,
/// so sliding previews immediately.
///
/// While the window is open, clicking one of its color swatches and then
/// picking a color in the picker sends that color to the effect instead
/// of the brush. The binding is shown by the Pick button's highlight and
/// a status message, so nobody is left wondering which swatch the picker
/// is driving.
/// </summary>
public class LayerEffectsWindow : MonoBehaviour
{
    /// <summary>
    /// Registry, layer manager and paint engine are overwritten by Initialize. The status bar and
    /// theme are not: the theme is looked up only if it is still null there, and a null status bar
    /// makes Report fall back to the console.
    /// </summary>
    [Header("Data")]
    public LayerEffectsRegistry registry;
    public LayerManager layerManager;
    public PaintEngine paintEngine;
    public StatusBarController statusBar;
    public UIThemeController theme;

    /// <summary>
    /// textColor styles row labels. textDimColor styles value readouts, borders and the hint.
    /// armedColor is the Pick highlight used only when no theme is available.
    /// </summary>
    public Color textColor    = new Color(0.86f, 0.88f, 0.93f);
    public Color textDimColor = new Color(0.62f, 0.65f, 0.72f);
    public Color armedColor   = new Color(0.30f, 0.55f, 0.85f);

    /// <summary>
    /// appRoot receives the Escape handler; host is the element the window is added to, so its
    /// content rect bounds dragging and centering.
    /// </summary>
    private VisualElement appRoot;
    private VisualElement host;
    private VisualElement window;
    private VisualElement header;
    public  Button        closeBox;
    private Label         titleLabel;
    private Toggle        masterToggle;
    private SegmentedControl tabs;
    private VisualElement page;
    private Button        pickBtn;
    private Label         hint;

    private bool  open;
    /// <summary>
    /// suppress is raised while controls are filled from settings, so value events are not written
    /// back or sent to the registry. suppressColorEcho is raised only while ArmColorPick seeds the
    /// brush color.
    /// </summary>
    private bool  suppress;
    private bool  suppressColorEcho;
    private bool  dragging;
    private int   dragPointerId = -1;
    /// <summary>
    /// userMoved turns off auto-centering for good once the header has been dragged. wantCenter
    /// keeps a centering request alive until the layout has real sizes.
    /// </summary>
    private bool  userMoved;
    private bool  wantCenter;

    private UIDocument    uiDocument;

    // Interference colour strip (film tab).
    private VisualElement filmStrip;
    /// <summary>
    /// Created on first use, reused by every later refresh, and destroyed in OnDestroy.
    /// </summary>
    private Texture2D     filmStripTex;

    public int    layerIndex = -1;          // -1 = no layer selected
    /// <summary>
    /// Only ColorRow targets are ever armed; the film tab builds no color row, so it never becomes
    /// a target.
    /// </summary>
    public string armedColorTarget = "";    // "" | "shadow" | "inner" | "glow" | "stroke" | "overlay"
    private string currentTab = "shadow";
    /// <summary>
    /// Each page builds at most one color row, so this holds zero or one swatch for the tab
    /// currently shown.
    /// </summary>
    private readonly List<VisualElement> pageSwatches = new List<VisualElement>();

    // -------------------- lifecycle --------------------

    public void Initialize(UIDocument doc, LayerEffectsRegistry reg,
                           LayerManager manager, PaintEngine engine)
    {
        // Order matters: host and theme must be resolved before BuildWindow, because the window is
        // added to host and the segmented controls and checkboxes take the theme.
        uiDocument = doc;
        registry = reg;
        layerManager = manager;
        paintEngine = engine;

        VisualElement root = doc.rootVisualElement;
        // Falls back to the document root when no "app" element exists, and host falls back to
        // appRoot when there is no viewport overlay.
        appRoot = root.Q("app") ?? root;
        host = root.Q("viewport-overlay") ?? appRoot;

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        BuildWindow();

        if (paintEngine != null)
        {
            paintEngine.OnPaintCleared += HandlePaintCleared;
            paintEngine.OnBrushColorSet += OnBrushColorSet;
        }
        if (layerManager != null)
            layerManager.OnLayersChanged += HandleLayersChanged;

        // Registered in the trickle-down phase on the root, so Escape reaches this handler before
        // the focused control does; the handler can then stop it.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        // Starts hidden with no armed target. layerIndex is still -1 here, so the page built above
        // is empty.
        SetOpen(false);
    }

    /// <summary>
    /// Mirrors the subscriptions made in Initialize. The strip texture uses HideAndDontSave, which
    /// keeps Unity from unloading it, so it is released explicitly here.
    /// </summary>
    private void OnDestroy()
    {
        if (filmStripTex != null) Object.Destroy(filmStripTex);
        if (paintEngine != null)
        {
            paintEngine.OnPaintCleared -= HandlePaintCleared;
            paintEngine.OnBrushColorSet -= OnBrushColorSet;
        }
        if (layerManager != null)
            layerManager.OnLayersChanged -= HandleLayersChanged;
    }

    /// <summary>Point the window at a layer and show it.</summary>
    public void Open(int index)
    {
        // An index outside the current layer list is ignored and leaves the window in its previous
        // state.
        if (registry == null || layerManager == null) return;
        if (index < 0 || index >= layerManager.GetLayerCount()) return;

        layerIndex = index;
        // Clearing the binding means a pick armed for the previous layer cannot recolor the new
        // one. The controls are filled before the window is shown.
        armedColorTarget = "";
        RefreshTitle();
        FillFromSettings();
        SetOpen(true);
    }

    public bool IsOpen() { return open; }

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;

        // Closing always drops the color binding, so later picker colors go only to the brush.
        // OnBrushColorSet also checks open.
        if (!open)
        {
            armedColorTarget = "";
            RefreshPickButton();
            return;
        }
        // wantCenter is set before the call so that, if the layout is not measured yet,
        // CenterWindow can defer itself and still center later.
        if (!userMoved) { wantCenter = true; CenterWindow(); }
    }

    public void Close()
    {
        SetOpen(false);
    }

    private void HandlePaintCleared()
    {
        // With the index at -1, Settings() returns null, so no row callback or color event can
        // reach a layer while the paint is cleared.
        layerIndex = -1;
        if (open) SetOpen(false);
    }

    private void HandleLayersChanged()
    {
        if (!open) return;
        // A deletion can leave the stored index past the end. Otherwise the title and controls are
        // re-read for whatever layer now sits at that index.
        if (layerIndex < 0 || layerIndex >= layerManager.GetLayerCount())
        {
            SetOpen(false);
            return;
        }
        RefreshTitle();
        FillFromSettings();
    }

    private void RefreshTitle()
    {
        if (titleLabel == null) return;
        // Example: a layer named "Base" gives "Layer Effects - Base"; an empty name or no layer
        // gives the plain title.
        string name = (layerManager != null && layerIndex >= 0)
            ? layerManager.GetLayerName(layerIndex) : "";
        titleLabel.text = string.IsNullOrEmpty(name)
            ? "Layer Effects" : "Layer Effects - " + name;
    }

    // -------------------- window build --------------------

    private void BuildWindow()
    {
        // Rebuilding removes the previous window first, so only one copy sits under the host.
        if (window != null) window.RemoveFromHierarchy();

        window = new VisualElement();
        window.name = "layer-effects-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = 400;
        window.style.display = DisplayStyle.None;

        // Header (drag + close box + title), same as Stroke Settings.
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");

        // OnHeaderDown ignores presses on this button and its child, so clicking it closes the
        // window instead of starting a drag.
        closeBox = WindowChromeButtons.CreateCloseButton(
            () => Close(), "Close (the effects stay on the layer)");
        header.Add(closeBox);

        titleLabel = new Label("Layer Effects");
        titleLabel.AddToClassList("mesh-panel-title");
        // Title and spacer ignore picking, so presses on them land on the header itself and start
        // a drag.
        titleLabel.pickingMode = PickingMode.Ignore;
        header.Add(titleLabel);

        VisualElement headerSpacer = new VisualElement();
        headerSpacer.AddToClassList("spacer");
        headerSpacer.pickingMode = PickingMode.Ignore;
        header.Add(headerSpacer);

        header.RegisterCallback<PointerDownEvent>(OnHeaderDown, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp, TrickleDown.NoTrickleDown);

        window.Add(header);

        VisualElement content = new VisualElement();
        content.style.marginLeft = 12;
        content.style.marginRight = 12;
        content.style.marginTop = 8;
        content.style.marginBottom = 10;
        window.Add(content);

        // Master switch.
        masterToggle = MakeToggle("Effects on",
            "The fx switch for this layer: off keeps every setting but draws nothing.");
        // The master switch calls SetEnabled directly instead of going through Changed. The
        // per-effect flags stay as they are.
        masterToggle.RegisterValueChangedCallback(evt =>
        {
            if (suppress || registry == null) return;
            registry.SetEnabled(layerIndex, evt.newValue);
            RefreshTabLabels();
        });
        content.Add(masterToggle);

        // Tabs.
        tabs = new SegmentedControl(theme);
        List<SegmentedControl.Option> opts = new List<SegmentedControl.Option>();
        opts.Add(Opt("shadow", "Shadow", "Drop Shadow: a soft, offset copy of the layer's shape under it"));
        opts.Add(Opt("inner", "Inner", "Inner Shadow: darkens the inside edge of the shape, like a cut-out"));
        opts.Add(Opt("glow", "Glow", "Outer Glow: a soft halo of color around the shape"));
        opts.Add(Opt("stroke", "Stroke", "Stroke: a solid outline around the shape"));
        opts.Add(Opt("overlay", "Overlay", "Color Overlay: tints every painted pixel of the layer one color"));
        opts.Add(Opt("film", "Film", "Film: thin-film interference - a prismatic band or edge sheen, like oil on water or a coating on glass / polished metal"));
        // currentTab is the key BuildPage switches on, so a tab change both records the tab and
        // rebuilds its rows from scratch.
        tabs.onChange = value => { currentTab = value; BuildPage(); };
        // currentTab survives rebuilds, so a rebuilt window reopens on the last tab shown.
        VisualElement tabsView = tabs.Build(opts, currentTab);
        tabsView.style.marginTop = 6;
        tabsView.style.marginBottom = 6;
        content.Add(tabsView);

        // Page area (rebuilt per tab).
        page = new VisualElement();
        content.Add(page);

        // Hint text for the current tab.
        hint = new Label("");
        hint.style.fontSize = 10;
        hint.style.color = textDimColor;
        hint.style.whiteSpace = WhiteSpace.Normal;
        hint.style.marginTop = 6;
        hint.pickingMode = PickingMode.Ignore;
        content.Add(hint);

        // Bottom row: remove all.
        VisualElement bottom = new VisualElement();
        bottom.style.flexDirection = FlexDirection.Row;
        bottom.style.justifyContent = Justify.FlexEnd;
        bottom.style.marginTop = 8;

        Button removeAll = new Button();
        removeAll.text = "Remove All";
        removeAll.tooltip = "Strip every effect from this layer";
        removeAll.AddToClassList("mesh-btn-row");
        removeAll.style.fontSize = 10;
        removeAll.clicked += () =>
        {
            if (registry == null) return;
            // After clearing, FillFromSettings rebuilds the master toggle, tab stars and page from
            // whatever the registry then returns for the layer.
            registry.Clear(layerIndex);
            FillFromSettings();
            Report("Layer effects removed.");
        };
        bottom.Add(removeAll);
        content.Add(bottom);

        // While layerIndex is -1, Settings() is null and the page stays empty until Open fills it.
        BuildPage();

        // With no host the window is never parented; CenterWindow then returns early because it
        // has no parent to measure.
        if (host != null) host.Add(window);
    }

    private SegmentedControl.Option Opt(string value, string label, string tip)
    {
        return new SegmentedControl.Option { value = value, label = label, tooltip = tip };
    }

    // -------------------- settings access --------------------

    private LayerEffectSettings Settings()
    {
        // Null whenever there is no registry or no layer. Otherwise the result of
        // registry.GetOrCreate for the current index is returned.
        if (registry == null || layerIndex < 0) return null;
        return registry.GetOrCreate(layerIndex);
    }

    private void BuildPage()
    {
        if (page == null) return;
        // pickBtn is reset so RefreshPickButton does nothing on pages without a color row, such as
        // film; ColorRow sets it again when it builds one.
        page.Clear();
        pageSwatches.Clear();
        pickBtn = null;

        LayerEffectSettings s = Settings();
        if (s == null) return;

        // Held for the whole page build as a guard: any value event raised while rows are
        // populated is not treated as a user edit.
        suppress = true;
        switch (currentTab)
        {
            case "shadow":
                // Row lambdas call Settings() again instead of capturing s, so they act on the
                // layer selected when the edit happens. On/off switches are structural and also
                // refresh the tab stars; sliders are not.
                OnRow("Drop Shadow", s.shadowOn, v => { Settings().shadowOn = v; Changed(true); });
                ColorRow("Color", s.shadowColor, "shadow");
                // Fractions are shown as 0–100 and stored as 0–1: for example, slider 75 stores
                // 0.75, and a stored 0.456 opens at 45.6.
                SliderRow("Opacity", 0f, 100f, s.shadowOpacity * 100f, v => { Settings().shadowOpacity = v / 100f; Changed(false); });
                SliderRow("Angle", 0f, 360f, s.shadowAngle, v => { Settings().shadowAngle = v; Changed(false); });
                SliderRow("Distance", 0f, 100f, s.shadowDistance, v => { Settings().shadowDistance = v; Changed(false); });
                SliderRow("Size", 0f, 100f, s.shadowSize, v => { Settings().shadowSize = v; Changed(false); });
                SliderRow("Spread", 0f, 100f, s.shadowSpread * 100f, v => { Settings().shadowSpread = v / 100f; Changed(false); });
                SetHint("Sizes are in pixels of a 1K texture, so the look keeps its size at any resolution. On a 3D model the offset follows each UV island's own up; in 2D mode it is Photoshop's.");
                break;

            case "inner":
                OnRow("Inner Shadow", s.innerOn, v => { Settings().innerOn = v; Changed(true); });
                ColorRow("Color", s.innerColor, "inner");
                SliderRow("Opacity", 0f, 100f, s.innerOpacity * 100f, v => { Settings().innerOpacity = v / 100f; Changed(false); });
                SliderRow("Angle", 0f, 360f, s.innerAngle, v => { Settings().innerAngle = v; Changed(false); });
                SliderRow("Distance", 0f, 100f, s.innerDistance, v => { Settings().innerDistance = v; Changed(false); });
                SliderRow("Size", 0f, 100f, s.innerSize, v => { Settings().innerSize = v; Changed(false); });
                SetHint("Darkens the inside of the shape along the edge facing away from the light.");
                break;

            case "glow":
                OnRow("Outer Glow", s.glowOn, v => { Settings().glowOn = v; Changed(true); });
                ColorRow("Color", s.glowColor, "glow");
                SliderRow("Opacity", 0f, 100f, s.glowOpacity * 100f, v => { Settings().glowOpacity = v / 100f; Changed(false); });
                SliderRow("Size", 0f, 100f, s.glowSize, v => { Settings().glowSize = v; Changed(false); });
                SliderRow("Spread", 0f, 100f, s.glowSpread * 100f, v => { Settings().glowSpread = v / 100f; Changed(false); });
                SetHint("A soft halo around everything painted on this layer. Spread hardens its core.");
                break;

            case "stroke":
                OnRow("Stroke", s.strokeOn, v => { Settings().strokeOn = v; Changed(true); });
                ColorRow("Color", s.strokeColor, "stroke");
                SliderRow("Opacity", 0f, 100f, s.strokeOpacity * 100f, v => { Settings().strokeOpacity = v / 100f; Changed(false); });
                // The stroke size slider stops at 40, unlike the 0–100 size sliders on the other
                // tabs.
                SliderRow("Size", 0f, 40f, s.strokeSize, v => { Settings().strokeSize = v; Changed(false); });
                SetHint("A solid outline drawn outside the shape.");
                break;

            case "film":
                OnRow("Film (interference)", s.filmOn, v => { Settings().filmOn = v; Changed(true); });
                // filmMode 0 means Band and 1 means Edge; ModeRow rebuilds this page when it
                // changes.
                ModeRow(s.filmMode);
                SliderRow("Opacity", 0f, 100f, s.filmOpacity * 100f,
                          v => { Settings().filmOpacity = v / 100f; Changed(false); });
                // Thickness, Range and Saturation feed the colour strip, so they redraw it. Angle,
                // Width, Offset and Rim do not affect it.
                SliderRow("Thickness", 50f, 1200f, s.filmThickness,
                          v => { Settings().filmThickness = v; Changed(false); RefreshFilmStrip(); });
                SliderRow("Range", 0f, 1200f, s.filmRange,
                          v => { Settings().filmRange = v; Changed(false); RefreshFilmStrip(); });
                // Shown as 0–150 and stored as 0–1.5.
                SliderRow("Saturation", 0f, 150f, s.filmSaturation * 100f,
                          v => { Settings().filmSaturation = v / 100f; Changed(false); RefreshFilmStrip(); });
                // Only the sliders for the current shape are built: Angle, Width and Offset for
                // Band, and Rim for Edge.
                if (s.filmMode == 0)
                {
                    SliderRow("Angle", 0f, 360f, s.filmAngle,
                              v => { Settings().filmAngle = v; Changed(false); });
                    SliderRow("Width", 4f, 1024f, s.filmWidth,
                              v => { Settings().filmWidth = v; Changed(false); });
                    SliderRow("Offset", 0f, 100f, s.filmOffset * 100f,
                              v => { Settings().filmOffset = v / 100f; Changed(false); });
                }
                else
                {
                    SliderRow("Rim", 1f, 100f, s.filmEdgeSize,
                              v => { Settings().filmEdgeSize = v; Changed(false); });
                }
                FilmStripRow();
                SetHint("Thickness is the film in nanometres; the strip shows the colours the band runs through from Thickness to Thickness + Range. Band = a prismatic stripe across the layer. Edge = thin at the rim, thick inside, like a drop of oil.");
                break;

            default: // overlay
                OnRow("Color Overlay", s.overlayOn, v => { Settings().overlayOn = v; Changed(true); });
                ColorRow("Color", s.overlayColor, "overlay");
                SliderRow("Opacity", 0f, 100f, s.overlayOpacity * 100f, v => { Settings().overlayOpacity = v / 100f; Changed(false); });
                SetHint("Tints the layer's painted pixels. Transparent pixels stay transparent.");
                break;
        }
        suppress = false;

        RefreshPickButton();
    }

    private void SetHint(string text)
    {
        if (hint != null) hint.text = text;
    }

    /// <summary>A setting changed: notify the registry, update tab dots.</summary>
    private void Changed(bool structural)
    {
        // Updates made while a page is being filled are dropped here, as a second guard after the
        // row callbacks' own check.
        if (suppress || registry == null) return;
        registry.NotifyChanged(structural);
        if (structural) RefreshTabLabels();
    }

    /// <summary>Pull the pointed layer's settings into the tab strip + page.</summary>
    private void FillFromSettings()
    {
        LayerEffectSettings s = Settings();
        suppress = true;
        // With no settings available, the switch shows on. SetValueWithoutNotify skips the
        // callback, and Refresh redraws the custom checkbox to match.
        if (masterToggle != null) masterToggle.SetValueWithoutNotify(s == null || s.enabled);
        if (masterToggle != null) CheckboxToggle.Refresh(masterToggle, theme);
        suppress = false;

        RefreshTabLabels();
        BuildPage();
    }

    /// <summary>Mark tabs whose effect is on with a star.</summary>
    private void RefreshTabLabels()
    {
        // Example: with only the glow and film effects switched on, the tabs read "Glow *" and
        // "Film *" and all the others are plain.
        if (tabs == null) return;
        LayerEffectSettings s = Settings();
        bool shadowOn  = s != null && s.shadowOn;
        bool innerOn   = s != null && s.innerOn;
        bool glowOn    = s != null && s.glowOn;
        bool strokeOn  = s != null && s.strokeOn;
        bool overlayOn = s != null && s.overlayOn;
        bool filmOn    = s != null && s.filmOn;

        tabs.SetLabel("shadow",  shadowOn  ? "Shadow *" : "Shadow");
        tabs.SetLabel("inner",   innerOn   ? "Inner *" : "Inner");
        tabs.SetLabel("glow",    glowOn    ? "Glow *" : "Glow");
        tabs.SetLabel("stroke",  strokeOn  ? "Stroke *" : "Stroke");
        tabs.SetLabel("overlay", overlayOn ? "Overlay *" : "Overlay");
        tabs.SetLabel("film",    filmOn    ? "Film *" : "Film");
    }

    // -------------------- film tab widgets --------------------

    /// <summary>Segmented Band / Edge shape switch (changes the visible page).</summary>
    private void ModeRow(int mode)
    {
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginBottom = 4;

        Label label = new Label("Shape");
        label.style.width = 68;
        label.style.fontSize = 11;
        label.style.color = textColor;
        label.pickingMode = PickingMode.Ignore;
        row.Add(label);

        SegmentedControl seg = new SegmentedControl(theme);
        List<SegmentedControl.Option> opts = new List<SegmentedControl.Option>();
        opts.Add(Opt("band", "Band", "A prismatic stripe across the layer (Angle / Width / Offset)"));
        opts.Add(Opt("edge", "Edge", "Thin at the shape's rim, thick inside (Rim)"));
        // "edge" stores 1 and anything else stores 0. The page is rebuilt so the Band and Edge
        // slider sets swap.
        seg.onChange = value =>
        {
            LayerEffectSettings s = Settings();
            if (s == null) return;
            s.filmMode = value == "edge" ? 1 : 0;
            Changed(false);
            BuildPage();
        };
        // The selection is taken from the stored mode: 1 selects Edge and any other value selects
        // Band.
        VisualElement segView = seg.Build(opts, mode == 1 ? "edge" : "band");
        segView.style.flexGrow = 1;
        row.Add(segView);

        page.Add(row);
    }

    /// <summary>Live gradient of the interference colours for the current band.</summary>
    private void FilmStripRow()
    {
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 4;

        Label label = new Label("Colors");
        label.style.width = 68;
        label.style.fontSize = 11;
        label.style.color = textColor;
        label.pickingMode = PickingMode.Ignore;
        row.Add(label);

        // Replaced on every film page build, so the strip that gets refreshed is the one now on
        // screen.
        filmStrip = new VisualElement();
        filmStrip.style.flexGrow = 1;
        filmStrip.style.height = 14;
        filmStrip.style.borderTopWidth = 1;
        filmStrip.style.borderBottomWidth = 1;
        filmStrip.style.borderLeftWidth = 1;
        filmStrip.style.borderRightWidth = 1;
        filmStrip.style.borderTopColor = textDimColor;
        filmStrip.style.borderBottomColor = textDimColor;
        filmStrip.style.borderLeftColor = textDimColor;
        filmStrip.style.borderRightColor = textDimColor;
        filmStrip.pickingMode = PickingMode.Ignore;
        row.Add(filmStrip);

        page.Add(row);
        RefreshFilmStrip();
    }

    /// <summary>
    /// Samples 128 film thicknesses evenly from Thickness to Thickness + Range. Example: with
    /// thickness 300 and range 600, pixel 0 samples 300 nm, pixel 127 samples 900 nm and pixel 64
    /// samples about 602 nm.
    /// </summary>
    private void RefreshFilmStrip()
    {
        LayerEffectSettings s = Settings();
        if (filmStrip == null || s == null) return;

        if (filmStripTex == null)
        {
            // A 128×1 texture without mipmaps; Clamp keeps the ends from wrapping into each other
            // when it is stretched across the row.
            filmStripTex = new Texture2D(128, 1, TextureFormat.RGBA32, false);
            filmStripTex.wrapMode = TextureWrapMode.Clamp;
            filmStripTex.hideFlags = HideFlags.HideAndDontSave;
        }
        for (int i = 0; i < 128; i++)
        {
            float t = i / 127f;
            Color c = LayerEffectSettings.ThinFilmColor(s.filmThickness + s.filmRange * t);
            // Each sample is blended from its grey (Rec. 601 luma weights) toward the full colour
            // by Saturation: 0 gives a grey strip and 1 gives the raw colours.
            float lum = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
            c = Color.Lerp(new Color(lum, lum, lum, 1f), c, s.filmSaturation);
            filmStripTex.SetPixel(i, 0, c);
        }
        // Apply uploads the changed pixels. The background is reassigned because a rebuilt strip
        // element has no image yet.
        filmStripTex.Apply();
        filmStrip.style.backgroundImage = new StyleBackground(filmStripTex);
    }

    // -------------------- widget helpers --------------------

    private Toggle MakeToggle(string label, string tip)
    {
        Toggle t = new Toggle();
        t.label = label;
        t.tooltip = tip;
        t.style.marginLeft = 0;
        t.style.marginTop = 2;
        t.style.marginBottom = 2;
        // Styles the toggle's own label element, if it has one, to match the rows built by hand.
        Label l = t.Q<Label>();
        if (l != null)
        {
            l.style.color = textColor;
            l.style.fontSize = 11;
            l.style.minWidth = 0;
            l.style.marginRight = 6;
        }
        CheckboxToggle.Attach(t, theme);
        return t;
    }

    private void OnRow(string label, bool value, System.Action<bool> onChange)
    {
        Toggle t = MakeToggle(label, "Switch this effect on or off for the layer");
        // The stored value is set without a change event, and Refresh redraws the checkbox
        // visuals. The callback still honours suppress.
        t.SetValueWithoutNotify(value);
        CheckboxToggle.Refresh(t, theme);
        t.RegisterValueChangedCallback(evt => { if (!suppress) onChange(evt.newValue); });
        page.Add(t);
    }

    private void SliderRow(string label, float min, float max, float value,
                           System.Action<float> onChange)
    {
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginBottom = 2;

        Label l = new Label(label);
        l.style.width = 68;
        l.style.fontSize = 11;
        l.style.color = textColor;
        l.pickingMode = PickingMode.Ignore;
        row.Add(l);

        // The slider clamps the stored value into its range; for example, a film thickness below
        // 50 sits at the left end.
        Slider s = new Slider(min, max, SliderDirection.Horizontal, 0f);
        s.value = Mathf.Clamp(value, min, max);
        s.style.flexGrow = 1;
        row.Add(s);

        // The readout rounds to whole numbers; for example, 45.6 shows as "46".
        Label val = new Label(Mathf.RoundToInt(value).ToString());
        val.style.width = 34;
        val.style.fontSize = 11;
        val.style.unityTextAlign = TextAnchor.MiddleRight;
        val.style.color = textDimColor;
        val.pickingMode = PickingMode.Ignore;
        row.Add(val);

        s.RegisterValueChangedCallback(evt =>
        {
            // The readout always follows the slider, but the setting changes only outside a page
            // fill.
            val.text = Mathf.RoundToInt(evt.newValue).ToString();
            if (!suppress) onChange(evt.newValue);
        });

        page.Add(row);
    }

    /// <summary>A color row: a swatch (click = pick this effect's color)
    /// plus a Pick button that arms the binding.</summary>
    private void ColorRow(string label, Color color, string target)
    {
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 2;
        row.style.marginBottom = 4;

        Label l = new Label(label);
        l.style.width = 68;
        l.style.fontSize = 11;
        l.style.color = textColor;
        l.pickingMode = PickingMode.Ignore;
        row.Add(l);

        VisualElement swatch = new VisualElement();
        swatch.style.width = 34;
        swatch.style.height = 18;
        swatch.style.marginRight = 8;
        swatch.style.borderTopWidth = 1;
        swatch.style.borderBottomWidth = 1;
        swatch.style.borderLeftWidth = 1;
        swatch.style.borderRightWidth = 1;
        swatch.style.borderTopColor = textDimColor;
        swatch.style.borderBottomColor = textDimColor;
        swatch.style.borderLeftColor = textDimColor;
        swatch.style.borderRightColor = textDimColor;
        // The swatch is always drawn opaque, because effect strength comes from the separate
        // Opacity slider.
        swatch.style.backgroundColor = new Color(color.r, color.g, color.b, 1f);
        swatch.tooltip = "Click to pick this color";
        swatch.RegisterCallback<ClickEvent>(evt => ArmColorPick(target), TrickleDown.NoTrickleDown);
        row.Add(swatch);
        pageSwatches.Add(swatch);

        // Stored in the field so RefreshPickButton can highlight it. The click toggles: it disarms
        // when this target is already armed and arms it otherwise.
        pickBtn = new Button();
        pickBtn.text = "Pick...";
        pickBtn.tooltip = "Open the color picker; the color you choose becomes this effect's color";
        pickBtn.AddToClassList("mesh-btn-row");
        pickBtn.style.fontSize = 10;
        pickBtn.clicked += () =>
        {
            if (armedColorTarget == target)
            {
                armedColorTarget = "";
                RefreshPickButton();
            }
            else
            {
                ArmColorPick(target);
            }
        };
        row.Add(pickBtn);

        page.Add(row);
    }

    /// <summary>Route the next picked colors to this effect's color.</summary>
    private void ArmColorPick(string target)
    {
        LayerEffectSettings s = Settings();
        // Nothing is armed without settings or a paint engine, because the seeding below needs
        // both.
        if (s == null || paintEngine == null) return;

        armedColorTarget = target;

        // Seed the picker with the effect's current color (opaque) so
        // sliding it edits rather than replaces what the effect already has.
        Color current = ColorFor(s, target);
        // The flag is raised around the seeding call, so OnBrushColorSet ignores any brush-color
        // event it raises instead of writing the same color back and notifying the registry.
        suppressColorEcho = true;
        paintEngine.SetBrushColorFromTool(new Color(current.r, current.g, current.b, 1f));
        suppressColorEcho = false;

        // The picker is opened when a swatch controller exists; without one, the binding still
        // stays armed for brush-color events from elsewhere.
        ColorSwatchController swatch = FindObjectOfType<ColorSwatchController>(true);
        if (swatch != null) swatch.Open();

        RefreshPickButton();
        Report("Pick the " + TargetName(target) + " color - it applies as you choose.");
    }

    private void OnBrushColorSet(Color c)
    {
        // Colors are redirected only while the window is open, a target is armed and the event is
        // not the seeding echo; otherwise they stay plain brush changes.
        if (!open || suppressColorEcho) return;
        if (string.IsNullOrEmpty(armedColorTarget)) return;

        LayerEffectSettings s = Settings();
        if (s == null) return;

        // Alpha is forced to 1 because each effect's strength is its Opacity setting. Any target
        // not listed falls through to the overlay color.
        Color rgb = new Color(c.r, c.g, c.b, 1f);
        switch (armedColorTarget)
        {
            case "shadow":  s.shadowColor  = rgb; break;
            case "inner":   s.innerColor   = rgb; break;
            case "glow":    s.glowColor    = rgb; break;
            case "stroke":  s.strokeColor  = rgb; break;
            default:        s.overlayColor = rgb; break;
        }
        // The swatches belong to the page shown, so they are recolored only when that page is the
        // armed target's tab.
        if (armedColorTarget == currentTab)
        {
            for (int i = 0; i < pageSwatches.Count; i++)
                pageSwatches[i].style.backgroundColor = rgb;
        }

        Changed(false);
    }

    /// <summary>
    /// Any target not listed, including an empty one, maps to the overlay color, matching
    /// OnBrushColorSet's fallback.
    /// </summary>
    private static Color ColorFor(LayerEffectSettings s, string target)
    {
        switch (target)
        {
            case "shadow": return s.shadowColor;
            case "inner":  return s.innerColor;
            case "glow":   return s.glowColor;
            case "stroke": return s.strokeColor;
            default:       return s.overlayColor;
        }
    }

    private static string TargetName(string target)
    {
        switch (target)
        {
            case "shadow": return "shadow";
            case "inner":  return "inner shadow";
            case "glow":   return "glow";
            case "stroke": return "stroke";
            default:       return "overlay";
        }
    }

    /// <summary>The Pick button is highlighted while its effect is armed.</summary>
    private void RefreshPickButton()
    {
        if (pickBtn == null) return;
        // The highlight appears only when the armed target is the tab shown. After switching tabs
        // the binding still applies, but this page's button reads "Pick...".
        bool armed = !string.IsNullOrEmpty(armedColorTarget) && armedColorTarget == currentTab;
        pickBtn.text = armed ? "Picking" : "Pick...";

        Color accent = theme != null ? theme.GetAccent() : armedColor;
        if (armed)
            pickBtn.style.backgroundColor = accent;
        else
            pickBtn.style.backgroundColor = StyleKeyword.Null;
    }

    // -------------------- window drag + keyboard --------------------

    private void OnHeaderDown(PointerDownEvent evt)
    {
        VisualElement target = evt.target as VisualElement;
        // Presses on the close box or its direct child are left alone so the button's click still
        // works.
        if (target != null && (target == closeBox || target.parent == closeBox))
            return;

        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move events arriving when the cursor runs off the narrow
        // header during a fast drag.
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnHeaderMove(PointerMoveEvent evt)
    {
        // Only the pointer that started the drag can move the window.
        if (!dragging || evt.pointerId != dragPointerId) return;
        Vector2 d = evt.deltaPosition;
        MoveWindowBy(d.x, d.y);
        evt.StopPropagation();
    }

    private void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(header, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    private void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        // Marks the window as placed by the user, which turns off auto-centering on later opens.
        userMoved = true;

        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        // Before any left/top is set, the resolved values can be NaN, so the laid-out position is
        // used as the starting point.
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;

        left += dx;
        top += dy;

        VisualElement parent = window.parent;
        if (parent != null)
        {
            // Keeps the window inside the parent's content. Example: a 1200-wide parent with a
            // 400-wide window allows left 0–800, so 850 clamps to 800. A window wider than its
            // parent stays pinned at 0.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }

        window.style.left = left;
        window.style.top = top;
    }

    private void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter) return;

        VisualElement parent = window.parent;
        if (parent == null) return;

        float w = window.layout.width;
        float h = window.layout.height;
        float pw = parent.contentRect.width;
        float ph = parent.contentRect.height;

        // Before the first layout, sizes are NaN or near zero, so centering waits for a geometry
        // change instead of using them.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || pw <= 1f || ph <= 1f)
        {
            window.RegisterCallback<GeometryChangedEvent>(OnGeometryForCenter, TrickleDown.NoTrickleDown);
            return;
        }

        // Example: a 1200×800 parent with a 400×300 window gives left 400 and top 250.
        window.style.left = Mathf.Max(0f, (pw - w) * 0.5f);
        window.style.top = Mathf.Max(0f, (ph - h) * 0.5f);
        wantCenter = false;
    }

    private void OnGeometryForCenter(GeometryChangedEvent evt)
    {
        // Unregistered first so the handler runs once; CenterWindow registers it again if the
        // layout is still not measured.
        window.UnregisterCallback<GeometryChangedEvent>(OnGeometryForCenter, TrickleDown.NoTrickleDown);
        CenterWindow();
    }

    private void OnRootKeyDown(KeyDownEvent evt)
    {
        if (open && evt.keyCode == KeyCode.Escape)
        {
            // The first Escape disarms a pending color pick and the next one closes the window.
            // When the window is closed, the key passes through.
            if (!string.IsNullOrEmpty(armedColorTarget))
            {
                armedColorTarget = "";
                RefreshPickButton();
            }
            else
            {
                Close();
            }
            evt.StopPropagation();
        }
    }

    private void Report(string msg)
    {
        // Without a status bar, the message goes to the Unity console with a class prefix.
        if (statusBar != null) statusBar.SetStatus(msg);
        else Debug.Log("[LayerEffectsWindow] " + msg);
    }
}
