using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Mesh Pen: a pen stroke that you ADD - each drag is swept into a solid tube or strap that
// JOINS the mesh, in the world at the brush width ([ ] sizes it). Commits through Poly Shave,
// so Ctrl+Z undoes a line.
public class MeshPenTool : MonoBehaviour
{
    public AppManager           appManager;
    public Camera               viewCamera;
    public OrbitCamera          orbitCamera;
    public PaintInputBlocker    paintInputBlocker;
    public UIDocument           uiDocument;
    public StatusBarController  statusBar;
    public DecalSettings        brushSettings;     // the shared brush width
    public DecimateBrushTool    polyShave;         // the commit path + Ctrl+Z
    public FocusPlaneToolController focusPlane;    // 3 Points is ONE brush - its plane adopted as ours
    public FaceToolController   faceTool;          // faces the camera on a 3 Points plane, if the user wants
    public MeshPenOptionBar     optionBar;
    public MeshDrawPlane        plane;
    public MeshDrawPreview      preview;
    public MeshDrawOverlay      overlay;
    public ThreePointPick       pick;              // queued 3 Points

    public MeshPenLineShape lineShape;
    public float strapTwist;                         // strap rotation, like the airbrush's TwistAngle

    public const string PrefShape     = "smp.meshpen.shape";
    public const string PrefLineThick = "smp.meshpen.linethick";
    public const string PrefSnap      = "smp.meshpen.snap";
    public const string PrefTwist     = "smp.meshpen.twist";

    // Set in Awake so the gizmo's drag can read the tool even when OnEnable ordering runs
    // before this script's own OnEnable.
    public static MeshPenTool live;

    // True while this brush is the one the left mouse drives. Only then do Shift, Set Depth
    // and the wheel belong to it - the same keys, other brushes.
    public bool active;
    public bool drawing;           // between press and release
    public bool picking3;          // collecting 3 Points
    public int  adoptedStamp;      // last FocusPlaneToolController planeStamp this tool already adopted
    public float lineRadius;       // radius frozen when the line starts - in-stroke size changes stay out
    public bool startSnapped, endSnapped;
    public Vector3 startOffset, endOffset;  // snap gap: touched surface point - plane point
    public MeshFilter linePart;    // the part the line starts on, kept so the commit targets it
    public int linesAdded;
    float nextPreview;
    bool previewDirty;
    bool cameraLocked;
    public float lineThickPercent = 30f;   // strap thickness as a percentage of width
    public bool  snapEnds = true;
    public float twistDegreesPerNotch = 15f;
    public float scrollUnitsPerNotch = 120f;
    public bool faceOn3Points = true;                // Face the camera on a 3 Points plane
    public int    sides = 8;                         // tube / strap end rings
    public float  lineSpacingShare = 0.5f;           // resample step = share of the width
    public int    lineSmoothPasses = 3;
    public float  snapReachWidths = 12f;             // a start/end point snaps to a model this close with it on
    public float  previewSeconds  = 0.05f;
    public float  fallbackRadius  = 0.02f;           // brush width when none is wired
    public float  minScreenStepPx = 2f;              // a drag this short is the same point
    public Color  lineColor = new Color(1f, 0.62f, 0.3f, 0.9f);
    public Color  pickColor = new Color(0.18f, 0.9f, 0.79f, 1f);

    public string lastReport = "";

    public List<Vector3> linePoints = new List<Vector3>();      // the drag, on the plane
    public List<Vector2> lineScreen = new List<Vector2>();      // the drag, as it was dragged

    readonly MeshDrawShape     shapeBuf = new MeshDrawShape();
    readonly MeshDrawRightClick rightClick = new MeshDrawRightClick();

    void Awake()
    {
        // Only a stored 1 means Strap. Any other stored value falls back to Tube.
        lineShape = (MeshPenLineShape)(PlayerPrefs.GetInt(PrefShape, 0) == 1
            ? MeshPenLineShape.Strap : MeshPenLineShape.Round);
        // Stored values are clamped on load too, so an out-of-range preference can never reach the
        // strap gauge.
        lineThickPercent = Mathf.Clamp(PlayerPrefs.GetFloat(PrefLineThick, lineThickPercent), 5f, 100f);
        snapEnds = PlayerPrefs.GetInt(PrefSnap, 1) == 1;
        strapTwist = Mathf.Clamp(PlayerPrefs.GetFloat(PrefTwist, 0f), -90f, 90f);
        live = this;
    }

    void OnDestroy()
    {
        if (live == this) live = null;
    }

    // Shift + scroll twists a strap the way it twists the airbrush - the same modifiers,
    // aimed at the kind of mark. The static is for the gizmo, which only ever sees the rig.
    public static bool StrapTwistWanted()
    {
        MeshPenTool t = live;
        // True only for an active, enabled Strap pen that is not picking points, with the fine
        // modifier held and the spin modifier up. Other brushes keep Shift + scroll otherwise.
        if (t == null || !t.active || !t.isActiveAndEnabled || t.lineShape != MeshPenLineShape.Strap) return false;
        if (t.picking3) return false;
        if (ScreenSpinController.SpinModifierHeld()) return false;
        return ScreenSpinController.FineModifierHeld();
    }

    public void SetTwist(float deg)
    {
        // Wraps any angle into [-90, 90): 100 becomes -80, -95 becomes 85, and exactly 90 comes
        // back as -90. It is then rounded to a tenth of a degree, so 12.34 is stored as 12.3.
        float w = Mathf.Repeat(deg + 90f, 180f) - 90f;
        strapTwist = Mathf.Round(w * 10f) / 10f;
        PlayerPrefs.SetFloat(PrefTwist, strapTwist);
        previewDirty = true;
        if (optionBar != null) optionBar.SyncFromTool();
    }

    void TwistScroll(Vector2 screenPos)
    {
        if (!StrapTwistWanted()) return;
        float wheel = PointerInput.ScrollY();
        if (Mathf.Abs(wheel) < 1e-3f) return;
        // Outside a stroke the wheel over the UI belongs to the UI. During a stroke it always
        // twists.
        if (!drawing && IsPointerOverUI(screenPos)) return;      // the bar scrolls over itself

        // A non-positive scrollUnitsPerNotch would divide by zero, so the raw wheel value is used
        // as notches instead. With 120 units, a wheel of 240 gives 2 notches, which is 30 degrees
        // at 15 per notch.
        float notches = scrollUnitsPerNotch > 1e-3f ? wheel / scrollUnitsPerNotch : wheel;
        SetTwist(strapTwist + notches * twistDegreesPerNotch);
        Say("Mesh Pen: strap twist " + strapTwist.ToString("0") + " deg (0 = flat on the plane, 90 = on edge). Shift + scroll turns it.");
    }

    public void SetActive(bool on)
    {
        // Repeat calls are ignored so the option bar and the intro message only change on a real
        // switch.
        if (active == on) return;
        if (!on)
        {
            // On the way out, the stroke, pick and overlays are cleared before active drops, while
            // the tool still owns them.
            CancelLine();
            picking3 = false;
            if (pick != null) pick.Clear();
            if (overlay != null) overlay.Hide();
            if (preview != null) preview.Hide();
        }

        active = on;
        if (paintInputBlocker != null) paintInputBlocker.meshPenActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (on) { AdoptFocusPlane(); Say(Intro()); }
    }

    string Intro()
    {
        string depth = plane != null && plane.fixedPlane
            ? "Drawing on the 3 Points plane (Facing drops it)."
            : "Drawing on a plane facing you - the first press sets its depth, right click moves it (3 Points sets a fixed plane).";
        return "Mesh Pen: drag to add a " + (lineShape == MeshPenLineShape.Strap ? "strap" : "tube")
             + " as wide as the brush ([ ] sizes it). Start / end on the model to join it. Shift = straight"
             + (lineShape == MeshPenLineShape.Strap ? ", Shift + scroll twists the strap (" + strapTwist.ToString("0") + " deg)" : "")
             + ". " + depth;
    }

    public void SetLineShape(MeshPenLineShape s)
    {
        lineShape = s;
        PlayerPrefs.SetInt(PrefShape, s == MeshPenLineShape.Strap ? 1 : 0);
        if (optionBar != null) optionBar.SyncFromTool();
    }

    public void SetLineThick(float pct)
    {
        lineThickPercent = Mathf.Clamp(Mathf.Round(pct), 5f, 100f);
        PlayerPrefs.SetFloat(PrefLineThick, lineThickPercent);
    }

    public void SetSnapEnds(bool on)
    {
        snapEnds = on;
        PlayerPrefs.SetInt(PrefSnap, on ? 1 : 0);
    }

    // ---- brush width --------------------------------------------------------

    public float BrushRadius()
    {
        return brushSettings != null && brushSettings.radius > 0f ? brushSettings.radius : fallbackRadius;
    }

    // ---- plane + depth ------------------------------------------------------

    // 3 Points is owned by Focus: its modal pick ends by handing us the three world points.
    // Adopted once per result; after that Facing is the way back to camera-facing.
    public void AdoptFocusPlane()
    {
        if (focusPlane == null)
            focusPlane = FindObjectOfType<FocusPlaneToolController>(true);
        // planeStamp identifies one Focus result. A stamp equal to adoptedStamp, or fewer than
        // three points, means nothing new, so the running line is never cancelled twice for the
        // same plane.
        if (focusPlane == null || focusPlane.planeStamp == adoptedStamp
            || focusPlane.lastPoints.Count < 3) return;
        adoptedStamp = focusPlane.planeStamp;

        CancelLine();
        Camera cam = Cam();
        // The camera position tells SetThreePoints which side of the plane faces the viewer.
        // Without a camera, a point just off the Focus normal stands in for it.
        Vector3 toward = cam != null ? cam.transform.position : focusPlane.lastCenter + focusPlane.lastNormal;
        if (plane.SetThreePoints(focusPlane.lastPoints[0], focusPlane.lastPoints[1], focusPlane.lastPoints[2],
                toward, focusPlane.lastNormal, "Focus 3 Points"))
        {
            Debug.Log("[MeshPen] plane from Focus 3 Points center=" + plane.origin.ToString("F4") + " normal=" + plane.normal.ToString("F3"));
            if (active) Say("Mesh Pen: drawing on the 3 Points plane - every line lands on it, whatever way the camera turns.");
        }
    }

    public void Start3Points()
    {
        CancelLine();
        picking3 = true;
        if (pick != null) pick.Clear();
        Say("Mesh Pen: click 3 points on the model - you will draw on the plane through them. Esc cancels.");
    }

    public void UseFacing()
    {
        CancelLine();
        picking3 = false;
        if (pick != null) pick.Clear();
        plane.ClearPlane();
        Say("Mesh Pen: Facing - each line is drawn on a plane facing you through the point you press on.");
    }

    // ---- brush --------------------------------------------------------------

    public GameObject CurrentModel()
    {
        return appManager != null && appManager.modelImporter != null ? appManager.modelImporter.currentModel : null;
    }

    public bool CanEditNow()
    {
        if (appManager == null || CurrentModel() == null) return false;
        return appManager.currentState == AppManager.AppState.Painting
            || appManager.currentState == AppManager.AppState.Viewing;
    }

    public Camera Cam()
    {
        if (viewCamera == null && orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    // ---- input --------------------------------------------------------------

    void Update()
    {
        if (!active) return;

        // When tools are dormant or the app is in a state where editing is not allowed, any stroke
        // in progress is dropped rather than finished.
        if ((paintInputBlocker != null && paintInputBlocker.ToolsDormant) || !CanEditNow())
        {
            CancelLine();
            if (overlay != null) overlay.Hide();
            return;
        }

        Camera cam = Cam();
        if (cam == null || plane == null) return;

        AdoptFocusPlane();

        Keys();

        if (!PointerInput.HasDevice()) return;
        Vector2 screenPos = PointerInput.Position();

        Vector2 depthClick;
        // Right-click depth is ignored while picking points or mid-stroke, so the plane cannot
        // shift under a line being drawn.
        if (rightClick.Poll(screenPos, out depthClick) && !picking3 && !drawing)
            SetDepthAt(depthClick);

        if (picking3)
        {
            UpdatePick(screenPos);
            return;
        }

        TwistScroll(screenPos);

        if (pick != null && pick.overlay != null && pick.overlay.shown) pick.overlay.Hide();

        bool camRotating = orbitCamera != null
            && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);

        if (PointerInput.WasPressedThisFrame() && !drawing)
        {
            if (!camRotating
                && (orbitCamera == null || !orbitCamera.IsInMagicArea(screenPos))
                && !IsPointerOverUI(screenPos))
                BeginLine(screenPos);
        }
        else if (drawing)
        {
            // Orbiting mid-stroke drops the line, because its points were taken against the
            // earlier view.
            if (camRotating)
                CancelLine();
            else if (PointerInput.IsPressed())
                DragLine(screenPos);
            else
                EndLine(screenPos);
        }

        if (previewDirty && Time.unscaledTime >= nextPreview) RefreshPreview();
        // Between strokes the Facing plane keeps turning to face the camera at its depth. During a
        // drag it stays put so the points share one plane.
        if (!drawing) plane.FaceAtDepth(cam);

        DrawOverlay(screenPos);
    }

    void Keys()
    {
        bool typing = orbitCamera != null && orbitCamera.keyboardNav != null
            && orbitCamera.keyboardNav.IsTextInputFocused();
        var kb = UnityEngine.InputSystem.Keyboard.current;
        if (kb == null || typing) return;

        // Esc backs out one level per press: the stroke, then point picking, then the fixed plane,
        // then the depth.
        if (kb.escapeKey.wasPressedThisFrame)
        {
            if (drawing) { CancelLine(); Say("Mesh Pen: line dropped."); return; }
            if (picking3) { picking3 = false; if (pick != null) pick.Clear(); Say("Mesh Pen: 3 Points cancelled."); return; }
            if (plane.fixedPlane) { UseFacing(); return; }
            if (plane.hasDepth)
            {
                plane.ClearDepth();
                Say("Mesh Pen: depth forgotten - the next press sets it again.");
                return;
            }
        }

        if (kb.backspaceKey.wasPressedThisFrame && picking3 && pick != null && pick.Count > 0)
        {
            pick.RemoveLast();
            Say("Mesh Pen: point " + (pick.Count + 1) + " taken back.");
        }
    }

    static bool ShiftHeld()
    {
        var kb = UnityEngine.InputSystem.Keyboard.current;
        return kb != null && kb.shiftKey.isPressed;
    }

    // ---- 3 Points: clicks on the model define the plane ---------------------

    void UpdatePick(Vector2 screenPos)
    {
        if (pick == null) { picking3 = false; return; }
        if (overlay != null) overlay.Hide();

        pick.UpdateHover(screenPos);
        pick.Draw(pickColor, false, Vector3.zero, Vector3.zero);   // nothing follows the cursor yet

        // A press over a blocking element, or one that misses the model, adds no point.
        if (!PointerInput.WasPressedThisFrame() || pick.PointerBlocked(screenPos)) return;
        RaycastHit hit;
        if (!pick.Raycast(screenPos, out hit)) return;

        pick.Add(hit.point, hit.normal, hit.collider != null ? hit.collider.transform : null);
        if (!pick.Full) { Say("Mesh Pen: point " + pick.Count + " of 3."); return; }

        Camera cam = Cam();
        bool done = plane.SetThreePoints(pick.points[0], pick.points[1], pick.points[2],
            cam != null ? cam.transform.position : Vector3.zero, pick.AverageNormal(), "3 Points");
        pick.Clear();
        picking3 = false;
        // The pick is cleared and picking ends even when the points fail to make a plane, so the
        // user starts over from scratch.
        if (!done) { Say("Mesh Pen: those points made no plane - try 3 points further apart."); return; }

        if (faceOn3Points)
        {
            if (faceTool == null) faceTool = FindObjectOfType<FaceToolController>(true);
            if (faceTool != null) faceTool.FacePlane(plane.origin, plane.normal);
        }

        Debug.Log("[MeshPen] plane from 3 Points center=" + plane.origin.ToString("F4") + " normal=" + plane.normal.ToString("F3"));
        Say("Mesh Pen: drawing on the plane through your 3 points. Reset Camera (Focus) puts the view back; the plane stays.");
    }

    // ---- depth --------------------------------------------------------------

    // No plane and no depth yet: the first press sets the depth, at the model point it
    // was pressed on, and that first stroke gets added.
    void EnsurePlaneAt(Vector2 screenPos)
    {
        if (plane.hasPlane) return;
        Camera cam = Cam();
        // A depth left from an earlier Facing stroke is reused: FaceAtDepth succeeds and the press
        // does not reset the depth.
        if (plane.FaceAtDepth(cam)) return;      // left over from a Facing stroke
        Vector3 at;
        DepthPointAt(screenPos, out at);
        plane.SetDepth(at);
        plane.FaceAtDepth(cam);
        Debug.Log("[MeshPen] depth set by first press at=" + at.ToString("F4"));
    }

    // The point a camera ray at this pixel goes through first: the model when it has one
    // (this brush presses on what it draws on), else the orbit pivot.
    public bool DepthPointAt(Vector2 screenPos, out Vector3 at)
    {
        Camera cam = Cam();
        RaycastHit hit;
        // Returns true only for a model hit. Otherwise the point is the orbit pivot, or 2 units in
        // front of the camera.
        if (RaycastModel(screenPos, out hit)) { at = hit.point; return true; }
        if (orbitCamera != null && orbitCamera.target != null) at = orbitCamera.target.position;
        else at = cam.transform.position + cam.transform.forward * 2f;
        return false;
    }

    // Right click in Mesh Pen = set the depth where the button is. Any later right click
    // moves it again; Esc forgets it. Nothing here moves the camera.
    public void SetDepthAt(Vector2 screenPos)
    {
        if (IsPointerOverUI(screenPos)) return;
        if (plane.fixedPlane)
        {
            Say("Mesh Pen: on the 3 Points plane the depth is fixed - press Facing to set your own with a right click.");
            return;
        }
        Vector3 at;
        bool onModel = DepthPointAt(screenPos, out at);
        plane.SetDepth(at);
        Debug.Log("[MeshPen] depth set by right click at=" + at.ToString("F4") + " onModel=" + onModel);
        Say("Mesh Pen: depth set " + (onModel ? "at the model point you clicked" : "at the orbit pivot (no model under the click)")
            + " - lines are drawn at this distance. Right click again to move it, Esc forgets it.");
    }

    // Wear aware - a punched-through hole is not the point you drag along.
    public bool RaycastModel(Vector2 screenPos, out RaycastHit hit)
    {
        hit = default(RaycastHit);
        Camera cam = Cam();
        if (cam == null) return false;
        Ray ray = cam.ScreenPointToRay(screenPos);
        int mask = OrientationGizmo.PaintRaycastMask();

        // With submesh visibility wired, hidden geometry is skipped, so the ray passes through
        // holes.
        if (pick != null && pick.submeshVisibility != null)
            return pick.submeshVisibility.RaycastVisible(ray, float.PositiveInfinity, mask, out hit);
        return Physics.Raycast(ray, out hit, float.PositiveInfinity, mask);
    }

    // The drag point on the working plane under this pixel.
    bool PlanePoint(Vector2 screenPos, out Vector3 p)
    {
        Camera cam = Cam();
        p = Vector3.zero;
        return cam != null && plane.Raycast(cam.ScreenPointToRay(screenPos), out p);
    }

    void LockCamera(bool on)
    {
        // blockInput is only written on a real change, so calling this every cancel leaves the
        // orbit camera alone otherwise.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    void DrawOverlay(Vector2 screenPos)
    {
        if (overlay == null) return;
        Camera cam = Cam();
        bool overUi = IsPointerOverUI(screenPos);
        float radius = drawing ? lineRadius : BrushRadius();

        Vector3 centre = Vector3.zero, right = Vector3.right, up = Vector3.up;
        bool onPlane = false;
        if (!overUi)
        {
            if (plane.hasPlane)
            {
                onPlane = PlanePoint(screenPos, out centre);
                right = plane.u;
                up = plane.v;
            }
            else
            {
                // No plane yet: the ring sits where a first press would put the brush -
                // on the model in front, else on the pivot plane the next press would use.
                RaycastHit hit;
                if (RaycastModel(screenPos, out hit)) { centre = hit.point; onPlane = true; }
                else if (orbitCamera != null && orbitCamera.target != null)
                {
                    Plane pivot = new Plane(-cam.transform.forward, orbitCamera.target.position);
                    Ray ray = cam.ScreenPointToRay(screenPos);
                    float dist;
                    if (pivot.Raycast(ray, out dist)) { centre = ray.GetPoint(dist); onPlane = true; }
                }
                right = cam.transform.right;
                up = cam.transform.up;
            }
        }

        // The outline of the three points is drawn only for a fixed plane.
        List<Vector3> outline = plane.fixedPlane ? plane.points : null;
        overlay.gaugeOn = lineShape == MeshPenLineShape.Strap;
        // The gauge is the full strap thickness: radius 0.02 at 30% gives 0.04 * 0.3 = 0.012.
        overlay.gaugeThickness = radius * 2f * lineThickPercent * 0.01f;
        overlay.gaugeTwistDegrees = lineShape == MeshPenLineShape.Strap ? strapTwist : 0f;
        overlay.Show(cam, outline, onPlane, centre, radius, right, up,
                     drawing ? lineScreen : null, false);
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Screen y runs up from the bottom and the panel's y runs down, so y is flipped before the
        // pick.
        Vector2 p = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(p) != null;
    }

    // ---- preview + commit ---------------------------------------------------

    void RefreshPreview()
    {
        previewDirty = false;
        // Preview rebuilds are spaced by at least previewSeconds of unscaled time, so they keep
        // running when timeScale is 0.
        nextPreview  = Time.unscaledTime + previewSeconds;
        if (preview == null) return;

        if (drawing && BuildLine(false, shapeBuf))
            preview.Show(shapeBuf, lineColor);
        else
            preview.Hide();
    }

    // ---- the drag -----------------------------------------------------------

    void BeginLine(Vector2 screenPos)
    {
        EnsurePlaneAt(screenPos);

        Vector3 first;
        if (!PlanePoint(screenPos, out first))
        {
            Say("Mesh Pen: the plane is edge-on to the camera here - turn the view toward it (or press Facing).");
            // The plane's use is ended on this early exit as well, matching EndLine and
            // CancelLine.
            plane.EndUse();
            return;
        }

        drawing = true;
        // The radius is frozen here, so resizing the brush mid-drag does not change this line, its
        // preview or its snap reach.
        lineRadius = BrushRadius();
        linePoints.Clear();
        lineScreen.Clear();
        linePoints.Add(first);
        lineScreen.Add(screenPos);

        linePart = null;
        // linePart is reset first because SnapAt only fills it when it is null. Otherwise the
        // previous line's part would be reused.
        startSnapped = SnapAt(screenPos, first, out startOffset, ref linePart);
        endSnapped = false;
        endOffset = Vector3.zero;

        LockCamera(true);
        previewDirty = true;
    }

    bool SnapAt(Vector2 screenPos, Vector3 planeP, out Vector3 off, ref MeshFilter part)
    {
        off = Vector3.zero;
        if (!snapEnds) return false;
        RaycastHit hit;
        if (!RaycastModel(screenPos, out hit)) return false;
        Vector3 delta = hit.point - planeP;
        // The reach is snapReachWidths full widths. With 12 widths and lineRadius 0.02 the reach
        // is 12 * 0.04 = 0.48. A surface hit farther from the plane point than this leaves the end
        // unjoined.
        if (delta.magnitude > snapReachWidths * lineRadius * 2f) return false;
        off = delta;
        // Only the first part found is kept. The start sets it, and the end can only fill it when
        // the start touched nothing.
        if (part == null && hit.collider != null)
            part = hit.collider.GetComponent<MeshFilter>();
        return true;
    }

    void DragLine(Vector2 screenPos)
    {
        // Moves shorter than minScreenStepPx (compared squared, so 2 px gives 4) add no point.
        // This keeps near-duplicate points out of the line.
        if ((screenPos - lineScreen[lineScreen.Count - 1]).sqrMagnitude < minScreenStepPx * minScreenStepPx) return;

        Vector3 p;
        if (!PlanePoint(screenPos, out p)) return;
        linePoints.Add(p);
        lineScreen.Add(screenPos);
        previewDirty = true;
    }

    void EndLine(Vector2 screenPos)
    {
        Vector3 p;
        // Release adds the final point only when it is more than half a pixel (0.25 squared) from
        // the last kept one, so the release spot is not added twice.
        if ((screenPos - lineScreen[lineScreen.Count - 1]).sqrMagnitude > 0.25f && PlanePoint(screenPos, out p))
        {
            linePoints.Add(p);
            lineScreen.Add(screenPos);
        }
        // The end snap is tested against the last plane point kept, which may be an earlier drag
        // point when the release spot fell off the plane.
        endSnapped = SnapAt(screenPos, linePoints[linePoints.Count - 1], out endOffset, ref linePart);

        // Shift is read at release, so holding it when letting go turns the whole drag into a
        // first-to-last straight line.
        bool straight = ShiftHeld();
        // drawing is cleared before AddLine so that a refused or too-short line still ends the
        // stroke. The lists are only emptied after AddLine, because BuildLine reads them.
        drawing = false;
        LockCamera(false);
        if (preview != null) preview.Hide();

        AddLine(straight);

        linePoints.Clear();
        lineScreen.Clear();
        plane.EndUse();
    }

    public void CancelLine()
    {
        LockCamera(false);
        if (!drawing) return;
        drawing = false;
        linePoints.Clear();
        lineScreen.Clear();
        if (preview != null) preview.Hide();
        plane.EndUse();
    }

    // Straight: first point to last. Bent into one line: the drag, smoothed. Swept into a
    // solid. False when the line is too short to hold one.
    public bool BuildLine(bool straight, MeshDrawShape into)
    {
        into.Clear();
        if (linePoints.Count < 1) return false;

        List<Vector3> centre = straight
            ? new List<Vector3> { linePoints[0], linePoints[linePoints.Count - 1] }
            : linePoints;

        float diameter = lineRadius * 2f;
        // A centre line shorter than the brush radius (half the diameter) builds nothing. AddLine
        // reports this case as too short.
        if (MeshPenLine.Length(centre) < diameter * 0.5f) return false;

        // Resample step is diameter times lineSpacingShare, so with radius 0.02 and share 0.5 the
        // step is 0.02. The 1e-6 floor keeps a zero width from giving a zero step.
        List<Vector3> dense = MeshPenLine.Resample(centre, Mathf.Max(1e-6f, diameter * lineSpacingShare));
        // A straight line is only two resampled ends, so it is never smoothed and stays straight.
        if (!straight) MeshPenLine.Smooth(dense, lineSmoothPasses);

        // A touched end stays where it was touched, the snap gap blended ALONG the whole line.
        // In the air the line keeps the plane's depth.
        if (startSnapped || endSnapped)
        {
            // The floor on the length stops a division by zero when the resampled line collapses
            // to a single spot.
            float total = Mathf.Max(1e-12f, MeshPenLine.Length(dense));
            float run = 0f;
            for (int i = 0; i < dense.Count; i++)
            {
                if (i > 0) run += Vector3.Distance(dense[i - 1], dense[i]);
                // Each point takes a share of the snap gap in proportion to the arc length run so
                // far. With a 4-unit line, a point 1 unit along moves by 75% of startOffset plus
                // 25% of endOffset, so each touched end lands exactly on its surface point.
                dense[i] += Vector3.Lerp(startOffset, endOffset, run / total);
            }
        }

        float thickness = lineShape == MeshPenLineShape.Strap
            ? diameter * lineThickPercent * 0.01f : 0f;
        return MeshPenLine.Build(dense, plane.normal, lineShape, lineRadius, thickness, sides,
            lineShape == MeshPenLineShape.Strap ? strapTwist : 0f, into);
    }

    void AddLine(bool straight)
    {
        if (!BuildLine(straight, shapeBuf))
        {
            Say("Mesh Pen: line too short - drag further than the brush width.");
            return;
        }

        // With no part touched at the start or end, the commit goes to the part nearest the line's
        // bounds centre.
        MeshFilter part = linePart != null ? linePart : MeshDrawCommit.NearestPart(CurrentModel(), shapeBuf.WorldBounds().center);
        string refused;
        if (!MeshDrawCommit.Commit(polyShave, part, shapeBuf, out refused))
        {
            Say("Mesh Pen: nothing added - " + refused + ".");
            Report("line refused: " + refused);
            return;
        }

        linesAdded++;
        Report("line part=" + part.name + " shape=" + lineShape + " radius=" + lineRadius.ToString("G4") + " pts=" + linePoints.Count
            + " twist=" + strapTwist.ToString("0.#") + " straight=" + straight + " snapStart=" + startSnapped + " snapEnd=" + endSnapped + " plane=" + plane.source);
        Say("Mesh Pen: " + (lineShape == MeshPenLineShape.Strap ? "strap" : "tube") + " added to " + part.name + " (" + MeshDrawCommit.lastPoints + " points, "
            + (MeshDrawCommit.lastQuads + MeshDrawCommit.lastTris) + " faces"
            + (startSnapped || endSnapped ? ", " + ((startSnapped ? 1 : 0) + (endSnapped ? 1 : 0)) + " end joined" : "")
            + "). Ctrl+Z undoes it.");
    }

    void Report(string what)
    {
        lastReport = what + " " + MeshDrawCommit.Stats(polyShave);
        Debug.Log("[MeshPen] " + lastReport);
    }

    void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
