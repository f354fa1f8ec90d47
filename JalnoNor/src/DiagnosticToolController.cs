using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Diagnose tool: while armed, a click on the model probes the point (HoverInfoProbe) and
/// says why a stroke would or would not land there, in the status bar and the Console. The
/// verdict is kept for DiagnosisMeshOverlay, which marks the point in the key's colours.
/// </summary>
public class DiagnosticToolController : MonoBehaviour
{
    public enum Verdict { None, Paintable, Blocked, Limited }

    public StatusBarController statusBar;
    public HoverInfoProbe probe;

    public bool diagnosticActive;
    public Verdict lastVerdict;
    public Vector3 lastPoint;
    public string lastReport = "";
    public int diagnoses;

    UIDocument uiDocument;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
    }

    public void SetActive(bool on)
    {
        diagnosticActive = on;
        if (statusBar != null)
            statusBar.SetStatus(on ? "Diagnose: click the model to see why paint does or does not land." : "Diagnose off.");
    }

    void Update()
    {
        if (!diagnosticActive || !PointerInput.HasDevice() || !PointerInput.WasPressedThisFrame()) return;
        Vector2 mouse = PointerInput.Position();
        if (uiDocument != null && uiDocument.rootVisualElement != null && uiDocument.rootVisualElement.panel != null)
        {
            IPanel panel = uiDocument.rootVisualElement.panel;
            if (panel.Pick(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(mouse.x, Screen.height - mouse.y))) != null) return;
        }
        Diagnose(mouse);
    }

    /// <summary>Probes a screen point and records the verdict.</summary>
    public Verdict Diagnose(Vector2 screen)
    {
        if (probe == null) probe = FindObjectOfType<HoverInfoProbe>(true);
        if (probe == null || !probe.Probe(screen))
        {
            lastVerdict = Verdict.None;
            lastReport = "Nothing under the pointer.";
        }
        else
        {
            lastPoint = probe.point;
            if (probe.hidden || probe.locked) lastVerdict = Verdict.Blocked;
            else if (probe.restricted || !probe.angleAccepted || probe.cutout) lastVerdict = Verdict.Limited;
            else lastVerdict = Verdict.Paintable;
            lastReport = probe.Describe().Replace("\n", " | ");
        }
        diagnoses++;
        Debug.Log("[Diagnose] " + lastVerdict + ": " + lastReport);
        if (statusBar != null) statusBar.SetStatus("Diagnose - " + lastVerdict + ": " + lastReport);
        return lastVerdict;
    }
}
