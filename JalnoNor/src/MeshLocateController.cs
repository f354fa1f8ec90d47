using UnityEngine;
using XDPaint;

/// <summary>
/// Ctrl+click on a Meshes row: turns the view to the part and flashes it, so it can be found
/// on a busy model.
/// </summary>
public class MeshLocateController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public OrbitCamera orbitCamera;
    public SelectedSubmeshHighlight highlight;
    public int flashPulses = 3;
    public float flashSeconds = 1.2f;

    public bool Locate(int positional)
    {
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (orbitCamera == null) orbitCamera = FindObjectOfType<OrbitCamera>(true);
        if (highlight == null) highlight = FindObjectOfType<SelectedSubmeshHighlight>(true);
        PaintManager pm = paintEngine != null ? paintEngine.GetPaintManagerByIndex(positional) : null;
        Renderer r = pm != null && pm.ObjectForPainting != null ? pm.ObjectForPainting.GetComponent<Renderer>() : null;
        if (r == null) return false;
        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        Bounds b = r.bounds;
        if (mesh != null && mesh.isReadable && pm.SubMesh >= 0 && pm.SubMesh < mesh.subMeshCount)
        {
            Bounds local = mesh.GetSubMesh(pm.SubMesh).bounds;
            Matrix4x4 m = pm.ObjectForPainting.transform.localToWorldMatrix;
            b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            Vector3 e = local.extents;
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
        }
        if (orbitCamera != null) orbitCamera.FocusOnRegion(b);
        if (highlight != null) highlight.FlashPulses(positional, flashPulses, flashSeconds);
        return true;
    }
}
