/*
 * Each frame, projects the Diagnose tool's last examined world point to the screen and moves a
 * round, click-through dot there, coloured by the verdict. The dot is built on the first frame a
 * UIDocument exists. It is hidden whenever there is no verdict or no camera, the point is behind
 * the camera, or a capture is under way.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Marks the point the Diagnose tool last examined with a dot in its verdict's colour (the
/// colours DiagnosisKeyWindow explains). Screenshots hide it through SetCaptureHidden.
/// </summary>
public class DiagnosisMeshOverlay : MonoBehaviour
{
    public static readonly Color PaintableColor = new Color(0.30f, 0.85f, 0.40f, 1f);
    public static readonly Color LimitedColor = new Color(1f, 0.70f, 0.20f, 1f);
    public static readonly Color BlockedColor = new Color(1f, 0.30f, 0.30f, 1f);

    public DiagnosticToolController tool;
    public float dotSize = 12f;
    public bool captureHidden;

    UIDocument uiDocument;
    VisualElement dot;

    public static Color ColorFor(DiagnosticToolController.Verdict v)
    {
        // Any verdict other than Paintable or Limited maps to the blocked colour.
        return v == DiagnosticToolController.Verdict.Paintable ? PaintableColor
            : v == DiagnosticToolController.Verdict.Limited ? LimitedColor : BlockedColor;
    }

    /// <summary>Hides the mark while a screenshot is taken.</summary>
    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        // Unhiding is not done here; the next Update shows the dot again if a verdict remains.
        if (hidden && dot != null) dot.style.display = DisplayStyle.None;
    }

    void Update()
    {
        if (tool == null) tool = FindObjectOfType<DiagnosticToolController>(true);
        if (dot == null && !Build()) return;
        Camera cam = Camera.main;
        if (captureHidden || tool == null || !tool.diagnosticActive || tool.lastVerdict == DiagnosticToolController.Verdict.None
            || cam == null || uiDocument.rootVisualElement.panel == null) { dot.style.display = DisplayStyle.None; return; }
        Vector3 s = cam.WorldToScreenPoint(tool.lastPoint);
        // A non-positive depth means the point is behind the camera, where its projection would be
        // mirrored.
        if (s.z <= 0f) { dot.style.display = DisplayStyle.None; return; }
        // Screen y counts up from the bottom while panel y counts down from the top, hence the
        // flip.
        Vector2 p = RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel, new Vector2(s.x, Screen.height - s.y));
        // Offsetting by half the size centres the dot on the point.
        float h = dotSize * 0.5f;
        dot.style.left = p.x - h;
        dot.style.top = p.y - h;
        dot.style.backgroundColor = ColorFor(tool.lastVerdict);
        dot.style.display = DisplayStyle.Flex;
    }

    bool Build()
    {
        uiDocument = FindObjectOfType<UIDocument>();
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        dot = new VisualElement { name = "diagnosis-mark" };
        // Ignored by picking, so the dot never intercepts clicks meant for the viewport.
        dot.pickingMode = PickingMode.Ignore;
        dot.style.position = Position.Absolute;
        dot.style.width = dotSize; dot.style.height = dotSize;
        float r = dotSize * 0.5f;
        // Corner radii of half the size turn the square into a circle.
        dot.style.borderTopLeftRadius = r; dot.style.borderTopRightRadius = r;
        dot.style.borderBottomLeftRadius = r; dot.style.borderBottomRightRadius = r;
        dot.style.display = DisplayStyle.None;
        uiDocument.rootVisualElement.Add(dot);
        return true;
    }
}
