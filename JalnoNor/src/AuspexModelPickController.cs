using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Auspex's model side: while active, two clicks on the model mark the same two points that were
/// marked on the photo. Each point is kept in the model root's own space (what exports are written
/// in) and in world space (for the line drawn between them).
/// </summary>
public class AuspexModelPickController : MonoBehaviour
{
    public AuspexMeasurement measurement;
    public PaintInputBlocker inputBlocker;
    public Camera viewCamera;
    public OrbitCamera orbitCamera;
    public bool active;

    private UIDocument uiDocument;

    public void Initialize(UIDocument doc, OrbitCamera orbit)
    {
        uiDocument = doc;
        orbitCamera = orbit;
        if (viewCamera == null && orbit != null) viewCamera = orbit.GetComponent<Camera>();
    }

    public void SetActive(bool on)
    {
        active = on;
        if (inputBlocker != null) inputBlocker.auspexPickActive = on;
    }

    /// <summary>The next point: the first when none or both are set, else the second.</summary>
    public int NextIndex()
    {
        return measurement != null && measurement.hasModelA && !measurement.hasModelB ? 1 : 0;
    }

    /// <summary>Marks the model point under a screen position; false off the model.</summary>
    public bool PickAt(Vector2 screen)
    {
        if (measurement == null) return false;
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        GameObject root = measurement.CurrentRoot();
        if (cam == null || root == null) return false;
        RaycastHit hit;
        if (!Physics.Raycast(cam.ScreenPointToRay(screen), out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask())) return false;
        if (hit.collider == null || !hit.collider.transform.IsChildOf(root.transform)) return false;
        measurement.SetModelPoint(NextIndex(), root.transform.InverseTransformPoint(hit.point), hit.point);
        return true;
    }

    void Update()
    {
        if (!active || !Input.GetMouseButtonDown(0)) return;
        if (orbitCamera != null && (orbitCamera.isRotating || orbitCamera.IsInMagicArea(Input.mousePosition))) return;
        if (OverUI(Input.mousePosition)) return;
        PickAt(Input.mousePosition);
    }

    bool OverUI(Vector2 screen)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null || uiDocument.rootVisualElement.panel == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        VisualElement picked = panel.Pick(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y)));
        return picked != null && picked != uiDocument.rootVisualElement;
    }
}
