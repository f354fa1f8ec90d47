using UnityEngine;

/// <summary>
/// Tracks the paint brush under the pointer while painting: the surface point and normal it
/// would paint, the slant stretch from the angle corrector, and (through the rotation solver)
/// the UV scale and turn at that point. Other tools read these instead of casting again.
/// </summary>
public class BrushCursor : MonoBehaviour
{
    public PaintEngine paintEngine;
    public Camera viewCamera;
    public BrushAngleCorrector angleCorrector;
    public BrushRotationSolver rotationSolver;

    public bool hasSurface;
    public Vector3 hitPoint;
    public Vector3 hitNormal;
    public float slantStretch = 1f;
    public Vector2 lastScreen;
    /// <summary>Set while a screenshot renders, so edit aids stay out of the picture.</summary>
    public bool captureHidden;

    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
    }

    void Update()
    {
        UpdateBrush(Input.mousePosition);
    }

    /// <summary>Casts the same paint ray the brush uses and refreshes the cursor state.</summary>
    public void UpdateBrush(Vector2 screen)
    {
        lastScreen = screen;
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        hasSurface = false;
        if (cam == null) return;
        Ray ray = cam.ScreenPointToRay(screen);
        RaycastHit hit;
        bool didHit = paintEngine != null
            ? paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask());
        if (!didHit || hit.collider == null) return;
        hasSurface = true;
        hitPoint = hit.point;
        hitNormal = hit.normal;
        slantStretch = angleCorrector != null ? angleCorrector.Correct(hit, cam) : 1f;
        if (rotationSolver != null) rotationSolver.SolveAndApplyForScreenPoint(screen);
    }
}
