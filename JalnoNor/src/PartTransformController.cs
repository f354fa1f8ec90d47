using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// Move Parts.
///
/// One part of the model, moved by a three-handle gizmo, in Move / Turn / Size.
/// Dragging a handle moves / turns / resizes the part about its own centre.
///
/// The part being moved is the mesh's own transform, or the merged part it belongs to.
/// A skinned mesh is refused, and so is the whole model.
///
/// Every finished drag and every reset is recorded as an undo step.
/// </summary>
public class PartTransformController : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public ModelImporter modelImporter;
    public SubmeshSelectionController submeshSelection;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public StatusBarController statusBar;
    public UIDocument uiDocument;
    public ProjectManager projectManager;
    public ExportDirtyTracker exportDirty;

    public PartTransformOptionBar optionBar;
    public PartTransformOverlay   overlay;
    public ToolsPanel             toolsPanel;
    public MeshMergeController    meshMerge;

    /// <summary>Move Parts is the selected tool.</summary>
    public bool toolActive;

    public float grabRadiusPanel = 13f;

    public bool armed;
    public ReferenceGizmoGeometry.Mode mode;
    public ReferenceGizmoGeometry.HandleId hovered = ReferenceGizmoGeometry.HandleId.None;
    public ReferenceGizmoGeometry.HandleId grabbed = ReferenceGizmoGeometry.HandleId.None;

    /// <summary>The gizmo as built this frame.</summary>
    public ReferenceGizmoGeometry.Frame frame;

    /// <summary>The part being moved.  Null if the selection cannot be moved.</summary>
    public Transform piece;
    public int selectedPositional = -1;
    public string pieceName = "";

    /// <summary>Why the selection cannot be moved, if it cannot.</summary>
    public string refusal = "";
    public GameObject boundModel;

    /// <summary>How many of the model's paintable meshes the piece carries.</summary>
    public int piecePartCount;

    /// <summary>What the last drag changed, shown in the readout.</summary>
    public Vector3 lastMoveDelta;
    public float   lastTurnDegrees;
    public float   lastSizeRatio = 1f;

    /// <summary>Every 5% of the model's height.</summary>
    public float snapMoveFraction = 0.05f;
    public float snapTurnDegrees  = 15f;
    public float snapSizeStep     = 0.1f;
    public float sizeMin = 0.01f;
    public float sizeMax = 100f;

    /// <summary>Raised after a part is moved, reset, undone or redone.</summary>
    public event Action<Transform> OnPartMoved;

    /// <summary>How many presses the gizmo has claimed from navigation.</summary>
    public int claimsWon;

    Transform   dragPiece;
    Vector2     pressPanel;
    Vector3     startPos,
                startLocalScale,
                startLocalPos;

    /// <summary>The part's centre at the press, in world space.</summary>
    Vector3     startCenter,
                dragCenter;
    Quaternion  startRot,
                startLocalRot;
    float       moveSnapUnits = 0.1f;

    float startGrabDistance;

    float startGrabAngle;

    // --- Arming -------------------------------------------------------------

    /// <summary>Turns the gizmo on for the current model and claims presses on it.</summary>
    public bool Arm()
    {
        GameObject model = CurrentModel();
        if (model == null || paintEngine == null || paintEngine.GetSubmeshCount() <= 0)
        {
            Say("Load a model first - Move Parts moves a part of it.");
            return false;
        }

        armed      = true;
        boundModel = model;
        grabbed    = ReferenceGizmoGeometry.HandleId.None;
        hovered    = ReferenceGizmoGeometry.HandleId.None;
        // -2 matches no chip index, including -1, so the next Update always re-resolves the piece.
        selectedPositional = -2;

        if (orbitCamera != null)
            orbitCamera.AddHandleClaim(ClaimsPress);
        if (paintInputBlocker != null)
            paintInputBlocker.partGizmoActive = true;
        if (optionBar != null)
            optionBar.SetOpen(true);
        return true;
    }

    /// <summary>A part chip was pressed: select that part and make sure the gizmo is armed.</summary>
    public bool SelectAndArm(int positional)
    {
        if (submeshSelection != null && positional >= 0)
            submeshSelection.Select(positional);
        if (!toolActive && toolsPanel != null)
            toolsPanel.SelectMoveParts();
        if (armed)
        {
            // -2 matches no chip index, including -1, so the next Update always re-resolves the
            // piece.
            selectedPositional = -2;   // force the re-resolve Update would do anyway
            return true;
        }
        return Arm();
    }

    /// <summary>Called on every change of tool: arms with Move Parts, disarms otherwise.</summary>
    public void SetToolActive(bool on)
    {
        if (on == toolActive)
            return;
        toolActive = on;
        if (on)
        {
            if (!armed)
                Arm();
        }
        else if (armed)
        {
            Disarm();
        }
    }

    /// <summary>The option bar's Done button: back to the paint tool.</summary>
    public void Done()
    {
        if (toolActive && toolsPanel != null)
        {
            toolsPanel.SelectBrush();
            return;
        }
        Disarm();
    }

    // --- Claims -------------------------------------------------------------

    /// <summary>OrbitCamera asks this; true keeps the navigation off a press on a gizmo
    /// handle, which is otherwise read as the start of an orbit.</summary>
    public bool ClaimsPress(Vector2 screen)
    {
        if (!armed || piece == null || frame == null || !frame.valid)
            return false;

        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return false;

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
            return false;

        Vector2 panelPos = ToPanel(screen);

        // A press on any UI element is left to the UI, even where it overlaps a handle.
        if (panel.Pick(panelPos) != null)
            return false;

        bool won = ReferenceGizmoGeometry.Pick(frame, mode, panelPos, grabRadiusPanel)
                   != ReferenceGizmoGeometry.HandleId.None;
        if (won)
            claimsWon++;
        return won;
    }

    // --- Arm / Disarm / Toggle ---------------------------------------------

    /// <summary>Commit any held handle first, restore the paint blocker, and hand
    /// navigation back to the model.</summary>
    public void Disarm()
    {
        // Committing first keeps a drag in progress as an undo step instead of dropping it.
        if (grabbed != ReferenceGizmoGeometry.HandleId.None)
            CommitDrag();

        armed      = false;
        grabbed    = ReferenceGizmoGeometry.HandleId.None;
        hovered    = ReferenceGizmoGeometry.HandleId.None;
        frame      = null;
        boundModel = null;

        if (orbitCamera != null)
            orbitCamera.RemoveHandleClaim(ClaimsPress);
        if (paintInputBlocker != null)
            paintInputBlocker.partGizmoActive = false;
        if (optionBar != null)
            optionBar.SetOpen(false);
        if (overlay != null)
            overlay.Repaint();
    }

    public void Toggle()
    {
        if (toolsPanel != null)
        {
            // One tool at a time: the panel's own state.
            if (toolActive)
                toolsPanel.SelectBrush();
            else
                toolsPanel.SelectMoveParts();
            return;
        }

        if (armed)
            Disarm();
        else
            Arm();
    }

    /// <summary>
    /// The option bar's Move / Turn / Size chips.  A handle held at the switch is committed first.
    /// </summary>
    public void SetMode(ReferenceGizmoGeometry.Mode m)
    {
        // The held drag is committed under the old mode, so its undo label and readout match what
        // it did.
        if (grabbed != ReferenceGizmoGeometry.HandleId.None)
            CommitDrag();
        mode = m;
        if (optionBar != null)
        {
            optionBar.RefreshMode();
            optionBar.RefreshReadout();
        }
    }

    /// <summary>The option bar's Reset button: puts the current piece back where it started.
    /// Undoable.</summary>
    public void ResetPiece()
    {
        if (piece == null)
        {
            Say(string.IsNullOrEmpty(refusal) ? "Pick a part first." : refusal);
            return;
        }

        PartTransformBaseline baseline = piece.GetComponent<PartTransformBaseline>();
        if (baseline == null || !baseline.IsMoved())
        {
            Say(pieceName + " is where it started.");
            return;
        }

        // The transform just before the reset becomes the undo target; the after side is read once
        // Restore has run.
        PartTransformStep before = new PartTransformStep();
        before.piece      = piece;
        before.beforePos  = piece.localPosition;
        before.beforeRot  = piece.localRotation;
        before.beforeScale = piece.localScale;

        baseline.Restore();

        AddUndoStep(before, "reset part");
        Notify(piece, "reset");
        Say(pieceName + " is back where it started.");
    }

    // --- Per frame ----------------------------------------------------------

    void Update()
    {
        // Re-arms on its own once a model is loaded and no merge is running, while Move Parts
        // stays the tool.
        if (!armed && toolActive)
        {
            if (meshMerge == null || !meshMerge.busy)
            {
                if (CurrentModel() != null && paintEngine != null && paintEngine.GetSubmeshCount() > 0)
                    Arm();
            }
        }

        if (!armed)
            return;

        // The model itself has gone - switched or replaced.
        GameObject model = CurrentModel();
        // Comparing with boundModel catches a model replaced between frames, not just one
        // unloaded.
        if (model == null || model != boundModel || paintEngine == null || paintEngine.GetSubmeshCount() <= 0)
        {
            Disarm();
            if (!toolActive)
                Say("The model changed - Move Parts is off.");
            return;
        }

        if (viewCamera == null)
            viewCamera = Camera.main;
        if (viewCamera == null || uiDocument == null || uiDocument.rootVisualElement == null)
            return;

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
            return;

        // Follow the submeshes chip the part was picked by.  A drag in hand keeps its own
        // resolution so the chip does not change under it.
        if (grabbed == ReferenceGizmoGeometry.HandleId.None)
        {
            // Without a selection controller the first submesh is followed.
            int p = submeshSelection != null ? submeshSelection.SelectedIndex : 0;
            if (p != selectedPositional)
                ResolvePiece(p);
        }

        // Build the gizmo about the piece's centre.  While a handle is held the frame follows
        // the drag pivot, so the arrows and the drag agree.
        frame = null;
        if (grabbed != ReferenceGizmoGeometry.HandleId.None && dragPiece != null)
        {
            // During a drag the frame sits at the drag pivot, not the bounds centre, which a turn
            // or resize can shift.
            frame = ReferenceGizmoGeometry.Build(dragCenter, viewCamera, mode, ToPanel);
        }
        else
        {
            Vector3 center;
            if (piece != null && TryPieceCenter(piece, out center))
                frame = ReferenceGizmoGeometry.Build(center, viewCamera, mode, ToPanel);
        }

        if (!PointerInput.HasDevice())
        {
            if (overlay != null)
                overlay.Repaint();
            return;
        }

        Vector2 screen = PointerInput.Position();
        Vector2 pointer = ToPanel(screen);

        bool navActive = orbitCamera != null
                         && (orbitCamera.isRotating
                             || orbitCamera.isRecentering
                             || orbitCamera.paintSuppressedByNav);

        if (grabbed == ReferenceGizmoGeometry.HandleId.None)
        {
            bool overUI = panel.Pick(pointer) != null;
            bool framed = frame != null && frame.valid;
            // Hover is suppressed over UI, during navigation, or without a valid frame, so a press
            // there never starts a drag.
            hovered = overUI || navActive || !framed
                          ? ReferenceGizmoGeometry.HandleId.None
                          : ReferenceGizmoGeometry.Pick(frame, mode, pointer, grabRadiusPanel);

            if (PointerInput.WasPressedThisFrame()
                && !overUI && !navActive && !PointerInput.NavModifierHeld())
            {
                if (hovered != ReferenceGizmoGeometry.HandleId.None && piece != null)
                    BeginDrag(hovered, pointer);
                else
                    PickPartUnder(screen);   // (a press over the chips or the bar is not a pick)
            }
        }
        else if (!PointerInput.IsPressed() || PointerInput.WasReleasedThisFrame())
        {
            CommitDrag();
        }
        else
        {
            DragTo(pointer);
        }

        if (overlay != null)
            overlay.Repaint();
    }

    // --- Picking ------------------------------------------------------------

    /// <summary>
    /// A click on the model off the gizmo picks the part under the pointer.
    /// </summary>
    void PickPartUnder(Vector2 screen)
    {
        if (submeshSelection == null)
            return;

        int positional = submeshSelection.ResolvePositional(screen);
        if (positional < 0)
            return;

        submeshSelection.Select(positional);
        ResolvePiece(positional);
    }

    /// <summary>
    /// Work out what the given submesh is, and whether this tool may move it.
    ///
    /// A skinned mesh is refused, and so is a submesh whose part would be the whole model.
    /// A submesh inside a merged part resolves to that part.
    /// </summary>
    public void ResolvePiece(int positional)
    {
        selectedPositional = positional;
        piece = null;
        pieceName = "";
        piecePartCount = 0;
        refusal = "";

        GameObject model = CurrentModel();
        if (model == null || paintEngine == null)
        {
            refusal = "No model.";
            RefreshBar();
            return;
        }

        PaintManager pm = positional >= 0 ? paintEngine.GetPaintManagerByIndex(positional) : null;
        GameObject host = pm != null ? pm.ObjectForPainting : null;
        if (host == null)
        {
            refusal = "Click a part of the model to move it.";
            RefreshBar();
            return;
        }

        string label = paintEngine.GetSubmeshDisplayName(positional);

        if (host.GetComponent<SkinnedMeshRenderer>() != null)
        {
            // Its bones are its place, and nothing here rebinds them.
            refusal = label + " is skinned - its bones place it, so it cannot be moved here.";
            RefreshBar();
            return;
        }

        Transform modelRoot = model.transform;

        // Start at the mesh's own transform and walk up to the topmost merged part below the
        // model: that is the part this choice is a member of.
        Transform part = host.transform;
        // The loop keeps overwriting part, so the highest MergedMeshPart below the model wins;
        // with none it stays the mesh itself.
        for (Transform t = host.transform; t != null && t != modelRoot; t = t.parent)
        {
            if (t.GetComponent<MergedMeshPart>() != null)
                part = t;
        }

        // Reached when the mesh sits on the model root itself, or its merged part is the root.
        if (part == modelRoot)
        {
            refusal = label + " is the whole model - move it with Meshes > Scale and Orientation.";
            RefreshBar();
            return;
        }

        piece      = part;
        // A merged part is named from the part itself; otherwise the submesh's name is used.
        pieceName = part.GetComponent<MergedMeshPart>() != null ? part.name : label;
        piecePartCount = CountPartsUnder(part);
        RefreshBar();
    }

    int CountPartsUnder(Transform t)
    {
        int n = 0;
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        for (int i = 0; i < count; i++)
        {
            PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            if (pm == null || pm.ObjectForPainting == null)
                continue;
            // IsChildOf is true for t itself too; both tests count meshes on the part and under
            // it.
            if (pm.ObjectForPainting.transform == t || pm.ObjectForPainting.transform.IsChildOf(t))
                n++;
        }
        return n;
    }

    /// <summary>
    /// The part's centre: bounds centre of its own enabled renderers.  The gizmo sits there
    /// and the part turns and grows about there.
    /// </summary>
    public static bool TryPieceCenter(Transform t, out Vector3 center)
    {
        center = Vector3.zero;
        if (t == null)
            return false;

        Renderer[] rs = t.GetComponentsInChildren<Renderer>(false);
        bool have = false;
        Bounds b = default;
        for (int i = 0; i < rs.Length; i++)
        {
            Renderer r = rs[i];
            if (r == null || !r.enabled)
                continue;
            if (!have) { b = r.bounds; have = true; }
            else b.Encapsulate(r.bounds);
        }

        if (!have)
            return false;
        center = b.center;
        return true;
    }

    // --- Drag ----------------------------------------------------------------

    void BeginDrag(ReferenceGizmoGeometry.HandleId handle, Vector2 pointerPanel)
    {
        if (piece == null || frame == null || !frame.valid)
            return;

        grabbed    = handle;
        dragPiece  = piece;
        pressPanel = pointerPanel;

        PartTransformBaseline baseline = dragPiece.GetComponent<PartTransformBaseline>();
        if (baseline == null)
            baseline = dragPiece.gameObject.AddComponent<PartTransformBaseline>();
        // Added on the first drag only, so a part never dragged has no baseline and Reset reports
        // it unmoved.
        baseline.CaptureIfNeeded();

        startPos        = dragPiece.position;
        startRot        = dragPiece.rotation;
        startLocalScale = dragPiece.localScale;
        startLocalPos   = dragPiece.localPosition;
        startLocalRot   = dragPiece.localRotation;

        startCenter     = frame.originWorld;
        dragCenter      = startCenter;

        // At least 1 panel unit, so DragSize never divides by zero when the press lands on the
        // origin.
        startGrabDistance = Mathf.Max(Vector2.Distance(pointerPanel, frame.originPanel), 1f);
        startGrabAngle    = ReferenceGizmoController.AngleAround(frame.originPanel, pointerPanel);

        // Move snap is a fraction of model height: a 2-unit-tall model with 0.05 snaps every 0.1
        // units.
        moveSnapUnits = Mathf.Max(ModelHeight() * snapMoveFraction, 0.0001f);
        lastMoveDelta   = Vector3.zero;
        lastTurnDegrees = 0f;
        lastSizeRatio   = 1f;

        if (optionBar != null)
            optionBar.RefreshReadout();
    }

    void DragTo(Vector2 pointerPanel)
    {
        if (dragPiece == null)
        {
            grabbed = ReferenceGizmoGeometry.HandleId.None;
            return;
        }
        if (frame == null || !frame.valid)
            return;

        bool snap = PointerInput.ShiftHeld();

        if (mode == ReferenceGizmoGeometry.Mode.Move)
            DragMove(pointerPanel, snap);
        else if (mode == ReferenceGizmoGeometry.Mode.Turn)
            DragTurn(pointerPanel, snap);
        else
            DragSize(pointerPanel, snap);

        if (optionBar != null)
            optionBar.RefreshReadout();
    }

    void DragMove(Vector2 pointerPanel, bool snap)
    {
        int axis = (int)grabbed;
        if (axis < 0 || axis > 2)
            return;

        Vector2 along = frame.arrowTip[axis] - frame.originPanel;
        if (along.sqrMagnitude < 0.0001f)
            return;
        along.Normalize();

        // Pointer travel along the on-screen arrow, turned into world units: 40 panel units at 200
        // per world unit gives 0.2.
        float units = Vector2.Dot(pointerPanel - pressPanel, along)
                      / Mathf.Max(frame.panelPerWorld, 0.0001f);
        if (snap)
            units = Mathf.Round(units / moveSnapUnits) * moveSnapUnits;

        // Moves along a fixed world axis, measured from the press, so the drag never accumulates
        // per-frame error.
        Vector3 delta = ReferenceGizmoGeometry.Axis(axis) * units;
        dragPiece.position = startPos + delta;
        dragCenter = startCenter + delta;
        lastMoveDelta = delta;
    }

    void DragTurn(Vector2 pointerPanel, bool snap)
    {
        int axis = (int)grabbed;
        if (axis < 0 || axis > 2)
            return;

        float angleNow = ReferenceGizmoController.AngleAround(frame.originPanel, pointerPanel);
        float delta = Mathf.DeltaAngle(startGrabAngle, angleNow);

        Vector3 worldAxis = ReferenceGizmoGeometry.Axis(axis);
        // Flips the angle when the axis points at the camera, so the part turns the way the
        // pointer circles.
        float sign = Vector3.Dot(viewCamera.transform.forward, worldAxis) >= 0f ? 1f : -1f;
        float degrees = delta * sign;
        if (snap)
            degrees = Mathf.Round(degrees / snapTurnDegrees) * snapTurnDegrees;

        // About the part's own centre: the turn changes the part's facing, never where it
        // stands.
        Quaternion r = Quaternion.AngleAxis(degrees, worldAxis);
        // Pre-multiplying applies the turn in world space; the position swings about the centre,
        // so the centre stays put.
        dragPiece.rotation = r * startRot;
        dragPiece.position = startCenter + r * (startPos - startCenter);
        dragCenter = startCenter;

        lastTurnDegrees = degrees;
    }

    void DragSize(Vector2 pointerPanel, bool snap)
    {
        // The ratio is distance from the gizmo centre now over at the press: pressing at 50 and
        // dragging to 100 doubles the size.
        float dist = Mathf.Max(Vector2.Distance(pointerPanel, frame.originPanel), 1f);
        float ratio = dist / startGrabDistance;

        if (snap)
            ratio = Mathf.Max(snapSizeStep, Mathf.Round(ratio / snapSizeStep) * snapSizeStep);

        ratio = Mathf.Clamp(ratio, sizeMin, sizeMax);

        // Grow about the part's centre, so it stays where it reads.  Scale is relative to the
        // start of the drag each frame, never per-frame.
        dragPiece.localScale = startLocalScale * ratio;
        // Scaling the offset from centre by the same ratio keeps the bounds centre fixed while the
        // part grows.
        dragPiece.position   = startCenter + (startPos - startCenter) * ratio;
        dragCenter = startCenter;

        lastSizeRatio = ratio;
    }

    void CommitDrag()
    {
        // Handle and piece are cleared before any early return, so a lost piece still ends the
        // drag.
        ReferenceGizmoGeometry.HandleId finished = grabbed;
        grabbed = ReferenceGizmoGeometry.HandleId.None;

        Transform moved = dragPiece;
        dragPiece = null;

        if (finished == ReferenceGizmoGeometry.HandleId.None || moved == null)
            return;

        // One undo entry per drag: the transform before the press and after the release.
        PartTransformStep before = new PartTransformStep();
        before.piece      = moved;
        // Local values from the press are used, since world values would change meaning if a
        // parent moved.
        before.beforePos  = startLocalPos;
        before.beforeRot  = startLocalRot;
        before.beforeScale = startLocalScale;
        AddUndoStep(before, "move part");

        Notify(moved, mode.ToString().ToLowerInvariant());

        if (optionBar != null)
            optionBar.RefreshReadout();
    }

    // --- Undo / Redo ---------------------------------------------------------

    /// <summary>
    /// Records one part's before and after transform on the undo stack.  Nothing is recorded
    /// if the transform did not change.
    /// </summary>
    void AddUndoStep(PartTransformStep step, string label)
    {
        if (step == null || step.piece == null)
            return;

        Transform t = step.piece;
        step.afterPos   = t.localPosition;
        step.afterRot   = t.localRotation;
        step.afterScale = t.localScale;

        // Exact comparison: a click with no movement adds no undo step.
        if (step.afterPos == step.beforePos && step.afterRot == step.beforeRot
                                            && step.afterScale == step.beforeScale)
            return;

        if (paintEngine == null || paintEngine.undoJournal == null)
            return;

        // Both lambdas capture the same step, so undo and redo replay the recorded local
        // transforms.
        UndoObjectStep objectStep =
            new UndoObjectStep(label, new Action(() => ApplyStep(step, false)),
                                      new Action(() => ApplyStep(step, true)));
        paintEngine.undoJournal.AddObjectStep(objectStep);
    }

    public void ApplyStep(PartTransformStep step, bool after)
    {
        if (step == null || step.piece == null)
            return;

        Transform t = step.piece;
        t.localPosition = after ? step.afterPos   : step.beforePos;
        t.localRotation = after ? step.afterRot   : step.beforeRot;
        t.localScale    = after ? step.afterScale : step.beforeScale;

        Notify(t, after ? "redo" : "undo");
        if (optionBar != null)
            optionBar.RefreshReadout();
    }

    void Notify(Transform moved, string what)
    {
        // Keep physics in step with the moved part, and mark the project and export dirty.
        Physics.SyncTransforms();
        if (projectManager != null)
            projectManager.MarkAssetsDirty();
        if (exportDirty != null)
            exportDirty.MarkDirty("a part was moved");

        Debug.Log("[PartTransform] " + what + " '" + moved.name
                  + "' localPos=" + moved.localPosition.ToString("F4")
                  + " localRot=" + moved.localRotation.eulerAngles.ToString("F2")
                  + " localScale=" + moved.localScale.ToString("F4")
                  + " parts=" + CountPartsUnder(moved));

        if (OnPartMoved != null)
            OnPartMoved(moved);
    }

    // --- Readouts and geometry ---------------------------------------------

    public string Readout()
    {
        if (piece == null)
            return "";

        if (mode == ReferenceGizmoGeometry.Mode.Move)
            return "Move  X " + lastMoveDelta.x.ToString("0.###")
                   + "   Y " + lastMoveDelta.y.ToString("0.###")
                   + "   Z " + lastMoveDelta.z.ToString("0.###");
        if (mode == ReferenceGizmoGeometry.Mode.Turn)
            return "Turn  " + lastTurnDegrees.ToString("0.#") + " deg";
        return "Size  x" + lastSizeRatio.ToString("0.###");
    }

    /// <summary>What is being moved, named - or why it cannot be moved.</summary>
    public string PieceLine()
    {
        if (piece == null)
            return string.IsNullOrEmpty(refusal) ? "Click a part of the model." : refusal;
        if (piecePartCount > 1)
            return pieceName + "  (" + piecePartCount + " parts move together)";
        return pieceName;
    }

    void RefreshBar()
    {
        if (optionBar != null)
        {
            optionBar.RefreshPiece();
            optionBar.RefreshReadout();
        }
    }

    float ModelHeight()
    {
        GameObject model = CurrentModel();
        if (model == null)
            return 1f;

        Renderer[] rs = model.GetComponentsInChildren<Renderer>(false);
        if (rs.Length == 0)
            return 1f;

        Bounds b = rs[0].bounds;
        for (int i = 1; i < rs.Length; i++)
            b.Encapsulate(rs[i].bounds);
        // Height is at least a quarter of the widest side, so a flat model still gets a usable
        // move snap, and never below 1e-4.
        return Mathf.Max(b.size.y, Mathf.Max(b.size.x, b.size.z) * 0.25f, 1e-4f);
    }

    GameObject CurrentModel()
    {
        if (modelImporter != null)
            return modelImporter.currentModel;
        if (appManager != null && appManager.modelImporter != null)
            return appManager.modelImporter.currentModel;
        return null;
    }

    public Vector2 ToPanel(Vector2 screen)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return screen;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
            return screen;
        // Input screen space has y up while the panel's has y down, so y is flipped before
        // conversion.
        return RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
    }

    void Say(string message)
    {
        if (statusBar != null)
            statusBar.SetStatus(message);
    }

    /// <summary>
    /// Restores the paint blocker and stops claiming presses, so a disabled controller
    /// cannot keep navigation off the model.
    /// </summary>
    void OnDisable()
    {
        if (paintInputBlocker != null)
            paintInputBlocker.partGizmoActive = false;
        if (orbitCamera != null)
            orbitCamera.RemoveHandleClaim(ClaimsPress);
        armed = false;
        if (overlay != null)
            overlay.Repaint();
    }
}
