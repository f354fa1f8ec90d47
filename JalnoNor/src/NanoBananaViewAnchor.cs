// The orbit view a Nano Banana photo was taken from, so the camera can be put back there before the result is painted.

using UnityEngine;

/// <summary>
/// Captures the orbit camera's pivot offset, distance, yaw, pitch, roll and the camera's field of view,
/// projection and final pose. TryRestore puts them back and checks the camera really landed where the
/// photo was taken; a patch projected from anywhere else would land in the wrong place.
/// </summary>
public class NanoBananaViewAnchor
{
    public bool captured;
    public Vector3 offset;
    public float distance;
    public float yaw;
    public float pitch;
    public float roll;
    public bool trackball;
    public Quaternion trackballRotation = Quaternion.identity;
    public float fieldOfView;
    public bool orthographic;
    public float orthographicSize;
    public Vector3 cameraPosition;
    public Quaternion cameraRotation = Quaternion.identity;

    public const float PositionTolerance = 0.001f;
    public const float AngleTolerance = 0.05f;

    public void CaptureFrom(OrbitCamera orbit, Camera cam)
    {
        captured = false;
        if (orbit == null || cam == null) return;
        if (!orbit.GetViewState(out offset, out distance, out yaw, out pitch)) return;
        roll = orbit.roll;
        trackball = orbit.trackballMode;
        trackballRotation = orbit.trackballRotation;
        fieldOfView = cam.fieldOfView;
        orthographic = cam.orthographic;
        orthographicSize = cam.orthographicSize;
        cameraPosition = cam.transform.position;
        cameraRotation = cam.transform.rotation;
        captured = true;
    }

    public bool TryRestore(OrbitCamera orbit, Camera cam, out string refusal)
    {
        refusal = "";
        if (!captured)
        {
            refusal = "The view of this photo was not recorded, so it cannot be painted back.";
            return false;
        }
        if (orbit == null || cam == null)
        {
            refusal = "There is no camera to put back at the photographed view.";
            return false;
        }
        if (!orbit.GetViewState(out _, out _, out _, out _))
        {
            refusal = "The model the photo was taken of is no longer loaded.";
            return false;
        }
        if (orbit.trackballMode != trackball) orbit.SetTrackballMode(trackball);
        cam.orthographic = orthographic;
        cam.orthographicSize = orthographicSize;
        cam.fieldOfView = fieldOfView;
        orbit.SetViewState(offset, distance, yaw, pitch);
        float twist = roll;
        if (trackball)
        {
            Quaternion rel = Quaternion.Inverse(Quaternion.Euler(pitch, yaw, 0f)) * trackballRotation;
            twist = 2f * Mathf.Atan2(rel.z, rel.w) * Mathf.Rad2Deg;
        }
        orbit.SetRollAbsolute(twist);
        if ((cam.transform.position - cameraPosition).magnitude > PositionTolerance * Mathf.Max(1f, distance)
            || Quaternion.Angle(cam.transform.rotation, cameraRotation) > AngleTolerance)
        {
            refusal = "The camera could not be put back exactly where the photo was taken (the model may have moved).";
            return false;
        }
        return true;
    }
}
