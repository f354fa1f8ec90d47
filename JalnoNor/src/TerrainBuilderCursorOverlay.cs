/*
 * Draws a brush reticle over the terrain: a ring sized to the brush's world radius plus four
 * crosshair bars, built from UI Toolkit elements that follow the pointer. Initialize stores the
 * UIDocument and builds the element tree once, and Update retries Build until a root element
 * exists. Each frame Update runs a chain of checks that hide the reticle: reticle off, terrain
 * inactive, tools dormant, no pointer device, no panel, a press begun over UI, hovering UI, or no
 * terrain hit. When every check passes, TryScreenRadius projects the brush radius into panel
 * pixels and Place positions and colours every element around the pointer.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class TerrainBuilderCursorOverlay : MonoBehaviour
{
    public TerrainBuilderTool terrainTool;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    /// <summary>
    /// Bar length, bar and ring border thickness, and the empty gap between the pointer centre and
    /// each bar, all in panel pixels; the ring radius is clamped between the two limits below.
    /// </summary>
    public float armLength = 8f;
    public float thickness = 1.5f;
    public float gap = 3f;
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;

    public bool showReticle = true;

    UIDocument uiDocument;
    VisualElement root;
    VisualElement ring;
    VisualElement left;
    VisualElement right;
    VisualElement up;
    VisualElement down;
    bool built;
    /// <summary>
    /// Stays true while a press that began over a UI element is held, so dragging from a panel onto
    /// the terrain keeps the reticle hidden until release.
    /// </summary>
    bool pressStartedOverUI;
    /// <summary>
    /// Radius from the most recent successful projection; TryScreenRadius copies it into its out
    /// value before any early false return.
    /// </summary>
    float lastRadiusPanel = 40f;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // The stored preference replaces whatever showReticle was set to in the inspector.
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on)
        {
            Hide();
        }
    }

    void Build()
    {
        // Update calls this every frame until it succeeds, so an early return here is retried
        // rather than lost.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }

        VisualElement ui = uiDocument.rootVisualElement;

        // A zero-size, absolutely placed root with visible overflow acts as an anchor point:
        // children sit at negative offsets around its top-left corner and still draw.
        // PickingMode.Ignore keeps panel.Pick in Update from reporting the reticle itself as UI.
        root = new VisualElement();
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        root.style.width = 0f;
        root.style.height = 0f;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        ui.Add(root);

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

    /// <summary>
    /// Bars are added to root after the ring, so they draw on top of it.
    /// </summary>
    VisualElement MakeBar()
    {
        VisualElement bar = new VisualElement();
        bar.pickingMode = PickingMode.Ignore;
        bar.style.position = Position.Absolute;
        root.Add(bar);
        return bar;
    }

    void Update()
    {
        if (!built)
        {
            Build();
            if (!built)
            {
                return;
            }
        }

        if (!showReticle)
        {
            Hide();
            return;
        }
        if (terrainTool == null || !terrainTool.terrainActive)
        {
            Hide();
            return;
        }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            Hide();
            return;
        }
        if (!PointerInput.HasDevice())
        {
            Hide();
            return;
        }
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            Hide();
            return;
        }

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
        {
            Hide();
            return;
        }

        Vector2 screen = PointerInput.Position();
        Vector2 panelPos = ToPanel(screen);
        // Any pickable element under the pointer counts as UI; the reticle's own elements are
        // excluded because they ignore picking.
        bool overUI = panel.Pick(panelPos) != null;

        bool pressed = PointerInput.IsPressed();
        // The over-UI state is latched only on the frame a press starts, and releasing clears it.
        if (PointerInput.WasPressedThisFrame())
        {
            pressStartedOverUI = overUI;
        }
        if (!pressed)
        {
            pressStartedOverUI = false;
        }

        if (pressStartedOverUI)
        {
            Hide();
            return;
        }
        // Hovering UI without a press hides the reticle, but a press that began on terrain keeps
        // it visible even when the pointer crosses UI.
        if (!pressed && overUI)
        {
            Hide();
            return;
        }

        if (theme == null)
        {
            // The lookup runs only while theme is null and also finds inactive objects; without a
            // theme the reticle uses a fixed fallback colour.
            theme = Object.FindObjectOfType<UIThemeController>(true);
        }
        Color c = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);

        float r;
        if (!TryScreenRadius(screen, out r))
        {
            Hide();
            return;
        }

        Place(panelPos, r, c);
    }

    /// <summary>
    /// Moves the anchor to the pointer, then lays the ring and bars out relative to it. The ring is
    /// offset by -r so its centre is the anchor, and border radii of r make it a circle. For
    /// example, a radius of 3 is clamped to 5, giving a 10x10 ring at (-5,-5). With the defaults,
    /// the left bar spans x from -11 to -3 and is centred vertically at y -0.75.
    /// </summary>
    void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null)
        {
            return;
        }

        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        float r = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float d = r * 2f;
        ring.style.left = -r;
        ring.style.top = -r;
        ring.style.width = d;
        ring.style.height = d;
        ring.style.borderTopLeftRadius = r;
        ring.style.borderTopRightRadius = r;
        ring.style.borderBottomLeftRadius = r;
        ring.style.borderBottomRightRadius = r;
        ring.style.borderTopWidth = thickness;
        ring.style.borderBottomWidth = thickness;
        ring.style.borderLeftWidth = thickness;
        ring.style.borderRightWidth = thickness;
        ring.style.borderTopColor = c;
        ring.style.borderBottomColor = c;
        ring.style.borderLeftColor = c;
        ring.style.borderRightColor = c;

        PlaceBar(left, -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(right, gap, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(up, -thickness * 0.5f, -gap - armLength, thickness, armLength, c);
        PlaceBar(down, -thickness * 0.5f, gap, thickness, armLength, c);

        root.style.display = DisplayStyle.Flex;
    }

    static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c)
    {
        if (e == null)
        {
            return;
        }
        e.style.left = x;
        e.style.top = y;
        e.style.width = w;
        e.style.height = h;
        e.style.backgroundColor = c;
    }

    /// <summary>
    /// Input positions have their origin at the bottom-left of the screen, while ScreenToPanel
    /// expects a top-left origin, so y is flipped first.
    /// </summary>
    Vector2 ToPanel(Vector2 screen)
    {
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel, new Vector2(screen.x, Screen.height - screen.y));
    }

    /// <summary>
    /// Falls back to Camera.main and asks the terrain tool for the world point under the cursor. It
    /// projects that point, and a point offset along the camera's right axis by the brush radius,
    /// into panel space; their distance is the ring radius. For example, projections at (400,300)
    /// and (430,300) give 30. Without brush settings the radius is 0.25 world units.
    /// </summary>
    bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        panelRadius = lastRadiusPanel;
        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }
        if (viewCamera == null)
        {
            return false;
        }

        Vector3 center;
        if (!terrainTool.TryCursorHit(screenPos, out center))
        {
            return false;
        }

        float radius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 a = viewCamera.WorldToScreenPoint(center);
        Vector3 b = viewCamera.WorldToScreenPoint(center + viewCamera.transform.right * radius);

        Vector2 ap = ToPanel(new Vector2(a.x, a.y));
        Vector2 bp = ToPanel(new Vector2(b.x, b.y));

        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(ap, bp));
        lastRadiusPanel = panelRadius;
        return true;
    }

    void Hide()
    {
        // Only hides the root; the elements stay in the tree for the next Place.
        if (root != null)
        {
            root.style.display = DisplayStyle.None;
        }
    }
}
