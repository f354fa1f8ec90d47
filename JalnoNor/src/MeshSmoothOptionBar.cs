using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The options bar shown while Smooth Mesh (MeshSmoothTool) is armed - sculpt-bar twin:
// same beveled panel (SculptBarPanel), same popup chip slider (PopupChipBar), same segmented controls
// (SegmentedControl), same Keep Borders checkbox (CheckboxToggle). Controls: Mode (Smooth / Relax / Trim - the
// relaxer for creases / crevices / knots of crowded polygons, the trimmer for shaving raised gunk flat; the Depth
// Pin button is Trim-only), Strength (how far each dab moves a point toward its neighbours average - also the trim
// severity), Reach (Front / All - whether a dab reaches the far side of a part), Keep Borders.
// Layout: central-tool-settings, else viewport-overlay, else app, else the document root.
public class MeshSmoothOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public MeshSmoothTool tool;   // the instance in the scene

    static readonly Color BarText = new Color(0.86f, 0.90f, 0.93f, 1f); // label text colour

    VisualElement barRoot;
    VisualElement panel;
    SegmentedControl reachSeg, modeSeg;
    Toggle bordersToggle;
    public Button pinButton;             // Trim's Depth Pin toggle - visible only while Trim is selected
    VisualElement pinGlyph;              // the pin button's crosshair glyph
    PopupChipBar chipBar;                // the Strength popup chip
    bool shown;

    public const string ReachAll = "all";
    public const string ReachFront = "front";
    public const string ModeSmooth = "smooth";
    public const string ModeRelax = "relax";
    public const string ModeTrim = "trim";

    // Show/hide the bar.
    public void SetVisible(bool on)
    {
        if (on) EnsureBar();
        // The bar only counts as shown once it exists, so Update never ticks the chip bar before
        // EnsureBar has built it (no document, no bar).
        shown = on && barRoot != null;
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (on)
        {
            // Controls are refreshed on every show because the tool's values may have changed
            // while the bar was hidden.
            SyncFromTool();
            if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        }
        else if (chipBar != null) chipBar.ClosePopup(); // close the chip popup
    }

    void Update()
    {
        // The chip popup is driven from here every frame, and only while the bar is shown.
        if (shown && chipBar != null) chipBar.Tick(barRoot);
    }

    // Reflect the tool's current values on the controls.
    public void SyncFromTool()
    {
        if (tool == null) return;
        if (modeSeg != null) modeSeg.SetValue(tool.ModeName());
        if (pinButton != null)
        {
            // The pin button is visible only in Trim, so every sync has to re-apply it after a
            // mode change.
            pinButton.style.display = tool.trimMode ? DisplayStyle.Flex : DisplayStyle.None;
            if (tool.depthPinOn) pinButton.AddToClassList("focus-fly-btn-active");
            else pinButton.RemoveFromClassList("focus-fly-btn-active");
            // The tooltip embeds the ON/off state, so it is rebuilt whenever the pin state may
            // have changed.
            pinButton.tooltip = PinTooltip();
        }
        if (reachSeg != null) reachSeg.SetValue(tool.frontOnly ? ReachFront : ReachAll);
        CheckboxToggle.Set(bordersToggle, tool.pinBorders, theme);
        if (chipBar != null) chipBar.RefreshValues();
    }

    void EnsureBar()
    {
        // Built once; later calls reuse the same elements, so callbacks are never registered
        // twice.
        if (barRoot != null) return;
        // Without a document root there is nowhere to attach, so the bar stays null and SetVisible
        // leaves shown false.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        var root = uiDocument.rootVisualElement;
        VisualElement parent = root.Q("central-tool-settings");
        // Falls back through the named containers to the document root, so the bar always has a
        // parent once the root exists.
        if (parent == null) parent = root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        barRoot = new VisualElement();
        barRoot.name = "smoothmesh-options";
        // The row container ignores picking so clicks on its empty sides pass to the viewport;
        // only the panel's controls take input.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = SculptBarPanel.Build();

        var modeLabel = new Label("Smooth");
        modeLabel.pickingMode = PickingMode.Ignore;
        modeLabel.style.color = BarText;
        modeLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        modeLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        modeLabel.style.marginLeft = 2;
        modeLabel.style.marginRight = 4;
        panel.Add(modeLabel);

        var modeCap = new Label("Mode");
        modeCap.style.color = BarText;
        modeCap.style.unityTextAlign = TextAnchor.MiddleLeft;
        modeCap.style.marginLeft = 8;
        modeCap.style.marginRight = 6;
        modeCap.pickingMode = PickingMode.Ignore;
        panel.Add(modeCap);
        modeSeg = new SegmentedControl(theme);
        modeSeg.autoWidth = true; // "Smooth" is wider than "Relax" - keep both labels whole
        modeSeg.onChange = (v) => { if (tool != null) tool.SetMode(v); };
        var modeOpts = new List<SegmentedControl.Option>();
        modeOpts.Add(new SegmentedControl.Option { value = ModeSmooth, label = "Smooth", tooltip = "Smooth: points move toward the average of their neighbours - bumps, noise and jaggies flatten out (a rounded part slowly shrinks if you keep going)." });
        modeOpts.Add(new SegmentedControl.Option { value = ModeRelax, label = "Relax", tooltip = "Relax: for creases, crevices and knots of crowded polygons. Points in a crease or crevice are lifted out of it, crowded points spread to even spacing, and points on bumps only slide along the surface - so bumps and volume stay. Remembered." });
        modeOpts.Add(new SegmentedControl.Option { value = ModeTrim, label = "Trim", tooltip = "Trim: shave off raised gunk (half-formed text, blobs, crumbs). PRESS on the clean surface beside it - that sets the level - then drag over the gunk: anything above that level is pressed flat onto it, nothing below is touched (panel lines stay). Shift+press keeps the last level. Remembered." });
        // The initial segment comes from the tool; with no tool the bar opens on Smooth.
        panel.Add(modeSeg.Build(modeOpts, tool != null ? tool.ModeName() : ModeSmooth));

        // Depth Pin toggle - beside the Mode segments, shown only in Trim. Plain click toggles it; right-click
        // turns it on if it is off.
        pinButton = new Button();
        pinButton.name = "smoothmesh-depth-pin";
        pinButton.text = string.Empty;
        pinButton.AddToClassList("focus-fly-btn");
        pinButton.style.width = 26; pinButton.style.height = 26; pinButton.style.marginLeft = 8;
        pinGlyph = new VisualElement();
        pinGlyph.AddToClassList("btn-glyph");
        pinGlyph.pickingMode = PickingMode.Ignore;
        pinGlyph.style.width = 16; pinGlyph.style.height = 16;
        var pinIcon = Resources.Load<Texture2D>("Icons/crosshair");
        if (pinIcon != null) pinGlyph.style.backgroundImage = new StyleBackground(pinIcon);
        pinButton.Add(pinGlyph);
        pinButton.clicked += () => { if (tool != null) tool.ToggleDepthPin(); };
        // Trickle-down lets the right-click be handled before the button's own handling. It only
        // ever turns the pin on, and stops propagation so the press goes no further.
        pinButton.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.button != 1 || tool == null) return; // right-click only
            if (!tool.depthPinOn) tool.SetDepthPin(true);
            evt.StopPropagation();
        }, TrickleDown.TrickleDown);
        pinButton.tooltip = PinTooltip();
        pinButton.style.display = (tool != null && tool.trimMode) ? DisplayStyle.Flex : DisplayStyle.None;
        panel.Add(pinButton);

        chipBar = new PopupChipBar(uiDocument, theme); chipBar.compactChip = true; chipBar.useValueBar = true; chipBar.compactPaddingLeft = 6f; chipBar.compactPaddingRight = 7f;
        // The strength limits are stored as fractions and the chip works in percent: 0.05 to 1
        // becomes 5 to 100. Without a tool, 5 to 100 with a default of 50 is used.
        float minPct = tool != null ? tool.minStrength * 100f : 5f;
        float maxPct = tool != null ? tool.maxStrength * 100f : 100f;
        var strengthChip = chipBar.BuildChip("Strength:", minPct, maxPct,
            () => tool != null ? tool.strength * 100f : 50f,
            (v) => { if (tool != null) tool.SetStrength(Mathf.Round(v) / 100f); },
            (v) => Mathf.RoundToInt(v) + "%",
            "Strength: how far a point at the centre of the brush moves toward the average of its neighbours each dab (less toward the edge of the brush). Low = gentle, go over it again; 100% = flatten bumps in one pass. Remembered.");
        chipBar.SetChipSnapStep(strengthChip, 1f); // whole-percent amounts
        strengthChip.style.marginLeft = 12;
        panel.Add(strengthChip);

        var reachCap = new Label("Reach");
        reachCap.style.color = BarText;
        reachCap.style.unityTextAlign = TextAnchor.MiddleLeft;
        reachCap.style.marginLeft = 14;
        reachCap.style.marginRight = 6;
        reachCap.pickingMode = PickingMode.Ignore;
        panel.Add(reachCap);
        reachSeg = new SegmentedControl(theme);
        reachSeg.autoWidth = true; // "Front"/"All" hug their text instead of stretching to equal widths
        // Any value other than ReachFront means All.
        reachSeg.onChange = (v) => { if (tool != null) tool.SetFrontOnly(v == ReachFront); };
        var reachOpts = new List<SegmentedControl.Option>();
        reachOpts.Add(new SegmentedControl.Option { value = ReachFront, label = "Front", tooltip = "Only the surface facing you: points no farther from the camera than where the cursor hits plus half the brush radius. The far side of a thin part is left alone." });
        reachOpts.Add(new SegmentedControl.Option { value = ReachAll, label = "All", tooltip = "Every point of the part inside the brush sphere - front, back and through the model." });
        // The initial segment is Front unless a tool exists with frontOnly off, so with no tool
        // the bar shows Front.
        panel.Add(reachSeg.Build(reachOpts, tool != null && !tool.frontOnly ? ReachAll : ReachFront));

        bordersToggle = new Toggle();
        bordersToggle.text = "Keep Borders";
        bordersToggle.tooltip = "Keep Borders: open edges, holes and the lines where one part meets another stay where they are, so smoothing never pulls a seam open. Untick to let open edges relax too.";
        bordersToggle.style.marginLeft = 14;
        bordersToggle.style.color = BarText;
        CheckboxToggle.Attach(bordersToggle, theme);
        // The bar writes this toggle to the tool; SyncFromTool copies the tool's value back when
        // the bar is shown.
        bordersToggle.RegisterValueChangedCallback(evt => { if (tool != null) tool.SetPinBorders(evt.newValue); });
        panel.Add(bordersToggle);

        // The popup is created before the bar goes into the tree. The bar stays hidden until
        // SetVisible(true).
        chipBar.EnsurePopup();
        barRoot.Add(panel);
        parent.Add(barRoot);
        barRoot.style.display = DisplayStyle.None;
    }

    // The Depth Pin button's tooltip - also explains how to stop pinning.
    string PinTooltip()
    {
        return "Depth Pin (" + ((tool != null && tool.depthPinOn) ? "ON" : "off") + "): Trim takes its level from a pin instead of from each press. Click (or right-click) this to turn it on, then click the surface whose level you want - or just right-click on the model, which turns it on and drops the pin. Every Trim stroke then shaves to the pin's level. Right-click again to move it. Click here to turn it off. Turns off when the tool closes.";
    }

    void OnDestroy()
    {
        // The bar lives in the shared document tree, not under this object, so it has to be
        // detached here or it outlives the component.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }

    // Icon for the mode button.
    static Texture2D iconFallback;
    public static Texture2D SmoothIcon()
    {
        // A texture in Resources always wins. The drawn icon is made only once and is then cached
        // in iconFallback.
        var tex = Resources.Load<Texture2D>("Icons/smoothmesh");
        if (tex != null) return tex;
        if (iconFallback != null) return iconFallback;
        // The icon is 64x64; the coordinates below are pixel positions inside it.
        var px = new Color32[64 * 64];
        // a rough wobbly blob (the mesh) with a smoothed wave beside it and a flat line below
        float[] blobX = { 6, 10, 14, 18, 22, 26, 30 }, blobY = { 30, 42, 22, 44, 24, 38, 32 };
        SculptIconPainter.Poly(px, blobX, blobY, 1.4f);
        float px0 = 30, py0 = 32;
        // Draws 28 segments from x=30 to x=58, a sine over 1.5 half-turns (0 to 3π/2) with an
        // amplitude of 7 around y=32.
        for (int i = 1; i <= 28; i++)
        {
            float nx = 30 + i;
            float ny = 32 + Mathf.Sin(i / 28f * Mathf.PI * 1.5f) * 7f;
            SculptIconPainter.Line(px, px0, py0, nx, ny, 1.6f);
            px0 = nx; py0 = ny;
        }
        SculptIconPainter.Line(px, 6, 12, 58, 12, 1.1f);
        return iconFallback = SculptIconPainter.Finish(px);
    }
}
