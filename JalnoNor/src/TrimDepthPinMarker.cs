// World marker for the smooth tool's depth pin: a ring on the picked level and a stick along its normal.

using UnityEngine;

/// <summary>
/// The smooth tool sets point, normal, color and visible; each frame the marker draws a ring lying in the
/// pinned plane and a stick standing along its normal, both sized to stay the same on screen.
/// </summary>
public class TrimDepthPinMarker : MonoBehaviour
{
    public Camera viewCamera;
    public PaintInputBlocker paintInputBlocker;
    public bool visible;
    public Vector3 point;
    public Vector3 normal = Vector3.up;
    public Color color = new Color(0.3f, 0.85f, 1f, 1f);
    public float screenFraction = 0.03f;
    public int ringSegments = 32;

    private GameObject markerObject;
    private LineRenderer ring;
    private LineRenderer stick;

    private void LateUpdate()
    {
        if (viewCamera == null) viewCamera = Camera.main;
        if (!visible || viewCamera == null || (paintInputBlocker != null && paintInputBlocker.ToolsDormant))
        {
            Hide();
            return;
        }
        Ensure();
        Vector3 n = normal.sqrMagnitude > 1e-12f ? normal.normalized : Vector3.up;
        float size = Vector3.Distance(viewCamera.transform.position, point) * screenFraction;
        Vector3 u = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        Vector3 v = Vector3.Cross(n, u);
        ring.positionCount = ringSegments;
        for (int i = 0; i < ringSegments; i++)
        {
            float a = i * Mathf.PI * 2f / ringSegments;
            ring.SetPosition(i, point + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * size);
        }
        stick.SetPosition(0, point);
        stick.SetPosition(1, point + n * size * 2f);
        float width = size * 0.06f;
        ring.startWidth = ring.endWidth = stick.startWidth = stick.endWidth = width;
        ring.startColor = ring.endColor = stick.startColor = stick.endColor = color;
        markerObject.SetActive(true);
    }

    private void Hide()
    {
        if (markerObject != null && markerObject.activeSelf) markerObject.SetActive(false);
    }

    private void OnDisable()
    {
        Hide();
    }

    private void Ensure()
    {
        if (markerObject != null) return;
        markerObject = new GameObject("TrimDepthPinMarker");
        markerObject.transform.SetParent(transform, false);
        var ringObject = new GameObject("Ring");
        ringObject.transform.SetParent(markerObject.transform, false);
        ring = ringObject.AddComponent<LineRenderer>();
        ring.useWorldSpace = true;
        ring.loop = true;
        var stickObject = new GameObject("Stick");
        stickObject.transform.SetParent(markerObject.transform, false);
        stick = stickObject.AddComponent<LineRenderer>();
        stick.useWorldSpace = true;
        stick.positionCount = 2;
    }

    private void OnDestroy()
    {
        if (markerObject != null) Destroy(markerObject);
    }
}
