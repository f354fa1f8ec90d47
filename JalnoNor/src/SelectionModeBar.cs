using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The settings bar of the central selection tool. One dropdown picks the mode,
/// grouped under two header rows:
///
///   Shapes     Lasso, Polygon, Rectangle, Ellipse: drag / clicks on the View.
///   Pick       Brush, Cx, Model, Mesh, Islands, Poly, Color: click or paint on the
///              model; held Shift takes away.
///
/// The row shown in it is simply whichever mode the tool is in: picking a row
/// switches the tool and nothing else. Beside it sit the reach (Front / All) and
/// sampling (Polys / Exact) controls, the chips for the active mode, and the More
/// button. Hover a row to read what it does.
/// </summary>
public class SelectionModeBar : MonoBehaviour
{
    public SelectionTool tool;
    public ToolsPanel toolsPanel;
    public UIThemeController theme;

    public VisualElement bar;
    public SelectionBevel bevel;

    public UIDocument uiDocument;

    // ONE control - a compact popup strip: every value nearby with a live slider
    // under the lit one.
    // The chips say what the modes will do: Size is the Brush/Poly radius
    // (the same brush the paint tools use), Bevel the width of the chamfer a fill
    // lays (0px = a square edge).
    public PopupChipBar chipBar;
    public VisualElement bevelChip;
    public VisualElement sizeChip;
    // Color mode's tolerance: how far a color may stray from the clicked one. One
    // SeedFillController setting, shared with the Fill tool.
    public VisualElement toleranceChip;
    public SeedFillController seedFill;

    // The mode - one dropdown. Choosing a row switches the selection tool to that
    // mode and nothing else.
    public DarkDropdown modeDrop;

    // Where the selection reaches. Front takes only the front-facing surface you
    // can see; All takes every triangle the shape overlaps, the back and hidden
    // ones behind. One SelectionMask setting.
    public SegmentedControl reachSeg;

    // How the 2D shapes sample what is "inside" them: Polys takes every
    // whole polygon the shape touches - chunky, least GPU work, and the selection
    // stays put when you orbit or spin - while Exact cuts the shape pixel-exact on
    // the screen.
    public SegmentedControl unitSeg;

    public SelectionMask selectionMask;

    // The More button: opens the SelectionSaveController - save the current
    // selection by name, or fetch one back.
    public Button moreButton;
    public SelectionSaveController saveDialog;

    // Row order for the dropdown: a header row, the shapes, a header row, then the
    // pick modes. PickRow, CurrentRow and Refresh use these same indices.
    public const int RowHeaderShapes = 0;
    public const int RowLasso = 1;
    public const int RowPolygon = 2;
    public const int RowRectangle = 3;
    public const int RowEllipse = 4;
    public const int RowHeaderPick = 5;
    public const int RowBrush = 6;
    public const int RowCx = 7;
    public const int RowModel = 8;
    public const int RowMesh = 9;
    public const int RowIslands = 10;
    public const int RowPoly = 11;
    public const int RowColor = 12;

    /// <summary>
    /// Indexed by the Row* constants: entry i is the label of row i, so the order here must match
    /// them exactly.
    /// </summary>
    public static readonly string[] RowNames = new string[]
    {
        "Shapes", "Lasso", "Polygon", "Rectangle", "Ellipse",
        "Pick", "Brush", "Cx", "Model", "Mesh", "Islands", "Poly", "Color",
    };

    /// <summary>
    /// Parallel to RowNames, one tip per row; header rows carry an empty tip. Adding a mode means
    /// adding a constant, a name and a tip at the same index.
    /// </summary>
    public static readonly string[] RowTips = new string[]
    {
        "",
        "Lasso: drag a freeform loop. A flat 2D screen shape with a dashed outline; everything of the active layer inside it is taken",
        "Polygon: click corner by corner for straight edges. Click the first corner, double-click, or press Enter to close. Backspace takes the last corner back, Esc cancels",
        "Rectangle: drag one corner to the opposite. A flat 2D screen rectangle with a dashed outline; it stays where you drew it on screen",
        "Ellipse: press at the center and drag outward. Hold Shift while dragging for a circle",
        "",
        "Brush: paint the selection on, on the surface you can see. Size sets the brush; [ and ] step it. Shift paints it off",
        "Cx: click a piece and every part connected to it is selected (Ghost's Cx). Shift+click takes it away",
        "Model: click the model and every part of it is selected. Shift+click takes it all away",
        "Mesh: click a part and that whole mesh is selected. Shift+click takes it away",
        "Islands: click a piece and its edge-connected island is selected - limited by Skip Steep Faces like the Fill tool, mirrored with Symmetry. Shift+click takes it away",
        "Poly: drag, and every polygon the brush sphere touches is selected (Fill's Poly). Shift+drag takes them away",
        "Color: click, and the color you clicked floods out within Tolerance (the Fill tool's magic wand). Shift+click takes it away",
    };

    public void Build(VisualElement root)
    {
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();

        // It rides at the TOP of the central tool settings panel when there is one.
        // Falls back to the overlay stack (or the root) otherwise; the tool can be
        // active before the central settings existed.
        bool inCentralPanel;
        // Inside the central panel the bar sits in the normal flow; in the fallback hosts it is
        // laid absolute across the top, 6 px down.
        VisualElement host = root.Q("central-tool-settings");
        inCentralPanel = host != null;
        if (host == null) host = root.Q("viewport-overlay") ?? root;

        bar = new VisualElement();
        bar.name = "selection-modes";
        bar.pickingMode = PickingMode.Position;
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.justifyContent = Justify.Center;
        bar.style.alignItems = Align.Center;
        if (!inCentralPanel)
        {
            bar.style.position = Position.Absolute;
            bar.style.top = 6;
            bar.style.left = 0;
            bar.style.right = 0;
        }

        // The card: panel colour, 10 px radius, 1 px hairline.
        var card = new VisualElement();
        var cardStyle = card.style;
        cardStyle.flexDirection = FlexDirection.Row;
        cardStyle.alignItems = Align.Center;
        cardStyle.paddingLeft = 6;
        cardStyle.paddingRight = 6;
        cardStyle.paddingTop = 5;
        cardStyle.paddingBottom = 5;
        cardStyle.height = 48;
        cardStyle.flexShrink = 0;
        cardStyle.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        cardStyle.borderTopLeftRadius = 10;
        cardStyle.borderTopRightRadius = 10;
        cardStyle.borderBottomLeftRadius = 10;
        cardStyle.borderBottomRightRadius = 10;
        var hairline = new Color(1f, 1f, 1f, 0.14f);
        cardStyle.borderTopWidth = 1;
        cardStyle.borderBottomWidth = 1;
        cardStyle.borderLeftWidth = 1;
        cardStyle.borderRightWidth = 1;
        cardStyle.borderTopColor = hairline;
        cardStyle.borderBottomColor = hairline;
        cardStyle.borderLeftColor = hairline;
        cardStyle.borderRightColor = hairline;

        // The mode, first in the card: one dropdown choosing how the next
        // selection is made (Shapes: Lasso, Polygon, Rectangle, Ellipse; Pick:
        // Brush, Cx, Model, Mesh, Islands, Poly, Color), with the value shown on itself.
        modeDrop = new DarkDropdown();
        modeDrop.name = "selection-mode-dropdown";
        modeDrop.theme = theme;
        modeDrop.SetChoices(new List<string>(RowNames));
        var kinds = new List<DarkDropdown.RowKind>();
        for (int r = 0; r < RowNames.Length; r++)
            kinds.Add(r == RowHeaderShapes || r == RowHeaderPick ? DarkDropdown.RowKind.Header : DarkDropdown.RowKind.Value);
        modeDrop.SetRowKinds(kinds);
        // Each row tells what that mode does.
        modeDrop.SetRowTooltips(new List<string>(RowTips));
        modeDrop.tooltip = "Mode: how the next selection is made. Shapes draw an outline; Pick modes paint the selection onto the model (Shift takes away).";
        modeDrop.style.width = 108;
        modeDrop.style.flexShrink = 0;
        modeDrop.onIndexChanged += PickRow;
        card.Add(modeDrop);

        // Where the selection reaches - Front (front-facing only) or All (the shape's
        // full cut) - and how the shapes sample.
        BuildReach(card);

        // The per-mode settings as chips at the right of the same card: Size (the
        // brush the paint tools share), Tolerance and Bevel (the fill's chamfer width).
        BuildChips(card);

        // More at the end of the card: opens the saved-selection dialog.
        moreButton = new Button();
        moreButton.text = "...";
        moreButton.tooltip = "Save the current selection by name, or restore a saved one. Saved with the project.";
        moreButton.AddToClassList("valign-toggle");
        moreButton.style.marginLeft = 6;
        moreButton.style.paddingLeft = 10;
        moreButton.style.paddingRight = 10;
        // Null-checked at click time, since saveDialog may be assigned after Build.
        moreButton.clicked += () => { if (saveDialog != null) saveDialog.Toggle(); };
        card.Add(moreButton);

        bar.Add(card);
        host.Add(bar);
        // Refresh first sets the dropdown and chips to the tool's mode, then the bar starts hidden
        // until SetShown(true).
        Refresh();
        SetShown(false);
    }

    // Where the selection reaches, as a bar on the card - Front / All, no caption.
    // One SelectionMask flag; the seg starts from it, so opening the strip shows
    // the mask's current setting.
    private void BuildReach(VisualElement panel)
    {
        if (selectionMask == null) selectionMask = FindObjectOfType<SelectionMask>(true);
        // Loaded before the seg is built, so its starting value reflects the stored setting.
        if (selectionMask != null) selectionMask.LoadThroughAll();

        reachSeg = new SegmentedControl(theme);
        reachSeg.autoWidth = true;
        var reachOptions = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option
            {
                value = "front",
                label = "Front",
                tooltip = "Front: select only the front-facing surface you can see inside the shape (or under the Brush).",
            },
            new SegmentedControl.Option
            {
                value = "all",
                label = "All",
                tooltip = "All: select everything the shape overlaps - back faces and hidden surfaces behind the front too.",
            },
        };
        // With no SelectionMask the seg starts on Front.
        bool throughAll = selectionMask != null && selectionMask.throughAll;
        var reachBar = reachSeg.Build(reachOptions, throughAll ? "all" : "front");
        reachBar.style.marginLeft = 8;
        reachBar.style.flexShrink = 0;
        reachSeg.onChange = v =>
        {
            // Looked up again on each change, in case the mask did not exist when the bar was
            // built.
            if (selectionMask == null) selectionMask = FindObjectOfType<SelectionMask>(true);
            if (selectionMask != null) selectionMask.SetThroughAll(v == "all");
        };
        panel.Add(reachBar);

        // How strokes are sampled: Polys = whole polygons (chunky, GPU-light,
        // so the outline stays attached to the model while you turn it) or
        // Exact = cut pixel-exact on the screen. Polys by default.
        if (tool != null) tool.LoadPolySelect();
        unitSeg = new SegmentedControl(theme);
        unitSeg.autoWidth = true;
        var unitOptions = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option
            {
                value = "polys",
                label = "Polys",
                tooltip = "Polys: a shape selects every whole polygon it touches, and the selection stays on the model when you orbit or spin it.",
            },
            new SegmentedControl.Option
            {
                value = "exact",
                label = "Exact",
                tooltip = "Exact: the shape is cut pixel-exact on the screen. A Rectangle stays where you drew it on the screen as the view moves.",
            },
        };
        var unitBar = unitSeg.Build(unitOptions, tool == null || tool.polySelect ? "polys" : "exact");
        unitBar.style.marginLeft = 8;
        unitBar.style.flexShrink = 0;
        unitSeg.onChange = v => { if (tool != null) tool.SetPolySelect(v == "polys"); };
        panel.Add(unitBar);
    }

    // The mode settings as chips, branded from the UI theme. Size shows only in
    // the stroke modes and Tolerance only in Color mode (see Refresh); Bevel
    // stays, when there is a SelectionBevel.
    private void BuildChips(VisualElement panel)
    {
        if (bevel == null) bevel = FindObjectOfType<SelectionBevel>(true);

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.useValueBar = true;
        chipBar.compactChip = true; // chip shows value only; caption floats above

        // Live: the Brush/Poly radius, which is also the brush the paint tools
        // use, and the [ ] steppers.
        sizeChip = chipBar.BuildChip("Size", 0.005f, 2f,
            () => tool != null && tool.picker != null ? tool.picker.GetWorldRadius() : 0.25f,
            v => { if (tool != null && tool.picker != null) tool.picker.SetWorldRadius(v); },
            v => v.ToString(v < 0.1f ? "0.000" : "0.00"),
            "Size: the selection brush's radius (Brush, Poly). The same Size the paint brush uses. [ and ] step it.");
        sizeChip.style.marginLeft = 8;
        panel.Add(sizeChip);

        // Color mode's flat-color tolerance (0..1, the fill's own scale): how far a
        // pixel may drift from the clicked color to join the flood. Hidden until
        // the Color mode is lit.
        toleranceChip = chipBar.BuildChip("Tolerance", 0f, 1f,
            () => seedFill != null ? seedFill.tolerance : 0.15f,
            v => { if (seedFill != null) seedFill.SetTolerance(v); },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "Tolerance (Color): how far the color may drift from the clicked pixel and still be selected. Shared with the Fill tool.");
        toleranceChip.style.marginLeft = 8;
        panel.Add(toleranceChip);

        // The fill's bevel - a radius, 0px for a hard square edge.
        if (bevel != null)
        {
            bevel.LoadPreferences();
            // 0 to 120 px, snapped to whole pixels; 12.6 shows as "13px".
            bevelChip = chipBar.BuildChip("Bevel", 0f, 120f,
                () => bevel.bevelPixels, v => bevel.SetBevelPixels(v),
                v => Mathf.RoundToInt(v) + "px",
                "How wide the chamfer is when Shift+Backspace fills the selection with the Norm or Height chip lit. Screen pixels in from the selection edge. Height ramps across it; a non-zero Norm tilts the normal across it (+ raised, - sunk) and leaves the middle flat. 0 = hard edge.");
            chipBar.SetChipSnapStep(bevelChip, 1f); // whole pixels
            bevelChip.style.marginLeft = 8;
            bevelChip.style.marginRight = 4;
            panel.Add(bevelChip);
        }

        // Called after all the chips are built, so the popup covers each one of them.
        chipBar.EnsurePopup();
    }

    void Update()
    {
        // No ticking while the bar is hidden.
        if (chipBar == null || bar == null) return;
        // Reads the resolved display, so hiding through SetShown stops the ticking.
        if (bar.resolvedStyle.display == DisplayStyle.None) return;
        chipBar.Tick(bar);
    }

    // The dropdown's pick: switches the tool to that row's mode; header rows
    // only refresh.
    public void PickRow(int row)
    {
        switch (row)
        {
            case RowLasso: Pick(SelectionTool.ShapeMode.Lasso); break;
            case RowPolygon: Pick(SelectionTool.ShapeMode.Polygon); break;
            case RowRectangle: Pick(SelectionTool.ShapeMode.Rectangle2D); break;
            case RowEllipse: Pick(SelectionTool.ShapeMode.Ellipse); break;
            case RowBrush: SetPickMode(SelectionPicker.PickMode.Brush); break;
            case RowCx: SetPickMode(SelectionPicker.PickMode.Connected); break;
            case RowModel: SetPickMode(SelectionPicker.PickMode.Model); break;
            case RowMesh: SetPickMode(SelectionPicker.PickMode.Mesh); break;
            case RowIslands: SetPickMode(SelectionPicker.PickMode.Islands); break;
            case RowPoly: SetPickMode(SelectionPicker.PickMode.Poly); break;
            case RowColor: SetPickMode(SelectionPicker.PickMode.Color); break;
        }
        // Also runs after each Pick and SetPickMode, which refresh on their own; the extra pass
        // re-syncs the dropdown when the row picked was a header.
        Refresh();
    }

    public void Pick(SelectionTool.ShapeMode m)
    {
        // A shape mode cancels any pick mode: the selection tool picks the next area its own way.
        if (tool != null && tool.picker != null) tool.picker.SetMode(SelectionPicker.PickMode.None);

        if (toolsPanel == null) toolsPanel = FindObjectOfType<ToolsPanel>(true);
        // No tools panel: the tool's shape is set directly and the tool is not switched.
        if (toolsPanel == null)
        {
            if (tool != null) tool.SetShapeMode(m);
            Refresh();
            return;
        }

        // Lasso and Polygon go through their own entries on the tools panel and never through
        // SetShapeMode here; the remaining shapes switch to the selection tool and then set the
        // shape.
        if (m == SelectionTool.ShapeMode.Lasso)
        {
            // Back to the Lasso's own tool while another selection shape is active.
            toolsPanel.SelectLassoSelection();
            Refresh();
            return;
        }

        if (m == SelectionTool.ShapeMode.Polygon)
        {
            // Poly is a selection shape of its own, the way Lasso is.
            toolsPanel.SelectPolySelection();
            Refresh();
            return;
        }

        if (toolsPanel.CurrentTool != "selection") toolsPanel.SelectSelection();
        // Only set when different, so choosing the shape already in use does nothing to the tool.
        if (tool != null && tool.shapeMode != m) tool.SetShapeMode(m);
        Refresh();
    }

    // The picker modes - select with a click or a brush instead of a shape. Picking
    // one switches to the selection tool when another tool is active.
    public void SetPickMode(SelectionPicker.PickMode m)
    {
        if (toolsPanel == null) toolsPanel = FindObjectOfType<ToolsPanel>(true);
        // The tool switch has to come before SetMode, so the mode lands on the selection tool once
        // it is active.
        if (toolsPanel != null && toolsPanel.CurrentTool != "selection") toolsPanel.SelectSelection();
        if (tool != null && tool.picker != null) tool.picker.SetMode(m);
        Refresh();
    }

    public void SetShown(bool on)
    {
        if (bar != null)
            bar.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // On hide, both popups are closed so nothing floats over the View with the bar gone; on
        // show, values are re-read since they may have changed elsewhere while the bar was hidden.
        if (!on && chipBar != null) chipBar.ClosePopup();
        if (!on && modeDrop != null) modeDrop.ClosePopup();   // the mode dropdown can be left open
        if (on && chipBar != null) chipBar.RefreshValues();
        if (on) Refresh();
    }

    // The row the dropdown shows: whichever mode the tool is in.
    public int CurrentRow()
    {
        // With no tool there is no mode to read, so the strip falls back to Rectangle, the same
        // row the default shape case returns.
        if (tool == null) return RowRectangle;
        // An active pick mode outranks the shape mode: the picker is checked first, so Brush shows
        // even while the tool still holds Lasso as its shape.
        if (tool.picker != null && tool.picker.IsPicking)
        {
            switch (tool.picker.mode)
            {
                case SelectionPicker.PickMode.Brush: return RowBrush;
                case SelectionPicker.PickMode.Connected: return RowCx;
                case SelectionPicker.PickMode.Model: return RowModel;
                case SelectionPicker.PickMode.Mesh: return RowMesh;
                case SelectionPicker.PickMode.Islands: return RowIslands;
                case SelectionPicker.PickMode.Poly: return RowPoly;
                case SelectionPicker.PickMode.Color: return RowColor;
            }
        }
        // Any shape outside these three, Rectangle2D included, lands on RowRectangle.
        switch (tool.shapeMode)
        {
            case SelectionTool.ShapeMode.Lasso: return RowLasso;
            case SelectionTool.ShapeMode.Polygon: return RowPolygon;
            case SelectionTool.ShapeMode.Ellipse: return RowEllipse;
            default: return RowRectangle;
        }
    }

    // Keep the dropdown's shown value and the chips visible only in the modes
    // they act on.
    public void Refresh()
    {
        // Without a tool nothing can be read, so the dropdown and chips keep whatever they showed
        // last.
        if (tool == null) return;
        int cur = CurrentRow();
        // Set only on a real change, so Refresh never re-sets an index that is already shown.
        if (modeDrop != null && modeDrop.GetIndex() != cur)
            modeDrop.SetIndex(cur);
        // Size is visible in any stroke mode the picker reports, Tolerance only in Color; with no
        // picker both are hidden.
        bool stroke = tool.picker != null && tool.picker.IsStrokeMode;
        bool color = tool.picker != null && tool.picker.mode == SelectionPicker.PickMode.Color;
        if (sizeChip != null)
            sizeChip.style.display = stroke ? DisplayStyle.Flex : DisplayStyle.None;
        if (toleranceChip != null)
            toleranceChip.style.display = color ? DisplayStyle.Flex : DisplayStyle.None;
        if (chipBar != null) chipBar.RefreshValues();
    }

    void OnDestroy()
    {
        // Both popups are closed on destroy so neither is left open once the bar is gone.
        if (modeDrop != null) modeDrop.ClosePopup();
        if (chipBar != null) chipBar.ClosePopup();
    }
}
