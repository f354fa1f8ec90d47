using UnityEngine;

/// <summary>
/// Angular fBm noise for crater rims. Sampling it as noise(cos a * f, sin a * f) is
/// seamless around the full 360 degrees, so there is no hard line at the 0/360 seam.
/// </summary>
public static class CraterNoise
{
    /// <summary>
    /// Integer hash of a lattice point and seed to a float in 0..1. The same inputs always give the
    /// same value, which keeps the noise stable between calls.
    /// </summary>
    public static float Hash2(int i, int j, int seed)
    {
        // The multiplies are meant to wrap on overflow, and unchecked keeps that true even in a
        // build with overflow checking on.
        unchecked
        {
            int h = (i * 374761393) ^ (j * 668265263) ^ (seed * 1442695041);
            h = (h ^ ((int)((uint)h >> 13))) * 1274126177;
            // Dividing the unsigned result by 2^32-1 maps 0 to 0 and uint.MaxValue to 1.
            return (float)((uint)(h ^ (int)((uint)h >> 16)) / 4294967295.0); // 0 .. 1
        }
    }

    /// 2D value noise in -1..1 with cubic smoothing.
    public static float Value2(float x, float y, int seed)
    {
        int ix = Mathf.FloorToInt(x);
        int iy = Mathf.FloorToInt(y);
        float fx = x - ix, fy = y - iy;
        // Cubic fade 3t^2-2t^3 has zero slope at 0 and 1, so cells join without creases. At fx =
        // 0.5 it gives u = 0.5.
        float u = fx * fx * (3f - 2f * fx);
        float v = fy * fy * (3f - 2f * fy);
        float a = Hash2(ix, iy, seed);
        float b = Hash2(ix + 1, iy, seed);
        float c = Hash2(ix, iy + 1, seed);
        float d = Hash2(ix + 1, iy + 1, seed);
        // Bilinear blend of the four corners gives 0..1, and *2-1 rescales that to -1..1.
        return (a + (b - a) * u + (c - a) * v + (a - b - c + d) * u * v) * 2f - 1f;
    }

    /// 2D fBm in about -1..1, normalised by the summed octave amplitudes.
    public static float Fbm(float x, float y, int octaves, int seed)
    {
        float sum = 0f, amp = 0.5f, freq = 1f, norm = 0f;
        for (int i = 0; i < octaves; i++)
        {
            // Each octave adds 31 to the seed so the octaves draw different lattices rather than
            // scaled copies of one.
            sum += amp * Value2(x * freq, y * freq, seed + i * 31);
            norm += amp;
            amp *= 0.5f;
            // A factor of 2.03 rather than 2 keeps octave lattices from lining up on the same grid
            // points.
            freq *= 2.03f;
        }
        // With octaves of 0 or less, norm stays 0 and this returns NaN. Callers need at least one
        // octave.
        return sum / norm;
    }

    /// Angular noise for the crater rim: lobes bumps around the circle, each feature about
    /// (1/lobes) of the circle wide. The coordinates walk a circle, so the result is
    /// continuous across the 0/360 seam.
    public static float Angular(float theta, float lobes, int octaves, int seed)
    {
        // Radius lobes/(2pi) makes the circle's circumference equal lobes lattice units. With
        // lobes = 8, for example, that is a radius of about 1.27 and about 8 features around.
        float f = lobes / (2f * Mathf.PI);
        // The offsets move the circle off the lattice origin. The same cos/sin coordinates at
        // theta and theta+2pi give identical output.
        return Fbm(Mathf.Cos(theta) * f + 17.3f, Mathf.Sin(theta) * f + 5.1f, octaves, seed);
    }

    /// Smoothstep of `x` between edges a and b (GLSL-style).
    public static float Smoothstep(float a, float b, float x)
    {
        // a must differ from b, otherwise the division is by zero.
        float t = Mathf.Clamp01((x - a) / (b - a));
        return t * t * (3f - 2f * t);
    }
}
