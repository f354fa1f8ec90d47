using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Overhang edges for the drip preview.
///
/// Welds coincident vertices of every readable renderer under the model root,
/// then keeps only the edges a drip can start from: open boundary edges and
/// downward-facing concave creases that are not too steep. Kept edge ends are
/// folded into per-vertex tables, and corners are the ends where the layer
/// stops or the seam bends.
/// </summary>
public class DripEdgeFinder : MonoBehaviour
{
    public PaintEngine paintEngine;
    public Transform root;          // what this was built for
    // Faces meeting at less than this angle do not count as a crease.
    [Min(0f)] public float creaseDegrees = 25f;
    // How far a crease's bisector must point down before it is kept.
    [Min(0f)] public float downBisector = 0.2f;
    // Edges steeper than this (|dot(dir, up)|) are skipped.
    [Min(0f)] public float maxEdgeSlope = 0.7f;
    public Vector3 up = Vector3.up;
    public float modelSize = 1f;    // longest side of the model

    // Every kept edge, in model space (relative to the root), with its outward
    // direction and whether each end is a corner.
    public List<Vector3> edgeA = new List<Vector3>();
    public List<Vector3> edgeB = new List<Vector3>();
    public List<Vector3> edgeOut = new List<Vector3>();
    public List<bool> edgeCornerA = new List<bool>();
    public List<bool> edgeCornerB = new List<bool>();
    public List<Vector3> cornerPos = new List<Vector3>();
    public List<Vector3> cornerOut = new List<Vector3>();
    // Flat per-vertex tables for every welded vertex touched by a kept edge.
    public List<Vector3> vertPos = new List<Vector3>();
    public List<Vector3> vertOut = new List<Vector3>();
    // Whether each kept vertex is also a corner.
    public List<bool> vertCorner = new List<bool>();
    // Endpoint vertex per kept edge (-1 when that end was not kept).
    public List<int> edgeVa = new List<int>();
    public List<int> edgeVb = new List<int>();
    public int builds;
    public int buildMs;
    public int meshCount;
    public int triangleCount;
    public int edgesChecked;
    public string lastProblem = "";

    /// <summary>True if this is already built for the same model and the same up direction.</summary>
    public bool IsBuiltFor(Transform r, Vector3 worldUp)
    {
        if (r == null || root != r) return false;
        // This uses the same fallback and normalization as Build, so a zero worldUp compares as
        // Vector3.up. The 0.999 threshold allows about 2.5 degrees of drift.
        return Vector3.Dot(r.InverseTransformDirection(worldUp.sqrMagnitude > 1e-12f ? worldUp : Vector3.up).normalized, up) > 0.999f;
    }

    /// <summary>Release the build.</summary>
    public void Forget()
    {
        root = null;
        edgeA.Clear(); edgeB.Clear(); edgeOut.Clear(); edgeCornerA.Clear(); edgeCornerB.Clear();
        cornerPos.Clear(); cornerOut.Clear();
        vertPos.Clear(); vertOut.Clear(); vertCorner.Clear(); edgeVa.Clear(); edgeVb.Clear();
        // builds is incremented here too, so anything watching it notices the release.
        builds++;
    }

    /// <summary>One welded edge and the (up to) two faces that share it.</summary>
    private struct EdgeRec
    {
        public int a, b;
        public int count;
        public Vector3 n1, n2;   // the (up to) two faces' outward normals
        public Vector3 c1, c2;   // the opposite corners
    }

    public bool Build(Transform modelRoot, Vector3 worldUp)
    {
        lastProblem = "";
        var timer = System.Diagnostics.Stopwatch.StartNew();
        edgeA.Clear(); edgeB.Clear(); edgeOut.Clear(); edgeCornerA.Clear(); edgeCornerB.Clear();
        cornerPos.Clear(); cornerOut.Clear();
        vertPos.Clear(); vertOut.Clear(); vertCorner.Clear(); edgeVa.Clear(); edgeVb.Clear();
        root = modelRoot;
        builds++;
        // root is set and the tables are cleared even on failure, so IsBuiltFor reports the
        // attempt and old edges are not left behind.
        if (modelRoot == null) { lastProblem = "no model"; return false; }
        // up is stored in root space, so every edge test below runs in the same space as the
        // vertices.
        up = modelRoot.InverseTransformDirection(worldUp.sqrMagnitude > 1e-12f ? worldUp : Vector3.up).normalized;

        // ---- root-space triangles, every readable renderer -------------------
        var wverts = new List<Vector3>();
        var wtris = new List<int>();
        meshCount = 0;
        Bounds wb = default;
        bool any = false;
        Matrix4x4 toRoot = modelRoot.worldToLocalMatrix;
        var renderers = modelRoot.GetComponentsInChildren<Renderer>(false);
        var scratch = new List<Vector3>();
        for (int r = 0; r < renderers.Length; r++)
        {
            Renderer rend = renderers[r];
            if (rend == null || !rend.enabled) continue;
            if (rend.GetComponent<SnowMeshTag>() != null) continue;              // snow is not the model under the cursor
            if (rend.GetComponent<PaintSurfaceExclude>() != null) continue;      // the player rig is not the painted model
            Mesh mesh = null;
            Matrix4x4 world;
            bool bakedTemp = false;
            if (rend is SkinnedMeshRenderer sk)
            {
                if (sk.sharedMesh == null) continue;
                mesh = new Mesh();
                sk.BakeMesh(mesh, true);
                bakedTemp = true;
                // BakeMesh with useScale true already bakes in scale, so world leaves scale out.
                // Applying it again would scale the mesh twice.
                world = Matrix4x4.TRS(sk.transform.position, sk.transform.rotation, Vector3.one);
            }
            else
            {
                var mf = rend.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                mesh = mf.sharedMesh;
                world = rend.transform.localToWorldMatrix;
            }
            if (!mesh.isReadable)
            {
                lastProblem = "a mesh is not readable";
                // Only the baked copy belongs to this method. A shared mesh must not be destroyed.
                if (bakedTemp) Destroy(mesh);
                continue;
            }
            // Vertices end up relative to modelRoot, so the kept tables stay valid when the root
            // moves.
            Matrix4x4 toWorld = toRoot * world;
            scratch.Clear();
            mesh.GetVertices(scratch);
            int baseIndex = wverts.Count;
            for (int i = 0; i < scratch.Count; i++)
            {
                Vector3 w = toWorld.MultiplyPoint3x4(scratch[i]);
                wverts.Add(w);
                if (!any) { wb = new Bounds(w, Vector3.zero); any = true; }
                else wb.Encapsulate(w);
            }
            var idx = mesh.triangles;
            // baseIndex offsets each mesh's indices into the combined vertex list.
            for (int i = 0; i < idx.Length; i++) wtris.Add(baseIndex + idx[i]);
            meshCount++;
            if (bakedTemp) Destroy(mesh);
        }
        triangleCount = wtris.Count / 3;
        if (triangleCount == 0)
        {
            lastProblem = "the model has no readable triangles";
            // buildMs is not updated on the no-model return above.
            buildMs = (int)timer.ElapsedMilliseconds;
            return false;
        }
        // The floor keeps weldSize above zero even for a flat or single-point model.
        modelSize = Mathf.Max(1e-5f, Mathf.Max(wb.size.x, Mathf.Max(wb.size.y, wb.size.z)));

        // ---- weld positions that coincide, then find the open boundary -------
        float weldSize = modelSize * 2e-5f;
        var weld = new Dictionary<Vector3Int, int>(wverts.Count);
        var remap = new int[wverts.Count];
        var weldedPos = new List<Vector3>();
        for (int i = 0; i < wverts.Count; i++)
        {
            Vector3 p = wverts[i];
            // Cells are weldSize wide, so two points map to one key only when they round to the
            // same cell. Points a hair apart across a cell border stay separate. The first point
            // seen in a cell becomes the welded position.
            var key = new Vector3Int(Mathf.RoundToInt(p.x / weldSize), Mathf.RoundToInt(p.y / weldSize), Mathf.RoundToInt(p.z / weldSize));
            if (!weld.TryGetValue(key, out int w)) { w = weldedPos.Count; weld[key] = w; weldedPos.Add(p); }
            remap[i] = w;
        }

        var edgeIx = new Dictionary<long, int>(wtris.Count);
        var edges = new List<EdgeRec>(wtris.Count);
        for (int t = 0; t + 2 < wtris.Count; t += 3)
        {
            int a = remap[wtris[t]], b = remap[wtris[t + 1]], c = remap[wtris[t + 2]];
            // a triangle that welded down to fewer than three vertices, or to
            // almost no area, has no surface and no edges of its own
            if (a == b || b == c || a == c) continue;
            Vector3 an = Vector3.Cross(weldedPos[b] - weldedPos[a], weldedPos[c] - weldedPos[a]);
            float area2 = an.magnitude;
            // Here area2 is twice the triangle's area. Slivers under weldSize squared are dropped
            // before normalizing, which also avoids dividing by zero.
            if (area2 < weldSize * weldSize) continue;
            an /= area2;
            AddEdge(a, b, c, an, weldedPos, edgeIx, edges);
            AddEdge(b, c, a, an, weldedPos, edgeIx, edges);
            AddEdge(c, a, b, an, weldedPos, edgeIx, edges);
        }
        edgesChecked = edges.Count;

        // ---- keep only the edges a drip can actually start from --------------
        float creaseCos = Mathf.Cos(creaseDegrees * Mathf.Deg2Rad);
        // Edges shorter than two weld cells are treated as weld noise.
        float edgeMin = weldSize * 2f;
        // Per welded vertex.
        var incident = new int[weldedPos.Count];
        var firstDir = new Vector3[weldedPos.Count];
        var bent = new bool[weldedPos.Count];
        var outSum = new Vector3[weldedPos.Count];
        var ekA = new List<int>();
        var ekB = new List<int>();
        for (int i = 0; i < edges.Count; i++)
        {
            EdgeRec e = edges[i];
            // An edge shared by three or more faces is non-manifold and has no single crease to
            // test, so it is never kept.
            if (e.count > 2) continue;
            Vector3 a = weldedPos[e.a], b = weldedPos[e.b];
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < edgeMin) continue;
            d /= len;
            // skip steep edges
            if (Mathf.Abs(Vector3.Dot(d, up)) > maxEdgeSlope) continue;

            Vector3 mid = (a + b) * 0.5f;
            Vector3 outward;
            if (e.count == 2)
            {
                // a crease: it must be sharp enough, and each face's opposite
                // corner must lie behind the other face
                if (Vector3.Dot(e.n1, e.n2) > creaseCos) continue;
                // The opposite corner of each face must sit at least edgeMin behind the other
                // face's plane. Only then is the crease concave; a convex ridge or a near-flat
                // fold fails this test.
                if (Vector3.Dot(e.n1, e.c2 - mid) > -edgeMin || Vector3.Dot(e.n2, e.c1 - mid) > -edgeMin) continue;

                Vector3 bis = e.n1 + e.n2;
                if (bis.sqrMagnitude < 0.000001f) continue;
                bis.Normalize();
                if (Vector3.Dot(bis, up) > -downBisector) continue;     // must point downward: drips fall
                // The horizontal part of the bisector gives the drip's sideways direction. A
                // bisector straight down leaves zero, which becomes Vector3.zero below.
                outward = bis - up * Vector3.Dot(bis, up);
            }
            else
            {
                // a boundary edge - the layer ends here
                Vector3 toC = e.c1 - mid;
                // A boundary edge is kept only if its face rises above it by more than edgeMin.
                // That leaves the lower lip of an open layer.
                if (Vector3.Dot(toC, up) <= edgeMin) continue;
                // The outward direction points away from the face's third corner, flattened onto
                // the horizontal plane. The boundary test above means that corner lies above the
                // edge.
                outward = -(toC - up * Vector3.Dot(toC, up));        // keep dripping the same way
            }
            outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : Vector3.zero;

            ekA.Add(e.a);
            ekB.Add(e.b);
            edgeA.Add(a);
            edgeB.Add(b);
            edgeOut.Add(outward);
            Note(e.a, d, outward, incident, firstDir, bent, outSum);
            Note(e.b, d, outward, incident, firstDir, bent, outSum);
        }

        // a kept corner is where either a seam bends, or the layer stops there.
        // A welded vertex shared by two parallel kept edges is not a corner.
        var ckept = new bool[weldedPos.Count];
        for (int w = 0; w < weldedPos.Count; w++)
        {
            if (incident[w] == 0) continue;
            // A vertex touched by one kept edge is where the seam stops.
            if (incident[w] == 1 || bent[w])
            {
                ckept[w] = true;
                cornerPos.Add(weldedPos[w]);
                Vector3 o = outSum[w];
                // If the outward pushes cancel out, the result is Vector3.zero instead of NaN.
                cornerOut.Add(o.sqrMagnitude > 1e-6f ? o.normalized : Vector3.zero);
            }
        }

        // one table entry per kept vertex, vert index -1 for everything else
        int[] kidx = new int[weldedPos.Count];
        for (int w = 0; w < weldedPos.Count; w++)
        {
            // Every vertex starts at -1, so edgeVa and edgeVb give -1 for ends that are not in the
            // vertex tables.
            kidx[w] = -1;
            if (incident[w] == 0) continue;
            kidx[w] = vertPos.Count;
            vertPos.Add(weldedPos[w]);
            Vector3 o = outSum[w];
            vertOut.Add(o.sqrMagnitude > 1e-6f ? o.normalized : Vector3.zero);
            vertCorner.Add(ckept[w]);
        }
        for (int e = 0; e < ekA.Count; e++)
        {
            edgeCornerA.Add(ckept[ekA[e]]);
            edgeCornerB.Add(ckept[ekB[e]]);
            edgeVa.Add(kidx[ekA[e]]);
            edgeVb.Add(kidx[ekB[e]]);
        }
        buildMs = (int)timer.ElapsedMilliseconds;
        // Finding no edges still counts as a successful build, so it returns true with a note.
        if (edgeA.Count == 0) lastProblem = "no overhang edges found";
        return true;
    }

    /// Fold one kept edge's facts into its endpoint vertices' totals.
    private static void Note(int v, Vector3 dir, Vector3 outward, int[] incident, Vector3[] firstDir, bool[] bent, Vector3[] outSum)
    {
        if (incident[v] == 0) firstDir[v] = dir;
        else if (Mathf.Abs(Vector3.Dot(firstDir[v], dir)) < 0.85f) bent[v] = true;
        incident[v]++;
        outSum[v] += outward;
    }

    // A welded edge may be shared by several triangles. Keep the first two
    // faces that touch it, and count the rest.
    private static void AddEdge(int a, int b, int third, Vector3 n, List<Vector3> wpos, Dictionary<long, int> edgeIx, List<EdgeRec> edges)
    {
        int lo = Mathf.Min(a, b), hi = Mathf.Max(a, b);
        // lo goes in the high 32 bits and hi, cast to uint, in the low bits. Each unordered pair
        // then gets one key, so A-B and B-A meet in one record.
        long key = ((long)lo << 32) | (uint)hi;
        if (edgeIx.TryGetValue(key, out int ix))
        {
            EdgeRec ex = edges[ix];
            ex.count++;
            // Only the second face fills n2 and c2. A third or later face only raises count, which
            // then rules the edge out.
            if (ex.count == 2) { ex.n2 = n; ex.c2 = wpos[third]; }
            edges[ix] = ex;
            return;
        }
        var nr = new EdgeRec { a = lo, b = hi, count = 1, n1 = n, c1 = wpos[third] };
        edgeIx[key] = edges.Count;
        edges.Add(nr);
    }

    /// <summary>Distance (in root-local units) straight down from <paramref name="localStart"/> to the first surface hit, or <paramref name="reachLocal"/> if nothing is hit.</summary>
    public float ClearBelow(Vector3 localStart, float reachLocal)
    {
        if (root == null) return reachLocal;

        Vector3 down = -root.TransformDirection(up).normalized;
        // This converts root-local lengths to world lengths along up, so a scaled root still uses
        // the right ray reach and returns local units.
        float worldPerLocal = Mathf.Max(1e-6f, root.TransformVector(up).magnitude);
        var ray = new Ray(root.TransformPoint(localStart), down);
        int mask = OrientationGizmo.PaintRaycastMask();
        bool hit = paintEngine != null ? paintEngine.PaintRaycast(ray, reachLocal * worldPerLocal, mask, out RaycastHit hitInfo)
                                       : Physics.Raycast(ray, out hitInfo, reachLocal * worldPerLocal, mask);
        if (!hit) return reachLocal;
        // RaycastHit.distance is in world units, so it is divided back into root-local units.
        return hitInfo.distance / worldPerLocal;
    }
}
