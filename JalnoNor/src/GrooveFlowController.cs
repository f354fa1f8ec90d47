/*
 * Finds the concave crease running under the pointer, previews it and, on a press, paints it.
 * While the tool is on, Update calls TraceAt every frame. TraceAt raycasts, gets a cached Topology
 * for the hit mesh, picks the nearest crease edge at the hit face's corners and hands it to Trace.
 * Trace walks outward both ways with Walk and collects the faces along the chain; the Groove it
 * returns goes to the preview and to PaintGroove. Topologies are cached per Mesh and rebuilt when
 * creaseAngle or the vertex count changes, or after InvalidateTopology.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Groove mode of the fill tool: a click on a panel line paints the length of that groove.
/// Groove edges are the mesh's concave creases (two faces meeting at more than creaseAngle, the
/// far face above the near one's plane). From the crease nearest the click the line is followed
/// both ways, at each vertex taking the straightest crease within turnLimit, and the faces along
/// it (plus `bands` rings around them) are filled with the brush colour on the active layer.
/// </summary>
public class GrooveFlowController : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public DecalSettings settings;
    public DecalCompositor compositor;
    public CurvatureBaker curvatureBaker;
    public DirtBaker dirtBaker;
    public BakeProgressDialogController bakeProgress;
    public GrooveFlowOptionBar optionBar;
    public GrooveFlowPreviewOverlay preview;

    /// <summary>smallest angle between two faces, in degrees, that counts as a groove.</summary>
    public float creaseAngle = 25f;
    /// <summary>largest bend, in degrees, the line may take from one crease edge to the next.</summary>
    public float turnLimit = 50f;
    /// <summary>rings of faces painted on each side beyond the faces touching the groove.</summary>
    public int bands = 0;
    /// <summary>
    /// Cap on the used-edge set shared by both walks of one trace, counting the start edge; Walk
    /// stops once the set reaches it.
    /// </summary>
    public int maxEdges = 8192;
    public bool grooveActive;

    /// <summary>
    /// Empty after a successful TraceAt; otherwise a short reason set by TraceAt, or by PaintGroove
    /// when nothing was filled.
    /// </summary>
    public string lastReason = "";
    /// <summary>
    /// Set only by Trace: the chain length in edges and the number of distinct faces collected,
    /// band rings included.
    /// </summary>
    public int lastEdges, lastTriangles;

    /// <summary>One traced groove: its polyline in world space and its faces per submesh.</summary>
    public class Groove
    {
        public Renderer renderer;
        public Mesh mesh;
        public List<Vector3> points = new List<Vector3>();
        /// <summary>
        /// Vertex-index triples per submesh that use the mesh's own unwelded indices; every submesh
        /// gets a list, empty when none of its faces are in the groove.
        /// </summary>
        public List<int>[] triangleIndicesPerSubmesh;
        /// <summary>
        /// One less than points.Count.
        /// </summary>
        public int edges;
    }

    /// <summary>
    /// Per-mesh crease graph. weld maps each vertex to the first index at exactly its position.
    /// tris holds every submesh's triangles concatenated, with triSub giving each triangle's
    /// submesh. edgeFaces maps an EdgeKey of welded ids to its first two faces (-1 when only one).
    /// grooveAt and facesAt are keyed by welded id. angle is the creaseAngle it was built with.
    /// </summary>
    class Topology
    {
        public int[] weld;
        public int[] tris;
        public int[] triSub;
        public Vector3[] verts;
        public Vector3[] faceNormal;
        public Dictionary<long, int[]> edgeFaces = new Dictionary<long, int[]>();
        public Dictionary<int, List<int>> grooveAt = new Dictionary<int, List<int>>();
        public Dictionary<int, List<int>> facesAt = new Dictionary<int, List<int>>();
        public float angle;
    }

    /// <summary>
    /// Keyed by Mesh instance, so meshes that are shared reuse one topology.
    /// </summary>
    readonly Dictionary<Mesh, Topology> topologies = new Dictionary<Mesh, Topology>();

    public void SetActive(bool on)
    {
        // Turning on traces nothing immediately; the first trace happens on the next Update.
        grooveActive = on;
        if (paintInputBlocker != null) paintInputBlocker.grooveFlowActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (!on && preview != null) preview.Clear();
    }

    /// <summary>Settings changed: crease sets are rebuilt on the next trace.</summary>
    public void InvalidateTopology()
    {
        topologies.Clear();
    }

    void Update()
    {
        if (!grooveActive || paintEngine == null || layerManager == null) return;
        if (appManager != null && appManager.currentState != AppManager.AppState.Painting) return;
        // Dormant tools also drop a preview left over from the previous frame.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { ClearPreview(); return; }
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || !PointerInput.HasDevice()) return;
        Vector2 screenPos = PointerInput.Position();
        // While the camera orbits or recentres, or navigation suppresses painting, the preview
        // hides and presses are ignored.
        bool cameraBusy = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        if (cameraBusy || IsPointerOverUI(screenPos)) { ClearPreview(); return; }
        // Traced even without a press so the preview tracks the pointer; a press paints exactly
        // the groove being previewed.
        Groove g = TraceAt(screenPos);
        if (preview != null) preview.Show(g);
        if (g != null && PointerInput.WasPressedThisFrame()) PaintGroove(g);
    }

    void ClearPreview()
    {
        if (preview != null) preview.Clear();
    }

    /// <summary>The groove under a screen point, or null (lastReason says why).</summary>
    public Groove TraceAt(Vector2 screenPos)
    {
        lastReason = "";
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (cam == null || paintEngine == null) { lastReason = "no camera"; return null; }
        Ray ray = cam.ScreenPointToRay(screenPos);
        RaycastHit hit;
        if (!paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out hit) || hit.collider == null)
        {
            lastReason = "nothing under the pointer";
            return null;
        }
        Renderer rend = hit.collider.GetComponent<Renderer>();
        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        Mesh mesh = mf != null ? mf.sharedMesh : null;
        // Unity reports triangleIndex as -1 for colliders that are not mesh colliders, so those
        // count as no mesh.
        if (rend == null || mesh == null || hit.triangleIndex < 0) { lastReason = "no mesh under the pointer"; return null; }
        Topology topo = TopologyOf(mesh);
        // Keeps the hit triangle inside the concatenated tris array before its corners are read.
        if (hit.triangleIndex * 3 + 2 >= topo.tris.Length) { lastReason = "triangle out of range"; return null; }
        // Topology vertices are in mesh-local space, so the hit point is moved there before
        // distances are compared.
        Vector3 local = rend.transform.InverseTransformPoint(hit.point);
        long start = NearestGrooveEdge(topo, hit.triangleIndex, local);
        if (start < 0) { lastReason = "no groove near the pointer"; return null; }
        return Trace(topo, rend, mesh, start);
    }

    /// <summary>Fills the groove's faces with the brush colour on the active layer, as one undo step.</summary>
    public int PaintGroove(Groove g)
    {
        if (g == null || layerManager == null || paintEngine == null) return 0;
        // Clamped to 0..1; full opacity when no settings object is assigned.
        float alpha = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f;
        bool seamFix = UserPreferences.GetAutoSeamFix(true);
        // The fill is wrapped in one undo group; the finally block closes the group even if the
        // fill throws.
        paintEngine.BeginUndoGroup(true);
        int filled;
        try
        {
            filled = layerManager.FillComponentSolid(g.renderer, g.mesh, g.triangleIndicesPerSubmesh,
                paintEngine.brushColor, null, alpha, seamFix);
        }
        finally
        {
            paintEngine.EndUndoGroup(true);
        }
        if (filled == 0) lastReason = "no paintable layer under the groove";
        return filled;
    }

    Topology TopologyOf(Mesh mesh)
    {
        Topology topo;
        // A cached entry is reused only if it was built with the current creaseAngle and the
        // vertex count still matches; anything else rebuilds it.
        if (topologies.TryGetValue(mesh, out topo) && topo.angle == creaseAngle && topo.verts.Length == mesh.vertexCount)
            return topo;
        topo = new Topology { angle = creaseAngle, verts = mesh.vertices };
        // Vertices at one position share an id, so UV seams don't cut the crease lines.
        topo.weld = new int[topo.verts.Length];
        // Vector3 dictionary keys compare exactly, so only identical positions weld, and the first
        // index seen becomes the id (weld[i] <= i).
        var byPos = new Dictionary<Vector3, int>();
        for (int i = 0; i < topo.verts.Length; i++)
        {
            int id;
            if (!byPos.TryGetValue(topo.verts[i], out id)) { id = i; byPos[topo.verts[i]] = i; }
            topo.weld[i] = id;
        }
        var tris = new List<int>();
        var subOf = new List<int>();
        // Triangle numbers run across submeshes: if submesh 0 has 10 triangles, submesh 1's first
        // triangle is t = 10 with triSub[10] = 1.
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            int[] st = mesh.GetTriangles(s);
            tris.AddRange(st);
            for (int k = 0; k < st.Length / 3; k++) subOf.Add(s);
        }
        topo.tris = tris.ToArray();
        topo.triSub = subOf.ToArray();
        int tc = topo.tris.Length / 3;
        topo.faceNormal = new Vector3[tc];
        for (int t = 0; t < tc; t++)
        {
            Vector3 a = topo.verts[topo.tris[t * 3]], b = topo.verts[topo.tris[t * 3 + 1]], c = topo.verts[topo.tris[t * 3 + 2]];
            // The normal follows the winding order; a zero-area triangle gets a zero normal,
            // because normalized returns zero for tiny vectors.
            topo.faceNormal[t] = Vector3.Cross(b - a, c - a).normalized;
            for (int k = 0; k < 3; k++)
            {
                // Edges use welded ids, so copies of an edge split by a UV seam share one
                // edgeFaces entry.
                int va = topo.weld[topo.tris[t * 3 + k]], vb = topo.weld[topo.tris[t * 3 + (k + 1) % 3]];
                Add(topo.facesAt, va, t);
                long key = EdgeKey(va, vb);
                int[] f;
                // Only the first two faces are kept; a third face on the same edge is not
                // recorded.
                if (!topo.edgeFaces.TryGetValue(key, out f)) topo.edgeFaces[key] = new[] { t, -1 };
                else if (f[1] < 0) f[1] = t;
            }
        }
        // For 25°, cosLimit is about 0.906. Normals whose dot product is above that meet at less
        // than 25° and are skipped as not a crease.
        float cosLimit = Mathf.Cos(creaseAngle * Mathf.Deg2Rad);
        foreach (var kv in topo.edgeFaces)
        {
            int f0 = kv.Value[0], f1 = kv.Value[1];
            // Edges with a single face (open borders) are never grooves.
            if (f1 < 0 || Vector3.Dot(topo.faceNormal[f0], topo.faceNormal[f1]) > cosLimit) continue;
            // Unpacks the key; va is always the smaller welded id.
            int va = (int)(kv.Key >> 32), vb = (int)(kv.Key & 0xffffffffL);
            // Concave: the far face's centre lies above the near face's plane.
            Vector3 mid = (topo.verts[va] + topo.verts[vb]) * 0.5f;
            // f0 is the face that first reached this edge. A far-face centre on or below f0's
            // plane means a flat or convex edge, which is skipped.
            if (Vector3.Dot(topo.faceNormal[f0], Centre(topo, f1) - mid) <= 0f) continue;
            // Stored in both directions so Walk can leave a vertex along any crease edge.
            Add(topo.grooveAt, va, vb);
            Add(topo.grooveAt, vb, va);
        }
        topologies[mesh] = topo;
        return topo;
    }

    static void Add(Dictionary<int, List<int>> map, int key, int value)
    {
        List<int> l;
        // Multimap helper; creates each list with capacity 4.
        if (!map.TryGetValue(key, out l)) map[key] = l = new List<int>(4);
        l.Add(value);
    }

    static long EdgeKey(int a, int b)
    {
        // Order-independent key with the smaller id in the high 32 bits, so EdgeKey(7, 3) ==
        // EdgeKey(3, 7) == (3L << 32) | 7. The uint cast keeps b from sign-extending into the high
        // half.
        return a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
    }

    static Vector3 Centre(Topology topo, int t)
    {
        return (topo.verts[topo.tris[t * 3]] + topo.verts[topo.tris[t * 3 + 1]] + topo.verts[topo.tris[t * 3 + 2]]) / 3f;
    }

    /// <summary>The groove edge closest to the point among the edges at the hit face's corners,
    /// as its key (EdgeKey); -1 when none.</summary>
    static long NearestGrooveEdge(Topology topo, int tri, Vector3 p)
    {
        // Only crease edges leaving the hit face's three welded corners are candidates, so a click
        // on a face that touches no crease vertex finds nothing.
        long best = -1;
        float bestD = float.MaxValue;
        for (int k = 0; k < 3; k++)
        {
            int v = topo.weld[topo.tris[tri * 3 + k]];
            List<int> ends;
            if (!topo.grooveAt.TryGetValue(v, out ends)) continue;
            for (int j = 0; j < ends.Count; j++)
            {
                // Each edge is measured from its start corner v, so one edge seen from two corners
                // gets the same distance and the same key.
                float d = SegmentDistance(p, topo.verts[v], topo.verts[ends[j]]);
                if (d < bestD) { bestD = d; best = EdgeKey(v, ends[j]); }
            }
        }
        return best;
    }

    static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        // Projects p onto ab and clamps t to 0..1. For a=(0,0,0), b=(2,0,0), p=(3,1,0): t = 6/4 =
        // 1.5, clamped to 1, so the nearest point is b and the distance is 1. A zero-length
        // segment measures to a.
        float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
        return (a + ab * t - p).magnitude;
    }

    Groove Trace(Topology topo, Renderer rend, Mesh mesh, long start)
    {
        // Because start is an EdgeKey, a < b. The forward walk continues past b and the backward
        // walk past a.
        int a = (int)(start >> 32), b = (int)(start & 0xffffffffL);
        // One set for both walks, so the backward walk cannot re-enter edges the forward walk
        // took, even on a closed loop.
        var used = new HashSet<long> { start };
        var forward = Walk(topo, a, b, used);
        var backward = Walk(topo, b, a, used);
        // The backward vertices are reversed to read in line order: backward [5, 4] and forward
        // [9] give the chain 4, 5, a, b, 9.
        var chain = new List<int>();
        for (int i = backward.Count - 1; i >= 0; i--) chain.Add(backward[i]);
        chain.Add(a);
        chain.Add(b);
        chain.AddRange(forward);

        var g = new Groove { renderer = rend, mesh = mesh, edges = chain.Count - 1 };
        for (int i = 0; i < chain.Count; i++) g.points.Add(rend.transform.TransformPoint(topo.verts[chain[i]]));

        // Both faces of every chain edge are collected; the HashSet drops faces shared by
        // consecutive edges.
        var faces = new HashSet<int>();
        for (int i = 0; i + 1 < chain.Count; i++)
        {
            int[] f;
            if (!topo.edgeFaces.TryGetValue(EdgeKey(chain[i], chain[i + 1]), out f)) continue;
            faces.Add(f[0]);
            if (f[1] >= 0) faces.Add(f[1]);
        }
        // Each ring adds every face sharing a welded corner with the current set, growing by
        // vertex adjacency. Faces are gathered in a separate list first because a HashSet can't be
        // changed while it is enumerated.
        for (int ring = 0; ring < bands; ring++)
        {
            var grown = new List<int>();
            foreach (int t in faces)
                for (int k = 0; k < 3; k++)
                    grown.AddRange(topo.facesAt[topo.weld[topo.tris[t * 3 + k]]]);
            faces.UnionWith(grown);
        }
        g.triangleIndicesPerSubmesh = new List<int>[mesh.subMeshCount];
        for (int s = 0; s < g.triangleIndicesPerSubmesh.Length; s++) g.triangleIndicesPerSubmesh[s] = new List<int>();
        foreach (int t in faces)
        {
            // Corners keep their original vertex indices, so the fill addresses the mesh's real
            // vertices and not the welded ids.
            var l = g.triangleIndicesPerSubmesh[topo.triSub[t]];
            l.Add(topo.tris[t * 3]); l.Add(topo.tris[t * 3 + 1]); l.Add(topo.tris[t * 3 + 2]);
        }
        lastEdges = g.edges;
        lastTriangles = faces.Count;
        return g;
    }

    /// <summary>Follows the groove from `from` through `at`, returning the vertices after `at`.</summary>
    List<int> Walk(Topology topo, int from, int at, HashSet<long> used)
    {
        var path = new List<int>();
        // For a turnLimit of 50° this is about 0.643. A 30° bend (cos 0.866) beats a 45° one
        // (0.707), and a 60° bend (0.5) is never taken.
        float cosTurn = Mathf.Cos(turnLimit * Mathf.Deg2Rad);
        // The count includes edges from both walks, so the second walk gets whatever budget the
        // first leaves.
        while (used.Count < maxEdges)
        {
            List<int> ends;
            if (!topo.grooveAt.TryGetValue(at, out ends)) break;
            Vector3 dir = (topo.verts[at] - topo.verts[from]).normalized;
            int next = -1;
            float bestCos = cosTurn;
            for (int j = 0; j < ends.Count; j++)
            {
                // Skips used edges, which includes the edge just arrived on, so the walk never
                // turns straight back.
                if (used.Contains(EdgeKey(at, ends[j]))) continue;
                float c = Vector3.Dot(dir, (topo.verts[ends[j]] - topo.verts[at]).normalized);
                // Starting bestCos at cosTurn rejects bends above turnLimit; with >=, a later
                // neighbour wins a tie.
                if (c >= bestCos) { bestCos = c; next = ends[j]; }
            }
            if (next < 0) break;
            used.Add(EdgeKey(at, next));
            path.Add(next);
            from = at;
            at = next;
        }
        return path;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Pointer positions count y from the bottom of the screen and panels count from the top,
        // so y is flipped before the conversion.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any pickable element under the point counts; elements set to PickingMode.Ignore never
        // block painting.
        return panel.Pick(panelPos) != null;
    }

    void OnDisable()
    {
        // Leaving through SetActive also resets the input blocker, hides the option bar and clears
        // the preview.
        if (grooveActive) SetActive(false);
    }
}
