using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Draws Mecha Line strokes into a height profile and a coverage mask, in texels (texel x, y
/// covers x..x+1, y..y+1). A stroke's height across its width follows the image's profile: a
/// round bead or a 45-degree chamfer. Overlaps keep the higher value, so crossings merge.
/// </summary>
public static class MechaLineRaster
{
    public class Image
    {
        public readonly int w, h;
        /// <summary>Height, 0 = ground, 1 = the top of a full-ink stroke.</summary>
        public readonly float[] prof;
        /// <summary>Coverage, 0..1.</summary>
        public readonly float[] cov;
        /// <summary>MechaLineSettings.ProfileRound or ProfileChamfer.</summary>
        public int profile;
        /// <summary>Strength of what is drawn next, 0..1.</summary>
        public float ink = 1f;

        public Image(int w, int h)
        {
            this.w = Mathf.Max(1, w);
            this.h = Mathf.Max(1, h);
            prof = new float[this.w * this.h];
            cov = new float[this.w * this.h];
        }
    }

    /// <summary>Height across a stroke at inset <paramref name="inside"/> texels from its edge.</summary>
    static float Shape(Image img, float inside, float hw)
    {
        if (inside <= 0f) return 0f;
        if (inside >= hw) return 1f;
        float t = inside / hw;
        if (img.profile == MechaLineSettings.ProfileChamfer) return Mathf.Min(1f, 2f * t);
        float d = 1f - t;
        return Mathf.Sqrt(Mathf.Max(0f, 1f - d * d));
    }

    static void Put(Image img, int idx, float inside, float hw)
    {
        float a = Mathf.Clamp01(inside + 0.5f) * img.ink;
        float p = Shape(img, inside, hw) * img.ink;
        if (a > img.cov[idx]) img.cov[idx] = a;
        if (p > img.prof[idx]) img.prof[idx] = p;
    }

    static void Box(Image img, float x0, float y0, float x1, float y1, out int ax, out int ay, out int bx, out int by)
    {
        ax = Mathf.Max(0, Mathf.FloorToInt(x0));
        ay = Mathf.Max(0, Mathf.FloorToInt(y0));
        bx = Mathf.Min(img.w - 1, Mathf.CeilToInt(x1));
        by = Mathf.Min(img.h - 1, Mathf.CeilToInt(y1));
    }

    /// <summary>A straight stroke of half width hw with round ends.</summary>
    public static void Segment(Image img, Vector2 a, Vector2 b, float hw)
    {
        if (hw <= 0f) return;
        int ax, ay, bx, by;
        Box(img, Mathf.Min(a.x, b.x) - hw - 1f, Mathf.Min(a.y, b.y) - hw - 1f,
            Mathf.Max(a.x, b.x) + hw + 1f, Mathf.Max(a.y, b.y) + hw + 1f, out ax, out ay, out bx, out by);
        Vector2 ab = b - a;
        float len2 = ab.sqrMagnitude;
        for (int y = ay; y <= by; y++)
        {
            for (int x = ax; x <= bx; x++)
            {
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                float t = len2 > 1e-12f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2) : 0f;
                float d = Vector2.Distance(p, a + ab * t);
                if (d < hw + 0.5f) Put(img, y * img.w + x, hw - d, hw);
            }
        }
    }

    public static void Polyline(Image img, List<Vector2> pts, float hw)
    {
        if (pts == null) return;
        if (pts.Count == 1) { Disc(img, pts[0], hw); return; }
        for (int i = 0; i + 1 < pts.Count; i++) Segment(img, pts[i], pts[i + 1], hw);
    }

    /// <summary>A filled dot of radius r, domed like a stroke of half width r.</summary>
    public static void Disc(Image img, Vector2 c, float r)
    {
        Segment(img, c, c, r);
    }

    /// <summary>A circle of radius rad drawn as a stroke of half width hw.</summary>
    public static void Ring(Image img, Vector2 c, float rad, float hw)
    {
        if (hw <= 0f) return;
        int ax, ay, bx, by;
        float reach = rad + hw + 1f;
        Box(img, c.x - reach, c.y - reach, c.x + reach, c.y + reach, out ax, out ay, out bx, out by);
        for (int y = ay; y <= by; y++)
        {
            for (int x = ax; x <= bx; x++)
            {
                float d = Mathf.Abs(Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), c) - rad);
                if (d < hw + 0.5f) Put(img, y * img.w + x, hw - d, hw);
            }
        }
    }

    /// <summary>Clears height and coverage inside radius r (soft by half a texel).</summary>
    public static void Erase(Image img, Vector2 c, float r)
    {
        if (r <= 0f) return;
        int ax, ay, bx, by;
        Box(img, c.x - r - 1f, c.y - r - 1f, c.x + r + 1f, c.y + r + 1f, out ax, out ay, out bx, out by);
        for (int y = ay; y <= by; y++)
        {
            for (int x = ax; x <= bx; x++)
            {
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), c);
                float keep = Mathf.Clamp01(d - r + 0.5f);
                if (keep >= 1f) continue;
                int idx = y * img.w + x;
                img.cov[idx] *= keep;
                img.prof[idx] *= keep;
            }
        }
    }

    /// <summary>A filled convex polygon; its height rises over hw texels in from the edge.</summary>
    public static void FillConvex(Image img, List<Vector2> poly, float hw)
    {
        if (poly == null || poly.Count < 3) return;
        hw = Mathf.Max(0.5f, hw);
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        float area = 0f;
        for (int i = 0; i < poly.Count; i++)
        {
            Vector2 p = poly[i], q = poly[(i + 1) % poly.Count];
            minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
            minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
            area += p.x * q.y - q.x * p.y;
        }
        if (Mathf.Abs(area) < 1e-9f) return;
        float orient = area > 0f ? 1f : -1f;
        int ax, ay, bx, by;
        Box(img, minX - 1f, minY - 1f, maxX + 1f, maxY + 1f, out ax, out ay, out bx, out by);
        for (int y = ay; y <= by; y++)
        {
            for (int x = ax; x <= bx; x++)
            {
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                float inside = float.MaxValue;
                for (int i = 0; i < poly.Count; i++)
                {
                    Vector2 e0 = poly[i], e1 = poly[(i + 1) % poly.Count];
                    Vector2 e = e1 - e0;
                    float len = e.magnitude;
                    if (len < 1e-6f) continue;
                    float signedDist = orient * (e.x * (p.y - e0.y) - e.y * (p.x - e0.x)) / len;
                    inside = Mathf.Min(inside, signedDist);
                }
                if (inside > -0.5f) Put(img, y * img.w + x, inside, hw);
            }
        }
    }
}
