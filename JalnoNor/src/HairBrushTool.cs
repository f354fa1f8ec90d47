using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The Hair Brush: an active paint tool that draws lines which direct the Fur Factory's fur.
///
/// Dragging on the model lays a line of brush points in model-local space, so a line keeps
/// following the shape when the model is moved or rotated. While active the tool owns LEFT mouse
/// for the whole viewport: orbit and zoom are right mouse and wheel.
/// </summary>
public class HairBrushTool : MonoBehaviour
{
    // --------- Tool wiring ---------
    public UIDocument uiDocument;
    public HairBrushLinesStore store;
    public HairBrushOverlay overlay;
    public HairBrushOptionBar optionBar;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public ModelImporter modelImporter;
    public SubmeshVisibilityController submeshVisibility;
    public StatusBarController statusBar;
    public UIThemeController theme;
    public JalnoNor.FurFactory.FurFactoryController furFactory;

    // --------- State ---------
    public bool active;
    public bool drawing;

    /// <summary>
    /// The selected line: the last line laid down or the one clicked. Size, Lay and Reverse edit
    /// it; Size and Lay also carry to the next line drawn.
    /// </summary>
    public HairBrushLineData selected;

    /// <summary>
    /// The line being drawn in the current gesture, or null when the pointer is up.
    /// </summary>
    public HairBrushLineData drawingLine;

    /// <summary>
    /// Range a new line's influence falls off over, as a fraction of the model's largest
    /// dimension. The option bar's Size writes through to selected.radius.
    /// </summary>
    public float newRadius = 0.08f;

    /// <summary>
    /// How directed a new line's influence is along itself. The option bar's Lay writes through
    /// to selected.lay.
    /// </summary>
    public float newLay = 1f;

    /// <summary>
    /// Whether the flow direction arrows are drawn over the model. Off hides the arrows; the
    /// lines still direct the fur.
    /// </summary>
    public bool showFlow = true;

    // --------- Gesture state ---------
    private Vector2 pressScreen;
    private Vector2 lastSampleScreen;
    private bool pressLive;
    private float drawnScreenLength;

    /// <summary>
    /// Sample spacing while drawing, in pixels. A new surface point is added whenever the
    /// cursor travels this far.
    /// </summary>
    public float samplePixels = 7f;

    /// <summary>
    /// Below this total length the gesture is a click, not a stroke: a click selects a line
    /// instead of starting a one-point line.
    /// </summary>
    public float minLinePixels = 14f;

    /// <summary>
    /// How close, in pixels, the cursor must be to a line's projected curve to select it.
    /// </summary>
    public float pickPixels = 10f;

    // --------- Flow preview ---------
    private int flowRevision = -1;
    private Matrix4x4 flowCamMatrix;
    private Matrix4x4 flowModelMatrix;
    private bool flowShown;
    public readonly List<Vector2> flowPos = new List<Vector2>();
    public readonly List<Vector2> flowDir = new List<Vector2>();
    public readonly List<float> flowLay = new List<float>();
    public float flowGridPixels = 46f;
    public int flowArrowCount;

    // --------- Evaluation snapshot ---------
    private HairFlowSnapshot snapshot;
    private int snapshotRevision = -1;
    private Matrix4x4 snapshotModelMatrix;

    public const string ShowArrowsPref = "smp.hairbrush.showArrows";

    // ----------------------------- tool switching -----------------------------

    public void SetActive(bool on)
    {
        // Called every time a tool is chosen; returning early keeps a repeat call from
        // re-announcing the status or cancelling a gesture.
        if (active == on) return;
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.hairBrushActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        // Drop a half-drawn line when switching away.
        if (!on) CancelDrawing();
        if (overlay != null) overlay.SetShown(on);
        // Coming back on, the arrows may have gone stale while another tool owned the pointer.
        flowRevision = -1;
        if (on) Say(store != null && store.Count > 0
            ? "Hair Brush: " + store.Count + (store.Count == 1 ? " line" : " lines") + ". Drag to add, click a line to select it."
            : "Hair Brush: drag on the model the way the hair grows - root to tip. Start at partings, draw outward and down.");
    }

    // ----------------------------- writing-line editing -----------------------------

    public float CurrentRadius() { return selected != null ? selected.radius : newRadius; }
    public float CurrentLay() { return selected != null ? selected.lay : newLay; }

    public void SetRadius(float r)
    {
        // Radius is a fraction of the model's largest dimension, so 0.6 reaches a little over half
        // the model and 0.005 keeps it from collapsing to nothing.
        r = Mathf.Clamp(r, 0.005f, 0.6f);
        // Written even with a line selected, so the next line drawn inherits the size just set.
        newRadius = r;
        if (selected != null)
        {
            selected.radius = r;
            // The store must hear of every in-place edit; its revision bump is what makes the
            // snapshot, the arrows and undo notice the change.
            if (store != null) store.LineEdited(selected);
        }
    }

    public void SetLay(float lay)
    {
        lay = Mathf.Clamp01(lay);
        newLay = lay;
        if (selected != null)
        {
            selected.lay = lay;
            if (store != null) store.LineEdited(selected);
        }
    }

    /// <summary>
    /// Flips the selected line's root and tip.
    /// </summary>
    public void ReverseSelected()
    {
        if (selected == null)
        {
            Say("Hair Brush: click a line first, then Reverse flips which end is the root.");
            return;
        }
        // Root to tip is the point order, so flipping it reverses the flow direction the line
        // contributes.
        selected.Reverse();
        if (store != null) store.LineEdited(selected);
        Say("Hair Brush: reversed - the hair on that line now points the other way.");
    }

    public void DeleteSelected()
    {
        if (selected == null)
        {
            Say("Hair Brush: click a line first to delete it.");
            return;
        }
        // Selection is cleared before removal so listeners fired by Remove never see a selected
        // line that is no longer in the store.
        HairBrushLineData doomed = selected;
        selected = null;
        if (store != null) store.Remove(doomed);
        if (optionBar != null) optionBar.SyncFromTool();
        Say("Hair Brush: line deleted.");
    }

    /// <summary>
    /// Removes every line, after a confirmation dialog.
    /// </summary>
    public void ClearAll()
    {
        if (store == null || store.Count == 0)
        {
            Say("Hair Brush: there are no lines to clear.");
            return;
        }
        VisualElement appRoot = uiDocument != null ? uiDocument.rootVisualElement : null;
        // Falls back to the document root when no element named "app" exists; a null parent is
        // passed on when there is no document.
        VisualElement dialogParent = appRoot != null ? (appRoot.Q("app") ?? appRoot) : null;
        int count = store.Count;
        DestructiveConfirmDialog.Show(
            dialogParent,
            "Clear every\nhair brush line?",
            "All " + count + (count == 1 ? " line" : " lines") + " on this model will be removed. " +
            "The fur they direct falls back to hanging straight down.",
            "Clear All",
            () =>
            {
                // Runs only when the user confirms, so the store may have changed since the count
                // above was taken; the null check is repeated for that reason.
                selected = null;
                if (store != null) store.Clear();
                if (optionBar != null) optionBar.SyncFromTool();
                Say("Hair Brush: all lines cleared.");
            });
    }

    // ----------------------------- flow preview toggle & factory -----------------------------

    private void Awake()
    {
        // Arrows on unless they were turned off last session.
        showFlow = PlayerPrefs.GetInt(ShowArrowsPref, 1) != 0;
    }

    /// <summary>
    /// Turns the flow-direction preview over the model on or off. The lines are unaffected
    /// either way.
    /// </summary>
    public void SetShowFlow(bool on)
    {
        showFlow = on;
        // Saved at once so the choice survives a crash or forced quit, not only a clean exit.
        PlayerPrefs.SetInt(ShowArrowsPref, on ? 1 : 0);
        PlayerPrefs.Save();
        flowRevision = -1;
        if (!on)
        {
            flowPos.Clear();
            flowDir.Clear();
            flowLay.Clear();
            flowArrowCount = 0;
        }
    }

    /// <summary>
    /// Opens the Fur Factory window.
    /// </summary>
    public void OpenFurFactory()
    {
        if (furFactory == null)
        {
            Say("Hair Brush: the Fur Factory is not available on this device.");
            return;
        }
        furFactory.OpenWindow();
    }

    // ----------------------------- per-frame -----------------------------

    private void Update()
    {
        if (!active) return;
        // Marked every frame while active because the lines must track camera and model motion
        // even when nothing here changes.
        if (overlay != null) overlay.MarkDirty();

        // Tools are dormant: drop any gesture in progress.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            CancelDrawing();
            return;
        }

        Camera cam = ResolveCamera();
        Transform root = ModelRoot();
        if (cam == null || root == null)
        {
            CancelDrawing();
            return;
        }

        Keyboard kb = Keyboard.current;
        bool textFocus = TextFieldHasFocus();
        if (kb != null && !textFocus)
        {
            if (kb.escapeKey.wasPressedThisFrame)
            {
                if (drawing) CancelDrawing();
                else if (selected != null)
                {
                    selected = null;
                    if (optionBar != null) optionBar.SyncFromTool();
                }
            }
            if (kb.deleteKey.wasPressedThisFrame || kb.backspaceKey.wasPressedThisFrame)
            {
                // Not while drawing: the key would otherwise delete the previously selected line
                // in the middle of a new stroke.
                if (!drawing && selected != null) DeleteSelected();
            }
        }

        HandlePointer(cam, root);
        UpdateFlowPreview(cam, root);
    }

    private void HandlePointer(Camera cam, Transform root)
    {
        if (!PointerInput.HasDevice()) return;
        Vector2 screen = PointerInput.Position();

        // LEFT mouse in this tool is always a hair brush gesture - orbit and zoom are right
        // mouse and wheel.
        bool navBusy = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering
                       || orbitCamera.paintSuppressedByNav);

        if (PointerInput.WasPressedThisFrame())
        {
            // Cleared first so a press that is refused below can never be continued by the held or
            // released branches.
            pressLive = false;
            bool overUI = IsPointerOverUI(screen);
            bool overMagic = orbitCamera != null && orbitCamera.IsInMagicArea(screen);
            // A press over UI, over the camera's magic area, during navigation or with the nav
            // modifier held is left to those owners entirely.
            if (navBusy || overUI || overMagic || PointerInput.NavModifierHeld()) return;

            pressLive = true;
            pressScreen = screen;
            lastSampleScreen = screen;
            drawnScreenLength = 0f;
            // A press off the model still counts as live, so releasing it is treated as a click
            // that can select or deselect.
            if (Raycast(cam, screen, out Vector3 world, out Vector3 normal))
            {
                drawing = true;
                drawingLine = new HairBrushLineData();
                drawingLine.radius = newRadius;
                drawingLine.lay = newLay;
                drawingLine.AddPoint(ToLocal(root, world), ToLocalDir(root, normal));
            }
        }
        else if (pressLive && PointerInput.IsPressed())
        {
            if (!drawing || drawingLine == null) return;
            float dp = (screen - lastSampleScreen).magnitude;
            // Points are laid only every samplePixels of cursor travel; at 7 px a 140 px drag
            // gives about 20 points.
            if (dp < samplePixels) return;
            if (Raycast(cam, screen, out Vector3 world, out Vector3 normal))
            {
                // Length grows only for samples that hit the surface, so a drag mostly off the
                // model can end up counted as a click.
                drawnScreenLength += dp;
                lastSampleScreen = screen;
                drawingLine.AddPoint(ToLocal(root, world), ToLocalDir(root, normal));
            }
        }
        else if (pressLive)
        {
            pressLive = false;
            bool wasClick = drawnScreenLength < minLinePixels;
            // Needs both the pixel length and at least two points; a stroke shorter than
            // minLinePixels falls through to picking instead.
            if (drawing && drawingLine != null && !wasClick && drawingLine.Count >= 2)
            {
                Smooth(drawingLine);
                HairBrushLineData finished = drawingLine;
                drawing = false;
                drawingLine = null;
                if (store != null) store.Add(finished);
                selected = finished;
                if (optionBar != null) optionBar.SyncFromTool();
                // Counts 1 when there is no store, since the line just made is then the only one.
                Say("Hair Brush: line added (" + (store != null ? store.Count : 1) + " total). " +
                    "Size and Lay are on the bar; Reverse flips it.");
            }
            else
            {
                // A click: select the line under the cursor. Empty space clears the selection.
                drawing = false;
                drawingLine = null;
                HairBrushLineData hit = PickLine(cam, root, screen);
                selected = hit;
                if (optionBar != null) optionBar.SyncFromTool();
                if (hit != null) Say("Hair Brush: line selected. Delete removes it; Size, Lay and Reverse edit it.");
            }
        }
    }

    /// <summary>
    /// Drops the in-progress line.
    /// </summary>
    public void CancelDrawing()
    {
        drawing = false;
        drawingLine = null;
        pressLive = false;
    }

    /// <summary>
    /// Light 1-2-1 smoothing of a finished gesture. Endpoints are left exactly where the
    /// reviewer pressed and let go.
    /// </summary>
    private static void Smooth(HairBrushLineData l)
    {
        // With fewer than three points there is no interior point to smooth.
        if (l.Count < 3) return;
        // Reads from a copy so each point averages its neighbours' original positions, not ones
        // already smoothed this pass.
        List<Vector3> src = new List<Vector3>(l.points);
        for (int i = 1; i + 1 < src.Count; i++)
            l.points[i] = src[i] * 0.5f + (src[i - 1] + src[i + 1]) * 0.25f;
    }

    /// <summary>
    /// The line whose projected screen curve passes nearest the cursor within pickPixels.
    /// </summary>
    private HairBrushLineData PickLine(Camera cam, Transform root, Vector2 screen)
    {
        if (store == null) return null;
        HairBrushLineData best = null;
        // Starting at pickPixels means nothing farther than that is ever picked.
        float bestD = pickPixels;
        for (int i = 0; i < store.items.Count; i++)
        {
            HairBrushLineData l = store.items[i];
            if (l == null || l.Count < 2) continue;
            Vector3 ps = cam.WorldToScreenPoint(NotesProjection.ModelLocalToWorld(root, l.points[0]));
            for (int j = 1; j < l.Count; j++)
            {
                Vector3 cs = cam.WorldToScreenPoint(NotesProjection.ModelLocalToWorld(root, l.points[j]));
                // Segments with either end behind the camera (z <= 0) have no usable screen
                // position and are skipped.
                if (ps.z > 0f && cs.z > 0f)
                {
                    float d = DistToSegment(screen, new Vector2(ps.x, ps.y), new Vector2(cs.x, cs.y));
                    if (d < bestD) { bestD = d; best = l; }
                }
                // The end point is carried forward so each point is projected once.
                ps = cs;
            }
        }
        return best;
    }

    private static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float len2 = ab.sqrMagnitude;
        // A segment shorter than about 0.001 px is treated as its start point to avoid dividing by
        // near zero.
        float t = len2 > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2) : 0f;
        return (p - (a + ab * t)).magnitude;
    }

    // ----------------------------- evaluation -----------------------------

    /// <summary>
    /// The current lines plus the model's scale. Rebuilt only when the set changes or the
    /// model is repositioned.
    /// </summary>
    public HairFlowSnapshot Snapshot()
    {
        Transform root = ModelRoot();
        Matrix4x4 model = root != null ? root.localToWorldMatrix : Matrix4x4.identity;
        int rev = store != null ? store.revision : 0;
        // The model matrix is part of the key because the snapshot holds world-space points and
        // must move with the model.
        if (snapshot == null || rev != snapshotRevision || model != snapshotModelMatrix)
        {
            snapshot = HairFlowSnapshot.Build(store, root);
            snapshotRevision = rev;
            snapshotModelMatrix = model;
        }
        return snapshot;
    }

    // ----------------------------- flow arrows -----------------------------

    private void UpdateFlowPreview(Camera cam, Transform root)
    {
        // No arrows are rebuilt while drawing, since the line being drawn is not in the store yet.
        if (!showFlow || drawing)
        {
            // The arrows were switched off: drop the cached arrows.
            if (flowShown && !showFlow)
            {
                flowPos.Clear(); flowDir.Clear(); flowLay.Clear();
                flowShown = false;
            }
            return;
        }

        // Rebuilding a screen-filling grid of raycasts every frame of an orbit would be costly,
        // hence hiding instead.
        bool orbiting = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering);
        Matrix4x4 camMatrix = cam.projectionMatrix * cam.worldToCameraMatrix;
        Matrix4x4 modelMat = root.localToWorldMatrix;
        int rev = store != null ? store.revision : 0;

        if (orbiting)
        {
            // The arrows are hidden while the camera turns and rebuilt once it settles.
            flowPos.Clear(); flowDir.Clear(); flowLay.Clear();
            flowRevision = -1;
            flowArrowCount = 0;
            return;
        }
        // The projection is part of the key, so zoom or a window resize also triggers a rebuild.
        if (rev == flowRevision && camMatrix == flowCamMatrix && modelMat == flowModelMatrix) return;

        flowRevision = rev;
        flowCamMatrix = camMatrix;
        flowModelMatrix = modelMat;
        flowPos.Clear(); flowDir.Clear(); flowLay.Clear();

        HairFlowSnapshot snap = Snapshot();
        // Floor of 16 px bounds the raycast count; at 46 px a 1920x1080 screen samples about 42 by
        // 23, roughly 970 points.
        float g = Mathf.Max(16f, flowGridPixels);
        // Only the projected direction is kept below, so the length just needs to be small
        // relative to the model.
        float arrowLen = snap.modelSize * 0.01f;
        for (float yy = g * 0.5f; yy < Screen.height; yy += g)
            for (float xx = g * 0.5f; xx < Screen.width; xx += g)
            {
                Vector2 sp = new Vector2(xx, yy);
                // Grid points under UI are skipped so arrows are not computed for places the panel
                // covers.
                if (IsPointerOverUI(sp)) continue;
                if (!Raycast(cam, sp, out Vector3 world, out Vector3 normal)) continue;
                snap.Evaluate(world, normal, out Vector3 dir, out float lay, out float conf);

                // The arrow is the flow direction drawn out a fixed fraction of the model and
                // projected to the screen.
                Vector3 sa = cam.WorldToScreenPoint(world);
                Vector3 sb = cam.WorldToScreenPoint(world + dir * arrowLen);
                Vector2 v = new Vector2(sb.x - sa.x, -(sb.y - sa.y)); // screen y is flipped
                // A direction that points straight at the camera projects to nothing and has no
                // arrow to draw.
                if (v.sqrMagnitude < 1e-6f) continue;
                flowPos.Add(sp);
                flowDir.Add(v.normalized);
                flowLay.Add(lay);
            }
        flowArrowCount = flowPos.Count;
        flowShown = true;
    }

    // ----------------------------- projection & picking -----------------------------

    public Camera ResolveCamera()
    {
        if (viewCamera != null) return viewCamera;
        // The camera found is cached in viewCamera, so later calls return it without searching
        // again.
        if (orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    public Transform ModelRoot()
    {
        return modelImporter != null && modelImporter.currentModel != null
            ? modelImporter.currentModel.transform : null;
    }

    public bool Raycast(Camera cam, Vector2 screen, out Vector3 world, out Vector3 normal)
    {
        world = Vector3.zero;
        normal = Vector3.up;
        if (cam == null) return false;
        Ray ray = cam.ScreenPointToRay(screen);
        int mask = OrientationGizmo.PaintRaycastMask();
        bool hit = submeshVisibility != null
            ? submeshVisibility.RaycastVisible(ray, Mathf.Infinity, mask, out RaycastHit h)
            : Physics.Raycast(ray, out h, Mathf.Infinity, mask);
        if (!hit) return false;
        world = h.point;
        normal = h.normal;
        return true;
    }

    private static Vector3 ToLocal(Transform root, Vector3 world)
    {
        return NotesProjection.WorldToModelLocal(root, world);
    }

    private static Vector3 ToLocalDir(Transform root, Vector3 worldNormal)
    {
        if (root == null) return worldNormal;
        var local = root.InverseTransformDirection(worldNormal);
        // A near-zero local direction, for example from a degenerate scale, falls back to up
        // rather than normalizing to NaN.
        return local.sqrMagnitude > 1e-12f ? local.normalized : Vector3.up;
    }

    // ----------------------------- input guards -----------------------------

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Screen space counts y from the bottom and panels from the top, so y is flipped before
        // converting.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    private bool TextFieldHasFocus()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var fc = uiDocument.rootVisualElement.focusController;
        if (fc == null) return false;
        var current = fc.focusedElement as VisualElement;
        // Walks up the parents, so focus on any child inside a TextField also counts as typing.
        while (current != null)
        {
            if (current is TextField) return true;
            current = current.parent;
        }
        return false;
    }

    public void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    private void OnDestroy()
    {
        // Releases the blocker flag only if this tool set it, so destroying an inactive tool
        // leaves another owner's state alone.
        if (paintInputBlocker != null && active)
            paintInputBlocker.hairBrushActive = false;
    }
}
