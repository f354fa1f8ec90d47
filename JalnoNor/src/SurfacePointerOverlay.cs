/*
 * Lays a full-size, non-picking element over the view and paints the pointer tool's state into it
 * each repaint: the hover outline, selected outlines, a dashed group box with corner, edge and
 * rotation handles, and the marquee. The layer keeps no copy of the selection; Draw reads the
 * tool's fields and asks it for the camera, model root, box corners and shapes every time.
 * SetShown creates and reveals the layer, and MarkDirty must be called after changes, because the
 * content is regenerated only when the element is marked dirty. Screen points from the tool go
 * through ScreenToLayer, while world points go through a projection helper.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// Draws the Pointer's marching-ant outlines, handles and rubber-band on a UIElements layer over
/// the working view
public class SurfacePointerOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public SurfacePointerTool tool;
    public UIThemeController theme;

    /// <summary>
    /// Null until EnsureLayer finds a document root.
    /// </summary>
    public VisualElement layer;
    /// <summary>
    /// Also gates Draw and MarkDirty, so a hidden layer neither paints nor asks to repaint.
    /// </summary>
    public bool shown;

    public Color antColor = new Color(0.40f, 0.68f, 1.00f, 1f);
    public Color antUnder = new Color(0.02f, 0.04f, 0.06f, 0.75f);
    public Color outlineColor = new Color(0.40f, 0.68f, 1.00f, 0.85f);
    public Color hoverColor = new Color(0.92f, 0.94f, 1.00f, 0.55f);
    public Color handleFill = new Color(0.06f, 0.08f, 0.10f, 1f);
    /// <summary>
    /// Dash 6 plus gap 4 gives a 10-pixel pitch that slides 22 pixels per second of unscaled time.
    /// </summary>
    public float antWidth = 1.6f, antDash = 6f, antGap = 4f, antSpeed = 22f;
    /// <summary>
    /// Hot handles are drawn at 1.3 times these sizes.
    /// </summary>
    public float handleRadius = 5f, edgeHalf = 3.5f, ringRadius = 6.5f;
    public float selectedWidth = 2.2f;

    /// <summary>
    /// Filled in screen space by tool.BoxScreen; these buffers are reused so a repaint allocates
    /// nothing for them.
    /// </summary>
    private readonly Vector2[] corners = new Vector2[4];
    private readonly Vector2[] edges = new Vector2[4];
    private readonly List<Vector3> shape = new List<Vector3>();
    private readonly List<Vector2> pts = new List<Vector2>();

    /// Show or hide the whole layer, building it when first needed
    public void SetShown(bool on)
    {
        shown = on;
        // Builds the layer even on a hide call, so the first call of either kind creates it.
        EnsureLayer();
        if (layer != null)
        {
            layer.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            layer.MarkDirtyRepaint();
        }
    }

    /// Repaint after the view or the selection changes
    public void MarkDirty()
    {
        if (layer != null && shown) layer.MarkDirtyRepaint();
    }

    private void EnsureLayer()
    {
        if (layer != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // Prefers the scene layer, then the viewport overlay, then the document root.
        var home = ViewportLayers.SceneLayer(uiDocument.rootVisualElement);
        if (home == null)
            home = uiDocument.rootVisualElement.Q("viewport-overlay") ?? uiDocument.rootVisualElement;
        layer = new VisualElement();
        layer.name = "surface-pointer-overlay";
        // Ignoring picking lets clicks reach the view below; absolute position with all four
        // offsets at zero stretches the layer over its parent.
        layer.pickingMode = PickingMode.Ignore;
        layer.style.position = Position.Absolute;
        layer.style.left = 0f; layer.style.top = 0f;
        layer.style.right = 0f; layer.style.bottom = 0f;
        // Hooked here and removed again in OnDestroy.
        layer.generateVisualContent += Draw;
        home.Add(layer);
    }

    private void OnDestroy()
    {
        if (layer != null)
        {
            layer.generateVisualContent -= Draw;
            if (layer.parent != null) layer.parent.Remove(layer);
        }
    }

    /// Convert a screen point (Unity screen space) into this layer's local space
    public bool ScreenToLayer(Vector2 screen, out Vector2 local)
    {
        local = Vector2.zero;
        // Returns false until the layer is attached to a panel.
        if (layer == null || layer.panel == null) return false;
        // Unity screen y grows upward while panel y grows downward, so y is flipped first: y 0 on
        // a 1080-pixel screen becomes 1080.
        var panelPoint = RuntimePanelUtils.ScreenToPanel(layer.panel, new Vector2(screen.x, Screen.height - screen.y));
        local = layer.WorldToLocal(panelPoint);
        return true;
    }

    private void Draw(MeshGenerationContext ctx)
    {
        if (!shown || tool == null) return;
        var cam = tool.ResolveCamera();
        var root = tool.ModelRoot();
        if (cam == null || root == null) return;
        var p = ctx.painter2D;
        p.lineCap = LineCap.Round;
        p.lineJoin = LineJoin.Round;

        // The group tints overwrite the ant and outline colours on every repaint; only the outline
        // keeps its own 0.85 alpha.
        var tints = ToolGroupTints.Get();
        antColor = tints.objectLine;
        outlineColor = new Color(tints.objectLine.r, tints.objectLine.g, tints.objectLine.b, 0.85f);

        // Hover preview under the selection
        if (tool.hover != null && !tool.IsSelected(tool.hover) && tool.dragKind == 0)
            DrawShape(p, cam, root, tool.hover, hoverColor, 1.5f);

        // Every selected object's outline
        for (int i = 0; i < tool.selection.Count; i++)
            DrawShape(p, cam, root, tool.selection[i], outlineColor, selectedWidth);

        // A distance in pixels; DrawAnts wraps it by the dash pitch.
        float phase = Time.unscaledTime * antSpeed;

        // Group box, ants and handles, for selections that carry them
        if (tool.HandlesOn() && tool.BoxScreen(cam, corners, edges, out Vector2 ringFrom, out Vector2 ringTo))
        {
            // The box is dashed only when all four corners convert, so pts ends with exactly four
            // points.
            pts.Clear();
            for (int i = 0; i < 4; i++)
                if (ScreenToLayer(corners[i], out var q)) pts.Add(q);
            if (tool.showBox && pts.Count == 4) DrawAnts(p, pts, true, phase);

            // Handle ids read here are 1 for the ring, 2 to 5 for corners and 6 to 9 for edges;
            // while dragKind is 3 the pressed one also shows hot.
            bool pressed = tool.dragKind == 3;
            for (int i = 0; i < 4; i++)
            {
                if (!ScreenToLayer(corners[i], out var q)) continue;
                bool hot = tool.hoverHandle == 2 + i || (pressed && tool.pressHandle == 2 + i);
                Dot(p, q, hot ? handleRadius * 1.3f : handleRadius, hot);
            }
            for (int i = 0; i < 4; i++)
            {
                // With handlePickPixels at 8, a side shorter than 24 screen pixels gets no middle
                // square.
                if ((corners[i] - corners[(i + 1) % 4]).magnitude < tool.handlePickPixels * 3f) continue;
                if (!ScreenToLayer(edges[i], out var q)) continue;
                bool hot = tool.hoverHandle == 6 + i || (pressed && tool.pressHandle == 6 + i);
                Square(p, q, hot ? edgeHalf * 1.3f : edgeHalf, hot);
            }
            // A stem runs from ringTo to ringFrom and the ring's dot sits at ringFrom; it is hot
            // when hovered (id 1) or while dragKind is 2.
            if (ScreenToLayer(ringFrom, out var a) && ScreenToLayer(ringTo, out var b))
            {
                p.strokeColor = antColor; p.lineWidth = 1.5f;
                p.BeginPath(); p.MoveTo(b); p.LineTo(a); p.Stroke();
                bool hot = tool.hoverHandle == 1 || tool.dragKind == 2;
                Dot(p, a, hot ? ringRadius * 1.3f : ringRadius, hot);
            }
        }

        if (tool.marqueeOn)
        {
            var ma = tool.marqueeA;
            var mb = tool.marqueeB;
            // The four corners go around the rectangle in order whichever way the marquee was
            // dragged.
            var rect = new Vector2[]
            {
                new Vector2(ma.x, ma.y), new Vector2(mb.x, ma.y),
                new Vector2(mb.x, mb.y), new Vector2(ma.x, mb.y)
            };
            pts.Clear();
            for (int i = 0; i < 4; i++)
                if (ScreenToLayer(rect[i], out var q)) pts.Add(q);
            if (pts.Count == 4) DrawAnts(p, pts, true, phase);
        }
    }

    private void DrawShape(Painter2D p, Camera cam, Transform root, SurfaceObjectRef r, Color col, float width)
    {
        // References whose object is gone are skipped.
        if (r == null || !r.Alive()) return;
        shape.Clear();
        tool.AppendShape(r, root, shape);
        if (shape.Count == 0) return;
        bool closed = r.adapter.IsFootprint || r.adapter.IsClosed(r.item);
        p.strokeColor = col;
        p.lineWidth = width;
        bool drawing = false;
        Vector2 first = Vector2.zero;
        bool hasFirst = false;
        p.BeginPath();
        for (int i = 0; i < shape.Count; i++)
        {
            // A point that fails to project breaks the path, and the next visible point starts a
            // new run with MoveTo.
            if (!NotesProjection.WorldToLayer(cam, layer, shape[i], out var q))
            {
                drawing = false;
                continue;
            }
            if (!drawing) { p.MoveTo(q); drawing = true; }
            else p.LineTo(q);
            if (!hasFirst) { first = q; hasFirst = true; }
        }
        // The closing segment back to the first projected point is added only for footprints, and
        // only when the last point projected.
        if (closed && drawing && hasFirst && r.adapter.IsFootprint) p.LineTo(first);
        p.Stroke();
        // A one-point shape is also marked with a filled dot of radius 3.
        if (shape.Count == 1 && hasFirst) Dot(p, first, 3f, true);
    }

    private void DrawAnts(Painter2D p, List<Vector2> poly, bool closed, float phase)
    {
        int n = poly.Count;
        // A closed polygon dashes n sides, an open one n-1.
        int rings = closed ? n : n - 1;
        // Dark cushion under the dashes so they read against the model
        p.strokeColor = antUnder;
        // The cushion is 1.6 pixels wider than the dashes, so a dark rim shows on both sides.
        p.lineWidth = antWidth + 1.6f;
        p.BeginPath();
        p.MoveTo(poly[0]);
        for (int i = 1; i < n; i++) p.LineTo(poly[i]);
        if (closed) p.ClosePath();
        p.Stroke();

        // The moving dashes, offset by the phase and carried on from edge to edge
        float pitch = antDash + antGap;
        // Repeat keeps the offset in [0, pitch).
        float offset = Mathf.Repeat(phase, pitch);
        p.strokeColor = antColor;
        p.lineWidth = antWidth;
        p.lineCap = LineCap.Butt;
        for (int e = 0; e < rings; e++)
        {
            Vector2 a = poly[e];
            Vector2 b = poly[(e + 1) % n];
            float len = (b - a).magnitude;
            if (len < 0.001f) continue;
            Vector2 dir = (b - a) / len;
            // Starting at -offset lets the first dash begin before a; Max(0, start) clips it to
            // the edge.
            float start = -offset;
            while (start < len)
            {
                float from = Mathf.Max(0f, start);
                float to = Mathf.Min(len, start + antDash);
                if (to > from)
                {
                    p.BeginPath();
                    p.MoveTo(a + dir * from);
                    p.LineTo(a + dir * to);
                    p.Stroke();
                }
                start += pitch;
            }
            // Carries the pattern across corners: with pitch 10, offset 0 and a 23-pixel edge, the
            // last dash is cut at 23, the next offset is 3, and the next edge opens with the
            // remaining 3 pixels of that dash.
            offset = Mathf.Repeat(offset + len, pitch);
        }
        // Restores the round cap Draw set; butt caps were needed only so dash ends are not
        // lengthened.
        p.lineCap = LineCap.Round;
    }

    private void Dot(Painter2D p, Vector2 at, float r, bool hot)
    {
        // Hot handles are filled with the ant colour and the rest with the dark fill, and both get
        // the ant-coloured outline.
        p.fillColor = hot ? antColor : handleFill;
        p.strokeColor = antColor;
        p.lineWidth = 2f;
        p.BeginPath();
        p.Arc(at, r, 0f, 360f, ArcDirection.Clockwise);
        p.Fill();
        p.Stroke();
    }

    private void Square(Painter2D p, Vector2 at, float h, bool hot)
    {
        p.fillColor = hot ? antColor : handleFill;
        p.strokeColor = antColor;
        p.lineWidth = 2f;
        p.BeginPath();
        // h is the half-size, so the 3.5 default draws a 7-pixel square.
        p.MoveTo(at + new Vector2(-h, -h));
        p.LineTo(at + new Vector2(h, -h));
        p.LineTo(at + new Vector2(h, h));
        p.LineTo(at + new Vector2(-h, h));
        p.ClosePath();
        p.Fill();
        p.Stroke();
    }
}
