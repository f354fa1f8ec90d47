// TickMarksPattern.cs
// Builds a tick-marks pattern for a track: N graduation marks spread evenly from the
// track's start to its end, each Off (nothing drawn), Short (crosses a span you set) or
// Long (crosses the whole width). The result is a height map (128-centered) and a mask
// map of the same size.
using UnityEngine;
using PaintCore;

public static class TickMarksPattern
{
    // Cross-section resolution of the pattern. The along-length grows with the aspect;
    // beyond MaxAlong the cross-section narrows instead, down to MinAcross.
    public const int Across = 64;       // default cross-section height
    public const int MaxAlong = 16384;  // along-length cap; the cross-section narrows beyond it
    public const int MinAcross = 16;    // cross-section floor for very elongated lines

    // The key names everything that changes the pixels.
    public static string Key(RibbonPathData d)
    {
        if (d == null) return "";
        d.PadTicks();
        System.Text.StringBuilder sb = new System.Text.StringBuilder("ticks:");
        sb.Append(d.tickCount).Append(':');
        for (int k = 0; k < d.tickCount; k++) sb.Append(d.tickStates[k]);
        sb.Append(':').Append(Mathf.RoundToInt(d.tickShort * 1000f));
        sb.Append(':').Append(Mathf.RoundToInt(d.tickThickness * 1000f));
        sb.Append(':').Append(d.tickAlign);
        return sb.ToString();
    }

    public class Result
    {
        public int w, h;
        public Color32[] height, mask;
        public int drawn;                   // marks actually drawn (Off entries excluded)
        public int shortCount, longCount;
        public string problem = "";
    }

    public static Result Build(RibbonPathData d, float aspect)
    {
        Result r = new Result();
        if (d == null) { r.problem = "no track"; return r; }
        d.PadTicks();
        // Aspect is length over cross-section; clamping keeps the width below 16384 until the
        // narrowing step.
        aspect = Mathf.Clamp(aspect, 0.25f, 4000f);

        // Cap the long side at MaxAlong by narrowing the cross-section instead of
        // clamping w alone.
        int hgt = Across;
        int w = Mathf.RoundToInt(hgt * aspect);
        if (w > MaxAlong)
        {
            // Example: aspect 1000 gives 64 * 1000 = 64000 > 16384, so hgt = floor(16384 / 1000) =
            // 16 and w = 16000.
            hgt = Mathf.Max(MinAcross, Mathf.FloorToInt(MaxAlong / aspect));
            w = Mathf.Min(MaxAlong, Mathf.RoundToInt(hgt * aspect));
        }
        // Width is never below 8 pixels, even for the smallest aspect.
        w = Mathf.Max(8, w);
        r.w = w; r.h = hgt;

        float[] cov = new float[w * hgt];   // anti-aliased pen coverage (mask stamp)
        float[] prof = new float[w * hgt];  // rounded cross-section profile (height stamp)
        // The half thickness is at least 0.75 px, so a very thin tick still shows a visible line.
        float half = Mathf.Max(0.75f, Mathf.Clamp(d.tickThickness, 0.01f, 1f) * hgt * 0.5f);

        int cnt = Mathf.Clamp(d.tickCount, 1, 10);
        // Inset the first and last ticks by the pen's half thickness from the edges.
        float minCx = half + 1f, maxCx = w - half - 1f;
        // If the pattern is too narrow for the inset, every tick falls on the center.
        if (maxCx < minCx) { minCx = w * 0.5f; maxCx = w * 0.5f; }
        for (int k = 0; k < cnt; k++)
        {
            int st = d.tickStates[k];
            if (st == 0) continue;   // Off: no height, no color, no mask
            // Example: 3 ticks on w = 100 with half = 4 are placed at x = 5, 50 and 95.
            float cx = cnt == 1 ? w * 0.5f : Mathf.Lerp(minCx, maxCx, k / (float)(cnt - 1));
            float frac = st == 2 ? 1f : Mathf.Clamp(d.tickShort, 0.05f, 1f);
            float y0;
            float y1;
            // Center splits the gap evenly: frac 0.5 at hgt 64 spans 16..48. Edge starts at 0.
            if (d.tickAlign == 1) { y0 = (1f - frac) * 0.5f * hgt; y1 = (1f + frac) * 0.5f * hgt; }
            else { y0 = 0f; y1 = frac * hgt; }
            // An end that touches the pattern edge is drawn hard, so a Long tick reaches both
            // edges with no faded pixel.
            bool hardLow = y0 <= 0.01f;
            bool hardHigh = y1 >= hgt - 0.01f;
            Stroke(cov, prof, w, hgt, cx, half, y0, y1, hardLow, hardHigh);
            r.drawn++;
            if (st == 2) r.longCount++; else r.shortCount++;
        }

        r.height = new Color32[w * hgt];
        r.mask = new Color32[w * hgt];
        for (int i = 0; i < cov.Length; i++)
        {
            // Height is 128-centered and raised by the profile; the mask follows coverage.
            byte h = (byte)Mathf.Clamp((int)Mathf.Round(128f + 127f * prof[i]), 0, 255);
            byte m = (byte)Mathf.Clamp((int)Mathf.Round(255f * cov[i]), 0, 255);
            r.height[i] = new Color32(h, h, h, 255);
            r.mask[i] = new Color32(m, m, m, 255);
        }
        // A pattern with every tick Off is still returned at full size; the problem text marks it.
        if (r.drawn == 0) r.problem = "every tick is Off";
        return r;
    }

    // Anti-aliased bar across cross-section [cx - hw, cx + hw] and along [y0, y1]. Each
    // hard end (hardLow / hardHigh = true) fully covers its boundary pixel, so the bar
    // runs all the way to the pattern's edge; soft ends fade over the last pixel.
    static void Stroke(float[] cov, float[] prof, int W, int H, float cx, float hw, float y0, float y1, bool hardLow, bool hardHigh)
    {
        // The box is widened by 1.5 px in x and 1 px in y so the anti-aliased fringe is covered,
        // then clamped to the image.
        int px0 = Mathf.Max(0, Mathf.FloorToInt(cx - hw - 1.5f));
        int px1 = Mathf.Min(W - 1, Mathf.CeilToInt(cx + hw + 1.5f));
        int py0 = Mathf.Max(0, Mathf.FloorToInt(y0 - 1f));
        int py1 = Mathf.Min(H - 1, Mathf.CeilToInt(y1 + 1f));
        for (int py = py0; py <= py1; py++)
        {
            float cy = py + 0.5f;
            float gy = 1f;
            if (!hardLow) gy = Mathf.Min(gy, Mathf.Clamp01(cy - y0 + 0.5f));
            else if (cy < 0f) gy = 0f;
            if (!hardHigh) gy = Mathf.Min(gy, Mathf.Clamp01(y1 - cy + 0.5f));
            else if (cy > H) gy = 0f;
            if (gy <= 0f) continue;
            int off = py * W;
            for (int px = px0; px <= px1; px++)
            {
                float d = Mathf.Abs(px + 0.5f - cx);
                float gx = Mathf.Clamp01(hw + 0.5f - d);
                if (gx <= 0f) continue;
                float c = gx * gy;
                // The profile falls with the square of the distance from the center: 1 on the
                // center line, 0 at hw + 0.5.
                float t = d / Mathf.Max(0.5f, hw + 0.5f);
                float pr = Mathf.Clamp01(1f - t * t) * gy;  // rounded cross-section
                int idx = off + px;
                // Overlapping strokes keep the maximum, not a sum, so coverage and profile never
                // go above 1.
                if (c > cov[idx]) cov[idx] = c;
                if (pr > prof[idx]) prof[idx] = pr;
            }
        }
    }
}
