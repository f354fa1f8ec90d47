/*
 * Records a transform's local position, rotation and scale once, then reports whether it has
 * drifted from that record and can put it back. Until CaptureIfNeeded runs, IsMoved returns false
 * and Restore does nothing.
 */
using UnityEngine;

public class PartTransformBaseline : MonoBehaviour
{
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;
    public bool captured;

    public void CaptureIfNeeded()
    {
        // Later calls keep the first record, so the baseline stays the original placement.
        if (captured)
            return;

        localPosition = transform.localPosition;
        localRotation = transform.localRotation;
        localScale    = transform.localScale;
        captured      = true;
    }

    public bool IsMoved()
    {
        if (!captured)
            return false;

        // A squared threshold of 1e-10 means offsets beyond 1e-5 units count as moved; rotation
        // counts beyond 0.001 degrees.
        return (transform.localPosition - localPosition).sqrMagnitude > 1e-10f ||
               Quaternion.Angle(transform.localRotation, localRotation) > 1e-3f ||
               (transform.localScale - localScale).sqrMagnitude > 1e-10f;
    }

    public void Restore()
    {
        if (!captured)
            return;

        transform.localPosition = localPosition;
        transform.localRotation = localRotation;
        transform.localScale    = localScale;
    }
}
