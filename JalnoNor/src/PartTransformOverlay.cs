using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Draws the Move Parts gizmo over the document while it is armed: a transparent full-size surface
/// on the scene layer whose <c>generateVisualContent</c> is the only thing that paints.
/// </summary>
public class PartTransformOverlay : MonoBehaviour
{
    public PartTransformController gizmo;
    public UIThemeController theme;

    public float shaftWidth = 2.6f;
    public float headLength = 13f;
    public float headWidth = 9f;
    public float ringWidth = 2.4f;
    public float sizeBoxHalf = 5.5f;
    public float originDotRadius = 3.2f;
    /// <summary>
    /// Dimming factors passed to the painter for back-facing ring halves and for degenerate axes.
    /// </summary>
    public float backHalfDim = 0.34f;
    public float degenerateDim = 0.22f;

    private UIDocument uiDocument;
    private VisualElement surface;
    private bool built;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Build();
    }

    private void Build()
    {
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        VisualElement scene = ViewportLayers.SceneLayer(root);
        if (scene == null) scene = root;

        surface = new VisualElement();
        surface.name = "part-gizmo-surface";
        // Pointer events pass through to the viewport; the controller does its own hit testing.
        surface.pickingMode = PickingMode.Ignore;
        // Stretched to fill the scene layer so the painter's coordinate space spans the whole
        // layer.
        surface.style.position = Position.Absolute;
        surface.style.left = 0; surface.style.top = 0;
        surface.style.right = 0; surface.style.bottom = 0;
        surface.style.display = DisplayStyle.None;
        surface.generateVisualContent += OnGenerate;
        scene.Add(surface);
        built = true;
    }

    /// <summary>
    /// Repaint from the controller's current frame. <c>generateVisualContent</c> only runs when
    /// something calls <c>MarkDirtyRepaint</c>, so the controller calls this after anything that
    /// moves the gizmo.
    /// </summary>
    public void Repaint()
    {
        if (!built)
        {
            // Builds on demand when Initialize ran before the document's root existed.
            Build();
            if (!built) return;
        }
        // Hidden whenever the gizmo is unarmed or has no valid frame, matching the early returns
        // in OnGenerate.
        bool show = gizmo != null && gizmo.armed && gizmo.frame != null && gizmo.frame.valid;
        surface.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (show) surface.MarkDirtyRepaint();
    }

    private void OnGenerate(MeshGenerationContext ctx)
    {
        if (gizmo == null || !gizmo.armed) return;
        ReferenceGizmoGeometry.Frame frame = gizmo.frame;
        if (frame == null || !frame.valid) return;

        // The surface is a child of the scene layer, and the Painter2D draws in that element's own
        // space. Shift by its origin so the frame and the layer stay registered even where the
        // viewport is not at the panel origin.
        Vector2 origin = surface.worldBound.position;
        Painter2D p = ctx.painter2D;
        Color accent = theme != null ? theme.GetAccent() : new Color(0.10f, 0.90f, 1f, 1f);
        // A near-zero origin (under 0.1 px) skips the copy; otherwise the frame is copied, never
        // edited in place, so the controller's frame keeps panel coordinates.
        if (origin.sqrMagnitude > 0.01f) frame = Shifted(frame, -origin);

        GizmoFramePainter.Draw(p, frame, gizmo.mode, gizmo.hovered, gizmo.grabbed, accent, shaftWidth,
            headLength, headWidth, ringWidth, sizeBoxHalf, originDotRadius, backHalfDim, degenerateDim);
    }

    internal static ReferenceGizmoGeometry.Frame Shifted(ReferenceGizmoGeometry.Frame f, Vector2 d)
    {
        // Only panel-space points move by d; world origin, scale and per-axis flags are copied
        // unchanged.
        ReferenceGizmoGeometry.Frame o = new ReferenceGizmoGeometry.Frame();
        o.valid = f.valid;
        o.originWorld = f.originWorld;
        o.panelPerWorld = f.panelPerWorld;
        o.originPanel = f.originPanel + d;
        o.sizeBoxPanel = f.sizeBoxPanel + d;
        for (int i = 0; i < 3; i++)
        {
            o.arrowTip[i] = f.arrowTip[i] + d;
            o.arrowDegenerate[i] = f.arrowDegenerate[i];
            // A null ring stays null in the copy.
            if (f.ringPoints[i] != null)
            {
                Vector2[] pts = new Vector2[f.ringPoints[i].Length];
                for (int k = 0; k < pts.Length; k++) pts[k] = f.ringPoints[i][k] + d;
                o.ringPoints[i] = pts;
            }
            o.ringPointBehind[i] = f.ringPointBehind[i];
        }
        return o;
    }
}
