/*
 * Draws a brush reticle over the pointer in a UI Toolkit panel: a ring sized to the brush's
 * on-screen footprint plus a four-armed crosshair. Initialize stores the document and builds the
 * elements once. Update then runs every frame and hides the overlay when snow painting is off,
 * tools are dormant, there is no pointer device, or the pointer is over UI. Otherwise it converts
 * the pointer into panel space and lays the elements out there. The ring radius comes from
 * raycasting the scene and projecting the brush radius to the screen, and it falls back to the
 * last measured radius when the ray misses.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class SnowCursorOverlay : MonoBehaviour
{
    public SnowTool snowTool;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    /// <summary>
    /// Crosshair metrics in panel units: each arm starts gap away from the centre and runs
    /// armLength further out.
    /// </summary>
    public float armLength = 8f; 
    public float thickness = 1.5f;
    public float gap = 3f; 

    /// <summary>
    /// Bounds used by Place to clamp the ring radius; minCircleRadius is also the floor in
    /// TryScreenRadius.
    /// </summary>
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;
    public bool showReticle = true;

    /// <summary>
    /// Last measured ring radius, returned when the raycast fails so the ring keeps its size
    /// instead of snapping.
    /// </summary>
    private float lastRadiusPanel = 40f;

    private UIDocument uiDocument;
    private VisualElement root, ring, left, right, up, down;
    private bool built;
    /// <summary>
    /// Remembers whether the current press began over UI, so dragging from a UI control into the
    /// scene keeps the reticle hidden until release.
    /// </summary>
    private bool pressStartedOverUI;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on) Hide();
    }

    private void Build()
    {
        // Build is called from Initialize and retried from Update, so it must do nothing once
        // built or while the document has no root.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;

        var docRoot = uiDocument.rootVisualElement;

        // Root is a zero-size container moved to the pointer, and its children sit at negative
        // offsets around it. Overflow is visible so they still draw, and picking is ignored so the
        // overlay never shows up in panel.Pick in Update.
        root = new VisualElement();
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        root.style.width = 0;
        root.style.height = 0;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        docRoot.Add(root);

        ring = new VisualElement();
        ring.pickingMode = PickingMode.Ignore;
        ring.style.position = Position.Absolute;
        root.Add(ring);

        // The bars are added after the ring, so they draw on top of it.
        left = MakeBar(); right = MakeBar(); up = MakeBar(); down = MakeBar();

        built = true;
        Hide();
    }

    private VisualElement MakeBar()
    {
        var e = new VisualElement();
        e.pickingMode = PickingMode.Ignore;
        e.style.position = Position.Absolute;
        root.Add(e);
        return e;
    }

    private void Update()
    {
        if (!built) { Build(); if (!built) return; }
        if (!showReticle) { Hide(); return; }

        if (snowTool == null || !snowTool.snowActive) { Hide(); return; }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Hide(); return; }
        if (!PointerInput.HasDevice()) { Hide(); return; }

        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        Vector2 screenPos = PointerInput.Position();
        Vector2 p = ToPanel(screenPos);

        bool overUI = panel.Pick(p) != null;
        bool pressed = PointerInput.IsPressed();
        // A press starting this frame records overUI, and releasing clears it. While a press that
        // began in the scene is held, the reticle stays visible even over UI.
        if (PointerInput.WasPressedThisFrame())
            pressStartedOverUI = overUI;
        if (!pressed)
            pressStartedOverUI = false;
        if (pressStartedOverUI) { Hide(); return; }
        if (!pressed && overUI) { Hide(); return; }

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Color c = theme != null ? theme.GetAccent() : new Color(0.10f, 0.90f, 1f, 1f);

        float circle;
        // The success flag is ignored; circle holds either the new radius or lastRadiusPanel.
        TryScreenRadius(screenPos, out circle);

        Place(p, circle, c);
    }

    private void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;
        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // Example: a radius of 2 clamps to 5, giving a diameter of 10 and offsets of -5, which
        // centres the ring on root. A radius of 1000 becomes 600.
        float r = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float diameter = r * 2f;
        var rs = ring.style;
        rs.left = -r; rs.top = -r;
        rs.width = diameter; rs.height = diameter;
        // Corner radii equal to half the width turn the square box into a circle.
        rs.borderTopLeftRadius = r; rs.borderTopRightRadius = r;
        rs.borderBottomLeftRadius = r; rs.borderBottomRightRadius = r;
        rs.borderTopWidth = thickness; rs.borderBottomWidth = thickness;
        rs.borderLeftWidth = thickness; rs.borderRightWidth = thickness;
        rs.borderTopColor = c; rs.borderBottomColor = c;
        rs.borderLeftColor = c; rs.borderRightColor = c;

        // With the defaults, the left bar spans x from -11 to -3 and y from -0.75 to 0.75, so it
        // is centred on the horizontal axis.
        PlaceBar(left,  -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(right, gap,              -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(up,    -thickness * 0.5f, -gap - armLength, thickness, armLength, c);
        PlaceBar(down,  -thickness * 0.5f,  gap,             thickness, armLength, c);

        root.style.display = DisplayStyle.Flex;
    }

    private static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c)
    {
        if (e == null) return;
        e.style.left = x; e.style.top = y;
        e.style.width = w; e.style.height = h;
        e.style.backgroundColor = c;
    }

    private Vector2 ToPanel(Vector2 screen)
    {
        // Screen y grows upward from the bottom, so it is flipped to a top-origin value before the
        // panel conversion.
        Vector2 legacy = new Vector2(screen.x, Screen.height - screen.y);
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel, legacy);
    }

    private bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        // The out value is preset so every early return yields the previous radius.
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        if (!Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
            return false;

        // Falls back to 0.25 world units when no brush settings are assigned.
        float radius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 c = viewCamera.WorldToScreenPoint(hit.point);
        // Offsetting along the camera's right axis keeps the sample perpendicular to the view. The
        // projected distance therefore shrinks with depth under perspective, and the ring matches
        // the brush's apparent size.
        Vector3 side = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * radius);
        Vector2 cp = ToPanel(new Vector2(c.x, c.y));
        Vector2 sp = ToPanel(new Vector2(side.x, side.y));

        // The radius is floored at minCircleRadius and cached for later frames where the ray
        // misses.
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(cp, sp));
        lastRadiusPanel = panelRadius;
        return true;
    }

    /// <summary>
    /// Only display changes; the elements and their last layout are kept for reuse.
    /// </summary>
    private void Hide() { if (root != null) root.style.display = DisplayStyle.None; }
}
