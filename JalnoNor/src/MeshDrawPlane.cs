using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Where a draw gets its level. Default is the camera's facing. Locking
/// three points instead takes the plane they make, for drawing over a
/// surface that does not face the camera. Ending a use releases a plane
/// that is not locked.
/// </summary>
public class MeshDrawPlane : MonoBehaviour
{
    /// <summary>True while three points are locked.</summary>
    public bool fixedPlane;
    /// <summary>
    /// Whether there is a level to draw on at all; <see cref="Raycast"/>
    /// misses while this is false.
    /// </summary>
    public bool hasPlane;
    public Vector3 origin;
    /// <summary>
    /// Lifts the level off its origin along its own normal.
    /// </summary>
    public float offset;
    public Vector3 Origin { get { return origin + normal * offset; } }

    /// <summary>
    /// Locks the level through three points, normal pointing toward
    /// <paramref name="viewer"/>. When the three give no normal, the
    /// fallback normal is used; when that is zero too, returns false and
    /// nothing changes.
    /// </summary>
    public bool SetThreePoints(Vector3 a, Vector3 b, Vector3 c,
        Vector3 viewer, Vector3 fallbackNormal, string from)
    {
        // Changes nothing until a normal is settled, so a refusal leaves the current plane in
        // place.
        Vector3 n;
        if (!PlaneFromPoints.TryNormal(a, b, c, out n))
        {
            // The three points give no plane: fall back to the given
            // normal, or refuse when there is none.
            if (fallbackNormal.sqrMagnitude < 1e-12f) return false;
            n = fallbackNormal.normalized;
        }
        Vector3 o = PlaneFromPoints.Centroid(a, b, c);
        n = PlaneFromPoints.FacingToward(n, o, viewer);
        points.Clear(); points.Add(a); points.Add(b); points.Add(c);
        // b - a becomes the plane's u axis, so the in-plane axes follow the first two picked
        // points.
        SetPlane(o, n, b - a);
        fixedPlane = true; hasPlane = true; offset = 0f; source = from;
        return true;
    }

    /// <summary>
    /// Levels by the camera's facing through <paramref name="p"/>.
    /// </summary>
    public void SetFacing(Vector3 p, Camera cam)
    {
        Vector3 n = cam != null ? -cam.transform.forward : Vector3.back;
        Vector3 x = cam != null ? cam.transform.right : Vector3.right;
        points.Clear();
        SetPlane(p, n, x);
        fixedPlane = false; hasPlane = true; offset = 0f; source = "Facing";
    }

    /// <summary>
    /// The surface point under the cursor that the next facing plane is
    /// placed through.
    /// </summary>
    public bool hasDepth;
    public Vector3 depthPoint;

    public void SetDepth(Vector3 p)
    {
        hasDepth = true; depthPoint = p;
        // A new depth lets go of an unlocked plane, so the next FaceAtDepth builds a fresh one
        // through this depth point.
        if (!fixedPlane) hasPlane = false;
    }

    /// <summary>
    /// Drops the depth; an unlocked plane goes with it.
    /// </summary>
    public void ClearDepth()
    {
        hasDepth = false;
        if (!fixedPlane) hasPlane = false;
    }

    /// <summary>
    /// Re-levels the camera's facing plane at the depth under the cursor.
    /// Does nothing when there is no depth or the level is locked.
    /// Returns whether the plane moved.
    /// </summary>
    public bool FaceAtDepth(Camera cam)
    {
        if (fixedPlane || !hasDepth) return false;
        SetFacing(depthPoint, cam);
        source = "Facing (depth)";
        return true;
    }

    /// <summary>
    /// Back to facing the camera, with no plane and no depth held.
    /// </summary>
    public void ClearPlane()
    {
        hasDepth = false;
        points.Clear();
        fixedPlane = false; hasPlane = false; offset = 0f; source = "Facing";
    }

    /// <summary>A use ended: an unlocked level is not carried into the next one.</summary>
    public void EndUse()
    {
        if (!fixedPlane) hasPlane = false;
    }

    public Vector3 normal = Vector3.forward, u = Vector3.right, v = Vector3.up;
    /// <summary>Where the level came from, for the panel.</summary>
    public string source = "Facing";
    /// <summary>The points a locked level was taken from, for the panel to list.</summary>
    public List<Vector3> points = new List<Vector3>();

    public void SetPlane(Vector3 o, Vector3 n, Vector3 uHint)
    {
        origin = o;
        // A zero normal falls back to forward, so u, v and normal always stay a unit frame.
        normal = n.sqrMagnitude > 1e-20f ? n.normalized : Vector3.forward;
        Vector3 t = uHint - normal * Vector3.Dot(uHint, normal);
        if (t.sqrMagnitude < 1e-12f) t = TubeSweep.AnyPerpendicular(normal);
        u = t.normalized;
        v = Vector3.Cross(normal, u).normalized;
    }

    public bool Raycast(Ray ray, out Vector3 p)
    {
        p = Vector3.zero;
        if (!hasPlane) return false;
        float den = Vector3.Dot(ray.direction, normal);
        // Rays nearly parallel to the plane miss rather than land at a huge distance.
        if (Mathf.Abs(den) < 1e-6f) return false;
        float t = Vector3.Dot(Origin - ray.origin, normal) / den;
        // Hits behind the ray's origin or exactly at it count as misses.
        if (t <= 0f) return false;
        p = ray.origin + ray.direction * t;
        return true;
    }

    /// <summary>World point to plane coords (x, y, height).</summary>
    public Vector3 ToPlane(Vector3 w)
    {
        Vector3 r = w - Origin;
        return new Vector3(Vector3.Dot(r, u), Vector3.Dot(r, v), Vector3.Dot(r, normal));
    }

    public Vector3 FromPlane(float x, float y, float h)
    {
        return Origin + u * x + v * y + normal * h;
    }

    public float Facing(Camera cam)
    {
        // With no camera or no plane this reports full facing, so callers see no grazing angle to
        // warn about.
        if (cam == null || !hasPlane) return 1f;
        return Mathf.Abs(Vector3.Dot(cam.transform.forward, normal));
    }
}
