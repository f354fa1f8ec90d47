using UnityEngine;

/// <summary>Deterministic value noise for TerrainBuilder's hills.
/// Lattice values hashed, bilinearly blended with a quintic fade.</summary>
public static class TerrainBuilderNoise
{
    /// <summary>One lattice value in [0,1]. Pure integer hashing, so the same seed always gives the same hill.</summary>
    public static float Hash(int x, int y, int seed)
    {
        unchecked
        {
            // Unchecked wraparound is part of the hash; with overflow checking turned on, these
            // products would throw.
            int h = x * 374761393 + y * 668265263 + seed * -2048144777;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            h = h ^ (int)((uint)h >> 16);
            // The low 24 bits over 2^24-1 give a value from 0 to 1 inclusive that a float holds
            // exactly.
            return (h & 0xFFFFFF) / 16777215f;
        }
    }

    public static float Value(float x, float y, int seed)
    {
        int ix = Mathf.FloorToInt(x);
        int iy = Mathf.FloorToInt(y);
        float fx = x - ix;
        float fy = y - iy;

        // Perlin's fade, so rises and falls have no visible corner at the lattice line.
        float u = fx * fx * fx * (fx * (fx * 6f - 15f) + 10f);
        float v = fy * fy * fy * (fy * (fy * 6f - 15f) + 10f);

        float a = Hash(ix, iy, seed);
        float b = Hash(ix + 1, iy, seed);
        float c = Hash(ix, iy + 1, seed);
        float d = Hash(ix + 1, iy + 1, seed);

        float ab = a + (b - a) * u;
        float cd = c + (d - c) * u;
        return ab + (cd - ab) * v;
    }

    /// <summary>Fractal noise in [-1,1]: octaves summed, each half the amplitude and double the frequency.</summary>
    public static float Fbm(float x, float y, int octaves, int seed)
    {
        float sum = 0f;
        float amp = 1f;
        float norm = 0f;
        for (int o = 0; o < octaves; o++)
        {
            // Each octave offsets the seed by 101 so its lattice differs; the value is remapped
            // from [0,1] to [-1,1].
            sum += (Value(x, y, seed + o * 101) * 2f - 1f) * amp;
            norm += amp;
            amp *= 0.5f;
            // Using 2.03 instead of exactly 2, plus an offset, keeps octave lattice lines from
            // lining up.
            x = x * 2.03f + 17.1f;
            y = y * 2.03f + 31.7f;
        }
        // Dividing by the sum of amplitudes keeps the result in [-1,1]. Zero octaves returns 0.
        return norm > 0f ? sum / norm : 0f;
    }

    /// <summary>Ridged noise in [0,1]: sharp ridges meeting flat valleys, for hills with real crests.</summary>
    public static float Ridged(float x, float y, int octaves, int seed)
    {
        float sum = 0f;
        float amp = 1f;
        float norm = 0f;
        for (int o = 0; o < octaves; o++)
        {
            // Folding around the midpoint puts a peak of 1 where the noise crosses 0.5; squaring
            // sharpens those crests.
            float n = 1f - Mathf.Abs(Value(x, y, seed + o * 101) * 2f - 1f);
            sum += n * n * amp;
            norm += amp;
            amp *= 0.5f;
            x = x * 2.03f + 17.1f;
            y = y * 2.03f + 31.7f;
        }
        return norm > 0f ? sum / norm : 0f;
    }
}
