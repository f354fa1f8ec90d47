using UnityEngine;
using UnityEngine.UIElements;

// A UI Toolkit strip of retopology settings: face mode, input mode, the lift and
// cell sliders, undo/redo, and a button that toggles the Retopo Options sidebar.
// It is built once, on first show, and after that only hidden and shown again.
public class RetopoOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public RetopoToolController retopoTool;

    // Needed for the "More Settings..." button and for deciding whether the
    // panel it opens is still the one being shown. Without it the button does
    // nothing.
    public ModeController modeController;

    VisualElement barRoot;
    VisualElement panel;
    SegmentedControl modeSeg;
    SegmentedControl inputSeg;

    // The slider chips: how far the mesh is lifted off the surface, and the
    // brush-mode grid cell size.
    VisualElement cellChip;
    PopupChipBar chipBar;
    VisualElement offsetChip;

    // Undo / Redo. enabledSelf is flipped as the history fills and empties,
    // tracked in Update.
    Button undoBtn;
    Button redoBtn;
    bool lastCanUndo;
    bool lastCanRedo;

    // Toggles the Retopo Options sidebar. The button lights up while that
    // sidebar is the one showing; Update polls for that because the panel can
    // also be closed from elsewhere.
    Button moreBtn;
    bool lastOptionsOpen;

    static readonly Color BarText = new Color(0.86f, 0.90f, 0.93f, 1f);

    // Mode keys match RetopoToolController.quadMode: false = tri, true = quad.
    const string ModeTri = "tri";
    const string ModeQuad = "quad";

    // Face-placement keys (RetopoToolController.brushMode): false = click, true =
    // brush.
    const string InputClick = "click";
    const string InputBrush = "brush";

    // ----- visibility ---------------------------------------------------------

    public void SetVisible(bool on)
    {
        // The bar is built only when first shown. Hiding it before that just finds barRoot still
        // null.
        if (on) EnsureBar();
        if (barRoot != null)
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;

        if (!on)
        {
            // Hidden: close any chooser popup that is still open.
            if (chipBar != null) chipBar.ClosePopup();
            return;
        }

        // Sync from the tool in case something else changed the modes while this
        // was hidden.
        if (modeSeg != null && retopoTool != null)
            modeSeg.SetValue(retopoTool.quadMode ? ModeQuad : ModeTri);
        if (inputSeg != null && retopoTool != null)
            inputSeg.SetValue(retopoTool.brushMode ? InputBrush : InputClick);
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        // Closing the sidebar while the bar was hidden would leave lastOptionsOpen stale.
        // Refreshing it here stops Update from seeing a false change on its first frame.
        lastOptionsOpen = OptionsPanelOpen();
        SetOptionsLook(lastOptionsOpen);
        if (retopoTool != null)
        {
            // The cached flags are reset along with the buttons so that Update compares against
            // what is now shown.
            lastCanUndo = retopoTool.CanUndo;
            lastCanRedo = retopoTool.CanRedo;
            if (undoBtn != null) undoBtn.SetEnabled(lastCanUndo);
            if (redoBtn != null) redoBtn.SetEnabled(lastCanRedo);
        }
    }

    public void RefreshTheme()
    {
        // Repaints the chips in the current theme.
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
    }

    // Re-reads the chips and both mode controls from the tool.
    public void SyncFromTool()
    {
        if (chipBar != null) chipBar.RefreshValues();
        if (modeSeg != null && retopoTool != null)
            modeSeg.SetValue(retopoTool.quadMode ? ModeQuad : ModeTri);
        if (inputSeg != null && retopoTool != null)
            inputSeg.SetValue(retopoTool.brushMode ? InputBrush : InputClick);
    }

    // Whether the Retopo Options sidebar is the right panel right now: the
    // sidebar is visible, in RetopoOptions mode, and not showing the photo
    // parameters.
    public bool OptionsPanelOpen()
    {
        return modeController != null && modeController.sidebarVisible
               && !modeController.photoParamsOpen
               && modeController.currentMode == ModeController.UIMode.RetopoOptions;
    }

    // Toggles the Retopo Options sidebar through ModeController.OnTabClicked and
    // updates the button's look to match.
    public void ToggleOptionsPanel()
    {
        if (modeController == null) return;

        modeController.OnTabClicked(ModeController.UIMode.RetopoOptions);
        // The state is read back after the click rather than flipped, because OnTabClicked may
        // switch tabs instead of closing the sidebar.
        lastOptionsOpen = OptionsPanelOpen();
        SetOptionsLook(lastOptionsOpen);
    }

    // ----- sync ---------------------------------------------------------------

    void Update()
    {
        // Only kept in sync while the bar is shown.
        if (barRoot == null || barRoot.style.display != DisplayStyle.Flex) return;

        // Tick runs only while the bar is displayed, because Update returns early when it is
        // hidden.
        if (chipBar != null) chipBar.Tick(barRoot);

        if (retopoTool != null)
        {
            bool cu = retopoTool.CanUndo;
            // SetEnabled is called only on a change, so an unchanged history costs just a compare
            // each frame.
            if (cu != lastCanUndo) { lastCanUndo = cu; if (undoBtn != null) undoBtn.SetEnabled(cu); }
            bool cr = retopoTool.CanRedo;
            if (cr != lastCanRedo) { lastCanRedo = cr; if (redoBtn != null) redoBtn.SetEnabled(cr); }
        }

        bool open = OptionsPanelOpen();
        // The button's look is only touched when the open state actually changes, not on every
        // frame.
        if (open == lastOptionsOpen) return;
        lastOptionsOpen = open;
        SetOptionsLook(open);
    }

    // The "More Settings..." button's accent while the Retopo Options sidebar
    // is showing - the accent-fill / accent-fg classes plus the theme's accent
    // colours - and back to stock when it closes.
    void SetOptionsLook(bool on)
    {
        if (moreBtn == null) return;
        // theme may not be wired in the Inspector, so it is looked up lazily, including inactive
        // objects. When none is found, only the classes are added and no inline colours.
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);

        if (on)
        {
            moreBtn.AddToClassList("accent-fill");
            moreBtn.AddToClassList("accent-fg");
            if (theme != null)
            {
                moreBtn.style.backgroundColor = theme.GetAccentFill();
                moreBtn.style.color = theme.GetAccentVivid();
            }
        }
        else
        {
            moreBtn.RemoveFromClassList("accent-fill");
            moreBtn.RemoveFromClassList("accent-fg");
            // StyleKeyword.Null clears the inline colours so the classes and stylesheet decide the
            // look again.
            moreBtn.style.backgroundColor = StyleKeyword.Null;
            moreBtn.style.color = StyleKeyword.Null;
        }
    }

    // ----- building -----------------------------------------------------------

    void EnsureBar()
    {
        // Building is done at most once. A missing document or root returns before barRoot is set,
        // so a later SetVisible(true) tries again.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);

        var root = uiDocument.rootVisualElement;

        // Hosted in the central tool settings area, falling back to the viewport
        // overlay, the app element, or the document root.
        VisualElement host = root.Q("central-tool-settings")
                          ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement { name = "retopo-options" };
        // The full-width row ignores clicks so that only the panel blocks input to the viewport
        // around it.
        barRoot.pickingMode = PickingMode.Ignore;
        var barStyle = barRoot.style;
        barStyle.flexDirection = FlexDirection.Row;
        barStyle.justifyContent = Justify.Center;
        barStyle.alignItems = Align.Center;

        // Translucent dark panel with a pale rim and rounded corners.
        panel = new VisualElement();
        var ps = panel.style;
        ps.flexDirection = FlexDirection.Row;
        ps.alignItems = Align.Center;
        ps.paddingLeft = 8f; ps.paddingRight = 8f;
        ps.paddingTop = 5f; ps.paddingBottom = 5f;
        ps.height = 48f;
        ps.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        ps.borderTopLeftRadius = 10f; ps.borderTopRightRadius = 10f;
        ps.borderBottomLeftRadius = 10f; ps.borderBottomRightRadius = 10f;
        var bb = new Color(1f, 1f, 1f, 0.14f);
        ps.borderTopWidth = ps.borderBottomWidth = ps.borderLeftWidth = ps.borderRightWidth = 1f;
        ps.borderTopColor = ps.borderBottomColor = ps.borderLeftColor = ps.borderRightColor = bb;

        panel.Add(MakeLabel("Face"));

        modeSeg = new SegmentedControl(theme);
        modeSeg.autoWidth = true;
        modeSeg.onChange = OnModeChanged;
        var modeOpts = new System.Collections.Generic.List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = ModeTri, label = "Tri",
                tooltip = "Triangles. Two clicks lay the base, the third closes the face - then the next triangle grows straight out of the open edge nearest your cursor." },
            new SegmentedControl.Option { value = ModeQuad, label = "Quad",
                tooltip = "Quads. Three clicks place corners, the fourth closes the face. The corners are re-ordered as you move so the quad can never fold into an hourglass. LESS FINISHED THAN TRI - the snapping and the auto-close were built and tested against triangles." }
        };
        // The initial selection comes from the tool; when there is no tool it is tri and click.
        bool initQuad = retopoTool != null ? retopoTool.quadMode : false;
        var modeControl = modeSeg.Build(modeOpts, initQuad ? ModeQuad : ModeTri);
        modeControl.style.marginLeft = 6f;
        modeControl.style.marginRight = 8f;
        panel.Add(modeControl);

        // Input mode: what a press on the model does - place one corner, or
        // brush a grid of faces.
        panel.Add(MakeDivider());

        inputSeg = new SegmentedControl(theme);
        inputSeg.autoWidth = true;
        inputSeg.onChange = OnInputChanged;
        var inputOpts = new System.Collections.Generic.List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = InputClick, label = "Click",
                tooltip = "Build the cage one corner at a time." },
            new SegmentedControl.Option { value = InputBrush, label = "Brush",
                tooltip = "Paint over the model and a regular grid of faces grows under the brush ring, at the Cell size. Strokes that overlap join up. Brush size is the usual brush size. Tri/Quad decides what the grid is made of." }
        };
        bool initBrush = retopoTool != null && retopoTool.brushMode;
        var inputControl = inputSeg.Build(inputOpts, initBrush ? InputBrush : InputClick);
        inputControl.style.marginLeft = 6f;
        inputControl.style.marginRight = 8f;
        panel.Add(inputControl);

        // Divider before the two slider chips.
        panel.Add(MakeDivider());

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 150f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        // Lift runs from 0 to 0.25 and snaps in steps of 0.001. Each change is passed to the tool
        // and saved at once.
        offsetChip = chipBar.BuildChip("Lift", 0f, 0.25f,
            () => retopoTool != null ? retopoTool.normalOffset : 0f,
            v => { if (retopoTool != null) { retopoTool.SetNormalOffset(v); retopoTool.SaveOptions(); } },
            v => v.ToString("0.000") + " u",
            "How far the new mesh floats off the surface, along the normal of the polygon you clicked. Raise it until the cage reads clearly over the model; it moves everything already built, so you can keep tuning it.");
        chipBar.SetChipSnapStep(offsetChip, 0.001f);
        offsetChip.style.marginLeft = 6f; offsetChip.style.marginRight = 8f;
        panel.Add(offsetChip);

        // Cell is a fraction of model size from 0.005 to 0.25, shown as a percentage: 0.04 reads
        // "4.0%". 0.04 is also what the chip reads when there is no tool.
        cellChip = chipBar.BuildChip("Cell", 0.005f, 0.25f,
            () => retopoTool != null ? retopoTool.cellFraction : 0.04f,
            v => { if (retopoTool != null) { retopoTool.SetCellFraction(v); retopoTool.SaveOptions(); } },
            v => (v * 100f).ToString("0.0") + "%",
            "Brush mode grid size, as a percentage of the model's size. Smaller cells, denser mesh.");
        chipBar.SetChipSnapStep(cellChip, 0.001f);
        cellChip.style.marginRight = 8f;
        panel.Add(cellChip);

        // Every chip is built before this call.
        chipBar.EnsurePopup();

        // Undo / Redo call RetopoToolController.TryUndo/TryRedo directly.
        panel.Add(MakeDivider());

        undoBtn = MakeButton("Undo", "Take back the last thing you did here - a point placed, a face finished, a point moved, a face canceled. Same as Ctrl+Z while this tool is up. It does not touch your paint.");
        undoBtn.clicked += () => { if (retopoTool != null) retopoTool.TryUndo(); };
        undoBtn.style.marginLeft = 8f;
        panel.Add(undoBtn);

        redoBtn = MakeButton("Redo", "Put back the last thing Undo took away. Doing anything new clears it, because from there the old path describes a mesh that no longer exists.");
        redoBtn.clicked += () => { if (retopoTool != null) retopoTool.TryRedo(); };
        panel.Add(redoBtn);

        // The rarer settings live in the Retopo Options sidebar, toggled by
        // "More Settings...".
        panel.Add(MakeDivider());

        moreBtn = MakeButton("More Settings...",
            "Every setting this tool has, plus Export Retopo as OBJ, in the right panel. Click again to close it.");
        moreBtn.style.marginLeft = 8f;
        moreBtn.style.unityFontStyleAndWeight = FontStyle.Normal;
        moreBtn.clicked += ToggleOptionsPanel;
        panel.Add(moreBtn);

        barRoot.Add(panel);
        host.Add(barRoot);

        // Hidden until SetVisible shows it.
        barRoot.style.display = DisplayStyle.None;
    }

    void OnInputChanged(string value)
    {
        if (retopoTool == null) return;
        // Any key other than InputBrush counts as click mode.
        retopoTool.SetBrushMode(value == InputBrush);
    }

    void OnModeChanged(string value)
    {
        if (retopoTool == null) return;
        // Any key other than ModeQuad counts as tri mode.
        retopoTool.SetQuadMode(value == ModeQuad);
    }

    // ----- element helpers ------------------------------------------------------

    Label MakeLabel(string text)
    {
        return new Label(text)
        {
            style =
            {
                color = BarText,
                unityTextAlign = TextAnchor.MiddleLeft
            },
            pickingMode = PickingMode.Ignore
        };
    }

    VisualElement MakeDivider()
    {
        return new VisualElement
        {
            style =
            {
                width = 1f,
                height = 22f,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f),
                marginLeft = 2f, marginRight = 2f
            },
            pickingMode = PickingMode.Ignore
        };
    }

    // Styled like the toolbar tab buttons (.tbtn), so these read as part of the
    // same button family.
    Button MakeButton(string text, string tooltip)
    {
        var btn = new Button { text = text, tooltip = tooltip };
        btn.AddToClassList("tbtn");
        btn.AddToClassList("tbtn-edged");
        var s = btn.style;
        s.height = 28f;
        s.marginLeft = 0f;
        s.marginRight = 6f;
        s.marginTop = 0f; s.marginBottom = 0f;
        s.unityFontStyleAndWeight = FontStyle.Bold;
        return btn;
    }

    void OnDestroy()
    {
        // Close any popup chooser this owns, then detach the bar from its parent.
        if (chipBar != null) chipBar.ClosePopup();
        // The bar lives in the UIDocument's tree, not under this GameObject, so it has to be
        // removed by hand or it would stay on screen.
        if (barRoot != null && barRoot.parent != null)
            barRoot.parent.Remove(barRoot);
    }

    // ----- icon -----------------------------------------------------------------

    // The tool's icon: Resources/Icons/retopo when present, otherwise a drawn
    // wireframe fallback, built once and cached.
    static Texture2D retopoIconFallback;

    public static Texture2D RetopoIcon()
    {
        var asset = Resources.Load<Texture2D>("Icons/retopo");
        if (asset != null) return asset;

        // The fallback is drawn at most once per run and reused after that. The asset is still
        // looked up on every call, so an icon added under Resources/Icons takes over from the
        // fallback.
        if (retopoIconFallback != null) return retopoIconFallback;

        const int res = 64;
        var tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
        // A new Color32 array is all zeros, so every pixel not drawn is fully transparent.
        var px = new Color32[res * res];
        var draw = new Color32(255, 255, 255, 255);

        System.Action<int, int> dot = (x, y) =>
        {
            if (x < 0 || x >= res || y < 0 || y >= res) return;
            // The pixel array is filled bottom row first, so rows are flipped here to let the
            // drawing code use top-left coordinates with y growing downward. A point outside the
            // 64x64 grid is dropped rather than wrapped into the next row.
            px[(res - 1 - y) * res + x] = draw;
        };

        System.Action<int, int, int, int> line = (x0, y0, x1, y1) =>
        {
            // This is integer Bresenham with dy kept negative. err = dx + dy picks the x step, the
            // y step or both at each pixel. For (0,0) to (3,1), dx = 3, dy = -1 and err = 2, so
            // the first step moves x only.
            int dx = Mathf.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
            int dy = -Mathf.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            while (true)
            {
                // Each step also sets the pixel to the right and the pixel below, which makes the
                // stroke about 2px thick. dot clips any of these that fall past the edge.
                dot(x0, y0); dot(x0 + 1, y0); dot(x0, y0 + 1);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        };

        // 3px-radius filled dot: the cage's vertices.
        System.Action<int, int> vertex = (vx, vy) =>
        {
            const int r = 3;
            for (int dy = -r; dy <= r; dy++)
                for (int dx = -r; dx <= r; dx++)
                    if (dx * dx + dy * dy <= r * r) dot(vx + dx, vy + dy);
        };

        // Four-corner cage with one diagonal, so it reads as a wireframe.
        const int ax = 12, ay = 20;
        const int bx = 50, by = 12;
        const int cx = 52, cy = 48;
        const int ex = 14, ey = 52;
        line(ax, ay, bx, by);
        line(bx, by, cx, cy);
        line(cx, cy, ex, ey);
        line(ex, ey, ax, ay);
        line(ax, ay, cx, cy);

        vertex(ax, ay); vertex(bx, by); vertex(cx, cy); vertex(ex, ey);

        tex.SetPixels32(px);
        // Without Apply the pixels stay on the CPU side and the texture would not show what was
        // drawn.
        tex.Apply();
        retopoIconFallback = tex;
        return tex;
    }
}
