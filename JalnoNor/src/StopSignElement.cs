using UnityEngine;
using UnityEngine.UIElements;

// Stop sign element: dark hairline edge, white rim ring and red octagon fill with the word STOP
// centered on it. Vector-only (Painter2D octagon fills + a label) so it renders at any size,
// no asset files.
public class StopSignElement : VisualElement
{
    public static readonly Color SignRed = new Color(0.86f, 0.06f, 0.08f, 1f);   // stop-sign red
    public static readonly Color Rim = new Color(1f, 1f, 1f, 1f);                // white ring
    public static readonly Color Edge = new Color(0.03f, 0.04f, 0.05f, 1f);      // faint hairline so the white ring reads on a light background
    private readonly Label word;

    public StopSignElement()
    {
        // Ignoring picks lets clicks pass through the sign to whatever is under it.
        pickingMode = PickingMode.Ignore;
        generateVisualContent += Draw;

        word = new Label("STOP");
        word.pickingMode = PickingMode.Ignore;
        word.style.position = Position.Absolute;
        word.style.left = word.style.right = 0f;
        word.style.top = word.style.bottom = 0f;
        word.style.unityTextAlign = TextAnchor.MiddleCenter;
        word.style.color = Rim;
        word.style.unityFontStyleAndWeight = FontStyle.Bold;
        // Starting size; the GeometryChanged handler below sizes the word to a quarter of the
        // content rect's shorter side.
        word.style.fontSize = 18f;
        word.style.paddingLeft = 0f;
        word.style.paddingRight = 0f;
        word.style.marginLeft = 0f;
        word.style.marginRight = 0f;
        Add(word);

        // Font size follows the content rect: e.g. a 96px short side gives 24px text; below 32px
        // the 8px floor applies.
        RegisterCallback<GeometryChangedEvent>((_) =>
        {
            float shortSide = Mathf.Min(contentRect.width, contentRect.height);
            // A zero-size layout pass is skipped so the font is not clamped to 8 before the real
            // size arrives.
            if (shortSide > 0f)
                word.style.fontSize = Mathf.Max(8f, shortSide * 0.25f);
        });
    }

    private void Draw(MeshGenerationContext ctx)
    {
        Rect rect = contentRect;
        float size = Mathf.Min(rect.width, rect.height);
        // Too small to draw the three nested layers, so nothing is drawn.
        if (size <= 2f) return;
        Vector2 center = new Vector2(rect.x + rect.width * 0.5f, rect.y + rect.height * 0.5f);
        float radius = size * 0.5f;
        Painter2D painter = ctx.painter2D;
        // Drawn back to front: the edge is a 1.5px ring under the rim, and the rim shows 7.5% of
        // the size inside it; e.g. size 100 gives radii 50, 48.5 and 42.5.
        FillOctagon(painter, center, radius, Edge);
        FillOctagon(painter, center, radius - 1.5f, Rim);
        FillOctagon(painter, center, radius - size * 0.075f, SignRed);
    }

    private static void FillOctagon(Painter2D p, Vector2 c, float radius, Color color)
    {
        if (radius <= 0f) return;
        p.fillColor = color;
        p.BeginPath();
        for (int i = 0; i < 8; i++)
        {
            // Starting at 22.5 degrees puts flat edges at top, bottom and sides instead of a point
            // facing up.
            float angle = (22.5f + 45f * i) * Mathf.Deg2Rad;
            Vector2 point = new Vector2(c.x + Mathf.Cos(angle) * radius, c.y + Mathf.Sin(angle) * radius);
            if (i == 0) p.MoveTo(point);
            else p.LineTo(point);
        }
        p.ClosePath();
        p.Fill(FillRule.NonZero);
    }
}
