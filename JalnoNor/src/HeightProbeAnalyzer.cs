using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Measures a window of a height map (red channel, 0..1): how much of it slopes, how steep the
/// normals it makes are (slope per texel scaled by the material's bump strength), and how far
/// apart its features are (from how often each row and column crosses its own mean).
/// </summary>
public static class HeightProbeAnalyzer
{
    /// <summary>Height steps smaller than this (about a quarter of an 8-bit step) count as flat.</summary>
    public const float FlatSlope = 0.001f;

    public static void Measure(Color[] pixels, int w, int h, HeightProbeReading r)
    {
        r.valid = false;
        if (pixels == null || w < 3 || h < 3 || pixels.Length < w * h)
        {
            r.note = "the probe window is too small to measure";
            return;
        }

        float strength = Mathf.Max(0f, r.bumpStrength);
        List<float> tilts = new List<float>((w - 2) * (h - 2));
        int sloped = 0;
        for (int y = 1; y < h - 1; y++)
        {
            for (int x = 1; x < w - 1; x++)
            {
                float dx = (pixels[y * w + x + 1].r - pixels[y * w + x - 1].r) * 0.5f;
                float dy = (pixels[(y + 1) * w + x].r - pixels[(y - 1) * w + x].r) * 0.5f;
                float g = Mathf.Sqrt(dx * dx + dy * dy);
                if (g > FlatSlope) sloped++;
                tilts.Add(Mathf.Atan(g * strength) * Mathf.Rad2Deg);
            }
        }
        tilts.Sort();
        r.slopeCoverage = (float)sloped / tilts.Count;
        r.tiltP95Degrees = tilts[Mathf.Min(tilts.Count - 1, Mathf.FloorToInt(tilts.Count * 0.95f))];

        long crossings = 0, spans = 0;
        for (int y = 0; y < h; y++) Count(pixels, y * w, 1, w, ref crossings, ref spans);
        for (int x = 0; x < w; x++) Count(pixels, x, w, h, ref crossings, ref spans);
        r.featureWavelengthTexels = crossings > 0 ? 2f * spans / crossings : Mathf.Max(w, h);
        int mapWidth = r.width > 0 ? r.width : w;
        r.featuresAcrossMap = mapWidth / Mathf.Max(1f, r.featureWavelengthTexels);
        r.valid = true;
    }

    private static void Count(Color[] px, int start, int step, int n, ref long crossings, ref long spans)
    {
        float mean = 0f;
        for (int i = 0; i < n; i++) mean += px[start + i * step].r;
        mean /= n;
        int prev = 0;
        for (int i = 0; i < n; i++)
        {
            float d = px[start + i * step].r - mean;
            int sign = d > FlatSlope ? 1 : d < -FlatSlope ? -1 : 0;
            if (sign != 0 && prev != 0 && sign != prev) crossings++;
            if (sign != 0) prev = sign;
        }
        spans += n;
    }
}
