using UnityEngine;
/// <summary>
/// Decides whether a solid path point (placed or live) can be seen by the editor camera:
/// in front of it, facing it when the normal is known, and not hidden behind other geometry.
/// </summary>
public class PathPointVisibility : MonoBehaviour
{
    public SubmeshVisibilityController submeshVisibility;
    public bool checkEnabled = true;
    public float facingMin = -0.05f;
    public float absoluteTolerance = 0.0005f;
    public float relativeTolerance = 0.01f;
    public long checks;
    public long hiddenByFacing;
    public long hiddenByOcclusion;
    public long hiddenBehindCamera;

    public static PathPointVisibility Find(SubmeshVisibilityController sv)
    {
        var inst = FindObjectOfType<PathPointVisibility>(true);
        if (inst == null)
        {
            var go = new GameObject("PathPointVisibility");
            inst = go.AddComponent<PathPointVisibility>();
        }
        if (inst.submeshVisibility == null)
            inst.submeshVisibility = sv != null ? sv : FindObjectOfType<SubmeshVisibilityController>(true);
        return inst;
    }

    /// <summary>Whether a solid path point may be used: it must be in front of the camera, facing it when the normal is known, and unoccluded.</summary>
    public bool IsVisible(Camera cam, Vector3 world, Vector3 worldNormal, bool useFacing)
    {
        if (!checkEnabled || cam == null) return true;
        checks++;
        Vector3 sp = cam.WorldToScreenPoint(world);
        // A z at or below zero means the point is behind the camera.
        if (sp.z <= 0f) { hiddenBehindCamera++; return false; }
        if (useFacing && worldNormal.sqrMagnitude > 1e-10f)
        {
            // An orthographic camera views along one fixed direction, while a perspective camera
            // views from its position toward the point.
            Vector3 view = cam.orthographic
                ? -cam.transform.forward
                : cam.transform.position - world;
            // facingMin is slightly negative so that edge-on surfaces still count as facing.
            if (view.sqrMagnitude > 1e-10f && Vector3.Dot(worldNormal.normalized, view.normalized) < facingMin)
            { hiddenByFacing++; return false; }
        }
        Ray ray = cam.ScreenPointToRay(new Vector2(sp.x, sp.y));
        float along = Vector3.Dot(world - ray.origin, ray.direction);
        // Stops the occlusion ray short of the point by a fixed margin plus a share of the
        // distance, so the point's own surface does not hide it. For example, at 10 units the
        // margin is 0.0005 + 0.1.
        float maxDist = along - (absoluteTolerance + Mathf.Abs(along) * relativeTolerance);
        // A point too close to the camera to leave any ray length counts as visible.
        if (maxDist <= 0f) return true;
        int mask = OrientationGizmo.PaintRaycastMask();
        if (submeshVisibility != null
                ? submeshVisibility.RaycastVisible(ray, maxDist, mask, out RaycastHit hit)
                : Physics.Raycast(ray, out hit, maxDist, mask, QueryTriggerInteraction.Ignore))
        { hiddenByOcclusion++; return false; }
        return true;
    }

    /// <summary>Solid dot given in `root`'s local space; floating dots skip the facing test.</summary>
    public bool IsDotVisible(Camera cam, Transform root, Vector3 localPoint, Vector3 localNormal, bool floating)
    {
        if (root == null) return true;
        Vector3 w = NotesProjection.ModelLocalToWorld(root, localPoint);
        // A zero normal makes IsVisible skip the facing test.
        Vector3 n = floating ? Vector3.zero : root.TransformDirection(localNormal);
        return IsVisible(cam, w, n, !floating);
    }
}
