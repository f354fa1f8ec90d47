/*
 * Runs a brush-driven fill that replaces painted texels inside a brushed area with texels taken
 * from around it. While the pointer is down, Update calls Dab, which renders brush dabs into a
 * mask render texture. Each PaintManager the stroke touches gets its own SmartDeleteJob in
 * strokeJobs. On release, EndStroke adds a coverage pass to each mask and snapshots the source
 * textures. It then starts an asynchronous readback of each mask, and the jobs move into pending.
 * OnMaskRead and OnImageRead crop the area, read the source pixels back and hand them to a
 * SmartDeleteSolver on a worker thread. ProcessPending polls each frame and, once every pending
 * job has finished, ApplyBatch writes all results inside one LayerWrite Begin/End bracket.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using JalnoNor.PBR;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// busy stays true from EndStroke until ApplyBatch, and new strokes are refused in the meantime, so
/// at most one batch is in flight.
/// </summary>
public class SmartDeleteController : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;

    public DecalSettings brushSettings;
    public DecalBrushController seamFixBrush;
    public StrokeDepthLock depthLock;
    public ChannelGroupTargeting channelTargeting;
    public PaintMask paintMask;
    public StatusBarController statusBar;

    public SmartDeleteOptionBar optionBar;
    /// <summary>
    /// Dab turns this into brush hardness as clamp(1 - feather, 0.05, 0.995), so the default 0.20
    /// gives a hardness of 0.8.
    /// </summary>
    [Range(0f, 1f)] public float feather = 0.20f;
    /// <summary>
    /// Passed to the solver as its patch radius, clamped again to 2..6 in OnImageRead.
    /// </summary>
    [Range(2, 6)] public int patchRadius = 3;
    /// <summary>
    /// Sets the crop margin as reach times the larger side of the brushed area; e.g. a 100x40 area
    /// with the default 1.5 gives a margin of 150 texels.
    /// </summary>
    [Range(0.5f, 4f)] public float reach = 1.5f;
    /// <summary>
    /// When true, sources come from the PaintManager's composited result texture, and channels are
    /// chosen with TargetChannel. Otherwise the active layer is used and channels are chosen with
    /// TargetExistingMember.
    /// </summary>
    public bool sampleVisible = true;
    /// <summary>
    /// When false, only the albedo layer is filled and the channel maps in ChannelList are left
    /// alone.
    /// </summary>
    public bool fillChannels = true;
    /// <summary>
    /// PlayerPrefs keys read by LoadPreferences and written by SaveOptions; booleans are stored as
    /// the ints 0 and 1.
    /// </summary>
    public const string KeyFeather = "smp.smartdelete.feather";
    public const string KeyPatch = "smp.smartdelete.patch";
    public const string KeyReach = "smp.smartdelete.reach";
    public const string KeySample = "smp.smartdelete.visible";
    public const string KeyChannels = "smp.smartdelete.channels";

    /// <summary>
    /// Extra maps BuildTargets considers, in this order, after the albedo target, which always
    /// comes first.
    /// </summary>
    public static readonly PaintChannel[] ChannelList =
    {
        PaintChannel.Normal, PaintChannel.Metallic, PaintChannel.Rough,
        PaintChannel.AO, PaintChannel.Height, PaintChannel.Emissive
    };

    /// <summary>
    /// Bounds for the crop margin computed in OnMaskRead, in texels of the layer texture.
    /// </summary>
    public int minMarginTexels = 24;
    public int maxMarginTexels = 768;
    /// <summary>
    /// Pixel cap on the crop (2,400,000 by default); OnMaskRead shrinks the margin to stay under
    /// it.
    /// </summary>
    public int maxCropPixels = 1200 * 2000;
    public Color previewColor = new Color(1f, 0.20f, 0.60f, 1f);
    [Range(0.1f, 1f)] public float previewStrength = 0.45f;
    /// <summary>
    /// Pending jobs pulse between previewColor and this colour while they are being filled.
    /// </summary>
    public Color workingColor = new Color(0.20f, 0.80f, 1f, 1f);

    public bool smartDeleteActive;

    /// <summary>
    /// While true, LateUpdate draws no mask overlays.
    /// </summary>
    public bool captureHidden;

    public bool busy;
    /// <summary>
    /// Average completion of the pending jobs, from 0 to 1; ApplyBatch sets it to 1.
    /// </summary>
    public float progress;
    /// <summary>
    /// Counts batches in which at least one job was written, not individual maps.
    /// </summary>
    public int fillsApplied;

    /// <summary>
    /// lastReport holds the full per-part log line of the last batch; lastFailure holds the first
    /// failure reason, or empty.
    /// </summary>
    public string lastReport = "";
    public string lastFailure = "";

    /// <summary>
    /// Shared write bracket for a batch; Guard() refreshes its references before every use, so
    /// always go through Guard() rather than the field.
    /// </summary>
    public LayerWrite guard = new LayerWrite();

    /// <summary>
    /// Created lazily by EnsureMaterials and destroyed in OnDestroy.
    /// </summary>
    Material maskMaterial;
    Material applyMaterial;
    Material overlayMaterial;
    MaterialPropertyBlock props;

    bool strokePainting;
    bool cameraLocked;
    Vector2 lastPaintScreen;
    /// <summary>
    /// Screen radius of the last dab, reused by DabSegment to space dabs along the pointer path.
    /// </summary>
    float lastRadiusPx = 32f;

    /// <summary>
    /// Jobs of the stroke in progress, one per PaintManager hit; EndStroke moves them to pending
    /// and empties this map.
    /// </summary>
    readonly Dictionary<PaintManager, SmartDeleteJob> strokeJobs
        = new Dictionary<PaintManager, SmartDeleteJob>();
    /// <summary>
    /// Jobs moving through readback and solving; they are applied and released together, never one
    /// by one.
    /// </summary>
    readonly List<SmartDeleteJob> pending = new List<SmartDeleteJob>();
    /// <summary>
    /// Starts far in the past so the first progress note is not held back by the 0.5 s throttle.
    /// </summary>
    float lastProgressNote = -10f;

    LayerWrite Guard()
    {
        guard.layerManager = layerManager;
        guard.paintEngine = paintEngine;
        guard.paintMask = paintMask;
        guard.statusBar = statusBar;
        return guard;
    }

    public void SetActive(bool on)
    {
        // Returns early when the state is unchanged, so repeated calls do not re-toggle the option
        // bar.
        if (smartDeleteActive == on) return;
        smartDeleteActive = on;
        if (paintInputBlocker != null) paintInputBlocker.smartDeleteActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        // Turning the tool off drops any stroke in progress, releasing its masks, and gives the
        // camera back.
        if (!on)
        {
            if (strokePainting) AbandonStroke();
            LockCamera(false);
        }
    }

    public void LoadPreferences()
    {
        // Current field values act as defaults for missing keys, and stored values are clamped to
        // the same ranges as the inspector attributes.
        feather      = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyFeather,   feather));
        patchRadius  = Mathf.Clamp(PlayerPrefs.GetInt(KeyPatch,         patchRadius), 2, 6);
        reach        = Mathf.Clamp(PlayerPrefs.GetFloat(KeyReach,       reach), 0.5f, 4f);
        sampleVisible = PlayerPrefs.GetInt(KeySample,   sampleVisible ? 1 : 0) == 1;
        fillChannels  = PlayerPrefs.GetInt(KeyChannels, fillChannels  ? 1 : 0) == 1;
    }

    public void SaveOptions()
    {
        PlayerPrefs.SetFloat(KeyFeather,   Mathf.Clamp01(feather));
        PlayerPrefs.SetInt(KeyPatch,       Mathf.Clamp(patchRadius, 2, 6));
        PlayerPrefs.SetFloat(KeyReach,     Mathf.Clamp(reach, 0.5f, 4f));
        PlayerPrefs.SetInt(KeySample,      sampleVisible ? 1 : 0);
        PlayerPrefs.SetInt(KeyChannels,    fillChannels  ? 1 : 0);
    }

    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
    }

    void Update()
    {
        // Runs before the active check so a batch started earlier still completes and applies
        // after the tool is switched off.
        ProcessPending();

        if (!smartDeleteActive) return;

        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            if (strokePainting) AbandonStroke();
            LockCamera(false);
            return;
        }

        if (appManager == null || appManager.currentState != AppManager.AppState.Painting
            || paintEngine == null || layerManager == null)
        {
            if (strokePainting) AbandonStroke();
            LockCamera(false);
            return;
        }
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        Vector2 input = PointerInput.Position();
        // Orbiting, recentering or navigation suppression counts as navigation; a stroke already
        // in progress is abandoned when it starts.
        bool navInput = orbitCamera != null
            && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool inMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(input);

        // A new stroke is refused while a batch is still filling, during tape authoring, or when
        // the active layer is hidden.
        if (PointerInput.WasPressedThisFrame() && !navInput && !inMagicArea && !IsPointerOverUI(input))
        {
            if (busy)
            {
                Note("Smart Delete is still filling the last area - one moment.");
                return;
            }
            if (Guard().TapeAuthoring())
            {
                Guard().NoteRefusal("Smart Delete");
                return;
            }
            if (LayerVisibilityRule.ActiveLayerRefusesPaint(layerManager))
            {
                Note("Smart Delete: the active layer is hidden - show it to fill into it.");
                return;
            }
            strokeJobs.Clear();
            strokePainting = true;
            // The camera is locked only once a dab actually lands on a paintable surface.
            if (Dab(input)) LockCamera(true);
            lastPaintScreen = input;
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            if (navInput) { AbandonStroke(); LockCamera(false); return; }
            DabSegment(lastPaintScreen, input);
            lastPaintScreen = input;
            // Covers strokes that begin off the mesh: the camera locks as soon as the first job
            // exists.
            if (strokeJobs.Count > 0) LockCamera(true);
        }
        // Ends the stroke only when no pointer is still pressed; the final segment is dabbed first
        // so the release position is included.
        if (PointerInput.WasReleasedThisFrame() && !PointerInput.IsPressed() && strokePainting)
        {
            DabSegment(lastPaintScreen, input);
            EndStroke();
            LockCamera(false);
        }
    }

    void DabSegment(Vector2 from, Vector2 to)
    {
        // Dabs are spaced at 30% of the brush's pixel radius, never closer than 3 px. E.g. with a
        // 32 px radius the step is 9.6 px, so a 100 px move gives ceil(10.4) = 11 dabs. The count
        // is capped at 1024.
        float step = Mathf.Max(3f, lastRadiusPx * 0.3f);
        int steps = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(from, to) / step), 1, 1024);
        // Starts at i = 1 so the segment's start point, already dabbed, is not drawn twice.
        for (int i = 1; i <= steps; i++)
            Dab(Vector2.Lerp(from, to, i / (float)steps));
    }

    /// <summary>
    /// Returns false, drawing nothing, when the ray misses, the depth lock rejects the hit, or no
    /// initialized PaintManager or job is found. On success it adds one dab to the mask of the hit
    /// PaintManager's job.
    /// </summary>
    bool Dab(Vector2 screenPos)
    {
        Ray r = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        bool ok = paintEngine.PaintRaycast(r, float.PositiveInfinity,
            OrientationGizmo.PaintRaycastMask(), out hit);

        if (!ok || hit.triangleIndex < 0 || hit.collider == null) return false;
        // The depth lock is given the brush's world radius, or 0.5 when there are no brush
        // settings.
        if (!StrokeDepthLock.Gate(depthLock, hit.point, hit.normal,
                brushSettings != null ? brushSettings.radius : 0.5f)) return false;

        Mesh mesh = PaintGate.HitMesh(hit);
        if (mesh == null) return false;
        int submesh = PaintGate.SubmeshOf(mesh, hit.triangleIndex);

        PaintManager pm = PaintGate.Resolve(paintEngine, hit.collider.gameObject, submesh);
        if (pm == null || !pm.Initialized) return false;
        if (!EnsureMaterials()) return false;

        SmartDeleteJob job = JobFor(pm);
        if (job == null) return false;

        float radPx = ScreenRadiusPx(hit.point);
        lastRadiusPx = radPx;
        // Brush position and radius go to the mask shader in screen pixels, together with the
        // camera's view-projection matrix and viewport rectangle.
        Matrix4x4 vp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect pr = viewCamera.pixelRect;
        maskMaterial.SetMatrix("_CamVP", vp);
        maskMaterial.SetVector("_ViewportRect", new Vector4(pr.x, pr.y, pr.width, pr.height));
        maskMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0, 0));
        maskMaterial.SetFloat("_BrushRadius", radPx);
        maskMaterial.SetFloat("_BrushHardness", Mathf.Clamp(1f - feather, 0.05f, 0.995f));
        maskMaterial.SetVector("_CamForward", viewCamera.transform.forward);
        int pass = 0;

        // Clamps the PaintManager's submesh index to the hit mesh; e.g. SubMesh 3 on a mesh with
        // two submeshes draws submesh 1.
        int drawSub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        // DrawMeshNow renders into whatever target is active, so the mask is bound only for this
        // draw and the previous target is restored.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = job.mask;
        maskMaterial.SetPass(pass);
        Graphics.DrawMeshNow(mesh, hit.collider.transform.localToWorldMatrix, drawSub);
        RenderTexture.active = prev;

        job.dabs++;
        return true;
    }

    /// <summary>
    /// Creates at most one job per PaintManager per stroke. The mask is sized like the active layer
    /// texture, so a mask texel and a layer texel share coordinates. Returns null when the manager
    /// has no active layer.
    /// </summary>
    SmartDeleteJob JobFor(PaintManager pm)
    {
        SmartDeleteJob job;
        if (strokeJobs.TryGetValue(pm, out job)) return job;

        RenderTexture layer = layerManager.GetActiveLayerRenderTexture(pm);
        if (layer == null) return null;

        job = new SmartDeleteJob();
        job.pm = pm;
        // Index in the active manager list, used only to label this job in the batch report; it is
        // -1 if the manager is not listed.
        job.positional = paintEngine.activePaintManagers.IndexOf(pm);
        job.texW = layer.width;
        job.texH = layer.height;

        RenderTexture mask = new RenderTexture(job.texW, job.texH, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        mask.name = "SmartDeleteMask";
        mask.wrapMode = TextureWrapMode.Clamp;
        mask.filterMode = FilterMode.Bilinear;
        mask.useMipMap = false;
        mask.Create();
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = mask;
        // The mask starts fully transparent; later passes mark brushed and covered texels in it.
        GL.Clear(false, true, new Color(0f, 0f, 0f, 0f));
        RenderTexture.active = prev;
        job.mask = mask;

        // The posed mesh and the object's transform and layer are stored so LateUpdate can draw
        // the overlay without looking them up each frame.
        Mesh previewMesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        job.previewMesh = previewMesh;
        job.previewTransform = pm.ObjectForPainting != null ? pm.ObjectForPainting.transform : null;
        job.previewLayer = pm.ObjectForPainting != null ? pm.ObjectForPainting.layer : 0;
        job.previewSubmesh = previewMesh != null
            ? Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, previewMesh.subMeshCount - 1)) : 0;

        strokeJobs[pm] = job;
        return job;
    }

    void AbandonStroke()
    {
        // Releases the GPU resources of every stroke job before forgetting them.
        foreach (SmartDeleteJob j in strokeJobs.Values) j.Release();
        strokeJobs.Clear();
        strokePainting = false;
    }

    void EndStroke()
    {
        strokePainting = false;
        if (strokeJobs.Count == 0) return;
        // A job that BuildTargets leaves at stage 5 goes to pending without any readback. Every
        // other job starts its mask readback at stage 1.
        foreach (SmartDeleteJob job in strokeJobs.Values)
        {
            DrawCoverage(job);
            BuildTargets(job);
            if (job.stage == 5)
            {
                pending.Add(job);
                continue;
            }
            job.stage = 1;
            SmartDeleteJob captured = job;
            AsyncGPUReadback.Request(job.mask, 0, TextureFormat.RGBA32,
                req => OnMaskRead(captured, req));
            pending.Add(job);
        }
        strokeJobs.Clear();
        // Set before any readback callback runs, so Update refuses a new stroke until ApplyBatch
        // clears it.
        busy = pending.Count > 0;
        progress = 0f;
        Note("Smart Delete: filling...");
    }

    /// <summary>
    /// Draws pass 1 of the mask shader over the whole surface, using the unposed mesh with the
    /// identity matrix. OnMaskRead treats red above 127 as a texel the surface covers.
    /// </summary>
    void DrawCoverage(SmartDeleteJob job)
    {
        Mesh mesh = PaintEngine.GetPaintManagerMesh(job.pm);
        if (mesh == null || !EnsureMaterials()) return;
        int submesh = Mathf.Clamp(job.pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = job.mask;
        maskMaterial.SetPass(1);
        Graphics.DrawMeshNow(mesh, Matrix4x4.identity, submesh);
        RenderTexture.active = prev;
    }

    /// <summary>
    /// The albedo target is added first and OnMaskRead relies on that order, since it reads the
    /// fill image from targets[0].
    /// </summary>
    void BuildTargets(SmartDeleteJob job)
    {
        PaintManager basePm = job.pm;
        RenderTexture baseLayer = layerManager.GetActiveLayerRenderTexture(basePm);
        if (baseLayer == null) { job.Fail("no active layer"); return; }

        RenderTexture baseVisible = sampleVisible ? basePm.GetResultRenderTexture() : baseLayer;
        if (baseVisible == null) baseVisible = baseLayer;

        SmartDeleteTarget bt = new SmartDeleteTarget();
        bt.pm = basePm;
        bt.channel = PaintChannel.Albedo;
        bt.target = baseLayer;
        // Each source is copied now, so changes to the live textures during the asynchronous steps
        // do not reach the fill.
        bt.sourceCopy = CopyOf(baseVisible);
        bt.sourceName = baseVisible == baseLayer ? "layer" : "visible";
        job.targets.Add(bt);

        // Channel targets are added only when channel filling is on and both the engine and the
        // channel targeting are present.
        if (!fillChannels || paintEngine == null || channelTargeting == null) return;

        for (int i = 0; i < ChannelList.Length; i++)
        {
            PaintChannel ch = ChannelList[i];
            PaintManager cpm = paintEngine.ChannelManagerFor(basePm, ch);
            if (cpm == null || !cpm.Initialized) continue;
            bool member = sampleVisible
                ? channelTargeting.TargetChannel(basePm, ch)
                : channelTargeting.TargetExistingMember(basePm, ch);
            if (!member) continue;

            RenderTexture cLayer = layerManager.GetActiveLayerRenderTexture(cpm);
            if (cLayer == null) continue;
            RenderTexture cVisible = sampleVisible ? cpm.GetResultRenderTexture() : cLayer;
            if (cVisible == null) cVisible = cLayer;

            SmartDeleteTarget t = new SmartDeleteTarget();
            t.pm = cpm;
            t.channel = ch;
            t.target = cLayer;
            t.sourceCopy = CopyOf(cVisible);
            t.sourceName = cVisible == cLayer ? "layer" : "visible";
            job.targets.Add(t);
        }
    }

    /// <summary>
    /// The copy is a single-sampled, mip-free temporary texture with point filtering, so a readback
    /// returns exact texels.
    /// </summary>
    static RenderTexture CopyOf(RenderTexture src)
    {
        RenderTextureDescriptor desc = src.descriptor;
        desc.msaaSamples = 1;
        desc.useMipMap = false;
        desc.autoGenerateMips = false;
        RenderTexture copy = RenderTexture.GetTemporary(desc);
        copy.wrapMode = TextureWrapMode.Clamp;
        copy.filterMode = FilterMode.Point;
        Graphics.Blit(src, copy);
        return copy;
    }

    /// <summary>
    /// The stage check drops callbacks for jobs that have since failed or been released. The mask
    /// is read as one texel per layer texel, row by row from y = 0.
    /// </summary>
    void OnMaskRead(SmartDeleteJob job, AsyncGPUReadbackRequest req)
    {
        if (job.stage != 1) return;
        if (req.hasError || job.mask == null) { job.Fail("could not read the brushed mask back"); return; }
        NativeArray<Color32> data = req.GetData<Color32>(0);
        int w = job.texW, h = job.texH;
        if (data.Length < w * h) { job.Fail("mask readback was short"); return; }

        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                Color32 m = data[row + x];
                // A brushed texel has alpha above 3 and non-zero red; the bounding box covers only
                // those texels.
                if (m.a <= 3 || m.r == 0) continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }
        if (maxX < 0) { job.Fail("the brush did not cover any of the surface"); return; }

        int holeW = maxX - minX + 1;
        int holeH = maxY - minY + 1;
        // E.g. for a 100x40 hole with reach 1.5, max(100, 40) * 1.5 = 150, which is within
        // 24..768, so the margin is 150.
        int margin = Mathf.Clamp(
            Mathf.RoundToInt(Mathf.Max(holeW, holeH) * reach), minMarginTexels, maxMarginTexels);
        int cx = 0, cy = 0, cw = 0, ch = 0;
        // Shrinks the margin to three quarters on each attempt, for up to 12 attempts. It stops
        // when the crop fits maxCropPixels or the margin is 8 or less, so a very large hole can
        // still exceed the cap.
        for (int attempt = 0; attempt < 12; attempt++)
        {
            cx = Mathf.Max(0, minX - margin);
            cy = Mathf.Max(0, minY - margin);
            // The crop is clipped to the texture, so holes near an edge get a smaller margin on
            // that side.
            int cx2 = Mathf.Min(w, maxX + margin + 1);
            int cy2 = Mathf.Min(h, maxY + margin + 1);
            cw = cx2 - cx; ch = cy2 - cy;
            if ((long)cw * ch <= maxCropPixels || margin <= 8) break;
            margin = margin * 3 / 4;
        }
        job.cropX = cx; job.cropY = cy; job.cropW = cw; job.cropH = ch;

        int n = cw * ch;
        job.hole  = new bool[n];
        job.valid = new bool[n];
        for (int y = 0; y < ch; y++)
        {
            int gRow = (cy + y) * w;
            for (int x = 0; x < cw; x++)
            {
                Color32 m = data[gRow + cx + x];
                // valid marks surface-covered texels the solver may use; hole marks covered texels
                // that were also brushed. Both are crop-local arrays indexed y * cw + x.
                bool vis = m.r > 127;
                job.valid[y * cw + x] = vis;
                job.hole [y * cw + x] = vis && m.a > 3;
            }
        }

        RenderTexture src = job.targets.Count > 0 ? job.targets[0].sourceCopy : null;
        if (src == null) { job.Fail("no source to copy from"); return; }

        job.stage = 2;
        // Reads back only the crop rectangle of the albedo source copy, so the solver's pixels
        // line up with the hole and valid arrays.
        AsyncGPUReadback.Request(src, 0, cx, cw, cy, ch, 0, 1, TextureFormat.RGBA32,
            r => OnImageRead(job, r));
    }

    void OnImageRead(SmartDeleteJob job, AsyncGPUReadbackRequest req)
    {
        if (job.stage != 2) return;
        if (req.hasError) { job.Fail("could not read the texture back"); return; }
        NativeArray<Color32> data = req.GetData<Color32>(0);
        int n = job.cropW * job.cropH;
        if (data.Length < n) { job.Fail("texture readback was short"); return; }

        // Pixels become premultiplied float RGBA, four floats each. E.g. (255, 128, 0, 128) gives
        // alpha 0.502, r 0.502, g 0.252 and b 0.
        float[] a = new float[n * 4];
        for (int i = 0; i < n; i++)
        {
            Color32 c = data[i];
            int o = i * 4;
            float alpha = c.a * (1f / 255f);
            a[o    ] = (c.r * (1f / 255f)) * alpha;
            a[o + 1] = (c.g * (1f / 255f)) * alpha;
            a[o + 2] = (c.b * (1f / 255f)) * alpha;
            a[o + 3] = alpha;
        }

        SmartDeleteSolver solver = new SmartDeleteSolver();
        solver.width = job.cropW;
        solver.height = job.cropH;
        solver.image = a;
        solver.hole = job.hole;
        solver.valid = job.valid;
        solver.patchRadius = Mathf.Clamp(patchRadius, 2, 6);
        // Random.Range with ints excludes the upper bound, so the seed lies in 1..int.MaxValue-1.
        solver.seed = Random.Range(1, int.MaxValue);
        job.solver = solver;
        job.stage = 3;
        // Stage 3 is set before the task starts, and ProcessPending only inspects a task at stage
        // 3 once it has completed.
        job.task = Task.Run(() => solver.Solve());
    }

    void ProcessPending()
    {
        // With nothing pending, clears busy in case the last batch ended without reaching
        // ApplyBatch.
        if (pending.Count == 0) { busy = false; return; }
        float sum = 0f;
        bool allFinished = true;
        for (int i = 0; i < pending.Count; i++)
        {
            SmartDeleteJob j = pending[i];
            if (j.stage == 3 && j.task != null && j.task.IsCompleted)
            {
                // A thrown exception fails the job with its base message; a false result fails it
                // with the solver's own reason; success moves it to stage 4.
                if (j.task.IsFaulted)
                    j.Fail("solver error: " + (j.task.Exception != null
                        ? j.task.Exception.GetBaseException().Message : "?"));
                else if (!j.task.Result)
                    j.Fail(j.solver.failure);
                else
                    j.stage = 4;
            }
            if (!j.Finished) allFinished = false;
            // Finished jobs count as 1, and others as their solver's progress or 0. E.g. one done
            // job and one at 0.4 give 0.7, shown as 70%.
            sum += j.Finished ? 1f : (j.solver != null ? j.solver.progress : 0f);
        }
        progress = sum / pending.Count;
        if (!allFinished)
        {
            // The progress note is throttled to once every half second of unscaled time.
            if (Time.unscaledTime - lastProgressNote > 0.5f)
            {
                lastProgressNote = Time.unscaledTime;
                Note("Smart Delete: filling... " + Mathf.RoundToInt(progress * 100f) + "%");
            }
            return;
        }
        // Runs only when every pending job has finished, so all parts of a stroke are written in
        // one batch.
        ApplyBatch();
    }

    void ApplyBatch()
    {
        // The write bracket opens before any job writes. It is ended with the touched managers, or
        // released when nothing was written.
        Guard().Begin();

        List<PaintManager> touched = new List<PaintManager>();
        StringBuilder sb = new StringBuilder();
        sb.Append("[SmartDelete] ");
        string firstFail = "";
        int ok = 0;
        for (int i = 0; i < pending.Count; i++)
        {
            SmartDeleteJob j = pending[i];
            sb.Append("part ").Append(j.positional).Append(": ");
            // Only stage 4 jobs are written; any other stage is logged with its failure reason.
            if (j.stage != 4)
            {
                sb.Append("FAILED ").Append(j.failure).Append(" | ");
                if (firstFail.Length == 0) firstFail = j.failure;
                continue;
            }
            string why;
            int maps = ApplyJob(j, touched, out why);
            if (maps == 0)
            {
                sb.Append("NOT APPLIED ").Append(why).Append(" | ");
                if (firstFail.Length == 0) firstFail = why;
                continue;
            }
            ok++;
            sb.Append(j.solver.report)
              .Append(" dabs=").Append(j.dabs)
              .Append(" maps=").Append(maps)
              .Append(' ').Append(why).Append(" | ");
        }

        if (touched.Count > 0) Guard().End(touched, AutoSeamFixEnabled());
        else guard.Release();
        // Every pending job is released whether it succeeded or not, and the list is cleared so
        // the next stroke starts empty.
        for (int i = 0; i < pending.Count; i++) pending[i].Release();
        pending.Clear();
        busy = false;
        progress = 1f;

        lastReport = sb.ToString();
        Debug.Log(lastReport);
        if (ok > 0)
        {
            fillsApplied++;
            lastFailure = firstFail;
            Note("Smart Delete: filled." + (firstFail.Length > 0 ? " (part skipped: " + firstFail + ")" : ""));
        }
        else
        {
            lastFailure = firstFail;
            Note("Smart Delete: nothing filled - " + (firstFail.Length > 0 ? firstFail : "unknown reason"));
        }
    }

    /// <summary>
    /// Returns the number of maps written; 0 means nothing was written, and why holds the reason.
    /// On success, why holds a summary of the written maps.
    /// </summary>
    int ApplyJob(SmartDeleteJob job, List<PaintManager> touched, out string why)
    {
        why = "";
        if (!EnsureMaterials()) { why = "apply shader missing"; return 0; }
        SmartDeleteSolver s = job.solver;
        int w = job.cropW, h = job.cropH;

        // Offset texture covering the crop: for each texel it stores the UV of the texel centre
        // the solver picked as its source, or (-1, -1) where it picked none. E.g. cropX 100,
        // sourceX 5 and texW 1024 give (105 + 0.5) / 1024 ≈ 0.1030.
        Texture2D offsetTex = new Texture2D(w, h, TextureFormat.RGFloat, false, true);
        offsetTex.filterMode = FilterMode.Point;
        offsetTex.wrapMode = TextureWrapMode.Clamp;
        float[] off = new float[w * h * 2];
        float invW = 1f / job.texW, invH = 1f / job.texH;
        for (int i = 0; i < w * h; i++)
        {
            int sx = s.sourceX[i], sy = s.sourceY[i];
            if (sx < 0) { off[i * 2] = -1f; off[i * 2 + 1] = -1f; }
            else
            {
                off[i * 2]     = (job.cropX + sx + 0.5f) * invW;
                off[i * 2 + 1] = (job.cropY + sy + 0.5f) * invH;
            }
        }
        offsetTex.SetPixelData(off, 0);
        offsetTex.Apply(false, false);

        applyMaterial.SetTexture("_Mask", job.mask);
        applyMaterial.SetTexture("_Offset", offsetTex);
        // The crop rectangle is passed in UV units so the shader can place the offset texture
        // within the full layer.
        applyMaterial.SetVector("_CropRect", new Vector4(
            job.cropX * invW, job.cropY * invH, w * invW, h * invH));
        applyMaterial.SetFloat("_Strength", 1f);

        int mapsApplied = 0;
        string written = "";
        for (int i = 0; i < job.targets.Count; i++)
        {
            SmartDeleteTarget t = job.targets[i];
            // Channel targeting is re-run for each channel map before its layer is checked.
            if (t.channel != PaintChannel.Albedo && channelTargeting != null)
            {
                if (sampleVisible) channelTargeting.TargetChannel(job.pm, t.channel);
                else               channelTargeting.TargetExistingMember(job.pm, t.channel);
            }
            // If the layer has changed since BuildTargets, the albedo case aborts the job. Albedo
            // is the first target, so nothing of this job has been written yet. A changed channel
            // map is only skipped.
            if (layerManager.GetActiveLayerRenderTexture(t.pm) != t.target)
            {
                if (t.channel == PaintChannel.Albedo)
                {
                    why = "the active layer changed while it was filling";
                    Object.Destroy(offsetTex);
                    return 0;
                }
                continue;
            }
            // Each target is registered with the write bracket before it is modified.
            Guard().Touch(t.pm, t.target);

            RenderTextureDescriptor desc = t.target.descriptor;
            desc.useMipMap = false;
            desc.autoGenerateMips = false;
            desc.msaaSamples = 1;
            // The target is copied first because the apply pass reads the old contents while
            // writing the new ones, and one texture cannot be both blit source and destination.
            RenderTexture snap = RenderTexture.GetTemporary(desc);
            snap.wrapMode = TextureWrapMode.Clamp;
            snap.filterMode = FilterMode.Point;
            Graphics.Blit(t.target, snap);

            applyMaterial.SetTexture("_Source", t.sourceCopy);
            Graphics.Blit(snap, t.target, applyMaterial, 0);
            RenderTexture.ReleaseTemporary(snap);
            // Mipmapped targets get their mips rebuilt so lower levels show the fill too.
            if (t.target.useMipMap) t.target.GenerateMips();

            if (!touched.Contains(t.pm)) touched.Add(t.pm);
            mapsApplied++;
            written += (written.Length > 0 ? "," : "")
                       + (t.channel == PaintChannel.Albedo ? "Color" : ChannelWriteMask.ShortNameOf(t.channel))
                       + "(" + t.sourceName + ")";
        }
        Object.Destroy(offsetTex);
        why = "[" + written + "] tex=" + job.texW + "x" + job.texH;
        return mapsApplied;
    }

    /// <summary>
    /// Graphics.DrawMesh queues a draw for the current frame only, so the overlays are re-submitted
    /// every frame while jobs exist.
    /// </summary>
    void LateUpdate()
    {
        if (captureHidden) return;
        if (strokeJobs.Count == 0 && pending.Count == 0) return;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || !EnsureMaterials()) return;
        if (props == null) props = new MaterialPropertyBlock();

        foreach (SmartDeleteJob job in strokeJobs.Values)
            DrawPreview(job, previewColor);

        for (int i = 0; i < pending.Count; i++)
        {
            // Pulses between the two colours with a sine at 6 rad/s, a period of about 1.05 s.
            Color c = Color.Lerp(previewColor, workingColor,
                0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f));
            DrawPreview(pending[i], c);
        }
    }

    void DrawPreview(SmartDeleteJob j, Color c)
    {
        if (j == null || j.mask == null || j.previewMesh == null || j.previewTransform == null) return;
        // Jobs at stage 5 get no overlay.
        if (j.stage == 5) return;
        props.Clear();
        props.SetTexture("_Mask", j.mask);
        props.SetColor("_TapeColor", c);
        props.SetFloat("_Strength", previewStrength);
        Graphics.DrawMesh(j.previewMesh, j.previewTransform.localToWorldMatrix,
            overlayMaterial, j.previewLayer, viewCamera, j.previewSubmesh, props,
            false, false, false);
    }

    /// <summary>
    /// Returns true only when all three materials exist. Creates any missing ones from hidden
    /// shaders, and logs which shader could not be found.
    /// </summary>
    bool EnsureMaterials()
    {
        if (maskMaterial != null && applyMaterial != null && overlayMaterial != null) return true;
        Shader ms = Shader.Find("Hidden/SMP/SmartDeleteMask");
        Shader ap = Shader.Find("Hidden/SMP/SmartDeleteApply");
        Shader ov = Shader.Find("Hidden/SMP/MaskOverlay");
        if (ms == null || ap == null || ov == null)
        {
            Debug.LogError("[SmartDelete] shader missing: SmartDeleteMask=" + (ms != null)
                + " SmartDeleteApply=" + (ap != null) + " MaskOverlay=" + (ov != null)
                + " (Assets/Resources/Shaders)");
            return false;
        }
        if (maskMaterial == null)
        {
            maskMaterial = new Material(ms);
            maskMaterial.hideFlags = HideFlags.HideAndDontSave;
        }
        if (applyMaterial == null)
        {
            applyMaterial = new Material(ap);
            applyMaterial.hideFlags = HideFlags.HideAndDontSave;
        }
        if (overlayMaterial == null)
        {
            overlayMaterial = new Material(ov);
            overlayMaterial.hideFlags = HideFlags.HideAndDontSave;
        }
        return true;
    }

    float ScreenRadiusPx(Vector3 hitPoint)
    {
        // Projects the hit point and a point one world radius to the camera's right, and takes
        // their screen distance. E.g. if the two land 40 px apart, the radius is 40 px. It is
        // never below 3 px.
        float rw = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 c = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 e = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * rw);
        return Mathf.Max(3f, Vector2.Distance(c, e));
    }

    bool AutoSeamFixEnabled()
    {
        // The seam-fix brush's own setting wins; the stored preference, default true, is used only
        // without that brush.
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    void LockCamera(bool on)
    {
        // Writes blockInput only on a change of this tool's own lock state.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    void Note(string msg)
    {
        // Falls back to finding a status bar in the scene when none is assigned, and stays silent
        // if none exists.
        if (statusBar == null) statusBar = FindAnyObjectByType<StatusBarController>();
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(
            panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    void OnDisable()
    {
        if (strokePainting) AbandonStroke();
        LockCamera(false);
    }

    /// <summary>
    /// Releases stroke and pending jobs and the write bracket before destroying the materials
    /// created by EnsureMaterials.
    /// </summary>
    void OnDestroy()
    {
        AbandonStroke();
        for (int i = 0; i < pending.Count; i++) pending[i].Release();
        pending.Clear();
        guard.Release();
        if (maskMaterial != null) Destroy(maskMaterial);
        if (applyMaterial != null) Destroy(applyMaterial);
        if (overlayMaterial != null) Destroy(overlayMaterial);
    }
}
