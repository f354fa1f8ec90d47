using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Manual quad/triangle retopology tool: click corners on the model surface in
/// sequence to build a cage of faces; drag a committed corner to move it,
/// right-click one to delete it; live wireframe over the model with a preview of
/// the face being built.
///
/// Placed points are model-local, stored WITHOUT normalOffset (the offset is
/// applied when drawing, sampling, and hit-testing).
/// </summary>
public partial class RetopoToolController : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public ModelImporter modelImporter;

    public RetopoMeshBuilder builder;
    public RetopoHistory history;
    public RetopoOverlay overlay;
    public RetopoOptionBar optionBar;
    public RetopoOptionsPanel optionsPanel;
    public RetopoCursorRing cursorRing;
    public StatusBarController statusBar;

    /// <summary>Closes the retopo options when the tool is switched off.</summary>
    public ModeController modeController;

    // ---------- options ----------

    public bool quadMode;
    public float normalOffset = 0.01f;

    public const float OffsetMin = 0f;
    public const float OffsetMax = 0.25f;

    const string KeyQuadMode = "smp.retopo.quadMode";
    const string KeyOffset = "smp.retopo.offset";
    const string KeySnap = "smp.retopo.snapPixels";
    const string KeyWeld = "smp.retopo.weldFraction";
    const string KeyDrag = "smp.retopo.dragThreshold";
    const string KeyBrushMode = "smp.retopo.brushMode";
    const string KeyCell = "smp.retopo.cellFraction";

    /// <summary>While on, a held drag stamps grid faces onto the surface instead of
    /// placing points one by one.</summary>
    public bool brushMode;
    public const float CellMin = 0.005f;
    public const float CellMax = 0.25f;
    /// <summary>Cell size = this fraction of the model's bounding radius.</summary>
    public float cellFraction = 0.04f;
    /// <summary>While stamping, the weld distance is capped at this fraction of the cell size.</summary>
    public float brushWeldFraction = 0.02f;
    public RetopoGridBrush gridBrush;
    public RetopoHoleFiller holeFiller;
    bool brushStroking;
    Vector3 lastStampLocal;

    public float snapPixelsFloor = 6f;

    /// <summary>Screen radius within which cage points are picked up.</summary>
    public float SnapPixels
    {
        get
        {
            // The cursor ring's screen radius sets the pick radius, but never below
            // snapPixelsFloor; with no ring the fallback of 20 px applies, so a 4 px ring still
            // picks within 6 px by default.
            float brush = cursorRing != null ? cursorRing.RadiusPixels : snapPixelsFallback;
            return Mathf.Max(snapPixelsFloor, brush);
        }
    }

    public float snapPixelsFallback = 20f;
    public float dragThresholdPixels = 5f;

    /// <summary>Weld radius = this fraction of the model's bounding radius.</summary>
    public float weldFraction = 0.012f;
    /// <summary>
    /// Starts at 1 so CellSizeLocal and the weld distance stay usable before a model has been
    /// measured; reset to 1 when the scene is cleared.
    /// </summary>
    float modelLocalRadius = 1f;

    // ---------- state ----------

    bool active;
    /// <summary>
    /// While true the first two pending corners are a boundary edge chosen by cursor proximity, and
    /// they are swapped out each frame until a press or commit pins them.
    /// </summary>
    bool seedFloating;  // seed edge still following the closest edge (not committed yet)

    bool surfaceHit;
    RetopoVertex surfacePoint = new RetopoVertex();

    readonly List<RetopoVertex> pending = new List<RetopoVertex>();
    /// <summary>
    /// Kept index-aligned with pending: every add or clear touches both lists together, and
    /// PlaceExtrusion, ComputeBlocked and EdgeCapAllows read both by the same position.
    /// </summary>
    readonly List<int> pendingIndex = new List<int>();  // cage index per corner, -1 = not welded (yet)

    // ---------- cursor signals, erase, lasso ----------

    public RetopoEraser eraser;
    public RetopoCursorBlock cursorBlock;
    public RetopoCursorTip cursorTip;

    /// <summary>Why the cursor cannot reach the surface right now. Null when clear.</summary>
    public string blockReason;
    public Color ringBuildColor = new Color(0.30f, 1f, 0.45f, 0.95f);
    public Color ringEraseColor = new Color(1f, 0.25f, 0.22f, 0.95f);
    public Color ringBlockedColor = new Color(0f, 0f, 0f, 1f);
    public bool erasing;

    /// <summary>When on, closed cage points stay pickable for building.</summary>
    public bool offerClosedPoints;
    bool rawHitValid;
    RaycastHit rawHit;

    // cursor handling over 3D
    bool hasCursorPoint;
    RetopoVertex cursorPoint = new RetopoVertex();
    int hoverVertex = -1;          // single nearest vertex, for starting / drag
    readonly List<int> hoverGroup = new List<int>();  // every vertex near the cursor, for the erase brush
    readonly List<Vector3> highlightPoints = new List<Vector3>();
    int dragVertex = -1;           // committed corner being dragged

    Vector2 rightScreen;                // right-click-delete
    bool rightArmed;
    int rightVertex = -1;

    Vector2 pressScreen;                // left-drag-move
    bool pressArmed;
    int pressVertex = -1;

    /// <summary>
    /// Placement is decided at release, not press, so a press that travels over a finished face can
    /// become a cut instead of a corner.
    /// </summary>
    bool placeArmed = false;            // placement resolved on release
    /// <summary>
    /// Restored on release when the press is refused or cut, because arming the press pins the
    /// floating seed.
    /// </summary>
    bool placeSeedWasFloating;
    RetopoQuadCandidate hoverCandidate; // non-null when a completed face would be split
    RetopoQuadCandidate armedCandidate; // press handoff: the candidate that was under the cursor
    bool cutArmed;
    Vector2 cutStartScreen;
    Vector3 cutStartLocal;
    bool hasCutStart;

    /// <summary>
    /// NaN never equals a real cursor, so the first candidate lookup always runs.
    /// </summary>
    Vector2 candidateCursor = new Vector2(float.NaN, float.NaN);
    /// <summary>
    /// -1 never matches the builder revision, so a reset forces a fresh candidate lookup.
    /// </summary>
    int candidateRevision = -1;
    float candidateOffset = float.NaN;

    bool extrudeValid;                  // the two candidate new corners
    RetopoVertex extrudeA;
    RetopoVertex extrudeB;
    int extrudeAIndex = -1;
    int extrudeBIndex = -1;
    public bool previewBlocked;
    public string blockedReason = "";

    readonly List<Vector3> previewLoop = new List<Vector3>();

    Transform modelRoot;
    int appliedCursor;

    /// <summary>
    /// True while a chain is under way.
    /// </summary>
    public bool IsTracking => pending.Count > 0;

    public bool IsActive => active;
    public bool IsDraggingPoint => dragVertex >= 0;
    public int PendingCount => pending.Count;

    /// <summary>3 (triangle) or 4 (quad) corners.</summary>
    public int TargetCorners => quadMode ? 4 : 3;

    /// <summary>True while the preview face is a cage candidate to be split, not a drawn one.</summary>
    public bool IsCandidateQuad => hoverCandidate != null && !cutArmed;

    public bool IsCutting => cutArmed;

    /// <summary>True while the two-point edge drag previews growing a new quad.</summary>
    public bool IsExtruding => quadMode && pending.Count == 2 && hoverCandidate == null && !cutArmed;

    // ctrl-drag edge connection
    public RetopoScreenLine screenLine;
    public bool altDragging;
    Vector2 altStart;
    int altStartVertex = -1;

    public Color connectColor = new Color(0.30f, 1f, 0.45f, 1f);
    public Color connectNoTargetColor = new Color(1f, 1f, 1f, 0.6f);

    // Line colour of a ctrl-drag in brush mode, where the drag cuts instead of connecting.
    public Color knifeColor = new Color(1f, 0.85f, 0.35f, 1f);

    // Ctrl+Shift+drag draws a closed polygon; on release the points inside it are
    // erased with their faces.
    public RetopoLasso lasso;
    int eraseCount, eraseFaces;

    // ---------- lifecycle ----------

    void Awake()
    {
        // Fetched or added here so the options and undo always have a builder and history even
        // when none was wired in the scene.
        if (builder == null)
        {
            builder = GetComponent<RetopoMeshBuilder>();
            if (builder == null) builder = gameObject.AddComponent<RetopoMeshBuilder>();
        }

        if (history == null)
        {
            history = GetComponent<RetopoHistory>();
            if (history == null) history = gameObject.AddComponent<RetopoHistory>();
        }

        // Runs after the builder exists; loading does not touch the builder.
        LoadOptions();
    }

    /// <summary>
    /// Reads the persisted options.
    /// </summary>
    public void LoadOptions()
    {
        // Defaults here match the field initialisers, so a first run with no saved prefs behaves
        // as a fresh component.
        quadMode = PlayerPrefs.GetInt(KeyQuadMode, 0) != 0;
        normalOffset = PlayerPrefs.GetFloat(KeyOffset, 0.01f);
        snapPixelsFloor = PlayerPrefs.GetFloat(KeySnap, 6f);
        weldFraction = PlayerPrefs.GetFloat(KeyWeld, 0.012f);
        dragThresholdPixels = PlayerPrefs.GetFloat(KeyDrag, 5f);
        brushMode = PlayerPrefs.GetInt(KeyBrushMode, 0) != 0;
        cellFraction = PlayerPrefs.GetFloat(KeyCell, 0.04f);
        // Prefs can hold out-of-range values, so every loaded value is clamped before use.
        ClampOptions();
    }

    /// <summary>
    /// Writes the options to prefs.
    /// </summary>
    public void SaveOptions()
    {
        // Clamped before writing so out-of-range values never reach the prefs.
        ClampOptions();
        PlayerPrefs.SetInt(KeyQuadMode, quadMode ? 1 : 0);
        PlayerPrefs.SetFloat(KeyOffset, normalOffset);
        PlayerPrefs.SetFloat(KeySnap, snapPixelsFloor);
        PlayerPrefs.SetFloat(KeyWeld, weldFraction);
        PlayerPrefs.SetFloat(KeyDrag, dragThresholdPixels);
        PlayerPrefs.SetInt(KeyBrushMode, brushMode ? 1 : 0);
        PlayerPrefs.SetFloat(KeyCell, cellFraction);
        PlayerPrefs.Save();
    }

    public void ClampOptions()
    {
        normalOffset = Mathf.Clamp(normalOffset, OffsetMin, OffsetMax);
        // Floor of 2 px keeps the picker able to hit something; 60 px is the upper bound.
        snapPixelsFloor = Mathf.Clamp(snapPixelsFloor, 2f, 60f);
        // Example: 0.012 of a 2-unit radius gives a weld distance of 0.024 units.
        weldFraction = Mathf.Clamp(weldFraction, 0.0005f, 0.08f);
        dragThresholdPixels = Mathf.Clamp(dragThresholdPixels, 0f, 40f);
        cellFraction = Mathf.Clamp(cellFraction, CellMin, CellMax);
    }

    /// <summary>
    /// Switching modes cancels any unfinished chain and ends a running stroke.
    /// </summary>
    public void SetBrushMode(bool on)
    {
        if (brushMode == on) return;
        brushMode = on;
        // An open chain from one mode would otherwise carry into the other mode's input handling.
        CancelPending();
        // A stroke still running is closed so the grid brush does not keep stroke state across the
        // switch.
        if (brushStroking && gridBrush != null) gridBrush.EndStroke();
        // The overlay throttle is only on during a stroke; forcing it off guarantees the wireframe
        // redraws normally again.
        if (overlay != null) overlay.throttle = false;
        brushStroking = false;
        SaveOptions();
    }

    public void SetCellFraction(float value)
    {
        cellFraction = value;
        ClampOptions();
        // Cached stamp geometry depends on cell size, so it is dropped when the size changes.
        if (gridBrush != null) gridBrush.ClearCache();
    }

    /// <summary>
    /// Floor of 1e-5 keeps the cell and the stamp spacing above zero. Example: radius 2 and
    /// fraction 0.04 gives 0.08 units.
    /// </summary>
    public float CellSizeLocal => Mathf.Max(1e-5f, modelLocalRadius * cellFraction);

    void EnsureGridBrush()
    {
        if (gridBrush == null)
        {
            gridBrush = GetComponent<RetopoGridBrush>();
            if (gridBrush == null) gridBrush = gameObject.AddComponent<RetopoGridBrush>();
        }
        // Re-applied on every call so a model change or cell-size change reaches the brush before
        // the next stamp.
        gridBrush.builder = builder;
        gridBrush.paintEngine = paintEngine;
        gridBrush.cellSize = CellSizeLocal;
        gridBrush.rootSize = Mathf.Max(1e-5f, modelLocalRadius);
        if (eraser != null) gridBrush.eraser = eraser;

        if (holeFiller == null)
        {
            holeFiller = GetComponent<RetopoHoleFiller>();
            if (holeFiller == null) holeFiller = gameObject.AddComponent<RetopoHoleFiller>();
        }
        holeFiller.builder = builder;
    }

    void HandleBrushPointer()
    {
        bool pressed = PointerInput.WasPressedThisFrame();
        bool held = PointerInput.IsPressed();
        // A stroke only starts on the surface; a press off the model does not start one.
        if (pressed && surfaceHit)
        {
            EnsureGridBrush();
            // One undo step covers the whole stroke, recorded before the first stamp.
            PushHistory("brush");
            gridBrush.BeginStroke(modelRoot);
            brushStroking = true;
            if (overlay != null) overlay.throttle = true;
            StampBrush();
            return;
        }
        if (brushStroking && held)
        {
            // Off the surface, nothing is stamped.
            if (!surfaceHit) return;
            var step = CellSizeLocal;
            // Stamps again once the cursor moves half a cell: squared distance against step² ×
            // 0.25. Example: cell 0.08 stamps after 0.04 units of travel.
            if ((surfacePoint.basePosition - lastStampLocal).sqrMagnitude >= step * step * 0.25f) StampBrush();
            return;
        }
        if (brushStroking && !held)
        {
            brushStroking = false;
            gridBrush.EndStroke();
            if (overlay != null)
            {
                overlay.throttle = false;
                overlay.Invalidate();
            }
            Say("Brush: " + gridBrush.strokeFaces + " faces added (" + builder.FaceCount + " in the cage). Cell "
                + gridBrush.lastCellSize.ToString("0.0000") + " u (level " + gridBrush.lastLevel + ")"
                + (gridBrush.strokeErased > 0 ? ". Re-densified " + gridBrush.strokeErased + " points" : "")
                + (gridBrush.RefusalSummary().Length > 0 ? ". Refused - " + gridBrush.RefusalSummary() : "") + ".");
        }
    }

    void StampBrush()
    {
        EnsureGridBrush();
        var ringRadius = cursorRing != null && cursorRing.brushSettings != null ? cursorRing.brushSettings.radius : 0.1f;
        // Ring radius is in world units; dividing by the x scale turns it into model-local units,
        // assuming uniform scale.
        var uv = ringRadius / Mathf.Max(1e-6f, modelRoot.lossyScale.x);
        lastStampLocal = surfacePoint.basePosition;

        // Stamps weld tighter than hand-placed points; the user's weld distance is
        // restored after.
        var savedWeld = builder.weldDistance;
        // Example: cell 0.08 with fraction 0.02 caps the weld at 0.0016, so neighbouring grid
        // points stay separate.
        builder.weldDistance = Mathf.Min(savedWeld, CellSizeLocal * brushWeldFraction);
        gridBrush.Stamp(modelRoot, surfacePoint.basePosition, surfacePoint.normal, uv, quadMode);
        // Hole filling runs under the same tight weld as the stamp, before the weld distance is
        // restored.
        if (holeFiller != null) holeFiller.FillHolesAround(gridBrush.lastStampVertices, quadMode);
        // Restored here; if Stamp or FillHolesAround throws, the tighter value stays on the
        // builder.
        builder.weldDistance = savedWeld;

        if (overlay != null) overlay.Invalidate();
    }
    public void RefreshWeldDistance() => SetWeldDistanceFromModel();

    public void SetQuadMode(bool on)
    {
        if (quadMode == on) return;
        quadMode = on;
        // An open triangle chain cannot carry a 4th corner and vice versa.
        CancelPending();
        SaveOptions();
    }

    public void SetNormalOffset(float value)
    {
        normalOffset = value;
        ClampOptions();
        if (overlay != null) overlay.Invalidate();
    }

    public void SetActive(bool on)
    {
        if (active == on) return;
        active = on;

        if (paintInputBlocker != null) paintInputBlocker.retopoToolActive = on;
        if (optionBar != null) optionBar.SetVisible(on);

        if (on)
        {
            // The model may have changed while the tool was off, so root and weld distance are
            // refreshed on activation.
            ResolveModelRoot();
            SetWeldDistanceFromModel();
            EnsureOverlay();
            if (overlay != null)
            {
                overlay.SetVisible(true);
                overlay.Invalidate();
            }
        }
        else
        {
            CancelPending();
            brushStroking = false;
            // Also clears erasing and restores the system cursor.
            ReleaseCursor();
            if (overlay != null) overlay.SetVisible(false);
            if (modeController != null) modeController.CloseRetopoOptions();
        }
    }

    /// <summary>
    /// Forgets the cage, its history and the model when the scene is cleared.
    /// </summary>
    public void ResetForClearedScene()
    {
        CancelPending();
        brushStroking = false;
        // Cleared without a history step: undo across a scene clear is not offered.
        if (builder != null) builder.Clear();
        if (history != null) history.Clear();
        if (gridBrush != null) gridBrush.ClearCache();
        // Nulled so the next ResolveModelRoot sees a change without clearing the already-empty
        // history a second time.
        modelRoot = null;
        modelLocalRadius = 1f;
        if (overlay != null)
        {
            overlay.modelRoot = null;
            overlay.Invalidate();
        }
    }

    public void ClearAll()
    {
        // Recorded before clearing so the cleared cage can be undone.
        PushHistory("clear");
        CancelPending();
        if (builder != null) builder.Clear();
        if (overlay != null) overlay.Invalidate();
    }

    /// <summary>
    /// Imports replace the model mid-session without telling this tool.
    /// </summary>
    public void RefreshModelSizeIfChanged()
    {
        if (modelImporter == null) modelImporter = FindObjectOfType<ModelImporter>(true);
        var model = modelImporter != null ? modelImporter.currentModel : null;
        var root = model != null ? model.transform : null;
        // Reference comparison: nothing is recomputed while the same model stays loaded.
        if (root == modelRoot) return;
        // ResolveModelRoot also clears history when a previous model existed.
        ResolveModelRoot();
        SetWeldDistanceFromModel();
        if (gridBrush != null)
        {
            gridBrush.ClearCache();
            gridBrush.cellSize = CellSizeLocal;
            gridBrush.rootSize = Mathf.Max(1e-5f, modelLocalRadius);
        }
        if (overlay != null)
        {
            overlay.modelRoot = modelRoot;
            overlay.cellSize = CellSizeLocal;
            overlay.Invalidate();
        }
    }

    /// <summary>
    /// Applies a cage loaded with a project; the previous cage stays one undo step away.
    /// </summary>
    public bool ApplyLoadedCage(RetopoSnapshot snapshot)
    {
        if (snapshot == null || builder == null) return false;
        // Pushed before the cage is replaced so undo returns to the previous cage.
        PushHistory("cage");
        ApplySnapshot(snapshot, "loaded ");
        return true;
    }

    // ======================================================================
    // Undo / redo (cage-only timeline)
    // ======================================================================

    public bool CanUndo => active && history != null && history.CanUndo;
    public bool CanRedo => active && history != null && history.CanRedo;

    /// <summary>
    /// Records the cage and the unfinished chain as one undo step.
    /// </summary>
    void PushHistory(string label)
    {
        if (history == null || builder == null) return;
        // The chain and floating-seed flag are part of the step, so undo brings back a half-built
        // face too.
        history.Push(RetopoSnapshot.Capture(builder, pending, pendingIndex, seedFloating, label));
    }

    /// <summary>
    /// Steps the cage back one history entry, restoring the chain that was under way.
    /// </summary>
    public bool TryUndo()
    {
        if (!CanUndo) return false;
        // The present state is handed to history so redo can step back to it.
        var current = RetopoSnapshot.Capture(builder, pending, pendingIndex, seedFloating, "");
        var restore = history.StepBack(current);
        if (restore == null) return false;
        ApplySnapshot(restore, "Undo: ");
        return true;
    }

    /// <summary>
    /// Steps the cage forward one history entry.
    /// </summary>
    public bool TryRedo()
    {
        if (!CanRedo) return false;
        var current = RetopoSnapshot.Capture(builder, pending, pendingIndex, seedFloating, "");
        var restore = history.StepForward(current);
        if (restore == null) return false;
        ApplySnapshot(restore, "Redo: ");
        return true;
    }

    void ApplySnapshot(RetopoSnapshot snapshot, string prefix)
    {
        // Stale indices into the old cage would point at wrong or missing vertices after the
        // restore, so all press, drag and hover state is dropped first.
        dragVertex = -1;
        pressVertex = -1;
        pressArmed = false;
        placeArmed = false;
        hoverVertex = -1;
        snapshot.Restore(builder, pending, pendingIndex);
        // Restore fills pending and pendingIndex but not the floating flag, so it is copied
        // separately.
        seedFloating = snapshot.seedFloating;
        previewLoop.Clear();
        if (overlay != null)
        {
            overlay.Invalidate();
            overlay.SetHighlight(false, Vector3.zero);
        }
        var note = string.IsNullOrEmpty(snapshot.label) ? "step" : snapshot.label;
        Say("Retopo " + prefix + note + ".");
        if (optionsPanel != null) optionsPanel.Refresh();
    }

    /// <summary>
    /// Cancels the unfinished chain, recording an undo step when there was one.
    /// </summary>
    public void CancelPendingByHand()
    {
        // An empty chain records nothing, so Escape with nothing open leaves no empty undo step.
        if (pending.Count > 0) PushHistory("cancel");
        CancelPending();
    }

    /// <summary>
    /// Drops an unfinished chain without committing it.
    /// </summary>
    public void CancelPending()
    {
        // Every armed press, cut, candidate and preview refers to the chain, so all of them are
        // dropped with it.
        pending.Clear();
        pendingIndex.Clear();
        seedFloating = false;
        hasCursorPoint = false;
        pressArmed = false;
        placeArmed = false;
        pressVertex = -1;
        dragVertex = -1;
        cutArmed = false;
        hasCutStart = false;
        hoverCandidate = null;
        armedCandidate = null;
        extrudeValid = false;
        previewBlocked = false;
        blockedReason = "";
        previewLoop.Clear();
        if (overlay != null)
        {
            overlay.SetPreview(null, false);
            overlay.SetHighlight(false, Vector3.zero);
        }
    }

    // ======================================================================
    // Update loop
    // ======================================================================

    void Update()
    {
        if (!active) return;

        // Runs every frame because an import can replace the model without notifying this tool.
        RefreshModelSizeIfChanged();

        // Each early return releases the cursor so the crosshair and ring never linger over a
        // state the tool does not handle.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            ReleaseCursor();
            return;
        }

        if (appManager == null || (appManager.currentState != AppManager.AppState.Painting
                                   && appManager.currentState != AppManager.AppState.Viewing))
        {
            ReleaseCursor();
            return;
        }

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null)
        {
            ReleaseCursor();
            return;
        }

        ResolveModelRoot();
        if (modelRoot == null)
        {
            ReleaseCursor();
            return;
        }

        EnsureOverlay();

        var keyboard = Keyboard.current;
        if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) CancelPendingByHand();

        // While the camera orbits or recenters, the pointer belongs to navigation and no surface
        // sampling happens.
        bool navBlocking = orbitCamera != null &&
                           (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);

        bool havePointer = PointerInput.HasDevice();
        Vector2 pos = havePointer ? PointerInput.Position() : Vector2.zero;
        bool overUi = havePointer && IsPointerOverUI(pos);
        bool overMagicArea = havePointer && orbitCamera != null && orbitCamera.IsInMagicArea(pos);
        bool viewportPointer = havePointer && !navBlocking && !overUi && !overMagicArea;

        // Reset each frame; only SampleCursor and SampleSurface set them again, so off-viewport
        // frames read as no hit.
        surfaceHit = false;
        rawHitValid = false;

        if (viewportPointer)
        {
            // Order matters: sampling sets surfaceHit and rawHit, which the block check, hover and
            // pointer handling read.
            SampleCursor(pos);
            EvaluateBlock(pos);
            UpdateHover(pos);
            HandlePointer(pos);
        }
        else
        {
            hoverVertex = -1;
            // Releasing on the panel must not strand an armed press.
            if (placeArmed && !PointerInput.IsPressed())
            {
                placeArmed = false;
                seedFloating = placeSeedWasFloating;
            }
            if ((dragVertex >= 0 || pressArmed) && !PointerInput.IsPressed())
            {
                dragVertex = -1;
                pressArmed = false;
                pressVertex = -1;
                if (overlay != null) overlay.Invalidate();
            }
        }

        PlaceCursorRing(viewportPointer, pos);
        ApplyRingState(viewportPointer, pos);
        // The compute steps run in order: seed, cut, candidate, extrusion, blocked state and
        // preview each read what the earlier ones set.
        UpdateSeedFromCursor();
        ComputeCut();
        ComputeCandidateQuad();
        ComputeExtrusion();
        ComputeBlocked();
        BuildPreviewLoop();
        ApplyCursorAppearance(viewportPointer);

        if (overlay != null)
        {
            overlay.previewBlocked = previewBlocked;
            overlay.previewIsCut = cutArmed;
            // Two points draw as a line; the loop closes only once it has the target corner count.
            overlay.SetPreview(previewLoop.Count >= 2 ? previewLoop : null, previewLoop.Count >= TargetCorners);
            highlightPoints.Clear();
            if (builder != null)
                for (int i = 0; i < hoverGroup.Count; i++)
                    highlightPoints.Add(builder.Displayed(hoverGroup[i], normalOffset));
            overlay.SetHighlight(highlightPoints);
            overlay.cellSize = CellSizeLocal;
            overlay.Draw(builder, normalOffset);
        }
    }

    void SampleCursor(Vector2 screenPos)
    {
        // A miss leaves cursorPoint and hasCursorPoint at their last values, so the preview keeps
        // the last surface point while the cursor is off the model.
        if (!SampleSurface(screenPos, out RetopoVertex sampled)) return;
        surfaceHit = true;
        surfacePoint = sampled;
        cursorPoint = sampled;
        hasCursorPoint = true;
    }

    bool SampleSurface(Vector2 screenPos, out RetopoVertex vertex)
    {
        vertex = null;
        var ray = viewCamera.ScreenPointToRay(screenPos);
        // Same filtered cast as the paint hover, so the paint plane is skipped.
        var retopoMask = OrientationGizmo.PaintRaycastMask();
        // PaintRaycast is used when a paint engine is present; otherwise a plain physics raycast
        // with the same mask.
        bool hitWorld = paintEngine != null
            ? paintEngine.PaintRaycast(ray, Mathf.Infinity, retopoMask, out var hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, retopoMask);
        rawHitValid = hitWorld;
        rawHit = hit;
        if (!hitWorld) return false;

        // Stored model-local and without normalOffset; the offset is applied only when displaying.
        Vector3 baseLocalPos = modelRoot.InverseTransformPoint(hit.point);

        // A zero-length hit normal falls back to up so the vertex always has a unit normal.
        Vector3 worldNormal = hit.normal.sqrMagnitude > 1e-10f ? hit.normal.normalized : Vector3.up;
        Vector3 localNormal = modelRoot.InverseTransformDirection(worldNormal);
        if (localNormal.sqrMagnitude < 1e-10f) localNormal = Vector3.up;

        vertex = new RetopoVertex(baseLocalPos, localNormal.normalized);
        return true;
    }

    void UpdateHover(Vector2 screenPos)
    {
        hoverVertex = -1;
        hoverGroup.Clear();

        if (builder == null || builder.VertexCount == 0) return;

        // Keep the dragged point hot even when the cursor leaves its radius.
        if (dragVertex >= 0)
        {
            hoverVertex = dragVertex;
            hoverGroup.Add(dragVertex);
            return;
        }

        // pendingIndex is passed so points already in the chain are taken into account by the
        // picker.
        var near = RetopoWeldGroup.Pick(viewCamera, modelRoot, builder, normalOffset, screenPos, SnapPixels, pendingIndex);

        // Closed points are left out of the build pickers unless the option asks
        // for them; erasing always reaches them.
        if (!offerClosedPoints && !ShiftHeld() && !erasing)
        {
            // Shift held or erasing skips this filter, so erase can still reach closed points.
            var lookup = builder.Index();
            // Iterated backwards because entries are removed in place.
            for (int i = near.Count - 1; i >= 0; i--)
                if (lookup.IsClosedVertex(builder, near[i])) near.RemoveAt(i);
        }

        // Erasing only takes points that face the camera.
        if (ShiftHeld() || erasing)
        {
            if (viewCamera != null && modelRoot != null)
            {
                var cameraPosition = viewCamera.transform.position;
                for (int i = near.Count - 1; i >= 0; i--)
                {
                    var vertex = builder.vertices[near[i]];
                    Vector3 wp = modelRoot.TransformPoint(vertex.basePosition);
                    Vector3 wn = modelRoot.TransformDirection(vertex.normal);
                    // Orthographic views use the view direction; perspective uses the vector from
                    // the point to the camera, since that varies per point.
                    bool facing = viewCamera.orthographic
                        ? Vector3.Dot(wn, -viewCamera.transform.forward) > 0f
                        : Vector3.Dot(wn, cameraPosition - wp) > 0f;
                    if (!facing) near.RemoveAt(i);
                }
            }
        }

        if (near.Count == 0) return;

        hoverGroup.AddRange(near);
        // The first picked entry is the single point used for starting, snapping and dragging.
        hoverVertex = near[0];
    }

    void HandlePointer(Vector2 pos)
    {
        // Right-click runs every frame before the other handlers, so it still tracks while Ctrl,
        // Ctrl+Shift or Shift own the left button.
        HandleRightClick(pos);
        // Priority order: Ctrl-drag, then lasso, then Shift erase, then brush; the first to claim
        // the frame stops the rest.
        if (HandleAltDrag(pos)) return;
        if (HandleLasso(pos)) return;
        if (HandleShiftErase()) return;
        if (brushMode)
        {
            HandleBrushPointer();
            return;
        }

        bool pressed = PointerInput.WasPressedThisFrame();
        bool released = PointerInput.WasReleasedThisFrame();
        bool held = PointerInput.IsPressed();

        if (pressed)
        {
            if (pending.Count == 0 && dragVertex < 0 && hoverVertex >= 0)
            {
                // Press ON an existing corner of the finished cage. Decide at
                // release: a small move taps it (starts a chain), a big move
                // drags it.
                pressVertex = WeldHoverGroup();
                pressScreen = pos;
                pressArmed = true;
            }
            else if (!surfaceHit && hoverVertex < 0)
            {
                // Pressing off the model cancels the chain in progress.
                CancelPendingByHand();
            }
            else
            {
                placeArmed = true;
                placeSeedWasFloating = seedFloating;
                armedCandidate = hoverCandidate;
                cutStartScreen = pos;
                cutStartLocal = hasCursorPoint ? cursorPoint.basePosition : Vector3.zero;
                hasCutStart = hasCursorPoint;

                // The floating seed edge stops following the cursor while the
                // button is held.
                seedFloating = false;
            }
        }
        else if (pressArmed && held)
        {
            // A press that moved turns into a drag of that very point.
            if ((pos - pressScreen).sqrMagnitude > dragThresholdPixels * dragThresholdPixels)
            {
                pressArmed = false;
                // History is recorded once when the drag begins, not on every move.
                PushHistory("move point");
                dragVertex = pressVertex;
            }
        }

        if (dragVertex >= 0 && held) DragPointTo();

        if (released)
        {
            if (dragVertex >= 0)
            {
                dragVertex = -1;
                if (overlay != null) overlay.Invalidate();
            }
            else if (pressArmed)
            {
                // Press and release without travel on a finished corner: plain tap.
                pressArmed = false;
                HandleVertexClick(pressVertex);
            }
            else if (placeArmed)
            {
                placeArmed = false;
                ResolvePlacement(pos);
            }
            // Cleared on every release, including releases that ended a drag.
            pressVertex = -1;
        }
    }

    /// <summary>
    /// Release resolves the press: an armed cut slices, a candidate under the press
    /// splits its face, a two-point quad chain extrudes, anything else adds a corner.
    /// </summary>
    void ResolvePlacement(Vector2 pos)
    {
        if (builder == null) return;

        if (cutArmed)
        {
            ApplyCut();
            cutArmed = false;
            armedCandidate = null;
            seedFloating = placeSeedWasFloating;
            return;
        }

        // Nothing started yet: a tap near a cage edge starts from that edge, a tap on
        // a cage point starts from that point, anywhere else places a first corner.
        if (pending.Count == 0)
        {
            // Edges win over points for the first tap, so a tap near a point that is also near an
            // edge starts from the edge.
            if (!builder.IsEmpty && RetopoPick.NearestEdge(viewCamera, modelRoot, builder, normalOffset,
                    pos, SnapPixels, out int edgeA, out int edgeB))
            {
                StartFromEdge(edgeA, edgeB);
                return;
            }
            if (hoverVertex >= 0)
            {
                HandleVertexClick(hoverVertex);
                return;
            }
            if (surfaceHit) PlaceCorner(surfacePoint);
            return;
        }

        // The candidate that was shown at the press is the one that gets split.
        hoverCandidate = armedCandidate;
        armedCandidate = null;
        // Recomputed against the restored candidate so the blocked check below reads current
        // values.
        ComputeExtrusion();
        ComputeBlocked();

        if (previewBlocked)
        {
            // Refused is not cancelled: the floating edge the press retired comes
            // back, so the same edge can be tried again in another direction.
            seedFloating = placeSeedWasFloating;
            // Matches the string ComputeBlocked sets for a saturated edge.
            if (blockedReason == "full edge")
            {
                Say("Retopo: that edge already has two polygons on it, which is the most it can hold. Build from an edge on the outside of the cage - those are the bright ones.");
            }
            else
            {
                Say(IsExtruding
                    ? "Retopo: that quad would fold back over its neighbor - drag to the open side of the edge."
                    : "Retopo: that face would fold back over its neighbor - drag to the open side of the edge.");
            }
            return;
        }

        if (IsCandidateQuad)
        {
            PlaceCandidateQuad();
            return;
        }

        if (IsExtruding)
        {
            if (extrudeValid)
            {
                PlaceExtrusion();
                return;
            }
            // An extrusion with no valid new edge places nothing and brings the floating seed
            // back.
            seedFloating = placeSeedWasFloating;
            return;
        }

        // In a drawn chain, a hovered cage point is used as the next corner before the raw surface
        // point.
        if (hoverVertex >= 0)
        {
            AddCorner(builder.vertices[hoverVertex], hoverVertex);
            return;
        }

        if (hasCursorPoint) PlaceCorner(surfaceHit ? surfacePoint : cursorPoint);
    }

    void PlaceExtrusion()
    {
        // Refuse a collapse: two new corners on the same point, or a new corner on
        // the base edge itself, would leave the quad with fewer than four corners.
        int baseA = pendingIndex[0], baseB = pendingIndex[1];
        // -1 means a fresh point, so two unwelded new corners never count as collapsed.
        bool collapsed = extrudeAIndex >= 0 && extrudeAIndex == extrudeBIndex;
        if (extrudeAIndex >= 0 && (extrudeAIndex == baseA || extrudeAIndex == baseB)) collapsed = true;
        if (extrudeBIndex >= 0 && (extrudeBIndex == baseA || extrudeBIndex == baseB)) collapsed = true;
        if (collapsed)
        {
            seedFloating = placeSeedWasFloating;
            Say("Retopo: the new edge landed on its own base edge - drag further out.");
            return;
        }
        PushHistory("quad");
        // Corner order: base A, base B, new B, new A.
        pending.Add(extrudeB); pendingIndex.Add(extrudeBIndex);
        pending.Add(extrudeA); pendingIndex.Add(extrudeAIndex);
        seedFloating = false;
        Commit();
    }
}
