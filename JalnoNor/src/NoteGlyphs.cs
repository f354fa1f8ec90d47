using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Icons of the Notes tool: a sheet of paper with a folded corner and lines of writing.
/// </summary>
public static class NoteGlyphs
{
    private static Texture2D toolIcon;

    /// <summary>A note sheet with its top-right corner folded over and three written lines, on the 64x64 icon grid.</summary>
    public static Texture2D ToolIcon()
    {
        if (toolIcon != null) return toolIcon;
        Color32[] px = new Color32[64 * 64];
        float[] fx = { 12f, 42f, 52f, 52f, 12f, 12f };
        float[] fy = { 56f, 56f, 46f, 8f, 8f, 56f };
        SculptIconPainter.Poly(px, fx, fy, 1.4f);
        SculptIconPainter.Line(px, 42f, 56f, 42f, 46f, 1.2f);
        SculptIconPainter.Line(px, 42f, 46f, 52f, 46f, 1.2f);
        for (int i = 0; i < 3; i++)
        {
            float y = 38f - i * 9f;
            SculptIconPainter.Line(px, 19f, y, i == 2 ? 34f : 45f, y, 1.3f);
        }
        toolIcon = SculptIconPainter.Finish(px);
        return toolIcon;
    }

    /// <summary>A fixed-size, non-pickable note sheet drawn in the given colour; filled draws the sheet solid.</summary>
    public static VisualElement Note(float size, Color color, bool filled)
    {
        var g = new VisualElement();
        g.pickingMode = PickingMode.Ignore;
        g.style.width = size;
        g.style.height = size;
        g.style.flexShrink = 0;
        g.style.flexGrow = 0;
        g.generateVisualContent += ctx =>
        {
            float w = g.contentRect.width, h = g.contentRect.height;
            if (w <= 0 || h <= 0) return;
            var p = ctx.painter2D;
            p.strokeColor = color;
            p.fillColor = color;
            p.lineWidth = Mathf.Max(1.2f, w * 0.08f);
            p.lineJoin = LineJoin.Round;
            p.lineCap = LineCap.Round;
            p.BeginPath();
            p.MoveTo(new Vector2(w * 0.18f, h * 0.10f));
            p.LineTo(new Vector2(w * 0.64f, h * 0.10f));
            p.LineTo(new Vector2(w * 0.82f, h * 0.28f));
            p.LineTo(new Vector2(w * 0.82f, h * 0.90f));
            p.LineTo(new Vector2(w * 0.18f, h * 0.90f));
            p.ClosePath();
            if (filled) p.Fill();
            else p.Stroke();
            if (filled) return;
            p.BeginPath();
            p.MoveTo(new Vector2(w * 0.64f, h * 0.10f));
            p.LineTo(new Vector2(w * 0.64f, h * 0.28f));
            p.LineTo(new Vector2(w * 0.82f, h * 0.28f));
            for (int i = 0; i < 3; i++)
            {
                float y = h * (0.45f + i * 0.15f);
                p.MoveTo(new Vector2(w * 0.30f, y));
                p.LineTo(new Vector2(w * (i == 2 ? 0.55f : 0.70f), y));
            }
            p.Stroke();
        };
        return g;
    }
}
