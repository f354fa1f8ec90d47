using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Puts an image onto a fixed set of colors. Each pixel becomes its nearest palette color,
/// measured in RGB or in perceptual Lab; Dither spreads the error to the neighbours
/// (Floyd-Steinberg, optionally serpentine), Pattern adds an ordered 8x8 Bayer offset before the
/// match. Pixels below the alpha cutoff are left as they are; alpha is never changed.
/// </summary>
public class PaletteMatchQuantizer : MonoBehaviour
{
    public const int DitherNone = 0, DitherDiffuse = 1, DitherPattern = 2;

    /// <summary>0 matches in RGB, 1 in Lab (closer to how different two colors look).</summary>
    public int matchSpace = 1;
    /// <summary>Diffusion runs every other row right to left, which breaks up directional worms.</summary>
    public bool serpentine = true;
    /// <summary>Pixels whose alpha is below this (0..1) are not matched.</summary>
    public float alphaCutoff = 0.02f;
    /// <summary>How far (in 0..1 color units) the Pattern offset reaches at full strength.</summary>
    public float patternSpread = 0.25f;

    static readonly int[] Bayer8 =
    {
         0, 32,  8, 40,  2, 34, 10, 42,
        48, 16, 56, 24, 50, 18, 58, 26,
        12, 44,  4, 36, 14, 46,  6, 38,
        60, 28, 52, 20, 62, 30, 54, 22,
         3, 35, 11, 43,  1, 33,  9, 41,
        51, 19, 59, 27, 49, 17, 57, 25,
        15, 47,  7, 39, 13, 45,  5, 37,
        63, 31, 55, 23, 61, 29, 53, 21
    };

    Vector3[] keys = new Vector3[0];
    Color[] colors = new Color[0];

    /// <summary>The matched image (same size); src is not changed.</summary>
    public Color32[] Quantize(Color32[] src, int width, int height, IList<Color> palette, int ditherMode, float strength)
    {
        Color32[] dst = (Color32[])src.Clone();
        if (palette == null || palette.Count == 0 || src.Length != width * height) return dst;
        SetPalette(palette);
        strength = Mathf.Clamp01(strength);
        byte cutoff = (byte)Mathf.Clamp(Mathf.RoundToInt(alphaCutoff * 255f), 0, 255);

        if (ditherMode == DitherDiffuse && strength > 0f)
        {
            Vector3[] work = new Vector3[src.Length];
            for (int i = 0; i < src.Length; i++) work[i] = new Vector3(src[i].r, src[i].g, src[i].b) / 255f;
            for (int y = 0; y < height; y++)
            {
                bool reverse = serpentine && (y & 1) == 1;
                int step = reverse ? -1 : 1;
                for (int k = 0; k < width; k++)
                {
                    int x = reverse ? width - 1 - k : k;
                    int i = y * width + x;
                    if (src[i].a < cutoff) continue;
                    Vector3 want = Clamp(work[i]);
                    int best = Nearest(want);
                    Put(dst, i, best);
                    Vector3 got = new Vector3(colors[best].r, colors[best].g, colors[best].b);
                    Vector3 err = (want - got) * strength;
                    Spread(work, src, cutoff, width, height, x + step, y, err * (7f / 16f));
                    Spread(work, src, cutoff, width, height, x - step, y + 1, err * (3f / 16f));
                    Spread(work, src, cutoff, width, height, x, y + 1, err * (5f / 16f));
                    Spread(work, src, cutoff, width, height, x + step, y + 1, err * (1f / 16f));
                }
            }
            return dst;
        }

        float reach = ditherMode == DitherPattern ? patternSpread * strength : 0f;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = y * width + x;
                if (src[i].a < cutoff) continue;
                Vector3 want = new Vector3(src[i].r, src[i].g, src[i].b) / 255f;
                if (reach > 0f)
                {
                    float t = (Bayer8[(y & 7) * 8 + (x & 7)] + 0.5f) / 64f - 0.5f;
                    want = Clamp(want + Vector3.one * (t * reach));
                }
                Put(dst, i, Nearest(want));
            }
        }
        return dst;
    }

    /// <summary>Index of the palette color nearest to c, in the current match space; -1 for an empty palette.</summary>
    public int NearestIndex(Color c, IList<Color> palette)
    {
        if (palette == null || palette.Count == 0) return -1;
        SetPalette(palette);
        return Nearest(new Vector3(c.r, c.g, c.b));
    }

    void SetPalette(IList<Color> palette)
    {
        if (colors.Length != palette.Count) { colors = new Color[palette.Count]; keys = new Vector3[palette.Count]; }
        for (int i = 0; i < palette.Count; i++)
        {
            colors[i] = palette[i];
            keys[i] = Key(new Vector3(palette[i].r, palette[i].g, palette[i].b));
        }
    }

    int Nearest(Vector3 rgb)
    {
        Vector3 k = Key(rgb);
        int best = 0;
        float bestD = float.MaxValue;
        for (int i = 0; i < keys.Length; i++)
        {
            float d = (keys[i] - k).sqrMagnitude;
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    void Put(Color32[] dst, int i, int index)
    {
        Color32 c = colors[index];
        dst[i] = new Color32(c.r, c.g, c.b, dst[i].a);
    }

    static void Spread(Vector3[] work, Color32[] src, byte cutoff, int width, int height, int x, int y, Vector3 err)
    {
        if (x < 0 || x >= width || y < 0 || y >= height) return;
        int i = y * width + x;
        if (src[i].a < cutoff) return;
        work[i] += err;
    }

    static Vector3 Clamp(Vector3 v)
    {
        return new Vector3(Mathf.Clamp01(v.x), Mathf.Clamp01(v.y), Mathf.Clamp01(v.z));
    }

    Vector3 Key(Vector3 rgb)
    {
        return matchSpace == 1 ? ToLab(rgb) : rgb * 100f;
    }

    /// <summary>CIE L*a*b* (D65) of an sRGB color in 0..1.</summary>
    public static Vector3 ToLab(Vector3 rgb)
    {
        float r = Linear(rgb.x), g = Linear(rgb.y), b = Linear(rgb.z);
        float x = (0.4124f * r + 0.3576f * g + 0.1805f * b) / 0.95047f;
        float y = 0.2126f * r + 0.7152f * g + 0.0722f * b;
        float z = (0.0193f * r + 0.1192f * g + 0.9505f * b) / 1.08883f;
        float fx = F(x), fy = F(y), fz = F(z);
        return new Vector3(116f * fy - 16f, 500f * (fx - fy), 200f * (fy - fz));
    }

    static float Linear(float c)
    {
        return c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);
    }

    static float F(float t)
    {
        return t > 0.008856f ? Mathf.Pow(t, 1f / 3f) : 7.787f * t + 16f / 116f;
    }
}
