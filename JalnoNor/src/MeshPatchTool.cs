/*
 * Lets the user paint a fill onto a plane and then commits the built mesh into the loaded model's
 * parts. The plane comes from the three points picked here, from the focus plane tool's points, or
 * from a camera-facing plane at a depth set by a press. Update routes keys and pointer input. The
 * first press opens a patch: it fixes the radius and cell size, gathers fit samples and builds
 * hole rims. Presses and drags then add dabs to the shared field, and a throttled preview rebuilds
 * the shape. Save commits to each candidate part, with an overlapping-fill fallback, and DropPatch
 * always resets the shared patch state afterwards.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

// MESH PATCH - paint a fill on a plane, then Save joins it to the model.
//
// You always paint on a PLANE: the plane through the 3 points you clicked, or a plane facing the camera at the
// depth of your first press (right click moves it).
//
// With Weld on, closed hole rims that lie inside the painted area and are covered by the paint are selected
// and sealed onto the part on Save. A part whose seal fails gets the fill as an overlapping fill instead.
public class MeshPatchTool : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public StatusBarController statusBar;
    /// <summary>
    /// Its radius drives the ring, the dabs and, at open time, the patch's cell size and shares.
    /// BrushRadius uses fallbackRadius when this is null or its radius is not positive.
    /// </summary>
    public DecalSettings brushSettings;
    public DecimateBrushTool polyShave;
    /// <summary>
    /// Looked up once with FindObjectOfType, inactive objects included, when left unassigned.
    /// </summary>
    public FocusPlaneToolController focusPlane;
    public FaceToolController faceTool;
    public MeshPatchOptionBar optionBar;

    // ---------------------------------------------------------------------
    // COMPONENTS
    // ---------------------------------------------------------------------
    public MeshDrawPlane plane;
    /// <summary>
    /// Strokes are painted into this grid, and its HasPaint decides everywhere whether an open
    /// patch is saved or dropped. OpenPatch sets its cell size from the brush.
    /// </summary>
    public MeshPatchField field;
    /// <summary>
    /// Filled only when bendToFit is on. A sampleCount of 0 tells SetBendToFit that a gather is
    /// still owed, and tells Save to fall back to all model parts.
    /// </summary>
    public MeshPatchSurfaceSamples samples;
    /// <summary>
    /// Rebuilt when a patch opens, when Weld is switched on mid-patch with no loops, and again just
    /// before Save commits.
    /// </summary>
    public MeshPatchRims rims;
    public MeshDrawPreview capPreview;   // shown before Save: the hole rims that would be welded
    public MeshDrawPreview preview;
    public MeshDrawOverlay overlay;
    public ThreePointPick pick;

    // ---------------------------------------------------------------------
    // THICKNESS, AS A % OF THE PATCH'S SIZE
    // ---------------------------------------------------------------------
    // The wall's thickness is this % of the patch's diameter (twice the brush radius it was opened with).
    public float thickPercent = 0f;

    // Saved in PlayerPrefs, shared by the option bar.
    public const string PrefThick = "smp.meshpatch.thick";
    public const string PrefFit = "smp.meshpatch.fit";
    public const string PrefWeld = "smp.meshpatch.weld";

    // ---------------------------------------------------------------------
    // STATE
    // ---------------------------------------------------------------------
    public bool active;
    public bool drawing;
    public bool picking3;
    /// <summary>
    /// The focus plane stamp last taken. AdoptFocusPlane acts only when the tool's planeStamp
    /// differs from it.
    /// </summary>
    public int adoptedStamp;

    public bool patchOpen;            // a patch is being painted on the plane
    public float patchRadius;         // the brush radius the patch was opened with
    /// <summary>
    /// Both counters grow only in Save, and only when at least one part was committed.
    /// </summary>
    public int patchesSaved;
    public int holesSealed;            // hole rims sealed by committed patches

    // ----- per-stroke state -----
    private Vector3 lastDabPlane;
    private bool erasing;

    /// <summary>
    /// Unscaled time before which RefreshPreview waits. With previewSeconds at 0.05, the preview
    /// rebuilds at most about 20 times a second.
    /// </summary>
    private float nextPreview;
    /// <summary>
    /// Set by anything that changes the built shape: dabs, undo, option changes, stroke end.
    /// </summary>
    private bool previewDirty;
    /// <summary>
    /// Mirrors what was last written to orbitCamera.blockInput, so LockCamera writes only on a
    /// change.
    /// </summary>
    private bool cameraLocked;

    void Awake()
    {
        // A missing thickness pref keeps the field's value. A missing fit or weld pref reads as 1,
        // so both default to on.
        thickPercent = Mathf.Clamp(PlayerPrefs.GetFloat(PrefThick, thickPercent), 0f, 100f);
        bendToFit = PlayerPrefs.GetInt(PrefFit, 1) == 1;
        weld = PlayerPrefs.GetInt(PrefWeld, 1) == 1;
    }

    // ---------------------------------------------------------------------
    // ACTIVATION
    // ---------------------------------------------------------------------
    public void SetActive(bool on)
    {
        // Repeated calls with the same value do nothing, so switching off never saves twice.
        if (active == on) return;
        if (!on)
        {
            // Switching off saves a patch with paint in it (when editing is possible), otherwise drops it.
            if (patchOpen && field != null && field.HasPaint && CanEditNow()) Save();
            else DropPatch(false);
            picking3 = false;
            if (pick != null) pick.Clear();
            if (overlay != null) overlay.Hide();
            if (preview != null) preview.Hide();
            if (capPreview != null) capPreview.Hide();
        }
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.meshPatchActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (on)
        {
            // Adopting here picks up a focus plane that was set while the tool was off.
            AdoptFocusPlane();
            Say(Intro());
        }
    }

    string Intro()
    {
        // The hint matches the current plane mode: the fixed 3-point plane or the camera-facing
        // one.
        string planeLine = plane != null && plane.fixedPlane
            ? "Painting on the 3 Points plane (Facing drops it)."
            : "Painting on a plane facing you - the first press sets its depth, right click moves it (3 Points sets a fixed plane).";
        return "Mesh Patch: paint a fill (Ctrl erases, Backspace takes back a stroke), Enter or Save joins it to the model, Esc drops it. " + planeLine;
    }

    // ---------------------------------------------------------------------
    // OPTIONS
    // ---------------------------------------------------------------------
    public void SetThick(float pct)
    {
        // Rounds to a whole percent before clamping: 12.6 becomes 13, and 150 becomes 100.
        thickPercent = Mathf.Clamp(Mathf.Round(pct), 0f, 100f);
        PlayerPrefs.SetFloat(PrefThick, thickPercent);
        previewDirty = true;
    }

    public void SetBendToFit(bool on)
    {
        bendToFit = on;
        PlayerPrefs.SetInt(PrefFit, on ? 1 : 0);
        // OpenPatch skips sampling while fit is off. Turning fit on mid-patch gathers samples
        // once, but only if none were gathered.
        if (patchOpen && on && samples != null && samples.sampleCount == 0) GatherSamples();
        previewDirty = true;
    }

    public void SetWeld(bool on)
    {
        weld = on;
        PlayerPrefs.SetInt(PrefWeld, on ? 1 : 0);
        // Same idea for rims: turning Weld on mid-patch builds them only when no loops exist yet.
        if (patchOpen && on && rims != null && rims.loops.Count == 0) BuildRims();
        previewDirty = true;
    }

    // ---------------------------------------------------------------------
    // HELPERS
    // ---------------------------------------------------------------------
    public float BrushRadius()
    {
        return brushSettings != null && brushSettings.radius > 0.0f ? brushSettings.radius : fallbackRadius;
    }

    public float Thickness()
    {
        // Uses patchRadius, the radius frozen at open, so resizing the brush mid-patch leaves the
        // wall unchanged. Example: 10% at patchRadius 0.02 gives 0.1 × 0.02 × 2 = 0.004.
        return thickPercent <= 0f ? 0f : thickPercent * 0.01f * patchRadius * 2f;
    }

    // While a patch is open the gauge shows its own thickness; otherwise the thickness a patch at radius r would get.
    public float GaugeThickness(float r)
    {
        // Before a patch opens, the caller's radius r stands in for patchRadius. DrawOverlay
        // passes the current brush radius.
        return patchOpen ? Thickness() : (thickPercent <= 0f ? 0f : thickPercent * 0.01f * r * 2f);
    }

    // ---------------------------------------------------------------------
    // PLANE
    // ---------------------------------------------------------------------
    // Adopt the focus plane tool's 3 points whenever its plane changes (planeStamp).
    public void AdoptFocusPlane()
    {
        if (focusPlane == null) focusPlane = FindObjectOfType<FocusPlaneToolController>(true);
        // Fewer than three points, or a stamp already taken, changes nothing.
        if (focusPlane == null || focusPlane.planeStamp == adoptedStamp || focusPlane.lastPoints.Count < 3) return;
        // The stamp is stored before SetThreePoints runs. A plane that fails is therefore not
        // retried until the focus tool's stamp changes again.
        adoptedStamp = focusPlane.planeStamp;
        // A new plane ends the open patch: painted patches are saved, empty ones dropped.
        if (patchOpen && field != null && field.HasPaint) Save();
        else DropPatch(false);

        var cam = Cam();
        // With no camera, the eye is taken one normal length off the focus centre along its
        // normal.
        Vector3 eye = cam != null ? cam.transform.position : focusPlane.lastCenter + focusPlane.lastNormal;
        if (plane.SetThreePoints(focusPlane.lastPoints[0], focusPlane.lastPoints[1], focusPlane.lastPoints[2], eye, focusPlane.lastNormal, "Focus 3 Points"))
        {
            Debug.Log("[MeshPatch] plane from Focus 3 Points center=" + plane.origin.ToString("F4") + " normal=" + plane.normal.ToString("F3"));
            if (active) Say("Mesh Patch: painting on the 3 Points plane - the fill lands on it, whatever way the camera turns.");
        }
    }

    // STEP ONE OF 3 POINTS: mark the points. Nothing else changes until the third one lands.
    public void Start3Points()
    {
        // Only a painted patch is saved here. An empty open patch stays open while points are
        // picked, and picking3 keeps Update from painting into it.
        if (patchOpen && field != null && field.HasPaint) Save();
        picking3 = true;
        if (pick != null) pick.Clear();
        Say("Mesh Patch: click 3 points round the hole - you will paint on the plane through them. Esc cancels.");
    }

    // Back to a plane facing the camera: 3 Points off and the 3-point plane forgotten. Saves any patch
    // with paint in it first.
    public void UseFacing()
    {
        if (patchOpen && field != null && field.HasPaint) Save();
        else DropPatch(false);

        picking3 = false;
        if (pick != null) pick.Clear();
        // Forgets the 3-point plane. The next patch's plane is then set from the camera and the
        // first press.
        plane.ClearPlane();
        Say("Mesh Patch: Facing - each new patch is painted on a plane facing you through the point you first press on.");
    }

    public GameObject CurrentModel()
    {
        return appManager != null && appManager.modelImporter != null ? appManager.modelImporter.currentModel : null;
    }

    public bool CanEditNow()
    {
        // Editing requires a loaded model and the Painting or Viewing state. Update drops the
        // patch as soon as this turns false.
        if (appManager == null || CurrentModel() == null) return false;
        return appManager.currentState == AppManager.AppState.Painting
            || appManager.currentState == AppManager.AppState.Viewing;
    }

    public Camera Cam()
    {
        // Resolved lazily and cached: the orbit camera's own Camera first, then Camera.main.
        if (viewCamera == null && orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    // ---------------------------------------------------------------------
    // UPDATE
    // ---------------------------------------------------------------------
    void Update()
    {
        if (!active) return;

        // Unlike the CanEditNow branch below, this return leaves an open patch intact, so painting
        // resumes where it was.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            // Paint is gated off: hide the overlay and skip everything below.
            if (overlay != null) overlay.Hide();
            return;
        }

        if (!CanEditNow())
        {
            DropPatch(false);
            if (overlay != null) overlay.Hide();
            return;
        }

        Camera cam = Cam();
        if (cam == null || plane == null) return;

        // Runs every frame. The stamp check makes it return at once unless the focus plane
        // changed.
        AdoptFocusPlane();

        // Keys are handled before the pointer-device check, so Esc, Backspace and Enter work
        // without a pointer.
        Keys();
        if (!PointerInput.HasDevice()) return;
        Vector2 screenPos = PointerInput.Position();

        // Right click sets the depth, unless picking points or drawing.
        Vector2 rightDown;
        // Poll is evaluated first, every frame, whatever picking3 and drawing are. Only the depth
        // change itself is skipped while picking or drawing.
        if (rightClick.Poll(screenPos, out rightDown) && !picking3 && !drawing) SetDepthAt(rightDown);

        if (picking3)
        {
            UpdatePick(screenPos);
            return;
        }
        // Clears the pick markers left over after picking ends.
        if (pick != null && pick.overlay != null && pick.overlay.shown) pick.overlay.Hide();

        // While the orbit camera is rotating, recentering or suppressing paint, no stroke can
        // start and a running stroke ends.
        bool blocked = orbitCamera != null
            && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        // Read every frame, so pressing or releasing Ctrl mid-stroke switches the following dabs
        // between painting and erasing.
        erasing = CtrlHeld();

        // The frame a stroke begins takes no drag step, because of the else.
        if (PointerInput.WasPressedThisFrame() && !drawing)
        {
            bool overMagic = orbitCamera != null && orbitCamera.IsInMagicArea(screenPos);
            if (!blocked && !overMagic && !IsPointerOverUI(screenPos)) BeginStroke(screenPos);
        }
        else if (drawing)
        {
            if (blocked || !PointerInput.IsPressed()) EndStroke();
            else DragStroke(screenPos);
        }

        // Throttled: a dirty preview waits until nextPreview, and the flag keeps it pending until
        // then.
        if (previewDirty && Time.unscaledTime >= nextPreview) RefreshPreview();
        // Only while no patch is open does the facing plane follow the camera. Once a patch opens,
        // its plane stays put so all strokes land on one plane.
        if (!patchOpen) plane.FaceAtDepth(cam);
        DrawOverlay(screenPos);
    }

    void Keys()
    {
        // Keys belong to a focused text field while the user is typing.
        bool typing = orbitCamera != null && orbitCamera.keyboardNav != null && orbitCamera.keyboardNav.IsTextInputFocused();
        var kb = Keyboard.current;
        if (kb == null || typing) return;

        // ESC steps back one rung at a time: cancel 3 points, drop the open patch, release a 3-point plane,
        // then forget the depth.
        if (kb.escapeKey.wasPressedThisFrame)
        {
            // Each Esc press takes exactly one rung, because the branches are else-ifs.
            if (picking3)
            {
                picking3 = false;
                if (pick != null) pick.Clear();
                Say("Mesh Patch: 3 Points cancelled.");
            }
            else if (patchOpen)
            {
                DropPatch(true);
            }
            else if (plane.fixedPlane)
            {
                UseFacing();
            }
            else if (plane.hasDepth)
            {
                plane.ClearDepth();
                Say("Mesh Patch: depth forgotten - the next press sets it again.");
            }
        }

        if (kb.backspaceKey.wasPressedThisFrame)
        {
            // The reported number is Count + 1 after removal: with 2 points, removing one leaves
            // Count 1, so it says "point 2 taken back".
            if (picking3 && pick != null && pick.Count > 0)
            {
                pick.RemoveLast();
                Say("Mesh Patch: point " + (pick.Count + 1) + " taken back.");
            }
            else if (patchOpen && !drawing && field != null && field.RemoveLastStroke())
            {
                if (!field.HasPaint)
                {
                    // Undoing the only stroke empties the field, so the whole patch is dropped.
                    DropPatch(false);
                    Say("Mesh Patch: last stroke taken back - the patch is empty.");
                }
                else
                {
                    previewDirty = true;
                    Say("Mesh Patch: last stroke taken back.");
                }
            }
        }

        // ENTER saves an open patch - the same commit Save makes.
        if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
        {
            // Enter is ignored while the pointer is still painting.
            if (patchOpen && !drawing) Save();
        }
    }

    static bool CtrlHeld()
    {
        var kb = Keyboard.current;
        if (kb == null) return false;
        if (kb.ctrlKey.isPressed) return true;
        // On Mac, Command counts as Control too.
        if (Application.platform != RuntimePlatform.OSXPlayer && Application.platform != RuntimePlatform.OSXEditor) return false;
        return kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
    }

    void UpdatePick(Vector2 screenPos)
    {
        // Without a pick helper, picking cannot work, so it is switched off.
        if (pick == null) { picking3 = false; return; }

        if (overlay != null) overlay.Hide();

        pick.UpdateHover(screenPos);
        pick.Draw(pickColor, false, Vector3.zero, Vector3.zero);

        // Only a fresh press that is not blocked and hits something adds a point. Misses leave
        // picking3 on.
        if (!PointerInput.WasPressedThisFrame() || pick.PointerBlocked(screenPos)) return;

        RaycastHit hit;
        if (!pick.Raycast(screenPos, out hit)) return;

        pick.Add(hit.point, hit.normal, hit.collider != null ? hit.collider.transform : null);
        if (!pick.Full)
        {
            Say("Mesh Patch: point " + pick.Count + " of 3.");
            return;
        }

        Camera cam = Cam();
        Vector3 eye = cam != null ? cam.transform.position : Vector3.zero;
        // The pick is cleared and picking ends whether or not the points gave a plane.
        bool ok = plane.SetThreePoints(pick.points[0], pick.points[1], pick.points[2], eye, pick.AverageNormal(), "3 Points");
        pick.Clear();
        picking3 = false;
        if (!ok)
        {
            Say("Mesh Patch: those points made no plane - try 3 points further apart.");
            return;
        }

        // Turn the view to face the new plane.
        if (faceOn3Points)
        {
            // Looked up lazily, inactive objects included, only when facing is wanted.
            if (faceTool == null) faceTool = FindObjectOfType<FaceToolController>(true);
            if (faceTool != null) faceTool.FacePlane(plane.origin, plane.normal);
        }

        Debug.Log("[MeshPatch] plane from 3 Points center=" + plane.origin.ToString("F4") + " normal=" + plane.normal.ToString("F3"));
        Say("Mesh Patch: painting on the plane through your 3 points. Reset Camera (Focus) puts the view"
            + " back; the plane stays.");
    }

    // With no plane yet, the first press sets the depth of a plane facing the camera.
    void EnsurePlaneAt(Vector2 screenPos)
    {
        // A plane that already exists is kept. If FaceAtDepth succeeds with the stored depth, the
        // press does not move it.
        if (plane.hasPlane) return;
        Camera cam = Cam();
        if (plane.FaceAtDepth(cam)) return;

        Vector3 at;
        // The press point becomes the depth even when it misses the model; the fallback point is
        // used then.
        DepthPointAt(screenPos, out at);
        plane.SetDepth(at);
        plane.FaceAtDepth(cam);
        Debug.Log("[MeshPatch] depth set by first press at=" + at.ToString("F4"));
    }

    // Where a depth press lands, and whether that point is on the model (otherwise the orbit pivot,
    // or two metres in front of the camera).
    public bool DepthPointAt(Vector2 screenPos, out Vector3 at)
    {
        Camera cam = Cam();
        RaycastHit hit;
        if (RaycastModel(screenPos, out hit))
        {
            at = hit.point;
            return true;
        }

        // The fallback order is the orbit pivot, then two units in front of the camera. Both
        // return false, which drives the caller's message.
        if (orbitCamera != null && orbitCamera.target != null) at = orbitCamera.target.position;
        else at = cam.transform.position + cam.transform.forward * 2.0f;
        return false;
    }

    // Right click: set the depth of the facing plane. The 3 Points plane keeps its own.
    public void SetDepthAt(Vector2 screenPos)
    {
        // A right click over the tab's panel is ignored.
        if (IsPointerOverUI(screenPos)) return;
        if (plane.fixedPlane)
        {
            Say("Mesh Patch: on the 3 Points plane the depth is fixed - press Facing to set your own with a right click.");
            return;
        }

        // A patch with paint in it is saved first; an empty one is dropped.
        if (patchOpen && field != null && field.HasPaint) Save();
        else DropPatch(false);

        Vector3 at;
        bool onModel = DepthPointAt(screenPos, out at);
        plane.SetDepth(at);
        Debug.Log("[MeshPatch] depth set by right click at=" + at.ToString("F4") + " onModel=" + onModel);
        Say("Mesh Patch: depth set " + (onModel ? "at the model point you clicked" : "at the orbit pivot (no model under the click)")
            + " - patches are painted at this distance. Right click again to move it, Esc forgets it.");
    }

    public bool RaycastModel(Vector2 screenPos, out RaycastHit hit)
    {
        hit = default(RaycastHit);
        Camera cam = Cam();
        if (cam == null) return false;

        Ray ray = cam.ScreenPointToRay(screenPos);
        // Hits are limited to the paint layer mask, so the tool's own overlays are not struck.
        int mask = OrientationGizmo.PaintRaycastMask();

        // Visibility-aware when the pick has a submesh visibility helper.
        if (pick != null && pick.submeshVisibility != null)
            return pick.submeshVisibility.RaycastVisible(ray, float.PositiveInfinity, mask, out hit);

        return Physics.Raycast(ray, out hit, float.PositiveInfinity, mask);
    }


    bool PlanePoint(Vector2 screenPos, out Vector3 p)
    {
        Camera cam = Cam();
        p = Vector3.zero;
        // Returns false with no camera or when the plane raycast fails, for instance with the
        // plane edge-on to the view.
        return cam != null && plane.Raycast(cam.ScreenPointToRay(screenPos), out p);
    }

    // ---------------------------------------------------------------------
    // CAMERA LOCK (same mechanism the roof and terrain tools use)
    // ---------------------------------------------------------------------
    void LockCamera(bool on)
    {
        // Blocking orbit input during a stroke keeps the drag from also turning the view.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    // ---------------------------------------------------------------------
    // OVERLAY + PREVIEW
    // ---------------------------------------------------------------------
    void DrawOverlay(Vector2 screenPos)
    {
        if (overlay == null) return;
        Camera cam = Cam();
        bool overUi = IsPointerOverUI(screenPos);
        float r = BrushRadius();
        Vector3 center = Vector3.zero, u = Vector3.right, v = Vector3.up;
        bool hasCenter = false;
        if (!overUi)
        {
            // With a plane, the ring lies on it and uses the plane's own axes, so it shows where
            // dabs will land.
            if (plane.hasPlane)
            {
                hasCenter = PlanePoint(screenPos, out center);
                u = plane.u;
                v = plane.v;
            }
            else
            {
                // No plane yet: the ring sits on the model, or at the orbit pivot's depth.
                RaycastHit hit;
                if (RaycastModel(screenPos, out hit)) { center = hit.point; hasCenter = true; }
                else if (orbitCamera != null && orbitCamera.target != null)
                {
                    // A plane through the orbit pivot, facing the camera, gives the ring a depth
                    // when the model is missed.
                    Plane depthPlane = new Plane(-cam.transform.forward, orbitCamera.target.position);
                    Ray ray = cam.ScreenPointToRay(screenPos);
                    float enter;
                    if (depthPlane.Raycast(ray, out enter)) { center = ray.GetPoint(enter); hasCenter = true; }
                }
                u = cam.transform.right;
                v = cam.transform.up;
            }
        }

        // The 3 picked points are shown while painting on the 3 Points plane.
        List<Vector3> planePick = plane.fixedPlane ? plane.points : null;
        // The thickness gauge is hidden while erasing.
        overlay.gaugeOn = !erasing;
        overlay.gaugeThickness = GaugeThickness(r);
        // hasCenter false, over the UI or with no hit, lets the overlay show without a ring.
        overlay.Show(cam, planePick, hasCenter, center, r, u, v, null, erasing);
    }

    // Whether screenPos is over the tab's own UI panel.
    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // The y flip converts bottom-left screen coordinates into the panel's top-left space.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any picked element counts as UI, so presses there never start strokes.
        return panel.Pick(panelPos) != null;
    }

    void RefreshPreview()
    {
        // The flag is cleared and the next time scheduled before building, so even a failed build
        // waits previewSeconds before retrying.
        previewDirty = false;
        nextPreview = Time.unscaledTime + previewSeconds;

        if (preview == null) return;

        // BuildPatch also reselects the welds, so the cap preview below reads the current
        // selection.
        if (patchOpen && BuildPatch(shapeBuf))
            preview.Show(shapeBuf, patchColor);
        else
            preview.Hide();

        // The cap preview shows the selected welds and any tunnel pieces.
        if (capPreview != null)
        {
            int n = 0;
            if (patchOpen && weld)
            {
                // n counts what the weld preview reports. With no welds, the buffer is emptied
                // first so stale caps disappear.
                if (welds.Count > 0) n += MeshPatchWeld.Preview(welds, plane, field.cell, capBuf);
                else capBuf.Clear();
                if (field.tunnelNodes > 0)
                {
                    var tn = new MeshDrawShape();
                    // Tunnel pieces are built separately and appended to the cap buffer, counting
                    // as one more piece.
                    if (field.TunnelPreview(plane, tn) > 0) { capBuf.Append(tn); n++; }
                }
            }

            // Hidden when nothing counted, including when Weld is off or no patch is open.
            if (n > 0)
                capPreview.Show(capBuf, capColor);
            else
                capPreview.Hide();
        }
    }

    // ---------------------------------------------------------------------
    // GROUND SAMPLES FOR THE FIT
    // ---------------------------------------------------------------------
    void GatherSamples()
    {
        samples.Clear();
        // Both distances follow patchRadius. At 0.02 with the default shares, the slab is 0.06 and
        // the second value is 1.5 × 0.5 × 0.02 = 0.015.
        samples.Gather(CurrentModel(), plane, patchRadius * fitSlabShare, patchRadius * fitReachShare * 0.5f);
    }

    // ---------------------------------------------------------------------
    // PATCH LIFECYCLE
    // ---------------------------------------------------------------------
    void OpenPatch(Vector2 screenPos)
    {
        // The plane is settled before anything is sized or gathered against it.
        EnsurePlaneAt(screenPos);

        // Frozen for the patch's life. Thickness, the fit distances and the rim slab all use it,
        // not the live brush.
        patchRadius = BrushRadius();
        // Cells are sized off the brush.
        field.Begin(patchRadius * Mathf.Clamp(cellShare, 0.05f, 1f));

        samples.Clear();
        if (bendToFit) GatherSamples();

        welds.Clear();
        if (rims != null) rims.Clear();
        // Runs after field.Begin because BuildRims reads field.cell.
        if (weld) BuildRims();

        patchOpen = true;
    }

    public void BuildRims()
    {
        if (rims == null) return;
        // The minimum edge is two cells, floored at 1e-6 so it stays positive if the cell is 0.
        rims.Build(MeshDrawCommit.ModelParts(CurrentModel()), plane, patchRadius * fitSlabShare, Mathf.Max(field.cell * 2.0f, 1e-6f));
    }

    // WELD WHICH LOOPS: closed rims lying inside the paint's bounds whose points are covered by the paint
    // for at least weldCoverShare of the loop.
    public void SelectWelds()
    {
        // Every loop's selected flag and cover are reset below, even those rejected, so the
        // preview never keeps stale choices.
        welds.Clear();
        if (!weld || rims == null || field == null || !field.HasPaint) return;

        Vector2 paintLo, paintHi;
        if (!field.PaintBounds(out paintLo, out paintHi)) return;

        for (int i = 0; i < rims.loops.Count; i++)
        {
            MeshPatchRimLoop loop = rims.loops[i];
            loop.selected = false;
            loop.cover = 0f;
            // A loop is considered only if it is closed and its plane bounds lie wholly inside the
            // paint bounds.
            if (!loop.closed
                || loop.min.x < paintLo.x || loop.min.y < paintLo.y
                || loop.max.x > paintHi.x || loop.max.y > paintHi.y) continue;

            int covered = 0;
            // Rounded up: 40 points at 0.95 need 38 covered, so up to 2 may be missed.
            int needed = Mathf.CeilToInt(loop.Count * weldCoverShare);
            for (int k = 0; k < loop.Count; k++)
            {
                if (field.CoverageAt(loop.plane[k].x, loop.plane[k].y) >= 0.5f) covered++;
                else if (k - covered > loop.Count - needed) break;   // too many misses to reach the share
            }
            loop.cover = (float)covered / loop.Count;
            if (covered >= needed)
            {
                loop.selected = true;
                welds.Add(loop);
            }
        }
    }

    void BeginStroke(Vector2 screenPos)
    {
        // The first press of a patch opens it, which also places a facing plane at this press.
        if (!patchOpen) OpenPatch(screenPos);

        Vector3 p;
        if (!PlanePoint(screenPos, out p))
        {
            Say("Mesh Patch: the plane is edge-on to the camera here - turn the view toward it.");
            // A patch opened by this very press holds no paint yet, so it is dropped rather than
            // left empty.
            if (!field.HasPaint) DropPatch(false);
            return;
        }

        drawing = true;
        LockCamera(true);
        // Starting a stroke in the field lets Backspace later take back this stroke as a unit.
        field.BeginStroke();

        // ToPlane gives plane coordinates in x and y. The field works only in that 2D space.
        Vector3 s = plane.ToPlane(p);
        field.AddDab(s.x, s.y, BrushRadius(), erasing);
        lastDabPlane = s;
        previewDirty = true;
    }

    void DragStroke(Vector2 screenPos)
    {
        Vector3 p;
        if (!PlanePoint(screenPos, out p)) return;

        Vector3 s = plane.ToPlane(p);
        float r = BrushRadius();
        // Spacing is the brush radius times at least 0.05. By default a quarter radius, floored at
        // 1e-6 to keep the division below finite.
        float spacing = Mathf.Max(1e-6f, r * Mathf.Max(0.05f, dabSpacingShare));

        Vector2 a = new Vector2(lastDabPlane.x, lastDabPlane.y);
        Vector2 b = new Vector2(s.x, s.y);
        float dist = Vector2.Distance(a, b);
        // Short moves lay nothing and leave lastDabPlane alone, so small motions build up until a
        // full spacing is reached.
        if (dist < spacing) return;

        // Capped at 256 dabs per frame. Example: radius 0.02 gives spacing 0.005; a 0.012 move
        // gives 2 dabs, at 0.005 and 0.010, and the last 0.002 carries to the next frame.
        int steps = Mathf.Min(256, Mathf.FloorToInt(dist / spacing));
        for (int i = 1; i <= steps; i++)
        {
            Vector2 pt = Vector2.Lerp(a, b, (i * spacing) / dist);
            field.AddDab(pt.x, pt.y, r, erasing);
            lastDabPlane = new Vector3(pt.x, pt.y, 0f);
        }
        previewDirty = true;
    }

    void EndStroke()
    {
        drawing = false;
        LockCamera(false);
        previewDirty = true;

        // A stroke that leaves no paint, such as erasing everything, drops the patch.
        if (field != null && !field.HasPaint)
        {
            DropPatch(false);
            return;
        }

        int strokes = field.strokeStarts.Count;
        Say("Mesh Patch: patch ready (" + strokes + " stroke" + (strokes == 1 ? "" : "s")
            + ") - paint more, Ctrl erases, Enter or Save joins it to the model, Esc drops it.");
    }

    public bool BuildPatch(MeshDrawShape into)
    {
        // Clears the target, so callers never show an old shape after a false return.
        if (!patchOpen || field == null)
        {
            into.Clear();
            return false;
        }

        if (weld && rims != null)
        {
            // Welds are chosen just before the build so it seals only loops the paint covers now.
            SelectWelds();
            return field.Build(plane, samples, bendToFit, patchRadius * fitReachShare, patchRadius * fitLayerShare, Thickness(), rims, welds, into);
        }

        // With Weld off, the selection is emptied so the cap preview and Save see no welds.
        welds.Clear();
        return field.Build(plane, samples, bendToFit, patchRadius * fitReachShare, patchRadius * fitLayerShare, Thickness(), into);
    }

    // ---------------------------------------------------------------------
    // SAVE: weld the patch onto the model
    // ---------------------------------------------------------------------
    public void Save()
    {
        if (!patchOpen || field == null) return;

        // Saving mid-stroke ends the stroke and frees the camera first.
        if (drawing)
        {
            drawing = false;
            LockCamera(false);
        }
        // Rims are rebuilt right before commit so they match the model as it is now.
        if (weld) BuildRims();

        // The part the fill goes to: the sampled part nearest the fill, else the model part nearest it.
        bool built = BuildPatch(shapeBuf);
        MeshFilter fillPart = null;
        if (built)
        {
            // Samples are searched within six patch radii of the fill's centre. Without a hit, the
            // model part nearest the centre is used.
            fillPart = samples.sampleCount > 0 ? samples.PartNear(plane.ToPlane(shapeBuf.WorldBounds().center), patchRadius * 6f) : null;
            if (fillPart == null) fillPart = MeshDrawCommit.NearestPart(CurrentModel(), shapeBuf.WorldBounds().center);
        }

        // With Weld on, every sampled part (or every model part) may have a rim to seal.
        var parts = new List<MeshFilter>();
        if (weld)
        {
            // Nulls and duplicates are skipped, so each part is committed at most once.
            List<MeshFilter> candidates = samples.sampleCount > 0 ? samples.parts : MeshDrawCommit.ModelParts(CurrentModel());
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i] != null && !parts.Contains(candidates[i])) parts.Add(candidates[i]);
            }
        }
        // The fill part is added even with Weld off. It is then the only candidate.
        if (fillPart != null && !parts.Contains(fillPart)) parts.Add(fillPart);

        // Nothing was built and Weld is off, or the model has no parts: there is nothing to
        // commit.
        if (parts.Count == 0)
        {
            DropPatch(false);
            Say("Mesh Patch: the patch is empty - nothing saved.");
            return;
        }

        string stats = "cells=" + field.nodesW + "x" + field.nodesH
            + " cell=" + field.cellUsed.ToString("G3")
            + " active=" + field.activeNodes
            + " fitData=" + field.dataNodes
            + " samples=" + samples.sampleCount
            + " quads=" + field.quadsBuilt
            + " tris=" + field.trisBuilt
            + " walls=" + field.wallQuads
            + " thick=" + Thickness().ToString("G3")
            + " fit=" + bendToFit
            + " weld=" + weld
            + " rims=" + (rims != null ? rims.loops.Count : 0)
            + " openEdges=" + (rims != null ? rims.openEdges : 0)
            + " openChains=" + (rims != null ? rims.openChains : 0)
            + " tunnels=" + field.tunnelPockets
            + " tunnelNodes=" + field.tunnelNodes
            + " emptyPockets=" + field.emptyPockets
            + " openPockets=" + field.openPockets
            + " masked=" + field.maskedNodes
            + " left=" + field.leftNodes
            + " buildMs=" + field.buildMs.ToString("F0")
            + " gatherMs=" + samples.gatherMs.ToString("F0")
            + " rimsMs=" + (rims != null ? rims.buildMs : 0f).ToString("F0")
            + " plane=" + plane.source;

        // Values the seal callback reads.
        float minEdge = field.cell;
        float slab = patchRadius * fitSlabShare;
        float band = patchRadius * fitLayerShare;
        MeshDrawPlane sealPlane = plane;
        MeshPatchField sealField = field;
        float cover = weldCoverShare;

        int rimsSealed = 0, fillFaces = 0, partsCommitted = 0, fallbacks = 0;
        string failReason = "", sealFailReason = "";
        for (int i = 0; i < parts.Count; i++)
        {
            MeshFilter part = parts[i];
            bool takesFill = part == fillPart;
            System.Func<DecimateMeshEdit, int> seal = null;
            if (weld)
                seal = edit => MeshPatchWeld.Seal(edit, sealField, sealPlane, minEdge, slab, band, cover);

            string why;
            // Only the fill part gets the shape. The other parts receive null and take just the
            // seal.
            bool ok = MeshDrawCommit.CommitWith(polyShave, part, takesFill ? shapeBuf : null, seal, out why);
            // The weld figures come from MeshPatchWeld's static last-run fields, so they describe
            // the seal of this part only.
            string weldStats = " cut=" + MeshPatchWeld.lastCut
                + " loopsFound=" + MeshPatchWeld.lastLoopsFound
                + " loopsChosen=" + MeshPatchWeld.lastLoopsChosen
                + " sealed=" + MeshPatchWeld.lastCaps
                + " capTris=" + MeshPatchWeld.lastCapTris
                + " capPoints=" + MeshPatchWeld.lastCapPoints
                + " skipped=" + MeshPatchWeld.lastSkipped
                + (MeshPatchWeld.lastSkipWhy.Length > 0 ? " skipWhy='" + MeshPatchWeld.lastSkipWhy + "'" : "")
                + (MeshPatchWeld.lastSealFail.Length > 0 ? " sealFail='" + MeshPatchWeld.lastSealFail + "'" : "");

            if (!ok && weld && MeshPatchWeld.lastSealFail.Length > 0)
            {
                // The seal failed: add the fill as an overlapping fill instead.
                sealFailReason = MeshPatchWeld.lastSealFail;
                Report("seal dropped part=" + part.name + weldStats + " " + stats);
                var fallback = new MeshDrawShape();
                // The fallback fill goes to the fill part, or to the first part when no fill part
                // exists. It is rebuilt without rims or welds and committed plainly.
                if ((takesFill || (fillPart == null && i == 0))
                    && field.Build(plane, samples, bendToFit, patchRadius * fitReachShare, patchRadius * fitLayerShare, Thickness(), fallback)
                    && MeshDrawCommit.Commit(polyShave, part, fallback, out why))
                {
                    fallbacks++;
                    partsCommitted++;
                    fillFaces += MeshDrawCommit.lastQuads + MeshDrawCommit.lastTris;
                    Report("fallback fill part=" + part.name);
                }
            }
            else if (!ok)
            {
                // Keeps the most recent failure other than "nothing could be added", for the
                // message below.
                if (why != "nothing could be added") failReason = why;
            }
            else
            {
                partsCommitted++;
                rimsSealed += weld ? MeshPatchWeld.lastCaps : 0;
                if (takesFill) fillFaces += MeshDrawCommit.lastQuads + MeshDrawCommit.lastTris;
                Report("part=" + part.name + weldStats + " fill=" + takesFill + " " + stats);
            }
        }

        // Runs whatever the outcome, so the field, samples, welds and plane use are always
        // released after a save.
        DropPatch(false);

        if (partsCommitted == 0)
        {
            // With no reason recorded, the message depends on whether Weld was on.
            Say("Mesh Patch: nothing saved - " + (failReason.Length > 0 ? failReason
                : weld ? "no hole is fully covered by the paint, and the paint is all over scan that is already there"
                : "the patch is empty") + ".");
            Report("nothing saved: " + failReason + " " + stats);
            return;
        }

        patchesSaved++;
        // Only committed seals are added, since rimsSealed counts successful commits only.
        holesSealed += rimsSealed;

        string msg = "Mesh Patch: saved";
        if (rimsSealed > 0)
            msg += " - " + rimsSealed + " hole rim" + (rimsSealed == 1 ? "" : "s") + " sealed edge to edge";
        if (fillFaces > 0)
            msg += (rimsSealed > 0 ? ", " : " - ") + "a fill of " + fillFaces + " faces";
        if (fallbacks > 0)
        {
            msg += " (could not seal: " + sealFailReason + " - added as an overlapping fill instead)";
        }
        else if (weld && rimsSealed == 0 && fillFaces > 0)
        {
            // With Weld on but no seal, openPockets tells whether the gap runs past the paint or
            // the paint covers empty space only.
            msg += " - overlapping the scan (no closed hole under the paint: "
                + (field.openPockets > 0
                    ? "the gap" + (field.openPockets == 1 ? " runs" : "s run") + " out past the paint or the scan's edge"
                    : "the paint is over empty space only")
                + ")";
        }
        Say(msg + ". Ctrl+Z undoes it.");
    }

    public void DropPatch(bool say)
    {
        // wasOpen ensures "patch dropped" is said only when a patch was actually open.
        bool wasOpen = patchOpen;
        patchOpen = false;
        if (field != null) field.Clear();
        if (samples != null) samples.Clear();
        if (drawing)
        {
            drawing = false;
            LockCamera(false);
        }
        if (preview != null) preview.Hide();
        if (capPreview != null) capPreview.Hide();
        welds.Clear();
        // Lets the plane know this patch no longer uses it.
        if (plane != null) plane.EndUse();
        if (say && wasOpen) Say("Mesh Patch: patch dropped.");
    }

    // What the patch did: logged, never drawn over the tool.
    void Report(string what)
    {
        // Stored in lastReport and logged, with commit stats from polyShave appended.
        lastReport = what + " " + MeshDrawCommit.Stats(polyShave);
        Debug.Log("[MeshPatch] " + lastReport);
    }

    void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    // ----- options -----
    public bool bendToFit = true;
    public bool weld = true;
    // A rim loop is welded only when the paint covers at least this share of its points.
    public float weldCoverShare = 0.95f;
    public bool faceOn3Points = true;   // turn the view to face the 3-point plane once it is picked

    // Shares of the brush radius.
    public float cellShare = 0.25f;
    public float dabSpacingShare = 0.25f;
    public float fitReachShare = 1.5f;
    public float fitSlabShare = 3f;
    public float fitLayerShare = 0.5f;
    /// <summary>
    /// The minimum time in seconds between preview rebuilds.
    /// </summary>
    public float previewSeconds = 0.05f;
    public float fallbackRadius = 0.02f;

    public Color patchColor = new Color(1f, 0.62f, 0.3f, 0.8f);
    public Color pickColor = new Color(0.18f, 0.9f, 0.79f, 1f);
    public Color capColor = new Color(0.45f, 0.95f, 0.45f, 0.85f);
    public string lastReport = "";

    /// <summary>
    /// Reused on every build, and reset in SelectWelds, BuildPatch, OpenPatch and DropPatch.
    /// </summary>
    public List<MeshPatchRimLoop> welds = new List<MeshPatchRimLoop>();
    /// <summary>
    /// Shared by the preview and Save. Save rebuilds it before committing, so an old preview shape
    /// is never saved.
    /// </summary>
    private readonly MeshDrawShape shapeBuf = new MeshDrawShape();
    private readonly MeshDrawShape capBuf = new MeshDrawShape();
    // Right mouse presses within one frame are handled by MeshDrawRightClick.
    private readonly MeshDrawRightClick rightClick = new MeshDrawRightClick();
}
