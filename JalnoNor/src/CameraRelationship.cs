using UnityEngine;

/// <summary>
/// One saved "camera plus reference" relationship.
///
/// The snapshot holds the orbit camera's view state (offset from the target, distance, yaw,
/// pitch, screen roll, projection and ortho size) and the reference image window's position,
/// size, rotation, zoom and pan. It is written to and read from the project's reference info.
///
/// Restore puts the reference back and animates the camera back to the saved view.
/// </summary>
public class CameraRelationship : MonoBehaviour
{
    public float restoreDuration = 0.35f;

    public bool hasSaved;
    public Vector3 camOffset;
    public float camDistance;
    public float camYaw, camPitch, camRoll;
    public bool camOrthographic;
    public float camOrthoSize;
    public float refPosX, refPosY, refWidth, refHeight, refRotationDeg, refZoom, refPanX, refPanY;

    public void WriteProjectState(ProjectData.ReferenceInfo info)
    {
        info.relationshipSaved = hasSaved;
        info.relationshipOffset = camOffset;
        info.relationshipDistance = camDistance;
        info.relationshipYaw = camYaw; info.relationshipPitch = camPitch; info.relationshipRoll = camRoll;
        info.relationshipOrthographic = camOrthographic;
        info.relationshipOrthoSize = camOrthoSize;
        info.relationshipX = refPosX; info.relationshipY = refPosY;
        info.relationshipWidth = refWidth; info.relationshipHeight = refHeight;
        info.relationshipRotation = refRotationDeg; info.relationshipZoom = refZoom;
        info.relationshipPanX = refPanX; info.relationshipPanY = refPanY;
    }

    public void ReadProjectState(ProjectData.ReferenceInfo info)
    {
        hasSaved = info.relationshipSaved;
        camOffset = info.relationshipOffset;
        camDistance = info.relationshipDistance;
        camYaw = info.relationshipYaw; camPitch = info.relationshipPitch; camRoll = info.relationshipRoll;
        camOrthographic = info.relationshipOrthographic;
        camOrthoSize = info.relationshipOrthoSize;
        refPosX = info.relationshipX; refPosY = info.relationshipY;
        refWidth = info.relationshipWidth; refHeight = info.relationshipHeight;
        refRotationDeg = info.relationshipRotation; refZoom = info.relationshipZoom;
        refPanX = info.relationshipPanX; refPanY = info.relationshipPanY;
    }

    /// <summary>Capture the two halves of the relationship. Returns false if either half is
    /// missing, in which case nothing was saved.</summary>
    public bool SaveFrom(ReferenceImageWindow win, OrbitCamera cam)
    {
        if (win == null || cam == null) return false;
        Vector3 offset;
        float d, yaw, pitch;
        // Returns before any field is changed, so a failed save leaves the previous snapshot
        // intact.
        if (!cam.GetViewState(out offset, out d, out yaw, out pitch)) return false;
        camOffset = offset; camDistance = d; camYaw = yaw; camPitch = pitch;
        // Roll, projection and ortho size are read separately from the view state.
        camRoll = cam.GetScreenRoll();
        camOrthographic = cam.orthographic;
        camOrthoSize = cam.GetOrthoSize();

        refPosX = win.posX; refPosY = win.posY;
        refWidth = win.width; refHeight = win.height;
        refRotationDeg = win.rotationDeg;
        refZoom = win.zoom; refPanX = win.panX; refPanY = win.panY;

        // Only a complete capture marks the snapshot as saved; Restore refuses to act until then.
        hasSaved = true;
        return true;
    }

    /// <summary>Return camera and reference to the saved relationship. Returns false if there
    /// is nothing saved yet.</summary>
    public bool RestoreTo(ReferenceImageWindow win, OrbitCamera cam)
    {
        if (!hasSaved || win == null || cam == null) return false;
        // The reference window is restored first and instantly; only the camera is animated.
        win.ApplyRelationshipState(
            refPosX, refPosY, refWidth, refHeight, refRotationDeg, refZoom, refPanX, refPanY);
        // The projection is switched before the view is applied so the ortho size below lands on
        // an orthographic camera.
        cam.SetProjection(camOrthographic);
        if (camOrthographic)
        {
            // Orthographic restores jump with zero duration so the view and the ortho size set
            // next take effect together.
            cam.AnimateToView(camOffset, camDistance, camYaw, camPitch, camRoll, 0f);
            cam.SetOrthoSize(camOrthoSize);
        }
        else
        {
            // Perspective restores animate over restoreDuration seconds, 0.35 by default.
            cam.AnimateToView(camOffset, camDistance, camYaw, camPitch, camRoll, restoreDuration);
        }
        return true;
    }
}
