using System.Collections.Generic;
using XDPaint.Core;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Click-to-stamp of the active reference image: a pointer click (no travel past clickMaxTravelPx, not
/// over the image window's UI, not suppressed by camera navigation) projects the whole mark texture as a
/// decal onto the mesh under the cursor through OverlayProject.shader, and onto the mirrored hit when
/// symmetry allows. Each touched layer is then dilated (when auto seam fix is on), masked texels are
/// restored from a snapshot taken before the stamp, and the layer is committed.
///
/// Occlusion: when the hit object has depth, the decal is depth-banded around the hit surface, so
/// pixels that would land behind it are dropped. Thin/flat objects keep the plain whole-image stamp.
/// </summary>
public class ReferenceDecalStamp : MonoBehaviour
{
    public AppManager appManager;                            // orbit camera navigation state
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public DecalSettings brushSettings;                      // brush settings — opacity source
    public BrushAngleCutoff brushAngle;                      // brush angle cutoff
    public DecalBrushController seamFixBrush;                // auto seam fix source
    public ReferenceImageController controller;              // active image window → active reference texture
    public PaintInputBlocker paintInputBlocker;              // ghost/face/export gate
    public MeshGhoster meshGhoster;                          // hidden ghost meshes aren't paint targets
    public PaintMask paintMask;                              // masked texels stay unpainted
    public SymmetrySettings symmetry;                        // mirror source
    public float clickMaxTravelPx = 6f;                      // pointer travel ≤ this is a click
    public float occlusionFrontFraction = 0.6f;              // depth band = this × object's view depth
    public PaintOccluderGate occluderGate;                     // model self-occlusion gate
    [System.NonSerialized] public bool lastOccGateLive;        // diagnostic

    bool leftDown;
    bool leftDragged;
    Vector2 leftDownPos;
    Material projectMaterial;

    void Update()
    {
        if (controller == null) return;
        ReferenceImageWindow win = controller.activeDecalWindow;
        // Clearing leftDown means a release after the window closes never stamps.
        if (win == null) { leftDown = false; return; }
        if (paintEngine == null || layerManager == null) return;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        // No stamping while the mask is being edited.
        if (paintMask != null && paintMask.maskEditMode) { leftDown = false; return; }
        // Ghost, face and mesh-group export tools take the clicks.
        if (paintInputBlocker != null && (paintInputBlocker.ghostToolActive || paintInputBlocker.faceToolActive ||
            paintInputBlocker.meshGroupExportActive)) { leftDown = false; return; }
        if (!PointerInput.HasDevice()) return;
        Vector2 p = PointerInput.Position();
        // The press records the start; the stamp fires on release, even one in the same frame.
        if (PointerInput.WasPressedThisFrame()) { leftDown = true; leftDragged = false; leftDownPos = p; }
        if (PointerInput.IsPressed() && leftDown)
        {
            // Once past the travel limit the gesture stays a drag even if the pointer returns.
            if (Vector2.Distance(p, leftDownPos) > clickMaxTravelPx) leftDragged = true;
        }
        else if (PointerInput.WasReleasedThisFrame() && leftDown)
        {
            leftDown = false;
            // Stamps at the press position, not the release one, and only when the press began off
            // the window UI.
            if (!leftDragged && !OverUI(win, leftDownPos) && !NavSuppressed(p)) StampAt(leftDownPos);
        }
    }

    void OnDisable() { leftDown = false; }

    bool OverUI(ReferenceImageWindow win, Vector2 screenPos)
    {
        IPanel panel = win != null && win.uiDocument != null && win.uiDocument.rootVisualElement != null
            ? win.uiDocument.rootVisualElement.panel : null;
        if (panel == null) return false;
        // UI Toolkit panels count y from the top, screen input from the bottom, hence the flip.
        Vector2 p = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        VisualElement g = panel.Pick(p);
        // Picking the window's own root counts as not over UI, so clicks through its empty area
        // stamp.
        return g != null && g != win.root;
    }

    bool NavSuppressed(Vector2 screenPos)
    {
        OrbitCamera o = appManager != null ? appManager.orbitCamera : null;
        return o != null && (o.paintSuppressedByNav || o.IsInMagicArea(screenPos));
    }

    /// One click = one whole-image stamp. Projects the mark as a decal on the mesh under the cursor AND
    /// (when symmetry is on) the mirrored copy.
    public void StampAt(Vector2 screenPos)
    {
        ReferenceImageWindow win = controller != null ? controller.activeDecalWindow : null;
        if (win == null || paintEngine == null || layerManager == null || viewCamera == null) return;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        if (!RaycastVisible(ray, out hit) || hit.triangleIndex < 0) return;
        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Vector3 camPos = viewCamera.transform.position;
        Vector3 camFwd = viewCamera.transform.forward;
        // Resolved lazily once; the gate state is then refreshed once per click and shared by both
        // passes.
        if (occluderGate == null) occluderGate = PaintOccluderGate.Resolve(this);
        lastOccGateLive = occluderGate != null && occluderGate.EnsureForFrame();

        // One pass per touched layer: stamp, dilate, THEN restore the mask snapshot taken before this
        // stamp, then commit. Without a mask there is no snapshot and nothing to restore.
        var touched = new List<XDPaint.PaintManager>();
        var snaps = new Dictionary<XDPaint.PaintManager, RenderTexture>();
        StampHit(win, hit, camVP, camFwd, camPos, touched, snaps, 1f);
        // The mirrored pass reuses the real click but with a reflected camera, so the mark lands
        // mirrored on the other side.
        if (symmetry != null && symmetry.CanMirror() && symmetry.TryMirrorRay(ray, out Ray mRay) &&
            RaycastVisible(mRay, out RaycastHit hitM) && hitM.triangleIndex >= 0)
            StampHit(win, hitM, camVP * symmetry.ReflectionMatrix(), symmetry.MirrorDirection(camFwd),
                symmetry.MirrorPoint(camPos), touched, snaps, 2f);

        // Dilate over the paint manager's mesh when auto seam fix is on, then the mask restore, then the
        // layer commit.
        bool autoSeamFix = AutoSeamFixEnabled();
        // Dilate must precede the mask restore, or dilation would bleed paint back into masked
        // texels.
        for (int i = 0; i < touched.Count; i++)
        {
            var pm = touched[i];
            RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
            if (rt == null) continue;
            if (autoSeamFix)
            {
                Mesh mesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (mesh != null) { PaintIn3D.CwDilate.Dilate(rt, mesh, 0, UserPreferences.GetSeamFixSize(), pm.SubMesh); }
            }
            if (snaps.TryGetValue(pm, out RenderTexture snap) && snap != null)
            {
                if (paintMask != null) paintMask.RestoreMasked(pm, snap, rt);
                // Released whether or not a mask is still present, since every non-null snapshot
                // came from GetTemporary.
                RenderTexture.ReleaseTemporary(snap);
            }
            layerManager.CommitActiveLayer(pm);
        }
    }

    /// Project onto ONE hit mesh (1 = normal pass, 2 = mirrored pass) — camVP/camFwd/camPos are the ray's
    /// own (mirrored for the second pass). The first time a layer is touched, its mask snapshot is taken
    /// into snaps before anything is drawn; StampAt restores and releases it.
    void StampHit(ReferenceImageWindow win, RaycastHit hit, Matrix4x4 camVP, Vector3 camFwd, Vector3 camPos,
        List<XDPaint.PaintManager> touched, Dictionary<XDPaint.PaintManager, RenderTexture> snaps, float occGateMode)
    {
        GameObject hitGo = hit.collider != null ? hit.collider.gameObject : null;
        Mesh mesh = GetHitMesh(hit);
        if (hitGo == null || mesh == null) return;
        int submesh = SubMeshFromTriangle(mesh, hit.triangleIndex);
        XDPaint.PaintManager target = ResolvePaintManager(hitGo, submesh);
        if (target == null) return;
        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(target);
        if (rt == null) return;
        // The snapshot is taken only on the first touch, so a layer hit by both passes is restored
        // to its state before either stamp.
        if (!touched.Contains(target)) { touched.Add(target); snaps[target] = EnsureMaskSnapshot(rt); }
        DrawWholeImage(win, rt, hit.collider.transform.localToWorldMatrix, mesh, submesh, camVP, camFwd, camPos,
            hit.point, hitGo, occGateMode);
    }

    /// Project the whole mark rect onto the mesh through OverlayProject.shader. The mark rect is placed at
    /// the window's screen centre with its size and rotation; the brush radius covers the larger side;
    /// _Tiled selects tiling. The angle cutoff and the depth band / occlusion gate apply unless the
    /// angle cutoff is off.
    void DrawWholeImage(ReferenceImageWindow win, RenderTexture rt, Matrix4x4 modelMatrix, Mesh mesh, int submesh,
        Matrix4x4 camVP, Vector3 camForward, Vector3 camPos, Vector3 hitPoint, GameObject hitGo, float occGateMode)
    {
        if (!EnsureProjectMaterial()) return;
        Texture2D tex = win.GetPaintTexture(); if (tex == null) return;
        if (!win.GetScreenRect(out Vector2 windowCenter, out Vector2 s, out float angle)) return;

        float angleCos = brushAngle != null ? brushAngle.MaxAngleCos() : 0f;
        // A negative cosine marks the angle cutoff as off, which also disables the depth band and
        // occlusion gate.
        bool angleOff = angleCos < 0f;

        projectMaterial.SetTexture("_MainTex", tex);
        projectMaterial.SetMatrix("_CamVP", camVP);
        Rect v = viewCamera.pixelRect;
        projectMaterial.SetVector("_ViewportRect", new Vector4(v.x, v.y, v.width, v.height));
        projectMaterial.SetVector("_ImageCenter", new Vector4(windowCenter.x, windowCenter.y, 0f, 0f));
        // Image size and orientation drive the shader's mapping, so the projected mark matches the
        // screen mark.
        projectMaterial.SetVector("_ImageSize", new Vector4(Mathf.Max(1f, s.x), Mathf.Max(1f, s.y), 0f, 0f));
        projectMaterial.SetFloat("_ImageRot", -angle * Mathf.Deg2Rad);
        projectMaterial.SetFloat("_WholeImage", 1f);
        projectMaterial.SetVector("_BrushPos", new Vector4(windowCenter.x, windowCenter.y, 0f, 0f));
        // Radius covers the larger side so the brush falloff never clips the rectangle.
        projectMaterial.SetFloat("_BrushRadius", Mathf.Max(s.x, s.y));
        projectMaterial.SetFloat("_BrushHardness", 1f);
        projectMaterial.SetFloat("_Tiled", win.tiled ? 1f : 0f);
        projectMaterial.SetFloat("_Opacity", brushSettings != null ? Mathf.Clamp01(brushSettings.opacity) : 1f);
        projectMaterial.SetFloat("_DetailMode", win.detailMode ? 1f : 0f);
        projectMaterial.SetFloat("_DetailThreshold", Mathf.Clamp01(win.detailThreshold));
        projectMaterial.SetVector("_CamForward", camForward);
        projectMaterial.SetFloat("_MaxAngleCos", angleCos);
        float depthBand = 0f;
        if (!angleOff && occlusionFrontFraction > 0f)
        {
            // Band width follows the object's VIEW-space depth extent (small for thin/flat boards).
            float viewDepth = ObjectViewDepth(hitGo, camForward);
            // E.g. fraction 0.6 on an object 2 units deep gives a band of 1.2 units around the hit
            // depth; zero depth gives no band.
            depthBand = viewDepth > 0f ? occlusionFrontFraction * viewDepth : 0f;
        }
        // Depth of the hit along the view axis, the centre of the depth band.
        float hitDepth = Vector3.Dot(hitPoint - camPos, camForward);
        projectMaterial.SetVector("_CamPos", camPos);
        projectMaterial.SetFloat("_HitDepth", hitDepth);
        projectMaterial.SetFloat("_DepthBand", depthBand);
        // Mode 1 or 2 tells the shader which pass is drawing; 0 turns the gate off when it isn't
        // live or the angle cutoff is off.
        projectMaterial.SetFloat("_OccGateMode", !angleOff && lastOccGateLive ? occGateMode : 0f);

        RenderTexture prev = RenderTexture.active;
        // DrawMeshNow draws into the active target, so the previous one is restored straight
        // after.
        RenderTexture.active = rt;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, modelMatrix, submesh);
        RenderTexture.active = prev;
        // Mips go stale after drawing into level 0, so they are rebuilt.
        if (rt.useMipMap) rt.GenerateMips();
    }

    /// Conservative extent of the hit object's renderer bounds along the view direction (2 × sum of
    /// |bounds.extents · camFwd|). Small for thin/flat boards; ~width for a sphere/ball.
    static float ObjectViewDepth(GameObject go, Vector3 camForward)
    {
        if (go == null) return 0f;
        Renderer r = go.GetComponent<Renderer>();
        if (r == null) return 0f;
        Vector3 e = r.bounds.extents;
        // Projects the axis-aligned box half-extents onto the view axis; e.g. extents (1,1,0.05)
        // viewed along z give 0.05, doubled to 0.1.
        float viewExtent = Mathf.Abs(e.x * camForward.x) + Mathf.Abs(e.y * camForward.y) + Mathf.Abs(e.z * camForward.z);
        return 2f * viewExtent;
    }

    /// Snapshot a layer RT for the mask restore after the stamp — returns null when there is no mask,
    /// so the hot path stays copy-free. The caller releases it with RenderTexture.ReleaseTemporary.
    RenderTexture EnsureMaskSnapshot(RenderTexture rt)
    {
        // Without any mask there is nothing to restore, so no copy is made.
        if (paintMask == null || !paintMask.HasAnyMask || rt == null) return null;
        RenderTexture snap = RenderTexture.GetTemporary(rt.descriptor);
        Graphics.Blit(rt, snap);
        return snap;
    }

    /// Auto seam fix follows the brush's setting, else the user preference.
    bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    /// Raycast on the paint mask that skips hits on ghost-hidden colliders and hidden submeshes, so a
    /// click lands on whatever the cursor sees.
    bool RaycastVisible(Ray ray, out RaycastHit hit)
    {
        int mask = OrientationGizmo.PaintRaycastMask();
        bool hasGhosts = meshGhoster != null && meshGhoster.HasHidden;
        SubmeshVisibilityController svc = paintEngine != null ? paintEngine.submeshVisibility : null;
        bool hasSvc = svc != null && svc.HasHidden;
        // Fast path: with nothing hidden the nearest hit is the visible one.
        if (!hasGhosts && !hasSvc) return Physics.Raycast(ray, out hit, float.PositiveInfinity, mask);
        hit = default;
        RaycastHit[] hits = Physics.RaycastAll(ray, float.PositiveInfinity, mask);
        if (hits == null || hits.Length == 0) return false;
        // RaycastAll returns hits in no set order, so they are sorted nearest-first before
        // skipping hidden ones.
        System.Array.Sort(hits, CompareHitDistance);
        for (int i = 0; i < hits.Length; i++)
        {
            if (hasGhosts && meshGhoster.IsHitHidden(hits[i])) continue;
            if (hasSvc && svc.IsHitOnHiddenSubmesh(hits[i])) continue;     // hidden submesh of a VISIBLE collider
            hit = hits[i];
            return true;
        }
        return false;
    }

    static int CompareHitDistance(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); }

    XDPaint.PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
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

    bool EnsureProjectMaterial()
    {
        if (projectMaterial != null) return true;
        Shader sh = Shader.Find("Hidden/SMP/OverlayProject");
        if (sh == null)
        {
            Debug.LogError("[ReferenceDecalStamp] Shader 'Hidden/SMP/OverlayProject' not found. Add Assets/Resources/Shaders/" +
                           "OverlayProject.shader to the build (Always Included Shaders).");
            return false;
        }
        // Hidden and not saved; destroyed by hand in OnDestroy.
        projectMaterial = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    void OnDestroy()
    {
        if (projectMaterial != null) Destroy(projectMaterial);
    }
}
