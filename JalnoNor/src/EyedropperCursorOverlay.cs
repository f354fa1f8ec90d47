/*
 * Draws the eyedropper's cursor as two absolutely positioned, unpickable elements on the UI root,
 * built once by Initialize. Each frame, Update first checks that the eyedropper is the armed tool,
 * that a pointer exists and that it is not over other UI; any failed check hides both elements. It
 * then places the ring at the pointer, sized by the controller, and asks the controller for the
 * colour there to fill the swatch. Until Initialize has built the ring, Update does nothing.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Cursor for the eyedropper: a small ring at the pointer (the averaging disc when Average mode
/// is on) and, beside it, a swatch of the colour that a click would pick. Hidden over UI and
/// whenever the eyedropper is not the armed tool.
/// </summary>
public class EyedropperCursorOverlay : MonoBehaviour
{
    public float pointRadius = 6f;
    public float thickness = 1.5f;
    public float swatchSize = 22f;
    public float swatchOffset = 14f;

    public EyedropperController eyedropper;

    UIDocument uiDocument;
    VisualElement ring;
    VisualElement swatch;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // The ring check makes a repeated call add nothing twice, though the document is still
        // stored.
        if (doc == null || doc.rootVisualElement == null || ring != null) return;
        ring = Piece("eyedropper-cursor");
        swatch = Piece("eyedropper-swatch");
        swatch.style.width = swatchSize;
        swatch.style.height = swatchSize;
        Border(swatch.style, 1f, Color.white, 3f);
    }

    VisualElement Piece(string name)
    {
        var e = new VisualElement { name = name };
        // Ignored picking keeps panel.Pick in Update from finding the overlay itself, which would
        // otherwise hide it immediately.
        e.pickingMode = PickingMode.Ignore;
        e.style.position = Position.Absolute;
        e.style.display = DisplayStyle.None;
        uiDocument.rootVisualElement.Add(e);
        return e;
    }

    static void Border(IStyle s, float w, Color c, float radius)
    {
        s.borderTopWidth = w; s.borderBottomWidth = w; s.borderLeftWidth = w; s.borderRightWidth = w;
        s.borderTopColor = c; s.borderBottomColor = c; s.borderLeftColor = c; s.borderRightColor = c;
        s.borderTopLeftRadius = radius; s.borderTopRightRadius = radius;
        s.borderBottomLeftRadius = radius; s.borderBottomRightRadius = radius;
    }

    void Update()
    {
        if (ring == null) return;
        // When not assigned, the controller is found lazily, inactive objects included.
        if (eyedropper == null) eyedropper = FindObjectOfType<EyedropperController>(true);
        if (eyedropper == null || eyedropper.toolsPanel == null || !eyedropper.toolsPanel.EyedropperActive
            || !PointerInput.HasDevice()) { Hide(); return; }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }
        Vector2 mouse = PointerInput.Position();
        // Screen y runs up and panel y runs down, hence the flip before conversion.
        Vector2 local = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(mouse.x, Screen.height - mouse.y));
        if (panel.Pick(local) != null) { Hide(); return; }

        float r = eyedropper.AverageActive() ? eyedropper.CurrentAverageRadiusPx() : pointRadius;
        var s = ring.style;
        // The box is centred on the pointer and its corner radius equals r, so the square draws as
        // a circle of radius r.
        s.left = local.x - r; s.top = local.y - r; s.width = r * 2f; s.height = r * 2f;
        Border(s, thickness, Color.white, r);
        s.display = DisplayStyle.Flex;

        Color picked;
        if (eyedropper.SampleColorAt(mouse, out picked))
        {
            swatch.style.left = local.x + swatchOffset;
            swatch.style.top = local.y + swatchOffset;
            // Alpha is forced to 1 so the swatch shows the picked colour opaque over the scene.
            swatch.style.backgroundColor = new Color(picked.r, picked.g, picked.b, 1f);
            swatch.style.display = DisplayStyle.Flex;
        }
        else swatch.style.display = DisplayStyle.None;
    }

    void Hide()
    {
        if (ring != null) ring.style.display = DisplayStyle.None;
        if (swatch != null) swatch.style.display = DisplayStyle.None;
    }
}
