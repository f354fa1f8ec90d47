using System.Collections.Generic;
using XDPaint;
using XDPaint.Tools.Raycast.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;

// Paints straight into the model through a reference window (Reference Paint mode).
// On mouse press over the model we raycast against the real mesh, project the
// reference window's image onto the hit surface from the view camera, write it into
// the model's active layer through its XDPaint PaintManager and commit on release.
public class ReferenceProjectionPainter : MonoBehaviour
{
    [Header("Wiring")]
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public DecalSettings brushSettings;
    public BrushAngleCutoff brushAngle;          // optional: grazing-angle discard (the ∠ slider)
    public DecalBrushController seamFixBrush;    // reused for the dilate toggle + size
    public ReferenceImageController controller;
    public PaintInputBlocker paintInputBlocker;
    public MeshGhoster meshGhoster;
    public PaintMask paintMask;                  // optional: mask paint-protection
    public GhostMirrorDebug ghostMirrorDebug;    // optional: on-screen ghost-mirror proof
    public SymmetrySettings symmetry;            // shared X / Y / Z symmetry
    public StrokeDepthLock depthLock;            // optional: locks a mark to the first depth
    public PaintOccluderGate occluderGate;       // SHARED painted-occluder gate (PaintOccluderGate)
    // True only while the occluder gate is bound and ready for the current frame.
    public bool lastOccGateLive;

    [Header("Occlusion")]
    public float occlusionDepthBandRadii = 3f;   // depth band = brush radius * this (world units)

    private Material projectMaterial;
    private float lastRadiusPx = 32f;
    private readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>();
    private readonly Dictionary<PaintManager, RenderTexture> maskSnaps = new Dictionary<PaintManager, RenderTexture>();
    private readonly List<PaintMirrorCandidate> mirrorScratch = new List<PaintMirrorCandidate>();
    private bool strokePainting;
    private bool cameraLocked;
    private Vector2 lastPaintScreen;

    private void Update()
    {
        if (controller == null) return;
        ReferenceImageWindow win = controller.activeOverlayWindow;
        if (win == null)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        // Mask Paint is active — let the mask system own the mouse, so we don't also
        // project paint onto the model while marking/erasing the stencil.
        // Also bail while the ghost, face or mesh-group export tool owns the mouse,
        // closing any in-progress stroke first.
        if (paintMask != null && paintMask.maskEditMode)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }
        if (paintInputBlocker != null && paintInputBlocker.ghostToolActive)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }
        if (paintInputBlocker != null && paintInputBlocker.faceToolActive)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }
        if (paintInputBlocker != null && paintInputBlocker.meshGroupExportActive)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        if (paintEngine == null || layerManager == null)
        {
            return;
        }

        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }
        if (viewCamera == null)
        {
            return;
        }

        if (!PointerInput.HasDevice())
        {
            return;
        }

        var panel = win.uiDocument != null && win.uiDocument.rootVisualElement != null
            ? win.uiDocument.rootVisualElement.panel : null;
        if (panel == null)
        {
            return;
        }

        Vector2 screenPos = PointerInput.Position();
        // UI Toolkit panels measure Y from the top while the pointer measures from the bottom, so
        // Y is flipped before picking. Without the flip, picks near the top and bottom edges hit
        // the wrong element.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        VisualElement picked = panel.Pick(panelPos);
        // The window's own root counts as not over the overlay, so a press over the transparent
        // window body still paints and only real controls such as buttons and handles block it.
        bool overOverlay = picked != null && picked != win.root;

        // Ignore strokes over the orbit camera's navigation-gizmo buttons (and its
        // reserved footprint) — that's a camera control, not paint.
        OrbitCamera orbit = appManager != null ? appManager.orbitCamera : null;
        bool overNavGizmo = orbit != null && (orbit.paintSuppressedByNav || orbit.IsInMagicArea(screenPos));
        // A stroke starts only on a press that lands on the model. Drags that begin over the
        // overlay, the nav gizmo or empty space never paint, because strokePainting stays false.
        if (PointerInput.WasPressedThisFrame() && !overOverlay && !overNavGizmo)
        {
            if (depthLock != null) depthLock.ArmStroke();   // fresh stroke — re-acquires the depth lock
            // The depth lock is armed before the first projection, so this press's own hit sets
            // the depth that later samples in the stroke are gated against.
            if (ProjectPaintAt(screenPos))
            {
                strokePainting = true;
                lastPaintScreen = screenPos;
                LockCamera(true);
                win.AutoRecordCameraRelationshipOnFirstUse();
                RenderPainted();
            }
            else if (depthLock != null)
            {
                depthLock.EndStroke();                      // press missed the model — no stroke started
            }
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            // Each frame paints from the last painted position, not the last raw one, so samples
            // chain without gaps even when frames skip.
            PaintSegment(lastPaintScreen, screenPos);
            lastPaintScreen = screenPos;
            RenderPainted();
        }
        if (PointerInput.WasReleasedThisFrame() && !PointerInput.IsPressed() && strokePainting)
        {
            // The release point is painted before committing, so the final drag segment is not
            // lost.
            PaintSegment(lastPaintScreen, screenPos);
            CommitPaint();
            LockCamera(false);
            if (depthLock != null) depthLock.EndStroke();   // stroke over — release the depth lock
        }
    }

    private void OnDisable()
    {
        // A stroke left open when the component is disabled is still committed, so written texels
        // are kept and the mask snapshots are freed.
        if (strokePainting)
        {
            CommitPaint();
        }
        LockCamera(false);
    }

    private void LockCamera(bool on)
    {
        // Only a real change of state is written to the orbit camera, so repeated unlock calls
        // every frame leave its blockInput alone.
        if (on == cameraLocked)
        {
            return;
        }
        cameraLocked = on;
        if (appManager != null && appManager.orbitCamera != null)
        {
            appManager.orbitCamera.blockInput = on;
        }
    }

    // Interpolate between the previous and current pointer positions so fast strokes
    // don't leave gaps. Sub-step spacing relative to brush size.
    private void PaintSegment(Vector2 from, Vector2 to)
    {
        // Sub-step spacing is half the on-screen radius but never below 6 px. For a 40 px radius
        // that is 20 px, so a 100 px move gives 5 samples. The segment count is capped at 1024.
        float step = Mathf.Max(6f, lastRadiusPx * 0.5f);
        int segments = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(from, to) / Mathf.Max(0.5f, step)), 1, 1024);
        for (int i = 1; i <= segments; i++)
        {
            Vector2 p = Vector2.Lerp(from, to, i / (float)segments);
            ProjectPaintAt(p);
        }
    }

    // Raycast from the view camera, find which PaintManager's mesh we hit and
    // project the reference texture into that manager's active layer. Returns true
    // only when something was actually painted (so a stroke starts on a real hit
    // and not on a click that missed the model).
    private bool ProjectPaintAt(Vector2 screenPos)
    {
        ReferenceImageWindow win = controller != null ? controller.activeOverlayWindow : null;
        if (win == null)
        {
            return false;
        }

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Vector3 camForward = viewCamera.transform.forward;
        Vector3 camPos = viewCamera.transform.position;

        // Refresh the painted-occluder cache for this frame.
        if (occluderGate == null) occluderGate = PaintOccluderGate.Resolve(this);
        lastOccGateLive = occluderGate != null && occluderGate.EnsureForFrame();

        // Primary pass: the nearest visible surface point.
        bool didPaint = false;

        // A negative triangleIndex means the collider is not a MeshCollider, so no submesh or UV
        // surface can be found and the hit is ignored.
        bool hit = RaycastVisible(ray, out RaycastHit info)
            && info.triangleIndex >= 0;

        if (hit)
        {
            // The depth lock can reject a hit that jumped to another surface depth mid-stroke. The
            // primary pass then paints nothing, but the mirror pass still runs.
            if (!StrokeDepthLock.Gate(depthLock, info.point, info.normal,
                (brushSettings != null ? brushSettings.radius : 0.25f)))
            {
                hit = false;
            }
        }

        if (hit)
        {
            GameObject hitGo = info.collider != null ? info.collider.gameObject : null;
            Mesh hitMesh = GetHitMesh(info);
            if (hitGo != null && hitMesh != null)
            {
                int submesh = SubMeshFromTriangle(hitMesh, info.triangleIndex);
                PaintManager pm = ResolvePaintManager(hitGo, submesh);
                if (pm != null)
                {
                    RenderTexture target = layerManager.GetActiveLayerRenderTexture(pm);
                    if (target != null)
                    {
                        EnsureMaskSnapshot(pm, target);

                        // The radius is stored so PaintSegment spaces its sub-steps by the brush
                        // size of the last hit.
                        lastRadiusPx = ScreenRadiusPx(info.point);
                        DrawProjection(win, target, info.collider.transform.localToWorldMatrix, hitMesh, submesh, camVP, camForward, camPos, screenPos, info.point, lastRadiusPx, 1f);

                        paintedPms.Add(pm);
                        didPaint = true;
                    }
                }
            }
        }

        // Mirror pass: duplicate the stroke across the chosen symmetry planes using
        // the candidates from PaintGate.MirrorCandidates, projected through the
        // reflected camera matrix, forward and position.
        if (symmetry != null && symmetry.CanMirror())
        {
            float mRadius = brushSettings != null ? Mathf.Max(0f, brushSettings.radius) : 0f;
            // The mirror pass runs even when the primary ray missed. In that case info is default,
            // and only hidden candidates are skipped, because those need the primary hit.
            int mirrorCount = PaintGate.MirrorCandidates(paintEngine, symmetry, viewCamera, ray,
                info, mRadius, mirrorScratch);
            // Mirror writes use the camera reflected across the symmetry plane. The reference
            // image then lands mirrored, as if seen from the opposite side.
            Matrix4x4 effVP = camVP * symmetry.ReflectionMatrix();
            Vector3 effFwd = symmetry.MirrorDirection(camForward);
            Vector3 effPos = symmetry.MirrorPoint(camPos);

            int ghostVis = 0;
            string overlaySeen = "";
            for (int i = 0; i < mirrorCount; i++)
            {
                PaintMirrorCandidate c = mirrorScratch[i];
                if (!c.hidden)
                {
                    // Visible mirror candidate: project onto the surface it hit.
                    RaycastHit mInfo = c.hit;
                    Mesh mMesh = PaintGate.HitMesh(mInfo);
                    if (mMesh != null)
                    {
                        RenderTexture mTarget = layerManager.GetActiveLayerRenderTexture(c.pm);
                        if (mTarget != null)
                        {
                            EnsureMaskSnapshot(c.pm, mTarget);
                            Vector3 mirrorWorld = symmetry.MirrorPoint(mInfo.point);
                            Vector2 mScreen = (Vector2)viewCamera.WorldToScreenPoint(mirrorWorld);
                            DrawProjection(win, mTarget, mInfo.collider.transform.localToWorldMatrix,
                                mMesh, PaintGate.SubmeshOf(mMesh, mInfo.triangleIndex), effVP, effFwd, effPos, mScreen, mInfo.point, ScreenRadiusPx(mirrorWorld), 2f);
                            paintedPms.Add(c.pm);
                            didPaint = true;
                        }
                    }
                }
                else if (hit && ProjectGhostMirrorOnto(win, c, info, effVP, effFwd, effPos))
                {
                    // Hidden mirror candidate: painted through the ghost/hidden faces mesh.
                    ghostVis++;
                    string tag = c.ghostFaces ? (c.eyeHidden ? "ghost+eye" : "ghost") : "eye";
                    overlaySeen += (overlaySeen.Length > 0 ? "; " : "") + c.index + "(" + tag + ")";
                    didPaint = true;
                }
            }

            // Report the hidden-mirror state to the on-screen debug display.
            if (hit && symmetry.paintsHidden && ghostMirrorDebug != null
                && PaintGate.Instance != null)
            {
                ghostMirrorDebug.ReportGhostMirror(
                    PaintGate.Instance.lastMirrorHiddenCandidates, ghostVis,
                    PaintGate.Instance.lastMirrorPoint, "overlay idx: " + overlaySeen);
            }
        }
        return didPaint;
    }

    // Projects a hidden mirror candidate onto its manager's active layer, drawing
    // through the dilated mesh when the candidate is eye-hidden and through the
    // hidden-faces mesh otherwise. Occlusion mode 0 is used for these writes.
    private bool ProjectGhostMirrorOnto(ReferenceImageWindow win,
        PaintMirrorCandidate c, RaycastHit primaryHit,
        Matrix4x4 effVP, Vector3 effFwd, Vector3 effPos)
    {
        if (c == null || c.pm == null || layerManager == null || meshGhoster == null)
        {
            return false;
        }
        RenderTexture target = layerManager.GetActiveLayerRenderTexture(c.pm);
        if (target == null)
        {
            return false;
        }
        Mesh mesh = c.eyeHidden
            ? MeshGhoster.DilateMeshFor(c.renderMesh)
            : meshGhoster.GetHiddenFacesMesh(c.renderMesh);
        if (mesh == null)
        {
            return false;
        }

        // The brush centre and radius come from the primary hit's screen position, because the
        // hidden mirror point has no visible screen spot of its own.
        Vector2 mScreen = (Vector2)viewCamera.WorldToScreenPoint(primaryHit.point);
        float radiusPx = ScreenRadiusPx(primaryHit.point);
        EnsureMaskSnapshot(c.pm, target);
        DrawProjection(win, target, c.pm.gameObject.transform.localToWorldMatrix,
            mesh, c.pm.SubMesh, effVP, effFwd, effPos, mScreen, c.point, radiusPx, 0f);
        paintedPms.Add(c.pm);
        return true;
    }

    // Paint raycast from the camera. While hidden submeshes (meshGhoster.HasHidden)
    // or hidden faces (submeshVisibility.HasHidden) exist, all hits along the ray are
    // sorted near-to-far and the nearest one not on a hidden part is returned, so
    // paint always lands on the visible model.
    private bool RaycastVisible(Ray ray, out RaycastHit hit)
    {
        int mask = OrientationGizmo.PaintRaycastMask();
        bool ghostHidden = meshGhoster != null && meshGhoster.HasHidden;
        SubmeshVisibilityController visibility = paintEngine != null ? paintEngine.submeshVisibility : null;
        bool facesHidden = visibility != null && visibility.HasHidden;
        // The single-hit raycast is used only when nothing is hidden. Otherwise hidden parts still
        // have colliders and would catch the ray first.
        if (!ghostHidden && !facesHidden)
        {
            return Physics.Raycast(ray, out hit, Mathf.Infinity, mask);
        }

        hit = default(RaycastHit);
        RaycastHit[] all = Physics.RaycastAll(ray, Mathf.Infinity, mask);
        if (all == null || all.Length == 0)
        {
            return false;
        }

        // RaycastAll returns hits in no set order, so they are sorted near to far before the first
        // visible hit is picked.
        System.Array.Sort(all, CompareHitDistance);
        for (int i = 0; i < all.Length; i++)
        {
            if (ghostHidden && meshGhoster.IsHitHidden(all[i]))
            {
                continue;
            }
            if (facesHidden && visibility.IsHitOnHiddenSubmesh(all[i]))
            {
                continue;
            }
            hit = all[i];
            return true;
        }
        return false;
    }

    private static int CompareHitDistance(RaycastHit a, RaycastHit b)
    {
        return a.distance.CompareTo(b.distance);
    }

    // Projects the reference texture onto the hit surface: the shader draws the
    // reference image into the existing target in place (no clear), so the model's
    // paint stays as the underlay. camVP/camForward/camPos are the effective camera
    // (reflected for mirror passes).
    private void DrawProjection(ReferenceImageWindow win, RenderTexture rt, Matrix4x4 modelMatrix, Mesh mesh, int submesh, Matrix4x4 camVP, Vector3 camForward, Vector3 camPos, Vector2 brushScreen, Vector3 hitPoint, float radiusPx, float occGateMode)
    {
        if (!EnsureProjectMaterial())
        {
            return;
        }

        var tex = win.GetPaintTexture();
        if (tex == null)
        {
            return;
        }

        Vector2 center, size;
        float rot;
        if (!win.GetScreenRect(out center, out size, out rot))
        {
            return;
        }

        // Opacity, hardness and tiling are set on every draw because one shared material serves
        // primary, mirror and ghost passes, each with different matrices.
        projectMaterial.SetTexture("_MainTex", tex);
        projectMaterial.SetMatrix("_CamVP", camVP);
        var vp = viewCamera.pixelRect;
        projectMaterial.SetVector("_ViewportRect", new Vector4(vp.x, vp.y, vp.width, vp.height));
        projectMaterial.SetVector("_ImageCenter", new Vector4(center.x, center.y, 0, 0));
        projectMaterial.SetVector("_ImageSize", new Vector4(Mathf.Max(1f, size.x), Mathf.Max(1f, size.y), 0, 0));
        // The window rotation is negated and turned into radians to undo its on-screen rotation
        // when sampling the image.
        projectMaterial.SetFloat("_ImageRot", -rot * Mathf.Deg2Rad);
        projectMaterial.SetVector("_BrushPos", new Vector4(brushScreen.x, brushScreen.y, 0, 0));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_BrushHardness", 0.5f);
        projectMaterial.SetFloat("_Tiled", win.tiled ? 1f : 0f);
        projectMaterial.SetFloat("_Opacity", PaintOpacity());
        projectMaterial.SetFloat("_DetailMode", win.detailMode ? 1f : 0f);
        projectMaterial.SetFloat("_DetailThreshold", Mathf.Clamp01(win.detailThreshold));
        projectMaterial.SetVector("_CamForward", camForward);

        // Grazing-angle cutoff (the ∠ slider).
        float maxAngleCos = brushAngle != null ? brushAngle.MaxAngleCos() : 0f;
        projectMaterial.SetFloat("_MaxAngleCos", maxAngleCos);

        // Occlusion inputs: camera-space depth of the hit and the depth band
        // (brush radius * occlusionDepthBandRadii).
        float hitDepth = Vector3.Dot(hitPoint - camPos, camForward);
        float pMask = (brushSettings != null ? brushSettings.radius : 0.25f);
        // A band multiplier of zero or below turns the depth band off. With radius 0.25 and the
        // default 3, the band is 0.75 world units.
        float bandWorld = occlusionDepthBandRadii > 0f ? pMask * occlusionDepthBandRadii : 0f;
        projectMaterial.SetVector("_CamPos", camPos);
        projectMaterial.SetFloat("_HitDepth", hitDepth);
        projectMaterial.SetFloat("_DepthBand", bandWorld);
        // The gate mode is passed only while a live gate is bound; otherwise mode 0.
        projectMaterial.SetFloat("_OccGateMode", lastOccGateLive ? occGateMode : 0f);

        RenderTexture prev = RenderTexture.active;
        // The render target is saved and restored around DrawProjection so other rendering this
        // frame keeps its own target.
        RenderTexture.active = rt;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, modelMatrix, submesh);
        RenderTexture.active = prev;

        // A direct draw leaves the lower mips stale, so they are rebuilt or the painted layer
        // would show old content at a distance.
        if (rt.useMipMap)
        {
            rt.GenerateMips();
        }
    }

    private float PaintOpacity()
    {
        return brushSettings != null ? Mathf.Clamp01(brushSettings.opacity) : 1f;
    }

    private float ScreenRadiusPx(Vector3 hitPoint)
    {
        float radius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 center = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 edge = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * radius);
        // The radius is measured along the camera's right axis at the hit depth, so it shrinks
        // with distance. A 4 px floor keeps far strokes visible.
        return Mathf.Max(4f, Vector2.Distance(center, edge));
    }

    // Live mask pass: restores masked texels of the active layer from the per-target
    // pre-stroke snapshot, in place, after every write during the stroke.
    private void ApplyMaskLive(PaintManager pm)
    {
        if (paintMask == null || pm == null) return;
        if (!maskSnaps.TryGetValue(pm, out RenderTexture snap) || snap == null) return;
        RenderTexture target = layerManager != null ? layerManager.GetActiveLayerRenderTexture(pm) : null;
        if (target != null) paintMask.RestoreMasked(pm, snap, target);
    }

    // All target textures get updated live; the XDPaint managers then render the result.
    private void RenderPainted()
    {
        foreach (var pm in paintedPms)
        {
            if (pm == null || !pm.Initialized)
            {
                continue;
            }
            // The mask is restored before Render so protected texels never show paint, even
            // briefly, during the stroke.
            ApplyMaskLive(pm);
            pm.Render();
        }
    }

    private void CommitPaint()
    {
        if (depthLock != null) depthLock.EndStroke();   // stroke over — release the depth lock
        bool autoFix = AutoSeamFixEnabled();
        foreach (var pm in paintedPms)
        {
            if (layerManager == null || pm == null)
            {
                continue;
            }
            RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
            if (autoFix)
            {
                Mesh dilateMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && dilateMesh != null)
                {
                    // Seam dilation runs once per stroke at commit, not per sample, to keep
                    // dragging cheap.
                    PaintIn3D.CwDilate.Dilate(rt, dilateMesh, 0, UserPreferences.GetSeamFixSize(), pm.SubMesh);
                }
            }
            // Mask Paint protection runs LAST on the committed target — after
            // dilation, so the seam-fix never spreads paint back under the mask.
            if (paintMask != null && rt != null && maskSnaps.TryGetValue(pm, out RenderTexture snap) && snap != null)
            {
                paintMask.RestoreMasked(pm, snap, rt);
            }
            layerManager.CommitActiveLayer(pm);
        }
        // Temporary snapshots must be released after every commit or the RenderTexture pool grows
        // with each stroke.
        ReleaseMaskSnaps();
        paintedPms.Clear();
        strokePainting = false;
    }

    private bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null)
        {
            return seamFixBrush.autoSeamFix;
        }
        // The saved preference applies only when no seam-fix brush is wired. Its default is true.
        return UserPreferences.GetAutoSeamFix(true);
    }

    // Per-target snapshot of the layer content as of first touch this stroke,
    // before this stroke's first write. Only taken while a mask exists.
    private void EnsureMaskSnapshot(PaintManager pm, RenderTexture rt)
    {
        if (paintMask == null || !paintMask.HasAnyMask || pm == null || rt == null) return;
        // Only the first touch per manager is snapshotted. Later writes in the same stroke must
        // not overwrite the pre-stroke content that the mask restores from.
        if (maskSnaps.ContainsKey(pm)) return;
        RenderTexture snap = RenderTexture.GetTemporary(rt.descriptor);
        Graphics.Blit(rt, snap);
        maskSnaps[pm] = snap;
    }

    private void ReleaseMaskSnaps()
    {
        foreach (var kv in maskSnaps)
        {
            if (kv.Value != null) RenderTexture.ReleaseTemporary(kv.Value);
        }
        maskSnaps.Clear();
    }

    private bool EnsureProjectMaterial()
    {
        if (projectMaterial != null)
        {
            return true;
        }

        Shader shader = Shader.Find("Hidden/SMP/OverlayProject");
        if (shader == null)
        {
            Debug.LogError("[ReferenceProjectionPainter] Shader 'Hidden/SMP/OverlayProject' not found. "
                + "Add Assets/Shaders/OverlayProject.shader to the build (Always Included Shaders).");
            return false;
        }
        projectMaterial = new Material(shader);
        // HideAndDontSave keeps this runtime material out of scenes and saves, so OnDestroy must
        // destroy it by hand.
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    private PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        return PaintGate.Resolve(paintEngine, hitGo, submesh);
    }

    // The mesh the raycast actually hit, so triangleIndex / submesh mapping
    // match the real surface the strokes should project onto.
    private static Mesh GetHitMesh(RaycastHit hit)
    {
        return PaintGate.HitMesh(hit);
    }

    // Triangle index → the submesh it belongs to.
    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        return PaintGate.SubmeshOf(mesh, triangleIndex);
    }

    private void OnDestroy()
    {
        if (projectMaterial != null)
        {
            Destroy(projectMaterial);
        }
    }
}
