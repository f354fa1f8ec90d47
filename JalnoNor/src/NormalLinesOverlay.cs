/*
 * Draws short line segments along the surface normals of every paintable part that has per-vertex
 * normals and triangle topology, as a debug overlay. Engine events, pose changes, enabling and
 * edits to the tuning fields only set needsRebuild. Update then runs Rebuild, which gathers
 * world-space copies of the posed meshes, sets modelRadius and fits the sample spacing to the line
 * budget. It then builds one child line mesh and Entry per part. While the lines are shown,
 * LateUpdate copies each part's display-material bump settings and the tuning values into a shared
 * MaterialPropertyBlock, and ApplyVisibility toggles each entry from linesOn, captureHidden and
 * the sub-mesh visibility controller.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;

/// <summary>
/// Debug overlay: draws the surface normals of the paintable parts as short line segments in the 3D view.
/// Each part gets its own line mesh, built from the posed source mesh and parented to the painted object.
/// A per-renderer MaterialPropertyBlock carries the display material's bump texture, normal scale and
/// _BaseMap scale/offset, so the line shader can color samples as geometry, bump-mapped or facing.
/// Built only while enabled. Sample density follows the model's radius and is reduced to fit the line budget.
/// </summary>
public class NormalLinesOverlay : MonoBehaviour
{
    [Header("Tuning")]
    [Tooltip("Sample spacing as a fraction of the model's bounding-sphere radius (world units at build time).")]
    public float spacingFraction = 0.012f;
    [Tooltip("Line length, as a fraction of the model's bounding-sphere radius.")]
    public float lengthFraction = 0.035f;
    [Tooltip("Lift along the normal, as a fraction of the radius.")]
    public float liftFraction = 0.0008f;
    [Tooltip("Cap on total drawn line segments; the sample spacing is raised to stay under it.")]
    public int maxLines = 250000;
    [Tooltip("Cap on subdivisions per source triangle edge, so slivers don't explode.")]
    public int maxCutsPerEdge = 48;
    [Tooltip("Cone around the normal for counting a line as facing, in degrees.")]
    public float facingDegrees = 3f;
    [Tooltip("Line color for geometry normals.")]
    public Color geometryColor = new Color(0.25f, 0.6f, 1f, 1f);
    [Tooltip("Line color for bump-mapped samples.")]
    public Color mapColor = new Color(1f, 0.82f, 0.15f, 1f);
    [Tooltip("Line color for facing samples.")]
    public Color facingColor = new Color(0.2f, 1f, 0.35f, 1f);

    [Header("Refs")]
    public PaintEngine paintEngine;
    [Tooltip("Hides the lines temporarily while they are enabled.")]
    public bool captureHidden;

    [Header("Diagnostics (last build)")]
    public int builtLineCount;
    public int builtParts;
    public float builtSpacing;
    /// <summary>
    /// Set by GatherParts and kept between builds, so PushBindings scales length and lift by the
    /// radius of the last build.
    /// </summary>
    public float modelRadius;
    public string lastBuildReport = "";

    /// <summary>
    /// Raised by SetEnabled with the new state, even when the state did not change.
    /// </summary>
    public event System.Action<bool> OnEnabledChanged;

    bool linesOn;
    bool needsRebuild;
    /// <summary>
    /// Start at -1 so they differ from any real tuning value until Rebuild records what it built
    /// with.
    /// </summary>
    float builtSpacingFraction = -1;
    int builtMaxLines = -1;
    int builtMaxCuts = -1;
    Material lineMaterial;
    MaterialPropertyBlock block;
    /// <summary>
    /// One entry per built part; each owns its host GameObject and line mesh, which ClearOverlays
    /// destroys.
    /// </summary>
    readonly List<Entry> entries = new List<Entry>();

    class Entry
    {
        public GameObject go;
        public MeshRenderer mr;
        public PaintManager pm;
        /// <summary>
        /// Index into activePaintManagers at gather time, passed to the sub-mesh visibility
        /// controller.
        /// </summary>
        public int positional;
    }

    /// <summary>
    /// Per-part snapshot for one build. verts, normals and tangents stay in mesh space and feed the
    /// samples; worldVerts serve only for edge lengths and the model bounds. tangents and uvs are
    /// null when absent or not one per vertex.
    /// </summary>
    class PartSource
    {
        public PaintManager pm;
        public int positional;
        public Mesh mesh;
        public int[] tris;
        public Vector3[] verts;
        public Vector3[] worldVerts;
        public Vector3[] normals;
        public Vector4[] tangents;
        public Vector2[] uvs;
    }

    /// <summary>
    /// The subscriptions are removed in OnDestroy; the lines start hidden.
    /// </summary>
    public void Initialize(PaintEngine engine)
    {
        paintEngine = engine;
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += ClearOverlays;
        }
        linesOn = false;
    }

    void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= ClearOverlays;
        }
        ClearOverlays();
        if (lineMaterial != null) Destroy(lineMaterial);
    }

    /// <summary>Show/hide; turning on rebuilds against the current paint, turning off frees the geometry.</summary>
    public void SetEnabled(bool on)
    {
        linesOn = on;
        // Turning on only flags the build, which lands on the next Update; turning off has already
        // freed every entry.
        if (on) needsRebuild = true;
        else ClearOverlays();
        ApplyVisibility();
        if (OnEnabledChanged != null) OnEnabledChanged(linesOn);
    }
    public bool IsEnabled() { return linesOn; }
    public void SetCaptureHidden(bool hidden) { captureHidden = hidden; ApplyVisibility(); }

    /// <summary>Request a rebuild on the next Update while the lines are shown.</summary>
    public void RequestRebuild() { if (linesOn) needsRebuild = true; }

    /// <summary>
    /// While the lines are off nothing is flagged, and enabling them later forces a fresh build
    /// anyway.
    /// </summary>
    void HandlePaintReady() { if (linesOn) needsRebuild = true; }

    /// <summary>
    /// The pose changed, so the geometry the lines were built from is stale.
    /// The rebuild lands on the next Update.
    /// </summary>
    public void HandlePoseRebuilt() { if (linesOn) needsRebuild = true; }

    void Update()
    {
        // Detects edits to the three build-affecting tuning fields; length, lift, facing and
        // colors need no rebuild because PushBindings sends them each frame.
        if (linesOn && (builtSpacingFraction != spacingFraction || builtMaxLines != maxLines || builtMaxCuts != maxCutsPerEdge))
            needsRebuild = true;
        if (needsRebuild)
        {
            needsRebuild = false;
            Rebuild();
        }
        // Runs every frame so changes to captureHidden and sub-mesh visibility take effect without
        // a rebuild.
        ApplyVisibility();
    }

    /// <summary>
    /// Refreshes the per-renderer bindings every frame while the lines are shown, so changes to the
    /// display materials and the tuning values reach the line shader.
    /// </summary>
    void LateUpdate()
    {
        if (!linesOn || captureHidden) return;
        PushBindings();
    }

    void PushBindings()
    {
        // One block is reused for all renderers; GetPropertyBlock first loads the renderer's
        // current values, so properties not set here are kept.
        if (block == null) block = new MaterialPropertyBlock();
        float length = Mathf.Max(0.00001f, modelRadius * lengthFraction);
        float lift = modelRadius * liftFraction;
        float facingCos = Mathf.Cos(Mathf.Clamp(facingDegrees, 0.01f, 89f) * Mathf.Deg2Rad);
        for (int i = 0; i < entries.Count; i++)
        {
            Entry e = entries[i];
            if (e == null || e.mr == null) continue;
            Texture bumpTex = null;
            float hasNormal = 0f;
            float normalScale = 1f;
            Vector4 uvST = new Vector4(1, 1, 0, 0);
            Material mat = (paintEngine != null && e.pm != null) ? paintEngine.GetDisplayMaterial(e.pm) : null;
            // Bump settings are read only when the material has both _HasNormal and _BumpMapTex;
            // otherwise the defaults stay: no normal map, scale 1 and an identity _UvST of
            // (1,1,0,0).
            if (mat != null && mat.HasProperty("_HasNormal") && mat.HasProperty("_BumpMapTex"))
            {
                hasNormal = mat.GetFloat("_HasNormal");
                bumpTex = mat.GetTexture("_BumpMapTex");
                if (mat.HasProperty("_NormalScale")) normalScale = mat.GetFloat("_NormalScale");
                if (mat.HasProperty("_BaseMap"))
                {
                    Vector2 s = mat.GetTextureScale("_BaseMap");
                    Vector2 o = mat.GetTextureOffset("_BaseMap");
                    uvST = new Vector4(s.x, s.y, o.x, o.y);
                }
            }
            // Without a bump texture the map flag is forced off, and Texture2D.normalTexture fills
            // the slot so the shader never samples an empty binding.
            if (bumpTex == null) hasNormal = 0f;
            e.mr.GetPropertyBlock(block);
            block.SetTexture("_BumpMapTex", bumpTex != null ? bumpTex : Texture2D.normalTexture);
            block.SetFloat("_HasNormal", hasNormal > 0.5f ? 1f : 0f);
            block.SetFloat("_NormalScale", normalScale);
            block.SetVector("_UvST", uvST);
            block.SetFloat("_Length", length);
            block.SetFloat("_Lift", lift);
            block.SetFloat("_FacingCos", facingCos);
            block.SetColor("_GeoColor", geometryColor);
            block.SetColor("_MapColor", mapColor);
            block.SetColor("_FacingColor", facingColor);
            e.mr.SetPropertyBlock(block);
        }
    }

    void Rebuild()
    {
        ClearOverlays();
        // ClearOverlays sets needsRebuild again while the lines are on, so it is reset here;
        // otherwise the build would repeat on the next frame.
        needsRebuild = false;
        builtSpacingFraction = spacingFraction;
        builtMaxLines = maxLines;
        builtMaxCuts = maxCutsPerEdge;
        // The tuning values are recorded before this return, so a missing engine does not make
        // Update retry every frame.
        if (!linesOn || paintEngine == null) return;

        float t0 = Time.realtimeSinceStartup;
        List<PartSource> parts = GatherParts();
        if (parts.Count == 0)
        {
            lastBuildReport = "[NormalLines] nothing to draw (no paintable part with normals)";
            Debug.Log(lastBuildReport);
            return;
        }

        int totalTris = 0;
        for (int p = 0; p < parts.Count; p++) totalTris += parts[p].tris.Length / 3;
        // With more triangles than the line budget, only every n-th triangle is drawn.
        int lineBudget = Mathf.Max(1000, maxLines);
        // Example: 600000 triangles against a 250000 budget gives ceil(2.4) = 3, so only every 3rd
        // triangle is sampled.
        int triStride = Mathf.Max(1, Mathf.CeilToInt(totalTris / (float)lineBudget));
        // Raise spacing until the whole build fits the line budget (each triangle yields cuts*cuts lines).
        float spacingWorld = Mathf.Max(0.000001f, modelRadius * spacingFraction);
        // Line count grows with area, so spacing grows by the square root of the overshoot plus
        // 5%: 1000000 lines against 250000 multiplies spacing by 2.1. After six passes the last
        // spacing is used even if still over budget.
        for (int attempt = 0; attempt < 6; attempt++)
        {
            long lines = CountLines(parts, spacingWorld, triStride);
            if (lines <= lineBudget) break;
            spacingWorld *= Mathf.Sqrt(lines / (float)lineBudget) * 1.05f; // samples scale with area
        }
        builtSpacing = spacingWorld;

        builtLineCount = 0;
        builtParts = 0;
        for (int p = 0; p < parts.Count; p++)
        {
            // Parts that produce no lines are left out of builtParts.
            int made = BuildPart(parts[p], spacingWorld, triStride);
            if (made > 0)
            {
                builtLineCount += made;
                builtParts++;
            }
        }
        int noTangentParts = 0;
        for (int p = 0; p < parts.Count; p++) if (parts[p].tangents == null) noTangentParts++;
        lastBuildReport = "[NormalLines] parts " + builtParts + ", lines " + builtLineCount
            + ", tris " + totalTris + (triStride > 1 ? " (every " + triStride + "th)" : "")
            + ", spacing " + spacingWorld.ToString("0.#####")
            + " (radius " + modelRadius.ToString("0.###") + ")"
            + (noTangentParts > 0
                ? ", " + noTangentParts + " part(s) WITHOUT TANGENTS (any-perpendicular tangent there, as SMP_PBR does)"
                : "")
            + ", " + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("0") + " ms";
        Debug.Log(lastBuildReport);
        ApplyVisibility();
        // Push the bindings right away so the freshly built lines render correctly in this frame.
        PushBindings();
    }

    /// <summary>
    /// World-space copies of the current (posed) source meshes of the paintable sub-meshes, each tagged with
    /// its index in activePaintManagers. Allocates arrays, so call off the per-frame path.
    /// </summary>
    List<PartSource> GatherParts()
    {
        List<PartSource> result = new List<PartSource>();
        // The any flag seeds the bounds from the first vertex, so the origin is not pulled into
        // the model's extent.
        Bounds all = new Bounds();
        bool any = false;
        List<PaintManager> pms = paintEngine.activePaintManagers;
        for (int i = 0; i < pms.Count; i++)
        {
            PaintManager pm = pms[i];
            if (pm == null || pm.ObjectForPainting == null) continue;
            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;
            // An out-of-range SubMesh index is clamped to the nearest valid sub-mesh.
            int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
            Vector3[] verts = mesh.vertices;
            Vector3[] normals = mesh.normals;
            // Parts without one normal per vertex are skipped, since every sample needs a normal.
            if (verts.Length == 0 || normals == null || normals.Length != verts.Length) continue;
            int[] tris = mesh.GetTriangles(sub);
            if (tris == null || tris.Length < 3) continue;
            Vector4[] tangents = mesh.tangents;
            if (tangents == null || tangents.Length != verts.Length) tangents = null;
            Vector2[] uvs = mesh.uv;
            if (uvs == null || uvs.Length != verts.Length) uvs = null;
            // Local->world through the painted object's transform (the pose is already in 'mesh')
            Matrix4x4 l2w = pm.ObjectForPainting.transform.localToWorldMatrix;
            Vector3[] wv = new Vector3[verts.Length];
            for (int v = 0; v < verts.Length; v++)
            {
                wv[v] = l2w.MultiplyPoint3x4(verts[v]);
                if (!any) { all = new Bounds(wv[v], Vector3.zero); any = true; }
                else all.Encapsulate(wv[v]);
            }
            PartSource p = new PartSource();
            p.pm = pm;
            // Uses the list index, skipped entries included, so positional matches
            // activePaintManagers.
            p.positional = i;
            p.mesh = mesh;
            p.tris = tris;
            p.verts = verts;
            p.worldVerts = wv;
            p.normals = normals;
            p.tangents = tangents;
            p.uvs = uvs;
            result.Add(p);
        }
        // Half the diagonal of the combined world bounds: a 2x2x2 box has extents (1,1,1) and a
        // radius of about 1.732. It is floored at 0.0001 and is 1 when no part was found.
        modelRadius = any ? Mathf.Max(0.0001f, all.extents.magnitude) : 1f;
        return result;
    }

    /// <summary>
    /// Cuts follow the longest world-space edge: an edge of 0.1 at a spacing of 0.024 gives
    /// ceil(4.17) = 5 cuts, so 25 lines.
    /// </summary>
    int CutsFor(Vector3 a, Vector3 b, Vector3 c, float spacing)
    {
        float longestEdge = Mathf.Max((a - b).magnitude, Mathf.Max((b - c).magnitude, (c - a).magnitude));
        return Mathf.Clamp(Mathf.CeilToInt(longestEdge / spacing), 1, Mathf.Max(1, maxCutsPerEdge));
    }

    /// <summary>
    /// Walks the triangles with the same stride and CutsFor call as BuildPart, so the estimate
    /// equals the built count.
    /// </summary>
    long CountLines(List<PartSource> parts, float spacing, int triStride)
    {
        long total = 0;
        for (int p = 0; p < parts.Count; p++)
        {
            PartSource ps = parts[p];
            int tCount = ps.tris.Length / 3;
            for (int t = 0; t < tCount; t += triStride)
            {
                int cuts = CutsFor(ps.worldVerts[ps.tris[t * 3]], ps.worldVerts[ps.tris[t * 3 + 1]], ps.worldVerts[ps.tris[t * 3 + 2]], spacing);
                total += (long)cuts * cuts; // one line per sub-triangle, cuts*cuts per triangle
            }
        }
        return total;
    }

    int BuildPart(PartSource ps, float spacing, int triStride)
    {
        List<Vector3> pos = new List<Vector3>();
        List<Vector3> nrm = new List<Vector3>();
        List<Vector4> tan = new List<Vector4>();
        List<Vector2> uv = new List<Vector2>();
        List<Vector2> flag = new List<Vector2>();

        // Each sampled triangle is split into cuts*cuts sub-triangles; one line starts at each sub-triangle's centroid.
        int tCount = ps.tris.Length / 3;
        for (int t = 0; t < tCount; t += triStride)
        {
            int ia = ps.tris[t * 3];
            int ib = ps.tris[t * 3 + 1];
            int ic = ps.tris[t * 3 + 2];
            int n = CutsFor(ps.worldVerts[ia], ps.worldVerts[ib], ps.worldVerts[ic], spacing);
            float step = 1f / n;
            // Row i holds n-i upward sub-triangles, sampled at the one-third point, and n-i-1
            // downward ones, sampled at the two-thirds point, for n*n in total. For n = 2 that is
            // 3 up and 1 down.
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n - i; j++)
                {
                    AddSample(ps, ia, ib, ic, (i + 1f / 3f) * step, (j + 1f / 3f) * step, pos, nrm, tan, uv, flag);
                    if (i + j <= n - 2)
                        AddSample(ps, ia, ib, ic, (i + 2f / 3f) * step, (j + 2f / 3f) * step, pos, nrm, tan, uv, flag);
                }
            }
        }
        if (pos.Count == 0) return 0;

        // AddSample always appends two vertices, so sequential indices pair them into one line
        // each.
        int[] indices = new int[pos.Count];
        for (int i = 0; i < indices.Length; i++) indices[i] = i;
        Mesh mesh = new Mesh();
        mesh.name = "NormalLines";
        // 16-bit indices stop at 65535 vertices, roughly 32767 lines.
        if (pos.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(pos);
        mesh.SetNormals(nrm);
        mesh.SetTangents(tan);
        mesh.SetUVs(0, uv);
        mesh.SetUVs(1, flag);
        mesh.SetIndices(indices, MeshTopology.Lines, 0);
        // Both line ends sit on the surface here and are pushed out in the shader; pad the bounds so
        // the lines are not frustum-culled near the silhouette.
        Bounds b = ps.mesh.bounds;
        b.Expand(b.size.magnitude * 0.5f + 0.001f);
        mesh.bounds = b;

        GameObject host = new GameObject("NormalLinesOverlay");
        // worldPositionStays false keeps the local transform at identity, so the mesh-space
        // samples line up with the painted object.
        host.transform.SetParent(ps.pm.ObjectForPainting.transform, false);
        // The painted object's layer is copied so the same cameras render the lines.
        host.layer = ps.pm.ObjectForPainting.layer;
        MeshFilter mf = host.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;
        MeshRenderer mr = host.AddComponent<MeshRenderer>();
        mr.sharedMaterial = GetLineMaterial();
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        Entry entry = new Entry();
        entry.go = host;
        entry.mr = mr;
        entry.pm = ps.pm;
        entry.positional = ps.positional;
        entries.Add(entry);
        // Two vertices per line.
        return pos.Count / 2;
    }

    /// <summary>
    /// Barycentric interpolation: w weights ia, u weights ib and v weights ic, for position,
    /// normal, tangent and UV alike.
    /// </summary>
    static void AddSample(PartSource ps, int ia, int ib, int ic, float u, float v,
        List<Vector3> pos, List<Vector3> nrm, List<Vector4> tan, List<Vector2> uv, List<Vector2> flag)
    {
        float w = 1f - u - v;
        Vector3 p = ps.verts[ia] * w + ps.verts[ib] * u + ps.verts[ic] * v;
        Vector3 n = ps.normals[ia] * w + ps.normals[ib] * u + ps.normals[ic] * v;
        // A near-zero interpolated normal is left unnormalized rather than divided by almost zero.
        if (n.sqrMagnitude > 1e-12f) n.Normalize();

        Vector4 tg = Vector4.zero;
        if (ps.tangents != null)
        {
            Vector4 ta = ps.tangents[ia], tb = ps.tangents[ib], tc = ps.tangents[ic];
            Vector3 dir = new Vector3(ta.x, ta.y, ta.z) * w + new Vector3(tb.x, tb.y, tb.z) * u + new Vector3(tc.x, tc.y, tc.z) * v;
            // Handedness cannot be blended, so it comes from the vertex with the largest weight;
            // the blended direction is left unnormalized.
            float sign = (w >= u && w >= v) ? ta.w : (u >= v ? tb.w : tc.w);
            tg = new Vector4(dir.x, dir.y, dir.z, sign < 0 ? -1f : 1f);
        }
        Vector2 uvec = Vector2.zero;
        if (ps.uvs != null) uvec = ps.uvs[ia] * w + ps.uvs[ib] * u + ps.uvs[ic] * v;

        // Both ends are identical apart from UV1.x, which is 0 for one end and 1 for the other.
        for (int end = 0; end < 2; end++)
        {
            pos.Add(p);
            nrm.Add(n);
            tan.Add(tg);
            uv.Add(uvec);
            flag.Add(new Vector2(end, 0));
        }
    }

    /// <summary>
    /// The material is created once and cached. The shader is looked up in Resources, then by name,
    /// and finally falls back to URP Unlit.
    /// </summary>
    Material GetLineMaterial()
    {
        if (lineMaterial != null) return lineMaterial;
        Shader sh = Resources.Load<Shader>("Shaders/NormalLines");
        if (sh == null) sh = Shader.Find("Hidden/SMP/NormalLines");
        if (sh == null)
        {
            Debug.LogWarning("[NormalLines] shader Resources/Shaders/NormalLines missing");
            sh = Shader.Find("Universal Render Pipeline/Unlit"); // fallback so a material can still be created
        }
        lineMaterial = new Material(sh);
        lineMaterial.name = "NormalLines";
        return lineMaterial;
    }

    void ApplyVisibility()
    {
        for (int i = 0; i < entries.Count; i++)
        {
            Entry e = entries[i];
            if (e == null || e.go == null) continue;
            bool show = linesOn && !captureHidden && !IsSubmeshHidden(e.positional);
            // SetActive is called only when the state changes.
            if (e.go.activeSelf != show) e.go.SetActive(show);
        }
    }

    bool IsSubmeshHidden(int positional)
    {
        SubmeshVisibilityController subs = paintEngine != null ? paintEngine.submeshVisibility : null;
        return subs != null && subs.IsSubmeshHidden(positional);
    }

    /// <summary>
    /// The line mesh is a separate object that destroying the host GameObject does not free, so it
    /// is destroyed explicitly.
    /// </summary>
    void ClearOverlays()
    {
        for (int i = 0; i < entries.Count; i++)
        {
            Entry e = entries[i];
            if (e == null || e.go == null) continue;
            MeshFilter mf = e.go.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) Destroy(mf.sharedMesh);
            Destroy(e.go);
        }
        entries.Clear();
        if (linesOn) needsRebuild = true; // shown-but-empty until the next build lands
    }
}
