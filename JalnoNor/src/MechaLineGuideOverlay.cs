using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The LIVE PREVIEW of a line under construction (click-to-place): a rubber
// band from the last placed dot to the cursor whenever the cursor is over the
// model, and a marker on the first dot that grows once clicking it would close
// the line into a loop. One GeneratedVisualContent layer, repainted only while
// placing.
public class MechaLineGuideOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public MechaLineTool tool;
    public MechaLineGuide guide;
    public Color lineColor = new Color(0.78f, 0.62f, 1f, 0.90f);
    public Color dotFill = new Color(0.060f, 0.080f, 0.100f, 1f);
    public float dotRadius = 4f;
    public VisualElement layer;
    public bool wasDrawing;

    void Update()
    {
        // Keep painting one more frame after placing ends, so the last
        // preview goes away cleanly instead of freezing on screen; then stop.
        bool drawing = Drawing();
        // Once placing has stopped and one clearing frame has been painted, the overlay does no
        // more work.
        if (!drawing && !wasDrawing) return;
        wasDrawing = drawing;
        EnsureLayer();
        if (layer == null) return;
        // Applied every frame, so a change to the shared opacity shows up while a line is being
        // placed.
        if (tool.overlay != null)
        {
            // One opacity for every viewport overlay, taken from the shared overlay.
            layer.style.opacity = tool.overlay.GetOverlayOpacity();
        }
        // Painting is requested every frame while drawing, because the cursor and camera can move
        // without any event reaching the layer.
        layer.MarkDirtyRepaint();
    }

    // True while the guide is placing a line with the tool active.
    public bool Drawing()
    {
        return tool != null && guide != null && tool.active && guide.placing;
    }

    void EnsureLayer()
    {
        if (layer != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // Paint on the viewport's scene layer, falling back to the overlay
        // element or the document root.
        VisualElement host = ViewportLayers.SceneLayer(uiDocument.rootVisualElement);
        if (host == null) host = uiDocument.rootVisualElement.Q<VisualElement>("viewport-overlay") ?? uiDocument.rootVisualElement;
        layer = new VisualElement();
        layer.name = "mechaline-guide";
        // Ignores the pointer, so this full-size layer never catches clicks meant for the viewport
        // or the model.
        layer.pickingMode = PickingMode.Ignore;
        layer.style.position = Position.Absolute;
        layer.style.left = 0f;
        layer.style.top = 0f;
        layer.style.right = 0f;
        layer.style.bottom = 0f;
        layer.generateVisualContent += Draw;
        host.Add(layer);
    }

    void Draw(MeshGenerationContext ctx)
    {
        // The check is repeated at paint time, because the repaint requested on the last frame
        // runs after placing has ended and must come out empty.
        if (!Drawing()) return;
        Camera cam = tool.ResolveCamera();
        if (cam == null) return;
        int placed = guide.PlacingCount;
        if (placed <= 0) return;
        Painter2D p = ctx.painter2D;

        // Rubber band: the last placed dot to the cursor, only when the cursor
        // is over the model — otherwise the band would sweep to arbitrary
        // off-model points.
        Vector3 last;
        if (guide.PlacingDotWorld(placed - 1, out last))
        {
            Vector2 a;
            if (NotesProjection.WorldToLayer(cam, layer, last, out a))
            {
                Vector2 b;
                if (guide.cursorOnModel && NotesProjection.WorldToLayer(cam, layer, guide.cursorWorld, out b))
                {
                    p.lineWidth = 1.5f;
                    p.strokeColor = new Color(lineColor.r, lineColor.g, lineColor.b, lineColor.a * 0.7f);
                    p.BeginPath();
                    p.MoveTo(a);
                    p.LineTo(b);
                    p.Stroke();
                }
            }
        }

        // The first dot, drawn larger and tinted where a close is available
        // (>= 3 dots), so the artist can see the closing point is hot before
        // clicking it.
        Vector3 world;
        Vector2 sp;
        if (guide.PlacingDotWorld(0, out world) && NotesProjection.WorldToLayer(cam, layer, world, out sp))
        {
            // Example: with the default radius of 4, a first dot that can close the loop is drawn
            // with radius 7.2.
            float r = placed >= 3 ? dotRadius * 1.8f : dotRadius;
            p.fillColor = placed >= 3 ? new Color(lineColor.r, lineColor.g, lineColor.b, 0.35f) : dotFill;
            p.strokeColor = lineColor;
            p.lineWidth = 1.5f;
            p.BeginPath();
            p.Arc(sp, r, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            p.ClosePath();
            p.Fill();
            p.Stroke();
        }
    }

    void OnDestroy()
    {
        if (layer != null)
        {
            // Unhooked and detached, so a destroyed overlay leaves no callback running on the
            // shared UI tree.
            layer.generateVisualContent -= Draw;
            if (layer.parent != null) layer.parent.Remove(layer);
        }
    }
}
