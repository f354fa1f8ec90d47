using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The rules Mecha Line's walk and drawing follow: where along the track features gather (the
/// focus zone), how far a jog runs along for each unit across (the step shape), and the cut
/// treatments (heavy diagonals, one-sided cuts, Y nubs) with their accents.
/// </summary>
public static class MechaLineRules
{
    /// <summary>The busy stretch of a track: features gather round its centre and thin out
    /// toward the ends, as much as focus asks.</summary>
    public class Zone
    {
        public float length;
        public float centre;
        public float halfWidth;
        public float focus;
    }

    public static Zone MakeZone(int seed, float length, float focus)
    {
        var rnd = new System.Random(seed * 613 + 29);
        var z = new Zone();
        z.length = Mathf.Max(1f, length);
        z.focus = Mathf.Clamp01(focus);
        // The centre wanders over the middle half of the track.
        z.centre = z.length * (0.25f + 0.5f * (float)rnd.NextDouble());
        z.halfWidth = z.length * (0.2f + 0.2f * (float)rnd.NextDouble());
        return z;
    }

    /// <summary>0 far from the zone and at the track ends, 1 inside the zone.</summary>
    static float Closeness(Zone z, float a)
    {
        float d = Mathf.Abs(a - z.centre) - z.halfWidth;
        float inZone = d <= 0f ? 1f : Mathf.Clamp01(1f - d / Mathf.Max(1f, z.halfWidth));
        float endRoom = Mathf.Max(1f, z.length * 0.08f);
        float fromEnd = Mathf.Min(a, z.length - a);
        return inZone * Mathf.Clamp01(fromEnd / endRoom);
    }

    /// <summary>How likely a feature is at a, as a factor: 1 everywhere with no focus; with
    /// focus, up to 1 + focus inside the zone and down to 1 - focus away from it.</summary>
    public static float Busy(Zone z, float a)
    {
        if (z == null || z.focus <= 0f) return 1f;
        return Mathf.Max(0f, 1f + z.focus * (2f * Closeness(z, a) - 1f));
    }

    /// <summary>How much longer straights run at a: 1 inside the zone, up to 1 + focus away
    /// from it.</summary>
    public static float Calm(Zone z, float a)
    {
        if (z == null || z.focus <= 0f) return 1f;
        float c = Closeness(z, a);
        return c >= 1f ? 1f : 1f + z.focus * (1f - c);
    }

    /// <summary>Units along per unit across in a jog: 45 degrees is 1, Long 2, Steep 0.5,
    /// Mixed picks one of the three.</summary>
    public static float StepAlong(int stepShape, System.Random rnd)
    {
        switch (stepShape)
        {
            case MechaLineSettings.StepLong: return 2f;
            case MechaLineSettings.StepSteep: return 0.5f;
            case MechaLineSettings.StepMixed:
                if (rnd == null) return 1f;
                int pick = rnd.Next(0, 3);
                return pick == 0 ? 1f : pick == 1 ? 2f : 0.5f;
            default: return 1f;
        }
    }

    /// <summary>The lane's treatment: the setting, or with Mixed one of the four, fixed per
    /// seed and lane.</summary>
    public static int PickTreatment(int setting, int seed, int lane)
    {
        if (setting != MechaLineSettings.TreatMixed) return Mathf.Clamp(setting, 0, MechaLineSettings.TreatNub);
        var rnd = new System.Random(seed * 389 + lane * 7177 + 41);
        return rnd.Next(0, MechaLineSettings.TreatNub + 1);
    }

    static bool IsDiagonal(Vector2 a, Vector2 b)
    {
        return Mathf.Abs(b.y - a.y) > 0.001f && Mathf.Abs(b.x - a.x) > 0.001f;
    }

    /// <summary>Half width of each segment (one fewer than the points): heavy diagonal makes
    /// diagonal links heavier, heavy one side draws the line at 0.65.</summary>
    public static float[] BaseWidths(List<Vector2> pts, int treatment, float hw)
    {
        int n = pts != null ? Mathf.Max(0, pts.Count - 1) : 0;
        var w = new float[n];
        for (int i = 0; i < n; i++)
        {
            float k = 1f;
            if (treatment == MechaLineSettings.TreatHeavyDiagonal && IsDiagonal(pts[i], pts[i + 1])) k = 1.6f;
            else if (treatment == MechaLineSettings.TreatHeavySide) k = 0.65f;
            w[i] = hw * k;
        }
        return w;
    }

    /// <summary>Draws a line segment by segment at its widths; with taper &gt; 0 both ends narrow
    /// to a point over that many texels.</summary>
    public static void DrawLine(MechaLineRaster.Image img, List<Vector2> px, float[] widths, float taper)
    {
        if (img == null || px == null || px.Count < 2 || widths == null) return;
        float total = 0f;
        for (int i = 0; i + 1 < px.Count; i++) total += Vector2.Distance(px[i], px[i + 1]);
        if (taper <= 0f)
        {
            for (int i = 0; i + 1 < px.Count && i < widths.Length; i++)
                MechaLineRaster.Segment(img, px[i], px[i + 1], widths[i]);
            return;
        }
        float run = 0f;
        for (int i = 0; i + 1 < px.Count && i < widths.Length; i++)
        {
            Vector2 a = px[i], b = px[i + 1];
            float len = Vector2.Distance(a, b);
            float step = Mathf.Max(0.5f, widths[i] * 0.5f);
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / step));
            for (int s = 0; s < steps; s++)
            {
                float t0 = (float)s / steps, t1 = (float)(s + 1) / steps;
                float mid = run + len * (t0 + t1) * 0.5f;
                float k = Mathf.Clamp01(Mathf.Min(mid, total - mid) / taper);
                MechaLineRaster.Segment(img, Vector2.Lerp(a, b, t0), Vector2.Lerp(a, b, t1), widths[i] * k);
            }
            run += len;
        }
    }

    /// <summary>Which corners carry an accent: both ends of each diagonal link (heavy diagonal),
    /// or the corners that turn toward +across (heavy one side).</summary>
    public static bool[] AccentFlags(List<Vector2> pts, int treatment)
    {
        int n = pts != null ? pts.Count : 0;
        var flags = new bool[n];
        for (int i = 1; i + 1 < n; i++)
        {
            if (treatment == MechaLineSettings.TreatHeavyDiagonal)
            {
                flags[i] = IsDiagonal(pts[i - 1], pts[i]) != IsDiagonal(pts[i], pts[i + 1]);
            }
            else if (treatment == MechaLineSettings.TreatHeavySide)
            {
                Vector2 d1 = pts[i] - pts[i - 1], d2 = pts[i + 1] - pts[i];
                flags[i] = d1.x * d2.y - d1.y * d2.x > 0.001f;
            }
        }
        return flags;
    }

    /// <summary>A bead at each flagged corner; with skipEnds the first and last points are left
    /// bare (their ends taper). Returns how many were drawn.</summary>
    public static int DrawAccents(MechaLineRaster.Image img, List<Vector2> px, bool[] flags, float hw, bool skipEnds)
    {
        if (img == null || px == null || flags == null) return 0;
        int count = 0;
        for (int i = 0; i < px.Count && i < flags.Length; i++)
        {
            if (!flags[i]) continue;
            if (skipEnds && (i == 0 || i == px.Count - 1)) continue;
            MechaLineRaster.Disc(img, px[i], hw);
            count++;
        }
        return count;
    }

    /// <summary>Y nubs: where a jog lands, the bundle's outer lines fork into a short 45-degree
    /// spur away from the bundle, kept inside the lane. Works in units, draws in texels.</summary>
    public static int DrawNubs(MechaLineRaster.Image img, List<Vector2> walk, List<Vector2> jogEnds, int lines,
        float spacing, float u, float hw, float laneLo, float laneHi)
    {
        if (img == null || jogEnds == null || jogEnds.Count == 0) return 0;
        int count = 0;
        float span = (lines - 1) * spacing * 0.5f;
        float spur = Mathf.Max(0.5f, spacing * 0.8f);
        for (int i = 0; i < jogEnds.Count; i++)
        {
            Vector2 p = jogEnds[i];
            for (int side = -1; side <= 1; side += 2)
            {
                float c = p.y + side * span;
                float tip = c + side * spur;
                if (tip < laneLo + 0.25f || tip > laneHi - 0.25f) continue;
                Vector2 from = new Vector2(p.x, c) * u;
                Vector2 to = new Vector2(p.x + spur, tip) * u;
                MechaLineRaster.Segment(img, from, to, hw * 0.8f);
                count++;
            }
        }
        return count;
    }
}
