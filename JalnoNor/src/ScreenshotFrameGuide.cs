/*
 * Draws a see-through guide over the viewport while the screenshot window is open: a bordered
 * frame around the capture region, with four dimming bands over the rest of the view. Initialize
 * builds the elements once and leaves them hidden. SetVisible shows them and lays them out at
 * once, and LateUpdate lays them out again each frame while visible. Every element ignores
 * picking, so clicks reach whatever lies beneath.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// While the Screenshot window is open, shows what the shot will hold: the capture region
/// (ScreenshotCapture.RegionInOverlay) outlined in the accent colour inside the viewport
/// overlay, with the parts of the view left out dimmed. Follows aspect and viewport changes
/// every frame. Clicks pass through.
/// </summary>
public class ScreenshotFrameGuide : MonoBehaviour
{
    public ScreenshotCapture capture;
    public UIThemeController theme;
    public Color dim = new Color(0f, 0f, 0f, 0.45f);
    public float lineWidth = 2f;

    VisualElement host, layer, frame;
    readonly VisualElement[] shades = new VisualElement[4];
    bool visible;

    public void Initialize(UIDocument doc, ScreenshotCapture shot = null)
    {
        if (shot != null) capture = shot;
        if (doc == null || doc.rootVisualElement == null) return;
        // With no element named viewport-overlay this falls back to the document root, and the
        // region from RegionInOverlay is then placed in that root's coordinates.
        host = doc.rootVisualElement.Q("viewport-overlay") ?? doc.rootVisualElement;
        layer = Piece(host);
        layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
        for (int i = 0; i < 4; i++)
        {
            shades[i] = Piece(layer);
            shades[i].style.backgroundColor = dim;
        }
        // Added after the shades, so the frame is drawn above them.
        frame = Piece(layer);
        frame.style.borderTopWidth = frame.style.borderBottomWidth = lineWidth;
        frame.style.borderLeftWidth = frame.style.borderRightWidth = lineWidth;
        layer.style.display = DisplayStyle.None;
    }

    static VisualElement Piece(VisualElement parent)
    {
        var e = new VisualElement();
        e.pickingMode = PickingMode.Ignore;
        e.style.position = Position.Absolute;
        parent.Add(e);
        return e;
    }

    public void SetVisible(bool on)
    {
        visible = on;
        if (layer != null) layer.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (on) Place();
    }

    void LateUpdate()
    {
        if (visible) Place();
    }

    void Place()
    {
        if (layer == null) return;
        if (capture == null) capture = FindObjectOfType<ScreenshotCapture>(true);
        // Without a capture or a viewport the guide hides itself but visible stays set, so a later
        // Place shows it again once both exist.
        if (capture == null || !capture.HasViewport()) { layer.style.display = DisplayStyle.None; return; }
        layer.style.display = DisplayStyle.Flex;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Rect r = capture.RegionInOverlay();
        Rect v = host.contentRect;
        Set(frame, r.x, r.y, r.width, r.height);
        Color c = theme != null ? theme.GetAccentVivid() : Color.white;
        frame.style.borderTopColor = frame.style.borderBottomColor = c;
        frame.style.borderLeftColor = frame.style.borderRightColor = c;
        // The bands never overlap: top and bottom span the full width, left and right only the
        // region's height. With an 800x600 view and region (100, 50, 400, 300): top is 800x50,
        // bottom at y 350 is 800x250, left is 100x300, right at x 500 is 300x300.
        Set(shades[0], 0f, 0f, v.width, r.y);
        Set(shades[1], 0f, r.yMax, v.width, Mathf.Max(0f, v.height - r.yMax));
        Set(shades[2], 0f, r.y, r.x, r.height);
        Set(shades[3], r.xMax, r.y, Mathf.Max(0f, v.width - r.xMax), r.height);
    }

    static void Set(VisualElement e, float x, float y, float w, float h)
    {
        e.style.left = x;
        e.style.top = y;
        // Clamping keeps a region that touches or crosses an edge from giving negative sizes, such
        // as a top band when r.y is below zero.
        e.style.width = Mathf.Max(0f, w);
        e.style.height = Mathf.Max(0f, h);
    }
}
