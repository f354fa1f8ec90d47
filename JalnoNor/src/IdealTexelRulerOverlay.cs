/*
 * Draws two draggable handles and a joining line over the whole panel; the root ignores picking,
 * so only the handles catch the pointer. The ends are kept in screen pixels. Each frame, Update
 * moves the dragged end to the mouse, converts both ends to panel coordinates to place the
 * handles, line and label, and measures again. MeasuredUnits casts a ray through each end and
 * returns the world-space distance between the two hits, using the paint engine's raycast when
 * there is one and physics otherwise.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The Ideal Texels on-screen ruler: two handles joined by a line labelled "1 m". Drag the
/// handles onto the model over something whose real size you know to be a metre; where both
/// ends sit on the surface the span they cover, in model units, is the model's units per metre.
/// </summary>
public class IdealTexelRulerOverlay : MonoBehaviour
{
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public float handleSize = 14f;
    public Color color = new Color(1f, 0.85f, 0.2f, 1f);

    /// <summary>Handle positions in screen pixels (origin bottom left).</summary>
    public Vector2 endA = new Vector2(300f, 200f), endB = new Vector2(600f, 200f);
    public bool IsVisible { get; private set; }

    UIDocument uiDocument;
    VisualElement root, line, handleA, handleB;
    Label label;
    /// <summary>
    /// -1 means no drag, 0 means endA is being dragged, and 1 means endB.
    /// </summary>
    int dragging = -1;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (doc == null || doc.rootVisualElement == null) return;
        root = new VisualElement { name = "ideal-texel-ruler", pickingMode = PickingMode.Ignore };
        root.style.position = Position.Absolute;
        root.style.left = 0f; root.style.top = 0f; root.style.right = 0f; root.style.bottom = 0f;
        root.style.display = DisplayStyle.None;
        line = new VisualElement { pickingMode = PickingMode.Ignore };
        line.style.position = Position.Absolute;
        line.style.height = 2f;
        line.style.backgroundColor = color;
        root.Add(line);
        handleA = MakeHandle(0);
        handleB = MakeHandle(1);
        label = new Label("1 m") { pickingMode = PickingMode.Ignore };
        label.style.position = Position.Absolute;
        label.style.color = color;
        label.style.unityFontStyleAndWeight = FontStyle.Bold;
        root.Add(label);
        doc.rootVisualElement.Add(root);
    }

    VisualElement MakeHandle(int which)
    {
        var h = new VisualElement { tooltip = "Drag onto one end of a span that is one metre in real life" };
        h.style.position = Position.Absolute;
        h.style.width = handleSize; h.style.height = handleSize;
        h.style.borderTopLeftRadius = handleSize; h.style.borderTopRightRadius = handleSize;
        h.style.borderBottomLeftRadius = handleSize; h.style.borderBottomRightRadius = handleSize;
        h.style.backgroundColor = color;
        // Capturing the pointer keeps the up event on this handle even after the cursor leaves it;
        // StopPropagation keeps the press from reaching other handlers.
        h.RegisterCallback<PointerDownEvent>(e => { dragging = which; h.CapturePointer(e.pointerId); e.StopPropagation(); });
        h.RegisterCallback<PointerUpEvent>(e => { dragging = -1; h.ReleasePointer(e.pointerId); e.StopPropagation(); });
        root.Add(h);
        return h;
    }

    public void SetVisible(bool on)
    {
        IsVisible = on;
        if (root != null) root.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // Hiding in the middle of a drag ends it, so the drag does not resume the next time the
        // ruler is shown.
        if (!on) dragging = -1;
    }

    public void Toggle() { SetVisible(!IsVisible); }

    /// <summary>Model units between the two ends, or 0 when either end is off the model.</summary>
    public float MeasuredUnits()
    {
        Vector3 a, b;
        if (!SurfacePoint(endA, out a) || !SurfacePoint(endB, out b)) return 0f;
        // Ends hitting the surface 1.8 units apart give 1.8, which is taken as the model's units
        // per metre.
        return Vector3.Distance(a, b);
    }

    bool SurfacePoint(Vector2 screen, out Vector3 point)
    {
        point = Vector3.zero;
        // Falls back to Camera.main on every call.
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (cam == null) return false;
        Ray ray = cam.ScreenPointToRay(screen);
        RaycastHit hit;
        // Found lazily once, including inactive objects.
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        bool ok = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit);
        if (!ok) return false;
        point = hit.point;
        return true;
    }

    void Update()
    {
        if (!IsVisible || root == null || root.panel == null) return;
        // The position is read from the Mouse device rather than from UI events, so the drag
        // follows the pointer anywhere on screen.
        if (dragging >= 0 && Mouse.current != null)
        {
            Vector2 m = Mouse.current.position.ReadValue();
            if (dragging == 0) endA = m; else endB = m;
        }
        Vector2 pa = ToPanel(endA), pb = ToPanel(endB);
        float half = handleSize * 0.5f;
        handleA.style.left = pa.x - half; handleA.style.top = pa.y - half;
        handleB.style.left = pb.x - half; handleB.style.top = pb.y - half;
        Vector2 d = pb - pa;
        // The line turns about its centre, so it is laid centred on the midpoint.
        line.style.left = (pa.x + pb.x) * 0.5f - d.magnitude * 0.5f; line.style.top = (pa.y + pb.y) * 0.5f - 1f;
        line.style.width = d.magnitude;
        // The angle comes from the panel-space delta, so ends at (100,100) and (200,200) give 45
        // degrees.
        line.style.rotate = new Rotate(new Angle(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, AngleUnit.Degree));
        Vector2 mid = (pa + pb) * 0.5f;
        // The label sits 12 px left of and 22 px above the midpoint.
        label.style.left = mid.x - 12f; label.style.top = mid.y - 22f;
        // Both raycasts run every frame while the ruler is visible.
        float units = MeasuredUnits();
        label.text = units > 0f ? "1 m = " + units.ToString("0.###") + " units" : "1 m (drag both ends onto the model)";
    }

    Vector2 ToPanel(Vector2 screen)
    {
        // Screen y counts up from the bottom and panel y counts down from the top, so y is flipped
        // first; with Screen.height 1080, a y of 200 becomes 880.
        return RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(screen.x, Screen.height - screen.y));
    }
}
