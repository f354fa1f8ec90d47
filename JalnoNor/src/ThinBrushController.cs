using PaintIn3D;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;
using XDPaint;
using XDPaint.Core;

public class ThinBrushController : MonoBehaviour, IPaintGateTool
{
    public LayerWrite guard = new LayerWrite();
    // --- Tunables ---
    public float thinAmount = 0.5f;
    // 0..1 UI slider -> converted to a texel radius for the dilate mesh
    public float thinFalloff = 0.5f;
    // 0..1 UI slider -> converted to color falloff
    // --- Algorithm tunables ---
    public float minThinTexels = 1f;
    public float maxThinTexels = 8f;
    public float darkRatio = 0.5f;
    // 0..1, vs brightest neighbor at distance Thin
    public float minBright = 0.04f;
    // absolute luminance floor for scan
    public float ridgeFlat = 0.7f;
    // smoothed L range threshold for ridge zones

    public const int EdgeBlend = 0;
    // feather outer gap, keep width
    public const int EdgeDarken = 1;
    // feather outer gap, darken
    public const int EdgeErase = 2;
    // clear destination then apply D

    // user-selectable edge mode; see the Edge* constants above (Blend first, Erase last)
    public int edgeMode = EdgeBlend;

    [HideInInspector]
    public bool thinActive = false;

    // --- Core refs ---
    public PaintMask paintMask;
    public StatusBarController statusBar;
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public DecalSettings brushSettings;
    public DecalBrushController seamFixBrush;
    public ShiftStrokeModifier shiftStroke;
    public StrokeDepthLock depthLock;

    // size/dilation range for the edge feather overlay
    public float lastThinTexels = 0f;
    public int lastSearchTexels = 0;

    // --- Projection-path state (custom projection → submesh RT, not Graphics.Blit) ---
    Material projectMaterial;
    // ThinBrushProject.shader
    const int PassDistance = 0, PassSmooth = 1, PassDab = 2, PassResolve = 3;

    // --- Stroke state ---
    bool strokePainting;

    // A stroke paints on press and ONLY on press. The drag motion belongs to
    // the camera, so TryBeginStroke refuses the press if that frame is camera
    // motion, and the camera locks for the whole stroke.
    bool cameraLocked;
    Vector2 lastPaintScreen;

    public void SetActive(bool on)
    {
        thinActive = on;
        if (paintInputBlocker != null)
        {
            paintInputBlocker.thinBrushActive = on;
        }

        if (!on)
        {
            if (strokePainting)
                CommitPaint();
            LockCamera(false);
            ReleaseSnapshots();
        }
    }

    void Update()
    {
        if (!thinActive) return;

        // Dormant tabs - do not act on stale brush state. The coordinator
        // owns the tool-off state; we just have to be quiet when our tab is
        // unmounted.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            // Release any mid-stroke state silently (the blocker's hide path
            // also calls SetActive(false), but a tab switch may not pass
            // through the tool-hide toggle).
            if (strokePainting)
                CommitPaint();
            LockCamera(false);
            return;
        }

        // Leaving the painting state ends any open stroke and frees the camera, so it is never
        // left locked.
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting || paintEngine == null || layerManager == null)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        if (viewCamera == null)
            viewCamera = Camera.main;
        if (viewCamera == null) return;

        if (!PointerInput.HasDevice()) return;

        Vector2 pointerPos = PointerInput.Position();
        Vector2 strokePos = shiftStroke != null ? shiftStroke.Constrain(pointerPos) : pointerPos;

        bool cameraMoving = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);

        bool inMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(pointerPos);

        // A press only starts a stroke when the camera is still and the pointer is off the magic
        // area and the UI. Otherwise the drag stays with the camera.
        if (PointerInput.WasPressedThisFrame() && !cameraMoving && !inMagicArea && !IsPointerOverUI(pointerPos))
        {
            // The guard begins on every accepted press, even if no surface is hit.
            Guard().Begin();
            Vector2 anchor;
            if (shiftStroke != null && shiftStroke.TakeConnectAnchor(out anchor))
            {
                // This click is the second point of a guide stroke: join the
                // two with a segment instead of painting a lone dot.
                PaintSegment(anchor, strokePos);
                strokePainting = true;
                lastPaintScreen = strokePos;
                LockCamera(true);
                RenderPainted();
            }
            else if (ProjectPaintAt(strokePos))
            {
                strokePainting = true;
                lastPaintScreen = strokePos;
                LockCamera(true);
                RenderPainted();
            }
            if (shiftStroke != null) shiftStroke.BeginStroke(strokePos);
            if (PointerInput.WasReleasedThisFrame() && !PointerInput.IsPressed() && strokePainting) { CommitPaint(); LockCamera(false); }
            return;
        }

        if (PointerInput.IsPressed() && strokePainting)
        {
            // If the camera starts moving mid-drag, the stroke ends at once and the drag is left
            // unpainted.
            if (cameraMoving)
            {
                // The stroke joins a camera move mid-drag; neither motion is
                // wanted as paint.
                CommitPaint();
                LockCamera(false);
                return;
            }
            PaintSegment(lastPaintScreen, strokePos);
            lastPaintScreen = strokePos;
            RenderPainted();
            return;
        }

        if (PointerInput.WasReleasedThisFrame() && strokePainting)
        {
            // The final segment up to the release point is painted before the commit, so the end
            // of the stroke isn't lost.
            PaintSegment(lastPaintScreen, strokePos);
            lastPaintScreen = strokePos;
            CommitPaint();
            LockCamera(false);
            return;
        }
    }

    // Finish the stroke and release everything. Runs when the script is
    // disabled: UI switches may disable this controller mid-stroke.
    void OnDisable()
    {
        if (strokePainting)
            CommitPaint();
        LockCamera(false);
        ReleaseSnapshots();
    }

    void PaintSegment(Vector2 from, Vector2 to)
    {
        // Spacing never drops below 6 px, even for tiny brushes. Half the last screen radius keeps
        // neighbouring dabs overlapping.
        float spacing = Mathf.Max(6f, lastRadiusPx * 0.5f);
        // Dab count is the segment length over the spacing, clamped to 1..1024. With a 40 px
        // radius the spacing is 20 px, so a 100 px drag gives 5 dabs. Very long jumps spread out
        // to 1024 dabs instead of growing without bound.
        int n = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(from, to) / Mathf.Max(0.5f, spacing)), 1, 1024);
        // The loop starts at i = 1, so the 'from' point is never stamped again. The previous call
        // already painted it, and with n = 1 only the end point is painted.
        for (int i = 1; i <= n; i++)
        {
            ProjectPaintAt(Vector2.Lerp(from, to, (float)i / n));
        }
    }

    bool ProjectPaintAt(Vector2 screenPos)
    {
        // A tape-authoring refusal is counted on the guard, and no dab is drawn.
        if (Guard().TapeAuthoring())
        {
            guard.NoteRefusal("Thin");
            return false;
        }

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        bool hitSomething = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());

        if (!hitSomething) return false;
        if (hit.triangleIndex < 0 || hit.collider == null) return false;

        // Depth lock: a thin mark stays on the painted surface, not whatever
        // an underlying prop hands the ray at the same pixel.
        if (!StrokeDepthLock.Gate(depthLock, hit.point, hit.normal, brushSettings != null ? brushSettings.radius : 0.5f))
            return false;

        GameObject targetObj = hit.collider.gameObject;
        Mesh mesh = PaintGate.HitMesh(hit);
        if (mesh == null) return false;

        int submeshIndex = PaintGate.SubmeshOf(mesh, hit.triangleIndex);

        PaintManager pm = PaintGate.Resolve(paintEngine, targetObj, submeshIndex);

        if (pm == null) return false;

        if (!EnsureProjectMaterial()) return false;

        // Despite its name this value is in screen pixels, and it is stored for PaintSegment's
        // spacing.
        float radiusWorld = ScreenRadiusPx(hit.point);
        lastRadiusPx = radiusWorld;

        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect vp = viewCamera.pixelRect;

        projectMaterial.SetMatrix("_CamVP", camVP);
        projectMaterial.SetVector("_ViewportRect", new Vector4(vp.x, vp.y, vp.width, vp.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0, 0));
        projectMaterial.SetFloat("_BrushRadius", radiusWorld);
        projectMaterial.SetFloat("_BrushHardness", HardnessFromFalloff());
        projectMaterial.SetFloat("_Opacity", PaintOpacity());
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);

        PushThinUniforms();

        bool painted = DrawOnPart(pm, mesh, hit.collider.transform.localToWorldMatrix);
        // Mirror copies draw through the same material state. The stroke counts as painted if any
        // copy was drawn, even when the direct hit was not.
        PaintGate.ForEachMirrorRaster(paintEngine, viewCamera, ray, hit,
            brushSettings != null ? brushSettings.radius : 0.5f,
            mirrorScratch,
            (PaintMirrorCandidate c, Mesh cMesh, Matrix4x4 cObjToWorld) =>
            {
                if (DrawOnPart(c.pm, cMesh, cObjToWorld)) painted = true;
            });
        return painted;
    }

    void PushThinUniforms()
    {
        // Let the strength slider refine the strokes: 0 => Min, 1 => Max.
        // Contrast/origin validation then prunes ridges this range lets them
        // erode.
        float erodeTo = Mathf.Lerp(Mathf.Max(0.5f, minThinTexels), Mathf.Max(minThinTexels, maxThinTexels), Mathf.Clamp01(thinAmount));
        // The search window reaches 3 texels past the erosion depth and is clamped to 2..24. For
        // example, erodeTo 4.5 rounds up to 5, which gives a search of 8.
        int maxSearch = Mathf.Clamp(Mathf.CeilToInt(erodeTo) + 3, 2, 24);
        lastThinTexels = erodeTo;
        lastSearchTexels = maxSearch;

        projectMaterial.SetFloat("_Thin", erodeTo);
        projectMaterial.SetFloat("_Search", maxSearch);
        projectMaterial.SetFloat("_DarkRatio", Mathf.Clamp(darkRatio, 0.05f, 0.95f));
        projectMaterial.SetFloat("_MinBright", Mathf.Max(0f, minBright));
        projectMaterial.SetFloat("_RidgeFlat", Mathf.Max(0.05f, ridgeFlat));
        // Out-of-range edge modes are clamped into Blend..Erase before they reach the shader.
        projectMaterial.SetFloat("_EdgeMode", Mathf.Clamp(edgeMode, EdgeBlend, EdgeErase));
    }

    bool DrawOnPart(PaintManager pm, Mesh mesh, Matrix4x4 objToWorld)
    {
        if (pm == null || mesh == null) return false;

        RenderTexture activeLayerRT = layerManager.GetActiveLayerRenderTexture(pm);
        if (activeLayerRT == null) return false;

        // --- Source snapshots for this manager's layer (created lazily) ---
        if (!EnsureSourceMaps(pm, activeLayerRT)) return false;

        float tw = Mathf.Max(1, activeLayerRT.width);
        float th = Mathf.Max(1, activeLayerRT.height);

        // Distance-from-edge and smoothed-source maps feed the pass:
        //   _DistTex   - L1 distance transform of non-empty texels ("thickness peaks").
        //   _SmoothTex - 3x3-smoothed source, used as the context sample so a
        //                single-texel color fleck can't out-color its surround
        //                when the snapshot is consumed and overwritten.
        projectMaterial.SetTexture("_MainTex", snapshots[pm]);
        projectMaterial.SetTexture("_DistTex", distMaps[pm]);
        projectMaterial.SetTexture("_SmoothTex", smoothMaps[pm]);
        projectMaterial.SetVector("_TexelSize", new Vector4(1.0f / tw, 1.0f / th, tw, th));

        // The submesh index is clamped into the mesh's range, so a manager whose SubMesh exceeds
        // the mesh's submesh count draws the last submesh.
        int submeshIndex = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        Guard().Touch(pm, activeLayerRT);

        // Collect projection into the survived map for this manager (new stroke
        // unions with whatever earlier strokes of this cycle already survived),
        // then resolve into the layer after each dab so the result is live.
        RenderTexture prev = RenderTexture.active;
        // The dab draws into the survived map, not into the layer. The layer only changes in
        // ResolveAll, which reads from the unchanged snapshot.
        RenderTexture.active = kMaps[pm];
        projectMaterial.SetPass(PassDab);
        Graphics.DrawMeshNow(mesh, objToWorld, submeshIndex);
        // RenderTexture.active is restored so later rendering this frame keeps its target.
        RenderTexture.active = prev;
        needsResolve.Add(pm);
        paintedPms.Add(pm);
        return true;
    }

    bool EnsureSourceMaps(PaintManager pm, RenderTexture rt)
    {
        // The cached maps are reused only while the layer size is unchanged and all four maps
        // exist. Any mismatch rebuilds the whole set from the current layer.
        if (snapshots.TryGetValue(pm, out RenderTexture oldSnap)
            && oldSnap != null
            && oldSnap.width == rt.width
            && oldSnap.height == rt.height
            && distMaps.ContainsKey(pm)
            && smoothMaps.ContainsKey(pm)
            && kMaps.ContainsKey(pm))
        {
            return true;
        }

        // Partial or stale maps are released before the rebuild, so no temporary render texture is
        // left unreturned.
        ReleaseFor(pm);

        RenderTexture snapshot = RenderTexture.GetTemporary(rt.descriptor);
        // The snapshot freezes the layer as it was when the cycle started. Every resolve reads
        // from it, so repeated dabs don't thin an already thinned result.
        Graphics.Blit(rt, snapshot);
        if (snapshot.useMipMap)
        {
            snapshot.GenerateMips();
        }
        snapshots[pm] = snapshot;

        // RHalf is preferred because each map stores a single value. ARGBHalf is the fallback
        // where RHalf can't be rendered to.
        RenderTextureFormat mapFormat = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RHalf)
            ? RenderTextureFormat.RHalf
            : RenderTextureFormat.ARGBHalf;
        RenderTexture distMap = RenderTexture.GetTemporary(rt.width, rt.height, 0, mapFormat, RenderTextureReadWrite.Linear);
        distMap.filterMode = FilterMode.Point;
        distMap.wrapMode = TextureWrapMode.Clamp;
        RenderTexture smoothMap = RenderTexture.GetTemporary(rt.width, rt.height, 0, mapFormat, RenderTextureReadWrite.Linear);
        smoothMap.filterMode = FilterMode.Point;
        smoothMap.wrapMode = TextureWrapMode.Clamp;

        // The distance pass reads _TexelSize, so it has to be set for this layer's size before the
        // blit.
        projectMaterial.SetVector("_TexelSize", new Vector4(1.0f / rt.width, 1.0f / rt.height, rt.width, rt.height));
        Graphics.Blit(snapshot, distMap, projectMaterial, PassDistance);

        // The smoothing pass needs the distance map bound, so it must run after the distance pass.
        projectMaterial.SetTexture("_DistTex", distMap);
        Graphics.Blit(snapshot, smoothMap, projectMaterial, PassSmooth);

        distMaps[pm] = distMap;
        smoothMaps[pm] = smoothMap;

        // Survived map starts empty for this thin cycle; the dab pass scatters
        // kept pixels into it (max-ed), then resolve reads it.
        RenderTexture kMap = RenderTexture.GetTemporary(rt.width, rt.height, 0, mapFormat, RenderTextureReadWrite.Linear);
        kMap.filterMode = FilterMode.Point;
        kMap.wrapMode = TextureWrapMode.Clamp;
        RenderTexture prevK = RenderTexture.active;
        RenderTexture.active = kMap;
        // The survived map is cleared to zero, because the dab pass takes the maximum against what
        // is already there.
        GL.Clear(false, true, Color.clear);
        RenderTexture.active = prevK;
        kMaps[pm] = kMap;
        return true;
    }

    void ReleaseFor(PaintManager pm)
    {
        if (snapshots.TryGetValue(pm, out RenderTexture snap) && snap != null)
        {
            RenderTexture.ReleaseTemporary(snap);
        }
        if (distMaps.TryGetValue(pm, out RenderTexture dist) && dist != null)
        {
            RenderTexture.ReleaseTemporary(dist);
        }
        if (smoothMaps.TryGetValue(pm, out RenderTexture smooth) && smooth != null)
        {
            RenderTexture.ReleaseTemporary(smooth);
        }
        if (kMaps.TryGetValue(pm, out RenderTexture km) && km != null)
        {
            RenderTexture.ReleaseTemporary(km);
        }
        snapshots.Remove(pm);
        distMaps.Remove(pm);
        smoothMaps.Remove(pm);
        kMaps.Remove(pm);
        needsResolve.Remove(pm);
    }

    void ReleaseSnapshots()
    {
        foreach (var kv in snapshots)
        {
            if (kv.Value != null)
            {
                RenderTexture.ReleaseTemporary(kv.Value);
            }
        }
        foreach (var kv in distMaps)
        {
            if (kv.Value != null)
            {
                RenderTexture.ReleaseTemporary(kv.Value);
            }
        }
        foreach (var kv in smoothMaps)
        {
            if (kv.Value != null)
            {
                RenderTexture.ReleaseTemporary(kv.Value);
            }
        }
        foreach (var kv in kMaps)
        {
            if (kv.Value != null)
            {
                RenderTexture.ReleaseTemporary(kv.Value);
            }
        }
        snapshots.Clear();
        distMaps.Clear();
        smoothMaps.Clear();
        kMaps.Clear();
        needsResolve.Clear();
    }

    // Falloff slider drives hardness, not a separate "softness" pass: the
    // mark has to stay supported by its erosion band, and distance falloff
    // already does the visual job.
    float HardnessFromFalloff()
    {
        // Falloff 0 gives hardness 0.98 and falloff 1 gives 0.05, so hardness falls as the slider
        // rises.
        return Mathf.Lerp(0.98f, 0.05f, Mathf.Clamp01(thinFalloff));
    }

    // Dab weight: the brush opacity slider. Keeps thin and the normal brush
    // on the same opacity scale, so a shared hotkey never changes the mark's
    // strength when it switches tools.
    float PaintOpacity()
    {
        return brushSettings != null ? Mathf.Clamp01(brushSettings.opacity) : 1f;
    }

    // Screen-space radius probe around the actual hit so the brush covers a
    // cursor-positioned ring regardless of camera angle.
    float ScreenRadiusPx(Vector3 hitPoint)
    {
        float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 a = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 b = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * worldRadius);
        // The radius is the on-screen distance of a world-radius step along camera-right at the
        // hit, with a floor of 4 px.
        return Mathf.Max(4f, Vector2.Distance(a, b));
    }

    // Flush any pending resolves. Called when a stroke's Render() needs
    // RT0-LayerN to hold a complete, up-to-date result this frame.
    public void ResolveAll()
    {
        if (needsResolve.Count == 0 || projectMaterial == null || layerManager == null)
            return;

        PushThinUniforms();
        // PushThinUniforms runs first, so every resolve uses the current slider values.
        foreach (PaintManager pm in needsResolve)
        {
            if (pm == null)
            {
                continue;
            }
            RenderTexture activeLayerRT = layerManager.GetActiveLayerRenderTexture(pm);
            if (activeLayerRT == null)
            {
                continue;
            }
            // A manager missing any of its four maps is skipped for this resolve.
            if (!snapshots.TryGetValue(pm, out RenderTexture snap) || !distMaps.TryGetValue(pm, out RenderTexture dist) || !smoothMaps.TryGetValue(pm, out RenderTexture smooth) || !kMaps.TryGetValue(pm, out RenderTexture km))
            {
                continue;
            }
            projectMaterial.SetTexture("_DistTex", dist);
            projectMaterial.SetTexture("_SmoothTex", smooth);
            projectMaterial.SetTexture("_KTex", km);
            projectMaterial.SetVector("_TexelSize", new Vector4(1.0f / activeLayerRT.width, 1.0f / activeLayerRT.height, activeLayerRT.width, activeLayerRT.height));
            Graphics.Blit(snap, activeLayerRT, projectMaterial, PassResolve);
            if (activeLayerRT.useMipMap)
            {
                activeLayerRT.GenerateMips();
            }
        }
        // The set is cleared after the loop, so skipped managers are not retried.
        needsResolve.Clear();
    }

    // Live, per drag event: the thinned result shows immediately, not after
    // mouse-up.
    void RenderPainted()
    {
        ResolveAll();
        foreach (PaintManager pm in paintedPms)
        {
            if (pm != null && pm.Initialized)
            {
                // The live copy is restored before Render, so the composite shows the resolved
                // layer.
                Guard().RestoreLive(pm);
                pm.Render();
            }
        }
    }

    void CommitPaint()
    {
        // Pending dabs are resolved before any seam dilation, so the dilation sees the final
        // result.
        ResolveAll();

        bool autoSeam = AutoSeamFixEnabled();

        foreach (PaintManager pm in paintedPms)
        {
            if (layerManager == null || pm == null)
            {
                continue;
            }

            // Dilate the FINAL sculpted RT first (pre-composite) so the seam
            // mask reflects the thin result, then commit. Same order as the
            // normal brush.
            if (autoSeam)
            {
                RenderTexture activeLayerRT = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh mesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (activeLayerRT != null && mesh != null)
                {
                    PaintIn3D.CwDilate.Dilate(activeLayerRT, mesh, 0, UserPreferences.GetSeamFixSize(), pm.SubMesh);
                }
            }

            Guard().Commit(pm);
        }

        // The guard is released after all managers are committed.
        guard.Release();

        if (shiftStroke != null)
        {
            if (paintedPms.Count > 0)
                shiftStroke.NoteStrokeEnd(lastPaintScreen);
            else
                shiftStroke.CancelStroke();
        }

        paintedPms.Clear();
        strokePainting = false;
        // Releasing the maps means the next stroke takes a fresh snapshot that includes this
        // stroke.
        ReleaseSnapshots();
    }

    bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    // Lock the camera out of rotation/pan (not zoom) for the stroke so a drag
    // that stalls, or enters the minimap, can't turn into an orbit. OrbitCamera
    // honors blockInput for both rotation and pan.
    void LockCamera(bool on)
    {
        // Repeat calls are ignored, so unlocking never clears a blockInput that this tool didn't
        // set.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null)
            orbitCamera.blockInput = on;
    }

    bool EnsureProjectMaterial()
    {
        if (projectMaterial != null) return true;

        // The shader is loaded at runtime by name, so it must be included in
        // the build.
        Shader shader = Shader.Find("Hidden/SMP/ThinBrushProject");
        if (shader == null)
        {
            Debug.LogError("[ThinBrushController] Shader 'Hidden/SMP/ThinBrushProject' not found. Add Assets/Resources/Shaders/ThinBrushProject.shader to the build (Always Included Shaders).");
            return false;
        }

        projectMaterial = new Material(shader);
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return false;

        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
            return false;

        // The Y axis is flipped because screen coordinates start at the bottom and panel
        // coordinates at the top.
        var panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    private LayerWrite Guard()
    {
        guard.layerManager = layerManager;
        guard.paintMask = paintMask;
        guard.statusBar = statusBar;
        return guard;
    }

    readonly System.Collections.Generic.Dictionary<PaintManager, RenderTexture> snapshots = new System.Collections.Generic.Dictionary<PaintManager, RenderTexture>();
    readonly System.Collections.Generic.Dictionary<PaintManager, RenderTexture> distMaps = new System.Collections.Generic.Dictionary<PaintManager, RenderTexture>();
    readonly System.Collections.Generic.Dictionary<PaintManager, RenderTexture> smoothMaps = new System.Collections.Generic.Dictionary<PaintManager, RenderTexture>();
    readonly System.Collections.Generic.Dictionary<PaintManager, RenderTexture> kMaps = new System.Collections.Generic.Dictionary<PaintManager, RenderTexture>();
    readonly System.Collections.Generic.HashSet<PaintManager> needsResolve = new System.Collections.Generic.HashSet<PaintManager>();
    float lastRadiusPx = 32f;

    // Every paint manager this cycle touched: collect each dab, resolve after
    // each dab so the result paints live, composite on commit.
    readonly System.Collections.Generic.HashSet<PaintManager> paintedPms = new System.Collections.Generic.HashSet<PaintManager>();
    readonly System.Collections.Generic.List<PaintMirrorCandidate> mirrorScratch = new System.Collections.Generic.List<PaintMirrorCandidate>();

    // --- IPaintGateTool ------------------------------------------------------

    public string GateToolName { get { return "Thin"; } }
    public string GateNotReady() { return null; }
    public bool GateToolActive { get { return thinActive; } }
    public Camera GateCamera { get { return viewCamera != null ? viewCamera : Camera.main; } }
    public int GateTapeRefusals { get { return guard.refusals; } }
    public bool GateAuthorsTape { get { return false; } }   // thin edits albedo only
    public string GateExtraName { get { return null; } }
    public RenderTexture GateExtraTarget(PaintManager albedoPm) { return null; }
    public string GateMapName { get { return "Color"; } }
    public bool GateMirrors => true;
    public PaintManager GateTargetFor(PaintManager albedoPm) { return albedoPm; }

    // Full coverage, full strength: the gate measures paint presence, and
    // contrast validation at default settings can prune every ridge on a
    // synthetic square. Restored when the test ends.
    float gateSavedAmount = 0.5f;
    float gateSavedOpacity = 1f;

    public void GateTestBegin()
    {
        // These values are saved so GateTestEnd can put back the user's slider and opacity.
        gateSavedAmount = thinAmount;
        thinAmount = 1f;
        if (brushSettings != null)
        {
            gateSavedOpacity = brushSettings.opacity;
            brushSettings.opacity = 1f;
        }
    }

    public void GateTestEnd()
    {
        thinAmount = gateSavedAmount;
        if (brushSettings != null) brushSettings.opacity = gateSavedOpacity;
    }

    public void GateStrokeBegin(Vector2 at)
    {
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || paintEngine == null || layerManager == null) return;
        // An open stroke is committed first, so its snapshots don't leak into the test stroke.
        if (strokePainting) CommitPaint();
        Guard().Begin();
        lastPaintScreen = at;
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

    public void GateStrokeEnd()
    {
        if (strokePainting) CommitPaint();
    }

    void OnDestroy()
    {
        guard.Release();
        ReleaseSnapshots();
        // The material was created with HideAndDontSave, so it has to be destroyed explicitly.
        if (projectMaterial != null) Destroy(projectMaterial);
    }
}
