// The Multiverse reference mesh's panel: its collaborators, and the gizmo button that needs the gizmo to exist.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Initialize finds the layout's "reference-gizmo-btn", which takes out or puts away the reference's move /
/// turn / size gizmo; RefreshGizmoButton shows it only once a gizmo is wired (the gizmo is made after the
/// panel) and names what a click does. Its other controls depend on the reference loader, which no caller
/// names members of yet.
/// </summary>
public class ReferenceMeshPanel : MonoBehaviour
{
    public ReferenceMeshLoader loader;
    public ReferenceMeshSource source;
    public ReferenceMeshRenderer ghost;
    public MultiverseCorrCache corrCache;
    public MultiverseOptionBar multiverseBar;
    public StatusBarController statusBar;
    public ReferenceFit fit;
    public AppManager appManager;
    public ReferenceGizmoController gizmo;
    public UIDocument uiDocument;

    private Button gizmoButton;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        gizmoButton = uiDocument.rootVisualElement.Q<Button>("reference-gizmo-btn");
        if (gizmoButton != null) gizmoButton.clicked += () => { if (gizmo != null) gizmo.Toggle(); };
        RefreshGizmoButton();
    }

    public void RefreshGizmoButton()
    {
        if (gizmoButton == null) return;
        gizmoButton.style.display = gizmo != null ? DisplayStyle.Flex : DisplayStyle.None;
        gizmoButton.SetEnabled(gizmo != null);
        bool armed = gizmo != null && gizmo.armed;
        gizmoButton.text = armed ? "Done" : "Move / Turn / Size";
        gizmoButton.tooltip = armed ? "Put the reference gizmo away." : "Move, turn and size the reference mesh over the model.";
    }
}
