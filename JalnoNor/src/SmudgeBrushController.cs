using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// Smudge / Smear - a brush that *drags already-painted texels along the stroke* instead of
/// adding paint, so an edge, a scratch or a transition the artist painted can be pulled and
/// softened into a long drag.
///
/// WHY THIS IS NOT A BLUR
/// A blur distributes the SAME neighbourhood around every texel, so it is isotropic: it
/// softens but it never translates anything. This tool is anisotropic: every texel in the dab
/// footprint reads its colour from texels OPPOSITE the stroke direction and writes it where
/// the stroke is. Painted content therefore advances along the stroke and trails behind it.
///
/// The pull is a screen-space offset (<c>_SmudgeDir</c>), measured from where this frame's
/// segment started and capped at the dab radius. Each layer is read from a snapshot taken
/// once per frame, so the dabs of one frame all sample the same state.
///
/// Falloff maps to hardness (Lerp(0.98, 0.05, t)): soft falloff = feathered edge.
/// </summary>
public class SmudgeBrushController : MonoBehaviour, IPaintGateTool
{
    /// <summary>Tape guard is our own.</summary>
    public LayerWrite guard = new LayerWrite();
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
    /// <summary>Optional: confines the pull to the surface depth it grabbed.</summary>
    public StrokeDepthLock depthLock;
    public ChannelWriteMask writeMask;
    public ChannelGroupTargeting channelTargeting;

    /// <summary>The pull spans every member channel, as it does for blur/blend: smearing
    /// colour but not the roughness under it re-lights the dragged patch wrongly.</summary>
    public bool smudgeChannels = true;

    /// <summary>As for blur/blend: a member absent from a layer is skipped - smudging
    /// never creates a map; "All" means every map the layer carries.</summary>
    public bool allLayerChannels = true;

    /// <summary>Channels the last dab wrote - the HUD reads it.</summary>
    public string lastDabChannels = "";

    public bool smudgeActive;

    // ---- settings (named like the blur/blend ones) ------------------------------------
    public float smudgeStrength = 0.5f;
    public float smudgeFalloff = 0.5f;

    /// <summary>
    /// "Drag distance". Caps how far the sample pull may reach, as a fraction of one texture
    /// tile.
    /// </summary>
    public float maxPullUvFraction = 0.15f;

    // ---- internal ------------------------------------------------------------------
    Material projectMaterial;
    bool strokePainting;
    bool cameraLocked;
    Vector2 lastPaintScreen;
    // The pull is measured from where the current frame's segment started, not from the
    // stroke's origin, so it does not accumulate across a whole stroke.
    Vector2 frameStartScreen;

    // Screen-space radius of the last dab; sets the step size in PaintSegment.
    float lastRadiusPx = 32f;

    // Paint managers painted this stroke, each of which needs its dilation pass.
    readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>();

    readonly List<PaintMirrorCandidate> mirrorScratch =
        new List<PaintMirrorCandidate>();

    /// <summary>The pre-test value; <see cref="GateTestEnd"/> restores it.</summary>
    float gateSaved_smudgeStrength;

    /// <summary>Switches the tool on or off. Switching off commits a stroke in flight,
    /// frees the camera and releases the snapshots.</summary>
    public void SetActive(bool on)
    {
        smudgeActive = on;
        if (paintInputBlocker != null) paintInputBlocker.smudgeToolActive = on;
        if (!on)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            ReleaseSnapshots();
        }
    }

    void Update()
    {
        if (!smudgeActive) return;

        // Tools dormant: commit a drag already in flight rather than keep smudging.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        // Leaving the painting state mid-drag commits the stroke, so the undo step and the camera
        // lock are never left open.
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting ||
            paintEngine == null || layerManager == null)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        Vector2 rawMouse = PointerInput.Position();
        // Shift+drag locks the stroke to a horizontal/vertical axis so a smear drag can be
        // held straight.
        Vector2 mousePos = shiftStroke != null ? shiftStroke.Constrain(rawMouse) : rawMouse;

        // Navigation is judged from the raw pointer; the magic area and UI hit tests also use the
        // raw position rather than the constrained one.
        bool isInteractingWithCamera = orbitCamera != null && (orbitCamera.isRotating ||
            orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool isOverMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(rawMouse);

        // The UI question is asked where the pointer IS, not at the point Shift+drag may
        // have moved it to.
        if (PointerInput.WasPressedThisFrame() && !isInteractingWithCamera && !isOverMagicArea && !IsPointerOverUI(rawMouse))
        {
            // The write guard opens before any dab, so every layer this press touches falls under
            // the same commit.
            Guard().Begin();
            // SHIFT STRAIGHT-LINE CONNECT: anchored to the last committed stroke end instead of
            // starting fresh, so this drag carries the smear on from where the last one left off.
            Vector2 connectFrom;
            if (shiftStroke != null && shiftStroke.TakeConnectAnchor(out connectFrom))
            {
                // On a connect, the pull is measured from the anchor, so the first segment drags
                // from where the previous stroke ended.
                frameStartScreen = connectFrom;
                PaintSegment(connectFrom, mousePos);
                strokePainting = true; lastPaintScreen = mousePos;
                LockCamera(true); RenderPainted();
            }
            else if (ProjectPaintAt(mousePos, Vector2.zero))
            {
                strokePainting = true; lastPaintScreen = mousePos;
                LockCamera(true); RenderPainted();
            }
            // The Shift modifier is told the start point even when the press hit nothing, so
            // CommitPaint can cancel it cleanly later.
            if (shiftStroke != null) shiftStroke.BeginStroke(mousePos);
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            if (isInteractingWithCamera)
            {
                // Navigation started mid-stroke: commit what is down and let go. The next
                // press re-anchors the stroke.
                CommitPaint(); LockCamera(false);
            }
            else
            {
                // Resetting the pull origin each frame keeps it per segment; a cumulative origin
                // would hit the radius cap on a long drag.
                frameStartScreen = lastPaintScreen;
                PaintSegment(lastPaintScreen, mousePos);
                lastPaintScreen = mousePos;
                RenderPainted();
            }
        }
        if (PointerInput.WasReleasedThisFrame() && !PointerInput.IsPressed() && strokePainting)
        {
            // The release frame paints its last segment first and then commits, so the final
            // movement is not lost.
            frameStartScreen = lastPaintScreen;
            PaintSegment(lastPaintScreen, mousePos);
            lastPaintScreen = mousePos;
            CommitPaint(); LockCamera(false);
        }
    }

    void OnDisable()
    {
        // A disable mid-stroke commits what is down.
        if (strokePainting) CommitPaint();
        LockCamera(false);
        ReleaseSnapshots();
    }

    /// <summary>
    /// Walk a continuous stroke in screen-space steps so a fast drag cannot outrun the
    /// per-frame sample distance and leave holes. Each step pulls by its offset from
    /// <see cref="frameStartScreen"/>.
    /// </summary>
    void PaintSegment(Vector2 from, Vector2 to)
    {
        float segDist = Vector2.Distance(from, to);
        // Steps of half the brush radius, at least 6 px.
        float stepSize = Mathf.Max(6f, lastRadiusPx * 0.5f);
        // Example: a 100 px drag with a 32 px radius steps by 16 px, giving 7 dabs. The 1024 cap
        // bounds the work on a huge jump.
        int steps = Mathf.Clamp(Mathf.CeilToInt(segDist / Mathf.Max(0.5f, stepSize)), 1, 1024);
        // Starting at i = 1 skips the segment start, which the previous frame has already painted.
        for (int i = 1; i <= steps; i++)
        {
            Vector2 p = Vector2.Lerp(from, to, (float)i / steps);
            // The pull grows along the segment, so dabs further along drag further; the cap in
            // ProjectPaintAt limits it.
            ProjectPaintAt(p, p - frameStartScreen);
        }
    }

    /// <summary>
    /// Paint one dab. <paramref name="pullVec"/> is the screen-space offset from where this
    /// frame's segment started.
    /// </summary>
    bool ProjectPaintAt(Vector2 screenPos, Vector2 pullVec)
    {
        // While tape is being authored, the refusal is recorded and no dab is drawn.
        if (Guard().TapeAuthoring()) { guard.NoteRefusal("Smudge"); return false; }

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        var mask = OrientationGizmo.PaintRaycastMask();
        bool hitSomething = paintEngine != null
            ? paintEngine.PaintRaycast(ray, Mathf.Infinity, mask, out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, mask);
        if (!hitSomething) return false;
        if (hit.triangleIndex < 0 || hit.collider == null) return false;
        if (!StrokeDepthLock.Gate(depthLock, hit.point, hit.normal,
                brushSettings != null ? brushSettings.radius : 0.5f)) return false;

        var hitGo = hit.collider.gameObject;
        var mesh = GetHitMesh(hit);
        if (mesh == null) return false;
        int subMesh = SubMeshFromTriangle(mesh, hit.triangleIndex);
        var pm = ResolvePaintManager(hitGo, subMesh);
        if (pm == null) return false;
        if (layerManager.GetActiveLayerRenderTexture(pm) == null) return false;

        float radiusPx = ScreenRadiusPx(hit.point);
        // Remembered for the step size in PaintSegment.
        lastRadiusPx = radiusPx;

        // Cap the pull at the dab radius so a single huge frame delta (cursor snap) cannot
        // teleport content off-dab.
        float pullLen = pullVec.magnitude;
        // Returning true here still counts as a hit, so a press with no movement starts a stroke.
        if (pullLen < 0.5f) return true; // stationary frame: nothing to drag, nothing to do
        // Example: with a 40 px radius, an 80 px pull is scaled by 0.5 down to 40 px, keeping its
        // direction.
        if (pullLen > radiusPx) pullVec *= radiusPx / pullLen;

        if (!EnsureProjectMaterial()) return false;

        // Projection times view maps world points to clip space, and the shader uses it to find
        // screen positions for texels.
        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect viewportRectPixels = viewCamera.pixelRect;
        projectMaterial.SetMatrix("_CamVP", camVP);
        projectMaterial.SetVector("_ViewportRect", new Vector4(viewportRectPixels.x, viewportRectPixels.y, viewportRectPixels.width, viewportRectPixels.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0, 0));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_BrushHardness", HardnessFromFalloff());
        projectMaterial.SetVector("_SmudgeDir", new Vector4(pullVec.x, pullVec.y, 0, 0));
        projectMaterial.SetFloat("_Strength", Mathf.Clamp01(smudgeStrength));
        projectMaterial.SetFloat("_MaxPullUv", Mathf.Max(0.001f, maxPullUvFraction));
        // Camera facing, for the shader.
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);

        // The HUD text is reset per dab, so it only lists channels this dab actually wrote,
        // including mirrored parts.
        lastDabChannels = "";

        // The primary part and every mirror share one material state; only the target texture and
        // transform change between them.
        bool painted = DabOnPart(pm, mesh, hitGo.transform.localToWorldMatrix);
        // Mirrored candidates get the same dab.
        PaintGate.ForEachMirrorRaster(paintEngine, viewCamera, ray, hit,
            brushSettings != null ? brushSettings.radius : 0.5f,
            mirrorScratch, delegate(PaintMirrorCandidate c, Mesh cMesh,
                Matrix4x4 cObjToWorld)
        {
            if (DabOnPart(c.pm, cMesh, cObjToWorld)) painted = true;
        });

        return painted;
    }

    /// <summary>One dab at one part: the base colour first, then any ticked member
    /// channel through its OWN manager.</summary>
    bool DabOnPart(PaintManager pm, Mesh mesh, Matrix4x4 objToWorld)
    {
        bool any = false;
        // The base colour smudges when all channels are on or colour is written.
        if ((allLayerChannels || ChannelOn(PaintChannel.Albedo)) && DrawSmudgePass(pm, mesh, objToWorld))
            { any = true; lastDabChannels = "Color"; }
        // A ticked member channel smudges itself - its own manager, its
        // own per-frame source copy.
        if (smudgeChannels && paintEngine != null && channelTargeting != null)
            foreach (PaintChannel ch in BlurBrushController.BlurChannelList)
            {
                if (!allLayerChannels && !ChannelOn(ch)) continue;
                PaintManager mgr = paintEngine.ChannelManagerFor(pm, ch);
                if (mgr == null || !mgr.Initialized) continue;
                // A channel the layer lacks is skipped here, so smudging never creates a map.
                if (!channelTargeting.TargetExistingMember(pm, ch)) continue;
                if (DrawSmudgePass(mgr, mesh, objToWorld))
                {
                    any = true;
                    lastDabChannels += (lastDabChannels.Length > 0 ? " " : "") + ChannelWriteMask.ShortNameOf(ch);
                }
            }
        return any;
    }

    /// <summary>Per-channel write mask, falling back to Albedo when unwired.</summary>
    public bool ChannelOn(PaintChannel ch)
    {
        return writeMask == null ? ch == PaintChannel.Albedo : writeMask.IsWriting(ch);
    }

    /// <summary>
    /// Draws one smudge dab into one channel's active layer.
    /// </summary>
    bool DrawSmudgePass(PaintManager pm, Mesh mesh, Matrix4x4 objToWorld)
    {
        if (pm == null || mesh == null) return false;
        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
        if (rt == null) return false;

        // Read a *frozen copy*, not the live target: the active layer is the render target,
        // and smudging reads neighbouring texels of the very texture it is writing.
        RenderTexture source = SourceSnapshot(pm, rt);
        if (source == null) return false;

        float texW = Mathf.Max(1, rt.width);
        float texH = Mathf.Max(1, rt.height);
        projectMaterial.SetTexture("_MainTex", source);
        projectMaterial.SetVector("_TexelSize", new Vector4(1f / texW, 1f / texH, texW, texH));

        // Clamp the submesh binding so a single-submesh drawable under multi-submesh
        // raycast hits can still draw (argument-range guard).
        int submeshToDraw = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        // The guard sees the target before the write, so the commit can be undone back to this
        // state.
        Guard().Touch(pm, rt);
        // The previous active target is restored, so other rendering in the same frame is
        // undisturbed.
        RenderTexture prevRt = RenderTexture.active;
        RenderTexture.active = rt;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, objToWorld, submeshToDraw);
        RenderTexture.active = prevRt;
        // Mips are regenerated so lower mip levels match the edited texture.
        if (rt.useMipMap) rt.GenerateMips();
        paintedPms.Add(pm);
        return true;
    }

    /// <summary>
    /// A stroke reads its *own* earlier dabs - a smudge that can't see the paint it just made
    /// would barely drag at all - so each layer is snapshotted once per frame and every dab of
    /// that frame samples the snapshot. One snapshot per FRAME (not per dab) keeps this cheap.
    /// </summary>
    readonly Dictionary<PaintManager, RenderTexture> snapshots = new Dictionary<PaintManager, RenderTexture>();
    readonly Dictionary<PaintManager, int> snapshotFrame = new Dictionary<PaintManager, int>();

    RenderTexture SourceSnapshot(PaintManager pm, RenderTexture rt)
    {
        bool has = snapshots.TryGetValue(pm, out var existing) && existing != null;
        // The first dab of a frame copies the layer; later dabs that frame reuse the copy, so dabs
        // in one frame do not see each other.
        if (has && snapshotFrame.TryGetValue(pm, out int f) && f == Time.frameCount) return existing;

        // The snapshot is reallocated when the layer was resized, because a blit into a mismatched
        // size would rescale the content.
        if (!has || existing.width != rt.width || existing.height != rt.height)
        {
            if (has) RenderTexture.ReleaseTemporary(existing);
            snapshots[pm] = existing = RenderTexture.GetTemporary(rt.descriptor);
        }
        Graphics.Blit(rt, existing);
        if (existing.useMipMap) existing.GenerateMips();
        snapshotFrame[pm] = Time.frameCount;
        return existing;
    }

    void ReleaseSnapshots()
    {
        foreach (var kv in snapshots)
            if (kv.Value != null) RenderTexture.ReleaseTemporary(kv.Value);
        snapshots.Clear();
        snapshotFrame.Clear();
    }

    float HardnessFromFalloff()
    {
        // Example: falloff 0 gives hardness 0.98, 0.5 gives about 0.52, and 1 gives 0.05; values
        // outside 0..1 are clamped.
        return Mathf.Lerp(0.98f, 0.05f, Mathf.Clamp01(smudgeFalloff));
    }

    /// <summary>
    /// The brush radius projected to screen pixels at the hit point, at least 4 px.
    /// </summary>
    float ScreenRadiusPx(Vector3 hitPoint)
    {
        float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 center = viewCamera.WorldToScreenPoint(hitPoint);
        // The radius is measured along the camera's right axis, so it matches screen pixels at the
        // hit depth whatever the surface slope.
        Vector3 edge = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * worldRadius);
        return Mathf.Max(4f, Vector2.Distance(center, edge));
    }

    void RenderPainted()
    {
        foreach (var pm in paintedPms)
        {
            // RestoreLive runs before each render, so the guard's live state is used for display.
            if (pm != null && pm.Initialized) { Guard().RestoreLive(pm); pm.Render(); }
        }
    }

    /// <summary>
    /// Close the gesture: run the seam dilation and commit every painted layer.
    ///
    /// The dilation pass is the *same* helper <see cref="DecalBrushController"/> uses (PaintIn3D.CwDilate.Dilate)
    /// so the two controllers do not drift.
    /// </summary>
    void CommitPaint()
    {
        bool autoDilate = AutoSeamFixEnabled();

        // Every member manager of this stroke is one undo unit.
        bool grouping = paintEngine != null && paintedPms.Count > 1;
        // The finally block closes the undo group even if a dilation or a commit throws.
        if (grouping) paintEngine.BeginUndoGroup(true);
        try
        {
        foreach (var pm in paintedPms)
        {
            if (layerManager == null || pm == null) continue;
            if (autoDilate)
            {
                var renderTexture = layerManager.GetActiveLayerRenderTexture(pm);
                var mesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                // Dilation runs before the commit, so the seam fix is part of the same undo step.
                if (renderTexture != null && mesh != null)
                    PaintIn3D.CwDilate.Dilate(renderTexture, mesh, 0, UserPreferences.GetSeamFixSize(), pm.SubMesh);
            }
            Guard().Commit(pm);
        }
        }
        finally { if (grouping) paintEngine.EndUndoGroup(true); }
        guard.Release();

        if (shiftStroke != null)
        {
            // Only a stroke that painted leaves a connect anchor; an empty one cancels the pending
            // Shift state.
            if (paintedPms.Count > 0) shiftStroke.NoteStrokeEnd(lastPaintScreen);
            else shiftStroke.CancelStroke();
        }
        paintedPms.Clear();
        strokePainting = false;
        // Snapshots are released after every stroke; the next stroke recreates them.
        ReleaseSnapshots();
    }

    bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    void LockCamera(bool on)
    {
        // The guard on the current state keeps this from clearing a camera block that something
        // else set while no stroke is down.
        if (on == cameraLocked) return;
        cameraLocked = on;
        // Keeps the orbit camera from navigating while a stroke is down.
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    bool EnsureProjectMaterial()
    {
        if (projectMaterial != null) return true;
        var shader = Shader.Find("Hidden/SMP/SmudgeBrushProject");
        if (shader == null)
        {
            Debug.LogError("[SmudgeBrushController] Shader 'Hidden/SMP/SmudgeBrushProject' not found. Add Assets/Resources/Shaders/SmudgeBrushProject.shader to the build (Always Included Shaders).");
            return false;
        }
        projectMaterial = new Material(shader);
        // The material is created at runtime and hidden from save, so OnDestroy has to destroy it
        // explicitly.
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    /// <summary>Same hit-vs-submesh resolution as the other brush controllers.</summary>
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

    // ---- IPaintGateTool: one engine seam, many tools
    LayerWrite Guard()
    {
        guard.layerManager = layerManager;
        guard.paintMask = paintMask;
        guard.statusBar = statusBar;
        return guard;
    }

    public string GateToolName { get { return "Smudge"; } }
    public string GateNotReady() { return null; }
    public bool GateToolActive { get { return smudgeActive; } }
    public Camera GateCamera { get { return viewCamera != null ? viewCamera : Camera.main; } }
    public int GateTapeRefusals { get { return guard.refusals; } }
    public bool GateAuthorsTape { get { return false; } }
    // Smudge drags texels along the stroke - there is no second map to target.
    public string GateExtraName { get { return null; } }
    public RenderTexture GateExtraTarget(PaintManager albedoPm) { return null; }
    // The gate checks the colour map.
    public string GateMapName { get { return "Color"; } }
    public bool GateMirrors => true;
    public PaintManager GateTargetFor(PaintManager albedoPm) { return albedoPm; }

    /// <summary>
    /// Full strength and full opacity, for a fair detection test.
    /// </summary>
    public void GateTestBegin()
    {
        gateSaved_smudgeStrength = smudgeStrength;
        smudgeStrength = 1f;
        // The saved opacity is only written when brushSettings exists, so GateTestEnd restores the
        // same object it changed.
        if (brushSettings != null) { gateSavedOpacity = brushSettings.opacity; brushSettings.opacity = 1f; }
    }
    public void GateTestEnd()
    {
        smudgeStrength = gateSaved_smudgeStrength;
        if (brushSettings != null) brushSettings.opacity = gateSavedOpacity;
    }

    float gateSavedOpacity = 1f;

    public void GateStrokeBegin(Vector2 at)
    {
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || paintEngine == null || layerManager == null) return;
        // A stroke in flight is committed first, so a test stroke never merges into the user's
        // undo step.
        if (strokePainting) CommitPaint();
        Guard().Begin();
        // Seed the first dab exactly as the real mouse-down does (a stationary press -
        // empty pull, so it does not drag).
        lastPaintScreen = at;
        if (ProjectPaintAt(at, Vector2.zero))
        {
            strokePainting = true;
        }
        RenderPainted();
    }

    public void GateStrokeTo(Vector2 to)
    {
        if (!strokePainting) return;
        // Pull measured from this step's start, NOT cumulative from the stroke's origin.
        frameStartScreen = lastPaintScreen;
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
        // The temporary snapshots and the runtime material are both freed here; Destroy is needed
        // because hideFlags keep the material out of scene cleanup.
        if (projectMaterial != null) Destroy(projectMaterial);
    }
}
