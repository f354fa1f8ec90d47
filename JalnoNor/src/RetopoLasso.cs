/*
 * A drag is recorded through Begin and Add, which thin out screen points by minStep. Each accepted
 * point is also mapped into the overlay host's local space so Draw can stroke the closed loop.
 * Finish projects every builder vertex to the screen, keeps those inside the loop, and passes them
 * to the eraser, creating one on this object if none is assigned. Cancel runs at the end of Finish
 * as well, clearing both point lists and hiding the overlay, so each new drag must start with
 * Begin.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Lasso-erase tool: a drag records a loop of screen points; on release, every vertex whose on-screen
/// position falls inside the polygon is handed to the eraser. The polygon is drawn as a closed line on a
/// UI overlay that is hidden again when the drag ends.
/// </summary>
public class RetopoLasso : MonoBehaviour
{
    public Color lineColor = new Color(1f, 0.25f, 0.22f, 0.95f);
    public float lineWidth = 1.5f;
    public float minStep = 3f;
    public UIDocument uiDocument;
    public Camera viewCamera;
    public RetopoMeshBuilder builder;
    public RetopoEraser eraser;
    public bool active;
    public int lastPoints, lastFaces;
    public List<Vector2> screenLoop = new List<Vector2>();

    readonly List<Vector2> panelLoop = new List<Vector2>();
    VisualElement host, canvas;

    public void Begin(Vector2 screenPos)
    {
        active = true;
        screenLoop.Clear(); panelLoop.Clear();
        Add(screenPos);
        Show(true);
    }

    public void Add(Vector2 screenPos)
    {
        if (!active) return;
        // Points closer than minStep pixels to the last kept point are dropped; with minStep 3, a
        // 2-pixel move is skipped because 4 < 9.
        if (screenLoop.Count > 0 && (screenLoop[screenLoop.Count - 1] - screenPos).sqrMagnitude < minStep * minStep) return;
        screenLoop.Add(screenPos);
        EnsureCanvas();
        if (canvas != null && canvas.panel != null)
        {
            // Screen y counts up from the bottom and panel y counts down from the top, so y is
            // flipped first; on a 1080-pixel screen, y 100 becomes 980.
            Vector2 panel = RuntimePanelUtils.ScreenToPanel(canvas.panel,
                new Vector2(screenPos.x, Screen.height - screenPos.y));
            // panelLoop only grows while the canvas is on a panel, so it can hold fewer points
            // than screenLoop; only screenLoop decides what gets erased.
            panelLoop.Add(host.WorldToLocal(panel));
            canvas.MarkDirtyRepaint();
        }
    }

    /// <summary>End the drag without erasing: the screen loop is dropped and the overlay hidden.</summary>
    public void Cancel()
    {
        active = false;
        screenLoop.Clear(); panelLoop.Clear();
        Show(false);
    }

    public bool Finish(Transform space, float offset)
    {
        lastPoints = 0; lastFaces = 0;
        bool erased = false;
        // A loop of fewer than three points encloses no area, so nothing is erased, but Cancel
        // still resets the tool.
        if (active && screenLoop.Count >= 3 && builder != null && viewCamera != null)
        {
            var hits = new List<int>();
            for (int i = 0; i < builder.VertexCount; i++)
            {
                Vector2 sp;
                if (RetopoPick.ScreenPoint(viewCamera, space, builder.Displayed(i, offset), out sp)
                    && Contains(screenLoop, sp)) hits.Add(i);
            }
            if (hits.Count > 0)
            {
                if (eraser == null)
                {
                    eraser = GetComponent<RetopoEraser>();
                    if (eraser == null) eraser = gameObject.AddComponent<RetopoEraser>();
                }
                eraser.builder = builder;
                erased = eraser.Erase(hits);
                lastPoints = eraser.lastPoints;
                lastFaces = eraser.lastFaces;
            }
        }
        Cancel();
        return erased;
    }

    public static bool Contains(List<Vector2> poly, Vector2 p)
    {
        bool inside = false;
        // Even-odd test: each edge that straddles p's height and crosses to the right of p flips
        // inside, and the straddle check keeps b.y - a.y nonzero. j trails i, so the last point
        // links back to the first. For square (0,0),(10,0),(10,10),(0,10) and p (5,5), only the
        // edge at x 10 flips, so p is inside.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            Vector2 a = poly[i], b = poly[j];
            if ((a.y > p.y) != (b.y > p.y)
                && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
        }
        return inside;
    }

    void EnsureCanvas()
    {
        if (canvas != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        var root = uiDocument.rootVisualElement;
        // The overlay attaches to the scene layer if one is found, otherwise to an element named
        // "app", otherwise to the root.
        host = ViewportLayers.SceneLayer(root) ?? root.Q("app") ?? root;
        canvas = new VisualElement();
        canvas.name = "retopo-lasso";
        // Ignoring picking keeps the overlay from taking pointer events, while the four zero
        // offsets stretch it over the whole host.
        canvas.pickingMode = PickingMode.Ignore;
        canvas.style.position = Position.Absolute;
        canvas.style.left = 0f; canvas.style.top = 0f;
        canvas.style.right = 0f; canvas.style.bottom = 0f;
        canvas.generateVisualContent += Draw;
        host.Add(canvas);
    }

    void Draw(MeshGenerationContext ctx)
    {
        if (panelLoop.Count < 2) return;
        var p = ctx.painter2D;
        p.strokeColor = lineColor;
        p.lineWidth = lineWidth;
        p.BeginPath();
        p.MoveTo(panelLoop[0]);
        for (int i = 1; i < panelLoop.Count; i++) p.LineTo(panelLoop[i]);
        p.ClosePath();
        p.Stroke();
    }

    void Show(bool on)
    {
        EnsureCanvas();
        if (canvas == null) return;
        canvas.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        canvas.MarkDirtyRepaint();
    }

    void OnDestroy()
    {
        if (canvas != null && canvas.parent != null) canvas.parent.Remove(canvas);
    }
}
