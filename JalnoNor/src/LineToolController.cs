using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using XDPaint;
using XDPaint.Controllers.InputData;
using XDPaint.Core;
using XDPaint.Tools.Raycast.Data;

/// <summary>Windows-app-style straight line tool. Press in viewport starts the line, drag shows a live UIElements preview, release stamps the final line
/// along it.</summary>
public class LineToolController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public AppManager appManager;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;
    public DecalBrushController decalBrush;          // samples the SAME scattered-dot pattern the brush paints, so a drawn line looks like boxes-along-a-path
    public OrbitCamera orbitCamera;
    public BrushRotationSolver brushRotationSolver;

    // Distance between dabs along the line when there is no decal brush to do the stamping.
    public float dabSpacingPixels = 8f;
    public float dotDensity = 1f;                    // the brush's Density slider, 0..1, default 1 (full)
    public int maxDabs = 2048;                       // guard against an absurd line at tiny spacing

    private UIDocument uiDocument;
    private VisualElement preview;
    private Camera mainCam;

    private bool active;
    private bool dragging;
    private bool pressSeen;            // the press was actually seen starting while the tool was live
    private bool pressOwned;           // that press was allowed to paint: off-UI, not in the magic-nav area
    private Vector2 startScreen;
    private Vector2 endScreen;

    public bool IsActive => active;
    public bool LineDragging => dragging;
    public Vector2 LineStartScreen => startScreen;
    public Vector2 LineEndScreen => endScreen;

    public void Initialize(UIDocument doc, PaintEngine engine, AppManager app, PaintInputBlocker blocker)
    {
        uiDocument    = doc;
        paintEngine   = engine;
        appManager    = app;
        paintInputBlocker = blocker;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        CreatePreview();
    }

    public void SetActive(bool on)
    {
        active = on;
        // The blocker is told the line tool is live, presumably so regular brush input stands down
        // while lines are drawn.
        if (paintInputBlocker != null) paintInputBlocker.lineToolActive = on;
        EnsureDecalBrush();
        if (decalBrush != null) decalBrush.externalPreviewOwner = on;   // we own the screen-space brush icon while line is live
        if (on)
        {
            // Switching the engine tool when turning on keeps the engine's own tool state
            // consistent with line mode.
            if (paintEngine != null) paintEngine.SetTool(PaintTool.EngineTool);
        }
        else
        {
            // Turning off mid-drag discards the line without stamping it.
            CancelDrag();
            ClearHoverGhost();
        }
    }

    void EnsureDecalBrush()
    {
        if (decalBrush == null) decalBrush = FindObjectOfType<DecalBrushController>(true);
    }

    void ShowHoverGhost(Vector2 screenPos)
    {
        EnsureDecalBrush();
        if (decalBrush != null) decalBrush.ShowExternalHoverPreview(screenPos);
    }

    void ClearHoverGhost()
    {
        if (decalBrush != null) decalBrush.ClearExternalPreview();
    }

    private void Update()
    {
        if (!active) return;
        // Each bail-out cancels any drag so a half-drawn line is never stamped after painting
        // resumes.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            CancelDrag();
            ClearHoverGhost();
            return;
        }
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting ||
            paintEngine == null || !paintEngine.isPainting)
        {
            CancelDrag();
            ClearHoverGhost();
            return;
        }
        // Gate painting while the camera is rotating, recentering or navigation suppresses paint.
        if (orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav))
        {
            CancelDrag();
            ClearHoverGhost();
            return;
        }
        // No pointer device means nothing to track; the current drag state is left as is.
        if (!PointerInput.HasDevice()) return;

        Vector2 screenPos = PointerInput.Position();
        bool pressed = PointerInput.IsPressed();
        bool shift = IsShiftHeld();

        // Track the whole press, not just the exact frame: WasPressedThisFrame() is only
        // a single frame, so a press that began elsewhere (over UI, or while the tools
        // were dormant) must not be picked up by a later Pressed frame.
        if (!pressed)
        {
            pressSeen = false;
            pressOwned = false;
        }
        else if (PointerInput.WasPressedThisFrame())
        {
            pressSeen = true;
            // A press counts only if it started off the UI and outside the camera's magic-nav
            // area; the result holds for the whole press.
            pressOwned = !IsPointerOverUI(screenPos) &&
                         (orbitCamera == null || !orbitCamera.IsInMagicArea(screenPos));
        }

        // begin drag on press over the model viewport, not dragging already
        if (pressed && !dragging)
        {
            // A press first seen mid-hold, or one that started over UI, never starts a line.
            if (!pressSeen || !pressOwned) return;
            ClearHoverGhost();                       // the decal brush preview would otherwise linger under the line
            dragging = true;
            startScreen = screenPos;
            endScreen = screenPos;
            UpdatePreview(startScreen, startScreen);
            return;
        }

        if (pressed && dragging)
        {
            Vector2 snapped = SnapEnd(startScreen, screenPos, shift);
            endScreen = snapped;
            UpdatePreview(startScreen, snapped);
            return;
        }

        // Release commits: the snapped end is recomputed with the current shift state, the preview
        // hidden, then the line stamped.
        if (!pressed && dragging)
        {
            Vector2 snapped = SnapEnd(startScreen, screenPos, shift);
            endScreen = snapped;
            dragging = false;
            HidePreview();
            StampLine(startScreen, snapped);
            return;
        }

        // Not painting: show where the decal brush WOULD put a stamp.
        ShowHoverGhost(screenPos);
    }

    void CancelDrag()
    {
        dragging = false;
        HidePreview();
        pressSeen = false;
        pressOwned = false;
    }

    /// <summary>Stamp the final line. The decal brush does it when present; otherwise dab along the line and
    /// finish/render each touched target once at the end.</summary>
    private void StampLine(Vector2 start, Vector2 end)
    {
        if (paintEngine == null) return;
        var pm = FirstInitializedPM();
        if (pm == null) return;

        if (decalBrush == null) decalBrush = FindObjectOfType<DecalBrushController>(true);
        if (decalBrush != null)
        {
            // SAME pattern as the brush: each dab is a cluster of scattered dots, so the line looks like boxes connected together.
            decalBrush.StampScreenLineByDensity(start, end, dotDensity);  // Density slider thins the line the same way it thins the brush
            return;
        }

        float dist = Vector2.Distance(start, end);
        var touched = new System.Collections.Generic.HashSet<PaintManager>();     // FinishPainting is committed ONCE per affected target, at the end

        // A click without a drag stamps a single dot.
        if (dist < 1f)
        {
            DabAt(start, touched);
        }
        else
        {
            // one dab per "spacing" px along the line
            int steps = Mathf.Min(maxDabs, Mathf.Max(1, Mathf.CeilToInt(dist / Mathf.Max(0.5f, dabSpacingPixels))));
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                Vector2 sp = Vector2.Lerp(start, end, t);
                DabAt(sp, touched);
            }
        }

        // ONE commit + render per target. No-op when nothing was touched.
        foreach (var pm2 in touched)
        {
            if (pm2 == null || !pm2.Initialized || pm2.PaintObject == null) continue;
            pm2.PaintObject.FinishPainting(0, false);
            pm2.Render();
        }
    }

    /// <summary>Raycast a screen point onto the model, resolve the PaintManager that owns the hit,
    /// then stamp one dab straight into that manager's RenderTextures. Returns false off the model
    /// so a line dragged past the edge just clips instead of stamping garbage.</summary>
    private bool DabAt(Vector2 screenPoint, System.Collections.Generic.HashSet<PaintManager> touched)
    {
        var pm = FirstInitializedPM();
        if (pm == null) return false;
        if (mainCam == null) mainCam = Camera.main;
        if (mainCam == null) return false;

        var mouse = new Vector3(screenPoint.x, screenPoint.y, 0f);
        var ray = pm.GetRay(mouse);
        Ray paintRay = mainCam.ScreenPointToRay(mouse);
        // The engine's own raycast is preferred; plain physics with the same mask is used only
        // without an engine.
        if (!(paintEngine != null
            ? paintEngine.PaintRaycast(paintRay, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out var line)
            : Physics.Raycast(paintRay, out line, Mathf.Infinity, OrientationGizmo.PaintRaycastMask())))
            return false;
        // A negative triangle index means no mesh triangle, so no UV exists to paint at.
        if (line.triangleIndex < 0) return false;

        var targetPm = ResolvePaintManager(line);                  // same hit -> PaintManager resolution PaintEngine.Paint uses
        if (targetPm == null || !targetPm.Initialized || targetPm.PaintObject == null) return false;

        if (brushRotationSolver == null) brushRotationSolver = FindObjectOfType<BrushRotationSolver>(true);
        // Brush rotation is solved for each dab point so every stamp is oriented for where it
        // lands.
        if (brushRotationSolver != null) brushRotationSolver.SolveAndApplyForScreenPoint(screenPoint);

        // Build the raycast data from the RaycastHit directly; only the UV is needed here.
        var data = new RaycastData(null) { UVHit = line.textureCoord };
        // Pressure is fixed at 1, so every dab is full strength.
        var id = new InputData(ray, mouse, 1f, InputSource.Mouse, 0);
        targetPm.PaintObject.DrawPoint(id, data, null);                  // stamps straight into this PaintManager's RenderTextures

        touched.Add(targetPm);
        return true;
    }

    private PaintManager ResolvePaintManager(RaycastHit hit)
    {
        if (paintEngine == null) return null;

        GameObject hitObject = hit.collider != null ? hit.collider.gameObject : null;
        if (hitObject == null) return null;

        Mesh hitMesh = GetHitMesh(hit);
        int submesh = hitMesh != null ? SubMeshFromTriangle(hitMesh, hit.triangleIndex) : 0;
        PaintManager objectFallback = null;
        PaintManager exact = null;

        foreach (PaintManager manager in paintEngine.activePaintManagers)
        {
            if (manager == null || !manager.Initialized) continue;
            if (manager.gameObject != hitObject) continue;
            // An exact submesh match wins; otherwise the first initialized manager on the same
            // object is used.
            if (manager.SubMesh == submesh) { exact = manager; break; }
            if (objectFallback == null) objectFallback = manager;
        }

        if (exact == null) exact = objectFallback;
        // A blocked manager returns null, so the line clips over those parts.
        if (paintEngine.IsPaintBlocked(exact)) return null;            // blocked parts get no line dabs
        return exact;
    }

    private static Mesh GetHitMesh(RaycastHit hit) => PaintGate.HitMesh(hit);

    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex) => PaintGate.SubmeshOf(mesh, triangleIndex);

    private PaintManager FirstInitializedPM()
    {
        if (paintEngine == null) return null;
        foreach (var pm in paintEngine.activePaintManagers)
            if (pm != null && pm.Initialized) return pm;
        return null;
    }

    private static Vector2 SnapEnd(Vector2 start, Vector2 rawEnd, bool shift)
    {
        if (!shift) return rawEnd;
        Vector2 d = rawEnd - start;
        float len = d.magnitude;
        if (len < 0.001f) return rawEnd;
        float ang = Mathf.Atan2(d.y, d.x);
        float snapStep = Mathf.PI * 0.25f; // 45 degrees
        // Angles round to the nearest 45 degrees; length is kept, so only direction changes.
        float snapped = Mathf.Round(ang / snapStep) * snapStep;
        return start + new Vector2(Mathf.Cos(snapped), Mathf.Sin(snapped)) * len;
    }

    private static bool IsShiftHeld()
    {
        Keyboard kb = Keyboard.current;
        if (kb == null) return false;
        return kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Input System screen y runs upward while panel space runs downward, so y is flipped
        // before conversion.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    private void CreatePreview()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        preview = new VisualElement();
        preview.name = "line-preview";
        preview.pickingMode = PickingMode.Ignore;
        preview.style.position = Position.Absolute;
        preview.style.height = 2;
        preview.style.borderTopLeftRadius = 1;
        preview.style.borderTopRightRadius = 1;
        preview.style.borderBottomLeftRadius = 1;
        preview.style.borderBottomRightRadius = 1;
        preview.style.display = DisplayStyle.None;
        uiDocument.rootVisualElement.Add(preview);
    }

    private void UpdatePreview(Vector2 startScreenPos, Vector2 endScreenPos)
    {
        if (preview == null) return;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return;
        Vector2 start = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(startScreenPos.x, Screen.height - startScreenPos.y));
        Vector2 end = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(endScreenPos.x, Screen.height - endScreenPos.y));
        float length = Vector2.Distance(start, end);
        Vector2 mid = (start + end) * 0.5f;
        float angle = Mathf.Atan2(end.y - start.y, end.x - start.x) * Mathf.Rad2Deg;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (theme != null) preview.style.backgroundColor = theme.GetAccent();
        preview.style.width = Mathf.Max(1, length);
        // The bar is laid out horizontally centred on the midpoint and rotated about its centre,
        // so its ends land on the two points.
        preview.style.left = mid.x - length * 0.5f;
        // Minus 1 centres the 2 px tall bar vertically on the line.
        preview.style.top = mid.y - 1f;
        preview.style.rotate = new Rotate(new Angle(angle, AngleUnit.Degree));
        preview.style.display = DisplayStyle.Flex;
    }

    private void HidePreview()
    {
        if (preview != null) preview.style.display = DisplayStyle.None;
    }
}
