/*
 * Paints a halo of the active layer's own texels wherever a stroke lands on a paintable mesh,
 * while the tool is toggled on. Update turns pointer presses, drags and releases into screen-space
 * dabs, and the Gate* methods drive the same path from code. Each dab goes from raycast to part
 * resolution, then through a projection material drawn into the active layer's render texture, or
 * into the emissive pass, on the hit part and its mirror arms. A LayerWrite guard brackets each
 * stroke: Begin before the first dab, Touch before each write, and Commit per part after optional
 * seam dilation. Release and snapshot cleanup come last.
 */
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Halo / "fake glow" tool. Dragging paints the halo of the ACTIVE layer itself
/// around wherever the stroke lands. Size and tightness live in the Option Bar.
/// </summary>
public class GlowBrushController : MonoBehaviour, IPaintGateTool
{
    [Header("Project Paint References")]
    public PaintMask paintMask;
    public StatusBarController statusBar;
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UnityEngine.UIElements.UIDocument uiDocument;
    public DecalSettings brushSettings;
    public DecalBrushController seamFixBrush; // shared SeamFix option-bar state
    public ShiftStrokeModifier shiftStroke;   // Shift: snap to an H/V guide, Ctrl: connect
    public StrokeDepthLock depthLock; // option-bar lock on the hit point
    public GlowOptionBar optionBar;
    public GlowEmissivePass emissivePass; // emissive dab onto the paired glow map

    /// <summary>Glow tool toggle (option-bar state, not persisted).</summary>
    public bool glowActive;

    /// <summary>
    /// Guard() rebinds layerManager, paintMask and statusBar on every call, so all uses go through
    /// it except Release and the refusal count.
    /// </summary>
    [System.NonSerialized] public LayerWrite guard = new LayerWrite(); // layer-write choke point
    /// <summary>
    /// GlowTexels maps this between minGlowTexels and maxGlowTexels: 0.5 gives 2 + 0.5 × 22 = 13
    /// texels.
    /// </summary>
    public float glowAmount = 0.5f;      // 0..1, slider value (glow radius between min and max texels)
    public float glowIntensity = 0.6f;   // 0..1, glow intensity
    public float glowFalloff = 0.7f;     // 0..1, dab softness
    public float minGlowTexels = 2f;
    public float maxGlowTexels = 24f;
    /// <summary>
    /// IntensityAmount multiplies glowIntensity by this value, so the default 0.6 gives 0.6 × 1.5 =
    /// 0.9.
    /// </summary>
    public float maxIntensity = 1.5f;
    public float haloExponent = 1.35f;   // dab core sharpness
    public float haloSpread = 0.9f;      // halo spread
    /// <summary>
    /// ProjectPaintAt sets this per dab. Turning on the emissive route turns dabColor off, and if
    /// SetDab then returns false, neither flag is set and the dab writes nothing.
    /// </summary>
    private bool dabEmit; // this dab ALSO writes the emissive map
    private bool dabColor = true; // this dab writes the active layer

    // One persistent snapshot per targeted part, refreshed once per frame: every
    // dab within a frame samples the same source.
    private readonly Dictionary<PaintManager, RenderTexture> snapshots = new Dictionary<PaintManager, RenderTexture>();
    /// <summary>
    /// Holds Time.frameCount of the last blit per part; SourceSnapshot compares against it to reuse
    /// a copy within one frame.
    /// </summary>
    private readonly Dictionary<PaintManager, int> snapshotFrame = new Dictionary<PaintManager, int>();
    private Material projectMaterial;
    /// <summary>
    /// Becomes true only once a stroke has started; drag, release and commit handling all check it
    /// first.
    /// </summary>
    private bool strokePainting;
    private bool cameraLocked;
    private Vector2 lastPaintScreen;
    /// <summary>
    /// Screen radius of the latest dab that reached the drawing step; PaintSegment uses it to space
    /// the next run of dabs.
    /// </summary>
    private float lastRadiusPx = 32f;
    /// <summary>
    /// RenderPainted re-renders these parts each frame, and CommitPaint seam-fixes and commits each
    /// one once before clearing the set.
    /// </summary>
    private readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>(); // RT committed for SeamFix
    private readonly List<PaintMirrorCandidate> mirrorScratch = new List<PaintMirrorCandidate>(); // ForEachMirrorRaster buffer (reused, no alloc)

    // Gate test: settings saved while a test forces full strength.
    private float gateSaved_glowAmount;
    private float gateSaved_glowIntensity;
    /// <summary>
    /// Restored in GateTestEnd only when brushSettings is present, matching the guarded save in
    /// GateTestBegin.
    /// </summary>
    private float gateSavedOpacity = 1f;

    private void Awake() {
        // Preferences are loaded before the first Update, so the option bar sees the persisted
        // values.
        LoadOptions();
    }

    /// <summary>Pull the glow tool's triad from PlayerPrefs (startup).</summary>
    public void LoadOptions() {
        // Stored values are clamped to 0..1 on load; out-of-range prefs cannot reach the shader
        // math.
        glowAmount = Mathf.Clamp01(UserPreferences.GetGlowAmount(glowAmount));
        glowIntensity = Mathf.Clamp01(UserPreferences.GetGlowIntensity(glowIntensity));
        glowFalloff = Mathf.Clamp01(UserPreferences.GetGlowFalloff(glowFalloff));
    }

    /// <summary>Persist the glow tool's triad.</summary>
    public void SaveOptions() {
        UserPreferences.SaveGlowAmount(glowAmount);
        UserPreferences.SaveGlowIntensity(glowIntensity);
        UserPreferences.SaveGlowFalloff(glowFalloff);
    }

    /// <summary>
    /// Turning the tool off commits an open stroke first, then unlocks the camera and frees the
    /// snapshot textures and the emissive stroke.
    /// </summary>
    public void SetActive(bool on) {
        glowActive = on;
        if (paintInputBlocker != null) paintInputBlocker.glowBrushActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (!on) {
            if (strokePainting) CommitPaint(); // never strand a half-glowed layer
            LockCamera(false);
            ReleaseSnapshots();
        }
    }

    /// <summary>
    /// Per-frame input handling. The order matters: a press returns early, so drag and release are
    /// handled on later frames unless press and release share one frame.
    /// </summary>
    private void Update() {
        if (!glowActive) return;
        // Leaving the tool dormant or leaving the Painting state ends any open stroke, so the
        // guard is never left mid-write.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { if (strokePainting) CommitPaint(); LockCamera(false); return; }
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting ||
            paintEngine == null || layerManager == null) { if (strokePainting) CommitPaint(); LockCamera(false); return; }
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        Vector2 rawPos = PointerInput.Position();
        // The constrained position is used for painting, while nav, magic-area and UI checks use
        // the raw pointer.
        Vector2 pos = shiftStroke != null ? shiftStroke.Constrain(rawPos) : rawPos; // Shift: snaps to a guide
        bool nav = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool inMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(rawPos);

        // A press starts a stroke only outside navigation, the magic area and UI panels.
        if (PointerInput.WasPressedThisFrame() && !nav && !inMagicArea && !IsPointerOverUI(rawPos)) {
            Guard().Begin();

            Vector2 anchor;
            // A connect anchor replaces the usual single dab with a full segment. The stroke is
            // marked started even if that segment hit nothing.
            if (shiftStroke != null && shiftStroke.TakeConnectAnchor(out anchor)) {
                // One line from the previous stroke's final point to here,
                // swept through the SAME per-dab path as a drag.
                PaintSegment(anchor, pos);
                strokePainting = true;
                lastPaintScreen = pos;
                LockCamera(true);
                RenderPainted();
            } else if (ProjectPaintAt(pos)) {
                strokePainting = true;
                lastPaintScreen = pos;
                LockCamera(true);
                RenderPainted();
            } // miss: stroke not started
            // Called on hit and on miss alike, so the modifier tracks the press position either
            // way.
            if (shiftStroke != null) shiftStroke.BeginStroke(pos);
            // A press and release in the same frame would otherwise leave the stroke open, because
            // the return below skips the release branch.
            if (PointerInput.WasReleasedThisFrame() && !PointerInput.IsPressed() && strokePainting) { CommitPaint(); LockCamera(false); }
            return;
        }

        if (PointerInput.IsPressed() && strokePainting) {
            // Navigation starting mid-drag ends the stroke rather than keeping it open.
            if (nav) {
                CommitPaint(); // never strand a half-painted layer for nav
                LockCamera(false);
                return;
            }
            PaintSegment(lastPaintScreen, pos);
            lastPaintScreen = pos;
            RenderPainted();
            return;
        }

        // The release position gets one last segment before committing, so the stroke reaches
        // where the pointer lifted.
        if (PointerInput.WasReleasedThisFrame() && strokePainting) {
            PaintSegment(lastPaintScreen, pos);
            lastPaintScreen = pos;
            CommitPaint();
            LockCamera(false);
        }
    }

    /// <summary>
    /// Disabling commits and frees the same state as SetActive(false).
    /// </summary>
    private void OnDisable() {
        if (strokePainting) CommitPaint();
        LockCamera(false);
        ReleaseSnapshots();
    }

    /// <summary>Radius-spaced fill along one screen segment.</summary>
    private void PaintSegment(Vector2 from, Vector2 to) {
        // Dabs are spaced at half the last screen radius, but never under 6 px. A 40 px radius
        // over a 100 px drag gives 20 px spacing and 5 dabs at 20, 40, 60, 80 and 100 px; i starts
        // at 1, so the start point is not re-dabbed. Steps are capped at 1024.
        float spacing = Mathf.Max(6f, lastRadiusPx * 0.5f);
        int steps = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(from, to) / Mathf.Max(0.5f, spacing)), 1, 1024);
        for (int i = 1; i <= steps; i++)
            ProjectPaintAt(Vector2.Lerp(from, to, i / (float)steps));
    }

    /// <summary>
    /// Builds the halo of the active layer at a screen point: binds the dab to the
    /// projection material, draws it on the hit part and on every mirror arm.
    /// </summary>
    private bool ProjectPaintAt(Vector2 screenPos) {
        // While tape authoring is on, each dab is refused and counted on the guard, which
        // GateTapeRefusals reports.
        if (Guard().TapeAuthoring()) { guard.NoteRefusal("Glow"); return false; }

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        // Raycasts through the paint engine when present, else through physics, both using the
        // same layer mask.
        bool hitSomething = paintEngine != null
            ? paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask());
        if (!hitSomething) return false;
        // The triangle index is needed to find the submesh; Unity reports -1 for colliders that
        // are not mesh colliders.
        if (hit.triangleIndex < 0 || hit.collider == null) return false;
        // The depth lock may reject hits away from the locked surface, using the brush world
        // radius (0.5 without settings).
        if (!StrokeDepthLock.Gate(depthLock, hit.point, hit.normal, brushSettings != null ? brushSettings.radius : 0.5f)) return false;

        GameObject hitGo = hit.collider.gameObject;
        Mesh hitMesh = GetHitMesh(hit);
        if (hitMesh == null) return false;

        int submesh = SubMeshFromTriangle(hitMesh, hit.triangleIndex);
        PaintManager pm = ResolvePaintManager(hitGo, submesh);
        if (pm == null) return false;
        // The material is created only after a part resolves, so misses never trigger the shader
        // lookup.
        if (!EnsureProjectMaterial()) return false; // shader not loaded: unpainted, not a crash

        float rPx = ScreenRadiusPx(hit.point);
        lastRadiusPx = rPx;

        // The shader gets the same view-projection and viewport as the camera, so it can map mesh
        // texels back to screen space around _BrushPos.
        Matrix4x4 viewProj = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect viewport = viewCamera.pixelRect;
        projectMaterial.SetMatrix("_CamVP", viewProj);
        projectMaterial.SetVector("_ViewportRect", new Vector4(viewport.x, viewport.y, viewport.width, viewport.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", rPx);
        projectMaterial.SetFloat("_BrushHardness", HardnessFromFalloff());
        projectMaterial.SetFloat("_GlowRadius", GlowTexels());
        projectMaterial.SetFloat("_Intensity", IntensityAmount());
        projectMaterial.SetFloat("_Spread", Mathf.Clamp01(haloSpread));
        projectMaterial.SetFloat("_FalloffExp", Mathf.Max(1f, haloExponent));
        projectMaterial.SetFloat("_Opacity", PaintOpacity());
        projectMaterial.SetVector("_CamForward", (Vector4)viewCamera.transform.forward);

        // When emissive routing is on, the color layer is skipped for this dab.
        dabEmit = emissivePass != null && emissivePass.RouteOn();
        dabColor = !dabEmit;
        if (dabEmit) dabEmit = emissivePass.SetDab(viewProj, viewport, screenPos, rPx, HardnessFromFalloff(), GlowTexels(), glowIntensity, PaintOpacity(), viewCamera.transform.forward);

        // Draws on the hit part, then on each mirror candidate; the dab counts as painted if any
        // of these draws wrote.
        bool painted = DrawOnPart(pm, hitMesh, hit.collider.transform.localToWorldMatrix);
        PaintGate.ForEachMirrorRaster(paintEngine, viewCamera, ray, hit, brushSettings != null ? brushSettings.radius : 0.5f, mirrorScratch,
            (PaintMirrorCandidate c, Mesh cMesh, Matrix4x4 cObjToWorld) => {
                if (DrawOnPart(c.pm, cMesh, cObjToWorld)) painted = true;
            });
        return painted;
    }

    /// <summary>Halo ONE part's color buffer and/or its emissive map.</summary>
    private bool DrawOnPart(PaintManager pm, Mesh mesh, Matrix4x4 objToWorld) {
        if (pm == null || mesh == null) return false;
        bool drewAny = false;
        if (dabColor) { if (DrawColorOnPart(pm, mesh, objToWorld)) drewAny = true; }
        if (dabEmit && emissivePass != null) {
            // The emissive pass returns the part it wrote, or null. That part joins paintedPms so
            // it is rendered and committed like a color write.
            PaintManager ecarving = emissivePass.DrawOnPart(pm, mesh, objToWorld, Guard());
            if (ecarving != null) { paintedPms.Add(ecarving); drewAny = true; }
        }
        return drewAny;
    }

    private bool DrawColorOnPart(PaintManager pm, Mesh mesh, Matrix4x4 objToWorld) {
        // Only the active layer is written; a part with no active layer texture is skipped.
        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
        if (rt == null) return false;

        // The halo samples a per-frame copy while drawing into rt itself, so dabs in one frame
        // read the layer as it stood before that frame.
        RenderTexture source = SourceSnapshot(pm, rt);
        if (source == null) return false;

        // Max(1, …) keeps the reciprocals finite. The vector follows Unity's texel-size layout:
        // 1/width, 1/height, width, height.
        float texelsX = Mathf.Max(1, rt.width);
        float texelsY = Mathf.Max(1, rt.height);
        projectMaterial.SetTexture("_MainTex", source);
        projectMaterial.SetVector("_TexelSize", new Vector4(1f / texelsX, 1f / texelsY, texelsX, texelsY));
        // The part's submesh index is clamped into the mesh's range before drawing.
        int subMesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        // The guard is told before the texture changes.
        Guard().Touch(pm, rt);
        // The previous render target is restored after the immediate draw, so other rendering
        // keeps its target.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, objToWorld, subMesh);
        RenderTexture.active = prev;

        // Mips are rebuilt so views sampling lower mips show the new dab.
        if (rt.useMipMap) rt.GenerateMips();
        paintedPms.Add(pm);
        return true;
    }

    /// <summary>
    /// Returns a copy of rt that is blitted at most once per frame per part, reallocating the
    /// temporary only when missing or resized.
    /// </summary>
    private RenderTexture SourceSnapshot(PaintManager pm, RenderTexture rt) {
        RenderTexture s;
        bool has = snapshots.TryGetValue(pm, out s) && s != null;
        int frame;
        // Three dabs on one part in the same frame: the first blits and stamps the frame, the next
        // two return the same copy.
        if (has && snapshotFrame.TryGetValue(pm, out frame) && frame == Time.frameCount) {
            return s;
        }
        if (!has || s.width != rt.width || s.height != rt.height) {
            if (has) RenderTexture.ReleaseTemporary(s);
            s = RenderTexture.GetTemporary(rt.descriptor);
            s.wrapMode = TextureWrapMode.Clamp; // seams sample neighbor-face texels, never repeat
            snapshots[pm] = s;
        }
        Graphics.Blit(rt, s);
        if (s.useMipMap) s.GenerateMips();
        snapshotFrame[pm] = Time.frameCount;
        return s;
    }

    /// <summary>
    /// Also ends the emissive pass's stroke, so every path that frees snapshots closes that stroke
    /// too.
    /// </summary>
    private void ReleaseSnapshots() {
        if (emissivePass != null) emissivePass.EndStroke();
        foreach (RenderTexture s in snapshots.Values)
            if (s != null) RenderTexture.ReleaseTemporary(s);
        snapshots.Clear();
        snapshotFrame.Clear();
    }

    private float GlowTexels() {
        return Mathf.Lerp(minGlowTexels, maxGlowTexels, Mathf.Clamp01(glowAmount));
    }

    /// <summary>Intensity 0..1 scaled up to maxIntensity.</summary>
    private float IntensityAmount() {
        return Mathf.Clamp01(glowIntensity) * Mathf.Max(0f, maxIntensity);
    }

    /// <summary>Softness 0..1 -> dab hardness: 0.98 hard core .. 0.05 near-linear.</summary>
    private float HardnessFromFalloff() {
        // Maps falloff to hardness: 0 gives 0.98, 1 gives 0.05, and the default 0.7 gives 0.98 −
        // 0.7 × 0.93 ≈ 0.33.
        return Mathf.Lerp(0.98f, 0.05f, Mathf.Clamp01(glowFalloff));
    }

    /// <summary>The brush Opacity slider, or full opacity without brush settings.</summary>
    private float PaintOpacity() {
        if (brushSettings == null) return 1f;
        return Mathf.Clamp01(brushSettings.opacity);
    }

    /// <summary>World brush radius -> this camera's radius in pixels at the hit.</summary>
    private float ScreenRadiusPx(Vector3 hitPoint) {
        // Projects the hit point and a point one world radius to the camera's right, then measures
        // the pixel gap, with 0.25 as the fallback radius.
        float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 screenCenter = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 screenSide = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * worldRadius);
        // Radii below 4 px are raised to 4, which also bounds dab spacing from below.
        return Mathf.Max(4f, Vector2.Distance(screenCenter, screenSide));
    }

    private void RenderPainted() {
        foreach (PaintManager pm in paintedPms) {
            // Only initialized parts are rendered, each after the guard restores its live state.
            if (pm != null && pm.Initialized) { Guard().RestoreLive(pm); pm.Render(); }
        }
    }

    /// <summary>Stroke end: seam-fix and commit each painted part once, then drop the temp buffers.</summary>
    private void CommitPaint() {
        // The seam-fix setting is read once, so every part in the stroke is treated alike.
        bool seamFix = AutoSeamFixEnabled();
        foreach (PaintManager pm in paintedPms) {
            if (layerManager != null && pm != null) {
                if (seamFix) {
                    RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
                    Mesh mesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                    if (rt != null && mesh != null) {
                        // Dilates painted texels across UV seams by the preference size, limited
                        // to the part's submesh.
                        PaintIn3D.CwDilate.Dilate(rt, mesh, 0, UserPreferences.GetSeamFixSize(), pm.SubMesh);
                    }
                }
                // Each part is committed whether or not seam-fix ran on it.
                Guard().Commit(pm);
            }
        }
        // The guard is released only after every part is committed.
        guard.Release();
        if (shiftStroke != null) {
            // The shift modifier records an end point only when something was painted; otherwise
            // the stroke is cancelled.
            if (paintedPms.Count > 0) shiftStroke.NoteStrokeEnd(lastPaintScreen);
            else shiftStroke.CancelStroke();
        }
        paintedPms.Clear();
        strokePainting = false;
        ReleaseSnapshots();
    }

    /// <summary>The decal brush's SeamFix checkbox, with prefs as the fallback.</summary>
    private bool AutoSeamFixEnabled() {
        // Uses the decal brush's live checkbox when linked, else the stored preference, which
        // defaults to on.
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    /// <summary>Lock orbit-camera input while the glow tool paints.</summary>
    private void LockCamera(bool on) {
        // Returns early when the state is unchanged, so repeated unlock calls leave blockInput
        // alone.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    private bool EnsureProjectMaterial() {
        if (projectMaterial != null) return true;
        // Looked up once and cached. HideAndDontSave keeps the material out of scenes and
        // hierarchy, and OnDestroy destroys it.
        Shader sh = Shader.Find("Hidden/SMP/GlowBrushProject");
        if (sh == null) {
            Debug.LogError("[GlowBrushController] Shader 'Hidden/SMP/GlowBrushProject' not found. Add Assets/Resources/Shaders/GlowBrushProject.shader to the build (Always Included Shaders).");
            return false;
        }
        projectMaterial = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    private bool IsPointerOverUI(Vector2 screenPos) {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Screen coordinates start at the bottom-left and panels at the top-left, so y is flipped
        // before picking.
        Vector2 panelPos = UnityEngine.UIElements.RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    private PaintManager ResolvePaintManager(GameObject hitGo, int submesh) {
        return PaintGate.Resolve(paintEngine, hitGo, submesh);
    }

    private static Mesh GetHitMesh(RaycastHit hit) {
        return PaintGate.HitMesh(hit);
    }

    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex) {
        return PaintGate.SubmeshOf(mesh, triangleIndex);
    }

    private LayerWrite Guard() {
        guard.layerManager = layerManager;
        guard.paintMask = paintMask;
        guard.statusBar = statusBar;
        return guard;
    }

    // IPaintGateTool

    public string GateToolName { get { return "Glow"; } }

    /// <summary>
    /// The gate members below return fixed values, except the live active flag, the camera fallback
    /// and the refusal count.
    /// </summary>
    public string GateNotReady() { return null; }

    public bool GateToolActive { get { return glowActive; } }

    public Camera GateCamera { get { return viewCamera != null ? viewCamera : Camera.main; } }

    public int GateTapeRefusals { get { return guard.refusals; } }

    public bool GateAuthorsTape { get { return false; } }

    public string GateExtraName { get { return null; } }

    public RenderTexture GateExtraTarget(PaintManager albedoPm) { return null; }

    public string GateMapName { get { return "Color"; } }

    public bool GateMirrors => true;
    /// <summary>
    /// Targets the albedo part itself, with no separate map.
    /// </summary>
    public PaintManager GateTargetFor(PaintManager albedoPm) { return albedoPm; }

    /// <summary>
    /// Forces full amount, intensity and opacity for a gate test. GateTestEnd must follow to
    /// restore the saved values.
    /// </summary>
    public void GateTestBegin() {
        gateSaved_glowAmount = glowAmount;
        glowAmount = 1f;
        gateSaved_glowIntensity = glowIntensity;
        glowIntensity = 1f;
        if (brushSettings != null) {
            gateSavedOpacity = brushSettings.opacity;
            brushSettings.opacity = 1f;
        }
    }

    public void GateTestEnd() {
        glowAmount = gateSaved_glowAmount;
        glowIntensity = gateSaved_glowIntensity;
        if (brushSettings != null) brushSettings.opacity = gateSavedOpacity;
    }

    /// <summary>
    /// Starts a stroke like a press, without UI or navigation checks, first committing any stroke
    /// still open.
    /// </summary>
    public void GateStrokeBegin(Vector2 at) {
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || paintEngine == null || layerManager == null) return;
        if (strokePainting) CommitPaint();
        Guard().Begin();
        lastPaintScreen = at;
        // The stroke opens only if the first dab lands; otherwise GateStrokeTo does nothing.
        if (ProjectPaintAt(at)) strokePainting = true;
        RenderPainted();
    }

    public void GateStrokeTo(Vector2 to) {
        if (!strokePainting) return;
        PaintSegment(lastPaintScreen, to);
        lastPaintScreen = to;
        RenderPainted();
    }

    public void GateStrokeEnd() {
        if (strokePainting) CommitPaint();
    }

    /// <summary>
    /// Releases the guard and temporaries, then destroys the lazily created material.
    /// </summary>
    private void OnDestroy() {
        guard.Release();
        ReleaseSnapshots();
        if (projectMaterial != null) Destroy(projectMaterial);
    }
}
