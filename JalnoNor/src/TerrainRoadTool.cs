/*
 * Turns pointer and keyboard input into edits of a road network. Each frame, Tick maps the cursor
 * to plan metres, handles keys, then sends a new press to Press, a held press to Drag and a let-go
 * press to Release. The state shared between them is selected, selectedDot, placing, dragKind and
 * the crossing selection. Every change sits between network.BeginEdit and either CommitEdit or
 * CancelEdit, and holdCommit stays set while a road is being placed or a dot dragged. Dots and
 * crossing markers are picked by screen-pixel distance; road lines and snapping work in plan
 * metres.
 */
using System;
using UnityEngine;

public class TerrainRoadTool : MonoBehaviour
{
    /// <summary>
    /// The values of dragKind; in this code dragKind is only ever set to one of these two.
    /// </summary>
    public const int DragNone = 0;
    public const int DragDot = 1;

    public TerrainBuilderTool terrainTool;
    public TerrainRoadNetwork network;
    public TerrainRoadOverlay overlay;
    public TerrainRoadOptionBar optionBar;
    public TerrainRoadRide ride;
    public UnityEngine.UIElements.UIDocument uiDocument;
    public Camera viewCamera;

    public bool shown;
    /// <summary>
    /// True while a road is being drawn click by click; the new dots go onto selected.
    /// </summary>
    public bool placing;
    public TerrainRoad selected;

    /// <summary>
    /// A crossing is remembered by its plan position rather than by reference, and is looked up
    /// again through CrossingNear within 8 units.
    /// </summary>
    public bool hasCrossing;
    public Vector2 crossingPoint;

    /// <summary>
    /// Pick radii in screen pixels; they are compared as squared distances, so 10 px becomes 100.
    /// </summary>
    public float dotPickPx = 10f;
    public float crossingPickPx = 13f;

    public int dragKind;
    public int selectedDot = -1;
    public Vector2 cursorScreen;
    public bool cursorOnTerrain;
    public Vector2 cursorPlan;
    public string lastSay = "";

    /// <summary>
    /// True while the current pointer press was taken by the tool; it is cleared once the pointer
    /// is up and during a ride.
    /// </summary>
    public bool pressOwned;
    /// <summary>
    /// Release reads these two flags to choose between committing and cancelling the drag's edit.
    /// </summary>
    bool dragMoved;
    bool dragInserted;

    public void SetShown(bool on)
    {
        // A repeated call with the same value does nothing, so the teardown below runs only once
        // on hiding.
        if (shown == on) return;
        shown = on;
        if (!on)
        {
            // On hiding, the ride ends, any drag is settled through Release and placing is
            // finished; holdCommit is then cleared so the network is not left holding commits.
            if (ride != null && ride.riding) ride.End(false);
            if (dragKind != DragNone) Release();
            if (placing) FinishPlacing();
            if (network != null) network.holdCommit = false;
        }

        if (overlay != null) overlay.SetShown(on);
        if (optionBar != null) optionBar.SetVisible(on);
        if (on) Say(network != null && network.HasRoads()
            ? "Road: click a road to edit it, or click empty ground to start a new one."
            : "Road: click on the terrain to drop the first dot of a road, then keep clicking. Enter or Finish ends it.");
    }

    public void Say(string msg)
    {
        lastSay = msg;
        if (terrainTool != null) terrainTool.Say(msg);
    }

    /// <summary>
    /// A new space is built on every call from the network's field and mesh; 500 is the size used
    /// when there is no design.
    /// </summary>
    public TerrainRoadSpace Space()
    {
        if (network == null) return null;
        return TerrainRoadSpace.Make(network.field, network.terrainMesh, network.design != null ? network.design.terrainSizeMeters : 500f);
    }

    public Camera Cam()
    {
        // Camera.main is the fallback and is cached in viewCamera.
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    public TerrainRoadCrossing SelectedCrossing()
    {
        if (!hasCrossing || network == null) return null;
        // Returns null when no crossing lies within 8 units of the stored point, for example after
        // a rebuild removed it.
        return network.CrossingNear(crossingPoint, 8f);
    }

    public void Tick(Vector2 pos, bool cameraBusy, bool startInMagic, bool overUI)
    {
        if (network == null) return;
        // During a ride all editing input is ignored.
        if (ride != null && ride.riding)
        {
            pressOwned = false;
            network.holdCommit = false;
            return;
        }

        // A selection survives its road being deleted elsewhere or the network
        // being rebuilt under us; nothing may touch it after that.
        if (selected == null) { selectedDot = -1; placing = false; if (dragKind != DragNone) dragKind = DragNone; }

        cursorScreen = pos;
        // When the cursor misses the terrain, cursorOnTerrain is false and cursorPlan is zero.
        cursorOnTerrain = ScreenToPlan(pos, out cursorPlan);

        // Keys runs before the pointer, so Enter or Escape can end placing before a click in the
        // same frame is handled.
        Keys();
        // Set again every frame, so the network holds commits exactly while placing or dragging.
        network.holdCommit = placing || dragKind != DragNone;

        if (!PointerInput.IsPressed()) pressOwned = false;
        // A new press reaches Press only when the camera, UI, "startInMagic" and the navigation
        // modifier all leave it free; the result records whether the tool took the press.
        if (PointerInput.WasPressedThisFrame() && !cameraBusy && !startInMagic && !overUI && !PointerInput.NavModifierHeld())
            pressOwned = Press(pos);
        else if (PointerInput.IsPressed() && dragKind == DragDot)
        {
            // If the camera takes over mid-drag, the dot stays where it is and the drag is
            // settled.
            if (cameraBusy) Release(); else Drag();
        }
        else if (!PointerInput.IsPressed() && dragKind == DragDot)
            Release();

        if (overlay != null) overlay.MarkDirty();
    }

    /// <summary>The tool is leaving the stage: drop any in-flight drag.</summary>
    public void Idle()
    {
        if (dragKind != DragNone) Release();
    }

    // ------------------------------------------------------------- mouse actions

    bool Press(Vector2 pos)
    {
        if (!network.HasTerrain())
        {
            Say("Road: no terrain loaded - press New Terrain on the top bar.");
            return false;
        }

        // Dots of the selected road take priority over the others.
        if (PickDot(pos, out TerrainRoad owner, out int dot))
        {
            // While placing, clicks on the road's own dots can close it or end it instead of
            // starting a drag.
            if (placing && owner == selected)
            {
                // A click back on the very first dot closes the ring instead of adding a duplicate on top of it.
                if (dot == 0 && selected.Count >= 3 && !selected.closed)
                {
                    selected.closed = true;
                    selected.Touch();
                    placing = false;
                    // Rebuild and CommitEdit close the placing edit that is open at this point.
                    network.Rebuild(true);
                    network.CommitEdit();
                    selectedDot = -1;
                    Sync();
                    Say("Road: connected into a loop. Click a dot to move it, or click empty ground for a new road.");
                    return true;
                }
                if (dot == selected.Count - 1)
                {
                    // Clicking the last dot again ends the road (the most natural "this is it").
                    FinishPlacing();
                    return true;
                }
            }
            // A click on any other dot ends placing first, then starts a dot drag with its own
            // edit, which Release later commits or cancels.
            if (placing) FinishPlacing();
            selected = owner; selectedDot = dot;
            hasCrossing = false;
            dragKind = DragDot;
            dragMoved = false; dragInserted = false;
            network.BeginEdit("Road move dot");
            Sync(); Say("Road: drag the dot to move it. Delete removes it.");
            return true;
        }

        // Crossing markers can only be picked when no road is being placed.
        if (!placing && PickCrossing(pos, out TerrainRoadCrossing hit))
        {
            // The marker counts as the same one when it is within 2 units (squared distance under
            // 4); junction markers never cycle.
            if (hasCrossing && (crossingPoint - hit.point).sqrMagnitude < 4f && !hit.junction)
            {
                // Second click on the same marker cycles through its modes.
                int m = (hit.mode + 1) % 3;
                // Modes cycle 0, 1, 2, 0, so mode 2 becomes (2+1)%3 = 0.
                network.SetCrossingMode(hit, m);
                // The crossing is looked up again after the change, so the stored point follows
                // the marker as it is after the change.
                TerrainRoadCrossing r = network.CrossingNear(hit.point, 8f);
                if (r != null) crossingPoint = r.point;
                Say("Road: " + (r != null ? r.Describe() : "crossing changed") + ". Click again to cycle.");
            }
            else
            {
                hasCrossing = true; crossingPoint = hit.point;
                Say("Road: " + hit.Describe() + (hit.junction ? "." : ". Pick Level / Over on the bar, or click the marker again to cycle."));
            }
            // Picking a crossing drops the road selection.
            selected = null; selectedDot = -1;
            Sync();
            return true;
        }

        // The remaining branches all need a terrain hit.
        if (!cursorOnTerrain) return false;
        Vector2 plan = cursorPlan;

        // While placing, each click adds a snapped dot, commits it as its own undo step, and opens
        // the edit for the next dot.
        if (placing && selected != null)
        {
            plan = Snap(plan, selected);
            selected.points.Add(plan);
            selected.Touch();
            selectedDot = selected.Count - 1;
            network.Rebuild(true);
            network.CommitEdit();
            network.BeginEdit("Road dot");
            Sync();
            Say("Road: " + selected.Count + " dots, " + Length(selected) + ". Click to add more; Enter, Finish or the last dot ends it; the first dot connects it.");
            return true;
        }

        if (PickRoadLine(plan, out TerrainRoad line, out int seg))
        {
            hasCrossing = false;
            UnityEngine.InputSystem.Keyboard kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null && kb.ctrlKey.isPressed)
            {
                network.BeginEdit("Road insert dot");
                // The dot goes after segment seg's first dot, e.g. seg 2 inserts at index 3,
                // between dots 2 and 3; the clamp keeps the index within 0..Count.
                int at = Mathf.Clamp(seg + 1, 0, line.Count);
                line.points.Insert(at, plan);
                line.Touch();
                selected = line; selectedDot = at; dragKind = DragDot;
                dragMoved = false; dragInserted = true;
                // Only a deferred rebuild is requested here; because dragInserted is set, Release
                // commits the insert even if the dot is never moved.
                network.RequestRebuild(true);
                Sync(); Say("Road: dot inserted - drag it.");
                return true;
            }

            // A plain click selects the whole road with no dot.
            selected = line; selectedDot = -1;
            Sync(); Say("Road: " + line.roadName + " selected (" + Length(line) + "). Its settings are on the bar. Ctrl+click inserts a dot; Delete removes the road.");
            return true;
        }

        // Empty ground: start a new road at this spot.
        hasCrossing = false;
        // This edit stays open while placing; FinishPlacing either cancels it and drops the road,
        // or cancels the edit left open after the last committed dot.
        network.BeginEdit("Road new");
        TerrainRoad road = network.CreateRoad();
        // The new road is passed as own so it can only snap to other roads.
        road.points.Add(Snap(plan, road));
        road.Touch();
        selected = road; selectedDot = 0;
        placing = true;
        Sync();
        Say("Road: first dot down. Click to add dots along the way; Enter or Finish ends the road.");
        return true;
    }

    void Drag()
    {
        // Guards against a stale selection or dot index and ends the drag.
        if (selected == null || selectedDot < 0 || selectedDot >= selected.Count) { dragKind = DragNone; return; }
        // While the cursor is off the terrain, the dot stays where it was.
        if (!cursorOnTerrain) return;
        Vector2 p = cursorPlan;
        // Only the two ends of an open road snap onto other roads; inner dots and the dots of a
        // loop follow the cursor freely.
        if ((!selected.closed) && (selectedDot == 0 || selectedDot == selected.Count - 1)) p = Snap(p, selected);
        // A move under 0.001 (squared 1e-6) is ignored, so a press that holds still does not count
        // as a move.
        if ((selected.points[selectedDot] - p).sqrMagnitude < 0.000001f) return;
        selected.points[selectedDot] = p;
        selected.Touch();
        dragMoved = true;
        // Only a deferred rebuild during the drag; Release does a full Rebuild before committing.
        network.RequestRebuild(true);
    }

    void Release()
    {
        dragKind = DragNone;
        // A press that changed nothing is undone rather than poisoning the history with a no-op step.
        if (dragMoved || dragInserted) { network.Rebuild(true); network.CommitEdit(); }
        else network.CancelEdit();
        dragMoved = false; dragInserted = false;
        Sync();
    }

    void Keys()
    {
        UnityEngine.InputSystem.Keyboard kb = UnityEngine.InputSystem.Keyboard.current;
        // Keys are ignored while a UI text field has focus, so typing Delete or Backspace there
        // leaves the roads alone.
        if (kb == null || TextFieldHasFocus()) return;

        // Enter does nothing unless a road is being placed.
        if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) { if (placing) FinishPlacing(); }
        // Each Escape steps back one level: placing, then the selected dot, then the crossing,
        // then the road.
        if (kb.escapeKey.wasPressedThisFrame)
        {
            if (placing) FinishPlacing();
            else if (selectedDot >= 0) selectedDot = -1;
            else if (hasCrossing) hasCrossing = false;
            else selected = null;
            Sync();
        }
        if (kb.deleteKey.wasPressedThisFrame || kb.backspaceKey.wasPressedThisFrame)
        {
            // Delete is ignored during a drag so it cannot change the dot list under the drag's
            // index.
            if (dragKind != DragNone) return;
            if (placing && selected != null)
            {
                // Delete while placing takes back the dot just added; Enter keeps it.
                if (selected.Count > 1)
                {
                    // Same commit-then-reopen pattern as adding a dot, so the removal is its own
                    // undo step.
                    selected.points.RemoveAt(selected.Count - 1);
                    selected.Touch();
                    selectedDot = selected.Count - 1;
                    network.Rebuild(true);
                    network.CommitEdit();
                    network.BeginEdit("Road dot");
                    Say("Road: last dot removed.");
                }
                else FinishPlacing();
            }
            else if (selected != null && selectedDot >= 0)
            {
                // A loop keeps at least 3 dots and an open road at least 2; for example, an open
                // road of 2 dots refuses to lose one.
                int minimum = selected.closed ? 3 : 2;
                if (selected.Count > minimum)
                {
                    network.BeginEdit("Road remove dot");
                    selected.points.RemoveAt(selectedDot);
                    selected.Touch();
                    selectedDot = -1;
                    network.Rebuild(true);
                    network.CommitEdit();
                    Say("Road: dot removed.");
                }
                else Say("Road: a road keeps at least " + minimum + " dots. Delete Road on the bar removes the whole road.");
            }
            else if (selected != null) DeleteSelected();
            Sync();
        }
    }

    public void FinishPlacing()
    {
        if (!placing) return;
        placing = false;
        // holdCommit stays set only if a drag is still running.
        network.holdCommit = dragKind != DragNone;
        // A road with fewer than two dots is discarded along with its edit.
        if (selected != null && selected.Count < 2)
        {
            network.CancelEdit();
            network.RemoveRoad(selected);
            selected = null; selectedDot = -1;
            network.Rebuild(true);
            Say("Road: a road needs at least two dots - nothing was added.");
        }
        else
        {
            // Every dot was already committed on its own, so only the edit opened after the last
            // one is cancelled.
            network.CancelEdit();
            selectedDot = -1;
            Say("Road: " + (selected != null ? selected.roadName + " done, " + Length(selected) : "done") + ". Click empty ground for another road.");
        }
        Sync();
    }

    public void ToggleLoop()
    {
        if (selected == null) { Say("Road: select a road first."); return; }
        // Opening a loop is always allowed; closing one needs three dots.
        if (selected.Count < 3 && !selected.closed) { Say("Road: a loop needs at least three dots."); return; }
        // While placing, the edit already open is used instead of starting another.
        if (!placing) network.BeginEdit("Road loop");
        selected.closed = !selected.closed;
        selected.Touch();
        placing = false;
        network.Rebuild(true);
        network.CommitEdit();
        Sync();
        Say(selected.closed ? "Road: connected - the last dot now runs back to the first." : "Road: loop opened.");
    }

    public void DeleteSelected()
    {
        if (selected == null) { Say("Road: select a road first."); return; }
        string name = selected.roadName;
        if (placing)
        {
            // The placing edit is cancelled first, so only the delete edit is open when the road
            // is removed.
            placing = false;
            network.CancelEdit();
        }
        network.BeginEdit("Road delete");
        network.RemoveRoad(selected);
        selected = null; selectedDot = -1;
        network.Rebuild(true);
        network.CommitEdit();
        Sync();
        Say("Road: " + name + " removed - the ground under it is back.");
    }

    public void StartRide()
    {
        if (ride == null || network == null) return;
        if (!network.HasTerrain()) { Say("Road: no terrain loaded - press New Terrain on the top bar."); return; }
        if (placing) FinishPlacing();
        TerrainRoad r = selected;
        // With no selection and exactly one road, that road is ridden.
        if (r == null && network.roads.Count == 1) r = network.roads[0];
        if (r == null) { Say(network.HasRoads() ? "Road: click a road to pick it, then Ride." : "Road: draw a road first, then Ride drives along it."); return; }
        // The curve is rebuilt when it is missing or its revision is behind the road's.
        if (r.curve == null || r.curveRevision != r.revision) network.Rebuild(true);
        if (r.curve == null || !r.curve.Usable()) { Say("Road: " + r.roadName + " is too short to ride."); return; }

        // Go from the selected dot when there is one, else the start of the road.
        bool hasFrom = false;
        float fromS = 0f;
        if (selected == r && selectedDot >= 0 && selectedDot < r.Count)
            hasFrom = r.curve.Nearest(r.points[selectedDot], out fromS, out float _, out int _);
        // A running drag is settled before the ride, so its edit is committed or cancelled.
        if (dragKind != DragNone) Release();

        if (!ride.Begin(r, hasFrom, fromS)) Say("Road: could not start the ride (no camera).");
    }

    public void PickCrossingMode(int mode)
    {
        TerrainRoadCrossing x = SelectedCrossing();
        if (x == null) return;
        if (x.junction) { Say("Road: a T junction is always level."); return; }
        network.SetCrossingMode(x, mode);
        // The crossing is looked up again after the change, as in the click-to-cycle path.
        TerrainRoadCrossing r = network.CrossingNear(x.point, 8f);
        if (r != null)
        {
            crossingPoint = r.point;
            Say("Road: " + r.Describe() + ".");
        }
        Sync();
    }

    public void ApplySetting(Action<TerrainRoadState> toDefaults, Action<TerrainRoad> toRoad)
    {
        if (network == null) return;
        // toDefaults changes network.defaults; toRoad applies the same setting to the selected
        // road, under a settings edit unless placing already holds one open.
        if (toDefaults != null) toDefaults(network.defaults);
        if (selected != null && toRoad != null)
        {
            if (!placing) network.BeginEdit("Road settings");
            toRoad(selected);
            selected.Touch();
            network.RequestRebuild(true);
        }
        // Settings are saved on every call.
        network.SaveSettings();
    }

    public TerrainRoadState Shown()
    {
        // The option bar shows the selected road's state, else the network defaults, else a fresh
        // state.
        if (selected != null) return TerrainRoadState.From(selected);
        return network != null ? network.defaults : new TerrainRoadState();
    }

    void Sync()
    {
        if (optionBar != null) optionBar.SyncFromTool();
    }

    // ------------------------------------------------------------ picking/geometry

    bool ScreenToPlan(Vector2 screen, out Vector2 plan)
    {
        plan = Vector2.zero;
        if (terrainTool == null) return false;
        Vector3 world;
        if (!terrainTool.TryCursorHit(screen, out world)) return false;
        TerrainRoadSpace sp = Space();
        if (sp == null) return false;
        Vector3 m = sp.WorldToMeters(world);
        // In plan metres x and y lie across the ground and z is the height, as DisplayWorld's
        // MetersToWorld call shows.
        plan = new Vector2(m.x, m.y);
        return true;
    }

    /// <summary>Where a plan position is drawn: on the road's built surface when the
    /// position lies on it, else on the terrain.</summary>
    public Vector3 DisplayWorld(TerrainRoadSpace sp, TerrainRoad r, Vector2 plan, float lift)
    {
        float z;
        // The road surface is used only when the curve is up to date and the point lies within 0.5
        // of the line; otherwise the terrain height is sampled at the clamped plan position.
        if (r != null && r.curve != null && r.curveRevision == r.revision
            && r.curve.Nearest(plan, out float s, out float across, out int _) && across < 0.5f)
            z = r.curve.ZAt(s);
        else
            z = sp.TerrainMeters(sp.ClampPlan(plan));
        return sp.MetersToWorld(new Vector3(plan.x, plan.y, z + lift));
    }

    bool ToScreen(Vector3 world, out Vector2 screen)
    {
        screen = Vector2.zero;
        Camera cam = Cam();
        if (cam == null) return false;
        Vector3 p = cam.WorldToScreenPoint(world);
        // Points behind the camera (z <= 0) have no screen position.
        if (p.z <= 0f) return false;
        screen = new Vector2(p.x, p.y);
        return true;
    }

    bool PickDot(Vector2 pos, out TerrainRoad road, out int dot)
    {
        road = null; dot = -1;
        TerrainRoadSpace sp = Space();
        if (sp == null) return false;
        // The search starts at the radius squared, so only dots within dotPickPx count and the
        // nearest of them wins.
        float best = dotPickPx * dotPickPx;
        // The selected road's dots are checked first; the other roads only when
        // none of its dots is near.
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < network.roads.Count; i++)
            {
                TerrainRoad r = network.roads[i];
                // Pass 0 looks only at the selected road and pass 1 only at the others.
                if (r == null || (pass == 0) != (r == selected)) continue;
                for (int n = 0; n < r.Count; n++)
                {
                    if (!ToScreen(DisplayWorld(sp, r, r.points[n], 0.3f), out Vector2 s)) continue;
                    float d = (s - pos).sqrMagnitude;
                    if (d >= best) continue;
                    best = d; road = r; dot = n;
                }
            }
            // A hit in pass 0 returns at once, so other roads' dots never override the selected
            // road's.
            if (road != null) return true;
        }
        return road != null;
    }

    bool PickCrossing(Vector2 pos, out TerrainRoadCrossing hit)
    {
        hit = null;
        TerrainRoadSpace sp = Space();
        if (sp == null) return false;
        float best = crossingPickPx * crossingPickPx;
        for (int i = 0; i < network.crossings.Count; i++)
        {
            TerrainRoadCrossing c = network.crossings[i];
            // The marker stands slightly above the upper deck.
            if (!ToScreen(sp.MetersToWorld(new Vector3(c.point.x, c.point.y, Mathf.Max(c.zA, c.zB) + 0.5f)), out Vector2 s)) continue;
            float d = (s - pos).sqrMagnitude;
            if (d >= best) continue;
            best = d; hit = c;
        }
        return hit != null;
    }

    /// <summary>The road surface under a plan position (paved area plus a click's tolerance).</summary>
    bool PickRoadLine(Vector2 plan, out TerrainRoad road, out int seg)
    {
        road = null; seg = 0;
        float bestAcross = float.MaxValue;
        TerrainRoadDesign d = network.design;
        for (int i = 0; i < network.roads.Count; i++)
        {
            TerrainRoad r = network.roads[i];
            if (r == null || r.curve == null) continue;
            if (!r.curve.Nearest(plan, out float s, out float across, out int n)) continue;
            // edge is the distance past the paved half-width and is negative inside it; for
            // example, across 3 with half-width 2.5 gives 0.5 and is kept, while across 3.1 gives
            // 0.6 and is rejected.
            float edge = across - r.HalfPaved(d);
            if (edge > 0.5f || edge >= bestAcross) continue; // inside the paved area (+ half a metre slack)
            // The road with the smallest edge wins, and seg is the segment that Nearest reported
            // on it.
            bestAcross = edge; road = r; seg = n;
        }
        return road != null;
    }

    /// <summary>Magnet: on another road's paved area, return the nearest point of its line so
    /// new dots and the ends of an edit land exactly on an existing road; otherwise the cursor.</summary>
    public Vector2 Snap(Vector2 p, TerrainRoad own)
    {
        TerrainRoadDesign d = network.design;
        float best = float.MaxValue;
        Vector2 snapped = p;
        for (int i = 0; i < network.roads.Count; i++)
        {
            TerrainRoad r = network.roads[i];
            // The road being edited is skipped so it never snaps to itself.
            if (r == null || r == own || r.curve == null) continue;
            if (!r.curve.Nearest(p, out float s, out float across, out int _)) continue;
            if (across > r.HalfPaved(d)) continue; // only land on a paved road, not the land beside it
            if (across >= best) continue;
            // When paved roads overlap, the one whose line is closest wins, and the point moves
            // onto that line.
            best = across; snapped = r.curve.PosAt(s);
        }
        return snapped;
    }

    public static string Length(TerrainRoad r)
    {
        // A missing road or a length of zero or less shows as "0 m"; otherwise lengthMeters times
        // 1000 goes to UnitDisplay.Format.
        if (r == null || r.lengthMeters <= 0f) return "0 m";
        return UnitDisplay.Format(r.lengthMeters * 1000f);
    }

    public bool TextFieldHasFocus()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        UnityEngine.UIElements.FocusController fc = uiDocument.rootVisualElement.focusController;
        if (fc == null) return false;
        // The walk goes from the focused element up through its parents, so focus on an inner part
        // of a TextField still counts.
        for (UnityEngine.UIElements.VisualElement v = fc.focusedElement as UnityEngine.UIElements.VisualElement; v != null; v = v.parent)
            if (v is UnityEngine.UIElements.TextField) return true;
        return false;
    }
}
