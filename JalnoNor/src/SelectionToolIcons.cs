using UnityEngine;

/// <summary>
/// The icons of the Lasso and Polygon selection tools: from Resources/Icons when there is one,
/// else drawn once in white with SculptIconPainter (a looped lasso with its trailing cord; a
/// polygon outline with dots on its corners).
/// </summary>
public static class SelectionToolIcons
{
    static Texture2D lasso, poly;

    public static Texture2D LassoIcon()
    {
        Texture2D t = Resources.Load<Texture2D>("Icons/lasso");
        if (t != null) return t;
        if (lasso != null) return lasso;
        var px = new Color32[SculptIconPainter.Size * SculptIconPainter.Size];
        const int N = 24;
        var xs = new float[N + 1];
        var ys = new float[N + 1];
        for (int i = 0; i <= N; i++)
        {
            float a = i / (float)N * Mathf.PI * 2f;
            xs[i] = 32f + 22f * Mathf.Cos(a);
            ys[i] = 38f + 14f * Mathf.Sin(a);
        }
        SculptIconPainter.Poly(px, xs, ys, 1.6f);
        SculptIconPainter.Poly(px, new[] { 18f, 14f, 18f, 12f }, new[] { 28f, 18f, 10f, 4f }, 1.6f);
        lasso = SculptIconPainter.Finish(px);
        return lasso;
    }

    public static Texture2D PolyIcon()
    {
        Texture2D t = Resources.Load<Texture2D>("Icons/polygon-select");
        if (t != null) return t;
        if (poly != null) return poly;
        var px = new Color32[SculptIconPainter.Size * SculptIconPainter.Size];
        float[] xs = { 10f, 30f, 54f, 46f, 20f, 10f };
        float[] ys = { 20f, 8f, 22f, 52f, 54f, 20f };
        SculptIconPainter.Poly(px, xs, ys, 1.5f);
        for (int i = 0; i < 5; i++) SculptIconPainter.Disc(px, xs[i], ys[i], 4f);
        poly = SculptIconPainter.Finish(px);
        return poly;
    }
}
