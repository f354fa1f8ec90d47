// The stamp brush's mirror-axis toggle.

using UnityEngine;

/// <summary>
/// Clone Stamp: Lock Mirror Axis. Follows the toolbar's axis-lock button and pins the clone mirror axis
/// to the model: while the button is locked the symmetry overlay cuts its guide with the symmetry plane
/// on the model (its axis and plane coordinate), not the fixed screen line through the middle of the
/// view, so the far side need not be on screen; unlocked, the overlay goes back to the screen line.
/// </summary>
public class StampMirrorAxisToggle : MonoBehaviour
{
    public StampAxisLockButton lockButton;
    public SymmetryPlaneOverlay overlay;
    public SymmetrySettings symmetry;

    void Start()
    {
        if (lockButton == null) lockButton = FindObjectOfType<StampAxisLockButton>(true);
        if (overlay == null) overlay = FindObjectOfType<SymmetryPlaneOverlay>(true);
        if (symmetry == null) symmetry = FindObjectOfType<SymmetrySettings>(true);
        if (lockButton != null) lockButton.OnChanged += Apply;
    }

    void OnDestroy()
    {
        if (lockButton != null) lockButton.OnChanged -= Apply;
    }

    /// <summary>Hands the button's lock and the symmetry plane to the overlay.</summary>
    public void Apply()
    {
        if (overlay == null) return;
        bool locked = lockButton != null && lockButton.Locked;
        Vector3 normal = Vector3.zero;
        Vector3 point = Vector3.zero;
        if (symmetry != null)
        {
            // The same plane the overlay cuts when unlocked: a unit axis normal through the plane coordinate.
            normal[symmetry.AxisComponentIndex()] = 1f;
            point = normal * symmetry.PlaneCoordinate();
        }
        overlay.SetStampLock(locked, point, normal);
    }
}
