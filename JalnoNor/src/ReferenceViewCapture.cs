// The project's render of the reference mesh from the view camera, the source the Multiverse brush projects in Projected mode.
using UnityEngine;

/// <summary>
/// Renders only the reference (moved onto <see cref="captureLayer"/> for the render) through
/// a hidden camera that copies the view camera's pose, projection and pixel size, into a
/// render texture kept between calls. <see cref="EnsureUpToDate"/> re-renders it and returns it.
/// </summary>
public class ReferenceViewCapture : MonoBehaviour
{
    public ReferenceMeshLoader loader;
    public Camera viewCamera;
    public int captureLayer = 31;
    public Color background = new Color(0f, 0f, 0f, 0f);

    RenderTexture target;
    Camera captureCamera;

    void Awake()
    {
        if (loader == null) loader = FindObjectOfType<ReferenceMeshLoader>(true);
    }

    /// <summary>1 where render targets start at the top, so the projection shader flips v; else 0.</summary>
    public float FlipValue()
    {
        return SystemInfo.graphicsUVStartsAtTop ? 1f : 0f;
    }

    public Texture EnsureUpToDate()
    {
        if (loader == null || !loader.HasReference()) return null;
        Camera view = viewCamera != null ? viewCamera : Camera.main;
        if (view == null) return null;
        int w = Mathf.Max(1, view.pixelWidth), h = Mathf.Max(1, view.pixelHeight);
        if (target == null || target.width != w || target.height != h)
        {
            if (target != null) target.Release();
            target = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) { name = "ReferenceViewCapture" };
        }
        if (captureCamera == null)
        {
            GameObject go = new GameObject("ReferenceViewCaptureCamera");
            go.hideFlags = HideFlags.HideAndDontSave;
            captureCamera = go.AddComponent<Camera>();
            captureCamera.enabled = false;
        }
        captureCamera.transform.SetPositionAndRotation(view.transform.position, view.transform.rotation);
        captureCamera.fieldOfView = view.fieldOfView;
        captureCamera.orthographic = view.orthographic;
        captureCamera.orthographicSize = view.orthographicSize;
        captureCamera.nearClipPlane = view.nearClipPlane;
        captureCamera.farClipPlane = view.farClipPlane;
        captureCamera.clearFlags = CameraClearFlags.SolidColor;
        captureCamera.backgroundColor = background;
        captureCamera.cullingMask = 1 << captureLayer;
        captureCamera.targetTexture = target;

        Transform[] parts = loader.reference.GetComponentsInChildren<Transform>(true);
        int[] layers = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            layers[i] = parts[i].gameObject.layer;
            parts[i].gameObject.layer = captureLayer;
        }
        try
        {
            captureCamera.Render();
        }
        finally
        {
            for (int i = 0; i < parts.Length; i++) parts[i].gameObject.layer = layers[i];
            captureCamera.targetTexture = null;
        }
        return target;
    }

    void OnDestroy()
    {
        if (target != null) target.Release();
        if (captureCamera != null) Destroy(captureCamera.gameObject);
    }
}
