using System.Collections;
using System.Collections.Generic;
using JalnoNor.PBR;
using PaintIn3D;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// Sanding tool controller: paints bare metal where the model sticks out. Where the model's surface is concave the brush changes nothing.
///
/// Every write goes through the paint system's raster path with this tool's own shader, drawing the albedo and the fanned-out plain channels.
///
/// The gates are the same ones the Wet tool uses: PaintMask, PaintInputBlocker, the camera's block + recenter windows, and the shared PointerInput read.
/// </summary>
public class SandingToolController : MonoBehaviour, IPaintGateTool
{
    public PaintMask paintMask;
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;

    public UIDocument uiDocument;
    public DecalSettings brushSettings;
    public DecalBrushController seamFixBrush;
    public SandingConvexityMap convexityMap;
    public SandingDetailMaps detailMaps;
    public SurfaceIslandMask surfaceIsland;
    public DecalBrushController decalBrush;
    public bool respectSurfaceIsland = true;
    public PlainStrokeChannels plainStroke;
    public ChannelGroupTargeting channelTargeting;
    public MaterialBrushController materialBrush;
    /// <summary>This tool's private guard (gate G5).</summary>
    public LayerWrite guard = new LayerWrite();
    public UIThemeController theme;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;
    public ModeController modeController;
    public SandingOptionsPanel optionsPanel;

    readonly List<PaintChannel> sandFanScratch = new List<PaintChannel>();
    public float edgeRate = 1.0f;
    public float proximity = 2.0f;
    public float flow = 0.04f;
    public float bite = 1.0f;
    public float flatRate = 0.1f;
    public float edgeDegrees = 12.0f;
    public float edgeSoftDegrees = 26.0f;
    public float grit = 1.0f;
    public float corner = 2.0f;
    public float thickness = 0.8f;
    public float blobbiness, blobReach = 0.08f, blobCornerBias = 0.75f;
    public float chipping, chipSize = 0.5f, chipStep = 2.0f;
    public float chipStreak;
    public float fineLinePx, lineFeatureSize, lineMinLength;
    public float scratch = 0.35f, grainScale = 0.65f;
    public string lastDabResult = "";
    public bool invert;
    public bool eraseAlbedo;

    public SandingFineLineMap fineLineMap;
    public bool sandingActive;
    public SandingSettingsDump settingsDump;
    public Vector2 lastHitUv;
    public PaintManager lastHitPm;
    public Texture2D lastConvexTex;
    public int lastLayerRes;
    public Vector2 lastDabScreen;

    Material projectMaterial;

    readonly Dictionary<PaintManager, RenderTexture> frameSnaps = new Dictionary<PaintManager, RenderTexture>();
    readonly Dictionary<PaintManager, int> frameSnapFrame = new Dictionary<PaintManager, int>();
    readonly Dictionary<PaintManager, RenderTexture> strokeSnaps = new Dictionary<PaintManager, RenderTexture>();

    float lastRadiusPx = 32f;
    float dabFlowScale = 1f;
    bool strokePainting;
    bool cameraLocked;
    readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>();
    Vector2 lastPaintScreen;
    float gateSavedOpacity = 1f;
    readonly List<PaintMirrorCandidate> mirrorScratch = new List<PaintMirrorCandidate>();
    Coroutine warmupRoutine;
    BakeProgressDialogController warmupDialog;
    int warmupTotal;
    public bool warmupCanceled;
    /// <summary>The map pass runs on its own Initialize press, not on entering paint mode.</summary>
    public bool sandingInitialized;
    string lastBakeText = "";

    VisualElement barRoot, optionsBox, initBox;
    Button initBtn;
    PopupChipBar chipBar;
    Button moreBtn;
    bool lastOptionsOpen;

    public void SetActive(bool on)
    {
        sandingActive = on;
        if (paintInputBlocker != null)
        {
            paintInputBlocker.sandingToolActive = on;
        }
        if (on)
        {
            if (EnsureBar())
            {
                barRoot.style.display = DisplayStyle.Flex;
            }
            if (chipBar != null)
            {
                chipBar.RefreshTheme();
                chipBar.RefreshValues();
            }
            ApplyInitState();
            if (sandingInitialized)
            {
                KickWarmup();
            }
        }
        else
        {
            if (strokePainting)
            {
                // Turning the tool off mid-stroke commits first. Otherwise marks already drawn
                // would never reach the guard's commit, and the snapshots released next would be
                // gone.
                CommitPaint();
            }
            LockCamera(false);
            ReleaseSnapshots();
            if (barRoot != null)
            {
                barRoot.style.display = DisplayStyle.None;
            }
            if (warmupRoutine != null)
            {
                StopCoroutine(warmupRoutine);
                warmupRoutine = null;
            }
            CloseWarmupDialog();
        }
    }

    /// <summary>Called by the bar's Initialize button. Switches the bar to its settings page and starts building the edge maps.</summary>
    public void InitializeSanding()
    {
        if (sandingInitialized)
        {
            return;
        }
        sandingInitialized = true;
        ApplyInitState();
        if (chipBar != null)
        {
            chipBar.RefreshTheme();
            chipBar.RefreshValues();
        }
        KickWarmup();
    }

    /// <summary>Clears the built maps and shows the Initialize page again.</summary>
    public void ResetInitialization()
    {
        sandingInitialized = false;
        if (warmupRoutine != null)
        {
            StopCoroutine(warmupRoutine);
            warmupRoutine = null;
        }
        if (convexityMap != null)
        {
            convexityMap.ClearCache();
        }
        if (fineLineMap != null)
        {
            fineLineMap.ClearCache();
        }
        ApplyInitState();
    }

    void Update()
    {
        if (!sandingActive)
        {
            return;
        }
        if (chipBar != null)
        {
            chipBar.Tick(barRoot);
        }
        bool optionsOpen = OptionsPanelOpen();
        if (optionsOpen != lastOptionsOpen)
        {
            lastOptionsOpen = optionsOpen;
            SetOptionsLook(optionsOpen);
        }
        // When the tools are dormant, any open stroke is committed and the camera released, so no
        // stroke hangs open while input is taken elsewhere.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            if (strokePainting)
            {
                CommitPaint();
            }
            LockCamera(false);
            return;
        }
        // If the state leaves Painting or a dependency is missing, any open stroke is committed
        // rather than dropped.
        if (appManager == null
            || appManager.currentState != AppManager.AppState.Painting
            || paintEngine == null
            || layerManager == null
            || convexityMap == null)
        {
            if (strokePainting)
            {
                CommitPaint();
            }
            LockCamera(false);
            return;
        }
        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }
        if (viewCamera == null)
        {
            return;
        }
        if (!PointerInput.HasDevice())
        {
            return;
        }
        Vector2 screen = PointerInput.Position();
        // Any camera motion, including a recenter or a navigation suppression, both blocks a new
        // press and ends a stroke in progress.
        bool cameraInMotion = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        // Same pointer gates as the Wet tool.
        bool inMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(screen);
        if (PointerInput.WasPressedThisFrame() && !cameraInMotion && !inMagicArea && !IsPointerOverUI(screen))
        {
            // G5: once per stroke, at press, not on the first dab.
            Guard().Begin();
            bool painted = ProjectSandAt(screen);
            if (painted)
            {
                strokePainting = true;
                lastPaintScreen = screen;
                LockCamera(true);
                // Presenting runs after the dab, because RenderPainted only walks targets that a
                // draw added to paintedPms.
                RenderPainted();
            }
            // Every press leaves a settings dump, because a missed shot looks exactly like a tool that paints nothing.
            if (settingsDump == null)
            {
                settingsDump = GetComponent<SandingSettingsDump>();
            }
            if (settingsDump == null)
            {
                settingsDump = gameObject.AddComponent<SandingSettingsDump>();
            }
            settingsDump.Write(this, painted);
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            if (cameraInMotion)
            {
                // The camera took over mid-stroke. Commit what is marked and release the camera until a fresh press.
                CommitPaint();
                LockCamera(false);
                return;
            }
            PaintSegment(lastPaintScreen, screen);
            lastPaintScreen = screen;
            RenderPainted();
        }
        if (PointerInput.WasReleasedThisFrame() && !PointerInput.IsPressed() && strokePainting)
        {
            // On release the last segment is drawn before the commit, so the final pointer
            // movement is not lost.
            PaintSegment(lastPaintScreen, screen);
            CommitPaint();
            LockCamera(false);
        }
    }

    void OnDisable()
    {
        if (strokePainting)
        {
            CommitPaint();
        }
        LockCamera(false);
        ReleaseSnapshots();
    }

    // ------------------------------------------------------------------
    // G5/G1: the tool's private guard.
    // ------------------------------------------------------------------

    LayerWrite Guard()
    {
        guard.layerManager = layerManager;
        guard.paintMask = paintMask;
        guard.statusBar = statusBar;
        return guard;
    }

    // ------------------------------------------------------------------
    // IPaintGateTool
    // ------------------------------------------------------------------

    /// <summary>The tool's name in the gate log.</summary>
    public string GateToolName => "Sanding";

    /// <summary>Whether the tool is active.</summary>
    public bool GateToolActive => sandingActive;

    /// <summary>The camera the gate aims through.</summary>
    public Camera GateCamera => viewCamera != null ? viewCamera : Camera.main;

    /// <summary>Every refusal this tool made.</summary>
    public int GateTapeRefusals => guard.refusals;

    /// <summary>
    /// This tool never authors tape, and it writes no extra target besides the albedo-side target
    /// it was given.
    /// </summary>
    public bool GateAuthorsTape => false;
    public string GateExtraName => null;
    public RenderTexture GateExtraTarget(PaintManager albedoPm) { return null; }

    /// <summary>The layer it writes, for the test's log.</summary>
    public string GateMapName => "Color";

    public bool GateMirrors => true;
    public PaintManager GateTargetFor(PaintManager albedoPm) { return albedoPm; }

    /// <summary>Sanding needs the surface's edge map; until it is built a dab paints nothing.</summary>
    public string GateNotReady()
    {
        if (convexityMap == null)
        {
            return "no SandingConvexityMap wired";
        }
        // Only the first active paint manager is checked, so another part's map may still be
        // unbuilt when this returns null.
        if (paintEngine != null && paintEngine.activePaintManagers.Count > 0 && convexityMap.GetMap(paintEngine.activePaintManagers[0]) == null)
        {
            return "edges not found yet - wait until the status bar stops saying Finding edges";
        }
        return null;
    }

    /// <summary>Opacity 1, so a partial shot cannot hide what the stroke drew.</summary>
    public void GateTestBegin()
    {
        if (brushSettings != null)
        {
            gateSavedOpacity = brushSettings.opacity;
            brushSettings.opacity = 1f;
        }
    }

    public void GateTestEnd()
    {
        if (brushSettings != null)
        {
            brushSettings.opacity = gateSavedOpacity;
        }
    }

    // ------------------------------------------------------------------
    // G1: a discrete tool's stroke, driven in complete moves.
    // ------------------------------------------------------------------

    /// <summary>Begins a stroke at a screen point, and dabs there.</summary>
    public void GateStrokeBegin(Vector2 at)
    {
        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }
        if (viewCamera == null || paintEngine == null || layerManager == null)
        {
            return;
        }
        // A new gate stroke commits any stroke left open, so two strokes never share one snapshot
        // set or one painted list.
        if (strokePainting)
        {
            CommitPaint();
        }
        Guard().Begin();
        lastPaintScreen = at;
        if (ProjectSandAt(at))
        {
            strokePainting = true;
        }
        // This also presents when the first dab missed. That is harmless, because paintedPms is
        // then empty or holds only targets from this stroke.
        RenderPainted();
    }

    public void GateStrokeTo(Vector2 to)
    {
        if (!strokePainting)
        {
            return;
        }
        PaintSegment(lastPaintScreen, to);
        lastPaintScreen = to;
        RenderPainted();
    }

    public void GateStrokeEnd()
    {
        if (strokePainting)
        {
            CommitPaint();
        }
    }

    void OnDestroy()
    {
        guard.Release();
        ReleaseSnapshots();
        if (projectMaterial != null)
        {
            Destroy(projectMaterial);
        }
    }

    /// <summary>Fills segments the pointer skipped between events, spaced a fraction of a dab apart, so a fast drag is solid rather than a trail of beads.</summary>
    void PaintSegment(Vector2 from, Vector2 to)
    {
        // Dab spacing is a quarter of the radius, but never under min(4, radius/2) or under 1
        // pixel. A 32 px radius gives max(max(1, 4), 8) = 8 px; a 3 px radius gives max(1.5, 0.75)
        // = 1.5 px.
        float spacing = Mathf.Max(Mathf.Max(1f, Mathf.Min(4f, lastRadiusPx * 0.5f)), lastRadiusPx * 0.25f);
        float dist = Vector2.Distance(from, to);
        // The step count is capped at 1024, so a very long jump between events is drawn with wider
        // gaps instead of an unbounded number of dabs. A zero-length segment still gets one dab.
        int steps = Mathf.Clamp(Mathf.CeilToInt(dist / Mathf.Max(0.5f, spacing)), 1, 1024);
        // A pointer that has not moved would redraw the same dab every frame. Scale the flow by the frame time only when the pointer is still, so a still push fills slowly and a sweep is unchanged.
        bool stationary = dist < 0.75f;
        // At 60 fps, deltaTime * 60 is 1, so a still pointer lays a normal dab each frame. At 30
        // fps the scale is 2, so the deposit per second stays about the same. The clamp to 0.15..3
        // stops a frame spike from dumping paint.
        dabFlowScale = stationary ? Mathf.Clamp(Time.deltaTime * 60f, 0.15f, 3f) : 1f;
        for (int i = 1; i <= steps; i++)
        {
            ProjectSandAt(Vector2.Lerp(from, to, (float)i / steps));
        }
        // The scale is reset here so a later single dab, such as the one at press, never inherits
        // a stationary scale.
        dabFlowScale = 1f;
    }

    /// <summary>Marks bare on the albedo where the surface at this screen point is convex, and nowhere it is not. The convexity map and the detail maps are bound to the paint shader.</summary>
    bool ProjectSandAt(Vector2 screenPos)
    {
        // G1.4/G11/G13: the Tape window refuses and the refusal is counted.
        if (Guard().TapeAuthoring())
        {
            guard.NoteRefusal("Sanding");
            lastDabResult = "refused: tape window open";
            return false;
        }
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        bool hasHit = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!hasHit)
        {
            lastDabResult = "no hit: the ray missed the model";
            return false;
        }
        if (hit.triangleIndex < 0 || hit.collider == null)
        {
            lastDabResult = "no hit: no triangle / collider";
            return false;
        }
        lastDabScreen = screenPos;

        lastHitUv = hit.textureCoord;

        GameObject hitGo = hit.collider.gameObject;
        Mesh hitMesh = GetHitMesh(hit);
        if (hitMesh == null)
        {
            lastDabResult = "no mesh on the hit object";
            return false;
        }
        int submesh = SubMeshFromTriangle(hitMesh, hit.triangleIndex);
        PaintManager pm = ResolvePaintManager(hitGo, submesh);
        if (pm == null)
        {
            lastDabResult = "no PaintManager for the hit part";
            return false;
        }

        lastHitPm = pm;
        // A missing map means the dab paints nothing and returns false. A press then does not
        // start a stroke or lock the camera.
        Texture2D convexTex = convexityMap.GetMap(pm);
        lastConvexTex = convexTex;
        if (convexTex == null)
        {
            lastDabResult = "convexity map not built yet (Finding edges...)";
            return false;
        }
        if (!EnsureProjectMaterial())
        {
            lastDabResult = "project material missing";
            return false;
        }
        lastDabResult = "dab drawn";

        float radiusPx = ScreenRadiusPx(hit.point);
        lastRadiusPx = radiusPx;

        // The island is solved first, from the hit, before anything is drawn.
        SolveIslandForDab(hit);

        Matrix4x4 camVp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect pr = viewCamera.pixelRect;
        projectMaterial.SetTexture("_ConvexTex", convexTex);
        projectMaterial.SetMatrix("_CamVP", camVp);
        projectMaterial.SetVector("_ViewportRect", new Vector4(pr.x, pr.y, pr.width, pr.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_Proximity", Mathf.Max(0.05f, proximity));
        // A still pointer deposits a fraction of a full dab, the same trick the Wet tool uses.
        float flowNow = Mathf.Min(1f, Mathf.Clamp01(flow) * dabFlowScale);
        projectMaterial.SetFloat("_Flow", flowNow);
        // Bite is overwritten from the shared Opacity slider on every dab, so the serialized bite
        // value only acts as the starting state.
        bite = PaintOpacity();
        projectMaterial.SetFloat("_Bite", Mathf.Clamp01(bite));
        projectMaterial.SetFloat("_FlatRate", Mathf.Clamp01(flatRate));
        projectMaterial.SetFloat("_EdgeRate", Mathf.Clamp01(edgeRate));
        // Degrees are mapped linearly onto the map's 0..1 height scale, so 90 degrees is 1. The
        // default 12 degrees gives about 0.133 as the threshold, and a 26 degree soft range gives
        // about 0.289.
        const float DEG_TO_HEIGHT = 1f / 90f;
        projectMaterial.SetFloat("_EdgeThreshold", Mathf.Clamp01(edgeDegrees * DEG_TO_HEIGHT));
        // The soft range is kept at 0.5 degrees or more, so the threshold step never collapses to
        // zero width.
        projectMaterial.SetFloat("_EdgeSoft", Mathf.Max(0.5f, edgeSoftDegrees) * DEG_TO_HEIGHT);
        projectMaterial.SetFloat("_Grit", Mathf.Max(0.05f, grit));
        projectMaterial.SetFloat("_Corner", Mathf.Clamp(corner, 1f, 4f));
        // A fixed amount, not scaled by the Speed slider: it maps the texture's 0..1 storage onto the shader's 0..3 speed factor.
        projectMaterial.SetFloat("_ExposureScale", 3f);
        projectMaterial.SetFloat("_Crisp", 1f - Mathf.Clamp01(thickness));
        projectMaterial.SetFloat("_Blob", Mathf.Clamp01(blobbiness));
        projectMaterial.SetFloat("_BlobReach", Mathf.Clamp(blobReach, 0f, 0.5f));
        projectMaterial.SetFloat("_BlobCorner", Mathf.Clamp01(blobCornerBias));
        projectMaterial.SetFloat("_Chip", Mathf.Clamp01(chipping));
        projectMaterial.SetFloat("_ChipFreq", ChipFrequency());
        projectMaterial.SetFloat("_ChipStreak", Mathf.Clamp01(chipStreak));
        projectMaterial.SetFloat("_ChipStep", Mathf.Clamp(chipStep, 1f, 8f));
        projectMaterial.SetFloat("_Scratch", Mathf.Clamp01(scratch));
        projectMaterial.SetFloat("_GrainFreq", GrainFrequency());
        projectMaterial.SetVector("_CamForward", (Vector4)viewCamera.transform.forward);

        bool painted = false;
        // Invert is set after the shared parameters and before any part is drawn, so the mirror
        // passes below use the same value.
        projectMaterial.SetFloat("_Invert", invert ? 1f : 0f);
        BindDetailMaps(pm);
        painted |= SandPart(pm, hitMesh, hit.collider.transform.localToWorldMatrix);

        // The other views this surface appears in get the stroke too.
        PaintGate.ForEachMirrorRaster(paintEngine, viewCamera, ray, hit, brushSettings != null ? brushSettings.radius : 0.5f, mirrorScratch, (PaintMirrorCandidate c, Mesh cMesh, Matrix4x4 cObjToWorld) =>
        {
            // Each surface's own map and its own island, refreshed from its hit point.
            Texture2D cTex = convexityMap.GetMap(c.pm);
            if (cTex == null)
            {
                return;
            }
            projectMaterial.SetTexture("_ConvexTex", cTex);
            BindDetailMaps(c.pm);
            // A hidden candidate has its island cleared instead of solved, because its hit does
            // not describe a visible surface.
            if (c.hidden)
            {
                if (surfaceIsland != null)
                {
                    surfaceIsland.ClearIsland();
                }
            }
            else
            {
                SolveIslandForDab(c.hit);
            }
            if (SandPart(c.pm, cMesh, cObjToWorld))
            {
                painted = true;
            }
        });
        return painted;
    }

    /// <summary>Binds the imported normal and height maps to the paint shader for one target's part, then the fine-line map.</summary>
    public void BindDetailMaps(PaintManager albedoPm)
    {
        EnsureDetailMaps();
        if (detailMaps != null)
        {
            detailMaps.Bind(projectMaterial, albedoPm);
        }
        BindFineLine(albedoPm);
    }

    /// <summary>Binds the fine-line map for the thin-part coating, sized in pixels of the layer being written.</summary>
    public void BindFineLine(PaintManager albedoPm)
    {
        EnsureFineLineMap();
        if (fineLineMap == null || projectMaterial == null)
        {
            return;
        }
        fineLineMap.lineWidthPx = fineLinePx;
        // Must equal the convexity pass's threshold, so a bevel below it carries no line.
        fineLineMap.edgeDegrees = edgeDegrees;
        fineLineMap.featureSize = lineFeatureSize;
        fineLineMap.minLength = lineMinLength;
        // Size the dilation to the layer being written, not the source texture it was baked from.
        int layerRes = 2048;
        if (layerManager != null && albedoPm != null)
        {
            RenderTexture lrt = layerManager.GetActiveLayerRenderTexture(albedoPm);
            if (lrt != null)
            {
                layerRes = lrt.width;
            }
        }
        lastLayerRes = layerRes;
        fineLineMap.Bind(projectMaterial, albedoPm, layerRes);
    }

    /// <summary>Lazy wiring, for a controller added to a scene that was never hand-edited. The convexity map is handed over so both use the same map.</summary>
    public void EnsureFineLineMap()
    {
        if (fineLineMap == null)
        {
            fineLineMap = GetComponent<SandingFineLineMap>();
        }
        if (fineLineMap == null)
        {
            fineLineMap = FindObjectOfType<SandingFineLineMap>();
        }
        if (fineLineMap == null)
        {
            fineLineMap = gameObject.AddComponent<SandingFineLineMap>();
        }
        if (fineLineMap.convexityMap == null)
        {
            fineLineMap.convexityMap = convexityMap;
        }
    }

    /// <summary>Lazy wiring, the same way the Wet tool's channel targeting is wired, for a controller added to a scene that was never hand-edited.</summary>
    public void EnsureDetailMaps()
    {
        if (detailMaps == null)
        {
            detailMaps = GetComponent<SandingDetailMaps>();
        }
        if (detailMaps == null)
        {
            detailMaps = FindObjectOfType<SandingDetailMaps>();
        }
        if (detailMaps == null)
        {
            detailMaps = gameObject.AddComponent<SandingDetailMaps>();
        }
        if (detailMaps.paintEngine == null)
        {
            detailMaps.paintEngine = paintEngine;
        }
    }

    /// <summary>Marks every channel this tool writes, on one mesh part of one target. Albedo first, then the plain channels (G4/G11). Returns whether anything was drawn.</summary>
    bool SandPart(PaintManager pm, Mesh mesh, Matrix4x4 objToWorld)
    {
        bool painted = false;
        if (AlbedoEnabled())
        {
            // In erase mode the stencil is dropped, so an erase is never limited by the material's
            // albedo sample.
            painted |= DrawSandPass(pm, mesh, objToWorld, PaintColor(), eraseAlbedo ? null : AlbedoStencil(pm), eraseAlbedo);
        }
        painted |= FanOutSandChannels(pm, mesh, objToWorld);
        return painted;
    }

    bool DrawSandPass(PaintManager target, Mesh mesh, Matrix4x4 objToWorld, Color color)
    {
        return DrawSandPass(target, mesh, objToWorld, color, null, false);
    }

    bool DrawSandPass(PaintManager target, Mesh mesh, Matrix4x4 objToWorld, Color color, Texture stencil)
    {
        return DrawSandPass(target, mesh, objToWorld, color, stencil, false);
    }

    bool DrawSandPass(PaintManager target, Mesh mesh, Matrix4x4 objToWorld, Color color, Texture stencil, bool erase)
    {
        if (target == null || layerManager == null)
        {
            return false;
        }
        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(target);
        if (rt == null)
        {
            return false;
        }
        // Two snapshots are bound. _MainTex is this frame's canvas, so dabs later in the same
        // frame see the earlier ones after the stale mark below. _OrigTex is the canvas at the
        // start of the stroke, and the stroke is judged against it.
        RenderTexture frameSnap = FrameSnapshot(target, rt);
        if (frameSnap == null)
        {
            return false;
        }
        RenderTexture strokeSnap = StrokeSnapshot(target, rt);
        if (strokeSnap == null)
        {
            return false;
        }

        projectMaterial.SetTexture("_MainTex", frameSnap);
        projectMaterial.SetTexture("_OrigTex", strokeSnap);
        projectMaterial.SetColor("_PaintColor", color);
        projectMaterial.SetFloat("_Erase", erase ? 1f : 0f);
        // Without a stencil the pass behaves as a plain strength write.
        projectMaterial.SetFloat("_UseStencil", stencil != null ? 1f : 0f);
        if (stencil != null)
        {
            projectMaterial.SetTexture("_StencilTex", stencil);
        }

        // A target's submesh index is clamped into the mesh's range, so a mismatched index still
        // draws a valid submesh.
        int submesh = Mathf.Clamp(target.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        // Touch runs before the draw, so the guard records the target before its pixels change.
        Guard().Touch(target, rt);

        // The active render texture is restored afterwards, because DrawMeshNow writes to whatever
        // is active.
        RenderTexture prevRt = RenderTexture.active;
        RenderTexture.active = rt;
        BindIsland(target);
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, objToWorld, submesh);
        UnbindIsland();
        RenderTexture.active = prevRt;

        // The draw changes rt, so the frame snapshot is marked stale. The next dab on this target
        // in the same frame blits it again.
        frameSnapFrame[target] = -1;
        // Mips are regenerated after each draw when the layer uses them, so sampling at lower mip
        // levels shows the new marks.
        if (rt.useMipMap)
        {
            rt.GenerateMips();
        }
        paintedPms.Add(target);
        return true;
    }

    /// <summary>The standard per-channel fan-out (PlainStrokeChannels.FanOutChannels), plus, while a material stroke is held, any cover channel the material supplies or that already has a channel manager.</summary>
    bool FanOutSandChannels(PaintManager albedoPm, Mesh mesh, Matrix4x4 objToWorld)
    {
        if (plainStroke == null || paintEngine == null || albedoPm == null)
        {
            return false;
        }
        // The returned list is the shared scratch list, so it is only valid until the next fan-out
        // call.
        List<PaintChannel> chans = plainStroke.FanOutChannels(albedoPm, sandFanScratch);
        if (chans == null)
        {
            return false;
        }
        if (MaterialStrokeApplies())
        {
            for (int i = 0; i < PlainStrokeChannels.CoverChannels.Length; i++)
            {
                PaintChannel extra = PlainStrokeChannels.CoverChannels[i];
                // Emissive is always left out of the extra cover channels, and a channel already
                // in the list is never added twice.
                if (chans.Contains(extra) || extra == PaintChannel.Emissive)
                {
                    continue;
                }
                if (materialBrush.Supplies(extra))
                {
                    chans.Add(extra);
                }
                else if (paintEngine.ChannelManagerFor(albedoPm, extra) != null)
                {
                    chans.Add(extra);
                }
            }
        }
        if (chans.Count == 0)
        {
            return false;
        }
        bool painted = false;
        for (int i = 0; i < chans.Count; i++)
        {
            PaintChannel ch = chans[i];
            PaintManager target = paintEngine.EnsureChannelManager(albedoPm, ch);
            if (target == null)
            {
                continue;
            }
            if (channelTargeting != null)
            {
                channelTargeting.TargetChannel(albedoPm, ch);
            }
            // A material stencil goes into the shader's stencil slot; a channel the material has no sample of gets its neutral value instead.
            Texture stencil = MaterialStrokeApplies() ? materialBrush.StencilFor(albedoPm, ch) : null;
            Color fill = MaterialStrokeApplies() && stencil == null ? MaterialAbsenceNeutral(ch) : plainStroke.ColorFor(ch);
            if (DrawSandPass(target, mesh, objToWorld, fill, stencil))
            {
                painted = true;
            }
        }
        return painted;
    }

    /// <summary>The neutral write value for a channel a held material has no sample of: 0 for Metallic, 1 for AO, mid-grey for Height, converted through the write path's colour-space correction. Used as this stroke's paint colour for that channel.</summary>
    Color MaterialAbsenceNeutral(PaintChannel ch)
    {
        if (ch == PaintChannel.Metallic)
        {
            return WearToolPreset.ChannelWriteColor(0f, 0f, 0f, plainStroke.compensateColorSpace);
        }
        if (ch == PaintChannel.AO)
        {
            return WearToolPreset.ChannelWriteColor(1f, 1f, 1f, plainStroke.compensateColorSpace);
        }
        if (ch == PaintChannel.Height)
        {
            return WearToolPreset.ChannelWriteColor(0.5f, 0.5f, 0.5f, plainStroke.compensateColorSpace);
        }
        return plainStroke.ColorFor(ch);
    }

    /// <summary>Whether a material-brush stroke is currently held.</summary>
    public bool MaterialStrokeApplies()
    {
        return materialBrush != null && materialBrush.IsActive;
    }

    /// <summary>The Albedo channel's stencil while a material stroke is held, or null. Notes the stroke credit when a stencil is used.</summary>
    Texture AlbedoStencil(PaintManager albedoPm)
    {
        if (!MaterialStrokeApplies() || albedoPm == null)
        {
            return null;
        }
        Texture2D stencil = materialBrush.StencilFor(albedoPm, PaintChannel.Albedo);
        if (stencil != null)
        {
            materialBrush.NoteStrokeCredit();
        }
        return stencil;
    }

    /// <summary>Whether this stroke's Albedo channel gets written at all, by its own channel toggle; on when there is no write mask.</summary>
    public bool AlbedoEnabled()
    {
        if (plainStroke == null || plainStroke.writeMask == null)
        {
            return true;
        }
        return plainStroke.writeMask.IsWriting(PaintChannel.Albedo);
    }

    /// <summary>The paint engine's brush colour at full alpha, or white when there is no engine.</summary>
    public Color PaintColor()
    {
        Color c = paintEngine != null ? paintEngine.brushColor : Color.white;
        c.a = 1f;
        return c;
    }

    /// <summary>How fast the grain undulates across the surface. The slider runs from fine grit at one end to broad rolling metal at the other.</summary>
    public float GrainFrequency()
    {
        return Mathf.Lerp(90f, 4f, Mathf.Clamp01(grainScale));
    }

    /// <summary>How fast the chip field varies. A small size is grit, a large size is big flakes.</summary>
    public float ChipFrequency()
    {
        return Mathf.Lerp(60f, 3f, Mathf.Clamp01(chipSize));
    }

    /// <summary>One snapshot of the canvas for this frame, made with a GPU blit the first time this target is touched. Callers must not release the result.</summary>
    RenderTexture FrameSnapshot(PaintManager pm, RenderTexture rt)
    {
        RenderTexture cached;
        bool has = frameSnaps.TryGetValue(pm, out cached) && cached != null;
        // The snapshot is only valid for the frame that made it, and a draw marks it stale.
        int stamped;
        // A snapshot is reused only if it was stamped in this frame. A draw sets the stamp to -1,
        // so after a draw the next call blits again.
        if (has && frameSnapFrame.TryGetValue(pm, out stamped) && stamped == Time.frameCount)
        {
            return cached;
        }
        // A size change, for example after a layer resize, releases the old temporary and
        // allocates one matching the current descriptor.
        if (!has || cached.width != rt.width || cached.height != rt.height)
        {
            if (has)
            {
                RenderTexture.ReleaseTemporary(cached);
            }
            cached = RenderTexture.GetTemporary(rt.descriptor);
            frameSnaps[pm] = cached;
        }
        Graphics.Blit(rt, cached);
        if (cached.useMipMap)
        {
            cached.GenerateMips();
        }
        frameSnapFrame[pm] = Time.frameCount;
        return cached;
    }

    /// <summary>The original the stroke is judged against. Captured the first time this target is marked in a stroke and held until the stroke ends. Callers must not release the result.</summary>
    RenderTexture StrokeSnapshot(PaintManager pm, RenderTexture rt)
    {
        RenderTexture cached;
        // After the first capture the stroke snapshot is never blitted again during the stroke,
        // unless the layer size changes.
        if (strokeSnaps.TryGetValue(pm, out cached) && cached != null && cached.width == rt.width && cached.height == rt.height)
        {
            return cached;
        }
        if (cached != null)
        {
            RenderTexture.ReleaseTemporary(cached);
        }
        cached = RenderTexture.GetTemporary(rt.descriptor);
        Graphics.Blit(rt, cached);
        if (cached.useMipMap)
        {
            cached.GenerateMips();
        }
        strokeSnaps[pm] = cached;
        return cached;
    }

    void ReleaseSnapshots()
    {
        foreach (RenderTexture tmp in frameSnaps.Values)
        {
            if (tmp != null)
            {
                RenderTexture.ReleaseTemporary(tmp);
            }
        }
        frameSnaps.Clear();
        frameSnapFrame.Clear();
        foreach (RenderTexture tmp in strokeSnaps.Values)
        {
            if (tmp != null)
            {
                RenderTexture.ReleaseTemporary(tmp);
            }
        }
        strokeSnaps.Clear();
        if (detailMaps != null)
        {
            detailMaps.ReleaseSnapshots();
        }
    }

    /// <summary>The panel's Opacity slider, the same number the other tools read.</summary>
    public float PaintOpacity()
    {
        if (brushSettings == null)
        {
            return 1f;
        }
        return Mathf.Clamp01(brushSettings.opacity);
    }

    /// <summary>Whether this stroke is held to one surface island, the same question the decal tools' stick-to-surface setting answers. The decal brush decides when present, the seam-fix brush is the fallback.</summary>
    public bool SurfaceIslandApplies()
    {
        if (surfaceIsland == null || !respectSurfaceIsland)
        {
            return false;
        }
        DecalBrushController surfaceBrush = decalBrush != null ? decalBrush : seamFixBrush;
        // With no decal or seam-fix brush present, the island applies whenever
        // respectSurfaceIsland is on.
        return surfaceBrush == null || surfaceBrush.stickToSurface;
    }

    /// <summary>Works out the surface island for the dab just aimed at.</summary>
    public void SolveIslandForDab(RaycastHit hit)
    {
        if (surfaceIsland == null)
        {
            return;
        }
        if (!SurfaceIslandApplies())
        {
            surfaceIsland.ClearIsland();
            return;
        }
        float radius = brushSettings != null ? brushSettings.radius : 0.25f;
        surfaceIsland.SolveForHit(hit, radius);
    }

    void BindIsland(PaintManager target)
    {
        if (surfaceIsland == null)
        {
            return;
        }
        if (target == null || !SurfaceIslandApplies())
        {
            surfaceIsland.Unbind();
            return;
        }
        surfaceIsland.Bind(target.gameObject, target.SubMesh);
    }

    void UnbindIsland()
    {
        if (surfaceIsland != null)
        {
            surfaceIsland.Unbind();
        }
    }

    /// <summary>The brush radius in the existing panel's units, turned into screen pixels at the hit point so the shader can reject by distance.</summary>
    float ScreenRadiusPx(Vector3 hitPoint)
    {
        float radiusWorld = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 centre = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 edge = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * radiusWorld);
        // The radius is measured along the camera's right vector at the hit depth. A far or tiny
        // brush still gets at least 1.5 pixels, so the shader always has a usable disc.
        return Mathf.Max(1.5f, Vector2.Distance(centre, edge));
    }

    /// <summary>Presents the marks once the stroke's segments have all been drawn.</summary>
    void RenderPainted()
    {
        foreach (PaintManager pm in paintedPms)
        {
            if (pm != null && pm.Initialized)
            {
                // G5: restore any granted target's live pixels before presenting.
                Guard().RestoreLive(pm);
                pm.Render();
            }
        }
    }

    /// <summary>The one commit path, used by both a normal pointer-up and the camera taking over mid-stroke.</summary>
    void CommitPaint()
    {
        // The same dilation the decal tools run at stroke end covers the UV seams.
        bool seamFix = AutoSeamFixEnabled();
        // G5: one commit per target the stroke touched.
        foreach (PaintManager pm in paintedPms)
        {
            if (layerManager == null || pm == null)
            {
                continue;
            }
            // The seam fix dilates before the commit, so the dilated pixels belong to the same
            // undo step.
            if (seamFix)
            {
                RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh paintMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && paintMesh != null)
                {
                    CwDilate.Dilate(rt, paintMesh, 0, UserPreferences.GetSeamFixSize(), pm.SubMesh);
                }
            }
            Guard().Commit(pm);
        }
        // The guard is released and the lists cleared after every target is committed, leaving
        // nothing from this stroke for the next press.
        guard.Release();
        paintedPms.Clear();
        strokePainting = false;
        ReleaseSnapshots();
    }

    bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null)
        {
            return seamFixBrush.autoSeamFix;
        }
        return UserPreferences.GetAutoSeamFix(true);
    }

    /// <summary>Camera control is held off while the stroke paints so a drag cannot both spin the view and write, and handed back when the stroke ends.</summary>
    void LockCamera(bool on)
    {
        if (on == cameraLocked)
        {
            return;
        }
        cameraLocked = on;
        if (orbitCamera != null)
        {
            orbitCamera.blockInput = on;
        }
    }

    bool EnsureProjectMaterial()
    {
        if (projectMaterial != null)
        {
            return true;
        }
        // The shader lives under Assets/Resources/Shaders so it ships in builds.
        Shader sh = Shader.Find("Hidden/SMP/SandingBrushProject");
        if (sh == null)
        {
            Debug.LogError("[SandingToolController] Shader 'Hidden/SMP/SandingBrushProject' not found. It must live in Assets/Resources/Shaders so it ships in builds.");
            return false;
        }
        projectMaterial = new Material(sh);
        // Not serialized: it holds live render-texture references.
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    /// <summary>Starts the edge-map warmup coroutine if it is not already running.</summary>
    public void KickWarmup()
    {
        // Clearing the cancel flag lets a press after a cancelled warmup start over. An already
        // running routine is not started a second time.
        warmupCanceled = false;
        if (warmupRoutine == null && isActiveAndEnabled)
        {
            warmupRoutine = StartCoroutine(WarmupRoutine());
        }
    }

    /// <summary>Builds every submesh's map one per frame, ahead of time, so no sanding stroke pays for it. A progress dialog shows while several are pending.</summary>
    IEnumerator WarmupRoutine()
    {
        // The loop ends when the tool is turned off, the map is missing, or the user cancels.
        // warmupRoutine is cleared at the end so KickWarmup can start it again.
        while (sandingActive && convexityMap != null && !warmupCanceled)
        {
            int pending = convexityMap.PendingCount();
            if (pending == 0)
            {
                CloseWarmupDialog();
                SetBakeLabel("");
                // Polls every half second so a newly loaded model is still noticed.
                yield return new WaitForSeconds(0.5f);
            }
            else
            {
                SetBakeLabel("Finding edges (" + pending + " left)...");
                // The dialog opens only when more than two submeshes are pending. Its total is
                // fixed at the moment it opens, so done counts against that total.
                if (pending > 2)
                {
                    ShowWarmupDialog(pending);
                }
                // One frame before a blocking step, so the dialog is on screen first.
                yield return null;
                int done = warmupTotal - pending;
                if (warmupDialog != null && warmupTotal > 0)
                {
                    warmupDialog.SetProgress(done / (float)warmupTotal, "Submesh " + (done + 1) + " of " + warmupTotal);
                }
                // If the build step returns false, the dialog and label are cleared, but the loop
                // still polls and retries.
                if (!convexityMap.BuildNextPending())
                {
                    CloseWarmupDialog();
                    SetBakeLabel("");
                }
                yield return null;
            }
        }
        CloseWarmupDialog();
        if (warmupCanceled)
        {
            SetBakeLabel("Edge map canceled - sanding will not paint until it is built.");
        }
        warmupRoutine = null;
    }

    void ShowWarmupDialog(int pending)
    {
        if (bakeProgress == null)
        {
            return;
        }
        if (warmupDialog != null)
        {
            return;
        }
        // Never grab the shared dialog out from under another tool that already owns it.
        if (bakeProgress.IsOpen)
        {
            return;
        }
        warmupTotal = pending;
        warmupDialog = bakeProgress;
        warmupDialog.Show("Finding Edges", "Measuring which parts of the model stick out, so the sanding brush can catch only the edges. This runs once per model - the sanding sliders afterwards are instant. You can cancel and carry on without sanding.", () => { warmupCanceled = true; });
    }

    void CloseWarmupDialog()
    {
        if (warmupDialog == null)
        {
            return;
        }
        warmupDialog.Finish(true, null);
        warmupDialog = null;
        warmupTotal = 0;
    }

    void SetBakeLabel(string text)
    {
        if (statusBar == null)
        {
            statusBar = FindObjectOfType<StatusBarController>(true);
        }
        if (statusBar == null)
        {
            return;
        }
        if (string.IsNullOrEmpty(text))
        {
            // Only clear if a message of ours is actually up, so another status is not erased.
            if (!string.IsNullOrEmpty(lastBakeText))
            {
                statusBar.SetStatus("");
            }
            lastBakeText = "";
            return;
        }
        // One call per change, never per frame.
        if (text == lastBakeText)
        {
            return;
        }
        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }
        Color tint = theme != null ? theme.GetAccentVivid() : Color.white;
        statusBar.SetStatus(text, tint);
        lastBakeText = text;
    }

    /// <summary>Whether the sidebar is showing the sanding options page.</summary>
    public bool OptionsPanelOpen()
    {
        return modeController != null && modeController.sidebarVisible && !modeController.photoParamsOpen && modeController.currentMode == ModeController.UIMode.SandingOptions;
    }

    /// <summary>The bar's More button. It toggles the tool's own options page.</summary>
    public void ToggleOptionsPanel()
    {
        if (modeController == null)
        {
            return;
        }
        modeController.OnTabClicked(ModeController.UIMode.SandingOptions);
        lastOptionsOpen = OptionsPanelOpen();
        SetOptionsLook(lastOptionsOpen);
    }

    /// <summary>Refreshes the bar's chips from the fields.</summary>
    public void SyncBarFromFields()
    {
        if (chipBar != null)
        {
            chipBar.RefreshValues();
        }
    }

    void SetOptionsLook(bool on)
    {
        if (moreBtn == null)
        {
            return;
        }
        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }
        if (on)
        {
            moreBtn.AddToClassList("accent-fill");
            moreBtn.AddToClassList("accent-fg");
            if (theme != null)
            {
                moreBtn.style.backgroundColor = theme.GetAccentFill();
                moreBtn.style.color = theme.GetAccentVivid();
            }
        }
        else
        {
            moreBtn.RemoveFromClassList("accent-fill");
            moreBtn.RemoveFromClassList("accent-fg");
            moreBtn.style.backgroundColor = StyleKeyword.Null;
            moreBtn.style.color = StyleKeyword.Null;
        }
    }

    /// <summary>Both bottom pages sit in one spot and swap with the sandingInitialized flag - exactly one of them is ever showing.</summary>
    void ApplyInitState()
    {
        if (optionsBox != null)
        {
            optionsBox.style.display = sandingInitialized ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (initBox != null)
        {
            initBox.style.display = sandingInitialized ? DisplayStyle.None : DisplayStyle.Flex;
        }
    }

    /// <summary>The bar goes where the other tools keep their central settings, so the brush has one place for its quick settings. It reads as a row and has no pick blocker of its own.</summary>
    bool EnsureBar()
    {
        if (barRoot != null)
        {
            return true;
        }
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }
        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        VisualElement root = uiDocument.rootVisualElement;
        // The central tool-settings bar, then the viewport overlay, then the app root.
        VisualElement host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "sanding-options";
        // The root ignores picks, so the empty space around the cards does not count as UI in
        // IsPointerOverUI.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        // The first page: nothing runs until this is pressed, so an open that turns out not to be wanted traverses no geometry at all.
        initBox = new VisualElement();
        initBox.style.flexDirection = FlexDirection.Row;
        initBox.style.alignItems = Align.Center;
        initBox.style.backgroundColor = new Color(0.08f, 0.08f, 0.09f, 0.88f);
        initBox.style.borderTopLeftRadius = 8f;
        initBox.style.borderTopRightRadius = 8f;
        initBox.style.borderBottomLeftRadius = 8f;
        initBox.style.borderBottomRightRadius = 8f;
        initBox.style.paddingLeft = 12f;
        initBox.style.paddingRight = 12f;
        initBox.style.paddingTop = 4f;
        initBox.style.paddingBottom = 4f;
        initBox.style.height = 48f;
        barRoot.Add(initBox);

        initBtn = new Button();
        initBtn.text = "Initialize Sanding";
        initBtn.tooltip = "Work out where this model's edges are, so the sanding brush can catch them. Quick (no ray tracing), and nothing runs until you press it.";
        initBtn.AddToClassList("stamp-open-btn");
        initBtn.AddToClassList("tool-btn-accent");
        initBtn.AddToClassList("accent-soft-bg");
        initBtn.AddToClassList("accent-fg");
        initBtn.AddToClassList("accent-border");
        initBtn.clicked += InitializeSanding;
        initBox.Add(initBtn);

        VisualElement card = new VisualElement();
        optionsBox = card;
        card.style.flexDirection = FlexDirection.Row;
        card.style.alignItems = Align.Center;
        card.style.backgroundColor = new Color(0.08f, 0.08f, 0.09f, 0.88f);
        card.style.borderTopLeftRadius = 8f;
        card.style.borderTopRightRadius = 8f;
        card.style.borderBottomLeftRadius = 8f;
        card.style.borderBottomRightRadius = 8f;
        card.style.paddingLeft = 12f;
        card.style.paddingRight = 12f;
        card.style.paddingTop = 4f;
        card.style.paddingBottom = 4f;
        card.style.height = 48f;
        barRoot.Add(card);

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 120f;
        card.Add(chipBar.BuildChip("Edges", 0f, 1f, () => edgeRate, (float v) => { edgeRate = v; UserPreferences.SaveSandEdgeRate(v); if (optionsPanel != null) { optionsPanel.Refresh(); } }, (float v) => v.ToString("0.00"), "Edges: how fast an EDGE sands, as a fraction of the brush Speed. This is the only thing it changes - Flats, Corners and the angle settings stay exactly where you left them. Corners multiply this where edges converge; flat areas have their own rate."));
        card.Add(chipBar.BuildChip("Scuff", 0f, 1f, () => scratch, (float v) => { scratch = v; UserPreferences.SaveSandScratch(v); if (optionsPanel != null) { optionsPanel.Refresh(); } }, (float v) => v.ToString("0.00"), "Scuff: noise breakup. 0 = an even wear band, 1 = broken scratches."));
        chipBar.EnsurePopup();

        // Opens the tool's full settings in its options panel.
        moreBtn = new Button();
        moreBtn.text = "More...";
        moreBtn.tooltip = "Every setting this tool has, in the right panel. Each one stands alone. Click again to close it.";
        moreBtn.AddToClassList("tbtn");
        moreBtn.AddToClassList("tbtn-edged");
        moreBtn.style.marginLeft = 10f;
        moreBtn.clicked += ToggleOptionsPanel;
        card.Add(moreBtn);

        host.Add(barRoot);
        // The bar is built hidden. SetActive shows it, so building it never makes it visible for
        // an inactive tool.
        barRoot.style.display = DisplayStyle.None;
        ApplyInitState();
        if (theme != null)
        {
            theme.Apply();
        }
        return true;
    }

    public void LoadPreferences()
    {
        edgeRate = UserPreferences.GetSandEdgeRate(edgeRate);
        flatRate = UserPreferences.GetSandFlats(flatRate);
        corner = UserPreferences.GetSandCornerMultiplier(corner);
        edgeDegrees = UserPreferences.GetSandEdgeAngle(edgeDegrees);
        edgeSoftDegrees = UserPreferences.GetSandAngleRange(edgeSoftDegrees);
        thickness = UserPreferences.GetSandThickness(thickness);
        blobbiness = UserPreferences.GetSandBlobbiness(blobbiness);
        blobCornerBias = UserPreferences.GetSandBlobCorner(blobCornerBias);
        chipping = UserPreferences.GetSandChipping(chipping);
        chipSize = UserPreferences.GetSandChipSize(chipSize);
        chipStreak = UserPreferences.GetSandChipStreak(chipStreak);
        fineLinePx = UserPreferences.GetSandFineLine(fineLinePx);
        lineFeatureSize = UserPreferences.GetSandLineFeature(lineFeatureSize);
        lineMinLength = UserPreferences.GetSandLineMinLength(lineMinLength);
        flow = UserPreferences.GetSandSpeed(flow);
        proximity = UserPreferences.GetSandFocus(proximity);
        grainScale = UserPreferences.GetSandGrain(grainScale);
        scratch = UserPreferences.GetSandScratch(scratch);
        EnsureDetailMaps();
        detailMaps.useNormalMap = UserPreferences.GetSandUseNormalMap(detailMaps.useNormalMap);
        detailMaps.useHeightMap = UserPreferences.GetSandUseHeightMap(detailMaps.useHeightMap);
        detailMaps.mapStrength = UserPreferences.GetSandMapStrength(detailMaps.mapStrength);
    }

    /// <summary>True while the pointer is over the UI, so a click on a slider or a panel button cannot also fall through and paint on the model underneath. UIToolkit has no EventSystem, hence the RuntimePanelUtils path.</summary>
    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
        {
            return false;
        }
        // Input System screen coordinates start at the bottom left, while ScreenToPanel expects a
        // top-left origin, so y is flipped.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    /// <summary>The PaintManager attached to the mesh part that was hit, matched by submesh.</summary>
    PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        return PaintGate.Resolve(paintEngine, hitGo, submesh);
    }

    static Mesh GetHitMesh(RaycastHit hit)
    {
        return PaintGate.HitMesh(hit);
    }

    static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        return PaintGate.SubmeshOf(mesh, triangleIndex);
    }
}
