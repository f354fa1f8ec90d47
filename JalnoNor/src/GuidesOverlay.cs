/*
 * Redraws the guides as one pickable-free layer of line elements, rebuilt from GuidesStore
 * whenever the store raises OnChanged or the highlighted guide changes. Each guide becomes an
 * absolutely placed strip spanning the layer, offset by its fraction as a percentage. The
 * highlighted guide uses selectedColor.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Draws the guides over the viewport as thin lines, following GuidesStore. The layer ignores the
/// pointer; the Guides tool (GuidesController) handles editing. Positions are fractions of the
/// viewport, measured from its left and top edges.
/// </summary>
public class GuidesOverlay : MonoBehaviour
{
    public GuidesStore store;
    public Color lineColor = new Color(0.2f, 0.85f, 1f, 0.85f);
    public Color selectedColor = new Color(1f, 0.75f, 0.2f, 1f);
    public float lineWidth = 1f;

    public VisualElement layer;
    /// <summary>
    /// Compared by reference; the guide currently being dragged, or null.
    /// </summary>
    public GuideData highlighted;

    public void Initialize(UIDocument doc)
    {
        if (store == null) store = FindObjectOfType<GuidesStore>(true);
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement host = doc.rootVisualElement.Q("viewport-overlay") ?? doc.rootVisualElement;
        layer = new VisualElement { name = "guides-layer", pickingMode = PickingMode.Ignore };
        layer.style.position = Position.Absolute;
        layer.style.left = 0;
        layer.style.top = 0;
        layer.style.right = 0;
        layer.style.bottom = 0;
        host.Add(layer);
        // Removed again in OnDestroy so a destroyed overlay isn't called back.
        if (store != null) store.OnChanged += Redraw;
        Redraw();
    }

    private void OnDestroy()
    {
        if (store != null) store.OnChanged -= Redraw;
    }

    public void Highlight(GuideData g)
    {
        // Skips redrawing when the highlight didn't change.
        if (highlighted == g) return;
        highlighted = g;
        Redraw();
    }

    public void Redraw()
    {
        if (layer == null) return;
        // Every redraw discards all line elements and rebuilds them from the store.
        layer.Clear();
        // The layer hides when there is no store, guides are switched off, or the list is empty.
        bool show = store != null && store.visible && store.guides.Count > 0;
        layer.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (!show) return;
        for (int i = 0; i < store.guides.Count; i++)
        {
            GuideData g = store.guides[i];
            VisualElement line = new VisualElement { pickingMode = PickingMode.Ignore };
            line.AddToClassList("guide-line");
            line.style.position = Position.Absolute;
            line.style.backgroundColor = g == highlighted ? selectedColor : lineColor;
            if (g.horizontal)
            {
                line.style.left = 0;
                line.style.right = 0;
                line.style.top = Length.Percent(g.position * 100f);
                line.style.height = lineWidth;
            }
            else
            {
                line.style.top = 0;
                line.style.bottom = 0;
                line.style.left = Length.Percent(g.position * 100f);
                line.style.width = lineWidth;
            }
            layer.Add(line);
        }
    }
}
