/*
 * Floating UI Toolkit window showing MeshDiagnostics' summary and per-mesh details. Initialize
 * picks the host element. SetOpen builds the window on the first open, attaches it, and reruns the
 * checks on every open. Closing detaches the window and keeps its elements for reuse.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Mesh Diagnosis window: runs MeshDiagnostics on the loaded model and shows the summary
/// and one line per mesh, with Run Again and Close.
/// </summary>
public class MeshDiagnosisWindowController : MonoBehaviour
{
    public AppManager appManager;
    public MeshDiagnostics diagnostics;

    VisualElement host;
    VisualElement window;
    Label summary, details;

    /// <summary>
    /// Open means built and attached; RemoveFromHierarchy clears the parent.
    /// </summary>
    public bool IsOpen { get { return window != null && window.parent != null; } }

    public void Initialize(UIDocument doc, AppManager app, MeshDiagnostics diag)
    {
        appManager = app;
        diagnostics = diag;
        if (doc == null || doc.rootVisualElement == null) return;
        // Falls back to the document root when there is no viewport-overlay element.
        host = doc.rootVisualElement.Q("viewport-overlay") ?? doc.rootVisualElement;
    }

    public void SetOpen(bool open)
    {
        if (open == IsOpen) return;
        // Reached only while open, so window is set here.
        if (!open) { window.RemoveFromHierarchy(); return; }
        // Without a successful Initialize there is nowhere to attach the window.
        if (host == null) return;
        if (window == null) Build();
        host.Add(window);
        RunAgain();
    }

    void Build()
    {
        window = new VisualElement { name = "mesh-diagnosis" };
        window.AddToClassList("floating-window");
        window.style.position = Position.Absolute;
        window.style.left = 60f;
        window.style.top = 60f;
        window.style.width = 420f;
        var title = new Label("Mesh Diagnosis");
        title.AddToClassList("floating-window-title");
        window.Add(title);
        summary = new Label();
        summary.style.whiteSpace = WhiteSpace.Normal;
        window.Add(summary);
        var scroll = new ScrollView();
        scroll.style.maxHeight = 300f;
        details = new Label();
        details.style.whiteSpace = WhiteSpace.Normal;
        scroll.Add(details);
        window.Add(scroll);
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.Add(new Button(RunAgain) { text = "Run Again" });
        row.Add(new Button(() => SetOpen(false)) { text = "Close" });
        window.Add(row);
    }

    public void RunAgain()
    {
        // The labels exist only after Build, i.e. after the first open.
        if (summary == null) return;
        if (diagnostics == null) { summary.text = "Mesh diagnostics are not available."; details.text = ""; return; }
        summary.text = diagnostics.Run();
        details.text = diagnostics.Details();
    }
}
