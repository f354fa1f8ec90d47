/*
 * Implements a dodge/burn brush that lightens or darkens paint on 3D parts by projecting a
 * screen-space brush through a shader onto the active layer texture of each hit part. Update polls
 * the pointer: a press opens the LayerWrite guard and paints the first dab, drags fill the gap
 * with evenly spaced dabs, and release paints the last segment and commits. CommitPaint optionally
 * dilates seams, commits each touched PaintManager through the guard, and releases the per-frame
 * snapshots that stop dabs within one frame from compounding. The Gate* members let a stroke gate
 * drive the same paint path; GateTestBegin must come before GateTestEnd, because End restores what
 * Begin saved.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

public class DodgeBurnBrushController : MonoBehaviour, IPaintGateTool
{
    /// <summary>
    /// Guard() re-copies layerManager, paintMask and statusBar into this before each use, so
    /// inspector changes reach it.
    /// </summary>
    public LayerWrite guard = new LayerWrite();
    public PaintMask paintMask;
    public StatusBarController statusBar;

    // Tonal bands.
    public const int RangeShadows = 0;
    public const int RangeMidtones = 1;
    public const int RangeHighlights = 2;

    [Header("References")]
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UnityEngine.UIElements.UIDocument uiDocument;

    [Header("Brush")]
    public DecalSettings brushSettings;
    public DecalBrushController seamFixBrush;
    public ShiftStrokeModifier shiftStroke;
    public StrokeDepthLock depthLock;

    [Header("Options bar")]
    public DodgeBurnOptionBar optionBar;
    public bool burnMode = false;
    public float exposure = 0.25f;
    public float falloff = 0.7f; // 0 = hard edge, 1 = widest soft
    /// <summary>
    /// Index into the band constants above; LoadOptions clamps a stored value to 0..2.
    /// </summary>
    public int range = RangeMidtones;

    // Per-stroke opacity ceiling: "exposure" = 1 then lands at exactly this.
    public float maxExposure = 0.18f;

    // Transition half width of the chosen band, in luminance (0..1).
    public float rangeWidth = 0.32f;

    [Header("Runtime")]
    public bool dodgeBurnActive = false;

    private Material projectMaterial;
    /// <summary>
    /// Temporary textures from RenderTexture.GetTemporary, one per part drawn on in this stroke;
    /// only ReleaseSnapshots hands them back.
    /// </summary>
    private readonly Dictionary<PaintManager, RenderTexture> snapshots =
        new Dictionary<PaintManager, RenderTexture>();
    // Frame each snapshot was taken on; within that frame the snapshot is reused.
    private readonly Dictionary<PaintManager, int> snapshotFrame =
        new Dictionary<PaintManager, int>();
    /// <summary>
    /// Screen radius of the most recent dab, used by PaintSegment to space dabs; 32 until the first
    /// dab lands.
    /// </summary>
    private float lastRadiusPx = 32f;
    /// <summary>
    /// Parts drawn on since the stroke began: RenderPainted refreshes them each frame and
    /// CommitPaint commits and then clears them.
    /// </summary>
    private readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>();
    /// <summary>
    /// Reused list handed to PaintGate.ForEachMirrorRaster on each dab.
    /// </summary>
    private readonly List<PaintMirrorCandidate> mirrorScratch = new List<PaintMirrorCandidate>();
    private bool strokePainting = false;
    /// <summary>
    /// Last value written to orbitCamera.blockInput, so LockCamera only writes when the state
    /// changes.
    /// </summary>
    private bool cameraLocked = false;
    private Vector2 lastPaintScreen = Vector2.zero;
    // Inverts the stroke's sign while painting; reset at stroke start and end.
    private bool strokeInverted = false;

    // Whether this stroke burns (true) or dodges (false).
    public bool StrokeIsBurn { get { return strokePainting ? (burnMode != strokeInverted) : burnMode; } }

    /// <summary>
    /// Filled by GateTestBegin; until that runs they hold default values, which GateTestEnd would
    /// then write back.
    /// </summary>
    private bool previousBurnForGate;
    private float previousExposureForGate;
    private int previousRangeForGate;

    void Awake()
    {
        LoadOptions();
    }

    /// <summary>
    /// Current field values act as defaults when nothing is stored; exposure and falloff are
    /// clamped to 0..1 and range to the three bands.
    /// </summary>
    public void LoadOptions()
    {
        burnMode = UserPreferences.GetDodgeBurnIsBurn(burnMode);
        exposure = Mathf.Clamp01(UserPreferences.GetDodgeBurnExposure(exposure));
        falloff = Mathf.Clamp01(UserPreferences.GetDodgeBurnFalloff(falloff));
        range = Mathf.Clamp(UserPreferences.GetDodgeBurnRange(range), RangeShadows, RangeHighlights);
    }

    public void SaveOptions()
    {
        UserPreferences.SaveDodgeBurnIsBurn(burnMode);
        UserPreferences.SaveDodgeBurnExposure(Mathf.Clamp01(exposure));
        UserPreferences.SaveDodgeBurnFalloff(Mathf.Clamp01(falloff));
        UserPreferences.SaveDodgeBurnRange(range);
    }

    /// <summary>
    /// Turning off commits a live stroke first, so its dabs are kept rather than dropped, and then
    /// frees the camera and the snapshot textures.
    /// </summary>
    public void SetActive(bool on)
    {
        dodgeBurnActive = on;
        if (paintInputBlocker != null) paintInputBlocker.dodgeBurnActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (!on)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            ReleaseSnapshots();
        }
    }

    // Shift+X swaps between dodge and burn.
    private void HandleSwapKey()
    {
        var kb = UnityEngine.InputSystem.Keyboard.current;
        if (kb == null) return;
        if (!kb.xKey.wasPressedThisFrame) return;
        // Not mid-stroke: a swap there would split one drag across two
        // intents — half the dabs darken and half lighten.
        if (strokePainting) return;
        if (!(kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed)) return;
        if (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed ||
            kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed) return;
        // A focused text field owns the keyboard: X there is a character, not
        // a tool command.
        if (TextFieldHasFocus()) return;
        // A native dialog may own the keyboard.
        if (NativeDialogGuard.KeysMayBeFromDialog()) return;
        // The swap is saved at once and pushed to the option bar so both match the brush.
        burnMode = !burnMode;
        SaveOptions();
        if (optionBar != null) optionBar.SyncFromBrush();
        if (statusBar != null)
        {
            statusBar.SetStatus(burnMode
                ? "Burn: darkens the paint under the brush (Shift+X swaps back to Dodge)."
                : "Dodge: lightens the paint under the brush (Shift+X swaps to Burn).");
        }
    }

    private bool TextFieldHasFocus()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var focusController = uiDocument.rootVisualElement.focusController;
        if (focusController == null) return false;
        // Walks up from the focused element, so focus on any child inside a TextField still
        // counts.
        for (var f = focusController.focusedElement as VisualElement;
             f != null; f = f.parent)
        {
            if (f is TextField) return true;
        }
        return false;
    }

    void Update()
    {
        if (!dodgeBurnActive) return;

        // Tools are dormant: finish any stroke and release the camera.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }
        // Leaving the Painting state or losing the engine or layer manager ends a stroke just as
        // dormant tools do.
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting ||
            paintEngine == null || layerManager == null)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        HandleSwapKey();

        // Falls back to Camera.main, retried each frame until a camera exists.
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        // Poll the active pointer — mouse, touch, or pen (PointerInput).
        if (!PointerInput.HasDevice()) return;
        Vector2 rawMouse = PointerInput.Position();
        // Held Shift angle-locks the whole stroke (see ShiftStrokeModifier).
        Vector2 mousePos = shiftStroke != null ? shiftStroke.Constrain(rawMouse) : rawMouse;
        // Orbit, recenter or nav suppression blocks a new stroke and, mid-stroke, commits the
        // current one.
        bool cameraDrag = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool inMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(rawMouse);

        // The UI hit test uses the raw pointer position, not the Shift-constrained one.
        if (PointerInput.WasPressedThisFrame() && !cameraDrag && !inMagicArea && !IsPointerOverUI(rawMouse))
        {
            // The guard is opened before any dab writes pixels.
            Guard().Begin();
            strokeInverted = false;
            Vector2 anchor;
            // Shift+click connects the live anchor to the click point first.
            if (shiftStroke != null && shiftStroke.TakeConnectAnchor(out anchor))
            {
                // The connecting segment starts the stroke even if none of its dabs hit a part.
                PaintSegment(anchor, mousePos);
                strokePainting = true;
                lastPaintScreen = mousePos;
                LockCamera(true);
                RenderPainted();
            }
            else if (ProjectPaintAt(mousePos))
            {
                // Only a first dab that actually painted starts a stroke; a press over empty space
                // leaves strokePainting false, so later drag frames do nothing.
                strokePainting = true;
                lastPaintScreen = mousePos;
                LockCamera(true);
                RenderPainted();
            }
            // The Shift modifier is told about the press whether or not painting began.
            if (shiftStroke != null) shiftStroke.BeginStroke(mousePos);
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            if (cameraDrag)
            {
                // Camera movement mid-stroke ends the stroke immediately instead of painting
                // through the view change.
                CommitPaint();
                LockCamera(false);
            }
            else
            {
                PaintSegment(lastPaintScreen, mousePos);
                lastPaintScreen = mousePos;
                // No per-frame commit while the button is held: render live only;
                // the release block below is the sole commit.
                RenderPainted();
            }
        }
        // Requires the button to be fully up; the final segment to the release point is painted
        // before the one commit.
        if (PointerInput.WasReleasedThisFrame() && !PointerInput.IsPressed() && strokePainting)
        {
            PaintSegment(lastPaintScreen, mousePos);
            lastPaintScreen = mousePos;
            CommitPaint();
            LockCamera(false);
        }
    }

    void OnDisable()
    {
        // Same teardown as SetActive(false): keep the stroke, free the camera, free the snapshot
        // textures.
        if (strokePainting) CommitPaint();
        LockCamera(false);
        ReleaseSnapshots();
    }

    /// <summary>
    /// Stroke gate: sets fixed brush options for a test stroke; GateTestEnd restores them.
    /// </summary>
    public void GateTestBegin()
    {
        // Fixed options give the test stroke a known result: full exposure, dodge, midtones and
        // opacity 1. The previous values are saved for GateTestEnd.
        previousExposureForGate = exposure;
        exposure = 1f;
        previousBurnForGate = burnMode;
        burnMode = false;
        previousRangeForGate = range;
        range = RangeMidtones;
        if (brushSettings != null) { gateSavedOpacity = brushSettings.opacity; brushSettings.opacity = 1f; }
    }

    public void GateStrokeBegin(Vector2 at)
    {
        if (viewCamera == null) viewCamera = Camera.main;
        // Unlike Update, this ignores dormant tools and app state and does not lock the camera.
        if (viewCamera == null || paintEngine == null || layerManager == null)
            return;
        // A stroke still in progress is committed first so the two are not merged into one undo
        // step.
        if (strokePainting) CommitPaint();
        Guard().Begin();
        lastPaintScreen = at;
        // As in Update, the stroke only starts if the first dab painted; otherwise GateStrokeTo
        // returns early.
        if (ProjectPaintAt(at)) strokePainting = true;
        RenderPainted();
    }

    public void GateStrokeTo(Vector2 to)
    {
        if (!strokePainting) return;
        PaintSegment(lastPaintScreen, to);
        lastPaintScreen = to;
        RenderPainted();
    }

    public void GateStrokeEnd() { if (strokePainting) CommitPaint(); }

    public void GateTestEnd()
    {
        exposure = previousExposureForGate;
        burnMode = previousBurnForGate;
        range = previousRangeForGate;
        // Restores the opacity that GateTestBegin replaced with 1.
        if (brushSettings != null) brushSettings.opacity = gateSavedOpacity;
    }

    void PaintSegment(Vector2 from, Vector2 to)
    {
        // The step is half the brush radius but at least 6 px. Example: radius 32 gives step 16,
        // and a 100 px move gives ceil(6.25) = 7 dabs at t = 1/7 … 7/7. The start point is skipped
        // because the previous dab already covered it. Zero distance still paints one dab at to,
        // and very long jumps are capped at 1024 dabs.
        float step = Mathf.Max(6f, lastRadiusPx * 0.5f);
        float dist = Vector2.Distance(from, to);
        int steps = Mathf.CeilToInt(dist / Mathf.Max(0.5f, step));
        steps = Mathf.Clamp(steps, 1, 1024);
        for (int i = 1; i <= steps; i++)
        {
            Vector2 p = Vector2.Lerp(from, to, (float)i / steps);
            ProjectPaintAt(p);
        }
    }

    bool ProjectPaintAt(Vector2 screenPos)
    {
        // One guard gate before any pixel write.
        if (Guard().TapeAuthoring()) { guard.NoteRefusal("Dodge/Burn"); return false; }
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        bool hitSomething = paintEngine != null
            ? paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask());
        if (!hitSomething) return false;

        // Unity reports triangleIndex −1 when the hit collider is not a mesh collider, so the
        // submesh cannot be found.
        if (hit.triangleIndex < 0 || hit.collider == null) return false;
        // The stroke's depth lock may decline this dab.
        if (!StrokeDepthLock.Gate(depthLock, hit.point, hit.normal,
            brushSettings != null ? brushSettings.radius : 0.5f))
            return false;

        GameObject hitGo = hit.collider.gameObject;
        Mesh mesh = GetHitMesh(hit);
        if (mesh == null) return false;
        int subLocal = SubMeshFromTriangle(mesh, hit.triangleIndex);

        PaintManager pm = ResolvePaintManager(hitGo, subLocal);
        if (pm == null) return false;

        if (!EnsureProjectMaterial()) return false;

        float radiusPx = ScreenRadiusPx(hit.point);
        lastRadiusPx = radiusPx;   // segment spacing tracks the true brush size

        // The shader maps mesh vertices to screen pixels with this view-projection and viewport
        // rect, so they can be compared against _BrushPos and _BrushRadius in pixels.
        Matrix4x4 vp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect pixelRect = viewCamera.pixelRect;

        projectMaterial.SetMatrix("_CamVP", vp);
        projectMaterial.SetVector("_ViewportRect", new Vector4(
            pixelRect.x, pixelRect.y, pixelRect.width, pixelRect.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0, 0));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_BrushHardness", HardnessFromFalloff());
        projectMaterial.SetFloat("_Exposure", SignedExposure());
        projectMaterial.SetFloat("_Range", range);
        projectMaterial.SetFloat("_RangeWidth", Mathf.Max(0.02f, rangeWidth));
        projectMaterial.SetFloat("_Opacity", PaintOpacity());
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);

        // Mirrored partners are drawn in the same dab; any successful pass makes the dab count as
        // painted.
        bool painted = DrawOnPart(pm, mesh, hit.collider.transform.localToWorldMatrix);
        PaintGate.ForEachMirrorRaster(paintEngine, viewCamera, ray, hit,
            brushSettings != null ? brushSettings.radius : 0.5f, mirrorScratch,
            (PaintMirrorCandidate c, Mesh cMesh, Matrix4x4 cObjToWorld) =>
            {
                if (DrawOnPart(c.pm, cMesh, cObjToWorld)) painted = true;
            });
        return painted;
    }

    // One dodge/burn raster pass onto one PaintManager + its mesh. Reads the
    // frame's snapshot of that part (never its own draw target), so the caller
    // is free to invoke this for several mirrored partners in one dab.
    bool DrawOnPart(PaintManager pm, Mesh mesh, Matrix4x4 objToWorld)
    {
        // Every value except the source texture, texel size and target is set by ProjectPaintAt
        // before this runs.
        if (pm == null || mesh == null) return false;

        RenderTexture drawRT = layerManager.GetActiveLayerRenderTexture(pm);
        if (drawRT == null) return false;

        // Compositing backdrop — see SourceSnapshot.
        RenderTexture source = SourceSnapshot(pm, drawRT);
        if (source == null) return false;

        float w = Mathf.Max(1, drawRT.width);
        float h = Mathf.Max(1, drawRT.height);
        projectMaterial.SetTexture("_MainTex", source);
        projectMaterial.SetVector("_TexelSize", new Vector4(1f / w, 1f / h, w, h));

        // Clamped so an out-of-range SubMesh never indexes past the mesh; a mesh with no submeshes
        // uses 0.
        int subLocal = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        // The part is registered with the guard before its texture is written.
        Guard().Touch(pm, drawRT);
        // The previous active target is restored so other rendering is not redirected.
        RenderTexture previousActive = RenderTexture.active;
        RenderTexture.active = drawRT;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, objToWorld, subLocal);
        RenderTexture.active = previousActive;

        // Rebuilds the mip chain so sampled mip levels show the new paint.
        if (drawRT.useMipMap) drawRT.GenerateMips();
        paintedPms.Add(pm);
        return true;
    }

    // ----- per-frame snapshot -----
    //
    // Dabs within one frame sample this copy of the draw target rather than the
    // already-painted target, so they do not stack onto one another. A new frame
    // takes a fresh copy. Released at stroke commit.
    RenderTexture SourceSnapshot(PaintManager pm, RenderTexture rt)
    {
        // Example: the first call on frame N allocates and fills a copy; later calls in frame N
        // return it untouched; on frame N+1 the same texture is filled again unless the target's
        // size changed.
        bool present = snapshots.TryGetValue(pm, out RenderTexture cached) && cached != null;
        if (present && snapshotFrame.TryGetValue(pm, out int takenFrame)
            && takenFrame == Time.frameCount)
            return cached;                                     // same frame → free

        // A size change reallocates, because the copy must match the target texel for texel.
        if (!present || cached.width != rt.width || cached.height != rt.height)
        {
            if (present) RenderTexture.ReleaseTemporary(cached);   // never destroy transients
            cached = RenderTexture.GetTemporary(rt.descriptor);
            cached.wrapMode = TextureWrapMode.Clamp;
            snapshots[pm] = cached;
        }
        Graphics.Blit(rt, cached);                             // capture pre-paint draw target
        if (cached.useMipMap) cached.GenerateMips();
        snapshotFrame[pm] = Time.frameCount;
        return cached;
    }

    /// <summary>
    /// Clearing the frame records as well makes the next SourceSnapshot allocate a fresh copy.
    /// </summary>
    void ReleaseSnapshots()
    {
        foreach (var kv in snapshots)
            if (kv.Value != null) RenderTexture.ReleaseTemporary(kv.Value);
        snapshots.Clear();
        snapshotFrame.Clear();
    }

    /// <summary>
    /// Example: exposure 0.25 × maxExposure 0.18 = 0.045, so dodge sends +0.045 and burn sends
    /// −0.045.
    /// </summary>
    float SignedExposure()
    {
        // Dodge lightens (positive), burn darkens (negative).
        float magnitude = Mathf.Clamp01(exposure) * Mathf.Max(0f, maxExposure);
        bool burn = strokePainting ? (burnMode != strokeInverted) : burnMode;
        return burn ? -magnitude : magnitude;
    }

    float HardnessFromFalloff()
    {
        // Falloff 0 gives hardness 0.98 and falloff 1 gives 0.05. The default 0.7 gives 0.98 −
        // 0.93 × 0.7 ≈ 0.33.
        return Mathf.Lerp(0.98f, 0.05f, Mathf.Clamp01(falloff));
    }

    float PaintOpacity()
    {
        if (brushSettings != null) return Mathf.Clamp01(brushSettings.opacity);
        return 1f;
    }

    /// <summary>
    /// Projects the world brush radius along the camera's right axis at the hit depth, so the dab
    /// shrinks with distance; it never goes below 4 px.
    /// </summary>
    float ScreenRadiusPx(Vector3 hitPoint)
    {
        float radiusWorld = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 center = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 edge = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * radiusWorld);
        float radiusPx = Vector2.Distance((Vector2)center, (Vector2)edge);
        return Mathf.Max(4f, radiusPx);
    }

    void RenderPainted()
    {
        foreach (var pm in paintedPms)
        {
            if (pm == null || !pm.Initialized) continue;
            // Each touched part is restored to its live state by the guard before it is
            // re-rendered.
            Guard().RestoreLive(pm);
            pm.Render();
        }
    }

    void CommitPaint()
    {
        // Dilation runs before Commit, so the seam fill is part of the committed result.
        bool autoSeamFix = AutoSeamFixEnabled();
        foreach (var pm in paintedPms)
        {
            if (layerManager == null || pm == null) continue;
            if (autoSeamFix)
            {
                RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh commitMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && commitMesh != null)
                    PaintIn3D.CwDilate.Dilate(rt, commitMesh, 0, UserPreferences.GetSeamFixSize(), pm.SubMesh);
            }
            Guard().Commit(pm);      // identity-gated writeback; see LayerWrite
        }
        // The guard is released only after every part has been committed.
        guard.Release();
        if (shiftStroke != null)
        {
            // Dabs painted: keep the anchor. Zero dabs: keep neither.
            if (paintedPms.Count > 0) shiftStroke.NoteStrokeEnd(lastPaintScreen);
            else shiftStroke.CancelStroke();
        }
        paintedPms.Clear();
        strokePainting = false;
        strokeInverted = false;
        // Resetting here lets SetActive, OnDisable and the gate call CommitPaint and leave no
        // stroke state behind.
        ReleaseSnapshots();   // stroke over: nothing left to composite against
    }

    bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    void LockCamera(bool on)
    {
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    bool EnsureProjectMaterial()
    {
        // Created once and reused; HideAndDontSave keeps it out of the scene, and OnDestroy
        // destroys it.
        if (projectMaterial != null) return true;

        Shader shader = Shader.Find("Hidden/SMP/DodgeBurnProject");
        if (shader == null)
        {
            Debug.LogError("[DodgeBurnBrushController] Shader 'Hidden/SMP/DodgeBurnProject' not found. Add Assets/Resources/Shaders/DodgeBurnProject.shader to the build (Always Included Shaders).");
            return false;
        }

        projectMaterial = new Material(shader);
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Screen Y starts at the bottom and panel Y at the top, hence the flip. Any pickable
        // element under the pointer counts as UI.
        Vector2 screenPosInPanel = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(screenPosInPanel) != null;
    }

    PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        return PaintGate.Resolve(paintEngine, hitGo, submesh);
    }

    static Mesh GetHitMesh(RaycastHit hit) => PaintGate.HitMesh(hit);

    static int SubMeshFromTriangle(Mesh mesh, int triangleIndex) =>
        PaintGate.SubmeshOf(mesh, triangleIndex);

    LayerWrite Guard()
    {
        // References are refreshed on each call so the shared guard always uses the current ones.
        guard.layerManager = layerManager;
        guard.paintMask = paintMask;
        guard.statusBar = statusBar;
        return guard;
    }

    public string GateToolName => "Dodge/Burn";
    public string GateNotReady() => null;
    public bool GateToolActive => dodgeBurnActive;
    public Camera GateCamera => viewCamera != null ? viewCamera : Camera.main;
    public int GateTapeRefusals => guard.refusals;
    /// <summary>
    /// This tool only paints colour and never writes tape, which is why ProjectPaintAt refuses
    /// while tape authoring is on.
    /// </summary>
    public bool GateAuthorsTape => false;
    public string GateExtraName => null;
    public RenderTexture GateExtraTarget(PaintManager albedoPm) => null;

    // Reads and writes the albedo PaintManager itself.
    public string GateMapName => "Color";
    public bool GateMirrors => true;
    /// <summary>
    /// Reads and writes the albedo part directly, with no separate map.
    /// </summary>
    public PaintManager GateTargetFor(PaintManager albedoPm) => albedoPm;

    /// <summary>
    /// Opacity saved by GateTestBegin; starts at 1.
    /// </summary>
    private float gateSavedOpacity = 1f;

    void OnDestroy()
    {
        // The guard and snapshot textures are released even if a stroke is still open when the
        // object is destroyed.
        guard.Release();
        ReleaseSnapshots();
        if (projectMaterial != null) Destroy(projectMaterial);
    }
}
