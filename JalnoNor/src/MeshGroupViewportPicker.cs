using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// While the Mesh Groups window is open, a left click on the model puts the clicked part into
/// the active group, or takes it out again.
/// </summary>
public class MeshGroupViewportPicker : MonoBehaviour
{
    public bool pickingActive;
    public PaintEngine paintEngine;
    public MeshGroupAssignment assignment;
    public Camera viewCamera;
    public int lastPickedPart = -1;

    UIDocument document;

    public void Initialize(UIDocument doc)
    {
        document = doc;
    }

    void Update()
    {
        if (!pickingActive) return;
        Mouse mouse = Mouse.current;
        if (mouse == null || !mouse.leftButton.wasPressedThisFrame) return;
        Vector2 screen = mouse.position.ReadValue();
        if (OverUi(screen)) return;
        int part = PartAt(screen);
        if (part < 0) return;
        if (assignment == null) assignment = FindObjectOfType<MeshGroupAssignment>(true);
        if (assignment == null) return;
        if (assignment.GetActiveGroup() == null) assignment.NewGroup();
        if (assignment.ToggleMembership(part)) lastPickedPart = part;
    }

    bool OverUi(Vector2 screen)
    {
        if (document == null || document.rootVisualElement == null || document.rootVisualElement.panel == null) return false;
        IPanel panel = document.rootVisualElement.panel;
        Vector2 p = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
        VisualElement picked = panel.Pick(p);
        return picked != null && picked != document.rootVisualElement && picked.pickingMode == PickingMode.Position;
    }

    /// <summary>The part (paint position) under a screen point, -1 for none.</summary>
    public int PartAt(Vector2 screen)
    {
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (viewCamera == null) viewCamera = Camera.main;
        if (paintEngine == null || viewCamera == null) return -1;
        Ray ray = viewCamera.ScreenPointToRay(screen);
        RaycastHit hit;
        if (!paintEngine.PaintRaycast(ray, Mathf.Infinity, ~0, out hit) || hit.collider == null) return -1;
        int sub = SubmeshOf(hit);
        for (int i = 0; i < paintEngine.GetSubmeshCount(); i++)
        {
            PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            if (pm == null || pm.ObjectForPainting == null) continue;
            if (pm.ObjectForPainting.transform != hit.collider.transform) continue;
            if (sub < 0 || pm.SubMesh == sub) return i;
        }
        return -1;
    }

    static int SubmeshOf(RaycastHit hit)
    {
        var mc = hit.collider as MeshCollider;
        Mesh mesh = mc != null ? mc.sharedMesh : null;
        if (mesh == null || hit.triangleIndex < 0) return -1;
        int index = hit.triangleIndex * 3;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            var d = mesh.GetSubMesh(s);
            if (index >= d.indexStart && index < d.indexStart + d.indexCount) return s;
        }
        return -1;
    }
}
