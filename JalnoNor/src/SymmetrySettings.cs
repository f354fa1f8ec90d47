using System;
using UnityEngine;

/// <summary>
/// Single-axis paint symmetry. Holds whether mirroring is on, which axis it
/// mirrors across and where the plane sits, and mirrors world points, rays
/// and directions through that plane.
/// Axis to world component:
///   X → x
///   Y → y
///   Z → z
/// </summary>
public class SymmetrySettings : MonoBehaviour
{
    /// <summary>
    /// Enum values do not follow component order; AxisIndex maps them, so never cast an Axis to a
    /// component index.
    /// </summary>
    public enum Axis
    {
        X = 0,
        Z = 1,
        Y = 2
    }

    public bool enabled;
    public Axis axis;

    /// <summary>
    /// World coordinate of the mirror plane along its normal, used for the
    /// X and Z axes. For the Y axis PlaneCoordinate uses the model's bounds
    /// center instead.
    /// </summary>
    public float planeWorldCoord;

    public bool paintsHidden;

    /// <summary>
    /// Back-ref to the model importer; Model() reads its current model.
    /// </summary>
    public ModelImporter modelImporter;

    public event Action OnChanged;

    public void SetEnabledAxis(bool on, Axis ax)
    {
        enabled = on;
        axis = ax;
        // The handler is copied into a local first so an unsubscribe between the check and the
        // call cannot leave it null.
        var ev = OnChanged;
        if (ev != null) ev();
    }

    public void Initialize(ModelImporter importer)
    {
        modelImporter = importer;
    }

    public GameObject Model()
    {
        if (modelImporter == null) return null;
        return modelImporter.currentModel;
    }

    public bool CanMirror()
    {
        return enabled && Model() != null;
    }

    private int AxisIndex()
    {
        if (axis == Axis.Z) return 2;
        if (axis == Axis.Y) return 1;
        return 0;
    }

    /// <summary>
    /// Component index (0=x, 1=y, 2=z) of the symmetry normal for the current
    /// axis. Used by stamp-mode overlay to pin the plane center.
    /// </summary>
    public int AxisComponentIndex()
    {
        return AxisIndex();
    }

    /// <summary>
    /// World coordinate of the mirror plane along its normal axis: the
    /// model's bounds center y for the Y axis, planeWorldCoord otherwise.
    /// </summary>
    public float PlaneCoordinate()
    {
        // The Y plane tracks the model's vertical center instead of the stored coordinate, so it
        // moves with the model.
        if (axis == Axis.Y) return ModelCenterY();
        return planeWorldCoord;
    }

    private int cachedYFrame = -1;

    /// <summary>Model bounds center Y for the Y plane, falling back to
    /// planeWorldCoord when there are no bounds. Memoized per frame so
    /// repeated calls don't iterate every renderer's bounds.</summary>
    private float ModelCenterY()
    {
        // Cached by frame number, so bounds changes within the same frame are not seen until the
        // next frame.
        if (Time.frameCount == cachedYFrame) return cachedYCenter;
        cachedYFrame = Time.frameCount;
        GameObject root = Model();
        Bounds b;
        cachedYCenter = root != null && TryModelBounds(root, out b) ? b.center.y : planeWorldCoord;
        return cachedYCenter;
    }

    private float cachedYCenter;

    private bool TryModelBounds(GameObject root, out Bounds bounds)
    {
        bounds = new Bounds();
        if (root == null) return false;
        bool hasBounds = false;
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null) continue;
            if (!hasBounds)
            {
                bounds = renderers[i].bounds;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
        }
        return hasBounds;
    }

    public Vector3 MirrorPoint(Vector3 worldPoint)
    {
        var axIdx = AxisIndex();
        // A reflection through the plane c sends v to 2c - v: with plane 1 a point at 3 lands at
        // -1.
        worldPoint[axIdx] = 2f * PlaneCoordinate() - worldPoint[axIdx];
        return worldPoint;
    }

    /// <summary>
    /// Mirror of a world ray: mirror the origin through the plane and flip
    /// the direction component along the mirror axis, so it points into the
    /// mirrored half. Returns false when there is no model or the mirrored
    /// direction is degenerate.
    /// </summary>
    public bool TryMirrorRay(Ray ray, out Ray mirrored)
    {
        mirrored = ray;
        if (Model() == null) return false;
        var axIdx = AxisIndex();
        float plane = PlaneCoordinate();
        Vector3 origin = ray.origin;
        origin[axIdx] = 2f * plane - origin[axIdx];
        Vector3 dir = ray.direction;
        dir[axIdx] = -dir[axIdx];
        // Flipping one component keeps a unit direction unit; this check only rejects a zero input
        // direction.
        if (dir.sqrMagnitude < 1e-12f) return false;
        mirrored = new Ray(origin, dir.normalized);
        return true;
    }

    public Vector3 MirrorDirection(Vector3 worldDir)
    {
        var axIdx = AxisIndex();
        worldDir[axIdx] = -worldDir[axIdx];
        return worldDir;
    }

    public Matrix4x4 ReflectionMatrix()
    {
        var axIdx = AxisIndex();
        Matrix4x4 m = Matrix4x4.identity;
        m[axIdx, axIdx] = -1f;
        // Encodes the same v to 2c - v reflection as MirrorPoint, as a flip on the diagonal plus a
        // translation of 2c.
        m[axIdx, 3] = 2f * PlaneCoordinate();
        return m;
    }
}
