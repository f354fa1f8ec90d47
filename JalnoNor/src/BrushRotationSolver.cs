using UnityEngine;

/// <summary>
/// Measures the painted surface under a screen point: how many world units one UV unit spans
/// there, the size of the paint texture, and the angle by which the UV layout is turned against
/// the screen's up direction. Brushes read these to keep their stamp the same size and upright
/// on screen however the UV islands are scaled or rotated.
/// </summary>
public class BrushRotationSolver : MonoBehaviour
{
    public PaintEngine paintEngine;
    public Camera viewCamera;

    public bool hasValidData;
    public float worldUnitsPerUV;
    public int paintTexWidth;
    public int paintTexHeight;
    /// <summary>Degrees from UV +V to the screen's up direction as it lies on the texture.</summary>
    public float solvedAngleDegrees;
    public Vector2 lastScreenPoint;

    private Mesh cachedMesh;
    private Vector3[] cachedVertices;
    private Vector2[] cachedUVs;
    private int[] cachedTriangles;

    public void ClearCache()
    {
        cachedMesh = null;
        cachedVertices = null;
        cachedUVs = null;
        cachedTriangles = null;
        hasValidData = false;
    }

    /// <summary>Solves at the surface under screenPoint; returns false (and keeps no data) off the model.</summary>
    public bool SolveAndApplyForScreenPoint(Vector2 screenPoint)
    {
        hasValidData = false;
        lastScreenPoint = screenPoint;
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (cam == null) return false;
        Ray ray = cam.ScreenPointToRay(screenPoint);
        RaycastHit hit;
        bool didHit = paintEngine != null
            ? paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask());
        if (!didHit) return false;
        MeshCollider mc = hit.collider as MeshCollider;
        if (mc == null || mc.sharedMesh == null || hit.triangleIndex < 0) return false;
        if (!LoadMesh(mc.sharedMesh)) return false;
        int t = hit.triangleIndex * 3;
        if (t + 2 >= cachedTriangles.Length) return false;
        int i0 = cachedTriangles[t], i1 = cachedTriangles[t + 1], i2 = cachedTriangles[t + 2];
        Transform tr = mc.transform;
        Vector3 p0 = tr.TransformPoint(cachedVertices[i0]);
        Vector3 p1 = tr.TransformPoint(cachedVertices[i1]);
        Vector3 p2 = tr.TransformPoint(cachedVertices[i2]);
        Vector2 uv0 = cachedUVs[i0], uv1 = cachedUVs[i1], uv2 = cachedUVs[i2];

        float worldArea = Vector3.Cross(p1 - p0, p2 - p0).magnitude * 0.5f;
        Vector2 du1 = uv1 - uv0, du2 = uv2 - uv0;
        float uvDet = du1.x * du2.y - du2.x * du1.y;
        float uvArea = Mathf.Abs(uvDet) * 0.5f;
        if (worldArea <= 1e-12f || uvArea <= 1e-12f) return false;
        worldUnitsPerUV = Mathf.Sqrt(worldArea / uvArea);

        // World direction of +V on this triangle (inverse of the UV Jacobian), against the screen's up.
        Vector3 e1 = p1 - p0, e2 = p2 - p0;
        Vector3 dPdv = (e2 * du1.x - e1 * du2.x) / uvDet;
        Vector3 screenUp = Vector3.ProjectOnPlane(cam.transform.up, hit.normal);
        Vector3 vDir = Vector3.ProjectOnPlane(dPdv, hit.normal);
        solvedAngleDegrees = screenUp.sqrMagnitude > 1e-10f && vDir.sqrMagnitude > 1e-10f
            ? Vector3.SignedAngle(vDir, screenUp, hit.normal)
            : 0f;

        int res = paintEngine != null && paintEngine.builtPaintResolution > 0 ? paintEngine.builtPaintResolution : 2048;
        paintTexWidth = res;
        paintTexHeight = res;
        hasValidData = true;
        return true;
    }

    bool LoadMesh(Mesh mesh)
    {
        if (mesh == cachedMesh && cachedVertices != null) return cachedUVs != null && cachedUVs.Length == cachedVertices.Length;
        cachedMesh = mesh;
        cachedVertices = mesh.vertices;
        cachedUVs = mesh.uv;
        cachedTriangles = mesh.triangles;
        return cachedUVs != null && cachedUVs.Length == cachedVertices.Length;
    }
}
