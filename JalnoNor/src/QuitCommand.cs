// The project's single way to quit: asks before discarding unsaved work, then quits.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Quit asks for confirmation when the project has unsaved changes (assets or layer state marked
/// dirty, or paint that can be undone); otherwise it quits at once.
/// </summary>
public class QuitCommand : MonoBehaviour
{
    public ProjectManager projectManager;
    private UIDocument uiDocument;
    private VisualElement openDialog;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (projectManager == null) projectManager = FindObjectOfType<ProjectManager>(true);
    }

    public bool HasUnsavedWork()
    {
        if (projectManager == null) projectManager = FindObjectOfType<ProjectManager>(true);
        if (projectManager == null) return false;
        if (projectManager.assetsDirty || projectManager.layerStateDirty) return true;
        return projectManager.paintEngine != null && projectManager.paintEngine.CanUndo();
    }

    public void Quit()
    {
        if (!HasUnsavedWork())
        {
            Application.Quit();
            return;
        }
        if (openDialog != null && openDialog.panel != null) return;
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        VisualElement app = root != null ? (root.Q<VisualElement>("app") ?? root) : null;
        openDialog = DestructiveConfirmDialog.Show(app, "Quit JalnoNor?",
            "This project has changes that are not saved. Quitting now loses them.",
            "Quit Without Saving", () => { openDialog = null; Application.Quit(); }, () => { openDialog = null; });
    }
}
