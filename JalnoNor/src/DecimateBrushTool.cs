/*
 * Turns pointer strokes into edits of a model's own mesh asset. Each pointer position is raycast
 * into the scene. The hit is either shaved at once (DecimateAt) or queued and shaved after release
 * in time-sliced batches (ApplyQueued). Each shave goes to a grid shaver, a quad-flow shaver or an
 * edge collapser, working on one DecimateMeshEdit per part that lives in strokeEdits for the
 * length of a stroke. Calls must run in the order BeginStroke, dabs, EndStroke, FinishStroke;
 * FinishStroke pairs the edited area into quads, writes texture patches, builds before/after
 * records and pushes one undo step that replays them. Lines mode, Quad Everything and external
 * callers reuse the same begin/finish pair by marking triangles as brushed and forcing quads.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Decimate brush (Mesh mode), shown to the user as PolyShave. Sized with [ ] like the other modes. Each
/// stroke thins the triangles under the brush and, by default, pairs the brushed area back into quads when the
/// stroke ends. Grid mode rebuilds the brushed patch toward square cells, Lines mode re-pairs the triangles along
/// drawn guide lines, and Quad Everything re-pairs a whole part.
///
/// All of it is applied to the model's own mesh asset, so it shows up live and is undoable with Ctrl+Z
/// (one step per stroke).
/// </summary>
public class DecimateBrushTool : MonoBehaviour
{
    /// <summary>
    /// Most of these references are null-checked where they are used, so an unassigned one switches
    /// its feature off rather than stopping the tool; viewCamera falls back to Camera.main in
    /// Update.
    /// </summary>
    public AppManager appManager;
    public PaintEngine paintEngine;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    /// <summary>
    /// Upper clamp for amount in Awake and SetAmount. With 0.5 the Reduce value can reach 50%,
    /// shown in messages as Mathf.RoundToInt(amount * 100).
    /// </summary>
    public float maxAmount = 0.5f;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public StatusBarController statusBar;
    public ColliderBaker colliderBaker;
    public MeshGhoster ghoster;
    public ProjectManager projectManager;
    public DecimateOptionBar optionBar;
    public WireframeOverlay wireframe;
    public UVSeamOverlay uvSeams;
    public DecimateTrail trail;
    public DecimateOriginalStore originalStore;
    public DecimateBakeBack bakeBack;

    public DecimateRefusalDialog refusalDialog;

    /// <summary>
    /// When true, every shaver gets a camera-distance limit of hit distance plus radius times
    /// frontBandFraction; when false it gets 0 instead. Example: hit 2.0 away, radius 0.1, fraction
    /// 0.5 gives 2.05.
    /// </summary>
    public bool frontOnly = true;

    /// <summary>
    /// Awake sets this back to true on every start and SetMakeQuads does not store it, so it has no
    /// saved preference.
    /// </summary>
    public bool makeQuads = true;

    public bool animateReduction = true;

    /// <summary>
    /// The fade time is rounded to half seconds and kept between minHideWireSeconds and
    /// maxHideWireSeconds; PushWireOptions copies it onto the wire reveal.
    /// </summary>
    public bool hideWireAfter = true;
    public float hideWireSeconds = 2f;
    public float minHideWireSeconds = 0.5f;
    public float maxHideWireSeconds = 30f;

    /// <summary>
    /// Makes Refuse open the dialog at most once per stroke while still writing every refusal to
    /// the status bar; BeginStroke clears it.
    /// </summary>
    public bool refusalShownThisStroke;

    /// <summary>
    /// Set by OnWireSwapped to the number of removed wire segments reported by the wireframe.
    /// </summary>
    public int lastWireRemoved;

    /// <summary>
    /// How many of those segments were handed to the falling-lines animation; 0 when animation is
    /// off or nothing was removed.
    /// </summary>
    public int lastWireFallen;

    /// <summary>
    /// True only while FinishStroke walks its edits, so RefreshDerived passes OnWireSwapped to the
    /// wireframe for stroke results but not for undo or redo, which call RefreshDerived from
    /// ApplyRecords.
    /// </summary>
    private bool strokeWantsWireFall;
    /// <summary>
    /// Union of the renderer bounds of the parts changed in the current FinishStroke. OnWireSwapped
    /// uses its centre and size for the fall; wireFallBoundsSet says whether any part contributed.
    /// </summary>
    private Bounds wireFallBounds;
    private bool wireFallBoundsSet;
    /// <summary>
    /// Share of removed segments that fall. wireFallMin and wireFallMax then bound the count; the
    /// arithmetic is worked through in OnWireSwapped.
    /// </summary>
    public float wireFallShare = 0.3f;

    public int wireFallMin = 12;

    public int wireFallMax = 150;

    public WireRevealTool wireReveal;

    /// <summary>
    /// Raycast hits stored in queue mode. Entries before appliedDabs have been shaved;
    /// PrepareRemesh and PrepareQuadFlow remove the entries they handle as a batch.
    /// </summary>
    private readonly System.Collections.Generic.List<RaycastHit> dabQueue
        = new System.Collections.Generic.List<RaycastHit>();

    /// <summary>
    /// While true, Update ignores input and only drains the queue through ApplyQueued. EndStroke
    /// sets it; ApplyQueued and FinishStroke clear it.
    /// </summary>
    public bool applying;

    public int queuedDabs;

    public int appliedDabs;

    /// <summary>
    /// When true, dabs are queued during the drag and shaved after release. Grid mode queues even
    /// when this is off; see QueueMode.
    /// </summary>
    public bool applyOnRelease = true;

    /// <summary>
    /// Time allowed per frame for queued dabs, in milliseconds. The budget is checked after each
    /// dab, so at least one dab runs every frame even when a single dab takes longer.
    /// </summary>
    public float applyFrameBudgetMs = 6f;

    /// <summary>
    /// Minimum gap between wire refits while the queue drains. nextApplyRefit holds the unscaled
    /// time of the next allowed refit; EndStroke zeroes it so the first drained frame refits at
    /// once.
    /// </summary>
    public float applyRefitSeconds = 0.08f;

    private float nextApplyRefit;

    /// <summary>
    /// Reduce, as a fraction from 0 to maxAmount, rounded to hundredths. At 0 the quad-flow path is
    /// skipped, and FinishStroke can use the automatic flow repair.
    /// </summary>
    public float amount;
    /// <summary>
    /// Quad-pairing limits passed to DecimateMeshEdit.FinalUpload at the end of each stroke.
    /// </summary>
    public float quadMaxBendDegrees = 30f;
    public float quadMinSquareness = 0.35f;

    /// <summary>
    /// The fallback and last-resort values below are copied onto DecimateQuadPairer's static
    /// settings before each part's final upload.
    /// </summary>
    public float quadFallbackSquareness = 0.02f;

    public int quadAugmentDepth = 4;

    public bool quadLastResort = true;

    public float quadLastResortBendDegrees = 60f;

    public float quadLastResortMinCorner = 3f;

    public float quadLastResortMaxCorner = 177f;

    public int quadLastResortAugmentDepth = 12;
    /// <summary>
    /// Fraction of the brush radius added to the hit distance to form the front-only
    /// camera-distance limit; negative values are treated as 0.
    /// </summary>
    public float frontBandFraction = 0.5f;
    /// <summary>
    /// Screen spacing between interpolated dabs as a fraction of the on-screen brush radius. Update
    /// floors the fraction at 0.1 and the step at 4 px, so a 40 px radius gives a 20 px step.
    /// </summary>
    public float dabSpacingFraction = 0.5f;

    /// <summary>
    /// Collapse settings passed straight to the shavers on each dab; maxPassesPerDab also goes to
    /// the batched quad-flow shaver.
    /// </summary>
    public float lengthWeight = 0.02f;
    public float maxFlipDegrees = 60f;
    public float borderBendDegrees = 20f;
    public int maxPassesPerDab = 6;
    public float fallbackRadius = 0.05f;
    /// <summary>
    /// Cap on dabs placed in one frame when the pointer jumps far. Any distance left over is
    /// covered on later frames because lastDabScreen only advances to the last dab placed.
    /// </summary>
    public int maxDabsPerFrame = 64;
    /// <summary>
    /// When true, RefitWire passes the corners of changed or brushed live triangles, plus any
    /// appended vertices, to the wire reveal.
    /// </summary>
    public bool showNewPolygons = true;

    /// <summary>
    /// Buffer reused for every part inside RefitWire and cleared before each part.
    /// </summary>
    private readonly System.Collections.Generic.List<int> newCorners
        = new System.Collections.Generic.List<int>();

    /// <summary>
    /// Allows the pairer's flow repair. FinishStroke turns it on either for a plain Reduce-0 quads
    /// stroke or for parts guided by drawn lines.
    /// </summary>
    public bool autoFlowRepair = true;
    /// <summary>
    /// Reach of the guide field around drawn lines, in brush radii, floored at 1. With radius 0.05
    /// and 2 the field reaches 0.1.
    /// </summary>
    public float lineReachRadii = 2f;
    /// <summary>
    /// Minimum pointer travel in pixels between points added to a guide line; values below 1 are
    /// treated as 1.
    /// </summary>
    public float linePointSpacingPx = 6f;

    public DecimateGuideLines guideLines;
    public bool linesMode;

    /// <summary>
    /// Flow field per part built from the drawn lines. RepairAlongLines fills it, FinishStroke
    /// reads it per edit, and it is cleared in a finally block so guides never carry over to a
    /// later stroke.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<MeshFilter, DecimateFlowField> strokeGuides
        = new System.Collections.Generic.Dictionary<MeshFilter, DecimateFlowField>();

    public int lastLineRepairTris;

    /// <summary>
    /// True between the press that starts a guide line and the release or camera drag that ends it.
    /// </summary>
    private bool lineDrawing;
    private Vector2 lastLineScreen;

    public bool gridMode;
    /// <summary>
    /// Grid cell width as a percentage of the model's largest extent; see GridCellWorld.
    /// </summary>
    public float gridCellPct = 2f;
    public float minGridCellPct = 0.2f;
    public float maxGridCellPct = 20f;
    /// <summary>
    /// Largest edge allowed when shaving, as a percentage of model size; 0 turns the limit off
    /// (MaxSideWorld then returns 0).
    /// </summary>
    public float maxSizePct;

    public float maxMaxSizePct = 20f;
    public bool logStrokes = true;
    public bool fixLoneTriangles = true;
    public int fixMaxPathFaces = 16;
    public bool keepQuadFlow = true;
    public bool keepTexture = true;
    public DecimateUvPatchWriter uvPatchWriter;

    /// <summary>
    /// Texture-keeping counters summed over every part finished in the last FinishStroke, and reset
    /// at its start.
    /// </summary>
    public int lastKeepFaces;
    public int lastKeepKept;
    public int lastKeepRepacked;
    public int lastKeepExtended;
    public int lastKeepCharts;
    public int lastKeepTexels;
    public int lastKeepLayers;
    public float lastKeepMs;
    /// <summary>
    /// Quad-flow statistics for the current stroke, added up by NoteFlowStats and reset by
    /// BeginStroke.
    /// </summary>
    public bool strokeUsedFlow;
    public float lastQuadShare;
    public int strokeFlowQuads;
    public int strokeFlowKeepers;
    public int strokeFlowFrozen;
    public int strokeFlowConflicts;

    /// <summary>
    /// Cached result of ModelSize together with the model it was measured for; a different model or
    /// a forced call measures again.
    /// </summary>
    public float lastModelSize;
    public GameObject lastSizedModel;

    /// <summary>
    /// Grid frame for the current stroke, fixed by EnsureStrokeGrid at the first grid dab so that
    /// every later dab snaps to the same grid.
    /// </summary>
    public bool strokeGridSet;
    public Vector3 strokeGridU;
    public Vector3 strokeGridV;
    public Vector3 strokeGridN;
    public Vector3 strokeGridOrigin;
    /// <summary>
    /// Grid snaps and max-size refusals summed over the stroke, for messages and the log line.
    /// </summary>
    public int strokeSnaps;
    public int strokeSizeRefused;

    /// <summary>
    /// PlayerPrefs keys. Awake reads them and the setters write them; changing a key drops any
    /// value saved under the old one.
    /// </summary>
    public const string PrefAmount = "smp.simplify.reduce";
    public const string PrefFrontOnly = "smp.simplify.frontonly";
    public const string PrefAnimate = "smp.simplify.animate";
    public const string PrefHideWire = "smp.simplify.hidewire";
    public const string PrefHideWireSeconds = "smp.simplify.hidewireseconds";
    public const string PrefGrid = "smp.simplify.grid";
    public const string PrefGridCell = "smp.simplify.gridcell";
    public const string PrefMaxSize = "smp.simplify.maxsize";
    public const string PrefFixTris = "smp.simplify.fixtris";
    public const string PrefQuadFlow = "smp.simplify.quadflow";
    public const string PrefKeepTexture = "smp.simplify.keeptex";

    public bool active;
    public bool strokeActive;
    public int strokeDabs;
    public int strokeRemoved;
    public int strokeCollapses;
    /// <summary>
    /// Collider bakes started by CookCollider that have not yet called back. While this is above
    /// zero, new strokes, line presses and Quad Everything are turned away with a status message.
    /// </summary>
    public int pendingColliderBakes;
    public int stepsRecorded;
    public Vector3 lastDabPoint;
    public int lastDabRegionTris;
    public int lastDabNewTris;
    public int lastDabTarget;
    public int lastDabRemoved;
    public int lastDabRefused;
    public int lastMeshTris;
    public float lastDabMs;
    public float lastBuildMs;
    public float lastFinalMs;
    public int lastQuadsMade;
    public int lastPolygonsKept;
    public int lastXdPaintRefreshes;
    private Vector2 lastDabScreen;
    private bool cameraLocked;
    public bool strokeRemeshed;
    public int lastWireFallColors;
    /// <summary>
    /// Forces quad pairing in FinishStroke even when nothing else changed. It is set only around
    /// FinishStroke calls and reset in finally blocks.
    /// </summary>
    public bool forceQuads;
    public int lastQuadEverythingTris;
    public int lastQuadEverythingQuads;
    public float lastQuadEverythingMs;
    public SubmeshSelectionController submeshSelection;
    /// <summary>
    /// True while ExternalEdit owns the stroke. ExternalCommit, ExternalCommitPlain or
    /// ExternalCancel ends it.
    /// </summary>
    public bool externalStroke;
    /// <summary>
    /// Set only while ExternalEdit calls EditFor, so parts opened from outside are not snapshotted
    /// into originalStore.
    /// </summary>
    public bool externalSkipSnapshot;
    /// <summary>
    /// Set only around RefreshDerived inside FinishStroke, so the wireframe rebuilds just the
    /// stroke's region; undo and redo run with it false and take the keep-old rebuild.
    /// </summary>
    public bool regionBoundsSet;
    public Bounds regionBounds;
    /// <summary>
    /// Filled by PrepareRemesh when the grid cannot work at this spot. FinishStroke repeats it
    /// instead of the summary unless a remesh happened elsewhere in the stroke.
    /// </summary>
    public string tooFineMessage = "";
    public string lastRemeshReport = "";

    private void Awake()
    {
        // Rounds the saved value to hundredths before clamping, so a stored 0.337 becomes 0.34,
        // and anything above maxAmount becomes maxAmount.
        amount = Mathf.Clamp(
            Mathf.Round(PlayerPrefs.GetFloat(PrefAmount, amount) * 100f) / 100f, 0f, maxAmount);
        frontOnly = PlayerPrefs.GetInt(PrefFrontOnly, 1) == 1;
        // Quad building is always on at start, whatever the previous session did.
        makeQuads = true;
        animateReduction = PlayerPrefs.GetInt(PrefAnimate, 1) == 1;
        hideWireAfter = PlayerPrefs.GetInt(PrefHideWire, 1) == 1;
        // Saved values outside the current limits are pulled back in, so changing the limit fields
        // also limits old preferences.
        hideWireSeconds = Mathf.Clamp(PlayerPrefs.GetFloat(PrefHideWireSeconds, hideWireSeconds),
            minHideWireSeconds, maxHideWireSeconds);
        gridMode = PlayerPrefs.GetInt(PrefGrid, 0) == 1;
        gridCellPct = Mathf.Clamp(PlayerPrefs.GetFloat(PrefGridCell, gridCellPct), minGridCellPct, maxGridCellPct);
        maxSizePct = Mathf.Clamp(PlayerPrefs.GetFloat(PrefMaxSize, maxSizePct), 0f, maxMaxSizePct);
        fixLoneTriangles = PlayerPrefs.GetInt(PrefFixTris, 1) == 1;
        keepQuadFlow = PlayerPrefs.GetInt(PrefQuadFlow, 1) == 1;
        keepTexture = PlayerPrefs.GetInt(PrefKeepTexture, 1) == 1;
    }

    public void SetKeepTexture(bool on)
    {
        keepTexture = on;
        PlayerPrefs.SetInt(PrefKeepTexture, on ? 1 : 0);
    }
    public void SetKeepQuadFlow(bool on)
    {
        keepQuadFlow = on;
        PlayerPrefs.SetInt(PrefQuadFlow, on ? 1 : 0);
    }

    /// <summary>
    /// Decides once per edit whether the quad-flow shaver should run. The first call measures the
    /// quad share around the dab and caches it in edit.flowMode (0 undecided, 1 flow, 2 not), so
    /// later dabs on the same part keep the first answer. Grid mode, Quad Flow off, Reduce 0 or a
    /// null edit always return false.
    /// </summary>
    private bool FlowFor(DecimateMeshEdit edit, Vector3 point, float r, Vector3 camPos, float maxCam)
    {
        if (gridMode || !keepQuadFlow || amount <= 0f || edit == null) return false;
        if (edit.flowMode == 0)
        {
            lastQuadShare = DecimateQuadFlowShaver.QuadShare(edit, point, r, camPos, maxCam);
            edit.flowMode = lastQuadShare >= DecimateQuadFlowShaver.minQuadShare ? 1 : 2;
        }
        return edit.flowMode == 1;
    }

    /// <summary>
    /// Grid-mode batch step, run by EndStroke before any queued dab is applied. It groups the
    /// queued hits by part and rebuilds each part's patch in one Remesh call. A rebuilt part, or
    /// one refused as too fine or too coarse, has its hits removed from the queue. Any other
    /// failure leaves the hits queued, so ApplyQueued thins them dab by dab with the grid shaver.
    /// </summary>
    private void PrepareRemesh()
    {
        if (!gridMode || dabQueue.Count == 0) return;
        System.Collections.Generic.Dictionary<MeshFilter, System.Collections.Generic.List<int>> byPart
            = new System.Collections.Generic.Dictionary<MeshFilter, System.Collections.Generic.List<int>>();
        for (int i = 0; i < dabQueue.Count; i++)
        {
            RaycastHit h = dabQueue[i];
            // Hits on parts without a MeshFilter, or on parts already refused this stroke, stay in
            // the queue; the per-dab path will report them.
            if (h.collider == null) continue;
            MeshFilter mf = h.collider.GetComponent<MeshFilter>();
            if (mf == null || refused.Contains(mf)) continue;
            List<int> list;
            if (!byPart.TryGetValue(mf, out list))
            {
                list = new System.Collections.Generic.List<int>();
                byPart[mf] = list;
            }
            list.Add(i);
        }
        float r = WorldRadius();
        Vector3 camPos = viewCamera != null ? viewCamera.transform.position : Vector3.zero;
        Vector3 toward = viewCamera != null ? viewCamera.transform.right : Vector3.right;
        System.Collections.Generic.HashSet<int> spent = new System.Collections.Generic.HashSet<int>();
        foreach (System.Collections.Generic.KeyValuePair<MeshFilter, System.Collections.Generic.List<int>> kv in byPart)
        {
            DecimateMeshEdit edit = EditFor(kv.Key);
            if (edit == null) continue;
            System.Collections.Generic.List<int> hits = kv.Value;
            Vector3[] centres = new Vector3[hits.Count];
            float[] minCams = new float[hits.Count];
            for (int i = 0; i < hits.Count; i++)
            {
                RaycastHit h = dabQueue[hits[i]];
                centres[i] = h.point;
                // Each dab keeps its own front-only limit from its own hit distance, since dabs
                // along a stroke can sit at different depths.
                minCams[i] = frontOnly ? h.distance + r * Mathf.Max(0f, frontBandFraction) : 0f;
            }
            float t0 = Time.realtimeSinceStartup;
            int beforeTris = edit.liveTris;
            bool rebuilt = DecimateRemesher.Remesh(edit, centres, minCams, hits.Count, r,
                camPos, GridCellWorld(), toward);
            lastDabMs = (Time.realtimeSinceStartup - t0) * 1000f;
            lastRemeshReport = rebuilt
                ? "rebuilt " + DecimateRemesher.lastPatchTris + " triangles as " + DecimateRemesher.lastCells +
                " grid cells along the " + DecimateRemesher.lastDirection + " (" + DecimateRemesher.lastAngleDegrees.ToString("F0") + " deg)"
                : "could not rebuild: " + DecimateRemesher.lastAbort;
            if (!rebuilt && DecimateRemesher.lastTooFine)
            {
                float modelSize = ModelSize(false);
                // Cell size that would coarsen this spot: 1.5 times the mean edge as a percentage
                // of model size. Example: mean edge 0.03 on a model 1.0 across needs 4.5%.
                float pctNeeded = modelSize > 0f
                    ? DecimateRemesher.lastMeshEdge * 1.5f / modelSize * 100f
                    : 0f;
                lastRemeshReport = "left this spot as it is: Cell " + gridCellPct.ToString("0.0") +
                    "% is finer than the faces already here";
                tooFineMessage = "PolyShave Grid " + lastRemeshReport + ". A Cell of at least " +
                    pctNeeded.ToString("0.0") + "% would reduce it (the faces here average " +
                    (modelSize > 0f ? DecimateRemesher.lastMeshEdge / modelSize * 100f : 0f).ToString("0.00") +
                    "% of the model).";
                Say(tooFineMessage);
                // Marking these hits as spent keeps the grid shaver from thinning a spot the
                // remesher judged too fine.
                for (int i = 0; i < hits.Count; i++) spent.Add(hits[i]);
            }
            else if (!rebuilt && DecimateRemesher.lastTooCoarse)
            {
                lastRemeshReport = "left this spot as it is: " + DecimateRemesher.lastAbort;
                tooFineMessage = "PolyShave Grid " + lastRemeshReport + ". Lower Cell (now " +
                    gridCellPct.ToString("0.0") + "%) or use a bigger brush.";
                Say(tooFineMessage);
                for (int i = 0; i < hits.Count; i++) spent.Add(hits[i]);
            }
            else if (!rebuilt)
            {
                // The hits stay queued, so the per-dab grid shaver handles this part instead.
                Say("PolyShave Grid " + lastRemeshReport + ". Thinning toward the grid instead.");
            }
            else
            {
                edit.Upload();
                strokeRemeshed = true;
                strokeDabs += hits.Count;
                // Clamped at zero because a rebuild can add triangles; only a net drop counts as
                // removed.
                strokeRemoved += Mathf.Max(0, beforeTris - edit.liveTris);
                lastMeshTris = edit.liveTris;
                for (int i = 0; i < hits.Count; i++) spent.Add(hits[i]);
            }
        }
        // Nothing was handled as a batch, so the queue and its index stay as they were.
        if (spent.Count == 0) return;
        System.Collections.Generic.List<RaycastHit> keep = new System.Collections.Generic.List<RaycastHit>();
        for (int i = 0; i < dabQueue.Count; i++)
            if (!spent.Contains(i)) keep.Add(dabQueue[i]);
        dabQueue.Clear();
        dabQueue.AddRange(keep);
        queuedDabs = dabQueue.Count;
        // The kept hits become a fresh queue, so applying restarts from its first entry.
        appliedDabs = 0;
    }

    /// <summary>
    /// Adds the quad-flow shaver's counters from its last call into the stroke totals and marks the
    /// stroke as using flow, which changes the final summary message.
    /// </summary>
    private void NoteFlowStats()
    {
        strokeUsedFlow = true;
        strokeFlowQuads += DecimateQuadFlowShaver.lastQuads;
        strokeFlowKeepers += DecimateQuadFlowShaver.lastKeepers;
        strokeFlowFrozen += DecimateQuadFlowShaver.lastFrozen;
        strokeFlowConflicts += DecimateQuadFlowShaver.lastConflicts;
        strokeCollapses += DecimateQuadFlowShaver.lastCollapses;
    }

    /// <summary>
    /// Quad-flow batch step, run by EndStroke after PrepareRemesh and returning at once in grid
    /// mode. Each part whose first queued hit passes FlowFor is shaved in one DabMany call with all
    /// its dab centres, and those hits leave the queue. Parts that fail keep their hits, and
    /// DecimateAt then runs the collapser on them, since flowMode is already cached as 2.
    /// </summary>
    private void PrepareQuadFlow()
    {
        if (gridMode || !keepQuadFlow || amount <= 0f || dabQueue.Count == 0) return;
        System.Collections.Generic.Dictionary<MeshFilter, System.Collections.Generic.List<int>> byPart
            = new System.Collections.Generic.Dictionary<MeshFilter, System.Collections.Generic.List<int>>();
        for (int i = 0; i < dabQueue.Count; i++)
        {
            RaycastHit h = dabQueue[i];
            if (h.collider == null) continue;
            MeshFilter mf = h.collider.GetComponent<MeshFilter>();
            if (mf == null || refused.Contains(mf)) continue;
            List<int> list;
            if (!byPart.TryGetValue(mf, out list))
            {
                list = new System.Collections.Generic.List<int>();
                byPart[mf] = list;
            }
            list.Add(i);
        }
        float r = WorldRadius();
        Vector3 camPos = viewCamera != null ? viewCamera.transform.position : Vector3.zero;
        System.Collections.Generic.HashSet<int> spent = new System.Collections.Generic.HashSet<int>();
        foreach (System.Collections.Generic.KeyValuePair<MeshFilter, System.Collections.Generic.List<int>> kv in byPart)
        {
            DecimateMeshEdit edit = EditFor(kv.Key);
            if (edit == null) continue;
            System.Collections.Generic.List<int> part = kv.Value;
            RaycastHit first = dabQueue[part[0]];
            // The flow decision uses only the part's first hit, so one stroke gets one answer per
            // part.
            float minCam = frontOnly ? first.distance + r * Mathf.Max(0f, frontBandFraction) : 0f;
            if (!FlowFor(edit, first.point, r, camPos, minCam)) continue;
            Vector3[] cs = new Vector3[part.Count];
            float[] ms = new float[part.Count];
            for (int i = 0; i < part.Count; i++)
            {
                RaycastHit h = dabQueue[part[i]];
                cs[i] = h.point;
                ms[i] = frontOnly ? h.distance + r * Mathf.Max(0f, frontBandFraction) : 0f;
                spent.Add(part[i]);
            }
            float t0 = Time.realtimeSinceStartup;
            int did = DecimateQuadFlowShaver.DabMany(edit, cs, ms, part.Count, r, camPos,
                maxFlipDegrees, borderBendDegrees, MaxSideWorld(), maxPassesPerDab);
            if (did > 0) edit.Upload();
            lastDabMs = (Time.realtimeSinceStartup - t0) * 1000f;
            // Read and zeroed straight away so each max-size refusal is added to the stroke once.
            strokeSizeRefused += DecimateCollapser.lastSizeRefused;
            DecimateCollapser.lastSizeRefused = 0;
            strokeDabs += part.Count;
            strokeRemoved += did;
            NoteFlowStats();
            lastDabRemoved = did;
            lastMeshTris = edit.liveTris;
        }
        if (spent.Count == 0) return;
        System.Collections.Generic.List<RaycastHit> keep = new System.Collections.Generic.List<RaycastHit>();
        for (int i = 0; i < dabQueue.Count; i++)
            if (!spent.Contains(i)) keep.Add(dabQueue[i]);
        dabQueue.Clear();
        dabQueue.AddRange(keep);
        queuedDabs = dabQueue.Count;
        appliedDabs = 0;
    }
    public void SetGridMode(bool on)
    {
        gridMode = on;
        PlayerPrefs.SetInt(PrefGrid, on ? 1 : 0);
        if (active)
            Say(on
                ? "PolyShave Grid: each stroke thins the area toward square quads " +
                  gridCellPct.ToString("0.0") + "% of the model wide (the grid on the cursor). Reduce is not used while Grid is on."
                : "PolyShave: Grid is off - each dab removes Reduce % of the triangles under the brush.");
    }

    public void SetGridCellPct(float pct)
    {
        // Rounded to tenths and clamped, so 2.34 becomes 2.3 and 0.05 becomes minGridCellPct.
        gridCellPct = Mathf.Clamp(Mathf.Round(pct * 10f) / 10f, minGridCellPct, maxGridCellPct);
        PlayerPrefs.SetFloat(PrefGridCell, gridCellPct);
    }

    public void SetMaxSizePct(float pct)
    {
        maxSizePct = Mathf.Clamp(Mathf.Round(pct * 10f) / 10f, 0f, maxMaxSizePct);
        PlayerPrefs.SetFloat(PrefMaxSize, maxSizePct);
    }
    public void SetFixLoneTriangles(bool on)
    {
        fixLoneTriangles = on;
        PlayerPrefs.SetInt(PrefFixTris, on ? 1 : 0);
    }

    /// <summary>
    /// Largest axis of the union of the bounds of enabled mesh and skinned renderers under the
    /// current model, leaving out the wireframe overlay objects. The result is cached per model;
    /// BeginStroke forces a new measure, so cell size and max side follow scaling between strokes.
    /// Example: bounds 2 x 0.5 x 1 give 2. With no model it returns the last size, or 1 if none was
    /// measured.
    /// </summary>
    public float ModelSize(bool force)
    {
        GameObject m = appManager != null && appManager.modelImporter != null
            ? appManager.modelImporter.currentModel : null;
        if (m == null) return lastModelSize > 0f ? lastModelSize : 1f;
        if (!force && m == lastSizedModel && lastModelSize > 0f) return lastModelSize;
        Renderer[] rs = m.GetComponentsInChildren<Renderer>(false);
        bool any = false;
        Bounds b = new Bounds();
        for (int i = 0; i < rs.Length; i++)
        {
            if (rs[i] == null || !rs[i].enabled) continue;
            if (!(rs[i] is MeshRenderer) && !(rs[i] is SkinnedMeshRenderer)) continue;
            if (rs[i].gameObject.name == "WireframeOverlay") continue;
            if (rs[i].gameObject.name == "WireframeMarkers") continue;
            if (!any) { b = rs[i].bounds; any = true; }
            else b.Encapsulate(rs[i].bounds);
        }
        lastSizedModel = m;
        // The 1e-6 floor keeps later divisions and percentages finite for a flat or zero-size
        // model.
        lastModelSize = any ? Mathf.Max(1e-6f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z))) : 1f;
        return lastModelSize;
    }

    public float GridCellWorld()
    {
        // Cell width in world units: gridCellPct percent of model size, so 2% of a 2-unit model is
        // 0.04.
        return Mathf.Max(1e-6f, gridCellPct * 0.01f * ModelSize(false));
    }

    public float MaxSideWorld()
    {
        // 0 means no edge-length limit; otherwise the same percentage-of-model rule as the grid
        // cell.
        return maxSizePct > 0f ? maxSizePct * 0.01f * ModelSize(false) : 0f;
    }

    public Vector3 GridOrigin()
    {
        GameObject model = appManager != null && appManager.modelImporter != null
            ? appManager.modelImporter.currentModel : null;
        return model != null ? model.transform.position : Vector3.zero;
    }

    /// <summary>
    /// Builds a grid frame on the surface whose u axis is the model axis that lies closest to the
    /// surface plane. That axis has its normal component removed and is normalised, and v = n x u
    /// completes a right-handed frame. Example: normal up on an unrotated model gives dots 0, 1, 0;
    /// strict less-than keeps the first lowest, so u is right and v is back.
    /// </summary>
    public void GridFrame(Vector3 normal, out Vector3 u, out Vector3 v, out Vector3 n)
    {
        // A zero normal falls back to up so the projection below never divides by zero.
        n = normal.sqrMagnitude > 1e-12f ? normal.normalized : Vector3.up;
        GameObject model = appManager != null && appManager.modelImporter != null
            ? appManager.modelImporter.currentModel : null;
        Transform t = model != null ? model.transform : null;
        Vector3[] axes =
        {
            t != null ? t.right : Vector3.right,
            t != null ? t.up : Vector3.up,
            t != null ? t.forward : Vector3.forward,
        };
        int best = 0;
        // Starting above the largest possible absolute dot (1) means the first axis is always
        // taken before comparisons.
        float bestDot = 2f;
        for (int i = 0; i < 3; i++)
        {
            float d = Mathf.Abs(Vector3.Dot(axes[i], n));
            if (d < bestDot) { bestDot = d; best = i; }
        }
        u = (axes[best] - n * Vector3.Dot(axes[best], n)).normalized;
        v = Vector3.Cross(n, u).normalized;
    }

    private void EnsureStrokeGrid(RaycastHit hit)
    {
        // Runs once per stroke; BeginStroke clears strokeGridSet.
        if (!gridMode || strokeGridSet) return;
        GridFrame(hit.normal, out strokeGridU, out strokeGridV, out strokeGridN);
        strokeGridOrigin = GridOrigin();
        strokeGridSet = true;
    }
    public void SetLinesMode(bool on)
    {
        // A stroke in progress is ended first, so its dabs are applied before the pointer starts
        // drawing lines.
        if (on && strokeActive) EndStroke();
        linesMode = on;
        if (!on)
        {
            lineDrawing = false;
            if (guideLines != null) guideLines.Clear();
        }
        if (optionBar != null) optionBar.SyncFromTool();
        if (active)
            Say(on
                ? "PolyShave Lines: draw lines on the model where the quads should run - along them, across them, or both. Each time you let go, the triangles within the brush of any line are paired again so their quads follow the lines. Turn Lines off to clear them."
                : "PolyShave Lines off - the lines are cleared. A Reduce 0% stroke still re-pairs what it covers, along the quads around it.");
    }

    /// <summary>
    /// Turning off ends any stroke and leaves Lines mode, which also clears the drawn lines;
    /// turning on syncs the wire options and shows a hint for the current mode.
    /// </summary>
    public void SetActive(bool on)
    {
        if (!on) EndStroke();
        if (!on && linesMode) SetLinesMode(false);
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.decimateBrushActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (on) PushWireOptions();
        if (on && gridMode)
        {
            Say("PolyShave Grid: when you let go, the brushed patch is rebuilt as a grid of squares " +
                gridCellPct.ToString("0.0") +
                "% of the model wide, running along the mesh's own quad flow (else the stroke's long axis), wrapped onto the surface. Reduce is not used while Grid is on.");
        }
        else if (on)
        {
            Say(amount > 0f
                ? "PolyShave: each dab removes " + Mathf.RoundToInt(amount * 100f) + "% of the triangles under the brush" +
                  (makeQuads ? ", then rebuilds the area as quads" : "") + " when you let go. [ ] sizes the brush."
                : makeQuads
                    ? "PolyShave: Reduce is 0% - a stroke rebuilds the brushed area as quads (removes the extra diagonals) when you let go."
                    : "PolyShave: Reduce is 0% and Build Quads is off - a stroke changes nothing. Raise Reduce or tick Build Quads.");
        }
        // IsNoUvModel holds in the Viewing state with a model loaded, and this hint treats that as
        // a model without UVs.
        if (on && IsNoUvModel())
        {
            Say("PolyShave: this model has no UVs - shave it first, then Finish (More...) builds the UVs and bakes the original's surface detail as a Normal map. Or use Generate Model With UVs to keep just the shaved mesh.");
        }
    }

    public void SetAmount(float a)
    {
        // Rounded to hundredths and clamped to 0..maxAmount before saving.
        amount = Mathf.Clamp(Mathf.Round(a * 100f) / 100f, 0f, maxAmount);
        PlayerPrefs.SetFloat(PrefAmount, amount);
    }

    public void SetFrontOnly(bool on)
    {
        frontOnly = on;
        PlayerPrefs.SetInt(PrefFrontOnly, on ? 1 : 0);
    }

    /// <summary>
    /// Not saved, because Awake turns quads on again at start.
    /// </summary>
    public void SetMakeQuads(bool on)
    {
        makeQuads = on;
    }
    public void SetAnimateReduction(bool on)
    {
        animateReduction = on;
        PlayerPrefs.SetInt(PrefAnimate, on ? 1 : 0);
        PushWireOptions();
    }
    public void SetHideWireAfter(bool on)
    {
        hideWireAfter = on;
        PlayerPrefs.SetInt(PrefHideWire, on ? 1 : 0);
    }
    public void SetHideWireSeconds(float seconds)
    {
        // Rounded to half seconds, so 2.3 becomes 2.5, then clamped to the allowed range.
        hideWireSeconds = Mathf.Clamp(Mathf.Round(seconds * 2f) / 2f, minHideWireSeconds, maxHideWireSeconds);
        PlayerPrefs.SetFloat(PrefHideWireSeconds, hideWireSeconds);
        PushWireOptions();
    }

    /// <summary>
    /// Copies the animation switch and fade time onto the wire reveal; called on activation and
    /// whenever either setting changes.
    /// </summary>
    public void PushWireOptions()
    {
        if (wireReveal != null && wireReveal.falling != null)
            wireReveal.falling.animateSimplify = animateReduction;
        if (wireReveal != null) wireReveal.fadeTotalSeconds = hideWireSeconds;
    }
    /// <summary>
    /// Shaving is allowed while painting, or while viewing with a model loaded.
    /// </summary>
    public bool CanShaveNow()
    {
        if (appManager == null) return false;
        if (appManager.currentState == AppManager.AppState.Painting) return true;
        return appManager.currentState == AppManager.AppState.Viewing
               && appManager.modelImporter != null
               && appManager.modelImporter.currentModel != null;
    }

    public bool IsNoUvModel()
    {
        return appManager != null
               && appManager.currentState == AppManager.AppState.Viewing
               && appManager.modelImporter != null
               && appManager.modelImporter.currentModel != null;
    }

    /// <summary>
    /// Brush radius in world units, taken from the shared brush settings so the [ ] size keys drive
    /// every mode.
    /// </summary>
    public float WorldRadius()
    {
        return brushSettings != null ? brushSettings.radius : fallbackRadius;
    }

    /// <summary>
    /// Per-frame input. While queued dabs drain, nothing else runs. Otherwise the frame checks the
    /// gates (active, dialog closed, tools not dormant, shaving allowed, camera, pointer), then
    /// hands off to Lines mode or to stroke handling: press begins, drag places dabs at even screen
    /// spacing, release ends.
    /// </summary>
    private void Update()
    {
        if (applying)
        {
            ApplyQueued(false);
            return;
        }
        if (!active) return;
        if (refusalDialog != null && refusalDialog.isOpen) return;
        // Dormant tools or a state that forbids shaving end any running stroke, so its dabs are
        // applied rather than lost.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { EndStroke(); return; }
        if (!CanShaveNow()) { EndStroke(); return; }
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        Vector2 screenPos = PointerInput.Position();
        bool cameraBusy = orbitCamera != null
                          && (orbitCamera.isRotating || orbitCamera.isRecentering
                              || orbitCamera.paintSuppressedByNav);
        if (linesMode)
        {
            UpdateLines(screenPos, cameraBusy);
            return;
        }
        // Only while idle and not dragging is the wire under the cursor warmed ahead of a stroke.
        if (!strokeActive && !PointerInput.IsPressed() && !cameraBusy)
            WarmUnderPointer(screenPos);

        if (PointerInput.WasPressedThisFrame())
        {
            if (cameraBusy) return;
            if (orbitCamera != null && orbitCamera.IsInMagicArea(screenPos)) return;
            if (IsPointerOverUI(screenPos)) return;
            if (bakeBack != null && bakeBack.running)
            {
                Say("PolyShave: Finish is running - wait for it to end.");
                return;
            }
            if (pendingColliderBakes > 0)
            {
                Say("PolyShave: still settling the last stroke - try again in a moment.");
                return;
            }

            BeginStroke();
            // A press that misses the model ends the stroke it just began, which then finishes
            // with nothing recorded.
            if (!(QueueMode() ? QueueAt(screenPos) : DabAt(screenPos)))
            {
                EndStroke();
                return;
            }
            lastDabScreen = screenPos;
            return;
        }

        if (!strokeActive) return;
        if (PointerInput.IsPressed())
        {
            if (cameraBusy)
            {
                // The camera got a drag of its own mid-stroke: stop cleanly and keep what was done.
                EndStroke();
                return;
            }
            TrailAt(screenPos);
            // Spacing in pixels between dabs, from the on-screen brush size; a 40 px radius with
            // fraction 0.5 gives 20 px.
            float stepPx = Mathf.Max(4f, ScreenRadiusPx() * Mathf.Max(0.1f, dabSpacingFraction));
            float dist = Vector2.Distance(screenPos, lastDabScreen);
            if (dist >= stepPx)
            {
                // Example: step 20, pointer 45 px away gives 2 dabs, at 20 and 40 px; the last 5
                // px carry over because lastDabScreen stays at the last dab.
                int steps = Mathf.Min(maxDabsPerFrame, Mathf.FloorToInt(dist / stepPx));
                Vector2 from = lastDabScreen;
                for (int i = 1; i <= steps; i++)
                {
                    // The last dab lands exactly on the pointer when the remainder is under half a
                    // pixel, as with 40.3 px and a 20 px step, so the spacing does not drift.
                    Vector2 to = i == steps && steps * stepPx >= dist - 0.5f
                        ? screenPos
                        : Vector2.Lerp(from, screenPos, (i * stepPx) / dist);
                    if (QueueMode()) QueueAt(to);
                    else DabAt(to);
                    lastDabScreen = to;
                }
            }
        }
        else
        {
            EndStroke();
        }
    }
    /// <summary>
    /// Lines-mode input. A press on the model starts a line and locks the camera; dragging adds a
    /// point each time the pointer moves linePointSpacingPx; release ends the line and re-pairs
    /// along all lines if EndLine accepts it. A camera drag ends the line without re-pairing.
    /// </summary>
    private void UpdateLines(Vector2 screenPos, bool cameraBusy)
    {
        if (guideLines == null) return;
        if (PointerInput.WasPressedThisFrame())
        {
            if (cameraBusy) return;
            if (orbitCamera != null && orbitCamera.IsInMagicArea(screenPos)) return;
            if (IsPointerOverUI(screenPos)) return;
            if (pendingColliderBakes > 0)
            {
                Say("PolyShave: still settling the last stroke - try again in a moment.");
                return;
            }
            RaycastHit hit;
            if (!LineHit(screenPos, out hit)) return;
            // Points inside a ghost-blocked area are skipped, so lines never steer triangles the
            // tool may not touch.
            if (MeshGhoster.ToolBlockedAt(hit.point, WorldRadius())) return;
            guideLines.BeginLine(hit.point, hit.normal, hit.collider.GetComponent<MeshFilter>(),
                WorldRadius());
            lineDrawing = true;
            lastLineScreen = screenPos;
            LockCamera(true);
            return;
        }
        if (!lineDrawing) return;
        if (PointerInput.IsPressed())
        {
            if (cameraBusy)
            {
                lineDrawing = false;
                guideLines.EndLine();
                LockCamera(false);
                return;
            }
            if (Vector2.Distance(screenPos, lastLineScreen) < Mathf.Max(1f, linePointSpacingPx)) return;
            RaycastHit hit;
            if (!LineHit(screenPos, out hit)) return;
            if (MeshGhoster.ToolBlockedAt(hit.point, WorldRadius())) return;
            guideLines.AddPoint(hit.point, hit.normal, hit.collider.GetComponent<MeshFilter>(),
                WorldRadius());
            lastLineScreen = screenPos;
            return;
        }
        lineDrawing = false;
        LockCamera(false);
        if (guideLines.EndLine()) RepairAlongLines();
    }

    /// <summary>
    /// Raycast against the paint mask that only succeeds on colliders carrying a MeshFilter, since
    /// lines are stored per MeshFilter.
    /// </summary>
    private bool LineHit(Vector2 screenPos, out RaycastHit hit)
    {
        hit = new RaycastHit();
        if (viewCamera == null) return false;
        Ray ray = viewCamera.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
        if (!Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
            return false;
        return hit.collider != null && hit.collider.GetComponent<MeshFilter>() != null;
    }
    /// <summary>
    /// Marks as brushed every live triangle whose centroid lies within one brush radius of any
    /// drawn line, builds a guide field per touched part, then runs FinishStroke with quads forced.
    /// Returns the quads made, or 0 when nothing was in reach or Finish is running.
    /// </summary>
    public int RepairAlongLines()
    {
        if (guideLines == null || guideLines.lineCount == 0) return 0;
        if (bakeBack != null && bakeBack.running)
        {
            Say("PolyShave: Finish is running - wait for it to end.");
            return 0;
        }
        Bounds linesBounds;
        if (!guideLines.Bounds(out linesBounds)) return 0;
        float r = WorldRadius();
        // The line bounds grow by two radii as a cheap prefilter; the exact test is the squared
        // distance to the lines compared with reach.
        linesBounds.Expand(r * 2f);
        // Squared radius, so the check needs no square root: radius 0.05 gives 0.0025.
        float reach = r * r;
        BeginStroke();
        // BeginStroke locks the camera, but this runs after release with no drag to protect, so
        // the lock is undone at once.
        LockCamera(false);
        int within = 0;
        System.Collections.Generic.List<MeshFilter> parts = guideLines.Parts();
        for (int p = 0; p < parts.Count; p++)
        {
            MeshFilter mf = parts[p];
            if (mf == null || refused.Contains(mf)) continue;
            DecimateMeshEdit edit = EditFor(mf);
            if (edit == null) continue;
            int partTris = 0;
            for (int t = 0; t < edit.triCount; t++)
            {
                if (edit.dead[t]) continue;
                Vector3 c = (edit.world[edit.triCorner[t * 3]] + edit.world[edit.triCorner[t * 3 + 1]] +
                             edit.world[edit.triCorner[t * 3 + 2]]) / 3f;
                if (!linesBounds.Contains(c) || guideLines.DistanceSq(c) > reach) continue;
                edit.brushed[t] = true;
                partTris++;
            }
            if (partTris > 0)
                strokeGuides[mf] = guideLines.FieldFor(mf, r * Mathf.Max(1f, lineReachRadii));
            within += partTris;
        }
        lastLineRepairTris = within;
        if (within == 0)
        {
            // With nothing in reach, the edits are dropped and the stroke is finished anyway so
            // the ghosted edits end; with no edits FinishStroke records no undo step.
            strokeEdits.Clear();
            strokeActive = true;
            FinishStroke();
            Say("PolyShave Lines: no triangles within the brush of the lines - draw on the model, or raise the brush size ([ ]).");
            return 0;
        }
        // Quads are forced so the brushed triangles are re-paired even though no collapses
        // happened; finally resets the flag and the guides even if the finish throws.
        forceQuads = true;
        try
        {
            FinishStroke();
        }
        finally
        {
            forceQuads = false;
            strokeGuides.Clear();
        }
        Say("PolyShave Lines: " + guideLines.lineCount + " line" + (guideLines.lineCount == 1 ? "" : "s") +
            " - " + within.ToString("N0") + " triangles within the brush of them paired again along the lines, " +
            lastQuadsMade.ToString("N0") + " quads. Add more lines to steer it further; Ctrl+Z undoes this one; Lines off clears them.");
        Debug.Log("[PolyShaveLines] lines=" + guideLines.lineCount +
                  " points=" + guideLines.pointCount + " trianglesRepaired=" + within +
                  " quadsMade=" + lastQuadsMade +
                  " flow=" + DecimateQuadPairer.lastFlowSource +
                  " grown=" + DecimateQuadPairer.lastFlowGrown +
                  " lone=" + DecimateTriangleFixer.lastLone +
                  " ms=" + lastFinalMs.ToString("F0"));
        return lastQuadsMade;
    }
    /// <summary>
    /// A disabled tool ends its stroke and, if that started queued applying, applies every
    /// remaining dab at once instead of waiting for later frames.
    /// </summary>
    private void OnDisable()
    {
        EndStroke();
        if (applying) ApplyQueued(true);
    }

    /// <summary>
    /// Records a hit for later shaving instead of editing now. A miss returns false, which ends a
    /// stroke begun on the same press. A ghost-blocked hit returns true with nothing queued, so the
    /// stroke continues. Trail and wire reveal show where the brush has been before any triangle
    /// changes.
    /// </summary>
    public bool QueueAt(Vector2 screenPos)
    {
        if (viewCamera == null) return false;
        Ray ray = viewCamera.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
        RaycastHit hit;
        if (!Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
            return false;

        if (!strokeActive) BeginStroke();
        if (MeshGhoster.ToolBlockedAt(hit.point, WorldRadius())) return true;
        EnsureStrokeGrid(hit);
        dabQueue.Add(hit);
        queuedDabs = dabQueue.Count;
        lastDabPoint = hit.point;
        if (trail != null) trail.AddPoint(hit.point, WorldRadius());
        if (UseWireReveal()) wireReveal.RevealAround(hit.point, hit.distance, WorldRadius(), frontOnly);
        return true;
    }

    /// <summary>
    /// Drains the queue from appliedDabs within the frame budget, or fully when all is true. When
    /// the queue is empty it finishes the stroke; otherwise it refits the wire at most every
    /// applyRefitSeconds so the viewport follows the progress.
    /// </summary>
    private void ApplyQueued(bool all)
    {
        float start = Time.realtimeSinceStartup;
        while (appliedDabs < dabQueue.Count)
        {
            RaycastHit hit = dabQueue[appliedDabs++];
            // Hits whose collider has since been destroyed are skipped but still counted as
            // applied.
            if (hit.collider != null) DecimateAt(hit);
            if (!all && (Time.realtimeSinceStartup - start) * 1000f >= applyFrameBudgetMs) break;
        }
        if (appliedDabs >= dabQueue.Count)
        {
            applying = false;
            FinishStroke();
            return;
        }
        if (Time.unscaledTime >= nextApplyRefit)
        {
            nextApplyRefit = Time.unscaledTime + Mathf.Max(0f, applyRefitSeconds);
            RefitWire(false);
        }
    }
    /// <summary>
    /// Grid mode always queues, so PrepareRemesh can see the whole stroke at once.
    /// </summary>
    private bool QueueMode()
    {
        return applyOnRelease || gridMode;
    }

    /// <summary>
    /// Pre-warms the wire reveal under an idle cursor, limited to once every 0.15 s of unscaled
    /// time; hoverWarms counts warms that touched something.
    /// </summary>
    private void WarmUnderPointer(Vector2 screenPos)
    {
        if (!UseWireReveal() || viewCamera == null) return;
        if (Time.unscaledTime < nextWarm) return;
        nextWarm = Time.unscaledTime + 0.15f;
        if (IsPointerOverUI(screenPos)) return;
        Ray ray = viewCamera.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
        RaycastHit hit;
        if (!Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
            return;
        if (wireReveal.WarmAround(hit.point, WorldRadius()) > 0) hoverWarms++;
    }
    public int hoverWarms;
    private float nextWarm;
    public int undoRevealRefits;
    /// <summary>
    /// The reveal is used only when the standing wireframe overlay is absent or off.
    /// </summary>
    public bool UseWireReveal()
    {
        return wireReveal != null
               && (wireframe == null || !wireframe.IsEnabled());
    }

    /// <summary>
    /// Refits the reveal wire for every part edited this stroke, passing the corners of new or
    /// brushed faces so they can be highlighted. FinishStroke calls it with force before clearing
    /// strokeEdits; once the edits are cleared there is nothing to refit.
    /// </summary>
    private void RefitWire(bool force)
    {
        if (!UseWireReveal()) return;
        PushWireOptions();
        foreach (KeyValuePair<MeshFilter, DecimateMeshEdit> kv in strokeEdits)
        {
            DecimateMeshEdit e = kv.Value;
            if (e == null || e.mesh == null) continue;
            newCorners.Clear();
            if (showNewPolygons && e.triCorner != null && e.dead != null)
            {
                for (int t = 0; t < e.triCount; t++)
                {
                    if (e.dead[t]) continue;
                    if (!e.changed[t] && !e.brushed[t]) continue;
                    newCorners.Add(e.triCorner[t * 3]);
                    newCorners.Add(e.triCorner[t * 3 + 1]);
                    newCorners.Add(e.triCorner[t * 3 + 2]);
                }
                // Vertices at or past appendedStart were added by this edit; a negative start
                // means none were added.
                if (e.appendedStart >= 0)
                    for (int i = e.appendedStart; i < e.verts.Length; i++) newCorners.Add(i);
            }
            wireReveal.RefitMeshNow(e.mesh, force, newCorners);
        }
    }

    private void TrailAt(Vector2 screenPos)
    {
        if (trail == null || viewCamera == null) return;
        Ray ray = viewCamera.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
        RaycastHit hit;
        if (Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
            trail.AddPoint(hit.point, WorldRadius());
    }

    /// <summary>
    /// Resets every per-stroke container, counter and message, re-measures the model so size-based
    /// values are current, clears the trail and locks the camera against orbiting while dragging.
    /// </summary>
    private void BeginStroke()
    {
        strokeEdits.Clear();
        refused.Clear();
        dabQueue.Clear();
        queuedDabs = 0;
        appliedDabs = 0;
        applying = false;
        strokeActive = true;
        strokeDabs = 0;
        strokeRemoved = 0;
        strokeCollapses = 0;
        lastRefusal = "";
        refusalShownThisStroke = false;
        strokeGridSet = false;
        strokeSnaps = 0;
        strokeSizeRefused = 0;
        strokeUsedFlow = false;
        strokeRemeshed = false;
        lastRemeshReport = "";
        tooFineMessage = "";
        strokeFlowQuads = 0;
        strokeFlowKeepers = 0;
        strokeFlowFrozen = 0;
        strokeFlowConflicts = 0;
        ModelSize(true);
        if (trail != null) trail.Clear();
        LockCamera(true);
    }

    /// <summary>
    /// Immediate-mode dab: a raycast miss returns false, and any hit goes straight to DecimateAt.
    /// </summary>
    public bool DabAt(Vector2 screenPos)
    {
        if (viewCamera == null) return false;
        Ray ray = viewCamera.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
        RaycastHit hit;
        if (!Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
            return false;
        return DecimateAt(hit);
    }

    /// <summary>
    /// Shaves one dab. It resolves the part's edit, sets the front-only camera limit and runs
    /// exactly one of the grid shaver, the quad-flow shaver or the collapser. After a change it
    /// uploads, then adds the results into the stroke counters and the status bar. Returns false
    /// only when the hit has no collider; refused, skinned or blocked parts return true so the
    /// stroke keeps going.
    /// </summary>
    public bool DecimateAt(RaycastHit hit)
    {
        if (hit.collider == null) return false;
        if (!strokeActive) BeginStroke();
        if (MeshGhoster.ToolBlockedAt(hit.point, WorldRadius())) return true;
        // While queued dabs are being applied, the trail was already drawn at queue time and
        // cleared by EndStroke, so it is not redrawn.
        if (trail != null && !applying) trail.AddPoint(hit.point, WorldRadius());

        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        if (mf == null)
        {
            if (hit.collider.GetComponent<SkinnedMeshRenderer>() != null)
            {
                // Counts static parts only to tell the user whether anything on this model could
                // be shaved.
                int staticParts = CountStaticParts(hit.collider.transform);
                lastStaticParts = staticParts;
                if (staticParts > 0)
                    Refuse("skinned", "PolyShave cannot change\nan animated part.",
                           "This part is skinned: it bends with a skeleton, so it was left as it is. This model also has " +
                               staticParts + " static part" + (staticParts == 1 ? "" : "s") +
                               " (including any that ride on a bone) - " +
                               (staticParts == 1 ? "that one" : "those") + " can be shaved.");
                else
                    Refuse("skinned-all", "PolyShave cannot change\nthis model.",
                           "Every part of this model is skinned: it bends with a skeleton. PolyShave only works on static meshes, so there is nothing on this model it can change.");
            }
            return true;
        }
        // Parts refused earlier in the stroke are skipped quietly; the refusal was already
        // reported once.
        if (refused.Contains(mf)) return true;

        DecimateMeshEdit edit = EditFor(mf);
        if (edit == null) return true;

        float r = WorldRadius();
        float minCam = frontOnly ? hit.distance + r * Mathf.Max(0f, frontBandFraction) : 0f;
        Vector3 camPos = viewCamera != null ? viewCamera.transform.position : Vector3.zero;

        float t0 = Time.realtimeSinceStartup;
        float maxSide = MaxSideWorld();
        int did;
        if (gridMode)
        {
            EnsureStrokeGrid(hit);
            int snapsBefore = edit.snaps;
            did = DecimateGridShaver.Dab(edit, hit.point, r, camPos, minCam,
                strokeGridOrigin, strokeGridU, strokeGridV, strokeGridN, GridCellWorld(),
                maxFlipDegrees, borderBendDegrees, maxSide, maxPassesPerDab);
            // Snaps move vertices without removing triangles, so either change needs an upload.
            if (did > 0 || edit.snaps > snapsBefore) edit.Upload();
            // Snaps are read as the change on the edit's counter, since the edit keeps a running
            // total.
            strokeSnaps += edit.snaps - snapsBefore;
            strokeCollapses += DecimateGridShaver.lastCollapses;
            lastDabRegionTris = DecimateGridShaver.lastRegionTris;
            lastDabNewTris = DecimateGridShaver.lastPoints;
            lastDabTarget = DecimateGridShaver.lastCells;
            lastDabRefused = DecimateGridShaver.lastRefused;
        }
        else if (FlowFor(edit, hit.point, r, camPos, minCam))
        {
            did = DecimateQuadFlowShaver.Dab(edit, hit.point, r, camPos, minCam,
                maxFlipDegrees, borderBendDegrees, maxSide, maxPassesPerDab);
            if (did > 0) edit.Upload();
            NoteFlowStats();
            lastDabRegionTris = DecimateQuadFlowShaver.lastRegionTris;
            lastDabNewTris = DecimateQuadFlowShaver.lastQuads;
            lastDabTarget = DecimateQuadFlowShaver.lastKeepers;
            lastDabRefused = DecimateQuadFlowShaver.lastStuck;

        }
        else
        {
            did = DecimateCollapser.Dab(edit, hit.point, r, camPos, minCam,
                amount, lengthWeight, maxFlipDegrees, borderBendDegrees, maxPassesPerDab, maxSide);
            if (did > 0) edit.Upload();
            strokeCollapses += DecimateCollapser.lastCollapses;
            lastDabRegionTris = DecimateCollapser.lastRegionTris;
            lastDabNewTris = DecimateCollapser.lastNewTris;
            lastDabTarget = DecimateCollapser.lastTarget;
            lastDabRefused = DecimateCollapser.lastRefused;
        }
        // Read and reset after every dab, whichever shaver ran, so each max-size refusal is
        // counted once.
        strokeSizeRefused += DecimateCollapser.lastSizeRefused;
        DecimateCollapser.lastSizeRefused = 0;
        lastDabMs = (Time.realtimeSinceStartup - t0) * 1000f;
        strokeDabs++;
        strokeRemoved += did;
        lastDabPoint = hit.point;
        lastDabRemoved = did;
        lastMeshTris = edit.liveTris;
        if (gridMode)
        {
            if (did > 0 || DecimateGridShaver.lastSnapped > 0)
                Say("PolyShave Grid: -" + did + " triangles, " + DecimateGridShaver.lastSnapped +
                    " points onto the grid (" + DecimateGridShaver.lastCells + " cells under the brush). Mesh: " +
                    edit.liveTris.ToString("N0") + " triangles.");
            else
                Say("PolyShave Grid: nothing more can move here - the mesh is already this coarse, or borders, creases and folds are kept.");
        }
        else if (did > 0)
            Say("PolyShave: -" + did + " triangles under the brush (" + lastDabRegionTris +
                " were inside). Mesh: " + edit.liveTris.ToString("N0") + " triangles.");
        else if (lastDabTarget > 0)
            Say("PolyShave: nothing more can go here without damaging the surface (borders, creases and folds are kept).");
        return true;
    }

    /// <summary>
    /// Returns the part's edit for this stroke, building it on first use. A part whose ghost record
    /// does not fit, or whose edit reports invalid, goes into refused with a refusal message and
    /// yields null. A valid new edit is snapshotted into originalStore unless an external caller
    /// asked to skip that.
    /// </summary>
    private DecimateMeshEdit EditFor(MeshFilter mf)
    {
        DecimateMeshEdit e;
        if (strokeEdits.TryGetValue(mf, out e)) return e;

        if (ghoster != null && mf.sharedMesh != null
            && !ghoster.BeginGhostedEdit(mf.sharedMesh, mf.gameObject))
        {
            refused.Add(mf);
            Refuse("ghosted", "PolyShave cannot change\nthis ghosted part.",
                   "The ghost record of this part does not fit its mesh (" +
                   ghoster.lastGhostedEdit + "). Restore the ghost, then shave it.");
            return null;
        }
        float t0 = Time.realtimeSinceStartup;
        e = new DecimateMeshEdit(mf);
        lastBuildMs = (Time.realtimeSinceStartup - t0) * 1000f;
        if (!e.Valid)
        {
            // The ghosted edit opened above is ended before refusing, so an invalid part is not
            // left open.
            if (ghoster != null) ghoster.EndGhostedEdit(mf.sharedMesh, mf.gameObject);
            refused.Add(mf);
            Refuse(e.invalidReason, "PolyShave cannot change\nthis part.",
                   "Reason: " + e.invalidReason + ". The part was left as it is.");
            return null;
        }
        strokeEdits[mf] = e;
        if (originalStore != null && !externalSkipSnapshot) originalStore.Snapshot(mf);
        return e;
    }

    /// <summary>
    /// Ends a stroke. When no queued dab has run yet, the grid and quad-flow batch steps take their
    /// share of the queue first. If dabs remain, it starts the time-sliced drain, unlocks the
    /// camera and returns; ApplyQueued calls FinishStroke once the queue empties. Otherwise it
    /// finishes now, as when PrepareRemesh handled every hit.
    /// </summary>
    public void EndStroke()
    {
        if (!strokeActive) return;
        if (!applying && appliedDabs == 0 && dabQueue.Count > 0)
        {
            PrepareRemesh();
            PrepareQuadFlow();
        }
        if (appliedDabs < dabQueue.Count)
        {
            if (!applying)
            {
                applying = true;
                LockCamera(false);
                if (trail != null) trail.Clear();
                nextApplyRefit = 0f;
                Say("PolyShave: shaving " + dabQueue.Count + " dab" + (dabQueue.Count == 1 ? "" : "s") + "...");
            }
            return;
        }
        FinishStroke();
    }

    /// <summary>
    /// Commits the stroke. Each edit is given a final upload with quad pairing and texture keeping,
    /// then a before/after record (with ghost data) is built and collider, paint raycast data and
    /// wireframe are refreshed. After the loop one undo step covering every part is added and the
    /// project is marked changed. With no records it returns right after clean-up, so an empty
    /// stroke leaves no undo step.
    /// </summary>
    public void FinishStroke()
    {
        if (!strokeActive) return;
        strokeActive = false;
        applying = false;
        dabQueue.Clear();
        LockCamera(false);
        if (trail != null) trail.Clear();

        System.Collections.Generic.List<DecimateRecord> records
            = new System.Collections.Generic.List<DecimateRecord>();
        System.Collections.Generic.List<DecimateUvPatchUndo> texUndos
            = new System.Collections.Generic.List<DecimateUvPatchUndo>();
        int beforeTotal = 0;
        int afterTotal = 0;
        // The UV keeper and patcher read these static switches during FinalUpload, so they are set
        // here, before any part is uploaded.
        DecimateUvKeeper.enabled = keepTexture;
        DecimateUvPatcher.enabled = keepTexture && uvPatchWriter != null;
        DecimateUvPatcher.canvasSize = uvPatchWriter != null
            ? new DecimateUvPatcher.CanvasSizeFor(uvPatchWriter.CanvasSize) : null;
        lastKeepFaces = 0;
        lastKeepKept = 0;
        lastKeepRepacked = 0;
        lastKeepExtended = 0;
        lastKeepCharts = 0;
        lastKeepTexels = 0;
        lastKeepLayers = 0;
        lastKeepMs = 0f;
        strokeWantsWireFall = true;
        wireFallBoundsSet = false;
        foreach (KeyValuePair<MeshFilter, DecimateMeshEdit> kv in strokeEdits)
        {
            DecimateMeshEdit e = kv.Value;
            if (e == null || !e.Valid) continue;
            // Because makeQuads is normally true, almost every opened edit counts as changed; with
            // quads off, an untouched part (no collapses, snaps or triangle change) is skipped and
            // gets no record.
            bool changed = e.collapses != 0 || e.snaps != 0 || makeQuads
                           || forceQuads
                           || e.liveTris != e.startTris || strokeRemeshed;
            if (changed)
            {
                DecimateQuadPairer.fallbackQuality = quadFallbackSquareness;
                DecimateQuadPairer.augmentDepth = quadAugmentDepth;
                DecimateQuadPairer.lastResort = quadLastResort;
                DecimateQuadPairer.lastResortBendDegrees = quadLastResortBendDegrees;
                DecimateQuadPairer.lastResortMinCorner = quadLastResortMinCorner;
                DecimateQuadPairer.lastResortMaxCorner = quadLastResortMaxCorner;
                DecimateQuadPairer.lastResortAugmentDepth = quadLastResortAugmentDepth;
                DecimateQuadPairer.fixLoneTriangles = fixLoneTriangles;
                DecimateTriangleFixer.maxPathFaces = Mathf.Max(0, fixMaxPathFaces);
                DecimateFlowField guide;
                bool guided = strokeGuides.TryGetValue(e.filter, out guide);
                // Automatic flow repair applies only to a plain quads stroke with Reduce 0 and no
                // collapses, outside grid, remesh and forced modes.
                bool autoRepair = autoFlowRepair && makeQuads && !forceQuads && !gridMode
                    && !strokeRemeshed && e.collapses == 0 && amount <= 0f;
                DecimateQuadPairer.guide = guided ? guide : null;
                // Guided parts get flow repair and dissolving of brushed triangles only from the
                // drawn lines; the static guide settings are cleared in finally so the next part
                // or stroke does not inherit them.
                DecimateQuadPairer.flowRepair = autoRepair || (guided && autoFlowRepair);
                DecimateQuadPairer.flowDissolveBrushed = autoRepair || guided;
                float t0 = Time.realtimeSinceStartup;
                try
                {
                    // Pairing is requested when quads are on, the grid rebuilt the patch or a
                    // caller forced it.
                    e.FinalUpload(makeQuads || strokeRemeshed || forceQuads, quadMaxBendDegrees, quadMinSquareness);
                }
                finally
                {
                    DecimateQuadPairer.guide = null;
                    DecimateQuadPairer.flowRepair = false;
                    DecimateQuadPairer.flowDissolveBrushed = false;
                }
                lastFinalMs = (Time.realtimeSinceStartup - t0) * 1000f;
                lastKeepFaces += DecimateUvKeeper.lastFaces;
                lastKeepKept += DecimateUvKeeper.lastKeptFaces;
                lastKeepRepacked += DecimateUvKeeper.lastRepackFaces;
                lastKeepExtended += DecimateUvKeeper.lastExtendedFaces;
                lastKeepCharts += DecimateUvPatcher.lastCharts;
                lastKeepTexels += DecimateUvPatcher.lastTexels;
                lastKeepMs += DecimateUvKeeper.lastMs;
                if (keepTexture && uvPatchWriter != null && e.uvPatches.Count > 0)
                {
                    DecimateUvPatchUndo patchUndo = uvPatchWriter.Write(e.filter, e.uvPatches);
                    if (patchUndo != null) texUndos.Add(patchUndo);
                    lastKeepLayers += uvPatchWriter.lastLayersWritten;
                    lastKeepMs += uvPatchWriter.lastMs;
                }

                // Overwritten per part, so after several parts these hold the last part's quad
                // counts, which the messages report.
                lastQuadsMade = e.quadsMade;
                lastPolygonsKept = e.quadsKept;
                LogStroke(e);

                DecimateRecord rec = e.BuildRecord();
                if (ghoster != null && e.mesh != null)
                {
                    // Ghost-hidden triangles and sizes are stored with the record so undo can
                    // merge them back into the submeshes.
                    rec.ghostTris = ghoster.OpenEditHiddenTris(e.mesh);
                    rec.ghostSizes = ghoster.OpenEditHiddenSizes(e.mesh);
                }
                records.Add(rec);
                beforeTotal += rec.beforeTriCount;
                afterTotal += rec.afterTriCount;
                Renderer rend = e.filter != null ? e.filter.GetComponent<Renderer>() : null;
                if (rend != null)
                {
                    if (!wireFallBoundsSet)
                    {
                        wireFallBounds = rend.bounds;
                        wireFallBoundsSet = true;
                    }
                    else wireFallBounds.Encapsulate(rend.bounds);
                }
                // Region bounds exist only for this RefreshDerived call and are cleared right
                // after.
                regionBoundsSet = StrokeBounds(e, out regionBounds);
                RefreshDerived(e.filter, e.mesh);
                regionBoundsSet = false;
            }
        }
        strokeWantsWireFall = false;
        if (ghoster != null) ghoster.EndAllGhostedEdits();
        // Runs before strokeEdits is cleared, because the refit walks those edits.
        RefitWire(true);
        strokeEdits.Clear();

        if (records.Count == 0) return;
        if (paintEngine != null && paintEngine.undoJournal != null)
        {
            // The first action restores the before state of every record and texture patch, the
            // second the after state; both reuse the lists captured here, so one Ctrl+Z covers the
            // whole stroke.
            paintEngine.undoJournal.AddObjectStep(new UndoObjectStep("decimate",
                () => { ApplyRecords(records, false); ApplyTexUndos(texUndos, false); },
                () => { ApplyRecords(records, true); ApplyTexUndos(texUndos, true); }));
            stepsRecorded++;
        }
        MarkProjectChanged();
        if (tooFineMessage.Length > 0 && !strokeRemeshed)
        {
            Say(tooFineMessage);
        }
        else
        {
            // Percent of triangles removed over the parts touched, e.g. 10,000 down to 7,500 gives
            // 25.
            int pct = beforeTotal > 0 ? Mathf.RoundToInt(100f * (beforeTotal - afterTotal) / beforeTotal) : 0;
            if (beforeTotal == afterTotal)
                Say("PolyShave: rebuilt the brushed area - " + lastQuadsMade.ToString("N0") +
                    " quads made, no triangles removed. Ctrl+Z undoes the whole stroke.");
            else if (strokeRemeshed)
                Say("PolyShave Grid: " + lastRemeshReport + ". " +
                    beforeTotal.ToString("N0") + " -> " + afterTotal.ToString("N0") +
                    " triangles. Ctrl+Z undoes the whole stroke.");
            else
                Say("PolyShave" + (strokeUsedFlow ? " (Quad Flow: every other edge loop removed, quad directions kept)" : "") +
                    ": " + beforeTotal.ToString("N0") + " -> " + afterTotal.ToString("N0") +
                    " triangles (-" + pct + "% of the part) in " + strokeDabs + " dab" +
                    (strokeDabs == 1 ? "" : "s") +
                    (makeQuads ? ", " + lastQuadsMade.ToString("N0") + " quads made" : "") +
                    ". Ctrl+Z undoes the whole stroke.");
        }
    }

    /// <summary>
    /// Applies each texture patch undo in order, in the before or after direction.
    /// </summary>
    public void ApplyTexUndos(System.Collections.Generic.List<DecimateUvPatchUndo> undos, bool after)
    {
        if (undos == null || uvPatchWriter == null) return;
        for (int i = 0; i < undos.Count; i++) uvPatchWriter.ApplyUndo(undos[i], after);
    }

    /// <summary>
    /// Writes one diagnostic line for a finished part, reading the static counters the pairer,
    /// fixer, UV keeper, patcher and remesher left from that part's final upload. mapped counts
    /// submeshes that have a source-polygon record.
    /// </summary>
    private void LogStroke(DecimateMeshEdit edit)
    {
        if (!logStrokes || edit == null) return;
        int mapped = 0;
        for (int s = 0; s < edit.subCount; s++)
            if (SourcePolygons.ForRendererObject(edit.filter.gameObject, edit.mesh, s) != null) mapped++;
        Debug.Log("[Decimate] part=" + edit.filter.name +
                  " tris " + edit.startTris + "->" + edit.liveTris +
                  " collapses=" + edit.collapses +
                  " quadsMode=" + makeQuads +
                  " pool=" + DecimateQuadPairer.lastPoolTris +
                  " neighbourPairs=" + DecimateQuadPairer.lastPairsTried +
                  " scored=" + DecimateQuadPairer.lastPairsScored +
                  " rejBend=" + DecimateQuadPairer.lastRejBend +
                  " rejConvex=" + DecimateQuadPairer.lastRejConvex +
                  " rejSquare=" + DecimateQuadPairer.lastRejSquare +
                  " rejOther=" + DecimateQuadPairer.lastRejOther +
                  " quadsMade=" + edit.quadsMade +
                  " pass1=" + DecimateQuadPairer.lastPass1 +
                  " pass2=" + DecimateQuadPairer.lastPass2 +
                  " augmented=" + DecimateQuadPairer.lastAugmented +
                  " looseDirect=" + DecimateQuadPairer.lastLooseDirect +
                  " looseChains=" + DecimateQuadPairer.lastLooseChains +
                  " flow=" + (DecimateQuadPairer.lastFlowSource.Length > 0 ? DecimateQuadPairer.lastFlowSource : "none") +
                  " flowGrown=" + DecimateQuadPairer.lastFlowGrown +
                  " flowTrials=" + DecimateQuadPairer.lastFlowTrials +
                  " stitched=" + DecimateQuadPairer.lastStitched +
                  " fix=" + fixLoneTriangles +
                  " lone=" + DecimateTriangleFixer.lastLone +
                  " fixedPairs=" + DecimateTriangleFixer.lastFixedPairs +
                  " fixedBorder=" + DecimateTriangleFixer.lastFixedBorder +
                  " fixFailed=" + DecimateTriangleFixer.lastFailed +
                  " fixNewPoints=" + DecimateTriangleFixer.lastNewPoints +
                  " fixNewQuads=" + DecimateTriangleFixer.lastNewQuads +
                  " facesRebuilt=" + DecimateTriangleFixer.lastFacesRebuilt +
                  " grid=" + gridMode +
                  (gridMode ? " cellPct=" + gridCellPct + " cell=" + GridCellWorld().ToString("G4") +
                   " snaps=" + strokeSnaps : "") +
                  " keepTex=" + keepTexture +
                  " keepFaces=" + DecimateUvKeeper.lastFaces +
                  " kept=" + DecimateUvKeeper.lastKeptFaces +
                  " repacked=" + DecimateUvKeeper.lastRepackFaces +
                  " extended=" + DecimateUvKeeper.lastExtendedFaces +
                  " charts=" + DecimateUvPatcher.lastCharts +
                  " texels=" + DecimateUvPatcher.lastTexels +
                  " texScale=" + DecimateUvPatcher.lastScale.ToString("F0") +
                  " shrinks=" + DecimateUvPatcher.lastShrinks +
                  " uvCopies=" + DecimateUvKeeper.lastCopies +
                  " islands=" + DecimateUvKeeper.lastIslands +
                  " keepMs=" + DecimateUvKeeper.lastMs.ToString("F0") +
                  " [build=" + DecimateUvKeeper.lastBuildMs.ToString("F0") +
                  " match=" + DecimateUvKeeper.lastMatchMs.ToString("F0") +
                  " patch=" + DecimateUvKeeper.lastPatchMs.ToString("F0") +
                  " pack=" + DecimateUvPatcher.lastPackMs.ToString("F0") +
                  " write=" + DecimateUvKeeper.lastWriteMs.ToString("F0") +
                  " skippedScans=" + DecimateUvPatcher.lastSkippedScans + "]" +
                  " newRepack=" + DecimateUvKeeper.lastNewRepack +
                  " collapseRepack=" + DecimateUvKeeper.lastCollapseRepack +
                  " unplaced=" + DecimateUvPatcher.lastUnplacedFaces +
                  " noCanvas=" + DecimateUvPatcher.lastNoCanvas +
                  " freeShare=" + DecimateUvPatcher.lastFreeShare.ToString("F2") +
                  " occSkipped=" + DecimateUvPatcher.lastOccSkipped +
                  " maxSizePct=" + maxSizePct +
                  " maxSide=" + MaxSideWorld().ToString("G4") +
                  " sizeRefused=" + strokeSizeRefused +
                  " modelSize=" + lastModelSize.ToString("G4") +
                  " quadFlow=" + strokeUsedFlow +
                  " quadShare=" + lastQuadShare.ToString("F2") +
                  (strokeUsedFlow
                      ? " flowQuads=" + strokeFlowQuads +
                        " flowKeepers=" + strokeFlowKeepers +
                        " flowFrozen=" + strokeFlowFrozen +
                        " flowConflicts=" + strokeFlowConflicts
                      : "") +
                  " resplit=" + DecimateTriangleFixer.lastResplit +
                  " fanned=" + DecimateTriangleFixer.lastFanned +
                  " foldRefused=" + DecimateTriangleFixer.lastFoldRefused +
                  " fixRejected=" + DecimateTriangleFixer.lastRejected +
                  " remeshed=" + strokeRemeshed +
                  (gridMode
                      ? " remesh='" + lastRemeshReport + "'" +
                        " patchTris=" + DecimateRemesher.lastPatchTris +
                        " outline=" + DecimateRemesher.lastOuterPoints +
                        " gridOutline=" + DecimateRemesher.lastInnerPoints +
                        " cells=" + DecimateRemesher.lastCells +
                        " band=" + DecimateRemesher.lastBandTris +
                        " bandQuads=" + DecimateRemesher.lastBandQuads +
                        " bandFallback=" + DecimateRemesher.lastBandFallback +
                        (DecimateRemesher.lastBandWhy.Length > 0
                            ? " bandWhy='" + DecimateRemesher.lastBandWhy + "'" : "") +
                        " flowStrength=" + DecimateRemesher.lastFlowStrength.ToString("F2") +
                        " lockedCells=" + DecimateRemesher.lastLockedCells +
                        " lockErr=" + DecimateRemesher.lastLockError.ToString("F3") +
                        " gridShare=" + DecimateRemesher.lastGridShare.ToString("F2") +
                        " tooCoarse=" + DecimateRemesher.lastTooCoarse +
                        " bandCells=" + DecimateRemesher.lastBandCells.ToString("F2") +
                        " unrollIters=" + DecimatePatchFlattener.lastIterations
                      : "") +
                  " verts=" + edit.verts.Length +
                  " polygonsKept=" + edit.quadsKept +
                  " record=" + (edit.polyRecord != null
                      ? edit.polyRecord.polygonFaceCount + " polys"
                      : "none") +
                  " recordVisibleSubmeshes=" + mapped + "/" + edit.subCount +
                  " wireframeOn=" + (wireframe != null && wireframe.IsEnabled()) +
                  " minSquare=" + quadMinSquareness + " maxBend=" + quadMaxBendDegrees +
                  " finalMs=" + lastFinalMs.ToString("F1") +
                  " [upload=" + edit.msUpload.ToString("F0") +
                  " order=" + edit.msOrder.ToString("F0") +
                  " (prep=" + DecimateQuadPairer.msPrep.ToString("F0") +
                  " score=" + DecimateQuadPairer.msScore.ToString("F0") +
                  " match=" + DecimateQuadPairer.msMatch.ToString("F0") +
                  " augment=" + DecimateQuadPairer.msAugment.ToString("F0") +
                  " emit=" + DecimateQuadPairer.msEmit.ToString("F0") + ")" +
                  " setTris=" + edit.msSetTris.ToString("F0") +
                  " record=" + edit.msRecord.ToString("F0") + "]" +
                  " dabs=" + strokeDabs +
                  " radius=" + WorldRadius().ToString("G4") +
                  " lastDabRegionTris=" + lastDabRegionTris +
                  " partSize=" + (edit.filter != null && edit.filter.GetComponent<Renderer>() != null
                      ? edit.filter.GetComponent<Renderer>().bounds.size.ToString("G4") : "?") +
                  " buildMs=" + lastBuildMs.ToString("F0"));
    }

    /// <summary>
    /// Replays records for undo (after false) or redo (after true). It writes only the recorded
    /// vertex indices, the attributes the record holds, and per-submesh triangles merged with ghost
    /// triangles, then re-applies source polygons and refreshes everything derived. A record whose
    /// part now shows a different mesh, or whose ghost check fails, is skipped.
    /// </summary>
    public void ApplyRecords(System.Collections.Generic.List<DecimateRecord> records, bool after)
    {
        if (records == null) return;
        for (int i = 0; i < records.Count; i++)
        {
            DecimateRecord rec = records[i];
            if (rec == null || rec.filter == null || rec.mesh == null) continue;
            if (rec.filter.sharedMesh != rec.mesh) continue;
            Mesh m = rec.mesh;
            if (ghoster != null
                && !ghoster.BeginGhostedEdit(m, rec.filter.gameObject))
            {
                Say("PolyShave undo skipped: the ghost record of that part does not fit it. Restore the ghost first.");
                continue;
            }
            Vector3[] verts = m.vertices;
            Vector3[] pos = after ? rec.afterPos : rec.beforePos;
            for (int k = 0; k < rec.indices.Length; k++)
            {
                int vi = rec.indices[k];
                // Indices outside the current vertex array are ignored, so a record never writes
                // past the end.
                if (vi >= 0 && vi < verts.Length) verts[vi] = pos[k];
            }
            m.vertices = verts;
            Vector3[] nrm = after ? rec.afterNrm : rec.beforeNrm;
            if (nrm != null)
            {
                Vector3[] ns = m.normals;
                // Normals are written only when the mesh has a full normal array to write into.
                if (ns != null && ns.Length == verts.Length)
                {
                    for (int k = 0; k < rec.indices.Length; k++)
                    {
                        int vi = rec.indices[k];
                        if (vi >= 0 && vi < ns.Length) ns[vi] = nrm[k];
                    }
                    m.normals = ns;
                }
            }
            if (rec.beforeUv != null) WriteAttr(m, rec, after, 0);
            if (rec.beforeTan != null) WriteAttr(m, rec, after, 1);
            if (rec.beforeCol != null) WriteAttr(m, rec, after, 2);
            int[][] tris = after ? rec.afterTris : rec.beforeTris;
            // Vertex count read after positions are written; ghost triangle indices are laid out
            // against it.
            int ghostVerts = m.vertexCount;
            // Triangles are set only when the submesh count still matches the record, so the two
            // index layouts agree.
            if (tris != null && tris.Length == m.subMeshCount)
            {
                for (int s = 0; s < tris.Length; s++)
                    m.SetTriangles(MeshGhoster.WithGhosted(tris[s], rec.ghostTris, s, ghostVerts), s, false);
            }
            m.RecalculateBounds();
            if (rec.polyRecord != null)
                DecimateSourcePolygons.Apply(rec.polyRecord, m,
                    MeshGhoster.WithGhostedSizes(after ? rec.afterSizes : rec.beforeSizes, tris,
                        rec.ghostTris, rec.ghostSizes, ghostVerts));
            RefreshDerived(rec.filter, m);
            RefitRevealAfterUndo(m);
        }
        MarkProjectChanged();
    }

    /// <summary>
    /// Refits the reveal wire after undo or redo with the falling animation briefly off, so undoing
    /// does not play the shave effect, then restores the setting.
    /// </summary>
    private void RefitRevealAfterUndo(Mesh mesh)
    {
        if (mesh == null || !UseWireReveal()) return;
        WireRevealFallingLines f = wireReveal.falling;
        bool oldAnimate = f != null && f.animateSimplify;
        if (f != null) f.animateSimplify = false;
        wireReveal.RefitMeshNow(mesh, true);
        if (f != null) f.animateSimplify = oldAnimate;
        undoRevealRefits++;
    }

    /// <summary>
    /// Writes one attribute for the recorded indices: 0 is UVs, 1 tangents, 2 colours. A mesh whose
    /// array for it is missing or not one entry per vertex is left alone.
    /// </summary>
    private static void WriteAttr(Mesh m, DecimateRecord rec, bool after, int which)
    {
        int n = m.vertexCount;
        if (which == 0)
        {
            Vector2[] cur = m.uv;
            if (cur == null || cur.Length != n) return;
            Vector2[] src = after ? rec.afterUv : rec.beforeUv;
            for (int k = 0; k < rec.indices.Length; k++)
                if (rec.indices[k] < n) cur[rec.indices[k]] = src[k];
            m.uv = cur;
        }
        else if (which == 1)
        {
            Vector4[] cur = m.tangents;
            if (cur == null || cur.Length != n) return;
            Vector4[] src = after ? rec.afterTan : rec.beforeTan;
            for (int k = 0; k < rec.indices.Length; k++)
                if (rec.indices[k] < n) cur[rec.indices[k]] = src[k];
            m.tangents = cur;
        }
        else
        {
            Color[] cur = m.colors;
            if (cur == null || cur.Length != n) return;
            Color[] src = after ? rec.afterCol : rec.beforeCol;
            for (int k = 0; k < rec.indices.Length; k++)
                if (rec.indices[k] < n) cur[rec.indices[k]] = src[k];
            m.colors = cur;
        }
    }

    /// <summary>
    /// Brings everything derived from the mesh up to date: ends the ghosted edit, recooks the
    /// collider, refreshes the paint raycast data, notes moved vertices and rebuilds the wireframe.
    /// During a stroke the wireframe reports removed segments to OnWireSwapped; with region bounds
    /// only that region is rebuilt.
    /// </summary>
    public void RefreshDerived(MeshFilter mf, Mesh mesh)
    {
        if (mf == null || mesh == null) return;
        if (ghoster != null) ghoster.EndGhostedEdit(mesh, mf.gameObject);
        MeshCollider mc = mf.GetComponent<MeshCollider>();
        if (mc != null)
        {
            Mesh old = mc.sharedMesh;
            // A collider sharing this mesh, or with none, cooks the edited mesh directly.
            if (old == null || old == mesh)
            {
                CookCollider(mc, mesh);
            }
            else if (old.isReadable && old.vertexCount <= mesh.vertexCount && old.subMeshCount == mesh.subMeshCount)
            {
                // A collider with its own readable mesh receives a copy of the new geometry, but
                // only when that mesh has no more vertices and the same submesh count; any other
                // collider mesh is left as it is.
                if (old.indexFormat != mesh.indexFormat) old.indexFormat = mesh.indexFormat;
                old.vertices = mesh.vertices;
                for (int s = 0; s < mesh.subMeshCount; s++)
                    old.SetTriangles(mesh.GetTriangles(s), s, false);
                old.RecalculateBounds();
                CookCollider(mc, old);
            }
        }
        XDPaint.Controllers.RaycastController rc = XDPaint.Utils.Singleton<XDPaint.Controllers.RaycastController>.Instance;
        lastXdPaintRefreshes = rc != null ? rc.JalnoNorRefreshVertices(mf.transform, mesh) : 0;
        if (rc != null) rc.JalnoNorRefreshUVs(mf.transform, mesh);
        if (ghoster != null) ghoster.NoteVerticesMoved(mesh);
        if (wireframe != null)
        {
            bool wfActive = wireframe.IsEnabled();
            if (wfActive)
            {
                var swap = strokeWantsWireFall ? new System.Action<System.Collections.Generic.List<Vector3>, System.Collections.Generic.List<Vector3>>(OnWireSwapped) : null;
                if (regionBoundsSet)
                    wireframe.RebuildRegion(mesh, regionBounds, swap);
                else
                    wireframe.RebuildKeepingOld(swap);
            }
            else wireframe.HandlePoseRebuilt();
        }
        if (uvSeams != null) uvSeams.HandlePoseRebuilt();
    }

    /// <summary>
    /// Cooks through the baker when one is present, counting the bake as pending until its
    /// callback; otherwise it sets the paint target options and reassigns synchronously.
    /// </summary>
    private void CookCollider(MeshCollider mc, Mesh m)
    {
        if (colliderBaker != null)
        {
            pendingColliderBakes++;
            colliderBaker.BakeSingleCollider(mc, m, () =>
            {
                pendingColliderBakes = Mathf.Max(0, pendingColliderBakes - 1);
            });
        }
        else
        {
            ColliderBaker.ApplyPaintTargetOptions(mc);
            // sharedMesh is cleared before reassigning, so the collider takes the edited mesh
            // again even though the reference is the same.
            mc.sharedMesh = null;
            mc.sharedMesh = m;
        }
    }

    /// <summary>
    /// Flags the project's assets as changed and, when export tracking exists, marks the export out
    /// of date with a reason.
    /// </summary>
    private void MarkProjectChanged()
    {
        if (projectManager == null) return;
        projectManager.MarkAssetsDirty();
        if (projectManager.exportDirty != null)
            projectManager.exportDirty.MarkDirty("PolyShave changed the model's polygons");
    }

    /// <summary>
    /// Takes the endpoint lists of wire segments removed by a rebuild and animates a random subset
    /// of them falling. The pairs run over the shorter list. They are grouped by line kind when the
    /// wireframe's kind list matches in length, and merged into one group when colouring by face
    /// type is off. One spawn is made per non-empty group.
    /// </summary>
    public void OnWireSwapped(System.Collections.Generic.List<Vector3> removedA,
                              System.Collections.Generic.List<Vector3> removedB)
    {
        int n = removedA != null && removedB != null ? Mathf.Min(removedA.Count, removedB.Count) : 0;
        lastWireRemoved = n;
        lastWireFallen = 0;
        if (n == 0 || !animateReduction) return;
        if (wireReveal == null || wireReveal.falling == null) return;
        // Example: 40 removed gives ceil(12) = 12; 5 removed gives 2, raised to min(5, 12) = 5;
        // 1000 removed gives 300, capped at 150. The count never exceeds n.
        int chosen = Mathf.CeilToInt(n * Mathf.Clamp01(wireFallShare));
        chosen = Mathf.Max(chosen, Mathf.Min(n, wireFallMin));
        chosen = Mathf.Min(chosen, Mathf.Max(1, wireFallMax));
        chosen = Mathf.Min(chosen, n);
        int[] order = new int[n];
        for (int i = 0; i < n; i++) order[i] = i;
        var kinds = wireframe != null ? wireframe.lastRemovedKinds : null;
        bool hasKinds = kinds != null && kinds.Count == n;
        var groupsA = new System.Collections.Generic.List<Vector3>[3];
        var groupsB = new System.Collections.Generic.List<Vector3>[3];
        for (int k = 0; k < 3; k++)
        {
            groupsA[k] = new System.Collections.Generic.List<Vector3>();
            groupsB[k] = new System.Collections.Generic.List<Vector3>();
        }
        Vector3 fallback = Vector3.zero;
        for (int i = 0; i < chosen; i++)
        {
            // Partial Fisher-Yates shuffle: each pick swaps a random remaining index into place,
            // so the chosen segments are distinct.
            int j = UnityEngine.Random.Range(i, n);
            int t = order[i]; order[i] = order[j]; order[j] = t;
            int seg = order[i];
            int kind = hasKinds ? Mathf.Clamp((int)kinds[seg], 0, 2) : 0;
            groupsA[kind].Add(removedA[seg]);
            groupsB[kind].Add(removedB[seg]);
            // The first chosen segment's start is the fall centre when no part bounds were
            // gathered.
            if (i == 0) fallback = removedA[seg];
        }
        Bounds b = wireFallBoundsSet ? wireFallBounds : new Bounds(fallback, Vector3.one);
        if (wireframe == null || !wireframe.colorByFaceType)
        {
            for (int k = 1; k < 3; k++)
            {
                groupsA[0].AddRange(groupsA[k]);
                groupsB[0].AddRange(groupsB[k]);
                groupsA[k].Clear();
                groupsB[k].Clear();
            }
        }
        lastWireFallColors = 0;
        for (int k = 0; k < 3; k++)
        {
            if (groupsA[k].Count == 0) continue;
            Color c = wireframe != null ? wireframe.ColorOfLineKind((byte)k) : Color.black;
            wireReveal.falling.Spawn(groupsA[k], groupsB[k], c,
                b.center, b.size.magnitude);
            lastWireFallColors++;
        }
        lastWireFallen = chosen;
    }
    /// <summary>
    /// Counts shaveable parts for the skinned-part message: MeshFilters with a mesh, a collider and
    /// an enabled renderer, under the current model when the hit lies inside it, else under the
    /// hit's root.
    /// </summary>
    public int CountStaticParts(Transform hitTransform)
    {
        if (hitTransform == null) return 0;
        Transform root = hitTransform.root;
        ModelImporter importer = FindObjectOfType<ModelImporter>(true);
        if (importer != null && importer.currentModel != null
            && hitTransform.IsChildOf(importer.currentModel.transform))
            root = importer.currentModel.transform;
        int n = 0;
        MeshFilter[] all = root.GetComponentsInChildren<MeshFilter>(false);
        for (int i = 0; i < all.Length; i++)
        {
            MeshFilter f = all[i];
            if (f == null || f.sharedMesh == null) continue;
            if (f.GetComponent<Collider>() == null) continue;
            Renderer r = f.GetComponent<Renderer>();
            if (r == null || !r.enabled) continue;
            n++;
        }
        return n;
    }

    /// <summary>
    /// Records the reason and always writes the status bar, but opens the dialog only for the first
    /// refusal of a stroke.
    /// </summary>
    private void Refuse(string reason, string title, string message)
    {
        lastRefusal = reason;
        Say("PolyShave: " + title.Replace("\n", " ") + " " + message);
        if (refusalShownThisStroke) return;
        refusalShownThisStroke = true;
        if (refusalDialog != null) refusalDialog.Show(title, message);
    }
    public int lastStaticParts = -1;
    public string lastRefusal = "";

    /// <summary>
    /// One edit per part for the current stroke; filled by EditFor, cleared by BeginStroke,
    /// FinishStroke and ExternalCancel.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<MeshFilter, DecimateMeshEdit> strokeEdits
        = new System.Collections.Generic.Dictionary<MeshFilter, DecimateMeshEdit>();

    /// <summary>
    /// Parts that failed EditFor this stroke, so later dabs skip them instead of retrying; cleared
    /// by BeginStroke.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<MeshFilter> refused
        = new System.Collections.Generic.HashSet<MeshFilter>();
    /// <summary>
    /// Chooses what Quad Everything changes. In paint mode it is the single submesh selected in
    /// Meshes, refused if none is selected or it is hidden; otherwise every surface of the model.
    /// Returns false with a reason in label when there is no target.
    /// </summary>
    public bool QuadEverythingTarget(
        System.Collections.Generic.List<GameObject> owners,
        System.Collections.Generic.List<int> subs, out string label)
    {
        owners.Clear();
        subs.Clear();
        label = "";
        ModelSurfaceList list = ModelSurfaceList.Get(gameObject);
        if (list == null || !CanShaveNow())
        {
            label = "Load a model first.";
            return false;
        }
        list.Refresh();
        if (list.owners.Count == 0)
        {
            label = "This model has no surfaces to change.";
            return false;
        }
        if (list.fromPaint)
        {
            if (submeshSelection == null)
                submeshSelection = FindObjectOfType<SubmeshSelectionController>(true);
            int sel = submeshSelection != null ? submeshSelection.SelectedIndex : 0;
            if (sel < 0 || sel >= list.owners.Count || list.owners[sel] == null)
            {
                label = "Select a part in Meshes first.";
                return false;
            }
            SubmeshVisibilityController vis = paintEngine != null
                ? paintEngine.submeshVisibility : null;
            if (vis != null && vis.IsSubmeshHidden(sel))
            {
                label = "The selected part is hidden - show it first (Meshes eye).";
                return false;
            }
            owners.Add(list.owners[sel]);
            subs.Add(list.submeshes[sel]);
            label = "the selected part, " + list.owners[sel].name +
                    (list.submeshes[sel] > 0 ? " (surface " + (list.submeshes[sel] + 1) + ")" : "");
            return true;
        }
        for (int i = 0; i < list.owners.Count; i++)
            if (list.owners[i] != null) { owners.Add(list.owners[i]); subs.Add(list.submeshes[i]); }
        label = "the whole model (" + owners.Count + " surface" + (owners.Count == 1 ? "" : "s") +
                " - a model with no UVs has no part selection)";
        return owners.Count > 0;
    }
    /// <summary>
    /// Re-pairs every live triangle of the target submeshes into quads as one undoable step.
    /// Returns the quads made, or -1 when it is refused or nothing could be opened. Afterwards it
    /// counts triangles left from the final face sizes, taking all final triangles as left when a
    /// submesh has no size list.
    /// </summary>
    public int QuadEverything()
    {
        if (strokeActive || applying)
        {
            Say("PolyShave: finish the stroke first.");
            return -1;
        }
        if (bakeBack != null && bakeBack.running)
        {
            Say("PolyShave: Finish is running - wait for it to end.");
            return -1;
        }
        if (pendingColliderBakes > 0)
        {
            Say("PolyShave: still settling the last stroke - try again in a moment.");
            return -1;
        }
        System.Collections.Generic.List<GameObject> owners
            = new System.Collections.Generic.List<GameObject>();
        System.Collections.Generic.List<int> subs
            = new System.Collections.Generic.List<int>();
        string label;
        if (!QuadEverythingTarget(owners, subs, out label))
        {
            Say("Quad Everything: " + label);
            return -1;
        }
        float t0 = Time.realtimeSinceStartup;
        BeginStroke();
        System.Collections.Generic.List<DecimateMeshEdit> edits
            = new System.Collections.Generic.List<DecimateMeshEdit>();
        for (int i = 0; i < owners.Count; i++)
        {
            MeshFilter mf = owners[i].GetComponent<MeshFilter>();
            if (mf == null)
            {
                if (owners[i].GetComponent<SkinnedMeshRenderer>() != null)
                    Refuse("skinned", "Quad Everything cannot change\nan animated part.",
                        "This part is skinned: it bends with a skeleton, so it was left as it is.");
                continue;
            }
            DecimateMeshEdit edit = EditFor(mf);
            if (edit == null) continue;
            for (int t = 0; t < edit.triCount; t++)
            {
                // Only triangles of the targeted submesh are marked, so other surfaces sharing the
                // mesh stay as they are.
                if (edit.dead[t] || edit.triSub[t] != subs[i]) continue;
                edit.brushed[t] = true;
            }
            if (!edits.Contains(edit)) edits.Add(edit);
        }
        // With no edits, the empty stroke is still finished so the camera is unlocked and the
        // ghosted edits end.
        if (edits.Count == 0) { strokeActive = true; FinishStroke(); return -1; }
        forceQuads = true;
        try { FinishStroke(); }
        finally { forceQuads = false; }
        int quads = 0;
        int left = 0;
        for (int e = 0; e < edits.Count; e++)
        {
            quads += edits[e].quadsMade;
            if (edits[e].afterSizes == null) continue;
            for (int i = 0; i < owners.Count; i++)
            {
                MeshFilter f = owners[i].GetComponent<MeshFilter>();
                if (f == null || f != edits[e].filter) continue;
                int sub = subs[i];
                if (sub < 0 || sub >= edits[e].afterSizes.Count) continue;
                int[] sz = edits[e].afterSizes[sub];
                if (sz == null)
                {
                    left += edits[e].finalTris != null && sub < edits[e].finalTris.Length
                        ? edits[e].finalTris[sub].Length / 3 : 0;
                    continue;
                }
                for (int f2 = 0; f2 < sz.Length; f2++)
                    if (sz[f2] == 3) left++;
            }
        }
        lastQuadEverythingQuads = quads;
        lastQuadEverythingTris = left;
        lastQuadEverythingMs = (Time.realtimeSinceStartup - t0) * 1000f;
        Say("Quad Everything on " + label + ": " + quads.ToString("N0") + " quads made, " +
            left.ToString("N0") + " triangle" + (left == 1 ? "" : "s") +
            " left (on sharp corners and odd spots a triangle is the right answer). Ctrl+Z undoes it.");
        Debug.Log("[QuadEverything] target='" + label + "' quadsMade=" + quads +
            " trianglesLeft=" + left +
            " looseDirect=" + DecimateQuadPairer.lastLooseDirect +
            " looseChains=" + DecimateQuadPairer.lastLooseChains +
            " lone=" + DecimateTriangleFixer.lastLone +
            " resplit=" + DecimateTriangleFixer.lastResplit +
            " fanned=" + DecimateTriangleFixer.lastFanned +
            " corridors=" + DecimateTriangleFixer.lastFixedPairs +
            " fixFailed=" + DecimateTriangleFixer.lastFailed +
            " keptRebuilt=" + DecimateQuadPairer.lastKeptRebuilt +
            " ms=" + lastQuadEverythingMs.ToString("F0"));
        return quads;
    }
    /// <summary>
    /// Lets another component edit a part through this tool's stroke. It starts a stroke it owns if
    /// none is running and opens the part without a snapshot. It returns null while a user stroke
    /// or queue is active, while Finish runs, or for a refused part.
    /// </summary>
    public DecimateMeshEdit ExternalEdit(MeshFilter mf)
    {
        if (mf == null || applying || (strokeActive && !externalStroke)) return null;
        if (bakeBack != null && bakeBack.running)
        {
            Say("Finish is running - wait for it to end.");
            return null;
        }
        if (!strokeActive)
        {
            BeginStroke();
            externalStroke = true;
        }
        if (refused.Contains(mf)) return null;
        externalSkipSnapshot = true;
        try { return EditFor(mf); }
        finally { externalSkipSnapshot = false; }
    }
    /// <summary>
    /// Commits an external stroke with quads forced, like Quad Everything.
    /// </summary>
    public void ExternalCommit()
    {
        if (!externalStroke) return;
        externalStroke = false;
        forceQuads = true;
        try { FinishStroke(); }
        finally { forceQuads = false; }
    }
    /// <summary>
    /// Commits an external stroke with quad pairing and texture keeping off for that finish only,
    /// then restores both settings.
    /// </summary>
    public void ExternalCommitPlain()
    {
        if (!externalStroke) return;
        externalStroke = false;
        bool oldMakeQuads = makeQuads;
        bool oldKeep = keepTexture;
        makeQuads = false;
        keepTexture = false;
        forceQuads = false;
        try { FinishStroke(); }
        finally { makeQuads = oldMakeQuads; keepTexture = oldKeep; }
    }
    /// <summary>
    /// Drops the external edits and ends the ghosted edits without FinishStroke, so no final
    /// upload, record or undo step is made.
    /// </summary>
    public void ExternalCancel()
    {
        if (!externalStroke) return;
        externalStroke = false;
        strokeEdits.Clear();
        if (ghoster != null) ghoster.EndAllGhostedEdits();
        strokeActive = false;
        LockCamera(false);
        if (trail != null) trail.Clear();
    }
    /// <summary>
    /// Bounds of what the edit touched, in world space: corners of changed or brushed triangles,
    /// the original positions of moved vertices and any appended vertices. Returns false when none
    /// of these exist.
    /// </summary>
    public bool StrokeBounds(DecimateMeshEdit edit, out Bounds b)
    {
        b = new Bounds();
        if (edit == null || edit.triCorner == null) return false;
        bool any = false;
        for (int t = 0; t < edit.triCount; t++)
        {
            if (!edit.changed[t] && !edit.brushed[t]) continue;
            for (int k = 0; k < 3; k++)
            {
                Vector3 p = edit.world[edit.triCorner[t * 3 + k]];
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                else b.Encapsulate(p);
            }
        }
        foreach (KeyValuePair<int, Vector3> kv in edit.beforePos)
        {
            // beforePos holds local positions, so they are moved to world space to match the other
            // points.
            Vector3 p = edit.localToWorld.MultiplyPoint3x4(kv.Value);
            if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
            else b.Encapsulate(p);
        }
        if (edit.appendedStart >= 0)
            for (int i = edit.appendedStart; i < edit.verts.Length; i++)
            {
                if (!any) { b = new Bounds(edit.world[i], Vector3.zero); any = true; }
                else b.Encapsulate(edit.world[i]);
            }
        return any;
    }

    public void Status(string msg)
    {
        Say(msg);
    }

    private void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    /// <summary>
    /// On-screen brush radius in pixels: the world radius is projected sideways from the current
    /// hit, or from the last dab point when the pointer misses, and floored at 4. It returns 16
    /// without a camera.
    /// </summary>
    public float ScreenRadiusPx()
    {
        if (viewCamera == null) return 16f;
        Vector3 center = lastDabPoint;
        if (strokeActive && PointerInput.HasDevice())
        {
            Ray ray = viewCamera.ScreenPointToRay(
                new Vector3(PointerInput.Position().x, PointerInput.Position().y, 0f));
            RaycastHit h;
            if (Physics.Raycast(ray, out h, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
                center = h.point;
        }
        Vector3 a = viewCamera.WorldToScreenPoint(center);
        Vector3 b = viewCamera.WorldToScreenPoint(center + viewCamera.transform.right * WorldRadius());
        return Mathf.Max(4f, Vector2.Distance(a, b));
    }

    /// <summary>
    /// Only an actual change is passed on to the orbit camera, so repeated lock or unlock calls are
    /// harmless.
    /// </summary>
    private void LockCamera(bool on)
    {
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }
}
