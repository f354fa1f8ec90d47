// The top toolbar: its Export button opens the export window.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Owns the layout's "toolbar" group. The Export entry ("tb-export-btn") opens the export window,
/// or exports the textures straight through the AppManager when no window exists.
/// </summary>
public class ToolbarController : MonoBehaviour
{
    public UIDocument uiDocument;
    public AppManager appManager;
    public ExportWindowController exportWindow;

    VisualElement toolbar;
    VisualElement exportBtn;

    public VisualElement Root => toolbar;

    public void Initialize(UIDocument doc, AppManager app)
    {
        uiDocument = doc;
        appManager = app;
        if (exportWindow == null) exportWindow = FindObjectOfType<ExportWindowController>(true);
        if (doc == null || doc.rootVisualElement == null) return;

        VisualElement root = doc.rootVisualElement;
        toolbar = root.Q("toolbar");
        if (exportBtn != null) exportBtn.UnregisterCallback<ClickEvent>(OnExportClicked);
        exportBtn = root.Q("tb-export-btn");
        if (exportBtn != null) exportBtn.RegisterCallback<ClickEvent>(OnExportClicked);
    }

    void OnDestroy()
    {
        if (exportBtn != null) exportBtn.UnregisterCallback<ClickEvent>(OnExportClicked);
    }

    void OnExportClicked(ClickEvent evt)
    {
        Export();
    }

    public void Export()
    {
        if (exportWindow != null) exportWindow.Show();
        else if (appManager != null) appManager.ExportTextures();
    }
}
