using System;
using UnityEngine;

/// <summary>
/// Makes the printed strip for Head in a Jar: an anamorphic wrap that, lining the inside of the
/// jar and seen from the viewer's eye, shows the photo as if it stood flat in the middle of the
/// jar. Each strip texel (angle round the jar, height) is traced from the eye to the plane through
/// the jar's axis, where the photo hangs photoWidthMm wide and centred on the usable height.
/// Texels that see no photo stay clear. The strip spans labelArcDegrees by usableHeightMm.
/// </summary>
public static class HeadJarWrapSolver
{
    [Serializable]
    public class Settings
    {
        /// <summary>How wide the photo appears across the front of the jar.</summary>
        public float photoWidthMm = 80f;
        /// <summary>Eye distance from the jar's axis; 0 means infinitely far.</summary>
        public float viewDistanceMm = 1000f;
        /// <summary>How far the eye sits above the middle of the picture.</summary>
        public float eyeHeightOffsetMm = 150f;
        /// <summary>The print faces into the jar, so it is mirrored left to right.</summary>
        public bool mirrorForInwardPrint = true;
        /// <summary>
        /// Lay the photo straight across the whole label arc (keeping its proportions) instead of
        /// solving it for the viewer's eye.
        /// </summary>
        public bool stretchToArc;
        /// <summary>Bend the rays through the glass wall (HeadJarOptics).</summary>
        public bool useWallOptics;
        public float pixelsPerMm = 12f;
        public int maxPixels = 4096;
    }

    public static Texture2D Build(Texture2D photo, HeadJarSpec jar, Settings s)
    {
        if (photo == null || jar == null || s == null || photo.width <= 0) return null;
        jar.Sanitize();
        float ri = jar.InnerRadiusMm, height = jar.usableHeightMm;
        float arcDeg = jar.labelArcDegrees;
        float arcLen = ri * arcDeg * Mathf.Deg2Rad;
        float ppm = Mathf.Max(0.5f, s.pixelsPerMm);
        int w = Mathf.Clamp(Mathf.CeilToInt(arcLen * ppm), 8, s.maxPixels);
        int h = Mathf.Clamp(Mathf.CeilToInt(height * ppm), 8, s.maxPixels);
        float photoW = Mathf.Max(1f, s.photoWidthMm);
        float photoH = photoW * photo.height / photo.width;
        float d = s.viewDistanceMm;
        bool parallel = d <= 0f;
        float eye = height * 0.5f + s.eyeHeightOffsetMm;
        HeadJarOptics.Map map = s.useWallOptics ? HeadJarOptics.Solve(jar, d, 721) : null;
        if (s.useWallOptics && map == null) return null;

        Color[] src = photo.GetPixels();
        Color[] dst = new Color[w * h];
        if (s.stretchToArc)
        {
            float stripH = arcLen * photo.height / photo.width;
            for (int i = 0; i < w; i++)
            {
                float u = (i + 0.5f) / w;
                if (s.mirrorForInwardPrint) u = 1f - u;
                for (int j = 0; j < h; j++)
                {
                    float v = ((j + 0.5f) / h * height - height * 0.5f) / stripH + 0.5f;
                    if (v >= 0f && v <= 1f) dst[j * w + i] = Bilinear(src, photo.width, photo.height, u, v);
                }
            }
            return Make(dst, w, h);
        }
        for (int i = 0; i < w; i++)
        {
            float phi = ((i + 0.5f) / w - 0.5f) * arcDeg;
            if (s.mirrorForInwardPrint) phi = -phi;
            float rad = phi * Mathf.Deg2Rad;
            if (Mathf.Abs(phi) >= 90f) continue;
            float t = parallel ? 1f : d / (d + ri * Mathf.Cos(rad));
            float x = map != null ? map.ApparentX(phi) : ri * Mathf.Sin(rad) * t;
            if (float.IsNaN(x)) continue;
            float u = x / photoW + 0.5f;
            if (u < 0f || u > 1f) continue;
            for (int j = 0; j < h; j++)
            {
                float z = (j + 0.5f) / h * height;
                float y = parallel ? z : eye + (z - eye) * t;
                float v = (y - height * 0.5f) / photoH + 0.5f;
                if (v < 0f || v > 1f) continue;
                dst[j * w + i] = Bilinear(src, photo.width, photo.height, u, v);
            }
        }
        return Make(dst, w, h);
    }

    static Texture2D Make(Color[] dst, int w, int h)
    {
        Texture2D wrap = new Texture2D(w, h, TextureFormat.RGBA32, false);
        wrap.name = "HeadJarWrap";
        wrap.wrapMode = TextureWrapMode.Clamp;
        wrap.SetPixels(dst);
        wrap.Apply(false);
        return wrap;
    }

    static Color Bilinear(Color[] px, int w, int h, float u, float v)
    {
        float x = u * w - 0.5f, y = v * h - 0.5f;
        int x0 = Mathf.Clamp(Mathf.FloorToInt(x), 0, w - 1), y0 = Mathf.Clamp(Mathf.FloorToInt(y), 0, h - 1);
        int x1 = Mathf.Min(w - 1, x0 + 1), y1 = Mathf.Min(h - 1, y0 + 1);
        float fx = Mathf.Clamp01(x - x0), fy = Mathf.Clamp01(y - y0);
        Color a = Color.Lerp(px[y0 * w + x0], px[y0 * w + x1], fx);
        Color b = Color.Lerp(px[y1 * w + x0], px[y1 * w + x1], fx);
        return Color.Lerp(a, b, fy);
    }
}
