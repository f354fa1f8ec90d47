/*
 * Builds the Mesh Pen options bar lazily, the first time it is asked to show, then keeps its
 * controls and the tool's settings matched in both directions. Each control's callback passes the
 * user's change to the tool, and SyncFromTool copies the tool's current state back into every
 * control. While the bar is shown, Update re-reads the tool's plane mode each frame and changes
 * the Plane segment only when that mode differs from the cached planeShown. PenIcon stands apart:
 * it returns the tool's icon, either loaded from Resources or painted once and cached for all
 * instances.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The options bar for the Mesh Pen: the title, Shape (Round | Strap) with the strap's Thick and Twist chips (shown only for Strap),
// Snap Ends, then Plane (3 Points | Facing). Built once into the central tool settings area and shown or hidden through SetVisible.
// Reuses SculptBarPanel, SegmentedControl, CheckboxToggle and PopupChipBar; the pointer's behaviour lives in MeshPenTool.
public class MeshPenOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public MeshPenTool tool;

    public const string ShapeRound = "round";
    public const string ShapeStrap = "strap";
    public const string PlanePoints = "3pt";
    public const string PlaneFacing = "facing";

    private static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);

    private VisualElement barRoot;
    private VisualElement panel;
    private SegmentedControl shapeSeg;
    private SegmentedControl planeSeg;
    private VisualElement thickChip;
    private VisualElement twistChip;
    private Toggle snapToggle;
    private PopupChipBar chipBar;
    /// <summary>
    /// True only when the bar was built and asked to show, so Update does nothing before the build
    /// or after hiding.
    /// </summary>
    private bool shown;
    /// <summary>
    /// Last plane value written to planeSeg; setting it to a value matching neither option makes
    /// the next Update rewrite the segment.
    /// </summary>
    private string planeShown = "";
    /// <summary>
    /// Static, so one painted fallback is shared by every bar and created at most once.
    /// </summary>
    private static Texture2D iconFallback;

    /// <summary>
    /// The build must come before shown is computed: if there is no UI document yet, barRoot stays
    /// null, shown stays false, and a later call can try the build again.
    /// </summary>
    public void SetVisible(bool on)
    {
        if (on)
        {
            EnsureBar();
        }
        shown = on && barRoot != null;
        if (barRoot != null)
        {
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (on)
        {
            // Tool state is copied in first so the chip refresh below shows the tool's current
            // values.
            SyncFromTool();
            if (chipBar != null)
            {
                chipBar.RefreshTheme();
                chipBar.RefreshValues();
            }
        }
        else if (chipBar != null)
        {
            // Hiding closes any open chip popup so it is not left floating without its bar.
            chipBar.ClosePopup();
        }
    }

    /// <summary>
    /// The plane state is read from the tool rather than sent by it, so polling is how the segment
    /// follows changes made outside the bar.
    /// </summary>
    private void Update()
    {
        if (!shown)
        {
            return;
        }
        if (chipBar != null)
        {
            chipBar.Tick(barRoot);
        }
        string value = PlaneValue();
        if (value != planeShown && planeSeg != null)
        {
            planeSeg.SetValue(value);
            planeShown = value;
        }
    }

    /// <summary>
    /// Maps the tool's state to a segment value: "3pt" while three points are being picked or a
    /// fixed plane exists, otherwise "facing". For example, picking3 true with fixedPlane false
    /// gives "3pt". A missing tool or plane also gives "facing".
    /// </summary>
    private string PlaneValue()
    {
        if (tool == null || tool.plane == null)
        {
            return PlaneFacing;
        }
        if (!tool.picking3 && !tool.plane.fixedPlane)
        {
            return PlaneFacing;
        }
        return PlanePoints;
    }

    /// <summary>
    /// Returns without doing anything before the bar is built. A Round shape hides both Thick and
    /// Twist, because they only apply to Strap.
    /// </summary>
    public void SyncFromTool()
    {
        if (tool == null || barRoot == null)
        {
            return;
        }
        bool strap = tool.lineShape == MeshPenLineShape.Strap;
        if (shapeSeg != null)
        {
            shapeSeg.SetValue(strap ? ShapeStrap : ShapeRound);
        }
        if (thickChip != null)
        {
            thickChip.style.display = strap ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (twistChip != null)
        {
            twistChip.style.display = strap ? DisplayStyle.Flex : DisplayStyle.None;
        }
        CheckboxToggle.Set(snapToggle, tool.snapEnds, theme);
        // Caching the value here stops the next Update from setting the same value again.
        planeShown = PlaneValue();
        if (planeSeg != null)
        {
            planeSeg.SetValue(planeShown);
        }
        if (chipBar != null)
        {
            chipBar.RefreshValues();
        }
    }

    /// <summary>
    /// Safe to call more than once: it builds only once, and it gives up without building when the
    /// document has no root yet.
    /// </summary>
    private void EnsureBar()
    {
        if (barRoot != null)
        {
            return;
        }
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }
        if (theme == null)
        {
            // The true argument lets the search include inactive objects.
            theme = FindObjectOfType<UIThemeController>(true);
        }
        VisualElement root = uiDocument.rootVisualElement;
        // Falls back to the viewport overlay, then the app element, then the document root, so the
        // bar always has a parent.
        VisualElement host = root.Q("central-tool-settings");
        if (host == null)
        {
            host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        }

        barRoot = new VisualElement();
        barRoot.name = "meshpen-options";
        // Ignore on the wide row lets clicks on the empty space beside the centred panel reach
        // what lies below it.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = SculptBarPanel.Build();

        Label title = new Label("Mesh Pen");
        title.pickingMode = PickingMode.Ignore;
        title.style.color = BarText;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.unityTextAlign = TextAnchor.MiddleLeft;
        title.style.marginLeft = 2f;
        title.style.marginRight = 8f;
        panel.Add(title);

        shapeSeg = new SegmentedControl(theme);
        shapeSeg.autoWidth = true;
        // SyncFromTool runs after the shape change so the strap chips appear or hide at once.
        shapeSeg.onChange = v =>
        {
            if (tool != null)
            {
                tool.SetLineShape(v == ShapeStrap ? MeshPenLineShape.Strap : MeshPenLineShape.Round);
            }
            SyncFromTool();
        };
        List<SegmentedControl.Option> shapeOptions = new List<SegmentedControl.Option>();
        shapeOptions.Add(new SegmentedControl.Option { value = ShapeRound, label = "Round", tooltip = "Round: a tube, as thick as it is wide - rods, wires, cords, rope." });
        shapeOptions.Add(new SegmentedControl.Option { value = ShapeStrap, label = "Strap", tooltip = "Strap: a flat band whose wide side lies in the work plane - reins, belts, straps. Thick sets how thick it is (the two lines at the brush's corner show it)." });
        panel.Add(shapeSeg.Build(shapeOptions, tool != null && tool.lineShape == MeshPenLineShape.Strap ? ShapeStrap : ShapeRound));

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.compactChip = true;
        chipBar.useValueBar = true;
        chipBar.compactPaddingLeft = 6f;
        chipBar.compactPaddingRight = 7f;

        // Thick ranges from 5 to 100 and shows 30 when there is no tool. The label rounds, so 42.6
        // shows as "43%".
        thickChip = chipBar.BuildChip("Thick:", 5f, 100f,
            () => tool != null ? tool.lineThickPercent : 30f,
            v =>
            {
                if (tool != null)
                {
                    tool.SetLineThick(v);
                }
            },
            v => Mathf.RoundToInt(v).ToString() + "%",
            "Thick: the strap's thickness as a share of its width. The two short lines at the brush's lower-right corner show it at the brush. Remembered.");
        // A step of 1 keeps values to whole numbers, matching the rounded label.
        chipBar.SetChipSnapStep(thickChip, 1f);
        thickChip.style.marginLeft = 12f;
        panel.Add(thickChip);

        // Twist ranges from -90 to 90 and shows 0 with no tool. For example, -12.4 shows as "-12
        // deg".
        twistChip = chipBar.BuildChip("Twist:", -90f, 90f,
            () => tool != null ? tool.strapTwist : 0f,
            v =>
            {
                if (tool != null)
                {
                    tool.SetTwist(v);
                }
            },
            v => Mathf.RoundToInt(v).ToString() + " deg",
            "Twist (11-02f): turns the strap about its own length so it matches the angle of the strap you are joining. 0 = flat on the work plane, 90 = standing on edge. SHIFT + SCROLL over the view turns it 15 degrees a notch, also while you drag (the preview turns live). The thickness lines at the brush corner turn with it. Remembered.");
        chipBar.SetChipSnapStep(twistChip, 1f);
        twistChip.style.marginLeft = 8f;
        panel.Add(twistChip);

        snapToggle = new Toggle();
        snapToggle.text = "Snap Ends";
        snapToggle.tooltip = "Snap Ends: when you press or let go ON the model, that end of the line is pulled onto the surface there and the line leans from one end to the other - a new rein starts inside one rein piece and ends inside the next. Untick to keep the whole line on the plane. Remembered.";
        snapToggle.style.marginLeft = 14f;
        snapToggle.style.color = BarText;
        // The checkbox styling is attached before the change callback is registered.
        CheckboxToggle.Attach(snapToggle, theme);
        snapToggle.RegisterValueChangedCallback(evt =>
        {
            if (tool != null)
            {
                tool.SetSnapEnds(evt.newValue);
            }
        });
        panel.Add(snapToggle);

        Label planeLabel = new Label("Plane");
        planeLabel.style.color = BarText;
        planeLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        planeLabel.style.marginLeft = 16f;
        planeLabel.style.marginRight = 6f;
        planeLabel.pickingMode = PickingMode.Ignore;
        panel.Add(planeLabel);

        planeSeg = new SegmentedControl(theme);
        planeSeg.autoWidth = true;
        // Clearing planeShown makes the next Update show whatever mode the tool actually reports
        // after Start3Points or UseFacing.
        planeSeg.onChange = v =>
        {
            if (tool == null)
            {
                return;
            }
            if (v == PlanePoints)
            {
                tool.Start3Points();
            }
            else
            {
                tool.UseFacing();
            }
            planeShown = "";
        };
        List<SegmentedControl.Option> planeOptions = new List<SegmentedControl.Option>();
        planeOptions.Add(new SegmentedControl.Option { value = PlanePoints, label = "3 Points", tooltip = "3 Points: click 3 points on the model; the camera turns to face their plane and every line lands ON that plane, whatever way you turn the camera afterwards. Focus > 3 Points sets it too. Click again for a new plane." });
        planeOptions.Add(new SegmentedControl.Option { value = PlaneFacing, label = "Facing", tooltip = "Facing: no fixed plane - each line is drawn on a plane facing you through the point of the model you press on." });
        // The initial value comes from the tool, while planeShown stays unset until SetVisible's
        // sync or Update fills it.
        panel.Add(planeSeg.Build(planeOptions, PlaneValue()));

        barRoot.Add(panel);
        host.Add(barRoot);
        // Built hidden; only SetVisible changes its display.
        barRoot.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Removes the bar from the host it was added to, so no orphaned elements are left in the
    /// shared UI tree.
    /// </summary>
    private void OnDestroy()
    {
        if (barRoot != null && barRoot.parent != null)
        {
            barRoot.parent.Remove(barRoot);
        }
    }

    /// <summary>
    /// A texture in Resources always wins and is looked up again on every call. Only when none is
    /// found is the painted fallback used and cached.
    /// </summary>
    public static Texture2D PenIcon()
    {
        Texture2D loaded = Resources.Load<Texture2D>("Icons/meshpen");
        if (loaded != null)
        {
            return loaded;
        }
        if (iconFallback != null)
        {
            return iconFallback;
        }
        // Two polylines, a joining line, a stroke with a tip disc and three dots are painted into
        // this buffer, then turned into the texture.
        Color32[] pixels = new Color32[4096];
        float[] upperX = { 6f, 14f, 24f, 34f, 42f };
        float[] upperY = { 12f, 20f, 24f, 22f, 16f };
        SculptIconPainter.Poly(pixels, upperX, upperY, 1.2f);
        float[] lowerX = { 6f, 14f, 24f, 34f, 42f };
        float[] lowerY = { 18f, 26f, 30f, 28f, 22f };
        SculptIconPainter.Poly(pixels, lowerX, lowerY, 1.2f);
        SculptIconPainter.Line(pixels, 6f, 12f, 6f, 18f, 1f);
        SculptIconPainter.Line(pixels, 58f, 58f, 46f, 26f, 3f);
        SculptIconPainter.Line(pixels, 46f, 26f, 43f, 19f, 1.2f);
        SculptIconPainter.Disc(pixels, 43f, 19f, 2f);
        SculptIconPainter.Disc(pixels, 10f, 50f, 3f);
        SculptIconPainter.Disc(pixels, 28f, 56f, 3f);
        SculptIconPainter.Disc(pixels, 18f, 38f, 3f);
        iconFallback = SculptIconPainter.Finish(pixels);
        return iconFallback;
    }
}
