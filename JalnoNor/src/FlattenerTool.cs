using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Flatten on one direction: pick Left, Right, Up or Down in the option bar, then drag a rectangle
/// along the edge you want to straighten. Every vertex in the box is pushed along the direction the
/// button names onto a wall through the bright line, at the model's depth.
///
/// While a stroke runs the camera ignores input, so input is taken from the Input System directly
/// (PointerInput) and the camera is held off through OrbitCamera.blockInput. Undo records each moved
/// mesh behind an UndoObjectStep, so Ctrl+Z restores them and a redo replays them.
/// </summary>
public class FlattenerTool : MonoBehaviour
{
    public const int PushLeft = 0;
    public const int PushRight = 1;
    public const int PushUp = 2;

    public const int PushDown = 3;

    public const string PrefPush = "smp.flattener.push";

    public static readonly string[] PushNames = { "Left", "Right", "Up", "Down" };

    /// <summary>Which way the tool pushes, for the next drag. Changing it re-aligns the box.</summary>
    public int pushDirection = PushDown;

    /// <summary>The long side is this many times the short side.</summary>
    public float longAspect = 2.5f;

    // the short side never collapses below this, so a very far model still has a size
    public float minShortPx = 12f;

    /// <summary>Screen pixels. A drag's dabs never sit further apart than this.</summary>
    public float dabSpacingPx = 6f;

    // a vertex closer to the wall than onPlaneFraction of the brush radius is left where it is
    public float fallbackRadius = 0.05f;
    public float onPlaneFraction = 0.0005f;
    public Vector3 pushWorld = Vector3.down;

    // the wall, frozen at the first dab: its normal (which way is 'at' the line)
    public Vector3 planeNormal = Vector3.right;

    public int planeDirection = PushDown;

    // why the last refused part could not be changed - kept so a stroke that does nothing still says why
    public string lastRefusal = "";

    // per-mesh edits of the current drag (the remembered edits are reused so a second drag does not
    // pay their cost again)
    private readonly Dictionary<MeshFilter, MeshSmoothEdit> strokeEdits = new Dictionary<MeshFilter, MeshSmoothEdit>();

    private readonly Dictionary<MeshFilter, MeshSmoothEdit> cachedEdits = new Dictionary<MeshFilter, MeshSmoothEdit>();

    // the order the stroke touched meshes in, and one dab's moves
    private readonly List<MeshFilter> strokeOrder = new List<MeshFilter>();
    private readonly List<int> movePts = new List<int>();
    private readonly List<Vector3> moveTargets = new List<Vector3>();
    public AppManager appManager;
    public PaintEngine paintEngine;
    public Camera viewCamera;

    public DecalSettings brushSettings;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public StatusBarController statusBar;
    public ProjectManager projectManager;
    public MeshSmoothTool smoothTool; // refreshes derived mesh data after an edit and applies undo records

    public FlattenerOptionBar optionBar;
    public FlattenerRect rect;

    public bool active;

    public bool strokeActive;
    public bool planeLocked;

    // the current wall: a point on it and its depth along the camera's forward
    public Vector3 planeOrigin;

    public float planeDepth;

    // the wall banked when the last stroke ended, so Shift+press can reuse it
    public bool lastPlaneValid;
    public Vector3 lastPushWorld;

    public Vector3 lastPlaneOrigin;

    public Vector3 lastPlaneNormal;

    public float lastPlaneDepth;
    public int lastPlaneDirection;

    // the diagnostics: the state of the last stroke, readable without the console
    public bool reusedPlane;
    public Rect boxScreen;

    public int strokeDabs;

    public int strokeMoves;
    public int partsTouched;
    public int stepsRecorded;

    public float lastDabMs, lastBuildMs;
    private Vector2 lastDabScreen;

    private bool cameraLocked;

    private void Awake()
    {
        // A stored preference outside 0..3 is clamped so PushNames and the switch cases always get
        // a valid index.
        pushDirection = Mathf.Clamp(PlayerPrefs.GetInt(PrefPush, PushDown), 0, 3);
    }

    /// <summary>Switch the mode; turning it off banks an unfinished press and hides the box.</summary>
    public void SetActive(bool on)
    {
        if (!on) EndStroke();
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.flattenerActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (rect != null && !on) rect.Hide();
        if (on) Say(Hint());
    }

    /// <summary>The mode's sentence: which way it pushes, and what shift and the box do.</summary>
    public string Hint()
    {
        return "Flattener: line the bright edge up where the wall should be and click - everything in the green box is pushed "
               + PushNames[pushDirection].ToLowerInvariant()
               + " onto the bright line. Drag to run along the edge, Shift+press reuses the last line."
               + " [ ] sizes the box.";
    }

    /// <summary>Pick the push direction; the preview re-aligns to the next frame's pointer.</summary>
    public void SetPushDirection(int d)
    {
        // The choice persists across sessions. It only affects the next press, because a running
        // stroke uses planeDirection.
        pushDirection = Mathf.Clamp(d, 0, 3);
        PlayerPrefs.SetInt(PrefPush, pushDirection);
        if (active) Say(Hint());
    }

    /// <summary>The brush's radius in world units, or the fallback without brush settings.</summary>
    public float WorldRadius()
    {
        return brushSettings != null ? brushSettings.radius : fallbackRadius;
    }

    // ── Input ────────────────────────────────────────────────────────────────────────────────────

    /// <summary>True when the model is open for editing - the state the modes all require.</summary>
    public bool CanEditNow()
    {
        if (appManager == null) return false;
        if (appManager.currentState == AppManager.AppState.Painting) return true;
        return appManager.currentState == AppManager.AppState.Viewing
               && appManager.modelImporter != null && appManager.modelImporter.currentModel != null;
    }

    private void Update()
    {
        if (!active) return;

        // Ending here still banks the wall and records the undo step for what was already moved.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            EndStroke();
            HideRect();
            return;
        }

        if (!CanEditNow())
        {
            EndStroke();
            HideRect();
            return;
        }

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || !PointerInput.HasDevice())
        {
            HideRect();
            return;
        }

        var screenPos = PointerInput.Position();
        var navBusy = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);

        if (PointerInput.WasPressedThisFrame() && !navBusy && !(orbitCamera != null && orbitCamera.IsInMagicArea(screenPos)) && !IsPointerOverUI(screenPos))
        {
            BeginStroke();
            PressAt(screenPos);
            lastDabScreen = screenPos;
        }
        else if (strokeActive)
        {
            // While navigation is busy the stroke stays open but lays no dabs; only a release ends
            // it.
            if (PointerInput.IsPressed() && !navBusy)
            {
                var gap = Vector2.Distance(screenPos, lastDabScreen);
                if (gap >= dabSpacingPx)
                {
                    // Fills a fast drag with evenly spaced dabs, capped at 32 per frame. Example:
                    // gap 20 px at 6 px spacing gives 3 dabs about 6.7 px apart.
                    var steps = Mathf.Min(32, Mathf.FloorToInt(gap / dabSpacingPx));
                    var from = lastDabScreen;
                    for (var i = 1; i <= steps; i++)
                    {
                        // The last dab lands exactly on the pointer, so the steps don't drift
                        // through rounding in Lerp.
                        var p = i == steps ? screenPos : Vector2.Lerp(from, screenPos, (float)i / steps);
                        DabAt(p);
                    }

                    // Jumps to the pointer even when the cap cut the dabs short, so the next frame
                    // does not try to catch up.
                    lastDabScreen = screenPos;
                }
            }
            else
            {
                EndStroke();
            }
        }

        UpdatePreview(screenPos);
    }

    private void OnDisable()
    {
        EndStroke();
        HideRect();
    }

    /// <summary>Pixels per world unit at a point depth along the camera's forward - the brush's size in screen pixels.</summary>
    public float PixelsPerUnitAt(float depthAlongForward)
    {
        if (viewCamera == null) return 100f;
        if (viewCamera.orthographic)
            return viewCamera.pixelHeight / Mathf.Max(1e-6f, 2f * viewCamera.orthographicSize);
        // Depth is clamped to the near plane so points at or behind the camera still give a finite
        // size.
        var d = Mathf.Max(viewCamera.nearClipPlane, depthAlongForward);
        // Perspective size at depth d. Example: 1000 px high, 60° field of view, d=2: 1000 /
        // (2·2·tan 30°) ≈ 433 px per unit.
        return viewCamera.pixelHeight
               / Mathf.Max(1e-6f, 2f * d * Mathf.Tan(viewCamera.fieldOfView * 0.5f * Mathf.Deg2Rad));
    }

    /// <summary>Depth along the camera's forward: a locked plane's own, else the rendered model's centre.</summary>
    public float ReferenceDepth()
    {
        // A locked stroke keeps its own depth, so the box size stays steady while the model is
        // dragged under it.
        if (planeLocked) return planeDepth;
        if (viewCamera == null) return 1f;
        if (ModelBounds(out var b))
            return Vector3.Dot(b.center - viewCamera.transform.position, viewCamera.transform.forward);
        return 1f;
    }

    /// <summary>The loaded model's renderers, enclosed.</summary>
    public bool ModelBounds(out Bounds b)
    {
        b = default;
        if (appManager == null || appManager.modelImporter == null || appManager.modelImporter.currentModel == null)
            return false;
        var rs = appManager.modelImporter.currentModel.GetComponentsInChildren<Renderer>();
        var found = false;
        for (var i = 0; i < rs.Length; i++)
        {
            if (rs[i] == null || !rs[i].enabled) continue;
            if (!found) { b = rs[i].bounds; found = true; }
            else b.Encapsulate(rs[i].bounds);
        }

        return found;
    }

    /// <summary>The short side in screen pixels: the brush's diameter at the reference depth.</summary>
    public float ShortSidePx()
    {
        // Example: radius 0.05 at 433 px per unit gives a 43 px short side. A far model never
        // drops below minShortPx.
        return Mathf.Max(minShortPx, 2f * WorldRadius() * PixelsPerUnitAt(ReferenceDepth()));
    }

    /// <summary>
    /// The box on screen: long side across the push direction, centred on the pointer, its
    /// push-direction edge on the line, its far edge shortSide beyond - so it sits wholly on the
    /// move side of the line.
    /// </summary>
    public Rect BoxFor(int dir, Vector2 centre, Vector2 linePt)
    {
        var s = ShortSidePx();
        // With longAspect 2.5 a 43 px short side gives a long side of about 108 px. The aspect is
        // never below 1, so the long side is never the shorter one.
        var longSide = s * Mathf.Max(1f, longAspect);
        switch (dir)
        {
            // Screen y grows upward, so each case puts the box on the side the vertices come from,
            // with one edge on the line.
            case PushLeft: return new Rect(linePt.x, centre.y - longSide * 0.5f, s, longSide);
            case PushRight: return new Rect(linePt.x - s, centre.y - longSide * 0.5f, s, longSide);
            case PushUp: return new Rect(centre.x - longSide * 0.5f, linePt.y - s, longSide, s);
            default: return new Rect(centre.x - longSide * 0.5f, linePt.y, longSide, s);
        }
    }

    /// <summary>The footprint when the line is not yet frozen: it follows the pointer.</summary>
    public Rect FreeBox(int dir, Vector2 pointer)
    {
        var offset = ShortSidePx() * 0.5f;
        // The line sits half a short side ahead of the pointer, the same offset PressAt uses, so
        // the hover box matches the first dab.
        var toward = pointer + ScreenDir(dir) * offset;
        return BoxFor(dir, pointer, toward);
    }

    public static Vector2 ScreenDir(int dir)
    {
        switch (dir)
        {
            case PushLeft: return new Vector2(-1, 0);
            case PushRight: return new Vector2(1, 0);
            case PushUp: return new Vector2(0, 1);
            default: return new Vector2(0, -1);
        }
    }

    public Vector3 WorldDir(int dir)
    {
        var t = viewCamera.transform;
        switch (dir)
        {
            case PushLeft: return -t.right;
            case PushRight: return t.right;
            case PushUp: return t.up;
            default: return -t.up;
        }
    }

    /// <summary>
    /// The pointer cast to the depth plane, pushed onto the wall and back to the screen: the point
    /// the box's near edge rests on.
    /// </summary>
    public Vector2 LineOnScreen(Vector2 pointer)
    {
        var onPlane = viewCamera.ScreenToWorldPoint(
            new Vector3(pointer.x, pointer.y, Mathf.Max(viewCamera.nearClipPlane, planeDepth)));
        var downward = pushWorld;
        var onLine = onPlane + downward * StepToWall(onPlane);
        var s = viewCamera.WorldToScreenPoint(onLine);
        return new Vector2(s.x, s.y);
    }

    private Rect LockedBox(Vector2 pointer)
    {
        return BoxFor(planeDirection, pointer, LineOnScreen(pointer));
    }

    private void UpdatePreview(Vector2 screenPos)
    {
        if (rect == null) return;

        if (strokeActive && planeLocked)
        {
            rect.Show(LockedBox(screenPos), planeDirection, true);
            return;
        }

        if (IsPointerOverUI(screenPos)) { HideRect(); return; }

        if (PointerInput.ShiftHeld() && lastPlaneValid)
        {
            // the footprint a shifted press would actually use, so the hover and the press agree
            var savedDir = pushWorld;
            var savedOrigin = planeOrigin;
            var savedNormal = planeNormal;
            var savedDepth = planeDepth;
            pushWorld = lastPushWorld;
            planeOrigin = lastPlaneOrigin;
            planeNormal = lastPlaneNormal;
            planeDepth = lastPlaneDepth;
            var reuseBox = BoxFor(lastPlaneDirection, screenPos, LineOnScreen(screenPos));
            pushWorld = savedDir;
            planeOrigin = savedOrigin;
            planeNormal = savedNormal;
            planeDepth = savedDepth;
            rect.Show(reuseBox, lastPlaneDirection, false);
            return;
        }

        rect.Show(FreeBox(pushDirection, screenPos), pushDirection, false);
    }

    private void HideRect()
    {
        if (rect != null) rect.Hide();
    }

    // ── Stroke ───────────────────────────────────────────────────────────────────────────────────

    private void BeginStroke()
    {
        strokeEdits.Clear();
        strokeOrder.Clear();
        strokeActive = true;
        planeLocked = false;
        reusedPlane = false;
        strokeDabs = 0;
        strokeMoves = 0;
        partsTouched = 0;
        lastRefusal = "";
        LockCamera(true);
    }

    /// <summary>
    /// The press: Shift reuses the last line, a plain press aims one - it fixes the push direction
    /// and the wall's depth there and then. The first dab is the same as any other, so the box ahead
    /// of the pointer is flattened immediately.
    /// </summary>
    public bool PressAt(Vector2 screenPos)
    {
        if (viewCamera == null) return false;

        if (PointerInput.ShiftHeld() && lastPlaneValid)
        {
            pushWorld = lastPushWorld;
            planeOrigin = lastPlaneOrigin;
            planeNormal = lastPlaneNormal;
            planeDepth = lastPlaneDepth;
            planeDirection = lastPlaneDirection;
            reusedPlane = true;
            planeLocked = true;
            DabBox(LockedBox(screenPos));
            return true;
        }

        // Freezes the direction for this stroke, so changing the option mid-drag does not bend the
        // line.
        planeDirection = pushDirection;
        pushWorld = WorldDir(planeDirection).normalized;

        // the line sits half a short side ahead of the pointer
        var along = ScreenDir(planeDirection);
        var mapped = screenPos + along * (ShortSidePx() * 0.5f);
        // The wall's depth is fixed at the press and kept in front of the near plane.
        planeDepth = Mathf.Max(viewCamera.nearClipPlane, ReferenceDepth());
        // A second screen point 100 px along the line, across the push, so the two rays span the
        // wall.
        var side = new Vector2(-along.y, along.x) * 100f;
        var ray1 = viewCamera.ScreenPointToRay(mapped);
        var ray2 = viewCamera.ScreenPointToRay(mapped + side);
        // the wall holds two rays through the line: its normal is their cross
        var wallNormal = Vector3.Cross(ray1.direction, ray2.origin - ray1.origin);
        // Perspective case: the two ray directions span the wall through the camera and the line.
        if (wallNormal.sqrMagnitude < 1e-20f) wallNormal = Vector3.Cross(ray1.direction, ray2.direction);
        // If both products vanish, the wall faces straight along the push.
        wallNormal = wallNormal.sqrMagnitude > 1e-20f ? wallNormal.normalized : pushWorld;
        // Points the normal with the push, so StepToWall is positive for vertices in front of the
        // wall and negative for those already past it.
        if (Vector3.Dot(wallNormal, pushWorld) < 0f) wallNormal = -wallNormal;

        planeNormal = wallNormal;
        // Any point on either ray lies on the wall. ray1's origin is on the near plane.
        planeOrigin = ray1.origin;
        planeLocked = true;
        DabBox(LockedBox(screenPos));
        return true;
    }

    /// <summary>One drag step: the box at the pointer, flattened onto the line.</summary>
    public void DabAt(Vector2 screenPos)
    {
        if (!planeLocked) return;
        DabBox(LockedBox(screenPos));
    }

    /// <summary>
    /// Push every vertex whose screen position lies in the box onto the wall, along the push
    /// direction. Vertices already at or past the wall stay where they are.
    /// </summary>
    public int DabBox(Rect box)
    {
        if (viewCamera == null) return 0;
        var t0 = Time.realtimeSinceStartup;
        boxScreen = box;

        if (MeshGhoster.ToolBlockedInRect(viewCamera, box)) return 0;

        var vp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        var pr = viewCamera.pixelRect;
        // The dead zone scales with the brush. Radius 0.05 gives 0.05 × 0.0005 = 0.000025 world
        // units. The floor keeps it above zero when the radius is 0.
        var onPlane = Mathf.Max(1e-7f, onPlaneFraction * WorldRadius());
        var total = 0;

        var parts = PartsUnder(box, vp, pr);
        for (var p = 0; p < parts.Count; p++)
        {
            var edit = EditFor(parts[p]);
            if (edit == null) continue;

            movePts.Clear();
            moveTargets.Clear();
            for (var i = 0; i < edit.pointCount; i++)
            {
                var origIdx = edit.points[i];
                var w = edit.world[origIdx];
                // Vertices behind the camera or outside the box are left alone. Box and vertex use
                // the same screen space, with the origin at bottom-left.
                if (!Project(vp, pr, w, out var sp) || !box.Contains(sp)) continue;
                var step = StepToWall(w);
                // Skips vertices on the wall or beyond it (step zero or negative), so a dab never
                // pulls anything back toward the line.
                if (step <= onPlane) continue;
                if (step > edit.maxMove) edit.maxMove = step;
                edit.sumMove += step;
                movePts.Add(origIdx);
                moveTargets.Add(w + pushWorld * step);
            }

            var moved = edit.ApplyMoves(movePts, moveTargets);
            // Each dab uploads at once, so the flattening shows while dragging.
            if (moved > 0) edit.Upload();
            total += moved;
        }

        strokeDabs++;
        strokeMoves += total;
        lastDabMs = (Time.realtimeSinceStartup - t0) * 1000f;
        return total;
    }

    /// <summary>Ends the stroke: every moved vertex goes onto one undo step; the plane banks for shift.</summary>
    public void EndStroke()
    {
        // Called from several places (release, mode off, disable, dormant tools). The guard makes
        // repeat calls do nothing.
        if (!strokeActive) return;
        strokeActive = false;
        LockCamera(false);

        // bank the wall before dropping it: the next Shift+press continues from it
        if (planeLocked)
        {
            lastPlaneValid = true;
            lastPushWorld = pushWorld;
            lastPlaneOrigin = planeOrigin;
            lastPlaneNormal = planeNormal;
            lastPlaneDepth = planeDepth;
            lastPlaneDirection = planeDirection;
        }

        planeLocked = false;

        var t0 = Time.realtimeSinceStartup;
        // A new list for each stroke, because the undo delegates keep this exact list.
        var records = new List<MeshSmoothRecord>();

        // one record per moved mesh, so Ctrl+Z puts every mesh back
        var movedEntries = 0;
        var totalPoints = 0;
        float lastMax = 0f;
        double sum = 0;
        var partsLog = "";
        for (var i = 0; i < strokeOrder.Count; i++)
        {
            if (!strokeEdits.TryGetValue(strokeOrder[i], out var edit) || edit == null || !edit.Valid)
                continue;
            // Every valid edit is kept for reuse, even if it did not move anything, so the next
            // drag on this mesh skips the build.
            cachedEdits[strokeOrder[i]] = edit; // remembered whole (its edited mesh), whether moved or not

            if (edit.MovedCount == 0) continue;
            // Sends the final state again before the record is built and the derived data
            // refreshed.
            edit.Upload();
            records.Add(edit.BuildRecord());
            if (smoothTool != null) smoothTool.RefreshDerived(edit.filter, edit.mesh);
            movedEntries += edit.MovedCount;
            totalPoints += edit.pointCount;
            if (edit.maxMove > lastMax) lastMax = edit.maxMove;
            sum += edit.sumMove;
            partsLog += (partsLog.Length > 0 ? "," : "") + edit.filter.name;
        }

        strokeEdits.Clear();
        strokeOrder.Clear();
        var endMs = (Time.realtimeSinceStartup - t0) * 1000f;

        // An empty stroke adds no undo step and does not mark the project changed. The hint is
        // skipped when a refusal already told the user why.
        if (records.Count == 0)
        {
            if (strokeDabs > 0 && lastRefusal.Length == 0)
                Say("Flattener: nothing in the box is short of the bright line - move the box so the bumps are inside it and the line is where the wall goes.");
            Debug.Log("[Flattener] nothing moved dir=" + PushNames[planeDirection]
                      + " dabs=" + strokeDabs + " parts=" + partsTouched + " refusal='" + lastRefusal + "'"
                      + " box=" + boxScreen + " depth=" + planeDepth.ToString("F3"));
            return;
        }

        if (paintEngine != null && paintEngine.undoJournal != null)
        {
            // The delegates call ApplyRecords with false for the first action and true for the
            // second, over the same records.
            var journalSelf = smoothTool;
            paintEngine.undoJournal.AddObjectStep(new UndoObjectStep("flatten mesh",
                () => { if (journalSelf != null) journalSelf.ApplyRecords(records, false); },
                () => { if (journalSelf != null) journalSelf.ApplyRecords(records, true); }));
            stepsRecorded++;
        }

        MarkProjectChanged();
        Say("Flattener: " + movedEntries.ToString("N0") + " vertex entries pushed "
            + PushNames[planeDirection].ToLowerInvariant()
            + " onto the line. Ctrl+Z undoes the whole stroke. Shift+press to keep going on the same line.");
        Debug.Log("[Flattener] parts=" + partsLog
                  + " dir=" + PushNames[planeDirection] + " reusedPlane=" + reusedPlane
                  + " dabs=" + strokeDabs + " moves=" + strokeMoves
                  + " entries=" + movedEntries + " points=" + totalPoints
                  + " maxMove=" + lastMax.ToString("F5") + " avgMove=" + (strokeMoves > 0 ? sum / strokeMoves : 0).ToString("F5")
                  + " size=" + WorldRadius().ToString("F4") + " shortPx=" + ShortSidePx().ToString("F0")
                  + " depth=" + planeDepth.ToString("F3") + " push=" + pushWorld.ToString("F3")
                  + " wallNormal=" + planeNormal.ToString("F3")
                  + " buildMs=" + lastBuildMs.ToString("F0") + " lastDabMs=" + lastDabMs.ToString("F1") + " endMs=" + endMs.ToString("F0"));
    }

    // ── The operation ────────────────────────────────────────────────────────────────────────────

    /// <summary>How far the point must travel along the push direction to reach the wall.</summary>
    public float StepToWall(Vector3 w)
    {
        var facing = Vector3.Dot(pushWorld, planeNormal);
        // A push parallel to or away from the wall returns 0, so DabBox moves nothing.
        if (facing < 1e-6f) return 0f; // the push never reaches the wall
        // Signed distance to the wall, divided by how squarely the push meets it. Example: normal
        // (0,-1,0), origin at y=0, push down, vertex at y=2: -(-2)/1 = 2, so it moves 2 units
        // down. A vertex at y=-1 gets -1 and DabBox skips it.
        return -Vector3.Dot(w - planeOrigin, planeNormal) / facing;
    }

    /// <summary>Mesh filters whose renderer's screen rect overlaps the editing box.</summary>
    public List<MeshFilter> PartsUnder(Rect box, Matrix4x4 vp, Rect pr)
    {
        var parts = new List<MeshFilter>();
        if (appManager == null || appManager.modelImporter == null || appManager.modelImporter.currentModel == null)
            return parts;

        var all = appManager.modelImporter.currentModel.GetComponentsInChildren<MeshFilter>();
        for (var i = 0; i < all.Length; i++)
        {
            var mf = all[i];
            if (mf == null || mf.sharedMesh == null) continue;
            var r = mf.GetComponent<Renderer>();
            // Disabled or inactive renderers are never edited, even if their bounds sit under the
            // box.
            if (r == null || !r.enabled || !mf.gameObject.activeInHierarchy) continue;
            if (!ScreenBounds(r.bounds, vp, pr, out var sb)) continue;
            if (!sb.Overlaps(box)) continue;
            parts.Add(mf);
        }

        return parts;
    }


    /// <summary>The stroke's edit of a meshfilter, built the first time the stroke touches it.</summary>
    private MeshSmoothEdit EditFor(MeshFilter mf)
    {
        if (strokeEdits.TryGetValue(mf, out var edit)) return edit;
        var t0 = Time.realtimeSinceStartup;

        // the remembered edit is reused when it is still current, so a second drag's first dab
        // costs what a later one's does
        if (cachedEdits.TryGetValue(mf, out var reuse) && reuse != null && reuse.TryReuse())
            edit = reuse;
        else
            edit = new MeshSmoothEdit(mf);
        lastBuildMs += (Time.realtimeSinceStartup - t0) * 1000f;

        if (!edit.Valid)
        {
            lastRefusal = mf.name + ": " + edit.invalidReason;
            Say("Flattener cannot change " + mf.name + ": " + edit.invalidReason + ".");
            edit = null;
        }

        // Null refusals are stored too, so a refused mesh is checked and reported only once per
        // stroke.
        strokeEdits[mf] = edit; // null refusals too, so they are remembered
        if (edit != null)
        {
            strokeOrder.Add(mf);
            partsTouched++;
        }

        return edit;
    }

    /// <summary>The smallest depth along the camera's forward of any vertex whose screen position is in the box.</summary>
    public bool NearestDepthInBox(Rect box, out float depth)
    {
        depth = float.MaxValue;
        var vp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        var pr = viewCamera.pixelRect;
        var camPos = viewCamera.transform.position;
        var camFwd = viewCamera.transform.forward;
        var parts = PartsUnder(box, vp, pr);
        var found = false;
        for (var p = 0; p < parts.Count; p++)
        {
            var edit = EditFor(parts[p]);
            if (edit == null) continue;

            for (var i = 0; i < edit.pointCount; i++)
            {
                var w = edit.world[edit.points[i]];
                if (!Project(vp, pr, w, out var sp) || !box.Contains(sp)) continue;
                var z = Vector3.Dot(w - camPos, camFwd);
                if (z < depth)
                {
                    depth = z;
                    found = true;
                }
            }
        }

        return found;
    }

    private void MarkProjectChanged()
    {
        if (projectManager == null) return;
        projectManager.MarkAssetsDirty();
        if (projectManager.exportDirty != null)
            projectManager.exportDirty.MarkDirty("Flattener moved vertices of the model");
    }

    private void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    /// <summary>While a stroke runs the camera ignores input.</summary>
    private void LockCamera(bool on)
    {
        // Changes blockInput only when the state flips, so repeated unlock calls leave it alone.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    // ── Math helpers ──

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // UI Toolkit panels count y from the top, while pointer positions count it from the
        // bottom.
        var p = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(p) != null;
    }

    /// <summary>Projects a world point through a view-projection matrix to screen pixels; false behind the camera.</summary>
    public static bool Project(Matrix4x4 vp, Rect pr, Vector3 w, out Vector2 s)
    {
        var clip = vp * new Vector4(w.x, w.y, w.z, 1f);
        s = Vector2.zero;
        // Points at or behind the camera have no screen position. Callers treat them as outside
        // the box.
        if (clip.w <= 1e-6f) return false;
        var ndcX = clip.x / clip.w;
        var ndcY = clip.y / clip.w;
        s.x = pr.x + (ndcX * 0.5f + 0.5f) * pr.width;
        s.y = pr.y + (ndcY * 0.5f + 0.5f) * pr.height;
        return true;
    }

    /// <summary>Screen bounds of an AABB; corners are projected through the given view-projection.</summary>
    public static bool ScreenBounds(Bounds b, Matrix4x4 vp, Rect pr, out Rect r)
    {
        r = default;
        var mn = b.min;
        var mx = b.max;
        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;
        var n = 0;

        // Any corner that cannot project (behind the camera's w) makes the part count as covering the
        // whole screen: enclosing only the in-front corners would undercount the bounds and cull a part
        // whose hidden corners still land inside the box.
        for (var i = 0; i < 8; i++)
        {
            var w = new Vector3(
                (i & 1) != 0 ? mx.x : mn.x,
                (i & 2) != 0 ? mx.y : mn.y,
                (i & 4) != 0 ? mx.z : mn.z);
            // Returning a huge rect makes the part count as under any box.
            if (!Project(vp, pr, w, out var s)) { r = new Rect(-1e6f, -1e6f, 2e6f, 2e6f); return true; }
            n++;
            if (s.x < minX) minX = s.x;
            if (s.y < minY) minY = s.y;
            if (s.x > maxX) maxX = s.x;
            if (s.y > maxY) maxY = s.y;
        }

        if (n == 0) return false;
        r = Rect.MinMaxRect(minX, minY, maxX, maxY);
        return true;
    }
}
