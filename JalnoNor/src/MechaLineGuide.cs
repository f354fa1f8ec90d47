using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

// Click-to-place lines for the Mecha Line tool.
//
// Click the model for the first dot, keep clicking for corners; while a line is
// being built the overlay shows a rubber band from the last dot to the cursor.
// Double-click, right-click, Enter or Esc finishes; clicking the first dot of a
// line with three or more dots closes it into a loop; Backspace takes a dot
// back. On the selected line a press on a dot drags it, and a press on a span
// inserts a dot there and drags it (Esc takes it back out).
public class MechaLineGuide : MonoBehaviour
{
    public MechaLineTool tool;
    public float dragStartPixels = 6f; // screen distance that counts as a drag, not a click
    public float closePickPixels = 14f; // click on the first dot this close to close the loop
    public float doubleClickSeconds = 0.35f;
    public float doubleClickPixels = 6f;

    // A right click while placing finishes the line, unless the cursor wanders
    // further than this between press and release.
    public float finishClickPixels = 6f; // how far a right click may wander before it no longer finishes
    private bool rightArmed;
    private Vector2 rightPressScreen;

    /// <summary>
    /// Starts far enough in the past that the very first press can never count as the second half
    /// of a double-click.
    /// </summary>
    private float lastPressTime = -10f;
    private Vector2 lastPressPos;

    // ============================ drag a dot around ============================

    public const int DragNone = 0;
    public const int DragDot = 1;

    public int dragKind;
    public RibbonPathData dragging;
    public int dragDot = -1;
    public Vector2 pressScreen;
    public bool moved;
    public bool inserted; // this drag is an inserted dot - Esc takes it back out
    public Vector3 undoLocal, undoLocalNormal; // Esc restores this one
    public bool undoFloating; // canceling restores this one's kind, air or body
    public bool Dragging { get { return dragKind != DragNone; } }

    // ============================= placing =============================

    public bool placing;
    public RibbonPathData placingLine; // null until the line's second dot lands
    public Vector3 firstLocal, firstLocalNormal; // the first dot, until the second lands
    public bool cursorOnModel;
    public Vector3 cursorWorld, cursorLocal, cursorLocalNormal;

    // Set when the piece lock refused the cast under the cursor, so a press
    // there can say why nothing was placed.
    public bool cursorBlocked;

    // How many casts went through the piece lock.
    public int castsLocked;

    // How many lines, dots, removals, loops and insertions this guide has made since start-up.
    public int guidesDrawn, dotsPlaced, dotsRemoved, loopsClosed, dotsInserted;

    /// <summary>
    /// Lets the caller give a press to the guide before other tools see it: true only while
    /// placing, with three or more dots, and the press within closePickPixels of the first dot's
    /// screen position.
    /// </summary>
    public bool ClaimsPress(Camera cam, Vector2 pos)
    {
        // A press CLOSES the loop when it lands on the first dot once the
        // line has enough dots for a closed curve.
        Transform root = tool != null ? tool.ModelRoot() : null;
        if (!placing || cam == null || root == null) return false;
        return PlacingCount >= 3 && ScreenDistance(cam, root, 0, pos) <= closePickPixels;
    }

    /// <summary>
    /// Zero when not placing, 1 while only the first dot exists (it lives in firstLocal, not in a
    /// line), otherwise the line's dot count.
    /// </summary>
    public int PlacingCount { get { return placing ? (placingLine != null ? placingLine.Count : 1) : 0; } }

    // The world point of the i-th PLACED dot for the overlay: 0 is the line's
    // FIRST dot and, while a line is placing, the LAST dot is where the rubber
    // band starts. Returns false when there is nothing to draw against.
    public bool PlacingDotWorld(int i, out Vector3 world)
    {
        world = Vector3.zero;
        Transform root = tool != null ? tool.ModelRoot() : null;
        if (!placing || root == null) return false;
        if (placingLine == null)
        {
            if (i != 0) return false;
            world = NotesProjection.ModelLocalToWorld(root, firstLocal);
            return true;
        }
        if (i < 0 || i >= placingLine.Count) return false;
        world = NotesProjection.ModelLocalToWorld(root, placingLine.points[i]);
        return true;
    }

    // World point + normal of the model cast under the cursor. While a piece
    // lock is on, the cast is limited to the pieces the line's dots allow; a
    // cast the lock refused flags cursorBlocked.
    public bool CastOnLine(Camera cam, Vector2 pos, out Vector3 world, out Vector3 normal)
    {
        world = Vector3.zero;
        normal = Vector3.up;
        if (tool == null || tool.ribbonTool == null || cam == null) return false;
        PathPieceLock pl = PathPieceLock.Active;
        List<Vector3> dots;
        List<bool> flo;
        // No lock, lock off, or no dots to build the allowed set from: fall back to the plain
        // ribbon cast.
        if (pl == null || !pl.On || !LockDots(out dots, out flo))
            return tool.ribbonTool.Raycast(cam, pos, out world, out normal);
        HashSet<long> allowed = pl.AllowedForDots(dots, flo);
        // An empty allowed set would refuse every cast, so it also falls back to the plain cast.
        if (allowed.Count == 0) return tool.ribbonTool.Raycast(cam, pos, out world, out normal);
        castsLocked++;
        RaycastHit hit;
        bool blocked;
        if (!pl.CastLocked(cam.ScreenPointToRay(pos), OrientationGizmo.PaintRaycastMask(), allowed, out hit, out blocked))
        {
            if (blocked) cursorBlocked = true;
            return false;  // clamp-to-nearest would let the dot leave the piece; refusing is the lock
        }
        world = hit.point;
        normal = hit.normal;
        return true;
    }

    // The line's dots as world points + float flags for PathPieceLock.
    bool LockDots(out List<Vector3> dots, out List<bool> flo)
    {
        dots = new List<Vector3>();
        flo = new List<bool>();
        Transform root = tool.ModelRoot();
        if (root == null) return false;
        bool dragActive = dragKind != DragNone && dragging != null;
        // A live drag takes precedence over placing, so dragging a dot on another line locks to
        // that line's pieces.
        RibbonPathData src = dragActive ? dragging : (placing ? placingLine : null);
        if (src == null)
        {
            if (!placing) return false;
            dots.Add(NotesProjection.ModelLocalToWorld(root, firstLocal));
            flo.Add(false);  // the first dot lands on the model
            return true;
        }
        for (int i = 0; i < src.Count; i++)
        {
            if (dragActive && i == dragDot) continue;  // the dragged dot is free to float
            dots.Add(NotesProjection.ModelLocalToWorld(root, src.points[i]));
            flo.Add(src.IsFloating(i));
        }
        return dots.Count > 0;
    }

    /// <summary>
    /// Runs once per frame. Returns true when the pointer was used by the guide this frame, so
    /// other tools should leave it alone; while placing, an idle frame still returns true.
    /// </summary>
    public bool Tick(Camera cam)
    {
        if (tool == null || cam == null || !PointerInput.HasDevice()) return false;
        Transform root = tool.ModelRoot();
        if (root == null)
        {
            // Without a model root no dot can be converted to or from model space, so any drag or
            // placement is dropped.
            dragKind = DragNone;
            StopPlacing(false);
            return false;
        }
        Vector2 pos = PointerInput.Position();
        UpdateCursor(cam, root, pos);
        if (placing && placingLine != null)
        {
            // Something else deleted the line mid-draw: stop placing, don't chase a dead path.
            if (tool.store == null || !tool.store.items.Contains(placingLine)) StopPlacing(false);
        }

        // Right click while placing finishes the line: arm on the press, disarm
        // when the cursor wanders too far, finish on the release.
        {
            UnityEngine.InputSystem.Mouse m = UnityEngine.InputSystem.Mouse.current;
            if (m != null)
            {
                if (m.rightButton.wasPressedThisFrame)
                {
                    // Arming needs all three: placing, no drag, and the press not over UI. A right
                    // press that starts on UI therefore never finishes the line.
                    rightArmed = placing && dragKind == DragNone && !tool.IsPointerOverUI(pos);
                    rightPressScreen = pos;
                }
                // Disarming is one-way until the next right press, so wandering out and back still
                // does not finish.
                if (rightArmed && (pos - rightPressScreen).magnitude > finishClickPixels) rightArmed = false;

                if (m.rightButton.wasReleasedThisFrame)
                {
                    bool finish = rightArmed && placing;
                    rightArmed = false;
                    if (finish)
                    {
                        FinishPlacing();
                        return true;
                    }
                }
            }
        }

        if (dragKind != DragNone)
        {
            Keyboard kb = Keyboard.current;
            if (kb != null && kb.escapeKey.wasPressedThisFrame)
            {
                Cancel();
                return true;
            }
            // The drag follows the pointer only while the button is held; the first frame it is up
            // ends the drag through Release.
            if (PointerInput.IsPressed())
            {
                DragTo(cam, root, pos);
                return true;
            }
            Release();
            return true;
        }

        // With no new press, report whether placing so a line under construction keeps the
        // pointer.
        if (!PointerInput.WasPressedThisFrame()) return placing;
        OrbitCamera orbit = tool.orbitCamera;
        if ((orbit != null && (orbit.isRotating || orbit.isRecentering || orbit.paintSuppressedByNav))
            || tool.IsPointerOverUI(pos)
            || PointerInput.NavModifierHeld()
            || (orbit != null && orbit.IsInMagicArea(pos))) // user-zone is nav, draws nothing
            return false;

        float now = Time.unscaledTime;
        // Example: presses 0.2 s and 4 px apart with the defaults of 0.35 s and 6 px count as a
        // double-click.
        bool dbl = now - lastPressTime <= doubleClickSeconds && Vector2.Distance(pos, lastPressPos) <= doubleClickPixels;
        // After a double-click the timer resets, so a third quick click starts a new pair rather
        // than a second double-click.
        lastPressTime = dbl ? -10f : now;
        lastPressPos = pos;

        if (placing)
        {
            PlacePress(cam, root, pos, dbl);
            return true;
        }

        // The selected line owns its dots: a press on one starts a drag, a
        // press on one of its spans inserts a dot there.
        RibbonPathData target = tool.target;
        // A line with fewer than two dots has no spans and nothing to drag, so the press falls
        // through to starting a line.
        if (target != null && tool.ribbonTool != null && target.Count >= 2)
        {
            int dot = tool.ribbonTool.PickDot(cam, root, target, pos);
            if (dot >= 0 && dot < target.Count)
            {
                dragging = target;
                dragDot = dot;
                pressScreen = pos;
                undoLocal = target.points[dot];
                // Normals may hold fewer entries than points, so a missing normal falls back to
                // up, both here and when a drag is cancelled.
                undoLocalNormal = dot < target.normals.Count ? target.normals[dot] : Vector3.up;
                undoFloating = target.IsFloating(dot);
                dragKind = DragDot;
                moved = false;
                inserted = false;
                if (tool.ribbonTool != null) tool.ribbonTool.selectedDot = dot;
                return true;
            }
            int span;
            Vector3 spanWorld, spanNormal;
            if (PickSpan(cam, target, pos, out span, out spanWorld, out spanNormal))
            {
                InsertDot(root, target, span, spanWorld, spanNormal, pos);
                return true;
            }
        }

        // A press on a track belongs to the Pointer; a press on the model
        // starts a new line right there.
        if (tool.PickTrack(cam, pos) != null) return false;  // a track is the Pointer's - no line
        if (!cursorOnModel) return false;  // no model cast: empty surround = nothing
        StartPlacing();
        return true;
    }

    void UpdateCursor(Camera cam, Transform root, Vector2 pos)
    {
        Vector3 world = Vector3.zero;
        Vector3 normal = Vector3.up;
        cursorBlocked = false;
        cursorOnModel = tool.ribbonTool != null && !tool.IsPointerOverUI(pos) && CastOnLine(cam, pos, out world, out normal);
        if (!cursorOnModel) return;
        cursorWorld = world;
        cursorLocal = ToLocal(root, world);
        cursorLocalNormal = ToLocalDir(root, normal);
    }

    // -------- placing --------

    public void StartPlacing()
    {
        tool.SetTarget(null, false);
        placing = true;
        placingLine = null;
        // The first dot is kept only as model-local values; the line is created when the second
        // dot lands, because a line needs two dots.
        firstLocal = cursorLocal;
        firstLocalNormal = cursorLocalNormal;
        tool.Say("Mecha Line: first dot. Click the next point; keep clicking for corners. Double-click, Enter or Esc finishes; click the first dot to close a loop.");
    }

    void PlacePress(Camera cam, Transform root, Vector2 pos, bool dbl)
    {
        int placed = PlacingCount;

        // Closing: the artist clicked the first dot of a line with >= 3 dots.
        if (placingLine != null && placed >= 3 && !placingLine.closed && ScreenDistance(cam, root, 0, pos) <= closePickPixels)
        {
            CloseLoop(placingLine);
            StopPlacing(false);
            return;
        }

        if (dbl)
        {
            FinishPlacing();
            return;
        }

        if (!cursorOnModel)
        {
            // A press the piece lock refused says why, instead of staying silent.
            if (cursorBlocked)
            {
                if (PathPieceLock.Active != null) PathPieceLock.Active.clicksBlocked++;
                tool.Say("Mecha Line: that is a separate piece - a line stays on its own piece and the pieces touching it. Finish this line (Enter) and start a new one there.");
            }
            return;
        }

        // A press on the last dot again adds nothing.
        if (ScreenDistance(cam, root, placed - 1, pos) < doubleClickPixels) return;

        if (placingLine == null)
        {
            RibbonPathData line = NewLine(firstLocal, firstLocalNormal, cursorLocal, cursorLocalNormal);
            if (line == null) return;
            placingLine = line;
            guidesDrawn++;
        }
        else
        {
            RibbonPathData line = placingLine;
            bool sharp = line.sharpCorners;
            line.AddPoint(cursorLocal, cursorLocalNormal, sharp, false);
            // Applied again after AddPoint so a line with sharp corners keeps the new dot sharp.
            if (sharp) line.SetSharp(line.Count - 1, true);
            if (tool.store != null) tool.store.Changed(line);
            // Cleared before converting straight away, so a queued regeneration does not run again
            // on the same line.
            tool.regenPending = false;
            tool.Convert(line, tool.targetSeed, false);
        }
        dotsPlaced++;
        tool.Say("Mecha Line: " + placingLine.Count + " dots. Keep clicking; " + (placingLine.Count >= 3 ? "click the first dot to close a loop, " : "") + "double-click / right-click / Enter / Esc finishes. Backspace takes a dot back.");
    }

    // A new line cloned from the ribbon tool's next-line settings, emptied,
    // with both dots added, made the target, and given a fresh seed.
    RibbonPathData NewLine(Vector3 aLocal, Vector3 aNormal, Vector3 bLocal, Vector3 bNormal)
    {
        if (tool.store == null) return null;
        // Cloned so the line inherits the next-line settings; every per-line field is then reset
        // so no dots or state carry over from that template.
        RibbonPathData d = tool.ribbonTool != null ? tool.ribbonTool.next.Clone() : new RibbonPathData();
        d.points.Clear();
        d.normals.Clear();
        d.sharp.Clear();
        d.floating.Clear();
        d.handled.Clear();
        d.handleIn.Clear();
        d.handleOut.Clear();
        d.closed = false;
        d.sharpCorners = true; // clicks are quick links; corners are hard tangents
        d.corner = 1;
        d.spanStart = 0f;
        d.spanEnd = 1f;
        d.slide = 0f;
        d.layerName = "";
        d.mechaLine = "";
        // Starts at 1, so a seed of 0 never occurs.
        d.seed = Random.Range(1, int.MaxValue);
        d.AddPoint(aLocal, aNormal, true);
        d.AddPoint(bLocal, bNormal, true);
        tool.store.Add(d);
        tool.SetTarget(d, false);
        tool.targetSeed = Random.Range(1, int.MaxValue);
        tool.Convert(d, tool.targetSeed, false);
        return d;
    }

    public void FinishPlacing()
    {
        if (!placing) return;
        RibbonPathData line = placingLine;
        // Stops first so the line's reference stays available for the message; a null line means
        // only the first dot existed and nothing was stored.
        StopPlacing(false);
        if (line == null)
        {
            tool.Say("Mecha Line: a line needs two dots. Click the model to start one.");
            return;
        }
        tool.Say("Mecha Line: \"" + line.Label() + "\" done (" + line.Count + " dots). Drag a dot to move it; click its last dot to carry on; Generate (Enter) re-rolls the pattern.");
    }

    public void StopPlacing(bool speak)
    {
        placing = false;
        placingLine = null;
        if (speak) tool.Say("Mecha Line: placing stopped.");
    }

    // The artist clicked the last dot of a finished line: carry it on from
    // there; the rubber band starts from the line's last dot.
    public void ResumePlacing(RibbonPathData d)
    {
        if (d == null || d.closed) return; // a loop has no last dot to carry on from
        placing = true;
        placingLine = d;
        if (tool.ribbonTool != null) tool.ribbonTool.selectedDot = -1;
        tool.Say("Mecha Line: carrying on from the last dot. Click the next point; double-click / right-click / Enter / Esc finishes.");
    }

    // While a line is being placed, Enter or Esc finishes it and Backspace or
    // Delete takes the last dot back. Otherwise the keys are not consumed.
    public bool HandleKeys(Keyboard kb)
    {
        if (kb == null || !placing) return false;
        if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame || kb.escapeKey.wasPressedThisFrame)
        {
            FinishPlacing();
            return true;
        }
        if (kb.backspaceKey.wasPressedThisFrame || kb.deleteKey.wasPressedThisFrame)
        {
            TakeBack();
            return true;
        }
        return false;
    }

    // Backspace: the last placed dot comes back out.
    public void TakeBack()
    {
        if (!placing) return;
        if (placingLine == null)
        {
            StopPlacing(false);
            tool.Say("Mecha Line: first dot taken back. Click the model to start a line.");
            return;
        }
        RibbonPathData line = placingLine;
        // At two dots, removing one more would leave an invalid line, so the line is deleted and
        // its first dot goes back into firstLocal, as if only the first click had happened.
        if (line.Count > 2)
        {
            line.RemovePoint(line.Count - 1);
            if (tool.store != null) tool.store.Changed(line);
            tool.regenPending = false;
            tool.Convert(line, tool.targetSeed, false);
            tool.Say("Mecha Line: dot taken back (" + line.Count + " left).");
            return;
        }
        firstLocal = line.points[0];
        firstLocalNormal = line.normals.Count > 0 ? line.normals[0] : Vector3.up;
        tool.SetTarget(null, false);
        if (tool.store != null) tool.store.Remove(line);
        placingLine = null;
        tool.Say("Mecha Line: dot taken back - only the first dot is left. Click the next point.");
    }

    void CloseLoop(RibbonPathData d)
    {
        d.closed = true; // curves the band back to the first dot
        d.spanStart = 0f;
        d.spanEnd = 1f;
        if (tool.store != null) tool.store.Changed(d);
        tool.regenPending = false;
        tool.Convert(d, tool.targetSeed, false);
        loopsClosed++;
        tool.Say("Mecha Line: closed into a loop - the lines meet themselves at the seam (no line ends on a loop).");
    }

    // -------- dragging --------

    // Moves the dragged dot under the cursor once the press has travelled far
    // enough to count as a drag. Off the model the dot floats in mid-air.
    void DragTo(Camera cam, Transform root, Vector2 pos)
    {
        if (dragging == null || dragDot < 0 || dragDot >= dragging.Count) return;
        if (!moved)
        {
            if ((pos - pressScreen).magnitude < dragStartPixels) return;
            moved = true;
        }
        Vector3 world, normal;
        bool onModel = CastOnLine(cam, pos, out world, out normal);
        if (!onModel)
        {
            // The neighbour used for a floating drag is the previous dot, or dot 1 when dot 0 is
            // dragged. This assumes the line has at least two dots.
            int refDot = dragDot > 0 ? dragDot - 1 : 1;
            Vector3 refWorld = NotesProjection.ModelLocalToWorld(root, dragging.points[refDot]);
            Vector3 refNormal = root.TransformDirection(refDot < dragging.normals.Count ? dragging.normals[refDot] : Vector3.up);
            if (!FloatAt(cam, root, pos, refWorld, refNormal, out world, out normal)) return;
        }
        // The last argument marks the dot as floating when it was placed off the model.
        dragging.SetPoint(dragDot, ToLocal(root, world), ToLocalDir(root, normal), !onModel);
        if (tool.store != null) tool.store.Changed(dragging);
    }

    bool FloatAt(Camera cam, Transform root, Vector2 pos, Vector3 refWorld, Vector3 refNormal, out Vector3 world, out Vector3 normal)
    {
        return RibbonPathAirDot.Place(cam, pos, CastOnLine, root, true, refWorld,
            refNormal.sqrMagnitude > 1e-12f ? refNormal.normalized : Vector3.up, out world, out normal);
    }

    // Down + release on a dot without moving: the first dot closes the loop,
    // the last dot carries the line on, any other dot is selected. After a
    // move the line is re-fitted.
    void Release()
    {
        RibbonPathData line = dragging;
        int dot = dragDot;
        dragKind = DragNone;
        dragging = null;
        dragDot = -1;
        // The line may have been deleted during the drag; in that case the release has nothing to
        // act on.
        if (line == null || tool.store == null || !tool.store.items.Contains(line)) return;
        if (!moved)
        {
            if (dot == 0 && line.Count >= 3 && !line.closed)
            {
                CloseLoop(line);
                return;
            }
            if (dot == line.Count - 1 && !line.closed)
            {
                ResumePlacing(line);
                return;
            }
            if (tool.ribbonTool != null) tool.ribbonTool.selectedDot = dot;
            tool.Say("Mecha Line: dot " + (dot + 1) + " of " + line.Count + " selected. Delete removes it" + (line.Count <= 2 ? " (a line needs two dots - Delete will Revert instead)" : "") + "; drag it to move it.");
            return;
        }
        if (tool.ribbonTool != null) tool.ribbonTool.selectedDot = -1;
        tool.regenPending = false;
        tool.Convert(line, tool.targetSeed, false);
        tool.Say(inserted ? "Mecha Line: dot added (" + line.Count + " dots) - lines re-fitted." : "Mecha Line: dot moved - lines re-fitted. Generate (Enter) re-rolls the pattern.");
        inserted = false;
    }

    // The span of line t nearest the cursor on screen (within the tool's pick
    // distance and visible), with the point and normal a new dot there would get.
    public bool PickSpan(Camera cam, RibbonPathData t, Vector2 pos, out int span, out Vector3 world, out Vector3 normal)
    {
        span = -1;
        world = Vector3.zero;
        normal = Vector3.up;
        if (t == null || tool.ribbonTool == null) return false;
        RibbonPathCurve curve = tool.ribbonTool.GetCurve(t);
        if (curve == null || curve.Count < 2) return false;
        float best = tool.pickPixels;
        int bestSeg = -1;
        float bestT = 0f;
        Vector3 prev = cam.WorldToScreenPoint(curve.pos[0]);
        for (int i = 1; i < curve.Count; i++)
        {
            Vector3 cur = cam.WorldToScreenPoint(curve.pos[i]);
            // Skips segments with either end behind the camera, because their screen projection is
            // not meaningful.
            if (prev.z > 0f && cur.z > 0f)
            {
                Vector2 a = prev;
                Vector2 ab = (Vector2)cur - a;
                float len2 = ab.sqrMagnitude;
                // Example: a = (0,0), ab = (10,0), pos = (4,3) gives s = 0.4 and dist = 3.
                float s = len2 > 1e-6f ? Mathf.Clamp01(Vector2.Dot(pos - a, ab) / len2) : 0f;
                float dist = (pos - (a + ab * s)).magnitude;
                // Visibility is tested at whichever curve sample is nearer the projected point.
                if (dist < best && tool.ribbonTool.SampleVisible(cam, curve, s < 0.5f ? i - 1 : i))
                {
                    best = dist;
                    bestSeg = i;
                    bestT = s;
                }
            }
            prev = cur;
        }
        if (bestSeg < 0) return false;
        // Interpolating the control parameters maps the screen hit back to a control-point index;
        // its floor is the span that gets the new dot.
        float param = Mathf.Lerp(curve.ctrlParam[bestSeg - 1], curve.ctrlParam[bestSeg], bestT);
        int n = t.Count;
        // A loop has as many spans as dots, including the closing one; an open line has one fewer.
        int spans = t.LoopsAsCurve ? n : n - 1;
        span = Mathf.Clamp(Mathf.FloorToInt(param), 0, Mathf.Max(0, spans - 1));
        // On the model, the new dot goes exactly where the cursor cast hit; otherwise it sits on
        // the curve between samples.
        if (cursorOnModel)
        {
            world = cursorWorld;
            Transform root = tool.ModelRoot();
            normal = root != null ? root.TransformDirection(cursorLocalNormal) : Vector3.up;
        }
        else
        {
            world = Vector3.Lerp(curve.pos[bestSeg - 1], curve.pos[bestSeg], bestT);
            normal = Vector3.Slerp(curve.nrm[bestSeg - 1], curve.nrm[bestSeg], bestT);
        }
        return true;
    }

    // Inserts a dot after the given span and starts dragging it.
    void InsertDot(Transform root, RibbonPathData t, int span, Vector3 world, Vector3 worldNormal, Vector2 pos)
    {
        int dot = span + 1;
        t.InsertPoint(dot, ToLocal(root, world), ToLocalDir(root, worldNormal), false);
        if (t.sharpCorners) t.SetSharp(dot, true);
        if (tool.store != null) tool.store.Changed(t);
        dragging = t;
        dragDot = dot;
        pressScreen = pos;
        undoLocal = t.points[dot];
        undoLocalNormal = t.normals[dot];
        undoFloating = false;
        dragKind = DragDot;
        // Marked as moved at once, so releasing without moving still re-fits the line and does not
        // count as a click on a dot.
        moved = true;
        inserted = true;
        if (tool.ribbonTool != null) tool.ribbonTool.selectedDot = dot;
        dotsInserted++;
        tool.Say("Mecha Line: dot inserted (" + t.Count + " dots). Drag to place it; Esc takes it out.");
    }

    // Esc during a drag: an inserted dot comes back out, a moved dot goes back.
    public void Cancel()
    {
        // An inserted dot is removed rather than moved back, because it did not exist before the
        // drag.
        if (dragKind != DragNone && inserted && dragging != null && dragDot >= 0 && dragDot < dragging.Count)
        {
            dragging.RemovePoint(dragDot);
            if (tool.store != null) tool.store.Changed(dragging);
            tool.Convert(dragging, tool.targetSeed, false);
            tool.Say("Mecha Line: inserted dot taken out.");
        }
        else if (dragKind != DragNone && dragging != null && dragDot >= 0 && dragDot < dragging.Count && moved)
        {
            dragging.SetPoint(dragDot, undoLocal, undoLocalNormal, undoFloating);
            if (tool.store != null) tool.store.Changed(dragging);
            tool.Convert(dragging, tool.targetSeed, false);
            tool.Say("Mecha Line: move cancelled.");
        }
        dragKind = DragNone;
        dragging = null;
        dragDot = -1;
        inserted = false;
        if (tool.ribbonTool != null) tool.ribbonTool.selectedDot = -1;
    }

    public void RemoveDot(RibbonPathData t, int dot)
    {
        if (t == null || dot < 0 || dot >= t.Count) return;
        // A line must keep two dots, so the removal is refused with a message instead.
        if (t.Count <= 2)
        {
            tool.Say("Mecha Line: a line needs two dots. Revert (Delete) makes it a plain track; the Pointer deletes it.");
            return;
        }
        t.RemovePoint(dot);
        if (tool.ribbonTool != null) tool.ribbonTool.selectedDot = -1;
        if (tool.store != null) tool.store.Changed(t);
        tool.regenPending = false;
        tool.Convert(t, tool.targetSeed, false);
        dotsRemoved++;
        tool.Say("Mecha Line: dot removed (" + t.Count + " left) - lines re-fitted.");
    }

    // Screen distance from the i-th placed dot to pos (MaxValue when the dot
    // is missing or behind the camera).
    float ScreenDistance(Camera cam, Transform root, int i, Vector2 pos)
    {
        Vector3 world;
        if (!PlacingDotWorld(i, out world)) return float.MaxValue;
        Vector3 sp = cam.WorldToScreenPoint(world);
        if (sp.z <= 0f) return float.MaxValue;
        return Vector2.Distance(new Vector2(sp.x, sp.y), pos);
    }

    static Vector3 ToLocal(Transform root, Vector3 world)
    {
        return NotesProjection.WorldToModelLocal(root, world);
    }

    static Vector3 ToLocalDir(Transform root, Vector3 worldNormal)
    {
        if (root == null) return worldNormal;
        Vector3 local = root.InverseTransformDirection(worldNormal);
        // The negated test also sends NaN lengths to up, along with zero-length ones.
        if (!(local.sqrMagnitude > 1e-12f)) return Vector3.up;
        return local.normalized;
    }
}
