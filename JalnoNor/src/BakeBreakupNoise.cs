using UnityEngine;

/// <summary>
/// Breakup for baked masks: a smooth 3D noise over the model's surface that makes baked
/// occlusion and wear uneven, as real grime and wear are. amount is how much it takes away,
/// grainScale the size of its blotches relative to the model, contrast how hard their edges are,
/// seed which pattern.
/// </summary>
public class BakeBreakupNoise : MonoBehaviour
{
    public bool useBreakup = true;
    [Range(0f, 1f)] public float amount = 0.7f;
    [Range(0.05f, 2f)] public float grainScale = 0.5f;
    [Range(0.25f, 4f)] public float contrast = 1.5f;
    public float seed = 1f;

    /// <summary>Noise in 0..1 at a world point; blotches are about grainScale x 10% of modelSize across.</summary>
    public float Sample(Vector3 worldPos, float modelSize)
    {
        float cell = Mathf.Max(1e-5f, grainScale * 0.1f * Mathf.Max(modelSize, 1e-4f));
        Vector3 p = worldPos / cell;
        int s = Mathf.RoundToInt(seed * 1000f);
        float sum = 0f, norm = 0f, amp = 1f;
        for (int octave = 0; octave < 4; octave++)
        {
            sum += ValueNoise(p, s + octave * 101) * amp;
            norm += amp;
            amp *= 0.5f;
            p *= 2.03f;
        }
        float n = sum / norm;
        return Mathf.Clamp01((n - 0.5f) * contrast + 0.5f);
    }

    /// <summary>The baked value with the breakup applied (unchanged when breakup is off).</summary>
    public float Apply(float value, Vector3 worldPos, float modelSize)
    {
        if (!useBreakup || amount <= 0f) return value;
        return value * Mathf.Lerp(1f, Sample(worldPos, modelSize), Mathf.Clamp01(amount));
    }

    static float ValueNoise(Vector3 p, int s)
    {
        int x0 = Mathf.FloorToInt(p.x), y0 = Mathf.FloorToInt(p.y), z0 = Mathf.FloorToInt(p.z);
        float fx = Smooth(p.x - x0), fy = Smooth(p.y - y0), fz = Smooth(p.z - z0);
        float c000 = Hash(x0, y0, z0, s), c100 = Hash(x0 + 1, y0, z0, s);
        float c010 = Hash(x0, y0 + 1, z0, s), c110 = Hash(x0 + 1, y0 + 1, z0, s);
        float c001 = Hash(x0, y0, z0 + 1, s), c101 = Hash(x0 + 1, y0, z0 + 1, s);
        float c011 = Hash(x0, y0 + 1, z0 + 1, s), c111 = Hash(x0 + 1, y0 + 1, z0 + 1, s);
        float x00 = Mathf.Lerp(c000, c100, fx), x10 = Mathf.Lerp(c010, c110, fx);
        float x01 = Mathf.Lerp(c001, c101, fx), x11 = Mathf.Lerp(c011, c111, fx);
        return Mathf.Lerp(Mathf.Lerp(x00, x10, fy), Mathf.Lerp(x01, x11, fy), fz);
    }

    static float Smooth(float t)
    {
        return t * t * (3f - 2f * t);
    }

    static float Hash(int x, int y, int z, int s)
    {
        unchecked
        {
            uint h = (uint)(x * 374761393 + y * 668265263 + z * 1274126177 + s * 144665);
            h = (h ^ (h >> 13)) * 1274126177u;
            h ^= h >> 16;
            return (h & 0xFFFFFF) / 16777215f;
        }
    }
}
