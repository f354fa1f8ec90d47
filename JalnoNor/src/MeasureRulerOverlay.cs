/*
 * Draws a measuring line in a full-screen UI layer. While the ruler is visible, Update raycasts
 * the mouse into the physics scene: a left press on a hit sets both endpoints, and each held frame
 * on a hit moves the far end. A repaint is requested every frame. Draw projects the endpoints
 * through the orbit camera, or Camera.main as a fallback, strokes the line, and labels it with
 * LengthMm formatted by FormatMm. SetVisible mirrors its state into
 * PaintInputBlocker.measureRulerActive.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The Measure ruler: while shown, a left-button drag across the model lays a rule from the
/// press point to the release point (both on the surface) and labels its length, in real units
/// from the calibration, or one model unit as 1.0 m until calibrated.
/// </summary>
public class MeasureRulerOverlay : MonoBehaviour
{
    public MeasureState measureState;
    public PaintInputBlocker paintInputBlocker;
    public bool visible;

    /// <summary>
    /// Set by the first press on the model and never cleared in this class, so the last span stays
    /// measurable after release and while hidden.
    /// </summary>
    public bool hasSpan;
    public Vector3 pointA, pointB;

    UIDocument document;
    OrbitCamera orbitCamera;
    VisualElement layer;
    Label label;
    bool dragging;

    public void Initialize(UIDocument doc, OrbitCamera orbit)
    {
        document = doc;
        orbitCamera = orbit;
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        VisualElement host = root.Q("viewport-overlay") ?? root;
        // PickingMode.Ignore keeps the layer and label from taking UI pointer events.
        layer = new VisualElement { name = "measure-ruler", pickingMode = PickingMode.Ignore };
        layer.style.position = Position.Absolute;
        layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
        layer.generateVisualContent += Draw;
        label = new Label { pickingMode = PickingMode.Ignore };
        label.style.position = Position.Absolute;
        label.style.color = Color.white;
        label.style.backgroundColor = new Color(0f, 0f, 0f, 0.55f);
        layer.Add(label);
        host.Add(layer);
        // Applies the inspector's starting visibility to the new layer and to the input blocker.
        SetVisible(visible);
    }

    public void SetVisible(bool on)
    {
        visible = on;
        if (paintInputBlocker == null) paintInputBlocker = FindObjectOfType<PaintInputBlocker>(true);
        if (paintInputBlocker != null) paintInputBlocker.measureRulerActive = on;
        if (layer != null) layer.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // Hiding mid-drag ends the drag, so showing the ruler again does not keep moving pointB.
        if (!on) dragging = false;
    }

    /// <summary>The rule's length in model units (0 without a span).</summary>
    public float LengthUnits()
    {
        return hasSpan ? Vector3.Distance(pointA, pointB) : 0f;
    }

    /// <summary>The rule's length in millimetres: calibrated, or one unit as 1000 mm.</summary>
    public float LengthMm()
    {
        if (measureState == null) measureState = FindObjectOfType<MeasureState>(true);
        // Example: a 0.2-unit span reads 200 mm when uncalibrated, or 20 mm at 100 mm per unit.
        float mmPerUnit = measureState != null && measureState.Calibrated() ? measureState.mmPerUnit : 1000f;
        return LengthUnits() * mmPerUnit;
    }

    public static string FormatMm(float mm)
    {
        // Picks the unit by size: 1500 gives 1.5 m, 250 gives 25 cm, and 7.5 stays 7.5 mm.
        if (mm >= 1000f) return (mm / 1000f).ToString("0.###") + " m";
        if (mm >= 10f) return (mm / 10f).ToString("0.##") + " cm";
        return mm.ToString("0.##") + " mm";
    }

    Camera Cam()
    {
        Camera cam = orbitCamera != null ? orbitCamera.GetComponent<Camera>() : null;
        return cam != null ? cam : Camera.main;
    }

    void Update()
    {
        if (!visible) return;
        Mouse mouse = Mouse.current;
        Camera cam = Cam();
        if (mouse == null || cam == null) return;
        Vector2 pos = mouse.position.ReadValue();
        RaycastHit hit;
        bool onModel = Physics.Raycast(cam.ScreenPointToRay(pos), out hit);
        // A press off the model starts nothing. While dragging, frames with the cursor off the
        // model keep the last hit as pointB.
        if (mouse.leftButton.wasPressedThisFrame && onModel)
        {
            dragging = true;
            pointA = pointB = hit.point;
            hasSpan = true;
        }
        else if (dragging && mouse.leftButton.isPressed && onModel) pointB = hit.point;
        // Releasing ends the drag wherever the cursor is.
        if (dragging && !mouse.leftButton.isPressed) dragging = false;
        if (layer != null) layer.MarkDirtyRepaint();
    }

    void Draw(MeshGenerationContext ctx)
    {
        Camera cam = Cam();
        if (!hasSpan || cam == null || label == null) { if (label != null) label.text = ""; return; }
        Vector3 a = cam.WorldToScreenPoint(pointA), b = cam.WorldToScreenPoint(pointB);
        // A point behind the camera has z <= 0 and no usable screen position, so nothing is drawn.
        if (a.z <= 0f || b.z <= 0f) { label.text = ""; return; }
        float h = layer.layout.height;
        // Screen y runs up from the bottom while UI Toolkit y runs down, so y is flipped against
        // the layer's height.
        Vector2 pa = new Vector2(a.x, h - a.y), pb = new Vector2(b.x, h - b.y);
        Painter2D p = ctx.painter2D;
        p.strokeColor = new Color(1f, 0.85f, 0.2f, 1f);
        p.lineWidth = 2f;
        p.BeginPath();
        p.MoveTo(pa);
        p.LineTo(pb);
        p.Stroke();
        Vector2 mid = (pa + pb) * 0.5f;
        label.style.left = mid.x + 6f;
        label.style.top = mid.y - 18f;
        label.text = FormatMm(LengthMm());
    }
}
