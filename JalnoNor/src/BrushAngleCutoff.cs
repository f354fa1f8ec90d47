using UnityEngine;

/// <summary>
/// The Steep filter: brushes skip surface that turns away from the dab's reference direction by
/// more than maxAngleDegrees. The reference is the geometric (flat triangle) normal under the
/// brush, so smoothed vertex normals never widen or narrow the cut.
/// </summary>
public class BrushAngleCutoff : MonoBehaviour
{
    public bool cutoffEnabled;
    [Range(5f, 180f)] public float maxAngleDegrees = 30f;
    public float minAngleDegrees = 5f;
    public float maxAllowedAngleDegrees = 180f;

    /// <summary>Cosine threshold handed out with the last dab reference (-1 when the filter was off).</summary>
    public float lastNormalFront = -1f;
    public bool hasDabReference;
    public Vector3 dabReference;

    /// <summary>Mesh whose triangles the last GeometricHitNormal read.</summary>
    public Mesh cachedNormalMesh;
    private Vector3[] cachedVertices;
    private int[] cachedTriangles;

    public void SetEnabled(bool enabled)
    {
        cutoffEnabled = enabled;
        if (!enabled) ClearDabReference();
    }

    public void SetAngle(float degrees)
    {
        maxAngleDegrees = Mathf.Clamp(degrees, minAngleDegrees, maxAllowedAngleDegrees);
    }

    /// <summary>Cosine of the angle limit; a surface is kept when dot(normal, reference) is at least this.</summary>
    public float MaxAngleCos()
    {
        return Mathf.Cos(Mathf.Clamp(maxAngleDegrees, 0f, 180f) * Mathf.Deg2Rad);
    }

    public bool Accepts(Vector3 surfaceNormal)
    {
        if (!cutoffEnabled || !hasDabReference) return true;
        return Vector3.Dot(surfaceNormal.normalized, dabReference) >= MaxAngleCos();
    }

    public void SetDabReference(Vector3 normal)
    {
        dabReference = normal.normalized;
        hasDabReference = dabReference.sqrMagnitude > 0f;
        lastNormalFront = cutoffEnabled ? MaxAngleCos() : -1f;
    }

    public void ClearDabReference()
    {
        hasDabReference = false;
        dabReference = Vector3.zero;
    }

    /// <summary>
    /// World-space face normal of the hit triangle of a mesh collider; the interpolated hit
    /// normal when the hit carries no triangle.
    /// </summary>
    public Vector3 GeometricHitNormal(RaycastHit hit)
    {
        MeshCollider mc = hit.collider as MeshCollider;
        int tri = hit.triangleIndex;
        if (mc == null || mc.sharedMesh == null || tri < 0) return hit.normal;
        if (mc.sharedMesh != cachedNormalMesh || cachedVertices == null)
        {
            cachedNormalMesh = mc.sharedMesh;
            cachedVertices = cachedNormalMesh.vertices;
            cachedTriangles = cachedNormalMesh.triangles;
        }
        if ((tri + 1) * 3 > cachedTriangles.Length) return hit.normal;
        Transform t = mc.transform;
        Vector3 a = t.TransformPoint(cachedVertices[cachedTriangles[tri * 3]]);
        Vector3 b = t.TransformPoint(cachedVertices[cachedTriangles[tri * 3 + 1]]);
        Vector3 c = t.TransformPoint(cachedVertices[cachedTriangles[tri * 3 + 2]]);
        Vector3 n = Vector3.Cross(b - a, c - a);
        if (n.sqrMagnitude < 1e-20f) return hit.normal;
        n.Normalize();
        return Vector3.Dot(n, hit.normal) < 0f ? -n : n;
    }
}
