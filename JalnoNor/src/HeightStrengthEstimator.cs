using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Picks the opacity for a height layer from its own slopes: the 95th percentile of the height
/// change per texel is brought to targetSlope, so a steep photo-derived map is toned down and a
/// gentle one left strong. Declines (and keeps the caller's opacity) when the map can't be read
/// or is flat; lastDecline says why, and is empty when it made a suggestion.
/// </summary>
public class HeightStrengthEstimator : MonoBehaviour
{
    /// <summary>The wanted 95th-percentile slope, in height (0..1) per texel.</summary>
    public float targetSlope = 0.015f;
    public float minOpacity = 0.1f;
    /// <summary>At most this many texels are sampled, evenly spread.</summary>
    public int maxSamples = 65536;

    public string lastDecline = "";
    public float lastP95Slope;

    public float SuggestOpacity(Texture2D map, float fallback)
    {
        lastDecline = "";
        lastP95Slope = 0f;
        if (map == null || map.width < 3 || map.height < 3)
        {
            lastDecline = "no height map";
            return fallback;
        }
        Color[] px;
        try
        {
            px = map.GetPixels();
        }
        catch (UnityException)
        {
            lastDecline = "height map not readable";
            return fallback;
        }
        int w = map.width, h = map.height;
        int step = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt((float)(w - 2) * (h - 2) / Mathf.Max(1, maxSamples))));
        List<float> slopes = new List<float>();
        for (int y = 1; y < h - 1; y += step)
        {
            for (int x = 1; x < w - 1; x += step)
            {
                float dx = (px[y * w + x + 1].r - px[y * w + x - 1].r) * 0.5f;
                float dy = (px[(y + 1) * w + x].r - px[(y - 1) * w + x].r) * 0.5f;
                slopes.Add(Mathf.Sqrt(dx * dx + dy * dy));
            }
        }
        slopes.Sort();
        lastP95Slope = slopes[Mathf.Min(slopes.Count - 1, Mathf.FloorToInt(slopes.Count * 0.95f))];
        if (lastP95Slope < 1e-4f)
        {
            lastDecline = "flat height map";
            return fallback;
        }
        return Mathf.Clamp(targetSlope / lastP95Slope, minOpacity, 1f);
    }
}
