using UnityEngine;

/// <summary>
/// The Webcam dock button's icon: from Resources/Icons/webcam when there is one, else drawn
/// once in white (a camera body with its lens and a small stand).
/// </summary>
public static class WebcamDockIcon
{
    static Texture2D icon;

    public static Texture2D Get()
    {
        Texture2D t = Resources.Load<Texture2D>("Icons/webcam");
        if (t != null) return t;
        if (icon != null) return icon;
        var px = new Color32[SculptIconPainter.Size * SculptIconPainter.Size];
        // The body: a rounded box outline.
        SculptIconPainter.Poly(px, new[] { 12f, 52f, 52f, 12f, 12f }, new[] { 22f, 22f, 50f, 50f, 22f }, 1.6f);
        // The lens: a ring of short strokes and a centre dot.
        const int N = 20;
        var xs = new float[N + 1];
        var ys = new float[N + 1];
        for (int i = 0; i <= N; i++)
        {
            float a = i / (float)N * Mathf.PI * 2f;
            xs[i] = 32f + 9f * Mathf.Cos(a);
            ys[i] = 36f + 9f * Mathf.Sin(a);
        }
        SculptIconPainter.Poly(px, xs, ys, 1.5f);
        SculptIconPainter.Disc(px, 32f, 36f, 3f);
        // The stand.
        SculptIconPainter.Line(px, 32f, 22f, 32f, 12f, 1.6f);
        SculptIconPainter.Line(px, 22f, 10f, 42f, 10f, 1.8f);
        icon = SculptIconPainter.Finish(px);
        return icon;
    }
}
