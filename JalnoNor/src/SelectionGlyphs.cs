/*
 * Draws the selection's icons (anchor, eye, lock, three dots, a horizontal resize arrow) as vector
 * paths in a 22-unit square centred on 11. Each public method first calls Begin to set the colour,
 * width and round joins on the given painter, then builds and strokes or fills its own paths.
 * ArcPath turns circles and arcs into straight segments for those paths.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The selection's verbs drawn as Painter2D paths on a 22 pt box, so
/// they stay sharp at any pixel ratio.
/// </summary>
public static class SelectionGlyphs
{
    /// <summary>
    /// Every glyph's coordinates lie between 0 and this size.
    /// </summary>
    public const float Box = 22f;

    // An arc as line segments, with its angles in degrees.
    static void ArcPath(Painter2D p, Vector2 c, float r, float degFrom, float degTo, bool moveFirst)
    {
        const int seg = 12;
        for (int i = 0; i <= seg; i++)
        {
            // i / seg runs from 0 to 1, so a 0 to 360 circle gets a point every 30 degrees, and
            // the last point lands on the first.
            float a = Mathf.Lerp(degFrom, degTo, i / (float)seg) * Mathf.Deg2Rad;
            Vector2 q = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
            // With moveFirst false the arc carries on the current path, as the lock's shackle does
            // from its left post.
            if (i == 0 && moveFirst) p.MoveTo(q); else p.LineTo(q);
        }
    }

    static void Begin(Painter2D p, Color c, float w)
    {
        p.strokeColor = c;
        p.fillColor = c;
        p.lineWidth = w;
        p.lineJoin = LineJoin.Round;
        p.lineCap = LineCap.Round;
    }

    public static void Anchor(Painter2D p, Color c)
    {
        Begin(p, c, 1.6f);
        p.BeginPath();
        ArcPath(p, new Vector2(11f, 5f), 2.2f, 0, 360, true);
        p.Stroke();
        // The shank starts at 7.2, the ring's centre 5 plus its radius 2.2, so it meets the ring
        // without overlap.
        p.BeginPath(); p.MoveTo(new Vector2(11f, 7.2f)); p.LineTo(new Vector2(11f, 18f)); p.Stroke();
        p.BeginPath(); p.MoveTo(new Vector2(7.5f, 10f)); p.LineTo(new Vector2(14.5f, 10f)); p.Stroke();
        // UI y grows downward, so 0 to 180 degrees draws the lower half: the anchor's curved arms.
        p.BeginPath(); ArcPath(p, new Vector2(11f, 12.5f), 5.5f, 0f, 180f, true); p.Stroke();
    }

    public static void Eye(Painter2D p, Color c, bool open)
    {
        Begin(p, c, 1.5f);
        p.BeginPath();
        p.MoveTo(new Vector2(3.5f, 11f));
        p.QuadraticCurveTo(new Vector2(11f, 3.5f), new Vector2(18.5f, 11f));
        p.QuadraticCurveTo(new Vector2(11f, 18.5f), new Vector2(3.5f, 11f));
        p.ClosePath();
        p.Stroke();
        p.BeginPath(); ArcPath(p, new Vector2(11f, 11f), 2.4f, 0, 360, true); p.ClosePath(); p.Fill();
        // The closed eye gets a diagonal slash across it.
        if (!open) { p.BeginPath(); p.MoveTo(new Vector2(4.5f, 17.5f)); p.LineTo(new Vector2(17.5f, 4.5f)); p.Stroke(); }
    }

    public static void Lock(Painter2D p, Color c, bool closed)
    {
        Begin(p, c, 1.6f);
        p.BeginPath();
        p.MoveTo(new Vector2(6f, 10.5f));
        p.LineTo(new Vector2(16f, 10.5f));
        p.LineTo(new Vector2(16f, 18f));
        p.LineTo(new Vector2(6f, 18f));
        p.ClosePath();
        if (closed) p.Fill(); else p.Stroke();
        p.BeginPath();
        p.MoveTo(new Vector2(8f, 10.5f));
        p.LineTo(new Vector2(8f, 7f));
        ArcPath(p, new Vector2(11f, 7f), 3f, 180f, 360f, false);
        // When closed, the right leg of the shackle reaches the body at 10.5; when open, it stops
        // at 7.5, leaving a gap.
        p.LineTo(new Vector2(14f, closed ? 10.5f : 7.5f));
        p.Stroke();
    }

    public static void Dots(Painter2D p, Color c)
    {
        Begin(p, c, 1.0f);
        for (int i = 0; i < 3; i++)
        {
            p.BeginPath();
            // The three dots sit at x 6, 11 and 16.
            ArcPath(p, new Vector2(6f + i * 5f, 11f), 1.4f, 0, 360, true);
            p.ClosePath();
            p.Fill();
        }
    }

    public static void ResizeH(Painter2D p, Color c)
    {
        Begin(p, c, 1.6f);
        p.BeginPath();
        p.MoveTo(new Vector2(4f, 11f)); p.LineTo(new Vector2(18f, 11f));
        p.Stroke();
        p.BeginPath();
        p.MoveTo(new Vector2(7f, 8f)); p.LineTo(new Vector2(4f, 11f)); p.LineTo(new Vector2(7f, 14f));
        p.Stroke();
        p.BeginPath();
        p.MoveTo(new Vector2(15f, 8f)); p.LineTo(new Vector2(18f, 11f)); p.LineTo(new Vector2(15f, 14f));
        p.Stroke();
    }
}
