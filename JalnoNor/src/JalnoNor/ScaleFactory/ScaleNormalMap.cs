// Height fields of the Scale Factory to normal and height map pixels.

using UnityEngine;

namespace JalnoNor.ScaleFactory
{
    /// <summary>
    /// Turns a tile's height field (row-major, top row first, wrapping) into map pixels, top row
    /// first: a tangent-space normal map from wrapped central differences (OpenGL convention,
    /// green up), and the heights themselves as grey.
    /// </summary>
    public static class ScaleNormalMap
    {
        public static Color32[] FromHeights(float[] heights, int w, int h, double strengthD)
        {
            float strength = (float)strengthD;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float l = heights[y * w + (x - 1 + w) % w], r = heights[y * w + (x + 1) % w];
                    float up = heights[((y - 1 + h) % h) * w + x], dn = heights[((y + 1) % h) * w + x];
                    // Rows run downward, so up minus down is the slope toward +v.
                    Vector3 n = new Vector3((l - r) * strength * w * 0.5f, (dn - up) * strength * h * 0.5f, 1f).normalized;
                    px[y * w + x] = new Color32(B(n.x), B(n.y), B(n.z), 255);
                }
            return px;
        }

        /// <summary>Heights stretched to their own range as grey, so relief always shows.</summary>
        public static Color32[] HeightPixels(float[] heights, int w, int h)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < w * h; i++)
            {
                if (heights[i] < lo) lo = heights[i];
                if (heights[i] > hi) hi = heights[i];
            }
            float range = hi - lo;
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++)
            {
                byte g = (byte)Mathf.RoundToInt(range > 1e-9f ? (heights[i] - lo) / range * 255f : 128f);
                px[i] = new Color32(g, g, g, 255);
            }
            return px;
        }

        static byte B(float c)
        {
            return (byte)Mathf.RoundToInt(Mathf.Clamp01(c * 0.5f + 0.5f) * 255f);
        }
    }
}
