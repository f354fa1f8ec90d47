/*
 * Draws one straight line between two screen points over the UI Toolkit panel. Show stores the
 * ends, creates a full-size overlay element on first use, converts the ends to the host's local
 * panel coordinates and requests a repaint. Draw then strokes the segment with Painter2D while
 * visible is set. Hide only hides the element, and OnDestroy detaches it.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class RetopoScreenLine : MonoBehaviour
{
    public UIDocument uiDocument;
    public Color color = new Color(1.0f, 0.85f, 0.35f, 1.0f);
    public float width = 2.0f;
    public bool visible = false;

    public Vector2 screenStart;
    public Vector2 screenEnd;

    private VisualElement host;
    private VisualElement canvas;
    private Vector2 panelStart;
    private Vector2 panelEnd;

    public void Show(Vector2 start, Vector2 end, Color c)
    {
        screenStart = start;
        screenEnd = end;
        color = c;
        visible = true;

        EnsureCanvas();
        // Without a root element or an attached panel, the ends and color are stored but not
        // converted, so nothing appears until a later Show succeeds.
        if (canvas == null || canvas.panel == null)
        {
            return;
        }

        // Screen y counts up from the bottom and panel y counts down, so y is flipped first; on a
        // 1080-pixel screen, y=100 becomes 980.
        panelStart = host.WorldToLocal(RuntimePanelUtils.ScreenToPanel(canvas.panel, new Vector2(start.x, Screen.height - start.y)));
        panelEnd = host.WorldToLocal(RuntimePanelUtils.ScreenToPanel(canvas.panel, new Vector2(end.x, Screen.height - end.y)));
        canvas.style.display = DisplayStyle.Flex;
        canvas.MarkDirtyRepaint();
    }

    public void Hide()
    {
        visible = false;
        if (canvas != null)
        {
            canvas.style.display = DisplayStyle.None;
        }
    }

    private void EnsureCanvas()
    {
        if (canvas != null)
        {
            return;
        }

        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }

        VisualElement root = uiDocument.rootVisualElement;
        host = ViewportLayers.SceneLayer(root) ?? root.Q("app") ?? root;
        canvas = new VisualElement();
        canvas.name = "retopo-screen-line";
        // Ignoring picking lets clicks pass through the overlay to the scene.
        canvas.pickingMode = PickingMode.Ignore;
        canvas.style.position = Position.Absolute;
        canvas.style.left = 0.0f;
        canvas.style.top = 0.0f;
        canvas.style.right = 0.0f;
        canvas.style.bottom = 0.0f;
        canvas.generateVisualContent += Draw;
        host.Add(canvas);
    }

    private void Draw(MeshGenerationContext ctx)
    {
        if (!visible)
        {
            return;
        }

        Painter2D p = ctx.painter2D;
        p.strokeColor = color;
        p.lineWidth = width;
        p.BeginPath();
        p.MoveTo(panelStart);
        p.LineTo(panelEnd);
        p.Stroke();
    }

    private void OnDestroy()
    {
        if (canvas != null && canvas.parent != null)
        {
            canvas.parent.Remove(canvas);
        }
    }
}
