using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Ring drawn where the skeleton brush is about to land. The tool publishes a world position for the cursor and this overlay
/// projects it onto the viewport layer at full panel resolution.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class SkeletonCursorOverlay : MonoBehaviour {
    public Color addColor    = new Color(1f, 0.62f, 0.20f, 0.95f);
    public Color removeColor = new Color(1f, 0.42f, 0.47f, 0.95f);
    public float lineWidth = 1.6f;

    [HideInInspector] public UIDocument uiDocument;
    [HideInInspector] public SkeletonTool tool;
    [HideInInspector] public bool shown;

    public VisualElement layer;

    /// <summary>Shows or hides the ring layer's display style and repaints when turned on.</summary>
    public void SetShown(bool on) {
        shown = on;
        EnsureLayer();
        if (layer != null) {
            layer.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            layer.MarkDirtyRepaint();
        }
    }

    /// <summary>Forces a repaint of the ring layer while it is visible.</summary>
    public void MarkDirty() {
        if (layer != null && shown) layer.MarkDirtyRepaint();
    }

    private void EnsureLayer() {
        if (layer != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement viewport = ViewportLayers.SceneLayer(uiDocument.rootVisualElement);
        // Falls back to a named overlay element, then to the root, so the ring still appears
        // without the scene layer.
        if (viewport == null) viewport = uiDocument.rootVisualElement.Q("viewport-overlay") ?? uiDocument.rootVisualElement;
        layer = new VisualElement();
        layer.name = "skeleton-cursor";
        // The ring must not hit-test, or it would block the very brush it is outlining.
        layer.pickingMode = PickingMode.Ignore;
        // Stretched over the whole parent so projected coordinates map straight onto the layer.
        layer.style.position = Position.Absolute;
        layer.style.left = 0;
        layer.style.top = 0;
        layer.style.right = 0;
        layer.style.bottom = 0;
        layer.generateVisualContent += Draw;
        viewport.Add(layer);
    }

    void Draw(MeshGenerationContext ctx) {
        // Nothing is drawn while the cursor is off the model or over UI, or when the brush source
        // is not the floating brush.
        if (!shown || tool == null || !tool.cursorOnModel || tool.overUi) return;
        if (tool.settings != null && tool.settings.source != SkeletonSource.FloatingBrush) return;
        Camera cam = tool.ResolveCamera();
        if (cam == null) return;
        if (!NotesProjection.WorldToLayer(cam, layer, tool.cursorWorld, out Vector2 center)) return;
        // The brush has a world size, so the ring's screen size changes with distance and angle like every other brush.
        if (!NotesProjection.WorldToLayer(cam, layer, tool.cursorWorld + cam.transform.right * tool.BrushRadiusWorld(), out Vector2 edge)) return;
        // At least 3 pixels, so a tiny or distant brush still shows a visible ring.
        float radius = Mathf.Max(3f, (edge - center).magnitude);
        Painter2D p = ctx.painter2D;
        p.lineWidth = lineWidth;
        p.strokeColor = tool.removing ? removeColor : addColor;
        p.BeginPath();
        p.Arc(center, radius, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
        p.ClosePath();
        p.Stroke();
        // The 8-pixel crosshair keeps a fixed thin width whatever lineWidth is.
        p.lineWidth = 1f;
        p.BeginPath();
        p.MoveTo(center + new Vector2(-4f, 0f));
        p.LineTo(center + new Vector2(4f, 0f));
        p.MoveTo(center + new Vector2(0f, -4f));
        p.LineTo(center + new Vector2(0f, 4f));
        p.Stroke();
    }

    void OnDestroy() {
        if (layer != null) {
            // Unhooked and removed so a destroyed overlay leaves no drawing callback on a living
            // panel.
            layer.generateVisualContent -= Draw;
            if (layer.parent != null) layer.parent.Remove(layer);
        }
    }
}
