using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Mesh Tools window: one place to reach the model-level tools - new UVs (unwrap, with or
/// without carrying the paint), moving paint onto new UVs (transfer), combining UV sets, mesh
/// groups, reloading the model from disk, the Blender round trip, the bevel normal bake and the
/// mesh diagnosis. Each button starts that tool's own flow and closes the window. The buttons
/// carry the names the feature search reveals (mesh-tools-*-btn); the window is built once into
/// the viewport overlay and shown or hidden, so the Blender row (BlendMeshToolsRow) finds and
/// wires its buttons by name.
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
    public BlendMeshToolsRow blendRow;

    VisualElement host;
    VisualElement window;

    public bool IsOpen { get { return window != null && window.style.display != DisplayStyle.None; } }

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
        if (window == null) Build();
        window.style.display = DisplayStyle.None;
        host.Add(window);
        Button dockBtn = doc.rootVisualElement.Q<Button>("mesh-tools-btn");
        if (dockBtn != null) dockBtn.clicked += () => SetOpen(true);
        if (blendRow != null) blendRow.Initialize(doc);
    }

    public void SetOpen(bool open)
    {
        if (window == null || open == IsOpen) return;
        window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open) window.BringToFront();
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
        AddButton("mesh-tools-uvrebuild-btn", "Rebuild UVs", "Give the model a fresh UV layout, carrying the painting across.", uvUnwrap != null, () => uvUnwrap.BeginFlow());
        AddButton("mesh-tools-uvrebuildnox-btn", "Rebuild UVs (No Transfer)", "The same fresh UV layout, but the new model comes back on a blank texture.", uvUnwrap != null, () => uvUnwrap.BeginFlow(true));
        AddButton("mesh-tools-uvxfer-btn", "Transfer Paint to New UVs", "Move the painting onto another UV set of the model.", uvTransfer != null, () => uvTransfer.BeginTransfer());
        AddButton("mesh-tools-combine-btn", "Combine UV Sets", "Pack the parts' UVs together into one texture.", uvCombine != null, () => uvCombine.BeginFlow());
        AddButton("mesh-tools-groupexport-btn", "Mesh Groups", "Group parts to combine or export them together.", meshGroups != null, () => meshGroups.Open());
        AddButton("mesh-tools-reload-btn", "Reload Model", "Read the model file again from disk and keep the painting.", modelReload != null, () => modelReload.ReloadNow());
        AddButton("mesh-tools-bevel-btn", "Bake Bevel Normals", "Bake soft bevelled edges into the normal map.", bevelBaker != null, () => bevelBaker.SetOpen(true));
        // Wired by the Blender row, which also fills the label with the Blender install in use.
        window.Add(new Button { name = "mesh-tools-blend-load-btn", text = "Load With Blender", tooltip = "Open the .blend through Blender with every modifier applied." });
        window.Add(new Button { name = "mesh-tools-blend-write-btn", text = "Write Back to Blender", tooltip = "Put the painted maps into the .blend the model came from." });
        window.Add(new Label { name = "mesh-tools-blend-found" });
        AddButton("mesh-tools-diagnose-btn", "Diagnose Mesh", "Check the model for holes, bad edges, zero-area faces and missing UVs.", true, () => { if (diagnosisWindow != null) diagnosisWindow.SetOpen(true); });
        window.Add(new Button(() => SetOpen(false)) { text = "Close" });
    }

    void AddButton(string name, string text, string tip, bool available, System.Action action)
    {
        var b = new Button(() => { SetOpen(false); action(); }) { name = name, text = text, tooltip = tip };
        b.SetEnabled(available);
        window.Add(b);
    }
}
