using UnityEngine;
using UnityEngine.UIElements;

// Flattener lock box drawn on screen as a filled, outlined quadrilateral with one highlighted
// direction edge. Lives on the viewport scene layer (see ViewportLayers) of the UI Toolkit document.
public class FlattenerRect : MonoBehaviour
{
    public Color fillColor = new Color(0.2f, 0.85f, 0.3f, 0.30f);   // one color for the whole lock box
    public Color frameColor = new Color(0.05f, 0.4f, 0.1f, 0.9f);   // darker rim so the rectangle is always visible
    public Color brightColor = new Color(0.6f, 1f, 0.55f, 1f);      // brighter edge that marks the direction
    public Color pressedFill = new Color(0.25f, 1f, 0.35f, 0.4f);    // brighter fill while pressed
    public float frameWidth = 1.5f;                                 // thinner outline
    public float brightWidth = 4f;
    public UIDocument uiDocument;

    public bool shown;
    public Rect screenRect;     // flattener bounds in screen pixels
    public int direction;       // 0 Left, 1 Right, 2 Up, 3 Down
    public bool pressed;

    VisualElement overlay;

    public void Show(Rect screenPx, int dir, bool isPressed)
    {
        if (!Ensure()) return;
        // Repaint only on a real change, so calling Show every frame with the same values costs no
        // mesh rebuild.
        bool changed = !shown || screenPx != screenRect || dir != direction || isPressed != pressed;
        screenRect = screenPx;
        direction = dir;
        pressed = isPressed;
        shown = true;
        // Display is set even when nothing changed, so a Show after Hide always makes the overlay
        // visible again.
        overlay.style.display = DisplayStyle.Flex;
        if (changed) overlay.MarkDirtyRepaint();
    }

    public void Hide()
    {
        if (!shown) return;
        shown = false;
        if (overlay != null)
        {
            overlay.style.display = DisplayStyle.None;
            // Repaint so the last drawn box is cleared; OnGenerate draws nothing once shown is
            // false.
            overlay.MarkDirtyRepaint();
        }
    }

    void OnDisable()
    {
        Hide();
    }

    void OnDestroy()
    {
        // Detach from the host, which outlives this component.
        if (overlay != null && overlay.parent != null) overlay.parent.Remove(overlay);
    }

    // Persistent viewport layer + lazy overlay. If rootVisualElement is not ready yet, returns
    // false so the next call retries.
    bool Ensure()
    {
        if (overlay != null) return true;
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>(true);
        // A missing panel means the document is not attached yet; no overlay is made, and the next
        // Show tries again.
        if (uiDocument == null || uiDocument.rootVisualElement == null || uiDocument.rootVisualElement.panel == null)
            return false;

        VisualElement root = uiDocument.rootVisualElement;
        VisualElement host = ViewportLayers.SceneLayer(root);
        // Falls back to the document root when no scene layer exists.
        if (host == null) host = root;

        overlay = new VisualElement();
        overlay.name = "flattener-box-overlay";
        overlay.pickingMode = PickingMode.Ignore;   // never steal the drawing strokes
        overlay.style.position = Position.Absolute;
        // Stretched over the whole host so any screen point inside the host maps into the overlay.
        overlay.style.left = 0;
        overlay.style.top = 0;
        overlay.style.right = 0;
        overlay.style.bottom = 0;
        overlay.generateVisualContent += OnGenerate;
        host.Add(overlay);
        return true;
    }

    // screen pixels -> overlay-local coordinates (y flipped for the panel)
    Vector2 ToLocal(float sx, float sy)
    {
        Vector2 panel = UnityEngine.UIElements.RuntimePanelUtils.ScreenToPanel(
            uiDocument.rootVisualElement.panel, new Vector2(sx, Screen.height - sy));
        return overlay.WorldToLocal(panel);
    }

    // UI Toolkit repaint callback
    void OnGenerate(MeshGenerationContext ctx)
    {
        if (!shown) return;

        // screenRect uses a bottom-up y, so yMin is the bottom edge: a rect at y 100..300 on a
        // 1080-pixel screen maps to panel y 980 (bottom) and 780 (top).
        Vector2 bl = ToLocal(screenRect.xMin, screenRect.yMin);
        Vector2 br = ToLocal(screenRect.xMax, screenRect.yMin);
        Vector2 tr = ToLocal(screenRect.xMax, screenRect.yMax);
        Vector2 tl = ToLocal(screenRect.xMin, screenRect.yMax);

        Painter2D p = ctx.painter2D;

        // the full quad in one color. Pressed = a brighter, more opaque fill.
        p.fillColor = pressed ? pressedFill : fillColor;
        p.BeginPath();
        p.MoveTo(bl); p.LineTo(br); p.LineTo(tr); p.LineTo(tl); p.ClosePath();
        p.Fill();

        p.strokeColor = frameColor;
        p.lineWidth = frameWidth;
        p.lineJoin = LineJoin.Miter;
        p.BeginPath();
        p.MoveTo(bl); p.LineTo(br); p.LineTo(tr); p.LineTo(tl); p.ClosePath();
        p.Stroke();

        // the flattener direction edge
        Vector2 capA, capB;
        switch (direction)
        {
            case 0: capA = bl; capB = tl; break;   // Left
            case 1: capA = br; capB = tr; break;   // Right
            // Up lights the top edge and Down the bottom edge, since tl/tr are the corners at
            // yMax.
            case 2: capA = tl; capB = tr; break;   // Up
            // Any value outside 0..2 falls here and draws as Down.
            default: capA = bl; capB = br; break;  // Down
        }

        p.strokeColor = brightColor;
        p.lineWidth = brightWidth;
        p.lineCap = LineCap.Butt;       // square ends so the segment lands exactly on the box edge
        p.BeginPath();
        p.MoveTo(capA);
        p.LineTo(capB);
        p.Stroke();
    }
}
