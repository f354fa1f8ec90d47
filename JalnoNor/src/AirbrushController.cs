/*
 * Paints soft airbrush dabs onto meshes through XDPaint PaintManagers, driven either by live
 * pointer polling in Update or by the scripted Gate* calls. Each stroke runs BeginStroke, then
 * PaintFrame once per frame, then EndStroke, and that order matters: BeginStroke opens the
 * LayerWrite guard and undo group and turns off line painting, while EndStroke restores those
 * settings and commits every touched manager. PaintFrame turns pointer travel and dwell time into
 * dabs. Each dab is a golden-angle spiral of sub-dabs, and each sub-dab is raycast on its own,
 * drawn, and mirrored through PaintGate.
 */
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using XDPaint.Controllers.InputData;
using XDPaint.Core;
using XDPaint.Core.Layers;
using XDPaint.Tools.Image.Base;
using XDPaint.Tools.Raycast.Data;

public class AirbrushController : MonoBehaviour, IPaintGateTool
{
    /// <summary>
    /// Shared layer-write guard; Guard() refreshes its references before each use, and it is
    /// released after each stroke's commit and on destroy.
    /// </summary>
    public LayerWrite guard = new LayerWrite();
    public LayerManager layerManager;
    public PaintMask paintMask;
    public StatusBarController statusBar;

    // Scripted proof frames use GateStrokeBegin/To instead of live pointer polling.
    public bool gateScripted;

    /// <summary>
    /// Each brush tool's CanPaintLines value as it was before the stroke, keyed by manager, so
    /// RestoreLineConnecting can put it back.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<PaintManager, bool>
        savedCanPaintLines = new System.Collections.Generic.Dictionary<PaintManager, bool>();

    /// <summary>
    /// Every manager drawn on during the current stroke, listed once each; CommitStrokeUndo commits
    /// each of them.
    /// </summary>
    private readonly System.Collections.Generic.List<PaintManager> touchedManagers =
        new System.Collections.Generic.List<PaintManager>();

    /// <summary>
    /// Managers drawn on during the current PaintFrame call; at the end of the frame each one is
    /// finished, restored to live and rendered.
    /// </summary>
    private readonly System.Collections.Generic.List<PaintManager> frameManagers =
        new System.Collections.Generic.List<PaintManager>();

    /// <summary>
    /// Reused buffer filled by PaintGate.MirrorCandidates; only the first entries, up to the count
    /// returned, are read.
    /// </summary>
    private readonly System.Collections.Generic.List<PaintMirrorCandidate> mirrorScratch =
        new System.Collections.Generic.List<PaintMirrorCandidate>();

    /// <summary>
    /// A value of -1 means no size has been computed yet; otherwise it holds the last result and
    /// serves as the fallback when solver data is unusable.
    /// </summary>
    private float lastXdBrushSize = -1f;
    private float gateSavedOpacity = 1f;

    public PaintEngine paintEngine;
    public AppManager appManager;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public AirbrushSettings settings;
    public BrushRotationSolver brushRotationSolver;
    public Camera viewCamera;

    private UIDocument uiDocument;
    private Camera mainCam;
    private bool active;
    /// <summary>
    /// stroking is true between BeginStroke and EndStroke. pressSeen and pressOwned record whether
    /// the current press began this session and whether it began over paintable space.
    /// </summary>
    private bool stroking;
    private bool pressSeen;
    private bool pressOwned;
    public bool IsActive => active;

    /// <summary>
    /// The screen position of the last spacing dab, carried across frames so the spacing walk
    /// continues from there rather than from the cursor.
    /// </summary>
    private Vector2 lastDabScreen;
    private bool hasLastDab;
    private float dwellAccumulator;

    public const float GoldenAngle = 2.3999631f;
    /// <summary>
    /// Advances by half the golden angle on every dab, so consecutive dabs at one spot rotate their
    /// spiral instead of stacking.
    /// </summary>
    private float patternPhase;

    private void OnDestroy()
    {
        guard.Release();
    }

    /// <summary>
    /// Finds the LayerManager lazily and copies the current mask and status bar into the guard each
    /// call, so the guard always sees the latest inspector values.
    /// </summary>
    private LayerWrite Guard()
    {
        if (layerManager == null) layerManager = FindAnyObjectByType<LayerManager>();
        guard.layerManager = layerManager;
        guard.paintMask = paintMask;
        guard.statusBar = statusBar;
        return guard;
    }

    public string GateToolName => "Airbrush";
    public bool GateToolActive => active;
    public Camera GateCamera => viewCamera != null ? viewCamera : Camera.main;
    public int GateTapeRefusals => guard.refusals;

    public bool GateAuthorsTape => false;
    public string GateExtraName => null;
    public RenderTexture GateExtraTarget(PaintManager albedoPm) => null;
    public string GateMapName => "Color";

    public bool GateMirrors => true;
    public PaintManager GateTargetFor(PaintManager albedoPm)
    {
        return albedoPm;
    }

    public string GateNotReady()
    {
        return null;
    }

    /// <summary>
    /// Forces full opacity for scripted test strokes. Calling this twice without GateTestEnd would
    /// save 1 as the opacity to restore.
    /// </summary>
    public void GateTestBegin()
    {
        if (paintEngine != null)
        {
            gateSavedOpacity = paintEngine.brushOpacity;
            paintEngine.brushOpacity = 1f;
        }
    }

    public void GateTestEnd()
    {
        if (paintEngine != null) paintEngine.brushOpacity = gateSavedOpacity;
    }

    /// <summary>
    /// Setting gateScripted makes Update skip pointer polling until GateStrokeEnd runs; the first
    /// dab lands at once.
    /// </summary>
    public void GateStrokeBegin(Vector2 at)
    {
        gateScripted = true;
        BeginStroke();
        PaintFrame(at);
    }

    public void GateStrokeTo(Vector2 to)
    {
        PaintFrame(to);
    }

    public void GateStrokeEnd()
    {
        EndStroke();
        gateScripted = false;
    }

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
        if (settings == null) settings = GetComponent<AirbrushSettings>();
        if (settings == null) settings = gameObject.AddComponent<AirbrushSettings>();
    }

    /// <summary>
    /// Deactivating ends any open stroke, so the undo group, line settings and brush values are
    /// restored.
    /// </summary>
    public void SetActive(bool on)
    {
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.airbrushToolActive = on;
        if (on)
        {
            EnsureSettings();
            if (paintEngine != null)
            {
                paintEngine.SetTool(PaintTool.Brush);
            }
        }
        else
        {
            EndStroke();
        }
    }

    /// <summary>
    /// Each guard ends the stroke before returning, so a stroke never spans a blocked, non-painting
    /// or camera-navigation frame. A missing pointer device only pauses the stroke without ending
    /// it.
    /// </summary>
    private void Update()
    {
        if (gateScripted) return;
        if (!active) return;
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            // A click claimed by the tool blocker must never be read as a paint press.
            EndStroke();
            return;
        }
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting
            || paintEngine == null || !paintEngine.isPainting)
        {
            EndStroke();
            return;
        }
        if (orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering
            || orbitCamera.paintSuppressedByNav))
        {
            EndStroke();
            return;
        }
        if (!PointerInput.HasDevice())
        {
            return;
        }

        Vector2 mouse = PointerInput.Position();
        bool mouseDown = PointerInput.IsPressed();

        // Ownership is decided only on the frame the press starts. A press that began over UI or
        // the magic area stays unowned until release, even if the cursor then moves onto the
        // model.
        if (!mouseDown) { pressSeen = false; pressOwned = false; }
        else if (PointerInput.WasPressedThisFrame())
        {
            pressSeen = true;
            pressOwned = !IsPointerOverUI(mouse)
                         && (orbitCamera == null || !orbitCamera.IsInMagicArea(mouse));
        }

        // BeginStroke stamps on the same frame the button goes down.
        if (mouseDown && !stroking)
        {
            if (!pressSeen || !pressOwned) return;   // held-from-elsewhere: never paint
            BeginStroke();
            PaintFrame(mouse);
        }
        else if (mouseDown && stroking)
        {
            PaintFrame(mouse);
        }
        else if (!mouseDown && stroking)
        {
            EndStroke();
        }
    }
    /// <summary>
    /// Does nothing if a stroke is already open. The guard begins first, then the undo group and
    /// coalescing open, then line painting is turned off for the whole stroke.
    /// </summary>
    private void BeginStroke()
    {
        if (stroking) return;
        stroking = true;
        dwellAccumulator = 0f;
        hasLastDab = false;
        touchedManagers.Clear();

        Guard().Begin();

        if (paintEngine != null)
        {
            paintEngine.BeginUndoGroup(true);
            paintEngine.BeginUndoCoalesce();
        }
        DisableLineConnecting();
    }

    /// <summary>
    /// Press flags are cleared even when no stroke is open. Brush values are restored and the
    /// layers committed before the undo group closes, so the commit falls inside the group.
    /// </summary>
    private void EndStroke()
    {
        pressSeen = false; pressOwned = false;
        if (!stroking) return;
        stroking = false;
        hasLastDab = false;

        RestoreLineConnecting();
        RestoreBrushToEngine();
        CommitStrokeUndo();

        if (paintEngine != null)
        {
            paintEngine.EndUndoGroup(true);
            paintEngine.EndUndoCoalesce();
        }
        touchedManagers.Clear();
        dwellAccumulator = 0f;
    }

    // One frame of pointer motion: place as many spacing-driven dabs as the travel
    // requires (plus dwell build-up), each as a golden-angle constellation.
    private void PaintFrame(Vector2 mouseScreen)
    {
        // While the guard is authoring tape, the frame is refused and counted rather than painted.
        if (Guard().TapeAuthoring()) { guard.NoteRefusal("Airbrush"); return; }

        EnsureSettings();
        if (settings == null || paintEngine == null) return;

        if (mainCam == null) mainCam = viewCamera != null ? viewCamera : Camera.main;
        if (mainCam == null) return;

        // Where the cursor is decides what it paints on.
        if (!RaycastSurface(mouseScreen, out RaycastHit hit, out PaintManager _))
        {
            hasLastDab = false;
            dwellAccumulator = 0f;
            return;
        }

        if (brushRotationSolver == null) brushRotationSolver = FindObjectOfType<BrushRotationSolver>(true);
        if (brushRotationSolver != null) brushRotationSolver.SolveAndApplyForScreenPoint(mouseScreen);

        float footRadiusPix = BrushScreenRadius(hit.point);
        // For example, a 20-pixel foot with a SpacingFraction of 0.25 gives 5-pixel spacing.
        // Spacing never falls below 2 pixels, which bounds the walk loop.
        float spacing = Mathf.Max(2f, footRadiusPix * settings.SpacingFraction());
        // The budget counts sub-dabs that land, not whole dabs, because EmitAt returns its placed
        // sub-dabs.
        int frameBudget = settings.MaxDabsPerFrame();
        int placed = 0;
        frameManagers.Clear();

        if (!hasLastDab)
        {
            placed += EmitAt(mouseScreen, footRadiusPix, frameBudget - placed);
            lastDabScreen = mouseScreen;
            hasLastDab = true;
            dwellAccumulator = 0f;
        }
        else
        {
            // For example, with 12 pixels of travel and 5-pixel spacing, dabs land at 5 and 10.
            // The anchor stays 2 pixels short and carries into the next frame.
            float dist = Vector2.Distance(lastDabScreen, mouseScreen);
            bool moved = false;
            while (dist >= spacing && placed < frameBudget)
            {
                Vector2 dir = (mouseScreen - lastDabScreen) / dist;
                Vector2 next = lastDabScreen + dir * spacing;
                placed += EmitAt(next, footRadiusPix, frameBudget - placed);
                moved = true;
                lastDabScreen = next;
                dist = Vector2.Distance(lastDabScreen, mouseScreen);
            }

            if (moved)
            {
                dwellAccumulator = 0f;
            }
            else
            {
                // Fractional dabs build up over frames. For example, 30 dabs per second at 0.05 s
                // gives 1.5, so one dab is placed and 0.5 carries over.
                dwellAccumulator += settings.DabsPerSecond() * Time.deltaTime;
                int dwellDabs = Mathf.FloorToInt(dwellAccumulator);
                if (dwellDabs > 0)
                {
                    dwellAccumulator -= dwellDabs;
                    for (int i = 0; i < dwellDabs && placed < frameBudget; i++)
                    {
                        placed += EmitAt(mouseScreen, footRadiusPix, frameBudget - placed);
                    }
                }
            }
        }

        // Finish the frame's dabs, hand the live state back and present.
        for (int i = 0; i < frameManagers.Count; i++)
        {
            PaintManager pm = frameManagers[i];
            if (pm == null || !pm.Initialized || pm.PaintObject == null) continue;
            pm.PaintObject.FinishPainting();
            Guard().RestoreLive(pm);
            pm.Render();
        }
    }

    private int EmitAt(Vector2 center, float footRadiusPix, int budget)
    {
        // Returns the number of sub-dabs that hit the surface, never more than the budget.
        if (budget <= 0) return 0;

        float d = settings.SubDabScale();
        // Sub-dab count grows as the sub-dab shrinks, bounded to 1..512.
        int subDabs = Mathf.Clamp(Mathf.CeilToInt(2.4f / (d * d)), 1, 512);
        patternPhase += 1.1999816f; // 0.5 * golden angle, drifts each dab

        float subRadius = footRadiusPix * d;
        // Offsets reach at most footRadius - subRadius, so each sub-dab's edge stays inside the
        // foot; the span is kept at 1 pixel or more.
        float footSpan = Mathf.Max(1f, footRadiusPix - subRadius);
        int placed = 0;

        for (int i = 0; i < subDabs && placed < budget; i++)
        {
            float u = (i + 0.5f) / subDabs;
            // Taking the square root of evenly spaced u spreads the sub-dabs evenly by area. Since
            // r squared equals u, the weight falls linearly from near 1 at the centre to
            // 0.5/subDabs at the rim.
            float r = Mathf.Sqrt(u);
            float ang = i * GoldenAngle + patternPhase;
            Vector2 sp = center + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * (r * footSpan);
            float w = 1f - r * r; // center-heavy over the foot
            if (SubDabAt(sp, w)) placed++;
        }
        return placed;
    }

    /// <summary>
    /// Returns true only when the primary sub-dab is drawn. A zero alpha counts as not placed.
    /// Mirror copies share the primary's alpha and are drawn only when the primary hits.
    /// </summary>
    private bool SubDabAt(Vector2 screenPoint, float weight)
    {
        if (!RaycastSurface(screenPoint, out RaycastHit hit, out PaintManager pm))
        {
            return false; // painting the back of the model is a no-op
        }

        Color rgb = paintEngine.brushColor;
        float a = Mathf.Clamp01(paintEngine.brushOpacity * settings.FlowStrength() * weight);
        if (a <= 0f) return false;

        DrawSubDab(pm, hit.textureCoord, screenPoint, rgb, a);

        // Mirror copies come from the shared gate's candidate list.
        int mirrored = PaintGate.MirrorCandidates(paintEngine, mainCam,
            mainCam.ScreenPointToRay((Vector3)screenPoint), hit,
            paintEngine.brushSize, mirrorScratch);
        for (int i = 0; i < mirrored; i++)
        {
            var cand = mirrorScratch[i];
            if (cand.hidden || cand.pm == null || !cand.pm.Initialized || cand.pm.PaintObject == null) continue;
            Vector2 mirrorScreen = mainCam.WorldToScreenPoint(cand.hit.point);
            DrawSubDab(cand.pm, cand.hit.textureCoord, mirrorScreen, rgb, a);
        }
        return true;
    }

    /// <summary>
    /// Overwrites the manager's brush colour, size and hardness on every sub-dab;
    /// RestoreBrushToEngine puts the engine's values back at stroke end. The guard touches the
    /// active layer before DrawPoint writes to it.
    /// </summary>
    private void DrawSubDab(PaintManager pm, Vector2 uv, Vector2 screenPoint, Color rgb, float a)
    {
        pm.Brush.SetColor(new Color(rgb.r, rgb.g, rgb.b, a), false, false);
        // Hardness is XD's own soft-edge falloff control (0 feather .. 1 hard).
        float hardness = settings.DabHardness();
        pm.Brush.Size = ResolveXdBrushSize(pm, hardness) * settings.SubDabScale();
        pm.Brush.Hardness = hardness;

        Vector3 sp = new Vector3(screenPoint.x, screenPoint.y, 0f);
        Ray ray = pm.GetRay(sp);

        // The UV comes from our own raycast, so the RaycastData carries only UVHit.
        RaycastData data = new RaycastData(null) { UVHit = uv };
        InputData input = new InputData(ray, sp, 1f, InputSource.Mouse, 0);

        var layer = Guard().ActiveLayerRT(pm);
        Guard().Touch(pm, layer);
        pm.PaintObject.DrawPoint(input, data, null);

        if (!frameManagers.Contains(pm)) frameManagers.Add(pm);
        MarkTouched(pm);
    }
    /// <summary>
    /// Turns the engine's world-space brush size into an XD brush size. It returns the cached value
    /// whenever solver data, the brush texture or texture sizes are missing or degenerate.
    /// </summary>
    private float ResolveXdBrushSize(PaintManager pm, float hardness)
    {
        if (lastXdBrushSize < 0f)
            lastXdBrushSize = Mathf.Max(0.0005f, paintEngine.brushSize * settings.SizeScale());

        if (brushRotationSolver == null || !brushRotationSolver.hasValidData)
            return lastXdBrushSize;

        float worldUnitsPerUV = brushRotationSolver.worldUnitsPerUV;
        if (worldUnitsPerUV <= 0.0001f) return lastXdBrushSize;

        float paintTexDim = Mathf.Max(brushRotationSolver.paintTexWidth,
                                      brushRotationSolver.paintTexHeight);
        var bt = pm.Brush != null ? pm.Brush.RenderTexture : null;
        if (bt == null || paintTexDim < 1f) return lastXdBrushSize;

        float brushTexDim = Mathf.Max(bt.width, bt.height);
        if (brushTexDim < 1f) return lastXdBrushSize;

        // Hardness tightens the stamp into its center, so a harder dab is
        // sized wider by 1/sqrt(hardness).
        float h = hardness > 0f && hardness < 1f ? Mathf.Sqrt(hardness) : 1f;
        // For example, a brush size of 0.01, scale 1, 2048 paint texels, a 128-texel brush
        // texture, 0.5 world units per UV and h of 1 gives 0.04096 / 0.128 = 0.64. DrawSubDab then
        // scales this by SubDabScale.
        float xdSize = 2f * paintEngine.brushSize * settings.SizeScale()
                       * paintTexDim / (brushTexDim * worldUnitsPerUV * h);
        lastXdBrushSize = Mathf.Clamp(xdSize, 0.0001f, 64f);
        return lastXdBrushSize;
    }
    /// <summary>
    /// Projects the hit point and a point one world radius to the camera's right, and measures the
    /// pixel distance between them, with a floor of 1.
    /// </summary>
    private float BrushScreenRadius(Vector3 hitPoint)
    {
        float radiusWorld = paintEngine.brushSize * settings.SizeScale();
        Vector3 a = mainCam.WorldToScreenPoint(hitPoint);
        Vector3 off = mainCam.transform.right;
        Vector3 b = mainCam.WorldToScreenPoint(hitPoint + off * radiusWorld);
        return Mathf.Max(1f, Vector2.Distance(new Vector2(a.x, a.y), new Vector2(b.x, b.y)));
    }

    private void MarkTouched(PaintManager pm)
    {
        if (pm == null) return;
        if (!touchedManagers.Contains(pm)) touchedManagers.Add(pm);
    }

    /// <summary>
    /// Skips managers without a valid active layer. With a LayerManager the layer is committed
    /// through the guard; otherwise it saves state and renders directly. The guard is released
    /// afterward in both cases.
    /// </summary>
    private void CommitStrokeUndo()
    {
        for (int i = 0; i < touchedManagers.Count; i++)
        {
            PaintManager pm = touchedManagers[i];
            if (pm == null || !pm.Initialized) continue;
            ILayersController lc = pm.LayersController;
            if (lc == null || lc.Layers == null) continue;
            int idx = lc.ActiveLayerIndex;
            if (idx < 0 || idx >= lc.Layers.Count) continue;
            var layer = lc.Layers[idx];
            if (layer == null) continue;

            if (Guard().layerManager != null)
            {
                Guard().Commit(pm);
            }
            else
            {
                layer.SaveState();
                pm.Render();
            }
        }
        guard.Release();
    }

    /// <summary>
    /// Callers use pm only when this returns true; on false it may be null or partly set. A
    /// triangleIndex of -1 rejects hits that report no triangle.
    /// </summary>
    private bool RaycastSurface(Vector2 screenPoint, out RaycastHit hit, out PaintManager pm)
    {
        // One cast, one mask and one UV hit for every paint gesture.
        Vector3 sp = new Vector3(screenPoint.x, screenPoint.y, 0f);
        Ray rayLocal = mainCam.ScreenPointToRay(sp);
        pm = null;
        return (paintEngine != null
                ? paintEngine.PaintRaycast(rayLocal, float.PositiveInfinity,
                      OrientationGizmo.PaintRaycastMask(), out hit)
                : Physics.Raycast(rayLocal, out hit, float.PositiveInfinity,
                      OrientationGizmo.PaintRaycastMask()))
            && hit.triangleIndex >= 0
            && (pm = ResolvePaintManager(hit)) != null && pm.Initialized && pm.PaintObject != null;
    }

    /// <summary>
    /// Saves and turns off CanPaintLines on each active manager's brush tool so the scattered
    /// sub-dabs are not joined by lines. It clears any earlier saved values first.
    /// </summary>
    private void DisableLineConnecting()
    {
        savedCanPaintLines.Clear();
        if (paintEngine == null) return;
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized) continue;
            IPaintTool tool = pm.ToolsManager.GetTool(PaintTool.Brush);
            if (tool == null) continue;
            savedCanPaintLines[pm] = tool.BaseSettings.CanPaintLines;
            tool.BaseSettings.CanPaintLines = false;
        }
    }

    /// <summary>
    /// Managers destroyed or uninitialised during the stroke are skipped; the saved map is always
    /// emptied.
    /// </summary>
    private void RestoreLineConnecting()
    {
        if (paintEngine == null)
        {
            savedCanPaintLines.Clear();
            return;
        }
        foreach (var kv in savedCanPaintLines)
        {
            PaintManager pm = kv.Key;
            if (pm == null || !pm.Initialized) continue;
            IPaintTool tool = pm.ToolsManager.GetTool(PaintTool.Brush);
            if (tool != null) tool.BaseSettings.CanPaintLines = kv.Value;
        }
        savedCanPaintLines.Clear();
    }

    /// <summary>
    /// Re-applies the engine's own colour, size and hardness over the per-sub-dab values DrawSubDab
    /// left on the brushes.
    /// </summary>
    private void RestoreBrushToEngine()
    {
        if (paintEngine == null) return;
        paintEngine.SetBrushColor(paintEngine.brushColor);
        paintEngine.SetBrushSize(paintEngine.brushSize);
        paintEngine.SetBrushHardness(paintEngine.brushHardness);
    }

    private PaintManager ResolvePaintManager(RaycastHit hit)
    {
        GameObject hitObject = hit.collider != null ? hit.collider.gameObject : null;
        if (hitObject == null) return null;
        // Resolves by sub-mesh as well, so a single object with several materials maps each
        // sub-mesh to its own manager.
        Mesh mesh = GetHitMesh(hit);
        // Resolve by sub-mesh as well, not by object alone.
        int sub = mesh != null ? SubMeshFromTriangle(mesh, hit.triangleIndex) : 0;
        return PaintGate.Resolve(paintEngine, hitObject, sub);
    }

    private static Mesh GetHitMesh(RaycastHit hit) => PaintGate.HitMesh(hit);

    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex) => PaintGate.SubmeshOf(mesh, triangleIndex);

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // The y flip turns bottom-left screen coordinates into the top-left origin that
        // ScreenToPanel expects; any picked element counts as being over the UI.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }
}
