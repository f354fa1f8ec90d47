using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Mesh Drag - a soft-selection vertex drag on a plane.
///
/// The user presses on the model and drags; the vertices inside the brush follow, weighted by a
/// falloff that is firm under the cursor and zero at the brush edge, until they let go:
///   1. preview    - each frame only the moved positions are applied and uploaded
///                   (MeshSmoothEdit.ApplyMoves / Upload).
///   2. end of drag - the change is committed once through MeshSmoothTool.CommitEdit, which records
///                   it in the shared history, so Ctrl+Z undoes it.
///   3. camera     - camera input is blocked while the drag is held.
///
/// THE PLANE. The grabbed points slide on it:
///   - Facing        - no fixed plane: each drag lies on a plane facing the camera through the
///                     point that was pressed on.
///   - 3 Points      - you click three points; the plane goes through them, and it is kept.
///   - handed over   - a plane picked with FocusPlaneToolController's Focus 3 Points is adopted.
///   Esc backs off one step: a drag is put back, a 3-Points pick is cancelled, and a fixed plane
///   is dropped for Facing.
///   Shift          - hold it and the drag moves along the plane's normal instead (in / out).
/// </summary>
public class MeshDragTool : MonoBehaviour
{
    private MeshSmoothEdit edit;
    private MeshSmoothEdit cachedEdit;      //the last drag's adjacency, kept for reuse

    [Header("Scene")]
    public AppManager appManager;
    public Camera viewCamera;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public StatusBarController statusBar;

    [Header("Brush (shared with Smooth)")]
    public DecalSettings brushSettings;                 //brush radius; the falloff is tapered against it
    public MeshSmoothTool smoothTool;                   //records the edit into its shared history
    public FocusPlaneToolController focusPlane;         //the "Focus 3 Points" plane is adopted from here
    public FaceToolController faceTool;                 //turns the view square on to a new plane (FaceToolController.FacePlane)
    public MeshDragOptionBar optionBar;                 //shown while the tool is active

    [Header("The plane")]
    public MeshDrawPlane plane;                         //hit test + plane rulings (MeshDrawPlane.cs)
    /// <summary>Front only safety: vertices farther from the camera than the grab (by more than a
    /// band) are never grabbed. OFF grabs what the brush touches, behind included.</summary>
    public bool frontOnly = true;
    public const string PrefFrontOnly = "smp.meshdrag.frontonly";
    /// <summary>On a fresh 3-point plane the view turns square on to it.</summary>
    public bool faceOn3Points = true;
    /// <summary>Depth window past the grab point through which a vertex still counts as front-facing
    /// (x brush radius).</summary>
    public float frontBandFraction = 0.5f;
    /// <summary>Brush radius when no DecalSettings is wired.</summary>
    public float fallbackRadius = 0.05f;
    /// <summary>Smallest on-screen length for the normal lever to be projected from drag motion.</summary>
    public float minNormalScreenPx = 8f;

    [Header("Overlay")]
    public MeshDrawOverlay overlay;
    public Color cursorColor = new Color(1f, 0.8f, 0.3f, 1f);
    public GeometryBrushCursor cursor;                  //the brush disc

    [Header("3 points")]
    public ThreePointPick pick;
    public Color pickColor = new Color(0.18f, 0.9f, 0.79f, 1f);

    //interaction state:
    public bool active;
    public bool dragging;
    public bool picking3;

    //grab state (kept after the drag for the report):
    public bool alongNormal;
    public int adoptedStamp;
    public int grabbedPoints;
    public float grabRadius;
    public string lastRefusal = "";
    public string lastReport = "";
    public Vector3 grabHit;
    public Vector3 grabPlanePoint;
    public Vector2 grabScreen;                          //centre of the brush, for the normal lever's ruler
    public Vector3 lastDelta;

    //scratch (no per-frame allocation):
    private readonly List<int> grabPts = new List<int>();
    private readonly List<Vector3> grabStart = new List<Vector3>();
    private readonly List<float> grabWeight = new List<float>();
    private readonly List<Vector3> targets = new List<Vector3>();
    private readonly List<Vector2> dragLine = new List<Vector2>();

    //cached-adjacency instrumentation for the report:
    public bool lastReused;
    public float lastBuildMs;

    private bool cameraLocked;

    // ---------------------------------------------------------------------------------------

    void Awake()
    {
        // A missing preference reads as 1, so Front Only starts on.
        frontOnly = PlayerPrefs.GetInt(PrefFrontOnly, 1) == 1;   //a site preference, remembered
    }

    /// <summary>Tool button: arm/disarm. OFF drops any in-flight drag with NO change and
    /// forgets a half-picked 3-Points pick.</summary>
    public void SetActive(bool on)
    {
        if (active == on) return;
        if (!on)
        {
            CancelDrag();
            picking3 = false;
            if (pick != null) pick.Clear();
            if (overlay != null) overlay.Hide();
            if (cursor != null) { cursor.visible = false; cursor.Hide(); }
        }
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.meshDragActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (on)
        {
            AdoptFocusPlane();                                        //a plane already 3-picked is ours
            Say(Intro());
        }
    }
    /// <summary>Whichever plane is in force (a 3-Points one or the facing default) tells its own story.</summary>
    string Intro()
    {
        string on = plane != null && plane.fixedPlane ? "Points slide ON the 3 Points plane (Facing drops it)."
                                                      : "Points slide across the screen on a plane facing you (3 Points sets a fixed one).";
        return "Mesh Drag: press on the model and drag - the points in the brush follow, softly toward its edge. Shift = in / out along the plane's normal. Esc puts them back. " + on;
    }

    public void SetFrontOnly(bool on)
    {
        frontOnly = on;
        PlayerPrefs.SetInt(PrefFrontOnly, on ? 1 : 0);
    }

    public float BrushRadius()
    {
        // A radius of zero or less from the settings falls back to fallbackRadius, so radiusSq in
        // BeginDrag is never zero from that source.
        return brushSettings != null && brushSettings.radius > 0f ? brushSettings.radius : fallbackRadius;
    }

    /// <summary>
    /// Adopt the plane FocusPlaneToolController already knows. Each new plane (a new planeStamp with
    /// at least three points) is taken over once; an in-flight drag is dropped first.
    /// </summary>
    public void AdoptFocusPlane()
    {
        if (focusPlane == null) focusPlane = Object.FindObjectOfType<FocusPlaneToolController>(true);
        // Each stamp is adopted only once. This call runs every frame from Update, so without the
        // stamp check the drag would be cancelled over and over.
        if (focusPlane == null || focusPlane.planeStamp == adoptedStamp || focusPlane.lastPoints.Count < 3) return;

        adoptedStamp = focusPlane.planeStamp;
        CancelDrag();                                                //a fresh plane does not re-aim an in-flight drag

        Camera cam = Cam();
        // When there is no camera, a point one unit along the focus normal stands in as the viewer
        // position that SetThreePoints expects.
        Vector3 camPos = cam != null ? cam.transform.position : focusPlane.lastCenter + focusPlane.lastNormal;
        if (plane.SetThreePoints(focusPlane.lastPoints[0], focusPlane.lastPoints[1], focusPlane.lastPoints[2],
                camPos, focusPlane.lastNormal, "Focus 3 Points"))
        {
            Debug.Log("[MeshDrag] plane from Focus 3 Points center=" + plane.origin.ToString("F4") + " normal=" + plane.normal.ToString("F3"));
            if (active) Say("Mesh Drag: points slide on the 3 Points plane - whatever way the camera turns.");
        }
    }

    /// <summary>"3 Points" button: arm the pick - three presses on the model, Backspace takes the
    /// last one back.</summary>
    public void Start3Points()
    {
        CancelDrag();
        picking3 = true;
        if (pick != null) pick.Clear();
        Say("Mesh Drag: click 3 points on the model - grabbed points will slide on the plane through them. Esc cancels.");
    }

    /// <summary>"Facing" button: clear the pick and the plane at once - each drag carries its own
    /// plane, facing the camera through the point you press on.</summary>
    public void UseFacing()
    {
        CancelDrag();
        picking3 = false;
        if (pick != null) pick.Clear();
        plane.ClearPlane();                                          //no plane line, no data behind it
        Say("Mesh Drag: Facing - each drag slides on a plane facing you through the point you press on.");
    }

    public bool CanEditNow()
    {
        if (appManager == null) return false;
        if (appManager.currentState == AppManager.AppState.Painting) return true;
        return appManager.currentState == AppManager.AppState.Viewing
            && appManager.modelImporter != null && appManager.modelImporter.currentModel != null;
    }

    public Camera Cam()
    {
        if (viewCamera == null && orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    // ---------------------------------------------------------------------------------------
    // Update

    void Update()
    {
        if (cursor != null)
        {
            // The brush disc is hidden while dragging or picking, because the overlay ring and the
            // pick highlight take its place.
            cursor.visible = active && !dragging && !picking3;
            cursor.radius = BrushRadius();
            cursor.color = cursorColor;
        }
        if (!active) return;

        // A dormant or non-editable state cancels the drag with no commit, so a held grab never
        // outlives the mode it began in.
        if ((paintInputBlocker != null && paintInputBlocker.ToolsDormant) || !CanEditNow())
        {
            CancelDrag();
            if (overlay != null) overlay.Hide();
            return;
        }

        if (Cam() == null || plane == null) return;

        AdoptFocusPlane();
        Keys();

        if (!PointerInput.HasDevice()) return;
        Vector2 screenPos = PointerInput.Position();

        if (picking3)
        {
            UpdatePick(screenPos);
            return;
        }
        if (pick != null && pick.overlay != null && pick.overlay.shown) pick.overlay.Hide();

        //during camera navigation the pointer is the navigation's, so a grab can never start
        //inside a camera drag
        bool cameraBusy = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);

        // A press is read only when no drag is running. While dragging, a camera gesture cancels
        // the drag, and releasing the pointer commits it.
        if (PointerInput.WasPressedThisFrame() && !dragging)
        {
            if (!cameraBusy
                && (orbitCamera == null || !orbitCamera.IsInMagicArea(screenPos))
                && !IsPointerOverUI(screenPos))
            {
                BeginDrag(screenPos);
            }
        }
        else if (dragging)
        {
            // A camera gesture that starts mid-drag puts the points back instead of committing
            // them.
            if (cameraBusy)
            {
                CancelDrag();                                        //put back
            }
            else if (PointerInput.IsPressed())
            {
                DragTo(screenPos);                                   //cheap preview
            }
            else
            {
                EndDrag();                                           //commit once + history + report
            }
        }

        DrawOverlay(screenPos);
    }

    void Keys()
    {
        bool typing = orbitCamera != null && orbitCamera.keyboardNav != null && orbitCamera.keyboardNav.IsTextInputFocused();
        var kb = UnityEngine.InputSystem.Keyboard.current;
        if (kb == null || typing) return;

        if (kb.escapeKey.wasPressedThisFrame)
        {
            //one step back per tap, most recent first: a drag put back; a half-made 3 Points pick
            //cancelled; a fixed plane dropped for Facing.
            if (dragging) { CancelDrag(); Say("Mesh Drag: put back."); }
            else if (picking3) { picking3 = false; if (pick != null) pick.Clear(); Say("Mesh Drag: 3 Points cancelled."); }
            else if (plane.fixedPlane) UseFacing();
        }
        if (kb.backspaceKey.wasPressedThisFrame && picking3 && pick != null && pick.Count > 0)
        {
            pick.RemoveLast();
            // The count shown is the slot just freed, so after removing the third of three points
            // it reads "point 3".
            Say("Mesh Drag: point " + (pick.Count + 1) + " taken back.");
        }
    }

    static bool ShiftHeld()
    {
        var kb = UnityEngine.InputSystem.Keyboard.current;
        return kb != null && kb.shiftKey.isPressed;
    }

    /// <summary>3 Points pick mode: hover-highlight the model, three presses become the plane. The
    /// press never starts a grab.</summary>
    void UpdatePick(Vector2 screenPos)
    {
        if (pick == null) { picking3 = false; return; }
        if (overlay != null) overlay.Hide();

        pick.UpdateHover(screenPos);
        pick.Draw(pickColor, false, default(Vector3), default(Vector3));

        if (!PointerInput.WasPressedThisFrame()) return;
        if (pick.PointerBlocked(screenPos)) return;

        RaycastHit hit;
        if (!pick.Raycast(screenPos, out hit)) return;                //missed the model - stay armed

        pick.Add(hit.point, hit.normal, hit.collider != null ? hit.collider.transform : null);
        if (!pick.Full) { Say("Mesh Drag: point " + pick.Count + " of 3."); return; }

        Camera cam = Cam();
        bool ok = plane.SetThreePoints(pick.points[0], pick.points[1], pick.points[2],
            cam != null ? cam.transform.position : Vector3.zero, pick.AverageNormal(), "3 Points");
        // The pick is cleared before the ok check, so a degenerate triple must be picked again
        // from scratch.
        pick.Clear();
        picking3 = false;

        if (!ok)
        {
            Say("Mesh Drag: those points made no plane - try 3 points further apart.");
            return;
        }
        if (faceOn3Points)                                            //square on to the new plane
        {
            if (faceTool == null) faceTool = Object.FindObjectOfType<FaceToolController>(true);
            if (faceTool != null) faceTool.FacePlane(plane.origin, plane.normal);
        }
        Debug.Log("[MeshDrag] plane from 3 Points center=" + plane.origin.ToString("F4") + " normal=" + plane.normal.ToString("F3"));
        Say("Mesh Drag: grabbed points slide on the plane through your 3 points. Reset Camera (Focus) puts the view back; the plane stays.");
    }

    /// <summary>The model under the cursor, through the paint raycast mask (and the pick's visible
    /// submeshes when it has them).</summary>
    bool RaycastModel(Vector2 screenPos, out RaycastHit hit)
    {
        hit = default(RaycastHit);
        Camera cam = Cam();
        if (cam == null) return false;
        Ray ray = cam.ScreenPointToRay(screenPos);
        int mask = OrientationGizmo.PaintRaycastMask();
        if (pick != null && pick.submeshVisibility != null)
            return pick.submeshVisibility.RaycastVisible(ray, Mathf.Infinity, mask, out hit);
        return Physics.Raycast(ray, out hit, Mathf.Infinity, mask);
    }

    /// <summary>Cursor ray / active plane. No camera, or edge-on to the plane: false.</summary>
    bool PlanePoint(Vector2 screenPos, out Vector3 p)
    {
        Camera cam = Cam();
        p = Vector3.zero;
        return cam != null && plane.Raycast(cam.ScreenPointToRay(screenPos), out p);
    }

    void BeginDrag(Vector2 screenPos)
    {
        RaycastHit hit;
        if (!RaycastModel(screenPos, out hit) || hit.collider == null) return;
        if (MeshGhoster.ToolBlockedAt(hit.point, BrushRadius())) return;

        MeshFilter filter = hit.collider.GetComponent<MeshFilter>();
        if (filter == null)
        {
            if (hit.collider.GetComponent<SkinnedMeshRenderer>() != null)
                Say("Mesh Drag works on static meshes - this part is skinned (animated), so it is left alone.");
            return;
        }

        Camera cam = Cam();
        // With no plane set, a camera-facing sheet is laid through the hit point just for this
        // drag. Every early exit below, and the end or cancel of the drag, calls plane.EndUse to
        // remove it.
        if (!plane.hasPlane) plane.SetFacing(hit.point, cam);        //the grab-time plane = Facing's sheet
        Vector3 start;
        if (!PlanePoint(screenPos, out start))                       //edge-on pressed: no plane, no drag
        {
            Say("Mesh Drag: the plane is edge-on to the camera here - turn the view toward it (or press Facing).");
            plane.EndUse();
            return;
        }

        // The cache is reused only for the same MeshFilter, and only if TryReuse accepts it.
        // Otherwise the adjacency is built anew, and lastBuildMs records that cost for the report.
        lastReused = cachedEdit != null && cachedEdit.filter == filter && cachedEdit.TryReuse();
        edit = lastReused ? cachedEdit : new MeshSmoothEdit(filter);   //adjacency kept across drags
        lastBuildMs = lastReused ? 0f : edit.buildMs;
        if (!edit.Valid)
        {
            lastRefusal = edit.invalidReason;
            Say("Mesh Drag cannot change this part: " + edit.invalidReason + ".");
            edit = null;
            plane.EndUse();
            return;
        }

        float radius = BrushRadius();
        float radiusSq = radius * radius;
        // The front band is measured as distance from the camera: a vertex is kept only if it is
        // no farther than the hit distance plus frontBandFraction × radius. Example: hit at 2.0,
        // radius 0.05, fraction 0.5 gives a cutoff of 2.025. With frontOnly off, frontDist is 0,
        // and the check below is skipped because frontDistSq is not > 0.
        float frontDist = frontOnly ? hit.distance + radius * Mathf.Max(0f, frontBandFraction) : 0f;
        float frontDistSq = frontDist * frontDist;
        Vector3 camPos = cam.transform.position;

        grabPts.Clear();
        grabStart.Clear();
        grabWeight.Clear();
        // Weights and start positions are captured once here. DragTo always moves points from
        // grabStart, so each frame's movement is absolute and does not build up over frames.
        for (int i = 0; i < edit.pointCount; i++)                    //grab set fixed for THIS drag
        {
            int p = edit.points[i];
            Vector3 w = edit.world[p];
            float dSq = (w - hit.point).sqrMagnitude;
            if (dSq >= radiusSq) continue;
            if (frontDistSq > 0f && (w - camPos).sqrMagnitude > frontDistSq) continue;   //front face only

            // Quadratic falloff: f = 1 - d²/r² is 1 at the grab point and 0 at the brush edge, and
            // the stored weight is f². Example: a point halfway out has d²/r² = 0.25, f = 0.75,
            // weight ≈ 0.56; at 90% out, f = 0.19 and weight ≈ 0.036.
            float f = 1f - dSq / radiusSq;
            grabPts.Add(p);
            grabStart.Add(w);
            grabWeight.Add(f * f);                                   //mild falloff: firm under the cursor, soft at the edge
        }

        if (grabPts.Count == 0)
        {
            Say("Mesh Drag: no points inside the brush here - make the brush bigger ([ ]).");
            edit = null;
            plane.EndUse();
            return;
        }

        dragging = true;
        grabbedPoints = grabPts.Count;
        grabRadius = radius;                                         //100% falloff radius = brush radius
        grabHit = hit.point;
        grabPlanePoint = start;
        grabScreen = screenPos;                                      //the normal lever's ruler
        lastDelta = Vector3.zero;

        dragLine.Clear();                                            //the drag line starts at this grab
        dragLine.Add(screenPos);
        dragLine.Add(screenPos);

        LockCamera(true);
    }

    /// <summary>Cheap preview: move the grabbed points from their start positions and upload.
    /// No commit and no history yet.</summary>
    void DragTo(Vector2 screenPos)
    {
        if (edit == null) return;
        alongNormal = ShiftHeld();                                   //sampled every frame: hold/release mid-drag works

        Vector3 delta;
        if (alongNormal)
        {
            delta = plane.normal * NormalAmount(screenPos);          //pull out / push in along the plane's normal
        }
        else
        {
            Vector3 p;
            // When the cursor ray misses the plane, or runs edge-on to it, lastDelta and the
            // preview are left as they were rather than jumping.
            if (!PlanePoint(screenPos, out p)) return;               //no plane ahead of it: hold the last good delta
            delta = p - grabPlanePoint;                              //the whole grab follows the plane
        }

        dragLine[1] = screenPos;                                     //the drag line follows the pointer

        // Changes under 1e-7 units are treated as no motion. Skipping them avoids re-applying and
        // re-uploading the whole grab on every still frame.
        if ((delta - lastDelta).sqrMagnitude < 1e-14f) return;       //no change - no rebuild, no upload
        lastDelta = delta;
        MoveBy(delta);
    }

    /// <summary>How far outward (+) / inward (-) the drag has gone, in world units, measured along
    /// the plane's normal with the brush radius taken as the ruler.</summary>
    float NormalAmount(Vector2 screenPos)
    {
        Camera cam = Cam();
        Vector3 o = cam.WorldToScreenPoint(grabHit);
        Vector3 along = cam.WorldToScreenPoint(grabHit + plane.normal * grabRadius);
        Vector2 dir = new Vector2(along.x - o.x, along.y - o.y);
        Vector2 pull = screenPos - grabScreen;

        // The ruler is used only when both ends are in front of the camera (z > 0) and the lever
        // is at least minNormalScreenPx long. Otherwise the direction would be flipped or too
        // noisy to divide by.
        if (o.z > 0f && along.z > 0f && dir.magnitude >= minNormalScreenPx)
            return Vector2.Dot(pull, dir.normalized) / dir.magnitude * grabRadius;

        //Normal nearly along the view axis (too short on screen): ruler from a probe displaced
        //along the camera's right, so "up" still means "out".
        Vector3 oP = cam.WorldToScreenPoint(grabHit + cam.transform.right * grabRadius);
        // The ruler is clamped to at least 4 px so that a tiny projected radius cannot blow up the
        // result.
        float rP = Mathf.Max(4f, Vector2.Distance(new Vector2(o.x, o.y), new Vector2(oP.x, oP.y)));
        // The sign makes an upward pull move toward the camera's side of the plane, whichever way
        // the normal points.
        float sign = Vector3.Dot(plane.normal, cam.transform.position - grabHit) >= 0f ? 1f : -1f;
        return (pull.y / rP) * grabRadius * sign;
    }

    /// <summary>Move every grabbed point from its start by its weighted share of the delta and
    /// push the preview.</summary>
    void MoveBy(Vector3 delta)
    {
        targets.Clear();
        for (int i = 0; i < grabPts.Count; i++) targets.Add(grabStart[i] + delta * grabWeight[i]);
        edit.ApplyMoves(grabPts, targets);
        edit.Upload();
    }

    void EndDrag()
    {
        dragging = false;
        LockCamera(false);
        plane.EndUse();                                              //Facing's throwaway sheet turns back into "no plane"
        MeshSmoothEdit last = edit;
        edit = null;
        if (last == null) return;
        // The edit is cached even when nothing is recorded, so the next drag on the same filter
        // can reuse its adjacency through TryReuse.
        cachedEdit = last;                                           //adjacency survives the drag

        // The 1e-14 threshold on squared length matches the one DragTo uses to skip a frame, so a
        // press without motion never reaches the history.
        if (lastDelta.sqrMagnitude < 1e-14f || last.MovedCount == 0)  //a slip: nothing moved, nothing recorded
        {
            Say("Mesh Drag: nothing moved.");
            return;
        }

        float tCommit0 = Time.realtimeSinceStartup;
        if (smoothTool == null || !smoothTool.CommitEdit(last, "drag mesh", "Mesh Drag moved vertices of the model"))
        {
            Say("Mesh Drag: could not record the change (Smooth tool missing).");
            return;
        }
        float commitMs = (Time.realtimeSinceStartup - tCommit0) * 1000f;

        float dist = lastDelta.magnitude;
        Say("Mesh Drag: " + grabbedPoints.ToString("N0") + " points moved up to " + dist.ToString("G3")
            + " units" + (alongNormal ? " along the plane's normal" : "") + ". Ctrl+Z undoes it.");
        lastReport = "part=" + last.filter.name + " points=" + grabbedPoints + " entries=" + last.MovedCount
            + " radius=" + grabRadius.ToString("F4") + " delta=" + lastDelta.ToString("F4")
            + " alongNormal=" + alongNormal + " plane=" + plane.source + " front=" + frontOnly
            + " reused=" + lastReused + " buildMs=" + lastBuildMs.ToString("F0")
            + " endMs=" + commitMs.ToString("F0") + " [" + smoothTool.lastRefreshTimes + "]";
        Debug.Log("[MeshDrag] " + lastReport);
    }

    /// <summary>Drop any in-flight drag WITHOUT a commit. Restores the preview first so the uploaded
    /// buffer ends truthful; the EndUse turns any Facing sheet back into no plane.</summary>
    public void CancelDrag()
    {
        LockCamera(false);
        // The camera unlock happens before this early return, so a stale lock is released even
        // when no drag is in flight.
        if (!dragging) return;
        dragging = false;
        if (edit != null)
        {
            // Moving by zero puts every grabbed point back at its start and uploads it. This must
            // run before edit is dropped, or the mesh buffer keeps showing the half-made drag.
            MoveBy(Vector3.zero);
            // The abandoned edit's state no longer matches the committed mesh, so the cache is
            // cleared to force a fresh MeshSmoothEdit on the next grab.
            cachedEdit = null;          //an abandoned edit must not leak into the next one
        }
        edit = null;
        lastDelta = Vector3.zero;
        plane.EndUse();
    }

    // ---------------------------------------------------------------------------------------
    // Overlay / helpers

    void DrawOverlay(Vector2 screenPos)
    {
        if (overlay == null) return;
        Camera cam = Cam();
        //draw the plane's patch whenever a fixed plane is in force
        List<Vector3> patch = plane.fixedPlane ? plane.points : null;
        overlay.gaugeOn = false;

        bool hasHit = false;
        Vector3 hit = Vector3.zero;
        // While dragging, the ring centre follows the full delta, as the point under the cursor
        // moves with weight close to 1.
        if (dragging) { hit = grabHit + lastDelta; hasHit = true; } //the ring moves with the points

        //the ring lies in the plane, or square to the view without one
        Vector3 ringU = plane.hasPlane ? plane.u : cam.transform.right;
        Vector3 ringV = plane.hasPlane ? plane.v : cam.transform.up;

        // With Facing idle there is no patch and no ring, so the overlay is hidden rather than
        // drawn empty.
        if (patch == null && !dragging) { overlay.Hide(); return; }  //Facing idle: nothing to draw
        overlay.Show(cam, patch, hasHit, hit, grabRadius, ringU, ringV, dragging ? dragLine : null, false);
    }

    /// <summary>Camera gestures pause while the grab is down - only the OrbitCamera's own input
    /// block, toggled and released.</summary>
    void LockCamera(bool on)
    {
        // The lock is changed only on a real switch, so another owner's blockInput is not
        // overwritten every frame.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    /// <summary>Pointer over any picked element of the UI document's panel.</summary>
    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // UI Toolkit panels count y from the top while screen input counts from the bottom, so y
        // is flipped before ScreenToPanel.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
