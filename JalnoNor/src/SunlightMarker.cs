// A line from the scene centre towards the sun, showing where the target light shines from while the light tool is up.

using UnityEngine;

/// <summary>
/// While shown, draws a ray from the origin out against the light's direction (the way the light comes
/// from), length scaled to the loaded model, and follows the light every frame.
/// </summary>
public class SunlightMarker : MonoBehaviour
{
    public Light targetLight;
    public float length = 2f;
    public Color color = new Color(1f, 0.85f, 0.35f, 1f);
    public float width = 0.01f;

    private GameObject markerObject;
    private LineRenderer line;
    private bool showing;

    public bool IsShowing
    {
        get { return showing; }
    }

    public void Show()
    {
        Ensure();
        showing = true;
        markerObject.SetActive(true);
        UpdateLine();
    }

    public void Hide()
    {
        showing = false;
        if (markerObject != null) markerObject.SetActive(false);
    }

    private void LateUpdate()
    {
        if (showing) UpdateLine();
    }

    private void Ensure()
    {
        if (markerObject != null) return;
        markerObject = new GameObject("Sunlight Marker");
        line = markerObject.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.startWidth = width;
        line.endWidth = width;
        line.startColor = color;
        line.endColor = color;
    }

    private void UpdateLine()
    {
        if (line == null) return;
        if (targetLight == null)
        {
            markerObject.SetActive(false);
            return;
        }
        markerObject.SetActive(true);
        Vector3 towardsSun = -targetLight.transform.forward;
        line.SetPosition(0, Vector3.zero);
        line.SetPosition(1, towardsSun * length);
    }

    private void OnDestroy()
    {
        if (markerObject != null) Destroy(markerObject);
    }
}
