// The project's viewport orientation gizmo: a cube on its own layer, turned to mirror the main camera and seen by a small ortho camera.
using UnityEngine;

/// <summary>
/// Owns the gizmo cube and its camera. The cube sits on <see cref="GizmoLayer"/> far from the
/// scene and takes the inverse of the main camera's rotation each frame, so its faces show which
/// way the view looks. Also the home of the layer masks the paint raycasts use.
/// </summary>
public class OrientationGizmo : MonoBehaviour
{
    public const int GizmoLayer = 30;
    public const int ReferenceLayer = 29;

    public Camera mainCamera;
    public float orthoSize = 0.9f;
    public int textureSize = 128;
    public Vector3 stagePosition = new Vector3(0f, -10000f, 0f);

    public GameObject cubeObject;
    public Camera gizmoCamera;
    public RenderTexture targetTexture;
    public bool isSetUp;

    /// <summary>Every layer except the gizmo's and the reference mesh's: what a paint ray may hit.</summary>
    public static int PaintRaycastMask()
    {
        return ~((1 << GizmoLayer) | (1 << ReferenceLayer));
    }

    /// <summary>The layer the reference mesh is put on (never painted).</summary>
    public static int ReferenceMeshLayer()
    {
        return ReferenceLayer;
    }

    public void Setup()
    {
        if (isSetUp) return;
        if (mainCamera == null) mainCamera = Camera.main;

        cubeObject = new GameObject("OrientationGizmoCube");
        cubeObject.layer = GizmoLayer;
        cubeObject.transform.position = stagePosition;
        cubeObject.AddComponent<MeshFilter>().sharedMesh = BuildCube();
        cubeObject.AddComponent<MeshRenderer>();

        GameObject camGo = new GameObject("OrientationGizmoCamera");
        camGo.transform.position = stagePosition + new Vector3(0f, 0f, -5f);
        camGo.transform.rotation = Quaternion.identity;
        gizmoCamera = camGo.AddComponent<Camera>();
        gizmoCamera.orthographic = true;
        gizmoCamera.orthographicSize = orthoSize;
        gizmoCamera.cullingMask = 1 << GizmoLayer;
        gizmoCamera.clearFlags = CameraClearFlags.SolidColor;
        gizmoCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        targetTexture = new RenderTexture(textureSize, textureSize, 16);
        gizmoCamera.targetTexture = targetTexture;
        isSetUp = true;
        LateUpdate();
    }

    private void LateUpdate()
    {
        if (!isSetUp || cubeObject == null) return;
        if (mainCamera == null) mainCamera = Camera.main;
        if (mainCamera != null) cubeObject.transform.rotation = Quaternion.Inverse(mainCamera.transform.rotation);
        if (gizmoCamera != null) gizmoCamera.orthographicSize = orthoSize;
    }

    /// <summary>
    /// The cube face (outward normal, world axes) under a point of the gizmo image given in 0..1
    /// coordinates (origin bottom-left); false when the point misses the cube.
    /// </summary>
    public bool TryPickFace(Vector2 uv, out Vector3 faceNormal)
    {
        faceNormal = Vector3.zero;
        if (!isSetUp || cubeObject == null) return false;
        Quaternion inv = Quaternion.Inverse(cubeObject.transform.rotation);
        Vector3 origin = inv * new Vector3((uv.x - 0.5f) * 2f * orthoSize, (uv.y - 0.5f) * 2f * orthoSize, -5f);
        Vector3 dir = inv * Vector3.forward;
        Bounds b = cubeObject.GetComponent<MeshFilter>().sharedMesh.bounds;
        float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
        int axis = -1;
        float sign = 0f;
        for (int i = 0; i < 3; i++)
        {
            float o = origin[i], d = dir[i];
            if (Mathf.Abs(d) < 1e-6f)
            {
                if (o < b.min[i] || o > b.max[i]) return false;
                continue;
            }
            float t1 = (b.min[i] - o) / d, t2 = (b.max[i] - o) / d;
            float s = -1f;
            if (t1 > t2) { float t = t1; t1 = t2; t2 = t; s = 1f; }
            if (t1 > tNear) { tNear = t1; axis = i; sign = s; }
            if (t2 < tFar) tFar = t2;
            if (tNear > tFar) return false;
        }
        if (axis < 0 || tFar < 0f) return false;
        faceNormal[axis] = sign;
        return true;
    }

    private static Mesh BuildCube()
    {
        Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        Vector3[] verts = new Vector3[24];
        Vector3[] norms = new Vector3[24];
        int[] tris = new int[36];
        for (int f = 0; f < 6; f++)
        {
            Vector3 n = normals[f];
            Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
            Vector3 v = Vector3.Cross(n, u);
            Vector3 c = n * 0.5f;
            verts[f * 4] = c - u * 0.5f - v * 0.5f;
            verts[f * 4 + 1] = c + u * 0.5f - v * 0.5f;
            verts[f * 4 + 2] = c + u * 0.5f + v * 0.5f;
            verts[f * 4 + 3] = c - u * 0.5f + v * 0.5f;
            for (int k = 0; k < 4; k++) norms[f * 4 + k] = n;
            int[] q = { 0, 2, 1, 0, 3, 2 };
            for (int k = 0; k < 6; k++) tris[f * 6 + k] = f * 4 + q[k];
        }
        Mesh m = new Mesh { name = "OrientationGizmoCube" };
        m.vertices = verts;
        m.normals = norms;
        m.triangles = tris;
        m.RecalculateBounds();
        return m;
    }
}
