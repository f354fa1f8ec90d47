/*
 * Shows the hovered groove as a world-space LineRenderer on a child object made on the first Show.
 * hasGroove records whether a line should be visible and captureHidden whether a capture is
 * running, so the line can be hidden for a capture and restored afterwards without tracing again.
 */
using UnityEngine;

/// <summary>
/// Hover preview of the groove fill: a line along the groove under the pointer, drawn on top of
/// the model. Hidden while a screenshot is captured.
/// </summary>
public class GrooveFlowPreviewOverlay : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public Camera viewCamera;
    public PaintInputBlocker paintInputBlocker;
    public GrooveFlowController grooveFlow;
    public Color lineColor = new Color(46f / 255f, 230f / 255f, 201f / 255f, 1f);
    public float lineWidth = 0.004f;

    GameObject lineObject;
    LineRenderer line;
    bool captureHidden;
    bool hasGroove;

    /// <summary>Shows the groove's line; null hides it.</summary>
    public void Show(GrooveFlowController.Groove groove)
    {
        // A line needs at least two points; anything less hides the preview.
        if (groove == null || groove.points.Count < 2) { Clear(); return; }
        EnsureLine();
        line.positionCount = groove.points.Count;
        line.SetPositions(groove.points.ToArray());
        hasGroove = true;
        // The positions update even during a capture but stay hidden until
        // SetCaptureHidden(false).
        lineObject.SetActive(!captureHidden);
    }

    public void Clear()
    {
        hasGroove = false;
        if (lineObject != null) lineObject.SetActive(false);
    }

    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        // Restores the line after a capture only if a groove was showing.
        if (lineObject != null) lineObject.SetActive(hasGroove && !hidden);
    }

    void EnsureLine()
    {
        if (line != null) return;
        lineObject = new GameObject("GrooveFlowPreview");
        lineObject.transform.SetParent(transform, false);
        line = lineObject.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.startWidth = line.endWidth = lineWidth;
        line.startColor = line.endColor = lineColor;
        // If the shader isn't found, the line keeps its default material.
        Shader sh = Shader.Find("Hidden/Internal-Colored");
        // HideAndDontSave keeps this runtime material out of the scene and out of saving.
        if (sh != null) line.sharedMaterial = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
    }

    void OnDestroy()
    {
        if (lineObject != null) Destroy(lineObject);
    }
}
