/*
 * Squares the seam between two mesh walls with a brush stroke. Each frame Update reads the
 * pointer. While hovering, it refits a corner under the cursor on a timer and draws it. While
 * pressed, it places dabs spaced along the drag. The first dab of a stroke picks the mesh, reuses
 * or builds its MeshSmoothEdit, and makes a CornersStroke whose fit takes the thresholds from this
 * component; dabs on any other part are ignored. EndStroke uploads the moved vertices, refreshes
 * derived meshes through the smooth tool, records one undo step for the whole stroke and marks the
 * project changed. Edits are cached per MeshFilter and shared by preview and strokes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Corners: put the tip on the seam between two walls and drag along it - the dragged
/// edge band becomes a PERFECT 90 degree line between the two walls.
///
/// You do not say "I mean the edge" - you just put the brush on it, exactly like
/// painting. An edge of a model is the same triangle vertex written twice (two walls
/// becoming one editable mesh, the floor against a wall), so every band point is the
/// partner of another within 'Grab range'. One is the "A" wall, the other the "B" wall;
/// each wall gets its own outward normal - the average of ITS triangles facing away
/// from the brush - and every dragged band point is set to its wall's line through the
/// middle crease, so afterwards A.B=0, A.G=0 and B.G=0 exactly. 'Spread' sets how far
/// along that line the band is packed.
/// </summary>
public class CornersTool : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public StatusBarController statusBar;
    public ProjectManager projectManager;
    public MeshSmoothTool smoothTool; // shared derived-mesh refresh
    public CornersOptionBar optionBar;
    public GeometryBrushCursor cursor;
    public CornersOverlay overlay;

    [Tooltip("How far, as a fraction of the brush radius, from the edge line to a vertex still counts as being ON it, when the dab lands on a face (grab range).")]
    public float edgeGrab = 0.2f;
    /// <summary>
    /// Bounds used both when the saved value is loaded in Awake and whenever SetEdgeGrab is called.
    /// </summary>
    public float minEdgeGrab = 0.02f;
    public float maxEdgeGrab = 0.6f;

    [Tooltip("How far along the edge line the dragged band is packed: 1 keeps its length exactly; lower drags the two ends together.")]
    [Range(0f, 1.5f)] public float spread = 1f;
    public float minSpread = 0f;
    public float maxSpread = 1.5f;

    [Tooltip("When one arm of the corner is a floor or a top, it is used as a level and no orthogonal pair is forced onto it.")]
    public bool useGround = true;

    [Tooltip("The size of the part of the cursor that moves nothing, as a fraction of its radius.")]
    [Range(0f, 1f)] public float innerFraction = 0.55f;

    [Tooltip("The most any one point moves per dab, as a fraction of the brush radius.")]
    [Range(0f, 1f)] public float maxPullFraction = 0.6f;

    [Tooltip("When dragging, a new dab is placed every time the cursor travels this fraction of the brush radius.")]
    [Range(0.05f, 1f)] public float dabSpacingFraction = 0.25f;

    [Tooltip("Seconds between refreshes of the predicted edge while the tip hovers (no allocation when nothing at all changed).")]
    public float previewInterval = 0.1f;

    public float fallbackRadius = 0.05f;
    public Color cursorColor = new Color(1f, 0.85f, 0.25f, 1f);

    [Tooltip("The fold between the two arms, when each one is flat: before it can be a corner.")]
    public float angleTolDeg = 35f;

    [Tooltip("Samples more upward than this, within this many degrees of it, are the floor.")]
    public float groundDeg = 40f;

    [Tooltip("Samples more vertical than this, within this many degrees of it, are a wall.")]
    public float wallTiltDeg = 40f;

    [Tooltip("How close the two readings must be for the corner to use the floor as one of its three arms.")]
    public float assignDeg = 30f;

    // --- state ---
    public bool active;
    /// <summary>
    /// The public counters and last* fields below mirror the current stroke and fit for status text
    /// and logs; each dab or preview overwrites them.
    /// </summary>
    public bool strokeActive;
    public int strokeDabs;
    public int touchedPoints;
    public int sampledTris;
    public int lastSnapped;
    public int lastSkippedFar;
    public int lastApplied;
    public bool lastFitValid;
    public string lastFitText = "";
    public bool lastConvex;
    public bool lastHasGround;
    public float lastMeasuredDeg;
    public float lastUpTiltDeg;
    public string lastRefusal = "";
    public float lastDabMs;
    public float lastBuildMs;
    public int stepsRecorded;

    /// <summary>
    /// Null between strokes, and also after BeginStroke until the first dab lands on a valid static
    /// mesh.
    /// </summary>
    CornersStroke stroke;
    /// <summary>
    /// Reused for every hover refit so the preview allocates no fit object; EndStroke also falls
    /// back to it for its log when no stroke was built.
    /// </summary>
    readonly CornerFit previewFit = new CornerFit();
    /// <summary>
    /// One edit per part. The next stroke reuses it when TryReuse succeeds, and the preview reuses
    /// it while its mesh and vertex count still match.
    /// </summary>
    readonly Dictionary<MeshFilter, MeshSmoothEdit> cachedEdits = new Dictionary<MeshFilter, MeshSmoothEdit>();
    MeshFilter strokeFilter;
    MeshSmoothEdit strokeEdit;
    /// <summary>
    /// Screen point the drag spacing is measured from; it advances with every placed dab, not with
    /// every frame.
    /// </summary>
    Vector2 lastDabScreen;
    /// <summary>
    /// World point of the latest dab or preview hit; ScreenRadiusPx and the overlay height both
    /// measure from it.
    /// </summary>
    Vector3 lastDabPoint;
    float nextPreview;
    /// <summary>
    /// Remembers the lock state so LockCamera only touches the orbit camera when the state actually
    /// changes.
    /// </summary>
    bool cameraLocked;
    /// <summary>
    /// Last status text, compared by SayOnce so the 0.1 s preview does not rewrite the same
    /// message.
    /// </summary>
    string lastSaid = "";
    readonly List<Vector3> lineWorld = new List<Vector3>();

    /// <summary>
    /// PlayerPrefs keys under which the option bar settings persist between sessions.
    /// </summary>
    public const string PrefEdgeGrab = "smp.corners.edgegrab";
    public const string PrefGround = "smp.corners.ground";
    public const string PrefSpread = "smp.corners.spread";

    void Awake()
    {
        // A stored value is clamped again, so a value outside the current bounds is pulled back in
        // on load.
        edgeGrab = Mathf.Clamp(PlayerPrefs.GetFloat(PrefEdgeGrab, edgeGrab), minEdgeGrab, maxEdgeGrab);
        // A missing key reads as 1, so the floor option starts on.
        useGround = PlayerPrefs.GetInt(PrefGround, 1) == 1;
        spread = Mathf.Clamp(PlayerPrefs.GetFloat(PrefSpread, spread), minSpread, maxSpread);
    }

    public void SetActive(bool on)
    {
        // The stroke is ended before active is cleared, so a half-finished drag still uploads its
        // moves and records its undo step.
        if (!on) EndStroke();
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.cornersActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (cursor != null && !on) { cursor.visible = false; cursor.Hide(); }
        if (!on && overlay != null) overlay.Hide();
        lastSaid = "";
        if (on) Say("Corners: put the brush on the edge between two walls and drag along it - the edge becomes a perfect 90 degree line. The predicted edge shows before you press. [ ] sizes the brush.");
    }

    public void SetEdgeGrab(float v)
    {
        // Rounds to two decimals before clamping, e.g. 0.237 becomes 0.24, then it is clamped to
        // 0.02..0.6 and saved.
        edgeGrab = Mathf.Clamp(Mathf.Round(v * 100f) / 100f, minEdgeGrab, maxEdgeGrab);
        PlayerPrefs.SetFloat(PrefEdgeGrab, edgeGrab);
    }

    public void SetSpread(float v)
    {
        spread = Mathf.Clamp(Mathf.Round(v * 100f) / 100f, minSpread, maxSpread);
        PlayerPrefs.SetFloat(PrefSpread, spread);
    }

    public void SetUseGround(bool on)
    {
        useGround = on;
        PlayerPrefs.SetInt(PrefGround, on ? 1 : 0);
    }

    public float WorldRadius()
    {
        return brushSettings != null ? brushSettings.radius : fallbackRadius;
    }

    /// <summary>
    /// Painting state always allows editing; Viewing allows it only when a model is loaded.
    /// </summary>
    public bool CanEditNow()
    {
        if (appManager == null) return false;
        if (appManager.currentState == AppManager.AppState.Painting) return true;
        return appManager.currentState == AppManager.AppState.Viewing
            && appManager.modelImporter != null
            && appManager.modelImporter.currentModel != null;
    }

    void Update()
    {
        // The cursor is updated before the active check so it is hidden again as soon as the tool
        // is switched off.
        if (cursor != null)
        {
            cursor.visible = active;
            cursor.radius = WorldRadius();
            cursor.color = cursorColor;
        }
        if (!active) return;
        // Dormant tools or an uneditable state end any stroke, which commits what was moved, and
        // clear the preview.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            EndStroke(); HideOverlay(); return;
        }
        if (!CanEditNow()) { EndStroke(); HideOverlay(); return; }
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        Vector2 pos = PointerInput.Position();
        // Orbiting, recentering or navigation-suppressed painting count as navigation. It blocks a
        // new press and aborts a drag in progress.
        bool navActive = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);

        if (PointerInput.WasPressedThisFrame())
        {
            // A press is ignored during navigation, in the camera's magic area, or over UI, so no
            // stroke starts there.
            if (navActive) return;
            if (orbitCamera != null && orbitCamera.IsInMagicArea(pos)) return;
            if (IsPointerOverUI(pos)) return;
            BeginStroke();
            // DabAt is false only with no camera or no raycast hit; the stroke then ends at once,
            // and with zero dabs EndStroke stays silent.
            if (!DabAt(pos)) { EndStroke(); return; }
            lastDabScreen = pos;
            if (stroke != null) DrawFit(stroke.fit);
            return;
        }
        if (strokeActive)
        {
            if (PointerInput.IsPressed())
            {
                if (navActive) { EndStroke(); return; }   // orbit/zoom began mid-drag
                // Spacing in pixels, e.g. screen radius 40 px and fraction 0.25 give 10 px. A 35
                // px move gives 3 steps, with dabs at 10, 20 and the pointer itself. The 3 px
                // floor and the 32-step cap bound the work on tiny brushes and big jumps.
                float spacingPx = Mathf.Max(3f, ScreenRadiusPx() * Mathf.Max(0.05f, dabSpacingFraction));
                float movedPx = Vector2.Distance(pos, lastDabScreen);
                if (movedPx >= spacingPx)
                {
                    int steps = Mathf.Min(32, Mathf.FloorToInt(movedPx / spacingPx));
                    Vector2 from = lastDabScreen;
                    for (int i = 1; i <= steps; i++)
                    {
                        // The last step lands exactly on the pointer, so the next spacing is
                        // measured from where the cursor really is.
                        Vector2 p = i == steps ? pos : Vector2.Lerp(from, pos, i * spacingPx / movedPx);
                        DabAt(p);
                        lastDabScreen = p;
                    }
                }
                if (stroke != null) DrawFit(stroke.fit);
            }
            else EndStroke();
            return;
        }
        // Hover only from here: no preview while navigating or over UI.
        if (navActive || IsPointerOverUI(pos)) { HideOverlay(); return; }
        // A full refit runs at most once per previewInterval; in between, the last valid fit is
        // only redrawn.
        if (Time.unscaledTime >= nextPreview)
        {
            nextPreview = Time.unscaledTime + previewInterval;
            Preview(pos);
        }
        else if (previewFit.valid) DrawFit(previewFit);
    }

    void OnDisable()
    {
        // Commits a live stroke and clears the overlay if the component is disabled mid-drag.
        EndStroke();
        HideOverlay();
    }

    // ------------------------------------------------------------------ stroke

    void BeginStroke()
    {
        // Clearing strokeFilter makes the next dab choose the part; the camera is locked for the
        // whole drag.
        strokeFilter = null;
        strokeEdit = null;
        strokeActive = true;
        strokeDabs = 0;
        lastRefusal = "";
        stroke = null;
        LockCamera(true);
    }

    /// <summary>
    /// Copies the inspector thresholds into a fit so preview and stroke classify the corner the
    /// same way; the starting up vector comes from the camera's axes when one exists.
    /// </summary>
    void ConfigureFit(CornerFit f)
    {
        f.useGround = useGround;
        f.groundDeg = groundDeg;
        f.wallTiltDeg = wallTiltDeg;
        f.assignDeg = assignDeg;
        f.angleTolDeg = angleTolDeg;
        if (viewCamera != null)
        {
            f.camRight = viewCamera.transform.right;
            f.up0 = CornerFit.StartUp(viewCamera.transform.right, viewCamera.transform.up);
        }
        else f.up0 = Vector3.up;
    }

    public bool DabAt(Vector2 screenPos)
    {
        // Returns false only with no camera or nothing under the ray; otherwise CornerAt decides.
        if (viewCamera == null) return false;
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        if (!Physics.Raycast(ray, out RaycastHit hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())) return false;
        return CornerAt(hit);
    }

    /// <summary>One headless dab (the editor tool test uses this): a move happens only when a real edge is under it.</summary>
    public bool CornerAt(RaycastHit hit)
    {
        // Returns false only for a hit without a collider. Skipped, refused or ignored dabs still
        // return true, so the drag continues. It starts a stroke itself when called without one.
        if (hit.collider == null) return false;
        if (!strokeActive) BeginStroke();
        // A blocked dab moves nothing but keeps the stroke alive.
        if (MeshGhoster.ToolBlockedAt(hit.point, WorldRadius())) return true;   // your hand is in the way
        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        if (mf == null)
        {
            // The skinned-mesh message is said once per stroke, because lastRefusal is cleared
            // only in BeginStroke.
            if (hit.collider.GetComponent<SkinnedMeshRenderer>() != null && lastRefusal.Length == 0)
            {
                lastRefusal = "skinned";
                Say("Corners works on static meshes - this part is skinned (animated), so it is left alone.");
            }
            return true;
        }
        // Only the first dab of a stroke fixes the part; the edit is reused from the cache when
        // TryReuse allows, and otherwise built anew with its build time kept.
        if (strokeFilter == null)
        {
            strokeFilter = mf;
            bool cacheHit = cachedEdits.TryGetValue(mf, out MeshSmoothEdit e) && e != null && e.TryReuse();
            strokeEdit = cacheHit ? e : new MeshSmoothEdit(mf);
            lastBuildMs = cacheHit ? 0f : strokeEdit.buildMs;
            // On an invalid edit strokeFilter stays set while strokeEdit is null, so every later
            // dab of this stroke returns at the check below.
            if (!strokeEdit.Valid)
            {
                lastRefusal = strokeEdit.invalidReason;
                Say("Corners cannot change this part: " + strokeEdit.invalidReason + ".");
                strokeEdit = null;
                return true;
            }
            cachedEdits[mf] = strokeEdit;
            Vector3 camPos = viewCamera != null ? viewCamera.transform.position : Vector3.zero;
            stroke = new CornersStroke(strokeEdit, camPos, hit.point);
            stroke.innerFraction = innerFraction;
            stroke.maxPullFraction = maxPullFraction;
            stroke.spreadFraction = spread;
            ConfigureFit(stroke.fit);
        }
        // Dabs landing on a different part than the first one are ignored for the rest of the
        // stroke.
        if (mf != strokeFilter || strokeEdit == null || stroke == null) return true;   // first part was the paintable one

        float t0 = Time.realtimeSinceStartup;
        lastDabPoint = hit.point;
        float radius = WorldRadius();
        // Grab distance is a fraction of the brush, e.g. radius 0.05 and edgeGrab 0.2 give 0.01
        // world units.
        bool any = stroke.Dab(hit.point, radius, edgeGrab * radius);
        strokeDabs = stroke.dabs;
        sampledTris = stroke.sampledTris;
        touchedPoints = stroke.touchedPoints;
        lastSnapped = stroke.lastSnapped;
        lastSkippedFar = stroke.lastSkippedFar;
        lastApplied = stroke.lastApplied;
        NoteFit(stroke.fit);
        // A refusal is spoken only when its reason changes, so repeated failing dabs do not keep
        // rewriting the status bar.
        if (!any && lastRefusal != stroke.fit.reason)
        {
            lastRefusal = stroke.fit.reason;
            Say("Corners: " + stroke.fit.reason + ".");
        }
        lastDabMs = (Time.realtimeSinceStartup - t0) * 1000f;
        return true;
    }

    /// <summary>
    /// Copies the fit's result into the public fields that status and tests read.
    /// </summary>
    void NoteFit(CornerFit f)
    {
        lastFitValid = f.valid;
        lastFitText = f.Describe();
        lastConvex = f.convex;
        lastHasGround = f.hasGround;
        lastMeasuredDeg = f.measuredDeg;
        lastUpTiltDeg = f.upTiltDeg;
    }

    // ------------------------------------------------------------------ preview

    void Preview(Vector2 screenPos)
    {
        // Builds a throwaway fit from the triangles under the cursor without touching the mesh.
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        if (!Physics.Raycast(ray, out RaycastHit hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask()))
        {
            previewFit.valid = false; HideOverlay(); return;
        }
        MeshFilter mf = hit.collider != null ? hit.collider.GetComponent<MeshFilter>() : null;
        if (mf == null) { previewFit.valid = false; HideOverlay(); return; }
        // The cached edit is rebuilt when the part's mesh was replaced, the edit is invalid, or
        // the vertex count no longer matches.
        if (!cachedEdits.TryGetValue(mf, out MeshSmoothEdit e) || e == null || e.mesh != mf.sharedMesh
            || !e.Valid || e.verts == null || mf.sharedMesh == null || e.verts.Length != mf.sharedMesh.vertexCount)
        {
            e = new MeshSmoothEdit(mf);
            if (!e.Valid) { previewFit.valid = false; HideOverlay(); return; }
            cachedEdits[mf] = e;
        }
        // Cleared and reconfigured each refit, since camera orientation and thresholds may have
        // changed since the last one.
        previewFit.Clear();
        ConfigureFit(previewFit);
        Vector3 camPos = viewCamera.transform.position;
        float radius = WorldRadius();
        previewFit.brushRadius = radius;
        float r2 = radius * radius;
        int triCount = e.triCount;
        // No allocation anywhere in here: a fresh .sharedMesh would copy the whole mesh out of Unity every call.
        int[] tris = e.tris;
        int[] canon = e.canon;
        Vector3[] world = e.world;
        // Triangle corners go through canon, so duplicate vertices share one world position. A
        // triangle is sampled when its centroid lies within the brush radius of the hit, compared
        // squared to avoid a square root.
        for (int i = 0; i < triCount; i++)
        {
            Vector3 a = world[canon[tris[i * 3]]];
            Vector3 b = world[canon[tris[i * 3 + 1]]];
            Vector3 c = world[canon[tris[i * 3 + 2]]];
            Vector3 cen = (a + b + c) * (1f / 3f);
            if ((cen - hit.point).sqrMagnitude > r2) continue;
            Vector3 cross = Vector3.Cross(b - a, c - a);
            float m2 = cross.magnitude;
            // The cross product's length is twice the triangle's area, so degenerate triangles are
            // skipped and m2 * 0.5 weights each sample by area; windingSign makes the normal face
            // outward.
            if (m2 < 1e-14f) continue;
            Vector3 n = cross * (e.windingSign / m2);
            if (Vector3.Dot(n, camPos - cen) <= 0f) continue;   // back faces never count - silhouette safety
            previewFit.AddSample(n, cen, m2 * 0.5f);
        }
        lastDabPoint = hit.point;
        // The fit is solved around the hit point, and NoteFit then publishes its outcome to the
        // public fields.
        previewFit.Fit(hit.point);
        NoteFit(previewFit);
        if (previewFit.valid)
        {
            DrawFit(previewFit);
            // SayOnce keeps the identical hover message from being resent every refresh.
            SayOnce("Corners: " + previewFit.Describe() + " here - press and drag along it to square it.");
        }
        else
        {
            HideOverlay();
            SayOnce("Corners: " + previewFit.reason + ".");
        }
    }

    /// <summary>
    /// Draws the crease as a segment along the fit's up axis. h is the dab's height above the
    /// origin. With no floor, h = 0.3 and radius 0.05 give 0.25..0.35. With a floor the low end is
    /// 0, and the high end is at least one radius.
    /// </summary>
    void DrawFit(CornerFit f)
    {
        if (overlay == null || !f.valid || viewCamera == null) { HideOverlay(); return; }
        float radius = WorldRadius();
        lineWorld.Clear();
        // The crease is a straight line whose ENDS are nailed to the floor (or to the
        // brush when there is no floor) - only its height follows the dab.
        float h = Vector3.Dot(lastDabPoint - f.origin, f.up);
        float loH = f.hasGround ? 0f : h - radius;
        float hiH = Mathf.Max(h + radius, loH + radius);
        lineWorld.Add(f.origin + f.up * loH);
        lineWorld.Add(f.origin + f.up * hiH);
        // And the two arms leaving its ends, each normal to the other - stubs only, never
        // far enough to read as an independent line.
        if (f.hasGround)
        {
            // Convex corners draw the arm stubs the opposite way, so they point along the walls as
            // seen on the model.
            float sLen = f.convex ? -radius : radius;
            lineWorld.Add(f.origin);
            lineWorld.Add(f.origin + f.nB * sLen);
            lineWorld.Add(f.origin);
            lineWorld.Add(f.origin + f.nA * sLen);
        }
        // Convex and concave corners take different colors; strokeActive is passed so the overlay
        // can tell preview from drag.
        overlay.Show(viewCamera, lineWorld, f.convex ? convexColor : concaveColor, strokeActive);
    }

    public Color convexColor = new Color(1f, 0.6f, 0.15f, 1f);
    public Color concaveColor = new Color(0.3f, 0.9f, 1f, 1f);

    void HideOverlay()
    {
        if (overlay != null) overlay.Hide();
    }

    /// <summary>
    /// Does nothing without a live stroke. The stroke's objects are taken into locals and the
    /// fields cleared first, so a repeat call cannot commit twice.
    /// </summary>
    public void EndStroke()
    {
        if (!strokeActive) return;
        strokeActive = false;
        LockCamera(false);

        MeshSmoothEdit moved = strokeEdit;
        CornerFit fit = stroke != null ? stroke.fit : previewFit;
        strokeEdit = null;
        strokeFilter = null;
        stroke = null;
        // A valid edit goes back into the cache even when nothing moved, so the next stroke or
        // preview can reuse it.
        if (moved != null && moved.Valid && moved.filter != null) cachedEdits[moved.filter] = moved;
        // "Already square" is said only when dabs ran and no refusal was already shown; the log
        // line is written either way.
        if (moved == null || !moved.Valid || moved.MovedCount == 0)
        {
            if (strokeDabs > 0 && lastRefusal.Length == 0)
                Say("Corners: nothing moved - the edge here is already square.");
            Debug.Log("[Corners] nothing moved dabs=" + strokeDabs + " samples=" + fit.SampleCount
                      + " fit='" + fit.Describe() + "'");
            return;
        }

        float t0 = Time.realtimeSinceStartup;
        // Upload pushes the moved vertices to the mesh, and the record is built once, after all
        // dabs, so one undo entry covers the whole stroke.
        moved.Upload();
        List<MeshSmoothRecord> records = new List<MeshSmoothRecord> { moved.BuildRecord() };
        if (smoothTool != null) smoothTool.RefreshDerived(moved.filter, moved.mesh);
        float endMs = (Time.realtimeSinceStartup - t0) * 1000f;

        // The lambdas capture the smooth tool held at commit time and apply the same records with
        // false and true.
        if (paintEngine != null && paintEngine.undoJournal != null)
        {
            MeshSmoothTool st = smoothTool;
            paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(
                "square corner",
                () => { if (st != null) st.ApplyRecords(records, false); },
                () => { if (st != null) st.ApplyRecords(records, true); }));
            stepsRecorded++;
        }

        MarkProjectChanged();
        Say("Corners: " + fit.Describe() + " squared - " + touchedPoints.ToString("N0") + " points placed, "
            + lastSnapped.ToString("N0") + " on the edge line. Ctrl+Z undoes the whole stroke.");
        Debug.Log("[Corners] part=" + moved.filter.name + " kind='" + fit.Describe() + "' valid=" + fit.valid
                  + " dabs=" + strokeDabs + " samples=" + fit.SampleCount
                  + " A=" + fit.countA + " B=" + fit.countB + " G=" + fit.countG
                  + " measuredDeg=" + fit.measuredDeg.ToString("F1") + " upTiltDeg=" + fit.upTiltDeg.ToString("F1")
                  + " convexScore=" + fit.convexScore.ToString("F5")
                  + " up=" + fit.up.ToString("F3") + " nA=" + fit.nA.ToString("F3") + " nB=" + fit.nB.ToString("F3")
                  + " origin=" + fit.origin.ToString("F4")
                  + " touched=" + touchedPoints + " entries=" + moved.MovedCount + " snapped=" + lastSnapped
                  + " skippedFar=" + lastSkippedFar + " maxMove=" + moved.maxMove.ToString("F5")
                  + " radius=" + WorldRadius().ToString("F4")
                  + " edgeGrab=" + edgeGrab.ToString("F2") + " spread=" + spread.ToString("F2")
                  + " floor=" + useGround
                  + " buildMs=" + lastBuildMs.ToString("F0")
                  + " lastDabMs=" + lastDabMs.ToString("F1") + " endMs=" + endMs.ToString("F0"));
    }

    /// <summary>
    /// Flags assets as dirty and, when present, the export state with a reason.
    /// </summary>
    void MarkProjectChanged()
    {
        if (projectManager == null) return;
        projectManager.MarkAssetsDirty();
        if (projectManager.exportDirty != null)
            projectManager.exportDirty.MarkDirty("Corners moved vertices of the model");
    }

    /// <summary>
    /// Every status message passes through here so SayOnce can compare against it.
    /// </summary>
    void Say(string msg)
    {
        lastSaid = msg;
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    void SayOnce(string msg)
    {
        if (msg == lastSaid) return;
        Say(msg);
    }

    /// <summary>
    /// Brush radius on screen: projects the last dab point and a point one world radius to the
    /// camera's right, returning 16 px with no camera and never less than 4 px.
    /// </summary>
    public float ScreenRadiusPx()
    {
        if (viewCamera == null) return 16f;
        Vector3 a = viewCamera.WorldToScreenPoint(lastDabPoint);
        Vector3 b = viewCamera.WorldToScreenPoint(lastDabPoint + viewCamera.transform.right * WorldRadius());
        return Mathf.Max(4f, Vector2.Distance(a, b));
    }

    /// <summary>
    /// Blocks orbit input while a stroke is live, so dragging does not rotate the view.
    /// </summary>
    void LockCamera(bool on)
    {
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    /// <summary>
    /// Screen y grows upward while panel y grows downward, hence the flip; any picked element means
    /// the pointer is over UI.
    /// </summary>
    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }
}
