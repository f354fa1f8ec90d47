// The drawing surface of the reference mesh gizmo over the viewport.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Initialize lays a full-size, click-through surface on the scene layer (as the part gizmo's overlay does),
/// kept hidden; what it draws depends on the gizmo's state, which no caller names members of yet.
/// </summary>
public class ReferenceGizmoOverlay : MonoBehaviour
{
    public ReferenceGizmoController gizmo;

    private UIDocument uiDocument;
    private VisualElement surface;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (surface != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        VisualElement scene = ViewportLayers.SceneLayer(root) ?? root;
        surface = new VisualElement();
        surface.name = "reference-gizmo-surface";
        surface.pickingMode = PickingMode.Ignore;
        surface.style.position = Position.Absolute;
        surface.style.left = 0;
        surface.style.top = 0;
        surface.style.right = 0;
        surface.style.bottom = 0;
        surface.style.display = DisplayStyle.None;
        scene.Add(surface);
    }
}
