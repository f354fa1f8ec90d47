/*
 * Each frame, Update makes sure a zero-size, non-picking overlay exists on the UI root, then
 * either hides it or moves it to the mouse and resizes the ring. The radius comes from casting a
 * ray into the scene under the cursor and measuring, in panel units, how far the brush radius
 * reaches sideways from the hit point. When nothing is hit, the last radius is reused. While the
 * left button is up, any UI element under the cursor hides the reticle.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

// Reticle shown while the Multiverse brush is active: a ring the size of the brush on the
// surface under the cursor with a dot at its centre, hidden over the panel and when the Brush
// Reticle preference is off.
public class MultiverseCursorOverlay : MonoBehaviour
{
    public MultiverseBrushController multiverseBrush;
    public DecalSettings brushSettings;
    public Camera viewCamera;
    public UIThemeController theme;
    /// <summary>
    /// Ring border width and the clamp range for its radius, all in panel units.
    /// </summary>
    public float thickness = 1.5f, minCircleRadius = 5f, maxCircleRadius = 600f;
    public bool showReticle = true;

    UIDocument uiDocument;
    VisualElement root, ring, dot;
    /// <summary>
    /// Last measured radius, reused on frames where the ray hits nothing or there is no camera.
    /// </summary>
    float lastRadiusPanel = 40f;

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

    void Build()
    {
        // Build runs every frame from Update, so this return keeps it to a single overlay.
        if (root != null) return;
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // Zero size with visible overflow lets the ring and dot sit around the root's top-left
        // corner, which is placed at the cursor.
        root = new VisualElement { pickingMode = PickingMode.Ignore };
        root.style.position = Position.Absolute;
        root.style.width = 0f;
        root.style.height = 0f;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        ring = new VisualElement { pickingMode = PickingMode.Ignore };
        ring.style.position = Position.Absolute;
        root.Add(ring);
        dot = new VisualElement { pickingMode = PickingMode.Ignore };
        dot.style.position = Position.Absolute;
        // Offsetting by half its size centres the 4-unit dot on the cursor.
        dot.style.left = -2f; dot.style.top = -2f; dot.style.width = 4f; dot.style.height = 4f;
        root.Add(dot);
        uiDocument.rootVisualElement.Add(root);
    }

    void Update()
    {
        Build();
        if (root == null) return;
        Mouse mouse = Mouse.current;
        if (!showReticle || multiverseBrush == null || !multiverseBrush.multiverseActive || mouse == null) { Hide(); return; }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }
        Vector2 screen = mouse.position.ReadValue();
        Vector2 panelPos = ToPanel(panel, screen);
        // Skipped while the left button is held, so the reticle stays visible when a drag passes
        // over UI.
        if (!mouse.leftButton.isPressed)
        {
            VisualElement picked = panel.Pick(panelPos);
            // The root element itself is the background, so only other picked elements count as
            // UI.
            if (picked != null && picked != uiDocument.rootVisualElement) { Hide(); return; }
        }
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Color c = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);
        float r = Mathf.Clamp(ScreenRadius(panel, screen), minCircleRadius, maxCircleRadius);
        root.style.left = panelPos.x;
        root.style.top = panelPos.y;
        var rs = ring.style;
        // Negative offsets centre the ring on the root, and a corner radius of half the width
        // makes it a circle; e.g. r=40 gives an 80x80 box with 40 corner radius.
        rs.left = -r; rs.top = -r; rs.width = r * 2f; rs.height = r * 2f;
        rs.borderTopLeftRadius = r; rs.borderTopRightRadius = r; rs.borderBottomLeftRadius = r; rs.borderBottomRightRadius = r;
        rs.borderTopWidth = thickness; rs.borderBottomWidth = thickness; rs.borderLeftWidth = thickness; rs.borderRightWidth = thickness;
        rs.borderTopColor = c; rs.borderBottomColor = c; rs.borderLeftColor = c; rs.borderRightColor = c;
        dot.style.backgroundColor = c;
        root.style.display = DisplayStyle.Flex;
    }

    static Vector2 ToPanel(IPanel panel, Vector2 screen)
    {
        // Screen coordinates start at the bottom left and panel coordinates at the top, so y is
        // flipped before converting.
        return RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
    }

    float ScreenRadius(IPanel panel, Vector2 screen)
    {
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return lastRadiusPanel;
        RaycastHit hit;
        if (!Physics.Raycast(viewCamera.ScreenPointToRay(screen), out hit)) return lastRadiusPanel;
        // 0.25 world units is used when no brush settings are assigned.
        float r = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 p0 = viewCamera.WorldToScreenPoint(hit.point);
        // Offsetting along the camera's right vector keeps the measured span across the view; e.g.
        // a 0.25 brush radius that projects to 50 panel units gives a 50-unit ring, before
        // clamping.
        Vector3 p1 = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * r);
        lastRadiusPanel = Vector2.Distance(ToPanel(panel, p0), ToPanel(panel, p1));
        return lastRadiusPanel;
    }

    void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
