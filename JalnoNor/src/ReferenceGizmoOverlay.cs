// The drawing surface of the reference mesh gizmo over the viewport.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Initialize lays a full-size, click-through surface on the scene layer (as the part gizmo's overlay does),
/// kept hidden while the gizmo is put away. While it is out, the surface draws the gizmo's frame (arrows,
/// rings or size box for its mode) with the shared GizmoFramePainter, the held or hovered handle lit.
/// </summary>
public class ReferenceGizmoOverlay : MonoBehaviour
{
    public ReferenceGizmoController gizmo;
    public UIThemeController theme;

    private UIDocument uiDocument;
    private VisualElement surface;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (surface != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        VisualElement scene = ViewportLayers.SceneLayer(root) ?? root;
        surface = new VisualElement();
        surface.name = "reference-gizmo-surface";
        surface.pickingMode = PickingMode.Ignore;
        surface.style.position = Position.Absolute;
        surface.style.left = 0;
        surface.style.top = 0;
        surface.style.right = 0;
        surface.style.bottom = 0;
        surface.style.display = DisplayStyle.None;
        surface.generateVisualContent += OnGenerate;
        scene.Add(surface);
    }

    /// <summary>Shows the surface while the gizmo has a frame, and asks for a redraw.</summary>
    public void Repaint()
    {
        if (surface == null) return;
        bool show = gizmo != null && gizmo.armed && gizmo.frame != null && gizmo.frame.valid;
        surface.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (show) surface.MarkDirtyRepaint();
    }

    private void OnGenerate(MeshGenerationContext ctx)
    {
        if (gizmo == null || !gizmo.armed) return;
        ReferenceGizmoGeometry.Frame frame = gizmo.frame;
        if (frame == null || !frame.valid) return;
        // The frame is in panel space; the surface draws in its own.
        Vector2 origin = surface.worldBound.position;
        if (origin.sqrMagnitude > 0.01f) frame = PartTransformOverlay.Shifted(frame, -origin);
        Color accent = theme != null ? theme.GetAccent() : new Color(0.10f, 0.90f, 1f, 1f);
        GizmoFramePainter.Draw(ctx.painter2D, frame, gizmo.mode, gizmo.hovered, gizmo.grabbed, accent,
            2.6f, 13f, 9f, 2.4f, 5.5f, 3.2f, 0.34f, 0.22f);
    }
}
