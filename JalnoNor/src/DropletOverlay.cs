using UnityEngine;
using UnityEngine.UIElements;

// The Droplets brush sphere, drawn over the model: a ring of the brush radius
// around the sphere's center, a fainter ring that holds half the drops, a dot at
// the center and, on the surface, a line from where the cursor fell to the center.
public class DropletOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public DropletTool tool;
    public UIThemeController theme;

    public Color eraseColor = new Color(1f, 0.35f, 0.3f, 1f);
    public float ringWidth = 1.6f;
    /// <summary>
    /// Floor for opacity on both read and save, so the ring never fades out entirely.
    /// </summary>
    public float minOverlayOpacity = 0.05f;
    public int ringSegments = 72;

    public VisualElement layer;
    public bool shown;

    // The last radius in screen pixels.
    public float lastRadiusPixels;

    public void SetShown(bool on)
    {
        shown = on;
        EnsureLayer();
        if (layer != null)
        {
            layer.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            layer.style.opacity = GetOverlayOpacity();
            layer.MarkDirtyRepaint();
        }
    }

    public float GetOverlayOpacity()
    {
        // Read from the shared track preference each time, so a change made in another tool shows
        // here too.
        return Mathf.Clamp(UserPreferences.GetTrackOverlayOpacity(1f), minOverlayOpacity, 1f);
    }

    // Shared with the other shape tools' overlays, so the same brush overlay
    // opacity applies wherever it is shown.
    public void SetOverlayOpacity(float v)
    {
        // Clamped before it is saved, so the stored preference never goes below the floor.
        float c = Mathf.Clamp(v, minOverlayOpacity, 1f);
        UserPreferences.SaveTrackOverlayOpacity(c);
        EnsureLayer();
        if (layer != null)
        {
            layer.style.opacity = c;
            layer.MarkDirtyRepaint();
        }
    }

    public void MarkDirty()
    {
        // Skipped while hidden; SetShown repaints when it shows the layer again.
        if (layer != null && shown) layer.MarkDirtyRepaint();
    }

    void EnsureLayer()
    {
        if (layer != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        // Into the scene-viewport layer, or the viewport overlay, or the root.
        VisualElement parent = ViewportLayers.SceneLayer(uiDocument.rootVisualElement);
        if (parent == null)
            parent = uiDocument.rootVisualElement.Q("viewport-overlay") ?? uiDocument.rootVisualElement;

        layer = new VisualElement();
        layer.name = "droplets-overlay";
        // Ignores picking so clicks pass through to the viewport underneath.
        layer.pickingMode = PickingMode.Ignore;
        layer.style.position = Position.Absolute;
        layer.style.left = 0; layer.style.top = 0;
        layer.style.right = 0; layer.style.bottom = 0;
        layer.style.opacity = GetOverlayOpacity();
        // Draw is unhooked again in OnDestroy.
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
        // cursorValid is false when there is no sphere position to draw.
        if (!shown || tool == null || !tool.cursorValid) return;
        Camera cam = tool.ResolveCamera();
        if (cam == null) return;

        Vector2 c;
        // Nothing is drawn when the center fails to project onto the layer.
        if (!NotesProjection.WorldToLayer(cam, layer, tool.centerWorld, out c)) return;

        // The radius in screen pixels, measured by projecting a point a radius
        // to the camera's right of center, so it is correct at any zoom.
        Vector2 edge;
        Vector3 toRight = tool.centerWorld + cam.transform.right * tool.radiusWorld;
        if (!NotesProjection.WorldToLayer(cam, layer, toRight, out edge)) return;
        float r = (edge - c).magnitude;
        lastRadiusPixels = r;
        // Under one pixel the sphere is too small to show, so nothing is drawn.
        if (r < 1f) return;

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // While idle, holding Ctrl already shows the erase color, so the user sees erase mode
        // before pressing.
        bool erasing = tool.erasing || (!tool.spraying && DropletTool.CtrlHeld());
        Color ringColor = erasing ? eraseColor
            : (theme != null ? theme.GetAccentVivid() : new Color(0.20f, 0.90f, 0.80f, 1f));

        Painter2D p = ctx.painter2D;
        p.lineCap = LineCap.Round;
        p.lineJoin = LineJoin.Round;

        // A dark halo under the ring keeps it readable on white and on black.
        p.strokeColor = new Color(0f, 0f, 0f, 0.5f);
        p.lineWidth = ringWidth + 2f;
        Ring(p, c, r);
        p.strokeColor = ringColor;
        p.lineWidth = ringWidth;
        Ring(p, c, r);

        // The inner ring that holds half the drops: a cube root of one half at
        // Spread 0, drawn tighter as Spread packs them toward the center.
        if (!erasing && tool.settings != null)
        {
            // The exponent runs 1/3 to 1.6 as spread runs 0 to 1. At spread 0, 0.5^(1/3) ≈ 0.79r;
            // at 1, 0.5^1.6 ≈ 0.33r.
            float e = UnityEngine.Mathf.Lerp(1f / 3f, 1.6f, tool.settings.spread);
            float rr = r * UnityEngine.Mathf.Pow(0.5f, e);
            p.strokeColor = new Color(ringColor.r, ringColor.g, ringColor.b, 0.35f);
            p.lineWidth = 1f;
            Ring(p, c, rr);
        }

        // The dot marks the sphere's center.
        p.fillColor = ringColor;
        p.BeginPath();
        p.Arc(c, 2f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
        p.Fill();

        // A line from the surface where the cursor fell to the center, so the
        // gap between them is visible.
        Vector2 hit;
        // Drawn only in Surface placement (place 0) while the cursor is over the model.
        if (tool.settings != null && tool.settings.place == 0 && tool.cursorOnModel &&
            NotesProjection.WorldToLayer(cam, layer, tool.hitWorld, out hit))
        {
            // Left out when the hit point is within 3 px of the center, so no stray short stub is
            // drawn.
            if ((hit - c).magnitude > 3f)
            {
                p.strokeColor = new Color(ringColor.r, ringColor.g, ringColor.b, 0.6f);
                p.lineWidth = 1f;
                p.BeginPath();
                p.MoveTo(hit);
                p.LineTo(c);
                p.Stroke();
            }
        }
    }

    void Ring(Painter2D p, Vector2 c, float r)
    {
        p.BeginPath();
        p.Arc(c, r, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
        // Closing the path keeps the round caps from leaving a visible seam at 0 degrees.
        p.ClosePath();
        p.Stroke();
    }
}
