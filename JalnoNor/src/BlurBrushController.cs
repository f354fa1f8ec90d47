/*
 * Drives a blur brush that turns pointer presses and drags into dabs, only while the app is in its
 * painting state. Each dab blurs the active layer of the hit part's color texture and, optionally,
 * its material map channels. Update raycasts the pointer, PaintSegment spaces dabs along the drag,
 * ProjectPaintAt sets shared brush parameters on one projection material, and DabOnPart and
 * DrawBlurPass draw the hit mesh into each target layer, sampling a per-frame snapshot. Painted
 * managers collect in a set that RenderPainted refreshes and CommitPaint seam-fixes, commits
 * through the LayerWrite guard and clears. BeginStrokeGuards must open a stroke before dabs, and
 * CommitPaint closes it, while the quick-stroke and Gate members let other code drive strokes
 * without pointer input.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using PaintCore;
using UnityEngine;
using XDPaint.Tools.Raycast.Data;
using XDPaint.Utils;

public class BlurBrushController : MonoBehaviour, IPaintGateTool
{
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UnityEngine.UIElements.UIDocument uiDocument;

    public DecalSettings brushSettings;
    public DecalBrushController seamFixBrush;
    public ShiftStrokeModifier shiftStroke;
    public StrokeDepthLock depthLock;

    public ChannelWriteMask writeMask;
    public ChannelGroupTargeting channelTargeting;
    /// <summary>
    /// When false only the color pass runs, and every channel in BlurChannelList is skipped.
    /// </summary>
    public bool blurChannels = true;

    public PaintMask paintMask;

    /// <summary>
    /// Set through SetActive; Update returns at once while this is false.
    /// </summary>
    public bool blurActive;

    public bool quickBlurHeld;

    /// <summary>
    /// When true, color is blurred whatever the write mask says, but map channels are then blurred
    /// only if channelTargeting is assigned.
    /// </summary>
    public bool allLayerChannels = true;
    public bool renormalizeNormals = true;

    /// <summary>
    /// Space-separated names of the channels written by the latest dab; a successful color pass
    /// assigns "Color" before map short names are appended.
    /// </summary>
    public string lastDabChannels = "";

    /// <summary>
    /// Map channels tried after the color pass, in this order, on every dab.
    /// </summary>
    public static readonly PaintChannel[] BlurChannelList =
    {
        PaintChannel.Normal, PaintChannel.Metallic, PaintChannel.Rough,
        PaintChannel.AO, PaintChannel.Height, PaintChannel.Emissive
    };

    public StatusBarController statusBar;

    public float blurAmount = 0.5f;

    public float blurFalloff = 0.5f;

    /// <summary>
    /// Bounds of the blur radius in texels; with the defaults an amount of 0.5 gives 0.5 + 0.5 ×
    /// 5.5 = 3.25 texels.
    /// </summary>
    public float minBlurTexels = 0.5f;
    public float maxBlurTexels = 6f;

    /// <summary>
    /// True lets brush opacity set blur strength and draws dabs at full opacity; false uses
    /// blurAmount for strength and brush opacity for the dab.
    /// </summary>
    public bool amountFromOpacity = true;

    /// <summary>
    /// One temporary copy per target manager, reused across frames while its size matches the
    /// layer; freed only by ReleaseSnapshots.
    /// </summary>
    readonly Dictionary<XDPaint.PaintManager, RenderTexture> snapshots =
        new Dictionary<XDPaint.PaintManager, RenderTexture>();
    /// <summary>
    /// Time.frameCount when each snapshot was last refreshed, so dabs in the same frame share one
    /// copy.
    /// </summary>
    readonly Dictionary<XDPaint.PaintManager, int> snapshotFrame =
        new Dictionary<XDPaint.PaintManager, int>();

    /// <summary>
    /// Marks a stroke opened by BeginQuickStroke, so ContinueQuickStroke and EndQuickStroke ignore
    /// pointer strokes.
    /// </summary>
    bool quickStroke;
    Material projectMaterial;
    bool strokePainting;
    /// <summary>
    /// Last value pushed to orbitCamera.blockInput, so LockCamera writes only on a change.
    /// </summary>
    bool cameraLocked;
    Vector2 lastPaintScreen;
    /// <summary>
    /// Screen radius of the latest dab, used for dab spacing; 32 px until the first dab lands.
    /// </summary>
    float lastRadiusPx = 32f;

    /// <summary>
    /// Every manager written since the stroke began; RenderPainted and CommitPaint walk it, and
    /// CommitPaint clears it.
    /// </summary>
    readonly HashSet<XDPaint.PaintManager> paintedPms = new HashSet<XDPaint.PaintManager>();

    public LayerWrite guard = new LayerWrite();

    /// <summary>
    /// Copies the current references into the shared guard before each use, so reassigned fields
    /// reach it.
    /// </summary>
    LayerWrite Guard()
    {
        guard.layerManager = layerManager;
        guard.paintEngine = paintEngine;
        guard.paintMask = paintMask;
        guard.statusBar = statusBar;
        return guard;
    }

    /// <summary>
    /// Reused on every dab as the candidate list for mirror rasters.
    /// </summary>
    readonly List<PaintMirrorCandidate> mirrorScratch = new List<PaintMirrorCandidate>();

    public void SetActive(bool on)
    {
        blurActive = on;
        if (paintInputBlocker != null) paintInputBlocker.blurBrushActive = on;
        // Turning off commits an open stroke, unlocks the camera and frees snapshots.
        if (!on)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            ReleaseSnapshots();
        }
    }

    void Update()
    {
        if (!blurActive) return;

        // Dormant tools still commit an open stroke so it is not left half-written.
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
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        Vector2 raw = PointerInput.Position();
        // The constrained point drives painting, while the raw pointer is used for the magic-area
        // and UI tests.
        Vector2 p = shiftStroke != null ? shiftStroke.Constrain(raw) : raw;
        bool navActive = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering ||
                                                 orbitCamera.paintSuppressedByNav);
        bool navPressOverMagic = orbitCamera != null && orbitCamera.IsInMagicArea(raw);

        // A press starts a stroke only when the camera is not navigating, the press is outside the
        // orbit camera's magic area and no UI panel element is under the pointer.
        if (PointerInput.WasPressedThisFrame() && !navActive && !navPressOverMagic && !IsPointerOverUI(raw))
        {
            BeginStrokeGuards();
            Vector2 anchor;
            // With a connect anchor, dabs run from the anchor to the pointer and the stroke opens
            // regardless of hits; otherwise the stroke opens only if the single dab painted.
            if (shiftStroke != null && shiftStroke.TakeConnectAnchor(out anchor))
            {
                PaintSegment(anchor, p);
                strokePainting = true;
                lastPaintScreen = p;
                LockCamera(true);
                RenderPainted();
            }
            else if (ProjectPaintAt(p))
            {
                strokePainting = true;
                lastPaintScreen = p;
                LockCamera(true);
                RenderPainted();
            }
            // Called whether or not painting began, so shiftStroke always sees the press point.
            if (shiftStroke != null) shiftStroke.BeginStroke(p);
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            // Navigation starting mid-drag ends the stroke instead of painting through the camera
            // move.
            if (navActive)
            {
                CommitPaint();
                LockCamera(false);
            }
            else
            {
                PaintSegment(lastPaintScreen, p);
                lastPaintScreen = p;
                RenderPainted();
            }
        }
        // On release a last segment reaches the release point before the commit.
        if (PointerInput.WasReleasedThisFrame() && !PointerInput.IsPressed() && strokePainting)
        {
            PaintSegment(lastPaintScreen, p);
            lastPaintScreen = p;
            CommitPaint();
            LockCamera(false);
        }
    }

    /// <summary>
    /// Commits any open stroke first, then dabs at from and along to from; unlike pointer strokes
    /// it opens the stroke even if nothing was hit and does not lock the camera.
    /// </summary>
    public void BeginQuickStroke(Vector2 from, Vector2 to)
    {
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || paintEngine == null || layerManager == null) return;
        if (strokePainting) CommitPaint();
        BeginStrokeGuards();
        ProjectPaintAt(from);
        PaintSegment(from, to);
        lastPaintScreen = to;
        strokePainting = true;
        quickStroke = true;
        RenderPainted();
    }

    public void ContinueQuickStroke(Vector2 to)
    {
        if (!quickStroke || !strokePainting) return;
        PaintSegment(lastPaintScreen, to);
        lastPaintScreen = to;
        RenderPainted();
    }

    public void EndQuickStroke()
    {
        // Commits only a stroke this path opened; the flag is cleared either way.
        if (quickStroke && strokePainting) CommitPaint();
        quickStroke = false;
    }

    void OnDisable()
    {
        if (strokePainting) CommitPaint();
        LockCamera(false);
        ReleaseSnapshots();
    }

    /// <summary>
    /// Spacing is half the last dab radius, at least 6 px: radius 40 px gives 20 px, so a 100 px
    /// drag makes 5 dabs at t = 0.2 to 1.0; t = 0 is skipped because the previous dab covered it,
    /// and counts cap at 1024.
    /// </summary>
    void PaintSegment(Vector2 from, Vector2 to)
    {
        float spacingPx = Mathf.Max(6f, lastRadiusPx * 0.5f);
        float distance = Vector2.Distance(from, to);
        int steps = Mathf.Clamp(Mathf.CeilToInt(distance / Mathf.Max(0.5f, spacingPx)), 1, 1024);
        for (int i = 1; i <= steps; i++)
        {
            Vector2 point = Vector2.Lerp(from, to, i / (float)steps);
            ProjectPaintAt(point);
        }
    }

    bool ProjectPaintAt(Vector2 screenPos)
    {
        // Refused while tape is being authored; the refusal is counted on the guard.
        if (TapeAuthoring()) { NoteTapeRefusal(); return false; }

        Ray ray = viewCamera.ScreenPointToRay(screenPos);

        RaycastHit hit;
        bool hitAny = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!hitAny) return false;

        // A triangle index is needed to find the submesh, and a collider to find the object.
        if (hit.triangleIndex < 0 || hit.collider == null) return false;

        // The depth lock may reject this hit; the brush's world radius is passed, or 0.5 without
        // settings.
        if (!StrokeDepthLock.Gate(depthLock, hit.point, hit.normal,
                brushSettings != null ? brushSettings.radius : 0.5f)) return false;
        GameObject hitGo = hit.collider.gameObject;
        Mesh mesh = GetHitMesh(hit);
        if (mesh == null) return false;

        int submesh = SubMeshFromTriangle(mesh, hit.triangleIndex);
        XDPaint.PaintManager primary = ResolvePaintManager(hitGo, submesh);
        if (primary == null) return false;

        if (!EnsureProjectMaterial()) return false;

        // Stored so the next PaintSegment spaces dabs by the size seen on screen.
        float screenRadius = ScreenRadiusPx(hit.point);
        lastRadiusPx = screenRadius;
        Matrix4x4 viewProjection = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect viewport = viewCamera.pixelRect;
        // These parameters are shared by every DrawBlurPass of this dab, mirrors included;
        // per-texture values are set in DrawBlurPass.
        projectMaterial.SetMatrix("_CamVP", viewProjection);
        projectMaterial.SetVector("_ViewportRect", new Vector4(viewport.x, viewport.y, viewport.width, viewport.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", screenRadius);
        projectMaterial.SetFloat("_BrushHardness", HardnessFromFalloff());
        projectMaterial.SetFloat("_BlurRadius", BlurTexels());
        projectMaterial.SetFloat("_Opacity", PaintOpacity());
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);

        Matrix4x4 objToWorld = hit.collider.transform.localToWorldMatrix;

        lastDabChannels = "";

        bool painted = DabOnPart(primary, mesh, objToWorld);

        // Each mirror candidate gets a dab with the same screen-space parameters; painted becomes
        // true if any part was written.
        PaintGate.ForEachMirrorRaster(paintEngine, viewCamera, ray, hit,
            brushSettings != null ? brushSettings.radius : 0.5f,
            mirrorScratch, (c, cMesh, cObjToWorld) =>
            {
                if (DabOnPart(c.pm, cMesh, cObjToWorld)) painted = true;
            });

        return painted;
    }

    bool DabOnPart(XDPaint.PaintManager pm, Mesh mesh, Matrix4x4 objToWorld)
    {
        bool painted = false;
        if (allLayerChannels || ChannelOn(PaintChannel.Albedo))
        {
            if (DrawBlurPass(pm, mesh, objToWorld, false))
            {
                painted = true;
                lastDabChannels = "Color";
            }
        }
        if (blurChannels && paintEngine != null)
        {
            for (int i = 0; i < BlurChannelList.Length; i++)
            {
                PaintChannel ch = BlurChannelList[i];
                if (!(allLayerChannels || ChannelOn(ch))) continue;
                // With allLayerChannels set and no channelTargeting, map channels are skipped.
                if (allLayerChannels && channelTargeting == null) continue;
                XDPaint.PaintManager mapPm = paintEngine.ChannelManagerFor(pm, ch);
                if (mapPm == null || !mapPm.Initialized) continue;
                // Skips channels the targeting component does not map to an existing member for
                // this part.
                if (channelTargeting != null && !channelTargeting.TargetExistingMember(pm, ch)) continue;
                // Only the normal map pass may renormalize, and only when renormalizeNormals is
                // set.
                if (DrawBlurPass(mapPm, mesh, objToWorld, ch == PaintChannel.Normal))
                {
                    painted = true;
                    lastDabChannels += (lastDabChannels.Length > 0 ? " " : "") + ChannelWriteMask.ShortNameOf(ch);
                }
            }
        }
        return painted;
    }

    /// <summary>
    /// With no write mask only Albedo counts as written.
    /// </summary>
    public bool ChannelOn(PaintChannel ch) => writeMask == null ? ch == PaintChannel.Albedo : writeMask.IsWriting(ch);

    /// <summary>
    /// Draws the mesh with the projection material straight into the target's active layer, reading
    /// from the snapshot instead of the texture being written.
    /// </summary>
    bool DrawBlurPass(XDPaint.PaintManager target, Mesh mesh, Matrix4x4 objToWorld, bool isNormal)
    {
        if (target == null || layerManager == null) return false;

        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(target);
        if (rt == null) return false;

        RenderTexture source = SourceSnapshot(target, rt);
        if (source == null) return false;

        float w = Mathf.Max(1, rt.width), h = Mathf.Max(1, rt.height);
        projectMaterial.SetTexture("_MainTex", source);
        projectMaterial.SetVector("_TexelSize", new Vector4(1f / w, 1f / h, w, h));
        projectMaterial.SetFloat("_Renormalize", (isNormal && renormalizeNormals) ? 1f : 0f);
        projectMaterial.SetFloat("_SrgbTarget", rt.sRGB ? 1f : 0f);
        // The guard is told about the target before it is changed.
        Guard().Touch(target, rt);

        // Clamps the manager's submesh to the mesh's range: SubMesh 3 on a two-submesh mesh draws
        // submesh 1.
        int subMesh = Mathf.Clamp(target.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        // The previous active render texture is restored after the draw.
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = rt;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, objToWorld, subMesh);
        RenderTexture.active = previous;
        // Mips are rebuilt so sampled lower levels match the blurred pixels.
        if (rt.useMipMap) rt.GenerateMips();
        paintedPms.Add(target);
        return true;
    }

    /// <summary>
    /// Returns the cached copy if already refreshed this frame; otherwise reallocates it on a size
    /// change and copies the current layer into it.
    /// </summary>
    RenderTexture SourceSnapshot(XDPaint.PaintManager pm, RenderTexture rt)
    {
        RenderTexture snap;
        bool have = snapshots.TryGetValue(pm, out snap) && snap != null;
        int fr;
        if (have && snapshotFrame.TryGetValue(pm, out fr) && fr == Time.frameCount) return snap;
        if (!have || snap.width != rt.width || snap.height != rt.height)
        {
            if (have) RenderTexture.ReleaseTemporary(snap);
            snap = RenderTexture.GetTemporary(rt.descriptor);
            snap.wrapMode = TextureWrapMode.Clamp;
            snapshots[pm] = snap;
        }
        Graphics.Blit(rt, snap);
        if (snap.useMipMap) snap.GenerateMips();
        snapshotFrame[pm] = Time.frameCount;
        return snap;
    }

    void ReleaseSnapshots()
    {
        // Also clears the frame stamps, so the next dab takes a fresh copy.
        foreach (RenderTexture rt in snapshots.Values) if (rt) RenderTexture.ReleaseTemporary(rt);
        snapshots.Clear();
        snapshotFrame.Clear();
    }

    float BlurTexels()
    {
        float amount = (amountFromOpacity && brushSettings != null) ? brushSettings.opacity : blurAmount;
        return Mathf.Lerp(minBlurTexels, maxBlurTexels, Mathf.Clamp01(amount));
    }

    float HardnessFromFalloff()
    {
        // Falloff 0 gives hardness 0.98, 1 gives 0.05, and 0.5 gives 0.515.
        return Mathf.Lerp(0.98f, 0.05f, Mathf.Clamp01(blurFalloff));
    }

    float PaintOpacity()
    {
        // While opacity sets blur strength the dab itself is drawn fully opaque.
        if (amountFromOpacity) return 1f;
        return brushSettings != null ? Mathf.Clamp01(brushSettings.opacity) : 1f;
    }

    /// <summary>
    /// Projects a point radius units along the camera's right vector and measures the on-screen
    /// gap, never below 4 px; without settings the radius is 0.25.
    /// </summary>
    float ScreenRadiusPx(Vector3 hitPoint)
    {
        float radius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 a = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 b = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * radius);
        return Mathf.Max(4f, Vector2.Distance(a, b));
    }

    void RenderPainted()
    {
        foreach (XDPaint.PaintManager pm in paintedPms)
        {
            if (pm == null || !pm.Initialized) continue;
            // The guard restores the live state before each manager re-renders.
            Guard().RestoreLive(pm);
            pm.Render();
        }
    }

    public bool TapeAuthoring()
    {
        return Guard().TapeAuthoring();
    }

    void NoteTapeRefusal()
    {
        Guard().NoteRefusal("Blur");
    }

    /// <summary>
    /// Optionally dilates each painted layer across UV seams, commits it through the guard, then
    /// releases the guard and ends or cancels the shift stroke.
    /// </summary>
    void CommitPaint()
    {
        bool doSeamFix = AutoSeamFixEnabled();

        foreach (XDPaint.PaintManager pm in paintedPms)
        {
            if (layerManager == null || pm == null) continue;

            if (doSeamFix)
            {
                RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh dilateMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && dilateMesh != null)
                    PaintIn3D.CwDilate.Dilate(rt, dilateMesh, 0, UserPreferences.GetSeamFixSize(), pm.SubMesh);
            }

            Guard().Commit(pm);
        }

        guard.Release();

        if (shiftStroke != null)
        {
            // A stroke that painted nothing is cancelled instead of recorded as an end point.
            if (paintedPms.Count > 0) shiftStroke.NoteStrokeEnd(lastPaintScreen);
            else shiftStroke.CancelStroke();
        }
        paintedPms.Clear();
        strokePainting = false;
        ReleaseSnapshots();
    }

    void BeginStrokeGuards()
    {
        Guard().Begin();
    }

    bool AutoSeamFixEnabled()
    {
        // The decal brush's setting wins; the stored preference, defaulting to true, applies only
        // without it.
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    void LockCamera(bool on)
    {
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    /// <summary>
    /// Creates the material on first use; HideAndDontSave keeps it out of saved scenes, and
    /// OnDestroy destroys it.
    /// </summary>
    bool EnsureProjectMaterial()
    {
        if (projectMaterial != null) return true;
        Shader shader = Shader.Find("Hidden/SMP/BlurBrushProject");
        if (shader == null)
        {
            Debug.LogError("[BlurBrushController] Shader 'Hidden/SMP/BlurBrushProject' not found. " +
                           "Add Assets/Resources/Shaders/BlurBrushProject.shader to the build (Always Included Shaders).");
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
        // Screen y is flipped for the UI Toolkit panel before picking.
        Vector2 panelPos = UnityEngine.UIElements.RuntimePanelUtils.ScreenToPanel(
            panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    XDPaint.PaintManager ResolvePaintManager(GameObject hitGo, int submesh) =>
        PaintGate.Resolve(paintEngine, hitGo, submesh);

    static Mesh GetHitMesh(RaycastHit hit) => PaintGate.HitMesh(hit);

    static int SubMeshFromTriangle(Mesh mesh, int triangleIndex) => PaintGate.SubmeshOf(mesh, triangleIndex);

    public string GateToolName => "Blur";
    public string GateNotReady() => null;
    public bool GateToolActive => blurActive;
    public Camera GateCamera => viewCamera != null ? viewCamera : Camera.main;
    /// <summary>
    /// Refusals counted by the guard while tape authoring blocked dabs.
    /// </summary>
    public int GateTapeRefusals => guard.refusals;
    public bool GateAuthorsTape => false;
    public string GateExtraName => null;
    public RenderTexture GateExtraTarget(XDPaint.PaintManager albedoPm) => null;
    public string GateMapName => "Color";
    public bool GateMirrors => true;
    public XDPaint.PaintManager GateTargetFor(XDPaint.PaintManager albedoPm) => albedoPm;
    /// <summary>
    /// Forces full strength for a gate test, saving blurAmount and opacity for GateTestEnd to
    /// restore.
    /// </summary>
    public void GateTestBegin() { gateSavedAmount = blurAmount; blurAmount = 1f; if (brushSettings != null) { gateSavedOpacity = brushSettings.opacity; brushSettings.opacity = 1f; } }
    public void GateTestEnd() { blurAmount = gateSavedAmount; if (brushSettings != null) brushSettings.opacity = gateSavedOpacity; }
    /// <summary>
    /// A gate stroke starts as a zero-length quick stroke at one point.
    /// </summary>
    public void GateStrokeBegin(Vector2 at) => BeginQuickStroke(at, at);
    public void GateStrokeTo(Vector2 to) => ContinueQuickStroke(to);
    public void GateStrokeEnd() => EndQuickStroke();

    float gateSavedAmount;
    float gateSavedOpacity = 1f;

    /// <summary>
    /// Frees the snapshots, releases the guard and destroys the lazily made material.
    /// </summary>
    void OnDestroy()
    {
        ReleaseSnapshots();
        guard.Release();
        if (projectMaterial != null) Destroy(projectMaterial);
    }
}
