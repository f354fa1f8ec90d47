using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings rows for the model inspection aids: the hover info card, the Diagnose tool (a click
/// on the model says why paint does or does not land) and the model paint audit, which lists
/// every part and whether it has a paint target. Added to the Hover Info section.
/// </summary>
public class HoverInfoSettingsPanel : MonoBehaviour
{
    public StatusBarController statusBar;
    public ModelPaintAudit audit;
    public ToolsPanel toolsPanel;
    public DiagnosticToolController diagnosticTool;

    HoverInfoOverlay overlay;
    HoverInfoProbe probe;
    Toggle hoverToggle;
    Toggle diagnoseToggle;

    public void Initialize(UIDocument doc, HoverInfoOverlay hoverOverlay, HoverInfoProbe hoverProbe)
    {
        overlay = hoverOverlay;
        probe = hoverProbe;
        if (overlay != null && overlay.probe == null) overlay.probe = probe;
        if (diagnosticTool != null && diagnosticTool.probe == null) diagnosticTool.probe = probe;
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement host = SettingsToggle.SectionContent(doc.rootVisualElement, "section-hover-info");
        if (host == null) return;

        hoverToggle = new Toggle("Hover info") { name = "hover-info-toggle" };
        hoverToggle.tooltip = "A card at the pointer shows the part, surface angle, distance and UV under it.";
        hoverToggle.SetValueWithoutNotify(overlay != null && overlay.shown);
        hoverToggle.RegisterValueChangedCallback(e => { if (overlay != null) overlay.SetShown(e.newValue); });
        host.Add(hoverToggle);

        diagnoseToggle = new Toggle("Diagnose on click") { name = "diagnose-toggle" };
        diagnoseToggle.tooltip = "A click on the model says whether a stroke would land there, and why not.";
        diagnoseToggle.SetValueWithoutNotify(diagnosticTool != null && diagnosticTool.diagnosticActive);
        diagnoseToggle.RegisterValueChangedCallback(e => { if (diagnosticTool != null) diagnosticTool.SetActive(e.newValue); });
        host.Add(diagnoseToggle);

        var auditButton = new Button(RunAudit) { name = "paint-audit-btn", text = "Audit model" };
        auditButton.tooltip = "Lists every part of the model and whether it can be painted (in the Console).";
        auditButton.AddToClassList("tbtn");
        host.Add(auditButton);
    }

    void RunAudit()
    {
        if (audit == null)
        {
            if (statusBar != null) statusBar.SetWarning("The model audit is not available.");
            return;
        }
        if (audit.statusBar == null) audit.statusBar = statusBar;
        audit.DumpToConsole();
    }
}
