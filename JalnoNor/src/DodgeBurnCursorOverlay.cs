/*
 * Draws a ring with four short crosshair bars around the pointer as a UI Toolkit overlay.
 * Initialize stores the document, reads the saved reticle preference and calls Build, which
 * creates the elements once. Update then runs a chain of hide checks each frame before it calls
 * TryScreenRadius and Place. TryScreenRadius turns the brush's world radius into panel pixels at
 * the raycast hit, and Place clamps that radius and lays out the ring and bars around a zero-size
 * root set at the pointer. Screen positions go through ToPanel before any panel use, and
 * pressStartedOverUI carries the UI-press state from frame to frame.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// Circle cursor for the Dodge/Burn tool while it is active.
///
/// Hidden when the reticle is switched off, when the tool is inactive or dormant, when there is
/// no pointer device, when the pointer hovers a UI panel, and for the whole of a press that
/// started over a UI panel.
///
/// The circle's diameter matches the brush diameter on screen at the raycast hit, its centre is
/// the pointer, and it is drawn in the theme's accent colour (a cyan fallback without a theme).
public class DodgeBurnCursorOverlay : MonoBehaviour
{
    public DodgeBurnBrushController dodgeBurnBrush;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    /// <summary>
    /// Crosshair bar length, centre gap and bar thickness in panel pixels; thickness also sets the
    /// ring's border width.
    /// </summary>
    public float armLength = 8f;
    public float thickness = 1.5f;
    public float gap = 3f;
    /// <summary>
    /// Bounds on the ring radius in panel pixels. The minimum is applied when the radius is
    /// measured, and again with the maximum in Place.
    /// </summary>
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;
    public bool showReticle = true;

    UIDocument uiDocument;
    VisualElement root, ring, left, right, up, down;
    /// <summary>
    /// Last measured radius in panel pixels. It is reused when there is no camera or the raycast
    /// hits nothing, so the ring keeps its previous size.
    /// </summary>
    float lastRadiusPanel = 40f;
    bool built;
    /// <summary>
    /// Set on the frame a press begins if the pointer was over UI then, and cleared on any frame
    /// with no press held.
    /// </summary>
    bool pressStartedOverUI;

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
        // Does nothing until the document has a root. Update calls Build every frame until it
        // succeeds, and the built flag keeps it to one set of elements.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement host = uiDocument.rootVisualElement;
        root = new VisualElement();
        // Every overlay element ignores picking, so panel.Pick in Update never reports the cursor
        // itself as UI under the pointer.
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        // A zero-size root with visible overflow acts as a single anchor point: Place moves it to
        // the pointer and sets every child at offsets around it.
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

    VisualElement MakeBar()
    {
        VisualElement b = new VisualElement();
        b.pickingMode = PickingMode.Ignore;
        b.style.position = Position.Absolute;
        root.Add(b);
        return b;
    }

    void Update()
    {
        if (!built) { Build(); if (!built) return; }

        if (!showReticle)
        {
            Hide();
            return;
        }

        if (dodgeBurnBrush == null || !dodgeBurnBrush.dodgeBurnActive)
        {
            Hide(); return;
        }

        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        { Hide(); return; }

        if (!PointerInput.HasDevice()) { Hide(); return; }
        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        Vector2 screen = PointerInput.Position();
        Vector2 panelPos = ToPanel(screen);

        bool overUiNow = panel.Pick(panelPos) != null;
        bool pressed = PointerInput.IsPressed();
        // A press that starts over UI marks the whole press, so dragging off a panel into the
        // viewport keeps the cursor hidden until release; releasing clears the flag.
        if (PointerInput.WasPressedThisFrame()) pressStartedOverUI = overUiNow;
        if (!pressed) pressStartedOverUI = false;

        if (pressStartedOverUI) { Hide(); return; }
        // While a press that began in the viewport is held, the ring stays visible even over UI;
        // only a hover over UI with no press hides it.
        if (!pressed && overUiNow) { Hide(); return; }

        // While no theme is found, the search runs again each frame and includes inactive objects;
        // the fallback colour is used in the meantime.
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);

        float r;
        // The return value is not needed: on failure r already holds the last measured radius.
        TryScreenRadius(screen, out r);
        Place(panelPos, r, accent);
    }

    void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;
        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // Example: radius 40 gives an 80 by 80 ring box at -40,-40 from the anchor with corner
        // radius 40, which draws as a circle centred on the pointer.
        float rr = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float d = rr * 2f;
        IStyle rs = ring.style;
        rs.left = -rr; rs.top = -rr;
        rs.width = d; rs.height = d;
        rs.borderTopLeftRadius = rr; rs.borderTopRightRadius = rr;
        rs.borderBottomLeftRadius = rr; rs.borderBottomRightRadius = rr;
        rs.borderTopWidth = thickness; rs.borderBottomWidth = thickness;
        rs.borderLeftWidth = thickness; rs.borderRightWidth = thickness;
        rs.borderTopColor = c; rs.borderBottomColor = c;
        rs.borderLeftColor = c; rs.borderRightColor = c;

        // Bars straddle the anchor's axes. With gap 3, armLength 8 and thickness 1.5, the left bar
        // spans x -11 to -3 and y -0.75 to 0.75, and the others mirror it.
        float half = thickness * 0.5f;
        PlaceBar(left, -gap - armLength, -half, armLength, thickness, c);
        PlaceBar(right, gap, -half, armLength, thickness, c);
        PlaceBar(up, -half, -gap - armLength, thickness, armLength, c);
        PlaceBar(down, -half, gap, thickness, armLength, c);

        root.style.display = DisplayStyle.Flex;
    }

    static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c)
    {
        if (e == null) return;
        e.style.left = x;
        e.style.top = y;
        e.style.width = w;
        e.style.height = h;
        e.style.backgroundColor = c;
    }

    Vector2 ToPanel(Vector2 screen)
    {
        // Input positions count y up from the bottom, so y is flipped to count from the top before
        // conversion; for example, y 1000 on a 1080-pixel-high screen becomes 80.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        // Preloaded with the last radius so every early return still gives the caller a usable
        // value.
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;

        RaycastHit hit;
        if (!Physics.Raycast(viewCamera.ScreenPointToRay(screenPos), out hit, float.PositiveInfinity,
                OrientationGizmo.PaintRaycastMask()))
            return false;

        // 0.25 world units is used when no brush settings are assigned.
        float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 center = viewCamera.WorldToScreenPoint(hit.point);
        // A point one brush radius along the camera's right vector is projected along with the
        // hit, so their on-screen distance is the brush radius at that depth with perspective
        // applied; if they land 50 panel pixels apart, the ring radius is 50.
        Vector3 edge = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * worldRadius);
        Vector2 centerPanelPx = ToPanel(new Vector2(center.x, center.y));
        Vector2 edgePanelPx = ToPanel(new Vector2(edge.x, edge.y));
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(centerPanelPx, edgePanelPx));
        lastRadiusPanel = panelRadius;
        return true;
    }

    void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
