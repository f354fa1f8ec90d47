using UnityEngine;
using XDPaint;

/// <summary>
/// While the Mesh Groups window is open, tints every grouped part in its group's colour over
/// the model (drawn per frame, the model's own materials untouched), and the part hovered in
/// the window's list brighter.
/// </summary>
public class MeshGroupViewportHighlight : MonoBehaviour
{
    public bool highlightActive;
    public int hoveredIndex = -1;
    public PaintEngine paintEngine;
    public MeshGroupAssignment assignment;
    public float groupAlpha = 0.28f;
    public float hoverAlpha = 0.55f;

    Material tint;
    MaterialPropertyBlock props;

    void OnDestroy()
    {
        if (tint != null) Destroy(tint);
    }

    void Update()
    {
        if (!highlightActive) return;
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (assignment == null) assignment = FindObjectOfType<MeshGroupAssignment>(true);
        if (paintEngine == null) return;
        if (tint == null) tint = LowPolyOverlayMaterial.Create("Mesh Group Tint", Color.white, false);
        if (props == null) props = new MaterialPropertyBlock();
        if (assignment != null)
            foreach (MeshGroupData g in assignment.groups)
                foreach (int part in g.members)
                    if (part != hoveredIndex) Draw(part, new Color(g.color.r, g.color.g, g.color.b, groupAlpha));
        if (hoveredIndex >= 0)
        {
            MeshGroupData g = assignment != null ? assignment.GroupOf(hoveredIndex) : null;
            Color c = g != null ? g.color : Color.white;
            Draw(hoveredIndex, new Color(c.r, c.g, c.b, hoverAlpha));
        }
    }

    void Draw(int positional, Color color)
    {
        PaintManager pm = paintEngine.GetPaintManagerByIndex(positional);
        if (pm == null || pm.ObjectForPainting == null) return;
        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        if (mesh == null || mesh.subMeshCount == 0) return;
        Renderer r = pm.ObjectForPainting.GetComponent<Renderer>();
        if (r != null && !r.enabled) return;
        props.SetColor("_BaseColor", color);
        props.SetColor("_Color", color);
        Graphics.DrawMesh(mesh, pm.ObjectForPainting.transform.localToWorldMatrix, tint, pm.ObjectForPainting.layer,
            null, Mathf.Clamp(pm.SubMesh, 0, mesh.subMeshCount - 1), props);
    }
}
