using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Mesh Tools window: one place to reach the model-level tools - new UVs (unwrap), moving
/// paint onto new UVs (transfer), combining UV sets, mesh groups, reloading the model from
/// disk and the mesh diagnosis. Each button starts that tool's own flow and closes the window.
/// </summary>
public class MeshToolsWindowController : MonoBehaviour
{
    public AppManager appManager;
    public BevelNormalBakerController bevelBaker;
    public UVTransferController uvTransfer;
    public UVUnwrapController uvUnwrap;
    public UVCombineController uvCombine;
    public MeshGroupExportWindow meshGroups;
    public ModelReloadController modelReload;
    public MeshDiagnosisWindowController diagnosisWindow;

    VisualElement host;
    VisualElement window;

    public bool IsOpen { get { return window != null && window.parent != null; } }

    public void Initialize(UIDocument doc, AppManager app, BevelNormalBakerController bevel, UVTransferController transfer,
        UVUnwrapController unwrap, UVCombineController combine, MeshGroupExportWindow groups, ModelReloadController reload)
    {
        appManager = app;
        bevelBaker = bevel;
        uvTransfer = transfer;
        uvUnwrap = unwrap;
        uvCombine = combine;
        meshGroups = groups;
        modelReload = reload;
        if (doc == null || doc.rootVisualElement == null) return;
        host = doc.rootVisualElement.Q("viewport-overlay") ?? doc.rootVisualElement;
    }

    public void SetOpen(bool open)
    {
        if (open == IsOpen) return;
        if (!open) { window.RemoveFromHierarchy(); return; }
        if (host == null) return;
        if (window == null) Build();
        host.Add(window);
    }

    public void Toggle()
    {
        SetOpen(!IsOpen);
    }

    void Build()
    {
        window = new VisualElement { name = "mesh-tools-window" };
        window.AddToClassList("floating-window");
        window.style.position = Position.Absolute;
        window.style.left = 60f;
        window.style.top = 60f;
        window.style.width = 280f;
        var title = new Label("Mesh Tools");
        title.AddToClassList("floating-window-title");
        window.Add(title);
        AddButton("New UVs (Unwrap)", "Give the model a fresh UV layout, carrying the painting across.", uvUnwrap != null, () => uvUnwrap.BeginFlow());
        AddButton("Transfer Paint to New UVs", "Move the painting onto another UV set of the model.", uvTransfer != null, () => uvTransfer.BeginTransfer());
        AddButton("Combine UV Sets", "Pack the parts' UVs together into one texture.", uvCombine != null, () => uvCombine.BeginFlow());
        AddButton("Mesh Groups", "Group parts to combine or export them together.", meshGroups != null, () => meshGroups.Open());
        AddButton("Reload Model", "Read the model file again from disk and keep the painting.", modelReload != null, () => modelReload.ReloadNow());
        AddButton("Diagnose Mesh", "Check the model for holes, bad edges, zero-area faces and missing UVs.", true, () => { if (diagnosisWindow != null) diagnosisWindow.SetOpen(true); });
        window.Add(new Button(() => SetOpen(false)) { text = "Close" });
    }

    void AddButton(string text, string tip, bool available, System.Action action)
    {
        var b = new Button(() => { SetOpen(false); action(); }) { text = text, tooltip = tip };
        b.SetEnabled(available);
        window.Add(b);
    }
}
