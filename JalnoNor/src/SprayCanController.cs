using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using XDPaint.Controllers.InputData;
using XDPaint.Core;
using XDPaint.Core.Layers;
using XDPaint.Tools.Raycast;
using XDPaint.Tools.Raycast.Data;

public class SprayCanController : MonoBehaviour, IPaintGateTool
{
    public LayerManager layerManager;
    public PaintMask paintMask;
    public StatusBarController statusBar;
    public bool gateScripted;

    public LayerWrite guard = new LayerWrite();

    public PaintEngine paintEngine;
    public AppManager appManager;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public GradientManager gradientManager;
    public SpraySettings settings;
    public BrushRotationSolver brushRotationSolver;

    public UnityEngine.Camera viewCamera;

    public bool IsActive => active;

    // grain UV radius from the last successful sample; reused when sampling misses.
    private float lastUvRadius = 0.02f;

    // Line-connecting state captured at stream start, restored at stream end.
    private readonly System.Collections.Generic.Dictionary<PaintManager, bool> savedCanPaintLines = new System.Collections.Generic.Dictionary<PaintManager, bool>();

    // PaintManagers that received spray particles this stream (layer commit on release).
    private readonly System.Collections.Generic.List<PaintManager> touchedManagers = new System.Collections.Generic.List<PaintManager>();

    // mirror targets per frame; reused
    private readonly System.Collections.Generic.List<PaintMirrorCandidate> mirrorScratch = new System.Collections.Generic.List<PaintMirrorCandidate>();

    private UIDocument uiDocument;
    private Camera mainCam;

    private float gateSavedOpacity = 1f;

    // State
    private bool active = false;
    private bool streaming = false;
    private bool pressSeen = false;
    private bool pressOwned = false;
    private float emitAccumulator;

    public void Initialize(UIDocument doc, PaintEngine engine, AppManager app, PaintInputBlocker blocker)
    {
        uiDocument = doc;
        paintEngine = engine;
        appManager = app;
        paintInputBlocker = blocker;
        EnsureSettings();
    }

    private void EnsureSettings()
    {
        if (settings == null)
            settings = GetComponent<SpraySettings>();
        if (settings == null)
            settings = gameObject.AddComponent<SpraySettings>();
    }

    public void SetActive(bool on)
    {
        active = on;
        if (paintInputBlocker != null)
            paintInputBlocker.sprayToolActive = on;

        if (on)
        {
            EnsureSettings();
            if (paintEngine != null)
                paintEngine.SetTool(PaintTool.Brush);
        }
        else
        {
            EndStream();
        }
    }

    private void Update()
    {
        // Scripted gate strokes drive SprayFrame directly, so live pointer input is ignored while
        // one runs.
        if (gateScripted)
            return;

        if (!active)
            return;

        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            EndStream();
            return;
        }

        if (appManager == null || appManager.currentState != AppManager.AppState.Painting
            || paintEngine == null || !paintEngine.isPainting)
        {
            EndStream();
            return;
        }

        if (orbitCamera != null)
        {
            if (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav)
            {
                EndStream();
                return;
            }
        }

        if (!PointerInput.HasDevice())
            return;

        Vector2 mouse = PointerInput.Position();
        bool pressed = PointerInput.IsPressed();

        // Ownership is decided only on the frame the press starts. A press that began over UI or
        // the magic area never sprays, even if it is then dragged onto the model.
        if (!pressed)
        {
            pressSeen = false;
            pressOwned = false;
        }
        else if (PointerInput.WasPressedThisFrame())
        {
            pressSeen = true;
            pressOwned = !IsPointerOverUI(mouse)
                && (orbitCamera == null || !orbitCamera.IsInMagicArea(mouse));
        }

        if (pressed && !streaming)
        {
            // A button already held when the tool activated, or after EndStream, has pressSeen
            // false and needs a fresh press.
            if (!pressSeen || !pressOwned)
                return;

            BeginStream();
            SprayFrame(mouse);
        }
        else if (pressed && streaming)
        {
            SprayFrame(mouse);
        }
        else if (!pressed && streaming)
        {
            EndStream();
        }
    }

    private void BeginStream()
    {
        if (streaming) return;
        streaming = true;
        emitAccumulator = 0f;
        touchedManagers.Clear();
        // The write guard opens before the undo group, and EndStream commits it before the group
        // closes.
        Guard().Begin();
        if (paintEngine != null)
        {
            paintEngine.BeginUndoGroup(true);
            // one undo snapshot for the whole stream
            paintEngine.BeginUndoCoalesce();
        }
        // no connect lines, so each particle stays separate instead of joining into one mass
        DisableLineConnecting();
    }

    // Release spray. Also the per-frame cleanup when spray is off, paint ends,
    // navigation runs, or the tools go dormant. pressSeen clears first so a
    // held button does not restart without a new WasPressedThisFrame.
    private void EndStream()
    {
        pressSeen = false;
        pressOwned = false;

        if (!streaming)
            return;

        // Line connecting is restored before the commit, so each brush is back to its saved
        // setting whether or not the commit finds a layer.
        streaming = false;
        RestoreLineConnecting();
        RestoreBrushToEngine();
        // commit before EndUndoGroup so the undo entry and the layer content
        // land together; runs per touched manager, since a stream can land on
        // more than one mesh at once.
        CommitStreamUndo();
        if (paintEngine != null)
        {
            paintEngine.EndUndoGroup(true);
            paintEngine.EndUndoCoalesce();
        }
        touchedManagers.Clear();
        emitAccumulator = 0f;
    }

    private void SprayFrame(Vector2 mouseScreen)
    {
        // Tape authoring writes nothing outside the tape - refused as a whole
        // stroke, before any emitter work.
        if (Guard().TapeAuthoring())
        {
            guard.NoteRefusal("Spray");
            return;
        }

        EnsureSettings();
        if (settings == null || paintEngine == null)
            return;

        if (mainCam == null)
            mainCam = viewCamera != null ? viewCamera : Camera.main;
        if (mainCam == null)
            return;

        // Raycast from the pointer to the surface and resolve its PaintManager.
        if (!RaycastSurface(mouseScreen, out RaycastHit hit, out PaintManager pm))
            return;

        Vector2 uvCenter = hit.textureCoord;

        float cameraDistance = Vector3.Distance(mainCam.transform.position, hit.point);
        float distanceFactor = settings.DistanceFactor(cameraDistance);
        // At factor zero or below the accumulator is not advanced, so distance alone stops the
        // spray without building up a backlog.
        if (distanceFactor <= 0f)
            return;

        // Flow is fractional per frame, so the remainder carries over to later frames. For
        // example, 300 per second × factor 0.5 × 0.016 s adds 2.4, so 2 grains are emitted and 0.4
        // is kept.
        emitAccumulator += settings.FlowPerSecond() * distanceFactor * Time.deltaTime;
        int particlesToEmit = Mathf.FloorToInt(emitAccumulator);
        if (particlesToEmit <= 0)
            return;

        // The full whole-number count is subtracted before the per-frame cap is applied. Grains
        // above the cap are dropped, not carried into the next frame.
        emitAccumulator -= particlesToEmit;
        int emitCount = Mathf.Min(particlesToEmit, settings.MaxParticlesPerFrame());

        if (brushRotationSolver == null)
            brushRotationSolver = FindObjectOfType<BrushRotationSolver> (true);
        if (brushRotationSolver != null)
            brushRotationSolver.SolveAndApplyForScreenPoint(mouseScreen);

        float effRadiusPix = GrainScreenRadius(hit.point);
        // The grain's own screen radius is taken off the spray radius so grains stay inside it.
        // For example, a spray radius of 40 px and a grain radius of 6 px give 34 px. The result
        // is never below 2 px.
        float grainRadiusPix = Mathf.Max(2f, settings.RadiusPixels() - effRadiusPix);

        // Burst on the surface under the pointer.
        Burst(pm, mouseScreen, uvCenter, grainRadiusPix, emitCount);

        // Mirror targets: the same burst across every other mirror slot. A
        // grain lands wherever the mirror surface actually is, not where the
        // primary UV ray says.
        int mirrorCount = PaintGate.MirrorCandidates(paintEngine, mainCam,
            mainCam.ScreenPointToRay(mouseScreen), hit, paintEngine.brushSize, mirrorScratch);
        for (int i = 0; i < mirrorCount; i++)
        {
            PaintMirrorCandidate cand = mirrorScratch[i];
            if (cand.hidden || cand.pm == null || !cand.pm.Initialized || cand.pm.PaintObject == null)
                continue;
            // Mirror bursts use the mirror hit's own screen point, so UV radius sampling happens
            // around that surface rather than the pointer.
            Vector2 mirrorScreen = mainCam.WorldToScreenPoint(cand.hit.point);
            Burst(cand.pm, mirrorScreen, cand.hit.textureCoord, grainRadiusPix, emitCount);
        }
    }

    // One burst of grains at a surface point on a specific PaintManager. The
    // grain's UV-space radius is mapped from a screen-space offset so rotation
    // and distance stay consistent across the primary and any mirror target.
    private void Burst(PaintManager pm, Vector2 mouseScreen, Vector2 uvCenter, float effRadiusPix, int count)
    {
        float uvRadius = ComputeUvRadius(mouseScreen, uvCenter, pm, effRadiusPix);

        bool grad = gradientManager != null && gradientManager.gradientOn;
        Color flatColor = grad ? Color.white : paintEngine.brushColor;

        Vector3 mouseCursorPos = new Vector3(mouseScreen.x, mouseScreen.y, 0f);
        Ray ray = pm.GetRay(mouseCursorPos);

        float hardness = settings.Hardness();

        // Mark the active layer RT as touched by this stroke before drawing grains into it.
        Guard().Touch(pm, Guard().ActiveLayerRT(pm));

        for (int i = 0; i < count; i++)
        {
            Vector2 offset = RandomDiscOffset();   // unit disk [-1,1]
            Vector2 uv = uvCenter + offset * uvRadius;

            // Offset length runs from 0 at the center to 1 at the rim and serves as the gradient
            // position. Radial mode jitters it, then clamps it to 0–1.
            Color c = grad ? GradientColorForGrain(offset.magnitude) : flatColor;

            float opacity = PickParticleOpacity();
            // The per-grain opacity rides in the alpha of the brush color.
            pm.Brush.SetColor(new Color(c.r, c.g, c.b, opacity), false, false);
            pm.Brush.Size = PickParticleSize();
            pm.Brush.Hardness = hardness;

            RaycastData data = new RaycastData(null) { UVHit = uv };
            InputData input = new InputData(ray, mouseCursorPos, 1f, default(InputSource), 0);

            // DrawPoint paints each grain with no layer commit between grains.
            pm.PaintObject.DrawPoint(input, data, null);
        }

        pm.PaintObject.FinishPainting(0, false); // once per burst, batched (not per grain)
        // Restore the live layer texture from the paint RT.
        Guard().RestoreLive(pm);
        pm.Render();
        MarkTouched(pm);
    }

    // Remember each manager the stream painted, for the commit on release.
    private void MarkTouched(PaintManager pm)
    {
        if (pm == null)
            return;
        if (!touchedManagers.Contains(pm))
            touchedManagers.Add(pm);
    }

    // Stream release: SaveState under the group so the whole spray stream is
    // one undo step.
    private void CommitStreamUndo()
    {
        for (int i = 0; i < touchedManagers.Count; i++)
        {
            PaintManager pm = touchedManagers[i];
            if (pm == null || !pm.Initialized)
                continue;
            ILayersController layersController = pm.LayersController;
            if (layersController?.Layers == null)
                continue;
            int layerIndex = layersController.ActiveLayerIndex;
            if (layerIndex < 0 || layerIndex >= layersController.Layers.Count)
                continue;
            ILayer layer = layersController.Layers[layerIndex];
            if (layer == null)
                continue;
            // Guard() refreshes the guard's references, so the branch reflects the current
            // LayerManager lookup.
            if (Guard().layerManager != null)
            {
                // Commit = SaveState + render; LayerManager owns the undo
                // snapshot and the host render.
                guard.Commit(pm);
            }
            else
            {
                layer.SaveState();
                pm.Render();
            }
        }

        // Release the layer write guard at the end of the stream.
        guard.Release();
    }

    // Raycast a screen point against the surface. Uses PaintEngine's paint
    // raycast when wired, falling back to a physics raycast.
    private bool RaycastSurface(Vector2 screenPoint, out RaycastHit hit, out PaintManager pm)
    {
        pm = null;
        hit = default;

        Ray ray = mainCam.ScreenPointToRay(screenPoint);
        bool hitSomething = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask());

        if (!hitSomething)
            return false;

        // Hit a non-mesh collider (e.g. a wall). triangleIndex < 0 means there is
        // no UV to spray at, so skip.
        if (hit.triangleIndex < 0)
            return false;

        pm = ResolvePaintManager(hit);

        return pm != null && pm.Initialized && pm.PaintObject != null;
    }

    private float ComputeUvRadius(Vector2 mouseScreen, Vector2 uvCenter, PaintManager pm, float rPix)
    {
        Vector2 sx, sy;
        float acc = 0f;
        int n = 0;

        // Samples one grain radius to the right and one up. A sample counts only if it lands on
        // the same PaintManager, so a neighbouring mesh's UVs never set the scale.
        if (SampleUvOnSameManager(mouseScreen + new Vector2(rPix, 0), pm, out sx))
        {
            acc += Vector2.Distance(sx, uvCenter);
            n++;
        }

        if (SampleUvOnSameManager(mouseScreen + new Vector2(0, rPix), pm, out sy))
        {
            acc += Vector2.Distance(sy, uvCenter);
            n++;
        }

        // The UV radius is the average of the samples that hit, never below 0.0001. If both miss,
        // as at a silhouette edge, the previous stroke's radius is reused.
        if (n > 0)
        {
            lastUvRadius = Mathf.Max(0.0001f, acc / n);
        }
        return lastUvRadius;
    }

    // How large one grain appears on screen, in pixels, measured at the hit
    // point along the camera's screen-right axis. Subtracted from the spray
    // radius so the grains stay inside it.
    private float GrainScreenRadius(Vector3 hitPoint)
    {
        float grainWorldSize = paintEngine.brushSize * settings.GrainSizeScale();
        Vector3 center = mainCam.WorldToScreenPoint(hitPoint);
        // Grain size is measured along the camera's screen-right axis at the hit depth, so nearer
        // surfaces give a larger pixel radius.
        Vector3 edge = mainCam.WorldToScreenPoint(hitPoint + mainCam.transform.right * grainWorldSize);
        return Vector2.Distance(new Vector2(center.x, center.y), new Vector2(edge.x, edge.y));
    }

    private bool SampleUvOnSameManager(Vector2 screenPoint, PaintManager pm, out Vector2 uv)
    {
        uv = Vector2.zero;
        if (!RaycastSurface(screenPoint, out RaycastHit h, out PaintManager other))
            return false;
        if (other != pm)
            return false;

        uv = h.textureCoord;
        return true;
    }

    private Color GradientColorForGrain(float rNorm)
    {
        float t;
        if (gradientManager.fillMode == GradientManager.FillMode.Radial)
        {
            float jitter = settings.GradientRadialRandom();
            t = Mathf.Clamp01(rNorm + Random.Range(-jitter, jitter));
        }
        else
        {
            t = Mathf.Clamp01(rNorm);
        }
        return gradientManager.Evaluate(t);
    }

    private Vector2 RandomDiscOffset()
    {
        float angle = Random.value * Mathf.PI * 2f;
        // An exponent of 0.5 spreads grains evenly over the disc's area. A positive center bias
        // raises the exponent and pulls grains inward. For example, u = 0.25 gives radius 0.5 with
        // bias 0, and 0.25 with bias 0.5.
        float radius = Mathf.Pow(Random.value, 0.5f + settings.CenterBias());
        return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
    }

    private float PickParticleOpacity()
    {
        float jitter = settings.OpacityJitter();
        // Jitter scales around the brush opacity. For example, 0.8 with a jitter of 0.25 gives 0.6
        // to 1.0, clamped to 0–1.
        float factor = 1f + Random.Range(-jitter, jitter);
        return Mathf.Clamp01(paintEngine.brushOpacity * factor);
    }

    private float PickParticleSize()
    {
        float baseWorldSize = paintEngine.brushSize * settings.GrainSizeScale();
        float sizeJitter = settings.GrainSizeJitter();
        float factor = 1f + Random.Range(-sizeJitter, sizeJitter);
        // The floor keeps a large negative size jitter from producing a zero or negative brush
        // size.
        return Mathf.Max(0.0005f, baseWorldSize * factor);
    }

    // Spray must not chain into "line" strokes, or the overlap reads as a single mass.
    private void DisableLineConnecting()
    {
        savedCanPaintLines.Clear();
        if (paintEngine == null)
            return;

        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized)
                continue;

            var tool = pm.ToolsManager.GetTool(PaintTool.Brush);
            if (tool == null)
                continue;

            // Only managers active at stream start are recorded and restored. A manager that
            // becomes active mid-stream keeps line connecting as it is.
            savedCanPaintLines[pm] = tool.BaseSettings.CanPaintLines;
            tool.BaseSettings.CanPaintLines = false;
        }
    }

    private void RestoreLineConnecting()
    {
        if (paintEngine == null)
        {
            savedCanPaintLines.Clear();
            return;
        }

        foreach (var kvp in savedCanPaintLines)
        {
            PaintManager pm = kvp.Key;
            if (pm == null || !pm.Initialized)
                continue;

            var tool = pm.ToolsManager.GetTool(PaintTool.Brush);
            if (tool == null)
                continue;

            tool.BaseSettings.CanPaintLines = kvp.Value;
        }
        savedCanPaintLines.Clear();
    }

    private void RestoreBrushToEngine()
    {
        if (paintEngine == null)
            return;
        // Burst overwrites each manager's brush color, size and hardness per grain. Re-applying
        // the engine's own values puts the user's brush back after the stream.
        paintEngine.SetBrushColor(paintEngine.brushColor);
        paintEngine.SetBrushSize(paintEngine.brushSize);
        paintEngine.SetBrushHardness(paintEngine.brushHardness);
    }

    private PaintManager ResolvePaintManager(RaycastHit hit)
    {
        if (paintEngine == null)
            return null;

        GameObject goWhereHit = hit.collider != null ? hit.collider.gameObject : null;
        if (goWhereHit == null)
            return null;

        Mesh hitMesh = GetHitMesh(hit);
        int hitSubMesh = hitMesh != null ? SubMeshFromTriangle(hitMesh, hit.triangleIndex) : 0;

        PaintManager whereHit = null;
        PaintManager objectManager = null;

        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.gameObject != goWhereHit)
                continue;

            // A manager whose submesh matches the hit triangle wins. Otherwise the first
            // initialized manager on the hit object is used.
            if (pm.SubMesh == hitSubMesh)
            {
                objectManager = pm;
                break;
            }

            if (whereHit == null)
                whereHit = pm;
        }

        if (objectManager == null)
            objectManager = whereHit;

        // A blocked manager makes the whole raycast count as a miss, so nothing is sprayed there.
        if (paintEngine.IsPaintBlocked(objectManager))
            return null;

        return objectManager;
    }

    private static Mesh GetHitMesh(RaycastHit hit)
    {
        return PaintGate.HitMesh(hit);
    }

    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        return PaintGate.SubmeshOf(mesh, triangleIndex);
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return false;

        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
            return false;

        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(
            panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));

        return panel.Pick(panelPos) != null;
    }

    // Resolve the layer write boundary's references before it is used.
    // Resolved lazily (not in Awake) since Awake order across the scene's
    // objects is not guaranteed.
    private LayerWrite Guard()
    {
        // Once found, the LayerManager is kept. While none exists, the scene is searched on every
        // call.
        if (layerManager == null)
            layerManager = Object.FindAnyObjectByType<LayerManager>();
        guard.layerManager = layerManager;
        guard.paintMask = paintMask;
        guard.statusBar = statusBar;
        return guard;
    }

    // Release the guard's textures when the tool is destroyed.
    private void OnDestroy()
    {
        guard.Release();
    }

    // IPaintGateTool - dev-only A/B path (PaintGate).
    public string GateToolName => "Spray";
    public bool GateToolActive => active;
    public UnityEngine.Camera GateCamera => viewCamera != null ? viewCamera : Camera.main;
    public int GateTapeRefusals => guard.refusals;
    public bool GateAuthorsTape => false;
    public string GateExtraName => null;
    public UnityEngine.RenderTexture GateExtraTarget(PaintManager albedoPm) => null;
    public string GateMapName => "Color";
    public bool GateMirrors => true;
    public PaintManager GateTargetFor(PaintManager albedoPm) => albedoPm;
    public string GateNotReady() => null;
    public void GateTestBegin()
    {
        // Opaque grains for the duration of the gate test.
        if (paintEngine != null)
        {
            // The user's opacity is saved here and put back in GateTestEnd.
            gateSavedOpacity = paintEngine.brushOpacity;
            paintEngine.brushOpacity = 1f;
        }
    }

    public void GateTestEnd()
    {
        if (paintEngine != null)
            paintEngine.brushOpacity = gateSavedOpacity;
    }

    public void GateStrokeBegin(Vector2 at)
    {
        // This stops Update from ending or restarting the scripted stream from live pointer state.
        gateScripted = true;
        BeginStream();
        // Full burst density for the scripted stroke.
        EnsureSettings();
        if (settings != null)
            emitAccumulator = Mathf.Max(emitAccumulator, settings.MaxParticlesPerFrame());
        SprayFrame(at);
    }

    public void GateStrokeTo(Vector2 to)
    {
        EnsureSettings();
        if (settings != null)
            emitAccumulator = Mathf.Max(emitAccumulator, settings.MaxParticlesPerFrame());
        SprayFrame(to);
    }

    public void GateStrokeEnd()
    {
        EndStream();
        gateScripted = false;
    }
}
