using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The sidebar behind the Dirt tool's tab. It exposes the tool's own controls:
///
///   SHAPE. Dig (tightness) and Edge (the convex-angle cap that keeps dirt off
///   hard corners) write straight onto the DirtBaker fields, and SyncFromTool reads them back.
///   NORMAL MAP. The dirt layer can read the part's own Normal map as a second crevice
///   signal. Flats sets how much open, un-grooved surface still gets dirt; Map Strength
///   sets how deep the map's grooves read.
///   NOISE. Patch (grunge) and Blob (grain scale).
///   WHOLE MODEL. Dirt All, the one button that bakes the grime over every crevice of the
///   model at once.
/// </summary>
public class DirtOptionsPanel : MonoBehaviour
{
    public DirtToolController dirtTool;
    public DirtBaker          dirtBaker;
    public ToolsPanel         toolsPanel;
    public ModeController     modeController;
    public GrimeSettingsPanel grimePanel;
    public UIThemeController  theme;

    private UIDocument    uiDocument;
    private VisualElement sidebar;
    private VisualElement body;
    private bool          built;
    private bool          lastOpen;
    private Toggle        useNormalToggle;

    /// <summary>
    /// Wires the panel to its document and tool, then builds it.
    /// </summary>
    public void Initialize(UIDocument doc, DirtToolController tool)
    {
        uiDocument = doc;
        dirtTool   = tool;

        if (dirtTool != null)
        {
            dirtTool.optionsPanel = this;
            // An explicitly assigned baker takes priority over the tool's own baker.
            if (dirtBaker == null) dirtBaker = dirtTool.dirtBaker;
        }
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // The mode controller is taken from the ToolsPanel first and found in the scene only as a
        // fallback. The search includes inactive objects.
        if (modeController == null && toolsPanel != null) modeController = toolsPanel.modeController;
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);

        Build();
    }

    public bool IsOpen()
    {
        // The panel counts as open only while the sidebar is visible, the photo-params view is
        // closed, and DirtOptions is the current mode.
        return modeController != null
            && modeController.sidebarVisible
            && !modeController.photoParamsOpen
            && modeController.currentMode == ModeController.UIMode.DirtOptions;
    }

    public void Toggle()
    {
        if (modeController == null) return;
        modeController.OnTabClicked(ModeController.UIMode.DirtOptions);
    }

    /// <summary>
    /// Pulls the tool's shape values into the rows.
    /// </summary>
    public void SyncFromTool()
    {
        SidebarSliderRow.RefreshAll(rows);
        if (useNormalToggle != null && dirtTool != null && dirtTool.normalCrevices != null)
            CheckboxToggle.Set(useNormalToggle, dirtTool.normalCrevices.useNormalMap, theme);
    }

    void Update()
    {
        // Build can fail while the document root or the "dirt-options-sidebar" element is still
        // missing. It is retried each frame until it succeeds, and nothing else here runs before
        // that.
        if (!built) { Build(); if (!built) return; }

        // The panel is closed whenever the active tool is not "dirt", and also when there is no
        // ToolsPanel at all, so the tab can't stay open for another tool.
        if ((toolsPanel == null || toolsPanel.CurrentTool != "dirt") && modeController != null)
            modeController.CloseDirtOptions();

        bool nowOpen = IsOpen();
        // The rows are re-read only on the closed-to-open transition. Values changed elsewhere
        // show up the next time the panel opens, not while it stays open.
        if (nowOpen != lastOpen)
        {
            lastOpen = nowOpen;
            if (nowOpen) SyncFromTool();
        }
    }

    private readonly System.Collections.Generic.List<SidebarSliderRow.Handle> rows
        = new System.Collections.Generic.List<SidebarSliderRow.Handle>();

    void Build()
    {
        // Build runs only once, guarded by built. built is set only after the sidebar element is
        // found, so an early return here leaves the retry in Update in place.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;

        sidebar = uiDocument.rootVisualElement.Q("dirt-options-sidebar");
        if (sidebar == null) return;
        built = true;

        var header = new VisualElement();
        header.AddToClassList("panel-header");
        sidebar.Add(header);

        var column = new VisualElement();
        column.name = "dirt-options-column";
        column.style.flexGrow          = 1;
        // A minHeight of 0 lets the flex column shrink below its content height, so the ScrollView
        // gets a bounded height.
        column.style.minHeight         = 0;
        column.style.flexDirection     = FlexDirection.Column;
        column.style.paddingLeft       = 16;
        column.style.paddingRight      = 12;
        // Clipping the column keeps the column from growing with its content, so the ScrollView
        // does the scrolling.
        column.style.overflow          = Overflow.Hidden;        // let the ScrollView scroll
        var scroll = new ScrollView();
        scroll.AddToClassList("sidebar-body");
        scroll.style.flexGrow                   = 1;
        scroll.mode                             = ScrollViewMode.Vertical;
        scroll.horizontalScrollerVisibility     = ScrollerVisibility.Hidden;
        scroll.contentContainer.style.paddingTop    = 12;
        scroll.contentContainer.style.paddingBottom = 24;
        column.Add(scroll);
        sidebar.Add(column);
        body = scroll.contentContainer;

        body.Add(SidebarSliderRow.Heading("SHAPE"));
        AddRow("Dig", 0.5f, 4f,
            () => dirtBaker != null ? dirtBaker.tightness : 1.6f,
            v => { if (dirtBaker != null) dirtBaker.tightness = v; UserPreferences.SaveDirtTightness(v); },
            v => v.ToString("0.0"),
            "How strongly dirt hugs only the DEEPEST crevices. Low spreads a broad shading over the whole recess; high leaves thin lines in the seams.");
        AddRow("Edge", 5f, 90f,
            () => dirtBaker != null ? dirtBaker.convexAngleLimit - 180f : 5f,
            v =>
            {
                float limit = 180f + v;
                if (dirtBaker != null) dirtBaker.convexAngleLimit = limit;
                // The crevice map depends on the convex cutoff, so it is marked stale here. Dig
                // and the noise rows don't do this.
                if (dirtTool != null) dirtTool.MarkCavityDirty();    // re-compute the crevice map
                UserPreferences.SaveDirtEdgeAngle(limit);
            },
            v => Mathf.RoundToInt(v) + " deg",
            "Convex edge cutoff, in degrees of OUTWARD BEND (flat = 0). The brush skips any edge that bends outward by more than this, so a low number protects nearly every crease and 90 protects only box-hard corners. If a faceted shape refuses dirt entirely, its facets meet at more than this angle and the exclusion bands have covered the whole UV island - raise it. Re-computes the crevice map.");
        body.Add(SidebarSliderRow.Rule());

        body.Add(SidebarSliderRow.Heading("NORMAL MAP"));
        BuildNormalMapSection();
        body.Add(SidebarSliderRow.Rule());

        body.Add(SidebarSliderRow.Heading("NOISE"));
        AddRow("Patch", 0f, 1f,
            () => dirtBaker != null ? dirtBaker.grunge : 0.5f,
            v => { if (dirtBaker != null) dirtBaker.grunge = v; UserPreferences.SaveDirtGrunge(v); },
            v => v.ToString("0.00"),
            "Noise breakup. 0 is smooth, AO-like dirt; 1 is patchy grime.");
        AddRow("Blob", 0f, 1f,
            () => 1f - (dirtBaker != null ? dirtBaker.grainScale : 0.5f),
            v => { float s = Mathf.Clamp01(1f - v); if (dirtBaker != null) dirtBaker.grainScale = s; UserPreferences.SaveDirtGrain(s); },
            v => v.ToString("0.00"),
            "Noise scale. Right is broad blobs, left is fine speckle.");
        body.Add(SidebarSliderRow.Rule());

        body.Add(SidebarSliderRow.Heading("WHOLE MODEL"));
        var allNote = new Label("Dirt All lays the same grime over every crevice of the model at once, on its own \"Dirt\" layer, in the current brush color. Re-baking replaces that layer rather than stacking on it.");
        allNote.AddToClassList("tint-note");
        allNote.style.marginBottom = 8;
        body.Add(allNote);
        if (dirtTool != null)
        {
            var all = dirtTool.MakeDirtAllButton();
            if (all != null)
            {
                // Stretched to the column so it sits under the same slider edges as the rows above.
                all.style.marginLeft  = 0;
                all.style.marginRight = 0;
                body.Add(all);
            }
        }

        if (theme != null) theme.Apply();
        // The first sync runs after every row and the toggle exist, so all of them show the tool's
        // current values.
        SyncFromTool();
    }

    /// <summary>
    /// Builds the normal-map crevice controls. Flats sets how much open, un-grooved surface
    /// still gets dirt (low puts the dirt only in the grooves; 1 is the full mesh-only coverage),
    /// and Map Strength scales how deep the map's grooves read. Both write into DirtNormalCrevices.
    /// </summary>
    void BuildNormalMapSection()
    {
        // With no tool, or no DirtNormalCrevices after EnsureNormalCrevices, the whole normal-map
        // section is skipped. SyncFromTool then finds useNormalToggle null and leaves it alone.
        if (dirtTool == null) return;
        dirtTool.EnsureNormalCrevices();
        var nc = dirtTool.normalCrevices;
        if (nc == null) return;

        var row = new VisualElement();
        row.AddToClassList("slider-row");
        useNormalToggle = new Toggle("Use Normal Map");
        useNormalToggle.value = nc.useNormalMap;
        row.Add(useNormalToggle);
        CheckboxToggle.Attach(useNormalToggle, theme);
        var note = new Label("Find crevices in the part's Normal map - panel lines, grooves, the gap round a rivet - and settle dirt into them. Raised ridges in the map stay clean, like mesh edges. Works alongside the mesh's own crevices; a part with no Normal map is unchanged.");
        note.AddToClassList("tint-note");
        row.Add(note);
        body.Add(row);
        useNormalToggle.RegisterValueChangedCallback(e =>
        {
            nc.useNormalMap = e.newValue;
            UserPreferences.SaveDirtUseNormalMap(e.newValue);
            // The checkbox visuals are refreshed from the new value through CheckboxToggle as well
            // as by the Toggle itself.
            CheckboxToggle.Set(useNormalToggle, e.newValue, theme);
        });

        AddRow("Flats", 0f, 1f,
            () => nc.flats,
            v => { nc.flats = v; UserPreferences.SaveDirtNormalFlats(v); },
            v => v.ToString("0.00"),
            "With the map on: how much dirt open, un-grooved surface gets. Low puts the dirt only in the grooves; 1 is the full coverage the brush gives without the map.");
        AddRow("Map Strength", 0f, 4f,
            () => nc.mapStrength,
            v => { nc.mapStrength = v; UserPreferences.SaveDirtNormalStrength(v); },
            v => v.ToString("0.00"),
            "How deep the map's grooves are read. Raise it if faint panel lines barely catch dirt; lower it if the whole map turns dirty.");
    }

    void AddRow(string label, float low, float high,
                System.Func<float> get, System.Action<float> set,
                System.Func<float, string> format, string explanation)
    {
        // Each row's handle is kept in rows so that SyncFromTool can refresh every slider at once
        // through RefreshAll.
        rows.Add(SidebarSliderRow.Build(body, label, low, high, get, v =>
        {
            set?.Invoke(v);
            // After any slider change, the tool's bar and the Grime tab's copy are both re-synced
            // from the baker. That runs even when dirtBaker is null and the value was only saved
            // as a preference.
            if (dirtTool != null) dirtTool.SyncBarFromBaker();
            // Keep the Grime tab's own copy of these values current.
            if (grimePanel != null) grimePanel.SyncFromBaker();
        }, format, explanation));
    }

}
