using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The screen loop of a lasso tool, drawn as a closed line over the UI document, and the over-UI test for its first click.</summary>
public class LassoOverlay
{
    readonly string name;
    readonly Color color;
    readonly List<Vector2> loop;
    UIDocument doc;
    VisualElement layer;

    public LassoOverlay(string name, Color color, List<Vector2> loop)
    {
        this.name = name;
        this.color = color;
        this.loop = loop;
    }

    public void Redraw(UIDocument uiDocument)
    {
        if (layer == null)
        {
            if (uiDocument == null || uiDocument.rootVisualElement == null) return;
            doc = uiDocument;
            layer = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
            layer.style.position = Position.Absolute;
            layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
            layer.generateVisualContent += Draw;
            uiDocument.rootVisualElement.Add(layer);
        }
        layer.MarkDirtyRepaint();
    }

    void Draw(MeshGenerationContext ctx)
    {
        if (loop.Count < 2 || doc.rootVisualElement.panel == null) return;
        IPanel panel = doc.rootVisualElement.panel;
        Painter2D p = ctx.painter2D;
        p.strokeColor = color;
        p.lineWidth = 1.5f;
        p.BeginPath();
        for (int i = 0; i < loop.Count; i++)
        {
            Vector2 q = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(loop[i].x, Screen.height - loop[i].y));
            if (i == 0) p.MoveTo(q); else p.LineTo(q);
        }
        p.ClosePath();
        p.Stroke();
    }

    public static bool OverUi(UIDocument uiDocument, Vector2 screen)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null || uiDocument.rootVisualElement.panel == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        VisualElement picked = panel.Pick(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y)));
        return picked != null && picked != uiDocument.rootVisualElement && picked.pickingMode == PickingMode.Position;
    }
}
