using UnityEngine;
using UnityEngine.UIElements;

// TerrainBuilderScaleLabels: in-scene measuring tape so the user can judge actual distances
// without opening the scale overlay. Draws lightweight 3D-projected text labels
// that follow the terrain and show world-metre dimensions:
//
//  * width at the +/-V edge, length at the U/V edge, and grid spacing at whichever corner
//    the camera is closest to (each pushed outward along the screen edge direction from
//    the terrain centre so the three reads can never collide),
//  * 0,0 origin pinned at the origin corner,
//  * the highest cell's height readout (plus the relief when the field dips below the
//    origin level),
//  * the current ground cursor's X/Y/Height, plus the brush diameter in metres when a brush
//    is active. This only projects camera rays onto the terrain mesh; it never changes brush
//    hover state or stroke targeting.
//
// Self-hides whenever the overlay or terrain mode deactivates.
public class TerrainBuilderScaleLabels : MonoBehaviour
{
    [Header("Managed by TerrainBuilderScaleOverlay (auto-created)")]
    public UIDocument uiDocument;
    public TerrainBuilderTool tool;
    public TerrainBuilderSize size;
    public TerrainBuilderField field;
    public TerrainBuilderMesh terrainMesh;
    // Source of the grid spacing shown at the nearest corner.
    public TerrainBuilderScaleGrid grid;
    public TerrainBuilderScaleFigure figure;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public Camera viewCamera;

    [Tooltip("How far (pixels) each label is pushed outward from the terrain centre, along "
           + "the screen direction towards its own corner, so concurrent reads never stack.")]
    public float edgePush = 18f;
    [Tooltip("Screen offset (pixels) of the ground-cursor X/Y/Height readout from the cursor "
           + "position - just enough to keep the chip clear of the stroke dab's footprint "
           + "while staying near it.")]
    public float cursorOffset = 22f;
    [Tooltip("Minimum seconds between whole-field highest-cell rescans after the mesh or field "
           + "changes, so very large grids don't get a per-frame linear scan while sculpting.")]
    public float highScanInterval = 0.25f;

    // Whether the labels are currently visible.
    public bool shown;

    // Highest cell of the current field and its height in metres above the origin level.
    public float highMeters;
    public int highCell = -1;

    // Last ground-cursor readout; empty when the cursor isn't over the terrain.
    public string cursorText = "";

    /// <summary>
    /// Created lazily by EnsureLayer; stays null until the UIDocument has a root, and every other
    /// member assumes it exists.
    /// </summary>
    VisualElement layer;
    Label widthLbl, lengthLbl, gridLbl, originLbl, cursorLbl, highLbl, figureLbl;
    VisualElement highDot;

    int lastScanPushes = -1, lastScanVersion = -1;
    float lastScanTime = -10f;

    void EnsureLayer()
    {
        // Build once. Every later frame reuses the same layer and labels.
        if (layer != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement parent = ViewportLayers.SceneLayer(uiDocument.rootVisualElement);
        // Falls back to the "viewport-overlay" element, then to the document root, so the labels
        // always have a parent.
        if (parent == null) parent = uiDocument.rootVisualElement.Q("viewport-overlay") ?? uiDocument.rootVisualElement;
        layer = new VisualElement();
        layer.name = "terrain-scale-labels";
        // The layer covers the whole panel, so it must ignore picks or it would swallow pointer
        // input meant for the scene.
        layer.pickingMode = PickingMode.Ignore;
        layer.style.position = Position.Absolute;
        layer.style.left = 0f;
        layer.style.top = 0f;
        layer.style.right = 0f;
        layer.style.bottom = 0f;
        parent.Add(layer);

        // Chip adds each label to the layer, so the layer must already be created at this point.
        widthLbl = Chip(12, true);
        lengthLbl = Chip(12, true);
        gridLbl = Chip(11, true);
        originLbl = Chip(10, true);
        cursorLbl = Chip(11, false);
        highLbl = Chip(11, true);
        figureLbl = Chip(11, true);
        highDot = new VisualElement();
        highDot.pickingMode = PickingMode.Ignore;
        highDot.style.position = Position.Absolute;
        highDot.style.width = 7f;
        highDot.style.height = 7f;
        // Negative margins of half the 7 px size centre the dot on its left/top point.
        highDot.style.marginLeft = -3.5f;
        highDot.style.marginTop = -3.5f;
        Radius(highDot.style, 3.5f);
        highDot.style.backgroundColor = Color.white;
        Border(highDot.style, 1f, Color.black);
        layer.Add(highDot);

        // Starts hidden; LateUpdate turns it on only when ShouldShow passes and a camera exists.
        layer.style.display = DisplayStyle.None;
    }

    // Centered chips anchor their CENTRE on the projected point (translated -50%/-50%).
    Label Chip(int fontSize, bool centered)
    {
        Label l = new Label();
        l.pickingMode = PickingMode.Ignore;
        IStyle s = l.style;
        s.position = Position.Absolute;
        s.fontSize = fontSize;
        s.color = new Color(0.96f, 0.97f, 0.98f, 1f);
        s.backgroundColor = new Color(0.05f, 0.06f, 0.07f, 0.86f);
        Border(s, 1f, new Color(0f, 0f, 0f, 1f));
        Radius(s, 3f);
        s.paddingLeft = 5f;
        s.paddingRight = 5f;
        s.paddingTop = 1f;
        s.paddingBottom = 1f;
        s.whiteSpace = WhiteSpace.NoWrap;
        s.unityTextAlign = TextAnchor.MiddleCenter;
        // Without this, left/top would place the chip's top-left corner on the point. The cursor
        // chip skips it and uses cursorOffset instead.
        if (centered) s.translate = new Translate(new Length(-50f, LengthUnit.Percent), new Length(-50f, LengthUnit.Percent));
        s.display = DisplayStyle.None;
        layer.Add(l);
        return l;
    }

    static void Border(IStyle s, float w, Color c)
    {
        s.borderTopWidth = w;
        s.borderBottomWidth = w;
        s.borderLeftWidth = w;
        s.borderRightWidth = w;
        s.borderTopColor = c;
        s.borderBottomColor = c;
        s.borderLeftColor = c;
        s.borderRightColor = c;
    }

    static void Radius(IStyle s, float r)
    {
        s.borderTopLeftRadius = r;
        s.borderTopRightRadius = r;
        s.borderBottomLeftRadius = r;
        s.borderBottomRightRadius = r;
    }

    // Visible only while the scale overlay is on, terrain mode is active with a terrain, the tools
    // aren't dormant, and both the mesh and the height field exist.
    public bool ShouldShow()
    {
        if (size == null || !size.OverlayVisible()) return false;
        if (tool == null || !tool.terrainActive || !tool.HasTerrain()) return false;
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) return false;
        return terrainMesh != null && terrainMesh.root != null && field != null && field.HasField();
    }

    void LateUpdate()
    {
        EnsureLayer();
        if (layer == null) return;
        // Checked every frame, so the labels hide as soon as the overlay, terrain mode or the
        // tools go inactive.
        shown = ShouldShow();
        if (!shown)
        {
            layer.style.display = DisplayStyle.None;
            return;
        }

        // Falls back to Camera.main once, then keeps that camera. If there is still none, nothing
        // is drawn.
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null)
        {
            layer.style.display = DisplayStyle.None;
            return;
        }

        layer.style.display = DisplayStyle.Flex;
        Transform t = terrainMesh.root.transform;
        Vector2 centre;
        // If the centre fails to project, labels are placed without the outward push.
        bool haveCentre = Project(LocalAt(0.5f, 0.5f), out centre);

        // Width at +/-V edge, length at U/V edge, each pushed outward from the centre along
        // its own screen-edge midpoint so the three reads can never stack.
        float wv = NearerOf(LocalAt(0.5f, 0f), LocalAt(0.5f, 1f)) ? 0f : 1f;
        float uv = NearerOf(LocalAt(0f, 0.5f), LocalAt(1f, 0.5f)) ? 0f : 1f;
        PlaceEdge(widthLbl, LocalAt(0.5f, wv), centre, haveCentre, "Width " + UnitDisplay.FormatSpanMeters(size.widthMeters));
        PlaceEdge(lengthLbl, LocalAt(uv, 0.5f), centre, haveCentre, "Length " + UnitDisplay.FormatSpanMeters(size.lengthMeters));

        // Grid spacing at whichever corner is closest to the camera, on its own push so it
        // never collides with width/length on a closer corner.
        NearCorner(out float cu, out float cv);
        string step = grid != null && grid.stepMeters > 0f ? UnitDisplay.FormatSpanMeters(grid.stepMeters) : "";
        // When the nearest corner is the origin, the grid read gets a larger push so it
        // clears the 0,0 label placed at the same corner.
        bool inOrigin = cu < 0.5f && cv < 0.5f;
        // An empty step (no grid or spacing <= 0) hides the grid label, because PlaceEdge hides on
        // empty text.
        PlaceEdge(gridLbl, LocalAt(cu, cv), centre, haveCentre, step.Length > 0 ? "Grid " + step : "",
                  inOrigin ? edgePush * 2.2f : edgePush);
        PlaceEdge(originLbl, LocalAt(0f, 0f), centre, haveCentre, "0,0", edgePush * 0.9f);

        // Highest cell (highMeters), shown only when the terrain has noticeable relief.
        ScanHigh();
        float relief = size.ReliefMeters();
        // The threshold scales with terrain size. For example, a 1000 m long side needs more than
        // 0.01 m of relief, so a flat field shows no high marker.
        if (highCell >= 0 && relief > 1e-5f * size.LongMeters())
        {
            // height is stored row by row with field.w cells per row. For example, with w = 100,
            // cell 250 is x 50, z 2.
            int cx = highCell % field.w;
            int cz = highCell / field.w;
            Vector2 hp;
            if (Project(t.TransformPoint(field.GridToLocal(cx, cz, field.height[highCell])), out hp))
            {
                highDot.style.left = hp.x;
                highDot.style.top = hp.y;
                highDot.style.display = DisplayStyle.Flex;
                highMeters = field.height[highCell] * size.MetersPerLocalZ();
                SetAt(highLbl, hp + new Vector2(0f, -14f), "High " + UnitDisplay.FormatSpanMeters(highMeters)
                    + (field.minHeight < -1e-6f ? "  (relief " + UnitDisplay.FormatSpanMeters(relief) + ")" : ""));
            }
            else
            {
                highDot.style.display = DisplayStyle.None;
                highLbl.style.display = DisplayStyle.None;
            }
        }
        else
        {
            highDot.style.display = DisplayStyle.None;
            highLbl.style.display = DisplayStyle.None;
        }

        // Name and height of the scale figure, shown above its head.
        if (figure != null && figure.shown)
        {
            Vector2 cp;
            if (Project(figure.headWorld, out cp))
                SetAt(figureLbl, cp + new Vector2(0f, -12f), TerrainBuilderScaleFigure.NiceName(figure.imageName) + ", "
                    + UnitDisplay.FormatSpanMeters(figure.figureMeters));
            else
                figureLbl.style.display = DisplayStyle.None;
        }
        else
        {
            figureLbl.style.display = DisplayStyle.None;
        }

        UpdateCursor();
    }

    // Ground-cursor X/Y/Height readout. Hidden while the pointer is over UI (unless pressed)
    // or when the camera ray misses the terrain.
    void UpdateCursor()
    {
        cursorText = "";
        // Without a pointer device there is no position to read, so the chip hides.
        if (!PointerInput.HasDevice())
        {
            cursorLbl.style.display = DisplayStyle.None;
            return;
        }
        Vector2 click = PointerInput.Position();
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { cursorLbl.style.display = DisplayStyle.None; return; }
        // Screen Y grows upward and panel Y grows downward, so Y is flipped before converting.
        Vector2 panelAt = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(click.x, Screen.height - click.y));
        // Over UI, the chip hides unless the pointer is pressed, so a drag that passes over UI
        // keeps its readout.
        if (!PointerInput.IsPressed() && panel.Pick(panelAt) != null)
        {
            cursorLbl.style.display = DisplayStyle.None;
            return;
        }
        if (!terrainMesh.Raycast(viewCamera.ScreenPointToRay(click), out Vector3 _, out float xf, out float yf))
        {
            cursorLbl.style.display = DisplayStyle.None;
            return;
        }

        // Max(1, …) guards against dividing by zero on a grid one cell wide. The result is a 0..1
        // fraction of the span. For example, with w = 101 and xf = 25, cellX is 0.25, and on a 200
        // m width that reads X 50 m.
        float cellX = xf / System.Math.Max(1, field.w - 1);
        float cellY = yf / System.Math.Max(1, field.h - 1);
        float px = cellX * size.widthMeters;
        float pz = cellY * size.lengthMeters;
        float h = field.Sample(xf, yf) * size.MetersPerLocalZ();
        string text = "X " + UnitDisplay.FormatSpanMeters(px)
                    + "   Y " + UnitDisplay.FormatSpanMeters(pz)
                    + "   Height " + UnitDisplay.FormatSpanMeters(h);
        if (brushSettings != null)
        {
            // radius is in world units, so it is converted to metres and doubled to give a
            // diameter.
            float diameter = 2f * brushSettings.radius * size.MetersPerWorldUnit();
            if (diameter > 0f) text += "   Brush " + UnitDisplay.FormatSpanMeters(diameter);
        }
        cursorText = text;
        Vector2 c = layer.WorldToLocal(panelAt);
        cursorLbl.text = text;
        cursorLbl.style.left = c.x + cursorOffset;
        cursorLbl.style.top = c.y + cursorOffset;
        cursorLbl.style.display = DisplayStyle.Flex;
    }

    // Highest cell of the current field: scanned at once when there is no valid cell yet,
    // otherwise only after the mesh or field changed and at most every highScanInterval seconds.
    void ScanHigh()
    {
        // An index that is out of range, for example after the field shrank, forces an immediate
        // rescan with no throttle.
        bool first = highCell < 0 || highCell >= field.height.Length;
        // Skips the rescan when neither the mesh push count nor the field version changed since
        // the last scan.
        if (!first && terrainMesh.pushes == lastScanPushes && field.version == lastScanVersion) return;
        // Throttle rescans so large grids don't get a linear scan every frame while sculpting.
        if (!first && Time.unscaledTime - lastScanTime < highScanInterval) return;
        lastScanPushes = terrainMesh.pushes;
        lastScanVersion = field.version;
        lastScanTime = Time.unscaledTime;
        float[] h = field.height;
        // On ties, the first cell found is kept. On an empty height array the result is cell 0.
        int bestCell = 0;
        float bestH = float.MinValue;
        for (int i = 0; i < h.Length; i++)
        {
            if (h[i] > bestH) { bestH = h[i]; bestCell = i; }
        }
        highCell = bestCell;
    }

    Vector3 LocalAt(float u, float v)
    {
        float cx = u * (field.w - 1);
        float cz = v * (field.h - 1);
        // Takes grid fractions, with 0..1 covering the whole field, and returns a world point on
        // the sampled surface, not a local one.
        return terrainMesh.root.transform.TransformPoint(field.GridToLocal(cx, cz, field.Sample(cx, cz)));
    }

    bool NearerOf(Vector3 a, Vector3 b)
    {
        Vector3 cam = viewCamera.transform.position;
        return (a - cam).sqrMagnitude <= (b - cam).sqrMagnitude;
    }

    // Corner whose world point is closest to the camera, as (u,v) grid fractions.
    void NearCorner(out float u, out float v)
    {
        Vector3 cam = viewCamera.transform.position;
        float best = float.MaxValue;
        u = 0f;
        v = 0f;
        // Bits 0 and 1 of i list the corners (0,0), (1,0), (0,1), (1,1). On equal distance the
        // earlier corner wins.
        for (int i = 0; i < 4; i++)
        {
            float cu = (i & 1) == 0 ? 0f : 1f;
            float cv = (i & 2) == 0 ? 0f : 1f;
            float d = (LocalAt(cu, cv) - cam).sqrMagnitude;
            if (d < best) { best = d; u = cu; v = cv; }
        }
    }

    bool Project(Vector3 world, out Vector2 local)
    {
        return NotesProjection.WorldToLayer(viewCamera, layer, world, out local);
    }

    void PlaceEdge(Label l, Vector3 world, Vector2 centre, bool haveCentre, string text)
    {
        PlaceEdge(l, world, centre, haveCentre, text, edgePush);
    }

    void PlaceEdge(Label l, Vector3 world, Vector2 centre, bool haveCentre, string text, float push)
    {
        // Hides the label when the text is empty or the point doesn't project, for example when it
        // is behind the camera.
        if (string.IsNullOrEmpty(text) || !Project(world, out Vector2 p))
        {
            l.style.display = DisplayStyle.None;
            return;
        }
        if (haveCentre)
        {
            Vector2 dir = p - centre;
            // The 1 px² guard avoids normalising a near-zero vector when the point sits on the
            // centre.
            if (dir.sqrMagnitude > 1f) p += dir.normalized * push;
        }
        SetAt(l, p, text);
    }

    static void SetAt(Label l, Vector2 p, string text)
    {
        l.text = text;
        l.style.left = p.x;
        l.style.top = p.y;
        l.style.display = DisplayStyle.Flex;
    }

    void OnDestroy()
    {
        // The layer lives in a shared UIDocument tree, so it is removed on destroy rather than
        // left behind.
        if (layer != null && layer.parent != null) layer.parent.Remove(layer);
    }
}
