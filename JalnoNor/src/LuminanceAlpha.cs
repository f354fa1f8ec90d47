using UnityEngine;

/// <summary>
/// Turns an image into an alpha mask, using its brightness as the strength.
///
/// The strength is written into the alpha channel of a white texture, so the colour
/// chosen for the brush runs straight through it unchanged.
/// </summary>
public static class LuminanceAlpha
{
    /// <summary>Luminance of a pixel, 0 to 1.</summary>
    public static float Luma(Color32 c)
        => (c.r * 0.299f + c.g * 0.587f + c.b * 0.114f) / 255f;       // standard weights

    /// <summary>True if any pixel is meaningfully transparent.</summary>
    public static bool HasUsefulAlpha(Color32[] px)
    {
        if (px == null) return false;

        int transparent = 0;
        for (int i = 0; i < px.Length; i++)
        {
            // At least 17 pixels, or more than one in a thousand for large images, must be below
            // alpha 250, so a few antialiased edge pixels don't count as transparency.
            if (px[i].a < 250 && ++transparent > Mathf.Max(16, px.Length / 1000)) return true;
        }

        return false;
    }

    /// <summary>True when RGB carries no colour.</summary>
    public static bool IsGrayscale(Color32[] px)
    {
        if (px == null || px.Length == 0) return false;

        int colored = 0;
        int limit = Mathf.Max(32, px.Length / 100);
        for (int i = 0; i < px.Length; i++)
        {
            Color32 c = px[i];
            byte mx = c.r > c.g ? (c.r > c.b ? c.r : c.b) : (c.g > c.b ? c.g : c.b);
            byte mn = c.r < c.g ? (c.r < c.b ? c.r : c.b) : (c.g < c.b ? c.g : c.b);
            // A pixel counts as coloured when its channels differ by more than 10 of 255; more
            // than 1% of pixels, and never fewer than 33, must be coloured before the image is
            // rejected.
            if (mx - mn > 10 && ++colored > limit) return false;
        }
        return true;
    }

    /// <summary>Mean luma of the border ring; light border reads as a background.</summary>
    public static bool BorderIsLight(Color32[] px, int w, int h)
    {
        // Invalid input reports light, which makes BuildMaskAuto treat the mark as dark.
        if (px == null || w <= 0 || h <= 0) return true;

        // The ring is 1/32 of the shorter side and never less than one pixel; a 512 by 256 image
        // uses an 8-pixel border.
        int ring = Mathf.Max(1, Mathf.Min(w, h) / 32);
        double sum = 0; int n = 0;
        for (int y = 0; y < h; y++)
        {
            bool rowEdge = y < ring || y >= h - ring;
            for (int x = 0; x < w; x++)
            {
                // Interior pixels are skipped, so only the edge ring contributes to the mean.
                if (!rowEdge && x >= ring && x < w - ring) continue;
                sum += Luma(px[y * w + x]);
                n++;
            }
        }
        return n == 0 || (sum / n) > 0.5;
    }

    /// <summary>
    /// Reads a texture into a CPU array. The texture is blitted into an uncompressed
    /// ARGB32 render texture and read back from there, so compressed or non-readable
    /// textures work too.
    /// </summary>
    public static Color32[] ReadPixels(Texture2D src, out int w, out int h)
    {
        w = h = 0;
        if (src == null) return null;

        w = Mathf.Max(1, src.width); h = Mathf.Max(1, src.height);

        // Route through an uncompressed colour RenderTexture.
        RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        // The previous active target is saved and restored so callers rendering elsewhere are not
        // left pointing at the temporary texture.
        RenderTexture prev = RenderTexture.active;
        Graphics.Blit(src, rt);
        RenderTexture.active = rt;
        Texture2D readback = new Texture2D(w, h, TextureFormat.RGBA32, false);
        readback.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        readback.Apply(false);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        Color32[] px = readback.GetPixels32();
        // The readback texture exists only to copy pixels out and is destroyed here; the returned
        // array is independent of it.
        Object.Destroy(readback);
        return px;
    }

    /// <summary>
    /// True for an opaque image whose RGB carries no colour, such as a grayscale brush tip
    /// that keeps its shape in brightness rather than in alpha.
    /// </summary>
    public static bool LooksLikeGrayscaleBrush(Color32[] px)
    {
        if (px == null || px.Length == 0) return false;
        return !HasUsefulAlpha(px) && IsGrayscale(px);
    }

    /// <summary>
    /// Builds the mask into a new texture. The strength is the luma (inverted when the
    /// mark is dark) times the source alpha, so a transparent background stays empty.
    /// </summary>
    public static Texture2D BuildMask(Texture2D src, bool markIsDark, string name)
    {
        int w, h;
        Color32[] px = ReadPixels(src, out w, out h);
        return BuildMask(px, w, h, markIsDark, name);
    }

    public static Texture2D BuildMask(Color32[] px, int w, int h, bool markIsDark, string name)
    {
        if (px == null || w <= 0 || h <= 0) return null;

        // The pixel array is rewritten in place, so callers must not reuse px afterwards as the
        // source image.
        for (int i = 0; i < px.Length; i++)
        {
            Color32 c = px[i];
            float strength = Luma(c);
            if (markIsDark) strength = 1f - strength;
            // Multiplying by the source alpha keeps transparent areas empty even when the mark is
            // inverted.
            strength *= c.a / 255f;

            // White RGB, strength in alpha.
            px[i] = new Color32(255, 255, 255, (byte)Mathf.Clamp(Mathf.RoundToInt(strength * 255f), 0, 255));
        }

        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.SetPixels32(px);
        tex.Apply(false);
        tex.name = string.IsNullOrEmpty(name) ? "AlphaBrush" : name;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;        // mipping is pointless at dab size
        return tex;
    }

    /// <summary>Builds the mask, taking a light border to mean the mark is dark.</summary>
    public static Texture2D BuildMaskAuto(Texture2D src, string name)
    {
        int w, h;
        Color32[] px = ReadPixels(src, out w, out h);
        if (px == null) return null;

        // A light border means a light background, so the mark is dark and the luma is inverted.
        bool darkMark = BorderIsLight(px, w, h);
        return BuildMask(px, w, h, darkMark, name);
    }
}
