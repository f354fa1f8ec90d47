/*
 * Draws a reticle at the pointer while the sharpen or thin brush is active, using UI Toolkit
 * elements added under the document's root. Each frame, Update runs a chain of checks: reticle
 * enabled, a tool active, tools not dormant, pointer device present, panel available and pointer
 * not over UI. If any check fails it hides the root; otherwise it maps the pointer to panel
 * coordinates, measures the brush radius on screen and lays out the ring and four arms. Build
 * needs the document root to exist, and Update keeps retrying it until it succeeds. The last
 * measured radius is reused whenever the raycast misses.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;

/// <summary>
/// Reticle for the sharpen and thin tools: an open ring with four short arms (up, down, left, right) at the cursor,
/// sized to the brush's stamp radius as projected on screen.
/// </summary>
public class SharpenCursorOverlay : MonoBehaviour
{
    public SharpenBrushController sharpenBrush;
    public ThinBrushController thinBrush;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    [Header("Overlay")]
    public float armLength = 8f;
    public float thickness = 1.5f;
    public float gap = 3f;
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;
    // Whether to draw the reticle at all.
    public bool showReticle = true;

    private UIDocument uiDocument;
    private VisualElement root;
    private VisualElement ring;
    private VisualElement left, right, up, down;
    private bool built;
    /// <summary>
    /// Set on the frame a press begins and cleared whenever the button is up, so it only means
    /// something during a held press.
    /// </summary>
    private bool pressStartedOverUI;
    /// <summary>
    /// Fallback radius in panel units, returned by TryScreenRadius when it cannot raycast; starts
    /// at 40 and is overwritten on every hit.
    /// </summary>
    private float lastRadiusPanel = 40f;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // The saved preference replaces the inspector value, with true as the default when nothing
        // is stored.
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        // Turning the reticle on does not show it here; the next Update decides whether to draw
        // it.
        if (!on) Hide();
    }

    private void Build()
    {
        // Makes Build idempotent and defers it until the document has a root; Update calls it
        // again each frame until built is set.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        var host = uiDocument.rootVisualElement;
        root = new VisualElement();
        // Ignored picking keeps the reticle from taking pointer events and from being returned by
        // panel.Pick in Update.
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        // A zero-size root with visible overflow acts as an anchor point at the cursor, and the
        // children are placed with offsets around it.
        root.style.width = 0f;
        root.style.height = 0f;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        host.Add(root);

        ring = new VisualElement();
        ring.pickingMode = PickingMode.Ignore;
        ring.style.position = Position.Absolute;
        root.Add(ring);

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
        if (!built) Build();
        if (!built) return;
        if (!showReticle) { Hide(); return; }

        bool active = (sharpenBrush != null && sharpenBrush.sharpenActive)
                   || (thinBrush != null && thinBrush.thinActive);
        if (!active) { Hide(); return; }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Hide(); return; }
        if (!PointerInput.HasDevice()) { Hide(); return; }
        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        var screen = PointerInput.Position();
        var panelPos = ToPanel(screen);
        // Any pickable element under the pointer counts as UI.
        bool overUI = panel.Pick(panelPos) != null;
        bool pressing = PointerInput.IsPressed();

        // A press that began over a panel keeps the ring hidden until release; otherwise the ring
        // hides over panels only while the button is up.
        if (PointerInput.WasPressedThisFrame()) pressStartedOverUI = overUI;
        if (!pressing) pressStartedOverUI = false;
        // Example: pressing over the viewport and dragging onto a panel leaves pressStartedOverUI
        // false while pressing, so the ring stays visible until release.
        if (pressStartedOverUI || (!pressing && overUI)) { Hide(); return; }

        // Looked up lazily, including inactive objects, and retried every frame while none is
        // found.
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        var accent = theme != null ? theme.GetAccent() : new Color(0.10f, 0.90f, 1.00f, 1f);

        float radius;
        // The result is ignored because on failure radius already holds the last successful size.
        TryScreenRadius(screen, out radius);
        Place(panelPos, radius, accent);
    }

    // The open ring itself (radius = the brush's stamp radius on screen) …
    private void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;
        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // Example: with the defaults, 2 becomes 5 and 1000 becomes 600.
        float r = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float d = r * 2f;
        var s = ring.style;
        // A square of side 2r offset by -r is centred on the anchor, and a corner radius of r
        // rounds it into a circle; for r = 20 that gives left -20 and width 40.
        s.left = -r; s.top = -r; s.width = d; s.height = d;
        s.borderTopLeftRadius = s.borderTopRightRadius = s.borderBottomLeftRadius = s.borderBottomRightRadius = r;
        s.borderTopWidth = s.borderBottomWidth = s.borderLeftWidth = s.borderRightWidth = thickness;
        s.borderTopColor = s.borderBottomColor = s.borderLeftColor = s.borderRightColor = c;

        // … with four short straight arms pointing outward at the four compass directions.
        // (In UI Toolkit "up" is -Y.)
        PlaceBar(left,  -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
        // Arm offsets are measured from the centre, not from the ring, so with the defaults the
        // left arm spans x = -11 to -3.
        PlaceBar(right,  gap,             -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(up,    -thickness * 0.5f, -gap - armLength, thickness, armLength, c);
        PlaceBar(down,  -thickness * 0.5f,  gap,             thickness, armLength, c);

        root.style.display = DisplayStyle.Flex;
    }

    private static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c)
    {
        if (e == null) return;
        e.style.left = x;
        e.style.top = y;
        e.style.width = w;
        e.style.height = h;
        e.style.backgroundColor = c;
    }

    private Vector2 ToPanel(Vector2 screen)
    {
        // Input positions have a bottom-left origin while the panel uses top-left, so Y is flipped
        // before conversion.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    // Project one world-space stamp radius across to screen pixels to size the ring.
    private bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;
        // A miss against the paint mask leaves panelRadius at the cached value.
        if (!Physics.Raycast(viewCamera.ScreenPointToRay(screenPos), out var hit,
            float.PositiveInfinity, OrientationGizmo.PaintRaycastMask()))
            return false;

        float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        var c0 = viewCamera.WorldToScreenPoint(hit.point);
        // The second point is offset along the camera's right vector, so the projected segment
        // lies across the screen and its length is the on-screen radius.
        var c1 = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * worldRadius);
        // The distance is taken after both points are converted to panel space, so it is in the
        // same units as the reticle styles.
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(ToPanel(new Vector2(c0.x, c0.y)), ToPanel(new Vector2(c1.x, c1.y))));
        lastRadiusPanel = panelRadius;
        return true;
    }

    private void Hide()
    {
        // Toggle visibility only; the style keys stay in place.
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
