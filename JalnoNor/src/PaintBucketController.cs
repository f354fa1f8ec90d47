/*
 * Turns a click on the model into a fill of the whole hit mesh component, or a press, drag and
 * release into a two-point gradient across it. Update runs each frame while the tool is active and
 * painting is live, then sends the pointer either to the drag handling or to a single click fill.
 * The drag state is held in dragging, dragStart and dragComponent, and CancelDrag clears it
 * whenever a gate closes. Colour fills go through layerManager and channel fills through
 * plainFill. When both run, they share one undo group that is opened first and closed in a finally
 * block.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Paint bucket tool. A click fills the clicked mesh component with the brush
/// color, the tiling pattern or the active gradient. With a drag-mode gradient enabled, the
/// gradient line is dragged with a preview overlay and applied on release.
///
/// A material fill, when it applies, takes the whole click. Otherwise the color fill goes
/// through LayerManager and, when plain-fill channels apply, those are fanned out as well.
/// </summary>
public class PaintBucketController : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public MeshComponentResolver components;
    public DecalSettings settings;
    public TilingAutoOn tilingAutoOn;
    public ModelOpacityController opacity;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public UIDocument uiDocument;
    public PaintInputBlocker paintInputBlocker;
    public GradientManager gradientManager;
    public UIThemeController theme;
    public MaterialBucketFill materialFill;
    public PlainFillChannels plainFill;

    /// <summary>
    /// Set by SetActive. While it is false, Update returns at once.
    /// </summary>
    public bool bucketActive;

    /// <summary>
    /// True from the press that started a gradient drag on a mesh until the release that applies
    /// it. dragStart and dragComponent are only meaningful while it is set.
    /// </summary>
    private bool dragging;
    private Vector2 dragStart;
    private MeshComponentResolver.HitComponent dragComponent;
    /// <summary>
    /// Thin line overlay built once by CreatePreview. It stays null when the UI document has no
    /// root, and the preview calls then do nothing.
    /// </summary>
    private VisualElement preview;

    /// <summary>
    /// Must run before the preview can ever show, because CreatePreview needs the UI document. It
    /// also fills in a missing camera and theme.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (viewCamera == null) viewCamera = Camera.main;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        CreatePreview();
    }

    public void SetActive(bool active)
    {
        bucketActive = active;
        // Clearing the drag here means a half-made gradient is never applied after the tool is
        // turned back on.
        if (!active) CancelDrag();
    }

    void Update()
    {
        if (!bucketActive) return;

        // Each closing gate also cancels the drag, so a later release can't apply a gradient that
        // began under other conditions.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            CancelDrag();
            return;
        }

        if (appManager == null || appManager.currentState != AppManager.AppState.Painting)
        {
            CancelDrag();
            return;
        }

        if (paintEngine == null || !paintEngine.isPainting)
        {
            CancelDrag();
            return;
        }

        // A missing resolver or layer manager skips the frame but leaves the drag state as it is.
        if (components == null || layerManager == null) return;

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;

        if (!PointerInput.HasDevice()) return;
        Vector2 pos = PointerInput.Position();
        // When the material fill applies, gradient drags are turned off. Clicks then go to
        // FillThingAt, which hands them to the material fill.
        bool gesturesAllowed = !(materialFill != null && materialFill.Applies());

        // Gradient drag.
        if (gesturesAllowed && gradientManager != null && gradientManager.gradientOn
            && gradientManager.fillMode == GradientFillMode.DRAG)
        {
            UpdateGradientDrag(pos);
            return;
        }

        // Click mode acts only on the frame of the press. It ignores presses during camera
        // navigation, inside the orbit camera's magic area, or over UI.
        if (!PointerInput.WasPressedThisFrame()) return;
        if (orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering
            || orbitCamera.paintSuppressedByNav || orbitCamera.IsInMagicArea(pos))) return;
        if (IsPointerOverUI(pos)) return;
        FillThingAt(pos);
    }

    private void UpdateGradientDrag(Vector2 pos)
    {
        // Covers three moves. A fresh press on a mesh starts a drag, a held pointer redraws the
        // preview from the fixed dragStart to the current position, and the release applies the
        // gradient. Camera navigation at any point aborts the drag.
        bool down = PointerInput.IsPressed();
        if (orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering
            || orbitCamera.paintSuppressedByNav))
        {
            CancelDrag();
            return;
        }

        if (down && !dragging)
        {
            // A pointer already held when the drag became possible, such as one pressed over UI,
            // never starts a drag. Only the press frame counts.
            if (!PointerInput.WasPressedThisFrame()) return;
            if (IsPointerOverUI(pos)) return;
            if (orbitCamera != null && orbitCamera.IsInMagicArea(pos)) return;
            MeshComponentResolver.HitComponent hc = ResolveComponentAt(pos);
            if (hc == null) return;
            dragging = true;
            dragStart = pos;
            dragComponent = hc;
            UpdatePreview(pos, pos);
        }
        else if (down && dragging) UpdatePreview(dragStart, pos);
        else if (!down && dragging)
        {
            dragging = false;
            HidePreview();
            // The component is taken and cleared before filling, so a throwing fill still leaves
            // no stale drag behind.
            MeshComponentResolver.HitComponent hc = dragComponent;
            dragComponent = null;
            if (hc != null)
            {
                bool seamFix = UserPreferences.GetAutoSeamFix(true);
                bool hasChan = plainFill != null && plainFill.Applies();
                // With the albedo suppressed, the colour gradient is skipped and only the channels
                // get the gradient.
                bool argb32Color = plainFill != null && plainFill.AlbedoSuppressed();
                if (hasChan && paintEngine != null) paintEngine.BeginUndoGroup(true);
                try
                {
                    // Mode 0 is used with two end points and no radius. The click path uses mode 1
                    // with a centre and a radius instead.
                    if (!argb32Color) FillGradient(hc, mode: 0, p0: dragStart, p1: pos, radiusPx: 0f);
                    if (hasChan)
                    {
                        ArmChannelGradient(mode: 0, p0: dragStart, p1: pos, radiusPx: 0f);
                        plainFill.FanOut(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                            seamFix);
                    }
                }
                finally
                {
                    // Disarm runs in finally whether or not arming took place, so a channel
                    // gradient never carries over into a later fan-out.
                    if (plainFill != null) plainFill.DisarmGradient();
                    if (hasChan && paintEngine != null) paintEngine.EndUndoGroup(true);
                }
            }
        }
    }

    public MeshComponentResolver.HitComponent ResolveComponentAt(Vector2 screenPos)
    {
        // Uses the paint engine's raycast when one exists, so the bucket hits the same surface as
        // brush strokes. Otherwise it falls back to Physics.Raycast with the same mask and
        // unlimited distance.
        Ray ray = viewCamera.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
        RaycastHit agreedHit;
        if (paintEngine != null
            ? !paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out agreedHit)
            : !Physics.Raycast(ray, out agreedHit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask()))
            return null;
        MeshComponentResolver.HitComponent hc = components.Resolve(agreedHit);
        // A component with zero triangles counts as a miss, so callers get either null or a
        // component that can be filled.
        if (hc == null || hc.TriangleCount == 0) return null;
        return hc;
    }

    public void FillThingAt(Vector2 screenPos)
    {
        MeshComponentResolver.HitComponent hc = ResolveComponentAt(screenPos);
        if (hc == null) return;
        bool seamFix = UserPreferences.GetAutoSeamFix(true);

        // The material fill, when it applies, handles the whole click.
        if (materialFill != null && materialFill.Applies())
        {
            materialFill.Fill(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh, seamFix);
            return;
        }

        // Plain-fill channel branch. With the albedo suppressed only the channels
        // are filled.
        bool hasChan = plainFill != null && plainFill.Applies();
        bool argb32Color = plainFill != null && plainFill.AlbedoSuppressed();
        // The colour fill and the channel fan-out are wrapped in one undo group, and it is opened
        // only when channels apply.
        if (hasChan && paintEngine != null) paintEngine.BeginUndoGroup(true);
        try
        {
            if (!argb32Color) FillColor(hc, screenPos, seamFix);
            if (hasChan)
            {
                // With the gradient on, the channel gradient is armed in mode 1 around the click,
                // using the same screen radius as the colour gradient.
                if (gradientManager != null && gradientManager.gradientOn)
                    ArmChannelGradient(mode: 1, p0: screenPos, p1: screenPos,
                        radiusPx: ComputeScreenRadius(hc, screenPos));
                plainFill.FanOut(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh, seamFix);
            }
        }
        finally
        {
            if (plainFill != null) plainFill.DisarmGradient();
            if (hasChan && paintEngine != null) paintEngine.EndUndoGroup(true);
        }
    }

    /// <summary>
    /// Picks one of three fills: the gradient when it is on, the triplanar pattern when tiling has
    /// a texture, and otherwise solid brush colour.
    /// </summary>
    private void FillColor(MeshComponentResolver.HitComponent hc, Vector2 screenPos, bool seamFix)
    {
        if (gradientManager != null && gradientManager.gradientOn)
        {
            float r = ComputeScreenRadius(hc, screenPos);
            FillGradient(hc, mode: 1, p0: screenPos, p1: screenPos, radiusPx: r);
            return;
        }

        if (tilingAutoOn != null) tilingAutoOn.EnsureOnForTexture("paint bucket");

        if (settings != null && settings.tiling && settings.patternTexture != null)
        {
            // The pattern tint is the brush colour with its alpha forced to 1. Opacity reaches the
            // fill separately through aFloor.
            Color baseC = paintEngine != null ? paintEngine.brushColor : settings.color;
            Color opaque = new Color(baseC.r, baseC.g, baseC.b, 1f);
            // The tile size is floored at 0.0001, so a zero or negative setting still passes a
            // positive size.
            float size = Mathf.Max(0.0001f, settings.tileSize);
            // The offset is rolled before each fill and then read back as settings.tileOffset.
            settings.RollTileOffset();
            float aFloor = Mathf.Clamp01(settings.opacity);
            layerManager.FillComponentTriplanar(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                settings.patternTexture, opaque, size, LayerManager.TextureFillMode.Triplanar,
                Vector3.up, settings.tileOffset, aFloor, seamFix);
        }
        else
        {
            Color c = paintEngine.brushColor;
            // targetAlpha is clamped to 0..1, and it is 1 when there are no settings.
            float target = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f;
            layerManager.FillComponentSolid(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                c, opacity, target, seamFix);
        }
    }

    private void FillGradient(MeshComponentResolver.HitComponent hc, int mode, Vector2 p0,
        Vector2 p1, float radiusPx)
    {
        if (hc == null || gradientManager == null) return;
        bool seamFix = UserPreferences.GetAutoSeamFix(true);
        float target = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f;
        // The current view-projection and pixel rect let the layer manager map vertices into the
        // same screen pixels that p0 and p1 use.
        Matrix4x4 viewProj = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        layerManager.FillComponentGradient(
            hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
            gradientManager.startColor, gradientManager.endColor, mode,
            viewProj, viewCamera.pixelRect, p0, p1, radiusPx,
            opacity, target, seamFix);
    }

    private void ArmChannelGradient(int mode, Vector2 p0, Vector2 p1, float radiusPx)
    {
        if (plainFill == null || gradientManager == null || !gradientManager.gradientOn
            || viewCamera == null) return;
        plainFill.ArmGradient(gradientManager.startColor, gradientManager.endColor, mode,
            viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix,
            viewCamera.pixelRect, p0, p1, radiusPx);
    }

    /// <summary>
    /// Walks every triangle index of every submesh and projects each vertex to screen space. It
    /// keeps the largest squared pixel distance from the centre, so a radial gradient reaches the
    /// farthest visible vertex. Out-of-range indices and points behind the camera (z &lt;= 0) are
    /// skipped. Because the maximum starts at 1, the radius is never below 1 px. For example,
    /// centre (100,100) with vertices at (130,140) and (90,100) gives 2500 and 100, so the radius
    /// is 50.
    /// </summary>
    private float ComputeScreenRadius(MeshComponentResolver.HitComponent hc, Vector2 center)
    {
        if (hc == null || hc.mesh == null || hc.renderer == null) return 1f;
        Vector3[] verts = hc.mesh.vertices;
        if (verts == null || verts.Length == 0) return 1f;
        Matrix4x4 m = hc.renderer.transform.localToWorldMatrix;
        float maxSqPx = 1f;
        var tis = hc.triangleIndicesPerSubmesh;
        if (tis != null)
        {
            for (int sm = 0; sm < tis.Length; sm++)
            {
                var list = tis[sm];
                if (list == null) continue;
                for (int i = 0; i < list.Count; i++)
                {
                    int vi = list[i];
                    if (vi < 0 || vi >= verts.Length) continue;
                    Vector3 sp = viewCamera.WorldToScreenPoint(m.MultiplyPoint3x4(verts[vi]));
                    if (sp.z <= 0f) continue;
                    float dx = sp.x - center.x, dy = sp.y - center.y;
                    float sq = dx*dx + dy*dy;
                    if (sq > maxSqPx) maxSqPx = sq;
                }
            }
        }
        return Mathf.Sqrt(maxSqPx);
    }

    private void CancelDrag()
    {
        dragging = false;
        dragComponent = null;
        HidePreview();
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Screen y grows upward while panel y grows downward, so y is flipped before the
        // conversion. Any element the panel picks counts as UI.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    private void CreatePreview()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        preview = new VisualElement();
        preview.name = "bucket-gradient-preview";
        // Ignore picking keeps the preview itself from making IsPointerOverUI report UI under the
        // pointer during a drag.
        preview.pickingMode = PickingMode.Ignore;
        preview.style.position = Position.Absolute;
        // The preview is a 2 px bar with 1 px rounded corners, hidden until a drag starts.
        preview.style.height = 2f;
        preview.style.borderTopLeftRadius = 1f;
        preview.style.borderTopRightRadius = 1f;
        preview.style.borderBottomLeftRadius = 1f;
        preview.style.borderBottomRightRadius = 1f;
        preview.style.display = DisplayStyle.None;
        uiDocument.rootVisualElement.Add(preview);
    }

    /// <summary>
    /// Both ends are converted to panel space. The bar is sized to their distance, centred on their
    /// midpoint and rotated by the segment's angle. For example, panel points (0,0) and (30,40)
    /// give a width of 50, centre (15,20), left -10, top 19 and about 53.13 degrees.
    /// </summary>
    private void UpdatePreview(Vector2 startScreenPos, Vector2 endScreenPos)
    {
        if (preview == null) return;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return;
        Vector2 startPanel = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(startScreenPos.x, Screen.height - startScreenPos.y));
        Vector2 endPanel = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(endScreenPos.x, Screen.height - endScreenPos.y));
        float dist = Vector2.Distance(startPanel, endPanel);
        Vector2 center = (startPanel + endPanel) * 0.5f;
        float angle = Mathf.Atan2(endPanel.y - startPanel.y, endPanel.x - startPanel.x) * Mathf.Rad2Deg;
        // The theme is looked up again here, so a theme found after Initialize still colours the
        // preview.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (theme != null) preview.style.backgroundColor = theme.GetAccent();
        // The width is at least 1, so a drag that hasn't moved still shows.
        preview.style.width = Mathf.Max(1f, dist);
        preview.style.left = center.x - dist * 0.5f;
        // Subtracting 1 centres the 2 px-tall bar on the line between the points.
        preview.style.top = center.y - 1f;
        preview.style.rotate = new StyleRotate(new Rotate(new Angle(angle, AngleUnit.Degree)));
        preview.style.display = DisplayStyle.Flex;
    }

    private void HidePreview()
    {
        if (preview != null) preview.style.display = DisplayStyle.None;
    }
}
