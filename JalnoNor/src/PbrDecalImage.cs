using UnityEngine;

// Pure pixel math for the library's import path, kept free of textures so it can be tested on its
// own. A source image bigger than the resolution limit is box-shrunk: colour weighted by alpha,
// normals averaged as vectors.
public static class PbrDecalImage
{
    // Source-image kind. Color weights each pixel by its alpha (a soft outline fades to edge color
    // instead of dragging to black), Normal averages the decoded vectors and renormalizes, Gray is a
    // plain box mean.
    public enum Kind { Color, Normal, Gray }

    // Largest size for which width and height both fit maxSide, rounded and clamped so an extreme
    // aspect ratio still keeps at least one texel.
    public static void FitSize(int cw, int ch, int maxSide, out int dw, out int dh)
    {
        int peak = Mathf.Max(cw, ch);
        // A maxSide of zero or less means no limit, and so does an image that already fits.
        if (maxSide <= 0 || peak <= maxSide)
        {
            dw = cw; dh = ch; return;
        }
        // For example, 4000x100 with maxSide 512 gives 512x13. A 10000x1 image would round its
        // height to 0, which Max raises to 1.
        float scale = (float)maxSide / peak;
        dw = Mathf.Max(1, Mathf.RoundToInt(cw * scale));
        dh = Mathf.Max(1, Mathf.RoundToInt(ch * scale));
    }

    // Box-filter the cw x ch region at (cx, cy) of a source image with row width sw
    // down to dw x dh.
    public static Color32[] Shrink(Color32[] src, int sw, int cx, int cy, int cw, int ch, int dw, int dh, Kind kind)
    {
        Color32[] dst = new Color32[dw * dh];
        for (int y = 0; y < dh; y++)
        {
            // The multiplication is done in long so that y·ch cannot overflow int on large images.
            int y0 = cy + (int)((long)y * ch / dh);
            int y1 = cy + (int)((long)(y + 1) * ch / dh);
            // When upscaling, or when a span rounds to zero, each output texel still takes at
            // least one source pixel.
            if (y1 <= y0) y1 = y0 + 1;
            for (int x = 0; x < dw; x++)
            {
                int x0 = cx + (int)((long)x * cw / dw);
                int x1 = cx + (int)((long)(x + 1) * cw / dw);
                if (x1 <= x0) x1 = x0 + 1;
                dst[y * dw + x] = Average(src, sw, x0, y0, x1, y1, kind);
            }
        }
        return dst;
    }

    // Mean of the rect [x0, x1) x [y0, y1) according to the kind.
    static Color32 Average(Color32[] src, int sw, int x0, int y0, int x1, int y1, Kind kind)
    {
        float r = 0, g = 0, b = 0, a = 0;
        int count = 0;
        for (int y = y0; y < y1; y++)
        {
            int row = y * sw;
            for (int x = x0; x < x1; x++)
            {
                Color32 p = src[row + x];
                count++;
                if (kind == Kind.Color)
                {
                    float alpha = p.a;
                    // Colour is weighted by alpha, so fully transparent pixels add nothing to rgb
                    // and the result is straight-alpha colour.
                    r += p.r * alpha; g += p.g * alpha; b += p.b * alpha; a += alpha;
                }
                else if (kind == Kind.Normal)
                {
                    // Each channel is decoded from [0,255] to [-1,1] first, so vectors add
                    // correctly before they are renormalized.
                    r += p.r / 127.5f - 1f; g += p.g / 127.5f - 1f; b += p.b / 127.5f - 1f;
                }
                else
                {
                    r += p.r; g += p.g; b += p.b; a += p.a;
                }
            }
        }
        if (count == 0) return new Color32(0, 0, 0, 0);
        if (kind == Kind.Color)
        {
            if (a <= 0f) return new Color32(0, 0, 0, 0);       // fully transparent region: no straight rgb exists
            return new Color32(
                 B(r / a),
                 B(g / a),
                 B(b / a), 
                 B(a / count));
        }
        if (kind == Kind.Normal)
        {
            Vector3 n = new Vector3(r, g, b);
            if (n.sqrMagnitude < 1e-8f) n = new Vector3(0, 0, 1);  // opposing normals cancel out: fall back to flat
            n.Normalize();
            return new Color32(B((n.x + 1f) * 127.5f), B((n.y + 1f) * 127.5f), B((n.z + 1f) * 127.5f), 255);
        }
        return new Color32(B(r / count), B(g / count), B(b / count), B(a / count));
    }

    static byte B(float v)
    {
        if (v <= 0f) return 0;
        if (v >= 255f) return 255;
        // Values are rounded half up after clamping, so 127.5 becomes 128.
        return (byte)(v + 0.5f);
    }

    // Bounds of pixels more opaque than `threshold`, expanded by `pad` texels and clamped to the
    // image — false with the full rect when nothing qualifies (fully transparent image).
    public static bool AlphaBounds(Color32[] px, int w, int h, byte threshold, int pad,
                                   out int cx, out int cy, out int cw, out int ch)
    {
        int minX = w, minY = h, maxX = -1, maxY = -1;
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                // Only alpha strictly above the threshold counts, so a threshold of 0 keeps every
                // pixel that is not fully transparent.
                if (px[row + x].a <= threshold) continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }
        if (maxX < 0)
        {
            // maxX is still -1 here, which means no pixel qualified.
            cx = 0; cy = 0; cw = w; ch = h; return false;
        }
        minX = Mathf.Max(0, minX - pad); minY = Mathf.Max(0, minY - pad);
        maxX = Mathf.Min(w - 1, maxX + pad); maxY = Mathf.Min(h - 1, maxY + pad);
        cx = minX; cy = minY; cw = maxX - minX + 1; ch = maxY - minY + 1;
        return true;
    }

    public static void AlphaRange(Color32[] px, out byte min, out byte max)
    {
        min = 255; max = 0;
        for (int i = 0; i < px.Length; i++)
        {
            byte a = px[i].a;
            if (a < min) min = a;
            if (a > max) max = a;
        }
    }

    public static bool IsUniformRgb(Color32[] px, int tol)
    {
        if (px.Length == 0) return true;
        Color32 first = px[0];
        for (int i = 1; i < px.Length; i++)
        {
            Color32 p = px[i];
            // Only rgb is compared, and alpha is ignored. An empty array counts as uniform.
            if (Mathf.Abs(p.r - first.r) > tol || Mathf.Abs(p.g - first.g) > tol || Mathf.Abs(p.b - first.b) > tol)
                return false;
        }
        return true;
    }

    // Alpha-only import: the data lives in alpha; it is copied into an opaque grayscale image.
    public static Color32[] AlphaToGray(Color32[] px)
    {
        Color32[] gray = new Color32[px.Length];
        for (int i = 0; i < px.Length; i++)
        {
            byte a = px[i].a;
            gray[i] = new Color32(a, a, a, 255);
        }
        return gray;
    }

    // Fresh RGBA32 texture without mipmaps from finished pixels; `linear` selects linear color space.
    public static Texture2D ToTexture(Color32[] px, int w, int h, bool linear, string name)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, linear) { name = name };
        tex.SetPixels32(px);
        // The texture is left readable (makeNoLongerReadable is false), so Read can call
        // GetPixels32 on it afterwards.
        tex.Apply(false, false);
        return tex;
    }

    // Readback of a texture's pixels; null when the texture is missing or cannot be read.
    public static Color32[] Read(Texture2D t)
    {
        if (t == null) return null;
        // GetPixels32 throws when the texture is not CPU-readable or its format cannot be read
        // back. That case is logged and returned as null.
        try { return t.GetPixels32(); }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[PbrDecalExport] Could not read {t.name}: {e.Message}");
            return null;
        }
    }
}
