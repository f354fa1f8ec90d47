using UnityEngine;

/// <summary>
/// Mulberry32 seeded PRNG + 1D value noise. The same seed gives the same sequence every time.
/// </summary>
public class VineNoise
{
    uint state;
    readonly float[] table = new float[512];

    public VineNoise(int seed)
    {
        // The sequence and the table start from the same seed but use separate state copies, so
        // Next does not shift the table.
        state = (uint)seed;
        uint s = (uint)seed;
        for (int i = 0; i < 512; i++) table[i] = Mulberry(ref s) * 2f - 1f;
    }

    static float Mulberry(ref uint a)
    {
        unchecked
        {
            // Wrapping additions and multiplications are intended; unchecked keeps them from
            // throwing in checked builds.
            a += 0x6D2B79F5;
            uint t = a;
            t = (t ^ (t >> 15)) * (t | 1u);
            t ^= t + (t ^ (t >> 7)) * (t | 61u);
            // Dividing by 2^32 gives [0,1), so table values lie in [-1,1).
            return (t ^ (t >> 14)) / 4294967296f;
        }
    }

    public float Next() => Mulberry(ref state);

    /// <summary>Continuous 1D noise in [-1, 1].</summary>
    public float Noise(float x)
    {
        int i0 = Mathf.FloorToInt(x);
        float t = x - i0;
        float u = t * t * (3f - 2f * t);
        // Wraps negative lattice indices too; noise repeats every 512 units.
        float a = table[(i0 % 512 + 512) % 512];
        float b = table[((i0 + 1) % 512 + 512) % 512];
        return a + (b - a) * u;
    }

    /// <summary>Three-octave fractal noise.</summary>
    public float Fbm(float x) => Noise(x) * 0.6f + Noise(x * 2.3f) * 0.28f + Noise(x * 5.1f) * 0.12f;
}
