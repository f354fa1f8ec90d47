using UnityEngine;

/// <summary>
/// How much luminance variation a billboard capture contains, 0..~0.3.
/// Near zero means the capture is one flat colour - clay mode, a flat material region,
/// or an HDRI with no grid. That gives the AI brush almost nothing to work with.
///
/// A mask passed to the SECOND overload limits the spread to the pixels the mask marks:
/// a pixel counts when its summed RGB is at least 12. Without a mask, or with one of a
/// different size, the whole capture counts.
/// </summary>
public static class CaptureFlatness
{
    /// <summary>
    /// Whole-texture spread, sampling every step-th pixel so at most about 16k are read; a
    /// 1024x1024 capture gives step 64.
    /// </summary>
    public static float LuminanceSpread(Texture2D tex)
    {
        if (tex == null) return 0f;
        Color32[] px = tex.GetPixels32();
        if (px == null || px.Length == 0) return 0f;
        // Sample at most about 16k pixels rather than the whole texture.
        int step = Mathf.Max(1, px.Length / 16384);
        // If the capture has alpha at all, skip the empty border around the subject - the
        // bounding box is mostly transparent, and that variation is empty space, not surface.
        bool masked = false;
        for (int i = 0; i < px.Length; i += step)
        {
            if (px[i].a < 250) { masked = true; break; }
        }
        double sum = 0, sumSq = 0;
        int n = 0;
        for (int i = 0; i < px.Length; i += step)
        {
            Color32 c = px[i];
            if (masked && c.a < 128) continue;
            double lum = (0.2126 * c.r + 0.7152 * c.g + 0.0722 * c.b) / 255.0;
            sum += lum; sumSq += lum * lum; n++;
        }
        // Fewer than 16 counted samples is too few to judge, so it reads as flat rather than as a
        // noisy number.
        if (n < 16) return 0f;
        double mean = sum / n;
        // Population variance as E[x²] - mean²; rounding can push it slightly below zero, hence
        // the guard on the next line.
        double variance = sumSq / n - mean * mean;
        return variance > 0 ? (float)System.Math.Sqrt(variance) : 0f;
    }

    /// <summary>
    /// Mask that is null or a different size falls back to the alpha-based overload.
    /// </summary>
    public static float LuminanceSpread(Texture2D tex, Texture2D mask)
    {
        if (tex == null) return 0f;
        if (mask == null || mask.width != tex.width || mask.height != tex.height) return LuminanceSpread(tex);
        Color32[] px = tex.GetPixels32();
        Color32[] mk = mask.GetPixels32();
        // Equal dimensions should give equal lengths; this guards the index into mk below anyway.
        if (px == null || px.Length == 0 || mk.Length != px.Length) return 0f;
        int step = Mathf.Max(1, px.Length / 16384);
        double sum = 0, sumSq = 0;
        int n = 0;
        for (int i = 0; i < px.Length; i += step)
        {
            Color32 m = mk[i];
            // Summed threshold: any noticeable tint in the mask counts as covered.
            if (m.r + m.g + m.b < 12) continue;
            Color32 c = px[i];
            double lum = (0.2126 * c.r + 0.7152 * c.g + 0.0722 * c.b) / 255.0;
            sum += lum; sumSq += lum * lum; n++;
        }
        if (n < 16) return 0f;
        double mean = sum / n;
        double variance = sumSq / n - mean * mean;
        return variance > 0 ? (float)System.Math.Sqrt(variance) : 0f;
    }
}
