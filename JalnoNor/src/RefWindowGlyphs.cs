// Small vector glyphs drawn in code for the reference window's menus and buttons.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Glyphs hung on an element's generateVisualContent. Each fills the element's own rect and
/// draws in the element's resolved text colour, so a hover colour change recolours it.
/// </summary>
public static class RefWindowGlyphs
{
    /// <summary>A small filled downward triangle: the "opens a menu" caret.</summary>
    public static void DrawMenuCaret(MeshGenerationContext ctx)
    {
        VisualElement ve = ctx.visualElement;
        Rect r = ve.contentRect;
        if (r.width <= 0f || r.height <= 0f) return;
        Painter2D p = ctx.painter2D;
        p.fillColor = ve.resolvedStyle.color;
        p.BeginPath();
        p.MoveTo(new Vector2(r.xMin, r.yMin));
        p.LineTo(new Vector2(r.xMax, r.yMin));
        p.LineTo(new Vector2(r.center.x, r.yMax));
        p.ClosePath();
        p.Fill();
    }
}
