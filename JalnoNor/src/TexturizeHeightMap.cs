using UnityEngine;

/// <summary>
/// A grey height map for Texturize: light raised, dark sunk, values 0..1 row by row (row 0 at
/// v = 0). Samples wrap, so a tileable map repeats seamlessly over a part.
/// </summary>
public class TexturizeHeightMap
{
    public string name;
    public int width;
    public int height;
    public float[] pixels;
    /// <summary>The lowest and highest value, after MeasureRange.</summary>
    public float minValue;
    public float maxValue;

    public TexturizeHeightMap(int width, int height, string name)
    {
        this.width = Mathf.Max(1, width);
        this.height = Mathf.Max(1, height);
        this.name = name ?? "";
        pixels = new float[this.width * this.height];
    }

    public bool Valid => pixels != null && pixels.Length == width * height && pixels.Length > 0;

    public void MeasureRange()
    {
        minValue = float.MaxValue;
        maxValue = float.MinValue;
        foreach (float v in pixels)
        {
            if (v < minValue) minValue = v;
            if (v > maxValue) maxValue = v;
        }
        if (pixels.Length == 0) minValue = maxValue = 0f;
    }

    /// <summary>The map's luminance (Rec. 709) from a readable texture; null when it cannot be read.</summary>
    public static TexturizeHeightMap FromTexture(Texture2D tex, string name)
    {
        if (tex == null || !tex.isReadable) return null;
        Color32[] px = tex.GetPixels32();
        var map = new TexturizeHeightMap(tex.width, tex.height, name);
        for (int i = 0; i < px.Length && i < map.pixels.Length; i++)
            map.pixels[i] = (0.2126f * px[i].r + 0.7152f * px[i].g + 0.0722f * px[i].b) / 255f;
        map.MeasureRange();
        return map;
    }

    /// <summary>Bilinear sample at (u, v), wrapping outside 0..1.</summary>
    public float Sample(float u, float v)
    {
        if (!Valid) return 0f;
        float x = (u - Mathf.Floor(u)) * width - 0.5f, y = (v - Mathf.Floor(v)) * height - 0.5f;
        int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
        float fx = x - x0, fy = y - y0;
        float a = At(x0, y0), b = At(x0 + 1, y0), c = At(x0, y0 + 1), d = At(x0 + 1, y0 + 1);
        return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
    }

    float At(int x, int y)
    {
        x %= width; if (x < 0) x += width;
        y %= height; if (y < 0) y += height;
        return pixels[y * width + x];
    }

    /// <summary>A copy blurred by a wrapping Gaussian of the given radius in pixels (radius 0 copies).</summary>
    public TexturizeHeightMap Blurred(int radius)
    {
        var o = new TexturizeHeightMap(width, height, name);
        System.Array.Copy(pixels, o.pixels, pixels.Length);
        if (radius > 0)
        {
            float sigma = radius / 2f;
            var k = new float[2 * radius + 1];
            float sum = 0f;
            for (int i = -radius; i <= radius; i++) sum += k[i + radius] = Mathf.Exp(-i * i / (2f * sigma * sigma));
            for (int i = 0; i < k.Length; i++) k[i] /= sum;
            var tmp = new float[pixels.Length];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    float s = 0f;
                    for (int i = -radius; i <= radius; i++) s += k[i + radius] * At(x + i, y);
                    tmp[y * width + x] = s;
                }
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    float s = 0f;
                    for (int i = -radius; i <= radius; i++)
                    {
                        int yy = (y + i) % height; if (yy < 0) yy += height;
                        s += k[i + radius] * tmp[yy * width + x];
                    }
                    o.pixels[y * width + x] = s;
                }
        }
        o.MeasureRange();
        return o;
    }

    /// <summary>A size-by-size grey preview, the range stretched so the relief reads.</summary>
    public Texture2D MakeThumbnail(int size)
    {
        size = Mathf.Max(1, size);
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        var px = new Color32[size * size];
        float range = maxValue - minValue;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float v = Sample((x + 0.5f) / size, (y + 0.5f) / size);
                byte g = (byte)Mathf.RoundToInt(Mathf.Clamp01(range > 1e-6f ? (v - minValue) / range : v) * 255f);
                px[y * size + x] = new Color32(g, g, g, 255);
            }
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }
}
