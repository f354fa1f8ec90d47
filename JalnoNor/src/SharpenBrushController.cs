/*
 * Runs a drag brush that sharpens the active layer texture of whatever painted part is under the
 * pointer. Update turns pointer input into strokes. A press begins a guarded write and stamps
 * once, or paints from a shift-connect anchor. A drag stamps along segments. A release, orbit
 * navigation, dormancy or deactivation commits the stroke. Each stamp raycasts the model, passes
 * the shared depth gate, resolves the part's PaintManager and draws the mesh into the live layer
 * texture, reading a per-stroke snapshot. It then repeats the draw for mirror candidates. Commit
 * optionally dilates seams and commits each painted manager through the shared guard. The Gate
 * methods drive the same stroke path without pointer input.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// The Sharpen Brush TOOL — a drag-only local-contrast brush that projects
/// screen-space unsharp masking on-model through raster coverage.
/// Placement is the same ray + mirror pipeline as every other brush; all paint mutation
/// flows through LayerWrite to keep undo/tape behavior uniform.
///
/// Sharpening amplifies whatever alpha-blended edges already exist. Once an edge has been
/// composited to a hard colour/colour step, there is no coverage left to contrast, so
/// solid colors can still have hard transitions.
/// </summary>
public class SharpenBrushController : MonoBehaviour, IPaintGateTool
{
    #region State

    [HideInInspector] public PaintMask paintMask;
    [HideInInspector] public StatusBarController statusBar;
    [HideInInspector] public AppManager appManager;
    [HideInInspector] public Camera viewCamera;
    [HideInInspector] public PaintEngine paintEngine;
    [HideInInspector] public LayerManager layerManager;
    [HideInInspector] public OrbitCamera orbitCamera;
    [HideInInspector] public PaintInputBlocker paintInputBlocker;
    [HideInInspector] public UIDocument uiDocument;
    [HideInInspector] public DecalSettings brushSettings;
    [HideInInspector] public DecalBrushController seamFixBrush;
    [HideInInspector] public ShiftStrokeModifier shiftStroke;
    [HideInInspector] public StrokeDepthLock depthLock;

    /// <summary>The write guard for this tool (begin/touch/refuse/restore/
    /// commit/release).</summary>
    public LayerWrite guard = new LayerWrite();

    /// <summary>
    /// Update does nothing while this is false. SetActive is the path that also clears stroke state
    /// when it turns off.
    /// </summary>
    public bool sharpenActive = false;

    /// <summary>
    /// Amount (0..1) is scaled by maxStrength into the shader strength. Falloff (0..1) maps
    /// inversely to hardness. The detail radius is sent as at least 1 texel.
    /// </summary>
    public float sharpenAmount = 0.5f;
    public float sharpenFalloff = 0.5f;
    public float maxStrength = 2.5f;
    public float detailRadiusTexels = 1.5f;

    private Material projectMaterial;
    /// <summary>
    /// True from a stroke's first successful stamp until CommitPaint. Every commit call is guarded
    /// on it.
    /// </summary>
    private bool strokePainting = false;
    /// <summary>
    /// Mirrors orbitCamera.blockInput, so LockCamera writes only when the state actually changes.
    /// </summary>
    private bool cameraLocked = false;
    /// <summary>
    /// Start of the next drag segment, and the point handed to shiftStroke when the stroke ends.
    /// </summary>
    private Vector2 lastPaintScreen;

    // Pre-stroke layer-texture snapshots, one per affected PaintManager; released
    // when the stroke commits.
    private readonly Dictionary<PaintManager, RenderTexture> snapshots = new Dictionary<PaintManager, RenderTexture>();

    // Screen-space brush radius of the last applied stamp (pixels), used to space
    // the stamps along a segment.
    private float lastRadiusPx = 32f;

    /// <summary>
    /// Managers drawn into during the current stroke. Because it is a set, a part hit by many
    /// stamps is re-rendered and committed once per pass.
    /// </summary>
    private readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>();

    /// <summary>
    /// Reused buffer for mirror-candidate enumeration across all stamps.
    /// </summary>
    private readonly List<PaintMirrorCandidate> mirrorScratch = new List<PaintMirrorCandidate>();

    /// <summary>
    /// Values overridden by GateTestBegin and put back by GateTestEnd.
    /// </summary>
    private float gateSaved_sharpenAmount;
    private float gateSavedOpacity = 1f;

    #endregion

    #region External API

    /// <summary>
    /// Turning off commits any open stroke, unlocks the camera and frees snapshots. Turning on only
    /// sets the flags.
    /// </summary>
    public void SetActive(bool on)
    {
        sharpenActive = on;
        if (paintInputBlocker != null) paintInputBlocker.sharpenBrushActive = on;
        if (!on)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            ReleaseSnapshots();
        }
    }

    #endregion

    #region Input

    private void Update()
    {
        // Pointer-only: sharpening is a continuous drag brush (not a single pen click),
        // so it reads the shared mouse/stylus pointer directly.
        if (!sharpenActive) return;
        // Dormant tools and non-painting app states end any open stroke and unlock the camera, but
        // leave the tool active.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting ||
            paintEngine == null || layerManager == null)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }
        // Falls back to the main camera lazily and keeps it once found.
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;

        if (!PointerInput.HasDevice()) return;
        Vector2 pos = PointerInput.Position();
        // Only painting positions use the shift constraint. Navigation, magic-area and UI checks
        // below use the raw pointer.
        Vector2 effectivePos = shiftStroke != null ? shiftStroke.Constrain(pos) : pos;

        bool navigating = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering ||
                                                  orbitCamera.paintSuppressedByNav);
        bool inMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(pos);

        // A stroke starts only when the press lands off navigation, the magic area and UI. If
        // neither branch paints anything, strokePainting stays false and drag frames are ignored.
        if (PointerInput.WasPressedThisFrame() &&
            !navigating && !inMagicArea && !IsPointerOverUI(pos))
        {
            Guard().Begin();
            Vector2 anchor;
            // Order matters: paint the segment from the remembered anchor to
            // effectivePos BEFORE BeginStroke moves that anchor to effectivePos.
            if (shiftStroke != null && shiftStroke.TakeConnectAnchor(out anchor))
            {
                PaintSegment(anchor, effectivePos);
                strokePainting = true;
                lastPaintScreen = effectivePos;
                LockCamera(true);
                RenderPainted();
            }
            else if (ProjectPaintAt(effectivePos))
            {
                strokePainting = true;
                lastPaintScreen = effectivePos;
                LockCamera(true);
                RenderPainted();
            }
            if (shiftStroke != null) shiftStroke.BeginStroke(effectivePos);
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            // Orbit navigation during a drag ends the stroke instead of stamping.
            if (navigating)
            {
                CommitPaint();
                LockCamera(false);
                return;
            }
            PaintSegment(lastPaintScreen, effectivePos);
            lastPaintScreen = effectivePos;
            RenderPainted();
        }
        // Checked separately from the branches above, so the final segment to the release point is
        // stamped before committing.
        if (PointerInput.WasReleasedThisFrame() && !PointerInput.IsPressed() && strokePainting)
        {
            PaintSegment(lastPaintScreen, effectivePos);
            lastPaintScreen = effectivePos;
            CommitPaint();
            LockCamera(false);
        }
    }

    private void OnDisable()
    {
        if (strokePainting) CommitPaint();
        LockCamera(false);
        ReleaseSnapshots();
    }

    #endregion

    #region Brush Pipeline

    /// <summary>
    /// Example: with lastRadiusPx 32, spacing is 16. A 100 px drag gives ceil(6.25) = 7 stamps at
    /// fractions 1/7 through 7/7. The start point is skipped because the previous stamp already
    /// covered it.
    /// </summary>
    private void PaintSegment(Vector2 from, Vector2 to)
    {
        // Stamps are spaced at half the screen radius (at least 6 px),
        // with at most 1024 stamps per segment.
        float spacing = Mathf.Max(6f, lastRadiusPx * 0.5f);
        int steps = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(from, to) / Mathf.Max(0.5f, spacing)), 1, 1024);
        for (int i = 1; i <= steps; i++)
        {
            ProjectPaintAt(Vector2.Lerp(from, to, (float)i / steps));
        }
    }

    /// <summary>
    /// One-pass on-model projection at a screen position, unfold-independent.
    /// Mirrors the decal engine's ray + mirror-candidate structure but projects
    /// through the view camera directly instead of flattening to UV space.
    /// </summary>
    private bool ProjectPaintAt(Vector2 screenPos)
    {
        // While tape authoring is active, the stamp is refused, the refusal is counted under this
        // tool's name, and nothing is drawn.
        if (Guard().TapeAuthoring()) { guard.NoteRefusal("Sharpen"); return false; }

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        // Prefers the paint engine's raycast and falls back to physics. Both use the same paint
        // raycast mask.
        if (!(paintEngine != null
                ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
                : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())))
            return false;
        // The triangle index is needed for the submesh lookup. It is negative for hits that are
        // not on a mesh collider.
        if (hit.triangleIndex < 0 || hit.collider == null)
            return false;

        // Sharpen is a view-projected local-contrast operation, so it obeys the same
        // whole-stroke depth gate as every projected paint tool.
        if (!StrokeDepthLock.Gate(depthLock, hit.point, hit.normal,
            brushSettings != null ? brushSettings.radius : 0.5f))
            return false;

        var hitGo = hit.collider.gameObject;
        var mesh = GetHitMesh(hit);
        if (mesh == null)
            return false;

        // The hit triangle's submesh chooses which PaintManager on that object owns the texture.
        int submeshIndex = SubMeshFromTriangle(mesh, hit.triangleIndex);
        PaintManager basePm = ResolvePaintManager(hitGo, submeshIndex);
        if (basePm == null)
            return false;

        if (!EnsureProjectMaterial())
            return false;

        // Stored on every stamp, so segment spacing follows the brush's current on-screen size as
        // depth changes.
        float brushRadiusPx = ScreenRadiusPx(hit.point);
        lastRadiusPx = brushRadiusPx;

        // The shader gets the camera's view-projection matrix and pixel rect alongside the brush
        // center and radius in screen pixels. Stamp placement is therefore expressed in screen
        // space.
        var vp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        var vpr = viewCamera.pixelRect;
        projectMaterial.SetMatrix("_CamVP", vp);
        projectMaterial.SetVector("_ViewportRect", new Vector4(vpr.x, vpr.y, vpr.width, vpr.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", brushRadiusPx);
        projectMaterial.SetFloat("_BrushHardness", HardnessFromFalloff());
        projectMaterial.SetFloat("_Amount", StrengthFromAmount());
        projectMaterial.SetFloat("_DetailRadius", Mathf.Max(1f, detailRadiusTexels));
        // Scale effectiveness by the shared brush opacity.
        projectMaterial.SetFloat("_Opacity", PaintOpacity());

        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);

        // These material settings are shared by the base draw and every mirror draw. DrawOnPart
        // rewrites only the source texture and texel size per part. The result is true if any part
        // was drawn.
        bool painted = DrawOnPart(basePm, mesh, hitGo.transform.localToWorldMatrix);
        PaintGate.ForEachMirrorRaster(paintEngine, viewCamera, ray, hit,
            brushSettings != null ? brushSettings.radius : 0.5f, mirrorScratch,
            (c, cMesh, cObjToWorld) => { if (DrawOnPart(c.pm, cMesh, cObjToWorld)) painted = true; });
        return painted;
    }

    /// <summary>
    /// Reads the pre-stroke snapshot and writes the live layer texture. Each stamp therefore works
    /// from the unchanged pre-stroke texels, not from the output of earlier stamps.
    /// </summary>
    private bool DrawOnPart(PaintManager pm, Mesh mesh, Matrix4x4 objToWorld)
    {
        if (pm == null || mesh == null) return false;
        var rt = layerManager.GetActiveLayerRenderTexture(pm);
        if (rt == null) return false;
        var snapshot = SourceSnapshot(pm, rt);
        if (snapshot == null) return false;

        float texW = Mathf.Max(1, rt.width);
        float texH = Mathf.Max(1, rt.height);
        projectMaterial.SetTexture("_MainTex", snapshot);
        projectMaterial.SetVector("_TexelSize", new Vector4(1f / texW, 1f / texH, texW, texH));

        // Clamps the stored submesh into the mesh's range. For example, SubMesh 3 on a two-submesh
        // mesh draws submesh 1.
        int submeshIndex = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        // Registers the layer with the guard before the draw changes it.
        Guard().Touch(pm, rt);
        // The previous render target is saved and restored around the immediate-mode draw, so the
        // surrounding rendering keeps its target.
        var prevRT = RenderTexture.active;
        RenderTexture.active = rt;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, objToWorld, submeshIndex);
        RenderTexture.active = prevRT;

        // Regenerates mips so lower mip levels match the freshly drawn texels.
        if (rt.useMipMap) rt.GenerateMips();
        paintedPms.Add(pm);
        return true;
    }

    /// <summary>
    /// Pre-stroke snapshot of the active layer, taken on first touch per layer and
    /// retaken whenever the layer texture size changes.
    /// </summary>
    private RenderTexture SourceSnapshot(PaintManager pm, RenderTexture rt)
    {
        RenderTexture snap;
        // The null check treats a missing entry and a null texture the same way, so either one
        // gets a fresh snapshot.
        bool existed = snapshots.TryGetValue(pm, out snap) && snap != null;
        if (existed && snap.width == rt.width && snap.height == rt.height)
            return snap;
        // On a size change, the old temporary is released and the snapshot is retaken from the
        // current contents. Those contents may already include this stroke's earlier stamps.
        if (existed) RenderTexture.ReleaseTemporary(snap);
        snap = RenderTexture.GetTemporary(rt.descriptor);
        snapshots[pm] = snap;
        Graphics.Blit(rt, snap);
        if (snap.useMipMap) snap.GenerateMips();
        return snap;
    }

    private void ReleaseSnapshots()
    {
        foreach (var snap in snapshots.Values)
            if (snap != null) RenderTexture.ReleaseTemporary(snap);
        snapshots.Clear();
    }

    /// <summary>
    /// Example: amount 0.5 with maxStrength 2.5 gives 1.25. Amount is clamped to 0..1, and a
    /// negative maxStrength gives 0.
    /// </summary>
    private float StrengthFromAmount()
    {
        return Mathf.Clamp01(sharpenAmount) * Mathf.Max(0f, maxStrength);
    }

    /// <summary>
    /// Falloff 0 gives hardness 0.98, 1 gives 0.05, and 0.5 gives 0.515.
    /// </summary>
    private float HardnessFromFalloff()
    {
        return Mathf.Lerp(0.98f, 0.05f,
            Mathf.Clamp01(sharpenFalloff));
    }

    private float PaintOpacity()
    {
        return brushSettings != null ? Mathf.Clamp01(brushSettings.opacity) : 1f;
    }

    /// <summary>Screen-space brush radius in pixels: project the world-space radius
    /// perpendicular to the view at the hit depth through the camera.</summary>
    private float ScreenRadiusPx(Vector3 hitPoint)
    {
        // Falls back to 0.25 world units when no brush settings are linked.
        float worldR = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 a = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 b = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * worldR);
        // Measured along the camera's right axis at the hit depth and floored at 4 px. A radius
        // that projects to 2.3 px is used as 4.
        return Mathf.Max(4f, Vector2.Distance(a, b));
    }

    /// <summary>
    /// Called every frame of a stroke. Each painted, initialized manager is restored to its live
    /// layer through the guard and rendered.
    /// </summary>
    private void RenderPainted()
    {
        foreach (var pm in paintedPms)
        {
            if (pm == null || !pm.Initialized) continue;
            Guard().RestoreLive(pm);
            pm.Render();
        }
    }

    /// <summary>
    /// Dilation runs before Commit so the committed layer includes the seam fill. The guard is
    /// released once after all managers, and then stroke state and snapshots are cleared.
    /// </summary>
    private void CommitPaint()
    {
        bool autoSeamFix = AutoSeamFixEnabled();
        foreach (var pm in paintedPms)
        {
            if (layerManager == null || pm == null) continue;
            if (autoSeamFix)
            {
                var rt = layerManager.GetActiveLayerRenderTexture(pm);
                var dilateMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && dilateMesh != null)
                {
                    PaintIn3D.CwDilate.Dilate(rt, dilateMesh, 0,
                        UserPreferences.GetSeamFixSize(), pm.SubMesh);
                }
            }
            Guard().Commit(pm);
        }
        guard.Release();
        if (shiftStroke != null)
        {
            // A stroke that painted nothing cancels the shift stroke instead of recording an end
            // point.
            if (paintedPms.Count > 0) shiftStroke.NoteStrokeEnd(lastPaintScreen);
            else shiftStroke.CancelStroke();
        }
        paintedPms.Clear();
        strokePainting = false;
        ReleaseSnapshots();
    }

    private bool AutoSeamFixEnabled()
    {
        // A linked decal brush's seam-fix toggle wins over the stored preference.
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    #endregion

    #region Camera Lock

    /// <summary>
    /// No-op when the state is unchanged, so repeated unlocks leave the orbit camera's input flag
    /// untouched.
    /// </summary>
    private void LockCamera(bool on)
    {
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    #endregion

    #region Helpers

    private bool EnsureProjectMaterial()
    {
        // The material is created once and reused by every stamp, then destroyed in OnDestroy.
        // HideAndDontSave keeps it out of the hierarchy and out of saved scenes.
        if (projectMaterial != null) return true;
        var shader = Shader.Find("Hidden/SMP/SharpenBrushProject");
        if (shader == null)
        {
            Debug.LogError("[SharpenBrushController] Shader 'Hidden/SMP/SharpenBrushProject' not found. " +
                "Add Assets/Resources/Shaders/SharpenBrushProject.shader to the build (Always Included Shaders).");
            return false;
        }
        projectMaterial = new Material(shader);
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // The y value is flipped because pointer positions count from the bottom of the screen,
        // while the panel conversion expects a top-left origin.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any picked element counts as being over UI, which blocks a stroke from starting.
        return panel.Pick(panelPos) != null;
    }

    private PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        return PaintGate.Resolve(paintEngine, hitGo, submesh);
    }

    private static Mesh GetHitMesh(RaycastHit hit)
    {
        return PaintGate.HitMesh(hit);
    }

    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        return PaintGate.SubmeshOf(mesh, triangleIndex);
    }

    /// <summary>
    /// Copies the current references into the guard on every call, so wiring assigned after
    /// construction is always used.
    /// </summary>
    private LayerWrite Guard()
    {
        guard.layerManager = layerManager;
        guard.paintMask = paintMask;
        guard.statusBar = statusBar;
        return guard;
    }

    #endregion

    #region Gate adapter methods

    public string GateToolName { get { return "Sharpen"; } }
    public string GateNotReady() { return null; } // no ready panel to hide
    public bool GateToolActive { get { return sharpenActive; } }
    public Camera GateCamera { get { return viewCamera != null ? viewCamera : Camera.main; } }
    public int GateTapeRefusals { get { return guard.refusals; } }
    public bool GateAuthorsTape { get { return false; } }

    // No co-written pair (never authors hue, dirt, or a second texture).
    public string GateExtraName { get { return null; } }
    public RenderTexture GateExtraTarget(PaintManager albedoPm) { return null; }

    /// <summary>
    /// Sharpen writes the albedo manager's color map itself and takes part in mirroring.
    /// </summary>
    public string GateMapName { get { return "Color"; } }
    public bool GateMirrors => true;
    public PaintManager GateTargetFor(PaintManager albedoPm) { return albedoPm; }

    // Test strokes run at full amount and full opacity; the previous values are restored afterwards.
    public void GateTestBegin()
    {
        gateSaved_sharpenAmount = sharpenAmount;
        sharpenAmount = 1f;
        if (brushSettings != null)
        {
            gateSavedOpacity = brushSettings.opacity;
            brushSettings.opacity = 1f;
        }
    }
    public void GateTestEnd()
    {
        sharpenAmount = gateSaved_sharpenAmount;
        if (brushSettings != null)
            brushSettings.opacity = gateSavedOpacity;
    }

    /// <summary>
    /// Follows the press path without pointer, UI, navigation or camera-lock handling. Any open
    /// stroke is committed first.
    /// </summary>
    public void GateStrokeBegin(Vector2 at)
    {
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || paintEngine == null || layerManager == null) return;
        if (strokePainting) CommitPaint();
        Guard().Begin();
        lastPaintScreen = at;
        if (ProjectPaintAt(at)) strokePainting = true;
        RenderPainted();
    }
    /// <summary>
    /// Ignored unless GateStrokeBegin's first stamp painted something.
    /// </summary>
    public void GateStrokeTo(Vector2 to)
    {
        if (!strokePainting) return;
        PaintSegment(lastPaintScreen, to);
        lastPaintScreen = to;
        RenderPainted();
    }
    public void GateStrokeEnd()
    {
        if (strokePainting) CommitPaint();
    }

    #endregion

    #region Cleanup

    /// <summary>
    /// Releases the guard and snapshot textures and destroys the lazily created material.
    /// </summary>
    private void OnDestroy()
    {
        guard.Release();
        ReleaseSnapshots();
        if (projectMaterial != null) Destroy(projectMaterial);
    }

    #endregion
}
