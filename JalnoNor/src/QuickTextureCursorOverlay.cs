/*
 * Draws a square frame with L-shaped corner brackets on the UI Toolkit panel, centred on the
 * pointer and sized to the screen square the camera-brush controller would capture there. Each
 * frame, Update runs a chain of hide checks: capture hidden, reticle off, tool not armed, other
 * tools holding input, no pointer, no panel, or the pointer over the UI. It then asks the
 * controller's TryCaptureSquare for the square, converts its size to panel pixels and places the
 * frame. Build must run before anything is drawn; Initialize calls it, and Update keeps retrying
 * until the root visual element exists.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Where the next camera-brush patch will land, drawn on screen, so the result
/// is predictable: the square your next click photographs, sized the way the capture sizes it.
/// </summary>
public class QuickTextureCursorOverlay : MonoBehaviour
{
    public QuickTextureController quickTexture;
    public Camera viewCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    /// <summary>
    /// Line weight of the frame, in panel pixels.
    /// </summary>
    public float thickness = 1.5f;
    /// <summary>
    /// The corner length is capped in Place at 35% of the side, so on a small frame the brackets
    /// shrink rather than meet.
    /// </summary>
    public float cornerLength = 14f;
    public float cornerThickness = 3f;
    public float minSidePanel = 8f;
    public float maxSidePanel = 2000f;

    /// <summary>
    /// Used instead of the theme accent whenever TryCaptureSquare refuses the point.
    /// </summary>
    public Color refuseColor = new Color(1f, 0.78f, 0.35f, 1f);

    /// <summary>
    /// Whether the overlay is drawn at all. Tools &gt; Brush Reticle.
    /// </summary>
    public bool showReticle = true;

    UIDocument uiDocument;
    VisualElement root;
    VisualElement frame;
    VisualElement c0, c1, c2, c3, c0b, c1b, c2b, c3b;
    bool built;
    /// <summary>
    /// While set, Update hides the overlay every frame, not just once, so nothing redraws until
    /// SetCaptureHidden(false).
    /// </summary>
    bool captureHidden;
    /// <summary>
    /// Whether the button went down over the toolbar / UI rather than over the model.
    /// </summary>
    bool pressStartedOverUI;
    /// <summary>
    /// Fallback side used when the controller returns no usable square; updated only by sizes above
    /// minSidePanel.
    /// </summary>
    float lastSidePanel = 120f;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    /// <summary>
    /// Tools &gt; Brush Reticle.
    /// </summary>
    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on) Hide();
    }

    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        if (hidden) Hide();
    }

    void Build()
    {
        if (built || uiDocument == null || uiDocument.rootVisualElement == null)
            return;

        var panelRoot = uiDocument.rootVisualElement;

        // A zero-size absolute container with visible overflow, placed at the pointer; its
        // children sit at negative offsets around it, and Ignore picking keeps the overlay out of
        // the panel.Pick test in Update.
        root = new VisualElement();
        root.name = "quicktexture-cursor";
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        root.style.width = 0;
        root.style.height = 0;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        panelRoot.Add(root);

        frame = new VisualElement();
        frame.pickingMode = PickingMode.Ignore;
        frame.style.position = Position.Absolute;
        frame.style.borderTopLeftRadius = 0;
        frame.style.borderTopRightRadius = 0;
        frame.style.borderBottomLeftRadius = 0;
        frame.style.borderBottomRightRadius = 0;
        root.Add(frame);

        // Two bars per corner, one horizontal and one vertical; MakeBar adds each to root, so root
        // must already exist.
        c0 = MakeBar(); c0b = MakeBar();
        c1 = MakeBar(); c1b = MakeBar();
        c2 = MakeBar(); c2b = MakeBar();
        c3 = MakeBar(); c3b = MakeBar();

        // built is set only after every element exists, so a Build that returned early is retried
        // from Update.
        built = true;
        Hide();
    }

    VisualElement MakeBar()
    {
        var e = new VisualElement();
        e.pickingMode = PickingMode.Ignore;
        e.style.position = Position.Absolute;
        root.Add(e);
        return e;
    }

    void Update()
    {
        if (!built)
        {
            Build();
            if (!built)
                return;
        }

        if (captureHidden)
        {
            Hide();
            return;
        }

        if (!showReticle)
        {
            Hide();
            return;
        }

        if (quickTexture == null || !quickTexture.quickTextureActive)
        {
            Hide();
            return;
        }

        // Hidden while other tools hold the input.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptQuickTexture)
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

        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
        {
            Hide();
            return;
        }

        Vector2 screenPos = PointerInput.Position();
        Vector2 panelPos = ToPanel(screenPos);
        // The screen position is converted with y flipped, because screen y grows upward and panel
        // y grows downward.
        bool overUI = panel.Pick(panelPos) != null;
        bool pressed = PointerInput.IsPressed();

        // Remembered from the frame the press began.
        if (PointerInput.WasPressedThisFrame())
            pressStartedOverUI = overUI;
        if (!pressed)
            pressStartedOverUI = false;

        // A press that began over the UI hides the reticle until the button is released.
        if (pressStartedOverUI)
        {
            Hide();
            return;
        }
        // With no button down, hovering the UI hides it too.
        if (!pressed && overUI)
        {
            Hide();
            return;
        }

        // The size check below reads rect whatever ok is, so a refused square that still has a
        // width sizes the frame.
        bool ok = quickTexture.TryCaptureSquare(screenPos, out var rect, out _);

        // With no square under the cursor, the last size is kept.
        float side;
        if (rect.width > 0.5f)
        {
            // Only the width is measured, after conversion to panel space: if one panel pixel
            // spans two screen pixels, a 200-pixel square becomes 100.
            Vector2 a = ToPanel(new Vector2(rect.xMin, rect.yMin));
            Vector2 b = ToPanel(new Vector2(rect.xMax, rect.yMax));
            float raw = Mathf.Abs(b.x - a.x);
            if (raw > minSidePanel)
                lastSidePanel = raw;
            // A side at or below minSidePanel is still used this frame (then clamped up) but is
            // not remembered.
            side = raw;
        }
        else
        {
            side = lastSidePanel;
        }

        // For example, a raw side of 5 becomes 8 and one of 3000 becomes 2000 with the default
        // limits.
        float clampedSide = Mathf.Clamp(side, minSidePanel, maxSidePanel);

        if (theme == null)
            theme = Object.FindObjectOfType<UIThemeController>(true);
        Color accentColor = theme != null ? theme.GetAccent() : new Color(0.10f, 0.90f, 1.00f, 1f);

        Place(panelPos, clampedSide, ok ? accentColor : refuseColor);
    }

    void Place(Vector2 centerPanel, float side, Color c)
    {
        if (root == null)
            return;

        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // Children are offset by minus half the side so the frame is centred on the pointer, not
        // hung from it.
        float half = side * 0.5f;
        frame.style.left = -half;
        frame.style.top = -half;
        frame.style.width = side;
        frame.style.height = side;
        frame.style.borderTopWidth = thickness;
        frame.style.borderBottomWidth = thickness;
        frame.style.borderLeftWidth = thickness;
        frame.style.borderRightWidth = thickness;
        frame.style.borderTopColor = c;
        frame.style.borderBottomColor = c;
        frame.style.borderLeftColor = c;
        frame.style.borderRightColor = c;

        // With side 20, cl is min(14, 7) = 7, leaving a 6-pixel gap between brackets along each
        // edge.
        float cl = Mathf.Min(cornerLength, side * 0.35f);
        float ct = cornerThickness;

        PlaceBar(c0, -half, -half, cl, ct, c);
        PlaceBar(c0b, -half, -half, ct, cl, c);
        // Right and bottom pieces are shifted in by their own length or thickness so every bar
        // stays inside the frame's outer edge.
        PlaceBar(c1, half - cl, -half, cl, ct, c);
        PlaceBar(c1b, half - ct, -half, ct, cl, c);
        PlaceBar(c2, -half, half - ct, cl, ct, c);
        PlaceBar(c2b, -half, half - cl, ct, cl, c);
        PlaceBar(c3, half - cl, half - ct, cl, ct, c);
        PlaceBar(c3b, half - ct, half - cl, ct, cl, c);

        root.style.display = DisplayStyle.Flex;
    }

    static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c)
    {
        if (e == null)
            return;
        e.style.left = x;
        e.style.top = y;
        e.style.width = w;
        e.style.height = h;
        e.style.backgroundColor = c;
    }

    Vector2 ToPanel(Vector2 screen)
    {
        // Assumes the document and its panel are non-null; Update checks both before any call
        // reaches here.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    /// <summary>
    /// Hiding only switches display off; the elements are kept and reused by the next Place.
    /// </summary>
    void Hide()
    {
        if (root != null)
            root.style.display = DisplayStyle.None;
    }
}
