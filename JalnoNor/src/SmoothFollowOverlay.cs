using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Smooth Follow's screen affordance: while the cursor drags the brush, a faint line runs
/// from where it is to where the brush is rendered, with a small dot on the brush end. The
/// whole point of the tool is that brush and cursor diverge, and without this the lag reads
/// as the tool being broken rather than as the point of it.
///
/// A UI overlay rather than world-space: both ends are already in screen space.
///
/// <see cref="PointerInput"/> rather than <c>UnityEngine.Input</c>: the latter reports no
/// device off the real old-input path, and would hide this every frame.
///
/// Hidden while the tools are dormant, over UI when the pointer is not pressed, and when
/// the lag is too small to read. Position and size follow the panel's scale, so this
/// tracks the window rather than assuming 1080p.
/// </summary>
public class SmoothFollowOverlay : MonoBehaviour
{
    public float lineThickness = 1f;
    public float dotRadius = 3.5f;
    public float lineAlpha = 0.45f;
    public float dotAlpha = 0.9f;

    /// <summary>Leash shorter than this, in panel units, is hidden.</summary>
    public float minVisibleLag = 3f;

    public SmoothFollowBrush followBrush;
    public DecalBrushController decalBrush;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    UIDocument uiDocument;
    VisualElement root;
    VisualElement line;
    VisualElement dot;

    bool built;

    /// <summary>The UI may not exist yet when this is called, so Update retries the build
    /// until it does.</summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        Build();
    }

    void Build()
    {
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;

        // The shared container is zero-sized at the panel origin with visible overflow, so line
        // and dot can use absolute panel coordinates without taking any area.
        VisualElement canvas = uiDocument.rootVisualElement;

        root = new VisualElement();
        // Ignoring picks keeps the overlay out of panel.Pick, which would otherwise count it as UI
        // and hide the leash or block painting under it.
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        root.style.left = 0;
        root.style.top = 0;
        root.style.width = 0;
        root.style.height = 0;
        root.style.overflow = Overflow.Visible;
        canvas.Add(root);

        // The line is a thin rotated bar, the dot a square rounded into a circle.
        line = new VisualElement();
        line.pickingMode = PickingMode.Ignore;
        line.style.position = Position.Absolute;
        line.style.display = DisplayStyle.None;
        root.Add(line);

        dot = new VisualElement();
        dot.pickingMode = PickingMode.Ignore;
        dot.style.position = Position.Absolute;
        dot.style.display = DisplayStyle.None;
        root.Add(dot);

        built = true;
        // Both elements start hidden, so nothing shows until Update has checked every condition.
        Hide();
    }

    void Update()
    {
        // Initialize can run before the document has a root element, so the build is retried each
        // frame until it succeeds.
        if (!built)
        {
            Build();
            if (!built) return;
        }

        // Tool off, or the decal brush is not painting.
        if (followBrush == null || !followBrush.showLeash || !followBrush.IsActive())
        {
            Hide(); return;
        }
        if (decalBrush == null || !decalBrush.brushActive || decalBrush.eraseMode)
        {
            Hide(); return;
        }

        // Hide rather than skip, so no stale leash stays on screen while the tools are dormant.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Hide(); return; }
        if (!PointerInput.HasDevice()) { Hide(); return; }

        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        // The hover test uses the raw cursor rather than the brush position, since that is where
        // the pointer actually is.
        Vector2 cursorPanel = ToPanel(followBrush.rawScreen);
        // While pressed, a drag that passes over UI keeps its leash; only an idle hover over UI
        // hides it.
        if (!PointerInput.IsPressed() && panel.Pick(cursorPanel) != null) { Hide(); return; }

        // Lag is compared in panel units, so the threshold scales with the panel rather than with
        // raw screen pixels.
        if (followBrush.CurrentLag() < minVisibleLag) { Hide(); return; }

        Vector2 cursor = cursorPanel;
        Vector2 brush = ToPanel(followBrush.brushScreen);

        // The theme is looked up once; the search includes inactive objects, so a controller that
        // is currently disabled is still found.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccent() : new Color(0.10f, 0.90f, 1f, 1f);

        PlaceLine(cursor, brush, accent);
        PlaceDot(brush, accent);
    }

    void PlaceLine(Vector2 a, Vector2 b, Color accent)
    {
        Vector2 d = b - a;
        float len = d.magnitude;
        // Below one unit the angle from Atan2 is unstable and the bar would flicker, so the line
        // alone is hidden while the dot stays.
        if (len < 1f) { line.style.display = DisplayStyle.None; return; }

        // Example: cursor at (0,0) and brush at (10,10) give 45 degrees and a length of about
        // 14.1.
        float angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
        Vector2 center = (a + b) * 0.5f;

        IStyle s = line.style;
        s.width = len;
        s.height = lineThickness;
        // The bar is laid out horizontally, centred on the midpoint, and then rotated about its
        // own centre, so both ends land on a and b.
        s.left = center.x - len * 0.5f;
        s.top = center.y - lineThickness * 0.5f;
        s.backgroundColor = new Color(accent.r, accent.g, accent.b, lineAlpha);
        line.transform.rotation = Quaternion.AngleAxis(angle, Vector3.forward);
        s.display = DisplayStyle.Flex;
    }

    void PlaceDot(Vector2 center, Color accent)
    {
        // The radius is kept at one unit or more, so the dot never collapses to nothing.
        float r = Mathf.Max(1f, dotRadius);
        IStyle s = dot.style;
        s.left = center.x - r;
        s.top = center.y - r;
        s.width = r * 2f;
        s.height = r * 2f;
        // A corner radius equal to half the side turns the square into a circle.
        s.borderTopLeftRadius = r;
        s.borderTopRightRadius = r;
        s.borderBottomLeftRadius = r;
        s.borderBottomRightRadius = r;
        s.backgroundColor = new Color(accent.r, accent.g, accent.b, dotAlpha);
        s.display = DisplayStyle.Flex;
    }

    public void Hide()
    {
        if (line != null) line.style.display = DisplayStyle.None;
        if (dot != null) dot.style.display = DisplayStyle.None;
    }

    /// <summary>Screen (origin bottom-left) to panel coordinates, honouring the panel's scale.</summary>
    Vector2 ToPanel(Vector2 screen)
    {
        // Screen space has its origin at the bottom-left and the panel at the top-left, so y is
        // flipped before the panel's scale is applied.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }
}
