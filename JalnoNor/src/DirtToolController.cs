using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

// "Dirt" tool: paints dirt into the crevices of the model by projecting a
// cavity-weighted brush onto the active Color layer. The cavity maps and the
// whole-model bake live in DirtBaker.cs. This file also builds the floating
// Dirt bar (Initialize Dirt, then the Distance / Amount chips and More...).
//
// A stroke writes the real layer in place; each part gets a source snapshot
// per frame so a stroke never samples what it drew in that frame.
public class DirtToolController : MonoBehaviour, IPaintGateTool
{
    public PaintMask paintMask;                      // Components/Managers/PaintMask
    public AppManager appManager;                    // Components/Managers/AppManager
    public Camera viewCamera;
    public PaintEngine paintEngine;                  // Components/Engines/PaintEngine
    public LayerManager layerManager;                // Components/Managers/LayerManager
    public OrbitCamera orbitCamera;                  // Components/Cameras/OrbitCamera
    public PaintInputBlocker paintInputBlocker;      // Components/Managers/PaintInputBlocker
    public UIDocument uiDocument;                    // the main panel UIDocument
    public DecalSettings brushSettings;              // where Radius lives
    public DecalBrushController seamFixBrush;        // where Autoseam Fix lives
    public DirtBaker dirtBaker;                      // Components/Tools/DirtBaker
    public DirtNormalCrevices normalCrevices;        // Components/Tools/DirtNormalCrevices
    public UIThemeController theme;
    public StatusBarController statusBar;
    public GrimeSettingsPanel grimePanel;            // its Distance/Amount chips follow this bar's

    public bool dirtActive;
    Material projectMaterial;            // lazy, see EnsureProjectMaterial()

    // Stroke session.
    bool strokePainting;                 // between Begin and Commit
    bool cameraLocked;                   // WE set orbitCamera.blockInput; only unset what we set
    Vector2 lastPaintScreen;             // last projected point, for the stroke walk

    public BakeProgressDialogController bakeProgress;
    Coroutine warmupRoutine;
    BakeProgressDialogController warmupDialog;
    bool bakingAll;

    public LayerWrite guard = new LayerWrite();

    // Per-part source snapshot: the layer RT is both the projection source and
    // the paint target, so sampling it mid-stroke would trace our own strokes
    // back in. One snapshot per part per frame, Blit before the first draw
    // onto that part.
    readonly Dictionary<PaintManager, RenderTexture> snapshots = new Dictionary<PaintManager, RenderTexture>();
    readonly Dictionary<PaintManager, int> snapshotFrame = new Dictionary<PaintManager, int>();
    // The radius in pixels, latched from each projection's hit so the segment
    // walk steps at the same size.
    float lastRadiusPx = 32f;
    public float brushHardness = 0.35f;   // 0-1: soft falloff at the rim
    readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>();

    // ---- crevice warmup (the "Computing crevices" pass) ---------------------
    // The cavity map is baked per submesh by DirtBaker; the sweep runs as a
    // coroutine and drives the progress dialog while tracing.
    public bool warmupCanceled;
    int warmupTotal;                        // submeshes in this batch, for the dialog's counter
    float reachChangedAt = -1f;             // when the radius slider last moved (rebakeDebounce)
    public float rebakeDebounce = 0.3f;     // cavity re-bakes wait this long after the radius slider stops moving

    // ---- the bar -------------------------------------------------------------
    VisualElement barRoot;
    VisualElement optionsBox;
    VisualElement initBox;
    PopupChipBar chipBar;
    Button initBtn;
    Button moreBtn;

    // ---- the hidden Dirt Options panel -------------------------------------
    // Toggled by the "More..." button on the right side of the bar.
    public DirtOptionsPanel optionsPanel;
    bool lastOptionsOpen;
    public bool dirtInitialized;
    float gateSavedOpacity = 1f;   // parked while the gate test paints at 1.0

    public const float DirtEdgeBendMin = 5f;
    public const float DirtEdgeBendMax = 90f;

    readonly List<PaintMirrorCandidate> mirrorScratch = new List<PaintMirrorCandidate>();

    string lastBakeText = "";

    // ---- activation --------------------------------------------------------

    public void SetActive(bool on)
    {
        dirtActive = on;
        if (paintInputBlocker != null)
            paintInputBlocker.dirtToolActive = on;

        if (on)
        {
            if (EnsureBar())
                barRoot.style.display = DisplayStyle.Flex;
            if (chipBar != null)
            {
                chipBar.RefreshTheme();
                chipBar.RefreshValues();
            }
            AdoptBrushColor();
            ApplyInitState();
            if (dirtInitialized)
                KickWarmup();   // a re-activation resumes the sweep
        }
        else
        {
            // The stroke is committed before teardown, because ReleaseSnapshots frees the buffers
            // it samples.
            if (strokePainting)
                CommitPaint();
            LockCamera(false);          // never strand the camera locked
            ReleaseSnapshots();
            if (barRoot != null)
                barRoot.style.display = DisplayStyle.None;
            // The warmup is stopped and its dialog closed here, because WarmupRoutine only notices
            // dirtActive at the top of its loop.
            if (warmupRoutine != null)
            {
                StopCoroutine(warmupRoutine);
                warmupRoutine = null;
            }
            CloseWarmupDialog();        // a quit mid-sweep leaves no orphan modal
            if (dirtBaker != null)
                dirtBaker.EndCavityBatch();
        }
    }

    // ---- update ------------------------------------------------------------

    void Update()
    {
        if (!dirtActive)
            return;

        // Drive the chip's open popup.
        if (chipBar != null)
            chipBar.Tick(barRoot);

        // Keep More... and its panel in step (even when the panel is closed from
        // its own X button).
        bool open = optionsPanel != null && optionsPanel.IsOpen();
        if (open != lastOptionsOpen)
        {
            lastOptionsOpen = open;
            SetOptionsLook(open);
        }

        // Tools parked: settle any stroke and release the camera.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        // No engine, no model, nothing to paint - but never strand a stroke or
        // a camera lock.
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting
            || paintEngine == null || layerManager == null || dirtBaker == null)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        if (viewCamera == null)
            viewCamera = Camera.main;
        if (viewCamera == null)
            return;

        if (!PointerInput.HasDevice())
            return;
        Vector2 mousePos = PointerInput.Position();

        // Orbit busy this frame, or the cursor is inside the magic area:
        // a left-drag there is navigation, not paint.
        bool navBusy = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool inMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(mousePos);

        bool press = PointerInput.WasPressedThisFrame();
        bool held = PointerInput.IsPressed();
        bool release = PointerInput.WasReleasedThisFrame();

        if (press && !navBusy && !inMagicArea && !IsPointerOverUI(mousePos))
        {
            // Begin the stroke before the first projection, so a press that
            // misses the model still opens exactly one group for this gesture.
            Guard().Begin();
            if (ProjectDirtAt(mousePos))
            {
                strokePainting = true;
                lastPaintScreen = mousePos;
                LockCamera(true);
                RenderPainted();
            }
        }
        else if (held && strokePainting)
        {
            // Navigation starting mid-drag ends the stroke here. The camera is released because
            // the gesture now belongs to the orbit.
            if (navBusy)
            {
                CommitPaint();
                LockCamera(false);
            }
            else
            {
                PaintSegment(lastPaintScreen, mousePos);
                lastPaintScreen = mousePos;
                RenderPainted();
            }
        }
        if (release && !held && strokePainting)
        {
            // Release paints the final segment first, so the last stretch of the drag is not lost
            // before the commit.
            PaintSegment(lastPaintScreen, mousePos);
            CommitPaint();
            LockCamera(false);
        }
    }

    void OnDisable()
    {
        if (strokePainting)
            CommitPaint();
        LockCamera(false);
        ReleaseSnapshots();
    }

    LayerWrite Guard()
    {
        guard.layerManager = layerManager;
        guard.paintMask = paintMask;
        guard.statusBar = statusBar;
        return guard;
    }

    // ---- the gate contract --------------------------------------------------

    // GateStrokeBegin/To/End drive one stroke; RenderPainted() is the
    // layer refresh after each step; the opacity is parked at 1.0 in
    // GateTestBegin and restored in GateTestEnd.
    public string GateToolName { get { return "Dirt"; } }
    public bool GateToolActive { get { return dirtActive; } }

    public Camera GateCamera
    {
        get { return viewCamera != null ? viewCamera : Camera.main; }
    }

    public int GateTapeRefusals { get { return guard.refusals; } }
    public bool GateAuthorsTape { get { return false; } }
    public string GateExtraName { get { return null; } }
    public RenderTexture GateExtraTarget(PaintManager albedoPm)
    {
        return null;
    }

    public string GateMapName { get { return "Color"; } }

    public bool GateMirrors => true;
    public PaintManager GateTargetFor(PaintManager albedoPm)
    {
        return albedoPm;
    }

    public string GateNotReady()
    {
        if (dirtBaker == null) return "no DirtBaker wired";
        if (paintEngine != null && paintEngine.activePaintManagers.Count > 0 &&
            dirtBaker.GetCavityTexture(paintEngine.activePaintManagers[0]) == null)
            return "crevices not computed yet - wait until the Dirt bar stops saying Computing";
        return null;
    }

    public void GateTestBegin()
    {
        // Firm marks on purpose: at the user's opacity a fraction of the value
        // swing is below 8 bits and would read as a failure. Restored in GateTestEnd.
        if (brushSettings != null) { gateSavedOpacity = brushSettings.opacity; brushSettings.opacity = 1f; }
    }

    public void GateTestEnd()
    {
        if (brushSettings != null) brushSettings.opacity = gateSavedOpacity;
    }

    public void GateStrokeBegin(Vector2 at)
    {
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || paintEngine == null || layerManager == null) return;
        // A gate stroke that starts while one is open commits the old one first, so strokes never
        // share an undo group.
        if (strokePainting) CommitPaint();
        // Same immediate begin as the hardware press.
        Guard().Begin();
        lastPaintScreen = at;
        // Unlike the hardware path, the camera is not locked here. lastPaintScreen is set even on
        // a miss, but GateStrokeTo ignores it until strokePainting is true.
        if (ProjectDirtAt(at)) strokePainting = true;
        RenderPainted();
    }

    public void GateStrokeTo(Vector2 to)
    {
        if (!strokePainting) return;
        PaintSegment(lastPaintScreen, to);
        lastPaintScreen = to;
        RenderPainted();
    }

    public void GateStrokeEnd()
    {
        if (strokePainting)
            CommitPaint();
    }

    void OnDestroy()
    {
        guard.Release();
        ReleaseSnapshots();
        if (projectMaterial != null)
            Destroy(projectMaterial);
    }

    // ---- painting ----------------------------------------------------------

    // Segment walk between two screen points. The step is a fraction of the
    // last radius, so the line never breaks up as it shrinks.
    void PaintSegment(Vector2 from, Vector2 to)
    {
        // The walk steps at half the last projected radius, floored at 6 px. Example: a 40 px
        // radius gives a 20 px step, so a 100 px drag makes 5 projections.
        float radiusPx = Mathf.Max(6f, lastRadiusPx * 0.5f);  // half spacing, denser walk
        float distance = Vector2.Distance(from, to);
        // The step count is at least 1, so a zero-length move still projects once at the end
        // point, and at most 1024, which bounds the work of one very long or very fast drag.
        int steps = Mathf.Clamp(Mathf.CeilToInt(distance / Mathf.Max(0.5f, radiusPx)), 1, 1024);
        // Starting at i = 1 skips the start point, which the previous call already painted, so
        // points shared between segments are not drawn twice.
        for (int i = 1; i <= steps; i++)
            ProjectDirtAt(Vector2.Lerp(from, to, i / (float)steps));
    }

    // One projection at a screen point: hit -> part -> cavity texture
    // -> one projected draw, in place, on the part's active layer.
    // Returns whether anything was drawn (a miss is normal).
    bool ProjectDirtAt(Vector2 screenPos)
    {
        // While tape is being authored, every projection is refused and counted. Those refusals
        // are what GateTapeRefusals reports.
        if (Guard().TapeAuthoring())
        {
            guard.NoteRefusal("Dirt");
            return false;
        }

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hitInfo;
        bool didHit = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hitInfo)
            : Physics.Raycast(ray, out hitInfo, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!didHit)
            return false;

        // Hits without a triangle index have no submesh mapping.
        if (hitInfo.triangleIndex < 0 || hitInfo.collider == null)
            return false;

        GameObject hitObject = hitInfo.collider.gameObject;
        Mesh mesh = GetHitMesh(hitInfo);
        if (mesh == null)
            return false;

        int submesh = SubMeshFromTriangle(mesh, hitInfo.triangleIndex);
        PaintManager pm = ResolvePaintManager(hitObject, submesh);
        if (pm == null)
            return false;

        Texture2D cavityTex = dirtBaker.GetCavityTexture(pm);
        if (cavityTex == null)
            return false;
        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
        if (rt == null)
            return false;

        // The snapshot is taken before any draw on this part in this frame, so the source never
        // contains this frame's own marks.
        RenderTexture src = SourceSnapshot(pm, rt);
        if (src == null)
            return false;

        if (!EnsureProjectMaterial())
            return false;

        // Screen-space: project a world offset of the brush radius at this point
        // and measure it on screen, so the effective size scales with zoom.
        float radiusPx = ScreenRadiusPx(hitInfo.point);
        // The radius is latched so that PaintSegment spaces its next walk by the size actually
        // painted here.
        lastRadiusPx = radiusPx;
        Matrix4x4 vp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect vrect = viewCamera.pixelRect;
        projectMaterial.SetTexture("_MainTex", src);
        projectMaterial.SetTexture("_CavityTex", cavityTex);
        projectMaterial.SetMatrix("_CamVP", vp);
        projectMaterial.SetVector("_ViewportRect", new Vector4(vrect.x, vrect.y, vrect.width, vrect.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_BrushHardness", Mathf.Clamp01(brushHardness));
        projectMaterial.SetFloat("_Opacity", PaintOpacity());
        projectMaterial.SetFloat("_Amount", dirtBaker.amount);
        projectMaterial.SetFloat("_Tightness", dirtBaker.tightness);
        projectMaterial.SetFloat("_Grunge", dirtBaker.grunge);
        projectMaterial.SetFloat("_GrainFreq", dirtBaker.GrainFrequency());
        AdoptBrushColor();
        projectMaterial.SetColor("_DirtColor", dirtBaker.dirtColor);
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);

        // Tile Fill / Stamp: paint the chosen stamp instead of the procedural
        // splotches. Resolved the same way the bake path does (StampFillActive),
        // so stroke and Dirt All agree.
        if (StampFillActive(out Texture stampTex, out Color stampTint))
        {
            Texture2D stampTex2D = stampTex as Texture2D;
            // Repeat wrap is forced on the stamp texture itself because tiling samples beyond
            // 0..1. This changes the shared asset for every other user of it.
            if (stampTex2D != null && stampTex2D.wrapMode != TextureWrapMode.Repeat)
                stampTex2D.wrapMode = TextureWrapMode.Repeat;
            projectMaterial.SetTexture("_StampTex", stampTex);
            projectMaterial.SetFloat("_StampOn", 1f);
            projectMaterial.SetColor("_StampTint", stampTint);
            // Tile size is floored at 0.0001 to avoid dividing by zero. Example: a tileSize of 0.5
            // gives a _TileScale of 2.
            projectMaterial.SetFloat("_TileScale", 1.0f / Mathf.Max(0.0001f, brushSettings.tileSize));
            projectMaterial.SetFloat("_BlendSharpness", Mathf.Max(0.0001f, dirtBaker.triplanarBlendSharpness));
            projectMaterial.SetVector("_TileOffset", new Vector4(brushSettings.tileOffset.x, brushSettings.tileOffset.y, 0f, 0f));
            float tileAngle = brushSettings.angle * Mathf.Deg2Rad;
            // The angle is passed as its sine and cosine, so the shader does not need
            // trigonometry.
            projectMaterial.SetVector("_TileRot", new Vector4(Mathf.Sin(tileAngle), Mathf.Cos(tileAngle), 0f, 0f));
        }
        else
        {
            projectMaterial.SetFloat("_StampOn", 0f);
        }

        DrawOnPart(pm, rt, src, cavityTex, mesh, hitObject.transform.localToWorldMatrix);

        // ---- mirror ----
        // Each mirror candidate gets the same projection, drawn onto its own
        // part with its own cavity map and source snapshot.
        PaintGate.ForEachMirrorRaster(paintEngine, viewCamera, ray, hitInfo,
            brushSettings != null ? brushSettings.radius : 0.5f, mirrorScratch,
            (c, cMesh, cObjToWorld) =>
            {
                Texture2D cCav = dirtBaker.GetCavityTexture(c.pm);
                RenderTexture cRt = layerManager.GetActiveLayerRenderTexture(c.pm);
                if (cCav == null || cRt == null)
                    return;
                RenderTexture cSrc = SourceSnapshot(c.pm, cRt);
                if (cSrc == null)
                    return;
                DrawOnPart(c.pm, cRt, cSrc, cCav, cMesh, cObjToWorld);
            });

        return true;
    }

    // One projected pass onto one part's layer. Each part samples its own
    // snapshot and writes only itself.
    void DrawOnPart(PaintManager pm, RenderTexture rt, RenderTexture src, Texture2D cavityTex, Mesh mesh, Matrix4x4 objToWorld)
    {
        // The source and cavity textures are rebound for every part, because the mirror callback
        // reuses the material after the primary part's draw.
        projectMaterial.SetTexture("_MainTex", src);
        projectMaterial.SetTexture("_CavityTex", cavityTex);
        EnsureNormalCrevices();
        normalCrevices.Bind(projectMaterial, pm);

        // The index is clamped to the mesh's submesh range, so an out-of-range value on the part
        // still draws a valid submesh (0 when the mesh reports none).
        int subMesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        // The guard is touched before the write to this part.
        Guard().Touch(pm, rt);

        // The previous active target is restored after the draw so this pass leaves global render
        // state as it found it.
        RenderTexture prevRT = RenderTexture.active;
        RenderTexture.active = rt;        // write in place on the existing layer
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, objToWorld, subMesh);
        RenderTexture.active = prevRT;
        if (rt.useMipMap) rt.GenerateMips();   // otherwise sibling shaders sample the stale mip chain

        // The part is remembered so that RenderPainted refreshes it and CommitPaint seam-fixes and
        // commits it.
        paintedPms.Add(pm);
    }

    // Read the layer's current contents into a private scratch buffer before
    // drawing. Reused across segments within a stroke; freed at commit.
    RenderTexture SourceSnapshot(PaintManager pm, RenderTexture rt)
    {
        RenderTexture src;
        bool have = snapshots.TryGetValue(pm, out src) && src != null;

        // One snapshot per part per frame: draws within the same frame sample
        // the same source.
        if (have && snapshotFrame.TryGetValue(pm, out int f) && f == Time.frameCount)
            return src;

        // The temporary is reallocated only when it is missing or the layer's size has changed;
        // otherwise the same buffer is reused across frames of one stroke.
        if (!have || src.width != rt.width || src.height != rt.height)
        {
            if (have)
                RenderTexture.ReleaseTemporary(src);
            src = RenderTexture.GetTemporary(rt.descriptor);
            snapshots[pm] = src;
        }
        Graphics.Blit(rt, src);
        // The mips are rebuilt after the copy so that a shader reading a lower mip sees the new
        // contents.
        if (src.useMipMap) src.GenerateMips();
        snapshotFrame[pm] = Time.frameCount;
        return src;
    }

    void ReleaseSnapshots()
    {
        foreach (KeyValuePair<PaintManager, RenderTexture> kv in snapshots)
            if (kv.Value != null) RenderTexture.ReleaseTemporary(kv.Value);
        snapshots.Clear();
        snapshotFrame.Clear();
        if (normalCrevices != null)
            normalCrevices.ReleaseSnapshots();
    }

    // ---- normal crevices ------------------------------------------------------

    public void EnsureNormalCrevices()
    {
        if (normalCrevices == null)
            normalCrevices = FindObjectOfType<DirtNormalCrevices>();
        if (normalCrevices == null)
            normalCrevices = gameObject.AddComponent<DirtNormalCrevices>();
        if (normalCrevices.paintEngine == null)
            normalCrevices.paintEngine = paintEngine;
        if (dirtBaker != null)
            dirtBaker.normalCrevices = normalCrevices;
    }

    // ---- stamp reader (Tile Fill / Stamp) ----------------------------------

    float PaintOpacity()
    {
        if (brushSettings != null)
            return Mathf.Clamp01(brushSettings.opacity);
        return 1f;
    }

    // The stamp currently chosen for brushing. Returns true when "Tile Fill /
    // Stamp" is on AND a pattern image is loaded; false means the tool falls back
    // to the procedural splotches. The tint is the dirt color at full alpha.
    public bool StampFillActive(out Texture stamp, out Color tint)
    {
        stamp = null;
        tint = Color.white;
        if (brushSettings == null || !brushSettings.tiling || brushSettings.patternTexture == null)
            return false;
        stamp = brushSettings.patternTexture;
        if (dirtBaker != null)
        {
            tint = dirtBaker.dirtColor;
            tint.a = 1f;
        }
        return true;
    }

    // Effective brush radius in screen pixels at a point: project the brush's
    // world radius, then measure.
    float ScreenRadiusPx(Vector3 hitPoint)
    {
        float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 c0 = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 c1 = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * worldRadius);
        // The radius is floored at 4 px so that a far zoom still paints a visible dot and gives
        // PaintSegment a non-zero step.
        return Mathf.Max(4f, Vector2.Distance(c0, c1));
    }

    // Refresh every painted part's live view.
    void RenderPainted()
    {
        foreach (PaintManager pm in paintedPms)
            if (pm != null && pm.Initialized)
            {
                Guard().RestoreLive(pm);
                pm.Render();
            }
    }

    // ---- commit ------------------------------------------------------------

    void CommitPaint()
    {
        // The seam setting is read once per commit, so every part in the stroke is treated the
        // same way.
        bool autoSeam = AutoSeamFixEnabled();

        foreach (PaintManager pm in paintedPms)
        {
            if (layerManager == null || pm == null) continue;
            if (autoSeam)
            {
                // Auto seam fix: dilate the painted layer across UV seams.
                RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh dilateMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && dilateMesh != null)
                    PaintIn3D.CwDilate.Dilate(rt, dilateMesh, 0, UserPreferences.GetSeamFixSize(), pm.SubMesh);
            }
            Guard().Commit(pm);
        }

        // The guard is released and the snapshots freed only after every part has been committed.
        guard.Release();
        paintedPms.Clear();
        strokePainting = false;
        ReleaseSnapshots();     // per-stroke sample texture: free it, not just forget
    }

    bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null)
            return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    void LockCamera(bool on)
    {
        // This only writes blockInput when this tool's own lock state changes, so it never clears
        // a block that something else set.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null)
            orbitCamera.blockInput = on;
    }

    // ---- project material ---------------------------------------------------

    bool EnsureProjectMaterial()
    {
        if (projectMaterial != null) return true;
        Shader s = Shader.Find("Hidden/SMP/DirtBrushProject");
        if (s == null)
        {
            Debug.LogError("[DirtToolController] Shader 'Hidden/SMP/DirtBrushProject' not found. It must live in Assets/Resources/Shaders so it ships in builds.");
            return false;
        }
        projectMaterial = new Material(s);
        // Runtime-only material: hidden and never saved.
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    // The crevice warmup: start the sweep unless one is already running.
    public void KickWarmup()
    {
        // Clearing the cancel flag lets a fresh kick resume after a user cancel, even while a
        // routine is still unwinding.
        warmupCanceled = false;
        if (warmupRoutine == null && isActiveAndEnabled)
            warmupRoutine = StartCoroutine(WarmupRoutine());
    }

    // The cavity bake runs here, decoupled from the gesture: one pending
    // submesh at a time, waiting out the radius slider's debounce.
    System.Collections.IEnumerator WarmupRoutine()
    {
        while (dirtActive && dirtBaker != null && !warmupCanceled)
        {
            // While the radius slider has moved within the debounce window, the loop spins one
            // frame at a time and bakes nothing.
            if (reachChangedAt >= 0f && Time.unscaledTime - reachChangedAt < rebakeDebounce)
            {
                SetBakeLabel("Settings changed - waiting...");   // slider still settling
                yield return null;
                continue;
            }
            reachChangedAt = -1f;
            int pending = dirtBaker.PendingCavityCount();
            // With nothing pending, the routine stays alive and polls every 0.5 s, so later
            // MarkCavityDirty calls are picked up without a new coroutine.
            if (pending == 0)
            {
                dirtBaker.EndCavityBatch();
                CloseWarmupDialog();
                SetBakeLabel("");
                yield return new WaitForSeconds(0.5f);
                continue;
            }
            // The trace pass gets the dialog; the reshape pass that runs after it
            // only goes to the status label.
            bool needsDialog = dirtBaker.PendingTraceCount() > 0;
            SetBakeLabel(needsDialog
                ? "Computing crevices (" + pending + " left)..."
                : "Reshaping dirt (" + pending + " left)...");
            if (needsDialog) ShowWarmupDialog(pending); else CloseWarmupDialog();
            yield return null;                // let the change land, and the dialog paint, first

            // warmupTotal is latched when the dialog opens. Example: total 4 with 3 pending gives
            // done 1, a base of 0.25, a span of 0.25, and a label of "Submesh 2 of 4".
            int done = warmupTotal - pending; // submeshes already finished
            float baseP = warmupTotal > 0 ? done / (float)warmupTotal : 0f;
            float span = warmupTotal > 0 ? 1f / warmupTotal : 1f;
            int submeshLabel = done + 1;      // which one is being traced right now
            bool didWork = false;
            yield return dirtBaker.BakeNextPendingCavityRoutine((f) =>
            {
                // Within one submesh: how much of its surface has been traced.
                if (warmupDialog != null)
                    warmupDialog.SetProgress(baseP + span * f,
                        "Submesh " + submeshLabel + " of " + warmupTotal
                        + " - " + Mathf.RoundToInt(f * 100f) + "% of its surface traced");
            }, () => warmupCanceled, (b) => didWork = b);
            if (warmupCanceled)
                break;
            // A pass that did no work ends the batch, so the loop does not keep treating the same
            // batch as active.
            if (!didWork)
                dirtBaker.EndCavityBatch();
            yield return null;
        }
        if (dirtBaker != null)
            dirtBaker.EndCavityBatch();
        CloseWarmupDialog();
        // The status label is set only on cancel; a normal exit comes from dirtActive going false
        // or the baker being missing.
        if (warmupCanceled)
            // Dirt with no cavity map does nothing at all, so say which it is.
            SetBakeLabel("Crevice map canceled - dirt will not paint until it is built.");
        warmupRoutine = null;
    }

    void ShowWarmupDialog(int pending)
    {
        if (bakeProgress == null)
            return;                            // no dialog wired: the label stands alone
        if (warmupDialog != null)
            return;                            // still open from the last submesh
        // If another bake holds the dialog, the warmup shows no dialog and reports only through
        // the status label.
        if (bakeProgress.IsOpen)
            return;                            // another bake is using the dialog
        warmupTotal = pending;
        warmupDialog = bakeProgress;
        warmupDialog.Show(
            "Computing Crevices",
            "Measuring how deep every point on the model sits, so dirt can settle into the recesses. This runs once per model - moving the Dist or Edge sliders afterwards is instant. You can cancel and carry on without dirt.",
            () => warmupCanceled = true);
    }

    void CloseWarmupDialog()
    {
        if (warmupDialog == null)
            return;
        // The shared dialog is finished and the field cleared, so the next ShowWarmupDialog can
        // take it again.
        warmupDialog.Finish(true, null);
        warmupDialog = null;
        warmupTotal = 0;
    }

    // ---- the Dirt Options panel --------------------------------------------

    // Open / close the hidden panel (the More... button calls this).
    public void ToggleOptionsPanel()
    {
        if (optionsPanel == null)
            return;
        optionsPanel.Toggle();
        lastOptionsOpen = optionsPanel.IsOpen();
        SetOptionsLook(lastOptionsOpen);
    }

    void SetOptionsLook(bool on)
    {
        if (moreBtn == null)
            return;
        if (theme == null)
            theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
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

    // ---- Dirt All (driven by DirtOptionsPanel) ------------------------------

    Button dirtAllBtn;

    // The "Dirt All" button. It lives in the Dirt Options panel, which asks for
    // it here; the click starts DirtAllRoutine.
    public Button MakeDirtAllButton()
    {
        // The button is created once, and later calls return the same instance so its click
        // handler is attached only once.
        if (dirtAllBtn != null)
            return dirtAllBtn;
        dirtAllBtn = new Button();
        dirtAllBtn.text = "Dirt All";
        dirtAllBtn.tooltip = "Bake dirt into every crevice of the whole model, on its own \"Dirt\" layer, in the current brush color. Re-baking replaces the layer (does not stack).";
        dirtAllBtn.AddToClassList("stamp-open-btn");
        dirtAllBtn.AddToClassList("tool-btn-accent");
        dirtAllBtn.AddToClassList("accent-soft-bg");
        dirtAllBtn.AddToClassList("accent-fg");
        dirtAllBtn.AddToClassList("accent-border");
        dirtAllBtn.clicked += OnDirtAll;
        if (theme != null)
            theme.Apply();
        return dirtAllBtn;
    }

    // ---- activation state (Initialize-Dirt gate) -----------------------------

    // Until Initialize Dirt is pressed only that button shows; initializing
    // shows the settings chips and starts the crevice map.
    public void InitializeDirt()
    {
        if (dirtInitialized)
            return;
        dirtInitialized = true;
        ApplyInitState();
        if (chipBar != null)
        {
            chipBar.RefreshTheme();
            chipBar.RefreshValues();
        }
        AdoptBrushColor();
        KickWarmup();
    }

    // Undo InitializeDirt for a fresh setup. The in-progress warmup is dropped.
    public void ResetInitialization()
    {
        dirtInitialized = false;
        // The routine is stopped here, but the baker's cavity batch is left as it is.
        if (warmupRoutine != null)
        {
            StopCoroutine(warmupRoutine);
            warmupRoutine = null;
        }
        ApplyInitState();
    }

    // Compute button shows while uninitialized; the settings chips show after.
    void ApplyInitState()
    {
        if (optionsBox != null)
            optionsBox.style.display = dirtInitialized ? DisplayStyle.Flex : DisplayStyle.None;
        if (initBox != null)
            initBox.style.display = dirtInitialized ? DisplayStyle.None : DisplayStyle.Flex;
    }

    // The runtime Dirt bar, built once on first use. It starts hidden;
    // SetActive shows it.
    bool EnsureBar()
    {
        if (barRoot != null)
            return true;
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return false;
        if (theme == null)
            theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // The bar is mounted in the first host found in this order, falling back to the document
        // root.
        VisualElement host = root.Q("central-tool-settings")
                          ?? root.Q("viewport-overlay")
                          ?? root.Q("app")
                          ?? root;

        barRoot = new VisualElement();
        barRoot.name = "dirt-options";
        // The bar root ignores picking, so the space between its boxes does not make
        // IsPointerOverUI block painting there.
        barRoot.pickingMode = PickingMode.Ignore;

        IStyle bs = barRoot.style;
        bs.flexDirection = FlexDirection.Row;
        bs.justifyContent = Justify.Center;
        bs.alignItems = Align.Center;

        // Before Dirt is initialized the compute button sits alone in its box;
        // afterwards the chip box takes its place (ApplyInitState).
        initBox = new VisualElement();
        initBox.style.flexDirection = FlexDirection.Row;
        initBox.style.alignItems = Align.Center;
        initBox.style.backgroundColor = new Color(0.08f, 0.08f, 0.09f, 0.88f);
        initBox.style.borderTopLeftRadius = 8;
        initBox.style.borderTopRightRadius = 8;
        initBox.style.borderBottomLeftRadius = 8;
        initBox.style.borderBottomRightRadius = 8;
        initBox.style.paddingLeft = 12;
        initBox.style.paddingRight = 12;
        initBox.style.paddingTop = 4;
        initBox.style.paddingBottom = 4;
        initBox.style.height = 48;
        barRoot.Add(initBox);
        initBtn = new Button();
        initBtn.text = "Initialize Dirt";
        initBtn.tooltip = "Compute the crevice (cavity) map for this model. Takes a moment on a heavy model, and nothing dirt-related runs until you press it.";
        initBtn.AddToClassList("stamp-open-btn");
        initBtn.AddToClassList("tool-btn-accent");
        initBtn.AddToClassList("accent-soft-bg");
        initBtn.AddToClassList("accent-fg");
        initBtn.AddToClassList("accent-border");
        initBtn.clicked += InitializeDirt;
        initBox.Add(initBtn);

        // ---- post-init: the popup chip bar ----
        // Two chips left, More... right.
        VisualElement opts = new VisualElement();
        optionsBox = opts;
        opts.style.flexDirection = FlexDirection.Row;
        opts.style.alignItems = Align.Center;
        opts.style.backgroundColor = new Color(0.08f, 0.08f, 0.09f, 0.88f);
        opts.style.borderTopLeftRadius = 8;
        opts.style.borderTopRightRadius = 8;
        opts.style.borderBottomLeftRadius = 8;
        opts.style.borderBottomRightRadius = 8;
        opts.style.paddingLeft = 12;
        opts.style.paddingRight = 12;
        opts.style.paddingTop = 4;
        opts.style.paddingBottom = 4;
        opts.style.height = 48;
        barRoot.Add(opts);

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 132f;

        opts.Add(chipBar.BuildChip("Distance", 0.02f, 0.5f,
            () => dirtBaker != null ? dirtBaker.reachFraction : 0.15f,        // default 15
            (v) =>
            {
                if (dirtBaker != null) dirtBaker.reachFraction = v;
                // A Distance change re-bakes the cavity maps after the debounce; an Amount change
                // is read per stroke and needs no re-bake.
                MarkCavityDirty();
                UserPreferences.SaveDirtReach(v);
                if (grimePanel != null) grimePanel.SyncFromBaker();
            },
            (v) => v.ToString("0.00"),
            "Distance: how far a crevice \"sees\" (fraction of the model size). Bigger = dirt spreads out of the recesses. Re-computes the crevice map."));

        opts.Add(chipBar.BuildChip("Amount", 0f, 1f,
            () => dirtBaker != null ? dirtBaker.amount : 0.8f,                // default 80
            (v) =>
            {
                if (dirtBaker != null) dirtBaker.amount = v;            // per-stroke read, no re-bake
                UserPreferences.SaveDirtAmount(v);
                if (grimePanel != null) grimePanel.SyncFromBaker();
            },
            (v) => v.ToString("0.00"),
            "Amount: overall dirt opacity."));

        // Dirt Options - an outline-only button in this box.
        chipBar.EnsurePopup();
        moreBtn = new Button();
        moreBtn.text = "More...";
        moreBtn.tooltip = "Every other dirt setting, plus Dirt All, in the right panel. Click again to close it.";
        moreBtn.AddToClassList("tbtn");
        moreBtn.AddToClassList("tbtn-edged");
        moreBtn.style.marginLeft = 10f;
        moreBtn.clicked += ToggleOptionsPanel;
        opts.Add(moreBtn);

        host.Add(barRoot);
        barRoot.style.display = DisplayStyle.None;   // visible when the tool turns on
        ApplyInitState();

        if (theme != null)
            theme.Apply();
        return true;
    }

    // Dirt color is adopted from the current paint brush color.
    public void AdoptBrushColor()
    {
        if (paintEngine == null || dirtBaker == null)
            return;
        Color bc = paintEngine.brushColor;
        // Alpha is forced to 1 so a translucent brush color does not change dirt opacity. Opacity
        // comes from Amount and the brush opacity instead.
        bc.a = 1f;                                // dirt is opaque-mix, not a stencil
        dirtBaker.dirtColor = bc;
    }

    // Refresh the Distance/Amount chips from the live baker values.
    public void SyncBarFromBaker()
    {
        if (dirtBaker == null)
            return;
        if (chipBar != null)
            chipBar.RefreshValues();
        AdoptBrushColor();
    }

    // Re-sync an already-built panel.
    public void SyncPanelFromBaker()
    {
        if (optionsPanel != null)
            optionsPanel.SyncFromTool();
    }

    public void MarkCavityDirty()
    {
        reachChangedAt = Time.unscaledTime;
        if (dirtActive && dirtInitialized)
            KickWarmup();   // new radius: re-bake once the slider settles
    }

    // Mirror the tool's status text to the status bar. Repeats skip.
    void SetBakeLabel(string text)
    {
        if (statusBar == null)
            statusBar = UnityEngine.Object.FindObjectOfType<StatusBarController>(true);
        if (statusBar == null) return;
        if (string.IsNullOrEmpty(text))
        {
            if (!string.IsNullOrEmpty(lastBakeText))
                statusBar.SetStatus("");
            lastBakeText = "";
            return;
        }
        // Repeated text is skipped, because the warmup sets the label every frame.
        if (text == lastBakeText) return;
        if (theme == null)
            theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccentVivid() : Color.white;
        statusBar.SetStatus(text, accent);
        lastBakeText = text;
    }

    void OnDirtAll()
    {
        // bakingAll blocks a second click while a bake is running.
        if (bakingAll || dirtBaker == null)
            return;
        AdoptBrushColor();      // whatever the brush is set to right now
        StartCoroutine(DirtAllRoutine());
    }

    System.Collections.IEnumerator DirtAllRoutine()
    {
        bakingAll = true;
        string original = dirtAllBtn != null ? dirtAllBtn.text : "Dirt All";
        if (dirtAllBtn != null)
        {
            dirtAllBtn.text = "Baking...";
            dirtAllBtn.SetEnabled(false);
        }
        // Let the label paint before the bake.
        yield return null;
        yield return null;
        // Pass the stamp pattern (if any) to the baker; with none it uses its
        // own splotch noise.
        dirtBaker.stampFillOn = StampFillActive(out Texture stampTex, out Color stampTint);
        dirtBaker.stampFillTexture = stampTex;
        dirtBaker.stampFillTint = stampTint;
        if (brushSettings != null)
        {
            dirtBaker.stampFillTileSize = brushSettings.tileSize;
            dirtBaker.stampFillOffset = brushSettings.tileOffset;
            dirtBaker.stampFillAngle = brushSettings.angle;
        }
        bool ok = dirtBaker.BakeDirtAll();
        if (dirtAllBtn != null)
        {
            dirtAllBtn.text = original;
            dirtAllBtn.SetEnabled(true);
        }
        SetBakeLabel(ok ? "" : "Dirt bake failed (no model, or no layer selected?)");
        bakingAll = false;
    }

    // ---- preference load ---------------------------------------------------

    // Load the persisted dirt settings into the baker and the normal crevices.
    public void LoadPreferences()
    {
        if (dirtBaker == null)
            return;
        EnsureNormalCrevices();
        normalCrevices.useNormalMap = UserPreferences.GetDirtUseNormalMap(normalCrevices.useNormalMap);
        normalCrevices.flats = UserPreferences.GetDirtNormalFlats(normalCrevices.flats);
        normalCrevices.mapStrength = UserPreferences.GetDirtNormalStrength(normalCrevices.mapStrength);
        dirtBaker.reachFraction = UserPreferences.GetDirtReach(dirtBaker.reachFraction);
        dirtBaker.amount = UserPreferences.GetDirtAmount(dirtBaker.amount);
        dirtBaker.tightness = UserPreferences.GetDirtTightness(dirtBaker.tightness);
        dirtBaker.grunge = UserPreferences.GetDirtGrunge(dirtBaker.grunge);
        dirtBaker.grainScale = UserPreferences.GetDirtGrain(dirtBaker.grainScale);
        // The stored edge angle is clamped to 185..270 degrees whatever value was saved.
        dirtBaker.convexAngleLimit = Mathf.Clamp(UserPreferences.GetDirtEdgeAngle(dirtBaker.convexAngleLimit), 185f, 270f);
    }

    // ---- helpers -----------------------------------------------------------

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
            return false;
        // Y is flipped because screen coordinates start at the bottom-left, while the panel's
        // coordinates start at the top-left.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any pickable element under the cursor counts as UI and suppresses the press.
        return panel.Pick(panelPos) != null;
    }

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
