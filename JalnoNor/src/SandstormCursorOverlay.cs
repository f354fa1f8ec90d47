using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The on-screen reticle for the sandstorm brush, drawn into a UI Toolkit panel: a ring sized to the brush footprint
/// and four bars, coloured with the theme accent, following the pointer while the brush is active and hidden over UI.
/// </summary>
public class SandstormCursorOverlay : MonoBehaviour
{
    public SandstormTool sandTool;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    UIDocument uiDocument;
    VisualElement root, ring, left, right, up, down;
    bool built;

    public float armLength = 8f, thickness = 1.5f, gap = 3f;
    public float minCircleRadius = 5f, maxCircleRadius = 600f;
    public bool showReticle = true;
    float lastRadiusPanel = 40f;
    /// <summary>
    /// The flag is set on the frame of the press and cleared on release, so it covers the whole
    /// drag.
    /// </summary>
    bool pressStartedOverUI;    // a press that began over UI never shows the reticle

    /// <summary>Hands in the document to draw into and builds the reticle.</summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    /// <summary>
    /// Turning the reticle off hides it at once; turning it on takes effect on the next frame the brush is live.
    /// </summary>
    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on) Hide();
    }

    void Build()
    {
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        // Every element ignores picking, so panel.Pick never returns the reticle itself and the
        // over-UI test stays accurate.
        root = new VisualElement { pickingMode = PickingMode.Ignore };
        root.style.position = Position.Absolute;
        // The root is a zero-size anchor at the pointer; children are placed at offsets around (0,
        // 0).
        root.style.width = 0f; root.style.height = 0f;
        root.style.overflow = Overflow.Visible;   // bars and ring extend past the root origin; hidden until first use
        root.style.display = DisplayStyle.None;
        uiDocument.rootVisualElement.Add(root);

        ring = new VisualElement { pickingMode = PickingMode.Ignore };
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
        var e = new VisualElement { pickingMode = PickingMode.Ignore };
        e.style.position = Position.Absolute;
        root.Add(e);
        return e;
    }

    void Update()
    {
        // Build is retried each frame until the document has a root, since Initialize may run
        // before that.
        if (!built) { Build(); if (!built) return; }

        if (!showReticle) { Hide(); return; }

        if (sandTool == null || !sandTool.sandActive) { Hide(); return; }   // brush not active: no reticle
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Hide(); return; }     // tools dormant
        if (!PointerInput.HasDevice()) { Hide(); return; }                  // no pointing device, no reticle
        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }

        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        Vector2 scr = PointerInput.Position();
        Vector2 panelPos = ToPanel(scr);

        // Any pickable element under the pointer counts as UI.
        bool overUI = panel.Pick(panelPos) != null;
        bool pressed = PointerInput.IsPressed();
        if (PointerInput.WasPressedThisFrame()) pressStartedOverUI = overUI;
        if (!pressed) pressStartedOverUI = false;

        if (pressStartedOverUI) { Hide(); return; }     // a drag that began over UI
        // A press that began off UI keeps the reticle visible even while dragging over UI.
        if (!pressed && overUI) { Hide(); return; }     // hover over UI before a press: nothing to preview

        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);

        // A fixed cyan is used when no theme controller exists.
        Color c = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);
        // On a miss, r keeps the last radius, so the ring keeps its size over empty space.
        TryScreenRadius(scr, out float r);
        Place(panelPos, r, c);
    }

    void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;
        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // Clamping again here also covers the stored last radius and any change to the limits.
        float r = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float d = r * 2f;
        var s = ring.style;
        s.left = -r; s.top = -r; s.width = d; s.height = d;
        s.borderTopLeftRadius = r; s.borderTopRightRadius = r;
        s.borderBottomLeftRadius = r; s.borderBottomRightRadius = r;
        s.borderTopWidth = thickness; s.borderBottomWidth = thickness; s.borderLeftWidth = thickness; s.borderRightWidth = thickness;
        s.borderTopColor = c; s.borderBottomColor = c; s.borderLeftColor = c; s.borderRightColor = c;

        // Bars sit gap away from the centre on each side and are centred across their thickness.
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

    Vector2 ToPanel(Vector2 screen)
    {
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    /// <summary>
    /// Projects the brush footprint: the hit point under the pointer and a point one brush radius out along the
    /// camera's right axis, both through WorldToScreenPoint, give the ring radius in panel units. Without a hit the
    /// last radius is kept.
    /// </summary>
    bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;
        if (!Physics.Raycast(viewCamera.ScreenPointToRay(screenPos), out RaycastHit hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())) return false;
        // Without brush settings a world radius of 0.25 is assumed.
        float wr = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 c = viewCamera.WorldToScreenPoint(hit.point);
        // Offsetting along the camera's right axis keeps the measured span parallel to the screen,
        // so it shows the brush width at that depth.
        Vector3 e = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * wr);
        Vector2 cp = ToPanel(new Vector2(c.x, c.y));
        Vector2 ep = ToPanel(new Vector2(e.x, e.y));
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(cp, ep));
        lastRadiusPanel = panelRadius;
        return true;
    }

    void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
