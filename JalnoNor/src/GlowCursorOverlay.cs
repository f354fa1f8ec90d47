using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Glow brush's on-model cursor: a circle sized to the brush radius at the
/// surface under the pointer, plus a four-bar crosshair, drawn as a UI Toolkit
/// overlay in panel pixels.
/// </summary>
public class GlowCursorOverlay : MonoBehaviour
{
    public GlowBrushController glowBrush;
    /// <summary>The camera the pointer ray is cast through; Camera.main when unset.</summary>
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    public float armLength = 8f;     // panel px bar length
    public float thickness = 1.5f;    // panel px bar thickness
    public float gap = 3f;           // panel px between the centre and each bar
    /// <summary>Panel-pixel bounds of the radius circle.</summary>
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;
    public bool showReticle = true;

    /// <summary>When OFF the cursor is hidden.</summary>
    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on) Hide();
    }

    private UIDocument uiDocument;
    private VisualElement root, ring, left, right, up, down;
    private bool built = false;
    /// <summary>Whether the current press began over the UI. Kept between frames,
    /// since a press is only reported on the frame it starts.</summary>
    private bool pressStartedOverUI = false;
    private float lastRadiusPanel = 40f;

    /// <summary>Called by the paint panel's OnEnable.</summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    private void Build()
    {
        // The root is a zero-size absolute box with visible overflow, so children placed at
        // negative offsets centre on the pointer without changing layout.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement host = uiDocument.rootVisualElement;

        root = new VisualElement();
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        root.style.width = 0;
        root.style.height = 0;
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
        built = true;
        Hide();
    }

    private VisualElement MakeBar()
    {
        VisualElement bar = new VisualElement();
        bar.pickingMode = PickingMode.Ignore;
        bar.style.position = Position.Absolute;
        root.Add(bar);
        return bar;
    }

    private void Update()
    {
        // Build can fail while the UIDocument has no root yet, so it is retried each frame until
        // it succeeds; nothing is drawn before then.
        if (!built) { Build(); if (!built) return; }
        // Honour the Reticle switch first.
        if (!showReticle) { Hide(); return; }
        if (glowBrush == null || !glowBrush.glowActive) { Hide(); return; }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            Hide();
            return;
        }
        // No pointer device, no reticle.
        if (!PointerInput.HasDevice()) { Hide(); return; }
        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        Vector2 mousePos = PointerInput.Position();
        Vector2 mousePanel = ToPanel(mousePos);
        // Any UI element under the pointer counts as over UI, because all cursor elements ignore
        // picking and cannot hide themselves from this test.
        bool overUI = panel.Pick(mousePanel) != null;
        bool pressed = PointerInput.IsPressed();

        // A press that started over the UI keeps the reticle hidden until release.
        if (PointerInput.WasPressedThisFrame())
            pressStartedOverUI = overUI;
        if (!pressed)
            pressStartedOverUI = false;

        if (pressStartedOverUI) { Hide(); return; }
        // While a press that began on the model drags over UI, the cursor stays visible; with no
        // press, hovering UI hides it.
        if (!pressed && overUI) { Hide(); return; }

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // The fallback colour is used only when no theme controller exists in the scene, including
        // inactive objects.
        Color c = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);

        // The circle is the brush's radius at the picked point; with no surface
        // under the pointer the last measured radius is kept.
        float radiusPx;
        // When no paintable surface is under the pointer, the ring keeps the last measured size
        // instead of jumping, starting at 40 panel px.
        if (!TryScreenRadius(mousePos, out radiusPx)) radiusPx = lastRadiusPanel;
        Place(mousePanel, radiusPx, c);
    }

    /// <summary>Positions the circle and the four bars around the pointer and shows them.</summary>
    private void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;
        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // The clamp keeps a tiny brush visible and stops a huge brush from covering the screen; a
        // radius of 1000 px draws at 600.
        float r = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float d = r * 2f;   // diameter in panel pixels
        IStyle rs = ring.style;
        rs.left = -r;
        rs.top = -r;
        rs.width = d;
        rs.height = d;
        // A corner radius equal to half the side length turns the square into a circle.
        rs.borderTopLeftRadius = r;
        rs.borderTopRightRadius = r;
        rs.borderBottomLeftRadius = r;
        rs.borderBottomRightRadius = r;
        rs.borderTopWidth = thickness;
        rs.borderBottomWidth = thickness;
        rs.borderLeftWidth = thickness;
        rs.borderRightWidth = thickness;
        rs.borderTopColor = c;
        rs.borderBottomColor = c;
        rs.borderLeftColor = c;
        rs.borderRightColor = c;

        float g = gap;

        // Each bar starts gap pixels from the centre and reaches armLength further out.
        PlaceBar(left, -g - armLength, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(right, g, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(up, -thickness * 0.5f, -g - armLength, thickness, armLength, c);
        PlaceBar(down, -thickness * 0.5f, g, thickness, armLength, c);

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
        // Screen space has y upwards from the bottom and panel space has y downwards, so y is
        // flipped before conversion.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    /// <summary>The brush's world radius at the surface under the pointer, as a
    /// panel-pixel radius. Returns false, leaving the last radius, when nothing is hit.</summary>
    private bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        // The out value is preset so callers get the previous radius on every false return.
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        // Only paintable surfaces count.
        if (!Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
            return false;

        // Brush radius in world units, projected to panel pixels at the hit point.
        float radius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 center = viewCamera.WorldToScreenPoint(hit.point);
        // The edge point is offset along the camera's right vector so the projected distance
        // measures the radius across the screen rather than into the depth.
        Vector3 edge = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * radius);
        Vector2 centerPanel = ToPanel(new Vector2(center.x, center.y));
        Vector2 edgePanel = ToPanel(new Vector2(edge.x, edge.y));
        // The lower bound matches the clamp in Place, so a surface very far away cannot store a
        // radius near zero.
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(centerPanel, edgePanel));
        lastRadiusPanel = panelRadius;
        return true;
    }

    private void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
