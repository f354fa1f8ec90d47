/*
 * Turns pointer and pen input into brush strokes painted onto the layers of 3D meshes. Update
 * reads the pointer each frame. A press resets per-stroke state and then either defers or starts a
 * stroke; a drag runs sub-frame pen samples through the falloff and the pressure gate into
 * EmitSegment; a release draws the last point and the optional lift tail, then commits in
 * EndStroke. Each dab is ray cast to a hit, resolved to a PaintManager and sent through
 * AccumulateDabOnPm, whose tool redirects and channel fan-outs re-enter it after briefly rewriting
 * the shared settings, bridge flags and pending* fields, which they restore in finally. Every
 * touched manager gets a StrokeState holding a pre-stroke snapshot and an accumulating scratch;
 * RefreshTouched re-composites these, EndStroke commits them to undo and CancelStroke reverts
 * them. The hover preview keeps its own snapshot of one layer, and the Bench and Gate members let
 * outside code drive strokes while Update stands aside.
 */
using System.Collections.Generic;
using System.Text;
using JalnoNor.PBR;
using PaintIn3D;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// Implements IPaintGateTool through the Gate members near the end of the class, which run their
/// strokes through the same Bench entry points used for benchmarking.
/// </summary>
public class DecalBrushController : MonoBehaviour, IPaintGateTool
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public PaintMask paintMask;
    public TransparencyMask transparencyMask;
    public AutoTransparentPaint autoTransparent;
    /// <summary>
    /// Most pressure, radius-factor and dab-color overrides live on the bridge. Without it the drag
    /// path falls back to StampDragTo, pen samples are not drained, and the capsule path, lift tail
    /// and gate-buffer replay all do nothing.
    /// </summary>
    public DecalBridge bridge;
    public DecalCompositor compositor;
    /// <summary>
    /// Shared brush settings. Many paths write color, angle, scale, pattern, tiling, wrapping or
    /// normalFront into it for the length of one dab and put the saved values back afterward, so
    /// any new write inside the dab path must be restored the same way.
    /// </summary>
    public DecalSettings settings;
    public PatternProjector projector;
    /// <summary>
    /// Filled from Camera.main by Initialize and by each entry point that finds it unset; every
    /// ray, pixel radius and screen projection in this class uses it.
    /// </summary>
    public Camera viewCamera;
    [Tooltip("In eraser mode, hard shape brushes punch holes instead of showing black soft shapes.")]
    public bool toolEraseHolePunch = true;
    /// <summary>
    /// Its flags are polled each Update to block painting or throw away a stroke; the enable
    /// methods also copy brushActive into its decalBrushActive.
    /// </summary>
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    /// <summary>
    /// When a wear, bump or edge-normal tool reports IsActive, dabs are redirected or fanned out to
    /// that tool's channels instead of being painted as plain albedo.
    /// </summary>
    public WearToolController wearTool;
    public BumpToolController bumpTool;
    public EdgeNormalToolController edgeNormalTool;
    [Tooltip("Runtime create/update the single editable inward edge-normal mask. TextureIO assigns this.")]
    public EdgeNormalField edgeNormalField;
    [Tooltip("Mask eraser chain: stamps the Normal/Metal/Rough/AO/Height/Emissive ERASE DECALS onto each "
           + "selected channel's instance so whatever a decal still covers is erased. TextureIO assigns these.")]
    public ChannelEraseTarget channelErase;
    [Tooltip("Bump eraser chain: stamps flattening Bump decals onto the Normal/Height channel instances.")]
    public BumpEraseFlatten bumpEraseFlatten;
    public MaterialBrushController materialBrush;
    [Tooltip("Multi-map brush: fans the albedo stroke out onto its mapped PBR channels. TextureIO assigns this.")]
    public PlainStrokeChannels plainStroke;
    [Tooltip("Stamps the full brush (shape + the brush's own color) onto the mapped channels its decal doesn't touch; we still type the colors ourselves, but now every brush still hits its whole authored silhouette. TextureIO assigns this.")]
    public MaterialMissingChannels materialMissing;
    [Tooltip("Channel-group targeting (Ctrl+clicks to add/toggle group members); non-group targets untouched.")]
    public ChannelGroupTargeting channelTargeting;
    public SymmetrySettings symmetry;
    [Tooltip("Steep-angle image cutoff (painted-vs-hand separation). TextureIO assigns this.")]
    public BrushAngleCutoff brushAngle;
    [Tooltip("Discrete-island exclusion: solves the whole blob's component once per hit and masks each dab by it. TextureIO assigns this.")]
    public SurfaceIslandMask surfaceIsland;
    [Tooltip("Cached per-UV-island coverage stencils; lazily created on first need, binder disables it when the cutoff turns off.")]
    public UVCoverageMaskCache uvCoverageMasks;
    [Tooltip("Diagnostic counters for hidden-submesh mirror parts. TextureIO assigns this.")]
    public GhostMirrorDebug ghostMirrorDebug;

    /// <summary>
    /// Set, together with eraseMode, by the enable methods. While it is false, Update does nothing
    /// but clear the hover preview, unless externalPreviewOwner asks it to leave the preview alone.
    /// </summary>
    [HideInInspector] public bool brushActive = false;
    /// <summary>
    /// Only EnableEraseMode sets this. It makes composites replace alpha toward 0, strips pattern
    /// and tiling from the tip, and turns on the erase redirects for masks, channels and tools.
    /// </summary>
    [HideInInspector] public bool eraseMode = false;
    /// <summary>
    /// Lets another component keep a hover preview on screen through ShowExternalHoverPreview while
    /// this brush is inactive, without Update clearing it every frame.
    /// </summary>
    [HideInInspector] public bool externalPreviewOwner = false;
    /// <summary>
    /// Logs, at each EndStroke, how many touched layers were dilated across seams and how many were
    /// skipped.
    /// </summary>
    public bool logSeamFix = false;

    public SmoothFollowBrush followBrush;
    public ShiftStrokeModifier shiftStroke;
    public StrokeDepthLock depthLock;
    /// <summary>
    /// True once any dab, segment or capsule of the current stroke has landed. It decides whether
    /// rejected samples move the start point or are buffered, restarts the gradient distance on the
    /// first dab, allows the lift tail, and tells shift-stroke whether to keep an anchor.
    /// </summary>
    private bool strokePainted = false;
    /// <summary>
    /// Makes colorBreakup.BeginStroke run once per stroke, on the first dab that uses breakup.
    /// </summary>
    private bool breakupBegun = false;

    public bool TailRecoveryOn()
    {
        // Recovery is always on for iPhone players; on other platforms it follows
        // tailRecoveryOnDesktop.
        return Application.platform == RuntimePlatform.IPhonePlayer || tailRecoveryOnDesktop;
    }

    public bool tailRecoveryOnDesktop = false;

    /// <summary>
    /// Per-stroke diagnostic counters. They are zeroed on each press and printed by the pressure
    /// debug log.
    /// </summary>
    public int strokeFalloffTrips;
    public int strokeFalloffRecoveries;
    public int strokeTailLatches;
    public int strokeTailRecoveries;
    public int strokeGateCloses;

    /// <summary>
    /// Previous sample for FalloffAllowsPaint. lastRateValid is cleared on press and on reset, so
    /// the first sample of a stroke can never trip the falloff.
    /// </summary>
    private Vector2 lastRateScreen;
    private bool lastRateValid;
    private float lastRateEff = -1f;
    /// <summary>
    /// Set by Initialize and read only by IsPointerOverUI; while it is unset, no position counts as
    /// over the UI.
    /// </summary>
    private UIDocument uiDocument;
    /// <summary>
    /// True from the first painted or gated press until EndStroke, CancelStroke or
    /// AbandonTransient. While it is true, Update sends input to drag and release handling instead
    /// of the hover preview.
    /// </summary>
    private bool strokeActive = false;
    /// <summary>
    /// Screen point of the last dab or segment end. The drag, capsule and lift-tail paths start
    /// from it, and samples rejected before anything is painted move it, so the first real dab
    /// draws no line back to the press.
    /// </summary>
    private Vector2 lastStampScreen;

    /// <summary>
    /// World point of the last dab that landed. While lastHitValid is true, dab spacing and pixel
    /// radius are measured here; every stroke end invalidates it.
    /// </summary>
    private Vector3 lastHitPoint;
    private bool lastHitValid = false;

    /// <summary>
    /// Screen angle of the latest non-trivial move, used by follow-stroke rotation. It is cleared
    /// on press and at stroke end so a new stroke does not inherit the old direction.
    /// </summary>
    private bool strokeDirValid = false;
    private float strokeDirAngleDeg = 0f;

    /// <summary>
    /// Hover preview state: the manager and layer being previewed, and a temporary copy of that
    /// layer taken before the first preview draw. previewActive must be cleared whenever the copy
    /// is released.
    /// </summary>
    private PaintManager previewPm;
    private RenderTexture previewLayerRT;
    private RenderTexture previewPreCopy;
    private bool previewActive = false;

    /// <summary>
    /// Inputs the last preview frame was drawn with. UpdateHoverPreviewCore compares every one of
    /// them and skips the redraw when none has changed.
    /// </summary>
    private Vector3 pvHitPoint;
    private Quaternion pvRot;
    private float pvRadius;
    private float pvOpacity;
    private float pvHardness;
    private float pvWrapping;
    private float pvTargetAlpha;
    private int pvOrientation;
    private Color pvColor;
    private Texture pvTexture;
    private Texture pvPattern;
    private bool pvTiling;
    private float pvTileSize;
    private float pvAngle;
    private bool pvSteepOn;
    private float pvSteepAngle;
    private bool pvStick;
    private Texture pvStencil;
    /// <summary>
    /// Set during gate runs and checked first in the hover path, so no preview is drawn over the
    /// layer while it is set.
    /// </summary>
    [HideInInspector] public bool suppressHoverPreview;
    /// <summary>
    /// While true, Update returns at once, so only the Bench and Gate calls move the brush and the
    /// real pointer is ignored.
    /// </summary>
    [HideInInspector] public bool benchmarkDriving;
    /// <summary>
    /// Falls back to LayerStackCache.Instance when unset. Sessions are opened by each snapshot and
    /// by the first hover frame, and closed at stroke end or, when no stroke is active, by clearing
    /// the preview.
    /// </summary>
    public LayerStackCache layerStackCache;

    /// <summary>
    /// Set once StampLiftTail has run for this stroke, whether or not it drew anything; cleared on
    /// press and in ResetDabPressure.
    /// </summary>
    private bool liftTailDone = false;

    /// <summary>
    /// Selects the capsule path in EmitSegment for plain untextured strokes; RefreshTouched also
    /// refuses region compositing while it is on.
    /// </summary>
    public bool useCapsuleRenderer = false;
    public CapsuleBrushRenderer capsuleRenderer;
    public float capsuleAngleOffset = 0f;

    /// <summary>
    /// Pressure at the previous capsule end, so each capsule runs from the last end's pressure to
    /// the current one; zeroed on press and on reset.
    /// </summary>
    private float lastCapsulePressure = 0f;

    public Flat2DDabRenderer flat2DDab;
    public StrokeBufferRenderer strokeRenderer;
    public StrokePathSmoother pathSmoother;
    public BrushPresetLibrary brushLibrary;
    public ColorBreakup colorBreakup;
    public GradientManager gradientManager;
    /// <summary>
    /// Number of dabs the last StampLiftTail call drew; zeroed at the start of every call.
    /// </summary>
    [HideInInspector] public int lastLiftTailDabs = 0;

    /// <summary>
    /// Direction, slope and validity of the last dab run that placed at least one dab. The lift
    /// tail extends from lastStampScreen along this direction and continues this taper.
    /// </summary>
    private Vector2 lastDragDir;
    private bool lastDragDirValid;
    private float lastTaperSlope;
    /// <summary>
    /// Counts of dabs dropped and of moves respaced by the frame budget in StampDragTo; both are
    /// zeroed on each press.
    /// </summary>
    public int dabsSkippedByBudget = 0;
    public int dabsCoarsenedByBudget = 0;
    /// <summary>
    /// Running average cost of one StampDab in milliseconds, updated in StampDragTo. Zero or less
    /// means nothing has been measured yet, and the first measured dab is then taken as the
    /// average.
    /// </summary>
    public float dabCostMsAvg;

    /// <summary>
    /// Brush values saved by BeginEraseTip. eraseTipSwapped blocks a second swap, so a nested begin
    /// cannot overwrite the saved values with already-stripped ones.
    /// </summary>
    private Texture eraseTipSavedTexture;
    private Texture eraseTipSavedPattern;
    private bool eraseTipSavedTiling;
    private bool eraseTipSwapped;

    /// <summary>
    /// Screen distance travelled in the current stroke, used to look up the drag gradient;
    /// strokeGradLast is the previous dab position it is measured from. Both restart on the first
    /// dab of a stroke.
    /// </summary>
    public float strokeGradDist;
    public Vector2 strokeGradLast;

    /// <summary>
    /// While a line or polyline is stamped, dabs take gradient color from their projection onto the
    /// line from lineGradFrom to lineGradTo instead of from travelled distance; it is cleared after
    /// the line commits.
    /// </summary>
    private bool lineGradientActive;
    private Vector2 lineGradFrom, lineGradTo;

    /// <summary>
    /// Chosen at stroke start by StrokeBufferEligible. While it is true every point goes to the
    /// stroke buffer renderer, and release flushes the path smoother before committing.
    /// </summary>
    private bool strokePathIsBuffer;
    /// <summary>
    /// End of the previous buffer segment: its world point, pressure and manager. lastSegValid
    /// false makes the next segment start a new chain with a single round cap.
    /// </summary>
    private Vector3 lastSegWorld;
    private float lastSegPressure;
    private bool lastSegValid;
    private PaintManager lastSegPm;

    /// <summary>
    /// Re-entry guards for the material fan-out and for the plain and missing-channel fan-outs; the
    /// Applies checks read them so a channel dab is not fanned out again.
    /// </summary>
    private bool fanningOutMaterial;
    private bool fanningOutPlain;
    /// <summary>
    /// Stencil settings for the next StrokeState that AccumulateDabOnPm creates; the redirect that
    /// sets them clears them right after its call.
    /// </summary>
    private Texture pendingStencilSource;
    private bool pendingStencilSoft;
    private bool pendingStencilMaskAlpha;

    /// <summary>
    /// Diagnostic counters for the plain fan-out: calls, calls that reached the channel query, and
    /// channels whose manager could not be obtained. Nothing in this class resets them.
    /// </summary>
    public int fanOutPlainEntered;
    public int fanOutPlainAsked;
    public int fanOutPlainAllocFailed;

    /// <summary>
    /// Cap on the pressure readings stored per stroke for the debug log.
    /// </summary>
    private const int MaxStrokePressureLog = 8192;

    /// <summary>
    /// Exponentially smoothed screen position. It is invalid at stroke start, so the first sample
    /// is taken as it is.
    /// </summary>
    private Vector2 smoothedPos;
    private bool smoothedPosValid;

    /// <summary>
    /// Smoothed effective pressure. It is invalid at stroke start, so the first value is taken
    /// unchanged.
    /// </summary>
    private bool smoothedPressureValid = false;
    private float smoothedPressure = 1f;

    /// <summary>
    /// Highest smoothed pressure seen since the stroke started or last unlatched; the tail latch is
    /// measured against it.
    /// </summary>
    private float strokePressurePeak = 0f;
    /// <summary>
    /// Set once pressure falls far enough below the peak; from then on PressureForDab only lets
    /// pressure go down until a recovery.
    /// </summary>
    private bool pressureTailLatched = false;
    /// <summary>
    /// Fraction of the peak below which the tail latches; clamped to 0..1 where it is used.
    /// </summary>
    public float tailLatchDropFactor = 0.92f;

    /// <summary>
    /// While latched, the highest pressure a dab may use. It only moves downward, and is 1 when not
    /// latched.
    /// </summary>
    private float pressureTailCeiling = 1f;

    /// <summary>
    /// Falloff state: whether a sharp drop has tripped, how much screen travel the trip allows, and
    /// how much of it has been used since.
    /// </summary>
    private bool falloffActive;
    private float falloffTravelLimit;
    private float falloffTraveled;
    [Tooltip("r6: tail falloff trip threshold; a single stamp's raw eff drops by more than this (0..1).")]
    public float tailFalloffRate = 0.02f;

    [Tooltip("r6: travel multiplier; no more paint than this many times the distance travelled since the trip.")]
    public float tailFalloffTravelFactor = 2f;

    [Tooltip("r6: extra travel allowance per unit of the pre-drop rate; a fast stroke earns pressure-scaled travel since fast strokes look correct.")]
    public float tailFalloffPressureBoost = 2.5f;

    /// <summary>
    /// Effective pressure just before the drop that tripped the falloff; recovery compares against
    /// it.
    /// </summary>
    private float falloffPreDropEff;

    /// <summary>
    /// Smoothed pressure at the moment the tail latched; recovery needs tailRecoverFraction of it.
    /// </summary>
    private float tailLatchLevel = 0f;

    [Tooltip("r6: a latched or falloff-tripped section resumes live paint once eff climbs back above this fraction of its latch level.")]
    public float tailRecoverFraction = 0.8f;

    /// <summary>
    /// Capsule tuning: world radius multiplier, angle sign, mask edge softness in pixels, and the
    /// minimum capsule length as a fraction of the radius and in pixels.
    /// </summary>
    public float capsuleWorldRadiusScale = 1f;
    public float capsuleAngleSign = 1f;
    public float capsuleEdgeSoftPx = 1.5f;
    public float capsuleMinSegmentFraction = 0.6f;
    public float capsuleMinSegmentPx = 2f;

    /// <summary>
    /// Allows the stroke buffer path; StrokeBufferEligible still has to agree at each stroke start.
    /// </summary>
    public bool useStrokeBuffer = true;
    /// <summary>
    /// When true, dabs project onto the surface, island masks are solved per dab and the stroke
    /// buffer is never used. When false, orientation is always screen and the camera projection
    /// rules apply.
    /// </summary>
    public bool stickToSurface = true;

    [Tooltip("Deep projector bias, in world units, used by the renderer to keep stroke ownership across thin parts; not the brush radius.")]
    public float strokeDepthReach = 2f;

    [Tooltip("1 minus this is the cosine below which a projector pixel counts as back-face or steep and is rejected; 0.05 makes around 87 degrees the outer limit.")]
    public float strokeFacingFade = 0.05f;

    /// <summary>
    /// Reused output list for the path smoother, cleared before each call.
    /// </summary>
    private readonly List<StrokePathSmoother.PathPoint> emittedPoints = new List<StrokePathSmoother.PathPoint>(256);
    /// <summary>
    /// Samples rejected after paint began, held so that a stroke which reopens connects through
    /// where the pen went. FlushGateClosedBuffer replays and clears them, and every stroke end
    /// clears them.
    /// </summary>
    private readonly List<GateSample> gateClosedBuffer = new List<GateSample>(256);

    /// <summary>
    /// Raw pressure readings for the debug log, filled only while the bridge's pressure debug is
    /// on.
    /// </summary>
    private readonly List<float> strokePressureLog = new List<float>(1024);

    /// <summary>
    /// Weight kept from the previous smoothed position, clamped to 0..0.9 in SmoothPos; 0 turns
    /// position smoothing off.
    /// </summary>
    public float strokeSmoothing = 0.3f;

    /// <summary>
    /// Pressure smoothing weight (clamped to 0..0.95 when used), the threshold at which the gate
    /// closes, and the multiple of that threshold needed to reopen it.
    /// </summary>
    public float pressureSmoothing = 0.5f;
    public float pressureThreshold = 0.04f;
    public float pressureResumeFactor = 2f;
    /// <summary>
    /// Current state of the hysteresis gate; StartStrokeAt opens or closes it from the press
    /// pressure.
    /// </summary>
    private bool pressureGateOpen = true;

    /// <summary>
    /// Reused buffer for the pen samples drained each frame.
    /// </summary>
    private readonly List<PointerInput.PenSample> penSampleBuffer = new List<PointerInput.PenSample>(256);

    /// <summary>
    /// One StrokeState per manager touched in the current stroke. Its keys decide what
    /// RefreshTouched composites, EndStroke commits and CancelStroke reverts, and all three stroke
    /// ends clear it.
    /// </summary>
    private readonly Dictionary<PaintManager, StrokeState> strokeStates = new Dictionary<PaintManager, StrokeState>();

    /// <summary>
    /// Per-manager record of one stroke: the target layer, its pre-stroke snapshot, the scratch the
    /// dabs accumulate into, a write mode fixed when the state is created, the dirty UV rectangle
    /// for region compositing, and the transparency mask pair.
    /// </summary>
    private sealed class StrokeState
    {
        /// <summary>
        /// True only while every dab on this manager has come through the flat 2D path.
        /// </summary>
        public bool regionEligible;
        public bool hasDirty;
        public Rect dirtyUV;
        /// <summary>
        /// Target layer, its snapshot, and the latest scratch returned by the renderer; the scratch
        /// reference is replaced on each dab.
        /// </summary>
        public RenderTexture layerRT;
        public RenderTexture preStroke;
        public RenderTexture scratch;
        /// <summary>
        /// Write-mode flags copied from the pending fields when the state is created; they select
        /// the blend in CompositeScratch for the rest of the stroke.
        /// </summary>
        public bool channelWrite;
        public bool scalarAccum;
        public float scalarDelta;
        public float scalarNeutral;
        public bool scalarSignedLuma;
        public bool scalarNormal;
        public float scalarRelief;
        /// <summary>
        /// Optional stencil, whether it is soft, and whether it masks alpha; all three are passed
        /// to the stencil composite.
        /// </summary>
        public Texture stencilSource;
        public bool stencilSoft;
        public bool stencilMaskAlpha;
        public int scalarProfile;
        /// <summary>
        /// Transparency mask of this manager and its snapshot, filled by BeginTransparencyIfNeeded.
        /// </summary>
        public RenderTexture transRT;
        public RenderTexture transPre;
        /// <summary>
        /// -1 means the state has never been composited, which keeps region compositing off until
        /// one full composite has run.
        /// </summary>
        public float lastCompositeOpacity = -1f;
    }

    /// <summary>
    /// A sample held while painting was rejected: its smoothed position and effective pressure.
    /// </summary>
    private struct GateSample
    {
        public Vector2 pos;
        public float eff;
    }

    /// <summary>
    /// Camera frame for projecting a tiled pattern onto a mirrored dab. The default value has
    /// active false, which selects the normal projection in AccumulateDabOnPm.
    /// </summary>
    private struct TilingMirrorFrame
    {
        public bool active;
        public Matrix4x4 reflect;
        public Vector3 right;
        public Vector3 up;
        public Vector3 forward;
        public Vector2 brushScreen;
        public float radiusPx;
    }

    /// <summary>
    /// Sign multipliers for the follow-stroke rotation and for the tiled pattern angle.
    /// </summary>
    public float followRotationSign = 1f;
    public float tilingAngleSign = 1f;

    /// <summary>
    /// Reused list filled by PaintGate.MirrorCandidates for each dab.
    /// </summary>
    private readonly List<PaintMirrorCandidate> mirrorCandidates = new List<PaintMirrorCandidate>();
    /// <summary>
    /// Description and count of the hidden mirror parts painted by the current dab, reported to
    /// ghostMirrorDebug and cleared after each dab.
    /// </summary>
    private string ghostPaintedInfo = "";
    private int ghostPaintedParts;

    /// <summary>
    /// Reused state that carries only a stencil into CompositeScratch for the hover preview; its
    /// stencil source is cleared after each preview frame.
    /// </summary>
    private readonly StrokeState previewStencilState = new StrokeState();
    /// <summary>
    /// Upper bound for line density. Densities above 1 divide the mid spacing, so 5 gives a fifth
    /// of it.
    /// </summary>
    public float maxLineDensity = 5f;
    public float minLineSpacingPixels = 0.5f;
    /// <summary>
    /// When true, composites read the snapshot directly in one pass instead of first copying it
    /// back into the layer.
    /// </summary>
    public bool directComposite = true;
    /// <summary>
    /// Bridge pressure override of the last dab placed by the dab path, or -1 when unknown. It is
    /// blended from along the next move and sizes the lift tail.
    /// </summary>
    private float lastStampPressure = -1f;
    public bool interpolateDabPressure = true;

    /// <summary>
    /// Surface normal and view direction last recorded by DabRotation, read by ScreenBoxDepthScale.
    /// </summary>
    public UnityEngine.Vector3 lastDabSurfaceNormal = UnityEngine.Vector3.up;
    public UnityEngine.Vector3 lastDabViewForward = UnityEngine.Vector3.forward;
    /// <summary>
    /// Upper clamp for the slant tangent.
    /// </summary>
    public float maxScreenBoxDepthScale = 16f;
    /// <summary>
    /// Largest slant tangent recorded since the last buffer flush; 1 means face-on.
    /// </summary>
    public float strokeQueuedSlantTan = 1f;
    /// <summary>
    /// Lift-tail length bounds in end radii, used when no taper slope is known and to clamp the
    /// length derived from one.
    /// </summary>
    public bool liftTail = true;
    public float liftTailDefaultRadii = 3f;
    public float liftTailMinRadii = 2.5f;

    public float liftTailMaxRadii = 5f;

    /// <summary>
    /// Fraction of the radius factor at the latch below which live dabs hand over to the synthetic
    /// tail.
    /// </summary>
    public float liftCommitFraction = 0.6f;
    /// <summary>
    /// Radius factor at the latch, or -1 before the first latched call of LiftFinishTakesOver in
    /// this stroke.
    /// </summary>
    private float latchRadiusFactor = -1f;
    /// <summary>
    /// Smallest end radius in pixels for which a tail is drawn.
    /// </summary>
    public float liftTailMinEndRadiusPx = 0.75f;
    /// <summary>
    /// Cap on the number of dabs in one tail.
    /// </summary>
    public int liftTailMaxDabs = 160;
    [Tooltip("Eraser uses brush texture/shape (soft opacity mask), not a forced hard circle.")]
    public bool eraseUsesBrushShape = true;

    /// <summary>
    /// Reused channel lists for the fan-outs, so no list is allocated per dab.
    /// </summary>
    private readonly List<JalnoNor.PBR.PaintChannel> materialFanScratch = new List<JalnoNor.PBR.PaintChannel>();
    private readonly List<JalnoNor.PBR.PaintChannel> plainFanScratch = new List<JalnoNor.PBR.PaintChannel>();
    private readonly List<JalnoNor.PBR.PaintChannel> missingFanScratch = new List<JalnoNor.PBR.PaintChannel>();
    /// <summary>
    /// Channel count returned by the last plain fan-out query; -1 before any query.
    /// </summary>
    public int lastFanOutPlainCount = -1;
    private readonly List<JalnoNor.PBR.PaintChannel> fanOutScratch = new List<JalnoNor.PBR.PaintChannel>();

    public UVCoverageMaskCache EnsureUVCoverageMasks()
    {
        // Returns the assigned cache when there is one; otherwise a component already on this
        // GameObject is preferred, and one is added only if none exists.
        if (uvCoverageMasks != null)
        {
            return uvCoverageMasks;
        }
        uvCoverageMasks = GetComponent<UVCoverageMaskCache>();
        if (uvCoverageMasks == null)
        {
            uvCoverageMasks = gameObject.AddComponent<UVCoverageMaskCache>();
        }
        return uvCoverageMasks;
    }

    public void SolveIslandForDab(RaycastHit hit)
    {
        // Without an island component there is no island masking at all and nothing is cleared.
        if (surfaceIsland == null)
        {
            return;
        }
        // Screen-projected strokes, missing settings and edge-normal dabs, which bring their own
        // stencil, clear any island left by a previous dab instead of solving a new one.
        if (!stickToSurface || settings == null || EdgeNormalRedirectApplies())
        {
            surfaceIsland.ClearIsland();
            return;
        }
        surfaceIsland.SolveForHit(hit, settings.radius);
    }

    public bool mirrorPaintsHidden
    {
        // Reads and writes straight through to the symmetry settings; without a symmetry component
        // it reads false and writes are dropped.
        get { return symmetry != null && symmetry.paintsHidden; }
        set
        {
            if (symmetry != null)
            {
                symmetry.paintsHidden = value;
            }
        }
    }

    /// <summary>
    /// Re-entry guard for the wear fan-out and the bump, edge-normal and tool-punch redirects. Most
    /// Applies checks return false while it is set, so redirected dabs reach the plain write path.
    /// </summary>
    private bool fanningOutChannels;
    /// <summary>
    /// Write mode for the next StrokeState that AccumulateDabOnPm creates. Callers set these just
    /// before the call and reset them after, and they only take effect on a manager not yet touched
    /// this stroke.
    /// </summary>
    private bool pendingChannelWrite;
    /// <summary>
    /// Set while erase is redirected onto channels, so the redirected dabs skip every erase and
    /// fan-out branch.
    /// </summary>
    private bool redirectingChannelErase;
    private bool pendingScalarAccum;
    private float pendingScalarDelta;
    private bool pendingScalarSignedLuma;
    private bool pendingScalarNormal;
    private int pendingScalarProfile;
    /// <summary>
    /// Defaults that the bump and carve callers put back after each call.
    /// </summary>
    private float pendingScalarNeutral = 0.5f;
    private float pendingScalarRelief = 8f;

    /// <summary>
    /// Start time and frame number of the per-frame dab budget clock.
    /// </summary>
    private double dabFrameStartTime = -1d;
    private int dabFrameIndex = -1;

    /// <summary>
    /// Per-frame budget timer: the first call of a frame starts the clock and reports the budget as
    /// unspent.
    /// </summary>
    private bool DabBudgetSpent()
    {
        int frame = Time.frameCount;
        if (dabFrameIndex != frame)
        {
            dabFrameIndex = frame;
            dabFrameStartTime = Time.realtimeSinceStartupAsDouble;
            return false;
        }
        // Example: with a 30 ms budget, a call made 31 ms after the frame's first call returns
        // true.
        return (Time.realtimeSinceStartupAsDouble - dabFrameStartTime) * 1000.0 > dabFrameBudgetMs;
    }

    private float DabFrameElapsedMs()
    {
        // Shares its clock with DabBudgetSpent; whichever of the two is called first in a frame
        // starts it.
        int frame = Time.frameCount;
        if (dabFrameIndex != frame)
        {
            dabFrameIndex = frame;
            dabFrameStartTime = Time.realtimeSinceStartupAsDouble;
            return 0f;
        }
        return (float)((Time.realtimeSinceStartupAsDouble - dabFrameStartTime) * 1000.0);
    }


    /// <summary>
    /// Paints with the engine's brush color, alpha forced to 1, instead of settings.color.
    /// </summary>
    public bool useBrushColor = true;
    /// <summary>
    /// Dilates touched layers across UV seams at stroke end; replaced from user preferences in
    /// Initialize.
    /// </summary>
    public bool autoSeamFix = true;
    /// <summary>
    /// Dab spacing as a fraction of the pressure-scaled radius; replaced from user preferences in
    /// OnEnable.
    /// </summary>
    public float dabSpacingFraction = 0.35f;
    /// <summary>
    /// Lower spacing bound, scaled by pressure; twice this value is used before any hit.
    /// </summary>
    public float minDabSpacingPixels = 3f;

    /// <summary>
    /// Cap on dabs per segment or per drag move.
    /// </summary>
    public int maxDabsPerFrame = 256;

    /// <summary>
    /// Milliseconds dabs may use per frame before the budget starts to thin or respace them.
    /// </summary>
    public float dabFrameBudgetMs = 30f;

    /// <summary>
    /// Largest spacing, in live radii, that budget respacing may widen to.
    /// </summary>
    public float budgetMaxSpacingRadii = 0.75f;
    /// <summary>
    /// Processes every pen sample received since the last frame, not just the frame's position.
    /// </summary>
    public bool subFramePenSamples = true;

    /// <summary>
    /// Distance a follow-stroke press must be dragged before its first dab is placed.
    /// </summary>
    public float followStartPixels = 4f;

    /// <summary>
    /// Pressure read at a deferred press and replayed when that stroke starts.
    /// </summary>
    public float deferPressPressure = 1f;

    /// <summary>
    /// Hover flag, opacity and switched submesh indexes saved by GateTestBegin for GateTestEnd.
    /// </summary>
    private bool gateSavedHover;
    private float gateSavedOpacity = 1f;
    private readonly List<int> gateFlipped = new List<int>();

    /// <summary>
    /// Momentum shaping of the lift tail: speed in px/s and travel in radii are each mapped through
    /// a smoothstep, and their product is a 0..1 tail scale; tails are also capped at a fraction of
    /// the stroke's travel.
    /// </summary>
    public bool liftTailFollowsMomentum = true;
    public float liftTailSpeedNone = 250f;
    public float liftTailSpeedFull = 1500f;
    public float liftTailSpeedWindow = 0.1f;
    public float liftTailTravelNoneRadii = 4f;
    public float liftTailTravelFullRadii = 16f;
    public float liftTailMaxTravelFraction = 0.2f;
    public float liftTailScaleCutoff = 0.08f;
    /// <summary>
    /// Last values computed by LiftTailScale, kept for inspection.
    /// </summary>
    [HideInInspector] public float lastLiftSpeedPx;
    [HideInInspector] public float lastLiftTravelPx;
    [HideInInspector] public float lastLiftTailScale;

    /// <summary>
    /// Ring buffer of recent pointer positions and times for the speed estimate; liftStrokeTravelPx
    /// adds up the whole stroke's screen travel.
    /// </summary>
    private const int LiftMotionSlots = 16;
    private readonly Vector2[] liftMotionPos = new Vector2[LiftMotionSlots];
    private readonly float[] liftMotionTime = new float[LiftMotionSlots];
    private int liftMotionCount;
    private int liftMotionHead;
    private float liftStrokeTravelPx;
    private Vector2 liftLastMotionPos;
    private bool liftLastMotionValid;

    public void ResetLiftTailMotion()
    {
        // Empties the ring and the travel total so speed and travel start from zero for the next
        // stroke.
        liftMotionCount = 0;
        liftMotionHead = 0;
        liftStrokeTravelPx = 0f;
        liftLastMotionValid = false;
    }

    public void RecordLiftTailMotion(Vector2 pos)
    {
        // Travel is only added between consecutive recorded points, so the first point of a stroke
        // adds nothing.
        if (liftLastMotionValid)
        {
            liftStrokeTravelPx += Vector2.Distance(liftLastMotionPos, pos);
        }
        liftLastMotionPos = pos;
        liftLastMotionValid = true;
        liftMotionPos[liftMotionHead] = pos;
        liftMotionTime[liftMotionHead] = Time.realtimeSinceStartup;
        // The head wraps at LiftMotionSlots, so once 16 samples are stored each new one overwrites
        // the oldest.
        liftMotionHead = (liftMotionHead + 1) % LiftMotionSlots;
        if (liftMotionCount < LiftMotionSlots)
        {
            liftMotionCount++;
        }
    }

    /// <summary>
    /// Speed in px/s over the recent samples within liftTailSpeedWindow (at least 20 ms); duration
    /// has a floor of 1/240 s so a pair of close samples cannot divide by near zero.
    /// </summary>
    public float LiftSpeedPx()
    {
        if (liftMotionCount < 2)
        {
            return 0f;
        }
        // The newest sample sits in the slot just before the head.
        int newest = (liftMotionHead - 1 + LiftMotionSlots) % LiftMotionSlots;
        float now = Time.realtimeSinceStartup;
        float window = Mathf.Max(0.02f, liftTailSpeedWindow);
        float distance = 0f;
        float oldestTime = liftMotionTime[newest];
        int cur = newest;
        // Walks backward from the newest sample while each older one is inside the window. If the
        // pointer has been still for longer than the window, no pair qualifies and the speed is 0.
        for (int i = 1; i < liftMotionCount; i++)
        {
            int prev = (cur - 1 + LiftMotionSlots) % LiftMotionSlots;
            if (now - liftMotionTime[prev] > window)
            {
                break;
            }
            distance += Vector2.Distance(liftMotionPos[prev], liftMotionPos[cur]);
            oldestTime = liftMotionTime[prev];
            cur = prev;
        }
        float duration = Mathf.Max(now - oldestTime, 1f / 240f);
        return distance / duration;
    }

    /// <summary>
    /// Tail scale = smoothstep(speed) × smoothstep(travel in radii). Example: defaults at 875 px/s
    /// and 10 radii of travel give 0.5 × 0.5 = 0.25; anything under liftTailScaleCutoff becomes 0.
    /// </summary>
    public float LiftTailScale(float fullRadiusPx)
    {
        lastLiftSpeedPx = LiftSpeedPx();
        lastLiftTravelPx = liftStrokeTravelPx;
        // With momentum following off, the tail always has its full length.
        if (!liftTailFollowsMomentum)
        {
            lastLiftTailScale = 1f;
            return 1f;
        }
        // The Max guards keep each InverseLerp range non-empty when the full value is set at or
        // below the none value.
        float speedT = Mathf.InverseLerp(liftTailSpeedNone, Mathf.Max(liftTailSpeedFull, liftTailSpeedNone + 1f), lastLiftSpeedPx);
        float travelT = liftStrokeTravelPx / Mathf.Max(fullRadiusPx, 0.001f);
        float travelScale = Mathf.InverseLerp(liftTailTravelNoneRadii, Mathf.Max(liftTailTravelFullRadii, liftTailTravelNoneRadii + 0.01f), travelT);
        float scale = Mathf.SmoothStep(0f, 1f, speedT) * Mathf.SmoothStep(0f, 1f, travelScale);
        if (scale < liftTailScaleCutoff)
        {
            scale = 0f;
        }
        lastLiftTailScale = scale;
        return scale;
    }

    public float LiftTailTravelCapPx()
    {
        // Example: 400 px of stroke travel with fraction 0.2 caps the tail at 80 px; with momentum
        // following off there is no cap.
        if (!liftTailFollowsMomentum)
        {
            return float.MaxValue;
        }
        return liftStrokeTravelPx * Mathf.Max(0f, liftTailMaxTravelFraction);
    }
    public void Initialize(UIDocument doc)
    {
        // Without this call no point counts as over the UI.
        uiDocument = doc;
        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }
        // The saved seam dilation preference wins; the inspector value is only its default.
        autoSeamFix = UserPreferences.GetAutoSeamFix(autoSeamFix);
    }

    private Color PatternTint()
    {
        // Brush color with alpha forced to 1, used to tint tiled pattern dabs; white without
        // settings.
        Color col = settings != null ? settings.color : Color.white;
        return new Color(col.r, col.g, col.b, 1f);
    }

    public void EnableBrushMode(bool on)
    {
        brushActive = on;
        // Enabling the brush always leaves erase mode.
        eraseMode = false;
        if (paintInputBlocker != null)
        {
            paintInputBlocker.decalBrushActive = on;
        }
        // Turning the brush off throws away any unfinished stroke without an undo entry and
        // restores a previewed layer.
        if (!on)
        {
            CancelStroke();
            ClearPreview();
        }
    }

    public void EnableEraseMode(bool on)
    {
        brushActive = on;
        eraseMode = on;
        if (paintInputBlocker != null)
        {
            paintInputBlocker.decalBrushActive = on;
        }
        // Turning erase off turns the whole brush off, not back to painting.
        if (!on)
        {
            CancelStroke();
            ClearPreview();
        }
    }

    public void StampScreenLine(Vector2 start, Vector2 end)
    {
        // Spacing comes from the brush at the start point's hit.
        StampScreenLineInternal(start, end, -1f, -1f);
    }

    public void StampScreenLine(Vector2 start, Vector2 end, float spacingPixels)
    {
        StampScreenLineInternal(start, end, spacingPixels, -1f);
    }

    public void StampScreenLineByDensity(Vector2 start, Vector2 end, float density01)
    {
        // Density is clamped to 0..maxLineDensity before LineSpacingFromDensity turns it into
        // pixels.
        StampScreenLineInternal(start, end, -1f, Mathf.Clamp(density01, 0f, maxLineDensity));
    }

    public void StampScreenPolyline(IList<Vector2> points, float density01, bool closed)
    {
        // Fewer than two points, painting mode off, or no camera draws nothing.
        if (points == null || points.Count < 2)
        {
            return;
        }
        if (paintEngine == null || !paintEngine.isPainting)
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

        // Any preview or unfinished stroke is removed first, so the line composites over a clean
        // layer and commits as its own undo step.
        ClearPreview();
        CancelStroke();

        Vector2 first = points[0];
        Vector2 last = points[points.Count - 1];

        lineGradientActive = gradientManager != null && gradientManager.gradientOn && bridge != null;
        lineGradFrom = first;
        lineGradTo = closed ? first : last;
        // A closed polyline has no distinct end, so its line gradient is turned off.
        if (lineGradientActive && closed)
        {
            lineGradientActive = false;
        }

        ClearStrokeDir();
        // The direction is seeded from the first segment so a follow-stroke brush rotates the
        // first dab correctly.
        UpdateStrokeDir(first, points[1]);
        StampDab(first);
        // One spacing, measured at the first dab's hit, is used for every segment.
        float spacing = LineSpacingFromDensity(Mathf.Clamp(density01, 0f, maxLineDensity));
        for (int i = 1; i < points.Count; i++)
        {
            StampSegmentSpaced(points[i - 1], points[i], spacing);
        }
        // Closing needs at least three points; with two, the closing segment would retrace the
        // only one.
        if (closed && points.Count >= 3)
        {
            StampSegmentSpaced(last, first, spacing);
        }

        // Only a line that hit something is marked painted, which lets shift-stroke keep its end
        // as an anchor; otherwise EndStroke cancels the anchor.
        if (lastHitValid)
        {
            strokePainted = true;
            lastStampScreen = closed ? first : last;
        }

        RefreshTouched();
        EndStroke();
        // The line gradient and the dab color override are switched off after the commit so later
        // freehand dabs use the normal color.
        lineGradientActive = false;
        if (bridge != null)
        {
            bridge.useDabColorOverride = false;
        }
    }

    private void StampScreenLineInternal(Vector2 start, Vector2 end, float spacingPixels, float density01)
    {
        if (paintEngine == null || !paintEngine.isPainting)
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

        ClearPreview();
        CancelStroke();

        lineGradientActive = gradientManager != null && gradientManager.gradientOn && bridge != null;
        lineGradFrom = start;
        lineGradTo = end;

        ClearStrokeDir();
        UpdateStrokeDir(start, end);
        // The start dab is placed on its own because StampSegmentSpaced places its first dab one
        // step after 'from'.
        StampDab(start);
        float spacing;
        // Spacing priority: a density of 0 or more, then a positive pixel spacing, then the
        // brush's own spacing at the start hit, else twice the minimum spacing.
        if (density01 >= 0f)
        {
            spacing = LineSpacingFromDensity(density01);
        }
        else if (spacingPixels > 0f)
        {
            spacing = spacingPixels;
        }
        else
        {
            spacing = lastHitValid ? DabSpacingPixels(lastHitPoint) : minDabSpacingPixels * 2f;
        }
        StampSegmentSpaced(start, end, spacing);
        if (lastHitValid)
        {
            strokePainted = true;
            lastStampScreen = end;
        }

        RefreshTouched();
        EndStroke();
        lineGradientActive = false;
        if (bridge != null)
        {
            bridge.useDabColorOverride = false;
        }
    }

    private float LineSpacingFromDensity(float density01)
    {
        // Before any hit, four times minDabSpacingPixels, at least 1 px, is used as the radius.
        float radius = lastHitValid ? BrushRadiusPixels(lastHitPoint) : Mathf.Max(1f, minDabSpacingPixels * 4f);
        float pr = bridge != null ? bridge.CurrentPressureRadiusFactor() : 1f;
        radius *= pr;
        // Example with radius 20 px, pressure factor 1, fraction 0.35 and minimum 3 px: tiny 40,
        // dense 80, mid 7; density 0.5 lerps to 43.5 px, density 2 gives 3.5 px.
        float tiny = 2f * radius;
        float mid = Mathf.Max(Mathf.Max(0.75f, minDabSpacingPixels * pr), radius * dabSpacingFraction);
        mid = Mathf.Min(mid, Mathf.Max(0.75f, radius * 1.6f));
        float dense = 2f * tiny;
        float d = Mathf.Clamp(density01, 0f, maxLineDensity);
        // Densities 0..1 run from sparse (two diameters apart) to the normal spacing; above 1 the
        // spacing shrinks as 1/d, down to minLineSpacingPixels.
        if (d <= 1f)
        {
            return Mathf.Lerp(dense, mid, d);
        }
        return Mathf.Max(minLineSpacingPixels, mid / d);
    }

    public void RevertHoverPreview()
    {
        ClearPreview();
    }

    public void ShowExternalHoverPreview(Vector2 screenPos)
    {
        // Only draws while this brush is itself inactive, so it never competes with Update for the
        // preview.
        if (brushActive)
        {
            return;
        }
        if (paintEngine == null || !paintEngine.isPainting)
        {
            ClearPreview();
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
        UpdateHoverPreview(screenPos, false, false);
    }

    public void ClearExternalPreview()
    {
        ClearPreview();
    }

    private void OnEnable()
    {
        // Turns on pen sample capture so StampStrokeTo can drain sub-frame samples.
        PointerInput.EnablePenSampleCapture();
        // The saved spacing preference replaces the inspector value.
        dabSpacingFraction = UserPreferences.GetBrushSpacing(dabSpacingFraction);
    }

    private void Update()
    {
        if (benchmarkDriving)
        {
            return;
        }
        if (!brushActive)
        {
            if (!externalPreviewOwner)
            {
                ClearPreview();
            }
            return;
        }

        // Each of these input blockers clears the preview; those owned by another tool (mesh group
        // export, color adjust, eraser lasso) also throw away any unfinished stroke.
        if (paintInputBlocker != null && paintInputBlocker.blockingSuppressed)
        {
            ClearPreview();
            return;
        }

        if (paintInputBlocker != null && paintInputBlocker.faceToolActive)
        {
            ClearPreview();
            return;
        }

        if (paintInputBlocker != null && paintInputBlocker.meshGroupExportActive)
        {
            CancelStroke();
            ClearPreview();
            return;
        }

        if (paintInputBlocker != null && paintInputBlocker.colorAdjustActive)
        {
            CancelStroke();
            ClearPreview();
            return;
        }

        if (paintInputBlocker != null && paintInputBlocker.eraserLassoActive)
        {
            CancelStroke();
            ClearPreview();
            return;
        }

        // Layer pick only blocks when no stroke is in progress, so holding it mid-stroke lets the
        // stroke continue.
        if (paintInputBlocker != null && paintInputBlocker.LayerPickHeld && !strokeActive)
        {
            ClearPreview();
            return;
        }

        // Leaving painting mode throws the stroke away without an undo entry.
        if (paintEngine == null || !paintEngine.isPainting)
        {
            CancelStroke();
            ClearPreview();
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
            ClearPreview();
            return;
        }

        // Rotating, recentering and navigation-suppressed painting all count as camera busy.
        bool cameraBusy = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        Vector2 pos = PointerInput.Position();
        // Shift-stroke may constrain the pointer; the constrained point is painted, while the raw
        // point is used for the UI test.
        Vector2 screenPos = shiftStroke != null ? shiftStroke.Constrain(pos) : pos;
        bool leftPressed = PointerInput.IsPressed();
        bool overUI = IsPointerOverUI(pos);

        // Per-stroke state is reset on press, before a possible deferred start, so counters and
        // gates never carry over from the last stroke.
        if (PointerInput.WasPressedThisFrame())
        {
            ClearPreview();
            // Camera motion, UI, the navigation modifier and the orbit camera's magic area each
            // stop a stroke from starting.
            bool blockStroke = cameraBusy || overUI || PointerInput.NavModifierHeld()
                || (orbitCamera != null && orbitCamera.IsInMagicArea(screenPos));
            if (blockStroke)
            {
                // Any stroke still active is committed before the blocked press returns.
                if (strokeActive)
                {
                    EndStroke();
                }
                return;
            }

            Vector2 connectFrom = Vector2.zero;
            // A pending shift-click anchor is joined to this press by a straight line, which
            // commits as its own stroke before the new one begins.
            if (shiftStroke != null && shiftStroke.TakeConnectAnchor(out connectFrom))
            {
                StampScreenLine(connectFrom, screenPos);
            }
            if (shiftStroke != null)
            {
                shiftStroke.BeginStroke(screenPos);
            }
            // A new tile offset is rolled per stroke, so tiled patterns shift between strokes but
            // stay fixed within one.
            if (settings != null) { settings.RollTileOffset(); }
            ClearStrokeDir();
            PointerInput.ClearPenSamples();
            smoothedPressureValid = false;
            strokePressureLog.Clear();
            dabsSkippedByBudget = 0;
            dabsCoarsenedByBudget = 0;

            gateClosedBuffer.Clear();
            strokePressurePeak = 0f;
            pressureTailLatched = false;
            pressureTailCeiling = 1f;
            liftTailDone = false;
            latchRadiusFactor = -1f;
            strokeFalloffTrips = 0;
            strokeFalloffRecoveries = 0;
            strokeTailLatches = 0;
            strokeTailRecoveries = 0;
            strokeGateCloses = 0;
            falloffActive = false;
            falloffTravelLimit = 0f;
            falloffTraveled = 0f;
            lastRateValid = false;
            lastCapsulePressure = 0f;

            // A press that cannot be deferred starts at once with live pressure.
            if (!BeginDeferredStroke(screenPos))
            {
                StartStrokeAt(screenPos, -1f);
            }
            return;
        }

        // While deferred, nothing is painted until UpdateDeferredStroke decides to start the
        // stroke.
        if (deferActive)
        {
            UpdateDeferredStroke(screenPos, leftPressed, cameraBusy, overUI);
            return;
        }

        if (strokeActive)
        {
            if (!leftPressed)
            {
                // Releasing over the UI or while the camera moves ends the stroke without drawing
                // the final position or a tail.
                bool blockFinish = cameraBusy || overUI;
                if (!blockFinish)
                {
                    StampStrokeTo(screenPos);
                    if (strokePathIsBuffer)
                    {
                        FlushStrokePath();
                    }
                    // The final position is drawn only if the pressure gate is open and the tail
                    // cutoff has not fired; the lift tail runs afterward, once per stroke.
                    float raw = PointerInput.DabPressure();
                    float eff = PointerInput.ApplyPressureCurve(raw);
                    if (pressureGateOpen && !FalloffCutoff() && eff >= pressureThreshold)
                    {
                        // In dab mode the final drag is skipped once the lift tail has taken over;
                        // buffer mode always draws it.
                        if (!liftTailDone || strokePathIsBuffer)
                        {
                            if (strokePathIsBuffer)
                            {
                                DrawBufferSegment(screenPos, PressureForDab(eff));
                            }
                            else
                            {
                                StampDragTo(screenPos);
                            }
                        }
                    }
                    StampLiftTail();
                    RefreshTouched();
                }
                EndStroke();
            }
            else if (cameraBusy)
            {
                // Camera motion mid-stroke commits what is already painted.
                EndStroke();
            }
            else
            {
                StampStrokeTo(screenPos);
                RefreshTouched();
            }
            return;
        }

        // With no press and no stroke, the pointer only drives the hover preview.
        UpdateHoverPreview(screenPos, cameraBusy, leftPressed);
    }

    private void UpdateHoverPreview(Vector2 screenPos, bool cameraBusy, bool leftPressed)
    {
        BeginEraseTip();
        try
        {
            UpdateHoverPreviewCore(screenPos, cameraBusy, leftPressed);
        }
        finally
        {
            EndEraseTip();
        }
    }

    private void UpdateHoverPreviewCore(Vector2 screenPos, bool cameraBusy, bool leftPressed)
    {
        // Each check below clears the preview when another mode owns the cursor or the surface.
        if (suppressHoverPreview)
        {
            ClearPreview();
            return;
        }

        if (paintMask != null && paintMask.maskEditMode)
        {
            ClearPreview();
            return;
        }

        if (bumpTool != null && bumpTool.IsActive)
        {
            ClearPreview();
            return;
        }

        if (edgeNormalTool != null && edgeNormalTool.IsActive)
        {
            ClearPreview();
            return;
        }

        if (PlainAlbedoSuppressed())
        {
            ClearPreview();
            return;
        }

        if (PointerInput.SuppressStylusHoverCursor())
        {
            ClearPreview();
            return;
        }

        if (PointerInput.StylusCrosshairOnly())
        {
            ClearPreview();
            return;
        }

        if (cameraBusy || leftPressed || IsPointerOverUI(screenPos))
        {
            ClearPreview();
            return;
        }

        // A miss, or a hit without triangle data, clears the preview.
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        if (!(paintEngine != null ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out RaycastHit hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())) || hit.triangleIndex < 0)
        {
            ClearPreview();
            return;
        }

        Mesh mesh = GetHitMesh(hit);
        // The submesh comes from the hit triangle, so a multi-material mesh resolves to the
        // manager for that submesh.
        int submesh = mesh != null ? SubMeshFromTriangle(mesh, hit.triangleIndex) : 0;
        PaintManager pm = ResolvePaintManager(hit.collider != null ? hit.collider.gameObject : null, submesh);
        if (pm == null)
        {
            ClearPreview();
            return;
        }

        RenderTexture layerRT = BrushTargetRT(pm);
        if (layerRT == null)
        {
            ClearPreview();
            return;
        }

        bool cutoffNow = brushAngle != null && brushAngle.cutoffEnabled;
        // With the steep-angle cutoff on, the dab is oriented by the geometric normal; otherwise
        // by the hit normal.
        Quaternion rot = DabRotation(cutoffNow ? brushAngle.GeometricHitNormal(hit) : Vector3.zero, hit.normal, ScreenRayForward(hit.point), viewCamera.transform.up, cutoffNow);
        Color color = useBrushColor
            ? new Color(paintEngine.brushColor.r, paintEngine.brushColor.g, paintEngine.brushColor.b, 1f)
            : settings.color;
        // A material brush previews through its albedo stencil for this manager.
        Texture stencil = MaterialStrokeApplies()
            ? materialBrush.StencilFor(pm, PaintChannel.Albedo)
            : null;
        // Skips redrawing when nothing that changes the preview has moved since the last frame.
        if (previewActive && previewPm == pm && previewLayerRT == layerRT
            && (hit.point - pvHitPoint).sqrMagnitude < 0.0000000001f && pvRot == rot
            && pvRadius == settings.radius && pvOpacity == settings.opacity && pvTargetAlpha == settings.targetAlpha && pvHardness == settings.edgeHardness && pvWrapping == settings.wrapping
            && pvOrientation == (int)settings.orientation && pvTexture == settings.texture && pvColor == color && pvPattern == settings.patternTexture
            && pvTiling == settings.tiling && pvTileSize == settings.tileSize && pvAngle == settings.angle
            && pvSteepOn == (brushAngle != null && brushAngle.cutoffEnabled) && pvSteepAngle == (brushAngle != null ? brushAngle.maxAngleDegrees : 0f) && pvStick == PreviewUsesWrap() && pvStencil == stencil)
        {
            return;
        }
        // Moving to another manager or layer restores the old layer before the new one is
        // snapshotted.
        if (previewActive && (previewPm != pm || previewLayerRT != layerRT))
        {
            ClearPreview();
        }
        // The first preview frame snapshots the layer so each later frame can draw from a clean
        // copy and ClearPreview can restore it exactly.
        if (!previewActive)
        {
            previewPm = pm;
            previewLayerRT = layerRT;
            previewPreCopy = RenderTexture.GetTemporary(layerRT.descriptor);
            SnapshotPreStroke(layerRT, previewPreCopy);
            previewActive = true;
            BeginLayerCacheSession("hover");
        }
        else if (!directComposite)
        {
            // Without direct compositing, the layer is reset from the snapshot every frame before
            // drawing.
            Graphics.Blit(previewPreCopy, previewLayerRT);
            PaintPerfProbe.CountFullPass();
        }
        // The chosen color is written into the shared settings so the decal renders with it; it is
        // not restored afterward.
        settings.color = color;
        // Tells the angle cutoff which surface normal this preview dab belongs to.
        if (brushAngle != null) { brushAngle.SetDabReference(brushAngle.GeometricHitNormal(hit)); }
        SolveIslandForDab(hit);
        Vector2 tilingScreenPos = screenPos;
        RenderTexture scratch;
        // Tiled patterns are drawn by the projector in screen space instead of as a decal;
        // material strokes never take this branch.
        if (settings.tiling && settings.patternTexture != null && projector != null && !MaterialStrokeApplies())
        {
            scratch = bridge.GetScratchTexture(pm, previewLayerRT, true);
            if (scratch != null)
            {
                Mesh posedMesh = PaintEngine.GetPaintManagerPosedMesh(pm);
                float radiusPx = BrushRadiusPixels(hit.point);
                projector.RenderDab(scratch, posedMesh, pm.gameObject.transform.localToWorldMatrix, pm.SubMesh,
                    settings.patternTexture, settings.texture, viewCamera, tilingScreenPos,
                    radiusPx, settings.edgeHardness, settings.tileSize, settings.tileOffset, settings.angle * tilingAngleSign, 1f, PatternTint());
            }
        }
        else
        {
            // Wrapping is turned off for the preview when it does not stick to the surface, and
            // restored in finally even if rendering throws.
            float prevWrap = settings.wrapping;
            if (!PreviewUsesWrap())
            {
                settings.wrapping = 0f;
            }
            try
            {
                scratch = bridge.RenderDecal(pm, hit.point, rot, settings, previewLayerRT, true);
            }
            finally
            {
                settings.wrapping = prevWrap;
            }
        }
        // The reused preview state is filled only while a stencil exists, and only for this frame.
        StrokeState previewStencil = null;
        if (stencil != null)
        {
            previewStencilState.stencilSource = stencil;
            previewStencilState.stencilSoft = false;
            previewStencilState.stencilMaskAlpha = false;
            previewStencil = previewStencilState;
        }
        if (scratch != null)
        {
            // With direct compositing the snapshot is passed as the base, so the composite
            // rebuilds the layer in one pass.
            CompositeScratch(scratch, previewLayerRT, false, previewStencil,
                previewStencil != null ? pm : null,
                directComposite ? previewPreCopy : null, null);
        }
        else if (directComposite)
        {
            // With direct compositing and no scratch, the layer is still reset so the previous
            // frame's preview does not remain.
            TileHistory.CopyFull(previewPreCopy, previewLayerRT);
        }
        previewStencilState.stencilSource = null;
        // Rerenders the manager so the change shows on the model.
        pm.Render();
        // These values are compared on the next frame to skip identical redraws.
        pvHitPoint = hit.point;
        pvRot = rot;
        pvRadius = settings.radius;
        pvOpacity = settings.opacity;
        pvTargetAlpha = settings.targetAlpha;
        pvHardness = settings.edgeHardness;
        pvWrapping = settings.wrapping;
        pvOrientation = (int)settings.orientation;
        pvTexture = settings.texture;
        pvPattern = settings.patternTexture;
        pvColor = color;
        pvTiling = settings.tiling;
        pvTileSize = settings.tileSize;
        pvAngle = settings.angle;
        pvSteepOn = brushAngle != null && brushAngle.cutoffEnabled;
        pvSteepAngle = brushAngle != null ? brushAngle.maxAngleDegrees : 0f;
        pvStick = PreviewUsesWrap();
        pvStencil = stencil;
    }

    public bool PreviewUsesWrap()
    {
        // The preview wraps exactly when strokes stick to the surface.
        return stickToSurface;
    }

    public void OnUndoRedo()
    {
        if (!previewActive)
        {
            return;
        }
        // An undo that did not touch the previewed manager leaves the snapshot valid, so the layer
        // is restored from it; one that did makes it stale, so it is dropped without restoring.
        if (paintEngine == null || !paintEngine.UndoRedoTouched(previewPm))
        {
            ClearPreview();
            return;
        }
        InvalidateHoverPreview();
    }

    public void InvalidateHoverPreview()
    {
        if (!previewActive)
        {
            return;
        }
        // Releases the snapshot without copying it back, so the layer keeps whatever undo put
        // there; the next hover frame takes a fresh snapshot.
        if (previewPreCopy != null)
        {
            RenderTexture.ReleaseTemporary(previewPreCopy);
        }
        previewPreCopy = null;
        previewPm = null;
        previewLayerRT = null;
        previewActive = false;
        if (!strokeActive)
        {
            EndLayerCacheSession();
        }
    }

    /// <summary>
    /// Restores the layer from the preview snapshot and rerenders. The layer cache session is kept
    /// open while a stroke still uses it.
    /// </summary>
    private void ClearPreview()
    {
        if (!previewActive)
        {
            return;
        }
        if (previewPreCopy != null)
        {
            // A released layer is not written to; the snapshot is freed either way.
            if (previewLayerRT != null && previewLayerRT.IsCreated())
            {
                TileHistory.CopyFull(previewPreCopy, previewLayerRT);
                if (previewPm != null)
                {
                    previewPm.Render();
                }
            }
            RenderTexture.ReleaseTemporary(previewPreCopy);
        }
        previewPreCopy = null;
        previewPm = null;
        previewLayerRT = null;
        previewActive = false;
        if (!strokeActive)
        {
            EndLayerCacheSession();
        }
    }

    /// <summary>
    /// Releases temporary textures without restoring any layer; layers keep whatever they currently
    /// hold.
    /// </summary>
    public void AbandonTransient()
    {
        // Every stroke state's temporaries are released; transparency masks are left as they are,
        // not reverted.
        foreach (KeyValuePair<PaintManager, StrokeState> pair in strokeStates)
        {
            StrokeState state = pair.Value;
            if (state != null)
            {
                ReleaseTransparency(state, false);
                if (state.preStroke != null)
                {
                    RenderTexture.ReleaseTemporary(state.preStroke);
                }
            }
        }
        // All stroke flags are then reset as at stroke end, but nothing is committed to undo.
        strokeStates.Clear();
        EndLayerCacheSession();
        strokeActive = false;
        strokePainted = false;
        breakupBegun = false;
        lastHitValid = false;
        if (depthLock != null)
        {
            depthLock.EndStroke();
        }
        ClearStrokeDir();
        gateClosedBuffer.Clear();
        ReleaseStrokeBuffers();
        ResetDabPressure();
        if (previewPreCopy != null)
        {
            RenderTexture.ReleaseTemporary(previewPreCopy);
        }
        previewPreCopy = null;
        previewPm = null;
        previewLayerRT = null;
        previewActive = false;
    }

    private void SnapshotPreStroke(RenderTexture layerRT, RenderTexture dst)
    {
        TileHistory.CopyFull(layerRT, dst);
        // Each snapshot also opens a layer cache session with the reason "paint".
        BeginLayerCacheSession("paint");
    }

    private void BeginLayerCacheSession(string reason)
    {
        if (layerStackCache == null)
        {
            layerStackCache = LayerStackCache.Instance;
        }
        if (layerStackCache != null)
        {
            layerStackCache.BeginSession(reason);
        }
    }

    private void EndLayerCacheSession()
    {
        if (layerStackCache == null)
        {
            layerStackCache = LayerStackCache.Instance;
        }
        if (layerStackCache != null)
        {
            layerStackCache.EndSession();
        }
    }

    public void StartStrokeAt(Vector2 pos, float rawPressOverride = -1f)
    {
        // Seeds position smoothing and the follow brush at the press so the first drag sample does
        // not jump.
        smoothedPos = pos;
        smoothedPosValid = true;
        if (followBrush != null)
        {
            followBrush.Seed(pos);
        }
        // A negative override reads live pressure; deferred starts pass the pressure saved at the
        // press.
        float pressure = rawPressOverride >= 0f ? rawPressOverride : PointerInput.DabPressure();
        RecordStrokePressure(pressure);
        strokePainted = false;
        breakupBegun = false;
        ResetLiftTailMotion();
        RecordLiftTailMotion(pos);
        float eff = PointerInput.ApplyPressureCurve(pressure);
        // A press below the threshold starts a gated stroke with nothing painted, so pressing
        // harder later can still paint without lifting.
        if (eff < pressureThreshold)
        {
            // Smoothed pressure starts from 0, so the first dab after the gate opens ramps up from
            // there.
            pressureGateOpen = false;
            SmoothPressure(0f);
            // Only a press over a paintable part makes the gated stroke active; otherwise the
            // press is ignored.
            if (PressHitsPaintable(pos))
            {
                strokeActive = true;
                lastStampScreen = pos;
            }
            return;
        }
        pressureGateOpen = true;
        float p = PressureForDab(eff);
        if (bridge != null)
        {
            // The shaped pressure sizes the first dab through the bridge.
            bridge.dabPressureOverride = p;
        }
        lastCapsulePressure = p;

        // The path is fixed here for the whole stroke.
        strokePathIsBuffer = StrokeBufferEligible();
        if (strokePathIsBuffer)
        {
            lastSegValid = false;
            lastSegPm = null;
            if (pathSmoother != null)
            {
                pathSmoother.Begin(pos, p);
            }
            PaintManager pmBuf = DrawBufferSegment(pos, p);
            if (pmBuf != null)
            {
                strokeActive = true;
                strokePainted = true;
                lastStampScreen = pos;
                RefreshTouched();
            }
            else
            {
                // When the first buffer segment lands nowhere, the buffer flag is cleared and the
                // stroke is not made active.
                strokePathIsBuffer = false;
            }
            return;
        }

        PaintManager pm = StampDab(pos);
        if (pm != null)
        {
            strokeActive = true;
            strokePainted = true;
            lastStampScreen = pos;
            // Recorded so the next move can blend from this dab's pressure.
            lastStampPressure = bridge != null ? bridge.dabPressureOverride : -1f;
            // The drag direction and taper slope of an earlier stroke must not feed this stroke's
            // lift tail.
            lastDragDirValid = false;
            lastTaperSlope = 0f;
            RefreshTouched();
        }
    }

    public bool BenchBeginStroke(Vector2 pos)
    {
        // Starts at full pressure with no deferral and the gate open; returns false, leaving the
        // stroke inactive, when nothing was painted.
        if (paintEngine == null || !paintEngine.isPainting)
        {
            return false;
        }
        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }
        ClearPreview();
        CancelStroke();
        ClearStrokeDir();
        smoothedPos = pos;
        smoothedPosValid = true;
        pressureGateOpen = true;
        lastCapsulePressure = 1f;
        if (bridge != null)
        {
            bridge.dabPressureOverride = 1f;
        }
        strokePathIsBuffer = StrokeBufferEligible();
        PaintManager pm;
        if (strokePathIsBuffer)
        {
            lastSegValid = false;
            lastSegPm = null;
            if (pathSmoother != null)
            {
                pathSmoother.Begin(pos, 1f);
            }
            pm = DrawBufferSegment(pos, 1f);
            if (pm == null)
            {
                strokePathIsBuffer = false;
            }
        }
        else
        {
            pm = StampDab(pos);
        }
        if (pm == null)
        {
            return false;
        }
        strokeActive = true;
        strokePainted = true;
        lastStampScreen = pos;
        RefreshTouched();
        return true;
    }

    public void BenchDragTo(Vector2 pos)
    {
        if (!strokeActive)
        {
            return;
        }
        // Feeds the point straight to EmitSegment at full pressure, bypassing position smoothing,
        // falloff and the gate.
        EmitSegment(pos, 1f);
        RefreshTouched();
    }

    public void BenchRefresh()
    {
        if (strokeActive)
        {
            RefreshTouched();
        }
    }

    public void BenchEndStroke()
    {
        if (!strokeActive)
        {
            return;
        }
        // Same release order as Update, without the final point or the lift tail.
        if (strokePathIsBuffer)
        {
            FlushStrokePath();
        }
        RefreshTouched();
        EndStroke();
    }

    public void BenchHover(Vector2 pos)
    {
        UpdateHoverPreview(pos, false, false);
    }

    public void BenchClearHover()
    {
        ClearPreview();
    }

    private void StampSegment(Vector2 from, Vector2 to)
    {
        // Uses the spacing at the last hit, or twice the minimum spacing before any hit.
        float spacingPx = lastHitValid ? DabSpacingPixels(lastHitPoint) : minDabSpacingPixels * 2f;
        StampSegmentSpaced(from, to, spacingPx);
    }

    private void StampSegmentSpaced(Vector2 from, Vector2 to, float spacing)
    {
        // Unlike StampDragTo this always places at least one dab and ends exactly on 'to'.
        // Example: 100 px at 30 px spacing gives ceil(3.33) = 4 dabs at 25, 50, 75 and 100 px.
        UpdateStrokeDir(from, to);
        int n = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(from, to) / Mathf.Max(0.5f, spacing)), 1, maxDabsPerFrame);
        for (int i = 1; i <= n; i++)
        {
            Vector2 stamp = Vector2.Lerp(from, to, (float)i / n);
            StampDab(stamp);
        }
    }

    /// <summary>
    /// Handles one frame of drag. Sub-frame pen samples are processed first, in order, so the
    /// falloff and gate state advance sample by sample; the frame's own position is then handled
    /// last. Samples rejected after paint has started are buffered so they can be replayed if the
    /// stroke resumes, rather than lost.
    /// </summary>
    private void StampStrokeTo(Vector2 pos)
    {
        bool drainedSamples = false;
        // Pen samples are only used with a bridge, since they go through its pressure path.
        if (subFramePenSamples && bridge != null)
        {
            penSampleBuffer.Clear();
            if (PointerInput.DrainPenSamples(penSampleBuffer) > 0)
            {
                drainedSamples = true;
                for (int s = 0; s < penSampleBuffer.Count; s++)
                {
                    RecordStrokePressure(penSampleBuffer[s].pressure);
                    float sEff = PointerInput.ApplyPressureCurve(penSampleBuffer[s].pressure);
                    Vector2 sPos = SmoothPos(penSampleBuffer[s].position);
                    // The falloff is checked on the raw sample position, while painting uses the
                    // smoothed one.
                    if (!FalloffAllowsPaint(sEff, penSampleBuffer[s].position))
                    {
                        // Before anything has been painted, a rejected sample just moves the
                        // segment start so the first real dab does not draw a line back from the
                        // press point.
                        if (!strokePainted)
                        {
                            lastStampScreen = sPos;
                        }
                        else if (TailRecoveryOn())
                        {
                            // With tail recovery on, samples past a cutoff are kept so a recovered
                            // stroke can replay them.
                            gateClosedBuffer.Add(new GateSample { pos = sPos, eff = sEff });
                        }
                        else if (!strokePathIsBuffer)
                        {
                            // With tail recovery off, a cut-off dab stroke finishes at once with
                            // the lift tail.
                            StampLiftTail();
                        }
                        continue;
                    }
                    if (!PressureGatePasses(sEff))
                    {
                        if (!strokePainted)
                        {
                            lastStampScreen = sPos;
                        }
                        else
                        {
                            gateClosedBuffer.Add(new GateSample { pos = sPos, eff = sEff });
                        }
                        continue;
                    }
                    // Replays samples held while the gate or falloff was closed, so a recovered
                    // stroke connects to where the pen actually went.
                    FlushGateClosedBuffer();
                    // EmitSegment receives the shaped pressure, which may already be latched.
                    EmitSegment(sPos, PressureForDab(sEff));
                }
            }
        }
        if (bridge != null)
        {
            float raw = PointerInput.DabPressure();
            // Without drained samples, this frame's reading is the one logged.
            if (!drainedSamples)
            {
                RecordStrokePressure(raw);
            }

            float eff = PointerInput.ApplyPressureCurve(raw);
            Vector2 sp = SmoothPos(pos);
            // When pen samples were drained this frame, the falloff state was already advanced by
            // them; feeding the frame position again would count its travel twice, so only the
            // current cutoff is checked.
            bool allow = drainedSamples ? !FalloffCutoff() : FalloffAllowsPaint(eff, pos);
            if (!allow)
            {
                if (!strokePainted)
                {
                    lastStampScreen = sp;
                }
                else if (TailRecoveryOn())
                {
                    gateClosedBuffer.Add(new GateSample { pos = sp, eff = eff });
                }
                return;
            }
            if (!PressureGatePasses(eff))
            {
                if (!strokePainted)
                {
                    lastStampScreen = sp;
                }
                else
                {
                    gateClosedBuffer.Add(new GateSample { pos = sp, eff = eff });
                }
                return;
            }
            FlushGateClosedBuffer();
            // The frame position is drawn after any replayed samples, so segments stay in order.
            EmitSegment(sp, PressureForDab(eff));
            return;
        }
        // Without a bridge there is no pressure path at all; the drag is stamped at full size
        // along the smoothed position.
        StampDragTo(SmoothPos(pos));
    }

    private bool PressHitsPaintable(Vector2 screenPos)
    {
        if (viewCamera == null)
        {
            return false;
        }
        // Same ray, triangle and manager test the dab path uses, without painting anything.
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        if (!(paintEngine != null ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out RaycastHit hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())) || hit.triangleIndex < 0)
        {
            return false;
        }
        Mesh mesh = GetHitMesh(hit);
        int submesh = mesh != null ? SubMeshFromTriangle(mesh, hit.triangleIndex) : 0;
        return ResolvePaintManager(hit.collider != null ? hit.collider.gameObject : null, submesh) != null;
    }

    /// <summary>
    /// Hysteresis gate: it closes below pressureThreshold but only reopens at threshold × max(1,
    /// pressureResumeFactor), so a pen hovering around the threshold does not flicker on and off.
    /// Example: 0.04 closes, 0.08 reopens with factor 2. A threshold of 0 or less keeps it open.
    /// </summary>
    private bool PressureGatePasses(float eff)
    {
        if (pressureThreshold <= 0f)
        {
            pressureGateOpen = true;
            return true;
        }
        if (pressureGateOpen)
        {
            if (eff < pressureThreshold)
            {
                pressureGateOpen = false;
                // Only closings are counted; reopenings are not.
                strokeGateCloses++;
            }
        }
        else if (eff >= pressureThreshold * Mathf.Max(1f, pressureResumeFactor))
        {
            pressureGateOpen = true;
        }
        return pressureGateOpen;
    }

    /// <summary>
    /// Exponential position smoothing: strokeSmoothing is clamped to 0..0.9 and is the weight kept
    /// from the previous smoothed point. Example: s 0.3, previous (0,0), target (10,0) gives (7,0).
    /// The result then goes through the follow brush, if any.
    /// </summary>
    private Vector2 SmoothPos(Vector2 target)
    {
        float s = Mathf.Clamp(strokeSmoothing, 0f, 0.9f);
        if (s <= 0f)
        {
            smoothedPos = target;
            smoothedPosValid = true;
            return FollowPos(target);
        }
        if (!smoothedPosValid)
        {
            smoothedPos = target;
            smoothedPosValid = true;
            return FollowPos(target);
        }
        // Lerp from the target toward the previous point keeps s of the previous point.
        smoothedPos = Vector2.Lerp(target, smoothedPos, s);
        return FollowPos(smoothedPos);
    }

    private Vector2 FollowPos(Vector2 stabilized)
    {
        if (followBrush == null)
        {
            return stabilized;
        }
        return followBrush.Apply(stabilized);
    }

    /// <summary>
    /// Recorded only while pressure debugging is on, and capped at MaxStrokePressureLog entries so
    /// a long stroke cannot grow the list without bound; later readings are dropped.
    /// </summary>
    private void RecordStrokePressure(float raw)
    {
        if (bridge == null || !bridge.pressureDebug)
        {
            return;
        }
        if (strokePressureLog.Count >= MaxStrokePressureLog)
        {
            return;
        }
        // Readings are clamped to 0..1 before they are stored.
        strokePressureLog.Add(Mathf.Clamp01(raw));
    }

    private void FlushStrokePressureLog()
    {
        if (strokePressureLog.Count == 0)
        {
            return;
        }
        // If debug was switched off mid-stroke, the readings are dropped unprinted.
        if (bridge == null || !bridge.pressureDebug)
        {
            strokePressureLog.Clear();
            return;
        }
        // Minimum starts at 1 and maximum at 0, so with clamped readings both end at values
        // actually seen.
        float mn = 1f, mx = 0f, sum = 0f;
        for (int i = 0; i < strokePressureLog.Count; i++)
        {
            float v = strokePressureLog[i];
            if (v < mn) mn = v;
            if (v > mx) mx = v;
            sum += v;
        }
        StringBuilder sb = new StringBuilder(strokePressureLog.Count * 6 + 192);
        sb.Append("[PressureDebug] stroke: ").Append(strokePressureLog.Count)
          .Append(" readings").Append(strokePressureLog.Count >= MaxStrokePressureLog ? " (cap hit, tail dropped)" : "")
          .Append("  RAW min=").Append(mn.ToString("0.000"))
          .Append("  max=").Append(mx.ToString("0.000"))
          .Append("  avg=").Append((sum / strokePressureLog.Count).ToString("0.000"))
          .Append("  |  curve fullAt=").Append(PointerInput.pressureFullAt.ToString("0.00"))
          .Append(" gamma=").Append(PointerInput.pressureGamma.ToString("0.00"))
          .Append(" -> effective max=").Append(PointerInput.ApplyPressureCurve(mx).ToString("0.000"))
          .Append("  |  falloff trips=").Append(strokeFalloffTrips)
          .Append(" recovered=").Append(strokeFalloffRecoveries)
          .Append(" cutAtEnd=").Append(FalloffCutoff() ? "Y" : "N")
          .Append("  tail latches=").Append(strokeTailLatches)
          .Append(" recovered=").Append(strokeTailRecoveries)
          .Append("  recovery ").Append(TailRecoveryOn() ? "ON" : "OFF")
          .Append("  |  gate thr=").Append(pressureThreshold.ToString("0.000"))
          .Append(" x").Append(pressureResumeFactor.ToString("0.0"))
          .Append(" closes=").Append(strokeGateCloses)
          .Append(" openAtEnd=").Append(pressureGateOpen ? "Y" : "N")
          .Append("\n");
        for (int i = 0; i < strokePressureLog.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(strokePressureLog[i].ToString("0.000"));
        }
        Debug.Log(sb.ToString());
        strokePressureLog.Clear();
    }

    /// <summary>
    /// Same exponential scheme for pressure, weight clamped to 0..0.95; the first value of a stroke
    /// is taken unchanged.
    /// </summary>
    private float SmoothPressure(float raw)
    {
        raw = Mathf.Clamp01(raw);
        if (!smoothedPressureValid)
        {
            smoothedPressure = raw;
            smoothedPressureValid = true;
        }
        else
        {
            // Example: weight 0.5, previous 0.8 and raw 0.4 give 0.6.
            smoothedPressure = Mathf.Lerp(raw, smoothedPressure, Mathf.Clamp(pressureSmoothing, 0f, 0.95f));
        }
        return smoothedPressure;
    }

    /// <summary>
    /// Requires a bridge because EmitSegment uses bridge pressure; without one the buffer is simply
    /// discarded.
    /// </summary>
    private void FlushGateClosedBuffer()
    {
        if (gateClosedBuffer.Count == 0)
        {
            return;
        }
        if (bridge != null)
        {
            for (int i = 0; i < gateClosedBuffer.Count; i++)
            {
                // Each buffered sample becomes its own segment, in the order it arrived.
                EmitSegment(gateClosedBuffer[i].pos, PressureForDab(gateClosedBuffer[i].eff));
            }
        }
        gateClosedBuffer.Clear();
    }

    /// <summary>
    /// Shapes the effective pressure for one dab. Until the tail latches this is the smoothed
    /// value; once the smoothed value falls below tailLatchDropFactor of the stroke's peak (0.92 by
    /// default), pressure is frozen at that level and can only go down from there, so a pen lifting
    /// off tapers instead of wobbling. Example: peak 0.80, factor 0.92 gives a latch at any
    /// smoothed value under 0.736.
    /// </summary>
    private float PressureForDab(float eff)
    {
        eff = Mathf.Clamp01(eff);
        if (!pressureTailLatched)
        {
            float sm = SmoothPressure(eff);
            if (sm > strokePressurePeak)
            {
                strokePressurePeak = sm;
            }
            if (strokePressurePeak > 0f && sm < strokePressurePeak * Mathf.Clamp01(tailLatchDropFactor))
            {
                // The latched value is returned for this dab, so the taper starts where the drop
                // was seen.
                pressureTailLatched = true;
                pressureTailCeiling = sm;
                tailLatchLevel = sm;
                strokeTailLatches++;
                return pressureTailCeiling;
            }
            return sm;
        }
        // Recovery only runs when TailRecoveryOn() allows it. With tailRecoverFraction 0.8 and a
        // latch level of 0.5, raw eff must reach 0.4 to unlatch; the peak is then reset to the new
        // smoothed value so the next latch is measured from there.
        if (TailRecoveryOn() && tailLatchLevel > 0f && eff >= tailLatchLevel * Mathf.Clamp01(tailRecoverFraction))
        {
            pressureTailLatched = false;
            pressureTailCeiling = 1f;
            strokeTailRecoveries++;
            float sm = SmoothPressure(eff);
            strokePressurePeak = sm;
            return sm;
        }
        // While latched the ceiling only ratchets downward, so a brief pressure bump late in a
        // lift cannot thicken the tail.
        if (eff < pressureTailCeiling)
        {
            pressureTailCeiling = eff;
        }
        return pressureTailCeiling;
    }

    /// <summary>
    /// Rate-based tail cutoff. It trips when eff falls by more than tailFalloffRate between two
    /// consecutive samples, then allows only a limited screen travel before FalloffCutoff() turns
    /// painting off. Must see every sample in order, because it keeps the previous eff and
    /// position.
    /// </summary>
    private bool FalloffAllowsPaint(float eff, Vector2 rawPos)
    {
        eff = Mathf.Clamp01(eff);
        if (lastRateValid)
        {
            bool tripped = false;
            float drop = lastRateEff - eff;
            if (!falloffActive && drop > tailFalloffRate)
            {
                // Only the first drop trips; further drops while active do not reset the travel
                // budget.
                falloffActive = true;
                tripped = true;
                falloffPreDropEff = lastRateEff;
                strokeFalloffTrips++;
                // Travel budget = last segment length × tailFalloffTravelFactor × (1 + boost ×
                // pre-drop eff). Example: a 10 px segment, factor 2, boost 2.5, pre-drop eff 0.6
                // gives 10 × 2 × 2.5 = 50 px of further paint.
                float seg = Vector2.Distance(lastRateScreen, rawPos);
                float travelMul = 1f + Mathf.Max(0f, tailFalloffPressureBoost) * Mathf.Clamp01(lastRateEff);
                falloffTravelLimit = seg * Mathf.Max(0f, tailFalloffTravelFactor) * travelMul;
                falloffTraveled = 0f;
            }
            // The tripping sample itself adds no travel; distance is counted only from the next
            // sample on.
            if (falloffActive && !tripped)
            {
                falloffTraveled += Vector2.Distance(lastRateScreen, rawPos);
            }
            // Recovery needs tail recovery on and eff back at tailRecoverFraction of the pre-drop
            // level; the tripping sample itself cannot recover.
            if (falloffActive && !tripped && TailRecoveryOn() && eff >= falloffPreDropEff * Mathf.Clamp01(tailRecoverFraction))
            {
                falloffActive = false;
                falloffTravelLimit = 0f;
                falloffTraveled = 0f;
                strokeFalloffRecoveries++;
            }
        }
        // Stored even while cut off, so every sample is compared with its immediate predecessor.
        lastRateEff = eff;
        lastRateScreen = rawPos;
        lastRateValid = true;
        return !FalloffCutoff();
    }

    /// <summary>
    /// True once a tripped falloff has used up its travel budget; a fresh trip with zero budget is
    /// not cut off until some distance is travelled.
    /// </summary>
    private bool FalloffCutoff()
    {
        return falloffActive && falloffTraveled > falloffTravelLimit;
    }

    /// <summary>
    /// Draws a tapering run of dabs after the pen lifts, continuing along the last drag direction.
    /// It runs at most once per stroke and only for plain round, non-buffer, non-pattern strokes
    /// whose last dab was at less than full pressure.
    /// </summary>
    private void StampLiftTail()
    {
        lastLiftTailDabs = 0;
        if (liftTailDone)
        {
            return;
        }
        // Marked done before the checks, so a stroke that does not qualify never tries again.
        liftTailDone = true;
        if (!liftTail || bridge == null || !strokePainted || !lastDragDirValid)
        {
            return;
        }
        if (strokePathIsBuffer || !lastHitValid)
        {
            return;
        }
        // Only the smooth round tip without a brush texture gets a tail.
        if (!bridge.smoothDabTips || settings == null || settings.texture != null)
        {
            return;
        }
        if (settings.tiling && settings.patternTexture != null)
        {
            return;
        }
        // Unknown or full pressure means the stroke was not tapering, so there is no tail.
        if (lastStampPressure < 0f || lastStampPressure >= 0.999f)
        {
            return;
        }

        // Tail length in end-radii: taken from the last taper slope when there is one, else
        // liftTailDefaultRadii, clamped to liftTailMinRadii..liftTailMaxRadii, then scaled by
        // stroke momentum and capped by a fraction of the total travel.
        float f01 = bridge.RadiusFactorForPressure(lastStampPressure);
        float radiusPx = BrushRadiusPixels(lastHitPoint);
        float endRadiusPx = radiusPx * f01;
        if (endRadiusPx < liftTailMinEndRadiusPx)
        {
            return;
        }
        // Example: factor 0.5 at a 40 px radius gives a 20 px end radius; a slope of 0.001 per px
        // gives 0.5 / 0.001 = 500 px, or 25 end radii, which clamps to 5.
        float lengthRadii = lastTaperSlope > 0.000001f ? (f01 / lastTaperSlope) / endRadiusPx : liftTailDefaultRadii;
        lengthRadii = Mathf.Clamp(lengthRadii, liftTailMinRadii, liftTailMaxRadii);
        float tailScale = LiftTailScale(radiusPx);
        float length = Mathf.Min(endRadiusPx * lengthRadii * tailScale, LiftTailTravelCapPx());
        // Tails shorter than half the end radius (and at least 1 px) would be invisible, so none
        // is drawn.
        if (length < Mathf.Max(1f, endRadiusPx * 0.5f))
        {
            return;
        }
        // Step is at least 0.35 px and coarse enough that liftTailMaxDabs dabs cover the length;
        // inside the loop it also grows to a quarter of the current radius so wide parts of the
        // tail are not oversampled.
        float step = Mathf.Max(0.35f, length / Mathf.Max(8, liftTailMaxDabs));
        // Hermite end tangents: m0 follows the taper slope already seen (clamped to the end
        // radius), m1 = -endRadius makes the curve reach zero with a falling slope.
        float m0 = -Mathf.Clamp(lastTaperSlope * radiusPx * length, 0f, endRadiusPx);
        float m1 = -endRadiusPx;
        Vector2 origin = lastStampScreen;
        float d = 0f;
        try
        {
            while (lastLiftTailDabs < liftTailMaxDabs)
            {
                // The step grows with the radius at the current distance, so the thin end gets
                // denser dabs.
                float cur = TailRadius(d / length, endRadiusPx, m0, m1);
                d += Mathf.Max(step, cur * 0.25f);
                if (d >= length)
                {
                    return;
                }
                float t = d / length;
                float r = TailRadius(t, endRadiusPx, m0, m1);
                // The bridge override is relative to the full brush radius, so the tail radius in
                // pixels is divided by radiusPx.
                float factorN = Mathf.Max(0f, r / Mathf.Max(radiusPx, 0.0001f));
                bridge.dabRadiusFactorOverride = factorN;
                StampDab(origin + lastDragDir * d);
                lastLiftTailDabs++;
            }
        }
        finally
        {
            // -1 switches the override off again even if a dab throws.
            bridge.dabRadiusFactorOverride = -1f;
        }
    }

    /// <summary>
    /// Cubic Hermite curve from r0 at t=0 to 0 at t=1 with tangents m0 and m1 (the p1 term is zero,
    /// so h01 is left out). Example: r0 10, m0 0, m1 -10 at t 0.5 gives 10×0.5 + (-10)×(-0.125) =
    /// 6.25. Negative results clamp to 0.
    /// </summary>
    private static float TailRadius(float t, float r0, float m0, float m1)
    {
        t = Mathf.Clamp01(t);
        float t2 = t * t;
        float t3 = t2 * t;
        float h00 = 2f * t3 - 3f * t2 + 1f;
        float h10 = t3 - 2f * t2 + t;
        float h11 = t3 - t2;
        return Mathf.Max(0f, r0 * h00 + m0 * h10 + m1 * h11);
    }

    /// <summary>
    /// Decides whether a latched lift should switch from live dabs to the synthetic tail. The first
    /// latched call only records the radius factor at the latch; later calls hand over once the
    /// radius falls below liftCommitFraction of that, unless momentum scaling would give no tail.
    /// </summary>
    private bool LiftFinishTakesOver(float p)
    {
        if (liftTailDone)
        {
            // Returns true after the tail has been drawn, so the caller places no more live dabs
            // this stroke.
            return true;
        }
        if (!liftTail || bridge == null || !strokePainted)
        {
            return false;
        }
        if (!pressureTailLatched)
        {
            return false;
        }
        float factor = bridge.RadiusFactorForPressure(p);
        if (latchRadiusFactor < 0f)
        {
            // The latch factor comes from the last placed dab's pressure when that is known, else
            // from this one.
            latchRadiusFactor = lastStampPressure >= 0f ? bridge.RadiusFactorForPressure(lastStampPressure) : factor;
            return false;
        }
        if (factor >= latchRadiusFactor * Mathf.Clamp01(liftCommitFraction))
        {
            return false;
        }
        // A stroke too slow or too short for any tail keeps painting live dabs instead of stopping
        // abruptly.
        if (lastHitValid && LiftTailScale(BrushRadiusPixels(lastHitPoint)) <= 0f)
        {
            return false;
        }
        StampLiftTail();
        return true;
    }

    /// <summary>
    /// One smoothed point of a stroke goes to exactly one path: stroke buffer, capsule renderer,
    /// lift tail, or spaced dabs. The capsule path is only used for untextured, unpatterned,
    /// non-erase strokes without color breakup.
    /// </summary>
    private void EmitSegment(Vector2 to, float p)
    {
        if (bridge != null)
        {
            // The pressure is set before any branch, so every path sizes from it.
            bridge.dabPressureOverride = p;
        }
        if (strokePathIsBuffer && strokeRenderer != null)
        {
            StampStrokeBufferTo(to, p);
            return;
        }
        if (useCapsuleRenderer && capsuleRenderer != null && bridge != null && !eraseMode && !ColorBreakupApplies()
            && (settings == null || !settings.tiling || settings.patternTexture == null)
            && (settings == null || (settings.texture == null && settings.patternTexture == null)))
        {
            StampCapsuleTo(to, p);
            return;
        }
        if (LiftFinishTakesOver(p))
        {
            return;
        }
        // Anything not taken by the buffer, the capsule or the tail falls through to spaced dabs.
        StampDragTo(to);
    }

    public bool DecalProjectionActive()
    {
        // True whenever the stroke would not use the stroke buffer.
        return !StrokeBufferEligible();
    }

    private bool StrokeBufferEligible()
    {
        if (!useStrokeBuffer || strokeRenderer == null || bridge == null)
        {
            return false;
        }
        // Sticking to the surface always uses decal dabs.
        if (stickToSurface)
        {
            return false;
        }
        if (ColorBreakupApplies())
        {
            return false;
        }
        if (wearTool != null && wearTool.IsActive)
        {
            return false;
        }
        if (bumpTool != null && bumpTool.IsActive)
        {
            return false;
        }
        if (edgeNormalTool != null && edgeNormalTool.IsActive)
        {
            return false;
        }

        if (ChannelEraseApplies())
        {
            return false;
        }

        if (MaskEraseApplies())
        {
            return false;
        }

        if (MaterialStrokeApplies())
        {
            return false;
        }

        if (plainStroke != null && !eraseMode && plainStroke.WillFanOut())
        {
            return false;
        }

        if (settings != null)
        {
            // When painting, any brush or pattern texture needs decal dabs; when erasing, only a
            // brush texture that the eraser keeps does.
            if (!eraseMode && (settings.texture != null || settings.patternTexture != null))
            {
                return false;
            }
            if (eraseMode && eraseUsesBrushShape && settings.texture != null)
            {
                return false;
            }
        }
        // Painting hidden mirror parts needs the dab path.
        if (mirrorPaintsHidden && symmetry != null && symmetry.CanMirror())
        {
            return false;
        }
        return true;
    }

    private void BeginEraseTip()
    {
        if (!eraseMode || settings == null || eraseTipSwapped)
        {
            return;
        }
        eraseTipSavedTexture = settings.texture;
        eraseTipSavedPattern = settings.patternTexture;
        eraseTipSavedTiling = settings.tiling;
        if (!eraseUsesBrushShape)
        {
            // The brush shape is kept for erasing only when eraseUsesBrushShape is set.
            settings.texture = null;
        }
        settings.patternTexture = null;
        settings.tiling = false;
        eraseTipSwapped = true;
    }

    private void EndEraseTip()
    {
        if (!eraseTipSwapped || settings == null)
        {
            return;
        }
        settings.texture = eraseTipSavedTexture;
        settings.patternTexture = eraseTipSavedPattern;
        settings.tiling = eraseTipSavedTiling;
        eraseTipSavedTexture = null;
        eraseTipSavedPattern = null;
        eraseTipSwapped = false;
    }

    private void StampStrokeBufferTo(Vector2 to, float p)
    {
        if (pathSmoother == null)
        {
            DrawBufferSegment(to, p);
            return;
        }
        emittedPoints.Clear();
        // The smoother may emit zero, one or several points per input, and each becomes a segment.
        pathSmoother.AddPoint(to, p, emittedPoints);
        for (int i = 0; i < emittedPoints.Count; i++)
        {
            DrawBufferSegment(emittedPoints[i].pos, emittedPoints[i].pressure);
        }
    }

    private void FlushStrokePath()
    {
        if (pathSmoother == null)
        {
            return;
        }
        emittedPoints.Clear();
        // Emits whatever points the smoother still holds, so the end of the stroke is drawn.
        pathSmoother.Flush(emittedPoints);
        for (int i = 0; i < emittedPoints.Count; i++)
        {
            DrawBufferSegment(emittedPoints[i].pos, emittedPoints[i].pressure);
        }
    }

    /// <summary>
    /// Draws one stroke-buffer segment from the previous buffered point to 'to'. Any ray miss,
    /// depth-lock rejection or unpaintable hit breaks the chain, so the next hit starts a new
    /// segment instead of bridging across the gap.
    /// </summary>
    private PaintManager DrawBufferSegment(Vector2 to, float pTo)
    {
        if (viewCamera == null || strokeRenderer == null)
        {
            return null;
        }
        Ray ray = viewCamera.ScreenPointToRay(to);
        if (!(paintEngine != null ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out RaycastHit hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())) || hit.triangleIndex < 0)
        {
            lastStampScreen = to;
            lastSegValid = false;
            lastSegPm = null;
            return null;
        }
        // A hit rejected by the depth lock breaks the chain just like a miss.
        if (!StrokeDepthLock.Gate(depthLock, hit.point, hit.normal, settings != null ? settings.radius : 0.5f))
        {
            lastStampScreen = to;
            lastSegValid = false;
            lastSegPm = null;
            return null;
        }
        Mesh mesh = GetHitMesh(hit);
        int submesh = mesh != null ? SubMeshFromTriangle(mesh, hit.triangleIndex) : 0;
        PaintManager pm = ResolvePaintManager(hit.collider != null ? hit.collider.gameObject : null, submesh);
        if (pm == null)
        {
            lastStampScreen = to;
            lastSegValid = false;
            lastSegPm = null;
            return null;
        }
        if (useBrushColor && paintEngine != null)
        {
            settings.color = new Color(paintEngine.brushColor.r, paintEngine.brushColor.g, paintEngine.brushColor.b, 1f);
        }

        bool sizeByPressure = true;
        XDPaint.Tools.Settings xdSettings = XDPaint.Utils.SingletonScriptableObject<XDPaint.Tools.Settings>.Instance;
        // A global XDPaint setting can switch pressure sizing off for all strokes.
        if (xdSettings != null && !xdSettings.PressureEnabled)
        {
            sizeByPressure = false;
        }
        BrushPreset preset = brushLibrary != null ? brushLibrary.ActivePreset : null;
        // A preset can opt out of pressure sizing; without a preset, sizing stays on.
        bool presetSize = preset == null || preset.sizeByPressure;
        float minF = bridge != null ? bridge.pressureMinSizeFactor : 0.03f;
        // A preset's own minimum size factor, when set, replaces the bridge's.
        if (preset != null && preset.minSizeFactor >= 0f)
        {
            minF = Mathf.Clamp01(preset.minSizeFactor);
        }
        // The first segment of a chain is degenerate (both ends at 'to'), giving a single round
        // cap.
        float pFrom = lastSegValid ? lastSegPressure : pTo;
        // Radius factor maps pressure 0..1 linearly onto minF..1. Example: minF 0.03, pressure 0.5
        // gives 0.515.
        float fFrom = (!sizeByPressure || !presetSize) ? 1f : Mathf.Lerp(minF, 1f, Mathf.Clamp01(pFrom));
        float fTo = (!sizeByPressure || !presetSize) ? 1f : Mathf.Lerp(minF, 1f, Mathf.Clamp01(pTo));
        float baseRpx = BrushRadiusPixels(hit.point);
        float rApx = baseRpx * fFrom;
        float rBpx = baseRpx * fTo;
        // World radii scale from settings.radius by the same factors as the pixel radii.
        float bnBase = settings != null ? settings.radius : 0.5f;
        float rAw = bnBase * fFrom;
        float rBw = bnBase * fTo;
        Vector2 sA = lastSegValid ? lastStampScreen : to;
        Vector3 wA = lastSegValid ? lastSegWorld : hit.point;
        Vector3 wB = hit.point;
        // Preset flow scales both end alphas; opacity by pressure also needs pressure sizing
        // enabled.
        float flow = preset != null ? Mathf.Clamp01(preset.flow) : 1f;
        float alphaA = flow;
        float alphaB = flow;
        if (preset != null && preset.opacityByPressure && sizeByPressure)
        {
            float oMin = Mathf.Clamp01(preset.minOpacityFactor);
            alphaA *= Mathf.Lerp(oMin, 1f, Mathf.Clamp01(pFrom));
            alphaB *= Mathf.Lerp(oMin, 1f, Mathf.Clamp01(pTo));
        }
        // Pressure debug paints each segment in a color keyed to its end pressure.
        Color col = bridge != null && bridge.pressureDebug
            ? DecalBridge.PressureDebugColor(Mathf.Clamp01(pTo))
            : settings.color;
        if (BrushLinearGradientOn())
        {
            // The gradient distance restarts at the first segment of a stroke; each segment takes
            // the color at its midpoint.
            if (!strokePainted) { strokeGradDist = 0f; }
            float stepLen = Vector2.Distance(sA, to);
            Color grad = gradientManager.Evaluate(gradientManager.BrushStrokeT(strokeGradDist + stepLen * 0.5f));
            strokeGradDist += stepLen;
            alphaA *= grad.a;
            alphaB *= grad.a;
            col = new Color(grad.r, grad.g, grad.b, 1f);
        }
        Vector3 stampFwd = viewCamera.transform.forward;
        // With the angle cutoff on, the renderer projects along the inverted geometric normal
        // instead of the camera forward.
        Vector3 burnFwd = brushAngle != null && brushAngle.cutoffEnabled ? -brushAngle.GeometricHitNormal(hit) : stampFwd;
        // Feeds the slant used to stretch the depth reach at the next flush.
        RecordStrokeSlant(brushAngle != null ? brushAngle.GeometricHitNormal(hit) : hit.normal, hit.normal, ray.direction);
        RenderTexture layerRT = BrushTargetRT(pm);
        QueueBufferSegmentOnPm(pm, layerRT, sA, to, rApx, rBpx, rAw, rBw, alphaA, alphaB, wA, wB, col, burnFwd);
        // When a segment crosses from one paint manager to another, it is also queued on the
        // previous one so the join is painted on both sides.
        if (lastSegValid && lastSegPm != null && lastSegPm != pm)
        {
            RenderTexture lastRT = BrushTargetRT(lastSegPm);
            QueueBufferSegmentOnPm(lastSegPm, lastRT, sA, to, rApx, rBpx, rAw, rBw, alphaA, alphaB, wA, wB, col, burnFwd);
        }
        // Mirrored segments are queued in addition to the primary one, with their own hit and
        // manager.
        if (symmetry != null && symmetry.CanMirror())
        {
            QueueBufferMirrorSegment(ray, sA, to, rApx, rBpx, rAw, rBw, alphaA, alphaB, wA, wB, col, baseRpx);
        }
        lastHitPoint = hit.point;
        lastHitValid = true;
        lastStampScreen = to;
        lastSegWorld = wB;
        lastSegPressure = pTo;
        lastSegValid = true;
        lastSegPm = pm;
        strokePainted = true;
        return pm;
    }

    /// <summary>
    /// Mirrors a buffer segment by reflecting its world end points and reprojecting them to the
    /// screen. If either end falls behind the camera the mirror segment is dropped. Pixel radii are
    /// rescaled by the ratio of mirrored to primary screen radius, since the mirrored side may be
    /// at a different depth.
    /// </summary>
    private void QueueBufferMirrorSegment(Ray primaryRay, Vector2 sA, Vector2 sB, float rApx, float rBpx, float rAw, float rBw,
        float alphaA, float alphaB, Vector3 wA, Vector3 wB, Color col, float basePx)
    {
        if (!symmetry.TryMirrorRay(primaryRay, out Ray mRay))
        {
            return;
        }
        if (!(paintEngine != null ? paintEngine.PaintRaycast(mRay, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out RaycastHit mHit)
            : Physics.Raycast(mRay, out mHit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())) || mHit.triangleIndex < 0)
        {
            return;
        }
        Mesh mMesh = GetHitMesh(mHit);
        int mSub = mMesh != null ? SubMeshFromTriangle(mMesh, mHit.triangleIndex) : 0;
        PaintManager mPm = ResolvePaintManager(mHit.collider != null ? mHit.collider.gameObject : null, mSub);
        if (mPm == null)
        {
            return;
        }
        // The end points are reflected in world space rather than taken from the mirrored hit, so
        // the mirrored segment keeps its shape.
        Vector3 mwA = symmetry.MirrorPoint(wA);
        Vector3 mwB = symmetry.MirrorPoint(wB);
        Vector3 mscrA = viewCamera.WorldToScreenPoint(mwA);
        Vector3 mscrB = viewCamera.WorldToScreenPoint(mwB);
        if (mscrA.z <= 0f || mscrB.z <= 0f)
        {
            return;
        }
        float baseRpx = BrushRadiusPixels(mwB);
        // Example: a 30 px radius at the mirrored end against 20 px on the primary side scales
        // both pixel radii by 1.5.
        float radScale = basePx > 0.0001f ? baseRpx / basePx : 1f;
        Vector3 burnFwd = brushAngle != null && brushAngle.cutoffEnabled ? -brushAngle.GeometricHitNormal(mHit) : symmetry.MirrorDirection(viewCamera.transform.forward);
        RenderTexture layerRT = BrushTargetRT(mPm);
        QueueBufferSegmentOnPm(mPm, layerRT, new Vector2(mscrA.x, mscrA.y), new Vector2(mscrB.x, mscrB.y),
            rApx * radScale, rBpx * radScale, rAw, rBw, alphaA, alphaB, mwA, mwB, col, burnFwd, true);
    }

    /// <summary>
    /// The first segment on a paint manager creates its stroke state and snapshots the layer, which
    /// is later needed for compositing and undo.
    /// </summary>
    private void QueueBufferSegmentOnPm(PaintManager pm, RenderTexture layerRT, Vector2 sA, Vector2 sB, float rApx, float rBpx, float rAw, float rBw,
        float alphaA, float alphaB, Vector3 wA, Vector3 wB, Color col, Vector3 forward, bool mirror = false)
    {
        if (pm == null || !pm.Initialized || layerRT == null)
        {
            return;
        }
        StrokeState state;
        if (!strokeStates.TryGetValue(pm, out state))
        {
            state = new StrokeState();
            state.layerRT = layerRT;
            // The snapshot uses the layer's own descriptor so it matches format and size.
            state.preStroke = RenderTexture.GetTemporary(layerRT.descriptor);
            SnapshotPreStroke(layerRT, state.preStroke);
            strokeStates[pm] = state;
        }

        Mesh posedMesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        // Without a posed mesh the segment is not queued, although the state and snapshot already
        // exist.
        if (posedMesh == null)
        {
            return;
        }
        RenderTexture st = strokeRenderer.QueueSegment(pm, state.layerRT, posedMesh, pm.gameObject.transform.localToWorldMatrix,
            pm.SubMesh, sA, sB, rApx, rBpx, rAw, rBw, alphaA, alphaB, wA, wB, col, forward, mirror);
        // Only a non-null scratch replaces the stored one.
        if (st != null)
        {
            state.scratch = st;
        }
    }

    /// <summary>
    /// Depth reach is radius × max(1, strokeDepthReach). For screen-oriented stamping it is
    /// stretched by sqrt(1 + tan²) = 1/cos of the steepest slant seen since the last flush; that
    /// slant is then reset to 1.
    /// </summary>
    private void FlushQueuedSegments()
    {
        if (strokeRenderer == null || viewCamera == null)
        {
            return;
        }
        BrushPreset flushPreset = brushLibrary != null ? brushLibrary.ActivePreset : null;
        // Preset falloff gamma, floored at 0.05; 1 without a preset.
        float flushGamma = flushPreset != null ? Mathf.Max(0.05f, flushPreset.falloffGamma) : 1f;
        float flatHard = settings != null ? settings.edgeHardness : 0.9f;
        float radiusW = settings != null ? settings.radius : 0.5f;
        float depthWorld = Mathf.Max(0.0001f, radiusW * Mathf.Max(1f, strokeDepthReach));
        bool screenH = ScreenOriented() && !DabProjectsAlongNormal();
        if (screenH)
        {
            float tanS = strokeQueuedSlantTan;
            depthWorld *= Mathf.Sqrt(1f + tanS * tanS);
        }
        // Reset on every flush so each batch is stretched only for its own slant.
        strokeQueuedSlantTan = 1f;
        // The plane tolerance is taken as 70% of the depth reach.
        float planeEps = depthWorld * 0.7f;
        // Facing bias is 1 - normalFront, clamped to -1..1: normalFront 1 gives 0 and 2 gives -1.
        float facingBias = settings != null ? Mathf.Clamp(1f - settings.normalFront, -1f, 1f) : 0f;
        // The larger of this class's fade and the settings' fade is used.
        float facingFadeFlush = Mathf.Max(strokeFacingFade, settings != null ? settings.normalFade : 0.01f);
        // A radial gradient fill is drawn by the renderer from the gradient's start and end
        // colors.
        bool radialFill = BrushGradientOn() && gradientManager.fillMode == GradientManager.FillMode.Radial;
        strokeRenderer.gradientRadial = radialFill;
        if (radialFill)
        {
            strokeRenderer.gradientStart = gradientManager.startColor;
            strokeRenderer.gradientEnd = gradientManager.endColor;
        }
        bool projAlong = DabProjectsAlongNormal();
        strokeRenderer.Flush(viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix, viewCamera.pixelRect, flatHard, flushGamma, facingBias, facingFadeFlush, planeEps, depthWorld, projAlong);
    }

    /// <summary>
    /// Draws one capsule from the last point to 'to', ray cast at its midpoint. Segments shorter
    /// than capsuleMinSegmentPx or a fraction of the radius are held back, since lastStampScreen is
    /// not advanced, so they build up into one longer capsule.
    /// </summary>
    private void StampCapsuleTo(Vector2 to, float pTo)
    {
        Vector2 from = lastStampScreen;
        // Before anything is painted, both ends use the current pressure.
        float p = strokePainted ? lastCapsulePressure : pTo;

        float lengthPx = Vector2.Distance(from, to);
        Vector2 mid = (from + to) * 0.5f;
        Ray midRay = viewCamera.ScreenPointToRay(mid);
        if (!(paintEngine != null ? paintEngine.PaintRaycast(midRay, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out RaycastHit midHit)
            : Physics.Raycast(midRay, out midHit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())) || midHit.triangleIndex < 0)
        {
            // A miss at the midpoint falls back to spaced dabs for this move.
            StampDragTo(to);
            return;
        }
        // A midpoint rejected by the depth lock, or over an unpaintable part, advances the start
        // without drawing, so no capsule bridges the gap.
        if (!StrokeDepthLock.Gate(depthLock, midHit.point, midHit.normal, settings != null ? settings.radius : 0.5f))
        {
            lastStampScreen = to;
            lastCapsulePressure = pTo;
            return;
        }
        Mesh midMesh = GetHitMesh(midHit);
        int midSubmesh = midMesh != null ? SubMeshFromTriangle(midMesh, midHit.triangleIndex) : 0;
        PaintManager midPm = ResolvePaintManager(midHit.collider != null ? midHit.collider.gameObject : null, midSubmesh);
        if (midPm == null)
        {
            lastStampScreen = to;
            lastCapsulePressure = pTo;
            return;
        }
        if (useBrushColor && paintEngine != null)
        {
            settings.color = new Color(paintEngine.brushColor.r, paintEngine.brushColor.g, paintEngine.brushColor.b, 1f);
        }
        // Despite its name this holds the brush radius in pixels at the midpoint; the world radius
        // below converts back with settings.radius / that value.
        float worldPerPixel = BrushRadiusPixels(midHit.point);

        float minF = bridge.pressureMinSizeFactor;
        // Both end radii map pressure linearly onto pressureMinSizeFactor..1 of the brush radius.
        float radiusAPx = worldPerPixel * Mathf.Lerp(minF, 1f, Mathf.Clamp01(p));
        float radiusBPx = worldPerPixel * Mathf.Lerp(minF, 1f, Mathf.Clamp01(pTo));

        float r = Mathf.Max(radiusAPx, radiusBPx);
        float minLen = Mathf.Max(capsuleMinSegmentPx, r * Mathf.Max(0f, capsuleMinSegmentFraction));
        // Too short: returns without moving lastStampScreen, so the next move measures from the
        // same start.
        if (lengthPx < minLen)
        {
            return;
        }

        Color pressA, pressB, col;
        // Pressure debug draws the pressure colors into the mask and tints with white.
        if (bridge.pressureDebug)
        {
            pressA = DecalBridge.PressureDebugColor(Mathf.Clamp01(p));
            pressB = DecalBridge.PressureDebugColor(Mathf.Clamp01(pTo));
            col = Color.white;
        }
        else
        {
            pressA = Color.white;
            pressB = Color.white;
            col = settings.color;
        }

        // The mask spans the capsule's length with the two end radii and is softened at the edge.
        RenderTexture mask = capsuleRenderer.BuildMask(lengthPx, radiusAPx, radiusBPx, pressA, pressB, capsuleEdgeSoftPx);
        if (mask == null)
        {
            StampDragTo(to);
            return;
        }

        // Converts the mask's half extent from pixels to world units using settings.radius per
        // brush-radius pixel.
        float worldRadius = capsuleRenderer.lastHalfExtentPx * (settings.radius / worldPerPixel) * Mathf.Max(0.0001f, capsuleWorldRadiusScale);
        // Angle of the segment measured from screen up, so a purely upward drag gives 0.
        float angleDeg = capsuleAngleSign * Mathf.Atan2(-(to.x - from.x), (to.y - from.y)) * Mathf.Rad2Deg + capsuleAngleOffset;
        Quaternion rot = ComputeRotation(midHit.normal, ScreenRayForward(midHit.point), viewCamera.transform.up);

        // Accumulates into the manager hit at the midpoint only, even if the ends lie on other
        // managers.
        AccumulateCapsuleOnPm(midPm, midHit.point, rot, mask, worldRadius, angleDeg, col);

        lastHitPoint = midHit.point;
        lastHitValid = true;
        lastStampScreen = to;
        lastCapsulePressure = pTo;
        strokePainted = true;
    }

    private void AccumulateCapsuleOnPm(PaintManager pm, Vector3 worldPoint, Quaternion rot, Texture mask,
        float worldRadius, float angleDeg, Color color)
    {
        if (pm == null || !pm.Initialized)
        {
            return;
        }
        // Capsules never paint while a bump, channel erase or mask erase redirect would apply.
        if (BumpRedirectApplies())
        {
            return;
        }
        if (ChannelEraseApplies())
        {
            return;
        }
        if (MaskEraseApplies())
        {
            return;
        }
        StrokeState state;
        // A manager's first capsule creates its state and snapshot.
        bool fresh = !strokeStates.TryGetValue(pm, out state);
        if (fresh)
        {
            RenderTexture layerRT = BrushTargetRT(pm);
            if (layerRT == null)
            {
                return;
            }
            state = new StrokeState();
            state.layerRT = layerRT;
            state.preStroke = RenderTexture.GetTemporary(layerRT.descriptor);
            SnapshotPreStroke(layerRT, state.preStroke);
            strokeStates[pm] = state;
        }

        // fresh tells the bridge this is the first capsule on this manager in the stroke.
        RenderTexture scratch = bridge.RenderCapsuleSegment(pm, worldPoint, rot, mask, worldRadius, angleDeg,
            color, settings, state.layerRT, fresh);
        if (scratch == null)
        {
            return;
        }
        state.scratch = scratch;
    }

    /// <summary>
    /// Drops dabs at fixed screen spacing from the last dab toward 'to'. Moves shorter than one
    /// spacing are left pending (lastStampScreen is not moved), so slow drags still build up
    /// spacing correctly.
    /// </summary>
    private void StampDragTo(Vector2 to)
    {
        // Spacing is floored at 0.5 px.
        float spacingPx = Mathf.Max(0.5f, lastHitValid ? DabSpacingPixels(lastHitPoint) : minDabSpacingPixels * 2f);
        Vector2 from = lastStampScreen;
        // Every drag point feeds the lift tail's speed and travel estimate, even when no dab is
        // placed.
        RecordLiftTailMotion(to);
        float distance = Vector2.Distance(from, to);
        if (distance < spacingPx)
        {
            return;
        }
        Vector2 dir = (to - from) / distance;
        UpdateStrokeDir(from, to);
        // The dab count is capped by maxDabsPerFrame, so very long jumps lose dab density rather
        // than stall the frame.
        int n = Mathf.Min(Mathf.FloorToInt(distance / spacingPx), maxDabsPerFrame);

        // When the average dab costs more than a quarter of the frame budget, dabs are skipped
        // once the budget is spent; otherwise the spacing is widened to fit what is left, up to
        // budgetMaxSpacingRadii of the live radius.
        bool coarsen = dabCostMsAvg > dabFrameBudgetMs * 0.25f;
        // With coarsening on and the budget already spent, the whole move is skipped and the
        // stroke jumps to 'to'.
        if (DabBudgetSpent() && coarsen)
        {
            dabsSkippedByBudget += n;
            lastStampScreen = to;
            return;
        }

        if (!coarsen && dabCostMsAvg > 0f)
        {
            float budgetLeft = Mathf.Max(0f, dabFrameBudgetMs - DabFrameElapsedMs());
            // Example: 30 ms budget, 6 ms spent, 0.5 ms per dab gives 48 dabs; a 480 px move then
            // uses 10 px spacing if that is within the allowed coarse maximum.
            float canAfford = Mathf.Max(1f, budgetLeft / dabCostMsAvg);
            if (n > canAfford)
            {
                float pr = bridge != null ? bridge.CurrentPressureRadiusFactor() : 1f;
                float liveRadiusPx = (lastHitValid ? BrushRadiusPixels(lastHitPoint) : spacingPx) * pr;
                float maxCoarse = Mathf.Max(spacingPx, liveRadiusPx * budgetMaxSpacingRadii);
                float coarseSpacing = Mathf.Clamp(distance / canAfford, spacingPx, maxCoarse);
                if (coarseSpacing > spacingPx)
                {
                    spacingPx = coarseSpacing;
                    n = Mathf.Min(Mathf.FloorToInt(distance / spacingPx), maxDabsPerFrame);
                    dabsCoarsenedByBudget++;
                }
            }
        }

        // The frame's target pressure is saved so it can be put back after the blended dabs.
        float savedDabPressure = bridge != null ? bridge.dabPressureOverride : -1f;
        // Pressure is blended from the previous dab to this frame's value along the segment, so a
        // fast move does not jump size between frames.
        bool blendPressure = interpolateDabPressure && savedDabPressure >= 0f && strokePainted && lastStampPressure >= 0f;
        float fromDabPressure = blendPressure ? lastStampPressure : savedDabPressure;
        for (int i = 1; i <= n; i++)
        {
            if (blendPressure)
            {
                // Example: previous pressure 0.4, current 0.8, a dab halfway along the move gets
                // 0.6.
                bridge.dabPressureOverride = Mathf.Lerp(fromDabPressure, savedDabPressure, (spacingPx * i) / distance);
            }
            double t0 = Time.realtimeSinceStartupAsDouble;
            // Each dab is timed to update the running average.
            StampDab(from + dir * (spacingPx * i));
            float dabMs = (float)((Time.realtimeSinceStartupAsDouble - t0) * 1000.0);
            // Running average of measured dab cost (20% weight on the newest dab) that drives the
            // budget decisions above.
            dabCostMsAvg = dabCostMsAvg <= 0f ? dabMs : Mathf.Lerp(dabCostMsAvg, dabMs, 0.2f);
            if (i < n && coarsen && DabBudgetSpent())
            {
                // Skipping the rest still marks the stroke painted and moves to 'to', so the next
                // frame continues from the pointer instead of redrawing the skipped span.
                dabsSkippedByBudget += (n - i);
                strokePainted = true;
                lastStampScreen = to;
                lastStampPressure = savedDabPressure;
                if (blendPressure)
                {
                    bridge.dabPressureOverride = savedDabPressure;
                }
                return;
            }
        }
        if (n > 0)
        {
            strokePainted = true;
        }
        // The end point is the last dab actually placed, not 'to'; the leftover distance carries
        // into the next frame.
        lastStampScreen = from + dir * (spacingPx * n);
        if (savedDabPressure >= 0f)
        {
            lastStampPressure = blendPressure ? Mathf.Lerp(fromDabPressure, savedDabPressure, (spacingPx * n) / distance) : savedDabPressure;
        }
        if (blendPressure)
        {
            bridge.dabPressureOverride = savedDabPressure;
        }
        if (n > 0)
        {
            lastDragDir = dir;
            lastDragDirValid = true;
            // Taper slope is the radius-factor drop per screen pixel over this move; the lift tail
            // uses it to continue the same taper.
            lastTaperSlope = blendPressure && bridge != null
                ? Mathf.Max(0f, (bridge.RadiusFactorForPressure(fromDabPressure) - bridge.RadiusFactorForPressure(savedDabPressure)) / distance)
                : 0f;
        }
    }

    public bool ColorBreakupApplies()
    {
        // Breakup only applies to plain color painting; erase, tools, the material brush and mask
        // edit turn it off.
        if (colorBreakup == null || !colorBreakup.IsOn())
        {
            return false;
        }
        if (eraseMode)
        {
            return false;
        }
        if (wearTool != null && wearTool.IsActive)
        {
            return false;
        }
        if (bumpTool != null && bumpTool.IsActive)
        {
            return false;
        }
        if (edgeNormalTool != null && edgeNormalTool.IsActive)
        {
            return false;
        }
        if (materialBrush != null && materialBrush.IsActive)
        {
            return false;
        }
        if (paintMask != null && paintMask.maskEditMode)
        {
            return false;
        }
        return true;
    }

    private float EffectiveDabAngle()
    {
        if (settings == null)
        {
            return 0f;
        }
        // Example: base angle 10, follow-stroke on with a stroke angle of 90 and sign 1 give 100,
        // plus jitter within ±rotationJitter.
        float angle = settings.angle;
        if (settings.followStroke && strokeDirValid)
        {
            angle += followRotationSign * strokeDirAngleDeg;
        }
        if (settings.rotationJitter > 0f)
        {
            angle += UnityEngine.Random.Range(-settings.rotationJitter, settings.rotationJitter);
        }
        return angle;
    }

    private void UpdateStrokeDir(Vector2 from, Vector2 to)
    {
        Vector2 d = to - from;
        // Moves under 0.001 px keep the previous direction.
        if (d.sqrMagnitude < 0.000001f)
        {
            return;
        }
        // Measured from screen up: an upward drag gives 0 and a drag to the right gives -90.
        strokeDirAngleDeg = Mathf.Atan2(-d.x, d.y) * Mathf.Rad2Deg;
        strokeDirValid = true;
    }

    private void ClearStrokeDir()
    {
        strokeDirValid = false;
        strokeDirAngleDeg = 0f;
    }

    public bool BrushGradientOn()
    {
        // A gradient is only used for color painting with the engine's brush color, not with the
        // material brush or pressure debug.
        if (gradientManager == null || !gradientManager.gradientOn)
        {
            return false;
        }
        if (eraseMode || !useBrushColor)
        {
            return false;
        }
        if (materialBrush != null && materialBrush.IsActive)
        {
            return false;
        }
        if (bridge != null && bridge.pressureDebug)
        {
            return false;
        }
        return true;
    }

    public bool BrushLinearGradientOn()
    {
        return BrushGradientOn() && gradientManager.fillMode == GradientManager.FillMode.Drag;
    }

    /// <summary>
    /// The erase tip swap is undone in finally, so an exception during a dab cannot leave the
    /// brush's texture or pattern cleared.
    /// </summary>
    private PaintManager StampDab(Vector2 screenPos)
    {
        BeginEraseTip();
        try
        {
            return StampDabCore(screenPos);
        }
        finally
        {
            EndEraseTip();
        }
    }

    /// <summary>
    /// Stamps one dab and its symmetry mirrors. Settings angle and color are altered per dab
    /// (follow-stroke, jitter, breakup) and are restored at the end, so those changes never carry
    /// into the next dab.
    /// </summary>
    private PaintManager StampDabCore(Vector2 screenPos)
    {
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        if (!(paintEngine != null ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out RaycastHit hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())))
        {
            return null;
        }
        if (hit.triangleIndex < 0)
        {
            return null;
        }
        // A hit rejected by the depth lock places no dab and leaves lastHitPoint unchanged.
        if (!StrokeDepthLock.Gate(depthLock, hit.point, hit.normal, settings != null ? settings.radius : 0.5f))
        {
            return null;
        }
        if (useBrushColor)
        {
            settings.color = new Color(paintEngine.brushColor.r, paintEngine.brushColor.g, paintEngine.brushColor.b, 1f);
        }
        if (bridge != null)
        {
            // Line gradients take priority over the drag gradient.
            if (lineGradientActive && gradientManager != null)
            {
                Vector2 seg = lineGradTo - lineGradFrom;
                float segSq = Vector2.Dot(seg, seg);
                // Straight-line gradient: t is this dab's projection onto the line from start to
                // end, clamped to 0..1; a zero-length line uses t = 0.
                float t = segSq > 0.0001f ? Mathf.Clamp01(Vector2.Dot(screenPos - lineGradFrom, seg) / segSq) : 0f;
                bridge.useDabColorOverride = true;
                bridge.dabColorOverride = gradientManager.Evaluate(t);
            }
            else if (BrushGradientOn())
            {
                // The first dab of a stroke restarts the travelled distance.
                if (!strokePainted)
                {
                    strokeGradDist = 0f;
                    strokeGradLast = screenPos;
                }
                strokeGradDist += Vector2.Distance(strokeGradLast, screenPos);
                strokeGradLast = screenPos;
                bridge.useDabColorOverride = true;
                bridge.dabColorOverride = gradientManager.Evaluate(gradientManager.BrushStrokeT(strokeGradDist));
            }
            else
            {
                // Without a gradient the override is switched off so the settings color is used.
                bridge.useDabColorOverride = false;
            }
        }
        float savedAngle = settings.angle;
        settings.angle = EffectiveDabAngle();
        Color savedColor = settings.color;
        if (ColorBreakupApplies())
        {
            if (!breakupBegun)
            {
                colorBreakup.BeginStroke();
                breakupBegun = true;
            }
            // Breakup alters the override color when one is in use, otherwise the settings color.
            if (bridge != null && bridge.useDabColorOverride)
            {
                bridge.dabColorOverride = colorBreakup.Apply(bridge.dabColorOverride);
            }
            else
            {
                settings.color = colorBreakup.Apply(settings.color);
            }
        }

        bool cutoffOn = brushAngle != null && brushAngle.cutoffEnabled;
        Vector3 geoN = Vector3.zero;
        if (cutoffOn)
        {
            geoN = brushAngle.GeometricHitNormal(hit);
            brushAngle.SetDabReference(geoN);
        }
        else if (brushAngle != null)
        {
            // Without the cutoff, any reference left by an earlier dab is cleared.
            brushAngle.ClearDabReference();
        }
        SolveIslandForDab(hit);
        Quaternion rot = DabRotation(geoN, hit.normal, ScreenRayForward(hit.point), viewCamera.transform.up, cutoffOn);
        PaintManager stamped = AccumulateDab(hit, screenPos, rot);
        // lastHitPoint only moves when the primary dab landed; mirror dabs never update it.
        if (stamped != null)
        {
            lastHitPoint = hit.point;
            lastHitValid = true;
        }

        // Mirror candidates: visible ones are stamped directly; hidden ones are stamped between
        // Begin/EndGhostMirrorDabs, which flips scale and angle once for the whole group and
        // restores it afterward.
        if (symmetry != null && symmetry.CanMirror())
        {
            int candN = PaintGate.MirrorCandidates(paintEngine, symmetry, viewCamera, ray, hit, settings != null ? settings.radius : 0f, mirrorCandidates);
            bool openedGhost = false;
            for (int i = 0; i < candN; i++)
            {
                PaintMirrorCandidate c = mirrorCandidates[i];
                if (!c.hidden)
                {
                    // Visible mirror dabs run with their own flip and restore inside
                    // StampVisibleMirrorDab.
                    StampVisibleMirrorDab(c, hit, screenPos);
                    continue;
                }
                if (!openedGhost)
                {
                    BeginGhostMirrorDabs(c, hit);
                }
                openedGhost = true;
                StampGhostMirrorDab(c);
            }
            if (openedGhost)
            {
                EndGhostMirrorDabs();
            }
            if (symmetry.paintsHidden && ghostMirrorDebug != null && PaintGate.Instance != null)
            {
                ghostMirrorDebug.ReportGhostMirror(PaintGate.Instance.lastMirrorHiddenCandidates,
                    ghostPaintedParts, PaintGate.Instance.lastMirrorPoint, "brush idx: " + ghostPaintedInfo);
            }
            // Cleared after every dab so the report covers only this dab.
            ghostPaintedParts = 0;
            ghostPaintedInfo = "";
        }
        settings.angle = savedAngle;
        settings.color = savedColor;
        return stamped;
    }

    private PaintManager AccumulateDab(RaycastHit hit, Vector2 tilingScreenPos, Quaternion decalRot, TilingMirrorFrame mirror = default)
    {
        Mesh mesh = GetHitMesh(hit);
        int submesh = mesh != null ? SubMeshFromTriangle(mesh, hit.triangleIndex) : 0;
        PaintManager pm = ResolvePaintManager(hit.collider != null ? hit.collider.gameObject : null, submesh);
        if (pm == null)
        {
            return null;
        }
        return AccumulateDabOnPm(pm, hit.point, tilingScreenPos, decalRot, mirror);
    }

    /// <summary>
    /// Central dispatcher for one dab on one paint manager. The order matters: tool-erase punches,
    /// edge-normal and bump redirects, mask erase, channel erase and wear/plain albedo suppression
    /// each take over before the albedo dab. The redirect helpers call back into this method with
    /// the fanning or redirecting flags set so they are not sent round again.
    /// </summary>
    private PaintManager AccumulateDabOnPm(PaintManager pm, Vector3 worldPoint, Vector2 tilingScreenPos, Quaternion decalRot, TilingMirrorFrame mirror = default)
    {
        if (pm == null || !pm.Initialized)
        {
            return null;
        }
        // The tool-erase punch runs with tool redirects blocked and always reports the albedo
        // manager as stamped.
        if (ToolErasePunchApplies())
        {
            EraseMaskedChannels(pm, worldPoint, tilingScreenPos, decalRot, mirror, blockToolRedirects: true);
            return pm;
        }
        if (EdgeNormalRedirectApplies())
        {
            return RedirectEdgeNormalDab(pm, worldPoint, tilingScreenPos, decalRot, mirror);
        }
        if (BumpRedirectApplies())
        {
            return RedirectBumpDab(pm, worldPoint, tilingScreenPos, decalRot, mirror);
        }
        if (MaskEraseApplies())
        {
            EraseMaskedChannels(pm, worldPoint, tilingScreenPos, decalRot, mirror);
            // Mask erase still falls through to the albedo layer when the write mask includes
            // albedo.
            if (!plainStroke.writeMask.writeAlbedo)
            {
                return pm;
            }
        }
        // Channel erase and mask erase exclude each other: one needs no write mask and the other
        // needs one.
        if (ChannelEraseApplies())
        {
            return RedirectChannelEraseDab(pm, worldPoint, tilingScreenPos, decalRot, mirror);
        }
        if (WearAlbedoSuppressed())
        {
            FanOutWearChannels(pm, worldPoint, tilingScreenPos, decalRot, mirror);
            return pm;
        }
        if (PlainAlbedoSuppressed())
        {
            FanOutPlainChannels(pm, worldPoint, tilingScreenPos, decalRot, mirror);
            return pm;
        }
        StrokeState state;
        bool fresh = !strokeStates.TryGetValue(pm, out state);
        // A new stroke state takes its write mode from the pending fields set by the fan-out or
        // redirect caller, so those must be set before this call and cleared afterward.
        if (fresh)
        {
            RenderTexture layerRT = BrushTargetRT(pm);
            if (layerRT == null)
            {
                return null;
            }
            state = new StrokeState();
            state.layerRT = layerRT;
            state.channelWrite = pendingChannelWrite;
            state.scalarAccum = pendingScalarAccum;
            state.scalarDelta = pendingScalarDelta;
            state.scalarNeutral = pendingScalarNeutral;
            state.scalarSignedLuma = pendingScalarSignedLuma;
            state.scalarNormal = pendingScalarNormal;
            state.scalarRelief = pendingScalarRelief;
            state.scalarProfile = pendingScalarProfile;
            state.stencilSoft = pendingStencilSoft;
            state.stencilMaskAlpha = pendingStencilMaskAlpha;
            // A material brush without a pending stencil uses its albedo stencil for this manager.
            state.stencilSource = pendingStencilSource != null
                ? pendingStencilSource
                : (MaterialStrokeApplies() ? materialBrush.StencilFor(pm, PaintChannel.Albedo) : null);
            state.preStroke = RenderTexture.GetTemporary(layerRT.descriptor);
            SnapshotPreStroke(layerRT, state.preStroke);
            strokeStates[pm] = state;
        }

        RenderTexture scratch;
        // Tiled patterns go to the projector, mirrored ones with the mirror frame; region
        // compositing is then off for this manager.
        if (settings.tiling && settings.patternTexture != null && projector != null && !MaterialStrokeApplies())
        {
            state.regionEligible = false;
            scratch = bridge.GetScratchTexture(pm, state.layerRT, fresh);
            if (scratch != null)
            {
                Mesh posedMesh = PaintEngine.GetPaintManagerPosedMesh(pm);
                Matrix4x4 localToWorld = pm.gameObject.transform.localToWorldMatrix;
                if (mirror.active)
                {
                    projector.RenderDabMirrored(scratch, posedMesh, localToWorld, pm.SubMesh,
                        settings.patternTexture, settings.texture, viewCamera,
                        mirror.reflect, mirror.right, mirror.up, mirror.forward, mirror.brushScreen, mirror.radiusPx,
                        settings.edgeHardness, settings.tileSize, settings.tileOffset,
                        settings.angle * tilingAngleSign, 1f, PatternTint());
                }
                else
                {
                    float radiusPx = BrushRadiusPixels(worldPoint);
                    projector.RenderDab(scratch, posedMesh, localToWorld, pm.SubMesh,
                        settings.patternTexture, settings.texture, viewCamera, tilingScreenPos,
                        radiusPx, settings.edgeHardness, settings.tileSize, settings.tileOffset,
                        settings.angle * tilingAngleSign, 1f, PatternTint());
                }
            }
        }
        else if (flat2DDab != null && !MaterialStrokeApplies() && flat2DDab.Applies(settings, bridge))
        {
            // The flat path draws into the same scratch and reports the UV rectangle it touched.
            scratch = bridge.GetScratchTexture(pm, state.layerRT, fresh);
            Rect dirty;
            if (scratch != null && flat2DDab.RenderDab(pm, scratch, worldPoint, decalRot, settings, bridge, out dirty))
            {
                // Dirty rectangles are united across dabs so a region composite can later cover
                // everything drawn since the last refresh.
                state.dirtyUV = state.hasDirty
                    ? Rect.MinMaxRect(Mathf.Min(state.dirtyUV.xMin, dirty.xMin), Mathf.Min(state.dirtyUV.yMin, dirty.yMin),
                                      Mathf.Max(state.dirtyUV.xMax, dirty.xMax), Mathf.Max(state.dirtyUV.yMax, dirty.yMax))
                    : dirty;
                state.hasDirty = true;
                // Region compositing is only allowed if every dab of the stroke on this manager
                // went through the flat path; any other dab clears it for good.
                if (fresh)
                {
                    state.regionEligible = true;
                }
            }
            else if (scratch != null)
            {
                state.regionEligible = false;
                // When the flat path declines, the dab is rendered as a normal decal on the
                // existing scratch.
                scratch = bridge.RenderDecal(pm, worldPoint, decalRot, settings, state.layerRT, false);
            }
        }
        else
        {
            state.regionEligible = false;
            scratch = bridge.RenderDecal(pm, worldPoint, decalRot, settings, state.layerRT, fresh);
        }
        if (scratch == null)
        {
            return null;
        }
        state.scratch = scratch;
        // Fan-outs run after the primary dab, each guarded against its own re-entry.
        FanOutWearChannels(pm, worldPoint, tilingScreenPos, decalRot, mirror);
        // The material and plain fan-outs each check their own conditions, so at most the
        // applicable ones do anything.
        FanOutMaterialChannels(pm, worldPoint, tilingScreenPos, decalRot, mirror);
        FanOutPlainChannels(pm, worldPoint, tilingScreenPos, decalRot, mirror);
        return pm;
    }

    private bool MaterialStrokeApplies()
    {
        if (materialBrush == null || !materialBrush.IsActive)
        {
            return false;
        }
        // Off while any fan-out or channel-erase redirect runs, so the channel dabs use the plain
        // path.
        if (fanningOutChannels || fanningOutPlain || redirectingChannelErase)
        {
            return false;
        }
        if (eraseMode)
        {
            return false;
        }
        if (bumpTool != null && bumpTool.IsActive)
        {
            return false;
        }
        if (edgeNormalTool != null && edgeNormalTool.IsActive)
        {
            return false;
        }
        if (wearTool != null && wearTool.IsActive)
        {
            return false;
        }
        if (paintMask != null && paintMask.maskEditMode)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Repeats the dab on each channel the material brush carries, using that channel's stencil.
    /// Channels without a stencil or manager are skipped. Channels it does not carry are then
    /// filled by the missing-channel pass.
    /// </summary>
    private void FanOutMaterialChannels(PaintManager albedoPm, Vector3 worldPoint, Vector2 tilingScreenPos, Quaternion decalRot, TilingMirrorFrame mirror)
    {
        if (fanningOutMaterial)
        {
            return;
        }
        if (!MaterialStrokeApplies())
        {
            return;
        }
        if (paintEngine == null || albedoPm == null)
        {
            return;
        }
        List<PaintChannel> fanned = materialBrush.StrokeChannels(materialFanScratch);
        if (fanned.Count == 0)
        {
            // With no carried channels the missing-channel pass still runs, so the brush still
            // covers its mapped channels.
            FanOutMaterialMissingChannels(albedoPm, fanned, worldPoint, tilingScreenPos, decalRot, mirror);
            return;
        }
        materialBrush.NoteStrokeCredit();
        fanningOutMaterial = true;
        try
        {
            for (int i = 0; i < fanned.Count; i++)
            {
                PaintChannel ch = fanned[i];
                Texture st = materialBrush.StencilFor(albedoPm, ch);
                if (st == null)
                {
                    continue;
                }
                // A channel whose manager cannot be obtained is skipped.
                PaintManager chPm = paintEngine.EnsureChannelManager(albedoPm, ch);
                if (chPm == null)
                {
                    continue;
                }
                // Channel targeting is told about each channel as it is painted.
                if (channelTargeting != null)
                {
                    channelTargeting.TargetChannel(albedoPm, ch);
                }
                pendingChannelWrite = true;
                pendingStencilSource = st;
                AccumulateDabOnPm(chPm, worldPoint, tilingScreenPos, decalRot, mirror);
                // Cleared right after the call so the next channel's new state does not inherit
                // this stencil.
                pendingStencilSource = null;
                pendingChannelWrite = false;
            }
        }
        finally
        {
            fanningOutMaterial = false;
            pendingStencilSource = null;
            pendingChannelWrite = false;
        }
        // Channels the material does not carry get the missing-channel pass after the loop, once
        // the guard is cleared.
        FanOutMaterialMissingChannels(albedoPm, fanned, worldPoint, tilingScreenPos, decalRot, mirror);
    }

    /// <summary>
    /// Paints channels the material does not carry with the brush's plain color per channel.
    /// Pattern and tiling are turned off for these and everything is restored in finally.
    /// </summary>
    private void FanOutMaterialMissingChannels(PaintManager albedoPm, List<PaintChannel> carried, Vector3 worldPoint, Vector2 tilingScreenPos, Quaternion decalRot, TilingMirrorFrame mirror)
    {
        if (materialMissing == null || paintEngine == null || albedoPm == null)
        {
            return;
        }
        // Does not run inside another fan-out, which keeps channel dabs from fanning out again.
        if (fanningOutPlain || fanningOutMaterial || fanningOutChannels)
        {
            return;
        }
        List<PaintChannel> missing = materialMissing.MissingChannels(albedoPm, carried, missingFanScratch);
        if (missing.Count == 0)
        {
            return;
        }
        Color savedColor = settings.color;
        Texture savedPattern = settings.patternTexture;
        bool savedTiling = settings.tiling;
        settings.patternTexture = null;
        settings.tiling = false;
        fanningOutPlain = true;
        try
        {
            for (int i = 0; i < missing.Count; i++)
            {
                PaintChannel ch = missing[i];
                // Uses ChannelManagerFor; a channel without a manager is skipped.
                PaintManager chPm = paintEngine.ChannelManagerFor(albedoPm, ch);
                if (chPm == null)
                {
                    continue;
                }
                if (channelTargeting != null)
                {
                    channelTargeting.TargetChannel(albedoPm, ch);
                }
                // Each missing channel uses its own color from materialMissing.
                settings.color = materialMissing.ColorFor(ch);
                pendingChannelWrite = true;
                AccumulateDabOnPm(chPm, worldPoint, tilingScreenPos, decalRot, mirror);
                pendingChannelWrite = false;
            }
        }
        finally
        {
            fanningOutPlain = false;
            pendingChannelWrite = false;
            settings.color = savedColor;
            settings.patternTexture = savedPattern;
            settings.tiling = savedTiling;
        }
    }

    /// <summary>
    /// Normal carving for the plain brush: a white max-blend scalar dab on the normal channel.
    /// Bridge overrides and settings are saved and put back in finally so a throw cannot leave them
    /// changed.
    /// </summary>
    private void PlainNormalCarveDab(PaintManager chPm, Vector3 worldPoint, Vector2 tilingScreenPos, Quaternion decalRot, TilingMirrorFrame mirror)
    {
        if (chPm == null || plainStroke == null)
        {
            return;
        }
        Color savedColor = settings.color;
        Texture savedPattern = settings.patternTexture;
        bool savedTiling = settings.tiling;
        settings.patternTexture = null;
        settings.tiling = false;
        // The carve is a white shape with the bridge's color override and pressure debug off.
        settings.color = Color.white;
        bool savedUseDabColorOverride = bridge != null && bridge.useDabColorOverride;
        bool savedPressureDebug = bridge != null && bridge.pressureDebug;
        bool savedBlendMax = bridge != null && bridge.dabBlendMax;
        if (bridge != null)
        {
            bridge.useDabColorOverride = false;
            bridge.pressureDebug = false;
            // Max blending makes overlapping carve dabs keep the stronger value instead of adding.
            bridge.dabBlendMax = true;
        }
        try
        {
            pendingChannelWrite = true;
            pendingScalarAccum = true;
            pendingScalarNormal = true;
            // Strength and relief come from the plain brush; signed luminance and profile are
            // reset to their defaults.
            pendingScalarDelta = plainStroke.normalStrength;
            pendingScalarRelief = plainStroke.normalRelief;
            pendingScalarSignedLuma = false;
            pendingScalarProfile = 0;
            AccumulateDabOnPm(chPm, worldPoint, tilingScreenPos, decalRot, mirror);
        }
        finally
        {
            pendingChannelWrite = false;
            pendingScalarAccum = false;
            pendingScalarNormal = false;
            pendingScalarDelta = 0f;
            pendingScalarRelief = 8f;
            pendingScalarSignedLuma = false;
            pendingScalarProfile = 0;
            settings.color = savedColor;
            settings.patternTexture = savedPattern;
            settings.tiling = savedTiling;
            if (bridge != null)
            {
                bridge.useDabColorOverride = savedUseDabColorOverride;
                bridge.pressureDebug = savedPressureDebug;
                bridge.dabBlendMax = savedBlendMax;
            }
        }
    }

    public bool PlainAlbedoSuppressed()
    {
        if (plainStroke == null || plainStroke.writeMask == null)
        {
            return false;
        }
        if (!plainStroke.writeMask.AlbedoSuppressed())
        {
            return false;
        }
        if (fanningOutPlain || fanningOutChannels || fanningOutMaterial)
        {
            return false;
        }
        if (redirectingChannelErase)
        {
            return false;
        }
        if (eraseMode)
        {
            return false;
        }
        if (paintMask != null && paintMask.maskEditMode)
        {
            return false;
        }
        if (wearTool != null && wearTool.IsActive)
        {
            return false;
        }
        if (bumpTool != null && bumpTool.IsActive)
        {
            return false;
        }
        if (edgeNormalTool != null && edgeNormalTool.IsActive)
        {
            return false;
        }
        if (materialBrush != null && materialBrush.IsActive)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Fans the albedo dab out to the plain brush's mapped channels. The counters are diagnostic:
    /// entered counts every call, asked only calls that reach the channel query.
    /// </summary>
    private void FanOutPlainChannels(PaintManager albedoPm, Vector3 worldPoint, Vector2 tilingScreenPos, Quaternion decalRot, TilingMirrorFrame mirror)
    {
        fanOutPlainEntered++;
        if (fanningOutPlain || fanningOutChannels || fanningOutMaterial)
        {
            return;
        }
        if (redirectingChannelErase)
        {
            return;
        }
        // A color-only plain brush paints albedo alone.
        if (plainStroke == null || plainStroke.colorOnly)
        {
            return;
        }
        if (paintEngine == null || albedoPm == null)
        {
            return;
        }
        if (eraseMode)
        {
            return;
        }
        if (wearTool != null && wearTool.IsActive)
        {
            return;
        }
        if (bumpTool != null && bumpTool.IsActive)
        {
            return;
        }
        if (edgeNormalTool != null && edgeNormalTool.IsActive)
        {
            return;
        }
        if (materialBrush != null && materialBrush.IsActive)
        {
            return;
        }
        if (paintMask != null && paintMask.maskEditMode)
        {
            return;
        }
        // The returned list is the reused scratch list.
        List<PaintChannel> fanned = plainStroke.FanOutChannels(albedoPm, plainFanScratch);
        fanOutPlainAsked++;
        lastFanOutPlainCount = fanned.Count;
        if (fanned.Count == 0)
        {
            return;
        }
        Color savedColor = settings.color;
        Texture savedPattern = settings.patternTexture;
        bool savedTiling = settings.tiling;
        settings.patternTexture = null;
        settings.tiling = false;
        fanningOutPlain = true;
        try
        {
            for (int i = 0; i < fanned.Count; i++)
            {
                PaintChannel ch = fanned[i];
                PaintManager chPm = paintEngine.EnsureChannelManager(albedoPm, ch);
                if (chPm == null)
                {
                    fanOutPlainAllocFailed++;
                    continue;
                }
                if (channelTargeting != null)
                {
                    channelTargeting.TargetChannel(albedoPm, ch);
                }
                // Normal carving replaces the normal channel's color dab when the plain brush asks
                // for it.
                if (ch == PaintChannel.Normal && plainStroke.NormalCarves())
                {
                    PlainNormalCarveDab(chPm, worldPoint, tilingScreenPos, decalRot, mirror);
                    continue;
                }
                settings.color = plainStroke.ColorFor(ch);
                pendingChannelWrite = true;
                AccumulateDabOnPm(chPm, worldPoint, tilingScreenPos, decalRot, mirror);
                pendingChannelWrite = false;
            }
        }
        finally
        {
            fanningOutPlain = false;
            pendingChannelWrite = false;
            settings.color = savedColor;
            settings.patternTexture = savedPattern;
            settings.tiling = savedTiling;
        }
    }

    public bool WearAlbedoSuppressed()
    {
        if (fanningOutChannels)
        {
            return false;
        }
        if (eraseMode)
        {
            return false;
        }
        if (paintMask != null && paintMask.maskEditMode)
        {
            return false;
        }
        if (wearTool == null || !wearTool.IsActive)
        {
            return false;
        }
        if (wearTool.preset == null)
        {
            return false;
        }
        // Albedo is suppressed only when the active wear preset does not write it.
        return !wearTool.preset.writeAlbedo;
    }

    /// <summary>
    /// Wear tool fan-out: each wear channel gets the preset's color for it; settings are restored
    /// in finally.
    /// </summary>
    private void FanOutWearChannels(PaintManager albedoPm, Vector3 worldPoint, Vector2 tilingScreenPos, Quaternion decalRot, TilingMirrorFrame mirror)
    {
        if (fanningOutChannels)
        {
            return;
        }
        if (wearTool == null || !wearTool.IsActive)
        {
            return;
        }
        if (paintEngine == null || albedoPm == null)
        {
            return;
        }
        if (paintMask != null && paintMask.maskEditMode)
        {
            return;
        }
        if (eraseMode)
        {
            return;
        }
        WearToolPreset preset = wearTool.preset;
        if (preset == null)
        {
            return;
        }
        List<PaintChannel> fanned = preset.FanOutChannels(fanOutScratch);
        if (fanned.Count == 0)
        {
            return;
        }
        Color savedColor = settings.color;
        Texture savedPattern = settings.patternTexture;
        bool savedTiling = settings.tiling;
        // Channel dabs never use pattern or tiling.
        settings.patternTexture = null;
        settings.tiling = false;
        fanningOutChannels = true;
        try
        {
            for (int i = 0; i < fanned.Count; i++)
            {
                PaintChannel ch = fanned[i];
                PaintManager chPm = paintEngine.EnsureChannelManager(albedoPm, ch);
                if (chPm == null)
                {
                    continue;
                }
                if (channelTargeting != null)
                {
                    channelTargeting.TargetChannel(albedoPm, ch);
                }
                // Each wear channel gets the preset's color for it, with color-space compensation
                // as the tool sets it.
                settings.color = preset.ColorFor(ch, wearTool.compensateColorSpace);
                pendingChannelWrite = true;
                AccumulateDabOnPm(chPm, worldPoint, tilingScreenPos, decalRot, mirror);
                pendingChannelWrite = false;
            }
        }
        finally
        {
            fanningOutChannels = false;
            settings.color = savedColor;
            settings.patternTexture = savedPattern;
            settings.tiling = savedTiling;
        }
    }

    /// <summary>
    /// Channel erase only applies when no write mask exists; when one does, mask erase handles
    /// erasing instead.
    /// </summary>
    private bool ChannelEraseApplies()
    {
        if (redirectingChannelErase || fanningOutChannels)
        {
            return false;
        }
        if (!eraseMode)
        {
            return false;
        }
        if (plainStroke != null && plainStroke.writeMask != null)
        {
            return false;
        }
        if (paintEngine == null || channelErase == null)
        {
            return false;
        }
        if (paintMask != null && paintMask.maskEditMode)
        {
            return false;
        }
        return channelErase.ShouldRedirectErase();
    }

    private PaintManager RedirectChannelEraseDab(PaintManager albedoPm, Vector3 worldPoint, Vector2 tilingScreenPos, Quaternion decalRot, TilingMirrorFrame mirror)
    {
        // Only the single selected channel is erased.
        PaintChannel ch = channelErase.SelectedChannel;
        PaintManager chPm = paintEngine.EnsureChannelManager(albedoPm, ch);
        if (chPm == null)
        {
            return null;
        }
        Color savedColor = settings.color;
        Texture savedPattern = settings.patternTexture;
        bool savedTiling = settings.tiling;
        // The channel's erase color is written as a channel write rather than as an alpha erase.
        settings.color = channelErase.EraseColorFor(ch);
        settings.patternTexture = null;
        settings.tiling = false;
        redirectingChannelErase = true;
        try
        {
            pendingChannelWrite = true;
            AccumulateDabOnPm(chPm, worldPoint, tilingScreenPos, decalRot, mirror);
            pendingChannelWrite = false;
        }
        finally
        {
            redirectingChannelErase = false;
            settings.color = savedColor;
            settings.patternTexture = savedPattern;
            settings.tiling = savedTiling;
        }
        return chPm;
    }

    public bool MaskEraseApplies()
    {
        if (redirectingChannelErase || fanningOutChannels || fanningOutPlain)
        {
            return false;
        }
        if (!eraseMode)
        {
            return false;
        }
        if (paintEngine == null)
        {
            return false;
        }
        if (plainStroke == null || plainStroke.writeMask == null)
        {
            return false;
        }
        if (paintMask != null && paintMask.maskEditMode)
        {
            return false;
        }
        if (bumpTool != null && bumpTool.IsActive)
        {
            return false;
        }
        if (edgeNormalTool != null && edgeNormalTool.IsActive)
        {
            return false;
        }
        // Applies only if the write mask writes at least one channel.
        return plainStroke.writeMask.AnyChannelWriting();
    }

    private void EraseMaskedChannels(PaintManager albedoPm, Vector3 worldPoint, Vector2 tilingScreenPos, Quaternion decalRot,
        TilingMirrorFrame mirror)
    {
        EraseMaskedChannels(albedoPm, worldPoint, tilingScreenPos, decalRot, mirror, blockToolRedirects: false);
    }

    public bool ToolErasePunchApplies()
    {
        if (!toolEraseHolePunch || !eraseMode)
        {
            return false;
        }
        if (redirectingChannelErase || fanningOutChannels || fanningOutPlain)
        {
            return false;
        }
        if (paintEngine == null || plainStroke == null || plainStroke.writeMask == null)
        {
            return false;
        }
        if (paintMask != null && paintMask.maskEditMode)
        {
            return false;
        }
        // The punch only applies while the bump or edge-normal tool is active.
        bool toolErase = (bumpTool != null && bumpTool.IsActive) || (edgeNormalTool != null && edgeNormalTool.IsActive);
        if (!toolErase)
        {
            return false;
        }
        return plainStroke.writeMask.AnyChannelWriting();
    }

    /// <summary>
    /// Erases every mask-selected channel among the fixed six. A channel not yet touched this
    /// stroke is skipped when the channel group has a target but this channel is not already a
    /// member. blockToolRedirects stops bump and edge-normal redirects from catching these dabs.
    /// </summary>
    private void EraseMaskedChannels(PaintManager albedoPm, Vector3 worldPoint, Vector2 tilingScreenPos, Quaternion decalRot,
        TilingMirrorFrame mirror, bool blockToolRedirects)
    {
        ChannelWriteMask mask = plainStroke.writeMask;
        // The previous guard value is saved, so a call from inside another fan-out restores it
        // instead of clearing it.
        bool savedFanningOutChannels = fanningOutChannels;
        if (blockToolRedirects)
        {
            fanningOutChannels = true;
        }
        // Set for the whole loop so each channel dab skips the erase branches and paints directly.
        redirectingChannelErase = true;
        try
        {
            for (int i = 0; i < maskEraseChannels.Length; i++)
            {
                PaintChannel ch = maskEraseChannels[i];
                if (!mask.IsWriting(ch))
                {
                    continue;
                }
                PaintManager chPm = paintEngine.ChannelManagerFor(albedoPm, ch);
                if (chPm == null)
                {
                    continue;
                }
                if (!strokeStates.ContainsKey(chPm))
                {
                    bool hasGroupTarget = channelTargeting != null && !channelTargeting.TargetExistingMember(albedoPm, ch);
                    if (hasGroupTarget)
                    {
                        continue;
                    }
                }
                // Erase dabs composite as normal erases, not channel writes.
                pendingChannelWrite = false;
                AccumulateDabOnPm(chPm, worldPoint, tilingScreenPos, decalRot, mirror);
            }
        }
        finally
        {
            redirectingChannelErase = false;
            pendingChannelWrite = false;
            fanningOutChannels = savedFanningOutChannels;
        }
    }

    private static readonly PaintChannel[] maskEraseChannels =
    {
        PaintChannel.Normal,
        PaintChannel.Metallic,
        PaintChannel.Rough,
        PaintChannel.AO,
        PaintChannel.Height,
        PaintChannel.Emissive,
    };

    private bool BumpRedirectApplies()
    {
        if (fanningOutChannels)
        {
            return false;
        }
        if (bumpTool == null || !bumpTool.IsActive)
        {
            return false;
        }
        if (paintEngine == null)
        {
            return false;
        }
        if (paintMask != null && paintMask.maskEditMode)
        {
            return false;
        }
        return true;
    }

    private bool BumpEraseFlattens()
    {
        if (!eraseMode)
        {
            return false;
        }
        if (bumpEraseFlatten == null)
        {
            return false;
        }
        return bumpEraseFlatten.ShouldFlatten();
    }

    /// <summary>
    /// Bump erase by flattening: the channel is painted with its flat color using normal blending
    /// (dabBlendMax off), rather than accumulating a negative height.
    /// </summary>
    private PaintManager RedirectBumpFlattenDab(PaintManager albedoPm, Vector3 worldPoint, Vector2 tilingScreenPos, Quaternion decalRot, TilingMirrorFrame mirror)
    {
        // Uses the existing manager for the bump channel; without one nothing is flattened.
        PaintChannel ch = bumpTool.Channel;
        PaintManager chPm = paintEngine.ChannelManagerFor(albedoPm, ch);
        if (chPm == null)
        {
            return null;
        }
        Color savedColor = settings.color;
        Texture savedPattern = settings.patternTexture;
        bool savedTiling = settings.tiling;
        // The flat color for the channel is painted over the bump with normal blending.
        settings.color = bumpEraseFlatten.FlatColorFor(ch);
        settings.patternTexture = null;
        settings.tiling = false;
        bool savedUseDabColorOverride = bridge != null && bridge.useDabColorOverride;
        bool savedPressureDebug = bridge != null && bridge.pressureDebug;
        bool savedBlendMax = bridge != null && bridge.dabBlendMax;
        if (bridge != null)
        {
            bridge.useDabColorOverride = false;
            bridge.pressureDebug = false;
            bridge.dabBlendMax = false;
        }
        fanningOutChannels = true;
        try
        {
            pendingChannelWrite = true;
            chPm = AccumulateDabOnPm(chPm, worldPoint, tilingScreenPos, decalRot, mirror);
        }
        finally
        {
            pendingChannelWrite = false;
            fanningOutChannels = false;
            settings.color = savedColor;
            settings.patternTexture = savedPattern;
            settings.tiling = savedTiling;
            if (bridge != null)
            {
                bridge.useDabColorOverride = savedUseDabColorOverride;
                bridge.pressureDebug = savedPressureDebug;
                bridge.dabBlendMax = savedBlendMax;
            }
        }
        return chPm;
    }

    private bool EdgeNormalRedirectApplies()
    {
        if (fanningOutChannels)
        {
            return false;
        }
        if (edgeNormalTool == null || !edgeNormalTool.IsActive)
        {
            return false;
        }
        if (edgeNormalField == null)
        {
            return false;
        }
        if (paintEngine == null)
        {
            return false;
        }
        if (paintMask != null && paintMask.maskEditMode)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Edge-normal dab: the field supplies a coverage stencil and a projected point, and the dab is
    /// drawn there. normalFront 2 gives a facing bias of -1 in the stroke renderer; the flag
    /// edgeNormalDabInFlight switches off camera projection rules for the duration of the dab.
    /// </summary>
    private PaintManager RedirectEdgeNormalDab(PaintManager albedoPm, Vector3 worldPoint, Vector2 tilingScreenPos, Quaternion decalRot, TilingMirrorFrame mirror)
    {
        Vector3 projectedPoint;
        // No coverage stencil from the field means no dab.
        Texture coverage = edgeNormalField.StencilForDab(albedoPm, worldPoint, settings.radius, out projectedPoint);
        if (coverage == null)
        {
            return null;
        }
        PaintManager chPm = paintEngine.EnsureChannelManager(albedoPm, edgeNormalTool.Channel);
        if (chPm == null)
        {
            return null;
        }
        if (channelTargeting != null)
        {
            channelTargeting.TargetChannel(albedoPm, edgeNormalTool.Channel);
        }
        Texture savedPattern = settings.patternTexture;
        bool savedTiling = settings.tiling;
        Color savedColor = settings.color;
        float savedFront = settings.normalFront;
        settings.patternTexture = null;
        settings.tiling = false;
        settings.color = Color.white;
        settings.normalFront = 2f;
        bool savedUseDabColorOverride = bridge != null && bridge.useDabColorOverride;
        bool savedPressureDebug = bridge != null && bridge.pressureDebug;
        bool savedBlendMax = bridge != null && bridge.dabBlendMax;
        if (bridge != null)
        {
            bridge.useDabColorOverride = false;
            bridge.pressureDebug = false;
            bridge.dabBlendMax = false;
        }
        fanningOutChannels = true;
        try
        {
            pendingChannelWrite = true;
            pendingStencilSource = coverage;
            pendingStencilSoft = true;
            pendingStencilMaskAlpha = true;
            edgeNormalDabInFlight = true;
            // The dab is drawn at the projected point the field returned, not at the hit.
            chPm = AccumulateDabOnPm(chPm, projectedPoint, tilingScreenPos, decalRot, mirror);
            if (chPm != null)
            {
                // The tool is told only about dabs that landed.
                edgeNormalTool.NoteDabLanded();
            }
        }
        finally
        {
            pendingChannelWrite = false;
            pendingStencilSource = null;
            pendingStencilSoft = false;
            pendingStencilMaskAlpha = false;
            fanningOutChannels = false;
            edgeNormalDabInFlight = false;
            settings.patternTexture = savedPattern;
            settings.tiling = savedTiling;
            settings.color = savedColor;
            settings.normalFront = savedFront;
            if (bridge != null)
            {
                bridge.useDabColorOverride = savedUseDabColorOverride;
                bridge.pressureDebug = savedPressureDebug;
                bridge.dabBlendMax = savedBlendMax;
            }
        }
        return chPm;
    }

    /// <summary>
    /// Bump dab: accumulates a signed height step (negated in erase mode) around the tool's neutral
    /// value. A non-tiling pattern is kept and read as signed luminance; otherwise the dab is a
    /// plain white shape.
    /// </summary>
    private PaintManager RedirectBumpDab(PaintManager albedoPm, Vector3 worldPoint, Vector2 tilingScreenPos, Quaternion decalRot, TilingMirrorFrame mirror)
    {
        if (BumpEraseFlattens())
        {
            return RedirectBumpFlattenDab(albedoPm, worldPoint, tilingScreenPos, decalRot, mirror);
        }
        PaintChannel ch = bumpTool.Channel;
        PaintManager chPm = paintEngine.EnsureChannelManager(albedoPm, ch);
        if (chPm == null)
        {
            return null;
        }
        if (channelTargeting != null)
        {
            channelTargeting.TargetChannel(albedoPm, ch);
        }
        Texture savedPattern = settings.patternTexture;
        bool savedTiling = settings.tiling;
        Color savedColor = settings.color;
        // Only a non-tiling pattern is kept, and it is read as signed height.
        bool hadPattern = savedPattern != null && !savedTiling;
        if (!hadPattern)
        {
            settings.patternTexture = null;
        }
        settings.tiling = false;
        settings.color = Color.white;
        bool savedUseDabColorOverride = bridge != null && bridge.useDabColorOverride;
        bool savedPressureDebug = bridge != null && bridge.pressureDebug;
        bool savedBlendMax = bridge != null && bridge.dabBlendMax;
        if (bridge != null)
        {
            bridge.useDabColorOverride = false;
            bridge.pressureDebug = false;
            bridge.dabBlendMax = true;
        }
        fanningOutChannels = true;
        try
        {
            pendingChannelWrite = true;
            pendingScalarAccum = true;
            // Erase mode inverts the bump step.
            pendingScalarDelta = eraseMode ? -bumpTool.SignedStep : bumpTool.SignedStep;
            pendingScalarNeutral = bumpTool.neutral;
            pendingScalarSignedLuma = hadPattern;
            pendingScalarNormal = bumpTool.writeNormalChannel;
            pendingScalarRelief = bumpTool.normalRelief;
            pendingScalarProfile = bumpTool.profile;
            chPm = AccumulateDabOnPm(chPm, worldPoint, tilingScreenPos, decalRot, mirror);
        }
        finally
        {
            pendingChannelWrite = false;
            pendingScalarAccum = false;
            pendingScalarDelta = 0f;
            pendingScalarNeutral = 0.5f;
            pendingScalarSignedLuma = false;
            pendingScalarNormal = false;
            pendingScalarRelief = 8f;
            pendingScalarProfile = 0;
            fanningOutChannels = false;
            settings.patternTexture = savedPattern;
            settings.tiling = savedTiling;
            settings.color = savedColor;
            if (bridge != null)
            {
                bridge.useDabColorOverride = savedUseDabColorOverride;
                bridge.pressureDebug = savedPressureDebug;
                bridge.dabBlendMax = savedBlendMax;
            }
        }
        return chPm;
    }

    /// <summary>
    /// Mirrored visible dab: the decal is flipped in X and its angle negated so the mirrored stamp
    /// reads as a reflection; both are restored right after.
    /// </summary>
    private void StampVisibleMirrorDab(PaintMirrorCandidate c, RaycastHit primaryHit, Vector2 screenPos)
    {
        RaycastHit mirrored = c.hit;
        bool cutoffOn = brushAngle != null && brushAngle.cutoffEnabled;
        Vector3 geoN = Vector3.zero;
        if (cutoffOn)
        {
            geoN = brushAngle.GeometricHitNormal(mirrored);
            brushAngle.SetDabReference(geoN);
        }
        SolveIslandForDab(mirrored);
        Quaternion rot = DabRotation(geoN, mirrored.normal, MirroredScreenRayForward(primaryHit.point, c.camForward), c.camUp, cutoffOn);
        // The mirrored hit's screen point is used as the tiling position for the mirrored dab.
        Vector2 screen = viewCamera.WorldToScreenPoint(mirrored.point);
        Vector3 savedScale = settings.scale;
        settings.scale = new Vector3(-savedScale.x, savedScale.y, savedScale.z);
        float savedAngle = settings.angle;
        settings.angle = -settings.angle;
        TilingMirrorFrame frame = new TilingMirrorFrame
        {
            active = true,
            reflect = c.reflect,
            right = c.camRight,
            up = c.camUp,
            forward = c.camForward,
            brushScreen = screenPos,
            radiusPx = BrushRadiusPixels(primaryHit.point)
        };
        // The mirrored hit is resolved to its own manager through AccumulateDab.
        AccumulateDab(mirrored, screen, rot, frame);
        settings.angle = savedAngle;
        settings.scale = savedScale;
    }

    private Vector3 ghostSavedScale;
    private float ghostSavedAngle;
    private RaycastHit ghostPrimaryHit;
    /// <summary>
    /// Read by CameraProjectionRulesApply; it is set only for the length of one edge-normal dab.
    /// </summary>
    public bool edgeNormalDabInFlight;

    private void BeginGhostMirrorDabs(PaintMirrorCandidate c, RaycastHit primaryHit)
    {
        if (brushAngle != null && brushAngle.cutoffEnabled)
        {
            // The angle cutoff reference is the mirrored geometric normal of the primary hit.
            brushAngle.SetDabReference(symmetry.MirrorDirection(brushAngle.GeometricHitNormal(primaryHit)));
        }
        if (surfaceIsland != null)
        {
            // Hidden parts are not island-masked, so the island from the primary dab is cleared.
            surfaceIsland.ClearIsland();
        }
        ghostSavedScale = settings.scale;
        settings.scale = new Vector3(-ghostSavedScale.x, ghostSavedScale.y, ghostSavedScale.z);
        ghostSavedAngle = settings.angle;
        settings.angle = -settings.angle;
        ghostPrimaryHit = primaryHit;
    }

    private void EndGhostMirrorDabs()
    {
        settings.angle = ghostSavedAngle;
        settings.scale = ghostSavedScale;
    }

    /// <summary>
    /// Ghost dab on a hidden mirror part. The hidden-raster switch is undone only if it was
    /// actually turned on.
    /// </summary>
    private void StampGhostMirrorDab(PaintMirrorCandidate c)
    {
        if (symmetry == null || paintEngine == null || c == null)
        {
            return;
        }
        bool cutoffOn = brushAngle != null && brushAngle.cutoffEnabled;
        Vector3 geoN = cutoffOn ? symmetry.MirrorDirection(brushAngle.GeometricHitNormal(ghostPrimaryHit)) : Vector3.zero;
        Quaternion rot = DabRotation(geoN, c.normal, MirroredScreenRayForward(ghostPrimaryHit.point, c.camForward), c.camUp, cutoffOn);
        Vector2 screen = viewCamera.WorldToScreenPoint(c.point);
        TilingMirrorFrame frame = new TilingMirrorFrame
        {
            active = true,
            reflect = c.reflect,
            right = c.camRight,
            up = c.camUp,
            forward = c.camForward,
            brushScreen = viewCamera.WorldToScreenPoint(ghostPrimaryHit.point),
            radiusPx = BrushRadiusPixels(ghostPrimaryHit.point)
        };
        bool ghostFlipped = PaintGate.BeginHiddenRaster(c);
        // The ghost dab is drawn at the candidate's own point on its own manager.
        PaintManager stamped = AccumulateDabOnPm(c.pm, c.point, screen, rot, frame);
        if (ghostFlipped)
        {
            PaintGate.EndHiddenRaster(c);
        }
        if (stamped != null)
        {
            ghostPaintedParts++;
            // The diagnostic text lists the part index, why it is hidden, and its renderer's
            // enabled state and material slot count.
            Renderer gr = c.pm.ObjectForPainting != null ? c.pm.ObjectForPainting.GetComponent<Renderer>() : null;
            int gslots = gr != null && gr.sharedMaterials != null ? gr.sharedMaterials.Length : 0;
            string ginfo = (c.ghostFaces ? (c.eyeHidden ? "ghost+eye" : "ghost") : "eye")
                + (gr != null ? ",rEnabled=" + gr.enabled + ",slots=" + gslots : ",noRenderer");
            ghostPaintedInfo += (ghostPaintedInfo.Length > 0 ? "; " : "") + c.index + "(" + ginfo + ")";
        }
    }

    private RenderTexture BrushTargetRT(PaintManager pm)
    {
        // In mask edit mode strokes paint the mask texture instead of the active layer.
        if (paintMask != null && paintMask.maskEditMode)
        {
            return paintMask.GetMaskRT(pm);
        }
        if (layerManager == null)
        {
            return null;
        }
        return layerManager.GetActiveLayerRenderTexture(pm);
    }

    /// <summary>
    /// Re-composites each touched layer from its pre-stroke snapshot plus the accumulated scratch,
    /// so repeated dabs within one stroke never stack opacity. Region compositing is only used when
    /// the opacity has not changed since the last composite; with nothing dirty the refresh is
    /// skipped.
    /// </summary>
    private void RefreshTouched()
    {
        // Queued buffer segments are drawn into their scratches before compositing.
        if (strokePathIsBuffer && strokeRenderer != null && strokeRenderer.HasQueued())
        {
            FlushQueuedSegments();
        }
        foreach (KeyValuePair<PaintManager, StrokeState> pair in strokeStates)
        {
            StrokeState state = pair.Value;
            // States missing a layer, scratch or snapshot are skipped, such as one whose first
            // segment was not queued.
            if (state.layerRT == null || state.scratch == null || state.preStroke == null)
            {
                continue;
            }
            bool useDirect = directComposite;
            // Region compositing also needs box compositing, direct compositing, the dab path
            // without capsules, and every dab on this manager through the flat path.
            bool region = flat2DDab != null && flat2DDab.useBoxComposite && state.regionEligible
                && useDirect && !strokePathIsBuffer && !useCapsuleRenderer && settings != null
                && state.lastCompositeOpacity >= 0f && state.lastCompositeOpacity == settings.opacity;
            if (region && !state.hasDirty)
            {
                if (flat2DDab != null)
                {
                    flat2DDab.NoteRefresh(2);
                }
                continue;
            }
            if (flat2DDab != null && Flat2DDocument.Active)
            {
                flat2DDab.NoteRefresh(region ? 1 : 0);
            }
            if (!useDirect)
            {
                Graphics.Blit(state.preStroke, state.layerRT);
                PaintPerfProbe.CountFullPass();
            }
            // Transparency tracking starts on the first refresh that reaches this manager.
            BeginTransparencyIfNeeded(pair.Key, state);
            if (!useDirect && state.transRT != null && state.transPre != null)
            {
                Graphics.Blit(state.transPre, state.transRT);
            }
            if (region && compositor != null)
            {
                // Pads the region by two texels on each side so filtering at the edge of the
                // rectangle uses already-updated texels.
                float mR = 2f / state.layerRT.width;
                // Example: on a 1024 wide layer the margin is 2/1024 of UV on each side.
                float mG = 2f / state.layerRT.height;
                compositor.SetRegion(Rect.MinMaxRect(
                    state.dirtyUV.xMin - mR, state.dirtyUV.yMin - mG,
                    state.dirtyUV.xMax + mR, state.dirtyUV.yMax + mG));
            }
            try
            {
                CompositeScratch(state.scratch, state.layerRT, state.channelWrite, state, pair.Key,
                    useDirect ? state.preStroke : null, useDirect ? state.transPre : null);
            }
            finally
            {
                if (compositor != null)
                {
                    compositor.ClearRegion();
                }
            }
            state.hasDirty = false;
            if (settings != null)
            {
                state.lastCompositeOpacity = settings.opacity;
            }
            // Masked texels are copied back from the pre-stroke snapshot after every composite.
            if (paintMask != null)
            {
                // Masked texels are put back in the layer, and in the transparency mask when there
                // is one.
                paintMask.RestoreMasked(pair.Key, state.preStroke, state.layerRT);
            }
            if (paintMask != null && state.transRT != null && state.transPre != null)
            {
                paintMask.RestoreMasked(pair.Key, state.transPre, state.transRT);
            }
            if (pair.Key != null)
            {
                // Rerenders the manager so the composite shows on the model.
                pair.Key.Render();
            }
        }
    }

    /// <summary>
    /// Chooses a blend by mode, in this order: scalar or normal accumulation, stencil, channel
    /// write, tape in mask edit, erase (alpha to 0), transparency split, target alpha below 1, then
    /// plain over. When baseLayer is given it is the snapshot to composite from in a single pass.
    /// </summary>
    private void CompositeScratch(RenderTexture scratch, RenderTexture layerRT, bool channelWrite = false,
        StrokeState state = null, PaintManager pm = null, Texture baseLayer = null, Texture baseTrans = null)
    {
        if (scratch == null || layerRT == null || compositor == null)
        {
            return;
        }
        if (state != null && state.scalarAccum)
        {
            if (state.scalarNormal)
            {
                // Normal accumulation is limited by this manager's UV coverage mask, sized to the
                // scratch.
                RenderTexture scalarCoverage = pm != null
                    ? EnsureUVCoverageMasks().GetMask(pm, scratch.width, scratch.height)
                    : null;
                compositor.AccumulateNormalAtOpacity(scratch, layerRT, settings.opacity, state.scalarDelta, state.scalarRelief, state.scalarSignedLuma, state.scalarProfile, scalarCoverage, baseLayer);
            }
            else
            {
                compositor.AccumulateScalarAtOpacity(scratch, layerRT, settings.opacity, state.scalarDelta, state.scalarNeutral, state.scalarSignedLuma, state.scalarProfile, baseLayer);
            }
            return;
        }
        if (state != null && state.stencilSource != null)
        {
            // The stencil composite takes a hard flag, the inverse of stencilSoft.
            compositor.StencilOverAtOpacity(scratch, layerRT, settings.opacity, state.stencilSource, !state.stencilSoft, state.stencilMaskAlpha, baseLayer);
            return;
        }
        if (channelWrite)
        {
            compositor.AlphaOverAtOpacity(scratch, layerRT, settings.opacity, baseLayer);
            return;
        }
        // Tape is painted at the tape strength rather than the brush opacity.
        if (paintMask != null && paintMask.maskEditMode && !eraseMode)
        {
            compositor.AlphaOverAtOpacity(scratch, layerRT, Mathf.Clamp01(paintMask.tapeStrength), baseLayer);
            return;
        }
        if (eraseMode)
        {
            compositor.AlphaReplaceAtOpacity(scratch, layerRT, settings.opacity, 0f, false, true, baseLayer);
            return;
        }
        // With a transparency mask, target alpha goes into the mask while color goes over the
        // layer.
        if (state != null && state.transRT != null && settings != null)
        {
            compositor.AlphaReplaceAtOpacity(scratch, state.transRT, settings.opacity, settings.targetAlpha, false, true, baseTrans);
            compositor.AlphaOverAtOpacity(scratch, layerRT, settings.opacity, baseLayer);
            return;
        }
        if (settings != null && settings.targetAlpha < 1f)
        {
            compositor.AlphaReplaceAtOpacity(scratch, layerRT, settings.opacity, settings.targetAlpha, false, false, baseLayer);
            return;
        }
        compositor.AlphaOverAtOpacity(scratch, layerRT, settings.opacity, baseLayer);
    }

    /// <summary>
    /// Starts transparency tracking for this manager on first refresh. At full target alpha it only
    /// does so for submeshes already transparent; otherwise auto-transparency may convert the
    /// submesh, and if that fails nothing is written to transparency.
    /// </summary>
    private void BeginTransparencyIfNeeded(PaintManager pm, StrokeState s)
    {
        if (s == null || pm == null)
        {
            return;
        }
        if (s.transRT != null)
        {
            return;
        }
        // Channel writes, erase and mask edit never touch transparency.
        if (s.channelWrite)
        {
            return;
        }
        if (settings == null)
        {
            return;
        }
        if (eraseMode)
        {
            return;
        }
        if (paintMask != null && paintMask.maskEditMode)
        {
            return;
        }
        if (transparencyMask == null)
        {
            return;
        }
        int idx = transparencyMask.IndexOfManager(pm);
        // At full target alpha only submeshes that are already transparent are tracked.
        if (settings.targetAlpha >= 1f)
        {
            if (!transparencyMask.hasTransparency)
            {
                return;
            }
            if (!transparencyMask.IsTransparentSubmesh(idx))
            {
                return;
            }
        }
        if (!transparencyMask.IsTransparentSubmesh(idx))
        {
            if (autoTransparent == null)
            {
                return;
            }
            // A submesh that cannot be made transparent gets no tracking, and the stroke paints
            // color only.
            if (!autoTransparent.EnsureTransparentForStroke(idx))
            {
                return;
            }
        }
        RenderTexture mask = transparencyMask.GetMaskRTByIndex(idx);
        if (mask == null)
        {
            return;
        }
        s.transRT = mask;
        // The mask is snapshotted like the layer so the composite can rebuild it and cancel can
        // restore it.
        s.transPre = RenderTexture.GetTemporary(mask.descriptor);
        Graphics.Blit(mask, s.transPre);
        // Transparency history records a baseline before the first change.
        if (transparencyMask.history != null)
        {
            transparencyMask.history.CaptureBaselineIfEmpty();
        }
    }

    /// <summary>
    /// revert copies the snapshot back into the mask before releasing; it is used on cancel, not on
    /// commit.
    /// </summary>
    private void ReleaseTransparency(StrokeState s, bool revert)
    {
        if (s == null || s.transPre == null)
        {
            if (s != null)
            {
                s.transRT = null;
            }
            return;
        }
        if (revert && s.transRT != null)
        {
            // Reverting copies the snapshot back before the temporary is released.
            Graphics.Blit(s.transPre, s.transRT);
        }
        RenderTexture.ReleaseTemporary(s.transPre);
        s.transPre = null;
        s.transRT = null;
    }

    public void RecordStrokeSlant(Vector3 geometricNormal, Vector3 hitNormal, Vector3 viewDir)
    {
        Vector3 n = geometricNormal.sqrMagnitude > 0.00000001f ? geometricNormal : hitNormal;
        float tan = ScreenBoxDepthScaleFor(n, viewDir);
        // Only the largest slant since the last flush is kept.
        if (tan > strokeQueuedSlantTan)
        {
            strokeQueuedSlantTan = tan;
        }
    }

    /// <summary>
    /// Tangent of the angle between surface and view, clamped to 1..maxScreenBoxDepthScale.
    /// Example: 60° between normal and view gives ndotv 0.5, tan ≈ 1.73. Near-perpendicular views
    /// (ndotv ≥ 0.999) and zero vectors return 1.
    /// </summary>
    public float ScreenBoxDepthScaleFor(Vector3 surfaceNormal, Vector3 viewDir)
    {
        if (surfaceNormal.sqrMagnitude < 0.00000001f || viewDir.sqrMagnitude < 0.00000001f)
        {
            return 1f;
        }
        float ndotv = Mathf.Abs(Vector3.Dot(surfaceNormal.normalized, viewDir.normalized));
        if (ndotv >= 0.999f)
        {
            return 1f;
        }
        float sin = Mathf.Sqrt(Mathf.Max(0f, 1f - ndotv * ndotv));
        // sin/cos of the angle between normal and view.
        return Mathf.Clamp(sin / Mathf.Max(0.0001f, ndotv), 1f, Mathf.Max(1f, maxScreenBoxDepthScale));
    }

    public float ScreenBoxDepthScale()
    {
        if (!ScreenOriented())
        {
            return 1f;
        }
        Vector3 surfN = lastDabSurfaceNormal;
        Vector3 viewForward = lastDabViewForward;
        if (surfN.sqrMagnitude < 0.00000001f || viewForward.sqrMagnitude < 0.00000001f)
        {
            return 1f;
        }
        float ndotv = Mathf.Abs(Vector3.Dot(surfN.normalized, viewForward.normalized));
        if (ndotv >= 0.999f)
        {
            return 1f;
        }
        float sin = Mathf.Sqrt(Mathf.Max(0f, 1f - ndotv * ndotv));
        return Mathf.Clamp(sin / Mathf.Max(0.0001f, ndotv), 1f, Mathf.Max(1f, maxScreenBoxDepthScale));
    }

    public bool ScreenOriented()
    {
        if (!stickToSurface)
        {
            return true;
        }
        return settings != null && settings.orientation == OrientationMode.Screen;
    }

    public bool CameraProjectionRulesApply()
    {
        return !stickToSurface && !edgeNormalDabInFlight;
    }

    public bool DabProjectsAlongNormal()
    {
        return !ScreenOriented();
    }

    public Vector3 ScreenRayForward(Vector3 worldPoint)
    {
        if (viewCamera == null)
        {
            return Vector3.forward;
        }
        Vector3 fwd = viewCamera.transform.forward;
        // Orthographic cameras project along one direction; perspective ones along the ray to the
        // point, so dabs off center face their own ray.
        if (viewCamera.orthographic)
        {
            return fwd;
        }
        Vector3 d = worldPoint - viewCamera.transform.position;
        if (d.sqrMagnitude < 0.0000000001f)
        {
            return fwd;
        }
        return d.normalized;
    }

    public Vector3 MirroredScreenRayForward(Vector3 primaryPoint, Vector3 fallbackForward)
    {
        if (symmetry == null || viewCamera == null || viewCamera.orthographic)
        {
            return fallbackForward;
        }
        return symmetry.MirrorDirection(ScreenRayForward(primaryPoint));
    }

    private Quaternion ComputeRotation(Vector3 hitNormal)
    {
        return ComputeRotation(hitNormal, viewCamera.transform.forward, viewCamera.transform.up);
    }

    /// <summary>
    /// Also records the normal and view used, for ScreenBoxDepthScale. Screen orientation always
    /// wins; with the steep-angle cutoff on, the geometric normal is used.
    /// </summary>
    public Quaternion DabRotation(Vector3 geometricNormal, Vector3 hitNormal, Vector3 camForward, Vector3 camUp, bool cutoffOn)
    {
        Vector3 geo = geometricNormal.sqrMagnitude > 0.00000001f ? geometricNormal : hitNormal;
        lastDabSurfaceNormal = geo;
        lastDabViewForward = camForward;
        if (ScreenOriented())
        {
            // Screen orientation faces along the view with the camera's up.
            return Quaternion.LookRotation(camForward, camUp);
        }
        if (cutoffOn)
        {
            return SurfaceDabRotation(geometricNormal, camForward, camUp);
        }
        return ComputeRotation(hitNormal, camForward, camUp);
    }

    /// <summary>
    /// Builds 'up' by projecting the camera up onto the surface plane, falling back through camera
    /// forward, world right and world forward when a projection is degenerate.
    /// </summary>
    public Quaternion SurfaceDabRotation(Vector3 outwardNormal, Vector3 camForward, Vector3 camUp)
    {
        // A zero normal makes the dab face the camera.
        Vector3 n = outwardNormal.sqrMagnitude > 0.00000001f ? outwardNormal.normalized : -camForward;
        Vector3 up = camUp - n * Vector3.Dot(camUp, n);
        if (up.sqrMagnitude < 0.000001f)
        {
            up = camForward - n * Vector3.Dot(camForward, n);
        }
        if (up.sqrMagnitude < 0.000001f)
        {
            up = Vector3.Cross(n, Vector3.right);
        }
        if (up.sqrMagnitude < 0.000001f)
        {
            up = Vector3.Cross(n, Vector3.forward);
        }
        return Quaternion.LookRotation(-n, up.normalized);
    }

    private Quaternion ComputeRotation(Vector3 hitNormal, Vector3 camForward, Vector3 camUp)
    {
        if (ScreenOriented())
        {
            return Quaternion.LookRotation(camForward, camUp);
        }
        // Surface orientation looks into the surface along the negated hit normal, with
        // LookRotation's default up.
        return Quaternion.LookRotation(-hitNormal.normalized);
    }

    /// <summary>
    /// Spacing = radius × pressure factor × dabSpacingFraction, at least 0.75 px and
    /// minDabSpacingPixels × pressure, at most 1.6 radii. Example: 40 px radius, factor 0.5,
    /// fraction 0.35 gives 7 px.
    /// </summary>
    private float DabSpacingPixels(Vector3 hitPoint)
    {
        if (settings == null)
        {
            return minDabSpacingPixels;
        }
        float radius = BrushRadiusPixels(hitPoint);
        float pr = bridge != null ? bridge.CurrentPressureRadiusFactor() : 1f;
        radius *= pr;
        // Example: 40 px radius, factor 1, fraction 0.35 gives 14 px, well under the 64 px cap.
        return Mathf.Min(Mathf.Max(Mathf.Max(0.75f, minDabSpacingPixels * pr), radius * dabSpacingFraction), Mathf.Max(0.75f, radius * 1.6f));
    }

    /// <summary>
    /// Screen length of settings.radius measured along camera right at the hit point; at least 1
    /// px.
    /// </summary>
    private float BrushRadiusPixels(Vector3 hitPoint)
    {
        if (settings == null || viewCamera == null)
        {
            return 1f;
        }
        Vector3 center = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 edge = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * settings.radius);
        // At least 1 px, so spacing and tail math never divide by zero.
        return Mathf.Max(1f, Vector2.Distance(center, edge));
    }

    /// <summary>
    /// Commits the stroke. Seam dilation must run before the undo commit so the commit includes it;
    /// the mask restore also comes before it so masked texels are not saved as changes. When the
    /// tiled undo takes the snapshot, preStroke is set to null so it is not released a second time
    /// here.
    /// </summary>
    private void EndStroke()
    {
        if (flat2DDab != null)
        {
            flat2DDab.EndStrokeReport();
        }
        if (strokePathIsBuffer)
        {
            FlushStrokePath();
            if (strokeRenderer != null && strokeRenderer.HasQueued())
            {
                RefreshTouched();
            }
        }
        int dilated = 0;
        int skippedDilate = 0;
        bool touchedTrans = false;
        foreach (KeyValuePair<PaintManager, StrokeState> pair in strokeStates)
        {
            if (pair.Key != null)
            {
                bool tapeStroke = paintMask != null && paintMask.maskEditMode;
                // Seam dilation also dilates the transparency mask of managers that used one.
                if (autoSeamFix && pair.Value.layerRT != null)
                {
                    Mesh m = PaintEngine.GetPaintManagerDilateMesh(pair.Key);
                    if (m != null)
                    {
                        // Dilation runs on the layer in place with the user's seam size, limited
                        // to this manager's submesh.
                        CwDilate.Dilate(pair.Value.layerRT, m, 0, UserPreferences.GetSeamFixSize(), pair.Key.SubMesh);
                        dilated++;
                    }
                    else
                    {
                        skippedDilate++;
                    }
                    if (pair.Value.transRT != null && transparencyMask != null)
                    {
                        transparencyMask.DilateMaskFor(pair.Key);
                    }
                }
                else
                {
                    skippedDilate++;
                }

                // Tape strokes are not committed to layer undo; their history is pushed once after
                // the loop.
                if (tapeStroke)
                {
                    paintMask.MarkTapeChanged();
                }
                else
                {
                    if (paintMask != null)
                    {
                        paintMask.RestoreMasked(pair.Key, pair.Value.preStroke, pair.Value.layerRT);
                    }
                    if (paintMask != null && pair.Value.transRT != null && pair.Value.transPre != null)
                    {
                        paintMask.RestoreMasked(pair.Key, pair.Value.transPre, pair.Value.transRT);
                    }
                    if (compositor.CommitUndoTiled(pair.Key, pair.Value.preStroke, pair.Value.layerRT))
                    {
                        pair.Value.preStroke = null;
                    }
                }
            }
            // Transparency is released without reverting, so the mask keeps the stroke's result.
            if (pair.Value.transRT != null)
            {
                touchedTrans = true;
            }
            ReleaseTransparency(pair.Value, false);
            if (pair.Value.preStroke != null)
            {
                RenderTexture.ReleaseTemporary(pair.Value.preStroke);
            }
            pair.Value.preStroke = null;
        }
        // Transparency history gets one entry for the whole stroke, however many managers it
        // touched.
        if (touchedTrans && transparencyMask != null)
        {
            if (transparencyMask.history != null)
            {
                transparencyMask.history.PushState();
            }
            transparencyMask.MarkTransparencyChanged();
        }

        if (paintMask != null && paintMask.maskEditMode)
        {
            paintMask.PushTapeHistory();
        }
        if (logSeamFix)
        {
            Debug.Log("[SeamFix] EndStroke autoSeamFix=" + autoSeamFix + " dilated=" + dilated + " skipped=" + skippedDilate + " (skipped means no mesh found or toggle off)");
        }

        // A painted stroke leaves its end as the shift-stroke anchor; an empty one cancels it.
        if (shiftStroke != null)
        {
            if (strokePainted)
            {
                shiftStroke.NoteStrokeEnd(lastStampScreen);
            }
            else
            {
                shiftStroke.CancelStroke();
            }
        }
        // UV coverage masks are invalidated after each stroke and rebuilt on next use.
        if (uvCoverageMasks != null)
        {
            uvCoverageMasks.InvalidateAll();
        }

        strokeStates.Clear();
        EndLayerCacheSession();
        strokeActive = false;
        strokePainted = false;
        breakupBegun = false;
        lastHitValid = false;
        ClearStrokeDir();

        gateClosedBuffer.Clear();
        // The pressure log is printed before ResetDabPressure clears it.
        FlushStrokePressureLog();
        ReleaseStrokeBuffers();
        ResetDabPressure();
    }

    private void ReleaseStrokeBuffers()
    {
        if (strokeRenderer != null)
        {
            strokeRenderer.ReleaseAll();
        }
        strokePathIsBuffer = false;
        lastSegValid = false;
        lastSegPm = null;
    }

    /// <summary>
    /// Throws the stroke away: each touched layer and transparency mask is restored from its
    /// snapshot and rerendered, and no undo entry is made.
    /// </summary>
    private void CancelStroke()
    {
        // A pending deferred press is dropped as well.
        deferActive = false;
        foreach (KeyValuePair<PaintManager, StrokeState> pair in strokeStates)
        {
            StrokeState state = pair.Value;
            // Transparency masks are reverted from their snapshots.
            ReleaseTransparency(state, true);
            if (state.preStroke != null)
            {
                if (state.layerRT != null)
                {
                    // Each layer is copied back from its snapshot and rerendered.
                    Graphics.Blit(state.preStroke, state.layerRT);
                }
                if (pair.Key != null)
                {
                    pair.Key.Render();
                }
                RenderTexture.ReleaseTemporary(state.preStroke);
            }
        }

        if (shiftStroke != null)
        {
            shiftStroke.CancelStroke();
        }
        strokeStates.Clear();
        EndLayerCacheSession();
        strokeActive = false;
        strokePainted = false;
        breakupBegun = false;
        lastHitValid = false;
        ClearStrokeDir();

        gateClosedBuffer.Clear();
        ReleaseStrokeBuffers();
        ResetDabPressure();
    }

    private void ResetDabPressure()
    {
        if (bridge != null)
        {
            // -1 turns the bridge pressure override off, so hover and later dabs use their own
            // pressure.
            bridge.dabPressureOverride = -1f;
        }
        smoothedPressureValid = false;
        smoothedPosValid = false;
        strokePressurePeak = 0f;
        pressureTailLatched = false;
        pressureTailCeiling = 1f;
        liftTailDone = false;
        latchRadiusFactor = -1f;
        ResetLiftTailMotion();
        falloffActive = false;
        falloffTravelLimit = 0f;
        falloffTraveled = 0f;
        lastRateValid = false;
        lastCapsulePressure = 0f;
        PointerInput.ClearPenSamples();
        strokePressureLog.Clear();
    }

    private PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        return PaintGate.Resolve(paintEngine, hitGo, submesh);
    }

    private static Mesh GetHitMesh(RaycastHit hit)
    {
        return PaintGate.HitMesh(hit);
    }

    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        return PaintGate.SubmeshOf(mesh, triangleIndex);
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
        {
            return false;
        }
        // y is flipped from the bottom-left screen origin before converting to panel space.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any UI element under the point counts as over the UI.
        return panel.Pick(panelPos) != null;
    }

    /// <summary>
    /// Deferred press state: whether one is pending, where it was pressed, the last drag point, and
    /// whether it waits for follow-stroke direction.
    /// </summary>
    public bool deferActive = false;
    public Vector2 deferPressPos;
    public Vector2 deferLastPos;
    public bool deferForFollow;

    /// <summary>
    /// A press can be deferred in two cases: a miss while rotation is locked, which waits for the
    /// drag to reach the model, or follow-stroke on a paintable hit, which waits until the drag
    /// direction is known so the first dab is rotated correctly.
    /// </summary>
    public bool BeginDeferredStroke(Vector2 pos)
    {
        deferActive = false;
        bool paintable = PressHitsPaintable(pos);
        bool rotLocked = orbitCamera != null && orbitCamera.rotationLocked;
        // A miss with rotation locked waits for the drag to reach the model instead of starting
        // nothing.
        if (!paintable && rotLocked)
        {
            deferForFollow = false;
        }
        else if (paintable && settings != null && settings.followStroke && DecalProjectionActive())
        {
            deferForFollow = true;
        }
        else
        {
            return false;
        }
        deferActive = true;
        deferPressPos = pos;
        deferLastPos = pos;
        // The press pressure is kept so the delayed first dab uses it.
        deferPressPressure = PointerInput.DabPressure();
        return true;
    }

    public void UpdateDeferredStroke(Vector2 pos, bool leftHeld, bool cameraBusy, bool overUI)
    {
        if (!leftHeld)
        {
            deferActive = false;
            // A follow press released without moving still places one dab at the press point.
            if (deferForFollow && !cameraBusy)
            {
                // Samples gathered while deferred are dropped so they are not replayed into the
                // stroke.
                PointerInput.ClearPenSamples();
                StartStrokeAt(deferPressPos, deferPressPressure);
                if (strokeActive)
                {
                    EndStroke();
                }
            }
            return;
        }
        if (cameraBusy)
        {
            // Camera motion cancels the deferred press without painting.
            deferActive = false;
            return;
        }
        // Follow mode starts once the pointer is followStartPixels away, at the press point with
        // the press pressure, then draws up to the current position.
        if (deferForFollow)
        {
            if (Vector2.Distance(pos, deferPressPos) < followStartPixels)
            {
                return;
            }
            deferActive = false;
            // The direction from press to current point is set first, so the first dab is already
            // rotated along the drag.
            UpdateStrokeDir(deferPressPos, pos);
            PointerInput.ClearPenSamples();
            StartStrokeAt(deferPressPos, deferPressPressure);
            if (strokeActive)
            {
                StampStrokeTo(pos);
                RefreshTouched();
            }
            return;
        }
        // A locked-rotation press starts where the drag first reaches a paintable point outside
        // the UI, using live pressure.
        if (!overUI && PressHitsPaintable(pos))
        {
            deferActive = false;
            UpdateStrokeDir(deferLastPos, pos);
            PointerInput.ClearPenSamples();
            StartStrokeAt(pos);
            return;
        }
        deferLastPos = pos;
    }

    public string GateToolName => "Brush (Opacity "
        + (settings != null ? settings.targetAlpha.ToString("0.00") : "?") + ")";

    /// <summary>
    /// The gate counts this tool as active only for painting below full target alpha.
    /// </summary>
    public bool GateToolActive => brushActive && !eraseMode
        && settings != null && settings.targetAlpha < 1f;

    public Camera GateCamera => viewCamera != null ? viewCamera : Camera.main;

    /// <summary>
    /// This brush never refuses tape and always authors it; its map is the color map, with
    /// transparency as the extra target.
    /// </summary>
    public int GateTapeRefusals => 0;

    public bool GateAuthorsTape => true;

    public string GateMapName => "Color";

    public bool GateMirrors => true;
    /// <summary>
    /// Color goes to the albedo manager itself.
    /// </summary>
    public PaintManager GateTargetFor(PaintManager albedoPm) => albedoPm;

    public string GateExtraName => "Transparency";

    /// <summary>
    /// The extra target is the transparency mask of that manager, or null without a transparency
    /// mask.
    /// </summary>
    public RenderTexture GateExtraTarget(PaintManager albedoPm)
        => transparencyMask != null ? transparencyMask.GetMaskRT(albedoPm) : null;

    /// <summary>
    /// Returns null when ready, otherwise a message naming the first missing requirement.
    /// </summary>
    public string GateNotReady()
    {
        if (transparencyMask == null) return "no TransparencyMask wired";
        if (paintEngine == null || !paintEngine.isPainting) return "not in painting mode";
        if (autoTransparent == null || autoTransparent.modelOpacity == null)
            return "no AutoTransparentPaint / ModelOpacityController wired "
                + "(needed to make the parts Transparent for the run)";
        return null;
    }

    public void GateTestBegin()
    {
        if (settings != null)
        {
            // Opacity is forced to 1 for the run and restored by GateTestEnd.
            gateSavedOpacity = settings.opacity;
            settings.opacity = 1f;
        }
        gateSavedHover = suppressHoverPreview;
        suppressHoverPreview = true;
        ClearPreview();
        gateFlipped.Clear();
        // Makes every opaque submesh transparent for the gate run and remembers which ones were
        // switched so GateTestEnd can switch back only those.
        ModelOpacityController moc = autoTransparent != null ? autoTransparent.modelOpacity : null;
        if (moc != null && paintEngine != null)
        {
            // Indexes into the active managers are used as submesh indexes of the opacity
            // controller.
            for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
            {
                if (moc.IsSubmeshTransparent(i)) continue;
                moc.SetSubmeshTransparentQuiet(i, true);
                gateFlipped.Add(i);
            }
        }
    }

    public void GateTestEnd()
    {
        if (settings != null) settings.opacity = gateSavedOpacity;
        suppressHoverPreview = gateSavedHover;
        ModelOpacityController moc = autoTransparent != null ? autoTransparent.modelOpacity : null;
        if (moc != null)
        {
            // Only the submeshes this run switched are switched back, so parts already transparent
            // stay transparent.
            for (int i = 0; i < gateFlipped.Count; i++)
                moc.SetSubmeshTransparentQuiet(gateFlipped[i], false);
        }
        gateFlipped.Clear();
    }

    public void GateStrokeBegin(Vector2 at)
    {
        // benchmarkDriving stops Update from reading the real pointer while the gate drives the
        // stroke.
        benchmarkDriving = true;
        BenchBeginStroke(at);
    }

    public void GateStrokeTo(Vector2 to)
    {
        BenchDragTo(to);
    }

    public void GateStrokeEnd()
    {
        BenchEndStroke();
        // Update resumes normal pointer handling from the next frame.
        benchmarkDriving = false;
    }
}
