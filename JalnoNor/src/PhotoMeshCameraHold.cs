/*
 * Snapshots the orbit camera's view and reapplies it, once at Hold and again in each of the next
 * holdFrames LateUpdates, so the view stays put while something else might move it. Capture must
 * succeed before Hold does anything, and Cancel drops the snapshot.
 */
using UnityEngine;

public class PhotoMeshCameraHold : MonoBehaviour
{
    public OrbitCamera orbitCamera;
    public int holdFrames = 4;

    bool hasSnapshot;
    Vector3 offset;
    float distance;
    float yaw;
    float pitch;
    bool ortho;
    float orthoSize;
    int framesLeft;

    public bool Capture()
    {
        hasSnapshot = false;
        if (orbitCamera == null)
        {
            return false;
        }

        if (!orbitCamera.GetViewState(out offset, out distance, out yaw, out pitch))
        {
            return false;
        }

        Camera cam = orbitCamera.GetComponent<Camera>();
        ortho = cam != null && cam.orthographic;
        orthoSize = orbitCamera.GetOrthoSize();
        hasSnapshot = true;
        return true;
    }

    public void Hold()
    {
        if (!hasSnapshot)
        {
            return;
        }

        // At least one frame, even when holdFrames is zero or negative.
        framesLeft = Mathf.Max(1, holdFrames);
        Restore();
    }

    public void Cancel()
    {
        hasSnapshot = false;
        framesLeft = 0;
    }

    void LateUpdate()
    {
        if (framesLeft <= 0)
        {
            return;
        }

        framesLeft--;
        Restore();
        if (framesLeft <= 0)
        {
            // Clearing the snapshot makes a later Hold without a fresh Capture do nothing.
            hasSnapshot = false;
        }
    }

    void Restore()
    {
        if (orbitCamera == null)
        {
            return;
        }

        orbitCamera.AnimateToView(offset, distance, yaw, pitch, 0f);
        // Ortho size is restored only when the camera was orthographic at capture and the stored
        // size is positive.
        if (ortho && orthoSize > 0f)
        {
            orbitCamera.SetOrthoSize(orthoSize);
        }
    }
}
