/*
 * Connects two sidebar buttons to confirmation popups that hand off to the merge and delete
 * controllers. Initialize must be called with the document, and the buttons are looked up one
 * frame later. Each click first asks its controller for a refusal reason and shows it in the
 * status bar instead of a popup. Only a confirmed popup calls into a controller, and cancelling
 * just reports that nothing changed.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

// Mesh Tools > Add Mesh / Delete Mesh. Finds the Buttons in the existing
// sidebar UXML and wires them.
//
//   Add Mesh    -> confirm, then pick a file to join the model.
//   Delete Mesh -> confirm, then delete the selected part.
public class MeshMergePanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public MeshMergeController merge;
    public MeshDeleteController deleter;
    public PartTransformController partGizmo;
    public StatusBarController statusBar;

    public Button addMeshBtn;
    public Button deleteMeshBtn;

    public bool wired;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        StartCoroutine(WireNextFrame());
    }

    IEnumerator WireNextFrame()
    {
        // Waits one frame before querying, and stops quietly if the document or its root is still
        // missing, which leaves wired false.
        yield return null;
        if (uiDocument == null || uiDocument.rootVisualElement == null) yield break;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement r = uiDocument.rootVisualElement;

        addMeshBtn = r.Q<Button>("mesh-addmesh-btn");
        // A missing button is skipped instead of failing, and the check below reports it.
        if (addMeshBtn != null) addMeshBtn.clicked += AskAddMesh;

        deleteMeshBtn = r.Q<Button>("mesh-deletemesh-btn");
        if (deleteMeshBtn != null) deleteMeshBtn.clicked += AskDeleteMesh;

        // wired is true only when both buttons were found, but a single found button still works
        // on its own.
        wired = addMeshBtn != null && deleteMeshBtn != null;
        if (!wired) Debug.LogWarning("[MeshMergePanel] mesh-addmesh-btn / mesh-deletemesh-btn not found in the UXML.");
    }

    // ------------------------------------------------------------ Add Mesh

    public void AskAddMesh()
    {
        if (merge == null) return;
        // Passing false skips the loaded-model check, so Add Mesh can be confirmed with nothing
        // open. The controller then opens the picked file as the model.
        string whyNot = merge.RefusalReason(false);
        if (whyNot != null) { Say(whyNot); return; }

        DestructiveConfirmDialog.Show(AppRoot(),
            "Add a mesh?\nThis can't be undone.",
            "The file you pick joins this model as more parts. Your paint is kept, but the paint canvas is rebuilt and the undo history is cleared, so Ctrl+Z will not take it back - Delete Mesh will.",
            "Add Mesh",
            delegate { merge.OpenAddMeshDialog(); },
            delegate { Say("Add Mesh cancelled. Nothing changed."); });
    }

    // ---------------------------------------------------------- Delete Mesh

    public void AskDeleteMesh()
    {
        if (deleter == null) return;
        string whyNot = deleter.RefusalReason();
        if (whyNot != null) { Say(whyNot); return; }

        // The name is read before the popup opens, so the title shows the part that was selected
        // at click time.
        string name = deleter.TargetName();
        DestructiveConfirmDialog.Show(AppRoot(),
            "Delete " + name + "?\nThis can't be undone.",
            name + " and everything painted on it are taken out of the model. The other parts keep their paint, but the undo history is cleared, so Ctrl+Z will not bring it back.",
            "Delete Mesh",
            delegate { deleter.DeleteSelected(); },
            delegate { Say("Delete Mesh cancelled. Nothing changed."); });
    }

    // The full-window "app" element the popups are overlaid on, or the
    // document root when there is none.
    VisualElement AppRoot()
    {
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null) return null;
        return root.Q("app") ?? root;
    }

    void Say(string m)
    {
        // The status bar is found lazily, including on inactive objects, and cached once found. If
        // none exists, the message is dropped.
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar != null) statusBar.SetStatus(m);
    }
}
