using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Outline selection over the model: lasso, rectangle, ellipse or polygon. The drag and every stored
/// selection are drawn on a transparent UI overlay above the canvas, so drawing a selection never
/// changes a pixel of the paint layer. SetActive turns the tool on and off.
/// </summary>
public class SelectionTool : MonoBehaviour
{
    public enum ShapeMode
    {
        Lasso,
        Rectangle2D,
        Polygon,
        Ellipse
    }

    [Header("Shape")]
    public ShapeMode shapeMode = ShapeMode.Rectangle2D;
    /// Shape when the tool switches on.
    public ShapeMode startShapeMode = ShapeMode.Rectangle2D;

    [Header("Selection Mask")]
    public bool polySelect = true; // false = plain screen-space selection, no polygon pick
    public const string PolySelectPrefKey = "smp.selection.polys";
    public SelectionPolyGather polyGather;

    [Header("Selection Bevel")]
    public SelectionBevel bevel;

    [Header("Selection Actions")]
    public SelectionActions actions;

    [Header("Selection Drag")]
    public SelectionMover mover;

    [Header("Menus")]
    public SelectionModeBar modeBar;
    public HierarchicalPopupMenu menu;
    public AppManager appManager;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public UIDocument uiDocument;
    public PaintInputBlocker paintInputBlocker;
    public SelectionStore store;
    public SelectionCollapser collapser;
    public SelectionNames names;
    public SelectionMask selectionMask;

    [Header("Selection Moves")]
    public SelectionEscapeDrop escapeDrop;
    public SelectionPicker picker;

    [Header("Save")]
    public SelectionSaveController saveDialog;

    [Header("Outline")]
    public SelectionOutline outline;
    public bool shapeHiddenNow;
    public bool showHandles;

    [Header("Dashes / Ants")]
    public float dashPx = 6f;                  // dash length in screen px
    public float gapPx = 4f;                   // gap in screen px
    public bool marchingAnts = true;           // outlines crawl - phase animated from unscaledTime
    public float antsSpeedPx = 12f;            // travel per second

    [Header("Only a Selection Toggles Shapes")]
    // Outside the tool, screen-space selections are hidden while the outline wants the view
    public bool hideShapeOutsideTool = true;

    [Header("Seed Remove")]
    public Color removeRingColor = new Color(1f, 0.35f, 0.3f, 1f); // the picker's ring while it REMOVES

    [Header("Empty Lasso")]
    public bool singleSelection = true;        // a fresh selection replaces the previous ones
    public bool emptyLassoSelectsNothing = true; // lasso over empty space selects NOTHING - it does not select the whole model

    [Header("Empty Shape")]
    public bool emptyShapeSelectsNothing = true; // a shape over empty space selects nothing

    [Header("Ellipse")]
    public float ellipseSpacingPx = 4f;        // point spacing along the ellipse

    [Header("Right Click")]
    public float rightClickSlopPx = 5f;        // a right-drag for orbit moves FAR more than this

    [Header("Outline")]
    public Color outlineColor = new Color(0.45f, 0.95f, 0.5f, 1f); // replaced by the tool group tint on every draw
    public float lineWidthPx = 1f;             // 1..5 - thin so the stroke never hides the mesh
    public float handleGap = 6f;               // gap between outline and handle bar

    [Header("Lasso")]
    public float minLassoPoints = 3f;
    public float lassoSpacingPx = 2f;

    // ----------------------------------------------------------------- State
    public SelectionCoverage coverage;
    public SelectionPolygonBuilder polygon;
    public Vector2 polyCursor;
    public bool swallowPress;
    public SelectionData rightArmed;
    public Vector2 rightPressPos;
    public bool toolActive;
    public bool drawing;
    public StatusBarController statusBar;

    // ----------------------------------------------------------------- Private
    public List<Vector2> lasso = new List<Vector2>();
    private bool handlesDirty = true;
    public List<SelectionHandle> handles = new List<SelectionHandle>();
    private readonly List<List<Vector2>> projected = new List<List<Vector2>>();
    private readonly List<bool> projectedDashed = new List<bool>();
    // Where a right/middle press started while building a polygon - a small movement between
    // down and up is still a click (close), a larger one is a pan/rotate.
    private Vector2 polyOtherPress = new Vector2(-9999, -9999);
    private VisualElement overlay;
    private VisualElement handleLayer;
    private bool builtUI;
    private GameObject handleHost;
    private Vector2 rectStart;
    private Vector2 rectEnd;

    /// Binds the UI document, reads the saved line width and starts in the configured shape.
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (viewCamera == null) { viewCamera = Camera.main; }

        // The saved width is clamped to the same 1 to 5 px range SetLineWidth uses.
        lineWidthPx = Mathf.Clamp(
            UserPreferences.GetSelectionLineWidth(1f), 1f, 5f);

        shapeMode = startShapeMode;
        EnsureHelpers();

        // Any change to the store marks the handles for rebuild on the next Update, since handles
        // are made one per stored selection.
        if (store != null) { store.OnChanged += () => handlesDirty = true; }
    }

    /// Turns the tool on or off.
    public void SetActive(bool on)
    {
        // The earlier state is kept so the OFF branch acts only on a real on-to-off change. A
        // repeated SetActive(false) does not touch the camera flag or the mover.
        bool wasOn = toolActive;
        toolActive = on;
        if (paintInputBlocker != null) { paintInputBlocker.selectionToolActive = on; }
        // Select owns LMB - keep OrbitCamera's plain-left rotate off WHILE it is
        // on, or a click that misses a shape reads as free space and the
        // model starts spinning. Restored in the OFF branch.
        if (orbitCamera != null)
        {
            if (on)
            {
                orbitCamera.suppressPlainLeftRotate = true;
            }
            else if (wasOn && !OtherToolWantsLeftDrag())
            {
                // Leave the flag alone while another active tool still wants LMB-drag.
                orbitCamera.suppressPlainLeftRotate = false;
            }
        }

        if (!on)
        {
            drawing = false;
            lasso.Clear();
            rightArmed = null;
            if (menu != null && menu.IsOpen()) { menu.Close("tool off"); }
        }

        // Drop a floating move only when the tool actually switches off.
        if (!on && wasOn && mover != null && mover.IsFloating)
        {
            mover.Drop();
        }
        if (!on && picker != null) { picker.ToolOff(); }
        // Only a real off-to-on change resets the shape. Calling SetActive(true) again keeps the
        // shape the user picked.
        if (on && !wasOn)
        {
            shapeMode = startShapeMode;
            drawing = false;
            lasso.Clear();
        }

        // The mode bar is shown only while Select is on.
        if (modeBar != null)
        {
            modeBar.SetShown(on);
            if (on) { modeBar.Refresh(); }
        }
        RequestRepaint();
    }

    // ----------------------------------------------------------------- UI

    public void SetShapeMode(ShapeMode m)
    {
        drawing = false;
        lasso.Clear();
        shapeMode = m;
        // A new shape ends any armed pick - or the next drag on canvas selects against a shape nobody can see
        if (picker != null && picker.IsPicking)
        {
            // The pick is ended by switching to None.
            picker.SetMode(SelectionPicker.PickMode.None);
        }

        // The shape is saved as its enum index. Reordering ShapeMode changes what saved values
        // mean.
        UserPreferences.SaveSelectionShapeMode((int)m);

        if (modeBar != null) { modeBar.Refresh(); }
        RequestRepaint();
    }

    /// <summary>
    /// Creates the coverage and polygon helpers on this object if they are missing, so callers can
    /// use them without null checks.
    /// </summary>
    void EnsureHelpers()
    {
        if (coverage == null) { coverage = GetComponent<SelectionCoverage>(); }
        // The first line reuses an existing helper on this object, and a new one is added only
        // when none exists.
        if (coverage == null) { coverage = gameObject.AddComponent<SelectionCoverage>(); }
        if (polygon == null) { polygon = GetComponent<SelectionPolygonBuilder>(); }
        if (polygon == null) { polygon = gameObject.AddComponent<SelectionPolygonBuilder>(); }
    }

    public List<Vector2> EllipsePoints(Vector2 center, Vector2 edge)
    {
        float rx = Mathf.Abs(edge.x - center.x);
        float ry = Mathf.Abs(edge.y - center.y);
        // With Shift held, both radii take the larger one. A 40x10 drag becomes a circle of radius
        // 40.
        if (PointerInput.ShiftHeld()) { rx = ry = Mathf.Max(rx, ry); } // Shift = a circle
        // The last two arguments look like a minimum and maximum point count, 24 and 256, so small
        // ellipses stay round and large ones stay bounded.
        return SelectionEllipse.Points(center, rx, ry, ellipseSpacingPx, 24, 256);
    }

    /// True when a shape would enclose no model - the empty-shape policy asks before making one.
    public bool ShapeIsEmpty(List<Vector2> pts)
    {
        // With the policy off, no shape counts as empty and the coverage test is skipped.
        if (!emptyShapeSelectsNothing) { return false; }
        EnsureHelpers();
        return !coverage.AnyModelInside(pts, viewCamera);
    }

    // ----------------------------------------------------------------- Poly select

    public void LoadPolySelect()
    {
        // A missing key reads as 1, so polygon selection is on by default.
        polySelect = UnityEngine.PlayerPrefs.GetInt(PolySelectPrefKey, 1) == 1;
    }

    public void SetPolySelect(bool on)
    {
        polySelect = on;
        UnityEngine.PlayerPrefs.SetInt(PolySelectPrefKey, on ? 1 : 0);
        // Saving immediately keeps the setting if the app exits without a clean shutdown.
        UnityEngine.PlayerPrefs.Save();
    }

    /// Selects WHOLE POLYGONS touched by the shape and writes them into the pick mask.
    /// Returns false to fall back to a plain screen-space selection.
    public bool PolySelectShape(List<Vector2> pts)
    {
        // The mask, the point list or the layer manager being missing returns false so the caller
        // can fall back. An empty hit returns true, because that is a definite "select nothing".
        if (selectionMask == null || pts == null || pts.Count < 3) { return false; }
        if (polyGather == null) { polyGather = GetComponent<SelectionPolyGather>(); }
        if (polyGather == null) { polyGather = gameObject.AddComponent<SelectionPolyGather>(); }
        if (polyGather.viewCamera == null) { polyGather.viewCamera = viewCamera; }
        if (polyGather.paintEngine == null) { polyGather.paintEngine = selectionMask.paintEngine; }
        if (polyGather.layerManager == null) { polyGather.layerManager = selectionMask.layerManager; }
        LayerManager layerManager = selectionMask.layerManager;
        if (layerManager == null) { return false; }

        var cages = polyGather.Gather(pts, selectionMask.throughAll);
        if (cages == null) { return false; }
        // A shape touching no polygons still counts as handled, so no screen-space fallback is
        // made over empty space.
        if (cages.Count == 0) { EmptyShapeDeselect(); return true; }      // nothing hit - select nothing
        // It WORKED - only now clear what it is replacing.
        BeginNewSelection();
        if (store != null) { store.Clear(); }
        selectionMask.ClearPicks();
        List<RenderTexture> targets = selectionMask.BeginPickWrite();
        // If pick writing cannot start at this point, the old selection is already gone and false
        // still triggers the screen-space fallback.
        if (targets == null) { return false; }
        for (int ci = 0; ci < cages.Count; ci++)
        {
            SelectionPolyGather.PartTris pt = cages[ci];
            int subCount = pt.mesh.subMeshCount;
            // One slot per submesh, and only the hit submesh is filled. The other slots stay null
            // for FillComponentMask.
            List<int>[] toMark = new List<int>[subCount];
            toMark[pt.submesh] = pt.verts;
            layerManager.FillComponentMask(pt.rend, pt.mesh, toMark, targets);
        }
        selectionMask.EndPickWrite(targets, false, false);
        Say(polyGather.lastTris.ToString() + " polygons selected ("
            + (selectionMask.throughAll ? "All" : "Front") + ").");
        return true;
    }

    public void EmptyShapeDeselect()
    {
        // Over NOTHING - the drag selects nothing, and the click deselects.
        bool had = HasSelection();
        DeselectAfterClickOff();
        if (had) { Say("Nothing inside - selection cleared."); }
    }

    static List<Vector2> RectPoints(Vector2 a, Vector2 b)
    {
        // The rectangle is normalised, so dragging in any direction gives the same four corners in
        // a fixed order.
        float minX = Mathf.Min(a.x, b.x), maxX = Mathf.Max(a.x, b.x);
        float minY = Mathf.Min(a.y, b.y), maxY = Mathf.Max(a.y, b.y);
        var r = new List<Vector2>();
        r.Add(new Vector2(minX, minY)); r.Add(new Vector2(maxX, minY));
        r.Add(new Vector2(maxX, maxY)); r.Add(new Vector2(minX, maxY));
        return r;
    }

    /// <summary>A screen-space rectangle selection from two corners - no ray casts.</summary>
    public SelectionData CreateRectSelection(Vector2 a, Vector2 b)
    {
        if (store == null) { return null; }
        BeginNewSelection();
        var d = new SelectionData();
        // kind 1 is the value both screen-space constructors set, and CreateSelection leaves it at
        // its default.
        d.kind = 1;
        // A NEW name every time - overlapping selections read apart at a glance.
        d.name = names != null ? names.PickName(store) : "Incredible";
        d.screenPoints = RectPoints(a, b);
        store.Add(d);
        return d;
    }

    /// <summary>Another tool is already using a left-button drag - Select must not take it.</summary>
    bool OtherToolWantsLeftDrag()
    {
        if (paintInputBlocker == null) { return false; }
        return paintInputBlocker.regionFillToolActive
            || paintInputBlocker.lassoToolActive
            || paintInputBlocker.eraserLassoActive
            || paintInputBlocker.pointerToolActive;
    }

    public void SetLineWidth(float px)
    {
        // 1..5 - thin enough that the stroke never hides the mesh.
        lineWidthPx = Mathf.Clamp(px, 1f, 5f);
        RequestRepaint();
    }

    // ----------------------------------------------------------------- Input

    void Update()
    {
        // Nothing runs until the overlay exists, because repaint and the pointer-over-UI test
        // depend on the panel.
        if (!builtUI) { TryBuildUI(); if (!builtUI) { return; } }
        if (viewCamera == null) { viewCamera = Camera.main; }

        if (handlesDirty) { RebuildHandles(); }

        bool modelUp = appManager == null || appManager.currentState == AppManager.AppState.Painting
            || appManager.currentState == AppManager.AppState.Viewing;

        // The popup's open state decides BEFORE the press lands, and the press that CLOSES
        // it is swallowed for the whole drag.
        UpdateMenuSwallow();

        // While a press is being swallowed, outlines still update and draw, but no input reaches
        // the tool.
        if (swallowPress)
        {
            rightArmed = null;
            UpdateHandlesAndOutlines(modelUp);
            RequestRepaint();
            return;
        }
        else if (toolActive && modelUp)
        {
            // The keys are handled in the order Esc, Enter, Backspace. The first one that acts
            // consumes the frame, so the drag and right-click code do not see that frame.
            if (HandleEscape())
            {
                UpdateHandlesAndOutlines(modelUp);
                RequestRepaint();
                return;
            }
            if (HandleEnter())
            {
                UpdateHandlesAndOutlines(modelUp);
                RequestRepaint();
                return;
            }
            if (HandleBackspace())
            {
                UpdateHandlesAndOutlines(modelUp);
                RequestRepaint();
                return;
            }
            UpdateRightClick();
            if (picker != null && picker.IsPicking)
            {
                // Picking owns the press - a drag here must NOT draw a lasso over the model.
                drawing = false;
                picker.Tick();
            }
            else
            {
                UpdateLasso();
            }
        }
        else
        {
            rightArmed = null;
        }

        UpdateHandlesAndOutlines(modelUp);
        // A repaint is needed for the live drag, for animated ants on any outline, and for the
        // picker ring.
        bool needsRepaint = drawing || projected.Count > 0 || (toolActive && picker != null && picker.ringShown);
        // One extra repaint after everything clears wipes the last drawn outline from the overlay.
        if (needsRepaint || drewLastFrame) { RequestRepaint(); }
        drewLastFrame = needsRepaint;
    }

    // Whether last frame drew anything - so we paint one more clean frame when it all clears.
    public bool drewLastFrame;

    void UpdateLasso()
    {
        // While other tools hold the input dormant, Select stays out and drops any drag in flight.
        if (paintInputBlocker != null
            && paintInputBlocker.ToolsDormantExceptLayerPick)
        {
            drawing = false;
            lasso.Clear();
            return;
        }

        // Hold the whole tool while a layer pick is held.
        if (!drawing && paintInputBlocker != null && paintInputBlocker.LayerPickHeld)
        {
            return;
        }

        if (viewCamera == null || !PointerInput.HasDevice()) { return; }
        if (mover != null && mover.OwnsDrag) { return; }   // a move is in progress - it owns this drag

        Vector2 pos = PointerInput.Position();
        bool navBusy = orbitCamera != null
            && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);

        if (!drawing)
        {
            if (!PointerInput.WasPressedThisFrame()) { return; }
            // Shift+press inside a selection is a copy drag - checked before the orbit gate.
            bool claimsShiftCopy = ClaimsShiftCopy(pos);
            if (!claimsShiftCopy)
            {
                // CTRL/SHIFT are copy/seed keys - never start a plain drag selection on either.
                if (CtrlOrShiftHeld() || PointerInput.NavModifierHeld()) { return; }
            }

            if (!claimsShiftCopy)
            {
                if (navBusy || IsPointerOverUI(pos) || PointerInput.NavModifierHeld()) { return; }
                if (orbitCamera != null && orbitCamera.IsInMagicArea(pos)) { return; }
            }

            // A press the mover takes (grabbing a selection or its float) is not a new shape.
            if (mover != null && mover.HandlePress(pos, claimsShiftCopy)) { return; }
            // A claimed Shift-copy press never starts a shape, even when the mover declines it.
            if (claimsShiftCopy) { return; }

            drawing = true;
            lasso.Clear();
            lasso.Add(pos);
            // Every shape starts from the same press point: the rectangle and ellipse use
            // rectStart/rectEnd, the lasso uses its point list, and the polygon uses its builder.
            rectStart = pos; rectEnd = pos;
            polyCursor = pos;
            if (shapeMode == ShapeMode.Polygon)
            {
                EnsureHelpers();
                polygon.Begin(pos);
                // A stale press position could make the first right-release after Begin look like
                // a close click.
                polyOtherPress = new Vector2(-9999, -9999);   // reset the stale-press guard from the previous polygon
            }
            return;
        }

        // While drawing.
        if (shapeMode == ShapeMode.Polygon) { UpdatePolygon(pos); return; }

        // A rotate or a recenter cancels ANY shape - nothing is selected.
        if (navBusy)
        {
            drawing = false;
            lasso.Clear();
            return;
        }

        // LEFT button - extend the outline while held, then select when it goes.
        if (PointerInput.IsPressed())
        {
            rectEnd = pos;
            // A point is added only after the pointer moves lassoSpacingPx from the last one. With
            // 2 px spacing, an 11 px stroke adds about 5 points, so the list does not grow every
            // frame while the pointer is still.
            if ((pos - lasso[lasso.Count - 1]).sqrMagnitude >= lassoSpacingPx * lassoSpacingPx)
            {
                lasso.Add(pos);
            }
            return;
        }

        drawing = false;
        if (shapeMode == ShapeMode.Rectangle2D)
        {
            lasso.Clear();
            // A rectangle smaller than 4 px either way counts as a click and clears the selection.
            if (Mathf.Abs(rectEnd.x - rectStart.x) >= 4f && Mathf.Abs(rectEnd.y - rectStart.y) >= 4f)
            {
                // The emptiness test comes before the polygon pick, so an empty drag clears the
                // selection instead of falling back to a screen-space rectangle.
                if (ShapeIsEmpty(RectPoints(rectStart, rectEnd)))
                {
                    EmptyShapeDeselect();
                    return;
                }
                // If the polygon pick declines by returning false, a screen-space rectangle is
                // made instead. The empty-space check above has already run.
                if (!polySelect || !PolySelectShape(RectPoints(rectStart, rectEnd)))
                {
                    CreateRectSelection(rectStart, rectEnd);
                }
            }
            else DeselectAfterClickOff();
            return;
        }

        if (shapeMode == ShapeMode.Ellipse)
        {
            lasso.Clear();   // the ellipse rides rectStart/rectEnd, never the lasso
            // The ellipse has a 2 px threshold, which is looser than the rectangle's 4 px.
            // FinishShape still rejects bounds under 4 px, so a 3 px ellipse ends up as a
            // click-off.
            if (Mathf.Abs(rectEnd.x - rectStart.x) >= 2f && Mathf.Abs(rectEnd.y - rectStart.y) >= 2f)
            {
                FinishShape(EllipsePoints(rectStart, rectEnd));
            }
            else DeselectAfterClickOff();
            return;
        }

        // Lasso.
        List<Vector2> shape = new List<Vector2>(lasso);
        lasso.Clear();
        FinishShape(shape);
    }

    void FinishShape(List<Vector2> pts)
    {
        // A default Rect has zero size, so an empty list falls through to the click-off branch.
        Rect bounds = pts.Count > 0 ? SelectionCollapser.Bounds(pts) : default(Rect);
        // Too few points or a box thinner than 4 px either way is treated as a click, which
        // deselects.
        if (pts.Count < minLassoPoints || bounds.width < 4f || bounds.height < 4f)
        {
            DeselectAfterClickOff();
            return;
        }

        if (ShapeIsEmpty(pts))
        {
            EmptyShapeDeselect();
            return;
        }

        if (polySelect && PolySelectShape(pts))
        {
            return;
        }

        if (CreateLassoSelection2D(pts) == null)
        {
            DeselectAfterClickOff();
        }
    }

    // ----------------------------------------------------------------- Polygon building

    void UpdatePolygon(Vector2 pos)
    {
        EnsureHelpers();
        // Holding Shift snaps the live vertex through Snap45; the raw position is still used for
        // the click-slop tests.
        polyCursor = PointerInput.ShiftHeld() ? polygon.Snap45(pos) : pos;

        if (PointerInput.RightWasPressedThisFrame() || PointerInput.MiddleWasPressedThisFrame())
        {
            polyOtherPress = pos;
        }
        // A RIGHT/MIDDLE drag PAST the slop (a real rotate OR a pan) ends the polygon. A stationary
        // click closes it instead (below).
        bool otherDragged = (PointerInput.IsRightPressed() || PointerInput.IsMiddlePressed())
            && (pos - polyOtherPress).sqrMagnitude > rightClickSlopPx * rightClickSlopPx;
        if (((orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering)) || otherDragged))
        {
            drawing = false;
            lasso.Clear();
            polygon.Cancel();
            polyOtherPress = new Vector2(-9999, -9999);
            return;
        }
        if (PointerInput.RightWasReleasedThisFrame() || PointerInput.MiddleWasReleasedThisFrame())
        {
            // A close needs the release within the slop and off any UI panel.
            if ((pos - polyOtherPress).sqrMagnitude <= rightClickSlopPx * rightClickSlopPx
                && !IsPointerOverUI(pos))
            {
                FinishPolygon();            // a click on a panel is not a close
                return;
            }
        }
        // Only a left press adds a vertex. A press on UI, with Ctrl held or with the navigation
        // modifier held adds nothing.
        if (!PointerInput.WasPressedThisFrame()) { return; }
        if (IsPointerOverUI(pos) || CtrlHeld() || PointerInput.NavModifierHeld()) { return; }
        // A left press in the magic corner belongs to the camera, not a polygon vertex.
        if (orbitCamera != null && orbitCamera.IsInMagicArea(pos)) { return; }
        // Click reports Close when the click should end the polygon, and it then finishes the same
        // way Enter does.
        if (polygon.Click(polyCursor) == SelectionPolygonBuilder.ClickResult.Close)
        {
            FinishPolygon();
        }
    }

    static bool CtrlHeld()
    {
        var kb = Keyboard.current;
        return kb != null && (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed);
    }

    public void FinishPolygon()
    {
        EnsureHelpers();
        drawing = false;
        lasso.Clear();
        FinishShape(polygon.Finish());
    }

    bool HandleBackspace()
    {
        // Backspace removes the most recent polygon point.
        Keyboard kb = Keyboard.current;
        if (kb == null || !kb.backspaceKey.wasPressedThisFrame) { return false; }
        if (!drawing || shapeMode != ShapeMode.Polygon || polygon == null) { return false; }
        if (IsTypingInField()) { return false; }
        polygon.RemoveLast();
        return true;
    }

    /// <summary>A screen-space lasso selection. The points are thinned first - one per ~2 px is far
    /// more than any outline needs.</summary>
    public SelectionData CreateLassoSelection2D(List<Vector2> lassoScreen)
    {
        if (store == null || lassoScreen == null) { return null; }
        // The outline is thinned to at most 256 points with a 1.5 px tolerance before it is
        // stored.
        List<Vector2> r = SelectionPolyThin.Thin(lassoScreen, 256, 1.5f);
        // If thinning leaves fewer than 3 points there is no area, so nothing is created and the
        // old selection is kept.
        if (r.Count < 3) { return null; }
        BeginNewSelection();
        var d = new SelectionData();
        d.kind = 1;
        d.name = names != null ? names.PickName(store) : "Incredible";
        d.screenPoints = r;
        store.Add(d);
        return d;
    }

    public SelectionData CreateSelection(List<Vector2> lassoScreen)
    {
        if (viewCamera == null || store == null) { return null; }

        List<Vector2> screen = collapser != null ? collapser.CollapseScreen(lassoScreen, viewCamera) : lassoScreen;
        // With the lasso-empty policy on, a capture that found nothing to collapse onto selects
        // nothing instead of the whole model.
        if (emptyLassoSelectsNothing && collapser != null && collapser.lastUsedCapture && !collapser.lastCollapsed)
        {
            Say("Nothing to select there.");
            return null;
        }
        List<Vector3> world = collapser != null ? collapser.ToWorld(screen, viewCamera) : new List<Vector3>();
        // With no collapser, world is empty and nothing is created.
        if (world.Count < 3) { return null; }

        BeginNewSelection();
        var d = new SelectionData();
        // A NEW name every time - overlapping selections read apart at a glance.
        d.name = names != null ? names.PickName(store) : "Incredible";
        d.worldPoints = world;
        store.Add(d);
        return d;
    }

    /// <summary>Prepares for a new selection: drops a floating move, replaces the old selections
    /// in single-selection mode and resets the mask mode.</summary>
    void BeginNewSelection()
    {
        // A floating move is dropped, which keeps its paint, before the store changes under it.
        if (mover != null && mover.IsFloating) { mover.Drop(); }
        if (singleSelection && store != null) { store.Clear(); }
        if (selectionMask != null) { selectionMask.ResetMode(); }
    }

    /// <summary>A click OUTSIDE every outline drops the whole selection - the standard
    /// behaviour of a selection tool.</summary>
    public void DeselectAfterClickOff()
    {
        if (mover != null && mover.IsFloating) { mover.Drop(); }
        if (store != null) { store.Clear(); }
        // The pick mask is cleared as well as the outline store, because HasSelection reads the
        // mask when there is one.
        if (selectionMask != null) { selectionMask.ClearPicks(); }
        if (selectionMask != null) { selectionMask.ResetMode(); }  // ...and the mask goes back to all
    }

    /// <summary>The pick buffer clears and the mask goes back to all; a floating move is cancelled.</summary>
    public void ClearSelections()
    {
        // Cancel puts the pixels back, where DeselectAfterClickOff would drop them in the new
        // spot.
        if (mover != null && mover.IsFloating) { mover.Cancel(); } // put the pixels back - Esc is safe
        if (store != null) { store.Clear(); }
        if (selectionMask != null) { selectionMask.ClearPicks(); }
        if (selectionMask != null) { selectionMask.ResetMode(); }
    }

    /// <summary>Esc, in priority order, and only ACTING - a press with nothing up falls through.</summary>
    bool HandleEscape()
    {
        Keyboard kb = Keyboard.current;
        if (kb == null || !kb.escapeKey.wasPressedThisFrame) { return false; }

        // Esc belongs to a text box while one is being typed in (a rename) - never drop selections.
        if (IsTypingInField()) { return false; }

        // Esc is left to an open popup owned by escapeDrop before the tool handles it itself.
        if (escapeDrop != null && escapeDrop.EscapeTakenByPopup()) { return false; }
        if (menu != null && menu.IsOpen()) { menu.Close("escape"); return true; }

        if (drawing)                     // a drag still mid-air: cancel it
        {
            drawing = false;
            lasso.Clear();
            // Cancelling a drag in progress also stops the mover from deselecting on the release
            // that follows.
            if (mover != null) { mover.dropOnOutsideRelease = false; }   // don't deselect afterwards
            return true;
        }
        // A floating move is cancelled - the paint goes back where it was
        if (mover != null && mover.IsFloating)
        {
            mover.Cancel();
            return true;
        }
        // A lift waiting to happen is cleared on its own step, before the selection.
        if (mover != null && mover.pendingLift != null)
        {
            mover.pendingLift = null;
            return true;
        }
        if (HasSelection())
        {
            if (escapeDrop != null) { escapeDrop.Drop(); } else { ClearSelections(); }
            return true;
        }
        return false;                    // nothing to do - let it fall through
    }

    /// Enter/Return finishes a polygon in progress, or drops a floating move where it stopped.
    /// Acts ONLY when the tool has something to finish.
    bool HandleEnter()
    {
        Keyboard kb = Keyboard.current;
        if (kb == null) { return false; }
        if (!kb.enterKey.wasPressedThisFrame && !kb.numpadEnterKey.wasPressedThisFrame) { return false; }
        if (IsTypingInField()) { return false; }
        if (menu != null && menu.IsOpen()) { return false; }   // the popup owns Enter

        if (drawing && shapeMode == ShapeMode.Polygon) { FinishPolygon(); return true; }
        // A move is dropped only when it is floating and not being dragged, so Enter never lands
        // paint in the middle of a drag.
        if (drawing || mover == null || !mover.IsFloating || mover.dragging) { return false; }
        mover.Drop();
        return true;
    }

    public bool HasSelection()
    {
        // The pick layer IS the selection when there is a mask.
        if (selectionMask != null) { return selectionMask.HasSelection; }
        return store != null && store.Count > 0;
    }

    /// <summary>True while the pointer is over UI - drag-to-create yields there.</summary>
    public bool PointerOverUI(Vector2 screenPos)
    {
        return IsPointerOverUI(screenPos);
    }

    /// <summary>Alt+left is never claimed by Select. Kept for signature compatibility.</summary>
    public bool ClaimsAltLeft(Vector2 screenPos)
    {
        return false;
    }

    /// <summary>Shift+left on the CURRENT SELECTION is the copy gesture - Select claims it only
    /// while the tool is on and the pointer is inside a selection outline.</summary>
    public bool ClaimsShiftCopy(Vector2 screenPos)
    {
        if (!toolActive || !PointerInput.ShiftHeld()) { return false; }
        if (IsPointerOverUI(screenPos)) { return false; }      // a toolbar click still lands on the toolbar
        return SelectionAt(screenPos) != null;                 // must be ON the selection
    }

    /// <summary>The press that CLOSED the popup, and every button still held from it, is the menu's:
    /// it lands nowhere.</summary>
    void UpdateMenuSwallow()
    {
        bool held = PointerInput.IsPressed() || PointerInput.IsRightPressed() || PointerInput.IsMiddlePressed();
        bool wentDown = PointerInput.WasPressedThisFrame() || PointerInput.RightWasPressedThisFrame()
            || PointerInput.MiddleWasPressedThisFrame();

        if (wentDown && menu != null)
        {
            if (menu.IsOpen())
            {
                // A press ON the panel is the popup's to take. Only a press MISSING the
                // panel closes it and is eaten whole.
                if (!menu.IsOverMenu(ScreenToPanelPoint(PointerInput.Position())))
                {
                    menu.Close("pressed outside");
                    // The frame of the closing press is recorded so the next frame can still tell
                    // that press apart from a new one.
                    menu.lastOutsideCloseFrame = Time.frameCount;
                    swallowPress = true;
                }
            }
            else if (menu.lastOutsideCloseFrame >= Time.frameCount - 1)
            {
                swallowPress = true;                 // THIS press is the one that closed it
            }
        }

        // The swallow lasts until every button is up and no new press has landed this frame.
        if (swallowPress && !held && !wentDown) { swallowPress = false; }   // the swallow ends with the press

        // Shared latch read by the paint path.
        if (paintInputBlocker != null)
        {
            // The paint path reads this latch, so a press that closes the menu never lays paint.
            paintInputBlocker.selectionMenuBlocking = swallowPress || (menu != null && menu.IsOpen());
        }
    }

    /// <summary>For other tools: mid-swallow or popup open.</summary>
    public bool SwallowingPress()
    {
        // This adds the one-frame grace after an outside close, so tools polling before
        // UpdateMenuSwallow runs still see the press as taken.
        return swallowPress || (menu != null && (menu.IsOpen() || menu.lastOutsideCloseFrame >= Time.frameCount - 1));
    }

    static bool CtrlOrShiftHeld()
    {
        var kb = Keyboard.current;
        return kb != null && (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed
            || kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
    }

    /// <summary>True while focus sits in a text field - the shortcuts then belong to
    /// the field. Walks the focused element's parents, so a TextField's inner text element counts too.</summary>
    bool IsTypingInField()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) { return false; }
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null || panel.focusController == null) { return false; }
        var ve = panel.focusController.focusedElement as VisualElement;
        // Focus often sits on a TextField's inner element, so the walk climbs parents until it
        // finds a TextField.
        while (ve != null)
        {
            if (ve is TextField) { return true; }
            ve = ve.parent;
        }
        return false;
    }

    /// <summary>Arm on a right-press over a selection, open the menu on the release - but ONLY if that
    /// release is still near where the button went down. A right-DRAG is orbiting the camera.</summary>
    void UpdateRightClick()
    {
        if (!PointerInput.HasDevice() || store == null) { rightArmed = null; return; }
        // A shape drag or a mover drag owns the right button, and nothing stays armed through it.
        if (drawing || (mover != null && mover.OwnsDrag)) { rightArmed = null; return; }   // those own the button

        Vector2 screenPos = PointerInput.Position();

        if (PointerInput.RightWasPressedThisFrame())
        {
            rightArmed = null;
            if (IsPointerOverUI(screenPos)) { return; }   // the panel's own right-clicks are not ours
            if (PointerInput.NavModifierHeld()) { return; }
            // The press and its position are recorded even when SelectionAt returns null; only an
            // armed selection can open the menu.
            rightArmed = SelectionAt(screenPos);
            rightPressPos = screenPos;
            return;
        }

        if (rightArmed != null && PointerInput.RightWasReleasedThisFrame())
        {
            SelectionData d = rightArmed;
            rightArmed = null;
            // A move past the slop means the right button orbited the camera. With 5 px slop, a 6
            // px move opens no menu.
            if ((screenPos - rightPressPos).sqrMagnitude > rightClickSlopPx * rightClickSlopPx) { return; }  // orbit, not a click
            // The selection may have been removed between press and release.
            if (!store.items.Contains(d)) { return; }
            OpenContextMenu(d, screenPos);
        }
    }

    /// <summary>Which selection a paste should land on - the one under the pointer, else the most
    /// recent.</summary>
    public SelectionData PasteTarget()
    {
        if (store == null || store.items.Count == 0) { return null; }
        SelectionData hit = PointerInput.HasDevice() ? SelectionAt(PointerInput.Position()) : null;
        // With no selection under the pointer, the most recently added one is the target.
        if (hit == null) { hit = store.items[store.items.Count - 1]; }
        return hit;
    }

    /// <summary>The selection whose outline contains this screen point, or null. Topmost wins.</summary>
    public SelectionData SelectionAt(Vector2 screenPos)
    {
        if (store == null) { return null; }
        // The walk runs from the newest item down, so the last added selection wins where outlines
        // overlap.
        for (int i = store.items.Count - 1; i >= 0; i--)
        {
            SelectionData d = store.items[i];
            List<Vector2> poly;
            if (d != null && ScreenPolygon(d, out poly) && RegionReferenceCapture.PointInPoly(poly, screenPos.x, screenPos.y))
            {
                return d;
            }
        }
        return null;
    }

    void EnsureMenu()
    {
        if (menu != null) { return; }
        menu = GetComponent<HierarchicalPopupMenu>();
        if (menu == null) { menu = gameObject.AddComponent<HierarchicalPopupMenu>(); }
        menu.Initialize(uiDocument);
    }

    /// <summary>The right-click menu on a selection: copy/paste and the mask modes.</summary>
    public void OpenContextMenu(SelectionData d, Vector2 screenPos)
    {
        if (d == null) { return; }
        EnsureMenu();
        bool canPaste          = actions != null && actions.clipboard != null && actions.clipboard.HasImage;
        bool maskOn            = selectionMask != null && selectionMask.maskEnabled;
        bool invertedNow       = selectionMask != null && selectionMask.inverted;
        var items = new List<MenuItemData>
        {
            MenuItemData.Command("Copy", "Copy what is inside the outline",
                actions != null, () => actions.Copy(d)),
            MenuItemData.Command("Paste", "Lay the copied pixels onto the model inside this selection",
                canPaste, () => actions.Paste(d)),
            MenuItemData.Separator(),
            MenuItemData.Command("Mask", "Paint only lands inside the selection (the default)",
                selectionMask != null && (!maskOn || invertedNow), () =>
                {
                    selectionMask.SetInverted(false);
                    Say("Masked to " + d.name + " - paint only lands inside it.");
                }),
            MenuItemData.Command("Mask Inverted", "Paint stays out of the selection",
                selectionMask != null && !(maskOn && invertedNow), () =>
                {
                    selectionMask.SetInverted(true);
                    Say(d.name + " is protected - paint stays out of it.");
                }),
            MenuItemData.Command("Clear Mask", "Paint anywhere while keeping the selection",
                selectionMask != null && maskOn, () =>
                {
                    selectionMask.SetEnabled(false);
                    Say("Mask off - paint lands anywhere. " + d.name + " is still selected.");
                }),
        };
        menu.OpenAt(ScreenToPanelPoint(screenPos), items);
    }

    void Say(string msg)
    {
        // Messages go to the always-visible status bar, resolved once.
        if (statusBar == null) { statusBar = FindObjectOfType<StatusBarController>(true); }
        if (statusBar != null) { statusBar.SetStatus(msg); }
    }

    // ----------------------------------------------------------------- Handles

    void RebuildHandles()
    {
        // The dirty flag is cleared first, so a store change during the rebuild marks it again for
        // the next frame.
        handlesDirty = false;

        // Drop every old handle.
        if (handleLayer == null) { return; }
        for (int i = 0; i < handles.Count; i++)
        {
            if (handles[i] == null) { continue; }
            handles[i].Dispose();
            // Handles are components on handleHost, so Destroy removes only the component. Dispose
            // clears the UI they built first.
            Destroy(handles[i]);
        }
        handles.Clear();
        // With handles hidden, the old ones are still removed, and none are made.
        if (store == null || !showHandles) { return; }

        if (handleHost == null)
        {
            handleHost = new GameObject("SelectionHandles");
            handleHost.transform.SetParent(transform, false);
        }
        for (int i = 0; i < store.items.Count; i++)
        {
            SelectionData d = store.items[i];
            if (d == null) { continue; }
            SelectionHandle h = handleHost.AddComponent<SelectionHandle>();
            h.data = d;
            h.tool = this;
            h.Build(handleLayer);
            handles.Add(h);
        }
    }

    void UpdateHandlesAndOutlines(bool modelUp)
    {
        projected.Clear();
        projectedDashed.Clear();

        // Outside the tool, screen-space selections are hidden while the outline is wanted.
        shapeHiddenNow = !toolActive && hideShapeOutsideTool
            && outline != null && outline.Wanted();

        if (modelUp && store != null)
        {
            for (int i = 0; i < store.items.Count; i++)
            {
                SelectionData d = store.items[i];
                if (d == null || !d.visible) { continue; }
                if (shapeHiddenNow && d.IsScreenSpace) { continue; }
                List<Vector2> poly;
                if (!ProjectPanel(d, out poly)) { continue; }
                projected.Add(poly);
                // Screen-space selections are dashed and world-space ones solid; the flag list
                // lines up index for index with projected.
                projectedDashed.Add(d.IsScreenSpace);
            }
        }

        // Handle cards - one PER selection.
        Rect viewport = ViewportPanelRect();
        for (int i = 0; i < handles.Count; i++)
        {
            SelectionHandle h = handles[i];
            if (h == null || h.data == null) { continue; }

            List<Vector2> poly = null;
            if (!modelUp || !ProjectPanel(h.data, out poly)) { h.SetShown(false); continue; }
            h.SetShown(true);

            Rect r = SelectionCollapser.Bounds(poly);
            float w = h.CurrentWidth();
            float bh = h.barHeight;

            Vector2 pos;
            bool clamped = false;
            if (!h.data.handleCustom)
            {
                // Centred on the outline horizontally, kept inside the viewport.
                float x = Mathf.Clamp(r.center.x - w * 0.5f, viewport.xMin, Mathf.Max(viewport.xMin, viewport.xMax - w));
                // The card goes below the outline, or above it if there is no room below, or else
                // is clamped to overlap its lower edge.
                if (r.yMax + handleGap + bh <= viewport.yMax)
                {
                    pos = new Vector2(x, r.yMax + handleGap);                         // below the outline
                }
                else if (r.yMin - handleGap - bh >= viewport.yMin)
                {
                    pos = new Vector2(x, r.yMin - handleGap - bh);                    // above the outline
                }
                else
                {
                    pos = new Vector2(x, Mathf.Clamp(r.yMax - bh - 4f, viewport.yMin, viewport.yMax - bh));  // no room either side: overlap it
                }
            }
            else if (h.data.anchored)
            {
                pos = r.center + h.data.handleOffset;
            }
            else
            {
                pos = h.data.handlePanelPos;
            }

            Rect handle = new Rect(pos.x, pos.y, w, bh);
            // The overlap flag tells the card when it covers its own outline.
            clamped = handle.Overlaps(r);
            h.Place(pos, clamped);
        }
    }

    Vector2 HandleTopLeft(SelectionHandle h)
    {
        return new Vector2(h.root.resolvedStyle.left, h.root.resolvedStyle.top);
    }

    SelectionHandle HandleFor(SelectionData d)
    {
        for (int i = 0; i < handles.Count; i++)
        {
            if (handles[i] != null && handles[i].data == d) { return handles[i]; }
        }
        return null;
    }

    /// <summary>Capture the handle's CURRENT panel position as the custom spot - before the first drag moves it off.</summary>
    void MakeCustom(SelectionData d)
    {
        SelectionHandle h = HandleFor(d);
        if (h == null || h.root == null) { return; }
        Vector2 topLeft = HandleTopLeft(h);
        List<Vector2> poly = null;
        // Without a projection, the centre falls back to the card's top-left, so the offset starts
        // at zero.
        Vector2 center = ProjectPanel(d, out poly) ? SelectionCollapser.Bounds(poly).center : topLeft;
        d.handleOffset = topLeft - center;
        d.handlePanelPos = topLeft;
        d.handleCustom = true;
    }

    public void OnHandleDragBegin(SelectionData d)
    {
        if (d == null) { return; }
        // The current spot is captured before any delta arrives, so the first drag frame does not
        // jump from the automatic placement.
        if (!d.handleCustom) { MakeCustom(d); }
    }

    public void OnHandleDragged(SelectionData d, Vector2 panelDelta)
    {
        if (d == null) { return; }
        if (!d.handleCustom) { MakeCustom(d); }

        // A locked or floating selection moves with its card.
        if (d.locked || (mover != null && mover.IsFloatingOn(d)))
        {
            MoveSelection(d, panelDelta);
            // An anchored card already follows the outline centre. Only a free card needs the same
            // delta.
            if (!d.anchored) { d.handlePanelPos += panelDelta; }       // the card rides with the same motion
            return;
        }
        if (d.anchored) { d.handleOffset += panelDelta; }
        else            { d.handlePanelPos += panelDelta; }
    }

    public void OnHandleDragEnd(SelectionData d)
    {
    }

    /// <summary>Moves a selection by a PANEL-space drag.</summary>
    public void MoveSelection(SelectionData d, Vector2 panelDelta)
    {
        if (viewCamera == null || d == null) { return; }
        float per = PanelPerScreen();
        // Panel y grows downward and screen y grows upward, so the y delta changes sign. Dividing
        // by the panel scale turns panel units back into pixels. For example, 10 panel units at a
        // scale of 0.5 is 20 screen px.
        MoveSelectionScreen(d, new Vector2(panelDelta.x / per, -panelDelta.y / per));
    }

    /// <summary>Moves a selection by a SCREEN-space offset.</summary>
    public void MoveSelectionScreen(SelectionData d, Vector2 screenDelta)
    {
        if (viewCamera == null || d == null) { return; }
        if (d.IsScreenSpace)
        {
            for (int i = 0; i < d.screenPoints.Count; i++) { d.screenPoints[i] += screenDelta; }
            return;
        }
        for (int i = 0; i < d.worldPoints.Count; i++)
        {
            // A world selection moves by going through screen space: project, shift, unproject.
            // The projected z is kept, so each point stays at its own depth from the camera, and
            // the outline slides across the view instead of along the surface.
            Vector3 sp = viewCamera.WorldToScreenPoint(d.worldPoints[i]);
            sp.x += screenDelta.x;
            sp.y += screenDelta.y;
            d.worldPoints[i] = viewCamera.ScreenToWorldPoint(sp);
        }
    }

    /// <summary>A selection as SCREEN points, in a new list. Screen-space selections are copied,
    /// world-space ones projected; false when fewer than 3 points or a point is behind the camera.</summary>
    public bool ScreenPolygon(SelectionData d, out List<Vector2> poly)
    {
        // A new list is always returned, even on false, so callers never receive null. Changing
        // the copy never touches the stored points.
        poly = new List<Vector2>();
        if (d == null || viewCamera == null) { return false; }
        if (d.IsScreenSpace)
        {
            poly.AddRange(d.screenPoints);
            return poly.Count >= 3;
        }
        for (int i = 0; i < d.worldPoints.Count; i++)
        {
            Vector3 sp = viewCamera.WorldToScreenPoint(d.worldPoints[i]);
            // This uses the same behind-camera rule as ProjectPanel, so hit tests and drawing
            // agree on which selections exist on screen.
            if (sp.z <= 0f) { return false; }
            poly.Add(new Vector2(sp.x, sp.y));
        }
        return poly.Count >= 3;
    }

    public void OpenMenu(SelectionData d, VisualElement anchor)
    {
        if (d == null || anchor == null) { return; }
        EnsureMenu();
        bool canPaste   = actions != null && actions.clipboard != null && actions.clipboard.HasImage;
        bool isFloating = mover != null && mover.IsFloatingOn(d);

        var items = new List<MenuItemData>();
        if (mover != null)
        {
            if (isFloating)
            {
                items.Add(MenuItemData.Command("Drop Paint",
                    "Put the moved paint down here (Enter)", true, () => mover.Drop()));
                items.Add(MenuItemData.Command("Cancel Move",
                    "Put the paint back where it was (Esc)", true, () => mover.Cancel()));
            }
            else
            {
                items.Add(MenuItemData.Command("Move Paint",
                    "Lift the active layer's paint out of the selection, then drag it (Ctrl+drag inside does the same)",
                    true, () => mover.Lift(d)));
            }
            items.Add(MenuItemData.Separator());
        }

        items.AddRange(new List<MenuItemData>
        {
            MenuItemData.Command("Save Camera Relationship",
                "Remember this view with the selection", actions != null,
                () => actions.SaveCameraRelationship(d)),
            MenuItemData.Command("Restore Camera Relationship",
                "Glide back to the saved view", actions != null && d.hasCamera,
                () => actions.RestoreCameraRelationship(d)),
            MenuItemData.Separator(),
            MenuItemData.Command("Copy", "Copy what is inside the outline",
                actions != null, () => actions.Copy(d)),
            MenuItemData.Command("Paste", "Lay the copied pixels onto the model inside this selection",
                canPaste, () => actions.Paste(d)),
            MenuItemData.Separator(),
            MenuItemData.Command("Mask", "Masking tape outside the selection - paint only lands inside",
                actions != null, () => actions.Mask(d, false)),
            MenuItemData.Command("Mask Inverted", "Masking tape inside the selection - paint stays out of it",
                actions != null, () => actions.Mask(d, true)),
            MenuItemData.Command("Clear Mask", "Remove all masking tape",
                actions != null, () => actions.ClearMask()),
        });
        menu.Toggle(anchor, items);
    }

    public void DeleteSelection(SelectionData d)
    {
        // Take a floating move down with it.
        if (mover != null && mover.IsFloatingOn(d)) { mover.Drop(); }
        // A floating move on this selection is dropped first, so no move is left pointing at a
        // deleted selection.
        if (store != null) { store.Remove(d); }
    }

    /// <summary>The floating bar's Anchor button.</summary>
    public void ToggleAnchor(SelectionData d)
    {
        if (d == null) { return; }
        // The current spot is captured first, so switching between anchored and free keeps the
        // card where it is.
        MakeCustom(d);
        d.anchored = !d.anchored;
        RefreshHandle(d);
    }

    /// <summary>The floating bar's eye - shows or hides the selection's outline.</summary>
    public void ToggleVisible(SelectionData d)
    {
        if (d == null) { return; }
        d.visible = !d.visible;
        RefreshHandle(d);
    }

    public void ToggleLocked(SelectionData d)
    {
        if (d == null) { return; }
        d.locked = !d.locked;
        RefreshHandle(d);
    }

    /// <summary>Repaint one selection's handle in place - no store churn, no rebuild.</summary>
    void RefreshHandle(SelectionData d)
    {
        SelectionHandle h = HandleFor(d);
        if (h != null) { h.Refresh(); }
    }

    void TryBuildUI()
    {
        if (uiDocument == null) { uiDocument = FindObjectOfType<UIDocument>(true); }
        if (uiDocument == null) { return; }
        VisualElement root = uiDocument.rootVisualElement;
        if (root == null || root.panel == null) { return; }
        if (paintInputBlocker == null) { paintInputBlocker = FindObjectOfType<PaintInputBlocker>(true); }
        if (orbitCamera == null) { orbitCamera = FindObjectOfType<OrbitCamera>(true); }

        overlay = new VisualElement();
        overlay.name = "selection-overlay";
        // The overlay must ignore picking. Otherwise IsPointerOverUI would hit it everywhere and
        // every canvas press would count as UI.
        overlay.pickingMode = PickingMode.Ignore;        // NEVER blocks a click - the canvas still paints
        overlay.style.position = Position.Absolute;
        overlay.style.left = 0; overlay.style.top = 0; overlay.style.right = 0; overlay.style.bottom = 0;
        overlay.generateVisualContent += OnGenerateVisualContent;
        // The overlay is added before the handle layer, so handles draw above the outlines.
        root.Add(overlay);

        // The handle layer, above the overlay.
        handleLayer = new VisualElement();
        handleLayer.name = "selection-handle-layer";
        // The layer itself must not pick, for the same reason as the overlay. Only the handle
        // cards inside it should catch the pointer.
        handleLayer.pickingMode = PickingMode.Ignore;
        handleLayer.style.position = Position.Absolute;
        handleLayer.style.left = 0; handleLayer.style.top = 0; handleLayer.style.right = 0; handleLayer.style.bottom = 0;
        root.Add(handleLayer);

        if (modeBar == null) { modeBar = GetComponent<SelectionModeBar>(); }
        if (modeBar == null) { modeBar = gameObject.AddComponent<SelectionModeBar>(); }
        modeBar.tool = this;
        modeBar.bevel = bevel;
        modeBar.saveDialog = saveDialog;
        modeBar.seedFill = picker != null ? picker.seedFill : null;
        modeBar.selectionMask = selectionMask;
        modeBar.Build(root);
        // Build runs whenever the UI first becomes ready, which can be before SetActive. Hiding
        // the bar here keeps it in step with toolActive.
        modeBar.SetShown(toolActive);   // the bar must not show before the tool is on

        // Setting builtUI only after every element exists lets Update keep retrying while the
        // panel is not yet attached.
        builtUI = true;
        handlesDirty = true;
    }

    // ---- Drawing ------------------------------------------------------------------------------

    void OnGenerateVisualContent(MeshGenerationContext ctx)
    {
        Painter2D p = ctx.painter2D;
        float currentWidthPx = lineWidthPx * PanelPerScreen();
        p.lineWidth = currentWidthPx;
        // The tint is read on every repaint, which overwrites any outlineColor set in the
        // inspector.
        outlineColor = ToolGroupTints.Get().paintLine;
        p.strokeColor = outlineColor;
        p.lineJoin = LineJoin.Round;
        p.lineCap = LineCap.Round;
        float panelPerScreen = PanelPerScreen();
        // Dashes and gaps grow with the stroke once the width passes about 1.33 px, so thick lines
        // keep their pattern. At a width of 4 px the factor is 3, giving a dash of 18 px and a gap
        // of 12 px before panel scaling.
        float dashLenPanel = dashPx * Mathf.Max(1f, lineWidthPx * 0.75f) * panelPerScreen;
        float dashGapPanel = gapPx * Mathf.Max(1f, lineWidthPx * 0.75f) * panelPerScreen;
        // The phase runs on unscaled time, so the ants keep crawling when Time.timeScale is 0. The
        // negative sign sets the direction they travel.
        float phasePanel = marchingAnts ? -Time.unscaledTime * antsSpeedPx * panelPerScreen : 0f;

        for (int pi = 0; pi < projected.Count; pi++)
        {
            List<Vector2> poly = projected[pi];
            if (poly.Count < 2) { continue; }
            if (projectedDashed[pi])
            {
                SelectionDash.StrokeClosed(p, poly, dashLenPanel, dashGapPanel, phasePanel);
                continue;
            }
            p.BeginPath();
            p.MoveTo(poly[0]);
            for (int i = 1; i < poly.Count; i++) { p.LineTo(poly[i]); }
            p.ClosePath();
            p.Stroke();
        }

        // The picker's ring about its pick point, shown ONLY while it is armed.
        if (toolActive && picker != null && picker.ringShown && picker.ringRadiusPx > 0f)
        {
            p.strokeColor = picker.ringRemove ? removeRingColor : outlineColor;
            // The ring uses its own width and colour, and both are restored right after so the
            // shape strokes below keep the outline settings.
            p.lineWidth = Mathf.Max(1f, 1.5f * panelPerScreen);
            p.BeginPath();
            p.Arc(ScreenToPanel(picker.ringCenter), picker.ringRadiusPx * panelPerScreen, Angle.Degrees(0f), Angle.Degrees(360f));
            p.ClosePath();
            p.Stroke();
            p.strokeColor = outlineColor;
            p.lineWidth = currentWidthPx;
        }

        if (drawing && shapeMode == ShapeMode.Rectangle2D)
        {
            List<Vector2> r = RectPoints(rectStart, rectEnd);
            for (int i = 0; i < r.Count; i++) { r[i] = ScreenToPanel(r[i]); }
            SelectionDash.StrokeClosed(p, r, dashLenPanel, dashGapPanel, phasePanel);
        }
        else if (drawing && shapeMode == ShapeMode.Ellipse)
        {
            List<Vector2> e = EllipsePoints(rectStart, rectEnd);
            for (int i = 0; i < e.Count; i++) { e[i] = ScreenToPanel(e[i]); }
            SelectionDash.StrokeClosed(p, e, dashLenPanel, dashGapPanel, phasePanel);

            // A centre cross at the press point.
            Vector2 c = ScreenToPanel(rectStart);
            float n = 4f * panelPerScreen;
            p.BeginPath();
            p.MoveTo(c + new Vector2(-n, 0f)); p.LineTo(c + new Vector2(n, 0f));
            p.Stroke();
            p.BeginPath();
            p.MoveTo(c + new Vector2(0f, -n)); p.LineTo(c + new Vector2(0f, n));
            p.Stroke();
        }
        else if (drawing && shapeMode == ShapeMode.Polygon && polygon != null && polygon.Count >= 1)
        {
            // Kept points + the live edge to the cursor (or to the first point when it is close).
            bool closing = polygon.NearFirst(polyCursor);
            var pts = new List<Vector2>(polygon.Count + 1);
            for (int i = 0; i < polygon.Count; i++) { pts.Add(ScreenToPanel(polygon.points[i])); }
            if (!closing) { pts.Add(ScreenToPanel(polyCursor)); }
            if (pts.Count >= 2)
            {
                SelectionDash.StrokeClosed(p, pts, dashLenPanel, dashGapPanel, phasePanel);
            }
            // A dot on every kept point; the first one is a bigger ring while the cursor would close.
            float dotR = Mathf.Max(2f, currentWidthPx) * 1.2f;
            // The loop stops at polygon.Count, so the trailing cursor point never gets a dot.
            for (int i = 0; i < pts.Count && i < polygon.Count; i++)
            {
                p.BeginPath();
                p.Arc(pts[i], (i == 0 && closing) ? dotR * 3f : dotR,
                    Angle.Degrees(0f), Angle.Degrees(360f));
                p.ClosePath();
                p.Stroke();
            }
        }
        else if (drawing && lasso.Count >= 2)
        {
            // The live lasso crawls the same way a committed selection's outline does.
            var live = new List<Vector2>(lasso.Count);
            for (int i = 0; i < lasso.Count; i++) { live.Add(ScreenToPanel(lasso[i])); }
            SelectionDash.StrokeClosed(p, live, dashLenPanel, dashGapPanel, phasePanel);
        }
    }

    /// <summary>A selection as panel-space points. Returns false when there is nothing to draw:
    /// no camera or document, fewer than 3 points, or a point behind the camera.</summary>
    bool ProjectPanel(SelectionData d, out List<Vector2> poly)
    {
        // The capacity comes from worldPoints, which is only a size hint; screen-space selections
        // fill from screenPoints below.
        poly = new List<Vector2>(d.worldPoints.Count);
        if (viewCamera == null || uiDocument == null) { return false; }
        if (d.IsScreenSpace)
        {
            for (int i = 0; i < d.screenPoints.Count; i++) { poly.Add(ScreenToPanel(d.screenPoints[i])); }
            return poly.Count >= 3;
        }

        for (int i = 0; i < d.worldPoints.Count; i++)
        {
            Vector3 sp = viewCamera.WorldToScreenPoint(d.worldPoints[i]);
            // WorldToScreenPoint returns z <= 0 for points behind the camera, and their x/y are
            // mirrored. The whole outline is skipped rather than drawn folded through the view.
            if (sp.z <= 0f) { return false; }                 // behind the camera
            poly.Add(ScreenToPanel(new Vector2(sp.x, sp.y)));
        }
        return poly.Count >= 3;
    }

    /// <summary>The camera's pixel rect in panel space.</summary>
    Rect ViewportPanelRect()
    {
        // With no camera or document there is no viewport to read, so a fixed 1920x1080 rect
        // stands in for handle clamping.
        if (viewCamera == null || uiDocument == null) { return new Rect(0f, 0f, 1920f, 1080f); }

        Rect vp = viewCamera.pixelRect;
        // Screen y is measured UP from the bottom, panel y DOWN from the top - the corners cross.
        Vector2 a = ScreenToPanel(new Vector2(vp.xMin, vp.yMax));
        Vector2 b = ScreenToPanel(new Vector2(vp.xMax, vp.yMin));
        return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    }

    /// <summary>Panel units per screen pixel; 1 when there is no panel or the scale cannot be measured.</summary>
    float PanelPerScreen()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null || uiDocument.rootVisualElement.panel == null) { return 1f; }
        // The scale is measured by converting two points 100 screen px apart and reading the panel
        // distance. At a panel scale of 0.5, the points land 50 units apart, giving 0.5 panel
        // units per pixel.
        float x0 = ScreenToPanel(new Vector2(100f, 0f)).x;
        float x1 = ScreenToPanel(Vector2.zero).x;
        float s = x0 - x1;
        // A zero or negative span means the panel could not be measured, so 1 is used and lengths
        // pass through unscaled.
        return s > 0.001f ? s / 100f : 1f;
    }

    void RequestRepaint()
    {
        if (overlay != null) { overlay.MarkDirtyRepaint(); }
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) { return false; }
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { return false; }
        return panel.Pick(ScreenToPanel(screenPos)) != null;
    }

    /// <summary>Panel-space point for a screen position; the input unchanged when there is no panel.</summary>
    public Vector2 ScreenToPanelPoint(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null || uiDocument.rootVisualElement.panel == null) { return screenPos; }
        return ScreenToPanel(screenPos);
    }

    /// <summary>Screen point (y up) to panel coordinates (y down).</summary>
    Vector2 ScreenToPanel(Vector2 screenPos)
    {
        // UI Toolkit panels measure y down from the top while screen input measures y up from the
        // bottom, so y is flipped against Screen.height before conversion. Callers must have
        // checked that the panel exists; this helper does not.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
    }
}
