/*
 * Builds the brush options sidebar once, inside the "brush-options-sidebar" element, and keeps it
 * in step with the live brush components. Initialize stores the document, finds the theme and mode
 * controller, then tries Build. Update retries Build each frame until the sidebar exists, closes
 * brush options whenever the current tool is not "brush", and re-reads every slider when the panel
 * goes from closed to open. Each slider row pairs a getter that reads a component with a setter
 * that writes it back. Writes to ColorBreakup go through SetBreakup, which saves preferences after
 * the change. The preset buttons change several values at once and then refresh the rows so the
 * sliders show the new values.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Settings panel for the brush, shown in the brush options sidebar. It holds:
///   ANGLE  - the stamp's Rotation, and Rotation Jitter: a fresh random turn per dab.
///   STROKE - Spacing (distance between dabs along a drag, as a fraction of the brush size) and
///            Rope (the cursor-to-brush lag in screen pixels).
///   COLOR BREAKUP - per-stroke or per-dab colour shifts, with Painterly / Arcane / Off presets.
///
/// The sidebar is a header strip above a scrolling body.
/// </summary>
public class BrushMoreSettingsPanel : MonoBehaviour
{
    /// <summary>
    /// Any of these left unset makes the matching getters show a fallback value and the setters
    /// skip the component write.
    /// </summary>
    public ToolsPanel toolsPanel;
    public ModeController modeController;
    public PaintEngine paintEngine;
    public DecalSettings decalSettings;
    public DecalBrushController decalBrush;
    public SmoothFollowBrush followBrush;
    public UIThemeController theme;

    // Slider ranges.
    public float rotationMax = 360f;

    // Rotation Jitter's high end, in degrees either way of the fixed Rotation.
    public float rotationJitterMax = 180f;

    /// <summary>
    /// Spacing shows as a percent of brush size, so this range reads 2% to 100%.
    /// </summary>
    public float spacingMin = 0.02f;
    public float spacingMax = 1f;
    /// <summary>
    /// The Rope high end, in screen pixels; the row shows "Off" when the value rounds to 0, so 0.4
    /// reads "Off" and 0.6 reads "1".
    /// </summary>
    public float ropeMax = 30f;

    // The COLOR BREAKUP row's per-stroke / per-dab control, written to ColorBreakup.perStroke.
    private SidebarSegmentRow.Handle newColorRow;

    /// <summary>
    /// Every slider handle lands here so RefreshAll can re-read them together; the New Color
    /// segment row is not in this list and has to be refreshed on its own.
    /// </summary>
    private readonly List<SidebarSliderRow.Handle> rows = new List<SidebarSliderRow.Handle>();
    private UIDocument uiDocument;
    private VisualElement sidebar;
    private VisualElement body;
    /// <summary>
    /// Set once the sidebar element is found; Build returns early after that, so the rows are never
    /// added twice.
    /// </summary>
    private bool built;
    /// <summary>
    /// The previous frame's IsOpen result, so rows are re-read only on the frame the panel opens,
    /// not every frame it stays open.
    /// </summary>
    private bool lastOpen;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);
        if (modeController == null && toolsPanel != null)
            modeController = toolsPanel.modeController;
        if (modeController == null)
            modeController = FindObjectOfType<ModeController>(true);
        Build();
    }

    public bool IsOpen()
    {
        // A missing mode controller counts as closed; the photo parameters view also counts as
        // closed, even on the BrushOptions tab.
        return modeController != null && modeController.sidebarVisible &&
               !modeController.photoParamsOpen && modeController.currentMode == ModeController.UIMode.BrushOptions;
    }

    // Opens or closes the panel through the mode controller's BrushOptions tab.
    public void Toggle()
    {
        if (modeController == null)
            return;
        modeController.OnTabClicked(ModeController.UIMode.BrushOptions);
    }

    // Re-reads every row, so a value changed elsewhere shows on the row it belongs to.
    public void RefreshChipValues()
    {
        SidebarSliderRow.RefreshAll(rows);
    }

    void Update()
    {
        if (!built)
        {
            // Until the sidebar element exists, Build leaves built false and the rest of Update is
            // skipped.
            Build();
            if (!built)
                return;
        }

        // The brush options only belong to the Brush tool.
        if (!(toolsPanel != null && toolsPanel.CurrentTool == "brush") && modeController != null)
        {
            // This runs every frame while another tool is current, not only on the frame the tool
            // changes.
            modeController.CloseBrushOptions();
        }

        // Re-read values when the panel opens, so a change made elsewhere shows on the row it
        // belongs to.
        bool open = IsOpen();
        // Only a change in open state gets past this check; closing only records the new state.
        if (open != lastOpen)
        {
            lastOpen = open;
            if (open)
                SidebarSliderRow.RefreshAll(rows);
        }
    }

    void Build()
    {
        if (built || uiDocument == null || uiDocument.rootVisualElement == null)
            return;
        sidebar = uiDocument.rootVisualElement.Q("brush-options-sidebar");
        if (sidebar == null)
            return;
        built = true;

        // Header strip above the scroller.
        VisualElement header = new VisualElement();
        header.AddToClassList("panel-header");
        sidebar.Add(header);

        VisualElement scrollHost = new VisualElement();
        // Growing to fill the sidebar with a minimum height of 0 lets this host shrink below its
        // content, so the ScrollView scrolls instead of pushing the sidebar taller.
        scrollHost.style.flexGrow = 1f;
        scrollHost.style.minHeight = 0f;
        scrollHost.style.flexDirection = FlexDirection.Column;
        scrollHost.style.paddingLeft = 16f;
        scrollHost.style.paddingRight = 12f;
        scrollHost.style.overflow = UnityEngine.UIElements.Overflow.Hidden;

        ScrollView scroll = new ScrollView();
        scroll.AddToClassList("sidebar-body");
        scroll.style.flexGrow = 1f;
        scroll.mode = ScrollViewMode.Vertical;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.contentContainer.style.paddingTop = 12f;
        scroll.contentContainer.style.paddingBottom = 24f;
        scrollHost.Add(scroll);
        sidebar.Add(scrollHost);

        // Headings, rules, notes and every AddRow call add their elements here, in the order they
        // are called.
        body = scroll.contentContainer;

        // ANGLE - the stamp's rotation and its per-dab jitter.
        body.Add(SidebarSliderRow.Heading("ANGLE"));
        // The label rounds to whole degrees, so 359.6 shows "360"; Rotation Jitter adds a "+/-" in
        // front, so 45 shows "+/-45".
        AddRow("Rotation", 0f, rotationMax, () => decalSettings != null ? decalSettings.angle : 0f,
            ApplyRotation, v => Mathf.RoundToInt(v).ToString(),
            "The brush / stamp angle, in degrees.");
        AddRow("Rotation Jitter", 0f, rotationJitterMax, () => decalSettings != null ? decalSettings.rotationJitter : 0f,
            ApplyRotationJitter, v => "+/-" + Mathf.RoundToInt(v).ToString(),
            "Each dab gets a fresh random angle within plus or minus this many degrees, on top of Rotation. 0 = off.");

        // STROKE - the gap between dabs and the leash.
        body.Add(SidebarSliderRow.Rule());
        body.Add(SidebarSliderRow.Heading("STROKE"));
        // With no decal brush the row shows 0.35, which reads "35%".
        AddRow("Spacing", spacingMin, spacingMax, () => decalBrush != null ? decalBrush.dabSpacingFraction : 0.35f,
            ApplySpacing, v => Mathf.RoundToInt(v * 100f).ToString() + "%",
            "Distance between dabs along a drag, as a percent of the brush size. LOWER = dabs land closer together.");
        // ApplyRope writes the distance through SetFollowDistance and saves no preference, so Rope
        // falls back to the component's own value on the next run.
        AddRow("Rope", 0f, ropeMax, () => followBrush != null ? followBrush.followDistance : 0f,
            ApplyRope, v => Mathf.RoundToInt(v) > 0 ? Mathf.RoundToInt(v).ToString() : "Off",
            "The brush trails this many SCREEN PIXELS behind the cursor on a leash, which smooths long sweeping strokes. 0 = Off.");

        BuildColorBreakup();
    }

    // COLOR BREAKUP - ColorBreakup, the per-stroke or per-dab colour shifts. Painterly / Arcane /
    // Off are one-click presets; the rows below them set each value directly.
    private void BuildColorBreakup()
    {
        body.Add(SidebarSliderRow.Rule());
        body.Add(SidebarSliderRow.Heading("COLOR BREAKUP"));

        Label note = new Label("Paints each stroke a little off the brush color, so a flat area reads as visible brush work - the hand-painted look. All three shifts, Warm / Cool and Purity at 0 = off.");
        note.AddToClassList("tint-note");
        note.style.whiteSpace = WhiteSpace.Normal;
        body.Add(note);

        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;

        Button painterly = SidebarButton("Painterly", "Set a subtle hand-painted starting point.");
        painterly.style.flexGrow = 1f;
        painterly.style.marginRight = 6f;
        painterly.clicked += () =>
        {
            // Painterly and Off refresh only the sliders; the New Color segment keeps showing its
            // old choice until it is refreshed some other way.
            ColorBreakup cb = Breakup();
            if (cb != null)
                cb.SetPainterly();
            SidebarSliderRow.RefreshAll(rows);
            return;
        };

        Button arcane = SidebarButton("Arcane", "Photoshop Color Dynamics: Hue, Saturation and Brightness Jitter 5%, Purity 0, Apply Per Tip off.");
        arcane.style.flexGrow = 1f;
        arcane.style.marginRight = 6f;
        arcane.clicked += () =>
        {
            ColorBreakup cb = Breakup();
            if (cb != null)
                cb.SetArcane();
            SidebarSliderRow.RefreshAll(rows);
            // This is the only preset that also re-reads the New Color segment, which sits outside
            // rows.
            if (newColorRow != null)
                newColorRow.Refresh();
            return;
        };

        Button off = SidebarButton("Off", "Set all three shifts, Warm / Cool and Purity to 0.");
        off.style.flexGrow = 1f;
        off.clicked += () =>
        {
            ColorBreakup cb = Breakup();
            if (cb != null)
                cb.TurnOff();
            SidebarSliderRow.RefreshAll(rows);
            return;
        };

        row.Add(painterly);
        row.Add(arcane);
        row.Add(off);
        body.Add(row);

        AccentHoverButton.AttachAll(theme, new Button[] { painterly, arcane, off });

        Label reading = new Label("Painterly sets small hue, saturation and value shifts with warm lights and cool darks. Arcane matches the Photoshop brush reported for Arcane: 5% hue, saturation and brightness jitter, one color per stroke. Off sets the shifts, Warm / Cool and Purity to 0.");
        reading.AddToClassList("tint-note");
        reading.style.whiteSpace = WhiteSpace.Normal;
        body.Add(reading);

        // Per Stroke / Per Dab.
        var newColorSeg = new List<SegmentedControl.Option>();
        newColorSeg.Add(new SegmentedControl.Option { value = "stroke", label = "Per Stroke", tooltip = "One new color each time you press down." });
        newColorSeg.Add(new SegmentedControl.Option { value = "dab", label = "Per Dab", tooltip = "The color keeps changing while you drag." });
        // With no ColorBreakup the segment shows "stroke". The setter stores perStroke as true
        // only for "stroke"; any other value stores false.
        newColorRow = SidebarSegmentRow.Build(body, theme, "New Color", newColorSeg,
            () => Breakup() == null || Breakup().perStroke ? "stroke" : "dab",
            v => SetBreakup(cb => cb.perStroke = v == "stroke"),
            "Per Stroke rolls one color each press of the button or stylus and holds it for the whole stroke (Photoshop: Apply Per Tip off). Per Dab changes it while you drag (Apply Per Tip on; Wander sets how fast).");

        // The three shifts. Each slider's high end is the component's own maximum.
        float hueMax = Breakup() != null ? Breakup().maxHueShift : 60f;
        float satMax = Breakup() != null ? Breakup().maxSaturationShift : 0.5f;
        float valMax = Breakup() != null ? Breakup().maxValueShift : 0.5f;

        // The label rounds to degrees: 0.4 shows "Off" and 12.6 shows "+/-13".
        AddRow("Hue Shift", 0f, hueMax,
            () => Breakup() != null ? Breakup().hueShift : 0f,
            v => SetBreakup(cb => cb.hueShift = v),
            v => Mathf.RoundToInt(v) > 0 ? "+/-" + Mathf.RoundToInt(v).ToString() : "Off",
            "Each stroke turns up to this many degrees around the color wheel, either way.");
        // Fractions show as percents: 0.004 rounds to 0 and shows "Off", while 0.13 shows
        // "+/-13%".
        AddRow("Saturation Shift", 0f, satMax,
            () => Breakup() != null ? Breakup().saturationShift : 0f,
            v => SetBreakup(cb => cb.saturationShift = v),
            v => Mathf.RoundToInt(v * 100f) > 0 ? "+/-" + Mathf.RoundToInt(v * 100f).ToString() + "%" : "Off",
            "Each stroke gets a little more or less saturated, up to this much.");
        AddRow("Value Shift", 0f, valMax,
            () => Breakup() != null ? Breakup().valueShift : 0f,
            v => SetBreakup(cb => cb.valueShift = v),
            v => Mathf.RoundToInt(v * 100f) > 0 ? "+/-" + Mathf.RoundToInt(v * 100f).ToString() + "%" : "Off",
            "Each stroke gets a little lighter or darker, up to this much. This is the strongest part of the look.");

        AddRow("Warm / Cool", 0f, 1f,
            () => Breakup() != null ? Breakup().warmCool : 0f,
            v => SetBreakup(cb => cb.warmCool = v),
            v => Mathf.RoundToInt(v * 100f) > 0 ? Mathf.RoundToInt(v * 100f).ToString() + "%" : "Off",
            "Lighter strokes lean toward orange, darker ones toward blue, the way painters shift hue with light. Works on its own; with Value Shift up, the lighter strokes are the warm ones. 0 = off.");

        // This is the only breakup row that goes below zero. The label marks the sign: -0.25 shows
        // "-25%", 0 shows "0%" and 0.4 shows "+40%".
        AddRow("Purity", -1f, 1f,
            () => Breakup() != null ? Breakup().purity : 0f,
            v => SetBreakup(cb => cb.purity = v),
            v =>
            {
                int pct = Mathf.RoundToInt(v * 100f);
                return pct > 0 ? "+" + pct.ToString() + "%" : pct.ToString() + "%";
            },
            "Pushes every stroke's saturation the same way: below 0 grays the color out, above 0 makes it more vivid. 0 = the picked color. Same as Photoshop's Purity.");

        // Wander has no "Off" label; 0 shows "0%", because 0 still means a new colour on every
        // dab.
        AddRow("Wander", 0f, 1f,
            () => Breakup() != null ? Breakup().wander : 0f,
            v => SetBreakup(cb => cb.wander = v),
            v => Mathf.RoundToInt(v * 100f).ToString() + "%",
            "Per Dab only. 0 = a new color every dab (broken, speckled color). 100% = the color drifts slowly along the stroke (long patches).");

        Label tech = new Label("Color Breakup paints dab by dab, so with Stick To Surface off a breakup stroke uses the dab renderer instead of the smooth one. Spacing and Rotation Jitter above add to the look.");
        tech.AddToClassList("tint-note");
        tech.style.whiteSpace = WhiteSpace.Normal;
        tech.style.marginTop = 8f;
        body.Add(tech);
    }

    /// <summary>
    /// Returns null when there is no decal brush. Every breakup getter and SetBreakup check for
    /// null, so the rows still build and read 0.
    /// </summary>
    private ColorBreakup Breakup()
    {
        return decalBrush != null ? decalBrush.colorBreakup : null;
    }

    // One component write plus the preference save.
    private void SetBreakup(System.Action<ColorBreakup> change)
    {
        // Without a component nothing is written or saved. The change runs before SavePreferences,
        // so the save holds the new value.
        ColorBreakup cb = Breakup();
        if (cb == null)
            return;
        change(cb);
        cb.SavePreferences();
    }

    // A sidebar button with the tbtn classes for its chrome.
    private static Button SidebarButton(string text, string tooltip)
    {
        Button b = new Button();
        b.text = text;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        b.style.marginTop = 8f;
        b.style.height = 30f;
        return b;
    }

    private void AddRow(string label, float low, float high, System.Func<float> get, System.Action<float> set,
        System.Func<float, string> format, string explanation)
    {
        // The handle Build returns is kept in rows so RefreshAll can reach this row later.
        rows.Add(SidebarSliderRow.Build(body, label, low, high, get, set, format, explanation));
    }

    // Each setter writes its value to the live component. Rotation, Rotation Jitter and Spacing
    // also save the user default; Rope does not.

    private void ApplyRotation(float v)
    {
        if (decalSettings != null)
            decalSettings.angle = v;
        // The preference is saved even when decalSettings is missing, so the default still changes
        // without a live stamp.
        UserPreferences.SaveBrushRotation(v);
    }

    private void ApplyRotationJitter(float v)
    {
        if (decalSettings != null)
            decalSettings.rotationJitter = v;
        UserPreferences.SaveBrushRotationJitter(v);
    }

    private void ApplySpacing(float v)
    {
        if (decalBrush != null)
            decalBrush.dabSpacingFraction = v;
        UserPreferences.SaveBrushSpacing(v);
    }

    private void ApplyRope(float v)
    {
        // Unlike the other three setters, this one saves no user default.
        if (followBrush != null)
            followBrush.SetFollowDistance(v);
    }
}
