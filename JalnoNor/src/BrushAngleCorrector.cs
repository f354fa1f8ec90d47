using UnityEngine;

/// <summary>
/// Measures how slanted the surface under the brush is to the view, so a stamp can be widened to
/// keep its on-screen footprint round: stretch is 1 facing the camera and grows as the surface
/// turns away (capped). The face normal of the last hit triangle is cached.
/// </summary>
public class BrushAngleCorrector : MonoBehaviour
{
    public PaintEngine paintEngine;
    [Range(1f, 8f)] public float maxStretch = 4f;

    public float lastSlantDegrees;
    public float lastStretch = 1f;

    private Collider cachedCollider;
    private int cachedTriangle = -1;
    private Vector3 cachedNormal;

    public void ClearCache()
    {
        cachedCollider = null;
        cachedTriangle = -1;
        lastSlantDegrees = 0f;
        lastStretch = 1f;
    }

    /// <summary>Updates and returns the stretch for a hit seen from cam.</summary>
    public float Correct(RaycastHit hit, Camera cam)
    {
        if (cam == null) return lastStretch = 1f;
        Vector3 n = FaceNormal(hit);
        Vector3 toCamera = (cam.transform.position - hit.point).normalized;
        float facing = Mathf.Clamp01(Mathf.Abs(Vector3.Dot(n, toCamera)));
        lastSlantDegrees = Mathf.Acos(facing) * Mathf.Rad2Deg;
        lastStretch = Mathf.Min(maxStretch, 1f / Mathf.Max(facing, 1f / maxStretch));
        return lastStretch;
    }

    Vector3 FaceNormal(RaycastHit hit)
    {
        if (hit.collider == cachedCollider && hit.triangleIndex == cachedTriangle && cachedTriangle >= 0) return cachedNormal;
        cachedCollider = hit.collider;
        cachedTriangle = hit.triangleIndex;
        cachedNormal = hit.normal;
        MeshCollider mc = hit.collider as MeshCollider;
        if (mc != null && mc.sharedMesh != null && hit.triangleIndex >= 0)
        {
            int[] t = mc.sharedMesh.triangles;
            Vector3[] v = mc.sharedMesh.vertices;
            int i = hit.triangleIndex * 3;
            if (i + 2 < t.Length)
            {
                Vector3 a = mc.transform.TransformPoint(v[t[i]]);
                Vector3 b = mc.transform.TransformPoint(v[t[i + 1]]);
                Vector3 c = mc.transform.TransformPoint(v[t[i + 2]]);
                Vector3 n = Vector3.Cross(b - a, c - a);
                if (n.sqrMagnitude > 1e-20f) cachedNormal = n.normalized;
            }
        }
        return cachedNormal;
    }
}
