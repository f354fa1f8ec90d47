using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Keeps the brush cursor badge visible while a mesh-edit tool is armed and the pointer is
/// over ghosted (hidden) geometry, where the paint pick would otherwise find nothing.
/// Reads only MeshGhoster state and the tools' reach; it never edits the mesh.
/// </summary>
public class GhostedMeshToolCursor : MonoBehaviour
{
    [Tooltip("Turns the show-through on/off without disabling the component.")]
    public bool enforce = true;

    /// <summary>
    /// The hold is measured against MeshGhoster.lastToolBlockFrame, so with 20 the cursor stays up
    /// through the 20th frame after the refusal, inclusive.
    /// </summary>
    [Tooltip("Frames the cursor stays shown after a tool declined a stroke.")]
    public int refusalHoldFrames = 20;

    public BrushCornerBadge badge;

    [Header("Tool references (found lazily)")]
    public OrbitCamera orbitCamera;
    public UIDocument uiDocument;
    public MeshSmoothTool smoothTool;
    public MeshInflateTool inflateTool;
    public MeshDragTool dragTool;
    public CornersTool cornersTool;
    public FlattenerTool flattenerTool;
    public AtomicWeldTool weldTool;
    public DecimateBrushTool polyShaveTool;
    public ScalpelTool scalpelTool;
    public PolyLineTool polyLineTool;
    public ModelDecimateTool decimateTool;
    public MeshPenTool penTool;
    public MeshPatchTool patchTool;

    [Tooltip("How often to re-scan the scene for tool instances.")]
    public float findEverySeconds = 2f;

    /// <summary>
    /// Debug mirrors of the last evaluation: showing is what Update pushed to the badge, lastRadius
    /// the reach used, activeTool the label of the armed tool.
    /// </summary>
    public bool showing;
    public float lastRadius;
    public string activeTool = "";

    private float nextFind;

    void Update()
    {
        // Evaluated every frame; when enforce is off the badge is still reset, so turning it off
        // hides the cursor on the next frame.
        bool want = enforce && Want();
        showing = want;
        if (badge != null)
        {
            badge.showGhosted = want;
            // -1 marks "no ghost radius" for the badge whenever the show-through is off, so a
            // stale radius never survives.
            badge.ghostWorldRadius = want ? lastRadius : -1f;
        }
    }

    void OnDisable()
    {
        // Clears the badge on disable; otherwise it would keep the last shown state because Update
        // no longer runs.
        if (badge != null)
        {
            badge.showGhosted = false;
            badge.ghostWorldRadius = -1f;
        }
        showing = false;
    }

    /// <summary>True when a mesh-edit tool is armed, something is hidden, and the pointer is
    /// over ghosted geometry (so a paint pick would otherwise find nothing).</summary>
    bool Want()
    {
        // Cleared first so every early return leaves no stale tool name behind.
        activeTool = "";
        MeshGhoster ghoster = MeshGhoster.Active;
        if (ghoster == null || !ghoster.AnyHiddenNow)
        {
            return false;
        }

        // Throttled internally, so calling it every frame costs only a time check between scans.
        FindTools();
        bool clickTool;                          // point-click models reach by their bounds
        if (!ActiveTool(out float radius, out clickTool))
        {
            return false;
        }

        // A tool that just declined a stroke keeps the cursor shown for a few frames.
        if (Time.frameCount - ghoster.lastToolBlockFrame <= refusalHoldFrames)
        {
            lastRadius = radius;
            return true;
        }
        if (!PointerInput.HasDevice())
        {
            return false;                        // no pointer device
        }

        Vector2 screen = PointerInput.Position();
        if (IsPointerOverUI(screen))
        {
            return false;
        }
        Camera camera = ViewCamera();
        if (camera == null)
        {
            return false;
        }

        // The flattener picks by screen rectangle rather than by a ray, so it is handled before
        // the raycast.
        if (flattenerTool != null && flattenerTool.active)
        {
            // Cursor is the staged box (live while a slide is underway).
            Rect rect = flattenerTool.strokeActive
                ? flattenerTool.boxScreen
                : PreviewBox(screen);
            lastRadius = radius;
            // lastRadius is still updated here for the badge, though the hidden test uses only the
            // rectangle.
            return ghoster.HiddenInScreenRect(camera, rect);
        }

        // Uses the paint raycast mask so the pointer lands on what a paint pick would hit.
        if (!Physics.Raycast(camera.ScreenPointToRay(screen), out RaycastHit hit,
            Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
        {
            return false;                        // nothing under the pointer
        }

        // Point-click tools have no brush, so their reach comes from the hit collider's bounds.
        if (clickTool)
        {
            radius = MeshGhoster.ClickReach(
                hit.collider != null ? hit.collider.bounds : new Bounds(hit.point, Vector3.one));
        }

        lastRadius = radius;
        return ghoster.HiddenNear(hit.point, radius);
    }

    /// <summary>Resolves which tool is armed and its brush radius. False when none is.
    /// click = true for point-click tools (Scalpel, Poly Line, Decimate), which have no
    /// brush radius; their reach is taken from the hit mesh's bounds instead (see ClickReach).</summary>
    bool ActiveTool(out float radius, out bool click)
    {
        // Order decides priority: when several tools report active, the first in this list wins.
        radius = 0f;
        click = false;
        if (smoothTool != null && smoothTool.active) { activeTool = "Smooth"; radius = smoothTool.WorldRadius(); return true; }
        if (inflateTool != null && inflateTool.active) { activeTool = "Build Up"; radius = inflateTool.WorldRadius(); return true; }
        if (dragTool != null && dragTool.active) { activeTool = "Mesh Drag"; radius = dragTool.BrushRadius(); return true; }
        if (cornersTool != null && cornersTool.active) { activeTool = "Corners"; radius = cornersTool.WorldRadius(); return true; }
        if (flattenerTool != null && flattenerTool.active) { activeTool = "Flattener"; radius = flattenerTool.WorldRadius(); return true; }
        if (weldTool != null && weldTool.active) { activeTool = "Atomic Weld"; radius = weldTool.WorldRadius(); return true; }
        if (polyShaveTool != null && polyShaveTool.active) { activeTool = "PolyShave"; radius = polyShaveTool.WorldRadius(); return true; }
        if (penTool != null && penTool.active) { activeTool = "Mesh Pen"; radius = penTool.BrushRadius(); return true; }
        if (patchTool != null && patchTool.active) { activeTool = "Mesh Patch"; radius = patchTool.BrushRadius(); return true; }
        // Set before the click tools so only they return with click = true; on the final false it
        // is ignored.
        click = true;
        if (scalpelTool != null && scalpelTool.active) { activeTool = "Scalpel"; return true; }
        if (polyLineTool != null && polyLineTool.active) { activeTool = "Poly Line"; return true; }
        if (decimateTool != null && decimateTool.active) { activeTool = "Decimate"; return true; }
        return false;
    }

    /// <summary>Flattener hover preview box at the cursor, using the tool's current push
    /// direction.</summary>
    Rect PreviewBox(Vector2 screen)
    {
        return flattenerTool.FreeBox(flattenerTool.pushDirection, screen);
    }

    void FindTools()
    {
        // Unscaled time keeps the rescan running when the game time scale is zero.
        if (Time.unscaledTime < nextFind)
        {
            return;
        }
        nextFind = Time.unscaledTime + findEverySeconds;

        // Only empty slots are searched, so assigned references are never replaced; the true
        // argument includes inactive objects.
        if (smoothTool == null) smoothTool = FindObjectOfType<MeshSmoothTool>(true);
        if (inflateTool == null) inflateTool = FindObjectOfType<MeshInflateTool>(true);
        if (dragTool == null) dragTool = FindObjectOfType<MeshDragTool>(true);
        if (cornersTool == null) cornersTool = FindObjectOfType<CornersTool>(true);
        if (flattenerTool == null) flattenerTool = FindObjectOfType<FlattenerTool>(true);
        if (weldTool == null) weldTool = FindObjectOfType<AtomicWeldTool>(true);
        if (polyShaveTool == null) polyShaveTool = FindObjectOfType<DecimateBrushTool>(true);
        if (scalpelTool == null) scalpelTool = FindObjectOfType<ScalpelTool>(true);
        if (polyLineTool == null) polyLineTool = FindObjectOfType<PolyLineTool>(true);
        if (decimateTool == null) decimateTool = FindObjectOfType<ModelDecimateTool>(true);
        if (penTool == null) penTool = FindObjectOfType<MeshPenTool>(true);
        if (patchTool == null) patchTool = FindObjectOfType<MeshPatchTool>(true);
    }

    Camera ViewCamera()
    {
        if (orbitCamera != null)
        {
            Camera attached = orbitCamera.GetComponent<Camera>();
            if (attached != null)
            {
                return attached;
            }
        }
        return Camera.main;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;                        // no panel, then nothing to block on
        }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
        {
            return false;
        }
        // UI Toolkit panels use a top-left origin while screen input is bottom-left, hence the y
        // flip before ScreenToPanel.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any picked element, including a plain container, counts as UI and suppresses the cursor.
        return panel.Pick(panelPos) != null;
    }
}
