using UnityEngine;
using UnityEngine.UIElements;

// Reticle shown while the Blur tool is held: a ring the size of the brush on the surface under the cursor,
// plus a small crosshair at its center.
public class BlurCursorOverlay : MonoBehaviour
{
    public BlurBrushController blurBrush;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    // Cross geometry in PANEL pixels (the reticle lives in a UI Toolkit panel).
    public float armLength = 8f, thickness = 1.5f, gap = 3f, minCircleRadius = 5f, maxCircleRadius = 600f;

    public bool showReticle = true;

    UIDocument uiDocument;
    VisualElement root, ring, left, right, up, down;
    bool built;
    /// <summary>
    /// Fallback ring radius until the first successful raycast; a raycast miss keeps showing the
    /// last measured size instead of collapsing.
    /// </summary>
    float lastRadiusPanel = 40f;
    bool pressStartedOverUI; // the press began over the PANEL, not the viewport

    /// <summary>
    /// Call before the overlay can show anything; until a document with a root element is given,
    /// Update keeps retrying Build and hides nothing.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // Same persisted preference the Brush Reticle toggle writes.
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    // Reticle visibility.
    public void SetReticleEnabled(bool on) { showReticle = on; if (!on) Hide(); }

    void Build()
    {
        // Build runs once; it also bails quietly when the panel root does not exist yet, so Update
        // can call it every frame until it succeeds.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement host = uiDocument.rootVisualElement;

        root = new VisualElement();
        root.pickingMode = PickingMode.Ignore; // reticle never steals input from the panel
        root.style.position = Position.Absolute;
        // A zero-size root positioned at the cursor makes (0,0) the reticle center; ring and bars
        // use negative offsets and overflow stays visible so they draw outside it.
        root.style.width = 0f;
        root.style.height = 0f;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        host.Add(root);

        ring = new VisualElement();
        ring.pickingMode = PickingMode.Ignore;
        ring.style.position = Position.Absolute;
        root.Add(ring);

        left = MakeBar();
        right = MakeBar();
        up = MakeBar();
        down = MakeBar();
        // Marked built before Hide so the reticle starts invisible until Update has a valid
        // pointer position.
        built = true;
        Hide();
    }

    /// <summary>
    /// Each bar is a child of root, so root must exist before the first call.
    /// </summary>
    VisualElement MakeBar()
    {
        var b = new VisualElement();
        b.pickingMode = PickingMode.Ignore;
        b.style.position = Position.Absolute;
        root.Add(b);
        return b;
    }

    void Update()
    {
        // Retry the build until the panel document exists, then render.
        if (!built) { Build(); if (!built) return; }

        // Brush Reticle preference - keep painting, hide only the ring.
        if (!showReticle) { Hide(); return; }

        // Active exactly while the blur tool is selected or quick-blur is held.
        if (blurBrush == null || !blurBrush.blurActive && !blurBrush.quickBlurHeld) { Hide(); return; }

        // Boot-wait / Credits / Manual own every input; the reticle must not linger over them.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Hide(); return; }

        // No mouse, pen or touch device means no position to follow.
        if (!PointerInput.HasDevice()) { Hide(); return; }
        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        Vector2 screen = PointerInput.Position();
        Vector2 panelPos = ToPanel(screen);

        // UI under the cursor: a press that starts over the panel hides the ring until it is released;
        // while no button is down, panel controls under the cursor hide it as well.
        bool overUI = panel.Pick(panelPos) != null;
        // Order matters: the start flag is captured on the press frame before the release check
        // clears it, so a drag that began on a panel control keeps the ring hidden until release
        // even after the cursor leaves the UI.
        bool pressed = PointerInput.IsPressed();
        if (PointerInput.WasPressedThisFrame()) pressStartedOverUI = overUI;
        if (!pressed) pressStartedOverUI = false;
        if (pressStartedOverUI) { Hide(); return; }
        // With a button held over UI after a viewport press, the ring stays visible so a stroke
        // dragged across the panel still shows the brush.
        if (!pressed && overUI) { Hide(); return; }

        // Looked up lazily, inactive objects included; if none is found the fixed cyan fallback is
        // used every frame.
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);

        // Screen radius of the brush -> panel pixels, via a raycast at the cursor.
        TryScreenRadius(screen, out float radiusPanel);

        Place(panelPos, radiusPanel, accent);
    }

    /// <summary>
    /// Example: radius 30 gives d = 60 and left/top = -30, so the ring's box is centered on root;
    /// equal corner radii of 30 turn it into a circle.
    /// </summary>
    void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;
        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // Ring = the brush area, centered at (0,0) in root space.
        float clampedR = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float d = clampedR * 2f;
        var rs = ring.style;
        rs.left = -clampedR; rs.top = -clampedR; rs.width = d; rs.height = d;
        rs.borderTopLeftRadius = clampedR; rs.borderTopRightRadius = clampedR;
        rs.borderBottomLeftRadius = clampedR; rs.borderBottomRightRadius = clampedR;
        rs.borderTopWidth = thickness; rs.borderBottomWidth = thickness;
        rs.borderLeftWidth = thickness; rs.borderRightWidth = thickness;
        rs.borderTopColor = c; rs.borderBottomColor = c;
        rs.borderLeftColor = c; rs.borderRightColor = c;

        // Mirrored crosshair: two horizontal arms + two vertical arms around ring and center.
        PlaceBar(left, -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(right, gap, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(up, -thickness * 0.5f, -gap - armLength, thickness, armLength, c);
        PlaceBar(down, -thickness * 0.5f, gap, thickness, armLength, c);

        root.style.display = DisplayStyle.Flex;
    }

    static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c)
    {
        if (e == null) return;
        e.style.left = x; e.style.top = y; e.style.width = w; e.style.height = h;
        e.style.backgroundColor = c;
    }

    // Screen pixels (y-up) -> panel pixels (y-down, top-left origin).
    Vector2 ToPanel(Vector2 screen)
    {
        // ScreenToPanel expects a top-left origin, so y is flipped first; ToPanel needs the root's
        // panel and is only called after Update has checked it.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    // Screen extent of the brush radius: raycast at the cursor, project a point one radius out, take the distance.
    bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        // Only layers in the paint mask count, so the ring sizes itself from paintable surfaces.
        if (!Physics.Raycast(ray, out RaycastHit hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())) return false;

        // The offset uses the camera's right vector so the projected distance is the radius as
        // seen on screen, regardless of surface orientation.
        float r = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 p0 = viewCamera.WorldToScreenPoint(hit.point);
        Vector3 p1 = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * r);

        Vector2 panelCenter = ToPanel(new Vector2(p0.x, p0.y));
        Vector2 panelEdge = ToPanel(new Vector2(p1.x, p1.y));
        // Measured in panel space after both points are converted, so panel scaling is applied;
        // floored at minCircleRadius and cached for misses.
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(panelCenter, panelEdge));
        lastRadiusPanel = panelRadius;
        return true;
    }

    void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
