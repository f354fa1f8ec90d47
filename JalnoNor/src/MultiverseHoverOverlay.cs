using UnityEngine;
using UnityEngine.InputSystem;
using XDPaint;

/// <summary>
/// A ring laid on the model surface under the cursor while the Multiverse Brush is active, so
/// it is clear before clicking whether a dab would land there: drawn in the paint colour when
/// the brush can paint that spot and in amber when it would stand down (no source, the source
/// is the active layer, the submesh is locked, ...). Hidden for captures.
/// </summary>
public class MultiverseHoverOverlay : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public MultiverseBrushController brush;
    public Camera viewCamera;

    public Color readyColor = new Color(0.35f, 1f, 0.55f, 0.9f);
    public Color refuseColor = new Color(1f, 0.78f, 0.35f, 0.9f);
    public float width = 0.004f;
    public int segments = 48;
    /// <summary>How far off the surface the ring floats, as a fraction of its radius.</summary>
    public float lift = 0.02f;

    /// <summary>What the last frame decided, for tests and the HUD.</summary>
    public bool lastVisible;
    public bool lastCanPaint;

    bool captureHidden;
    GameObject ringObject;
    LineRenderer line;

    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        if (hidden) Hide();
    }

    void LateUpdate()
    {
        lastVisible = false;
        if (captureHidden || brush == null || !brush.multiverseActive || paintEngine == null) { Hide(); return; }
        if (brush.paintInputBlocker != null && brush.paintInputBlocker.ToolsDormant) { Hide(); return; }
        Mouse mouse = Mouse.current;
        if (mouse == null) { Hide(); return; }
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (cam == null) { Hide(); return; }

        Ray ray = cam.ScreenPointToRay(mouse.position.ReadValue());
        RaycastHit hit;
        if (!paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            || hit.collider == null)
        {
            Hide();
            return;
        }

        PaintManager pm = null;
        Mesh mesh = PaintGate.HitMesh(hit);
        if (mesh != null && hit.triangleIndex >= 0)
            pm = PaintGate.Resolve(paintEngine, hit.collider.gameObject, PaintGate.SubmeshOf(mesh, hit.triangleIndex));
        if (brush.layerManager == null) brush.layerManager = layerManager;
        lastCanPaint = brush.CanPaintHere(pm);

        float radius = brush.brushSettings != null ? brush.brushSettings.radius : 0.25f;
        Draw(hit.point, hit.normal, radius, lastCanPaint ? readyColor : refuseColor);
        lastVisible = true;
    }

    void Draw(Vector3 centre, Vector3 normal, float radius, Color color)
    {
        Ensure();
        ringObject.SetActive(true);
        Vector3 n = normal.sqrMagnitude > 1e-8f ? normal.normalized : Vector3.up;
        Vector3 u = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        Vector3 v = Vector3.Cross(n, u);
        Vector3 c = centre + n * radius * lift;
        int count = Mathf.Max(8, segments);
        line.positionCount = count;
        for (int i = 0; i < count; i++)
        {
            float a = i * Mathf.PI * 2f / count;
            line.SetPosition(i, c + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * radius);
        }
        line.startColor = color;
        line.endColor = color;
        line.startWidth = width;
        line.endWidth = width;
    }

    void Ensure()
    {
        if (ringObject != null) return;
        ringObject = new GameObject("Multiverse Hover Ring");
        line = ringObject.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.loop = true;
        line.material = new Material(Shader.Find("Sprites/Default"));
    }

    void Hide()
    {
        if (ringObject != null) ringObject.SetActive(false);
    }

    void OnDestroy()
    {
        if (ringObject != null) Destroy(ringObject);
    }
}
