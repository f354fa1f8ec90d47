using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The crater cursor: a bright ring at the crater radius, a crosshair on the
/// aim point, and a wider faint ring for how far the ejecta reaches.
/// Same role as PointerOverlay for the eraser and ColorPreviewOverlay for the
/// colour picker: a reticle so you see what the tool will hit, and nothing
/// over the UI or while a modal is open.
/// </summary>
public class CraterCursorOverlay : MonoBehaviour
{
    public CraterTool tool;
    public CraterSettings settings;
    public UnityEngine.Camera viewCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    // Crosshair and ring sizes, in panel pixels.
    public float armLength = 7f;
    public float thickness = 1.5f;
    public float gap = 3f;
    public float minCircleRadius = 4f;
    public float maxCircleRadius = 2000f;
    public float reachAlpha = 0.35f;
    public bool showReticle = true;

    private UIDocument uiDocument;
    private VisualElement root;
    private VisualElement rimRing;
    private VisualElement reachRing;
    private VisualElement left, right, up, down;
    private bool built;
    private bool pressStartedOverUI;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // The reticle setting is shared with the brush reticle preference and defaults to shown.
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    private void Build()
    {
        // Runs again from Update until the document has a root, so an early Initialize does not
        // leave the cursor missing.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        root = new VisualElement();
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        // A zero-sized root placed at the pointer; rings and bars are placed at negative offsets
        // around it and overflow stays visible.
        root.style.width = 0;
        root.style.height = 0;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        uiDocument.rootVisualElement.Add(root);

        // Made before the rim ring so the rim ring is drawn on top of it.
        reachRing = MakeRing();
        rimRing = MakeRing();
        left = MakeBar();
        right = MakeBar();
        up = MakeBar();
        down = MakeBar();
        built = true;
    }

    // Ignore, like every other overlay: a pick-able ring or bar would sit
    // between the pointer and the panel under it.
    private VisualElement MakeRing()
    {
        VisualElement e = new VisualElement();
        e.pickingMode = PickingMode.Ignore;
        e.style.position = Position.Absolute;
        root.Add(e);
        return e;
    }

    private VisualElement MakeBar()
    {
        VisualElement e = new VisualElement();
        e.pickingMode = PickingMode.Ignore;
        e.style.position = Position.Absolute;
        root.Add(e);
        return e;
    }

    void Update()
    {
        if (!built) { Build(); if (!built) return; }

        if (!showReticle || tool == null || !tool.active || settings == null)
        { Hide(); return; }

        bool modalOpen = paintInputBlocker != null && paintInputBlocker.ToolsDormant;
        if (modalOpen) { Hide(); return; }

        // No pointer device means no reticle.
        if (!PointerInput.HasDevice()) { Hide(); return; }

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        Vector2 screen = PointerInput.Position();
        Vector2 p = ToPanel(screen);

        // Picks against the panel first, because the reticle must not show over any UI element.
        bool overUI = panel.Pick(p) != null;
        bool held = PointerInput.IsPressed();
        // A press that starts on UI hides the reticle until release, so a drag that leaves a panel
        // does not show it.
        if (PointerInput.WasPressedThisFrame()) pressStartedOverUI = overUI;
        if (!held) pressStartedOverUI = false;
        // While a press that began over the view is held, the reticle stays visible even over UI.
        if (pressStartedOverUI || (!held && overUI)) { Hide(); return; }

        if (viewCamera == null) viewCamera = UnityEngine.Camera.main;
        if (viewCamera == null) { Hide(); return; }

        Vector3 worldAim;
        if (!tool.TryCursorHit(screen, out worldAim)) { Hide(); return; }

        CraterParams p2 = settings.ClickParams();
        float rimPx = PanelRadius(worldAim, tool.WorldLength(p2.radius));
        // The reach ring is kept at least 1.05 times the rim, so the two rings never meet even
        // when ejectaReach is 1 or less.
        float reachPx = PanelRadius(worldAim, tool.WorldLength(p2.radius * Mathf.Max(1.05f, p2.ejectaReach)));

        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        // Orange fallback for when no theme controller exists in the scene.
        Color accent = theme != null ? theme.GetAccent() : new Color(1f, 0.55f, 0.15f, 1f);
        Color reachColor = new Color(accent.r, accent.g, accent.b, accent.a * reachAlpha);

        root.style.left = p.x;
        root.style.top = p.y;

        PlaceRing(rimRing, rimPx, accent);
        PlaceRing(reachRing, reachPx, reachColor);
        PlaceBar(left, -gap - armLength, -thickness * 0.5f, armLength, thickness, accent);
        PlaceBar(right, gap, -thickness * 0.5f, armLength, thickness, accent);
        PlaceBar(up, -thickness * 0.5f, -gap - armLength, thickness, armLength, accent);
        PlaceBar(down, -thickness * 0.5f, gap, thickness, armLength, accent);

        root.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// A world length projected to panel pixels at this depth. A plate can be
    /// very wide, so the on-screen radius is measured, not assumed.
    /// </summary>
    private float PanelRadius(Vector3 worldPoint, float worldRadius)
    {
        Vector3 c = viewCamera.WorldToScreenPoint(worldPoint);
        // Measured along the camera's right axis, so the radius does not shrink as the plate tilts
        // away.
        Vector3 e = viewCamera.WorldToScreenPoint(worldPoint + viewCamera.transform.right * worldRadius);
        float px = Vector2.Distance(ToPanel(new Vector2(c.x, c.y)), ToPanel(new Vector2(e.x, e.y)));
        // Clamped so a far plate still shows a ring and a close one does not grow without bound.
        return Mathf.Clamp(px, minCircleRadius, maxCircleRadius);
    }

    private void PlaceRing(VisualElement ring, float rad, Color c)
    {
        IStyle s = ring.style;
        float d = rad * 2f;
        // The element is offset by minus its radius so its centre is on the aim point; a rim of 40
        // px gives an 80 px box at -40,-40.
        s.left = -rad; s.top = -rad; s.width = d; s.height = d;
        s.borderTopLeftRadius = rad; s.borderTopRightRadius = rad;
        s.borderBottomLeftRadius = rad; s.borderBottomRightRadius = rad;
        s.borderTopWidth = thickness; s.borderBottomWidth = thickness;
        s.borderLeftWidth = thickness; s.borderRightWidth = thickness;
        s.borderTopColor = c; s.borderBottomColor = c;
        s.borderLeftColor = c; s.borderRightColor = c;
    }

    private static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c)
    {
        e.style.left = x;
        e.style.top = y;
        e.style.width = w;
        e.style.height = h;
        e.style.backgroundColor = c;
    }

    // Screen pixels are bottom-left origin, UI Toolkit panels top-left.
    private Vector2 ToPanel(Vector2 screen)
    {
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, UnityEngine.Screen.height - screen.y));
    }

    private void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
