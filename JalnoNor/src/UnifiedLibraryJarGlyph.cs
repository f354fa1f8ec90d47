// The corner glyph for the library's entry button: a small glass storage jar.
//
// Drawn as vector shape rather than imported art, so the build carries no extra bitmap.
//
// Two-pass drawing: a dark keyline first, then the body colour on top.

using UnityEngine;
using UnityEngine.UIElements;

public static class UnifiedLibraryJarGlyph
{
    public const float Width = 13f;
    public const float Height = 17f;

    public static VisualElement Build()
    {
        var g = new VisualElement();
        g.AddToClassList("ulib-jar");
        // Ignores picking, so the glyph never steals clicks from the button underneath it.
        g.pickingMode = PickingMode.Ignore;
        g.style.position = Position.Absolute;
        g.style.right = 4f;
        g.style.top = 4f;
        g.style.width = Width;
        g.style.height = Height;
        g.generateVisualContent += Draw;
        return g;
    }

    public static void Draw(MeshGenerationContext mgc)
    {
        Rect r = mgc.visualElement.contentRect;
        float w = r.width, h = r.height;
        // Under 4px there is no room for the lid, gap and 3px keyline, so nothing is drawn.
        if (w < 4f || h < 4f) return;

        var p = mgc.painter2D;
        var key = new Color(0.04f, 0.05f, 0.06f, 0.85f);
        var body = new Color(1f, 1f, 1f, 0.95f);

        // For the 13x17 default: lid 3.74px tall, body top at 5.1px, side inset 1.56px.
        float lidH = h * 0.22f;
        float bodyTop = lidH + h * 0.08f;
        float inset = w * 0.12f;

        // The keyline pass first, wider, then the body colour over it.
        DrawJar(p, w, h, lidH, bodyTop, inset, key, 3f, true);
        DrawJar(p, w, h, lidH, bodyTop, inset, body, 1.4f, false);
    }

    // `keyline` grows the lid fill by 1px on every side, so the keyline shows around it.
    private static void DrawJar(Painter2D p, float w, float h, float lidH, float bodyTop,
        float inset, Color c, float stroke, bool keyline)
    {
        // Lid: a filled rectangle just above the body.
        p.fillColor = c;
        p.BeginPath();
        // The lid grows only in the keyline pass; the body pass draws at its true size.
        float kx = keyline ? 1f : 0f;
        p.MoveTo(new Vector2(inset - kx, -kx));
        p.LineTo(new Vector2(w - inset + kx, -kx));
        p.LineTo(new Vector2(w - inset + kx, lidH + kx));
        p.LineTo(new Vector2(inset - kx, lidH + kx));
        p.ClosePath();
        p.Fill();

        // Body: a rounded outline from the neck down and back up, left open at the top.
        p.strokeColor = c;
        p.lineWidth = stroke;
        p.lineJoin = LineJoin.Round;
        // Half the stroke width is inset from each edge so the line stays inside the content rect
        // instead of being clipped.
        float sx = stroke * 0.5f, ex = w - stroke * 0.5f, by = h - stroke * 0.5f;
        // 28% of the shorter body side; at 13x17 that is min(13, 11.9) * 0.28, about 3.3px.
        float rad = Mathf.Min(w, h - bodyTop) * 0.28f;
        p.BeginPath();
        // The path starts and ends under the lid, so the open top joins the lid instead of closing
        // across it.
        p.MoveTo(new Vector2(inset + 1f, lidH));
        p.LineTo(new Vector2(inset + 1f, bodyTop));
        p.LineTo(new Vector2(sx + rad, bodyTop));
        p.ArcTo(new Vector2(sx, bodyTop), new Vector2(sx, bodyTop + rad), rad);
        p.LineTo(new Vector2(sx, by - rad));
        p.ArcTo(new Vector2(sx, by), new Vector2(sx + rad, by), rad);
        p.LineTo(new Vector2(ex - rad, by));
        p.ArcTo(new Vector2(ex, by), new Vector2(ex, by - rad), rad);
        p.LineTo(new Vector2(ex, bodyTop + rad));
        p.ArcTo(new Vector2(ex, bodyTop), new Vector2(ex - rad, bodyTop), rad);
        p.LineTo(new Vector2(w - inset - 1f, bodyTop));
        p.LineTo(new Vector2(w - inset - 1f, lidH));
        p.Stroke();
    }
}
