using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The strata tool: draw closed curve shapes with dots on the sculpt plate,
/// give each one a LEVEL (0 = lowest, 20 = highest), optionally make it a
/// TERRACE (<see cref="StrataShape.terrace"/>) of concentric steps up to its
/// level, then GENERATE to turn the shapes into stepped terrain through
/// Terrain Builder's height route as one undo step.
///
/// Per press: a handle tip of the selected dot bends the curve; a DOT selects
/// its shape and moves it (a double click toggles a hard corner); the selected
/// shape's outline inserts a dot; another shape's outline selects it; open
/// ground starts a new shape, or adds the next dot while placing. Closing the
/// loop (clicking the first dot), clicking the last dot or pressing Enter
/// finishes placing.
///
/// Keys: Esc finishes placing or drops the dot / shape selection, Delete
/// removes a dot or - with none selected - the whole shape, H clears a dot's
/// handles back to the automatic curve.
/// </summary>
public class StrataTool : MonoBehaviour
{
    // ----------------------------------------------------------- Binds

    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public StatusBarController statusBar;
    public ToolsPanel toolsPanel;

    /// <summary>Terrain Builder's (sculpt) tool: the "is there terrain" check
    /// and the apply + one-undo-step route Generate shares.</summary>
    public TerrainBuilderTool terrainTool;

    /// <summary>The SCULPT height field: the plan plate the shapes live on and
    /// the heights Generate steps.</summary>
    public TerrainBuilderField field;

    /// <summary>The sculpt mesh, to project outlines onto it.</summary>
    public TerrainBuilderMesh terrainMesh;

    public TerrainBuilderSize size;
    public StrataGenerator generator;
    public StrataOverlay overlay;
    public StrataOptionBar optionBar;
    public StrataOptionsPanel optionsPanel;

    // ------------------------------------------------------------ State

    /// <summary>The shapes, in draw order. Public so the panel can read it.</summary>
    public List<StrataShape> shapes = new List<StrataShape>();

    /// <summary>Index into <see cref="shapes"/>, -1 = none.</summary>
    public int selected = -1;

    /// <summary>Index of the selected dot within the selected shape, -1 = none.</summary>
    public int selectedDot = -1;

    /// <summary>NEW shapes on open ground start at this level (0-20). Shapes
    /// drawn on top of another automatically go to that one's level + 1.</summary>
    public int newLevel = 1;

    /// <summary>NEW shapes become terraces with this many steps; 1 = flat.</summary>
    public int newSteps = 4;

    public int nextId = 1;
    public bool strataActive;

    /// <summary>True while dots are being placed for a new shape.</summary>
    public bool placing;

    public int dragKind;            // DragNone / DragDot / DragNewDot / DragHandleIn / DragHandleOut
    public bool newTerrace;         // TERRACE state for new shapes
    public Vector2 cursorScreen;    // last cursor pos, for the overlay ghost
    public bool cursorOnPlate;      // is the cursor over the plate
    public Vector2 cursorPlan;
    public string lastStatus = "";
    public bool pressOwned;
    public int generates;           // diagnostic: Generate runs
    public int undoSteps;           // diagnostic: recorded undo steps

    private bool cameraLocked;
    private float lastPressTime = -10f;
    private int lastPressShape = -1;
    private int lastPressDot = -1;
    private bool dragMoved;         // did the drag actually change anything?
    private Vector2 dragGrab;       // dot press: where on the dot the cursor sits (no jump on first move)
    private Vector2 pressScreen;    // preview drag: where the press started (the dead zone's origin)
    private List<StrataShape> editBefore; // the shapes before the edit in flight
    private int editBeforeSelected = -1;
    private bool claimAdded;

    public const int DragNone = 0;
    public const int DragDot = 1;
    public const int DragNewDot = 2;
    public const int DragHandleIn = 3;
    public const int DragHandleOut = 4;

    public float dotPickPx = 10f;
    public float handlePickPx = 9f;
    public float curvePickPx = 7f;
    public float doubleClickTime = 0.4f;
    /// <summary>Dead zone before a brand-new dot's handle follows the drag.</summary>
    public float dragStartPx = 4f;

    /// <summary>Allowed overshoot past the plate when dragging, as a fraction
    /// of its side: a boundary dot can be dragged to the true edge, and the
    /// handles there still have room outside.</summary>
    public float plateReach = 1.25f;

    const string KeyNewLevel = "smp.strata.newlevel";
    const string KeyNewTerrace = "smp.strata.newterrace";
    const string KeyNewSteps = "smp.strata.newsteps";

    void Awake()
    {
        // Stored values are clamped on load, so a bad saved level (0-20) or step count (1-20)
        // can't leak into new shapes.
        newLevel = Mathf.Clamp(PlayerPrefs.GetInt(KeyNewLevel, newLevel), 0, 20);
        newTerrace = PlayerPrefs.GetInt(KeyNewTerrace, newTerrace ? 1 : 0) != 0;
        newSteps = Mathf.Clamp(PlayerPrefs.GetInt(KeyNewSteps, newSteps), 1, 20);
    }

    // ------------------------------------------------------ Activation

    public void SetActive(bool on)
    {
        // Repeated calls with the same state do nothing; the orbit camera claim is registered only
        // once over the tool's life.
        if (strataActive == on) return;
        strataActive = on;
        if (paintInputBlocker != null) paintInputBlocker.strataToolActive = on;
        if (on && !claimAdded && orbitCamera != null)
        {
            orbitCamera.AddHandleClaim(ClaimsPress);
            claimAdded = true;
        }
        if (overlay != null) overlay.SetShown(on);
        if (optionBar != null) optionBar.SetVisible(on);
        if (on)
        {
            if (!HasTerrain())
                Say("Strata: needs a terrain. Press New Terrain on the top bar (or File > New Terrain), then click to draw areas.");
            else if (shapes.Count == 0)
                Say("Strata: click on the terrain to draw an area (drag to pull curves), click the first dot to close it, then Generate.");
            else
                Say("Strata: " + shapes.Count + " shape" + (shapes.Count == 1 ? "" : "s")
                    + ". Click one to edit it, click open ground for a new one, Generate to update the terrain.");
            return;
        }
        // Switching off ends a drag and finishes placing, so their undo steps are recorded before
        // the tool goes quiet.
        if (dragKind != DragNone) Release();
        if (placing) FinishPlacing();
        LockCamera(false);
        if (optionsPanel != null && optionsPanel.IsOpen()) optionsPanel.Close();
    }

    // ----------------------------------- Terrain field + selection access

    /// <summary>Live sculpt field present: the terrain tool has terrain, the
    /// field exists and there is a mesh root to project onto.</summary>
    public bool HasTerrain()
    {
        return terrainTool != null && terrainTool.HasTerrain()
            && field != null && field.HasField()
            && terrainMesh != null && terrainMesh.root != null;
    }

    public StrataShape Selected()
    {
        if (selected < 0 || selected >= shapes.Count) return null;
        return shapes[selected];
    }

    public Camera Cam()
    {
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    // ---------------------------------------------------------- Update

    void Update()
    {
        if (!strataActive) return;
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Idle(); return; }
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) { Idle(); return; }
        if (Cam() == null || !PointerInput.HasDevice()) return;

        Vector2 pos = PointerInput.Position();
        cursorScreen = pos;
        cursorOnPlate = ScreenToPlan(pos, out cursorPlan) && InsidePlate(cursorPlan, plateReach);

        Keys();

        // While the orbit camera is rotating, recentering or suppressing painting, presses are
        // ignored and a drag in flight ends.
        bool navBusy = orbitCamera != null
                    && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool magicArea = orbitCamera != null && orbitCamera.IsInMagicArea(pos);

        // The claim is cleared as soon as the button is up, so the camera lock releases the frame
        // the press ends.
        if (!PointerInput.IsPressed()) pressOwned = false;

        if (PointerInput.WasPressedThisFrame() && !navBusy && !magicArea
            && !IsPointerOverUI(pos) && !PointerInput.NavModifierHeld())
            pressOwned = Press(pos);
        else if (PointerInput.IsPressed() && dragKind != DragNone)
        {
            if (navBusy) Release();
            else Drag(pos);
        }
        else if (!PointerInput.IsPressed() && dragKind != DragNone)
            Release();

        // The camera takes no input while this tool owns the press, so dragging a dot doesn't also
        // orbit the view.
        LockCamera(pressOwned);
        if (overlay != null) overlay.MarkDirty();
    }

    void Idle()
    {
        if (dragKind != DragNone) Release();
        pressOwned = false;
        LockCamera(false);
    }

    void OnDisable() { LockCamera(false); }

    // ------------------------------------------------------- Press claim

    /// <summary>Handle-claim callback registered with OrbitCamera: claims a
    /// press on a DOT, a HANDLE, or the plate (slightly beyond its sides)
    /// while the tool is active and there is terrain.</summary>
    public bool ClaimsPress(Vector2 screen)
    {
        if (!strataActive || !HasTerrain()) return false;
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) return false;
        if (PointerInput.NavModifierHeld()) return false;
        int dummyShape, dummyDot;
        if (PickDot(screen, out dummyShape, out dummyDot)) return true;
        bool dummyOut;
        if (PickHandle(screen, out dummyOut)) return true;
        Vector2 plan;
        // Claims only slightly past the plate (1.05 of its half-size), narrower than the 1.25
        // reach used for dragging and the cursor test.
        return ScreenToPlan(screen, out plan) && InsidePlate(plan, 1.05f);
    }

    // ------------------------------------------------ Press / Drag / Release

    /// <summary>The press state machine. A press that lands on the selected
    /// dot's handle bends that curve; on a DOT selects the shape and starts a
    /// move (two quick presses = hard/soft corner); on the selected shape's
    /// outline inserts a dot; on another shape's outline selects it; on open
    /// ground places a shape's first dot. While <see cref="placing"/> the same
    /// press keeps adding dots, closing the loop on the first one. Returns
    /// whether the press was kept.</summary>
    bool Press(Vector2 pos)
    {
        if (!HasTerrain())
        {
            Say("Strata: no terrain loaded. Press New Terrain on the top bar first.");
            return false;
        }
        float now = Time.unscaledTime;

        // 1) A handle of the SELECTED shape's selected dot: bend that curve.
        StrataShape sel = Selected();
        bool outSide;
        if (sel != null && selectedDot >= 0 && PickHandle(pos, out outSide))
        {
            if (!placing) BeginEdit();
            dragKind = outSide ? DragHandleOut : DragHandleIn;
            dragMoved = false;
            return true;
        }

        // 2) A dot (any shape; the selected one wins, then draw order).
        int si, di;
        if (PickDot(pos, out si, out di))
        {
            StrataShape s = shapes[si];
            // A double click needs the same shape and dot as the last remembered press, within
            // doubleClickTime seconds (0.4 by default).
            bool doubleClick = now - lastPressTime < doubleClickTime
                            && lastPressShape == si && lastPressDot == di;
            RememberPress(now, si, di);

            // Placing for THIS shape: the last dot finishes, the first closes the loop.
            if (placing && si == selected)
            {
                if (di == s.Count - 1)
                {
                    if (doubleClick) { ToggleHard(si, di); return true; }
                    FinishPlacing();
                    return true;
                }
                // Closing needs at least 3 dots; with fewer, a press on the first dot falls
                // through to the move / double-click path below.
                if (di == 0 && s.Count >= 3)
                {
                    s.closed = true;
                    s.Touch();
                    FinishPlacing();
                    Say("Strata: loop closed - level " + s.level
                        + ". Generate puts it on the terrain. Double click a dot for a hard corner.");
                    return true;
                }
            }
            if (doubleClick)                                                // double-clicked a dot: hard / soft
            {
                ToggleHard(si, di);
                return true;
            }

            // Pick up this dot (selects the shape) and move it.
            if (placing) { FinishPlacing(); si = shapes.IndexOf(s); if (si < 0) return true; }
            selected = si;
            selectedDot = di;
            BeginEdit();
            dragKind = DragDot;
            dragMoved = false;
            // Keeps the dot's offset from the cursor so the first move doesn't snap the dot's
            // centre onto the cursor. Off the plate there is no valid cursorPlan, so the offset is
            // zero.
            dragGrab = cursorOnPlate ? s.points[di] - cursorPlan : Vector2.zero;
            pressScreen = pos;
            Sync();
            Say("Strata: drag the dot to move it, drag a handle tip to bend the curve. Double click = "
                + (s.IsHard(di) ? "soft" : "hard") + " corner. Delete removes it.");
            return true;
        }

        // 3) Open ground from here on.
        if (!cursorOnPlate)
        {
            if (placing) { FinishPlacing(); return true; }   // a click off the plate still finishes
            return false;
        }
        if (placing && sel != null)
        {
            // Drawing: this click is the next dot (drag while pressing pulls
            // its curve), keeping the loop open for more.
            sel.AddDot(cursorPlan, PointerInput.ShiftHeld());
            selectedDot = sel.Count - 1;
            dragKind = DragNewDot;
            dragMoved = false;
            pressScreen = pos;
            RememberPress(now, selected, selectedDot);
            Say("Strata: " + sel.Count + " dots. Click the first dot to close the loop, the last dot or Enter"
                + " to finish. Drag while clicking pulls a curve.");
            return true;
        }
        if (sel != null && PickCurve(sel, pos, out di))
        {
            BeginEdit();
            // A press on the outline inserts a dot at the cursor (before the
            // next dot when it hits a segment) and drags it onto the curve.
            int after = di < 0 ? sel.Count : di + 1;
            sel.InsertDot(after, cursorPlan);
            selectedDot = after;
            dragKind = DragDot;
            // Marked as moved at once so Release records the insertion as an undo step even if the
            // cursor never moves.
            dragMoved = true;
            dragGrab = Vector2.zero;
            RememberPress(now, selected, after);
            Sync();
            Say("Strata: dot inserted - drag to place it.");
            return true;
        }
        // Another shape's outline selects it.
        for (int i = shapes.Count - 1; i >= 0; i--)
        {
            if (i == selected) continue;
            if (PickCurve(shapes[i], pos, out di))
            {
                selected = i;
                selectedDot = -1;
                Sync();
                Say("Strata: shape " + shapes[i].id + ", level " + shapes[i].level
                    + ". Raise / Lower / Level on the top bar change it; click a dot to edit.");
                return true;
            }
        }
        // A fresh (or additional) area starts with its first dot here.
        StartShape(cursorPlan, PointerInput.ShiftHeld());
        RememberPress(now, selected, 0);
        pressScreen = pos;
        return true;
    }

    void RememberPress(float t, int si, int di) { lastPressTime = t; lastPressShape = si; lastPressDot = di; }

    /// <summary>Drag the held dot / handle with the cursor (clamped to the
    /// plate plus <see cref="plateReach"/>, so a boundary dot can reach the
    /// true edge while its handles keep room outside).</summary>
    void Drag(Vector2 pos)
    {
        StrataShape s = Selected();
        if (s == null || selectedDot < 0 || selectedDot >= s.Count) { dragKind = DragNone; return; }
        Vector2 plan;
        if (!ScreenToPlan(pos, out plan)) return;
        plan = ClampPlate(plan, plateReach);
        int di = selectedDot;
        if (dragKind == DragDot)
        {
            Vector2 np = plan + dragGrab;
            if ((np - s.points[di]).sqrMagnitude > 1e-14f)
            {
                s.points[di] = np;
                s.Touch();
                dragMoved = true;
            }
            return;
        }
        if (dragKind == DragNewDot)
        {
            // No straight hairline: nothing happens until the cursor really
            // drags, and then the handle follows with its tip on the cursor.
            if (!dragMoved && (pos - pressScreen).magnitude < dragStartPx) return;
            dragMoved = true;
            Vector2 hi = plan - s.points[di];
            // A zero-length handle would make no direction, so it is skipped.
            if (hi.sqrMagnitude < 1e-12f) return;
            s.hard[di] = false;
            s.SetHandle(di, true, hi, -hi);
            // Sets the in handle explicitly to the mirror of the out handle, so the curve runs
            // smooth through the dot with the out tip on the cursor.
            s.handleIn[di] = -hi;
            s.Touch();
            return;
        }
        if (dragKind != DragHandleIn && dragKind != DragHandleOut) return;
        bool out1 = dragKind == DragHandleOut;
        Vector2 inH, outH;
        bool dIn, dOut;
        // The automatic handles are read before setting, so the half that is not dragged keeps the
        // shape it shows now.
        StrataCurve.AutoHandles(s, di, out inH, out outH, out dIn, out dOut);
        Vector2 h = plan - s.points[di];
        // The dragged half follows the cursor; the other half is passed its
        // current automatic handle.
        s.SetHandle(di, out1, h, out1 ? inH : outH);
        dragMoved = true;
    }

    /// <summary>End the drag: one undo step if anything moved.</summary>
    void Release()
    {
        int k = dragKind;
        dragKind = DragNone;
        // A new dot's drag is not its own undo step: the whole placing session is committed once
        // by FinishPlacing.
        if (k == DragNewDot || placing) return;         // placing commits when the shape is finished
        if (dragMoved)
        {
            CommitEdit(k == DragDot ? "Strata move dot" : "Strata bend curve");
        }
        else
        {
            // Nothing moved, so the snapshot from BeginEdit is dropped without recording a step.
            editBefore = null;
        }
        dragMoved = false;
    }

    // ---------------------------------------------------- Keys / actions

    /// <summary>While the tool is open: Enter finishes the shape being
    /// placed, Esc finishes it (or deselects a selected dot / the shape), Delete
    /// removes the selected dot or - with none selected - the whole shape,
    /// H clears a dot's handles back to automatic.</summary>
    void Keys()
    {
        Keyboard k = Keyboard.current;
        if (k == null || TextFieldHasFocus()) return;
        if (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame)
            if (placing) FinishPlacing();
        if (k.escapeKey.wasPressedThisFrame)
        {
            if (placing) FinishPlacing();
            else if (selectedDot >= 0) selectedDot = -1;
            else selected = -1;
            Sync();
        }
        // Handle clearing and deletion wait until no drag is in flight, so they can't change the
        // dots under a held drag.
        if (dragKind != DragNone) return;
        if (k.hKey.wasPressedThisFrame && !PointerInput.ShiftHeld())
        {
            StrataShape s = Selected();
            if (s != null && selectedDot >= 0 && s.HasHandles(selectedDot))
            {
                Edit("Strata automatic handles", delegate { s.ClearHandles(selectedDot); });
                Say("Strata: dot back on the automatic curve.");
            }
        }
        if (k.deleteKey.wasPressedThisFrame || k.backspaceKey.wasPressedThisFrame)
        {
            StrataShape s = Selected();
            if (s == null) return;
            if (placing)
            {
                if (s.Count > 1)
                {
                    // While placing, the removed dot belongs to the uncommitted session, so no
                    // undo step is recorded.
                    s.RemoveDot(s.Count - 1);       // the pending dot - nothing to undo
                    selectedDot = s.Count - 1;
                    Say("Strata: last dot removed.");
                }
                else
                {
                    // A one-dot shape is removed with its BeginEdit snapshot dropped, leaving no
                    // undo step.
                    shapes.RemoveAt(selected);      // the shape held no real edit
                    selected = -1;
                    selectedDot = -1;
                    placing = false;
                    editBefore = null;
                    Say("Strata: shape dropped.");
                }
            }
            else if (selectedDot >= 0)
            {
                // A finished shape keeps at least 3 dots; removing one from a 3-dot shape is
                // refused.
                if (s.Count <= 3)
                {
                    Say("Strata: a shape keeps at least 3 dots. Press Delete with no dot selected (Esc) to remove the whole shape.");
                }
                else
                {
                    int di = selectedDot;
                    Edit("Strata remove dot", delegate { s.RemoveDot(di); });
                    // The RemoveDot runs inside Edit, so the snapshot is taken before the dot goes
                    // and the step restores it.
                    selectedDot = -1;
                    Say("Strata: dot removed.");
                }
            }
            else
            {
                DeleteSelected();
            }
            Sync();
        }
    }

    // ----------------------------------------------------------- Editing

    /// <summary>Start a NEW shape at a point: a shape is one dot until the
    /// next press. Its level comes from <see cref="LevelForNewAt"/>; a terrace
    /// is raised so its steps fit above the shape it was drawn inside. A
    /// preview drag after the press then bends it through this dot.</summary>
    void StartShape(Vector2 p, bool hard)
    {
        if (placing) FinishPlacing();
        // The snapshot is taken before the shape exists, so the whole placing session undoes as
        // one step once FinishPlacing commits it.
        BeginEdit();
        StrataShape s = new StrataShape();
        s.id = nextId++;
        s.level = LevelForNewAt(p);
        s.terrace = newTerrace;
        s.terraceSteps = newSteps;
        // A terrace occupies a level per step, so make sure its top level
        // leaves room for every step above the ground it sits on.
        if (s.terrace)
        {
            StrataShape inner = InnermostAt(p, null);
            int innerL = inner != null ? inner.level : 0;
            // A terrace needs one level per step above the shape under it, e.g. inner level 3 with
            // 4 steps gives at least level 7, capped at 20.
            s.level = Mathf.Clamp(Mathf.Max(s.level, innerL + newSteps), 0, 20);
        }
        s.AddDot(p, hard);
        shapes.Add(s);
        selected = shapes.Count - 1;
        selectedDot = 0;
        placing = true;
        dragKind = DragNewDot;
        dragMoved = false;
        Sync();
        Say("Strata: new " + (s.terrace ? "terrace (" + s.terraceSteps + " steps up to level " + s.level + ")" : "shape at level " + s.level)
            + ". Keep clicking to add dots (drag to curve), click the first dot to close it.");
    }

    /// <summary>The level for a shape started at this point: <see cref="newLevel"/>
    /// on open ground, one ABOVE the innermost shape covering the point (see
    /// <see cref="InnermostAt"/>).</summary>
    public int LevelForNewAt(Vector2 p)
    {
        StrataShape inner = InnermostAt(p, null);
        if (inner == null) return newLevel;
        // One above the innermost covering shape, so nested shapes climb; level 20 inside a
        // level-20 shape stays at 20.
        return Mathf.Clamp(inner.level + 1, 0, 20);
    }

    /// <summary>The smallest-area shape (other than <paramref name="skip"/>)
    /// with at least 3 dots that holds the plan point.</summary>
    public StrataShape InnermostAt(Vector2 p, StrataShape skip)
    {
        StrataShape best = null;
        float bestArea = float.MaxValue;
        for (int i = 0; i < shapes.Count; i++)
        {
            StrataShape s = shapes[i];
            if (s == null || s == skip || s.Count < 3) continue;
            if (!StrataCurve.Contains(s, p)) continue;
            // The smallest area wins, so in nested shapes the tightest one decides.
            float a = StrataCurve.Area(s);
            if (a < bestArea) { bestArea = a; best = s; }
        }
        return best;
    }

    /// <summary>Leave placing mode, keeping the shape (closed, or an open
    /// outline: the gap counts as a straight line). A shape that never got
    /// its third dot is dropped instead.</summary>
    public void FinishPlacing()
    {
        if (!placing) return;
        placing = false;
        if (dragKind == DragNewDot) dragKind = DragNone;
        StrataShape s = Selected();
        // Fewer than 3 dots can't form an area: the shape is removed and its snapshot discarded,
        // so no undo step is made.
        if (s != null && s.Count < 3)
        {
            shapes.RemoveAt(selected);
            selected = -1;
            selectedDot = -1;
            editBefore = null;
            Say("Strata: an area needs at least 3 dots - that one was dropped.");
            Sync();
            return;
        }
        selectedDot = -1;
        // Commits against the snapshot taken in StartShape, covering every dot placed since.
        CommitEdit("Strata new shape");
        Sync();
        if (s != null)
            Say("Strata: shape " + s.id + " at level " + s.level + (s.closed ? "" : " (open: the gap counts as a straight line)")
                + ". Draw more, or press Generate.");
    }

    public void ToggleHard(int si, int di)
    {
        if (si < 0 || si >= shapes.Count) return;
        StrataShape s = shapes[si];
        if (di < 0 || di >= s.Count) return;
        selected = si;
        selectedDot = di;
        bool to = !s.IsHard(di);
        Edit(to ? "Strata hard corner" : "Strata soft corner",
            delegate { s.SetHard(di, to); });
        Sync();
        Say("Strata: " + (to ? "hard corner" : "soft corner") + ". Double click again to switch back.");
    }

    // ------------------------------------------ Levels / shape commands

    /// <summary>The level the strip shows: the selected shape's, or the level
    /// new shapes start at while nothing is selected.</summary>
    public int ShownLevel()
    {
        StrataShape s = Selected();
        return s != null ? s.level : newLevel;
    }

    /// <summary>Set the selected shape's level (0-20). With nothing selected
    /// the value becomes the level new shapes on open ground start at.</summary>
    public void SetLevel(int v)
    {
        v = Mathf.Clamp(v, 0, 20);
        StrataShape s = Selected();
        if (s == null)
        {
            newLevel = v;
            PlayerPrefs.SetInt(KeyNewLevel, newLevel);
            Say("Strata: new shapes on open ground start at level " + v + " (inside a shape: one above it).");
            return;
        }
        if (s.level == v) return;
        Edit("Strata level", delegate { s.level = v; });
        Say("Strata: shape " + s.id + " is level " + v + ". Press Generate to update the terrain.");
        Sync();
    }

    /// <summary>One level up / down on the selected shape, pinned inside 0-20;
    /// at either end the message says so.</summary>
    public void BumpLevel(int delta)
    {
        StrataShape s = Selected();
        if (s == null)
        {
            Say("Strata: click a shape's outline first - " + (delta > 0 ? "Raise" : "Lower") + " moves the selected shape.");
            return;
        }
        int v = Mathf.Clamp(s.level + delta, 0, 20);
        if (v == s.level)
        {
            Say("Strata: shape " + s.id + " is already at level " + v
                + " (levels run " + 0 + " to " + 20 + ").");
            return;
        }
        SetLevel(v);
    }

    /// <summary>Is the shape the Terrace button acts on a terrace (new shapes
    /// when nothing is selected)?</summary>
    public bool ShownTerrace()
    {
        StrataShape s = Selected();
        return s != null ? s.terrace : newTerrace;
    }

    /// <summary>The step count the Steps field shows (and new terraces get).</summary>
    public int ShownSteps()
    {
        StrataShape s = Selected();
        return s != null ? s.terraceSteps : newSteps;
    }

    /// <summary>Toggle the selected shape's TERRACE state; with nothing
    /// selected it flips what the NEXT shapes are made as.</summary>
    public void ToggleTerrace()
    {
        StrataShape s = Selected();
        if (s == null)
        {
            newTerrace = !newTerrace;
            PlayerPrefs.SetInt(KeyNewTerrace, newTerrace ? 1 : 0);
            Say(newTerrace
                ? "Strata: new shapes are TERRACES - " + newSteps + " concentric steps up to their Level. Draw an area, then Generate."
                : "Strata: new shapes are flat areas again.");
            Sync();
            return;
        }
        bool to = !s.terrace;
        Edit(to ? "Strata terrace on" : "Strata terrace off", delegate { s.terrace = to; s.Touch(); });
        Sync();
        Say(to
            ? "Strata: shape " + s.id + " is a terrace - " + s.terraceSteps + " rings climbing to level " + s.level
              + " (" + TopText(s.level) + ") in the middle. Steps sets the ring count. Press Generate."
            : "Strata: shape " + s.id + " is one flat area at level " + s.level + " again. Press Generate.");
    }

    /// <summary>Set the selected shape's terrace step count (1-20); with
    /// nothing selected the value becomes the step count new terraces get.</summary>
    public void SetSteps(int v)
    {
        v = Mathf.Clamp(v, 1, 20);
        StrataShape s = Selected();
        if (s == null)
        {
            newSteps = v;
            PlayerPrefs.SetInt(KeyNewSteps, newSteps);
            Say("Strata: new terraces get " + v + " step" + (v == 1 ? "" : "s") + ".");
            Sync();
            return;
        }
        if (s.terraceSteps == v) return;
        Edit("Strata terrace steps", delegate { s.terraceSteps = v; s.Touch(); });
        Sync();
        Say("Strata: shape " + s.id + " has " + v + " terrace step" + (v == 1 ? "" : "s")
            + (s.terrace ? "" : " (it is a flat area - light Terrace to use them)") + ". Press Generate.");
    }

    /// <summary>How tall a level's top is: a measured span when the terrain
    /// has a size to anchor on, else the percentage of the width.
    /// <c>level * stepHeight</c> is the height in normalised terrain units.</summary>
    public string TopText(int level)
    {
        float sh = generator != null ? generator.stepHeight : 0.012f;
        if (size != null && HasTerrain())
        {
            // level * stepHeight is in normalised units; MetersPerLocalZ turns it into metres. A
            // result of 0 falls back to the percentage text.
            float m = level * sh * size.MetersPerLocalZ();
            if (m > 0f) return UnitDisplay.FormatSpanMeters(m);
        }
        // Without a size, e.g. level 5 with stepHeight 0.012 reads "6.0% of the width".
        return (level * sh * 100f).ToString("0.0") + "% of the width";
    }

    // ------------------------------------------------- Close Loop commands

    /// <summary>Is the SELECTED shape closed (the curve runs from its last
    /// dot back to the first)? The Close Loop button's feedback.</summary>
    public bool SelectedClosed()
    {
        StrataShape s = Selected();
        return s != null && s.closed;
    }

    /// <summary>Toggle the SELECTED shape between a closed loop and the same
    /// dots as an OPEN outline (the Close Loop button). With nothing selected
    /// it only explains.</summary>
    public void ToggleLoop()
    {
        StrataShape s = Selected();
        if (s == null) { Say("Strata: click a shape first - Close Loop closes the selected shape's gap."); return; }
        if (s.Count < 3) { Say("Strata: a loop needs at least 3 dots."); return; }
        bool to = !s.closed;
        Edit(to ? "Strata close loop" : "Strata open loop", delegate { s.closed = to; s.Touch(); });
        // Closing a shape still being placed ends placing; the close was already committed as its
        // own step above.
        if (to && placing) FinishPlacing();
        Sync();
        Say(to
            ? "Strata: loop closed - the curve runs from the last dot back to the first."
            : "Strata: loop opened - Generate still closes the gap with a straight line (dashed).");
    }

    /// <summary>Remove the selected SHAPE outright with its dots and handles
    /// (one undo step).</summary>
    public void DeleteSelected()
    {
        if (Selected() == null) { Say("Strata: nothing selected to delete."); return; }
        if (placing)
        {
            // Nothing to undo: the shape never made it out of placing mode.
            placing = false;
            editBefore = null;
            shapes.RemoveAt(selected);
            selected = -1;
            selectedDot = -1;
            Sync();
            return;
        }
        int idx = selected;
        // The index is captured so the delegate removes the shape that was selected when Edit ran.
        Edit("Strata delete shape", delegate { shapes.RemoveAt(idx); });
        selected = -1;
        selectedDot = -1;
        Sync();
        Say("Strata: shape deleted. Generate updates the terrain.");
    }

    /// <summary>Remove EVERY shape - one undo step. The terrain itself is
    /// untouched until the next Generate.</summary>
    public void ClearAll()
    {
        // Finishing first commits any shape being placed, so it is included in the clear step.
        if (placing) FinishPlacing();
        if (shapes.Count == 0) { Say("Strata: there are no shapes."); return; }
        Edit("Strata clear all", delegate { shapes.Clear(); });
        selected = -1;
        selectedDot = -1;
        Sync();
        Say("Strata: every shape cleared (undo brings them back). The terrain is unchanged until Generate.");
    }

    // ------------------------------------------------------------ Generate

    /// <summary>Turn the shapes into terrain: the generator builds the heights
    /// from every shape's level, and Terrain Builder applies them as ONE undo
    /// step. In the captured-base mode a base is captured first when the
    /// generator has none for this terrain.</summary>
    public void Generate()
    {
        if (placing) FinishPlacing();
        if (!HasTerrain())
        {
            Say("Strata: no terrain loaded. Press New Terrain on the top bar first.");
            return;
        }
        if (generator == null || terrainTool == null) { Say("Strata: not wired (no generator)."); return; }
        GameObject root = terrainMesh.root;

        bool baseCaptured = false;
        // In base mode 1 a missing base for this field and root is captured before building, so
        // the levels stack on the sculpt as it is now.
        if (generator.baseMode == 1 && !generator.HasBaseFor(field, root))
        {
            generator.CaptureBase(field, root);
            baseCaptured = true;
        }

        float[] hs = generator.Build(shapes, field);
        if (hs == null) { Say("Strata: could not build the heights."); return; }
        if (!terrainTool.ApplyStrataHeights(hs, "Strata generate"))
        {
            Say("Strata: the terrain did not take the heights.");
            return;
        }
        generates++;
        string lv = generator.lastShapes == 0
            ? "no shapes, so the ground is " + (generator.baseMode == 1 ? "the base" : "flat")
            : generator.lastShapes + " shape" + (generator.lastShapes == 1 ? "" : "s")
              + ", levels " + generator.lastMinLevel
              + (generator.lastMaxLevel != generator.lastMinLevel ? " to " + generator.lastMaxLevel : "")
              + (generator.lastTerraces > 0 ? " (" + generator.lastTerraces + " terrace" + (generator.lastTerraces == 1 ? "" : "s") + ")" : "");
        Say("Strata: generated - " + lv + ", " + StepText() + " a level"
            + (generator.baseMode == 1
                ? (baseCaptured ? ", on the sculpt (base captured now)" : ", on the captured sculpt")
                : "")
            + ". One undo step. Top View lines the outlines up with the steps.");
    }

    /// <summary>How tall ONE level's step is: a measured span when the terrain
    /// has a size to anchor on (<c>stepHeight</c> times
    /// <c>size.MetersPerLocalZ()</c>), else the percentage of the width.</summary>
    public string StepText()
    {
        float sh = generator != null ? generator.stepHeight : 0.012f;
        if (size != null && HasTerrain())
        {
            float m = sh * size.MetersPerLocalZ();
            if (m > 0f) return UnitDisplay.FormatSpanMeters(m);
        }
        return (sh * 100f).ToString("0.0") + "% of the width";
    }

    /// <summary>Recapture the base from the terrain as it stands right now.</summary>
    public void RecaptureBase()
    {
        if (!HasTerrain() || generator == null) { Say("Strata: no terrain loaded."); return; }
        generator.CaptureBase(field, terrainMesh.root);
        Say("Strata: base captured - On Sculpt now adds the levels on top of the ground as it is right now.");
    }

    // ------------------------------------------------- Terrain + toolbar

    /// <summary>Start a new terrain through Terrain Builder and relay its
    /// status line as Strata's.</summary>
    public void NewTerrain()
    {
        if (terrainTool == null) return;
        terrainTool.NewTerrain(false);
        Say(terrainTool.lastStatus.Replace("Terrain:", "Strata:"));
    }

    /// <summary>Point the camera straight at the plate's front (local +Z read
    /// from the terrain mesh root) through the orbit camera's axis view, so
    /// the outlines line up with the steps.</summary>
    public void TopView()
    {
        if (!HasTerrain() || orbitCamera == null)
        {
            Say("Strata: no terrain to look down on.");
            return;
        }
        Vector3 normal = terrainMesh.root.transform.TransformDirection(Vector3.forward);
        // Falls back to world up if the root's transform collapses the forward direction to zero.
        if (normal.sqrMagnitude < 1e-9f) normal = Vector3.up;
        Vector3 dir = -normal.normalized;
        float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        // Pitch stays within ±89 degrees so the orbit camera never looks exactly straight up or
        // down; dir.y is clamped first so Asin gets a valid input.
        float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg, -89f, 89f);
        orbitCamera.FrameAxisView(yaw, pitch, 0.35f);
        Say("Strata: top view - the outlines sit right over the steps.");
    }

    public int ShapeCount() { return shapes.Count; }

    // -------------------------------------------------------------- Undo

    /// <summary>Surround a change with BeginEdit/CommitEdit so it becomes one
    /// undo step; called INSIDE another edit it just applies the change,
    /// folding into the outer step.</summary>
    void Edit(string label, System.Action change)
    {
        if (change == null) return;
        // An open snapshot means an edit is already in flight, and this change folds into its step
        // instead of making another.
        bool inner = editBefore != null;
        if (!inner) BeginEdit();
        change();
        if (!inner) CommitEdit(label);
    }

    void BeginEdit()
    {
        editBefore = StrataShape.CloneList(shapes);
        editBeforeSelected = selected;
    }

    void CommitEdit(string label)
    {
        if (editBefore == null) return;
        List<StrataShape> before = editBefore;
        // Both states are cloned, so later edits to the live list can't alter the recorded before
        // / after.
        List<StrataShape> after = StrataShape.CloneList(shapes);
        int selBefore = editBeforeSelected;
        int selAfter = selected;
        editBefore = null;
        // The snapshot is consumed even when no undo journal is wired, so the next edit starts
        // fresh.
        if (paintEngine == null || paintEngine.undoJournal == null) return;
        StrataTool me = this;
        paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(label,
            delegate { me.RestoreShapes(before, selBefore); },
            delegate { me.RestoreShapes(after, selAfter); }));
        undoSteps++;
    }

    public void RestoreShapes(List<StrataShape> src, int sel)
    {
        // Undo / redo cancels any placing or drag and any open snapshot, since they refer to the
        // list being replaced.
        if (placing) placing = false;
        dragKind = DragNone;
        editBefore = null;
        // Cloned again so edits after an undo don't write into the recorded state, which a redo
        // must replay unchanged.
        shapes = StrataShape.CloneList(src);
        // An index past the restored list falls back to no selection.
        selected = (sel >= 0 && sel < shapes.Count) ? sel : -1;
        selectedDot = -1;
        Sync();
        if (overlay != null) overlay.MarkDirty();
    }

    // ------------------------------------------------------------ Screen

    /// <summary>Ray-cast a screen pixel against the plane Z=0 in the plate's
    /// local space.</summary>
    public bool ScreenToPlan(Vector2 screen, out Vector2 plan)
    {
        plan = Vector2.zero;
        if (terrainMesh == null || terrainMesh.root == null || Cam() == null) return false;
        Transform t = terrainMesh.root.transform;
        Ray ray = Cam().ScreenPointToRay(new Vector3(screen.x, screen.y, 0f));
        Vector3 a = t.InverseTransformPoint(ray.origin);
        Vector3 b = t.InverseTransformPoint(ray.origin + ray.direction);
        Vector3 dir = b - a;
        // Transforming two points rather than the direction keeps the ray right when the root is
        // scaled; a ray parallel to the plate never hits Z=0.
        if (Mathf.Abs(dir.z) < 1e-9f) return false;     // ray parallel to the plane
        // Solves a.z + u*dir.z = 0; u <= 0 means the plane lies behind the ray origin.
        float u = -a.z / dir.z;
        if (u <= 0f) return false;                      // behind the camera
        Vector3 hit = a + dir * u;
        plan = new Vector2(hit.x, hit.y);
        return true;
    }

    /// <summary>Plate-local plan point back to a world position (Z=0).</summary>
    public Vector3 PlanToWorld(Vector2 p)
    {
        if (terrainMesh == null || terrainMesh.root == null) return Vector3.zero;
        return terrainMesh.root.transform.TransformPoint(new Vector3(p.x, p.y, 0f));
    }

    /// <summary>Plan point to a screen pixel; false when the point is behind
    /// the camera.</summary>
    public bool PlanToScreen(Vector2 p, out Vector2 screen)
    {
        screen = Vector2.zero;
        if (Cam() == null || terrainMesh == null || terrainMesh.root == null) return false;
        Vector3 v = Cam().WorldToScreenPoint(PlanToWorld(p));
        // A non-positive depth is behind the camera, where the screen position would be mirrored.
        if (v.z <= 0f) return false;
        screen = new Vector2(v.x, v.y);
        return true;
    }

    /// <summary>Is the plan point over the sculpt plate (within
    /// <paramref name="reach"/> of its sides)?</summary>
    public bool InsidePlate(Vector2 p, float reach)
    {
        if (field == null || !field.HasField()) return false;
        // Plan space is centred on the plate, so reach 1 is the true edge: a 10-wide plate at
        // reach 1.25 accepts |x| up to 6.25.
        return Mathf.Abs(p.x) <= field.sizeX * 0.5f * reach
            && Mathf.Abs(p.y) <= field.sizeY * 0.5f * reach;
    }

    /// <summary>Clamp a plan point to the plate plus <paramref name="reach"/>.</summary>
    Vector2 ClampPlate(Vector2 p, float reach)
    {
        if (field == null || !field.HasField()) return p;
        float hx = field.sizeX * 0.5f * reach;
        float hy = field.sizeY * 0.5f * reach;
        return new Vector2(Mathf.Clamp(p.x, -hx, hx), Mathf.Clamp(p.y, -hy, hy));
    }

    // ---------------------------------------------------------- Hit test

    /// <summary>A dot of any shape (the selected shape's preferred so its
    /// dots win where shapes overlap); outputs stay -1 on a miss.</summary>
    bool PickDot(Vector2 pos, out int shape, out int dot)
    {
        shape = -1;
        dot = -1;
        // Compared squared to skip a square root: a 10 px radius accepts a screen distance up to
        // 100 in squared units. Later dots within range of an equal or closer distance replace
        // earlier ones.
        float best = dotPickPx * dotPickPx;
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < shapes.Count; i++)
            {
                // Pass 0 visits only the selected shape and pass 1 every other one, so a hit on
                // the selected shape returns before the others are tried, even when another
                // shape's dot is nearer on screen.
                if ((pass == 0) != (i == selected)) continue;
                StrataShape s = shapes[i];
                for (int j = 0; j < s.Count; j++)
                {
                    Vector2 sp;
                    if (!PlanToScreen(s.points[j], out sp)) continue;
                    float d = (sp - pos).sqrMagnitude;
                    if (d <= best) { best = d; shape = i; dot = j; }
                }
            }
            if (shape >= 0) return true;
        }
        return false;
    }

    /// <summary>The selected dot's handle tips in plan space and whether each
    /// one is active. True if either is.</summary>
    public bool HandleTips(out Vector2 tipIn, out Vector2 tipOut, out bool hasIn, out bool hasOut)
    {
        tipIn = tipOut = Vector2.zero;
        hasIn = hasOut = false;
        StrataShape s = Selected();
        if (s == null || selectedDot < 0 || selectedDot >= s.Count) return false;
        Vector2 inH, outH;
        StrataCurve.AutoHandles(s, selectedDot, out inH, out outH, out hasIn, out hasOut);
        tipIn = s.points[selectedDot] + inH;
        tipOut = s.points[selectedDot] + outH;
        return hasIn || hasOut;
    }

    /// <summary>A handle tip of the selected dot; writes the outSide flag.</summary>
    bool PickHandle(Vector2 pos, out bool outSide)
    {
        outSide = false;
        Vector2 tipIn, tipOut;
        bool hasIn, hasOut;
        if (!HandleTips(out tipIn, out tipOut, out hasIn, out hasOut)) return false;
        float best = handlePickPx * handlePickPx;
        bool any = false;
        Vector2 sp;
        if (hasOut && PlanToScreen(tipOut, out sp))
            if ((sp - pos).sqrMagnitude <= best) { best = (sp - pos).sqrMagnitude; outSide = true; any = true; }
        if (hasIn && PlanToScreen(tipIn, out sp))
            if ((sp - pos).sqrMagnitude <= best) { outSide = false; any = true; }
        return any;
    }

    /// <summary>The shape's OUTLINE under the cursor: writes the hit span to
    /// <paramref name="span"/>, or -1 for the straight closing segment of an
    /// open shape. True on a hit.</summary>
    bool PickCurve(StrataShape s, Vector2 pos, out int span)
    {
        span = -1;
        if (s == null) return false;
        List<Vector2> pts = StrataCurve.Sample(s);
        if (pts == null || pts.Count < 2) return false;
        float best = curvePickPx;
        bool hit = false;
        Vector2 prev = Vector2.zero;
        bool havePrev = false;
        for (int i = 0; i < pts.Count; i++)
        {
            Vector2 sp;
            bool b = PlanToScreen(pts[i], out sp);
            if (b && havePrev)
            {
                Vector2 near = StrataCurve.ClosestOnSegment(prev, sp, pos) - pos;
                float dist = near.magnitude;
                // sampleSpan maps each sample to the dot span it belongs to; the span recorded is
                // the one ending at sample i.
                if (dist < best) { best = dist; span = s.sampleSpan[i]; hit = true; }
            }
            prev = sp;
            // A sample behind the camera breaks the chain, so no segment is measured across it.
            havePrev = b;
        }
        Vector2 a, c;                                   // the open shape's jump from the last dot back to the first
        if (!s.LoopsAsCurve && s.Count >= 3 && PlanToScreen(pts[pts.Count - 1], out a) && PlanToScreen(pts[0], out c))
        {
            Vector2 near = StrataCurve.ClosestOnSegment(a, c, pos) - pos;
            // The straight closing gap only replaces the curve hit when strictly nearer, and then
            // reports -1 so the caller appends the new dot after the last one.
            if (near.magnitude < best) { span = -1; hit = true; }
        }
        return hit;
    }

    // -------------------------------------------------------------- Sync

    void Sync()
    {
        if (optionBar != null) optionBar.SyncFromTool();
        if (optionsPanel != null) optionsPanel.Refresh();
        if (overlay != null) overlay.MarkDirty();
    }

    public void Say(string msg)
    {
        lastStatus = msg;
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    void LockCamera(bool on)
    {
        // Only writes the orbit camera's block flag on a change, so it is not forced every frame.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // UI Toolkit panels count Y down from the top while the pointer counts Y up from the
        // bottom, so Y is flipped before converting; without it, picks near the top would test the
        // bottom of the panel.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    public bool TextFieldHasFocus()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        FocusController fc = uiDocument.rootVisualElement.focusController;
        if (fc == null) return false;
        VisualElement focused = fc.focusedElement as VisualElement;
        while (focused != null)
        {
            // Walks up from the focused element so keys typed into a text field (or a child of
            // one) don't also trigger tool shortcuts.
            if (focused is TextField) return true;
            focused = focused.parent;
        }
        return false;
    }
}
