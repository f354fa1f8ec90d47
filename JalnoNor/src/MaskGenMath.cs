using UnityEngine;

public static class MaskGenMath
{
    // Hermite interpolation between edge0 and edge1.
    public static float SmoothStep(float edge0, float edge1, float x)
    {
        // A zero or reversed range is a hard step at edge0, which also avoids dividing by zero.
        if (edge1 - edge0 < 1e-6f) return x >= edge0 ? 1f : 0f;
        float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
        // Worked numbers: t of 0.5 gives 0.5 and t of 0.25 gives 0.15625, with zero slope at both
        // ends.
        return t * t * (3f - 2f * t);
    }

    // Turns a 0..1 signal into a 0/1 look around a threshold.
    public static float Threshold(float v, float threshold, float softness)
    {
        // A negative softness counts as zero, so the result is a hard 0/1 step at the threshold.
        float w = Mathf.Max(0f, softness);
        return SmoothStep(threshold - w, threshold + w, v);
    }

    // In/Out remap with gamma, painter style. inHigh == inLow is a hard step.
    public static float Levels(float v, float inLow, float inHigh, float gamma,
                               float outLow, float outHigh)
    {
        float range = inHigh - inLow;
        float t;
        // The range is checked by absolute size because a reversed range (inHigh below inLow) is
        // allowed and inverts the ramp.
        if (Mathf.Abs(range) < 1e-6f)
            t = v >= inLow ? 1f : 0f;
        else
            t = Mathf.Clamp01((v - inLow) / range);
        // Gamma of zero or below and gamma of 1 both skip the power. A gamma of 2 lifts t of 0.25
        // to 0.5.
        if (gamma > 0f && Mathf.Abs(gamma - 1f) > 1e-6f)
            t = Mathf.Pow(t, 1f / gamma);
        return Mathf.Lerp(outLow, outHigh, t);
    }

    // Averages each mapped value with its mapped neighbours, once per pass.
    // Missing (negative) and unmapped neighbours are skipped, so values never bleed
    // across the edge of a UV island.
    public static float[] SurfaceBlur(float[] values, bool[] mapped, int[] neighbors, int passes)
    {
        // Any null input or zero passes hands the caller its own array back, not a copy.
        if (values == null || passes <= 0 || neighbors == null || mapped == null) return values;
        int n = values.Length;
        // The neighbour table needs four slots per value. A short table or mapped array leaves the
        // values unblurred.
        if (neighbors.Length < n * 4 || mapped.Length < n) return values;

        float[] cur = values;
        for (int p = 0; p < passes; p++)
        {
            // A fresh buffer per pass keeps each pass reading only the previous pass's values, so
            // the result does not depend on visiting order. Unmapped entries stay 0.
            float[] next = new float[n];
            for (int i = 0; i < n; i++)
            {
                if (!mapped[i]) continue;
                float sum = cur[i];
                int count = 1;
                for (int e = 0; e < 4; e++)
                {
                    int nb = neighbors[i * 4 + e];
                    // A slot pointing back at the value itself is ignored so that it is not
                    // counted twice.
                    if (nb < 0 || nb == i || !mapped[nb]) continue;
                    sum += cur[nb];
                    count++;
                }
                next[i] = sum / count;
            }
            cur = next;
        }
        return cur;
    }

    // Noise in 0..1. Scale 0..1 maps to 6..80 lattice periods across the part diagonal.
    public static float Noise(Vector3 localPos, float diagonal, float scale,
                              float contrast, float seed)
    {
        // Worked numbers: scale 0.5 gives 43 periods, so a diagonal of 2 gives a frequency of
        // 21.5. The diagonal floor of 0.001 avoids dividing by zero.
        float freq = Mathf.Lerp(6f, 80f, Mathf.Clamp01(scale)) / Mathf.Max(0.001f, diagonal);
        Vector3 p = localPos * freq + new Vector3(seed * 127.1f, seed * 311.7f, seed * 74.7f);
        float nv = DirtBaker.GrungeNoise(p);
        // Contrast stretches the noise about 0.5 and is floored at 0.01, so the noise never
        // collapses to a flat 0.5.
        return Mathf.Clamp01((nv - 0.5f) * Mathf.Max(0.01f, contrast) + 0.5f);
    }

    // How strongly a 0..1 noise replaces the mask. 0 leaves the mask alone, 1 fully
    // takes the noise. A factor near 1 leaves the mask untouched.
    public static float NoiseMultiplier(float noise, float amount)
    {
        // The factor multiplies the mask, so it can only darken it: amount 0.5 with noise 0.2
        // gives 0.6.
        return Mathf.Lerp(1f, noise, Mathf.Clamp01(amount));
    }

    public static float Sanitize(float v)
    {
        // NaN and infinity become 0 because Clamp01 would not remove them reliably.
        if (float.IsNaN(v) || float.IsInfinity(v)) return 0f;
        return Mathf.Clamp01(v);
    }
}
