/*
 * Picks the paint-submesh triangles lying under a screen-space polygon, using one of two
 * strategies, and records counts, timing and a report in public fields. Gather resolves missing
 * scene references, rejects unusable input and sends the work to GatherAll or GatherFront.
 * GatherAll projects every vertex and tests each triangle geometrically, so hidden triangles are
 * included. GatherFront renders a depth pass, then an id pass that is given that depth texture,
 * reads back the pixels under the polygon's bounds and fills the polygon over them. Both paths
 * filter parts through Usable and return vertex indices, three per triangle.
 */
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Finds the paint-submesh triangles covered by a screen polygon, un-indexed,
/// as whole triangles.
///
/// All:    every triangle whose projected bounds meet the polygon bounds AND that
///         actually overlaps it (bounds alone are not enough).
/// Front:  the visible triangles under the polygon: GPU depth prepass +
///         object-id shader, read back, scan-converted.
/// </summary>
public class SelectionPolyGather : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public Camera viewCamera;
    public int lastTris, lastParts;
    public float lastMs;
    public bool lastAll;
    /// <summary>
    /// Multiplied by the diagonal length of all renderers' combined bounds to give the id-pass
    /// depth bias. For example, a diagonal of 10 gives 0.02, and the result is never below 1e-4.
    /// </summary>
    public float depthBiasFraction = 0.002f;
    public string lastReport = "";

    /// <summary>
    /// One result entry per paint manager; verts holds indices into the mesh's vertex array, not
    /// positions, so shared vertices repeat.
    /// </summary>
    public class PartTris
    {
        public PaintManager pm;
        public Renderer rend;
        public Mesh mesh;
        public int submesh;
        public List<int> verts = new List<int>();   // un-indexed, 3 per triangle
    }

    /// <summary>
    /// Returns null for a missing engine or camera, a polygon under 3 points, no active managers,
    /// or a failed path; otherwise returns a list that may be empty. The counts are reset before
    /// the early returns, but lastMs and lastReport keep their old values on those returns.
    /// </summary>
    public List<PartTris> Gather(List<Vector2> poly, bool all)
    {
        float t0 = Time.realtimeSinceStartup;
        lastAll = all;
        lastTris = 0;
        lastParts = 0;
        // Passing true makes the search include inactive objects, and the results are cached in
        // the fields so the search repeats only while a field is still null.
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (layerManager == null) layerManager = FindObjectOfType<LayerManager>(true);
        if (viewCamera == null) viewCamera = Camera.main;
        if (paintEngine == null || viewCamera == null || poly == null || poly.Count < 3) return null;
        if (paintEngine.activePaintManagers == null || paintEngine.activePaintManagers.Count == 0) return null;

        List<PartTris> parts = all ? GatherAll(poly) : GatherFront(poly);
        if (parts == null) { lastReport = "[SelectionPolyGather] failed (" + (all ? "All" : "Front") + ")"; return null; }

        for (int i = 0; i < parts.Count; i++) lastTris += parts[i].verts.Count / 3;
        lastParts = parts.Count;
        lastMs = (Time.realtimeSinceStartup - t0) * 1000f;
        lastReport = "[SelectionPolyGather] " + (all ? "All" : "Front")
                     + " tris=" + lastTris + " parts=" + lastParts
                     + " ms=" + lastMs.ToString("0.0");
        Debug.Log(lastReport);
        return parts;
    }

    /// <summary>
    /// p is a position in activePaintManagers and is also the key LayerManager uses for hiding.
    /// Rejects uninitialised, paint-blocked, hidden, missing or non-readable meshes. Triangle
    /// topology is required because both paths walk the index buffer in threes.
    /// </summary>
    bool Usable(int p, out PaintManager pm, out Mesh mesh, out int submesh)
    {
        pm = paintEngine.activePaintManagers[p];
        mesh = null;
        submesh = 0;
        if (pm == null || !pm.Initialized) return false;
        if (paintEngine.IsSubmeshPaintBlocked(pm)) return false;
        if (layerManager != null && layerManager.IsPositionalSubmeshHidden(p)) return false;
        mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        if (mesh == null || !mesh.isReadable) return false;
        // Clamps to a valid submesh: SubMesh 5 on a mesh with 3 submeshes uses 2, and a mesh
        // reporting 0 submeshes uses 0.
        submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        if (mesh.GetTopology(submesh) != MeshTopology.Triangles) return false;
        return true;
    }

    PartTris NewPart(PaintManager pm, Mesh mesh, int submesh)
    {
        // rend may be null; both paths drop a part without a renderer.
        return new PartTris { pm = pm, rend = pm.gameObject.GetComponent<Renderer>(), mesh = mesh, submesh = submesh };
    }

    // ---------------------------------------------------------------
    // All (through): project each triangle
    // ---------------------------------------------------------------

    List<PartTris> GatherAll(List<Vector2> poly)
    {
        // Each usable part's vertices are projected once into scr, then every triangle is tested
        // against those cached screen points.
        Camera cam = viewCamera;
        Rect pb = Bounds(poly);
        var parts = new List<PartTris>();

        for (int p = 0; p < paintEngine.activePaintManagers.Count; p++)
        {
            if (!Usable(p, out PaintManager pm, out Mesh mesh, out int sm)) continue;
            // Mesh.vertices returns a new array on each access, so it is read once per part.
            Vector3[] verts = mesh.vertices;
            int[] tris = mesh.GetTriangles(sm);
            Matrix4x4 l2w = pm.gameObject.transform.localToWorldMatrix;
            Vector3[] scr = new Vector3[verts.Length];
            // WorldToScreenPoint gives pixel x and y, with z as the distance in front of the
            // camera.
            for (int i = 0; i < verts.Length; i++)
                scr[i] = cam.WorldToScreenPoint(l2w.MultiplyPoint3x4(verts[i]));

            PartTris part = null;
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int v0 = tris[t], v1 = tris[t + 1], v2 = tris[t + 2];
                // Indices past the vertex array are skipped rather than thrown on.
                if (v0 >= scr.Length || v1 >= scr.Length || v2 >= scr.Length) continue;
                Vector3 c0 = scr[v0], c1 = scr[v1], c2 = scr[v2];
                // A single vertex at or behind the camera drops the whole triangle, even when the
                // rest of it is visible.
                if (c0.z <= 0f || c1.z <= 0f || c2.z <= 0f) continue;   // behind camera

                // The implicit conversion drops z, so the overlap tests work in screen pixels.
                Vector2 a = c0, b = c1, c = c2;
                float minx = Mathf.Min(a.x, Mathf.Min(b.x, c.x));
                float maxx = Mathf.Max(a.x, Mathf.Max(b.x, c.x));
                float miny = Mathf.Min(a.y, Mathf.Min(b.y, c.y));
                float maxy = Mathf.Max(a.y, Mathf.Max(b.y, c.y));
                // A cheap box rejection before the exact test. For example, a triangle spanning x
                // 10–20 is skipped against a polygon whose xMin is 30.
                if (maxx < pb.xMin || minx > pb.xMax || maxy < pb.yMin || miny > pb.yMax) continue;
                if (!TriTouchesPoly(a, b, c, poly)) continue;

                // The part is created only on its first hit, so parts with no covered triangles
                // never reach the result.
                if (part == null) part = NewPart(pm, mesh, sm);
                part.verts.Add(v0);
                part.verts.Add(v1);
                part.verts.Add(v2);
            }
            if (part != null && part.rend != null) parts.Add(part);
        }
        return parts;
    }

    public static bool TriTouchesPoly(Vector2 a, Vector2 b, Vector2 c, List<Vector2> poly)
    {
        // Three checks cover every overlap case: a triangle vertex lies inside the polygon, a
        // polygon vertex lies inside the triangle, or an edge of one crosses an edge of the other.
        // The last case catches overlaps where neither shape has a vertex inside the other.
        if (PointInPoly(a, poly) || PointInPoly(b, poly) || PointInPoly(c, poly)) return true;
        int n = poly.Count;
        for (int i = 0; i < n; i++)
            if (PointInTri(poly[i], a, b, c)) return true;
        for (int i = 0; i < n; i++)
        {
            // The modulo wraps the last vertex back to the first, so the closing edge is tested
            // too.
            Vector2 q1 = poly[i], q2 = poly[(i + 1) % n];
            if (SegCross(a, b, q1, q2) || SegCross(b, c, q1, q2) || SegCross(c, a, q1, q2)) return true;
        }
        return false;
    }

    public static bool PointInPoly(Vector2 pt, List<Vector2> poly)
    {
        // Even-odd ray cast toward +x: each edge that straddles pt.y and crosses to the right of
        // pt toggles inside. For the square (0,0)–(10,10) and pt (5,5), only the x=10 edge counts,
        // giving one toggle, so pt is inside. Horizontal edges fail the straddle test, so the
        // division never sees a zero denominator.
        bool inside = false;
        int n = poly.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            Vector2 a = poly[i], b = poly[j];
            if ((a.y > pt.y) != (b.y > pt.y)
                && pt.x < (b.x - a.x) * (pt.y - a.y) / (b.y - a.y) + a.x)
                inside = !inside;
        }
        return inside;
    }

    static bool PointInTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        // p counts as inside when the three edge cross products do not have mixed signs, which
        // works for either winding. Zero values match both signs, so points on an edge count as
        // inside.
        float d1 = Cross(a, b, p), d2 = Cross(b, c, p), d3 = Cross(c, a, p);
        bool neg = d1 < 0f || d2 < 0f || d3 < 0f;
        bool pos = d1 > 0f || d2 > 0f || d3 > 0f;
        return !(neg && pos);
    }

    static bool SegCross(Vector2 p1, Vector2 p2, Vector2 q1, Vector2 q2)
    {
        // True when each segment's endpoints fall strictly on opposite sides of the other
        // segment's line; collinear and endpoint contacts give false.
        float d1 = Cross(q1, q2, p1), d2 = Cross(q1, q2, p2);
        float d3 = Cross(p1, p2, q1), d4 = Cross(p1, p2, q2);
        return ((d1 > 0f) != (d2 > 0f)) && ((d3 > 0f) != (d4 > 0f));
    }

    static float Cross(Vector2 o, Vector2 a, Vector2 b)
    {
        // The z component of (a−o)×(b−o); it is positive when b is counter-clockwise of the ray
        // from o through a.
        return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
    }

    static Rect Bounds(List<Vector2> poly)
    {
        // Starts from opposite extremes so the first point sets both the minimum and the maximum;
        // callers pass at least 3 points.
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        for (int i = 0; i < poly.Count; i++)
        {
            x0 = Mathf.Min(x0, poly[i].x); x1 = Mathf.Max(x1, poly[i].x);
            y0 = Mathf.Min(y0, poly[i].y); y1 = Mathf.Max(y1, poly[i].y);
        }
        return Rect.MinMaxRect(x0, y0, x1, y1);
    }

    // ---------------------------------------------------------------
    // Front: GPU depth prepass + object-id shader, read back, raster
    // ---------------------------------------------------------------

    Material depthMat, idMat;

    bool EnsureMaterials()
    {
        // Both materials are created once, reused on later calls and destroyed in OnDestroy. A
        // missing or unsupported shader makes GatherFront return null. If depthMat was built
        // before idMat failed, a later call retries only idMat.
        if (depthMat == null)
        {
            Shader s = Shader.Find("Hidden/SMP/RegionDepth");
            if (s == null || !s.isSupported) { Debug.LogError("[SelectionPolyGather] RegionDepth shader missing."); return false; }
            depthMat = new Material(s);
        }
        if (idMat == null)
        {
            Shader s = Shader.Find("Hidden/SMP/SelectionTriId");
            if (s == null || !s.isSupported) { Debug.LogError("[SelectionPolyGather] SelectionTriId shader missing."); return false; }
            idMat = new Material(s);
        }
        return true;
    }

    List<PartTris> GatherFront(List<Vector2> poly)
    {
        if (!EnsureMaterials()) return null;
        Camera cam = viewCamera;
        Rect view = cam.pixelRect;
        // Both buffers match the camera's pixel rect, so buffer pixels map one-to-one onto screen
        // pixels offset by view.x and view.y.
        int bufW = Mathf.Max(1, Mathf.RoundToInt(view.width));
        int bufH = Mathf.Max(1, Mathf.RoundToInt(view.height));
        // The readback decodes the part index as alpha−1, with alpha 0 reserved for background, so
        // only the first 254 managers are drawn and only those can be selected.
        int count = Mathf.Min(paintEngine.activePaintManagers.Count, 254);
        // The same view-projection matrix and forward direction go to both shaders; w=0 marks the
        // forward vector as a direction.
        Matrix4x4 vp = cam.projectionMatrix * cam.worldToCameraMatrix;
        Vector3 f = cam.transform.forward;
        var fwd4 = new Vector4(f.x, f.y, f.z, 0f);

        // bias: small fraction of the combined renderer bounds size
        Bounds all = new Bounds();
        // When no renderer is found the bounds stay zero-sized, and the bias falls back to the
        // 1e-4 floor.
        bool gotBounds = false;
        for (int i = 0; i < count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null) continue;
            Renderer r = pm.gameObject.GetComponent<Renderer>();
            if (r == null) continue;
            if (!gotBounds) { all = r.bounds; gotBounds = true; }
            else all.Encapsulate(r.bounds);
        }
        // For example, combined bounds of size (3,4,0) have magnitude 5, and 5 × 0.002 gives a
        // bias of 0.01.
        float depthBias = Mathf.Max(1e-4f, all.size.magnitude * depthBiasFraction);

        // A single-channel float target holds depth and an 8-bit RGBA target holds the ids;
        // neither has a hardware depth buffer. Point filtering keeps texel values from being
        // blended.
        RenderTexture depthRT = RenderTexture.GetTemporary(bufW, bufH, 0, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear);
        depthRT.filterMode = FilterMode.Point;
        RenderTexture idRT = RenderTexture.GetTemporary(bufW, bufH, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        idRT.filterMode = FilterMode.Point;

        // The previously active target is restored after readback so other rendering is not left
        // drawing into the temporary buffers.
        RenderTexture prev = RenderTexture.active;
        depthMat.SetMatrix("_CamVP", vp);
        depthMat.SetVector("_CamForward", fwd4);

        // prepass: depth only
        RenderTexture.active = depthRT;
        // The depth target is cleared to a large value in red so that pixels no mesh covers read
        // as far away.
        GL.Clear(true, true, new Color(1e9f, 0, 0, 0), 1f);
        // The pass is set once before the loop because no depth-material property changes per
        // mesh.
        depthMat.SetPass(0);
        for (int p = 0; p < count; p++)
        {
            PaintManager pm = paintEngine.activePaintManagers[p];
            // This filter is looser than Usable: paint-blocked, non-readable and non-triangle
            // parts still write depth, so they can hide other parts while never being selected
            // themselves.
            if (pm == null || !pm.Initialized) continue;
            if (layerManager != null && layerManager.IsPositionalSubmeshHidden(p)) continue;
            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;
            int sm = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            Graphics.DrawMeshNow(mesh, pm.gameObject.transform.localToWorldMatrix, sm);
        }

        idMat.SetMatrix("_CamVP", vp);
        idMat.SetVector("_CamForward", fwd4);
        idMat.SetFloat("_DepthBias", depthBias);
        idMat.SetTexture("_DepthTex", depthRT);
        RenderTexture.active = idRT;
        // The id target is cleared to all zeros, so background pixels decode with alpha 0.
        GL.Clear(true, true, new Color(0, 0, 0, 0), 1f);
        for (int p = 0; p < count; p++)
        {
            if (!Usable(p, out PaintManager pm, out Mesh mesh, out int sm)) continue;
            // _PartIndex changes per part, so SetPass follows it to apply the new value to the
            // draw.
            idMat.SetFloat("_PartIndex", p);
            idMat.SetPass(0);
            Graphics.DrawMeshNow(mesh, pm.gameObject.transform.localToWorldMatrix, sm);
        }

        // read poly bounds region of the id buffer
        Rect pb = Bounds(poly);
        // Converts the polygon bounds from screen to buffer coordinates and clamps them. For
        // example, view.x 100 and pb.xMin 150.4 give x0 = 50.
        int x0 = Mathf.Clamp(Mathf.FloorToInt(pb.xMin - view.x), 0, bufW - 1);
        int y0 = Mathf.Clamp(Mathf.FloorToInt(pb.yMin - view.y), 0, bufH - 1);
        int x1 = Mathf.Clamp(Mathf.CeilToInt(pb.xMax - view.x), 0, bufW - 1);
        int y1 = Mathf.Clamp(Mathf.CeilToInt(pb.yMax - view.y), 0, bufH - 1);
        // Because of the clamping, both rw and rh are at least 1.
        int rw = x1 - x0 + 1, rh = y1 - y0 + 1;
        var tex = new Texture2D(rw, rh, TextureFormat.ARGB32, false, true);
        // ReadPixels copies from RenderTexture.active, which is still idRT, so it must run before
        // prev is restored; the linear texture keeps the bytes unconverted.
        tex.ReadPixels(new Rect(x0, y0, rw, rh), 0, 0, false);
        Color32[] pix = tex.GetPixels32();
        Destroy(tex);
        RenderTexture.active = prev;
        // Both temporaries go back to Unity's pool only after the readback has finished.
        RenderTexture.ReleaseTemporary(depthRT);
        RenderTexture.ReleaseTemporary(idRT);

        // scanline raster the polygon
        var covered = new Dictionary<int, HashSet<int>>();
        // covered maps each part index to the set of its hit triangle indices; the HashSet removes
        // duplicates when many pixels hit the same triangle.
        var xs = new List<float>();
        int n = poly.Count;
        for (int row = 0; row < rh; row++)
        {
            // Each row is sampled at its pixel centre in screen coordinates.
            float y = view.y + y0 + row + 0.5f;
            xs.Clear();
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Vector2 a = poly[i], b = poly[j];
                // Uses the same straddle rule as PointInPoly; the crossings are sorted and paired
                // into even-odd fill spans.
                if ((a.y > y) != (b.y > y))
                    xs.Add((b.x - a.x) * (y - a.y) / (b.y - a.y) + a.x);
            }
            if (xs.Count < 2) continue;
            xs.Sort();
            for (int k = 0; k + 1 < xs.Count; k += 2)
            {
                // Keeps the columns whose centres fall inside the span. For example, xs 10.2 to
                // 14.9 with view.x 0 and x0 5 give a = ceil(4.7) = 5 and b = floor(9.4) = 9, which
                // are buffer columns 10–14.
                int a = Mathf.Max(0, Mathf.CeilToInt(xs[k] - view.x - x0 - 0.5f));
                int b = Mathf.Min(rw - 1, Mathf.FloorToInt(xs[k + 1] - view.x - x0 - 0.5f));
                for (int xi = a; xi <= b; xi++)
                {
                    // pix is row-major, with row 0 at buffer row y0.
                    Color32 c = pix[row * rw + xi];
                    if (c.a == 0) continue;                       // miss / background
                    // The RGB bytes hold the triangle index plus one in 24 bits, so 0 means no
                    // triangle.
                    int tri1 = c.r | (c.g << 8) | (c.b << 16);
                    if (tri1 == 0) continue;
                    int p = c.a - 1;
                    HashSet<int> set;
                    if (!covered.TryGetValue(p, out set)) { set = new HashSet<int>(); covered[p] = set; }
                    set.Add(tri1 - 1);
                }
            }
        }

        var parts = new List<PartTris>();
        foreach (KeyValuePair<int, HashSet<int>> kv in covered)
        {
            // Decoded part keys are range-checked and passed through Usable again before the index
            // buffer is used.
            if (kv.Key < 0 || kv.Key >= paintEngine.activePaintManagers.Count) continue;
            if (!Usable(kv.Key, out PaintManager pm, out Mesh mesh, out int sm)) continue;
            int[] tris = mesh.GetTriangles(sm);
            PartTris part = NewPart(pm, mesh, sm);
            if (part.rend == null) continue;
            foreach (int tri in kv.Value)
            {
                // Converts a triangle number to its offset in the index buffer; stale indices
                // beyond the buffer are skipped.
                int t = tri * 3;
                if (t + 2 >= tris.Length) continue;
                part.verts.Add(tris[t]);
                part.verts.Add(tris[t + 1]);
                part.verts.Add(tris[t + 2]);
            }
            // A part whose decoded triangles were all out of range is dropped.
            if (part.verts.Count > 0) parts.Add(part);
        }
        return parts;
    }

    void OnDestroy()
    {
        // The materials were created at runtime, so they are destroyed with this component.
        if (depthMat != null) Destroy(depthMat);
        if (idMat != null) Destroy(idMat);
    }
}
