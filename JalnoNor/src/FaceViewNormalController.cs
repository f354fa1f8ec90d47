using System.Collections.Generic;
using PaintIn3D;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using JalnoNor.PBR;

/// <summary>
/// Flatten (face view): each dab casts a ray through the brush center and paints view-facing
/// normals into the NORMAL channel's paint manager of the hit part, through a projection shader
/// (<c>Hidden/SMP/FaceViewNormalProject</c>). Strokes are sampled along the drag, committed as one
/// layer write, and mirrored parts are painted in the same press.
/// </summary>
public class FaceViewNormalController : MonoBehaviour, IPaintGateTool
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
    public StatusBarController statusBar;

    public FaceViewProbe probe;

    /// <summary>
    /// The bridge for the Normal pass. When present it points the edit at the NORMAL channel's
    /// own paint manager before every dab. Optional.
    /// </summary>
    public ChannelGroupTargeting channelTargeting;

    /// <summary>
    /// Direction mode, passed to the projection shader as <c>_TrueView</c>.
    /// </summary>
    public bool trueViewDirection = false;

    /// <summary>Whether the last dab bound a seen snapshot.</summary>
    public bool lastSeenBound;

    /// <summary>The tool is active.</summary>
    public bool faceViewActive;
    private Material projectMaterial;
    private bool strokePainting;
    private Vector2 lastPaintScreen;
    private bool cameraLocked;
    private bool handledDisplayOff;

    // Layer-write transaction for the current stroke.
    public LayerWrite guard = new LayerWrite();

    public float strength = 1f;
    public float feather = 0.45f;
    public bool useOwnLayer = true;
    public bool keepOnTop = true;
    public string ownLayerName = "Flatten";
    public string legacyLayerName = "Face View";
    public int lastTargetLayer = -1;
    public float lastNormalScale = 1f;
    public bool autoEnablePbrDisplay = true;

    private float lastRadiusPx = 64f;
    private readonly Dictionary<PaintManager, RenderTexture> frameSnaps = new Dictionary<PaintManager, RenderTexture>();
    private readonly Dictionary<PaintManager, int> frameSnapFrame = new Dictionary<PaintManager, int>();
    private readonly Dictionary<PaintManager, RenderTexture> seenSnaps = new Dictionary<PaintManager, RenderTexture>();
    private int strokeLayerIdx = StrokeUnresolved;
    private const int StrokeUnresolved = -2;
    private readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>();
    private bool gateUsesActiveLayer;
    private float gateSavedOpacity = 1f;
    private readonly List<PaintMirrorCandidate> mirrorScratch = new List<PaintMirrorCandidate>();

    public const string KeyStrength = "smp.faceview.strength";
    public const string KeyFeather = "smp.faceview.feather";
    public const string KeyTrueView = "smp.faceview.trueview";
    private float gateSavedStrength;

    public FaceViewProbe Probe()
    {
        // The probe is found or added on demand, so Probe() never returns null while this object
        // exists.
        if (probe == null) probe = GetComponent<FaceViewProbe>();
        if (probe == null) probe = gameObject.AddComponent<FaceViewProbe>();
        return probe;
    }

    public void SetActive(bool on)
    {
        if (faceViewActive == on) return;
        faceViewActive = on;
        if (paintInputBlocker != null) paintInputBlocker.faceViewToolActive = on;
        if (!on)
        {
            // A stroke mid-flight is committed before the tool goes away.
            if (strokePainting) CommitPaint();
            LockCamera(false);
            handledDisplayOff = false;
        }
    }

    public void Initialize(UIDocument doc, PaintEngine engine, AppManager app)
    {
        if (doc != null) uiDocument = doc;
        if (engine != null) paintEngine = engine;
        if (app != null) appManager = app;
        LoadPreferences();
    }

    public void LoadPreferences()
    {
        // Stored values are clamped on load, so a bad preference cannot push strength or feather
        // outside 0..1.
        strength = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyStrength, strength));
        feather = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyFeather, feather));
        trueViewDirection = PlayerPrefs.GetInt(KeyTrueView, trueViewDirection ? 1 : 0) == 1;
    }

    public void SetStrength(float v)
    {
        strength = Mathf.Clamp01(v);
        PlayerPrefs.SetFloat(KeyStrength, strength);
    }

    public void SetFeather(float v)
    {
        feather = Mathf.Clamp01(v);
        PlayerPrefs.SetFloat(KeyFeather, feather);
    }

    public void SetTrueViewDirection(bool on)
    {
        trueViewDirection = on;
        PlayerPrefs.SetInt(KeyTrueView, on ? 1 : 0);
    }

    void Update()
    {
        if (!faceViewActive) return;

        // While the tools are dormant a stroke in flight is committed and the camera released.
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

        Vector2 input = PointerInput.Position();
        bool cameraBusy = orbitCamera != null &&
                          (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool magicArea = orbitCamera != null && orbitCamera.IsInMagicArea(input);

        // The report: any press that CANNOT paint says why.
        if (PointerInput.WasPressedThisFrame() && (cameraBusy || magicArea || IsPointerOverUI(input)))
        {
            Probe().BeginStroke("BLOCKED: " + (cameraBusy ? "camera busy (rotating / recentering / nav)"
                                             : magicArea ? "press in the camera's magic area"
                                             : "pointer over UI"));
            Probe().Report(this);
        }

        if (PointerInput.WasPressedThisFrame() && !cameraBusy && !magicArea && !IsPointerOverUI(input))
        {
            Probe().BeginStroke("seen");
            // A stroke is a transaction: open it first, then write, and commit on release.
            Guard().Begin();
            // Resetting to the unresolved marker forces the next dab to resolve the target layer
            // again; -1 means a plain stroke, so a separate -2 marker is needed.
            strokeLayerIdx = StrokeUnresolved;
            // The stroke is marked painting only when the first dab lands, but the guard is
            // already open; a missed first dab is closed through the probe report on release.
            if (ProjectFaceViewAt(input))
            {
                strokePainting = true;
                lastPaintScreen = input;
                LockCamera(true);
                RenderPainted();
                NoteDabLanded();
            }
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            // If the camera starts moving mid-drag, the stroke commits now rather than painting
            // under a moving view.
            if (cameraBusy)
            {
                CommitPaint();
                LockCamera(false);
                return;
            }
            // Moves under 0.75 px are skipped so a still pointer does not stack dabs into the same
            // pixels.
            if (Vector2.Distance(lastPaintScreen, input) >= 0.75f)
            {
                PaintSegment(lastPaintScreen, input);
                lastPaintScreen = input;
                RenderPainted();
            }
        }
        if (PointerInput.WasReleasedThisFrame() && !PointerInput.IsPressed() && strokePainting)
        {
            PaintSegment(lastPaintScreen, input);
            CommitPaint();
            LockCamera(false);
        }
        else if (PointerInput.WasReleasedThisFrame() && probe != null && probe.strokeArmed)
        {
            probe.Report(this);
        }
    }

    void OnDisable()
    {
        if (strokePainting) CommitPaint();
        LockCamera(false);
        ReleaseSnapshots();
    }

    // The guard bakes its targets off the app's own managers and its status sentence off the app's bar.
    LayerWrite Guard()
    {
        guard.layerManager = layerManager;
        guard.paintMask = paintMask;
        guard.statusBar = statusBar;
        return guard;
    }

    // ---------- IPaintGateTool

    public string GateToolName => "Flatten";
    public bool GateToolActive => faceViewActive;
    public Camera GateCamera => viewCamera != null ? viewCamera : Camera.main;
    /// <summary>Masking-tape refusals counted by the layer-write guard.</summary>
    public int GateTapeRefusals => guard.refusals;
    /// <summary>Flatten does not author the masking tape.</summary>
    public bool GateAuthorsTape => false;
    /// <summary>No extra map: Flatten writes the NORMAL channel's own PaintManager.</summary>
    public string GateExtraName => null;
    public RenderTexture GateExtraTarget(PaintManager albedoPm) => null;

    /// <summary>Flatten paints the NORMAL channel.</summary>
    public string GateMapName => "Normal";
    /// <summary>Returns the NORMAL channel's manager for <paramref name="albedoPm"/>, pointing the
    /// bridge at that channel when it is wired.</summary>
    public bool GateMirrors => true;
    public PaintManager GateTargetFor(PaintManager albedoPm)
    {
        if (paintEngine == null || albedoPm == null) return null;
        PaintManager nPm = paintEngine.EnsureChannelManager(albedoPm, PaintChannel.Normal);
        if (nPm != null && channelTargeting != null)
            channelTargeting.TargetChannel(albedoPm, PaintChannel.Normal);
        return nPm;
    }

    /// <summary>Geometry prerequisites for THIS path: a mesh with no tangents cannot take a
    /// meaningful tangent-space normal, so the gate names the action that rebuilds them.</summary>
    public string GateNotReady()
    {
        // Only the first active manager's mesh is checked; no managers means there is nothing to
        // report.
        if (paintEngine == null || paintEngine.activePaintManagers.Count == 0) return null;
        Mesh m = PaintEngine.GetPaintManagerMesh(paintEngine.activePaintManagers[0]);
        if (m != null && (m.tangents == null || m.tangents.Length == 0))
            return "the mesh has no tangents - Meshes > NORMAL SMOOTHING > Re-smooth Normals first";
        return null;
    }

    public void GateTestBegin()
    {
        gateUsesActiveLayer = true;
        // Strength and opacity are forced to 1 for a gate test and restored in GateTestEnd;
        // calling End without Begin would restore stale values.
        gateSavedStrength = strength;
        strength = 1f;
        if (brushSettings != null) { gateSavedOpacity = brushSettings.opacity; brushSettings.opacity = 1f; }
    }

    public void GateTestEnd()
    {
        gateUsesActiveLayer = false;
        strength = gateSavedStrength;
        if (brushSettings != null) brushSettings.opacity = gateSavedOpacity;
    }

    public void GateStrokeBegin(Vector2 at)
    {
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || paintEngine == null || layerManager == null) return;
        // An open stroke is committed before a new transaction begins, so two Begin calls never
        // nest.
        if (strokePainting) CommitPaint();        // never strand an open layer write
        Guard().Begin();
        strokeLayerIdx = StrokeUnresolved;
        lastPaintScreen = at;
        if (ProjectFaceViewAt(at)) strokePainting = true;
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
        // The material was made at runtime with HideAndDontSave, so it has to be destroyed here
        // explicitly.
        if (projectMaterial != null) Destroy(projectMaterial);
    }

    void PaintSegment(Vector2 from, Vector2 to)
    {
        // Spacing is half the radius of the most recent dab, with a 4 px floor so that a tiny
        // brush cannot produce a huge dab count.
        float r = Mathf.Max(4f, lastRadiusPx * 0.5f);
        // Step count is the drag length over half the last dab radius (never under 0.5 px),
        // clamped to 1..1024. Example: a 100 px drag with a 64 px radius gives r = 32 and n =
        // ceil(100/32) = 4 dabs, at t = 0.25, 0.5, 0.75 and 1.
        int n = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(from, to) / Mathf.Max(0.5f, r)), 1, 1024);
        // The loop starts at 1, so the segment's start point is not painted again; the previous
        // dab already covered it.
        for (int i = 1; i <= n; i++)
            ProjectFaceViewAt(Vector2.Lerp(from, to, (float)i / n));
    }

    /// <summary>One dab: ray through the brush center, then the hit part and its mirror candidates
    /// are drawn into their normal managers. A screen point with no hit writes nothing and
    /// returns false.</summary>
    bool ProjectFaceViewAt(Vector2 screenPos)
    {
        // While the masking tape is being authored, Flatten refuses to write.
        if (Guard().TapeAuthoring()) { guard.NoteRefusal("Flatten"); Probe().NoteFail("masking tape window is open"); return false; }

        Ray viewRay = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        bool got = paintEngine != null
            ? paintEngine.PaintRaycast(viewRay, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(viewRay, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!got) { Probe().NoteFail("raycast missed the model"); return false; }
        if (hit.triangleIndex < 0 || hit.collider == null) { Probe().NoteFail("hit has no triangle / collider"); return false; }

        GameObject hitGo = hit.collider.gameObject;
        Mesh hitMesh = GetHitMesh(hit);
        if (hitMesh == null) { Probe().NoteFail("no mesh on the hit collider"); return false; }

        // RECOMPUTE-ON-MISS: a mesh without tangents gets them rebuilt once instead of refusing forever.
        if (hitMesh.tangents == null || hitMesh.tangents.Length == 0)
        {
            // Tangents can only be rebuilt on a readable mesh whose UV count matches its vertex
            // count; otherwise the check below refuses the dab.
            if (hitMesh.isReadable && hitMesh.uv != null && hitMesh.uv.Length == hitMesh.vertexCount)
            {
                hitMesh.RecalculateTangents();
                if (statusBar != null) statusBar.SetStatus("Flatten built tangents for '" + hitMesh.name + "' (it had none).");
            }
        }
        if (hitMesh.tangents == null || hitMesh.tangents.Length == 0)
        {
            if (statusBar != null) statusBar.SetStatus("Flatten needs tangents on this mesh - run Meshes > NORMAL SMOOTHING > Re-smooth Normals first.");
            Probe().NoteFail("hit mesh '" + hitMesh.name + "' has no tangents");
            return false;                                  // unreadable asset: nothing to write good normals into
        }

        int hitSubmesh = SubMeshFromTriangle(hitMesh, hit.triangleIndex);
        PaintManager pm = ResolvePaintManager(hitGo, hitSubmesh);
        if (pm == null) { Probe().NoteFail("no PaintManager for '" + hitGo.name + "' submesh " + hitSubmesh); return false; }
        if (!EnsureProjectMaterial()) { Probe().NoteFail("shader Hidden/SMP/FaceViewNormalProject missing"); return false; }

        PaintManager normalPm = paintEngine.EnsureChannelManager(pm, PaintChannel.Normal);
        if (normalPm == null) { Probe().NoteFail("EnsureChannelManager(Normal) returned null"); return false; }

        // The layer is resolved only on the first dab that reaches this point in a stroke; later
        // dabs and mirror candidates reuse it, so layer creation or moves happen at most once per
        // press.
        if (strokeLayerIdx == StrokeUnresolved) strokeLayerIdx = ResolveStrokeLayer();

        TargetNormal(pm);

        float radiusPx = ScreenRadiusPx(hit.point);
        lastRadiusPx = radiusPx;

        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect vr = viewCamera.pixelRect;
        projectMaterial.SetMatrix("_CamVP", camVP);
        projectMaterial.SetVector("_ViewportRect", new Vector4(vr.x, vr.y, vr.width, vr.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0, 0));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_Feather", Mathf.Clamp01(feather));
        projectMaterial.SetFloat("_Strength", Mathf.Clamp01(strength));
        projectMaterial.SetFloat("_TrueView", trueViewDirection ? 1f : 0f);
        projectMaterial.SetFloat("_Opacity", BrushOpacity());
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);
        projectMaterial.SetVector("_CamPos", viewCamera.transform.position);
        Material display = paintEngine.GetDisplayMaterial(pm);
        lastNormalScale = display != null && display.HasProperty("_NormalScale") ? display.GetFloat("_NormalScale") : 1f;
        // A missing or near-zero normal scale falls back to 1 so the shader never divides by or
        // scales with zero.
        if (lastNormalScale <= 1e-3f) lastNormalScale = 1f;
        projectMaterial.SetFloat("_NormalScale", lastNormalScale);

        Matrix4x4 objToWorld = hit.collider.transform.localToWorldMatrix;

        bool painted = DrawOnPart(normalPm, hitMesh, objToWorld);

        Probe().NoteDab(hit, hitMesh, objToWorld, pm, normalPm, layerManager.GetActiveLayerRenderTexture(normalPm),
                        viewCamera, strokeLayerIdx, painted);
        // Mirror candidates paint in the same press.
        PaintGate.ForEachMirrorRaster(paintEngine, viewCamera, viewRay, hit,
            brushSettings != null ? brushSettings.radius : 0.5f, mirrorScratch,
            (c, cMesh, cObjToWorld) =>
            {
                // Flatten's normal pass needs tangents per candidate - gate HERE, before DrawOnPart.
                if (cMesh.tangents == null || cMesh.tangents.Length == 0) return;
                PaintManager cNpm = paintEngine.EnsureChannelManager(c.pm, PaintChannel.Normal);
                if (cNpm == null) return;
                // The bridge is pointed at each candidate's own manager before its draw, because
                // TargetNormal above aimed it at the hit part.
                TargetNormal(c.pm);
                if (DrawOnPart(cNpm, cMesh, cObjToWorld)) painted = true;
            });
        return painted;
    }

    /// <summary>The per-part body of <see cref="ProjectFaceViewAt"/>: everything the dab draws
    /// comes off <paramref name="mesh"/>.</summary>
    bool DrawOnPart(PaintManager normalPm, Mesh mesh, Matrix4x4 objToWorld)
    {
        if (normalPm == null || mesh == null) return false;
        RenderTexture modifiedRt = layerManager.GetActiveLayerRenderTexture(normalPm);
        if (modifiedRt == null) return false;

        // The view gate binds the seen snapshot when there is one, otherwise the default normal texture.
        RenderTexture seenRt = SeenSnapshot(normalPm);
        lastSeenBound = seenRt != null;
        projectMaterial.SetTexture("_SeenTex", seenRt != null ? (Texture)seenRt : Texture2D.normalTexture);
        projectMaterial.SetFloat("_HasSeen", seenRt != null ? 1f : 0f);

        RenderTexture srcRt = FrameSnapshot(normalPm, modifiedRt);
        if (srcRt == null) return false;
        projectMaterial.SetTexture("_MainTex", srcRt);

        // The submesh index is clamped into the mesh's range; with zero or one submesh it becomes
        // 0.
        int subMesh = Mathf.Clamp(normalPm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        // A mirrored transform carries -1.
        projectMaterial.SetFloat("_ObjSign", objToWorld.determinant < 0f ? -1f : 1f);

        // This is a PAINT WRITE on the normal manager, so it goes through the layer-write guard.
        Guard().Touch(normalPm, modifiedRt);

        // The active render target is saved and restored so the draw does not leave another
        // renderer pointing at the layer texture.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = modifiedRt;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, objToWorld, subMesh);
        RenderTexture.active = prev;
        // Mip levels are rebuilt only when the texture has them, so minified views show the new
        // normals.
        if (modifiedRt.useMipMap) modifiedRt.GenerateMips();
        paintedPms.Add(normalPm);
        return true;
    }

    /// <summary>The brush panel's own opacity, clamped; 1 without brush settings.</summary>
    float BrushOpacity()
    {
        return brushSettings != null ? Mathf.Clamp01(brushSettings.opacity) : 1f;
    }

    float ScreenRadiusPx(Vector3 hitPoint)
    {
        float radiusWorld = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 c = viewCamera.WorldToScreenPoint(hitPoint);
        // The world radius is measured along camera right at the hit depth, so the pixel radius
        // shrinks with distance, never below 4 px.
        Vector3 edge = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * radiusWorld);
        return Mathf.Max(4f, Vector2.Distance(c, edge));
    }

    /// <summary>The first dab that lands with PBR Display off: either turns it on (when
    /// <see cref="autoEnablePbrDisplay"/>) or tells the user how to. Handled once until the tool
    /// is switched off.</summary>
    public void NoteDabLanded()
    {
        if (handledDisplayOff) return;
        if (paintEngine == null || paintEngine.useSmpPbrDisplay) return;
        // The flag is set before either branch, so the notice or auto-enable happens once until
        // SetActive(false) clears it.
        handledDisplayOff = true;

        if (!autoEnablePbrDisplay)
        {
            if (statusBar != null) statusBar.SetStatus("Flatten is painting the normal channel, but PBR Display is OFF so you cannot see it. Turn on Lighting > BASE MATERIAL > PBR Display.");
            return;
        }

        // A count of zero restamped materials is read as failure to switch the display on.
        int restamped = paintEngine.SetSmpPbrDisplay(true);
        if (statusBar == null) return;
        statusBar.SetStatus(restamped > 0
            ? "Turned PBR Display on so you can see the flattening."
            : "Flatten paints the normal channel, but PBR Display could not be turned on - check Lighting > BASE MATERIAL.");
    }

    /// <summary>The read-side source snapshot: a copy of the manager's current render texture,
    /// refreshed at most once per frame, so a dab never samples the texture it is writing.</summary>
    RenderTexture FrameSnapshot(PaintManager pm, RenderTexture rt)
    {
        RenderTexture snap;
        bool had = frameSnaps.TryGetValue(pm, out snap) && snap != null;
        int stamped;
        // Several dabs in the same frame share one copy, so later dabs in that frame read the
        // texture as it was before the frame's writes rather than their own output.
        if (had && frameSnapFrame.TryGetValue(pm, out stamped) && stamped == Time.frameCount)
            return snap;                              // one latch per frame, however many dabs

        // The pooled copy is reused while the size matches; a resize returns the old one to the
        // temporary pool before taking a new one with the target's descriptor.
        if (!had || snap.width != rt.width || snap.height != rt.height)
        {
            if (had) RenderTexture.ReleaseTemporary(snap);
            snap = RenderTexture.GetTemporary(rt.descriptor);
            frameSnaps[pm] = snap;
        }
        Graphics.Blit(rt, snap);
        if (snap.useMipMap) snap.GenerateMips();
        frameSnapFrame[pm] = Time.frameCount;
        return snap;
    }

    void ReleaseSnapshots()
    {
        foreach (RenderTexture rt in frameSnaps.Values)
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
        frameSnaps.Clear();
        frameSnapFrame.Clear();
        foreach (RenderTexture rt in seenSnaps.Values)
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
        seenSnaps.Clear();
    }

    /// <summary>The view-side gate source: the manager's result texture, snapshotted once per
    /// manager per stroke via PaintManager.Render() and cached until the snapshots are released.</summary>
    RenderTexture SeenSnapshot(PaintManager normalPm)
    {
        if (normalPm == null || !normalPm.Initialized) return null;
        RenderTexture seen;
        if (seenSnaps.TryGetValue(normalPm, out seen) && seen != null) return seen;

        // Render runs first so the result texture reflects the current layers before it is copied;
        // the copy is made once per manager and kept until ReleaseSnapshots ends the stroke.
        normalPm.Render();
        RenderTexture src = normalPm.GetResultRenderTexture();
        if (src == null) return null;
        RenderTextureDescriptor d = src.descriptor;
        // The copy is a flat, single-sample colour texture with clamped bilinear sampling, so the
        // shader reads it without mips, MSAA resolve or edge wrap.
        d.useMipMap = false;
        d.autoGenerateMips = false;
        d.msaaSamples = 1;
        d.depthBufferBits = 0;
        seen = RenderTexture.GetTemporary(d);
        seen.filterMode = FilterMode.Bilinear;
        seen.wrapMode = TextureWrapMode.Clamp;
        Graphics.Blit(src, seen);
        seenSnaps[normalPm] = seen;
        return seen;
    }

    void TargetNormal(PaintManager albedoPm)
    {
        if (channelTargeting == null || albedoPm == null) return;
        // Layer-bound strokes target that layer's normal channel; otherwise the plain channel target.
        if (strokeLayerIdx >= 0)
            channelTargeting.TargetChannelForLayer(albedoPm, PaintChannel.Normal, strokeLayerIdx);
        else
            channelTargeting.TargetChannel(albedoPm, PaintChannel.Normal);
    }

    /// <summary>The tool's OWN layer, searched from the top. A layer with the legacy name is
    /// renamed to the current one.</summary>
    public int FindOwnLayer()
    {
        if (layerManager == null) return -1;
        for (int i = layerManager.GetLayerCount() - 1; i >= 0; i--)
            if (layerManager.GetLayerName(i) == ownLayerName) return i;
        // The own name is searched first, so a stack holding both names keeps the own layer, and
        // the legacy one is left as it is.
        if (!string.IsNullOrEmpty(legacyLayerName))
            for (int i = layerManager.GetLayerCount() - 1; i >= 0; i--)
                if (layerManager.GetLayerName(i) == legacyLayerName) { layerManager.RenameLayer(i, ownLayerName); return i; }
        return -1;
    }

    /// <summary>Resolve the stroke layer ONCE: returns the layer the dab binds as its write target,
    /// or -1 for plain strokes. Creates the own layer on top when missing, moves it back to the top
    /// when keepOnTop and it drifted, and shows it when hidden.</summary>
    public int ResolveStrokeLayer()
    {
        lastTargetLayer = -1;
        // Gate tests and setups without a channel bridge always paint the active layer; -1 here
        // sends TargetNormal to the plain channel target.
        if (!useOwnLayer || gateUsesActiveLayer || layerManager == null || channelTargeting == null) return -1;
        int n = layerManager.GetLayerCount();
        if (n <= 0) return -1;
        LayerChannelLink link = channelTargeting.channelLink;

        int idx = FindOwnLayer();
        string created = null;
        if (idx < 0)
        {
            // The handle is taken before the insert because indices shift once a layer is added;
            // IndexOfLayer then finds where the old active layer ended up.
            object prevHandle = layerManager.GetLayerHandle(layerManager.GetActiveLayerIndex());
            // Making the top layer active first makes AddLayer insert the new layer at the very
            // top of the stack.
            layerManager.SetActiveLayer(n - 1);       // the new layer is inserted above the active one
            layerManager.AddLayer();
            idx = layerManager.GetActiveLayerIndex();
            if (idx < 0) return -1;
            layerManager.RenameLayer(idx, ownLayerName);
            // Restore the previously active layer when it still exists.
            int prevIdx = prevHandle != null ? layerManager.IndexOfLayer(prevHandle) : -1;
            if (prevIdx >= 0) layerManager.SetActiveLayer(prevIdx);
            created = "Flatten paints on its own \"" + ownLayerName + "\" layer at the top of the stack, so it covers every bump under it.";
        }
        else if (keepOnTop && idx != n - 1)
        {
            // Lane-level move when linked, raw fallback otherwise.
            if (link != null) link.MoveAlbedoLayer(idx, n - 1);
            else layerManager.MoveLayer(idx, n - 1);
            // After a move the index is looked up again by name instead of assuming n - 1, since a
            // linked move may reorder lanes differently.
            idx = FindOwnLayer();
            if (idx < 0) return -1;
            created = "Moved the \"" + ownLayerName + "\" layer back to the top so it covers the layers above it.";
        }
        // Visibility is checked for a found, moved or newly created layer alike; when several
        // notices apply, only the last message set here is shown.
        if (!layerManager.IsLayerVisible(idx))
        {
            if (link != null) link.SetVisible(idx, true);
            else layerManager.ToggleVisibilityNoEvent(idx);
            created = "Showed the hidden \"" + ownLayerName + "\" layer.";
        }
        if (created != null && statusBar != null) statusBar.SetStatus(created);
        lastTargetLayer = idx;
        return idx;
    }

    void RenderPainted()
    {
        foreach (PaintManager pm in paintedPms)
        {
            if (pm == null || !pm.Initialized) continue;
            // Restore the live texture through the guard BEFORE render.
            Guard().RestoreLive(pm);
            pm.Render();
        }
    }

    void CommitPaint()
    {
        // Seam-fix: dilate on commit when the preference is on.
        bool dilate = AutoSeamFixEnabled();
        // Dilation runs on each painted manager before its commit, so seam padding becomes part of
        // the same undoable write.
        foreach (PaintManager pm in paintedPms)
        {
            if (layerManager == null || pm == null) continue;
            if (dilate)
            {
                RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh mesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && mesh != null)
                    PaintIn3D.CwDilate.Dilate(rt, mesh, 0, UserPreferences.GetSeamFixSize(), pm.SubMesh);
            }
            Guard().Commit(pm);
        }
        // Release, clearing and snapshot disposal happen after every commit; the next stroke then
        // begins with empty caches.
        guard.Release();
        paintedPms.Clear();
        strokePainting = false;
        ReleaseSnapshots();       // snapshot scope ends with the stroke
        // The probe reports only when a stroke was armed.
        if (probe != null && probe.strokeArmed) probe.Report(this);
    }

    bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    /// <summary>Hold the orbit still while the drag is ours. Only writes on change.</summary>
    void LockCamera(bool on)
    {
        // The orbit camera's flag is written only on a change, so repeated unlock calls from
        // Update cost nothing.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    bool EnsureProjectMaterial()
    {
        if (projectMaterial != null) return true;
        Shader s = Shader.Find("Hidden/SMP/FaceViewNormalProject");
        if (s == null)
        {
            Debug.LogError("[FaceViewNormalController] Shader 'Hidden/SMP/FaceViewNormalProject' not found. " +
                           "It must live in Assets/Resources/Shaders so it ships in builds.");
            return false;
        }
        projectMaterial = new Material(s);
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 pickPos = RuntimePanelUtils.ScreenToPanel(
            panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(pickPos) != null;
    }

    /// <summary>Which PaintManager the hit object's SUBMESH paints - the shared driver gate.</summary>
    PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        return PaintGate.Resolve(paintEngine, hitGo, submesh);
    }

    /// <summary>Callers hand in a NON-NULL hit; triangle->submesh is the shared driver's mapping.</summary>
    static Mesh GetHitMesh(RaycastHit hit) { return PaintGate.HitMesh(hit); }
    static int SubMeshFromTriangle(Mesh mesh, int triangleIndex) { return PaintGate.SubmeshOf(mesh, triangleIndex); }
}
