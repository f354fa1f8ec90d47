using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using XDPaint;
using XDPaint.Core;
using XDPaint.Core.Layers;

/// <summary>
/// The Multiverse brush: a screen-projected brush that copies paint from a
/// source into the active layer of the part under the cursor.
///
/// The source is a live layer of this document (ILayer.RenderTexture on the
/// paint manager that produced the hit), a texture handed in through
/// SetForeignSource, or, in Projected mode, the reference view render.
/// In Mapped mode a correspondence map makes a dab look up the source paint
/// at the corresponding surface point instead of its own; in Identity mode
/// the uv is used straight across.
///
/// Each dab is drawn straight into the active layer's render target, with
/// occlusion from MultiverseOccluderDepth. See MultiverseProject.shader.
/// </summary>
public class MultiverseBrushController : MonoBehaviour, IPaintGateTool
{
    public enum CorrespondenceMode
    {
        Identity,    // uv straight across
        Mapped,      // RG of a correspondence map
        Projected    // reference-mesh render
    }
    public PaintMask paintMask;
    public StatusBarController statusBar;

    [Header("Wiring")]
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public DecalSettings brushSettings;
    public DecalBrushController seamFixBrush;

    [Header("Occlusion")]
    public MultiverseOccluderDepth occluder;
    public MultiverseOccluderDebugView occluderDebug;

    /// <summary>Own on/off switch, set through SetActive.</summary>
    public bool multiverseActive = false;

    // ------------------------------------------------------------ source

    /// <summary>
    /// Handle of the layer whose RT the source samples, or null. It is
    /// resolved against the live layers at each use (ResolveSourceIndex).
    /// </summary>
    public object sourceLayerHandle = null;

    // Index-based callers go through this, never the raw field: the index is
    // turned into a handle here, so an add/remove/reorder between pick and use
    // cannot retarget the source to a different layer.
    public void SetSourceLayerIndex(int index)
    {
        if (layerManager == null) return;
        if (index < 0)
        {
            // A negative index clears every source, not only the layer handle.
            ClearSource();
            return;
        }
        // Refuse the active layer rather than sample the layer you paint onto.
        if (index == layerManager.GetActiveLayerIndex()) return;
        object handle = layerManager.GetLayerHandle(index);
        if (handle == null) return;
        sourceLayerHandle = handle;
        // Picking a layer drops any foreign or projected source and goes back to Identity mode, so
        // exactly one kind of source is active.
        foreignSource = null;
        correspondenceMap = null;
        foreignSourceProblem = "";
        foreignSourceName = "";
        mode = CorrespondenceMode.Identity;
    }

    public void SetForeignSource(Texture tex, CorrespondenceMode m, string displayName)
    {
        if (tex == null)
        {
            ClearSource();
            return;
        }
        sourceLayerHandle = null;
        foreignSource = tex;
        correspondenceMap = null;
        mode = m;
        foreignSourceName = displayName != null ? displayName : "";
        foreignSourceProblem = "";
    }

    public void SetProjectedSource(string displayName)
    {
        sourceLayerHandle = null;
        foreignSource = null;
        correspondenceMap = null;
        mode = CorrespondenceMode.Projected;
        foreignSourceName = displayName != null ? displayName : "";
        foreignSourceProblem = "";
    }

    public void ClearSource()
    {
        sourceLayerHandle = null;
        foreignSource = null;
        correspondenceMap = null;
        foreignSourceProblem = "";
        foreignSourceName = "";
        mode = CorrespondenceMode.Identity;
    }

    public int ResolveSourceIndex()
    {
        if (sourceLayerHandle == null || layerManager == null) return -1;
        return layerManager.IndexOfLayer(sourceLayerHandle);
    }

    public bool SourceIsActiveLayer()
    {
        int idx = ResolveSourceIndex();
        return idx >= 0 && layerManager != null && idx == layerManager.GetActiveLayerIndex();
    }

    public bool HasUsableSource()
    {
        if (mode == CorrespondenceMode.Projected)
            return viewCapture != null && viewCapture.loader != null && viewCapture.loader.HasReference();
        if (foreignSource != null) return true;
        // A layer source counts only while its handle still resolves and it is not the current
        // active layer.
        return ResolveSourceIndex() >= 0 && !SourceIsActiveLayer();
    }

    public string StandDownReason()
    {
        if (mode == CorrespondenceMode.Projected)
        {
            if (viewCapture == null || viewCapture.loader == null || !viewCapture.loader.HasReference())
                return "No reference mesh loaded";
            return foreignSourceProblem ?? "";
        }
        if (foreignSource != null) return foreignSourceProblem ?? "";
        if (sourceLayerHandle == null) return "Pick a source layer";
        if (ResolveSourceIndex() < 0) return "Source layer was deleted - pick another";
        if (SourceIsActiveLayer()) return "Source is the active layer - pick another";
        return "";
    }

    public string SourceLayerName()
    {
        int idx = ResolveSourceIndex();
        if (idx < 0 || layerManager == null) return "";
        return layerManager.GetLayerName(idx);
    }

    public void SetActive(bool on)
    {
        multiverseActive = on;
        if (paintInputBlocker != null) paintInputBlocker.multiverseBrushActive = on;
        if (!on)
        {
            // Turning the brush off mid-stroke commits what was painted so far, so no stroke is
            // left half open in the history.
            if (strokePainting) CommitPaint();
            LockCamera(false);
        }
    }

    public bool CanPaintHere(PaintManager pm)
    {
        if (!multiverseActive) return false;
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) return false;
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return false;
        if (paintEngine == null || layerManager == null) return false;
        if (!HasUsableSource()) return false;
        if (foreignSource != null || mode == CorrespondenceMode.Projected)
        {
            // A foreign or projected source flagged with a problem blocks painting even though a
            // texture is present.
            if (!string.IsNullOrEmpty(foreignSourceProblem)) return false;
        }
        if (pm == null || !pm.Initialized) return false;
        if (paintEngine.IsSubmeshPaintBlocked(pm)) return false;
        if (paintEngine.hiddenLayerGate != null && paintEngine.hiddenLayerGate.IsBlocking()) return false;
        if (mode == CorrespondenceMode.Mapped && CorrespondenceMapFor(pm) == null) return false;
        return SourceTextureFor(pm) != null;
    }

    public bool CameraBusy()
    {
        return orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
    }

    /// <summary>
    /// A texture that is NOT a layer of this document, set through
    /// SetForeignSource.
    /// </summary>
    public Texture foreignSource = null;

    /// <summary>Dense correspondence-map texture; only used in Mapped mode.</summary>
    public Texture correspondenceMap = null;

    public CorrespondenceMode mode = CorrespondenceMode.Identity;

    /// <summary>
    /// Mapped mode: the per-paint-manager map cache.
    /// null = correspondenceMap everywhere.
    /// </summary>
    public MultiverseCorrCache corrCache;

    /// <summary>
    /// Reference-mesh render of the other model. Only used in Projected mode:
    /// SourceTextureFor brings it up to date for every dab.
    /// </summary>
    public ReferenceViewCapture viewCapture;

    public string foreignSourceProblem = "";
    public string foreignSourceName = "";

    Material projectMaterial;

    // ------------------------------------------------------ diagnostics
    public int dabsAttempted;
    public int dabsDrawn;
    public string lastDabRefusal = "(no dab attempted yet)";

    // ---------------------------------------------------------- stroke

    float lastRadiusPx = 32f;
    bool strokePainting = false;
    bool cameraLocked = false;
    Vector2 lastPaintScreen;
    bool occValid;
    int occFrame = -1;

    // Layer history: mid-stroke touch per paint manager, commit at stroke end.
    public LayerWrite guard = new LayerWrite();
    readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>();
    readonly List<PaintMirrorCandidate> mirrorScratch = new List<PaintMirrorCandidate>();

    void Update()
    {
        // Own-switch: off until the user picks MULTIVERSE from the brush row.
        if (!multiverseActive) return;

        // Stand-down (tools off): don't paint, don't lock the camera, release
        // any stroke in progress.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        if (appManager == null || appManager.currentState != AppManager.AppState.Painting
            || paintEngine == null || layerManager == null)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }
        // A live source layer, a foreign texture or a loaded reference is needed.
        if (!HasUsableSource())
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;

        if (!PointerInput.HasDevice())
        {
            return;
        }
        Vector2 mouse = PointerInput.Position();
        bool camBusy = CameraBusy();
        // The orbit camera's own nav zone.
        bool overMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(mouse);

        // A stroke starts only on a fresh press away from the camera's nav zone and UI; holding
        // the button over the model never starts one.
        if (PointerInput.WasPressedThisFrame() && !camBusy && !overMagicArea && !IsPointerOverUI(mouse))
        {
            // Begin runs before the first dab even if that dab is refused; the stroke only opens
            // when it is drawn.
            Guard().Begin();
            if (ProjectPaintAt(mouse))
            {
                strokePainting = true;
                lastPaintScreen = mouse;
                LockCamera(true);
                RenderPainted();
            }
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            if (camBusy)
            {
                // Something else took the camera mid-stroke - stop here
                // rather than dragging the stroke into an orbit.
                CommitPaint();
                LockCamera(false);
            }
            else
            {
                PaintSegment(lastPaintScreen, mouse);
                lastPaintScreen = mouse;
                RenderPainted();
            }
        }
        if (PointerInput.WasReleasedThisFrame() && !PointerInput.IsPressed() && strokePainting)
        {
            // The release frame paints up to the final pointer position before committing, so the
            // stroke's end is not lost.
            PaintSegment(lastPaintScreen, mouse);
            CommitPaint();
            LockCamera(false);
        }
    }

    void OnDisable()
    {
        if (strokePainting) CommitPaint();
        LockCamera(false);
    }

    void PaintSegment(Vector2 from, Vector2 to)
    {
        float px = Mathf.Max(6f, lastRadiusPx * 0.5f);
        // Spacing is half the current screen radius but at least 6 px, so fast drags leave no
        // gaps; e.g. radius 40 px gives 20 px spacing, and a 100 px move gives 5 dabs. The step
        // count is capped at 1024 per segment.
        int steps = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(from, to) / Mathf.Max(0.5f, px)), 1, 1024);
        // Starts at i = 1 so the segment's start point, already painted by the previous call, is
        // not dabbed twice; the last dab lands exactly on 'to'.
        for (int i = 1; i <= steps; i++)
        {
            Vector2 p = Vector2.Lerp(from, to, (float)i / steps);
            ProjectPaintAt(p);
        }
    }

    // ---------------------------------------------------- occlusion

    /// <summary>
    /// Find or create the occluder and its debug view on demand, wire them
    /// up and rebuild the occluder depth once per frame.
    /// </summary>
    void EnsureOccluder()
    {
        if (occluder == null)
        {
            occluder = GetComponent<MultiverseOccluderDepth>();
            if (occluder == null) occluder = gameObject.AddComponent<MultiverseOccluderDepth>();
        }
        if (occluderDebug == null)
        {
            occluderDebug = FindObjectOfType<MultiverseOccluderDebugView>(true);
            if (occluderDebug == null) occluderDebug = gameObject.AddComponent<MultiverseOccluderDebugView>();
        }
        occluderDebug.occluder = occluder;
        occluder.viewCamera = viewCamera;
        occluder.paintEngine = paintEngine;
        // The occluder depth is rebuilt at most once per frame, however many dabs a segment draws;
        // later dabs in the same frame reuse occValid.
        bool builtNow = occFrame != Time.frameCount;
        occFrame = Time.frameCount;
        if (builtNow) occValid = occluder.Build();
    }

    /// <summary>
    /// Bind the occluder's depth + the camera view matrix for ONE
    /// projection step (called right before SetPass/DrawMeshNow).
    /// </summary>
    void BindOcclusion()
    {
        bool occOn = occValid && occluder != null && occluder.depthMap != null;
        // Without a valid depth map a white texture is bound and _OccEnabled is 0, so every
        // surface point passes and the dab still draws.
        projectMaterial.SetTexture("_OccDepth", occOn ? occluder.depthMap : Texture2D.whiteTexture);
        projectMaterial.SetMatrix("_CamV", viewCamera.worldToCameraMatrix);
        projectMaterial.SetFloat("_OccBias", occluder != null ? occluder.depthBias : 0.002f);
        projectMaterial.SetFloat("_OccSlopeBias", occluder != null ? occluder.slopeBias : 0.01f);
        projectMaterial.SetFloat("_OccEnabled", occOn ? 1f : 0f);
        projectMaterial.SetFloat(
            "_OccFlipY",
            occluder != null ? occluder.ShaderFlipValue() : (SystemInfo.graphicsUVStartsAtTop ? 1f : 0f));
    }

    // --------------------------------------------------------- painting one dab

    /// <summary>
    /// Mouse position (screen px) -> one projected dab on the part under the
    /// cursor, then the same dab on every mirror target. Returns false when
    /// the dab was refused (reason in lastDabRefusal).
    /// </summary>
    bool ProjectPaintAt(Vector2 screenPos)
    {
        // Tape lane authoring is locked out: the dab is refused.
        if (Guard().TapeAuthoring()) { guard.NoteRefusal("Multiverse"); return false; }

        dabsAttempted++;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        bool hitAny = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!hitAny)
        {
            lastDabRefusal = "raycast missed the model";
            return false;
        }
        if (hit.triangleIndex < 0 || hit.collider == null)
        {
            lastDabRefusal = "hit had no triangle / collider";
            return false;
        }
        GameObject hitGo = hit.collider.gameObject;
        Mesh mesh = GetHitMesh(hit);
        if (mesh == null)
        {
            lastDabRefusal = "no mesh on the hit collider";
            return false;
        }
        // The triangle index picks the submesh, and the submesh picks which paint manager, and so
        // which layer stack, gets this dab.
        int submesh = SubMeshFromTriangle(mesh, hit.triangleIndex);
        PaintManager pm = ResolvePaintManager(hitGo, submesh);
        if (pm == null)
        {
            lastDabRefusal = "no PaintManager (submesh locked or hidden)";
            return false;
        }
        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
        if (rt == null)
        {
            lastDabRefusal = "active layer has no RenderTexture";
            return false;
        }
        Texture src = SourceTextureFor(pm);
        if (src == null)
        {
            lastDabRefusal = "no source texture for this submesh (desynced stack?)";
            return false;
        }
        // Drawing into the texture being sampled is refused; this catches a foreign or projected
        // source that is the active layer's own RT.
        if (src == rt)
        {
            lastDabRefusal = "source RT IS the destination RT - refused";
            return false;
        }
        if (!EnsureProjectMaterial())
        {
            lastDabRefusal = "project shader missing";
            return false;
        }

        EnsureOccluder();
        float radiusPx = ScreenRadiusPx(hit.point);
        lastRadiusPx = radiusPx;
        // View-projection is captured per dab because the camera can move between frames of one
        // stroke.
        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect viewport = viewCamera.pixelRect;

        projectMaterial.SetTexture("_SrcTex", src);
        Texture map = CorrespondenceMapFor(pm);
        // In non-Mapped modes the map is null and a white placeholder keeps the sampler bound; the
        // shader picks behaviour from _CorrMode.
        projectMaterial.SetTexture("_CorrMap", map != null ? map : Texture2D.whiteTexture);
        projectMaterial.SetFloat("_CorrMode", CorrModeValue());
        projectMaterial.SetFloat("_ViewFlipY", viewCapture != null ? viewCapture.FlipValue() : 0f);
        projectMaterial.SetMatrix("_CamVP", camVP);
        projectMaterial.SetVector("_ViewportRect", new Vector4(viewport.x, viewport.y, viewport.width, viewport.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_BrushHardness", BrushHardness());
        projectMaterial.SetFloat("_Opacity", PaintOpacity());
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);
        BindOcclusion();
        // DrawOnPart sets _SrcTex again, so the per-part source wins over the one set above.
        DrawOnPart(pm, rt, src, mesh, hit.collider.transform.localToWorldMatrix);

        // The same dab on every mirror target, each with its own source and map.
        PaintGate.ForEachMirrorRaster(paintEngine, viewCamera, ray, hit,
            brushSettings != null ? brushSettings.radius : 0.5f, mirrorScratch,
            delegate(PaintMirrorCandidate c, Mesh cMesh, Matrix4x4 cObjToWorld)
        {
            RenderTexture cRT = layerManager.GetActiveLayerRenderTexture(c.pm);
            Texture cSrc = SourceTextureFor(c.pm);
            // Each mirror target is checked on its own: a target with no RT, no source, or a
            // source equal to its RT is skipped silently and does not refuse the main dab.
            if (cRT == null || cSrc == null || cSrc == cRT) return;
            Texture cMap = CorrespondenceMapFor(c.pm);
            // Every other uniform stays as set for the main dab; only the source and map change
            // per mirror target.
            projectMaterial.SetTexture("_CorrMap", cMap != null ? cMap : Texture2D.whiteTexture);
            DrawOnPart(c.pm, cRT, cSrc, cMesh, cObjToWorld);
        });

        // dabsDrawn counts the main dab only; skipped mirror targets do not change it.
        dabsDrawn++;
        lastDabRefusal = "(none - dab drawn, radius " + radiusPx.ToString("0") + "px, opacity " + PaintOpacity().ToString("0.00") +
            ", occ " + (occValid
                ? (occluder != null ? occluder.lastOccluderCount : 0) + " submitted, "
                    + (occluder != null && occluder.twoSidedOccluders ? "2-sided" : "backface")
                : "OFF") + ")";
        return true;
    }

    void DrawOnPart(PaintManager pm, RenderTexture rt, Texture src, Mesh mesh, Matrix4x4 objToWorld)
    {
        projectMaterial.SetTexture("_SrcTex", src);

        // Clamped so a paint manager whose SubMesh is out of range for this mesh still draws into
        // a real submesh instead of throwing.
        int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        // Touch must come before the draw, so the guard can record the layer's state for the undo
        // step first.
        Guard().Touch(pm, rt);

        // Paint straight into the layer RT.
        RenderTexture prevActive = RenderTexture.active;
        RenderTexture.active = rt;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, objToWorld, sub);
        // The previous active RT is restored so other rendering in the frame is left unaffected.
        RenderTexture.active = prevActive;
        // Mips are regenerated by hand because DrawMeshNow into an RT does not refresh them, and
        // sampling would show stale lower levels.
        if (rt.useMipMap) rt.GenerateMips();

        paintedPms.Add(pm);
    }

    void RenderPainted()
    {
        foreach (PaintManager pm in paintedPms)
        {
            if (pm != null && pm.Initialized)
            {
                // The live layer state is restored before Render so the displayed result includes
                // this stroke's dabs.
                Guard().RestoreLive(pm);
                pm.Render();
            }
        }
    }

    /// <summary>
    /// End of stroke: optional seam dilate, commit each painted manager's
    /// history, release the guard.
    /// </summary>
    void CommitPaint()
    {
        // Read once per commit so every paint manager in the stroke gets the same seam-fix choice.
        bool autoSeamFix = AutoSeamFixEnabled();
        foreach (PaintManager pm in paintedPms)
        {
            if (layerManager == null || pm == null) continue;
            if (autoSeamFix)
            {
                // Seam Fix: dilate the layer before the commit so the
                // committed history item carries it.
                RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh dm = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && dm != null)
                    PaintIn3D.CwDilate.Dilate(rt, dm, 0, UserPreferences.GetSeamFixSize(), pm.SubMesh);
            }
            Guard().Commit(pm);
        }
        // Release and Clear come after every manager is committed; paintedPms only holds managers
        // touched since the stroke's Begin.
        guard.Release();
        paintedPms.Clear();
        strokePainting = false;
    }

    bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null)
            return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    void LockCamera(bool on)
    {
        // Only a change of state touches the orbit camera, so repeated unlock calls from Update
        // cost nothing and do not undo another tool's block.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null)
            orbitCamera.blockInput = on;
    }

    // --------------------------------------------------- shared

    bool EnsureProjectMaterial()
    {
        if (projectMaterial != null) return true;
        Shader sh = Shader.Find("Hidden/SMP/MultiverseProject");
        if (sh == null)
        {
            Debug.LogError("[MultiverseBrushController] Shader 'Hidden/SMP/MultiverseProject' not found. Add Assets/Resources/Shaders/MultiverseProject.shader to the build (Always Included Shaders).");
            return false;
        }
        // HideAndDontSave keeps the runtime material out of the scene and saves; OnDestroy
        // destroys it.
        projectMaterial = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Input System screen positions have their origin at the bottom left while ScreenToPanel
        // expects top left, hence the Y flip.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any picked element, including a container, counts as UI and blocks the press.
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

    // Keeps the write guard wired to the current managers before each use.
    LayerWrite Guard()
    {
        guard.layerManager = layerManager;
        guard.paintMask = paintMask;
        guard.statusBar = statusBar;
        return guard;
    }

    // ------------------------------------------------------------ contract hooks

    /// <summary>
    /// Source texture for a dab on pm, or null. Projected mode brings the
    /// reference view up to date first, so every dab paints against a
    /// current capture.
    /// </summary>
    public Texture SourceTextureFor(PaintManager pm)
    {
        if (mode == CorrespondenceMode.Projected)
        {
            if (viewCapture == null) return null;
            // Projected mode ignores pm: every part samples the same reference render, refreshed
            // on each call.
            return viewCapture.EnsureUpToDate();
        }
        if (foreignSource != null) return foreignSource;
        if (pm == null || !pm.Initialized) return null;

        int idx = ResolveSourceIndex();
        if (idx < 0) return null;
        // The active layer is never used as its own source, even if the handle still resolves to
        // it after a reorder.
        if (layerManager != null && idx == layerManager.GetActiveLayerIndex()) return null;
        ILayersController lc = pm.LayersController;
        if (lc == null || lc.Layers == null) return null;
        // Layer stacks can differ in length between paint managers; an index past this stack's end
        // gives no source instead of throwing.
        if (idx >= lc.Layers.Count) return null;
        ILayer lyr = lc.Layers[idx];
        if (lyr == null) return null;
        return lyr.RenderTexture;
    }

    /// <summary>
    /// The correspondence map for a dab on pm: the cache's map for that paint
    /// manager when it has one, else correspondenceMap. Mapped mode only.
    /// </summary>
    public Texture CorrespondenceMapFor(PaintManager pm)
    {
        if (mode != CorrespondenceMode.Mapped) return null;
        if (corrCache != null && pm != null)
        {
            Texture cached = corrCache.GetOrNull(pm);
            if (cached != null) return cached;
        }
        return correspondenceMap;
    }

    public bool SourceLooksEmpty()
    {
        // Only the first source found among the active paint managers is probed.
        if (paintEngine == null) return false;
        Texture src = null;
        for (int i = 0; i < paintEngine.activePaintManagers.Count && src == null; i++)
            src = SourceTextureFor(paintEngine.activePaintManagers[i]);
        if (src == null) return false;

        // The source is downsampled to 64x64 for a cheap readback; paint smaller than one sample
        // can be missed, so it reads as empty.
        RenderTexture sample = RenderTexture.GetTemporary(64, 64, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        RenderTexture prevActive = RenderTexture.active;
        Texture2D tex = null;
        bool empty = false;
        try
        {
            Graphics.Blit(src, sample);
            RenderTexture.active = sample;
            tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0f, 0f, 64f, 64f), 0, 0);
            tex.Apply();
            Color32[] px = tex.GetPixels32();
            int maxA = 0;
            for (int i = 0; i < px.Length; i++) if (px[i].a > maxA) maxA = px[i].a;
            // Empty means every sampled pixel has alpha 0; any colour with alpha above 0 counts as
            // paint.
            empty = (maxA == 0);
        }
        catch (System.Exception) { empty = false; }
        // Cleanup runs after the try as well as after the catch, so the temporary RT is always
        // released and the active RT restored.
        RenderTexture.active = prevActive;
        RenderTexture.ReleaseTemporary(sample);
        if (tex != null) Destroy(tex);
        return empty;
    }

    public float PaintOpacity()
    {
        if (brushSettings == null) return 1f;
        return Mathf.Clamp01(brushSettings.opacity);
    }

    public float BrushHardness()
    {
        if (brushSettings == null) return 0.5f;
        // Hardness is kept in 0.05..0.995 so the shader's falloff band never collapses to zero
        // width at either end.
        return Mathf.Clamp(brushSettings.edgeHardness, 0.05f, 0.995f);
    }

    /// <summary>Brush radius in screen pixels at the hit point.</summary>
    public float ScreenRadiusPx(Vector3 hitPoint)
    {
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return lastRadiusPx;
        float radius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 centre = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 edge = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * radius);
        // The radius is measured by offsetting along the camera's right axis, so it shrinks with
        // distance; e.g. 0.25 units that project to 3 px are raised to the 4 px floor.
        return Mathf.Max(4f, Vector2.Distance((Vector2)centre, (Vector2)edge));
    }

    public bool HoverSurfacePoint(Vector2 screenPos, out Vector3 point)
    {
        point = Vector3.zero;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || paintEngine == null) return false;
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        if (!paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit))
            return false;
        point = hit.point;
        return true;
    }

    public float CorrModeValue()
    {
        // These numbers are the _CorrMode values the shader branches on: 0 Identity, 1 Mapped, 2
        // Projected.
        if (mode == CorrespondenceMode.Projected) return 2f;
        if (mode != CorrespondenceMode.Mapped) return 0f;
        return 1f;
    }

    // ---------------------------------------------------------------- common adapter

    public string GateToolName => "Multiverse";

    public bool GateToolActive => multiverseActive;
    public Camera GateCamera => viewCamera != null ? viewCamera : Camera.main;
    public int GateTapeRefusals => guard.refusals;
    public bool GateAuthorsTape => false; // Multiverse is image-only
    public string GateExtraName => null; // image-only AND no extra targets
    public RenderTexture GateExtraTarget(PaintManager albedoPm) => null;
    public string GateMapName => "Color";
    public bool GateMirrors => true;
    public PaintManager GateTargetFor(PaintManager albedoPm) => albedoPm;

    public string GateNotReady()
    {
        // Only checks that a source was ever picked; deletion or a clash with the active layer is
        // reported by StandDownReason instead.
        if (sourceLayerHandle == null && foreignSource == null)
            return "pick a SOURCE layer in the Multiverse bar first (a layer other than the current one - it copies from it)";
        return null;
    }

    public void GateTestBegin()
    {
        if (brushSettings != null)
        {
            gateSavedOpacity = brushSettings.opacity;
            // Tests paint at full opacity; GateTestEnd puts the user's value back.
            brushSettings.opacity = 1f;
        }
    }

    public void GateTestEnd()
    {
        if (brushSettings != null) brushSettings.opacity = gateSavedOpacity;
    }
    float gateSavedOpacity = 1f;

    /// <summary>Closes any stroke still open before a new one begins.</summary>
    public void GateStrokeBegin(Vector2 at)
    {
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || paintEngine == null || layerManager == null) return;
        // An open stroke is committed first so two strokes never share one undo step.
        if (strokePainting) CommitPaint();
        Guard().Begin();
        lastPaintScreen = at;
        // A refused first dab leaves strokePainting false, so GateStrokeTo does nothing until a
        // new begin.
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

    // ------------------------------------------------------------------

    void OnDestroy()
    {
        // Releases the guard in case the object is destroyed mid-stroke without OnDisable
        // committing.
        guard.Release();
        if (projectMaterial != null) Destroy(projectMaterial);
    }
}
