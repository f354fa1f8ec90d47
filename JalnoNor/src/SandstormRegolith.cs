// Generates the tileable regolith pattern for the Sandstorm look: cratered relief and its tone.

using UnityEngine;

/// <summary>
/// Ensure(size) fills relief (-1..1) and tone (a small +- shift of brightness) for a size x size tile that
/// wraps at its edges: a few large and many small craters, each a bowl with a raised rim, over fine
/// seeded grain. Crater floors read darker and rims lighter. The maps are kept until the size or seed changes.
/// </summary>
public class SandstormRegolith : MonoBehaviour
{
    public int seed = 1969;
    public int largeCraters = 24;
    public int smallCraters = 220;
    public float grain = 0.25f;

    public float[] relief;
    public float[] tone;

    private int builtSize;
    private int builtSeed;

    public void Ensure(int size)
    {
        if (size <= 0) return;
        if (relief != null && tone != null && builtSize == size && builtSeed == seed) return;
        Build(size);
    }

    private void Build(int size)
    {
        var rng = new CraterRng(seed);
        var h = new float[size * size];
        AddGrain(h, size, rng);
        for (int c = 0; c < largeCraters; c++) AddCrater(h, size, rng, Mathf.Lerp(0.04f, 0.10f, rng.Next()) * size);
        for (int c = 0; c < smallCraters; c++) AddCrater(h, size, rng, Mathf.Lerp(0.006f, 0.03f, rng.Next()) * size);

        float peak = 1e-6f;
        for (int i = 0; i < h.Length; i++) peak = Mathf.Max(peak, Mathf.Abs(h[i]));
        relief = new float[h.Length];
        tone = new float[h.Length];
        for (int i = 0; i < h.Length; i++)
        {
            relief[i] = h[i] / peak;
            tone[i] = Mathf.Clamp(relief[i] * 0.07f, -0.12f, 0.12f);
        }
        builtSize = size;
        builtSeed = seed;
    }

    // Tileable value noise, two octaves, as the fine grain between craters.
    private void AddGrain(float[] h, int size, CraterRng rng)
    {
        for (int octave = 0; octave < 2; octave++)
        {
            int cells = 32 << octave;
            float amplitude = grain / (1 << octave);
            var lattice = new float[cells * cells];
            for (int i = 0; i < lattice.Length; i++) lattice[i] = rng.Next() * 2f - 1f;
            for (int y = 0; y < size; y++)
            {
                float fy = (float)y * cells / size;
                int y0 = Mathf.FloorToInt(fy);
                float ty = Smooth(fy - y0);
                int ya = y0 % cells, yb = (y0 + 1) % cells;
                for (int x = 0; x < size; x++)
                {
                    float fx = (float)x * cells / size;
                    int x0 = Mathf.FloorToInt(fx);
                    float tx = Smooth(fx - x0);
                    int xa = x0 % cells, xb = (x0 + 1) % cells;
                    float top = Mathf.Lerp(lattice[ya * cells + xa], lattice[ya * cells + xb], tx);
                    float bottom = Mathf.Lerp(lattice[yb * cells + xa], lattice[yb * cells + xb], tx);
                    h[y * size + x] += Mathf.Lerp(top, bottom, ty) * amplitude;
                }
            }
        }
    }

    // A bowl sunk to -depth at the centre, rising to a rim just past radius, fading out by 1.6 radii.
    private static void AddCrater(float[] h, int size, CraterRng rng, float radius)
    {
        float cx = rng.Next() * size, cy = rng.Next() * size;
        float depth = radius * 0.25f / size * 40f;
        float rimHeight = depth * 0.35f;
        int reach = Mathf.CeilToInt(radius * 1.6f);
        for (int dy = -reach; dy <= reach; dy++)
        {
            int y = Mathf.FloorToInt(cy) + dy;
            int wy = (y % size + size) % size;
            for (int dx = -reach; dx <= reach; dx++)
            {
                int x = Mathf.FloorToInt(cx) + dx;
                float r = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / radius;
                if (r > 1.6f) continue;
                float bowl = r < 1f ? (r * r - 1f) * depth : 0f;
                float ridge = (r - 1f) / 0.18f;
                float rim = rimHeight * Mathf.Exp(-ridge * ridge);
                int wx = (x % size + size) % size;
                h[wy * size + wx] += bowl + rim;
            }
        }
    }

    private static float Smooth(float t)
    {
        return t * t * (3f - 2f * t);
    }
}
