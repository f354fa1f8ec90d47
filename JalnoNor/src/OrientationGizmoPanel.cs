// The project's UI for the orientation gizmo: shows the gizmo camera's image and turns clicks and drags on it into camera moves.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Binds the "gizmo-display" element to <see cref="OrientationGizmo"/>. A press that moves less
/// than <see cref="clickThresholdPixels"/> is a click: the cube face under it becomes the view
/// direction. A longer move orbits the camera.
/// </summary>
public class OrientationGizmoPanel : MonoBehaviour
{
    /// <summary>
    /// Initialize fills in any of these references still left empty.
    /// </summary>
    public OrientationGizmo gizmo;
    public OrbitCamera orbitCamera;
    public GizmoRollArrows rollArrows;
    /// <summary>
    /// Distance in display-local units from the press point; once it is passed, the press stays a
    /// drag until release, even if the pointer comes back.
    /// </summary>
    public float clickThresholdPixels = 4f;
    /// <summary>
    /// With 0.5, a 10-unit move to the right adds 5 degrees of yaw.
    /// </summary>
    public float dragDegreesPerPixel = 0.5f;
    public float snapSeconds = 0.25f;

    private VisualElement display;
    /// <summary>
    /// State shared by OnDown, OnMove and OnUp for one left-button press.
    /// </summary>
    private bool pressed;
    private bool dragging;
    private Vector2 pressPos;
    private Vector2 lastPos;

    public void Initialize(UIDocument uiDoc)
    {
        if (uiDoc == null) return;
        if (gizmo == null) gizmo = GetComponent<OrientationGizmo>();
        if (orbitCamera == null) orbitCamera = FindObjectOfType<OrbitCamera>();
        if (rollArrows == null) rollArrows = GetComponent<GizmoRollArrows>();
        display = uiDoc.rootVisualElement.Q<VisualElement>("gizmo-display");
        if (display == null)
        {
            Debug.LogWarning("[OrientationGizmoPanel] 'gizmo-display' not found.");
            return;
        }
        // The image is bound only if the gizmo's render texture already exists, so
        // OrientationGizmo.Setup has to run before this.
        if (gizmo != null && gizmo.targetTexture != null)
            display.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(gizmo.targetTexture));
        display.RegisterCallback<PointerDownEvent>(OnDown);
        display.RegisterCallback<PointerMoveEvent>(OnMove);
        display.RegisterCallback<PointerUpEvent>(OnUp);
    }

    private void OnDown(PointerDownEvent evt)
    {
        if (evt.button != 0) return;
        pressed = true;
        dragging = false;
        pressPos = evt.localPosition;
        lastPos = pressPos;
        // Capturing the pointer keeps move and up events coming here after the pointer leaves the
        // display, so a press always reaches OnUp.
        display.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnMove(PointerMoveEvent evt)
    {
        if (!pressed) return;
        Vector2 pos = evt.localPosition;
        if (!dragging && (pos - pressPos).magnitude > clickThresholdPixels) dragging = true;
        if (dragging && orbitCamera != null)
        {
            // Delta since the previous move, added to the camera's current yaw and pitch, so the
            // orbit builds up step by step.
            Vector2 d = pos - lastPos;
            float yaw, pitch;
            CurrentYawPitch(out yaw, out pitch);
            orbitCamera.SetYawPitch(yaw + d.x * dragDegreesPerPixel, pitch + d.y * dragDegreesPerPixel);
        }
        lastPos = pos;
        evt.StopPropagation();
    }

    private void OnUp(PointerUpEvent evt)
    {
        if (!pressed) return;
        pressed = false;
        if (display.HasPointerCapture(evt.pointerId)) display.ReleasePointer(evt.pointerId);
        // Only a press that never turned into a drag snaps to a face.
        if (!dragging) SnapToFaceAt(evt.localPosition);
        dragging = false;
        evt.StopPropagation();
    }

    /// <summary>Turns the camera to look straight at the cube face under a local point of the display.</summary>
    public bool SnapToFaceAt(Vector2 localPos)
    {
        if (gizmo == null || orbitCamera == null || display == null) return false;
        Rect r = display.layout;
        if (r.width <= 0f || r.height <= 0f) return false;
        // UI local y grows downward while TryPickFace wants a bottom-left origin; on a
        // 128-unit-square display, local (0, 0) becomes uv (0, 1).
        Vector2 uv = new Vector2(localPos.x / r.width, 1f - localPos.y / r.height);
        Vector3 n;
        if (!gizmo.TryPickFace(uv, out n)) return false;
        // The camera looks against the face normal: for the +X face f is (-1,0,0), giving yaw -90
        // and pitch 0.
        Vector3 f = -n;
        float yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        float pitch = -Mathf.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg;
        // Looking straight up or down leaves x and z near zero, so atan2 gives no useful yaw and
        // the current yaw is kept.
        if (Mathf.Abs(f.y) > 0.99f)
        {
            float cy, cp;
            CurrentYawPitch(out cy, out cp);
            yaw = cy;
        }
        orbitCamera.AnimateToYawPitch(yaw, pitch, snapSeconds);
        return true;
    }

    private void CurrentYawPitch(out float yaw, out float pitch)
    {
        Vector3 f = orbitCamera.transform.forward;
        // Pitch is the negated asin, so a camera looking down (f.y below zero) has a positive
        // pitch.
        yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        pitch = -Mathf.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg;
    }
}
