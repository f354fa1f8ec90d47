/*
 * Draws a line overlay at the surface point under the pointer: lattice lines clipped to the brush
 * circle in submesh 0 and a square one max side wide in submesh 1. Each Update refills one shared
 * vertex list and two index lists, then uploads them to one mesh. The object, mesh and both
 * materials are created on the first frame that draws. During an active stroke the stroke's saved
 * frame and origin are used; otherwise the frame comes from the hit normal.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

public class DecimateGridCursor : MonoBehaviour
{
    public Camera viewCamera;
    public DecimateBrushTool tool;
    public PaintInputBlocker paintInputBlocker;

    public Color gridColor = new Color(0.75f, 1f, 1f, 0.7f);
    public Color maxColor = new Color(1f, 0.7f, 0.15f, 1f);

    public int maxLinesPerAxis = 160;

    public int lastGridLines;
    public bool lastTooDense;

    GameObject go;
    Mesh mesh;
    Material gridMat;
    Material maxMat;
    readonly List<Vector3> pts = new List<Vector3>();
    readonly List<int> gridIdx = new List<int>();
    readonly List<int> maxIdx = new List<int>();

    void OnDisable()
    {
        // Update no longer runs while disabled, so the overlay would otherwise stay frozen on
        // screen.
        if (go != null) go.SetActive(false);
    }

    void OnDestroy()
    {
        if (mesh != null) Destroy(mesh);
        if (gridMat != null) Destroy(gridMat);
        if (maxMat != null) Destroy(maxMat);
        if (go != null) Destroy(go);
    }

    void Update()
    {
        // Each early exit hides the overlay rather than leaving the last frame's lines showing.
        if (tool == null || !tool.active || tool.applying) { Hide(); return; }
        bool g = tool.gridMode;
        float maxSideWorld = tool.MaxSideWorld();
        if (!g && maxSideWorld <= 0f) { Hide(); return; }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Hide(); return; }
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || !PointerInput.HasDevice()) { Hide(); return; }
        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) { Hide(); return; }
        if (!Physics.Raycast(viewCamera.ScreenPointToRay(PointerInput.Position()), out RaycastHit hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask()))
        { Hide(); return; }

        Vector3 u, v, n, o;
        if (tool.strokeActive && tool.strokeGridSet)
        {
            u = tool.strokeGridU; v = tool.strokeGridV; n = tool.strokeGridN; o = tool.strokeGridOrigin;
        }
        else
        {
            tool.GridFrame(hit.normal, out u, out v, out n);
            o = tool.GridOrigin();
        }

        EnsureObjects();
        pts.Clear();
        gridIdx.Clear();
        maxIdx.Clear();

        float r = tool.WorldRadius();
        Vector3 c = hit.point;
        lastGridLines = 0;
        // Keeps the previous frame's flag so the status message is sent only on the first
        // too-dense frame, not on every frame.
        bool warn = lastTooDense;
        lastTooDense = false;

        if (g)
        {
            float cell = tool.GridCellWorld();
            // Lines per axis across the brush diameter, e.g. r = 1 and cell = 0.1 gives ceil(20) +
            // 1 = 21; with the limit of 160, r = 1 is refused once cell drops below about 0.0126.
            int lines = Mathf.CeilToInt(2f * r / cell) + 1;
            if (lines > maxLinesPerAxis)
            {
                lastTooDense = true;
                if (!warn)
                    tool.Status("PolyShave Grid: the cells are too small to draw at this brush size (" + lines + " across). Shrink the brush ([) or raise Cell to see the size.");
            }
            else
            {
                // Both families of lattice lines, aligned to the cells and clipped to the brush
                // circle.
                AddFamily(c, u, v, Vector3.Dot(c - o, u), cell, r);
                // Same call with along and across swapped draws the perpendicular family.
                AddFamily(c, v, u, Vector3.Dot(c - o, v), cell, r);
            }
        }

        if (maxSideWorld > 0f)
        {
            // Half side, so the square is centred on the hit point with edges along u and v.
            float h = maxSideWorld * 0.5f;
            Vector3 c0 = c - u * h - v * h;
            Vector3 c1 = c + u * h - v * h;
            Vector3 c2 = c + u * h + v * h;
            Vector3 c3 = c - u * h + v * h;
            AddSeg(maxIdx, c0, c1);
            AddSeg(maxIdx, c1, c2);
            AddSeg(maxIdx, c2, c3);
            AddSeg(maxIdx, c3, c0);
        }

        mesh.Clear();
        // 16-bit indices cannot address more than 65535 vertices.
        if (pts.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(pts);
        mesh.subMeshCount = 2;
        mesh.SetIndices(gridIdx, MeshTopology.Lines, 0, true, 0);
        mesh.SetIndices(maxIdx, MeshTopology.Lines, 1, true, 0);
        mesh.RecalculateBounds();
        go.SetActive(true);
    }

    void AddFamily(Vector3 c, Vector3 along, Vector3 across, float here, float cell, float r)
    {
        // Integer lattice indices whose lines fall inside the brush, e.g. here = 0.25, r = 0.5,
        // cell = 0.2 gives i from -1 to 3, offsets t of -0.45, -0.25, -0.05, 0.15, 0.35.
        int a0 = Mathf.CeilToInt((here - r) / cell);
        int a1 = Mathf.FloorToInt((here + r) / cell);
        for (int i = a0; i <= a1; i++)
        {
            float t = i * cell - here;
            // Half chord length at offset t; a line tangent to or outside the circle is skipped.
            float rem = r * r - t * t;
            if (rem <= 0f) continue;
            float half = Mathf.Sqrt(rem);
            AddSeg(gridIdx, c + along * t - across * half, c + along * t + across * half);
            lastGridLines++;
        }
    }

    void AddSeg(List<int> idx, Vector3 a, Vector3 b)
    {
        // Every segment gets its own two vertices; none are shared.
        idx.Add(pts.Count); pts.Add(a);
        idx.Add(pts.Count); pts.Add(b);
    }

    void Hide()
    {
        if (go != null && go.activeSelf) go.SetActive(false);
    }

    void EnsureObjects()
    {
        if (go != null) return;
        go = new GameObject("DecimateGridCursor");
        mesh = new Mesh();
        mesh.name = "DecimateGridCursorLines";
        mesh.MarkDynamic();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        Shader ol = Shader.Find("Hidden/SMP/CursorOverlay");
        // Falls back to a built-in shader when the overlay shader is not found.
        if (ol == null) ol = Shader.Find("Unlit/Color");
        gridMat = new Material(ol);
        gridMat.color = gridColor;
        maxMat = new Material(ol);
        maxMat.color = maxColor;
        mr.sharedMaterials = new Material[] { gridMat, maxMat };
        // Starts hidden; Update shows it only after the mesh is filled.
        go.SetActive(false);
    }
}
