/*
 * Turns presses on the terrain plate into crater stamps, and keeps the field, mesh, collider,
 * ground paint and undo journal in step with each edit. Update reads the pointer, PlateAt raycasts
 * it to plate units, and PlaceAt stamps onto a CraterSurface. Finish then marks the touched cell
 * rectangle dirty, pushes it to the mesh and the painter, and clears the touched state, and
 * RecordUndo stores a before/after snapshot pair. Live Edit shares lastBefore, lastAfter, the last
 * rectangle and lastFieldVersion: SettingsChanged only queues a Restamp, the next Update runs it,
 * and the collider and snapshot settle later. Every other edit calls FlushLive first, so a
 * half-settled reshape is finished before the next before-snapshot is taken.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The interactive crater tool.
///
/// Turn it on, then click the ground: a crater opens right where you clicked. [ ] make the next
/// crater smaller or bigger. With Live Edit on, every crater setting reshapes the crater you
/// just made. New Shape throws the next craters different. The More fly-out has every knob, the
/// scatter field and the starting places.
/// </summary>
public class CraterTool : MonoBehaviour
{
    /// <summary>
    /// Factor applied per bracket key press; for example radius 0.1 becomes 0.112 with ] or about
    /// 0.0893 with [, before SetRadius gets it.
    /// </summary>
    public float sizeStep = 1.12f;
    /// <summary>
    /// Delay after the latest Restamp before FlushLive rebuilds the collider and copies the surface
    /// into lastAfter, so dragging a slider does not rebuild the collider on every frame.
    /// </summary>
    public float liveSettleSeconds = 0.35f;

    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public StatusBarController statusBar;
    public ToolsPanel toolsPanel;
    public TerrainBuilderTool terrainTool;
    public TerrainBuilderField field;
    public TerrainBuilderMesh terrainMesh;
    public CraterSettings settings;
    public CraterGroundPainter painter;
    public CraterOptionBar optionBar;
    public CraterOptionsPanel optionsPanel;

    public bool active;

    public CraterSurface surface;
    public string lastStatus = "";

    // the crater Live Edit is able to change: its click, its centre and the playing field as it was
    // before that click.
    public bool hasLast;
    public float lastX;
    public float lastY;
    /// <summary>
    /// field.version as Finish last saw it; Restamp gives up on the last crater when the field's
    /// version no longer matches.
    /// </summary>
    public int lastFieldVersion;
    /// <summary>
    /// Set by SettingsChanged and consumed by Restamp, so several setting changes in one frame cost
    /// a single restamp in the next Update.
    /// </summary>
    public bool liveQueued;
    public bool liveSettlePending;
    public int craters;
    public int liveEdits;
    public int lastStampMs;
    /// <summary>
    /// Snapshot from just before the newest crater; Restamp copies its cells back over the last
    /// rectangle to remove that crater.
    /// </summary>
    CraterSnapshot lastBefore;
    /// <summary>
    /// In PlaceAt this is the same object the undo step redoes to, so what FlushLive copies into it
    /// is what Redo restores.
    /// </summary>
    CraterSnapshot lastAfter;
    /// <summary>
    /// Inclusive cell rectangle of the newest crater, clamped to the grid; RestoreRect copies only
    /// these cells back.
    /// </summary>
    int lastX0, lastY0, lastX1, lastY1;
    float liveSettleAt;
    /// <summary>
    /// Mirrors orbitCamera.blockInput so LockCamera writes it only when the wanted state changes.
    /// </summary>
    bool cameraLocked;
    /// <summary>
    /// True from a press that placed a crater until the pointer is let go; a drag in between keeps
    /// the camera locked.
    /// </summary>
    bool pressHeld;

    // the crater plate exists once New Project -> Crater (or More... -> STARTING PLACE) has made one.
    public bool HasPlate()
    {
        // All four must hold: a terrain, a field, and the field's own data.
        return terrainTool != null && terrainTool.HasTerrain() && field != null && field.HasField();
    }

    // refresh the surface when the terrain has been replaced under it; rebuilding wipes the undo
    // version counter, so remember it again or the Ctrl+Z check later fires by accident
    public bool EnsureSurface()
    {
        // Without a plate there is nothing to stamp on, and a remembered crater would point into a
        // grid that is gone.
        if (!HasPlate()) { surface = null; hasLast = false; return false; }
        if (surface != null && surface.Matches(field)) return true;
        // A fresh surface starts with no remembered crater, so Live Edit is switched off and the
        // painter must repaint from scratch.
        surface = new CraterSurface(field, null);
        if (painter != null) painter.Invalidate();
        hasLast = false;
        lastFieldVersion = field.version;
        return true;
    }

    public void SetActive(bool on)
    {
        // Returns early on a repeat call, so the options panel is not reopened and FlushLive does
        // not run twice.
        if (active == on) return;
        active = on;

        if (paintInputBlocker != null) paintInputBlocker.craterToolActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (on && optionsPanel != null) optionsPanel.Open();   // open along with the bar

        if (on)
        {
            if (EnsureSurface()) Status("Crater: click the ground to press a crater. [ ] = size. With Live Edit on, every crater setting reshapes the last crater. More... has every knob, Scatter and the starting places.");
            else Status("Crater: there is no crater plate. Start one from New Project > Crater (or More... > STARTING PLACE).");
        }
        else
        {
            // Settles any queued or pending reshape before the tool leaves, so the collider and
            // the redo snapshot match the screen.
            FlushLive();
            LockCamera(false);
            pressHeld = false;
        }
    }

    // ---- the tool bar and the More fly-out change these ----

    public void SettingsChanged()
    {
        if (settings != null) settings.SaveOptions();
        if (optionBar != null) optionBar.SyncFromTool();
        if (optionsPanel != null) optionsPanel.Refresh();
        // Only queues the reshape; Restamp itself runs from Update.
        if (settings != null && settings.liveEdit && hasLast) liveQueued = true;
    }

    // ---- the click ----

    public bool PlaceAt(float px, float py)
    {
        // Returns false, and changes nothing, when there is no plate or no settings.
        if (!EnsureSurface() || settings == null) return false;

        // A pending reshape of the previous crater must land before the before-snapshot, or
        // undoing this crater would also undo that reshape.
        FlushLive();
        var sw = System.Diagnostics.Stopwatch.StartNew();

        if (settings.newSeedEachClick) { settings.NewSeed(); settings.SaveOptions(); }

        var before = CraterSnapshot.Take(surface);
        // Starts an empty touched rectangle, so after the stamp it covers this crater alone.
        surface.ClearTouched();
        CraterStamp.Stamp(surface, settings.ClickParams(), px, py);
        // Records the rectangle now, because Finish clears the touched state.
        RememberRect();
        Finish(before, collider: true, paintAll: false);
        // Taken after Finish, so it holds the crater as it ends up after Finish.
        var after = CraterSnapshot.Take(surface);

        RecordUndo("Crater", before, after);
        hasLast = true;
        lastX = px; lastY = py;
        lastBefore = before; lastAfter = after;
        craters++;
        lastStampMs = (int)sw.ElapsedMilliseconds;

        Status("Crater: " + CraterLooks.Names[settings.look] + ", " + DiameterText(settings.radius) +
               " across (" + lastStampMs + " ms). " + (settings.liveEdit
                ? "Live Edit: the crater settings now reshape this one. " : "") + "Ctrl+Z takes it back.");
        return true;
    }

    public void NewShape()
    {
        if (settings == null) return;
        settings.NewSeed();
        SettingsChanged();
    }

    // throw many craters at once, as one undo step
    public void Scatter()
    {
        // Scatter needs a plate just as a click does; the status tells the user why nothing
        // happened.
        if (!EnsureSurface() || settings == null) { Status("Crater: no crater plate to scatter on."); return; }
        FlushLive();

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var before = CraterSnapshot.Take(surface);
        surface.ClearTouched();

        // The last argument is a fresh seed from 1 to 999999 (int Range excludes the top), so
        // repeated scatters differ; n is the count the stamp reports.
        int n = CraterStamp.Scatter(surface, settings.ToParams(), settings.scatterCount, settings.scatterMinR, settings.scatterMaxR,
                                    settings.scatterSlope, settings.scatterAgeMin, settings.scatterAgeMax,
                                    settings.scatterRandomAngle, settings.scatterMorph, settings.morphRadius,
                                    Random.Range(1, 1000000));
        Finish(before, collider: true, paintAll: true);
        RecordUndo("Crater scatter", before, CraterSnapshot.Take(surface));

        // Many craters are not one crater Live Edit can reshape, so the remembered crater is
        // dropped.
        hasLast = false;
        craters += n;
        Status("Crater: scattered " + n + " craters in " + sw.ElapsedMilliseconds + " ms. One undo step.");
    }

    public void NewGround()
    {
        if (!EnsureSurface() || settings == null) { Status("Crater: no crater plate."); return; }
        FlushLive();
        var before = CraterSnapshot.Take(surface);
        // A seed from 1 to 9972; the int overload of Random.Range excludes its upper bound.
        settings.groundSeed = Random.Range(1, 9973);
        var w = CraterWorlds.Get(settings.world);
        // ResetGround gets the world's hillScale together with the settings' hills and grain.
        surface.ResetGround(settings.hills, w.hillScale, settings.grain, settings.groundSeed);

        // The ground is replaced everywhere, so the painter is invalidated and Finish repaints it
        // all.
        if (painter != null) painter.Invalidate();
        Finish(before, collider: true, paintAll: true);
        RecordUndo("Crater new ground", before, CraterSnapshot.Take(surface));
        hasLast = false;
        settings.SaveOptions();
        Status("Crater: new " + w.name + " ground. The craters are gone (Ctrl+Z brings them back).");
    }

    // change the ground to another world; the craters stay put
    public void SetWorld(int i)
    {
        if (settings == null) return;
        settings.ApplyWorld(i);
        // Repaints the whole plate in the new world's colours without touching any heights.
        if (EnsureSurface() && painter != null) painter.Paint(surface, settings.world, settings.groundSeed, true);
        SettingsChanged();
        Status("Crater: the ground is " + CraterWorlds.Get(settings.world).name +
               " now. Hills and Grain changed for the next New Ground.");
    }

    // ---- starting places ----

    public bool BuildStarter(int index, bool recordUndo)
    {
        if (!EnsureSurface() || settings == null) return false;
        FlushLive();

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var s = CraterStarters.Get(index);
        // Without undo, before stays null; Finish then skips the road step and RecordUndo is
        // skipped.
        CraterSnapshot before = recordUndo ? CraterSnapshot.Take(surface) : null;

        settings.starter = CraterStarters.Clamp(index);
        settings.ApplyWorld(s.world);
        settings.ApplyLook(s.look);
        // Steps the ground seed along, e.g. 100 becomes 703, so each build gets new ground; the
        // scatter below reuses it, so the craters follow from the seed.
        settings.groundSeed = (settings.groundSeed * 7 + 3) % 9973;
        var w = CraterWorlds.Get(settings.world);
        surface.ResetGround(settings.hills, w.hillScale, settings.grain, settings.groundSeed);

        // A starter with a count of zero keeps the user's scatter settings untouched.
        if (s.scatterCount > 0)
        {
            settings.scatterCount = s.scatterCount;
            settings.scatterMinR = s.scatterMinR;
            settings.scatterMaxR = s.scatterMaxR;
            settings.scatterSlope = s.scatterSlope;
            settings.scatterAgeMin = s.scatterAgeMin;
            settings.scatterAgeMax = s.scatterAgeMax;
            settings.scatterRandomAngle = s.scatterRandomAngle;
            settings.scatterMorph = s.scatterMorph;
            settings.morphRadius = s.morphRadius;
            var p = settings.ToParams();
            CraterStamp.Scatter(surface, p, s.scatterCount, s.scatterMinR, s.scatterMaxR, s.scatterSlope,
                                s.scatterAgeMin, s.scatterAgeMax, s.scatterRandomAngle, s.scatterMorph,
                                s.morphRadius, settings.groundSeed);
        }

        hasLast = false;
        // Stays null unless a hero crater is stamped; it then becomes the Live Edit before-state.
        CraterSnapshot centred = null;
        if (s.hero)
        {
            settings.ApplyLook(s.heroLook);
            settings.radius = s.heroRadius;
            // Ties the hero's shape to the ground seed, so the same seed gives the same hero.
            settings.seed = settings.groundSeed;
            // Taken after the scatter and before the hero, so Live Edit removes only the hero.
            centred = CraterSnapshot.Take(surface);
            // Hero offsets are measured from the plate centre in plate units.
            lastX = surface.sizeX * 0.5f + s.heroX;
            lastY = surface.sizeY * 0.5f + s.heroY;
            CraterStamp.Stamp(surface, settings.ToParams(), lastX, lastY);
        }

        // Marks the whole grid as touched, because ground, scatter and hero together change it
        // everywhere.
        surface.TouchAll();
        if (painter != null) painter.Invalidate();
        Finish(before, collider: true, paintAll: true);
        settings.SaveOptions();
        if (recordUndo) RecordUndo("Crater starting place", before, CraterSnapshot.Take(surface));
        if (centred != null)
        {
            hasLast = true;
            lastBefore = centred;
            lastAfter = CraterSnapshot.Take(surface);
            // Reach is in plate units; dividing by the cell size gives cell indices, padded by one
            // cell and clamped to the grid. For example lastX 5, reach 1 and cellX 0.1 give
            // columns 39 to 61.
            float reach = CraterStamp.OuterRadius(settings.ToParams(), surface.Cell());
            lastX0 = Mathf.Max(0, Mathf.FloorToInt((lastX - reach) / surface.cellX) - 1);
            lastX1 = Mathf.Min(surface.w - 1, Mathf.CeilToInt((lastX + reach) / surface.cellX) + 1);
            lastY0 = Mathf.Max(0, Mathf.FloorToInt((lastY - reach) / surface.cellY) - 1);
            lastY1 = Mathf.Min(surface.h - 1, Mathf.CeilToInt((lastY + reach) / surface.cellY) + 1);
        }

        if (optionBar != null) optionBar.SyncFromTool();
        if (optionsPanel != null) optionsPanel.Refresh();
        Status("Crater: " + s.name + " built in " + sw.ElapsedMilliseconds + " ms. Click to add craters" +
               (s.hero && settings.liveEdit ? "; the crater settings reshape the big one (Live Edit)." : "."));
        return true;
    }

    // ---- Live Edit: reshape the newest crater ----

    // take the newest crater back out and press it again with the current settings
    public void Restamp()
    {
        // Cleared first, so an early return below does not retry on every frame.
        liveQueued = false;
        if (!hasLast || lastBefore == null || settings == null) return;
        // field.version moves when something other than this tool has edited the field, and the
        // remembered before-state would then undo that edit too.
        if (!EnsureSurface() || !hasLast || field.version != lastFieldVersion) { hasLast = false; return; }
        // A snapshot from a grid of another size cannot be copied back cell by cell.
        if (lastBefore.height.Length != surface.height.Length) { hasLast = false; return; }

        var sw = System.Diagnostics.Stopwatch.StartNew();

        surface.ClearTouched();
        RestoreRect(lastBefore, lastX0, lastY0, lastX1, lastY1);     // undo the previous crater
        CraterStamp.Stamp(surface, settings.ClickParams(), lastX, lastY);  // and draw it again

        int minx = lastX0, miny = lastY0, maxx = lastX1, maxy = lastY1;  // both rectangles
        RememberRect();
        surface.Touch(minx, miny, maxx, maxy);

        // No before-snapshot and no collider: roads and the collider wait for the settle, which
        // keeps each reshape cheap.
        Finish(null, collider: false, paintAll: false);
        liveEdits++;
        lastStampMs = (int)sw.ElapsedMilliseconds;

        // queue the settle: colliders and the exact heights can wait for a quiet moment
        liveSettlePending = true;
        liveSettleAt = Time.unscaledTime + liveSettleSeconds;
    }

    // bring the collider and the exact snapshot up to date with what is on screen
    public void FlushLive()
    {
        // Runs a queued reshape first, so the settle below covers the latest settings.
        if (liveQueued) Restamp();                      // a change still in the queue counts too
        if (!liveSettlePending) return;
        liveSettlePending = false;
        if (terrainMesh != null) terrainMesh.RefreshCollider();
        // Updates the snapshot in place, which is the object Live Edit and, after a click, Redo
        // hold.
        if (lastAfter != null && surface != null) lastAfter.CopyFrom(surface);
    }

    /// <summary>
    /// Height and tone arrays are row-major (index y * w + x), so each row is one block copy of x1
    /// - x0 + 1 cells. For example w 256, row 10 and columns 20 to 29 copy 10 cells from index
    /// 2580.
    /// </summary>
    void RestoreRect(CraterSnapshot snap, int x0, int y0, int x1, int y1)
    {
        int w = surface.w;
        for (int y = y0; y <= y1; y++)
        {
            int row = y * w;
            System.Array.Copy(snap.height, row + x0, surface.height, row + x0, x1 - x0 + 1);
            System.Array.Copy(snap.tone, row + x0, surface.tone, row + x0, x1 - x0 + 1);
        }
        surface.Touch(x0, y0, x1, y1);
    }

    void RememberRect()
    {
        // With nothing touched the previous rectangle is kept.
        if (surface == null || !surface.touched) return;
        lastX0 = surface.x0; lastY0 = surface.y0;
        lastX1 = surface.x1; lastY1 = surface.y1;
    }

    // One edit has landed on the surface: record it and update whatever shows it.
    void Finish(CraterSnapshot before, bool collider, bool paintAll)
    {
        if (surface == null || field == null) return;

        // Marks only the touched rectangle; if nothing was touched, the whole field is marked.
        if (surface.touched) field.MarkDirtyRect(surface.x0, surface.y0, surface.x1, surface.y1);
        else field.MarkAll();
        field.RecomputeRange();

        // look after roads that pass through the sculpted ground
        if (before != null && terrainTool != null && terrainTool.roadNetwork != null && terrainTool.roadNetwork.HasRoads())
            terrainTool.roadNetwork.AbsorbSculpt(before.height);

        if (terrainMesh != null)
        {
            terrainMesh.PushDirty();
            if (collider) terrainMesh.RefreshCollider();
        }
        if (painter != null && settings != null)
            painter.Paint(surface, settings.world, settings.groundSeed, paintAll);

        surface.ClearTouched();
        // Records the version after this tool's own edit, so Restamp does not take that edit for a
        // foreign one.
        lastFieldVersion = field.version;
    }

    // ---- undo ----

    void RecordUndo(string label, CraterSnapshot before, CraterSnapshot after)
    {
        if (before == null || after == null || paintEngine == null || paintEngine.undoJournal == null) return;
        // Both directions go through ApplySnapshot with the captured snapshot objects, so they are
        // restored as they stand when undo or redo runs.
        paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(
            label,
            () => ApplySnapshot(before),
            () => ApplySnapshot(after)));
    }

    public void ApplySnapshot(CraterSnapshot snap)
    {
        // Settles Live Edit first, then forgets the last crater, since the restored ground no
        // longer matches lastBefore or the last rectangle.
        FlushLive();
        hasLast = false;
        if (snap == null || !EnsureSurface()) return;
        // When RestoreInto returns false, nothing is repainted or marked.
        if (!snap.RestoreInto(surface)) return;
        Finish(null, collider: true, paintAll: true);
    }

    // ---- input: the tool owns the camera while Crater is the active tool ----

    void Update()
    {
        // These two lines run before the active check, so a queued reshape and its settle still
        // finish after the tool is switched off.
        if (liveQueued) Restamp();
        if (liveSettlePending && Time.unscaledTime >= liveSettleAt) FlushLive();

        if (!active) return;

        // A dormant tool or any state other than Painting releases the press and the camera lock.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Release(); return; }
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) { Release(); return; }

        Keys();

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        Vector2 pos = PointerInput.Position();

        bool camBusy = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool overMagic = orbitCamera != null && orbitCamera.IsInMagicArea(pos);

        // A new press is ignored while the camera is moving, over the camera's magic area, with
        // the navigation modifier held, or over UI.
        if (PointerInput.WasPressedThisFrame() && !camBusy && !overMagic && !PointerInput.NavModifierHeld() && !IsPointerOverUI(pos))
        {
            if (!EnsureSurface()) { Status("Crater: there is no crater plate. Start one from New Project > Crater."); return; }

            float px, py;
            if (PlateAt(pos, out px, out py))
            {
                PlaceAt(px, py);
                pressHeld = true;
                LockCamera(true);           // a drag after the press does not orbit the camera
            }
        }
        else if (pressHeld && !PointerInput.IsPressed()) Release();
    }

    void Release()
    {
        pressHeld = false;
        LockCamera(false);
    }

    // the keys: [ ] make the next crater smaller or bigger
    void Keys()
    {
        var kb = Keyboard.current;
        if (kb == null || settings == null || TextFieldHasFocus()) return;
        // Bracket presses with Ctrl or Alt are left to other shortcuts.
        if (kb.ctrlKey.isPressed || kb.altKey.isPressed) return;

        bool smaller = kb.leftBracketKey.wasPressedThisFrame;
        bool bigger = kb.rightBracketKey.wasPressedThisFrame;
        if (!smaller && !bigger) return;

        settings.SetRadius(bigger ? settings.radius * sizeStep : settings.radius / sizeStep);
        SettingsChanged();
        Status("Crater: size " + DiameterText(settings.radius) + " across.");
    }

    void OnDisable()
    {
        // Unblocks the orbit camera if the component is disabled during a press.
        LockCamera(false);
    }

    // ---- where the ground is ----

    public bool PlateAt(Vector2 screenPos, out float px, out float py)
    {
        px = 0f; py = 0f;
        if (!HasPlate() || terrainMesh == null) return false;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;

        Vector3 worldPoint;
        float cellX, cellY;
        bool hit = terrainMesh.Raycast(viewCamera.ScreenPointToRay(screenPos), out worldPoint, out cellX, out cellY);
        if (!hit) return false;

        // Scales the raycast's cell coordinates by the field's cell size into plate units, the
        // units PlaceAt and the stamps use.
        px = cellX * field.CellX();
        py = cellY * field.CellY();
        return true;
    }

    // Where the pointer is over the ground, or none.
    public bool TryCursorHit(Vector2 screenPos, out Vector3 worldPoint)
    {
        worldPoint = Vector3.zero;
        if (!HasPlate() || terrainMesh == null) return false;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;
        float cellX, cellY;
        // The same raycast as PlateAt, but it returns only the world point.
        return terrainMesh.Raycast(viewCamera.ScreenPointToRay(screenPos), out worldPoint, out cellX, out cellY);
    }

    public float WorldLength(float plateUnits)
    {
        // Without a mesh, plate units are returned as they are.
        return plateUnits * (terrainMesh != null ? terrainMesh.WorldPerLocalXY() : 1f);
    }

    public string DiameterText(float radiusPlate)
    {
        float diameter = radiusPlate * 2f;
        if (terrainTool != null && terrainTool.size != null)
            return UnitDisplay.FormatSpanMeters(diameter * terrainTool.size.LongMeters());
        return Mathf.RoundToInt(diameter * 100f) + "% of the plate";
    }

    // ---- plumbing ----

    void Status(string msg)
    {
        lastStatus = msg;
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    /// <summary>
    /// Lets other code post a crater message through the same status path, so lastStatus stays
    /// current.
    /// </summary>
    public void Say(string msg)
    {
        Status(msg);
    }

    void LockCamera(bool on)
    {
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Pointer y counts up from the bottom of the screen and panel y counts down from the top,
        // so y is flipped before the conversion.
        var panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any picked element, not only a button, counts as UI and blocks the press.
        return panel.Pick(panelPos) != null;
    }

    public bool TextFieldHasFocus()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var focused = uiDocument.rootVisualElement.focusController?.focusedElement as VisualElement;
        // Walks up the parents, so focus on an element inside a TextField also counts.
        while (focused != null)
        {
            if (focused is TextField) return true;
            focused = focused.parent;
        }
        return false;
    }
}
