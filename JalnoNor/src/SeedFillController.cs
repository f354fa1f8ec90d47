/*
 * Turns a click, or a press-drag-release while the gradient is in Drag fill mode, into a fill on
 * the painted model, and builds the mode toolbar that picks how the fill is shaped. In Color mode,
 * CaptureUnlit renders the active paint managers' renderers into a downscaled readable texture,
 * Flood grows a 4-connected coverage from the seed pixel, ApplyOverFill widens it, and
 * BuildMaskTexture turns it into the screen mask the layer manager paints through. Islands, Model
 * and Mesh modes skip the capture and hand whole mesh pieces to the layer manager's component
 * fills. Every fill path then branches the same way: mask authoring, armed material, gradient,
 * texture fill, or plain brush colour, followed by the plain-fill channel fan-out, with multi-step
 * fills wrapped in one undo group. Poly and Groove only arm their own controllers. The
 * gradient-drag fields hold the press state from press to release, and the mode, tolerance and
 * over-fill values persist through UserPreferences.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using XDPaint;
using Object = UnityEngine.Object;

/// <summary>
/// Flood-fills the model under the click in one of six modes. The Color flood runs on a
/// downscaled unlit capture of the model's own meshes, so every fill follows the rendered
/// silhouette; the resulting screen mask is handed to the layer manager to paint.
/// Islands, Model and Mesh modes fill whole mesh pieces; Poly and Groove hand the pointer
/// to their own controllers.
/// </summary>
public class SeedFillController : MonoBehaviour
{
    /// <summary>
    /// Update does nothing unless this reports the Painting state.
    /// </summary>
    public AppManager appManager;
    /// <summary>
    /// Every projection, raycast and the capture render go through this camera; Update and
    /// FillComponentList fall back to Camera.main while it is unset.
    /// </summary>
    public Camera viewCamera;
    /// <summary>
    /// Supplies the paint raycast, the brush colour, the undo grouping, the hidden-layer gate and
    /// the list of active paint managers the capture and the component gathers walk.
    /// </summary>
    public PaintEngine paintEngine;
    /// <summary>
    /// Required by Update: without it no fill path runs.
    /// </summary>
    public LayerManager layerManager;
    /// <summary>
    /// Its rotating, recentering and navigation-suppression flags mark the camera busy, and its
    /// magic area rejects presses that start inside it.
    /// </summary>
    public OrbitCamera orbitCamera;
    /// <summary>
    /// SetActive mirrors the tool state into this blocker, and while it reports ToolsDormant every
    /// press is dropped.
    /// </summary>
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;            // the main app document
    public DecalSettings settings;           // target alpha, texture fill and tint settings
    public ModelOpacityController modelOpacity;
    public UIThemeController theme;
    public GradientManager gradientManager;
    public BrushAngleCutoff brushAngle;        // angle cutoff for the whole-piece fills
    public ConnectedSelectController connectedSelect; // the Connected "Select" controller
    public MeshComponentResolver components;   // raycast hit -> mesh piece
    public SymmetrySettings symmetry;          // mirror settings; fill re-applies at the mirrored position
    public SubmeshSelectionController submeshSelection; // selected mesh for the Mesh fill mode
    public bool islandsFollowCurves = true;   // passed to the within-angle piece resolve: follow curves instead of the seed angle
    public bool logIslandFill = true;            // diagnostic trace of the Islands click (see LogIslandFill)
    public PolygonFillController polygonFill;    // mode 2 owns its own pointer handling
    public GrooveFlowController grooveFlow;      // mode 5: paint runs down the mesh's own grooves
    public PaintMask paintMask;                  // while mask edit mode is on, fills write the mask instead of paint
    public MaterialBucketFill materialFill;      // armed Materials row: bucket-click fills with it

    // True only while a Materials row is actually armed.
    public bool MaterialArmed() { return materialFill != null && materialFill.Applies(); }

    // Plain-fill companion channels. No-op when absent or disarmed, so a project with no Plain
    // library behaves exactly as before.
    public PlainFillChannels plainFill;
    public bool CoversChannels() { return plainFill != null && plainFill.Applies(); }
    // The colour (albedo) channel is not painted when the plain fill suppresses it.
    public bool ColorFillSuppressed() { return plainFill != null && plainFill.AlbedoSuppressed(); }

    // Diagnostic trace of which rule resolved the Islands piece.
    void LogIslandFill(MeshComponentResolver.HitComponent hc, bool angleLimited)
    {
        if (!logIslandFill) return;
        string rule = !angleLimited ? "whole piece (Skip Steep Faces OFF)"
                    : islandsFollowCurves ? "crease (follows curves)"
                    : "seed angle (old)";
        Debug.Log("[IslandFill] tris=" + (hc != null ? hc.TriangleCount : 0)
            + " rule=" + rule
            + " maxAngle=" + (brushAngle != null ? brushAngle.maxAngleDegrees.ToString("0") : "-")
            + " renderer=" + (hc != null && hc.renderer != null ? hc.renderer.name : "none"));
    }
    /// <summary>
    /// 0 Color, 1 Islands, 2 Poly, 3 Model, 4 Mesh, 5 Groove, matching the toolbar buttons; loaded
    /// from preferences when the bar is first built and saved by SetMode.
    /// </summary>
    public int mode = 0;
    public const int ModeGroove = 5; // Groove mode: click a panel line -> paints the length of that groove (see GrooveFlowController)
    /// <summary>
    /// Clamped to 0..1 both here in SetTolerance and again inside Flood, and only read when the
    /// flood runs in Color mode.
    /// </summary>
    public float tolerance = 0.15f; // color distance allowed around the seed color, 0..1
    /// <summary>
    /// Scales the capture so its longest side fits this size and never scales up: a 1920x1080
    /// viewport gives a scale of 1024/1920 and a 1024x576 capture.
    /// </summary>
    public int maxCaptureDim = 1024; // longest side of the flood capture, in pixels
    /// <summary>
    /// Resolved lazily by ColorMatch, which finds or adds the component on this object.
    /// </summary>
    public SeedFillColorMatch colorMatch; // color distance used by the Color flood
    /// <summary>
    /// Forwarded as the occlusion flag of the mask-based screen fills; the connected-selection path
    /// always passes false instead.
    /// </summary>
    public bool occlude = true;     // closest surface only vs every geometry behind
    public bool maskFlipY = false;  // flip the mask vertically when applying
    /// <summary>
    /// Scaled to 0..255 luminance in BleedAcrossEdges, so 0.12 rejects neighbours darker than about
    /// 30.6.
    /// </summary>
    public float edgeBleedInkFloor = 0.12f; // minimum luminance a neighbour needs to be bled into, 0..1
    /// <summary>
    /// Scaled the same way, so 0.06 lets a neighbour be up to about 15.3 luminance brighter than
    /// the pixel that pulls it in.
    /// </summary>
    public float edgeBleedSlack = 0.06f;    // how much brighter a neighbour may be than the pixel pulling it, 0..1
    /// <summary>
    /// Clamped to 1..255 in BleedAcrossEdges so the step count fits the byte depth map.
    /// </summary>
    public int edgeBleedMaxSteps = 4;       // cap on how far the bleed reaches, in capture pixels

    // How far the fill reaches past where the color match stopped. 0 = stop there, keep the
    // anti-aliasing. 1 = bleed across the anti-aliased edge. 2 and up = that many more pixels.
    public int overFill = 1;
    /// <summary>
    /// Also clamps the value loaded from preferences and every value the Over chip sets.
    /// </summary>
    public const int OverFillMax = 10; // upper bound of the Over chip
    /// <summary>
    /// Set by SetActive; Update returns at once while it is false, so no press is tracked.
    /// </summary>
    public bool seedFillActive = false;           // armed only while the tool is active

    /// <summary>
    /// Looked up once by EnsureUnlitShader and cached; stays null when no candidate shader is
    /// found, which makes every capture return null.
    /// </summary>
    Shader unlitShader;

    // ---------------------------------------------- gradient-drag state ----
    // With the Gradient switch ON a fill press turns into a drag (start color -> end color,
    // same as the brush). The preview is a line from the press point to the cursor; releasing
    // applies the gradient over the same set the click-fill would have filled.
    Vector2 pressScreen;
    /// <summary>
    /// With pressScreen, decides whether a release is a click: the release must come within 1
    /// second and 6 pixels of the press.
    /// </summary>
    float pressTime;
    /// <summary>
    /// Computed at press time so the release does not repeat the UI, camera and raycast checks.
    /// </summary>
    bool pressHitModel;           // the press would have fill-clicked a model
    /// <summary>
    /// True from an accepted gradient press until release or cancel; guards against a second press
    /// restarting the drag.
    /// </summary>
    bool gradDragging;
    /// <summary>
    /// The drag's start point, used for both the preview line and the gradient's first end.
    /// </summary>
    Vector2 gradDragStart;
    Texture2D gradDragMask;       // the press's flood mask (owned - destroyed at release)
    int gradDragSelMode = -1;     // 1 = connected selection, 2 = whole piece under the press, 0 = flood mask, -1 = component list (Model/Mesh modes)
    List<MeshComponentResolver.HitComponent> gradDragComps; // component path (Model/Mesh modes)
    // Piece path: the resolved piece under the press + its mirror twin (null when symmetry
    // is off or the reflection lands on the same piece).
    MeshComponentResolver.HitComponent gradDragPiece;
    MeshComponentResolver.HitComponent gradDragPieceMirror;

    // Camera state captured at the press, so a rotation mid-drag does not move the fill.
    Matrix4x4 gradMirrorVP;                  // piece path: VP * reflection - the twin's screen line
    /// <summary>
    /// Projection times view matrix captured at the press; the release maps the gradient's screen
    /// line through this, not through the current camera.
    /// </summary>
    Matrix4x4 gradCamVP;
    /// <summary>
    /// Viewport rect at the press, paired with gradCamVP so screen positions are read in the same
    /// frame of reference.
    /// </summary>
    Rect gradViewportRect;
    /// <summary>
    /// Camera forward at the press, handed to the screen-mask fills as the view direction.
    /// </summary>
    Vector3 gradCamForward;
    /// <summary>
    /// Taken from FillCullRefDir at the press, so the angle cull uses the surface under the press
    /// point rather than under the release point.
    /// </summary>
    Vector3 gradCullRefDir;       // fill cull reference direction at the press
    VisualElement gradPreview;   // the thin drag line
    /// <summary>
    /// Only set on the flood-mask path; handed to the plain-fill screen fan-out at release.
    /// </summary>
    Rect gradDragCoverRect;      // coverage bbox of the drag-start flood

    // ---------------------------------------------- toolbar ----
    VisualElement bar;
    /// <summary>
    /// All toolbar elements are created by EnsureBar and stay null until then; SetSegActive and the
    /// refresh methods check for null before touching them.
    /// </summary>
    Button colorBtn;
    Button geometryBtn;
    Button polyBtn;
    Button modelBtn;
    Button meshBtn;
    Button grooveBtn;
    VisualElement tolRow;
    /// <summary>
    /// Owns the Tolerance and Over chips and their popup; ticked every active frame through
    /// TickToolbar.
    /// </summary>
    PopupChipBar chipBar;
    VisualElement tolChip;
    VisualElement overChip;

    static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);

    // ------------------------------------------------------------------ public control
    public void SetActive(bool on)
    {
        // Turning on builds and shows the toolbar; turning off hides it and drops any pending
        // gradient drag, destroying its mask.
        seedFillActive = on;
        // The blocker gets the same flag so both sides agree on whether the fill tool holds the
        // pointer.
        if (paintInputBlocker != null) paintInputBlocker.seedFillToolActive = on;
        if (on) { EnsureBar(); ShowBar(); }
        else { HideBar(); CancelGradientDrag(); }
        // Re-evaluated on both transitions so Poly and Groove disarm when the tool turns off, not
        // only when the mode changes.
        ApplyPolyMode();
        ApplyGrooveMode();
    }

    // Poly draw-mode: armed while the tool is active in Poly mode; switching modes disarms.
    void ApplyPolyMode()
    {
        // True only when the tool is on and the mode is 2; any other mode or an inactive tool
        // disarms the polygon controller.
        if (polygonFill != null) polygonFill.SetActive(seedFillActive && mode == 2);
    }

    // Groove mode: armed while the tool is active in Groove mode; switching modes disarms.
    void ApplyGrooveMode()
    {
        // Same rule as ApplyPolyMode, for mode 5 and the groove controller.
        if (grooveFlow != null) grooveFlow.SetActive(seedFillActive && mode == ModeGroove);
    }

    void Update()
    {
        if (!seedFillActive) return;
        // Ticked before the mode checks so the chip popup keeps working in Poly and Groove modes
        // too.
        TickToolbar();
        if (mode == 2) return; // Poly owns the pointer through its own script
        if (mode == ModeGroove) return; // Groove owns the click through its own script
        // Outside the Painting state, or without the engine or layer manager, no press is tracked
        // at all.
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting ||
            paintEngine == null || layerManager == null) return;

        // Dormant: release any gradient-drag preview and ignore the press outright.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            // Clears pressHitModel too, so a release after the tools wake up cannot fire a fill
            // from a press made while dormant.
            CancelGradientDrag();
            pressHitModel = false;
            return;
        }

        // Retried every frame, so a camera tagged later is still picked up.
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return; // no pointer device yet

        Vector2 screenPos = PointerInput.Position();
        // Any camera motion or navigation suppression counts as busy; a busy camera makes a press
        // ineligible and cancels a running gradient drag.
        bool cameraBusy = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool startInMagic = orbitCamera != null && orbitCamera.IsInMagicArea(screenPos);

        // With the Gradient switch ON, a fill press becomes a drag (start color -> end color,
        // same as the brush): the preview is a line from the press to the cursor.
        if (!MaskAuthoring() && !MaterialArmed() && gradientManager != null && gradientManager.gradientOn
            && gradientManager.fillMode == GradientManager.FillMode.Drag)
        {
            // Mask authoring and an armed material keep the plain click path even while the
            // gradient is set to Drag.
            UpdateGradientDrag(screenPos, cameraBusy, startInMagic);
            return; // the click path below is replaced by the drag while gradient is on
        }
        CancelGradientDrag(); // gradient switched off mid-drag -> back to the plain click path

        // The press only records position and time; the fill happens on release, so a press that
        // turns into a drag never fills.
        if (PointerInput.WasPressedThisFrame())
        {
            pressScreen = screenPos;
            pressTime = Time.time;
            // A press is eligible only when the camera is idle, the point is outside the magic
            // area and no UI element is under it.
            bool eligible = !cameraBusy && !startInMagic && !IsPointerOverUI(screenPos);
            // whole-model and mesh modes don't need a model hit under the press
            pressHitModel = eligible && (mode >= 3 || RaycastHitsModel(screenPos));
        }
        else if (PointerInput.WasReleasedThisFrame())
        {
            // The fill seeds at the press point, not the release point: a press at (100,100)
            // released at (104,103) is 5 pixels away and fills at (100,100), while a 7-pixel move
            // or a hold over 1 second is not a click.
            if (pressHitModel && Vector2.Distance(pressScreen, screenPos) < 6f && Time.time - pressTime < 1f)
                DoFill(pressScreen);
            // Cleared after every release so the next release needs a fresh eligible press.
            pressHitModel = false;
        }
    }

    // Start a press that becomes a gradient drag; on release, apply the gradient.
    void UpdateGradientDrag(Vector2 screenPos, bool cameraBusy, bool startInMagic)
    {
        // Any camera motion during the press or drag aborts the drag and frees its mask.
        if (cameraBusy) { CancelGradientDrag(); return; }

        // A press while already dragging is ignored, so only the first press of a drag captures
        // state.
        if (PointerInput.WasPressedThisFrame() && !gradDragging)
        {
            // Presses in the magic area or over UI start nothing; the drag simply never begins.
            if (startInMagic || IsPointerOverUI(screenPos)) return;
            // Reset before the branches below so a drag that aborts part-way never inherits a
            // previous drag's piece or component list.
            gradDragSelMode = 0;
            gradDragComps = null;
            gradDragPiece = null;
            gradDragPieceMirror = null;
            // Modes 3 and up lock the drag to the component list, whether or not the press hits
            // the model.
            if (mode >= 3)
            {
                // Model mode takes every paintable submesh; Mesh mode takes only the Meshes-panel
                // selection.
                if (mode == 3) gradDragComps = GatherModelComponents();
                else
                {
                    MeshComponentResolver.HitComponent selected = GatherSelectedMeshComponent();
                    if (selected != null) gradDragComps = OneComponent(selected);
                }
                // With nothing to fill the press is dropped, and no preview appears.
                if (gradDragComps == null || gradDragComps.Count == 0) return;
                gradDragSelMode = -1; // locks this drag to the component path
            }
            else if (RaycastHitsModel(screenPos))
            {
                // The Islands rules decide the path here the same way the click fill does: 1
                // selection, 2 whole piece, 0 flood for the other modes.
                gradDragSelMode = SelectionFillMode();
                if (gradDragSelMode == 2)
                {
                    // Whole piece under the press (+ its mirror twin).
                    gradDragPiece = ResolvePieceAt(screenPos);
                    // A press that hits the model but resolves no piece (for example an empty
                    // angle-limited piece) starts nothing.
                    if (gradDragPiece == null) return;
                    // The mirror twin is resolved at press time, with the same camera as the main
                    // piece.
                    gradDragPieceMirror = ResolveMirroredPieceAt(screenPos);
                    // When the mirrored ray lands on the very same piece the twin is dropped, so
                    // that piece is not filled twice.
                    if (SamePiece(gradDragPiece, gradDragPieceMirror)) gradDragPieceMirror = null;
                }
                else if (gradDragSelMode == 0)
                {
                    // The flood region under the press becomes the fill mask at release.
                    int w, h;
                    // Same capture, flood and over-fill sequence as the click path, done once at
                    // the press so the release does not depend on the camera at release time.
                    Texture2D cap = CaptureUnlit(out w, out h);
                    if (cap == null) return;
                    Color32[] px;
                    // Returns null when the press pixel is transparent in the capture, for example
                    // background showing through between pieces.
                    byte[] cov = FloodFromScreen(cap, w, h, screenPos, out px);
                    if (cov != null) ApplyOverFill(px, w, h, cov);
                    // The capture is released right away; only the byte coverage and the pixel
                    // copy are needed from here on.
                    Object.Destroy(cap);
                    if (cov == null) return;
                    // Owned by this controller until release or cancel, which destroy it.
                    gradDragMask = BuildMaskTexture(cov, w, h);
                    // The coverage box is only needed by the plain-fill screen fan-out at release.
                    gradDragCoverRect = CoverageScreenRect(cov, w, h, viewCamera.pixelRect);
                }
            }
            else return;
            // Camera state is frozen here; rotating the view mid-drag cancels the drag rather than
            // moving the fill.
            gradCamVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
            // The mirror matrix is only built when a twin exists; otherwise identity is stored and
            // never read.
            gradMirrorVP = (gradDragPieceMirror != null && symmetry != null)
                ? gradCamVP * symmetry.ReflectionMatrix() : Matrix4x4.identity;
            gradViewportRect = viewCamera.pixelRect;
            gradCamForward = viewCamera.transform.forward;
            gradCullRefDir = FillCullRefDir(screenPos);
            gradDragStart = screenPos;
            gradDragging = true;
            // Shows a one-pixel-wide line at the press so the preview appears before the cursor
            // moves.
            UpdateGradPreview(screenPos, screenPos);
        }
        else if (gradDragging && PointerInput.IsPressed())
        {
            // Every held frame redraws the line from the frozen start to the current cursor.
            UpdateGradPreview(gradDragStart, screenPos);
        }
        else if (gradDragging && PointerInput.WasReleasedThisFrame())
        {
            // Preview and dragging flag are cleared first, so a gate refusal below still leaves no
            // drag behind.
            HideGradPreview();
            gradDragging = false;
            // Hidden-layer hard gate: refuse paint and release the press state.
            if (paintEngine != null && paintEngine.hiddenLayerGate != null && paintEngine.hiddenLayerGate.RefusePaint()) { CancelGradientDrag(); return; }
            // Read once per release and passed to every fill call of this stroke.
            bool autoSeamFix = UserPreferences.GetAutoSeamFix(true);
            float targetAlpha = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f; // explicit paint amount from panel
            // Component path (Model/Mesh): one linear gradient across every collected submesh.
            if (gradDragSelMode == -1)
            {
                // The field is cleared before the fill so a later cancel cannot touch a list
                // already handed over.
                List<MeshComponentResolver.HitComponent> comps = gradDragComps;
                gradDragComps = null;
                FillComponentListLinear(comps, gradCamVP, gradViewportRect, gradDragStart, screenPos);
            }
            else if (gradDragSelMode == 2)
            {
                // Taken into locals and the fields cleared, for the same reason as the component
                // list.
                MeshComponentResolver.HitComponent hc = gradDragPiece;
                MeshComponentResolver.HitComponent hcm = gradDragPieceMirror;
                gradDragPiece = null;
                gradDragPieceMirror = null;
                bool coversChannels = CoversChannels();
                bool albedoSuppressed = ColorFillSuppressed(); // skip the paint call, keep the channels
                // An undo group is only opened when more than one paint operation will run: a twin
                // fill or a channel fan-out after the colour fill.
                bool bracket = hc != null && (hcm != null || coversChannels) && paintEngine != null;
                if (bracket) paintEngine.BeginUndoGroup(true); // one Ctrl+Z for the whole gradient stroke
                // Gradient mode 0 is the linear form used by drags: colours run from the press
                // point to the release point, with radius 0.
                if (hc != null && !albedoSuppressed)
                    layerManager.FillComponentGradient(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                        gradientManager.startColor, gradientManager.endColor, 0,
                        gradCamVP, gradViewportRect, gradDragStart, screenPos, 0f, modelOpacity, targetAlpha, autoSeamFix);
                // The twin is painted through gradMirrorVP, so the same screen line lands on the
                // reflected geometry.
                if (hc != null && hcm != null && !albedoSuppressed)
                    layerManager.FillComponentGradient(hcm.renderer, hcm.mesh, hcm.triangleIndicesPerSubmesh,
                        gradientManager.startColor, gradientManager.endColor, 0,
                        gradMirrorVP, gradViewportRect, gradDragStart, screenPos, 0f, modelOpacity, targetAlpha, autoSeamFix);
                if (coversChannels && hc != null)
                {
                    // Armed with the main camera matrix for the main piece, then re-armed with the
                    // mirror matrix before the twin, so each fan-out sees its own line.
                    ArmChannelGradient(0, gradCamVP, gradViewportRect, gradDragStart, screenPos, 0f);
                    plainFill.FanOut(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh, autoSeamFix);
                    if (hcm != null)
                    {
                        ArmChannelGradient(0, gradMirrorVP, gradViewportRect, gradDragStart, screenPos, 0f);
                        plainFill.FanOut(hcm.renderer, hcm.mesh, hcm.triangleIndicesPerSubmesh, autoSeamFix);
                    }
                    // Disarmed after the fan-outs so the channels do not keep the gradient for
                    // later non-gradient fills.
                    DisarmChannelGradient();
                }
                // Closed only when opened above, keeping Begin and End paired.
                if (bracket) paintEngine.EndUndoGroup(true);
            }
            else
            {
                bool allPassFlood = gradDragSelMode == 1; // connected selection: no mask
                // The connected-selection path passes no mask and turns occlusion off; the flood
                // path passes its captured mask and honours the occlude setting.
                if (!ColorFillSuppressed())
                    layerManager.FillScreenMaskGradient(allPassFlood ? null : gradDragMask,
                        gradCamVP, gradViewportRect, gradCamForward, MaxAngleCos(), gradCullRefDir,
                        gradientManager.startColor, gradientManager.endColor, 0,
                        gradDragStart, screenPos, 0f, modelOpacity, targetAlpha, autoSeamFix, 0.5f,
                        maskFlipY, !allPassFlood && occlude);
                if (CoversChannels())
                {
                    ArmChannelGradient(0, gradCamVP, gradViewportRect, gradDragStart, screenPos, 0f);
                    // The flag after autoSeamFix is true only for the flood path, and the
                    // press-time coverage box travels with it.
                    plainFill.FanOutScreen(allPassFlood ? null : gradDragMask,
                        gradCamVP, gradViewportRect, gradCamForward, MaxAngleCos(), gradCullRefDir, 0.5f,
                        maskFlipY, !allPassFlood && occlude, autoSeamFix, !allPassFlood,
                        gradDragCoverRect);
                    DisarmChannelGradient();
                }
            }
            // Reached by every release branch, so the press mask never outlives its drag.
            if (gradDragMask != null) { Object.Destroy(gradDragMask); gradDragMask = null; }
        }
    }

    /// <summary>
    /// gradDragSelMode is left as it is; each accepted press assigns it before anything reads it.
    /// </summary>
    void CancelGradientDrag()
    {
        gradDragging = false;
        gradDragComps = null;
        gradDragPiece = null;
        gradDragPieceMirror = null;
        if (gradDragMask != null) { Object.Destroy(gradDragMask); gradDragMask = null; }
        HideGradPreview();
    }

    // Same ray test as the fill itself: PaintRaycast when the paint engine is there, Physics otherwise.
    bool RaycastHitsModel(Vector2 screenPos)
    {
        // Uses the same layer mask as the capture and the fill paths, so an eligible press matches
        // what the fill can reach.
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        return (paintEngine != null
            ? paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
            && hit.collider != null;
    }

    // ----------------------------------- cull angle ----
    // Cosine of the brush angle cutoff; 0 without a cutoff component.
    public float MaxAngleCos()
    {
        // 0 is what callers receive without a cutoff component.
        if (brushAngle == null) return 0f;
        return brushAngle.MaxAngleCos();
    }

    // Cull reference direction: toward the camera without a cutoff (or without a hit),
    // otherwise the geometric normal of the surface under the seed.
    public Vector3 FillCullRefDir(Vector2 seedScreen)
    {
        // Without a camera this falls back to world forward, so the default reference is world
        // back.
        Vector3 cam = viewCamera != null ? viewCamera.transform.forward : Vector3.forward;
        // With the cutoff off the result is the direction toward the viewer, not a surface normal.
        if (brushAngle == null || !brushAngle.cutoffEnabled) return -cam;
        Ray ray = viewCamera.ScreenPointToRay(seedScreen);
        RaycastHit hit;
        if (!(paintEngine != null
                ? paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out hit)
                : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask())) || hit.collider == null)
            return -cam;
        // The geometric normal at the hit, as computed by the cutoff component, becomes the cull
        // reference.
        return brushAngle.GeometricHitNormal(hit);
    }

    // Islands mode fill path: 1 = connected selection active with a cutoff (fill that selection),
    // 2 = fill the whole piece under the click. Other modes: 0 = plain flood.
    public int SelectionFillMode()
    {
        // Only Islands mode chooses between selection and piece fills; every other mode reports 0.
        if (mode != 1) return 0;
        // A non-empty selection alone is not enough: the cutoff must also be enabled, otherwise
        // the click fills the piece under it.
        if (connectedSelect != null && connectedSelect.selectedPieces.Count > 0 && brushAngle != null && brushAngle.cutoffEnabled) return 1;
        return 2;
    }

    bool MaskAuthoring()
    {
        // While true, each fill path writes the mask instead of paint and then commits the tape
        // edit.
        return paintMask != null && paintMask.maskEditMode;
    }

    bool GradientOn()
    {
        // Only the switch is checked here; the drag path in Update also requires FillMode.Drag.
        return gradientManager != null && gradientManager.gradientOn;
    }

    // Arms the plain-fill channels with the current gradient (no-op while the gradient is off).
    void ArmChannelGradient(int gradMode, Matrix4x4 camVP, Rect vpr, Vector2 p0, Vector2 p1, float radiusPx)
    {
        // Returns without arming when the gradient is off, so callers can call this
        // unconditionally.
        if (plainFill == null || !GradientOn()) return;
        plainFill.ArmGradient(gradientManager.startColor, gradientManager.endColor, gradMode, camVP, vpr, p0, p1, radiusPx);
    }

    void DisarmChannelGradient()
    {
        if (plainFill != null) plainFill.DisarmGradient();
    }

    public bool UsesTextureFill()
    {
        // Texture fill needs tiling turned on and a pattern texture; either one alone falls back
        // to the plain colour.
        return settings != null && settings.tiling && settings.patternTexture != null;
    }

    Color TextureFillTint()
    {
        // The engine's brush colour wins; settings.color is read only when there is no engine.
        Color c = paintEngine != null ? paintEngine.brushColor : settings.color;
        // Alpha is forced to 1 so the tint never fades the pattern; fade comes from the opacity
        // and alpha arguments.
        return new Color(c.r, c.g, c.b, 1f);
    }

    float TextureFillTileSize()
    {
        // The 0.0001 floor keeps a zero or negative tile size from reaching the fill; 0.25 is used
        // when settings are absent.
        return Mathf.Max(0.0001f, settings != null ? settings.tileSize : 0.25f);
    }

    float TextureFillOpacity()
    {
        // Clamped to 0..1, and full opacity when no settings exist.
        if (settings == null) return 1f;
        return Mathf.Clamp01(settings.opacity);
    }

    // ------------------------------------------------------------- fill dispatch
    void DoFill(Vector2 seedScreen)
    {
        // Hidden-layer hard gate: refuse paint up front.
        if (paintEngine != null && paintEngine.hiddenLayerGate != null && paintEngine.hiddenLayerGate.RefusePaint()) return;

        // Read once so every branch of this fill agrees on whether it writes the mask.
        bool maskAuthoring = MaskAuthoring();

        // Rolled before the mode dispatch, so Model, Mesh and Islands texture fills also get a
        // fresh offset; gradient and mask fills leave it alone.
        if (!maskAuthoring && UsesTextureFill() && !GradientOn()) settings.RollTileOffset(); // fresh tile offset per texture fill
        // Model and Mesh modes fill whole submeshes; the click point only serves as the radial
        // gradient centre.
        if (mode == 3) { FillComponentList(GatherModelComponents(), seedScreen, maskAuthoring); return; }
        if (mode == 4) { MeshComponentResolver.HitComponent sm = GatherSelectedMeshComponent(); if (sm != null) FillComponentList(OneComponent(sm), seedScreen, maskAuthoring); return; } // empty selection = no-op

        // Only the Islands rules reach 1 or 2; mode 0 falls through to the Color flood below.
        int fillPath = SelectionFillMode();
        // Connected selection present -> fill ONLY those selected components.
        if (fillPath == 1) { FillSelectionWithinAngle(seedScreen, maskAuthoring); return; }
        // No selection: fill the whole piece under the click.
        if (fillPath == 2) { FillWholePieceAt(seedScreen, maskAuthoring); return; }

        // Read before the capture; the capture swaps the camera rect to full and restores it, so
        // this is the rect the mask is mapped back onto.
        Rect vpr = viewCamera.pixelRect;
        Texture2D cap = CaptureUnlit(out int w, out int h); // downscaled unlit copy of the visible model
        // A null capture means no usable unlit shader; the click does nothing.
        if (cap == null) return;
        Color32[] px;
        // Null when the seed pixel is transparent, which is where the capture shows background.
        byte[] cov = FloodFromScreen(cap, w, h, seedScreen, out px);
        if (cov != null) ApplyOverFill(px, w, h, cov); // past-the-match reach; 0 = off, keeps the anti-aliasing
        // The flood already copied the pixels into px, so the capture texture is no longer needed.
        Object.Destroy(cap);
        if (cov == null) return;

        // Converts the 0/255 coverage into an RGBA mask sampled by the layer-manager fills;
        // destroyed at the end of each branch below.
        Texture2D maskTex = BuildMaskTexture(cov, w, h);
        // The current projection times view matrix; this path fills at once, so there is no frozen
        // camera as in the drag.
        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        float targetAlpha = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f; // explicit paint amount from panel
        bool autoSeamFix = UserPreferences.GetAutoSeamFix(true);
        // Resolved from the seed, so the angle cull compares faces against the surface under the
        // click.
        Vector3 cullRef = FillCullRefDir(seedScreen);

        // Mask authoring writes the coverage into the paint mask, commits it and returns before
        // any paint or channel work.
        if (maskAuthoring)
        {
            layerManager.FillScreenMaskCoverage(maskTex, camVP, vpr,
                viewCamera.transform.forward, MaxAngleCos(), cullRef,
                0.5f,
                maskFlipY, occlude);
            paintMask.CommitTapeEdit();
            Object.Destroy(maskTex);
            return;
        }

        // An armed material takes over the whole fill, including channels, and returns.
        if (MaterialArmed())
        {
            materialFill.FillScreen(maskTex, camVP, vpr, viewCamera.transform.forward, MaxAngleCos(), cullRef,
                0.5f, maskFlipY, occlude, autoSeamFix);
            Object.Destroy(maskTex);
            return;
        }

        // Read once so the colour fill and the channel fan-out agree for this click.
        bool coversChannels = CoversChannels();
        bool albedoSuppressed = ColorFillSuppressed(); // skip the paint call, keep the channels
        // Suppressed albedo skips the colour paint but still lets the channels fill below.
        if (!albedoSuppressed)
        {
            if (gradientManager != null && gradientManager.gradientOn)
            {
                // Gradient Fill: fade from the click point (full start color) out to the fill region's
                // farthest screen distance from the click.
                float maxR = CoverageScreenRadius(cov, w, h, vpr, seedScreen);
                // Gradient mode 1 is the radial form: both ends are the seed, and maxR from
                // CoverageScreenRadius makes the end colour land on the covered pixel farthest
                // from the click.
                layerManager.FillScreenMaskGradient(maskTex, camVP, vpr, viewCamera.transform.forward, MaxAngleCos(), cullRef,
                    gradientManager.startColor, gradientManager.endColor, 1,
                    seedScreen, seedScreen, maxR, modelOpacity, targetAlpha, autoSeamFix,
                    0.5f, maskFlipY, occlude);
            }
            else if (UsesTextureFill())
            {
                // Triplanar projection with world up as the reference axis, using the current tile
                // offset.
                layerManager.FillScreenMaskTriplanar(maskTex, camVP, vpr, viewCamera.transform.forward, MaxAngleCos(), cullRef,
                    settings.patternTexture, TextureFillTint(), TextureFillTileSize(),
                    LayerManager.TextureFillMode.Triplanar, Vector3.up, settings.tileOffset, TextureFillOpacity(),
                    modelOpacity, targetAlpha, autoSeamFix, 0.5f, maskFlipY, occlude);
            }
            else
            {
                // The plain path paints the engine's brush colour through the mask.
                Color brushColor = paintEngine.brushColor;
                layerManager.FillScreenMask(maskTex, camVP, vpr, viewCamera.transform.forward, MaxAngleCos(), cullRef,
                    brushColor, modelOpacity, targetAlpha, autoSeamFix, 0.5f, maskFlipY, occlude);
            }
        }
        // When the gradient is on, channels get the same radial gradient, with the radius
        // recomputed from the coverage.
        if (coversChannels)
        {
            // With the gradient off nothing is armed, and the disarm after the fan-out changes
            // nothing.
            if (GradientOn()) ArmChannelGradient(1, camVP, vpr, seedScreen, seedScreen, CoverageScreenRadius(cov, w, h, vpr, seedScreen));
            // The flag after autoSeamFix is true and the coverage box is passed, as in the flood
            // branch of the drag release.
            plainFill.FanOutScreen(maskTex, camVP, vpr, viewCamera.transform.forward, MaxAngleCos(), cullRef,
                0.5f, maskFlipY, occlude, autoSeamFix, true,
                CoverageScreenRect(cov, w, h, vpr));
            DisarmChannelGradient();
        }
        // Every branch that reached the mask destroys it, so no mask texture outlives the click.
        Object.Destroy(maskTex);
    }

    // Connected-selection fill (Islands mode + active selection + cutoff): no screen mask,
    // the layer manager fills within the angle limit.
    void FillSelectionWithinAngle(Vector2 seedScreen, bool maskAuthoring)
    {
        // Same setup as the flood path, without any capture: the selection, not a screen mask,
        // bounds this fill.
        Rect vpr = viewCamera.pixelRect;
        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        float targetAlpha = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f;
        bool autoSeamFix = UserPreferences.GetAutoSeamFix(true);
        Vector3 cullRef = FillCullRefDir(seedScreen);

        // A null mask with occlusion off hands the coverage choice to the layer manager's own
        // selection handling.
        if (maskAuthoring)
        {
            layerManager.FillScreenMaskCoverage(null, camVP, vpr,
                viewCamera.transform.forward, MaxAngleCos(), cullRef,
                0.5f, maskFlipY, false);
            paintMask.CommitTapeEdit();
            return;
        }

        // The material fill also receives no mask and no occlusion, as with the paint branches
        // below.
        if (MaterialArmed())
        {
            materialFill.FillScreen(null, camVP, vpr, viewCamera.transform.forward, MaxAngleCos(), cullRef,
                0.5f, maskFlipY, false, autoSeamFix);
            return;
        }

        bool coversChannels = CoversChannels();
        bool albedoSuppressed = ColorFillSuppressed(); // skip the paint call, keep the channels
        if (!albedoSuppressed)
        {
            if (gradientManager != null && gradientManager.gradientOn)
            {
                // Fade from the click point (full start color) out to the far edge of the selection.
                float maxR = SelectionScreenRadius(seedScreen);
                layerManager.FillScreenMaskGradient(null, camVP, vpr, viewCamera.transform.forward, MaxAngleCos(), cullRef,
                    gradientManager.startColor, gradientManager.endColor, 1,
                    seedScreen, seedScreen, maxR, modelOpacity, targetAlpha, autoSeamFix,
                    0.5f, maskFlipY, false);
            }
            else if (UsesTextureFill())
            {
                // Same triplanar call as the flood path, with a null mask and occlusion off.
                layerManager.FillScreenMaskTriplanar(null, camVP, vpr, viewCamera.transform.forward, MaxAngleCos(), cullRef,
                    settings.patternTexture, TextureFillTint(), TextureFillTileSize(),
                    LayerManager.TextureFillMode.Triplanar, Vector3.up, settings.tileOffset, TextureFillOpacity(),
                    modelOpacity, targetAlpha, autoSeamFix, 0.5f, maskFlipY, false);
            }
            else
            {
                Color brushColor = paintEngine.brushColor;
                // Plain colour with a null mask and occlusion off.
                layerManager.FillScreenMask(null, camVP, vpr, viewCamera.transform.forward, MaxAngleCos(), cullRef,
                    brushColor, modelOpacity, targetAlpha, autoSeamFix, 0.5f, maskFlipY, false);
            }
        }
        if (coversChannels)
        {
            // Radius recomputed from the selection, matching the colour gradient above.
            if (GradientOn()) ArmChannelGradient(1, camVP, vpr, seedScreen, seedScreen, SelectionScreenRadius(seedScreen));
            // The shorter fan-out form: no coverage rect and no trailing flag, since there is no
            // mask to bound.
            plainFill.FanOutScreen(null, camVP, vpr, viewCamera.transform.forward, MaxAngleCos(), cullRef,
                0.5f, maskFlipY, false, autoSeamFix);
            DisarmChannelGradient();
        }
    }

    // Whole-piece fill (Islands mode, no selection): the piece under the click and its mirror twin.
    void FillWholePieceAt(Vector2 seedScreen, bool maskAuthoring)
    {
        // Nothing under the click, or an empty piece, ends the fill silently.
        MeshComponentResolver.HitComponent hc = ResolvePieceAt(seedScreen);
        if (hc == null) return;
        // Null when symmetry is off, cannot mirror, or the mirrored ray misses.
        MeshComponentResolver.HitComponent hcm = ResolveMirroredPieceAt(seedScreen);
        // A twin identical to the main piece is dropped so it is not filled twice.
        if (SamePiece(hc, hcm)) hcm = null;

        if (maskAuthoring)
        {
            // The null last argument is passed for both pieces; the tape edit is committed once
            // after both.
            layerManager.FillComponentMask(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh, null);
            if (hcm != null) layerManager.FillComponentMask(hcm.renderer, hcm.mesh, hcm.triangleIndicesPerSubmesh, null);
            paintMask.CommitTapeEdit();
            return;
        }

        float targetAlpha = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f;
        bool autoSeamFix = UserPreferences.GetAutoSeamFix(true);

        if (MaterialArmed())
        {
            // One list of both pieces, so the material fill handles them in a single call.
            List<MeshComponentResolver.HitComponent> pieces = OneComponent(hc);
            if (hcm != null) pieces.Add(hcm);
            materialFill.FillComponents(pieces, autoSeamFix);
            return;
        }

        bool coversChannels = CoversChannels();
        bool albedoSuppressed = ColorFillSuppressed(); // skip the paint call, keep the channels
        // Bracketed only when a second operation follows the first: a twin fill or the channel
        // fan-out.
        bool bracket = (hcm != null || coversChannels) && paintEngine != null;
        if (bracket) paintEngine.BeginUndoGroup(true); // one Ctrl+Z for both pieces
        if (!albedoSuppressed)
        {
            if (gradientManager != null && gradientManager.gradientOn)
            {
                Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
                // Both radii are measured from the click; the twin's vertices are mirrored first
                // so its radius is the one seen on screen.
                float maxR = PieceScreenRadius(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh, seedScreen, false);
                // The larger radius is shared, so both pieces fade over the same distance.
                if (hcm != null) maxR = Mathf.Max(maxR, PieceScreenRadius(hcm.renderer, hcm.mesh, hcm.triangleIndicesPerSubmesh, seedScreen, true));
                layerManager.FillComponentGradient(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                    gradientManager.startColor, gradientManager.endColor, 1, camVP, viewCamera.pixelRect,
                    seedScreen, seedScreen, maxR, modelOpacity, targetAlpha, autoSeamFix);
                if (hcm != null)
                    layerManager.FillComponentGradient(hcm.renderer, hcm.mesh, hcm.triangleIndicesPerSubmesh,
                        gradientManager.startColor, gradientManager.endColor, 1, camVP * symmetry.ReflectionMatrix(), viewCamera.pixelRect,
                        seedScreen, seedScreen, maxR, modelOpacity, targetAlpha, autoSeamFix);
            }
            else if (UsesTextureFill())
            {
                // Tint, tile size and opacity are read once and reused for both pieces.
                Color tint = TextureFillTint();
                float tileSize = TextureFillTileSize();
                float opacity = TextureFillOpacity();
                layerManager.FillComponentTriplanar(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                    settings.patternTexture, tint, tileSize,
                    LayerManager.TextureFillMode.Triplanar, Vector3.up, settings.tileOffset, opacity, autoSeamFix);
                if (hcm != null)
                    layerManager.FillComponentTriplanar(hcm.renderer, hcm.mesh, hcm.triangleIndicesPerSubmesh,
                        settings.patternTexture, tint, tileSize,
                        LayerManager.TextureFillMode.Triplanar, Vector3.up, settings.tileOffset, opacity, autoSeamFix);
            }
            else
            {
                // Plain brush colour applied to the main piece, then to the twin when one exists.
                layerManager.FillComponentSolid(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                    paintEngine.brushColor, modelOpacity, targetAlpha, autoSeamFix);
                if (hcm != null)
                    layerManager.FillComponentSolid(hcm.renderer, hcm.mesh, hcm.triangleIndicesPerSubmesh,
                        paintEngine.brushColor, modelOpacity, targetAlpha, autoSeamFix);
            }
        }
        if (coversChannels)
        {
            Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
            // Left at 0 when the gradient is off; ArmChannelGradient then returns without arming,
            // so the radius is never used.
            float maxR = 0f;
            if (GradientOn())
            {
                maxR = PieceScreenRadius(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh, seedScreen, false);
                if (hcm != null) maxR = Mathf.Max(maxR, PieceScreenRadius(hcm.renderer, hcm.mesh, hcm.triangleIndicesPerSubmesh, seedScreen, true));
            }
            // Armed with the main camera matrix before the main fan-out.
            ArmChannelGradient(1, camVP, viewCamera.pixelRect, seedScreen, seedScreen, maxR);
            plainFill.FanOut(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh, autoSeamFix);
            if (hcm != null)
            {
                // Re-armed with the reflected matrix before the twin's fan-out.
                ArmChannelGradient(1, camVP * symmetry.ReflectionMatrix(), viewCamera.pixelRect, seedScreen, seedScreen, maxR);
                plainFill.FanOut(hcm.renderer, hcm.mesh, hcm.triangleIndicesPerSubmesh, autoSeamFix);
            }
            DisarmChannelGradient();
        }
        // Closes the group opened above, after the channel fan-out, so one undo covers colour and
        // channels.
        if (bracket) paintEngine.EndUndoGroup(true);
    }

    static List<MeshComponentResolver.HitComponent> OneComponent(MeshComponentResolver.HitComponent hc)
    {
        // Capacity 1 for the usual case; FillWholePieceAt still appends the mirror twin to it.
        List<MeshComponentResolver.HitComponent> list = new List<MeshComponentResolver.HitComponent>(1);
        list.Add(hc);
        return list;
    }

    // One paint manager's submesh as a fillable component (triangle topology only).
    public MeshComponentResolver.HitComponent BuildSubmeshComponent(PaintManager pm)
    {
        // Null when the manager or its painted object is missing; callers skip such managers.
        if (pm == null || pm.ObjectForPainting == null) return null;
        Renderer rend = pm.ObjectForPainting.GetComponent<Renderer>();
        // The posed mesh from the engine, so triangles and vertices match what is rendered.
        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        // Requires a readable mesh, since GetTriangles and the vertex reads in PieceScreenRadius
        // need CPU access.
        if (rend == null || mesh == null || !mesh.isReadable) return null;
        int subCount = mesh.subMeshCount;
        // Clamps the submesh index into range: index 5 on a 3-submesh mesh becomes 2, a negative
        // index becomes 0.
        int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, subCount - 1));
        // After the clamp this only rejects meshes with no submeshes, where the clamped 0 equals
        // the count.
        if (subCount <= 0 || sub < 0 || sub >= subCount) return null;
        // Only triangle submeshes are accepted; line, point or quad topologies return null.
        if (mesh.GetTopology(sub) != MeshTopology.Triangles) return null;

        MeshComponentResolver.HitComponent hc = new MeshComponentResolver.HitComponent();
        hc.renderer = rend;
        hc.mesh = mesh;
        hc.transform = rend.transform;
        hc.submeshCount = subCount;
        // Every submesh gets a list but only the chosen one is filled, so the component covers
        // exactly that submesh.
        hc.triangleIndicesPerSubmesh = new List<int>[subCount];
        for (int i = 0; i < subCount; i++) hc.triangleIndicesPerSubmesh[i] = new List<int>();
        hc.triangleIndicesPerSubmesh[sub].AddRange(mesh.GetTriangles(sub));
        return hc;
    }

    // Every paintable, non-blocked submesh of the model.
    public List<MeshComponentResolver.HitComponent> GatherModelComponents()
    {
        // Never null: an empty list is returned when there is no engine or nothing qualifies.
        List<MeshComponentResolver.HitComponent> list = new List<MeshComponentResolver.HitComponent>();
        if (paintEngine == null) return list;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            // Blocked submeshes are left out of Model fills and Model gradient drags alike.
            if (pm == null || paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            MeshComponentResolver.HitComponent hc = BuildSubmeshComponent(pm);
            // Submeshes that resolve to no triangles are dropped, so each listed component has
            // something to fill.
            if (hc != null && hc.TriangleCount > 0) list.Add(hc);
        }
        return list;
    }

    // The mesh selected in the Meshes panel, or null.
    MeshComponentResolver.HitComponent GatherSelectedMeshComponent()
    {
        if (paintEngine == null) return null;
        // A negative index, including the missing-selection case, means no mesh is selected.
        int index = submeshSelection != null ? submeshSelection.SelectedIndex : -1;
        if (index < 0) return null;
        PaintManager pm = paintEngine.GetPaintManagerByIndex(index);
        // A blocked selection yields null, which makes a Mesh-mode click a no-op.
        if (pm == null || paintEngine.IsSubmeshPaintBlocked(pm)) return null;
        MeshComponentResolver.HitComponent hc = BuildSubmeshComponent(pm);
        if (hc == null || hc.TriangleCount <= 0) return null;
        return hc;
    }

    // Click fill over a list of whole components (Model / Mesh modes).
    void FillComponentList(List<MeshComponentResolver.HitComponent> comps, Vector2 seedScreen, bool maskAuthoring)
    {
        // An empty list or a missing layer manager ends the fill before anything is painted.
        if (comps == null || comps.Count == 0 || layerManager == null) return;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;

        // Mask authoring writes each component into the mask, then commits once for the whole
        // list.
        if (maskAuthoring)
        {
            for (int i = 0; i < comps.Count; i++)
            {
                MeshComponentResolver.HitComponent hc = comps[i];
                layerManager.FillComponentMask(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh, null);
            }
            if (paintMask != null) paintMask.CommitTapeEdit();
            return;
        }

        float targetAlpha = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f;
        bool autoSeamFix = UserPreferences.GetAutoSeamFix(true);
        // An armed material receives the whole list in one call and handles channels itself.
        if (MaterialArmed())
        {
            materialFill.FillComponents(comps, autoSeamFix);
            return;
        }

        bool coversChannels = CoversChannels();
        bool albedoSuppressed = ColorFillSuppressed();
        // A single component with no channel work needs no group; more than one gives one undo for
        // the whole click.
        bool bracket = (comps.Count > 1 || coversChannels) && paintEngine != null;
        if (bracket) paintEngine.BeginUndoGroup(true);
        if (!albedoSuppressed)
        {
            if (gradientManager != null && gradientManager.gradientOn)
            {
                Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
                // Starts at 1, so the radial gradient never gets a zero radius.
                float maxR = 1f;
                for (int i = 0; i < comps.Count; i++)
                {
                    MeshComponentResolver.HitComponent hc = comps[i];
                    // All radii are gathered before painting so every component shares one radius:
                    // farthest vertices at 300 and 520 pixels give every component 520.
                    maxR = Mathf.Max(maxR, PieceScreenRadius(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh, seedScreen, false));
                }
                for (int i = 0; i < comps.Count; i++)
                {
                    MeshComponentResolver.HitComponent hc = comps[i];
                    layerManager.FillComponentGradient(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                        gradientManager.startColor, gradientManager.endColor, 1, camVP, viewCamera.pixelRect,
                        seedScreen, seedScreen, maxR, modelOpacity, targetAlpha, autoSeamFix);
                }
            }
            else if (UsesTextureFill())
            {
                // Texture settings read once and reused for every component.
                Color tint = TextureFillTint();
                float tileSize = TextureFillTileSize();
                float opacity = TextureFillOpacity();
                for (int i = 0; i < comps.Count; i++)
                {
                    MeshComponentResolver.HitComponent hc = comps[i];
                    layerManager.FillComponentTriplanar(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                        settings.patternTexture, tint, tileSize,
                        LayerManager.TextureFillMode.Triplanar, Vector3.up, settings.tileOffset, opacity, autoSeamFix);
                }
            }
            else
            {
                // The same brush colour for every component, read once before the loop.
                Color brushColor = paintEngine.brushColor;
                for (int i = 0; i < comps.Count; i++)
                {
                    MeshComponentResolver.HitComponent hc = comps[i];
                    layerManager.FillComponentSolid(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                        brushColor, modelOpacity, targetAlpha, autoSeamFix);
                }
            }
        }
        if (coversChannels)
        {
            // Radius recomputed the same way as the colour gradient above, so channels fade
            // identically.
            if (GradientOn())
            {
                float maxR = 1f;
                for (int i = 0; i < comps.Count; i++)
                    maxR = Mathf.Max(maxR, PieceScreenRadius(comps[i].renderer, comps[i].mesh, comps[i].triangleIndicesPerSubmesh, seedScreen, false));
                ArmChannelGradient(1, viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix, viewCamera.pixelRect, seedScreen, seedScreen, maxR);
            }
            // Each component fans out separately, all under the one armed gradient.
            for (int i = 0; i < comps.Count; i++)
            {
                MeshComponentResolver.HitComponent hc = comps[i];
                plainFill.FanOut(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh, autoSeamFix);
            }
            DisarmChannelGradient();
        }
        if (bracket) paintEngine.EndUndoGroup(true);
    }

    // Linear gradient drag over a list of whole components (Model / Mesh modes).
    void FillComponentListLinear(List<MeshComponentResolver.HitComponent> comps, Matrix4x4 camVP, Rect viewportRect, Vector2 p0, Vector2 p1)
    {
        // Without a gradient manager there are no colours to run, so the fill is skipped.
        if (comps == null || comps.Count == 0 || layerManager == null || gradientManager == null) return;
        float targetAlpha = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f;
        bool autoSeamFix = UserPreferences.GetAutoSeamFix(true);
        bool coversChannels = CoversChannels();
        bool albedoSuppressed = ColorFillSuppressed();
        // Same bracketing rule as FillComponentList.
        bool bracket = (comps.Count > 1 || coversChannels) && paintEngine != null;
        if (bracket) paintEngine.BeginUndoGroup(true);
        // Armed once before the loop, so all components share the drag's linear gradient.
        if (coversChannels) ArmChannelGradient(0, camVP, viewportRect, p0, p1, 0f);
        for (int i = 0; i < comps.Count; i++)
        {
            MeshComponentResolver.HitComponent hc = comps[i];
            if (!albedoSuppressed)
                layerManager.FillComponentGradient(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                    gradientManager.startColor, gradientManager.endColor, 0, camVP, viewportRect,
                    p0, p1, 0f, modelOpacity, targetAlpha, autoSeamFix);
            // Channels fan out per component right after that component's colour fill.
            if (coversChannels) plainFill.FanOut(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh, autoSeamFix);
        }
        // Called even when nothing was armed; disarming an unarmed channel set changes nothing.
        DisarmChannelGradient();
        if (bracket) paintEngine.EndUndoGroup(true);
    }

    // The piece under a screen point (within the angle limit while the cutoff is on).
    public MeshComponentResolver.HitComponent ResolvePieceAt(Vector2 screenPos)
    {
        // Without a resolver there is no piece to return.
        if (components == null) return null;
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        // The same ray test as RaycastHitsModel, so a press counted as a model hit can resolve a
        // piece.
        if (!(paintEngine != null
                ? paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out hit)
                : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask())) || hit.collider == null) return null;
        // With the cutoff on, the piece is limited by the angle, and islandsFollowCurves picks
        // which angle rule applies.
        bool cutoff = brushAngle != null && brushAngle.cutoffEnabled;
        MeshComponentResolver.HitComponent hc = cutoff
            ? components.ResolveWithinAngle(hit, brushAngle.MaxAngleCos(), islandsFollowCurves)
            : components.Resolve(hit);
        // Logged before the emptiness check, so empty resolves show up in the trace too.
        LogIslandFill(hc, cutoff);
        // A piece with no triangles counts as no piece.
        if (hc == null || hc.TriangleCount == 0) return null;
        return hc;
    }

    // The piece hit by the mirrored ray, or null when symmetry is off.
    public MeshComponentResolver.HitComponent ResolveMirroredPieceAt(Vector2 screenPos)
    {
        // Checked before any raycast, so symmetry off costs nothing.
        if (components == null || symmetry == null || !symmetry.CanMirror()) return null;
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        Ray mirrored;
        // When the ray cannot be reflected the result is null, as if symmetry were off.
        if (!symmetry.TryMirrorRay(ray, out mirrored)) return null;
        RaycastHit hit;
        if (!(paintEngine != null
                ? paintEngine.PaintRaycast(mirrored, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out hit)
                : Physics.Raycast(mirrored, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask())) || hit.collider == null) return null;
        // The mirrored hit uses the same cutoff and curve rules as the main one, so both halves
        // get the same kind of piece.
        bool cutoff = brushAngle != null && brushAngle.cutoffEnabled;
        MeshComponentResolver.HitComponent hc = cutoff
            ? components.ResolveWithinAngle(hit, brushAngle.MaxAngleCos(), islandsFollowCurves)
            : components.Resolve(hit);
        LogIslandFill(hc, cutoff);
        if (hc == null || hc.TriangleCount == 0) return null;
        return hc;
    }

    // Same renderer and the same triangle lists.
    public static bool SamePiece(MeshComponentResolver.HitComponent a, MeshComponentResolver.HitComponent b)
    {
        // Null on either side is never the same piece, so a missing twin is never dropped by this
        // test.
        if (a == null || b == null) return false;
        if (a.renderer != b.renderer) return false;
        List<int>[] ta = a.triangleIndicesPerSubmesh;
        List<int>[] tb = b.triangleIndicesPerSubmesh;
        // Differing submesh counts mean different pieces.
        if (ta == null || tb == null || ta.Length != tb.Length) return false;
        for (int s = 0; s < ta.Length; s++)
        {
            // A null list counts as empty, so a null list and an empty list compare equal.
            int countA = ta[s] != null ? ta[s].Count : 0;
            int countB = tb[s] != null ? tb[s].Count : 0;
            if (countA != countB) return false;
            // Order-sensitive: the same triangles listed in a different order count as different
            // pieces.
            for (int i = 0; i < countA; i++)
                if (ta[s][i] != tb[s][i]) return false;
        }
        return true;
    }

    // Farthest screen distance of a piece's vertices from the center (at least 1).
    float PieceScreenRadius(Renderer rend, Mesh mesh, List<int>[] trisPerSubmesh, Vector2 center, bool mirrorWorld = false)
    {
        // Missing inputs give the minimum radius of 1.
        if (rend == null || mesh == null || trisPerSubmesh == null) return 1f;
        // A mirrored radius cannot be measured without symmetry, so 1 is returned.
        if (mirrorWorld && symmetry == null) return 1f;
        // Reads the mesh's whole vertex array once; only indices in the triangle lists are
        // projected.
        Vector3[] verts = mesh.vertices;
        if (verts == null || verts.Length == 0) return 1f;
        Matrix4x4 l2w = rend.transform.localToWorldMatrix;
        // Starting the squared maximum at 1 makes 1 the smallest radius ever returned.
        float maxSq = 1f;
        for (int s = 0; s < trisPerSubmesh.Length; s++)
        {
            List<int> tris = trisPerSubmesh[s];
            if (tris == null) continue;
            // Walks triangle indices, so shared vertices are projected more than once; the maximum
            // is unaffected.
            for (int i = 0; i < tris.Count; i++)
            {
                int vi = tris[i];
                // Out-of-range indices are skipped rather than failing the whole measurement.
                if (vi < 0 || vi >= verts.Length) continue;
                Vector3 world = l2w.MultiplyPoint3x4(verts[vi]);
                // Mirroring happens in world space, after the renderer's transform and before
                // projection.
                if (mirrorWorld) world = symmetry.MirrorPoint(world);
                Vector3 sp = viewCamera.WorldToScreenPoint(world);
                // Points at or behind the camera plane are ignored, since their screen positions
                // mean nothing here.
                if (sp.z <= 0f) continue;
                float dx = sp.x - center.x;
                float dy = sp.y - center.y;
                float d2 = dx * dx + dy * dy;
                if (d2 > maxSq) maxSq = d2;
            }
        }
        // A vertex projected to (400,300) with the centre at (100,300) gives 300.
        return Mathf.Sqrt(maxSq);
    }

    /// <summary>
    /// Largest PieceScreenRadius over every selected piece; 1 when there is no selection controller
    /// or nothing selected.
    /// </summary>
    float SelectionScreenRadius(Vector2 center)
    {
        if (connectedSelect == null) return 1f;
        float maxR = 1f;
        for (int i = 0; i < connectedSelect.selectedPieces.Count; i++)
        {
            ConnectedSelectController.SelectedPiece piece = connectedSelect.selectedPieces[i];
            // Null entries in the selection are skipped.
            if (piece == null) continue;
            float r = PieceScreenRadius(piece.renderer, piece.mesh, piece.trisPerSubmesh, center, false);
            if (r > maxR) maxR = r;
        }
        return maxR;
    }

    // ------------------------------------------------------------- flood
    public byte[] FloodFromScreen(Texture2D cap, int w, int h, Vector2 seedScreen, out Color32[] px)
    {
        // Maps the seed to the same fractional position in the capture: on a 1920x1080 viewport at
        // the origin with a 1024x576 capture, (960,540) gives u = v = 0.5, then sx = round(511.5)
        // = 512 and sy = round(287.5) = 288.
        Rect vpr = viewCamera.pixelRect;
        // Max(1, width) keeps a zero-sized viewport from dividing by zero, and the clamp pins
        // seeds outside the viewport to its edge.
        float u = Mathf.Clamp01((seedScreen.x - vpr.x) / Mathf.Max(1f, vpr.width));
        float v = Mathf.Clamp01((seedScreen.y - vpr.y) / Mathf.Max(1f, vpr.height));
        int sx = Mathf.Clamp(Mathf.RoundToInt(u * (w - 1)), 0, w - 1);
        int sy = Mathf.Clamp(Mathf.RoundToInt(v * (h - 1)), 0, h - 1);
        // The pixel copy goes back to the caller so ApplyOverFill reads the same colours the flood
        // used.
        px = cap.GetPixels32();
        return Flood(px, w, h, sx, sy);
    }

    // Screen-space bounding rect of the covered capture pixels.
    Rect CoverageScreenRect(byte[] cov, int w, int h, Rect vpr)
    {
        // Minimums start past the far edge and maximums at -1, so any covered pixel moves them.
        int minX = w, minY = h, maxX = -1, maxY = -1;
        for (int i = 0; i < cov.Length; i++)
        {
            if (cov[i] == 0) continue;
            int x = i % w;
            int y = i / w;
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
        }
        // No covered pixel gives an empty rect at the origin.
        if (maxX < 0) return new Rect(0f, 0f, 0f, 0f);
        // Capture-to-screen scale: with a 1024-wide capture on 1920 pixels sx is 1.875.
        float sx = vpr.width / Mathf.Max(1, w);
        float sy = vpr.height / Mathf.Max(1, h);
        // The +1 takes in the whole last pixel: covered columns 10..19 map to 18.75..37.5 in
        // screen x.
        return Rect.MinMaxRect(vpr.x + minX * sx, vpr.y + minY * sy, vpr.x + (maxX + 1) * sx, vpr.y + (maxY + 1) * sy);
    }

    // Farthest screen distance of a covered pixel from the center (at least 1).
    float CoverageScreenRadius(byte[] cov, int w, int h, Rect vpr, Vector2 center)
    {
        // Same capture-to-screen scale as CoverageScreenRect.
        float sx = vpr.width / Mathf.Max(1, w);
        float sy = vpr.height / Mathf.Max(1, h);
        float cx = center.x;
        float cy = center.y;
        float maxSq = 1f;
        for (int i = 0; i < cov.Length; i++)
        {
            if (cov[i] == 0) continue;
            // Measured from pixel centres, hence the 0.5 offset.
            float px = vpr.x + (i % w + 0.5f) * sx;
            float py = vpr.y + (i / w + 0.5f) * sy;
            float dx = px - cx;
            float dy = py - cy;
            float d2 = dx * dx + dy * dy;
            if (d2 > maxSq) maxSq = d2;
        }
        // At least 1, since the squared maximum starts at 1.
        return Mathf.Sqrt(maxSq);
    }

    // 4-connected flood over opaque capture pixels; Color mode also stops at the tolerance.
    byte[] Flood(Color32[] px, int w, int h, int sx, int sy)
    {
        int n = w * h;
        // A pixel array smaller than w*h returns null, which callers treat as nothing to fill.
        if (px == null || px.Length < n) return null;
        int seed = sy * w + sx;
        // The capture clears to transparent black, so a seed with alpha below 128 is background
        // and nothing fills.
        if (px[seed].a < 128) return null;
        Color32 seedColor = px[seed];
        // Only mode 0 compares colours; in any other mode the flood covers the whole opaque region
        // connected to the seed.
        bool colorMode = mode == 0;
        float tol = Mathf.Clamp01(tolerance);
        SeedFillColorMatch match = ColorMatch();
        byte[] cov = new byte[n];
        bool[] seen = new bool[n];
        // An explicit stack instead of recursion, so a large region cannot overflow the call
        // stack.
        Stack<int> stack = new Stack<int>(1024);
        stack.Push(seed);
        // Pixels are marked seen when pushed, so each is pushed at most once.
        seen[seed] = true;
        while (stack.Count > 0)
        {
            int idx = stack.Pop();
            Color32 c = px[idx];
            // Transparent and out-of-tolerance pixels stay uncovered but remain seen, so they are
            // never retested.
            if (c.a < 128) continue;
            if (colorMode && match.Distance(c, seedColor) > tol) continue;
            cov[idx] = 255;
            int x = idx % w;
            int y = idx / w;
            // Bounds checks keep the flood from wrapping across rows; only the four edge
            // neighbours count.
            if (x > 0) TryPush(stack, seen, idx - 1);
            if (x < w - 1) TryPush(stack, seen, idx + 1);
            if (y > 0) TryPush(stack, seen, idx - w);
            if (y < h - 1) TryPush(stack, seen, idx + w);
        }
        return cov;
    }

    static void TryPush(Stack<int> stack, bool[] seen, int idx)
    {
        // Marking here, not at pop, is what keeps duplicates off the stack.
        if (seen[idx]) return;
        seen[idx] = true;
        stack.Push(idx);
    }

    // Over-fill: 1 = edge bleed, 2 and up = bleed plus that many minus one dilation steps.
    public void ApplyOverFill(Color32[] px, int w, int h, byte[] cov)
    {
        // overFill 3, for example, runs the edge bleed and then 2 dilation steps; 0 or less
        // changes nothing.
        int steps = Mathf.Clamp(overFill, 0, OverFillMax);
        if (steps <= 0) return;
        BleedAcrossEdges(px, w, h, cov);
        // Dilation runs after the bleed, so it grows from the already bled coverage.
        if (steps >= 2) Dilate(px, w, h, cov, steps - 1);
    }

    static void Dilate(Color32[] px, int w, int h, byte[] cov, int steps)
    {
        int n = w * h;
        // Mismatched array sizes leave the coverage unchanged.
        if (px == null || cov == null || px.Length < n || cov.Length < n) return;
        if (steps <= 0) return;
        byte[] depth = new byte[n];
        Queue<int> frontier = new Queue<int>(1024);
        // A breadth-first grow seeded with every covered pixel at depth 0, so each step adds one
        // 4-neighbour ring.
        for (int i = 0; i < n; i++)
            if (cov[i] != 0) frontier.Enqueue(i);
        while (frontier.Count > 0)
        {
            int idx = frontier.Dequeue();
            int d = depth[idx];
            // Pixels already at the step limit stop spreading; with 2 steps growth stops two
            // pixels past the original edge.
            if (d >= steps) continue;
            byte next = (byte)(d + 1);
            int x = idx % w;
            int y = idx / w;
            // Same four neighbours as the flood, with the same row-wrap checks.
            if (x > 0) TryTake(px, cov, depth, frontier, idx - 1, next);
            if (x < w - 1) TryTake(px, cov, depth, frontier, idx + 1, next);
            if (y > 0) TryTake(px, cov, depth, frontier, idx - w, next);
            if (y < h - 1) TryTake(px, cov, depth, frontier, idx + w, next);
        }
    }

    static void TryTake(Color32[] px, byte[] cov, byte[] depth, Queue<int> frontier, int idx, byte nextDepth)
    {
        if (cov[idx] != 0) return;
        // Dilation ignores colour but never takes transparent pixels, so growth stays on the
        // model.
        if (px[idx].a < 128) return;
        cov[idx] = 255;
        depth[idx] = nextDepth;
        frontier.Enqueue(idx);
    }

    // Grows the coverage into neighbours that are not brighter than the pixel pulling them
    // (plus slack) and not darker than the ink floor.
    void BleedAcrossEdges(Color32[] px, int w, int h, byte[] cov)
    {
        int n = w * h;
        if (px == null || cov == null || px.Length < n || cov.Length < n) return;
        // The limits are scaled into the 0..255 luminance range Lum returns.
        float floor = Mathf.Clamp01(edgeBleedInkFloor) * 255f;
        float slack = Mathf.Clamp01(edgeBleedSlack) * 255f;
        int maxSteps = Mathf.Clamp(edgeBleedMaxSteps, 1, 255);
        byte[] depth = new byte[n];
        Queue<int> frontier = new Queue<int>(1024);
        for (int i = 0; i < n; i++)
            if (cov[i] == 255) frontier.Enqueue(i);
        while (frontier.Count > 0)
        {
            int idx = frontier.Dequeue();
            int d = depth[idx];
            if (d >= maxSteps) continue;
            byte next = (byte)(d + 1);
            // Each neighbour is judged against this pixel's luminance, so a chain of bled pixels
            // can step darker one pixel at a time.
            float lum = Lum(px[idx]);
            int x = idx % w;
            int y = idx / w;
            // A puller at luminance 200 with slack 15.3 accepts neighbours up to 215.3; anything
            // below the floor of about 30.6 is refused.
            if (x > 0) TryBleed(px, cov, depth, frontier, idx - 1, lum, slack, floor, next);
            if (x < w - 1) TryBleed(px, cov, depth, frontier, idx + 1, lum, slack, floor, next);
            if (y > 0) TryBleed(px, cov, depth, frontier, idx - w, lum, slack, floor, next);
            if (y < h - 1) TryBleed(px, cov, depth, frontier, idx + w, lum, slack, floor, next);
        }
    }

    static void TryBleed(Color32[] px, byte[] cov, byte[] depth, Queue<int> frontier, int idx, float pullerLum, float slack, float floor, byte nextDepth)
    {
        // Already covered pixels are neither re-tested nor re-queued.
        if (cov[idx] == 255) return;
        Color32 c = px[idx];
        if (c.a < 128) return;
        float lum = Lum(c);
        // Too dark: the floor is a hard stop whatever the puller's brightness.
        if (lum < floor) return;
        // Too bright relative to the puller, so the bleed does not climb onto lighter surfaces.
        if (lum > pullerLum + slack) return;
        cov[idx] = 255;
        depth[idx] = nextDepth;
        frontier.Enqueue(idx);
    }

    static float Lum(Color32 c)
    {
        // Weighted luminance with the 0.299/0.587/0.114 weights on 0..255 byte channels.
        return 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
    }

    public SeedFillColorMatch ColorMatch()
    {
        if (colorMatch == null)
        {
            // Prefers a match component already on this object and only adds one when none exists,
            // so repeated calls reuse it.
            colorMatch = GetComponent<SeedFillColorMatch>();
            if (colorMatch == null) colorMatch = gameObject.AddComponent<SeedFillColorMatch>();
        }
        return colorMatch;
    }

    public Texture2D BuildMaskTexture(byte[] cov, int w, int h)
    {
        // Linear colour space and no mipmaps, sized to the capture so mask texels line up with
        // capture pixels.
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        // cov uses the same row-major order as GetPixels32, so mask pixel i is capture pixel i.
        Color32[] pixels = new Color32[cov.Length];
        for (int i = 0; i < cov.Length; i++)
        {
            // Strictly 0 or 255 in every channel including alpha; bilinear filtering softens the
            // edge when the mask is sampled.
            byte v = cov[i] != 0 ? (byte)255 : (byte)0;
            pixels[i] = new Color32(v, v, v, v);
        }
        tex.SetPixels32(pixels);
        // Uploads the pixels to the GPU; without it the fills would sample an empty texture.
        tex.Apply(false, false);
        return tex;
    }

    // ------------------------------------------------------------- capture
    // Renders the painted meshes unlit (albedo only) into a downscaled readable texture.
    public Texture2D CaptureUnlit(out int w, out int h)
    {
        Rect vpr = viewCamera.pixelRect;
        int fullW = Mathf.Max(1, Mathf.RoundToInt(vpr.width));
        int fullH = Mathf.Max(1, Mathf.RoundToInt(vpr.height));
        // Never above 1, so small viewports capture at full size.
        float scale = Mathf.Min(1f, (float)maxCaptureDim / (float)Mathf.Max(fullW, fullH));
        w = Mathf.Max(1, Mathf.RoundToInt(fullW * scale));
        h = Mathf.Max(1, Mathf.RoundToInt(fullH * scale));
        EnsureUnlitShader();
        // No shader means no capture; callers stop on null.
        if (unlitShader == null) return null;

        // A renderer shared by several paint managers is swapped only once.
        List<Renderer> renderers = new List<Renderer>();
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || pm.ObjectForPainting == null) continue;
            Renderer rend = pm.ObjectForPainting.GetComponent<Renderer>();
            if (rend != null && !renderers.Contains(rend)) renderers.Add(rend);
        }

        // Original material arrays are kept per renderer so they can be put back after the render.
        List<Material[]> originals = new List<Material[]>();
        List<Material> temps = new List<Material>();
        for (int i = 0; i < renderers.Count; i++)
        {
            Material[] src = renderers[i].sharedMaterials;
            originals.Add(src);
            Material[] unlit = new Material[src.Length];
            for (int m = 0; m < src.Length; m++)
            {
                // One temporary unlit material per source slot, keeping each slot's albedo in
                // place.
                Material mat = MakeUnlit(src[m]);
                unlit[m] = mat;
                temps.Add(mat);
            }
            // The swap is visible only for the synchronous render below; materials are restored
            // before this method returns.
            renderers[i].sharedMaterials = unlit;
        }

        // A temporary 24-bit-depth linear target at capture size, returned to the pool after the
        // readback.
        RenderTexture rt = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        // Every camera setting changed below is saved first and restored right after the render.
        RenderTexture prevTarget = viewCamera.targetTexture;
        Rect prevRect = viewCamera.rect;
        int prevMask = viewCamera.cullingMask;
        CameraClearFlags prevClear = viewCamera.clearFlags;
        Color prevBg = viewCamera.backgroundColor;
        UniversalAdditionalCameraData camData = viewCamera.GetUniversalAdditionalCameraData();
        bool prevPost = camData != null && camData.renderPostProcessing;
        bool prevHdr = viewCamera.allowHDR;

        viewCamera.targetTexture = rt;
        // Full rect, so the capture covers the whole target even when the camera normally draws
        // into a sub-rect.
        viewCamera.rect = new Rect(0f, 0f, 1f, 1f);
        // Only paint-raycast layers render, so UI helpers and scenery on other layers stay out of
        // the flood.
        viewCamera.cullingMask = OrientationGizmo.PaintRaycastMask();
        viewCamera.clearFlags = CameraClearFlags.SolidColor;
        // Transparent black clear: background pixels get alpha 0, which Flood and Dilate refuse.
        viewCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        if (camData != null) camData.renderPostProcessing = false;
        // Post-processing and HDR are off so the captured colours are the unlit albedo, unchanged.
        viewCamera.allowHDR = false;
        // Renders immediately into rt.
        viewCamera.Render();

        viewCamera.targetTexture = prevTarget;
        viewCamera.rect = prevRect;
        viewCamera.cullingMask = prevMask;
        viewCamera.clearFlags = prevClear;
        viewCamera.backgroundColor = prevBg;
        if (camData != null) camData.renderPostProcessing = prevPost;
        viewCamera.allowHDR = prevHdr;

        // Originals are restored before the temporaries are destroyed, so no renderer is left
        // pointing at a destroyed material.
        for (int i = 0; i < renderers.Count; i++) renderers[i].sharedMaterials = originals[i];
        for (int i = 0; i < temps.Count; i++)
            if (temps[i] != null) Object.Destroy(temps[i]);

        // Readable, linear, unmipped copy sized like the render target.
        Texture2D cap = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
        // The active render target is swapped only for the read and then restored.
        RenderTexture prevActive = RenderTexture.active;
        RenderTexture.active = rt;
        cap.ReadPixels(new Rect(0f, 0f, (float)w, (float)h), 0, 0);
        cap.Apply(false, false);
        RenderTexture.active = prevActive;
        // The pooled target goes back after the read; only the Texture2D leaves this method.
        RenderTexture.ReleaseTemporary(rt);
        return cap;
    }

    Material MakeUnlit(Material src)
    {
        Material mat = new Material(unlitShader);
        // Hidden and not saved with the scene; CaptureUnlit destroys it after the render.
        mat.hideFlags = HideFlags.HideAndDontSave;
        Texture albedo = GetAlbedoTexture(src);
        if (albedo != null)
        {
            // Set both as the main texture and as _BaseMap when the shader has one, so either
            // property style shows it.
            mat.mainTexture = albedo;
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", albedo);
        }
        // White colour and base colour, so the capture shows the albedo texture without each
        // source material's tint.
        mat.color = Color.white;
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
        return mat;
    }

    static Texture GetAlbedoTexture(Material src)
    {
        if (src == null) return null;
        // _BaseMap is tried first, then _MainTex, then the generic main texture.
        if (src.HasProperty("_BaseMap"))
        {
            Texture t = src.GetTexture("_BaseMap");
            if (t != null) return t;
        }
        if (src.HasProperty("_MainTex"))
        {
            Texture t = src.GetTexture("_MainTex");
            if (t != null) return t;
        }
        return src.mainTexture;
    }

    void EnsureUnlitShader()
    {
        // Looked up once; the first shader found in the fallback chain is kept.
        if (unlitShader != null) return;
        unlitShader = Shader.Find("Hidden/SMP/SeedFillCapture");
        if (unlitShader == null) unlitShader = Shader.Find("Universal Render Pipeline/Unlit");
        if (unlitShader == null) unlitShader = Shader.Find("Unlit/Texture");
        if (unlitShader == null) unlitShader = Shader.Find("Sprites/Default");
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        // Without a document or panel nothing counts as UI.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Screen y runs up from the bottom while panel coordinates run down from the top, hence
        // the flip.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any pickable element under the point counts; elements with PickingMode.Ignore, such as
        // the preview line and the bar container, do not.
        return panel.Pick(panelPos) != null;
    }

    // ------------------------------------------------------------- gradient drag preview
    void EnsureGradPreview()
    {
        // Built once and reused for every drag.
        if (gradPreview != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        gradPreview = new VisualElement();
        gradPreview.name = "seed-fill-gradient-preview";
        // Ignored by picking so the line never counts as UI under the cursor.
        gradPreview.pickingMode = PickingMode.Ignore;
        gradPreview.style.position = Position.Absolute;
        gradPreview.style.height = 2f;
        gradPreview.style.borderTopLeftRadius = 1f;
        gradPreview.style.borderTopRightRadius = 1f;
        gradPreview.style.borderBottomLeftRadius = 1f;
        gradPreview.style.borderBottomRightRadius = 1f;
        // Hidden until the first UpdateGradPreview.
        gradPreview.style.display = DisplayStyle.None;
        uiDocument.rootVisualElement.Add(gradPreview);
    }

    void UpdateGradPreview(Vector2 startScreenPos, Vector2 endScreenPos)
    {
        EnsureGradPreview();
        if (gradPreview == null) return;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return;
        // Both ends go through the same flip and panel conversion as IsPointerOverUI.
        Vector2 a = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(startScreenPos.x, Screen.height - startScreenPos.y));
        Vector2 b = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(endScreenPos.x, Screen.height - endScreenPos.y));
        float length = Vector2.Distance(a, b);
        Vector2 mid = (a + b) * 0.5f;
        // Angle of the segment in panel space, in degrees, for the rotation below.
        float angle = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;
        // The theme is looked up once and then cached on the field.
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        if (theme != null) gradPreview.style.backgroundColor = theme.GetAccent();
        gradPreview.style.width = Mathf.Max(1f, length);
        // The 2-pixel bar is centred on the midpoint and then rotated: a=(100,100), b=(200,100)
        // gives width 100, left 100, top 99 and angle 0.
        gradPreview.style.left = mid.x - length * 0.5f;
        gradPreview.style.top = mid.y - 1f;
        gradPreview.style.rotate = new Rotate(new Angle(angle, AngleUnit.Degree));
        // Shown only after the geometry is set, so the line never flashes at a stale position.
        gradPreview.style.display = DisplayStyle.Flex;
    }

    void HideGradPreview()
    {
        if (gradPreview != null) gradPreview.style.display = DisplayStyle.None;
    }

    // ------------------------------------------------------------- mode toolbar
    void EnsureBar()
    {
        // Built once; later calls return at once.
        if (bar != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        // Saved mode, tolerance and over-fill are loaded only on this first build.
        mode = UserPreferences.GetSeedFillMode(mode);
        tolerance = UserPreferences.GetSeedFillTolerance(tolerance);
        overFill = Mathf.Clamp(UserPreferences.GetSeedFillOver(overFill), 0, OverFillMax);
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        VisualElement host = root.Q("central-tool-settings");
        // Host fallback: the central tool-settings slot, then the viewport overlay, the app
        // element, and finally the document root.
        if (host == null) host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        bar = new VisualElement();
        bar.name = "seed-fill-modes";
        // The full-width row ignores picking; only the inner panel blocks clicks, so the empty
        // area beside it still lets fills through.
        bar.pickingMode = PickingMode.Ignore;
        IStyle bs = bar.style;
        bs.flexDirection = FlexDirection.Row;
        bs.justifyContent = Justify.Center;
        bs.alignItems = Align.Center;

        VisualElement panel = new VisualElement();
        IStyle ps = panel.style;
        ps.flexDirection = FlexDirection.Row;
        ps.alignItems = Align.Center;
        ps.paddingLeft = 8f;
        ps.paddingRight = 8f;
        ps.paddingTop = 5f;
        ps.paddingBottom = 5f;
        ps.height = 48f;
        ps.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        ps.borderTopLeftRadius = 10f;
        ps.borderTopRightRadius = 10f;
        ps.borderBottomLeftRadius = 10f;
        ps.borderBottomRightRadius = 10f;
        Color border = new Color(1f, 1f, 1f, 0.14f);
        ps.borderTopWidth = 1f;
        ps.borderBottomWidth = 1f;
        ps.borderLeftWidth = 1f;
        ps.borderRightWidth = 1f;
        ps.borderTopColor = border;
        ps.borderBottomColor = border;
        ps.borderLeftColor = border;
        ps.borderRightColor = border;

        VisualElement seg = new VisualElement();
        seg.AddToClassList("segmented");
        seg.style.flexDirection = FlexDirection.Row;
        seg.style.alignItems = Align.Center;
        seg.style.marginLeft = 2f;

        colorBtn = BuildSeg("Color", "Flood while the color stays within Tolerance of the clicked pixel");
        geometryBtn = BuildSeg("Islands", "Fill every polygon edge-connected to the one you click (crosses UV seams; a shared point is not enough)");
        polyBtn = BuildSeg("Poly", "Brush-drag to flat-fill every mesh triangle the brush sphere overlaps (brush Size sets the sphere)");
        modelBtn = BuildSeg("Model", "Fill EVERY polygon of the whole model at once (all meshes; click anywhere - the click point is only the radial gradient center)");
        meshBtn = BuildSeg("Mesh", "Fill ONLY the currently selected mesh (Meshes-panel selection) and nothing else");
        grooveBtn = BuildSeg("Groove", "Click the VALLEY of a panel line and the paint runs the length of that groove and stops at its walls - it follows bends and crosses UV seams. Hover to see the run before you spend it. Needs a moment to read the surface the first time.");
        // Each button passes the mode index used everywhere else: 0 Color through 5 Groove.
        colorBtn.clicked += () => SetMode(0);
        geometryBtn.clicked += () => SetMode(1);
        polyBtn.clicked += () => SetMode(2);
        modelBtn.clicked += () => SetMode(3);
        meshBtn.clicked += () => SetMode(4);
        grooveBtn.clicked += () => SetMode(5);
        // Display order is Model, Mesh, Islands, Poly, Color, Groove, unlike the index order.
        seg.Add(modelBtn);
        seg.Add(meshBtn);
        seg.Add(geometryBtn);
        seg.Add(polyBtn);
        seg.Add(colorBtn);
        seg.Add(grooveBtn);
        panel.Add(seg);

        tolRow = new VisualElement();
        tolRow.style.flexDirection = FlexDirection.Row;
        tolRow.style.alignItems = Align.Center;
        tolRow.style.marginLeft = 12f;

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 140f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        // Range 0..1 matches SetTolerance's clamp; the getter reads the live field so the chip
        // follows other changes.
        tolChip = chipBar.BuildChip("Tolerance", 0f, 1f, () => tolerance, v => SetTolerance(v), v => v.ToString("0.00"),
            "Flood while the color stays within this much of the clicked pixel (Color mode only).");
        tolRow.Add(tolChip);
        // Range 0..10 matches OverFillMax; SetOverFill rounds the slider value to whole steps.
        overChip = chipBar.BuildChip("Over", 0f, 10f, () => overFill, v => SetOverFill(v), v => Mathf.RoundToInt(v).ToString(),
            "How far the fill reaches PAST where the color match stopped (Color mode only). 0 = stop there and keep the existing anti-aliasing. 1 = overwrite the anti-aliased edge up to the solid line. 2 and up = that many pixels further, into the line itself - raise it when a soft, wide glow leaves a gray rim behind. Steps are capture-space pixels, so on a large viewport one step is worth more than one screen pixel.");
        overChip.style.marginLeft = 8f;
        tolRow.Add(overChip);
        chipBar.EnsurePopup();
        panel.Add(tolRow);

        bar.Add(panel);
        host.Add(bar);
        // Hidden after building; ShowBar makes it visible.
        bar.style.display = DisplayStyle.None;
        // Brings the button highlight and chip enabled states in line with the loaded mode.
        RefreshModeButtons();
        RefreshTolVisibility();
    }

    Button BuildSeg(string label, string tooltip)
    {
        Button btn = new Button();
        btn.text = label;
        btn.tooltip = tooltip;
        btn.AddToClassList("seg-btn");
        // Buttons keep their natural width, at least 64 pixels, instead of stretching.
        btn.style.flexGrow = 0f;
        btn.style.flexBasis = StyleKeyword.Auto;
        btn.style.minWidth = 64f;
        btn.style.marginLeft = 0f;
        btn.style.marginRight = 0f;
        btn.style.paddingLeft = 10f;
        btn.style.paddingRight = 10f;
        return btn;
    }

    public void SelectMode(int m)
    {
        // Building first loads the saved values before the new mode is applied, so the requested
        // mode wins, and gives RefreshModeButtons buttons to highlight.
        EnsureBar();
        SetMode(m);
    }

    void SetMode(int m)
    {
        mode = m;
        // Saved at once, so the next build loads this mode.
        UserPreferences.SaveSeedFillMode(m);
        RefreshModeButtons();
        RefreshTolVisibility();
        // Re-arming runs on every mode change, so leaving Poly or Groove disarms those controllers
        // right away.
        ApplyPolyMode();
        ApplyGrooveMode();
    }

    public void SetTolerance(float t)
    {
        // Clamped to 0..1 before saving, so a stored value is always in range.
        tolerance = Mathf.Clamp01(t);
        UserPreferences.SaveSeedFillTolerance(tolerance);
    }

    void SetOverFill(float v)
    {
        // Rounded and clamped: 2.6 becomes 3, 12 becomes 10.
        overFill = Mathf.Clamp(Mathf.RoundToInt(v), 0, OverFillMax);
        UserPreferences.SaveSeedFillOver(overFill);
    }

    void RefreshModeButtons()
    {
        // At most one button is highlighted; a mode outside 0..5 highlights none.
        SetSegActive(colorBtn, mode == 0);
        SetSegActive(geometryBtn, mode == 1);
        SetSegActive(polyBtn, mode == 2);
        SetSegActive(modelBtn, mode == 3);
        SetSegActive(meshBtn, mode == 4);
        SetSegActive(grooveBtn, mode == ModeGroove);
    }

    void SetSegActive(Button btn, bool active)
    {
        if (btn == null) return;
        if (active)
        {
            // Active buttons get the accent classes and, with a theme, inline accent colours and
            // contrasting text and border.
            btn.AddToClassList("seg-btn-active");
            btn.AddToClassList("accent-bg");
            btn.AddToClassList("accent-on-fill");
            btn.AddToClassList("accent-on-fill-border");
            if (theme != null)
            {
                // A light accent also makes the label bold.
                Color accent = theme.GetAccent();
                btn.style.backgroundColor = accent;
                btn.style.color = theme.ContrastText(accent);
                theme.SetBorderColor(btn, theme.ContrastEdge(accent));
                btn.style.unityFontStyleAndWeight = theme.AccentIsLight(accent) ? FontStyle.Bold : FontStyle.Normal;
            }
        }
        else
        {
            btn.RemoveFromClassList("seg-btn-active");
            btn.RemoveFromClassList("accent-bg");
            btn.RemoveFromClassList("accent-on-fill");
            btn.RemoveFromClassList("accent-on-fill-border");
            // StyleKeyword.Null removes the inline overrides so the stylesheet's look returns.
            btn.style.backgroundColor = StyleKeyword.Null;
            btn.style.color = StyleKeyword.Null;
            btn.style.unityFontStyleAndWeight = StyleKeyword.Null;
            btn.style.borderTopColor = StyleKeyword.Null;
            btn.style.borderRightColor = StyleKeyword.Null;
            btn.style.borderBottomColor = StyleKeyword.Null;
            btn.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    // The chips stay visible; they are only enabled in Color mode.
    void RefreshTolVisibility()
    {
        // Nothing to refresh before the bar is built.
        if (tolRow == null) return;
        tolRow.style.display = DisplayStyle.Flex;
        // The chips stay shown but are enabled only in Color mode, the only mode whose flood reads
        // tolerance and over-fill.
        bool colorMode = mode == 0;
        if (chipBar == null) return;
        if (tolChip != null) chipBar.SetChipEnabled(tolChip, colorMode);
        if (overChip != null) chipBar.SetChipEnabled(overChip, colorMode);
    }

    void ShowBar()
    {
        // Builds the bar on first use, then refreshes chip theme and values so they match the
        // current state.
        EnsureBar();
        if (bar != null) bar.style.display = DisplayStyle.Flex;
        if (chipBar != null)
        {
            chipBar.RefreshTheme();
            chipBar.RefreshValues();
        }
    }

    void HideBar()
    {
        if (bar != null) bar.style.display = DisplayStyle.None;
        // Closing the popup keeps it from lingering after the bar hides.
        if (chipBar != null) chipBar.ClosePopup();
    }

    public void TickToolbar()
    {
        // Runs every active frame from Update, before the mode checks.
        if (chipBar != null) chipBar.Tick(bar);
    }

    void OnDestroy()
    {
        // Destroys any pending drag mask and hides the preview.
        CancelGradientDrag();
        // Both elements are detached from their parents, so nothing built here stays in the UI
        // tree.
        if (gradPreview != null && gradPreview.parent != null) gradPreview.parent.Remove(gradPreview);
        if (bar != null && bar.parent != null) bar.parent.Remove(bar);
    }
}
