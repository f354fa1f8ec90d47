using System;
using UnityEngine;

// Noise primitives for the Terrain water material.
//
// Everything here is a position-indexed scalar function over a repeat domain, computed on the CPU once and baked into a texture.
//
// The ripple normal map is derived from a height field by central differences, so it tiles as seamlessly as the field does.
public static class TerrainWaterNoise
{
    public const int Size = 256;

    // Tangent-space normal map: R = +x, G = +y, B = z, which is what UnpackNormal reads.
    public static Texture2D RippleNormalMap()
    {
        // base period 4: the field repeats exactly once across the texture, so the tile is seamless.
        float[] h = HeightField(Size, 11, basePeriod: 4, octaves: 4, gain: 0.5f);
        Color32[] px = new Color32[Size * Size];
        // Normal scale lifted so the ripples read as a surface rather than as a flat specular smear.
        float ns = 3f;
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                // Neighbour indices wrap modulo Size, so edge texels read across the seam and the
                // normal map tiles like the field. For example, at x = 0 the left sample is column
                // 255.
                float l = h[y * Size + (x - 1 + Size) % Size];
                float r = h[y * Size + (x + 1) % Size];
                float b = h[((y - 1 + Size) % Size) * Size + x];
                float t = h[((y + 1) % Size) * Size + x];

                // The height slopes downhill toward +x and +y give the normal a positive x and y
                // tilt. Raising ns steepens that tilt before normalising.
                float nx = (l - r) * ns;
                float ny = (b - t) * ns;
                float nz = 1f;
                float len = Mathf.Sqrt(nx * nx + ny * ny + nz * nz);
                nx /= len; ny /= len; nz /= len;

                // Each component is mapped from [-1, 1] to [0, 1]. A flat texel (0, 0, 1) stores
                // as (128, 128, 255).
                px[y * Size + x] = new Color32(
                    ToByte(nx * 0.5f + 0.5f),
                    ToByte(ny * 0.5f + 0.5f),
                    ToByte(nz * 0.5f + 0.5f),
                    255);
            }
        }
        return MakeTexture(px, "Terrain Water Ripples");
    }

    // Linear greyscale foam mask.
    public static Texture2D FoamMap()
    {
        // Period 5 divides Size unevenly, but Perlin wraps lattice cells by period, so the field
        // still repeats exactly once across the texture.
        float[] h = HeightField(Size, 23, basePeriod: 5, octaves: 5, gain: 0.6f);
        Color32[] px = new Color32[Size * Size];
        for (int i = 0; i < px.Length; i++)
        {
            // The field is already normalised to [0, 1] by HeightField, so it maps straight to a
            // byte.
            byte g = ToByte(h[i]);
            px[i] = new Color32(g, g, g, 255);
        }
        return MakeTexture(px, "Terrain Water Foam");
    }

    static Texture2D MakeTexture(Color32[] px, string name)
    {
        // Linear, not sRGB: these hold shape data and normals, and an sRGB round trip would bend both.
        var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: true, linear: true) { name = name };
        // Both axes repeat.
        tex.wrapMode = TextureWrapMode.Repeat;
        // Trilinear filtering plus anisotropy keeps the repeat from shimmering at grazing angles
        // on flat water.
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Rounding to nearest, then clamping, means slightly out-of-range floats saturate instead of
    /// wrapping in the byte cast.
    /// </summary>
    static byte ToByte(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);

    // ------------------------------------------------------------------------------------------------------------------------------
    // Noise itself. Integer lattice coordinates are wrapped to the period, so the field is exactly periodic over Size.
    //
    // Changing the gradient table, the fade curve or the lacunarity changes the baked field the material was tuned against.
    static readonly int[] GradX = { 1, -1, 1, -1, 1, -1, 0, 0 };
    /// <summary>
    /// The eight gradients are four diagonals and four axis directions, selected by the low three
    /// bits of the hash.
    /// </summary>
    static readonly int[] GradY = { 1, 1, -1, -1, 0, 0, 1, -1 };

    public static int[] MakePerm(int seed)
    {
        // Seeded Fisher-Yates shuffle of 0..255 driven by a 32-bit LCG, duplicated to 512 entries so lookups need no wrap.
        int[] p = new int[Size];
        for (int i = 0; i < Size; i++) p[i] = i;
        unchecked
        {
            // The unchecked block lets the LCG multiply wrap mod 2^32, which the shuffle sequence
            // depends on.
            uint s = (uint)seed;
            for (int i = 255; i > 0; i--)
            {
                s = s * 1664525u + 1013904223u;
                // s / 2^32 lies in [0, 1), so j falls in 0..i inclusive, which is what an unbiased
                // Fisher-Yates step needs.
                int j = (int)Math.Floor(s / 4294967296.0 * (i + 1));
                (p[i], p[j]) = (p[j], p[i]);
            }
        }
        var perm = new int[512];
        for (int i = 0; i < 512; i++) perm[i] = p[i & 255];
        return perm;
    }

    static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

    static float Grad(int[] perm, int hx, int hy, float dx, float dy)
    {
        // perm[hx] is at most 255 and hy is at most 255, so the inner sum stays below 512. The
        // doubled table covers it without a wrap.
        int g = perm[perm[hx] + hy] & 7;
        return GradX[g] * dx + GradY[g] * dy;
    }

    public static float Perlin(int[] perm, float x, float y, int period)
    {
        float fx = Mathf.FloorToInt(x), fy = Mathf.FloorToInt(y);
        float dx = x - fx, dy = y - fy;
        // The double modulo also maps negative lattice coordinates into 0..period-1, so x1 wraps
        // back to 0 at the period boundary.
        int x0 = ((int)fx % period + period) % period, x1 = (x0 + 1) % period;
        int y0 = ((int)fy % period + period) % period, y1 = (y0 + 1) % period;
        // Masking to 255 keeps the hash in range when period exceeds 256. Periods above 256 would
        // then no longer repeat cleanly.
        x0 &= 255; x1 &= 255; y0 &= 255; y1 &= 255;

        float u = Fade(dx), v = Fade(dy);
        float a = Grad(perm, x0, y0, dx, dy);
        float b = Grad(perm, x1, y0, dx - 1f, dy);
        float c = Grad(perm, x0, y1, dx, dy - 1f);
        float d = Grad(perm, x1, y1, dx - 1f, dy - 1f);
        float ab = a + (b - a) * u;
        float cd = c + (d - c) * u;
        return ab + (cd - ab) * v;
    }

    // period scales with lacunarity per octave so every octave stays phase-aligned with the texture's repeat.
    public static float Fbm(int[] perm, float x, float y, int period, int octaves, float lacunarity, float gain)
    {
        float sum = 0f, amp = 1f, norm = 0f;
        int p = period;
        for (int i = 0; i < octaves; i++)
        {
            sum += Perlin(perm, x, y, p) * amp;
            norm += amp;
            amp *= gain;
            x *= lacunarity; y *= lacunarity;
            // With lacunarity 2 the period doubles each octave, for example 4, 8, 16, 32. A
            // non-integer lacunarity would be rounded here and break phase alignment.
            p = Mathf.RoundToInt(p * lacunarity);
        }
        // Dividing by the summed amplitudes keeps the result within single-octave range whatever
        // gain and octaves are.
        return sum / norm;
    }

    // Normalized height field over a `size` x `size` grid, periodic both ways at `basePeriod`.
    public static float[] HeightField(int size, int seed, int basePeriod, int octaves, float gain)
    {
        int[] perm = MakePerm(seed);
        var h = new float[size * size];
        // scale maps Size texels onto basePeriod lattice cells. With basePeriod 4 that is 64
        // texels per cell.
        float scale = (float)basePeriod / size;
        float min = float.MaxValue, max = float.MinValue;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float v = Fbm(perm, x * scale, y * scale, basePeriod, octaves, 2f, gain);
                h[y * size + x] = v;
                if (v < min) min = v;
                if (v > max) max = v;
            }

        // The floor on the range avoids division by zero for a constant field. Such a field
        // normalises to all zeros.
        float range = Mathf.Max(1e-6f, max - min);
        for (int i = 0; i < h.Length; i++) h[i] = (h[i] - min) / range;
        return h;
    }
}
