using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;
using Physics = UnityEngine.Physics;

// =============================================================================
// UVSeamMarkController - SCREEN 2 of UV SEAMS. The user marks every edge they
// want xatlas to cut along. Click an edge to mark it; shift+click removes a
// mark; drag to trace several in one go; Ctrl+Z undoes the whole gesture.
//
// The brush is the MeshCollider raycast (OrientationGizmo.PaintRaycastMask()
// rather than Everything) then a single-pair pick.
//
// Holds no marked-pair list of its own. Every gesture and every undo snapshot
// reads and writes a UVSeamMarks instance.
// =============================================================================
public class UVSeamMarkController : MonoBehaviour
{
    public Camera viewCamera;

    // With it on, the picker welds face pairs through the polygon map, snapping
    // the click to the quad edge under the cursor rather than a diagonal.
    public bool quadAwarePicking = true;

    /// <summary>
    /// Minimum pointer travel, in pixels, between two drag samples. It is clamped to at least 1, so
    /// 0 or a negative value still needs a 1-pixel move; at 6 a 30-pixel drag yields about five
    /// extra picks.
    /// </summary>
    public float dragStepPixels = 6f;

    // One click marks the whole ring through it rather than a single pair - see
    // UVSeamLoopWalker. Initialise false to mark single pairs only.
    public bool markWholeRing = true;

    public AppManager appManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public MeshAdjacencyCache adjacencyCache;

    // Everything below READS THIS. This class only mutates it - no second mutable
    // copy of the marked set exists anywhere.
    public UVSeamMarks marks;

    public UVSeamMarkOverlay overlay;
    public StatusBarController statusBar;
    public bool active;

    // Face pair behind the mouse on the most recent raycast.
    public int lastPickedFaceA = -1;
    public int lastPickedFaceB = -1;
    /// <summary>
    /// Counts gestures that changed something, not pairs: a ring click adds 1 however many pairs it
    /// marks.
    /// </summary>
    public int marksMadeThisStroke;
    public string lastMessage = "";

    private bool strokeActive;
    /// <summary>
    /// Fixed at press time for the whole stroke, so releasing shift mid-drag keeps removing marks.
    /// </summary>
    private bool strokeUnmarks;
    /// <summary>
    /// Copied into the recorded Stroke so undo knows whether to re-mark or unmark its keys.
    /// </summary>
    private bool strokeWasUnmark;
    private Vector2 lastStepScreen;

    // Keys this stroke changed, so one Ctrl+Z reverses the whole drag rather than
    // a single pair.
    private readonly List<long> strokeUndo = new List<long>();

    // History of gestures made THIS session, in memory, most recent last.
    public List<Stroke> history = new List<Stroke>();
    public List<Stroke> redoStack = new List<Stroke>();

    // Faces whose seams did NOT split the UVs after the last Unwrap. Cleared the
    // moment the marks change again.
    public List<int> ineffectiveFaces = new List<int>();

    // Reused across frames: a Mesh's triangle topology does not change once it is
    // live, and a Transform rarely does either, so rebuilding both of these each
    // time the overlay went stale was a per-frame FindObjectsByType for nothing.
    private Mesh polygonMapMesh;
    private int[] polygonMap;
    private Mesh ownerCacheMesh;
    private Transform ownerCacheTransform;

    // One recorded gesture.
    public class Stroke
    {
        public List<long> keys = new List<long>();
        public bool wasUnmark;
    }

    // Bounded so a long session does not grow without limit.
    public const int MaxHistory = 128;

    // -------------------------------------------------------------------------
    private void Update()
    {
        // EndStroke runs on every exit path so a stroke cut short by a modal, a state change or
        // deactivation is still recorded as one undo step.
        if (!active) { EndStroke(); return; }

        // A modal is open or the tools are otherwise dormant.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { EndStroke(); return; }

        if (appManager != null && appManager.currentState != AppManager.AppState.Painting) { EndStroke(); return; }

        // A view camera can be absent at startup/load, so re-acquire it lazily rather than binding once in Awake.
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;

        // PointerInput reads the pointer on whichever input backend is active.
        if (!PointerInput.HasDevice()) return;

        // Any change to the marks bumps marks.revision, which rebuilds the overlay
        // on the next frame rather than every frame it sits still.
        if (overlay != null && marks != null && overlay.builtAtRevision != marks.revision) RefreshOverlay();

        Vector2 screen = PointerInput.Position();
        // Once navigation starts during a drag the stroke ends, rather than marking edges under a
        // pointer that is now orbiting.
        bool navigating = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);

        if (PointerInput.WasPressedThisFrame())
        {
            // The user is orbiting the model to read it, not marking at all.
            if (navigating) return;

            // The magic button and tile occupy the top-right of the screen, so pressing
            // one must not mark a seam standing where it sits.
            if (orbitCamera != null && orbitCamera.IsInMagicArea(screen)) return;
            if (IsPointerOverUI()) return;

            strokeActive = true;
            // Shift REMOVES a mark for the whole stroke.
            strokeUnmarks = PointerInput.ShiftHeld();
            // A second copy, so the recorded flag survives even after strokeUnmarks is changed by
            // a later press.
            strokeWasUnmark = strokeUnmarks;
            marksMadeThisStroke = 0;
            strokeUndo.Clear();
            // The first sample is a click, not a drag step, so it may grow or remove a whole ring.
            MarkAt(screen, false);
            lastStepScreen = screen;
        }
        else if (strokeActive)
        {
            // A release in the same frame as the press reaches this check only on a later frame;
            // any frame where the pointer is no longer pressed ends the stroke.
            if (PointerInput.IsPressed())
            {
                if (navigating) { EndStroke(); return; }

                // Drag steps skip ring completion and mark one pair each.
                if (Vector2.Distance(screen, lastStepScreen) >= Mathf.Max(1f, dragStepPixels))
                {
                    MarkAt(screen, true);
                    lastStepScreen = screen;
                }
            }
            else { EndStroke(); }
        }
    }

    // -------------------------------------------------------------------------
    // MARKING ONLY. An ineffective seam stays marked until the user decides
    // otherwise.
    public bool MarkAt(Vector2 screenPos) { return MarkAt(screenPos, false); }

    public bool MarkAt(Vector2 screenPos, bool isDragStep)
    {
        if (marks == null || adjacencyCache == null) return false;

        // viewCamera is not checked here; the public overload relies on it having been set, as
        // Update does before calling.
        if (!Physics.Raycast(viewCamera.ScreenPointToRay(screenPos), out RaycastHit hit,
                             Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
            return false;
        if (!(hit.collider is MeshCollider hitCol) || hitCol.sharedMesh == null)
        {
            Say("Seams: that surface has no mesh collider to read edges from.");
            return false;
        }

        Mesh mesh = hitCol.sharedMesh;
        MeshAdjacency adj = adjacencyCache.Get(mesh);
        if (adj == null) { Say("Seams: still reading the mesh - try that edge again in a moment."); return false; }

        // Face indices off another mesh would mean nothing here, so the marks are
        // cleared when the mesh under the cursor is not the one they were made on.
        if (!marks.MatchesMesh(mesh, adj.triangleCount))
        {
            // Recorded keys are face pairs of the previous mesh, so they go with it.
            history.Clear();
            redoStack.Clear();
            strokeUndo.Clear();
        }
        if (marks.Retarget(mesh, adj.triangleCount))
            Say("Seams: the mesh changed, so the marked seams were cleared.");

        // Polygon map so a click picks the quad edge under the cursor. Null runs
        // the single-pair pick.
        if (quadAwarePicking && polygonMapMesh != mesh)
        {
            polygonMap = UVGlobalPolygonMap.Build(adj, hitCol.gameObject, mesh, true);
            polygonMapMesh = mesh;
        }
        int[] polyMap = quadAwarePicking ? polygonMap : null;

        Vector3 localHit = hitCol.transform.InverseTransformPoint(hit.point);
        float tolerance = UVSeamEdgePicker.SuggestWeldTolerance(adj.capturedBounds);
        UVSeamEdgePicker.Pick pick = UVSeamEdgePicker.PickEdge(adj, hit.triangleIndex, localHit,
                                                               tolerance, polyMap);
        // Recorded even when the pick fails, so the last raycast can be read back for either
        // outcome.
        lastPickedFaceA = pick.faceA;
        lastPickedFaceB = pick.faceB;
        if (!pick.valid) return false;

        if (!pick.CanMark())
        {
            Say("Seams: that is an open edge - it already cuts the UVs here.");
            return false;
        }

        bool changed;
        // Dragging traces a single edge per step; only a deliberate click grows the
        // whole ring through it. Without this split a slow drag would stamp a ring
        // around every step it passed through.
        if (strokeUnmarks && !isDragStep)
        {
            // Shift-clicking a marked edge takes the whole run off again, the same as
            // clicking one marks the whole ring. Removed individually so the gesture
            // undoes as one press of Ctrl+Z.
            changed = UnmarkRunFrom(pick);
        }
        else if (!strokeUnmarks && markWholeRing && !isDragStep)
        {
            changed = MarkRingFrom(pick);
        }
        else
        {
            // Drag steps and rings-off clicks land here: exactly one pair per call, with its key
            // kept for undo only if the set actually changed.
            changed = strokeUnmarks
                ? marks.Unmark(pick.faceA, pick.faceB)
                : marks.Mark(pick.faceA, pick.faceB);
            if (changed) strokeUndo.Add(UVSeamMarks.PairKey(pick.faceA, pick.faceB));
        }

        if (changed)
        {
            marksMadeThisStroke++;
            // Any change makes the last unwrap's list of failed faces stale, so it is dropped
            // rather than shown against new marks.
            if (ineffectiveFaces.Count > 0) ineffectiveFaces.Clear();  // stale until the next Unwrap
        }
        if (overlay != null) RefreshOverlay();
        return changed;
    }

    // Marks the whole seam ring THROUGH the picked edge - one click instead of one
    // per facet of a cylinder. Every pair it adds is pushed to strokeUndo, so one
    // press of Ctrl+Z steps the whole ring back, the same as EndStroke records a drag.
    private bool MarkRingFrom(UVSeamEdgePicker.Pick pick)
    {
        // Looked up from marks.sourceMesh, which Retarget has just aligned with the hit mesh; if
        // not yet ready, falls back to marking one pair.
        MeshAdjacency adj = adjacencyCache.Get(marks.sourceMesh);
        if (adj == null) return marks.Mark(pick.faceA, pick.faceB);

        int before = marks.markCount;
        // A snapshot taken before the walk, so the diff below finds exactly the pairs the walk
        // added, with none recorded twice.
        HashSet<long> alreadyMarked = new HashSet<long>(marks.ToArray());

        float tolerance = UVSeamEdgePicker.SuggestWeldTolerance(adj.capturedBounds);
        int[] polyMap = quadAwarePicking ? polygonMap : null;
        UVSeamLoopWalker.Report report = UVSeamLoopWalker.MarkLoop(
            adj, marks, pick.faceA, pick.faceB, tolerance, polyMap);

        // Only the pairs THIS stroke added get undo entries.
        long[] after = marks.ToArray();
        for (int i = 0; i < after.Length; i++)
            if (!alreadyMarked.Contains(after[i])) strokeUndo.Add(after[i]);

        if (report != null) Say(report.Describe());
        // Compares counts, so a ring that was already fully marked reports no change and is not
        // counted in the stroke.
        return marks.markCount != before;
    }

    // Removes the whole marked run through the picked edge, so a user does not
    // have to shift-click every segment of a cylinder.
    private bool UnmarkRunFrom(UVSeamEdgePicker.Pick pick)
    {
        MeshAdjacency adj = adjacencyCache.Get(marks.sourceMesh);
        if (adj == null) return UnmarkOne(pick);

        float tolerance = UVSeamEdgePicker.SuggestWeldTolerance(adj.capturedBounds);
        List<long> run = UVSeamMarkRun.Collect(adj, marks, pick.faceA, pick.faceB, tolerance);
        // An empty run still lets shift-click remove the single picked pair.
        if (run == null || run.Count == 0) return UnmarkOne(pick);

        int removed = 0;
        for (int i = 0; i < run.Count; i++)
        {
            UVSeamMarks.SplitKey(run[i], out int a, out int b);
            // Only pairs actually removed go to undo, so redo and undo restore exactly what
            // changed.
            if (marks.Unmark(a, b)) { strokeUndo.Add(run[i]); removed++; }
        }
        if (removed > 0)
            Say("Seams: removed a run of " + removed + " edge" + (removed == 1 ? "" : "s") +
                ". " + marks.markCount + " still marked.");
        return removed > 0;
    }

    private bool UnmarkOne(UVSeamEdgePicker.Pick pick)
    {
        if (!marks.Unmark(pick.faceA, pick.faceB)) return false;
        strokeUndo.Add(UVSeamMarks.PairKey(pick.faceA, pick.faceB));
        return true;
    }

    // -------------------------------------------------------------------------
    // History. Steps back and forth through the gestures made THIS session.
    public int UndoLastStroke()
    {
        if (marks == null || history.Count == 0) { Say("Seams: nothing to undo."); return 0; }

        Stroke stroke = history[history.Count - 1];
        // The stroke moves to redo even if Apply changed nothing, so undo and redo stay in step.
        history.RemoveAt(history.Count - 1);
        int changed = Apply(stroke, reverse: true);
        redoStack.Add(stroke);
        if (overlay != null) RefreshOverlay();
        Say(changed > 0 ? "Seams: undid " + changed + " edge" + (changed == 1 ? "" : "s") + ". " + marks.markCount + " still marked." : "Seams: nothing to undo.");
        return changed;
    }

    public int RedoLastStroke()
    {
        if (marks == null || redoStack.Count == 0) { Say("Seams: nothing to redo."); return 0; }

        Stroke stroke = redoStack[redoStack.Count - 1];
        redoStack.RemoveAt(redoStack.Count - 1);
        int changed = Apply(stroke, reverse: false);
        history.Add(stroke);
        if (overlay != null) RefreshOverlay();
        Say("Seams: redid " + changed + " edge" + (changed == 1 ? "" : "s") + ".");
        return changed;
    }

    // Applies one recorded gesture forwards or backwards. An unmark stroke is
    // undone by marking and vice versa, both through the API rather than by
    // rewriting a second copy of the set.
    private int Apply(Stroke stroke, bool reverse)
    {
        // XOR of the two flags: a mark stroke undone unmarks, an unmark stroke undone re-marks,
        // and redo plays each back as recorded.
        bool asUnmark = stroke.wasUnmark != reverse;
        int changed = 0;
        for (int i = 0; i < stroke.keys.Count; i++)
        {
            UVSeamMarks.SplitKey(stroke.keys[i], out int a, out int b);
            bool did = asUnmark ? marks.Unmark(a, b) : marks.Mark(a, b);
            if (did) changed++;
        }
        return changed;
    }

    public bool TryUndo() { if (!active || history.Count == 0) return false; UndoLastStroke(); return true; }
    public bool TryRedo() { if (!active || redoStack.Count == 0) return false; RedoLastStroke(); return true; }

    public void ClearAll()
    {
        if (marks == null) return;
        int had = marks.markCount;
        // Clearing is recorded as one unmark stroke so Ctrl+Z restores every cleared edge; an
        // empty clear adds no history.
        if (had > 0)
        {
            Stroke stroke = new Stroke();
            stroke.keys.AddRange(marks.ToArray());
            stroke.wasUnmark = true;
            history.Add(stroke);
            // Oldest gesture dropped past 128, so undo can go back at most MaxHistory gestures.
            if (history.Count > MaxHistory) history.RemoveAt(0);
            // A new gesture invalidates the redo branch.
            redoStack.Clear();
        }
        marks.Clear();
        ineffectiveFaces.Clear();
        if (overlay != null) RefreshOverlay();
        Say(had > 0 ? "Seams: cleared " + had + " marked edges." : "Seams: none to clear.");
    }

    // -------------------------------------------------------------------------
    // Switching Mark Seams off keeps the marks on the model. They are what drives
    // the cut, so discarding them here would stop the next unwrap cutting where
    // the user had just been choosing.
    public void SetActive(bool on)
    {
        bool wasActive = active;
        active = on;
        if (!on) EndStroke();
        if (overlay != null)
        {
            overlay.SetVisible(on);
            if (on) RefreshOverlay();
        }

        if (on && !wasActive)
            Say("Mark Seams: click an edge to mark the ring through it, shift-click a marked edge to take the whole run off again. Drag to trace by hand, Ctrl+Z undoes a whole gesture. Then run Rebuild UVs to cut along them.");
    }

    // Handed over after an unwrap: the faces whose marked seams did not split the
    // layout. They stay marked; the overlay shows them.
    public void ShowIneffective(List<int> faces)
    {
        ineffectiveFaces.Clear();
        if (faces != null) ineffectiveFaces.AddRange(faces);
        // Revision reset to -1 forces a rebuild, since the ineffective list changed while
        // marks.revision did not.
        if (overlay != null) { overlay.builtAtRevision = -1; RefreshOverlay(); }
    }

    // The overlay is a cache of marks, so it is rebuilt FROM marks - never copied
    // into it, whose flags would then be the only record of a mark.
    private void RefreshOverlay()
    {
        if (overlay == null || marks == null || marks.sourceMesh == null || adjacencyCache == null) return;
        MeshAdjacency adj = adjacencyCache.Get(marks.sourceMesh);
        if (adj == null) return;

        Transform owner = FindOwnerTransform(marks.sourceMesh);
        if (owner == null) return;

        // RebuildIfStale decides whether anything is rebuilt; this method only gathers what it
        // needs.
        overlay.RebuildIfStale(owner, adj, marks, ineffectiveFaces);
    }

    // The transform of the MeshCollider in the scene that currently owns the
    // source mesh.
    private Transform FindOwnerTransform(Mesh mesh)
    {
        // Reused only while the cached transform still exists; a destroyed owner compares null in
        // Unity and triggers a fresh scene search.
        if (ownerCacheMesh == mesh && ownerCacheTransform != null) return ownerCacheTransform;

        ownerCacheMesh = mesh;
        ownerCacheTransform = null;
        MeshCollider[] cols = Object.FindObjectsByType<MeshCollider>(FindObjectsSortMode.None);
        for (int i = 0; i < cols.Length; i++)
        {
            if (cols[i] != null && cols[i].sharedMesh == mesh)
            {
                ownerCacheTransform = cols[i].transform;
                // The first collider found wins if several share the mesh; the search order is not
                // sorted.
                break;
            }
        }
        return ownerCacheTransform;
    }

    private void EndStroke()
    {
        // Record the stroke for history whenever it changed something, marking or
        // unmarking.
        if (strokeActive && strokeUndo.Count > 0)
        {
            Stroke stroke = new Stroke();
            stroke.keys.AddRange(strokeUndo);
            stroke.wasUnmark = strokeWasUnmark;
            history.Add(stroke);
            if (history.Count > MaxHistory) history.RemoveAt(0);
            redoStack.Clear();
        }

        // A single-change click has already reported through its own message, so the summary is
        // only for strokes that changed more than once.
        if (strokeActive && marksMadeThisStroke > 1 && marks != null)
            Say("Seams: " + marks.markCount.ToString() + " edge" + (marks.markCount == 1 ? "" : "s") + " marked. Unwrap to cut along them.");
        strokeActive = false;
        strokeUndo.Clear();
    }

    private void Say(string message)
    {
        lastMessage = message;
        if (statusBar != null) statusBar.SetStatus(message);
    }

    // UGUI raycaster. EventSystem is a MonoBehaviour that the new Input System
    // leaves completely alone.
    private bool IsPointerOverUI()
    {
        // Only sees UI under the EventSystem's raycasters; UI Toolkit panels count only if they
        // are wired into it.
        return EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
    }
}
