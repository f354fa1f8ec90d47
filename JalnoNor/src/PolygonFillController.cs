/*
 * Fills whole mesh triangles near the pointer into per-submesh render textures while the pointer
 * is held, then commits the result when the stroke ends. Update, or the Gate* methods for scripted
 * strokes, start a stroke with Guard().Begin and FillAt, extend it with FillSegment, which samples
 * evenly along the pointer path, and close it with EndStroke. FillAt raycasts, caches the hit
 * mesh, tests every triangle against a world-space sphere, resolves a PaintManager per submesh and
 * draws each selected triangle at its UV location, either as flat color or through the triplanar
 * pattern material. The per-stroke state (touchedPms, filledThisStroke, the recorded stroke
 * triangles and the LayerWrite guard) is shared by these calls and is cleared only in EndStroke.
 * The recorded triangles feed the material or plain-channel fan-out when the stroke is committed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

// Polygon fill tool: while the pointer is held, every triangle of the hit mesh that
// lies within a sphere around the cursor's mesh point is filled whole, with the brush
// color or (with tiling on) a triplanar pattern texture. In mask edit mode the mask is
// raised instead. The stroke is committed on release.
public class PolygonFillController : MonoBehaviour, IPaintGateTool
{
    // Set while a scripted gate stroke owns the cursor; Update stays idle meanwhile.
    public bool gateScripted;
    public StatusBarController statusBar;
    public PaintEngine paintEngine;

    /// <summary>
    /// Shared for the whole stroke: Begin at the start, Touch for each texture before it is
    /// written, RestoreLive before each render, Commit at the end, and Release in EndStroke and
    /// OnDestroy. Reach it through Guard() so its references are current.
    /// </summary>
    public LayerWrite guard = new LayerWrite();
    public LayerManager layerManager;
    public AppManager appManager;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public bool fillActive;

    public PaintMask paintMask;

    public MaterialBucketFill materialFill;

    public PlainFillChannels plainFill;
    public DecalSettings settings;
    private UnityEngine.UIElements.UIDocument uiDocument;
    private Material fillMaterial;

    /// <summary>
    /// Used only when settings is null (see GetSphereRadius).
    /// </summary>
    public float fillRadius = 0.25f;
    public float minSampleSpacingPixels = 6f;
    /// <summary>
    /// Caps the samples taken by one FillSegment call, so a drag longer than the cap times the
    /// spacing gets wider gaps between samples.
    /// </summary>
    public int maxSamplesPerFrame = 1024;

    private bool strokeActive;
    /// <summary>
    /// Start point of the next FillSegment, so consecutive frames sample one continuous path.
    /// </summary>
    private Vector2 lastSampleScreen;

    /// <summary>
    /// Textures written during this stroke; they are rendered each frame and committed in
    /// EndStroke.
    /// </summary>
    private readonly HashSet<PaintManager> touchedPms = new HashSet<PaintManager>();
    /// <summary>
    /// Keyed by (paint manager id, triangle index), so a triangle reached by several samples is
    /// drawn and recorded only once per stroke.
    /// </summary>
    private readonly HashSet<(long, int)> filledThisStroke = new HashSet<(long, int)>();
    /// <summary>
    /// Keyed by submesh alone, so it is cleared at the start of every FillAt and only describes the
    /// object hit by that call.
    /// </summary>
    private readonly Dictionary<int, PaintManager> pmBySubmesh = new Dictionary<int, PaintManager>();

    // Mesh cache for the last hit mesh (triangles, local and world vertices, uv0).
    private Mesh cachedMesh;
    private int[] cachedTriangles;
    private Vector3[] cachedLocalVerts;
    private Vector3[] cachedWorldVerts;
    private Matrix4x4 cachedMatrix;
    /// <summary>
    /// Reused list, refilled by Mesh.GetUVs whenever the cached mesh changes.
    /// </summary>
    private readonly List<Vector2> cachedUVs = new List<Vector2>();

    // Pattern material for the tiling fill: world positions ride uv0, the plane normal uv1.
    private Material patternMaterial;
    /// <summary>
    /// Creates the pattern material lazily. Returns false when the shader is missing, and FillAt
    /// then falls back to the flat color fill.
    /// </summary>
    private bool EnsurePatternMaterial()
    {
        if (patternMaterial != null) return true;
        Shader shader = Shader.Find("Hidden/SMP/PolyFillTriplanar");
        if (shader == null)
        {
            Debug.LogError("[PolygonFillController] Shader 'Hidden/SMP/PolyFillTriplanar' not found.");
            return false;
        }
        patternMaterial = new Material(shader);
        // Not saved with the scene; OnDestroy destroys it.
        patternMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }
    /// <summary>
    /// Runs on every tiling FillAt, so settings changed mid-stroke take effect on the next sample.
    /// A tile size of zero or below is raised to 0.0001.
    /// </summary>
    private void ConfigurePatternMaterial()
    {
        if (layerManager == null || patternMaterial == null) return;
        Color c = paintEngine != null ? paintEngine.brushColor : settings.color;
        // RGB only, alpha 1; opacity is passed separately.
        Color tint = new Color(c.r, c.g, c.b, 1f);
        layerManager.ConfigurePatternMaterial(patternMaterial, settings.patternTexture,
            tint, Mathf.Max(0.0001f, settings.tileSize),
            LayerManager.TextureFillMode.Triplanar, Vector3.up,
            settings.tileOffset, Mathf.Clamp01(settings.opacity));
    }
    /// <summary>
    /// Vertex positions are the UVs, drawn under GL.LoadOrtho, so the triangle lands where the
    /// unwrap places it. The world positions travel as texcoord 0 for the triplanar lookup.
    /// </summary>
    private void FillTriangleTextured(RenderTexture rt, Vector2 uv0, Vector2 uv1, Vector2 uv2,
                                      Vector3 w0, Vector3 w1, Vector3 w2)
    {
        Vector3 n = Vector3.Cross(w1 - w0, w2 - w0);
        // A degenerate triangle has a near-zero cross product and cannot be normalised, so it uses
        // the up vector.
        n = n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
        // The previous active target and sRGB write state are restored afterwards, so rendering
        // outside this call is unaffected.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        bool prevSrgb = GL.sRGBWrite;
        GL.sRGBWrite = rt.sRGB;

        GL.PushMatrix();
        GL.LoadOrtho();
        patternMaterial.SetPass(0);
        GL.Begin(GL.TRIANGLES);
        GL.MultiTexCoord3(1, n.x, n.y, n.z);              // the plane normal (shared by vertices)
        GL.MultiTexCoord3(0, w0.x, w0.y, w0.z); GL.Vertex3(uv0.x, uv0.y, 0f);
        GL.MultiTexCoord3(0, w1.x, w1.y, w1.z); GL.Vertex3(uv1.x, uv1.y, 0f);
        GL.MultiTexCoord3(0, w2.x, w2.y, w2.z); GL.Vertex3(uv2.x, uv2.y, 0f);
        GL.End();
        GL.PopMatrix();
        GL.sRGBWrite = prevSrgb;

        RenderTexture.active = prev;
        // Mips are rebuilt so that lower mip levels show the new fill.
        if (rt.useMipMap) rt.GenerateMips();
    }

    /// <summary>
    /// Without a document, IsPointerOverUI always returns false.
    /// </summary>
    public void Initialize(UnityEngine.UIElements.UIDocument doc)
    {
        uiDocument = doc;
        if (viewCamera == null) viewCamera = Camera.main;
    }

    public void SetActive(bool on)
    {
        fillActive = on;
        if (paintInputBlocker != null) paintInputBlocker.fillToolActive = on;
        // Turning the tool off commits any open stroke rather than leaving it pending.
        if (!on) EndStroke();
    }

    public bool UsesTextureFill()
        => settings != null && settings.tiling && settings.patternTexture != null;

    // Click and hold: a press on the canvas starts a stroke that keeps filling along
    // the pointer's path until the button is released.
    private void Update()
    {
        if (!fillActive) return;
        if (gateScripted) return;
        // Dormant tools end the stroke, so its writes are committed, not left open.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { EndStroke(); return; }

        // Not painting: release any open stroke.
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting
            || paintEngine == null || !paintEngine.isPainting) { EndStroke(); return; }

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || !PointerInput.HasDevice()) return;
        bool navBusy = orbitCamera != null
            && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        Vector2 pointerScreen = PointerInput.Position();
        bool pressing = PointerInput.IsPressed();
        bool pointerOverUi = IsPointerOverUI(pointerScreen);

        // Only a fresh press can start a stroke. If the press misses the mesh, holding and
        // dragging onto it later does not start one.
        if (PointerInput.WasPressedThisFrame())
        {
            if (navBusy || pointerOverUi || (orbitCamera != null && orbitCamera.IsInMagicArea(pointerScreen)))
            {
                if (strokeActive) EndStroke();
                return;
            }

            // The offset is rolled once per stroke, before the first fill, so it stays fixed for
            // the rest of the stroke.
            if (UsesTextureFill()) settings.RollTileOffset();
            Guard().Begin();
            if (FillAt(pointerScreen))
            {
                strokeActive = true;
                lastSampleScreen = pointerScreen;
                RenderTouched();
            }
        }
        else if (strokeActive)
        {
            if (!pressing)
            {
                // Sample up to the release position before committing.
                if (!navBusy && !pointerOverUi) { FillSegment(lastSampleScreen, pointerScreen); RenderTouched(); }
                EndStroke();
            }
            else if (navBusy) EndStroke();
            else
            {
                FillSegment(lastSampleScreen, pointerScreen);
                lastSampleScreen = pointerScreen;
                RenderTouched();
            }
        }
    }

    /// <summary>
    /// Example: a 40 px move at 6 px spacing gives ceil(6.67) = 7 samples at 1/7 … 7/7. The start
    /// is skipped because it was filled earlier. A zero-length move still samples the end once, and
    /// the spacing is never below 0.5 px.
    /// </summary>
    private void FillSegment(Vector2 from, Vector2 to)
    {
        float spacingPx = SampleSpacingPixels();
        var distance = Vector2.Distance(from, to);
        int steps = Mathf.Clamp(Mathf.CeilToInt(distance / Mathf.Max(0.5f, spacingPx)), 1, maxSamplesPerFrame);
        for (int i = 1; i <= steps; i++)
            FillAt(Vector2.Lerp(from, to, i / (float)steps));
    }

    // Returns false when the ray hit nothing paintable.
    private bool FillAt(Vector2 screenPos)
    {
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        if (!(paintEngine != null
            ? paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out RaycastHit hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))) return false;
        // Unity reports -1 for hits on colliders that are not mesh colliders, so there is no
        // triangle to start from.
        if (hit.triangleIndex < 0) return false;

        var go = hit.collider != null ? hit.collider.gameObject : null;
        var mesh = GetHitMesh(hit);
        // Returning true keeps a stroke alive over hits that have no paintable surface.
        if (go == null || mesh == null) return true; // hit, but no paintable surface this frame
        var xf = hit.collider.transform;
        if (!EnsureMeshCache(mesh, xf)) return true; // hit, but no UV unwrap - nothing to fill

        pmBySubmesh.Clear(); // fresh submesh->paint-manager index for THIS hit mesh
        // Feeds SampleSpacingPixels for the next segment.
        lastHitPoint = hit.point; lastHitValid = true;
        Vector3 center = hit.point;
        float world = GetSphereRadius();
        // The sphere test compares squared distances, so no square root is needed.
        float r2 = world * world;

        bool maskMode = paintMask != null && paintMask.maskEditMode;
        Color color = paintEngine.brushColor;
        // Alpha 1 with the SrcAlpha blend of fillMaterial makes the drawn color replace the texel.
        color.a = 1f;
        if (maskMode) color = new Color(1f, 1f, 1f, 1f); // mask mode: raise the mask

        bool tiling = !maskMode && UsesTextureFill();
        if (tiling && !EnsurePatternMaterial()) tiling = false;
        if (tiling) ConfigurePatternMaterial();

        // When the material fill or the suppressed-albedo path applies outside mask mode, no color
        // is drawn. The triangles are still marked and recorded for EndStroke to hand on.
        bool materialFace = !maskMode && materialFill != null && materialFill.Applies();
        bool plainFace = !maskMode && !materialFace
            && plainFill != null && plainFill.AlbedoSuppressed();

        bool writeColor = maskMode || (!materialFace && !plainFace);

        var hitRenderer = go.GetComponent<Renderer>();

        int triangleCount = cachedTriangles.Length / 3;
        for (int t = 0; t < triangleCount; t++)
        {
            int baseIndex = t * 3;
            int i0 = cachedTriangles[baseIndex];
            int i1 = cachedTriangles[baseIndex + 1];
            int i2 = cachedTriangles[baseIndex + 2];
            // Indices beyond the vertex array are skipped instead of throwing.
            if (i0 >= cachedWorldVerts.Length || i1 >= cachedWorldVerts.Length || i2 >= cachedWorldVerts.Length)
                continue;
            Vector3 w0 = cachedWorldVerts[i0], w1 = cachedWorldVerts[i1], w2 = cachedWorldVerts[i2];
            // The test uses the closest point on the face, so a large triangle with all three
            // vertices outside the sphere is still filled when its face passes within the radius.
            if ((ClosestPointOnTriangle(center, w0, w1, w2) - center).sqrMagnitude > r2)
                continue;

            int submesh = SubMeshFromTriangle(mesh, t);
            PaintManager pm = ResolvePaintManager(go, submesh);
            if (pm == null || paintEngine.IsSubmeshPaintBlocked(pm)) continue;

            // The paint manager id is part of the key because triangle indices repeat across
            // meshes.
            var tagged = (UnityIds.Of(pm), t);
            // Triangles whose vertices have no uv0 entry cannot be placed in texture space and are
            // skipped.
            if (filledThisStroke.Contains(tagged) || i0 >= cachedUVs.Count || i1 >= cachedUVs.Count || i2 >= cachedUVs.Count)
                continue;

            if (writeColor)
            {
                RenderTexture rt = maskMode ? paintMask.GetMaskRT(pm)
                                 : (layerManager != null ? layerManager.GetActiveLayerRenderTexture(pm) : null);
                if (rt == null) continue;

                // Touch is not called in mask mode, where the mask is written through paintMask
                // instead.
                if (!maskMode) Guard().Touch(pm, rt);

                if (tiling)
                {
                    FillTriangleTextured(rt, cachedUVs[i0], cachedUVs[i1], cachedUVs[i2], w0, w1, w2);
                }
                else
                {
                    FillTriangle(rt, cachedUVs[i0], cachedUVs[i1], cachedUVs[i2], color);
                }
                touchedPms.Add(pm);
            }

            // Marked even when no color was written, so the triangle is recorded only once.
            filledThisStroke.Add(tagged);

            if (!maskMode)
            {
                RecordStrokeTriangle(hitRenderer, mesh, submesh, i0, i1, i2);
            }
        }
        return true;
    }

    // Rasterise the triangle into the render texture in UV space.
    private void FillTriangle(RenderTexture rt, Vector2 a, Vector2 b, Vector2 c, Color color)
    {
        EnsureMaterial();
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        bool prevSrgb = GL.sRGBWrite;
        GL.sRGBWrite = rt.sRGB;

        GL.PushMatrix();
        GL.LoadOrtho();
        fillMaterial.SetPass(0);
        GL.Begin(GL.TRIANGLES);
        GL.Color(color.linear);
        GL.Vertex3(a.x, a.y, 0f);
        GL.Vertex3(b.x, b.y, 0f);
        GL.Vertex3(c.x, c.y, 0f);
        GL.End();
        GL.PopMatrix();
        GL.sRGBWrite = prevSrgb;

        RenderTexture.active = prev;
        if (rt.useMipMap) rt.GenerateMips();
    }

    /// <summary>
    /// ZTest Always and Cull 0 draw the triangle whatever its winding in UV space.
    /// </summary>
    private void EnsureMaterial()
    {
        if (fillMaterial != null) return;
        fillMaterial = new Material(Shader.Find("Hidden/Internal-Colored"));
        fillMaterial.hideFlags = HideFlags.HideAndDontSave;
        fillMaterial.SetInt("_ZWrite", 0);
        fillMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        fillMaterial.SetInt("_Cull", 0);
        fillMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        fillMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
    }

    /// <summary>
    /// Outside mask mode, RestoreLive is applied to each touched manager before it renders.
    /// </summary>
    private void RenderTouched()
    {
        bool maskMode = paintMask != null && paintMask.maskEditMode;
        foreach (var pm in touchedPms)
            if (pm != null && pm.Initialized)
            {
                if (!maskMode) Guard().RestoreLive(pm);
                pm.Render();
            }
    }

    // Ends the current stroke: commits the mask edit, or the layer writes plus the
    // material/channel fan-out, then resets the stroke state.
    private void EndStroke()
    {
        bool maskMode = paintMask != null && paintMask.maskEditMode;
        // In mask mode with nothing touched, control falls through to the else branch. There
        // fanOut is false and touchedPms is empty, so nothing is committed.
        if (touchedPms.Count > 0 & maskMode)
            paintMask.CommitTapeEdit();
        else
        {
            // Auto seam fix defaults to on when no preference is stored.
            bool seamFix = UserPreferences.GetAutoSeamFix(true);

            // Stroke triangles are recorded only outside mask mode, so this is false for mask
            // strokes.
            bool strokeHadChannels = strokeRenderers.Count > 0;
            if (!maskMode & strokeHadChannels && materialFill != null && materialFill.Applies())
            {
                // In this branch the recorded triangles go to the material fill as per-renderer
                // components.
                materialFill.FillComponents(BuildStrokeComponents(), seamFix);
            }
            else
            {
                bool fanOut = !maskMode & strokeHadChannels
                    && plainFill != null && plainFill.Applies();
                bool runUndoGroup = fanOut && paintEngine != null;
                // The whole stroke close goes into one undo group.
                if (runUndoGroup) paintEngine.BeginUndoGroup(true);
                try
                {
                    if (touchedPms.Count > 0 && layerManager != null)
                    {
                        foreach (var pm in touchedPms)
                            Guard().Commit(pm, seamFix);
                    }

                    if (fanOut)
                        FanOutStrokeChannels(seamFix);
                }
                finally { if (runUndoGroup) paintEngine.EndUndoGroup(true); }
            }
        }
        // All per-stroke state is reset here, so the next press starts fresh.
        guard.Release();
        touchedPms.Clear();
        filledThisStroke.Clear();
        pmBySubmesh.Clear();
        ClearStrokeTriangles();
        strokeActive = false;
        lastHitValid = false; // a new stroke starts a fresh spacing measurement
    }

    // The stroke's filled triangles, kept per renderer, indexed [submesh] -> indices.
    private readonly List<Renderer> strokeRenderers = new List<Renderer>();
    /// <summary>
    /// Parallel to strokeRenderers and strokeTriangles: the same index refers to the same renderer.
    /// </summary>
    private readonly List<Mesh> strokeMeshes = new List<Mesh>();
    private readonly List<List<int>[]> strokeTriangles = new List<List<int>[]>();

    /// <summary>
    /// Finds the renderer's slot by linear search or adds one sized to the mesh's submesh count (at
    /// least 1). A submesh outside that range is dropped.
    /// </summary>
    private void RecordStrokeTriangle(Renderer rend, Mesh mesh, int submesh, int i0, int i1, int i2)
    {
        if (rend == null || mesh == null) return;
        int index = -1;
        for (int i = 0; i < strokeRenderers.Count; i++)
        {
            if (strokeRenderers[i] == rend) { index = i; break; }
        }
        if (index < 0)
        {
            int count = Mathf.Max(1, mesh.subMeshCount);
            var perSubmesh = new List<int>[count];
            for (int s = 0; s < count; s++) perSubmesh[s] = new List<int>();
            strokeRenderers.Add(rend);
            strokeMeshes.Add(mesh);
            strokeTriangles.Add(perSubmesh);
            index = strokeRenderers.Count - 1;
        }
        var lists = strokeTriangles[index];
        if (submesh < 0 || submesh >= lists.Length) return;
        lists[submesh].Add(i0);
        lists[submesh].Add(i1);
        lists[submesh].Add(i2);
    }

    /// <summary>
    /// Hands over the same per-submesh list arrays, not copies.
    /// </summary>
    private List<MeshComponentResolver.HitComponent> BuildStrokeComponents()
    {
        var components = new List<MeshComponentResolver.HitComponent>();
        for (int i = 0; i < strokeRenderers.Count; i++)
        {
            var rend = strokeRenderers[i];
            if (rend == null) continue;
            var component = new MeshComponentResolver.HitComponent();
            component.renderer = rend;
            component.mesh = strokeMeshes[i];
            component.transform = rend.transform;
            component.triangleIndicesPerSubmesh = strokeTriangles[i];
            component.submeshCount = strokeTriangles[i].Length;
            components.Add(component);
        }
        return components;
    }

    /// <summary>
    /// Each renderer's triangles are fanned out separately, and destroyed renderers are skipped.
    /// </summary>
    private void FanOutStrokeChannels(bool seamFix)
    {
        for (int i = 0; i < strokeRenderers.Count; i++)
        {
            var rend = strokeRenderers[i];
            if (rend == null) continue;
            plainFill.FanOut(rend, strokeMeshes[i], strokeTriangles[i], seamFix);
        }
    }

    private void ClearStrokeTriangles()
    {
        strokeRenderers.Clear();
        strokeMeshes.Clear();
        strokeTriangles.Clear();
    }

    // The last hit point, used to turn the sphere radius into a screen-space sample spacing.
    private bool lastHitValid;
    private Vector3 lastHitPoint;

    /// <summary>
    /// Half the sphere's projected radius, never below minSampleSpacingPixels. Example: a radius
    /// spanning 40 px gives 20 px spacing; one spanning 8 px gives 4, which is raised to 6.
    /// </summary>
    private float SampleSpacingPixels()
    {
        if (!lastHitValid || viewCamera == null) return minSampleSpacingPixels;
        Vector3 centerScreen = viewCamera.WorldToScreenPoint(lastHitPoint);
        Vector3 edgeScreen = viewCamera.WorldToScreenPoint(lastHitPoint + viewCamera.transform.right * GetSphereRadius());
        float radiusPx = Vector2.Distance(centerScreen, edgeScreen);
        return Mathf.Max(minSampleSpacingPixels, radiusPx * 0.5f);
    }

    /// <summary>
    /// A new mesh reloads all arrays. The same mesh under a moved transform only rebuilds the world
    /// vertices. Returns false when the mesh has no triangles or no uv0.
    /// </summary>
    private bool EnsureMeshCache(Mesh mesh, Transform xf)
    {
        Matrix4x4 matrix = xf.localToWorldMatrix;
        if (mesh != cachedMesh)
        {
            cachedMesh = mesh;
            // Mesh.triangles joins every submesh, so index t here is the same triangle index that
            // SubMeshFromTriangle and the stroke key use.
            cachedTriangles = mesh.triangles;
            cachedLocalVerts = mesh.vertices;
            mesh.GetUVs(0, cachedUVs);
            cachedWorldVerts = new Vector3[cachedLocalVerts.Length];
            cachedMatrix = matrix;
            RebuildWorldVerts(matrix);
        }
        else if (matrix != cachedMatrix)
        {
            cachedMatrix = matrix;
            RebuildWorldVerts(matrix);
        }
        return cachedTriangles != null && cachedTriangles.Length >= 3 && cachedWorldVerts != null && cachedUVs.Count > 0;
    }

    private void RebuildWorldVerts(Matrix4x4 m)
    {
        for (int i = 0; i < cachedLocalVerts.Length; i++)
            cachedWorldVerts[i] = m.MultiplyPoint3x4(cachedLocalVerts[i]);
    }

    /// <summary>
    /// Finds the closest point by testing the vertex and edge regions in turn, then falls back to
    /// the barycentric projection onto the face.
    /// </summary>
    private static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ab = b - a;
        Vector3 ac = c - a;
        Vector3 ap = p - a;
        float d1 = Vector3.Dot(ab, ap);
        float d2 = Vector3.Dot(ac, ap);
        // p lies behind both edges that leave a, so a is the closest point.
        if (d1 <= 0f && d2 <= 0f) return a;

        Vector3 bp = p - b;
        float d3 = Vector3.Dot(ab, bp);
        float d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3) return b;

        float vc = d1 * d4 - d3 * d2;
        // p lies beside edge ab, so it is projected onto that edge.
        if (vc <= 0f && d1 >= 0f && d3 <= 0f)
            return a + d1 / (d1 - d3) * ab;

        Vector3 cp = p - c;
        float d5 = Vector3.Dot(ab, cp);
        float d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6) return c;

        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f)
            return a + d2 / (d2 - d6) * ac;

        float va = d3 * d6 - d5 * d4;
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            return b + (d4 - d3) / (d4 - d3 + (d5 - d6)) * (c - b);

        // Interior region: p projects straight onto the face.
        float denom = 1f / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }

    /// <summary>
    /// A null result is cached too, so a submesh without a manager is looked up only once per
    /// FillAt.
    /// </summary>
    private PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        if (pmBySubmesh.TryGetValue(submesh, out PaintManager cached)) return cached;
        PaintManager pm = PaintGate.Find(paintEngine, hitGo, submesh);
        pmBySubmesh[submesh] = pm;
        return pm;
    }

    private static Mesh GetHitMesh(RaycastHit hit)
        => PaintGate.HitMesh(hit);

    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
        => PaintGate.SubmeshOf(mesh, triangleIndex);

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // The y coordinate is flipped because panel coordinates run top-down and screen
        // coordinates bottom-up.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    private LayerWrite Guard()
    {
        guard.layerManager = layerManager;
        guard.paintMask = paintMask;
        guard.statusBar = statusBar;
        return guard;
    }

    public float GetSphereRadius()
        => settings != null ? settings.radius : fillRadius;

    public string GateExtraName => null;
    public RenderTexture GateExtraTarget(PaintManager albedoPm) => null;
    public string GateMapName => "Color";
    public PaintManager GateTargetFor(PaintManager albedoPm) => albedoPm;
    /// <summary>
    /// Returns null when the tool is ready, otherwise the reason it is not.
    /// </summary>
    public string GateNotReady()
    {
        if (materialFill != null && materialFill.Applies())
            return "a PBR material is armed - disarm it (the test checks the plain color fill)";
        if (plainFill != null && plainFill.AlbedoSuppressed())
            return "the Color chip is OFF - turn it on";
        return null;
    }
    public bool GateToolActive => fillActive;
    public bool GateAuthorsTape => true;
    public bool GateMirrors => false;
    public string GateToolName => "Poly Fill";
    public Camera GateCamera => viewCamera != null ? viewCamera : Camera.main;
    public int GateTapeRefusals => guard.refusals;
    public void GateTestBegin() { }
    public void GateTestEnd() { }
    /// <summary>
    /// Sets gateScripted so Update stays idle, and ends any live stroke before starting the
    /// scripted one.
    /// </summary>
    public void GateStrokeBegin(Vector2 at)
    {
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || paintEngine == null) return;
        gateScripted = true; // the cursor belongs to the gate until GateStrokeEnd
        if (strokeActive) EndStroke();
        if (UsesTextureFill()) settings.RollTileOffset();
        Guard().Begin();
        if (FillAt(at))
        {
            strokeActive = true;
            lastSampleScreen = at;
            RenderTouched();
        }
    }
    public void GateStrokeTo(Vector2 to)
    {
        if (!strokeActive) return;
        FillSegment(lastSampleScreen, to);
        lastSampleScreen = to;
        RenderTouched();
    }
    /// <summary>
    /// gateScripted is cleared after EndStroke, so Update does not act during the commit.
    /// </summary>
    public void GateStrokeEnd()
    {
        EndStroke();
        gateScripted = false;
    }

    /// <summary>
    /// Releases the guard and destroys the lazily created materials.
    /// </summary>
    private void OnDestroy()
    {
        guard.Release();
        if (fillMaterial != null) Destroy(fillMaterial);
        if (patternMaterial != null) Destroy(patternMaterial);
    }
}
