// The project's drawn icons for the region shape brushes (lasso, polygon, circle, rectangle), made once at 32 px.
using UnityEngine;

/// <summary>
/// Each icon is drawn on its first call and kept in a static field; later calls return the same
/// texture.
/// </summary>
public static class RegionBrushIcons
{
    private const int Size = 32;
    private static Texture2D lasso, polygon, circle, rectangle;

    public static Texture2D LassoIcon()
    {
        if (lasso == null)
        {
            Vector2[] pts = new Vector2[24];
            for (int i = 0; i < pts.Length; i++)
            {
                float t = i * Mathf.PI * 2f / pts.Length;
                // The radius swings between 7.5 and 12.5 three times around the loop, giving a
                // wobbly lasso outline; y is squashed to 0.8 around a centre of (16, 17).
                float r = 10f + 2.5f * Mathf.Sin(3f * t);
                pts[i] = new Vector2(16f + r * Mathf.Cos(t), 17f + r * 0.8f * Mathf.Sin(t));
            }
            // Every shape is passed as closed, so the last point joins back to the first.
            lasso = Outline("RegionLasso", pts, true);
        }
        return lasso;
    }

    public static Texture2D PolygonIcon()
    {
        if (polygon == null)
        {
            polygon = Outline("RegionPolygon", new[]
            {
                new Vector2(6f, 8f), new Vector2(24f, 5f), new Vector2(27f, 19f), new Vector2(17f, 27f), new Vector2(5f, 21f)
            }, true);
        }
        return polygon;
    }

    public static Texture2D CircleIcon()
    {
        if (circle == null)
        {
            Vector2[] pts = new Vector2[32];
            for (int i = 0; i < pts.Length; i++)
            {
                float t = i * Mathf.PI * 2f / pts.Length;
                // The circle is 32 points at radius 11 around the icon's centre (16, 16).
                pts[i] = new Vector2(16f + 11f * Mathf.Cos(t), 16f + 11f * Mathf.Sin(t));
            }
            circle = Outline("RegionCircle", pts, true);
        }
        return circle;
    }

    public static Texture2D RectangleIcon()
    {
        if (rectangle == null)
        {
            rectangle = Outline("RegionRectangle", new[]
            {
                new Vector2(5f, 8f), new Vector2(27f, 8f), new Vector2(27f, 24f), new Vector2(5f, 24f)
            }, true);
        }
        return rectangle;
    }

    /// <summary>A white, anti-aliased 2 px polyline on transparent (y up, as textures store rows).</summary>
    private static Texture2D Outline(string name, Vector2[] pts, bool closed)
    {
        Color32[] px = new Color32[Size * Size];
        // A closed outline has as many segments as points; an open one has one fewer.
        int n = closed ? pts.Length : pts.Length - 1;
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                // Distances are measured from pixel centres, so pixel (0, 0) is sampled at (0.5,
                // 0.5).
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                float d = float.MaxValue;
                // Each pixel takes its distance to the nearest segment of the outline.
                for (int i = 0; i < n; i++) d = Mathf.Min(d, Segment(p, pts[i], pts[(i + 1) % pts.Length]));
                // Alpha is 1 within 0.5 px of the line, 0.5 at 1 px and 0 from 1.5 px out, which
                // gives the anti-aliased edge.
                float a = Mathf.Clamp01(1.5f - d);
                px[y * Size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        }
        // DontSave keeps these runtime textures out of saved scenes.
        Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.DontSave };
        tex.SetPixels32(px);
        tex.Apply(false);
        return tex;
    }

    private static float Segment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        // This projects p onto the segment and clamps the projection to its ends; the 1e-6 floor
        // keeps a zero-length segment from dividing by zero, so such a segment measures the
        // distance to point a.
        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
        return Vector2.Distance(p, a + ab * t);
    }
}
