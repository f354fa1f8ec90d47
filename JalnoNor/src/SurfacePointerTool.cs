/*
 * Runs a select-and-transform tool for objects laid on a model's surface, reaching each kind of
 * object through a list of SurfaceObjectAdapter instances. While active, Update reads keys first,
 * then the pointer, then rebuilds the selection frame and lets adapters process bakes. A press
 * goes through OnPress, which only decides a pending kind; BeginDrag starts it once the pointer
 * moves far enough, OnDrag feeds it each frame and EndPress either finishes it or applies click
 * behaviour. Transforms capture each selected object's pose at the start and re-apply the whole
 * transform from those poses every frame, so cancelling simply re-applies identity. Copy/paste,
 * duplicate, delete and handing an object to its own tool (with Esc returning here) share the same
 * selection list and frame.
 */
using System;
using System.Collections.Generic;
using PaintIn3D;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;

public class SurfacePointerTool : MonoBehaviour
{
    /// <summary>
    /// Mesh part index chosen by the last model click in PickMeshAt; stays -1 until a click
    /// resolves a part.
    /// </summary>
    public int lastPickedMesh = -1;

    /// <summary>
    /// When true, a click on the model also runs the layer picker at that screen point before
    /// revealing the part.
    /// </summary>
    public bool clickPicksLayer = true;

    /// <summary>
    /// Duration handed to the highlight pulse when a part is picked.
    /// </summary>
    public float pickFlashSeconds = 0.7f;

    public UIDocument uiDocument;
    public ToolsPanel toolsPanel;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public ModelImporter modelImporter;
    public StatusBarController statusBar;
    public SubmeshVisibilityController submeshVisibility;
    public SurfacePointerOverlay overlay;
    public SurfacePointerOptionBar optionBar;
    public SubmeshSelectionController submeshSelection;
    public MeshesPanelController meshesPanel;
    public SelectedSubmeshHighlight partHighlight;
    public LayerUnderCursorPicker layerPicker;
    public VectorStackReorder reorder;

    /// <summary>
    /// Screen-pixel radius for picking curves and footprints; corner, edge and ring handles use
    /// handlePickPixels instead.
    /// </summary>
    public float pickPixels = 8f;
    public float handlePickPixels = 11f;
    /// <summary>
    /// How far the rotate ring sits beyond the top edge's midpoint, measured outward from the box
    /// centre.
    /// </summary>
    public float ringLiftPixels = 28f;
    /// <summary>
    /// The pointer must move strictly more than this many pixels from the press point before a
    /// press turns into a drag.
    /// </summary>
    public float dragStartPixels = 4f;
    /// <summary>
    /// Two presses count as a double click only if both the time gap and the pixel distance are
    /// within these limits.
    /// </summary>
    public float doubleClickSeconds = 0.35f;
    public float doubleClickPixels = 6f;
    /// <summary>
    /// Step for bracket-key rotation and for Shift-snapping while dragging the ring.
    /// </summary>
    public float rotateSnapDeg = 15f;
    /// <summary>
    /// Both values are screen pixels, turned into world units at the box centre when a multi-object
    /// frame is built.
    /// </summary>
    public float boxPadPixels = 6f;
    public float minBoxHalfPixels = 10f;
    /// <summary>
    /// One scroll notch scales by this factor upward or by its reciprocal downward, e.g. 1.08 up
    /// and about 0.926 down.
    /// </summary>
    public float scrollScaleStep = 1.08f;
    /// <summary>
    /// Duplicates shift by this many pixels right and the same number down on screen.
    /// </summary>
    public float duplicateOffsetPixels = 24f;
    /// <summary>
    /// Samples per span when a curve's control points are turned into a polyline for picking,
    /// marquee and framing.
    /// </summary>
    public int curveStepsPerSpan = 6;

    /// <summary>
    /// Each adapter exposes one store of objects; null entries are skipped by every loop here.
    /// </summary>
    public List<SurfaceObjectAdapter> adapters = new List<SurfaceObjectAdapter>();

    /// <summary>
    /// Ordered list; SetSelection treats two lists as equal only when they match element by element
    /// in the same order.
    /// </summary>
    public List<SurfaceObjectRef> selection = new List<SurfaceObjectRef>();
    /// <summary>
    /// Together with frameOwn this decides whether handles are drawn and picked (see HandlesOn).
    /// </summary>
    public bool showBox;
    public bool active;
    public string lastSaid = "";

    /// <summary>
    /// Object under the cursor, refreshed each frame while no press is live; null over UI or over a
    /// non-inside handle.
    /// </summary>
    public SurfaceObjectRef hover;
    public int hoverHandle;
    /// <summary>
    /// Both hold Drag* constants: pendingKind is decided at press time, dragKind only once the drag
    /// threshold is crossed.
    /// </summary>
    public int dragKind;
    public int pendingKind;
    public int pressHandle;
    public Vector2 cursorScreen;

    /// <summary>
    /// Marquee corners in screen pixels; A is the press point and B follows the pointer.
    /// </summary>
    public bool marqueeOn;
    public Vector2 marqueeA;
    public Vector2 marqueeB;

    /// <summary>
    /// Clipboard entries are duplicates made at copy time and never added to a store; each paste
    /// duplicates them again.
    /// </summary>
    public List<SurfaceObjectRef> clipboard = new List<SurfaceObjectRef>();
    /// <summary>
    /// Reset to zero on copy and incremented on each paste.
    /// </summary>
    public int pasteCount;
    /// <summary>
    /// Read by Snap; recomputed at transform start, during drags, for one-shot transforms and at
    /// paste.
    /// </summary>
    public float snapTolerance;

    /// <summary>
    /// Selection frame: centre, two in-plane axes and half extents in world units; frameOwn marks a
    /// frame supplied by a single object's adapter.
    /// </summary>
    public bool hasFrame;
    public bool frameOwn;
    public Vector3 frameOrigin;
    public Vector3 frameRight = Vector3.right;
    public Vector3 frameUp = Vector3.up;
    public float frameHalfW;
    public float frameHalfH;

    /// <summary>
    /// Transform applied to captured poses; non-null only during a drag or briefly inside
    /// ApplyOnce.
    /// </summary>
    public SurfacePointerTransform xf;

    /// <summary>
    /// Which adapter's tool an object was opened in and which item there to reselect when Esc
    /// returns to this tool.
    /// </summary>
    public SurfaceObjectAdapter returnAdapter;
    public object returnItem;
    /// <summary>
    /// Edit request set by EditInTool and carried out in LateUpdate.
    /// </summary>
    public SurfaceObjectRef pendingEdit;

    /// <summary>
    /// Handles appear only with a frame, and then either when the box is forced on or the frame
    /// came from the object itself.
    /// </summary>
    public bool HandlesOn()
    {
        return hasFrame && (showBox || frameOwn);
    }

    /// <summary>
    /// Hits under the press point, nearest first, reused by EndPress for click-to-cycle.
    /// </summary>
    private List<SurfaceObjectRef> pressHits = new List<SurfaceObjectRef>();
    /// <summary>
    /// Starts well in the past so the very first press cannot be taken as a double click.
    /// </summary>
    private float lastClickTime = -10f;

    /// <summary>
    /// Parallel lists: poses[i] is the pose captured for posed[i] when the transform began.
    /// </summary>
    private readonly List<SurfacePointerPose> poses = new List<SurfacePointerPose>();
    private readonly List<SurfaceObjectRef> posed = new List<SurfaceObjectRef>();

    /// <summary>
    /// NaN never compares equal, so the first UpdateTransform after a capture always applies.
    /// </summary>
    private Vector2 lastApplyPos = new Vector2(float.NaN, float.NaN);
    /// <summary>
    /// Selection the marquee adds to; restored when Esc cancels a marquee drag.
    /// </summary>
    private List<SurfaceObjectRef> marqueeBase = new List<SurfaceObjectRef>();

    public const int DragNone = 0;
    public const int DragMove = 1;
    public const int DragRotate = 2;
    public const int DragScale = 3;
    public const int DragMarquee = 4;
    public const int DragNavigate = 5;

    /// <summary>
    /// Corners occupy HandleCorner..HandleCorner+3 and edges HandleEdge..HandleEdge+3, so range
    /// checks on these values tell corner, edge and inside apart.
    /// </summary>
    public const int HandleNone = 0;
    public const int HandleRing = 1;
    public const int HandleCorner = 2;
    public const int HandleEdge = 6;
    public const int HandleInside = 10;

    private bool pressLive;
    private bool moved;
    private bool pressShift;
    private bool pressWasSelected;
    private Vector2 pressScreen;
    private Vector2 lastClickPos;

    /// <summary>
    /// Frame snapshot taken when a transform begins; plane hits and box drawing use it so the frame
    /// stays fixed while objects move.
    /// </summary>
    private Vector3 f0Origin;
    private Vector3 f0Right;
    private Vector3 f0Up;
    private float f0HalfW;
    private float f0HalfH;

    /// <summary>
    /// Press point on the frame plane, its coordinates along the snapshot axes, and its angle in
    /// degrees around the frame origin.
    /// </summary>
    private Vector3 pressWorld;
    private Vector2 pressLocal;
    private float pressAngle;
    private float baseTolerance;
    /// <summary>
    /// Pointer position and modifiers at the last applied update, used to skip frames where nothing
    /// changed.
    /// </summary>
    private bool lastApplyAlt;
    private bool lastApplyShift;
    private bool lastApplyCtrl;

    /// <summary>
    /// Reused buffers; boxWorld, hc and he hold the box corners in world space and the corner and
    /// edge midpoints on screen for handle tests.
    /// </summary>
    private readonly List<Vector3> scratchPts = new List<Vector3>();
    private readonly List<Vector3> scratchCurve = new List<Vector3>();
    private readonly List<float> scratchDist = new List<float>();
    private readonly Vector3[] boxWorld = new Vector3[4];
    private readonly Vector2[] hc = new Vector2[4];
    private readonly Vector2[] he = new Vector2[4];
    /// <summary>
    /// Set in Awake so the static ClaimsPaste can reach the tool.
    /// </summary>
    private static SurfacePointerTool instance;

    /// <summary>
    /// Captured at copy time: original poses, the camera rotation, the anchor point in world and on
    /// screen, the anchor's depth and a snap tolerance.
    /// </summary>
    public List<SurfacePointerPose> clipPoses = new List<SurfacePointerPose>();
    public Quaternion clipCamRotation = Quaternion.identity;
    public float clipCamDistance = 1f;
    public Vector3 clipAnchorWorld = Vector3.zero;
    public Vector2 clipAnchorScreen = Vector2.zero;
    public float clipTolerance = 0.05f;

    /// <summary>
    /// Tracks whether ClaimsPress is registered with the orbit camera, so it is added and removed
    /// only once.
    /// </summary>
    private bool claimAdded;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// True only when the tool is active and something has been copied.
    /// </summary>
    public static bool ClaimsPaste()
    {
        return instance != null && instance.active && instance.clipboard.Count > 0;
    }

    /// <summary>
    /// Does nothing if already in the requested state. Turning on hands left-drag over the model to
    /// the camera, drops any stale return target, prunes dead entries and builds the frame. Turning
    /// off restores an in-flight move, rotate or scale, clears press state and flushes adapter
    /// commits before marking inactive.
    /// </summary>
    public void SetActive(bool on)
    {
        if (active == on) return;
        if (on)
        {
            active = true;
            if (paintInputBlocker != null) paintInputBlocker.pointerToolActive = true;
            ReleaseCamera(true);
            returnAdapter = null; returnItem = null;
            PruneSelection();
            RebuildFrame();
        }
        else
        {
            // A marquee has no poses to restore, so only transform drags are cancelled here.
            if (dragKind != DragNone && dragKind != DragMarquee) CancelTransform();
            pressLive = false; dragKind = DragNone; pendingKind = DragNone; marqueeOn = false;
            FlushCommitAll();
            active = false;
            if (paintInputBlocker != null) paintInputBlocker.pointerToolActive = false;
            ReleaseCamera(false);
        }
        if (optionBar != null) optionBar.SetVisible(on);
        if (overlay != null) overlay.SetShown(on);
        if (on)
        {
            // The hint differs depending on whether any adapter holds objects yet.
            int n = TotalObjects();
            Say(n == 0 ? "Pointer: click the model to pick that part + layer; drag to look around. Decals, tracks, vines, text paths and hair lines you make show up here to select and move." : "Pointer: click an object to select it, or the model to pick that part + layer. Drag to look around, Shift+drag to box-select, Shift+click adds. Double-click opens an object in its own tool.");
        }
    }

    /// <summary>
    /// Called every active frame. On: plain left drag rotates the camera even over the model, and
    /// ClaimsPress is registered so the camera can ask whether a press belongs to this tool. Off:
    /// that override and the claim are removed. In both cases the plain-rotate suppression is
    /// lifted only when no selection, fill or lasso tool wants left drag.
    /// </summary>
    public void ReleaseCamera(bool on)
    {
        if (orbitCamera == null) return;
        if (on)
        {
            if (!OtherToolWantsLeftDrag()) orbitCamera.suppressPlainLeftRotate = false;
            orbitCamera.plainLeftRotatesOverModel = true;
            if (!claimAdded) { orbitCamera.AddHandleClaim(ClaimsPress); claimAdded = true; }
        }
        else
        {
            if (!OtherToolWantsLeftDrag()) orbitCamera.suppressPlainLeftRotate = false;
            orbitCamera.plainLeftRotatesOverModel = false;
            if (claimAdded) { orbitCamera.RemoveHandleClaim(ClaimsPress); claimAdded = false; }
        }
    }

    /// <summary>
    /// Checks in order: inactive, navigation modifier or dormant tools give the press to the
    /// camera; Shift claims it for box-select or add; otherwise the press is claimed only over a
    /// handle or over a pickable object.
    /// </summary>
    public bool ClaimsPress(Vector2 screen)
    {
        if (!active) return false;
        if (PointerInput.NavModifierHeld()) return false;
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptLayerPick) return false;
        if (PointerInput.ShiftHeld()) return true;
        Camera cam = ResolveCamera();
        Transform root = ModelRoot();
        if (cam == null || root == null) return false;
        if (hasFrame && HandleAt(cam, screen) != HandleNone) return true;
        return TopAt(cam, root, screen) != null;
    }

    private bool OtherToolWantsLeftDrag()
    {
        if (paintInputBlocker == null) return false;
        return paintInputBlocker.selectionToolActive
            || paintInputBlocker.regionFillToolActive
            || paintInputBlocker.lassoToolActive
            || paintInputBlocker.eraserLassoActive;
    }

    /// <summary>
    /// With a tools panel the panel switches to the brush; without one the tool just deactivates
    /// itself.
    /// </summary>
    public void Done()
    {
        if (toolsPanel != null) toolsPanel.SelectBrush();
        else SetActive(false);
    }

    /// <summary>
    /// Sums item counts over non-null adapters; used only to choose the activation hint.
    /// </summary>
    public int TotalObjects()
    {
        int n = 0;
        for (int i = 0; i < adapters.Count; i++) if (adapters[i] != null) n += adapters[i].Count;
        return n;
    }

    /// <summary>
    /// While inactive only the Esc-return watch runs. When tools are dormant, a live press is ended
    /// as abandoned so no click action fires, but bakes keep processing. Without a camera or model
    /// the press and frame are dropped.
    /// </summary>
    private void Update()
    {
        if (!active)
        {
            WatchReturn();
            return;
        }
        if (overlay != null) overlay.MarkDirty();
        PruneSelection();
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptLayerPick)
        {
            if (pressLive) EndPress(cursorScreen, true);
            ProcessBakesAll();
            return;
        }
        ReleaseCamera(true);
        Camera cam = ResolveCamera();
        Transform root = ModelRoot();
        if (cam == null || root == null)
        {
            pressLive = false; dragKind = DragNone; hasFrame = false;
            return;
        }
        HandleKeys(cam, root);
        HandlePointer(cam, root);
        // During a move, rotate or scale the box is drawn from the snapshot mapped through xf, so
        // rebuilding here would move the reference mid-drag.
        if (dragKind == DragNone || dragKind == DragMarquee) RebuildFrame();
        ProcessBakesAll();
    }

    /// <summary>
    /// Runs the deferred edit once: commits are flushed, the adapter and item are remembered for
    /// WatchReturn and the item is opened in its tool. While inactive with a return target, it
    /// follows whatever the adapter's tool has selected so Esc comes back to that object.
    /// </summary>
    private void LateUpdate()
    {
        if (pendingEdit != null)
        {
            SurfaceObjectRef r = pendingEdit;
            pendingEdit = null;
            if (r.Alive())
            {
                FlushCommitAll();
                returnAdapter = r.adapter; returnItem = r.item;
                r.adapter.OpenInTool(r.item);
            }
            return;
        }
        if (active || returnAdapter == null) return;
        object sel = returnAdapter.ToolSelection();
        if (sel != null) returnItem = sel;
    }

    /// <summary>
    /// The return target is forgotten as soon as the current tool is no longer the adapter's tool.
    /// On Esc outside a text field it switches back to the pointer and reselects the remembered
    /// item if the adapter still contains it.
    /// </summary>
    private void WatchReturn()
    {
        if (returnAdapter == null) return;
        if (toolsPanel == null || toolsPanel.CurrentTool != returnAdapter.toolId)
        {
            returnAdapter = null; returnItem = null; return;
        }
        Keyboard kb = Keyboard.current;
        // Esc typed into a text field stays with that field.
        if (kb == null || !kb.escapeKey.wasPressedThisFrame || TextFieldHasFocus()) return;
        SurfaceObjectAdapter ad = returnAdapter;
        object item = returnItem;
        returnAdapter = null; returnItem = null;
        if (toolsPanel != null) toolsPanel.SelectPointer();
        selection.Clear();
        if (item != null && ad.Contains(item)) selection.Add(new SurfaceObjectRef(ad, item));
        RebuildFrame();
        SelectionChanged();
    }

    public void ProcessBakesAll()
    {
        for (int i = 0; i < adapters.Count; i++) if (adapters[i] != null) adapters[i].ProcessBakes();
    }

    public void FlushCommitAll()
    {
        for (int i = 0; i < adapters.Count; i++) if (adapters[i] != null) adapters[i].FlushCommit();
    }

    /// <summary>
    /// Esc cancels a live drag first (marquee restores its base selection, transforms restore
    /// poses), otherwise clears the selection. Other keys are ignored while pressing. Ctrl or
    /// Command with brackets reorders layers (Shift: within a layer); Ctrl+Shift+N splits, J joins,
    /// G gathers; plain brackets rotate; arrows nudge.
    /// </summary>
    private void HandleKeys(Camera cam, Transform root)
    {
        Keyboard kb = Keyboard.current;
        if (kb == null || TextFieldHasFocus()) return;
        if (kb.escapeKey.wasPressedThisFrame)
        {
            if (pressLive && dragKind != DragNone)
            {
                if (dragKind == DragMarquee)
                {
                    marqueeOn = false;
                    SetSelection(marqueeBase);
                }
                else CancelTransform();
                pressLive = false; dragKind = DragNone; pendingKind = DragNone;
                Say("Pointer: canceled.");
                return;
            }
            if (selection.Count > 0) ClearSelection();
            return;
        }
        if (pressLive) return;
        bool mods = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed || kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
        bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
        // Delete and Backspace act whether or not modifiers are held.
        if (kb.deleteKey.wasPressedThisFrame || kb.backspaceKey.wasPressedThisFrame) { DeleteSelection(); return; }
        if (mods && kb.dKey.wasPressedThisFrame) { DuplicateSelection(); return; }
        if (mods && kb.aKey.wasPressedThisFrame) { SelectAll(); return; }
        if (mods)
        {
            if (kb.rightBracketKey.wasPressedThisFrame || kb.leftBracketKey.wasPressedThisFrame)
            {
                int dir = kb.rightBracketKey.wasPressedThisFrame ? 1 : -1;
                // The reorder helper is looked up on first use and cached.
                if (reorder == null) reorder = VectorStackReorder.Find();
                Say(shift ? reorder.MoveWithinLayer(selection, dir) : reorder.MoveLayers(selection, dir));
                return;
            }
        }
        if (mods && shift)
        {
            if (kb.nKey.wasPressedThisFrame || kb.jKey.wasPressedThisFrame)
            {
                if (reorder == null) reorder = VectorStackReorder.Find();
                Say(kb.nKey.wasPressedThisFrame ? reorder.SplitToOwnLayers(selection) : reorder.JoinFirstLayer(selection));
                return;
            }
        }
        if (mods && shift && kb.gKey.wasPressedThisFrame)
        {
            if (reorder == null) reorder = VectorStackReorder.Find();
            Say(reorder.GatherIntoVector(selection));
            return;
        }
        // Reached with a bracket only when no Ctrl or Command is held, since that case returned
        // above.
        if (kb.leftBracketKey.wasPressedThisFrame) { RotateSelection(-rotateSnapDeg); return; }
        if (kb.rightBracketKey.wasPressedThisFrame) { RotateSelection(rotateSnapDeg); return; }
        // Modified arrow keys are left to other handlers.
        if (mods) return;
        // Nudges are in screen pixels, one per press or ten with Shift; up is positive y.
        float step = shift ? 10f : 1f;
        Vector2 nudge = Vector2.zero;
        if (kb.leftArrowKey.wasPressedThisFrame) nudge.x -= step;
        if (kb.rightArrowKey.wasPressedThisFrame) nudge.x += step;
        if (kb.upArrowKey.wasPressedThisFrame) nudge.y += step;
        if (kb.downArrowKey.wasPressedThisFrame) nudge.y -= step;
        if (nudge != Vector2.zero) NudgePixels(nudge);
    }

    /// <summary>
    /// Hover and scroll-scaling are evaluated only between presses. A new press resets all press
    /// state, and presses during navigation, over UI, in the camera's magic area or with a
    /// navigation modifier are dropped. Holding past dragStartPixels starts the drag; releasing
    /// ends the press.
    /// </summary>
    private void HandlePointer(Camera cam, Transform root)
    {
        if (!PointerInput.HasDevice()) return;
        Vector2 pos = PointerInput.Position();
        cursorScreen = pos;
        bool overUI = IsPointerOverUI(pos);
        bool navBusy = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        if (!pressLive)
        {
            hoverHandle = (hasFrame && !overUI) ? HandleAt(cam, pos) : HandleNone;
            hover = (!overUI && (hoverHandle == HandleNone || hoverHandle == HandleInside)) ? TopAt(cam, root, pos) : null;
            // With handles shown, scrolling needs the pointer over a handle or inside the box;
            // without them it needs a selected object under the pointer.
            bool over = HandlesOn() ? hoverHandle != HandleNone : (hover != null && IsSelected(hover));
            if (hasFrame && over && !overUI && !navBusy && !PointerInput.NavModifierHeld())
            {
                float s = PointerInput.ScrollY();
                if (Mathf.Abs(s) > 0.01f)
                {
                    RaycastHit h0;
                    // The scroll only scales when the pointer ray also hits the model.
                    if (RayModel(cam.ScreenPointToRay(pos), float.PositiveInfinity, out h0))
                        ScaleSelection(s > 0f ? scrollScaleStep : 1f / scrollScaleStep);
                }
            }
        }
        if (PointerInput.WasPressedThisFrame())
        {
            pressLive = false; dragKind = DragNone; pendingKind = DragNone;
            if (navBusy || overUI || (orbitCamera != null && orbitCamera.IsInMagicArea(pos)) || PointerInput.NavModifierHeld()) return;
            // Blurring any focused field lets the following key presses reach HandleKeys, which
            // skips input while a text field has focus.
            BlurTextField();
            pressLive = true;
            moved = false;
            pressScreen = pos;
            OnPress(cam, root, pos);
            return;
        }
        if (!pressLive) return;
        if (PointerInput.IsPressed())
        {
            if (!moved && (pos - pressScreen).magnitude > dragStartPixels)
            {
                moved = true;
                BeginDrag(cam, root);
            }
            if (moved) OnDrag(cam, root, pos);
        }
        else EndPress(pos, false);
    }

    /// <summary>
    /// Decides what the press will do if it becomes a drag and handles selection changes that
    /// happen on press. A double click opens, in priority, a selected hit, the top hit, or the
    /// single selected object when pressed inside its box. Ring means rotate, corners and edges
    /// mean scale, a hit means move, an empty spot inside the box means move, otherwise Shift means
    /// marquee and a plain press means navigate.
    /// </summary>
    private void OnPress(Camera cam, Transform root, Vector2 pos)
    {
        pressShift = PointerInput.ShiftHeld();
        pressHits = PickAll(cam, root, pos);
        pressHandle = hasFrame ? HandleAt(cam, pos) : HandleNone;
        bool dbl = Time.unscaledTime - lastClickTime <= doubleClickSeconds && (pos - lastClickPos).magnitude <= doubleClickPixels;
        lastClickTime = Time.unscaledTime;
        lastClickPos = pos;
        if (dbl && !pressShift)
        {
            SurfaceObjectRef target = FirstSelected(pressHits);
            if (target == null && pressHits.Count > 0) target = pressHits[0];
            if (target == null && selection.Count == 1 && pressHandle == HandleInside) target = selection[0];
            if (target != null)
            {
                // Resetting the click time stops a third quick click from counting as another
                // double click.
                pressLive = false; lastClickTime = -10f;
                EditInTool(target);
                return;
            }
        }
        if (pressHandle == HandleRing) { pendingKind = DragRotate; return; }
        // Covers both corners and edges, which sit between HandleCorner and HandleInside.
        if (pressHandle >= HandleCorner && pressHandle < HandleInside) { pendingKind = DragScale; return; }
        if (pressHits.Count > 0)
        {
            SurfaceObjectRef top = pressHits[0];
            // Shift toggles the top hit in or out of the selection; a drag then moves only if that
            // hit ended up selected.
            if (pressShift)
            {
                int at = IndexInSelection(top);
                if (at >= 0) selection.RemoveAt(at); else selection.Add(top);
                RebuildFrame();
                SelectionChanged();
                pendingKind = IndexInSelection(top) >= 0 ? DragMove : DragNone;
                return;
            }
            // Pressing on anything already selected keeps the whole selection so a drag moves it
            // together; otherwise the top hit replaces the selection.
            SurfaceObjectRef inSel = FirstSelected(pressHits);
            pressWasSelected = inSel != null;
            if (inSel == null) { selection.Clear(); selection.Add(top); RebuildFrame(); SelectionChanged(); }
            pendingKind = DragMove;
            return;
        }
        if (!pressShift && pressHandle == HandleInside)
        {
            pressWasSelected = false;
            pendingKind = DragMove;
            return;
        }
        pendingKind = pressShift ? DragMarquee : DragNavigate;
    }

    /// <summary>
    /// Marquee drags start from a copy of the current selection so they add to it. Move, rotate and
    /// scale need a selection and a frame; other kinds, such as navigate, start nothing here.
    /// </summary>
    private void BeginDrag(Camera cam, Transform root)
    {
        if (pendingKind == DragMarquee)
        {
            dragKind = DragMarquee;
            marqueeOn = true;
            marqueeA = pressScreen;
            marqueeB = pressScreen;
            marqueeBase = pressShift ? new List<SurfaceObjectRef>(selection) : new List<SurfaceObjectRef>();
            return;
        }
        if (pendingKind != DragMove && pendingKind != DragRotate && pendingKind != DragScale) return;
        if (selection.Count == 0 || !hasFrame) { dragKind = DragNone; return; }
        BeginTransform(cam, root, pendingKind, pressScreen);
    }

    /// <summary>
    /// The union of the base and the objects inside the rectangle is recomputed on each move, so
    /// shrinking the rectangle drops objects again.
    /// </summary>
    private void OnDrag(Camera cam, Transform root, Vector2 pos)
    {
        if (dragKind == DragMarquee)
        {
            marqueeB = pos;
            List<SurfaceObjectRef> inside = InRect(cam, root, marqueeA, marqueeB);
            List<SurfaceObjectRef> u = new List<SurfaceObjectRef>(marqueeBase);
            for (int i = 0; i < inside.Count; i++) if (Find(u, inside[i]) < 0) u.Add(inside[i]);
            SetSelection(u);
            return;
        }
        if (dragKind == DragMove || dragKind == DragRotate || dragKind == DragScale) UpdateTransform(cam, root, pos);
    }

    /// <summary>
    /// Click effects run only when the pointer never crossed the drag threshold and the press was
    /// not abandoned. Clicking an already-selected hit narrows a multi-selection to it, or with
    /// overlapping hits selects the next one, wrapping: hits [A,B,C] with C selected gives A. A
    /// plain click on empty model clears the selection and picks the mesh part.
    /// </summary>
    private void EndPress(Vector2 pos, bool abandoned)
    {
        pressLive = false;
        if (!moved && !abandoned)
        {
            if (pendingKind == DragMove && pressHits.Count > 0 && !pressShift && pressWasSelected)
            {
                SurfaceObjectRef top = FirstSelected(pressHits);
                if (selection.Count > 1 && top != null) { List<SurfaceObjectRef> one = new List<SurfaceObjectRef>(); one.Add(top); SetSelection(one); }
                else if (pressHits.Count > 1 && top != null)
                {
                    int idx = Find(pressHits, top);
                    List<SurfaceObjectRef> next = new List<SurfaceObjectRef>(); next.Add(pressHits[(idx + 1) % pressHits.Count]);
                    SetSelection(next);
                }
            }
            else if (pendingKind == DragMove && pressHits.Count == 0 && !pressShift) ClearSelection();
            else if (pendingKind == DragNavigate || (pendingKind == DragMarquee && !pressShift)) { ClearSelection(); PickMeshAt(pos); }
        }
        // The marquee kept SelectionChanged quiet while dragging; it is reported once here.
        if (dragKind == DragMarquee) { marqueeOn = false; SelectionChanged(); }
        else if (dragKind != DragNone) EndTransform();
        dragKind = DragNone;
        pendingKind = DragNone;
        pressWasSelected = false;
    }

    /// <summary>
    /// Helpers are found lazily, including inactive ones. Nothing happens unless the click resolves
    /// to a part index of zero or more. The layer picker's revealRow flag is switched off for the
    /// pick and restored in finally even if the pick throws; the part is then revealed, recorded,
    /// pulsed and its row flashed.
    /// </summary>
    public void PickMeshAt(Vector2 screen)
    {
        if (submeshSelection == null) submeshSelection = FindObjectOfType<SubmeshSelectionController>(true);
        if (meshesPanel == null) meshesPanel = FindObjectOfType<MeshesPanelController>(true);
        if (submeshSelection == null || meshesPanel == null) return;
        int ix = submeshSelection.ResolvePositional(screen);
        if (ix < 0) return;
        if (clickPicksLayer)
        {
            if (layerPicker == null) layerPicker = FindObjectOfType<LayerUnderCursorPicker>(true);
            if (layerPicker != null)
            {
                bool saved = layerPicker.revealRow;
                layerPicker.revealRow = false;
                try { layerPicker.PickAt(screen); }
                finally { layerPicker.revealRow = saved; }
            }
        }
        meshesPanel.RevealPart(ix);
        lastPickedMesh = ix;
        if (partHighlight == null) partHighlight = FindObjectOfType<SelectedSubmeshHighlight>(true);
        if (partHighlight != null) partHighlight.FlashPulses(ix, 1, pickFlashSeconds);
        meshesPanel.FlashRow(ix);
    }

    /// <summary>
    /// Captures a pose for each live selected object into the parallel lists. The snap tolerance is
    /// the larger of half the frame's half-diagonal and 3% of the model size: half extents 0.3 and
    /// 0.4 give a half-diagonal of 0.5, so 0.25, which beats 0.06 for a model of size 2.
    /// </summary>
    private void CaptureSelection(Transform root)
    {
        poses.Clear();
        posed.Clear();
        for (int i = 0; i < selection.Count; i++)
        {
            SurfaceObjectRef r = selection[i];
            if (r == null || !r.Alive()) continue;
            posed.Add(r);
            poses.Add(r.adapter.Capture(r.item, root));
        }
        float size = Mathf.Max(0.0001f, HairFlowSnapshot.ModelSize(root));
        float half = Mathf.Sqrt(frameHalfW * frameHalfW + frameHalfH * frameHalfH);
        baseTolerance = Mathf.Max(half * 0.5f, size * 0.03f);
        snapTolerance = baseTolerance;
    }

    /// <summary>
    /// Snapshots the frame, captures poses and starts from an identity transform around the
    /// snapshot. If the press ray misses the frame plane, the frame origin stands in for the press
    /// point, giving a press angle of zero.
    /// </summary>
    private void BeginTransform(Camera cam, Transform root, int kind, Vector2 screen)
    {
        f0Origin = frameOrigin;
        f0Right = frameRight;
        f0Up = frameUp;
        f0HalfW = frameHalfW;
        f0HalfH = frameHalfH;
        CaptureSelection(root);
        xf = SurfacePointerTransform.Identity(f0Origin, f0Right, f0Up);
        if (!PlanePoint(cam, screen, out pressWorld)) pressWorld = f0Origin;
        Vector3 d0 = pressWorld - f0Origin;
        pressLocal = new Vector2(Vector3.Dot(d0, f0Right), Vector3.Dot(d0, f0Up));
        pressAngle = Mathf.Atan2(pressLocal.y, pressLocal.x) * Mathf.Rad2Deg;
        lastApplyPos = new Vector2(float.NaN, float.NaN);
        dragKind = kind;
    }

    /// <summary>
    /// Rebuilds xf from scratch each time from the press reference, so results never accumulate
    /// error. Frames with the same pointer position and modifiers are skipped, and nothing changes
    /// if the plane cannot be hit. Ctrl while scaling also scales thickness.
    /// </summary>
    private void UpdateTransform(Camera cam, Transform root, Vector2 pos)
    {
        bool shift = PointerInput.ShiftHeld();
        bool alt = AltHeld();
        bool ctrl = CtrlHeld();
        if (pos == lastApplyPos && alt == lastApplyAlt && shift == lastApplyShift && ctrl == lastApplyCtrl) return;
        Vector3 hit;
        if (!PlanePoint(cam, pos, out hit)) return;
        Vector3 d = hit - f0Origin;
        Vector2 local = new Vector2(Vector3.Dot(d, f0Right), Vector3.Dot(d, f0Up));
        xf.scaleThickness = ctrl && dragKind == DragScale;
        if (dragKind == DragMove)
        {
            xf.translation = hit - pressWorld;
        }
        else if (dragKind == DragRotate)
        {
            // Rotation angle is wrapped into -180..180: pressing at 10 degrees and moving to 200
            // gives 190, wrapped to -170; Shift with a 15 degree step snaps it to -165.
            float ang = Mathf.Atan2(local.y, local.x) * Mathf.Rad2Deg - pressAngle;
            ang = Mathf.Repeat(ang + 180f, 360f) - 180f;
            if (shift) ang = Mathf.Round(ang / rotateSnapDeg) * rotateSnapDeg;
            xf.angleDeg = ang;
        }
        else if (dragKind == DragScale)
        {
            int hk = pressHandle;
            // Corner handles are 0..3 in BoxCorners order: 0 at (-,-), 1 at (+,-), 2 at (+,+), 3
            // at (-,+) along right and up; anything else reaching here is taken as an edge.
            bool wasCorner = hk >= HandleCorner && hk < HandleEdge;
            if (wasCorner)
            {
                int c = hk - HandleCorner;
                float cx = (c == 1 || c == 2) ? 1f : -1f;
                float cy = (c == 2 || c == 3) ? 1f : -1f;
                // The pivot is the opposite corner, or the centre with Shift.
                Vector2 centered = shift ? Vector2.zero : new Vector2(-cx * f0HalfW, -cy * f0HalfH);
                xf.pivot = f0Origin + f0Right * centered.x + f0Up * centered.y;
                Vector2 refP = pressLocal - centered;
                Vector2 curP = local - centered;
                if (!alt)
                {
                    // Uniform scale is the ratio of cursor to press distance from the pivot,
                    // clamped to 0.02..50: press 1.0 away and cursor 1.5 away gives 1.5.
                    float k = Mathf.Clamp(curP.magnitude / Mathf.Max(1e-06f, refP.magnitude), 0.02f, 50f);
                    xf.kx = k; xf.ky = k;
                }
                else
                {
                    // With Alt each axis scales on its own; an axis with no press offset stays at
                    // 1 rather than dividing by zero.
                    xf.kx = Mathf.Abs(refP.x) > 1e-06f ? Mathf.Clamp(curP.x / refP.x, 0.02f, 50f) : 1f;
                    xf.ky = Mathf.Abs(refP.y) > 1e-06f ? Mathf.Clamp(curP.y / refP.y, 0.02f, 50f) : 1f;
                }
            }
            else
            {
                // Edge i lies between corners i and i+1: 0 bottom, 1 right, 2 top, 3 left; right
                // and left scale width, top and bottom height.
                int e = hk - HandleEdge;
                bool horiz = e == 1 || e == 3;
                float sign = (e == 1 || e == 2) ? 1f : -1f;
                float half = horiz ? f0HalfW : f0HalfH;
                // The opposite edge is the anchor, or the centre with Shift. With half width 2 on
                // the right edge the anchor is -2; a press at x=2 and cursor at x=4 give 6/4, so
                // 1.5.
                float anchor = shift ? 0f : -sign * half;
                xf.pivot = f0Origin + (horiz ? f0Right : f0Up) * anchor;
                float refC = (horiz ? pressLocal.x : pressLocal.y) - anchor;
                float curC = (horiz ? local.x : local.y) - anchor;
                float s = Mathf.Abs(refC) > 1e-06f
                    ? Mathf.Clamp(curC / refC, 0.02f, 50f)
                    : 1f;
                if (horiz) { xf.kx = s; xf.ky = 1f; }
                else { xf.ky = s; xf.kx = 1f; }
            }
        }
        lastApplyPos = pos;
        lastApplyAlt = alt;
        lastApplyShift = shift;
        lastApplyCtrl = ctrl;
        // Tolerance grows with scale and travel: base 0.25 with a largest scale of 2 and a
        // translation of 0.5 gives 1.0.
        snapTolerance = baseTolerance * Mathf.Max(1f, Mathf.Max(xf.kx, xf.ky)) + xf.translation.magnitude;
        ApplyPoses(root);
    }

    /// <summary>
    /// Each object is re-posed from its captured pose with the current xf and flagged as changed;
    /// dead references are skipped.
    /// </summary>
    private void ApplyPoses(Transform root)
    {
        for (int i = 0; i < posed.Count; i++)
        {
            SurfaceObjectRef r = posed[i];
            if (r == null || !r.Alive()) continue;
            r.adapter.ApplyPose(r.item, poses[i], xf, root);
            r.adapter.MarkChanged(r.item);
        }
    }

    private void EndTransform()
    {
        // The verb is read before dragKind is reset.
        string verb = dragKind == DragMove ? "moved" : (dragKind == DragRotate ? "turned" : "sized");
        dragKind = DragNone;
        xf = null;
        poses.Clear();
        posed.Clear();
        RebuildFrame();
        Say("Pointer: " + Describe() + " " + verb + ".");
    }

    /// <summary>
    /// Applying identity to the captured poses puts every object back where the transform started.
    /// </summary>
    private void CancelTransform()
    {
        Transform root = ModelRoot();
        if (xf != null && root != null)
        {
            xf = SurfacePointerTransform.Identity(f0Origin, f0Right, f0Up);
            ApplyPoses(root);
        }
        xf = null;
        poses.Clear();
        posed.Clear();
        RebuildFrame();
    }

    /// <summary>
    /// Runs a single transform the same way a drag would: capture, apply once, then drop the poses
    /// and refresh the frame. Rotation, scroll scaling, nudging and duplicate placement all use it.
    /// </summary>
    public void ApplyOnce(SurfacePointerTransform t)
    {
        Transform root = ModelRoot();
        if (root == null || t == null || selection.Count == 0) return;
        CaptureSelection(root);
        xf = t;
        snapTolerance = baseTolerance * Mathf.Max(1f, Mathf.Max(t.kx, t.ky)) + t.translation.magnitude;
        ApplyPoses(root);
        xf = null;
        poses.Clear();
        posed.Clear();
        RebuildFrame();
    }

    public void RotateSelection(float deg)
    {
        if (selection.Count == 0 || !hasFrame) return;
        SurfacePointerTransform t = SurfacePointerTransform.Identity(frameOrigin, frameRight, frameUp);
        t.angleDeg = deg;
        ApplyOnce(t);
    }

    /// <summary>
    /// Unlike dragging, where Ctrl scales thickness, the scroll path uses Shift for it.
    /// </summary>
    public void ScaleSelection(float k)
    {
        if (selection.Count == 0 || !hasFrame) return;
        SurfacePointerTransform t = SurfacePointerTransform.Identity(frameOrigin, frameRight, frameUp);
        t.kx = k;
        t.ky = k;
        t.scaleThickness = PointerInput.ShiftHeld();
        ApplyOnce(t);
    }

    public void NudgePixels(Vector2 px)
    {
        if (selection.Count == 0 || !hasFrame) return;
        SurfacePointerTransform t = SurfacePointerTransform.Identity(frameOrigin, frameRight, frameUp);
        t.translation = ScreenOffsetToWorld(px);
        ApplyOnce(t);
    }

    /// <summary>
    /// Converts a screen-pixel offset along the camera's right and up into world units at the frame
    /// origin: at 100 pixels per world unit, 24 pixels is 0.24. Returns zero without a camera or
    /// with a non-positive scale.
    /// </summary>
    public Vector3 ScreenOffsetToWorld(Vector2 px)
    {
        Camera cam = ResolveCamera();
        if (cam == null) return Vector3.zero;
        float ppw = SurfacePointerGeometry.PixelsPerWorld(cam, frameOrigin);
        if (ppw <= 0.000001f) return Vector3.zero;
        return (cam.transform.right * px.x + cam.transform.up * px.y) / ppw;
    }

    /// <summary>
    /// Pulls a point onto the visible model. A ray is cast along the reversed normal from tol above
    /// the point over 2*tol; failing that, the camera ray through the point's screen position is
    /// accepted if its hit lies within tol. A zero normal falls back to up, a non-positive
    /// tolerance to 0.05; on failure p and n are left as they were.
    /// </summary>
    public bool Snap(ref Vector3 p, ref Vector3 n)
    {
        float tol = snapTolerance > 0f ? snapTolerance : 0.05f;
        Vector3 nn = n.sqrMagnitude > 0.000000000001f ? n.normalized : Vector3.up;
        RaycastHit hit;
        if (RayModel(new Ray(p + nn * tol, -nn), tol * 2f, out hit)) { p = hit.point; n = hit.normal; return true; }
        Camera cam = ResolveCamera();
        if (cam != null)
        {
            Vector3 sp = cam.WorldToScreenPoint(p);
            if (sp.z > 0f && RayModel(cam.ScreenPointToRay(sp), float.PositiveInfinity, out hit))
                if ((hit.point - p).magnitude <= tol) { p = hit.point; n = hit.normal; return true; }
        }
        return false;
    }

    /// <summary>
    /// With a visibility controller, hidden parts are excluded from the hit.
    /// </summary>
    private bool RayModel(Ray ray, float dist, out RaycastHit hit)
    {
        int mask = OrientationGizmo.PaintRaycastMask();
        if (submeshVisibility != null) return submeshVisibility.RaycastVisible(ray, dist, mask, out hit);
        return Physics.Raycast(ray, out hit, dist, mask);
    }

    public void ClearSelection()
    {
        if (selection.Count == 0) return;
        selection.Clear();
        RebuildFrame();
        SelectionChanged();
    }

    /// <summary>
    /// Skips all work when the new list matches the old one in order. During a marquee only the
    /// option bar is refreshed, so the status line is not rewritten on each pointer move.
    /// </summary>
    public void SetSelection(List<SurfaceObjectRef> list)
    {
        bool same = list.Count == selection.Count;
        for (int i = 0; same && i < list.Count; i++) same = list[i].Same(selection[i]);
        if (same) return;
        selection.Clear();
        selection.AddRange(list);
        RebuildFrame();
        if (dragKind != DragMarquee) SelectionChanged();
        else if (optionBar != null) optionBar.SyncFromTool();
    }

    public void SelectAll()
    {
        SetSelection(AllObjects());
    }

    /// <summary>
    /// The hint depends on whether handles are showing, since scaling and turning then work through
    /// the handles rather than scroll and brackets.
    /// </summary>
    public void SelectionChanged()
    {
        if (optionBar != null) optionBar.SyncFromTool();
        if (selection.Count == 0)
        {
            Say("Pointer: nothing selected.");
            return;
        }
        if (HandlesOn()) Say("Pointer: " + Describe() + " selected. Drag to move, the ring to turn, a corner or edge to size from the opposite side (Shift: from the center; Alt once dragging: free aspect; Ctrl: widths too). Double-click to edit.");
        else Say("Pointer: " + Describe() + " selected. Drag to move, scroll over it to size, [ ] to turn, arrows to nudge. Double-click to edit.");
    }

    public string Describe()
    {
        if (selection.Count == 1) return selection[0].Label();
        return selection.Count + " objects";
    }

    /// <summary>
    /// Walks backward so RemoveAt does not skip entries. If an object vanishes mid-transform, the
    /// drag is dropped without restoring poses, because the captured lists may no longer match the
    /// selection.
    /// </summary>
    private void PruneSelection()
    {
        bool removed = false;
        for (int i = selection.Count - 1; i >= 0; i--)
        {
            if (selection[i] == null || !selection[i].Alive())
            {
                selection.RemoveAt(i);
                removed = true;
            }
        }
        if (hover != null && !hover.Alive()) hover = null;
        if (removed)
        {
            if (dragKind != DragNone && dragKind != DragMarquee)
            {
                dragKind = DragNone;
                pressLive = false;
                xf = null;
                poses.Clear();
                posed.Clear();
            }
            RebuildFrame();
            if (optionBar != null) optionBar.SyncFromTool();
        }
    }

    public int IndexInSelection(SurfaceObjectRef r)
    {
        return Find(selection, r);
    }

    public bool IsSelected(SurfaceObjectRef r)
    {
        return Find(selection, r) >= 0;
    }

    /// <summary>
    /// Matches through Same rather than reference equality, skipping null entries; -1 for a null
    /// ref or no match.
    /// </summary>
    private static int Find(List<SurfaceObjectRef> list, SurfaceObjectRef r)
    {
        if (r == null) return -1;
        for (int i = 0; i < list.Count; i++) if (list[i] != null && list[i].Same(r)) return i;
        return -1;
    }

    /// <summary>
    /// Returns the nearest hit that is selected, since hits are ordered nearest first.
    /// </summary>
    private SurfaceObjectRef FirstSelected(List<SurfaceObjectRef> hits)
    {
        for (int i = 0; i < hits.Count; i++) if (IsSelected(hits[i])) return hits[i];
        return null;
    }

    /// <summary>
    /// Numbers objects in adapter order then item order; null items are skipped without using a
    /// number. PickAll uses this number to break distance ties.
    /// </summary>
    public List<SurfaceObjectRef> AllObjects()
    {
        List<SurfaceObjectRef> list = new List<SurfaceObjectRef>();
        int order = 0;
        for (int a = 0; a < adapters.Count; a++)
        {
            SurfaceObjectAdapter ad = adapters[a];
            if (ad == null) continue;
            int n = ad.Count;
            for (int i = 0; i < n; i++)
            {
                object it = ad.Item(i);
                if (it == null) continue;
                SurfaceObjectRef r = new SurfaceObjectRef(ad, it);
                r.order = order++;
                list.Add(r);
            }
        }
        return list;
    }

    /// <summary>
    /// Selects the object and only records the request; LateUpdate opens it after this frame's
    /// input has been handled.
    /// </summary>
    public void EditInTool(SurfaceObjectRef r)
    {
        if (r == null || !r.Alive()) return;
        selection.Clear();
        selection.Add(r);
        RebuildFrame();
        pendingEdit = r;
        Say("Pointer: opening " + r.Label() + " in its own tool. Esc there comes back here.");
    }

    public void EditSelected()
    {
        if (selection.Count == 0)
        {
            Say("Pointer: select an object first, then Edit opens it in its own tool.");
            return;
        }
        EditInTool(selection[0]);
    }

    /// <summary>
    /// Asks for confirmation only when some selected object owns layers. The list is copied first,
    /// so the confirm callback deletes what was selected when asked even if the selection changes
    /// meanwhile. Title and detail text change with the object count and with how many own layers.
    /// </summary>
    public void DeleteSelection()
    {
        if (selection.Count == 0) { Say("Pointer: select something first to delete it."); return; }
        List<SurfaceObjectRef> doomed = new List<SurfaceObjectRef>(selection);
        int withLayers = 0;
        for (int i = 0; i < doomed.Count; i++) if (doomed[i].adapter.OwnsLayers(doomed[i].item)) withLayers++;
        if (withLayers == 0) { DeleteNow(doomed); return; }
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        VisualElement app = root != null ? root.Q("app") ?? root : null;
        string title = doomed.Count == 1 ? "Delete this\n" + doomed[0].adapter.kindName.ToLowerInvariant() + "?" : "Delete these\n" + doomed.Count + " objects?";
        string detail = withLayers == 1
            ? (doomed.Count == 1 ? "\"" + doomed[0].Label() + "\" and its own layers will be removed from every channel." : "One of them has layers of its own; they will be removed from every channel.")
            : (withLayers.ToString() + " of them have layers of their own; those layers will be removed from every channel.");
        DestructiveConfirmDialog.Show(app, title, detail, "Delete", () => DeleteNow(doomed), null);
    }

    /// <summary>
    /// Objects that died while the dialog was open are skipped, and the count reports only those
    /// actually removed.
    /// </summary>
    private void DeleteNow(List<SurfaceObjectRef> doomed)
    {
        int n = 0;
        for (int i = 0; i < doomed.Count; i++)
        {
            if (doomed[i] == null || !doomed[i].Alive()) continue;
            doomed[i].adapter.RemoveWithPaint(doomed[i].item);
            n++;
        }
        selection.Clear();
        RebuildFrame();
        if (optionBar != null) optionBar.SyncFromTool();
        Say("Pointer: " + n + (n == 1 ? " object" : " objects") + " deleted.");
    }

    /// <summary>
    /// Copies that an adapter refuses are skipped; the rest are stored, selected and offset by one
    /// step so they do not sit exactly on the originals.
    /// </summary>
    public void DuplicateSelection()
    {
        if (selection.Count == 0) { Say("Pointer: select something first to duplicate it."); return; }
        List<SurfaceObjectRef> copies = new List<SurfaceObjectRef>();
        for (int i = 0; i < selection.Count; i++)
        {
            SurfaceObjectRef r = selection[i];
            if (r == null || !r.Alive()) continue;
            object c = r.adapter.Duplicate(r.item);
            if (c == null) continue;
            r.adapter.AddToStore(c);
            copies.Add(new SurfaceObjectRef(r.adapter, c));
        }
        PlaceCopies(copies, 1);
        Say("Pointer: duplicated " + (copies.Count == 1 ? copies[0].Label() : copies.Count + " objects") + ".");
    }

    /// <summary>
    /// Stores duplicates plus the originals' poses, and remembers where the frame centre sat on
    /// screen, its depth and the camera rotation, so Paste can drop copies at the same screen spot
    /// from a new view. Without a frame the anchor is the world origin. The tolerance uses the same
    /// rule as CaptureSelection.
    /// </summary>
    public void CopySelection()
    {
        if (selection.Count == 0) { Say("Pointer: select something first to copy it."); return; }
        clipboard.Clear();
        clipPoses.Clear();
        Transform root = ModelRoot();
        Camera cam = ResolveCamera();
        for (int i = 0; i < selection.Count; i++)
        {
            SurfaceObjectRef r = selection[i];
            if (r == null || !r.Alive()) continue;
            object c = r.adapter.Duplicate(r.item);
            if (c == null) continue;
            clipboard.Add(new SurfaceObjectRef(r.adapter, c));
            clipPoses.Add(root != null ? r.adapter.Capture(r.item, root) : new SurfacePointerPose());
        }
        RebuildFrame();
        clipAnchorWorld = hasFrame ? frameOrigin : Vector3.zero;
        if (cam != null)
        {
            Vector3 sp = cam.WorldToScreenPoint(clipAnchorWorld);
            clipAnchorScreen = new Vector2(sp.x, sp.y);
            clipCamRotation = cam.transform.rotation;
            clipCamDistance = Mathf.Max(0.001f, sp.z);
        }
        float size = root != null ? Mathf.Max(0.0001f, HairFlowSnapshot.ModelSize(root)) : 1f;
        float half = Mathf.Sqrt(frameHalfW * frameHalfW + frameHalfH * frameHalfH);
        clipTolerance = Mathf.Max(half * 0.5f, size * 0.03f);
        pasteCount = 0;
        if (optionBar != null) optionBar.SyncFromTool();
        Say("Pointer: copied " + (clipboard.Count == 1 ? clipboard[0].adapter.Label(clipboard[0].item) : clipboard.Count + " objects") + ". Ctrl+V pastes it at this spot on screen - turn the model between pastes.");
    }

    /// <summary>
    /// Casts through the remembered screen point; if the model is missed the target is the point at
    /// the copy-time depth along that ray. The transform first turns by the camera's rotation since
    /// copy time, then moves the anchor onto the target. Each paste duplicates the clipboard
    /// entries again, so they can be pasted repeatedly; an entry without a saved pose is stored
    /// unposed.
    /// </summary>
    public void Paste()
    {
        if (clipboard.Count == 0) { Say("Pointer: nothing copied yet. Select objects and press Ctrl+C (or Copy on the bar)."); return; }
        Transform root = ModelRoot();
        Camera cam = ResolveCamera();
        if (root == null || cam == null) { Say("Pointer: load a model to paste onto."); return; }
        Ray ray = cam.ScreenPointToRay(clipAnchorScreen);
        RaycastHit hit;
        Vector3 target = RayModel(ray, float.PositiveInfinity, out hit) ? hit.point : ray.GetPoint(clipCamDistance);
        SurfacePointerTransform t = SurfacePointerTransform.Identity(clipAnchorWorld, cam.transform.right, cam.transform.up);
        t.preRotation = cam.transform.rotation * Quaternion.Inverse(clipCamRotation);
        t.translation = target - clipAnchorWorld;
        snapTolerance = clipTolerance;
        List<SurfaceObjectRef> fresh = new List<SurfaceObjectRef>();
        for (int i = 0; i < clipboard.Count; i++)
        {
            SurfaceObjectRef r = clipboard[i];
            if (r == null || r.adapter == null) continue;
            object c = r.adapter.Duplicate(r.item);
            if (c == null) continue;
            if (i < clipPoses.Count) r.adapter.ApplyPose(c, clipPoses[i], t, root);
            r.adapter.AddToStore(c);
            r.adapter.MarkChanged(c);
            fresh.Add(new SurfaceObjectRef(r.adapter, c));
        }
        pasteCount++;
        selection.Clear();
        selection.AddRange(fresh);
        RebuildFrame();
        if (optionBar != null) optionBar.SyncFromTool();
        Say("Pointer: pasted " + (fresh.Count == 1 ? fresh[0].Label() : fresh.Count + " objects") + " at the same spot on screen. Turn the model and paste again for another.");
    }

    /// <summary>
    /// Selects the copies and shifts them by steps times the offset, right and down (screen y grows
    /// upward, hence -px). Without a frame the copies are only flagged as changed. Steps below 1
    /// count as 1.
    /// </summary>
    private void PlaceCopies(List<SurfaceObjectRef> copies, int steps)
    {
        selection.Clear();
        selection.AddRange(copies);
        RebuildFrame();
        if (copies.Count > 0 && hasFrame)
        {
            float px = duplicateOffsetPixels * Mathf.Max(1, steps);
            SurfacePointerTransform t = SurfacePointerTransform.Identity(frameOrigin, frameRight, frameUp);
            t.translation = ScreenOffsetToWorld(new Vector2(px, -px));
            ApplyOnce(t);
        }
        else for (int i = 0; i < copies.Count; i++) copies[i].adapter.MarkChanged(copies[i].item);
        if (optionBar != null) optionBar.SyncFromTool();
    }

    /// <summary>
    /// A single object whose adapter supplies a frame uses it directly. Otherwise a camera-aligned
    /// box is fitted around the adapters' box points or sampled shapes, centred between the
    /// extremes and padded in screen pixels converted at the centroid. At 100 pixels per unit a 0.5
    /// span gives half 0.25+0.06=0.31, and at least 0.1.
    /// </summary>
    public void RebuildFrame()
    {
        if (selection.Count == 0) { hasFrame = false; frameOwn = false; return; }
        Camera cam = ResolveCamera();
        Transform root = ModelRoot();
        // This early exit leaves frameOwn as it was.
        if (cam == null || root == null) { hasFrame = false; return; }
        if (selection.Count == 1)
        {
            SurfaceObjectRef r = selection[0];
            Vector3 oo, ro, uo;
            float hw, hh;
            if (r.adapter.GetFrame(r.item, root, out oo, out ro, out uo, out hw, out hh))
            {
                frameOrigin = oo; frameRight = ro; frameUp = uo; frameHalfW = hw; frameHalfH = hh;
                frameOwn = true;
                hasFrame = true;
                return;
            }
        }
        Vector3 r2 = cam.transform.right;
        Vector3 u2 = cam.transform.up;
        scratchPts.Clear();
        for (int i = 0; i < selection.Count; i++)
        {
            SurfaceObjectRef r = selection[i];
            if (r == null || r.adapter == null) continue;
            // True means the adapter already supplied its box points; otherwise the sampled shape
            // is used.
            if (r.adapter.GetBoxPoints(r.item, root, scratchPts)) continue;
            AppendShape(r, root, scratchPts);
        }
        if (scratchPts.Count == 0) { hasFrame = false; return; }
        Vector3 c = Vector3.zero;
        for (int i = 0; i < scratchPts.Count; i++) c += scratchPts[i];
        c /= scratchPts.Count;
        float minA = float.MaxValue, maxA = float.MinValue, minB = float.MaxValue, maxB = float.MinValue;
        for (int i = 0; i < scratchPts.Count; i++)
        {
            Vector3 d = scratchPts[i] - c;
            float a = Vector3.Dot(d, r2);
            float b = Vector3.Dot(d, u2);
            if (a < minA) minA = a;
            if (a > maxA) maxA = a;
            if (b < minB) minB = b;
            if (b > maxB) maxB = b;
        }
        float ppw = SurfacePointerGeometry.PixelsPerWorld(cam, c);
        float oneAsWorld = ppw > 0.000001f ? 1f / ppw : 0f;
        frameOrigin = c + r2 * ((minA + maxA) * 0.5f) + u2 * ((minB + maxB) * 0.5f);
        frameRight = r2;
        frameUp = u2;
        frameHalfW = Mathf.Max((maxA - minA) * 0.5f + boxPadPixels * oneAsWorld, minBoxHalfPixels * oneAsWorld);
        frameHalfH = Mathf.Max((maxB - minB) * 0.5f + boxPadPixels * oneAsWorld, minBoxHalfPixels * oneAsWorld);
        frameOwn = false;
        hasFrame = true;
    }

    /// <summary>
    /// Corners go bottom-left, bottom-right, top-right, top-left along the frame axes. While a
    /// transform is running they come from the snapshot and are mapped through xf, so the box
    /// follows the objects.
    /// </summary>
    public bool BoxCorners(Vector3[] into)
    {
        if (!hasFrame || into == null || into.Length < 4) return false;
        bool dragging = xf != null && (dragKind == DragMove || dragKind == DragRotate || dragKind == DragScale);
        Vector3 o = dragging ? f0Origin : frameOrigin;
        Vector3 right = (dragging ? f0Right : frameRight) * (dragging ? f0HalfW : frameHalfW);
        Vector3 up = (dragging ? f0Up : frameUp) * (dragging ? f0HalfH : frameHalfH);
        into[0] = o - right - up;
        into[1] = o + right - up;
        into[2] = o + right + up;
        into[3] = o - right + up;
        if (dragging) for (int i = 0; i < 4; i++) into[i] = xf.Map(into[i]);
        return true;
    }

    /// <summary>
    /// Fails if any corner cannot be projected to the screen. Edge i is the midpoint of corners i
    /// and i+1, so edges[2] is the top edge; the ring sits ringLiftPixels beyond it, away from the
    /// box centre, or straight up when the box has no size on screen.
    /// </summary>
    public bool BoxScreen(Camera cam, Vector2[] corners, Vector2[] edges, out Vector2 ring, out Vector2 topMid)
    {
        ring = topMid = Vector2.zero;
        if (cam == null || !BoxCorners(boxWorld)) return false;
        for (int i = 0; i < 4; i++) if (!SurfacePointerGeometry.ToScreen(cam, boxWorld[i], out corners[i])) return false;
        for (int i = 0; i < 4; i++) edges[i] = (corners[i] + corners[(i + 1) % 4]) * 0.5f;
        Vector2 center = (corners[0] + corners[2]) * 0.5f;
        topMid = edges[2];
        Vector2 outward = topMid - center;
        outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector2.up;
        ring = topMid + outward * ringLiftPixels;
        return true;
    }

    /// <summary>
    /// Tests in priority order: ring, corners, edges, then inside the quad. An edge handle is
    /// skipped when that edge is shorter than three handle radii, 33 pixels by default, so corners
    /// stay reachable on small boxes.
    /// </summary>
    public int HandleAt(Camera cam, Vector2 screen)
    {
        if (!HandlesOn()) return HandleNone;
        Vector2 ring, topMid;
        if (!BoxScreen(cam, hc, he, out ring, out topMid)) return HandleNone;
        if ((ring - screen).magnitude <= handlePickPixels) return HandleRing;
        for (int i = 0; i < 4; i++) if ((hc[i] - screen).magnitude <= handlePickPixels) return HandleCorner + i;
        for (int i = 0; i < 4; i++)
        {
            if ((hc[i] - hc[(i + 1) % 4]).magnitude < handlePickPixels * 3f) continue;
            if ((he[i] - screen).magnitude <= handlePickPixels) return HandleEdge + i;
        }
        if (SurfacePointerGeometry.PointInQuad(screen, hc[0], hc[1], hc[2], hc[3])) return HandleInside;
        return HandleNone;
    }

    /// <summary>
    /// Intersects the pointer ray with the frame plane, the snapshot frame while dragging. If the
    /// ray is parallel to it or the plane lies behind the camera, a camera-facing plane through the
    /// same origin is tried instead.
    /// </summary>
    public bool PlanePoint(Camera cam, Vector2 screen, out Vector3 world)
    {
        world = Vector3.zero;
        if (cam == null) return false;
        bool dragging = dragKind == DragMove || dragKind == DragRotate || dragKind == DragScale;
        Vector3 o = dragging ? f0Origin : frameOrigin;
        Vector3 n = Vector3.Cross(dragging ? f0Right : frameRight, dragging ? f0Up : frameUp);
        if (n.sqrMagnitude < 0.000000000001f) return false;
        Ray ray = cam.ScreenPointToRay(screen);
        Plane plane = new Plane(n.normalized, o);
        float dist;
        if (!plane.Raycast(ray, out dist))
        {
            plane = new Plane(-cam.transform.forward, o);
            if (!plane.Raycast(ray, out dist)) return false;
        }
        world = ray.GetPoint(dist);
        return true;
    }

    /// <summary>
    /// Footprints contribute their raw points; other objects are sampled into a polyline, closed
    /// when the adapter reports the item as closed.
    /// </summary>
    public void AppendShape(SurfaceObjectRef r, Transform root, List<Vector3> into)
    {
        if (r == null || r.adapter == null) return;
        scratchCurve.Clear();
        List<Vector3> src = new List<Vector3>();
        r.adapter.GetPoints(r.item, root, src);
        if (r.adapter.IsFootprint)
        {
            into.AddRange(src);
            return;
        }
        SurfacePointerGeometry.SampleCurve(src, r.adapter.IsClosed(r.item), curveStepsPerSpan, scratchCurve);
        into.AddRange(scratchCurve);
    }

    /// <summary>
    /// Returns every object within reach, nearest first. For a footprint the first four points form
    /// a screen quad: inside gives distance 0, outside uses the distance to its closed outline. For
    /// curves the pick width in world units is turned into pixels at the first point and subtracted
    /// from the distance. Distances within 0.001 put the higher-numbered object first.
    /// </summary>
    public List<SurfaceObjectRef> PickAll(Camera cam, Transform root, Vector2 screen)
    {
        List<SurfaceObjectRef> hits = new List<SurfaceObjectRef>();
        scratchDist.Clear();
        if (cam == null || root == null) return hits;
        List<SurfaceObjectRef> all = AllObjects();
        List<Vector3> curve = new List<Vector3>();
        Vector2[] quad = new Vector2[4];
        for (int i = 0; i < all.Count; i++)
        {
            SurfaceObjectRef r = all[i];
            curve.Clear();
            float dist = float.MaxValue;
            if (r.adapter.IsFootprint)
            {
                r.adapter.GetPoints(r.item, root, curve);
                if (curve.Count < 4) continue;
                bool project = true;
                for (int k = 0; k < 4 && project; k++) project = SurfacePointerGeometry.ToScreen(cam, curve[k], out quad[k]);
                if (!project) continue;
                if (SurfacePointerGeometry.PointInQuad(screen, quad[0], quad[1], quad[2], quad[3])) dist = 0f;
                else
                {
                    curve.Add(curve[0]);
                    dist = SurfacePointerGeometry.DistToPolyline(cam, curve, screen);
                }
                if (dist > pickPixels) continue;
            }
            else
            {
                AppendShape(r, root, curve);
                if (curve.Count == 0) continue;
                float halo = 0f;
                float w = r.adapter.PickHalfWidth(r.item, root);
                if (w > 0f) halo = w * SurfacePointerGeometry.PixelsPerWorld(cam, curve[0]);
                dist = SurfacePointerGeometry.DistToPolyline(cam, curve, screen);
                if (dist > pickPixels + halo) continue;
                dist = Mathf.Max(0f, dist - halo);
            }
            // Insertion keeps hits and scratchDist parallel and sorted.
            int at = hits.Count;
            for (int k = 0; k < hits.Count; k++)
            {
                if (dist < scratchDist[k] - 0.001f || (Mathf.Abs(dist - scratchDist[k]) <= 0.001f && r.order > hits[k].order))
                {
                    at = k;
                    break;
                }
            }
            hits.Insert(at, r);
            scratchDist.Insert(at, dist);
        }
        return hits;
    }

    public SurfaceObjectRef TopAt(Camera cam, Transform root, Vector2 screen)
    {
        List<SurfaceObjectRef> hits = PickAll(cam, root, screen);
        return hits.Count > 0 ? hits[0] : null;
    }

    /// <summary>
    /// An object is inside if any sampled point projects into the rectangle, or, for a footprint,
    /// if its quad contains the rectangle's centre, which catches a small box drawn wholly inside a
    /// large footprint.
    /// </summary>
    public List<SurfaceObjectRef> InRect(Camera cam, Transform root, Vector2 a, Vector2 b)
    {
        List<SurfaceObjectRef> outList = new List<SurfaceObjectRef>();
        if (cam == null || root == null) return outList;
        Rect rect = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        List<SurfaceObjectRef> all = AllObjects();
        List<Vector3> curve = new List<Vector3>();
        for (int i = 0; i < all.Count; i++)
        {
            curve.Clear();
            AppendShape(all[i], root, curve);
            bool any = false;
            for (int k = 0; k < curve.Count && !any; k++)
            {
                Vector2 s;
                if (SurfacePointerGeometry.ToScreen(cam, curve[k], out s) && rect.Contains(s)) any = true;
            }
            if (!any && all[i].adapter.IsFootprint && curve.Count >= 4)
            {
                Vector2[] quad = new Vector2[4];
                bool project = true;
                for (int k = 0; k < 4 && project; k++) project = SurfacePointerGeometry.ToScreen(cam, curve[k], out quad[k]);
                if (project && SurfacePointerGeometry.PointInQuad(rect.center, quad[0], quad[1], quad[2], quad[3])) any = true;
            }
            if (any) outList.Add(all[i]);
        }
        return outList;
    }

    /// <summary>
    /// Checks only the Ctrl keys, while HandleKeys also accepts Command for its shortcuts.
    /// </summary>
    public static bool CtrlHeld()
    {
        Keyboard kb = Keyboard.current;
        return kb != null && (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed);
    }

    public static bool AltHeld()
    {
        Keyboard kb = Keyboard.current;
        return kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);
    }

    /// <summary>
    /// Caches the orbit camera's Camera, or the main camera, on first use.
    /// </summary>
    public Camera ResolveCamera()
    {
        if (viewCamera == null && orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    public Transform ModelRoot()
    {
        if (modelImporter != null && modelImporter.currentModel != null) return modelImporter.currentModel.transform;
        return null;
    }

    /// <summary>
    /// Screen y counts from the bottom and panel y from the top, so y is flipped before converting;
    /// any element under the point counts as UI.
    /// </summary>
    public bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    /// <summary>
    /// Walks up from the focused element so focus on an inner part of a TextField still counts.
    /// </summary>
    public bool TextFieldHasFocus()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        FocusController fc = uiDocument.rootVisualElement.focusController;
        if (fc == null) return false;
        VisualElement ve = fc.focusedElement as VisualElement;
        while (ve != null)
        {
            if (ve is TextField) return true;
            ve = ve.parent;
        }
        return false;
    }

    /// <summary>
    /// Blurs whatever holds focus, not only text fields.
    /// </summary>
    private void BlurTextField()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        FocusController fc = uiDocument.rootVisualElement.focusController;
        if (fc == null) return;
        VisualElement ve = fc.focusedElement as VisualElement;
        if (ve != null) ve.Blur();
    }

    /// <summary>
    /// Keeps the last message even when no status bar is set.
    /// </summary>
    public void Say(string msg)
    {
        lastSaid = msg;
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
