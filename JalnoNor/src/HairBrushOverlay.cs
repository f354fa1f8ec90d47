using UnityEngine;
using UnityEngine.UIElements;

// The Hair Brush's screen-space overlay: while the tool is active, draws the model's hair
// lines on top of the model - a thin line along each drawn course with chevrons pointing
// the way the hair combs - plus, optionally, a white arrow at every flow point showing
// which way the hair lies everywhere (the same field the Fur Factory's growth grows along).
// Projection via NotesProjection: world -> screen -> overlay layer pixels under the UI
// Toolkit panel. Lines on the model's far side are dimmed instead of hidden.
public class HairBrushOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public HairBrushTool tool;
    public UIThemeController theme;

    public VisualElement layer;
    public bool shown;

    public Color lineColor = new Color(1f, 0.72f, 0.30f, 1f);      // warm, distinct from notes
    public Color flowColor = new Color(0.92f, 0.95f, 1f, 0.55f);    // translucent white arrows
    public float lineWidth = 3f;
    public float selectedWidth = 4.5f;
    public float arrowEveryPixels = 70f;       // chevron spacing along a line
    public float arrowSize = 9f;
    public float flowArrowLength = 16f;        // screen length of a flow arrow
    public float backFacingAlpha = 0.25f;      // lines seen through the model

    public void SetShown(bool on)
    {
        shown = on;
        // The layer is created on first use; if the document has no root yet the shown flag is
        // still stored and the next call tries again.
        EnsureLayer();
        if (layer != null)
        {
            layer.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            layer.MarkDirtyRepaint();
        }
    }

    // Something on a line changed (drawing, move, recompute) - repaint.
    public void MarkDirty()
    {
        // A repaint is requested only while shown; a hidden layer is repainted when SetShown turns
        // it back on.
        if (layer != null && shown) layer.MarkDirtyRepaint();
    }

    void EnsureLayer()
    {
        if (layer != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        var parent = ViewportLayers.SceneLayer(uiDocument.rootVisualElement)
                     ?? uiDocument.rootVisualElement;
        layer = new VisualElement();
        layer.name = "hairbrush-overlay";
        layer.pickingMode = PickingMode.Ignore;
        layer.style.position = Position.Absolute;
        layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
        // Draw is unhooked again in OnDestroy, so the layer does not call back into a destroyed
        // component.
        layer.generateVisualContent += Draw;
        parent.Add(layer);
    }

    void OnDestroy()
    {
        if (layer != null)
        {
            layer.generateVisualContent -= Draw;
            if (layer.parent != null) layer.parent.Remove(layer);
        }
    }

    void Draw(MeshGenerationContext ctx)
    {
        if (!shown || tool == null) return;
        var cam = tool.ResolveCamera();
        var root = tool.ModelRoot();
        if (cam == null || root == null) return;
        Painter2D p = ctx.painter2D;
        p.lineCap = LineCap.Round;
        p.lineJoin = LineJoin.Round;

        // Flow arrows across the model (off while drawing a line).
        if (tool.showFlow && !tool.drawing)
        {
            p.lineWidth = 1.5f;
            p.strokeColor = flowColor;
            // flowPos, flowDir and flowLay are read with the same index, so they must have the
            // same length.
            for (int i = 0; i < tool.flowPos.Count; i++)
            {
                Vector2 tip;
                // flowPos is in window screen coordinates with y up, unlike line points, which are
                // model-local and projected through NotesProjection.
                if (!ScreenToLayer(tool.flowPos[i], out tip)) continue;
                Vector2 dir = tool.flowDir[i];          // unit, screen px (y down)
                // Length scales with lay: at the default 16 px, lay 0 gives 7.2 px and lay 1 gives
                // 16 px. The arrow is centred on the flow point.
                float len = flowArrowLength * (0.45f + 0.55f * tool.flowLay[i]);
                Vector2 back = tip - dir * len * 0.5f;
                Vector2 head = tip + dir * len * 0.5f;
                p.BeginPath();
                p.MoveTo(back); p.LineTo(head);
                p.Stroke();
                Chevron(p, head, dir, 4f);
            }
        }

        // The lines.
        var store = tool.store;
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(0.2f, 0.9f, 0.8f);
        if (store != null)
        {
            for (int s = 0; s < store.items.Count; s++)
            {
                var line = store.items[s];
                if (line == null) continue;
                // Only the selected line uses the accent colour and wider stroke.
                bool sel = line == tool.selected;
                DrawLine(p, cam, root, line, sel ? accent : lineColor,
                         sel ? selectedWidth : lineWidth);
            }
        }
        // The line being drawn right now (live, in the accent colour).
        if (tool.drawing && tool.drawingLine != null)
            DrawLine(p, cam, root, tool.drawingLine, accent, selectedWidth);
    }

    // One hair line: a dot at the root, a path with chevrons every few pixels, dimmed on
    // the far side.
    void DrawLine(Painter2D p, Camera cam, Transform root, HairBrushLineData l,
                  Color col, float width)
    {
        if (l.Count < 1) return;
        Vector3 camPos = cam.transform.position;
        Vector2 prev = Vector2.zero;
        bool prevVisible = false;
        // Starting at half the spacing puts the first chevron after about 35 px at the default 70
        // px spacing, not a full 70.
        float since = arrowEveryPixels * 0.5f;       // first arrow sooner than the spacing
        Vector2 lastDir = Vector2.right;
        Vector2 lastScreen = Vector2.zero;
        Vector3 rootWorld = NotesProjection.ModelLocalToWorld(root, l.points[0]);
        Vector2 rootScreen;
        if (NotesProjection.WorldToLayer(cam, layer, rootWorld, out rootScreen))
        {
            // The root dot takes the facing alpha of point 0, so it dims on the far side like the
            // line.
            p.fillColor = new Color(col.r, col.g, col.b, FacingAlpha(root, l, 0, camPos));
            p.BeginPath();
            p.Arc(rootScreen, width * 1.3f, 0f, 360f);
            p.Fill();
        }
        for (int i = 0; i < l.Count; i++)
        {
            Vector3 world = NotesProjection.ModelLocalToWorld(root, l.points[i]);
            Vector2 s;
            bool visible = NotesProjection.WorldToLayer(cam, layer, world, out s);
            // A segment is drawn only when both ends project; an unprojectable point breaks the
            // path, and the line resumes at the next pair that both project.
            if (visible && prevVisible)
            {
                // The dimmer end's alpha is used, so a segment crossing to the far side is drawn
                // dimmed.
                float a = Mathf.Min(FacingAlpha(root, l, i - 1, camPos),
                                    FacingAlpha(root, l, i, camPos));
                p.strokeColor = new Color(col.r, col.g, col.b, a);
                p.lineWidth = width;
                p.BeginPath();
                p.MoveTo(prev);
                p.LineTo(s);
                p.Stroke();
                // Chevrons along the segment, pointing prev -> s (root to tip on the strand)
                Vector2 seg = s - prev;
                float len = seg.magnitude;
                // Zero-length segments keep the previous direction, so no NaN direction reaches a
                // chevron.
                if (len > 0.001f)
                {
                    lastDir = seg / len;
                    since += len;
                    if (since >= arrowEveryPixels)
                    {
                        since = 0f;
                        Chevron(p, s, lastDir, arrowSize);
                    }
                }
                lastScreen = s;
            }
            prev = s;
            prevVisible = visible;
        }
        // Direction marker at the tip end, always.
        if (l.Count >= 2) Chevron(p, lastScreen, lastDir, arrowSize * 1.2f);
    }

    // Backside segments fade to backFacingAlpha.
    float FacingAlpha(Transform root, HairBrushLineData l, int i, Vector3 camPos)
    {
        // Points without a stored normal draw at full opacity.
        if (i < 0 || i >= l.normals.Count) return 1f;
        Vector3 anchor = NotesProjection.ModelLocalToWorld(root, l.points[i]);
        Vector3 n = root.TransformDirection(l.normals[i]);
        float face = Vector3.Dot(n, camPos - anchor);
        // The normal faces the camera when its dot with the anchor-to-camera vector is
        // non-negative; exactly edge-on counts as front.
        return face >= 0f ? 1f : backFacingAlpha;
    }

    // An open V pointing along dir (screen px, y down) with its tip at `tip`.
    static void Chevron(Painter2D p, Vector2 tip, Vector2 dir, float size)
    {
        Vector2 back = -dir * size;
        // The side vector is the perpendicular of dir, so each arm sits 0.6 × size to either side
        // of the axis, size back from the tip.
        Vector2 side = new Vector2(-dir.y, dir.x) * size * 0.6f;
        p.BeginPath();
        p.MoveTo(tip + back + side);
        p.LineTo(tip);
        p.LineTo(tip + back - side);
        p.Stroke();
    }

    // Window screen (y-up) -> overlay layer local pixels.
    bool ScreenToLayer(Vector2 screen, out Vector2 local)
    {
        local = Vector2.zero;
        if (layer == null || layer.panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(
            layer.panel, new Vector2(screen.x, Screen.height - screen.y));
        local = layer.WorldToLocal(panelPos);
        // Returns false only before the layer is attached to a panel; points off-screen still
        // convert and are drawn.
        return true;
    }
}
