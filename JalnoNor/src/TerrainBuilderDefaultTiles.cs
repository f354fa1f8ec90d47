/*
 * Generates the default tileable terrain textures: slot 1 dirt, 2 snow, 3 rock, and any other slot
 * grass. Make picks a palette, speckle rate and noise frequency for the slot. It fills pixels from
 * periodic fractal value noise so the texture wraps without seams, then adds per-pixel jitter and
 * speckles from TerrainBuilderNoise.Hash and uploads the result as a Repeat-wrapped texture.
 * PeriodicFbm sums octaves of PeriodicValue, whose lattice indices wrap with Mod so the noise
 * repeats exactly once across u and v in 0..1.
 */
using UnityEngine;

public static class TerrainBuilderDefaultTiles
{
    public static string SlotDefaultName(int slot)
    {
        switch (slot)
        {
            case 1: return "Dirt";
            case 2: return "Snow";
            case 3: return "Rock";
            default: return "Grass";
        }
    }

    public static Texture2D Make(int slot, int size)
    {
        // Limits the texture edge to 16..1024 pixels; for example, a request of 2000 yields 1024.
        size = Mathf.Clamp(size, 16, 1024);

        Color dark;
        Color mid;
        Color light;
        float speckle;
        float cycles;

        switch (slot)
        {
            case 1:
                dark = new Color(0.42f, 0.33f, 0.23f);
                mid = new Color(0.30f, 0.23f, 0.16f);
                light = new Color(0.55f, 0.46f, 0.34f);
                speckle = 0.04f;
                cycles = 6f;
                break;
            case 2:
                dark = new Color(0.90f, 0.92f, 0.95f);
                mid = new Color(0.74f, 0.79f, 0.86f);
                light = new Color(0.98f, 0.98f, 1.00f);
                speckle = 0.005f;
                cycles = 3f;
                break;
            case 3:
                dark = new Color(0.43f, 0.42f, 0.40f);
                mid = new Color(0.26f, 0.26f, 0.26f);
                light = new Color(0.58f, 0.57f, 0.54f);
                speckle = 0.02f;
                cycles = 5f;
                break;
            default:
                dark = new Color(0.29f, 0.40f, 0.17f);
                mid = new Color(0.18f, 0.27f, 0.10f);
                light = new Color(0.42f, 0.52f, 0.23f);
                speckle = 0.06f;
                cycles = 7f;
                break;
        }

        // Each slot gets its own seed (slot 1 gives 937), and the jitter and speckle hashes use
        // offsets from it.
        int seed = 900 + slot * 37;

        Color32[] px = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float u = (float)x / size;
                float v = (float)y / size;

                float n = PeriodicFbm(u, v, cycles, 4, seed);
                // Maps noise from about -1..1 to h in 0..1. Below 0.5 the colour blends mid toward
                // dark, and above it blends dark toward light, so dark is the colour at h = 0.5.
                // For example, h = 0.25 lands halfway between mid and dark.
                float h = 0.5f + 0.5f * n;
                Color col = h < 0.5f ? Color.Lerp(mid, dark, h * 2f) : Color.Lerp(dark, light, (h - 0.5f) * 2f);

                if (slot == 3)
                {
                    // Rock gets 9 noise-warped bands per tile, a whole number so the pattern still
                    // wraps. Only where the sine exceeds 0.75 is the colour pulled toward mid,
                    // with a weight of at most 0.55.
                    float streak = Mathf.Sin((v + n * 0.08f) * Mathf.PI * 2f * 9f);
                    col = Color.Lerp(col, mid, Mathf.Clamp01(streak - 0.75f) * 2.2f);
                }

                float jitter = (TerrainBuilderNoise.Hash(x, y, seed + 3) * 2f - 1f) * 0.035f;
                col.r += jitter;
                col.g += jitter;
                col.b += jitter;

                // Hashing x>>1 and y>>1 makes each speckle a 2x2 pixel block; a larger speckle
                // value lets more blocks pass.
                if (TerrainBuilderNoise.Hash(x >> 1, y >> 1, seed + 5) < speckle)
                {
                    float boost = TerrainBuilderNoise.Hash(x >> 1, y >> 1, seed + 6) < 0.5f ? -0.08f : 0.08f;
                    col.r += boost;
                    col.g += boost;
                    col.b += boost;
                }

                // B clamps because jitter and speckle can push channels outside 0..1.
                px[y * size + x] = new Color32(B(col.r), B(col.g), B(col.b), 255);
            }
        }

        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.name = "Terrain Tile " + SlotDefaultName(slot);
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        tex.SetPixels32(px);
        tex.Apply(false);
        return tex;
    }

    /// <summary>
    /// Value noise: the four corner hashes are blended with smoothstep weights. Corner indices wrap
    /// modulo the period, so with period 7 and x = 6.5 the right corner wraps to 0 and the right
    /// edge matches the left.
    /// </summary>
    public static float PeriodicValue(float x, float y, int period, int seed)
    {
        int x0 = Mathf.FloorToInt(x);
        int y0 = Mathf.FloorToInt(y);
        float fx = x - x0;
        float fy = y - y0;

        float ux = fx * fx * (3f - 2f * fx);
        float uy = fy * fy * (3f - 2f * fy);

        int p = Mathf.Max(1, period);

        int ix0 = Mod(x0, p);
        int ix1 = Mod(x0 + 1, p);
        int iy0 = Mod(y0, p);
        int iy1 = Mod(y0 + 1, p);

        float v00 = TerrainBuilderNoise.Hash(ix0, iy0, seed);
        float v10 = TerrainBuilderNoise.Hash(ix1, iy0, seed);
        float v01 = TerrainBuilderNoise.Hash(ix0, iy1, seed);
        float v11 = TerrainBuilderNoise.Hash(ix1, iy1, seed);

        float a = v00 + (v10 - v00) * ux;
        float b = v01 + (v11 - v01) * ux;
        return a + (b - a) * uy;
    }

    /// <summary>
    /// Frequency starts at the rounded cycle count, at least 1, and doubles each octave while the
    /// amplitude halves. Each octave's period equals its frequency, so u in 0..1 covers whole
    /// periods and stays seamless. The sum is divided by the total amplitude (1.875 for 4 octaves)
    /// to stay within -1..1.
    /// </summary>
    public static float PeriodicFbm(float u, float v, float cycles, int octaves, int seed)
    {
        float sum = 0f;
        float amp = 1f;
        float max = 0f;
        int freq = Mathf.Max(1, Mathf.RoundToInt(cycles));

        for (int q = 0; q < octaves; q++)
        {
            sum += (PeriodicValue(u * freq, v * freq, freq, seed + q * 101) * 2f - 1f) * amp;
            max += amp;
            amp *= 0.5f;
            freq *= 2;
        }

        return max > 0f ? sum / max : 0f;
    }

    /// <summary>
    /// C# % keeps the dividend's sign, so -1 % 7 is -1; adding p gives 6.
    /// </summary>
    static int Mod(int a, int p)
    {
        int r = a % p;
        return r < 0 ? r + p : r;
    }

    static byte B(float v)
    {
        return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
    }
}
