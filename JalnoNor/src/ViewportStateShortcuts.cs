/*
 * Builds a row of up to three round buttons under the viewport channel bar. The buttons appear
 * while a selection, ghosted faces or masking tape exist, and clicking one returns the user to the
 * matching tool or window. Initialize fills in missing references, creates the buttons and hooks
 * layout callbacks so that Place keeps the row under the bar. Each frame, Update records which
 * selection tool and shape made a live selection, then calls Refresh. Refresh shows or hides
 * buttons, resizes the row, lights a button while its tool or window is up, and keeps the mask
 * edge in the current tape color. Until Initialize sets built, Update, Refresh and Place return at
 * once.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class ViewportStateShortcuts : MonoBehaviour
{
    public float buttonSize = 24f;
    public float maskButtonSize = 18f;
    public float gap = 4f;
    public float gapUnderBar = 4f;

    public string tapeTextureResource = "Textures/BluerTape";

    public Color selectionColor = new Color(0.45f, 0.95f, 0.5f, 1f);
    public Color ghostColor = new Color(46f / 255f, 230f / 255f, 201f / 255f);
    public Color fallbackTapeColor = new Color(0.15f, 0.5f, 0.95f, 1f);
    public float edgeWidth = 2f;
    static readonly Color PlateColor = new Color(22f / 255f, 26f / 255f, 33f / 255f, 0.82f);
    static readonly Color LitPlateColor = new Color(0.16f, 0.19f, 0.24f, 0.92f);

    public ToolsPanel toolsPanel;
    public SelectionTool selectionTool;
    public SelectionMask selectionMask;
    public GhostToolController ghostTool;
    public MeshGhoster ghoster;
    public PaintMask paintMask;
    public MaskPanel maskPanel;
    public ViewportStateBorder stateBorder;

    /// <summary>
    /// Written only by TrackSelectionTool, and read by OnSelectionClicked to reopen the tool that
    /// made the live selection.
    /// </summary>
    public string lastSelectionTool = "selection";
    public SelectionTool.ShapeMode lastSelectionShape = SelectionTool.ShapeMode.Rectangle2D;

    /// <summary>
    /// Last tape color written to the mask button edge; Refresh compares against it so the edge is
    /// restyled only when the color changes.
    /// </summary>
    Color appliedTapeColor = new Color(0f, 0f, 0f, 0f);

    /// <summary>
    /// What the row currently displays; Refresh compares fresh state against these so buttons are
    /// restyled only on a change or when forced.
    /// </summary>
    public bool selectionShown, ghostShown, maskShown;

    VisualElement overlay;
    VisualElement bar, anchorCol, anchorSwatch;
    VisualElement row, selBtn, ghostBtn, maskBtn;
    bool built;
    /// <summary>
    /// True while a button's plate shows the lit color because its tool or window is up; IsLit
    /// reads these so hover-out restores the right color.
    /// </summary>
    bool selActiveLit, ghostActiveLit, maskActiveLit;

    public void Initialize(UIDocument doc)
    {
        // A missing document, overlay or bar leaves built false, so the component stays inert.
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        overlay = root.Q<VisualElement>("viewport-overlay");
        bar = root.Q<VisualElement>("viewport-channel-bar");
        if (overlay == null || bar == null) return;

        anchorCol = bar.Q<VisualElement>("vpch-col-normal");
        anchorSwatch = bar.Q<VisualElement>("vpch-swatch-albedo");

        // Unassigned references are filled first from objects reachable through an already found
        // tool, then by a scene search that includes inactive objects.
        if (selectionTool == null) selectionTool = FindObjectOfType<SelectionTool>(true);
        if (selectionMask == null && selectionTool != null) selectionMask = selectionTool.selectionMask;
        if (selectionMask == null) selectionMask = FindObjectOfType<SelectionMask>(true);
        if (ghostTool == null) ghostTool = FindObjectOfType<GhostToolController>(true);
        if (ghoster == null && ghostTool != null) ghoster = ghostTool.ghoster;
        if (ghoster == null) ghoster = FindObjectOfType<MeshGhoster>(true);
        if (paintMask == null) paintMask = FindObjectOfType<PaintMask>(true);
        if (maskPanel == null) maskPanel = FindObjectOfType<MaskPanel>(true);
        if (toolsPanel == null) toolsPanel = FindObjectOfType<ToolsPanel>(true);
        if (stateBorder == null) stateBorder = FindObjectOfType<ViewportStateBorder>(true);

        // The row ignores picking so clicks in its gaps pass through to the viewport; Refresh sets
        // its width from the visible buttons.
        row = new VisualElement();
        row.name = "viewport-state-shortcuts";
        row.pickingMode = PickingMode.Ignore;
        row.style.position = Position.Absolute;
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.height = buttonSize;
        row.style.width = 0;
        overlay.Add(row);

        selBtn = MakeButton("vss-selection", buttonSize,
            "Selection is live: paint only lands inside it. Click to go back to the selection tool that made it.",
            OnSelectionClicked);
        SetIcon(selBtn, Resources.Load<Texture2D>("Icons/selection"), selectionColor, 0.7f);
        SetEdge(selBtn, selectionColor);

        ghostBtn = MakeButton("vss-ghost", buttonSize,
            "Faces are ghosted. Click to go back to the Ghost tool.",
            OnGhostClicked);
        SetIcon(ghostBtn, Resources.Load<Texture2D>("Icons/ghost"), ghostColor, 0.7f);
        SetEdge(ghostBtn, ghostColor);

        maskBtn = MakeButton("vss-mask", maskButtonSize,
            "Masking tape is on the model. Click to open the Masking Tape window.",
            OnMaskClicked);
        // An empty resource path skips loading; a null texture makes SetTapeIcon draw a plain
        // colored strip instead.
        Texture2D tape = string.IsNullOrEmpty(tapeTextureResource) ? null : Resources.Load<Texture2D>(tapeTextureResource);
        SetTapeIcon(maskBtn, tape);
        appliedTapeColor = CurrentTapeColor();
        SetEdge(maskBtn, appliedTapeColor);

        row.Add(selBtn);
        row.Add(ghostBtn);
        row.Add(maskBtn);

        // The bar and anchors have no usable layout until UI Toolkit lays them out, so every size
        // change of any of them repositions the row.
        bar.RegisterCallback<GeometryChangedEvent>(evt => Place());
        if (anchorCol != null) anchorCol.RegisterCallback<GeometryChangedEvent>(evt => Place());
        if (anchorSwatch != null) anchorSwatch.RegisterCallback<GeometryChangedEvent>(evt => Place());

        built = true;
        // Forcing applies visibility, row width and lit states without regard to the stored flags;
        // if layout is still NaN, Place bails and the geometry callbacks retry.
        Refresh(true);
        Place();
    }

    /// <summary>
    /// Builds a hidden circular button (radius is half the size) whose display is later switched by
    /// Show; marginRight supplies the gap between buttons.
    /// </summary>
    VisualElement MakeButton(string name, float size, string tip, System.Action onClick)
    {
        var b = new VisualElement();
        b.name = name;
        b.tooltip = tip;
        var s = b.style;
        s.width = size;
        s.height = size;
        s.flexShrink = 0;
        s.marginRight = gap;
        s.alignItems = Align.Center;
        s.justifyContent = Justify.Center;
        float r = size * 0.5f;
        s.borderTopLeftRadius = r;
        s.borderTopRightRadius = r;
        s.borderBottomLeftRadius = r;
        s.borderBottomRightRadius = r;
        s.borderTopWidth = edgeWidth;
        s.borderBottomWidth = edgeWidth;
        s.borderLeftWidth = edgeWidth;
        s.borderRightWidth = edgeWidth;
        s.backgroundColor = PlateColor;
        s.display = DisplayStyle.None;

        // Reacts on pointer down with the primary button only, and stops propagation so the press
        // does not also reach the viewport underneath.
        b.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.button != 0) return;
            evt.StopPropagation();
            if (onClick != null) onClick();
        });
        b.RegisterCallback<PointerEnterEvent>(evt => b.style.backgroundColor = LitPlateColor);
        // On hover-out the plate goes back to the lit color if the tool is still up, so hovering
        // does not erase the active highlight.
        b.RegisterCallback<PointerLeaveEvent>(evt => b.style.backgroundColor = IsLit(b) ? LitPlateColor : PlateColor);
        return b;
    }

    /// <summary>
    /// Uses the state border's tape color when one exists, otherwise the fallback field.
    /// </summary>
    public Color CurrentTapeColor()
    {
        if (stateBorder != null) return stateBorder.CurrentTapeColor();
        return fallbackTapeColor;
    }

    bool IsLit(VisualElement b)
    {
        if (b == selBtn) return selActiveLit;
        if (b == ghostBtn) return ghostActiveLit;
        // Any element other than the three buttons is never lit.
        return b == maskBtn && maskActiveLit;
    }

    static void SetEdge(VisualElement b, Color c)
    {
        b.style.borderTopColor = c;
        b.style.borderBottomColor = c;
        b.style.borderLeftColor = c;
        b.style.borderRightColor = c;
    }

    /// <summary>
    /// The icon side is the button's inline width times share, so the button width must already be
    /// set; for example 24 × 0.7 = 16.8 px. Without a texture, a solid tinted square at 60% of that
    /// (about 10.1 px) is drawn.
    /// </summary>
    static void SetIcon(VisualElement b, Texture2D tex, Color tint, float share)
    {
        var icon = new VisualElement();
        icon.pickingMode = PickingMode.Ignore;
        float sz = b.style.width.value.value * share;
        icon.style.width = sz;
        icon.style.height = sz;
        if (tex != null)
        {
            icon.style.backgroundImage = new StyleBackground(tex);
            icon.style.unityBackgroundImageTintColor = tint;
            icon.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        }
        else
        {
            icon.style.backgroundColor = tint;
            icon.style.width = sz * 0.6f;
            icon.style.height = sz * 0.6f;
        }
        b.Add(icon);
    }

    /// <summary>
    /// Draws a strip 62% of the button width wide and 40% high; for example, 18 px gives 11.16 ×
    /// 7.2. The texture is cropped to fill it, and the fallback is a fixed color literal, not the
    /// fallbackTapeColor field.
    /// </summary>
    static void SetTapeIcon(VisualElement b, Texture2D tex)
    {
        var icon = new VisualElement();
        icon.pickingMode = PickingMode.Ignore;
        float s = b.style.width.value.value;
        icon.style.width = s * 0.62f;
        icon.style.height = s * 0.4f;
        icon.style.borderTopLeftRadius = 1f;
        icon.style.borderTopRightRadius = 1f;
        icon.style.borderBottomLeftRadius = 1f;
        icon.style.borderBottomRightRadius = 1f;
        if (tex != null)
        {
            icon.style.backgroundImage = new StyleBackground(tex);
            icon.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
        }
        else
        {
            icon.style.backgroundColor = new Color(0.15f, 0.5f, 0.95f, 1f);
        }
        b.Add(icon);
    }

    /// <summary>
    /// Left starts at the bar's x, then adds the albedo swatch's offset inside the bar, or else the
    /// normal column's x. For example, a bar at x 200 with yMax 40 and a swatch offset of 56 gives
    /// left 256 and top 44.
    /// </summary>
    public void Place()
    {
        if (!built || bar == null) return;
        var b = bar.layout;
        if (float.IsNaN(b.x) || float.IsNaN(b.height)) return;

        float left = b.x;
        float lw = LeftWithinBar(anchorSwatch);
        if (!float.IsNaN(lw)) left += lw;
        else if (anchorCol != null && !float.IsNaN(anchorCol.layout.x)) left += anchorCol.layout.x;

        row.style.left = left;
        row.style.top = b.yMax + gapUnderBar;
    }

    /// <summary>
    /// Sums layout.x up the parent chain until reaching the bar. For example, a swatch at x 4
    /// inside a column at x 52 gives 56. It returns NaN when the element is outside the bar, any x
    /// is NaN, or the element has no width, so Place falls back to the column.
    /// </summary>
    float LeftWithinBar(VisualElement e)
    {
        if (e == null || bar == null) return float.NaN;
        float sum = 0f;
        VisualElement cur = e;
        while (cur != null && cur != bar)
        {
            float x = cur.layout.x;
            if (float.IsNaN(x)) return float.NaN;
            sum += x;
            cur = cur.parent;
        }
        if (cur != bar) return float.NaN;
        if (e.layout.width <= 0f) return float.NaN;
        return sum;
    }

    void Update()
    {
        if (!built) return;
        TrackSelectionTool();
        Refresh(false);
    }

    bool SelectionToolUp() => selectionTool != null && selectionTool.toolActive;
    bool GhostToolUp() => ghostTool != null && ghostTool.ghostActive;
    bool MaskWindowUp() => maskPanel != null && maskPanel.IsOpen;

    /// <summary>
    /// Records only while the selection tool is active and a selection exists, so the remembered
    /// tool is the one that made the live selection; other tool keys are ignored.
    /// </summary>
    void TrackSelectionTool()
    {
        if (toolsPanel == null || !SelectionToolUp()) return;
        if (selectionMask == null || !selectionMask.HasSelection) return;

        string tk = toolsPanel.CurrentTool;
        if (tk == "selection" || tk == "selectionlasso" || tk == "selectionpoly")
        {
            lastSelectionTool = tk;
            lastSelectionShape = selectionTool.shapeMode;
        }
    }

    /// <summary>
    /// Pass force to restyle everything at once. The row width counts one gap per visible button
    /// because each button carries a right margin; for example, all three give 24+4+24+4+18+4 = 78.
    /// </summary>
    public void Refresh(bool force)
    {
        if (!built) return;

        bool selOn = selectionMask != null && selectionMask.HasSelection;
        bool ghostOn = ghoster != null && ghoster.HasMarks;
        bool maskOn = paintMask != null && paintMask.hasTape;

        bool layoutDirty = force;
        if (selOn != selectionShown || force) { selectionShown = selOn; Show(selBtn, selOn); layoutDirty = true; }
        if (ghostOn != ghostShown || force) { ghostShown = ghostOn; Show(ghostBtn, ghostOn); layoutDirty = true; }
        if (maskOn != maskShown || force) { maskShown = maskOn; Show(maskBtn, maskOn); layoutDirty = true; }

        if (layoutDirty)
        {
            int visible = 0;
            float rowWidth = 0f;
            if (selectionShown) { visible++; rowWidth += buttonSize + gap; }
            if (ghostShown) { visible++; rowWidth += buttonSize + gap; }
            if (maskShown) { visible++; rowWidth += maskButtonSize + gap; }
            row.style.width = rowWidth;
            row.style.display = visible > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // Lit state is updated whether or not the button is visible.
        Light(selBtn, SelectionToolUp(), ref selActiveLit, force);
        Light(ghostBtn, GhostToolUp(), ref ghostActiveLit, force);
        Light(maskBtn, MaskWindowUp(), ref maskActiveLit, force);

        // The tape color is tracked only while the mask button is shown; the comparison catches
        // any change made while it was hidden.
        if (maskShown)
        {
            Color c = CurrentTapeColor();
            if (c != appliedTapeColor || force)
            {
                appliedTapeColor = c;
                SetEdge(maskBtn, c);
            }
        }
    }

    static void Show(VisualElement b, bool on)
    {
        if (b != null) b.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    static void Light(VisualElement b, bool on, ref bool lit, bool force)
    {
        // Skips restyling when the lit state is unchanged, unless forced.
        if (b == null || (on == lit && !force)) return;
        lit = on;
        b.style.backgroundColor = on ? LitPlateColor : PlateColor;
    }

    /// <summary>
    /// Does nothing while the selection tool is already up, and falls back to the plain selection
    /// tool when none is remembered. Ellipse is restored only for the "selection" tool key and only
    /// when the current shape differs; other shapes are not restored here.
    /// </summary>
    public void OnSelectionClicked()
    {
        if (toolsPanel == null || SelectionToolUp()) return;
        string tool = string.IsNullOrEmpty(lastSelectionTool) ? "selection" : lastSelectionTool;
        toolsPanel.SelectTool(tool);
        if (selectionTool != null && tool == "selection"
            && lastSelectionShape == SelectionTool.ShapeMode.Ellipse
            && selectionTool.shapeMode != SelectionTool.ShapeMode.Ellipse)
        {
            selectionTool.SetShapeMode(SelectionTool.ShapeMode.Ellipse);
        }
    }

    public void OnGhostClicked()
    {
        // Does nothing while ghosting is already active.
        if (toolsPanel == null || GhostToolUp()) return;
        toolsPanel.SelectGhosting();
    }

    public void OnMaskClicked()
    {
        // Does nothing while the window is already open.
        if (maskPanel == null || maskPanel.IsOpen) return;
        maskPanel.Open();
    }
}
