/*
 * Generates tileable material textures for cables (any kind other than 1) and pipes (kind 1) into
 * caller-supplied arrays of at least size² entries. For each texel, a pattern function produces a
 * colour, height, metal and smoothness value. A second pass turns the height field into a normal
 * map using wrap-around neighbours, so the output tiles seamlessly. FromImage fills the same
 * outputs from a source texture. Both methods return a mean roughness. Fbm and Noise are periodic
 * value noise, so every pattern wraps at u and v equal to 1.
 */
using UnityEngine;

public static class CablePattern
{
    /// <summary>
    /// Indexed by pattern number; Name clamps the index, so Name(0, 7) returns "Hazard" and Name(1,
    /// -2) returns "Painted".
    /// </summary>
    public static readonly string[] CableNames = { "Rubber", "Ribbed", "Braided", "Hazard" };
    public static readonly string[] PipeNames = { "Painted", "Brushed", "Rusty", "Banded" };

    public static string Name(int kind, int pattern)
    {
        string[] n = kind == 1 ? PipeNames : CableNames;
        return n[Mathf.Clamp(pattern, 0, n.Length - 1)];
    }

    public static float Make(int kind, int pattern, Color color, int size, Color32[] baseOut, Color32[] normalOut, Color32[] msOut)
    {
        // Sizes below 8 are raised to 8, so size 4 still needs 64-entry output arrays.
        int s = Mathf.Max(8, size);
        float[] h = new float[s * s];
        float av = 0f;
        Color c = color;
        for (int y = 0; y < s; y++)
            for (int x = 0; x < s; x++)
            {
                // Samples are taken at texel centres; at s = 8, x = 0 gives u = 0.0625.
                float u = (x + 0.5f) / s, v = (y + 0.5f) / s;
                Color col; float ht, m, sm;
                if (kind == 1) PipeTexel(pattern, c, u, v, out col, out ht, out m, out sm);
                else CableTexel(pattern, c, u, v, out col, out ht, out m, out sm);
                int i = y * s + x;
                h[i] = ht;
                baseOut[i] = new Color32(B(col.r), B(col.g), B(col.b), 255);
                // The mask packs metal into R and smoothness into A, with G and B left at zero.
                msOut[i] = new Color32(B(m), 0, 0, B(sm));
                // Accumulates roughness (1 − smoothness); the method returns the average over all
                // texels.
                av += 1f - sm;
            }
        // Neighbouring height differences shrink as resolution rises, so the strength is scaled by
        // s/256; ribbed cable (strength 5) gets 5 at s = 256 and 2.5 at s = 128.
        float nm = NormalStrength(kind, pattern) * s / 256f;
        for (int y = 0; y < s; y++)
            for (int x = 0; x < s; x++)
            {
                // Neighbour indices wrap around the edges, so the left neighbour of x = 0 is x = s
                // − 1, which keeps the normals continuous across tiles.
                float l = h[y * s + (x + s - 1) % s], r = h[y * s + (x + 1) % s];
                float d = h[((y + s - 1) % s) * s + (x)], up = h[((y + 1) % s) * s + (x)];
                // The normal comes from central differences of the heights and is remapped from
                // [−1, 1] to [0, 1] per channel.
                Vector3 nrm = new Vector3((l - r) * nm, (d - up) * nm, 1f).normalized;
                normalOut[y * s + x] = new Color32(B(nrm.x * 0.5f + 0.5f), B(nrm.y * 0.5f + 0.5f), B(nrm.z * 0.5f + 0.5f), 255);
            }
        return av / (s * s);
    }

    public static float FromImage(Texture2D src, int size, Color32[] baseOut, Color32[] normalOut, Color32[] msOut)
    {
        int s = Mathf.Max(8, size);
        float[] h = new float[s * s];
        // Repeat wrapping makes bilinear samples near the edges blend with the opposite side; the
        // original mode is restored afterwards.
        TextureWrapMode om = src.wrapMode;
        src.wrapMode = TextureWrapMode.Repeat;
        for (int y = 0; y < s; y++)
            for (int x = 0; x < s; x++)
            {
                Color c = src.GetPixelBilinear((x + 0.5f) / s, (y + 0.5f) / s);
                int i = y * s + x;
                baseOut[i] = new Color32(B(c.r), B(c.g), B(c.b), 255);
                // Height is taken from luminance using 0.3/0.59/0.11 channel weights.
                h[i] = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                // Smoothness is fixed at 0.45, which is why the method returns 0.55 as its mean
                // roughness.
                msOut[i] = new Color32(0, 0, 0, B(0.45f));
            }
        src.wrapMode = om;
        float nm = 2f * s / 256f;
        for (int y = 0; y < s; y++)
            for (int x = 0; x < s; x++)
            {
                float l = h[y * s + (x + s - 1) % s], r = h[y * s + (x + 1) % s];
                float d = h[((y + s - 1) % s) * s + x], up = h[((y + 1) % s) * s + x];
                Vector3 nrm = new Vector3((l - r) * nm, (d - up) * nm, 1f).normalized;
                normalOut[y * s + x] = new Color32(B(nrm.x * 0.5f + 0.5f), B(nrm.y * 0.5f + 0.5f), B(nrm.z * 0.5f + 0.5f), 255);
            }
        return 0.55f;
    }

    public static float NormalStrength(int kind, int pattern)
    {
        // Pipe strengths by pattern: rusty 3, brushed 0.6, others 0.8. Cable strengths: braided 4,
        // ribbed 5, others 1.
        if (kind == 1) return pattern == 2 ? 3f : pattern == 1 ? 0.6f : 0.8f;
        return pattern == 2 ? 4f : pattern == 1 ? 5f : 1f;
    }

    static void CableTexel(int pattern, Color c, float u, float v, out Color col, out float height, out float metal, out float smooth)
    {
        metal = 0f;
        float n = Fbm(u, v, 32, 32, 3, 17);
        switch (pattern)
        {
            default:
                col = c * (0.93f + 0.14f * (n - 0.5f));
                height = n; smooth = 0.32f;
                break;
            case 1:
            {
                // Twelve ribs run across v per tile; rib is 1 at t = 0 and 0 at t = 0.5.
                float t = Mathf.Repeat(v * 12f, 1f);
                float rib = 0.5f + 0.5f * Mathf.Cos(t * Mathf.PI * 2f);
                height = rib * 0.9f + n * 0.1f;
                col = c * (0.62f + 0.38f * rib + 0.05f * (n - 0.5f));
                smooth = 0.42f + 0.12f * rib;
                break;
            }
            case 2:
            {
                // Two diagonal strand families cross, and cell parity decides which one lies on
                // top, with the lower strand scaled to 0.55. At u = v = 0.1: a = 1.6 and b = 0, so
                // the parity is odd, over = 0, under = sin(0.6π) ≈ 0.951, and height ≈ 0.523.
                float a = u * 8f + v * 8f, b = u * 8f - v * 8f;
                float ka = Mathf.Repeat(a, 1f), kb = Mathf.Repeat(b, 1f);
                float ha = Mathf.Sin(ka * Mathf.PI), hb = Mathf.Sin(kb * Mathf.PI);
                int ia = Mathf.FloorToInt(a), ib = Mathf.FloorToInt(b);
                bool under = ((ia + ib) & 1) == 0;
                float over = under ? ha : hb, undr = under ? hb : ha;
                height = Mathf.Max(over, undr * 0.55f);
                float strand = Fbm(u * 2f, v * 2f, 64, 64, 2, 31);
                col = c * (0.45f + 0.55f * height) * (0.92f + 0.16f * strand);
                smooth = 0.30f + 0.25f * height;
                break;
            }
            case 3:
            {
                // Four diagonal stripes run per tile. d ranges over [0, 0.5], and band ramps from
                // 0 at d = 0.23 to 1 at d = 0.27.
                float d = Mathf.Abs(Mathf.Repeat((u + v) * 4f, 1f) - 0.5f);
                float band = Mathf.Clamp01((d - 0.23f) / 0.04f);
                Color yellow = new Color(0.04f, 0.04f, 0.045f, 1f);
                col = Color.Lerp(c, yellow, band) * (0.94f + 0.12f * (n - 0.5f));
                height = n * 0.3f;
                smooth = 0.5f;
                break;
            }
        }
        col.a = 1f;
    }

    static void PipeTexel(int pattern, Color c, float u, float v, out Color col, out float height, out float metal, out float smooth)
    {
        float n = Fbm(u, v, 48, 48, 2, 53);
        float m = Fbm(u, v, 4, 4, 3, 7);
        switch (pattern)
        {
            case 1:
            {
                // A frequency of 160 along u and 3 along v gives fine streaks that run along v.
                float s = Fbm(u, v, 160, 3, 2, 91);
                col = c * (0.80f + 0.30f * s + 0.06f * (m - 0.5f));
                height = s; metal = 1f; smooth = 0.62f + 0.18f * s;
                break;
            }
            case 2:
            {
                // Rust appears where broad noise exceeds 0.52 and is fully rusted above 0.64; the
                // paint smoothness of 0.5 drops toward 0.12 inside patches.
                float patch = Mathf.Clamp01((Fbm(u, v, 6, 6, 4, 13) - 0.52f) / 0.12f);
                float pit = Fbm(u, v, 40, 40, 2, 77);
                Color rust = Color.Lerp(new Color(0.30f, 0.12f, 0.05f, 1f), new Color(0.55f, 0.27f, 0.10f, 1f), pit);
                Color paint = c * (0.88f + 0.12f * m);
                col = Color.Lerp(paint, rust, patch);
                height = (1f - patch) * 0.6f + pit * 0.4f * patch;
                metal = 0f;
                smooth = Mathf.Lerp(0.50f, 0.12f, patch);
                break;
            }
            case 3:
            {
                // A base colour with luminance above 0.45 gets the dark band; darker bases get the
                // light one.
                Color band = c.r * 0.30f + c.g * 0.59f + c.b * 0.11f > 0.45f ? new Color(0.08f, 0.08f, 0.09f, 1f) : new Color(0.92f, 0.78f, 0.12f, 1f);
                // The band is centred on v = 0.5: bd is 1 for d ≤ 0.08 and 0 for d ≥ 0.09. The
                // outline peaks at d = 0.09 and fades by ±0.006.
                float d = Mathf.Abs(v - 0.5f), bd = Mathf.Clamp01((0.09f - d) / 0.010f);
                float outline = Mathf.Clamp01(1f - Mathf.Abs(d - 0.090f) / 0.006f);
                col = Color.Lerp(c * (0.9f + 0.1f * m), band, bd);
                height = n * 0.4f + bd * 0.3f + outline * 0.2f; metal = 0f;
                smooth = Mathf.Lerp(0.55f, 0.35f, bd);
                break;
            }
            default:
                col = c * (0.9f + 0.12f * m + 0.04f * (n - 0.5f));
                height = n; metal = 0f; smooth = 0.55f;
                break;
        }
        col.a = 1f;
    }

    /// <summary>
    /// Clamps to [0, 1], then scales and rounds; 0.45 becomes 115.
    /// </summary>
    static byte B(float f) { return (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255f); }

    /// <summary>
    /// Each octave doubles both integer periods and halves the amplitude, so every octave still
    /// wraps at 1. The sum is divided by the total weight (0.875 for three octaves) to stay in [0,
    /// 1], and zero octaves returns 0.
    /// </summary>
    public static float Fbm(float u, float v, int px, int py, int octaves, int seed)
    {
        float sum = 0f, amp = 0.5f, tot = 0f;
        int kx = Mathf.Max(1, px), ky = Mathf.Max(1, py);
        for (int o = 0; o < octaves; o++)
        {
            sum += amp * Noise(u * kx, v * ky, kx, ky, seed + o * 101);
            tot += amp;
            amp *= 0.5f;
            kx *= 2; ky *= 2;
        }
        return tot > 0f ? sum / tot : 0f;
    }

    /// <summary>
    /// Lattice corners are wrapped modulo px and py, which makes the noise periodic; smoothstep
    /// weights remove the creases bilinear blending would leave at cell edges.
    /// </summary>
    public static float Noise(float x, float y, int px, int py, int seed)
    {
        int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
        float fx = x - x0, fy = y - y0;
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        int ax = Mod(x0, px), bx = Mod(x0 + 1, px), ay = Mod(y0, py), by = Mod(y0 + 1, py);
        float h00 = Hash01(ax, ay, seed), h10 = Hash01(bx, ay, seed);
        float h01 = Hash01(ax, by, seed), h11 = Hash01(bx, by, seed);
        return Mathf.Lerp(Mathf.Lerp(h00, h10, fx), Mathf.Lerp(h01, h11, fx), fy);
    }

    /// <summary>
    /// Always returns a non-negative result, so Mod(−1, 32) = 31, where plain % would give −1.
    /// </summary>
    static int Mod(int a, int m) { int r = a % m; return r < 0 ? r + m : r; }

    static float Hash01(int x, int y, int seed)
    {
        // Relies on unchecked int overflow wrapping. Masking to 24 bits before dividing by
        // 16777215 yields a value in [0, 1].
        int h = x * 374761393 + y * 668265263 + seed * 2147483647;
        h = (h ^ (int)((uint)h >> 13)) * 1274126177;
        h = (h ^ (int)((uint)h >> 16)) & 0xFFFFFF;
        return h / 16777215f;
    }
}
