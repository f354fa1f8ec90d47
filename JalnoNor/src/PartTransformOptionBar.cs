/*
 * Builds a floating options strip for the part gizmo on first use and keeps it in step with a
 * PartTransformController. The mode pills set the gizmo's mode, and RefreshMode copies the gizmo's
 * mode back onto the pills. Reset and Done forward to the gizmo, and the readout and status-bar
 * hint are pulled from it. SetOpen is the entry point: it builds, shows or hides the bar, then
 * refreshes it. lastPieceLine suppresses repeated status messages and is cleared on open and
 * close. MovePartsIcon gives an icon from Resources, or a painted 64×64 fallback cached in a
 * static field.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The top options bar for the Move Parts tool: a slim strip the layout centers and floats over the canvas.
///
/// What the bar carries:
/// - a Move / Turn / Size switch (the same three verbs the gizmo's handles draw, so the label on the
///   bar and the thing under the cursor always agree),
/// - a readout of the gizmo's numbers,
/// - Reset,
/// - Done.
/// </summary>
public class PartTransformOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public PartTransformController gizmo;
    public StatusBarController statusBar;

    /// <summary>Gap between the canvas top edge and the bar.</summary>
    public const float TopGap = 8f;

    /// <summary>
    /// The outer centering row ignores picking, so only the inner panel and its controls take the
    /// pointer. It stays null until EnsureBar succeeds, and every refresh method checks for that.
    /// </summary>
    private VisualElement bar;
    private VisualElement panel;
    private SegmentedControl modeSeg;
    private Label readoutLabel;
    private Button resetBtn;
    private Button doneBtn;
    /// <summary>
    /// Static, so the painted fallback icon is shared by every bar and drawn at most once.
    /// </summary>
    private static Texture2D iconFallback;

    public void SetOpen(bool on)
    {
        // Only opening builds the bar. A close request before any build simply returns on the next
        // line.
        if (on) EnsureBar();
        if (bar == null) return;
        bar.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // Clearing the last hint on close means the next open posts the hint again, even when the
        // same part is still picked.
        if (!on) { lastPieceLine = ""; return; }
        RefreshMode();
        RefreshReadout();
        // This is cleared again just before RefreshPiece, so its duplicate check cannot swallow
        // the first hint after opening.
        lastPieceLine = "";
        RefreshPiece();
    }

    private void EnsureBar()
    {
        // Safe to call repeatedly. If the UI root does not exist yet, it gives up quietly and a
        // later SetOpen(true) tries again.
        if (bar != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // The true argument lets the lookup find a theme controller on an inactive object.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        VisualElement host = root.Q("central-tool-settings");
        // Hosts are tried in order: the dedicated tool-settings slot, the viewport overlay, the
        // app element, then the root itself.
        if (host == null) host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        bar = new VisualElement();
        bar.name = "part-gizmo-options";
        bar.pickingMode = PickingMode.Ignore;
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.justifyContent = Justify.Center;
        bar.style.alignItems = Align.Center;

        panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.height = 48;
        panel.style.paddingLeft = 8; panel.style.paddingRight = 8;
        panel.style.paddingTop = 5; panel.style.paddingBottom = 5;
        panel.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        panel.style.borderTopLeftRadius = 10; panel.style.borderTopRightRadius = 10;
        panel.style.borderBottomLeftRadius = 10; panel.style.borderBottomRightRadius = 10;
        Color edge = new Color(1f, 1f, 1f, 0.14f);
        panel.style.borderTopWidth = 1; panel.style.borderBottomWidth = 1;
        panel.style.borderLeftWidth = 1; panel.style.borderRightWidth = 1;
        panel.style.borderTopColor = edge; panel.style.borderBottomColor = edge;
        panel.style.borderLeftColor = edge; panel.style.borderRightColor = edge;

        modeSeg = new SegmentedControl(theme);
        modeSeg.autoWidth = true;
        // OnModeChanged and RefreshMode match on the strings "move", "turn" and "size", so these
        // must stay identical to the option values below.
        modeSeg.onChange = OnModeChanged;
        // "move" is only the initial selection. RefreshMode replaces it with the gizmo's real mode
        // each time the bar opens.
        VisualElement modeRow = modeSeg.Build(
            new System.Collections.Generic.List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "move",
                    label = "Move",
                    tooltip = "Drag an arrow to slide the part along that world axis." },
                new SegmentedControl.Option { value = "turn",
                    label = "Turn",
                    tooltip = "Drag a ring to rotate the part about that world axis, around the dot." },
                new SegmentedControl.Option { value = "size",
                    label = "Size",
                    tooltip = "Drag the box to scale the part evenly, around the dot." }
            }, "move");
        modeRow.style.marginRight = 8;
        panel.Add(modeRow);

        panel.Add(MakeDivider());

        readoutLabel = new Label("");
        readoutLabel.style.fontSize = 11;
        // The minimum width keeps the panel from shrinking and shifting the buttons when the
        // readout text is short.
        readoutLabel.style.minWidth = 150;
        readoutLabel.style.marginRight = 8;
        readoutLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        readoutLabel.style.color = new Color(0.8f, 0.84f, 0.88f, 1f);
        readoutLabel.pickingMode = PickingMode.Ignore;
        panel.Add(readoutLabel);

        panel.Add(MakeDivider());

        resetBtn = MakeButton("Reset", "Put this part back where it was before you first moved it.");
        resetBtn.clicked += OnResetClicked;
        AccentHoverButton.Attach(resetBtn, theme);
        panel.Add(resetBtn);

        doneBtn = MakeButton("Done", "Put the gizmo away and give the brushes the mouse back.");
        doneBtn.clicked += OnDoneClicked;
        AccentHoverButton.Attach(doneBtn, theme);
        panel.Add(doneBtn);

        bar.Add(panel);
        host.Add(bar);
        // The bar is built hidden, and SetOpen decides whether it shows.
        bar.style.display = DisplayStyle.None;
    }

    private static Button MakeButton(string label, string tooltip)
    {
        Button b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn"); b.AddToClassList("tbtn-edged");
        b.style.height = 28;
        b.style.marginLeft = 0; b.style.marginRight = 6;
        b.style.marginTop = 0; b.style.marginBottom = 0;
        return b;
    }

    private static VisualElement MakeDivider()
    {
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                width = 1, height = 22,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f),
                marginLeft = 2, marginRight = 8
            }
        };
    }

    private void OnModeChanged(string value)
    {
        if (gizmo == null) return;
        // Any value other than "turn" or "size", including an unexpected one, selects Move.
        if (value == "turn") gizmo.SetMode(ReferenceGizmoGeometry.Mode.Turn);
        else if (value == "size") gizmo.SetMode(ReferenceGizmoGeometry.Mode.Size);
        else gizmo.SetMode(ReferenceGizmoGeometry.Mode.Move);
    }

    /// <summary>
    /// With no gizmo wired, both buttons do nothing.
    /// </summary>
    private void OnResetClicked() { if (gizmo != null) gizmo.ResetPiece(); }
    private void OnDoneClicked()  { if (gizmo != null) gizmo.Done(); }

    /// <summary>Follow the gizmo's verb, so the three pills and the gizmo never end up showing two
    /// different verbs.</summary>
    public void RefreshMode()
    {
        if (modeSeg == null || gizmo == null) return;
        // This is the reverse of OnModeChanged: any mode other than Turn or Size shows "move".
        string value = gizmo.mode == ReferenceGizmoGeometry.Mode.Turn ? "turn"
            : gizmo.mode == ReferenceGizmoGeometry.Mode.Size ? "size" : "move";
        modeSeg.SetValue(value);
    }

    public string lastPieceLine = "";

    /// <summary>
    /// The status bar's hint row, driven by the gizmo so the word always matches the picked part,
    /// and quiet while the bar is hidden.
    /// </summary>
    public void RefreshPiece()
    {
        if (gizmo == null) return;
        // This reads the inline display style that SetOpen writes, so hints stop as soon as the
        // bar is closed.
        if (bar == null || bar.style.display.value != DisplayStyle.Flex) return;
        string line = gizmo.PieceLine();
        // If this is called every frame with the same line, SetStatus still runs only once until
        // the picked part changes.
        if (line == lastPieceLine) return;
        lastPieceLine = line;
        // Trailing periods are stripped before one is added back, so "Arm." and "Arm" both become
        // "Arm. Drag a handle…".
        SetHint(line.TrimEnd('.') + ". Drag a handle to move it, click another part to pick it. "
                                             + "Shift snaps; right drag still orbits.");
    }

    /// <summary>
    /// Update only the readout label, without touching the other controls on the bar.
    /// </summary>
    public void RefreshReadout()
    {
        if (readoutLabel == null || gizmo == null) return;
        readoutLabel.text = gizmo.Readout();
    }

    /// <summary>Tell the user what the tool is doing, in the shared status row.</summary>
    public void SetHint(string text)
    {
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        // Empty text is ignored, so the status row is never blanked. The lookup above repeats on
        // each call until a status bar is found.
        if (statusBar != null && !string.IsNullOrEmpty(text)) statusBar.SetStatus("Move Parts: " + text);
    }

    public static Texture2D MovePartsIcon()
    {
        // A shipped icon is looked up on every call and always wins over the painted one.
        Texture2D shipped = Resources.Load<Texture2D>("Icons/moveparts");
        if (shipped != null) return shipped;
        if (iconFallback != null) return iconFallback;
        // The canvas is 64×64, and d = 32 is its centre on both axes.
        Color32[] px = new Color32[64 * 64];
        float d = 32f;
        // two crossing arrows with arrowheads, and a box at the centre
        SculptIconPainter.Line(px, 6, d, 58, d, 1.3f);
        SculptIconPainter.Line(px, d, 6, d, 58, 1.3f);
        // Each arrowhead is two strokes running 8 pixels back from a tip at 58 or 6, and 7 pixels
        // out to either side.
        SculptIconPainter.Line(px, 58, d, 50, d + 7f, 1.3f);
        SculptIconPainter.Line(px, 58, d, 50, d - 7f, 1.3f);
        SculptIconPainter.Line(px, 6, d, 14, d + 7f, 1.3f);
        SculptIconPainter.Line(px, 6, d, 14, d - 7f, 1.3f);
        SculptIconPainter.Line(px, d, 58, d - 7f, 50f, 1.3f);
        SculptIconPainter.Line(px, d, 58, d + 7f, 50f, 1.3f);
        SculptIconPainter.Line(px, d, 6, d - 7f, 14f, 1.3f);
        SculptIconPainter.Line(px, d, 6, d + 7f, 14f, 1.3f);
        // A square from 24 to 40 on both axes, closed by repeating its first point.
        SculptIconPainter.Poly(px, new float[] { 24, 40, 40, 24, 24 },
            new float[] { 24, 24, 40, 40, 24 }, 1.2f);
        iconFallback = SculptIconPainter.Finish(px);
        return iconFallback;
    }
}
