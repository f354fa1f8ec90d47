// The project's Region Fill tool: draw a lasso, polygon, circle or rectangle on screen and fill (or stroke) the model's surface inside it.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Region Fill. The shape is drawn in screen space with the pointer and painted through
/// <see cref="LayerManager.FillScreenRegionGradient"/> in the brush colour onto every visible,
/// paintable part inside it. Lasso: drag. Polygon: click corners, finish with Enter, a right click
/// or a click on the first corner. Circle: drag from the centre. Rectangle: drag corner to corner.
/// Escape cancels. Apply = Stroke paints the shape's outline as a band of
/// <see cref="strokeWidthPx"/> instead of its inside.
/// </summary>
public class RegionFillController : MonoBehaviour
{
    public enum ShapeMode { Lasso, Polygon, Circle, Rectangle }
    public enum ApplyMode { Fill, Stroke }

    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public Camera viewCamera;
    public ModelOpacityController modelOpacity;

    public ShapeMode shapeMode = ShapeMode.Lasso;
    public ApplyMode applyMode = ApplyMode.Fill;
    /// <summary>
    /// The stroke band's full width in screen pixels; Commit uses half of it on each side of an
    /// edge, never less than 0.5.
    /// </summary>
    public float strokeWidthPx = 4f;
    public float featherPx;
    /// <summary>
    /// The lasso adds a point only after the pointer has moved this far from the last one, which
    /// keeps the point count down on slow drags.
    /// </summary>
    public float minPointSpacingPx = 4f;
    /// <summary>
    /// Circles use at least 8 segments, whatever value is set here.
    /// </summary>
    public int circleSegments = 64;
    /// <summary>Entered as one of the shape brushes rather than the plain Region Fill tool.</summary>
    public bool brushVariant;
    public bool active;
    public int lastPainted;

    private UIDocument uiDocument;
    private VisualElement overlay;
    private readonly List<Vector2> points = new List<Vector2>();
    private bool dragging;
    private Vector2 dragStart;
    private Vector2 cursor;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // Nothing is built when there is no root, and a second Initialize does not add a second
        // overlay.
        if (doc == null || doc.rootVisualElement == null || overlay != null) return;
        overlay = new VisualElement();
        overlay.name = "region-fill-overlay";
        // The overlay ignores picking, so it only draws and never takes pointer events from the
        // view or the UI below it.
        overlay.pickingMode = PickingMode.Ignore;
        overlay.style.position = Position.Absolute;
        overlay.style.left = 0f;
        overlay.style.top = 0f;
        overlay.style.right = 0f;
        overlay.style.bottom = 0f;
        overlay.generateVisualContent += DrawOverlay;
        doc.rootVisualElement.Add(overlay);
    }

    public void SetActive(bool on)
    {
        active = on;
        // Turning the tool off drops any half-drawn shape, so it can't be committed later.
        if (!on) Cancel();
        if (overlay != null) overlay.MarkDirtyRepaint();
    }

    public void EnterRegionTool()
    {
        brushVariant = false;
        Say("Region Fill: " + HowTo());
    }

    public void EnterBrushVariant(ShapeMode shape)
    {
        brushVariant = true;
        SetShapeMode(shape);
    }

    public void SetShapeMode(ShapeMode mode)
    {
        // Switching to another shape drops the points of the old one, because those points mean
        // different things in each mode.
        if (shapeMode != mode) Cancel();
        shapeMode = mode;
        if (active) Say(shapeMode + " " + (applyMode == ApplyMode.Stroke ? "stroke" : "fill") + ": " + HowTo());
    }

    public void SetApplyMode(ApplyMode mode)
    {
        applyMode = mode;
    }

    /// <summary>
    /// Paints a saved live region again: its points are viewport fractions (0..1) of the view it
    /// was drawn from; solid and gradient regions fill from their colours, pattern regions from their image.
    /// </summary>
    public void RestoreLiveRegion(LiveRegionData d)
    {
        Camera cam = Cam();
        if (d == null || cam == null || d.points == null || d.points.Count < 3) return;
        Rect r = cam.pixelRect;
        List<Vector2> poly = new List<Vector2>(d.points.Count);
        // Stored points are fractions of the viewport, so they are scaled into the camera's pixel
        // rectangle. For example, (0.5, 0.25) in a 1920 by 1080 view at the origin becomes (960,
        // 270).
        for (int i = 0; i < d.points.Count; i++) poly.Add(new Vector2(r.x + d.points[i].x * r.width, r.y + d.points[i].y * r.height));
        Matrix4x4 vp = cam.projectionMatrix * cam.worldToCameraMatrix;
        bool seamFix = UserPreferences.GetAutoSeamFix(true);
        // fillType 2 with an image paints the pattern; any other case uses colours, and a pattern
        // region without an image falls through to them.
        if (d.fillType == 2 && d.overlayImage != null && layerManager != null)
        {
            lastPainted = layerManager.FillScreenRegionOverlay(poly, vp, r, cam.transform.forward, 0f, d.overlayImage,
                d.overlayCenter, d.overlaySize, d.overlayRotRad, d.overlayTiled, d.overlayOpacity, false, 0.5f,
                seamFix, d.featherPx, d.invert, !d.paintThrough);
        }
        else
        {
            // fillType 1 fades from gradStart to gradEnd; every other type uses the solid colour
            // for both ends, so the fill is flat.
            Color a = d.fillType == 1 ? d.gradStart : d.solidColor;
            Color b = d.fillType == 1 ? d.gradEnd : d.solidColor;
            Bounds2(poly, out Vector2 min, out Vector2 max);
            lastPainted = layerManager != null
                ? layerManager.FillScreenRegionGradient(poly, vp, r, cam.transform.forward, 0f, Vector3.zero, a, b, d.gradMode,
                    min, max, d.gradRadialRadiusPx, modelOpacity, 1f, seamFix, d.featherPx, d.invert, !d.paintThrough)
                : 0;
        }
        Say(lastPainted > 0 ? "Region " + d.name + " painted on " + lastPainted + " part(s)." : "Region " + d.name + " covers no paintable surface from this view.");
    }

    private void Update()
    {
        // Nothing happens without a camera or a pointer device, and nothing is tracked while the
        // tool is off.
        if (!active || Cam() == null || !PointerInput.HasDevice()) return;
        cursor = PointerInput.Position();
        UnityEngine.InputSystem.Keyboard kb = UnityEngine.InputSystem.Keyboard.current;
        // Escape clears the shape and skips the rest of this frame's input.
        if (kb != null && kb.escapeKey.wasPressedThisFrame) { Cancel(); return; }

        // A press starts or extends a shape only when no navigation modifier is held and the
        // pointer is not over a UI element.
        bool pressed = PointerInput.WasPressedThisFrame() && !PointerInput.NavModifierHeld() && !OverUI(cursor);
        switch (shapeMode)
        {
            case ShapeMode.Lasso:
                // A new press always restarts the lasso from the cursor.
                if (pressed) { points.Clear(); points.Add(cursor); dragging = true; }
                else if (dragging && PointerInput.IsPressed())
                {
                    // points is never empty here, since the press that set dragging also added the
                    // first point.
                    if ((cursor - points[points.Count - 1]).magnitude >= minPointSpacingPx) points.Add(cursor);
                }
                else if (dragging && PointerInput.WasReleasedThisFrame()) { dragging = false; Commit(new List<Vector2>(points)); }
                break;
            case ShapeMode.Polygon:
                if (pressed)
                {
                    // With at least three corners, a click within 8 px of the first corner closes
                    // the shape; otherwise the click adds a corner.
                    if (points.Count >= 3 && (cursor - points[0]).magnitude <= 8f) Commit(new List<Vector2>(points));
                    else points.Add(cursor);
                }
                else if (points.Count >= 3 && (PointerInput.RightWasPressedThisFrame() || (kb != null && kb.enterKey.wasPressedThisFrame)))
                {
                    Commit(new List<Vector2>(points));
                }
                break;
            default:
                if (pressed) { dragStart = cursor; dragging = true; }
                else if (dragging && PointerInput.WasReleasedThisFrame())
                {
                    dragging = false;
                    // Circle and rectangle keep only the drag start; the final shape is built from
                    // it and the release position.
                    List<Vector2> shape = shapeMode == ShapeMode.Circle ? Circle(dragStart, (cursor - dragStart).magnitude) : Rectangle(dragStart, cursor);
                    Commit(shape);
                }
                break;
        }
        if (overlay != null) overlay.MarkDirtyRepaint();
    }

    private void Commit(List<Vector2> shape)
    {
        // The points are cleared before anything is checked, so even a rejected shape starts the
        // next one fresh; callers pass a copy for this reason.
        points.Clear();
        dragging = false;
        Camera cam = Cam();
        // Shapes with fewer than three points or an area under 4 square pixels, such as a click
        // without a drag, are dropped without painting or a status message.
        if (shape.Count < 3 || cam == null || layerManager == null || Area(shape) < 4f) return;
        Matrix4x4 vp = cam.projectionMatrix * cam.worldToCameraMatrix;
        Color c = paintEngine != null ? paintEngine.brushColor : Color.white;
        bool seamFix = UserPreferences.GetAutoSeamFix(true);
        Bounds2(shape, out Vector2 min, out Vector2 max);
        lastPainted = 0;
        if (applyMode == ApplyMode.Fill)
        {
            // A fill uses the brush colour at both gradient ends, so the gradient is flat.
            lastPainted = layerManager.FillScreenRegionGradient(shape, vp, cam.pixelRect, cam.transform.forward, 0f, Vector3.zero,
                c, c, 0, min, max, 0f, modelOpacity, 1f, seamFix, featherPx, false, true);
        }
        else
        {
            int n = shape.Count;
            // For example, a width of 4 gives half = 2.
            float half = Mathf.Max(0.5f, strokeWidthPx * 0.5f);
            for (int i = 0; i < n; i++)
            {
                // The edge from the last point back to the first is included, so the stroke is
                // always closed.
                Vector2 a = shape[i], b = shape[(i + 1) % shape.Count];
                Vector2 d = b - a;
                // Edges shorter than 0.01 px have no direction and are skipped.
                if (d.sqrMagnitude < 1e-4f) continue;
                Vector2 side = new Vector2(-d.y, d.x).normalized * half;
                Vector2 along = d.normalized * half;
                // Each edge becomes a quad stretched by half the width past both ends so
                // neighbouring bands overlap at corners. The edge (0,0) to (10,0) with half = 2
                // gives (-2,2), (12,2), (12,-2), (-2,-2).
                List<Vector2> band = new List<Vector2> { a - along + side, b + along + side, b + along - side, a - along - side };
                // Each band is filled on its own without feathering; the reported count is the
                // largest part count any band reached, not a sum.
                lastPainted = Mathf.Max(lastPainted, layerManager.FillScreenRegionGradient(band, vp, cam.pixelRect, cam.transform.forward,
                    0f, Vector3.zero, c, c, 0, min, max, 0f, modelOpacity, 1f, seamFix, 0f, false, true));
            }
        }
        Say(lastPainted > 0 ? shapeMode + " " + (applyMode == ApplyMode.Fill ? "filled" : "stroked") + " on " + lastPainted + " part(s)."
                            : "The shape covers no paintable surface.");
    }

    private void Cancel()
    {
        points.Clear();
        dragging = false;
        if (overlay != null) overlay.MarkDirtyRepaint();
    }

    private string HowTo()
    {
        switch (shapeMode)
        {
            case ShapeMode.Polygon: return "click the corners; Enter, right-click or the first corner finishes. Esc cancels.";
            case ShapeMode.Circle: return "drag from the centre outward.";
            case ShapeMode.Rectangle: return "drag from corner to corner.";
            default: return "drag around the area to fill.";
        }
    }

    private List<Vector2> Circle(Vector2 c, float radius)
    {
        List<Vector2> list = new List<Vector2>(circleSegments);
        // n is at least 8, so a shape always has enough points to pass the three-point check in
        // Commit.
        int n = Mathf.Max(8, circleSegments);
        for (int i = 0; i < n; i++)
        {
            float t = i * Mathf.PI * 2f / n;
            list.Add(c + new Vector2(Mathf.Cos(t), Mathf.Sin(t)) * radius);
        }
        return list;
    }

    private static List<Vector2> Rectangle(Vector2 a, Vector2 b)
    {
        // The corners run a, then b's x with a's y, then b, then a's x with b's y, giving an
        // axis-aligned rectangle in either drag direction.
        return new List<Vector2> { a, new Vector2(b.x, a.y), b, new Vector2(a.x, b.y) };
    }

    private static float Area(List<Vector2> poly)
    {
        // Shoelace formula: a 2 by 2 square gives 8 before halving, so an area of 4, which is
        // exactly the smallest that Commit accepts.
        float s = 0f;
        for (int i = 0; i < poly.Count; i++)
        {
            Vector2 a = poly[i], b = poly[(i + 1) % poly.Count];
            s += a.x * b.y - b.x * a.y;
        }
        return Mathf.Abs(s) * 0.5f;
    }

    private static void Bounds2(List<Vector2> poly, out Vector2 min, out Vector2 max)
    {
        // An empty list yields zero for both bounds.
        min = poly.Count > 0 ? poly[0] : Vector2.zero;
        max = min;
        for (int i = 1; i < poly.Count; i++)
        {
            min = Vector2.Min(min, poly[i]);
            max = Vector2.Max(max, poly[i]);
        }
    }

    private Camera Cam()
    {
        // Falls back to the main camera only while no view camera is set; once found, it is kept.
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    private bool OverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Pointer positions have y up from the bottom of the screen while panels have y down, so y
        // is flipped before mapping into panel space.
        Vector2 p = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        VisualElement hit = panel.Pick(p);
        // Any element other than the bare root counts as UI; the overlay itself ignores picking
        // and so never counts.
        return hit != null && hit != uiDocument.rootVisualElement;
    }

    /// <summary>The shape being drawn, as screen points flipped into the overlay's top-down space.</summary>
    private void DrawOverlay(MeshGenerationContext ctx)
    {
        if (!active) return;
        List<Vector2> shape = null;
        if (shapeMode == ShapeMode.Lasso || shapeMode == ShapeMode.Polygon)
        {
            if (points.Count == 0) return;
            shape = new List<Vector2>(points);
            // A polygon preview adds the cursor as a trailing point, so the next edge follows the
            // pointer.
            if (shapeMode == ShapeMode.Polygon) shape.Add(cursor);
        }
        else if (dragging)
        {
            shape = shapeMode == ShapeMode.Circle ? Circle(dragStart, (cursor - dragStart).magnitude) : Rectangle(dragStart, cursor);
            // Circle and rectangle previews repeat their first point to close the outline; a lasso
            // preview stays open until released.
            shape.Add(shape[0]);
        }
        if (shape == null || shape.Count < 2 || overlay.panel == null) return;
        Painter2D p = ctx.painter2D;
        p.strokeColor = new Color(1f, 1f, 1f, 0.9f);
        p.lineWidth = 1.5f;
        p.BeginPath();
        for (int i = 0; i < shape.Count; i++)
        {
            // Each point is flipped to top-down y, mapped into the panel, then into the overlay's
            // own coordinates for drawing.
            Vector2 q = overlay.WorldToLocal(RuntimePanelUtils.ScreenToPanel(overlay.panel, new Vector2(shape[i].x, Screen.height - shape[i].y)));
            if (i == 0) p.MoveTo(q);
            else p.LineTo(q);
        }
        p.Stroke();
    }

    private void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
