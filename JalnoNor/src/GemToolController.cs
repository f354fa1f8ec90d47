/*
 * On each press over the 3D view and not over UI, raycasts the model and works out which submesh
 * owns the hit triangle. GemRegion supplies the facet's triangles, and their vertex indices,
 * per-edge interior flags and UV0 go to GemFillPainter, which writes into the active layer's
 * render texture. The PaintManager is then rendered so the change shows. SetActive switches both
 * the tool and its option bar.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// The Gem tool: a click on the model fills the flat facet under the pointer (GemRegion: the
/// triangles joined to the clicked one whose normals stay within <see cref="maxAngleDegrees"/>)
/// with the brush colour on the active layer, softened inward by <see cref="radiusTexels"/>
/// (GemFillPainter). Only the facet's triangles on the clicked part's submesh are painted.
/// </summary>
public class GemToolController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public Camera viewCamera;
    public GemOptionBar optionBar;

    public float maxAngleDegrees = 12f;
    public float radiusTexels = 2f;
    public bool gemActive;
    public int lastFilledTriangles;

    UIDocument uiDocument;

    public void SetActive(bool on)
    {
        gemActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
    }

    void Update()
    {
        // Acts only on the frame the press starts, so holding the button fills once.
        if (!gemActive || !PointerInput.HasDevice() || !PointerInput.WasPressedThisFrame()) return;
        Vector2 mouse = PointerInput.Position();
        if (OverUi(mouse)) return;
        FillAt(mouse);
    }

    bool OverUi(Vector2 screen)
    {
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        // Without a document or panel, the point counts as not over UI.
        if (uiDocument == null || uiDocument.rootVisualElement == null || uiDocument.rootVisualElement.panel == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        // Screen y counts up from the bottom, so it is flipped before ScreenToPanel. Pick returns
        // null when no element is under the point.
        return panel.Pick(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y))) != null;
    }

    /// <summary>Fills the facet under a screen point; false when nothing was painted.</summary>
    public bool FillAt(Vector2 screen)
    {
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (layerManager == null) layerManager = FindObjectOfType<LayerManager>(true);
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (cam == null || layerManager == null) return false;
        RaycastHit hit;
        if (!Physics.Raycast(cam.ScreenPointToRay(screen), out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask())) return false;
        var mc = hit.collider as MeshCollider;
        Mesh mesh = mc != null ? mc.sharedMesh : null;
        Renderer rend = hit.collider.GetComponent<Renderer>();
        // Reading vertices and triangles needs a readable mesh, and triangleIndex is -1 when no
        // mesh triangle was hit.
        if (mesh == null || rend == null || !mesh.isReadable || hit.triangleIndex < 0) return false;

        // hit.triangleIndex counts across all submeshes in order. Example: submesh 0 has 300
        // indices (100 triangles), and a hit on 130 falls in submesh 1 with first = 100, so its
        // local triangle is 30.
        int submesh = -1, first = 0;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            int count = (int)(mesh.GetIndexCount(s) / 3);
            if (hit.triangleIndex < first + count) { submesh = s; break; }
            first += count;
        }
        if (submesh < 0) return false;
        PaintManager pm = layerManager.FindPaintManagerFor(rend, submesh);
        RenderTexture target = pm != null ? layerManager.GetActiveLayerRenderTexture(pm) : null;
        if (target == null) return false;

        int[] subTris = mesh.GetTriangles(submesh);
        int subCount = subTris.Length / 3;
        Vector3[] verts = mesh.vertices;
        var tris = new List<int>();
        // Facet triangles outside this submesh's range are skipped, so only the clicked part is
        // painted.
        foreach (int t in GemRegion.Find(mesh, hit.triangleIndex, maxAngleDegrees))
        {
            int local = t - first;
            if (local < 0 || local >= subCount) continue;
            tris.Add(subTris[local * 3]); tris.Add(subTris[local * 3 + 1]); tris.Add(subTris[local * 3 + 2]);
        }
        if (tris.Count == 0) return false;

        // Counts how often each edge is used, keyed by vertex positions so split vertices on UV
        // seams still match. i - i%3 is the triangle's first corner, and (i%3+1)%3 is the next
        // corner. For i = 5 that gives 3, so corner 5 pairs with corner 3.
        var edgeUse = new Dictionary<string, int>();
        for (int i = 0; i < tris.Count; i++)
        {
            string k = EdgeKey(verts[tris[i]], verts[tris[i - i % 3 + (i % 3 + 1) % 3]]);
            int n;
            edgeUse.TryGetValue(k, out n);
            edgeUse[k] = n + 1;
        }
        // Parallel to tris: entry i is true when the edge from corner i to the next corner is
        // shared by two or more facet triangles.
        var interior = new List<bool>(tris.Count);
        for (int i = 0; i < tris.Count; i++)
            interior.Add(edgeUse[EdgeKey(verts[tris[i]], verts[tris[i - i % 3 + (i % 3 + 1) % 3]])] > 1);

        var uvs = new List<Vector2>();
        mesh.GetUVs(0, uvs);
        Color color = paintEngine != null ? paintEngine.brushColor : Color.white;
        bool painted = GemFillPainter.Paint(target, tris, interior, uvs, color, radiusTexels);
        // Counts triangles, at three indices each.
        lastFilledTriangles = painted ? tris.Count / 3 : 0;
        // Renders only after a successful paint.
        if (painted) pm.Render();
        if (statusBar != null)
            statusBar.SetStatus(painted ? "Gem: filled a facet of " + lastFilledTriangles + " triangles." : "Gem: nothing to fill here.");
        return painted;
    }

    static string EdgeKey(Vector3 a, Vector3 b)
    {
        // The round-trip "R" format keeps full precision. Ordering the two strings makes (a,b) and
        // (b,a) give the same key.
        string sa = a.ToString("R"), sb = b.ToString("R");
        return string.CompareOrdinal(sa, sb) < 0 ? sa + "|" + sb : sb + "|" + sa;
    }
}
