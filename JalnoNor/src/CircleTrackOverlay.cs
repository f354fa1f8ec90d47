/*
 * Draws a preview of the circle track on a UI Toolkit layer while the tool is active and has a
 * center: outer and inner band edges, the center-radius ring, a line to the cursor and a center
 * dot. Update marks the layer for repaint, and Draw projects world-space points from the tool into
 * layer coordinates through NotesProjection.
 */
using UnityEngine;
using UnityEngine.UIElements;

// Live ring + center-dot guide while the circle tool is active.
public class CircleTrackOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public CircleTrackTool tool;

    public VisualElement layer;
    /// <summary>
    /// Lets one more repaint run after drawing stops, so Draw's early return clears the last
    /// preview.
    /// </summary>
    public bool wasDrawing;

    // Shown while the circle tool is active.
    public Color lineColor = new Color(0.78f, 0.62f, 1f, 0.95f);
    public Color dotFill = new Color(0.06f, 0.08f, 0.1f, 1f);
    public float dotRadius = 4f;
    public int segments = 128;

    void Update()
    {
        bool drawing = Drawing();
        if (!drawing && !wasDrawing) return;
        wasDrawing = drawing;
        EnsureLayer();
        if (layer == null) return;
        // Fill can be near-transparent, but the live guide keeps a visibility floor.
        if (tool.overlay != null)
            layer.style.opacity = Mathf.Max(0.35f, tool.overlay.GetOverlayOpacity());
        layer.MarkDirtyRepaint();
    }

    public bool Drawing() => tool != null && tool.active && tool.hasCenter;

    void EnsureLayer()
    {
        if (layer != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        var scene = ViewportLayers.SceneLayer(uiDocument.rootVisualElement);
        // Prefers the scene layer, then an element named viewport-overlay, then the document root.
        var parent = scene ?? (uiDocument.rootVisualElement.Q("viewport-overlay") ?? uiDocument.rootVisualElement);
        layer = new VisualElement();
        layer.name = "circletrack-preview";
        // Ignoring picking lets pointer input reach the viewport beneath the full-size layer.
        layer.pickingMode = PickingMode.Ignore;
        layer.style.position = Position.Absolute;
        layer.style.left = 0; layer.style.top = 0;
        layer.style.right = 0; layer.style.bottom = 0;
        layer.generateVisualContent += Draw;
        parent.Add(layer);
    }

    void Draw(MeshGenerationContext ctx)
    {
        if (!Drawing()) return;
        Camera cam = tool.ResolveCamera();
        Transform root = tool.ModelRoot();
        if (cam == null || root == null) return;
        Painter2D p = ctx.painter2D;

        Vector3 c = tool.CenterWorld(root);
        Vector3 n = tool.NormalWorld(root);
        tool.PlaneAxes(cam, n, out Vector3 u, out Vector3 v);

        // Outer and inner edges of the ring-style track band, plus the center dot.
        float r = tool.previewRadius;
        if (r > 0f)
        {
            float half = tool.TrackWidthWorld(root) * 0.5f;
            Ring(p, cam, c, u, v, r + half, 1.6f, lineColor);
            // The inner edge is skipped once it would be non-positive, e.g. radius 1 with track
            // width 3 gives half 1.5 and inner -0.5.
            if (r - half > 0f)
                Ring(p, cam, c, u, v, r - half, 1.6f, lineColor);
            Ring(p, cam, c, u, v, r, 1f, new Color(lineColor.r, lineColor.g, lineColor.b, lineColor.a * 0.45f));
            // Radius guide from the center to the cursor.
            if (NotesProjection.WorldToLayer(cam, layer, c, out Vector2 cp) &&
                NotesProjection.WorldToLayer(cam, layer, tool.previewCursorWorld, out Vector2 hp))
            {
                p.lineWidth = 1f;
                p.strokeColor = new Color(lineColor.r, lineColor.g, lineColor.b, lineColor.a * 0.5f);
                p.BeginPath(); p.MoveTo(cp); p.LineTo(hp); p.Stroke();
            }
        }
        // The center dot is drawn even before a radius has been set.
        if (NotesProjection.WorldToLayer(cam, layer, c, out Vector2 pos))
        {
            p.fillColor = dotFill; p.strokeColor = lineColor; p.lineWidth = 1.5f;
            p.BeginPath(); p.Arc(pos, dotRadius, Angle.Degrees(0), Angle.Degrees(360)); p.ClosePath();
            p.Fill(); p.Stroke();
        }
    }

    // Polyline of a circle of world radius `rad` sampled around (u,v), closed.
    void Ring(Painter2D p, Camera cam, Vector3 c, Vector3 u, Vector3 v,
              float rad, float width, Color col)
    {
        // Clamped so a bad inspector value cannot give a degenerate or very costly ring; 128 gives
        // steps of 2π/128 radians.
        int seg = Mathf.Clamp(segments, 16, 512);
        p.lineWidth = width;
        p.strokeColor = col;
        bool started = false, closed = true;
        p.BeginPath();
        // Runs to i == seg so the last point repeats the first, closing the loop when every point
        // projects.
        for (int i = 0; i <= seg; i++)
        {
            float a = (i / (float)seg) * Mathf.PI * 2f;
            Vector3 world = c + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * rad;
            if (!NotesProjection.WorldToLayer(cam, layer, world, out Vector2 sp))
            {
                // A point that fails to project breaks the polyline and the next visible point
                // starts a new sub-path.
                started = false;
                closed = false;
                continue;
            }
            if (!started) { p.MoveTo(sp); started = true; }
            else p.LineTo(sp);
        }
        // Closed only when no point was dropped, so a broken ring is not joined across the gap.
        if (closed) p.ClosePath();
        p.Stroke();
    }

    void OnDestroy()
    {
        if (layer != null)
        {
            layer.generateVisualContent -= Draw;
            if (layer.parent != null) layer.parent.Remove(layer);
        }
    }
}
