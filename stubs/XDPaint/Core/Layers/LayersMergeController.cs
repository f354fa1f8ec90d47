// Stand-in for XDPaint.Core.Layers.LayersMergeController (XDPaint package, not available here): lays a layer onto a target on the CPU, with its blending mode and opacity.
using UnityEngine;

namespace XDPaint.Core.Layers
{
    /// <summary>
    /// Lays a source over a destination pixel by pixel: the blending mode mixes the two colours
    /// where the destination is painted, and the result is laid over it with the source's alpha
    /// times the opacity (source-over; the destination shows through where the source is clear).
    /// </summary>
    public class LayersMergeController
    {
        public void Blend(Texture source, RenderTexture destination, BlendingMode mode, float opacity)
        {
            if (source == null || destination == null || opacity <= 0f)
            {
                return;
            }
            int width = destination.width, height = destination.height;
            byte[] src = Read(source, width, height);
            int first = 3;
            while (first < src.Length && src[first] == 0)
            {
                first += 4;
            }
            if (first >= src.Length)
            {
                return;
            }
            byte[] dst = Read(destination, width, height);
            bool normal = mode == BlendingMode.Normal;
            for (int i = first - 3; i < dst.Length; i += 4)
            {
                if (src[i + 3] == 0)
                {
                    continue;
                }
                float sa = src[i + 3] / 255f * opacity;
                float ba = dst[i + 3] / 255f;
                if (normal && (sa >= 1f || ba <= 0f))
                {
                    // Opaque over anything, or anything over nothing: the layer itself.
                    dst[i] = src[i];
                    dst[i + 1] = src[i + 1];
                    dst[i + 2] = src[i + 2];
                    dst[i + 3] = Byte(sa);
                    continue;
                }
                float sr = src[i] / 255f, sg = src[i + 1] / 255f, sb = src[i + 2] / 255f;
                float br = dst[i] / 255f, bg = dst[i + 1] / 255f, bb = dst[i + 2] / 255f;
                if (!normal && ba > 0f)
                {
                    // Where the backdrop is painted the mode's mix shows, by the backdrop's cover.
                    Color mixed = Mix(new Color(br, bg, bb), new Color(sr, sg, sb), mode);
                    sr += (mixed.r - sr) * ba;
                    sg += (mixed.g - sg) * ba;
                    sb += (mixed.b - sb) * ba;
                }
                float outA = sa + ba * (1f - sa);
                float under = ba * (1f - sa);
                dst[i] = Byte((sr * sa + br * under) / outA);
                dst[i + 1] = Byte((sg * sa + bg * under) / outA);
                dst[i + 2] = Byte((sb * sa + bb * under) / outA);
                dst[i + 3] = Byte(outA);
            }
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.LoadRawTextureData(dst);
            texture.Apply();
            Graphics.CopyTexture(texture, destination);
            Object.Destroy(texture);
        }

        public void MergeLayer(ILayer layer, RenderTexture destination)
        {
            if (layer != null)
            {
                Blend(layer.RenderTexture, destination, layer.BlendingMode, layer.Opacity);
            }
        }

        public void DoDispose()
        {
        }

        /// <summary>The texture's pixels at width x height as RGBA bytes (scaled when its size differs).</summary>
        private static byte[] Read(Texture texture, int width, int height)
        {
            RenderTexture target = texture as RenderTexture;
            bool temporary = target == null || target.width != width || target.height != height;
            if (temporary)
            {
                target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(texture, target);
            }
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            var read = new Texture2D(width, height, TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            RenderTexture.active = previous;
            if (temporary)
            {
                RenderTexture.ReleaseTemporary(target);
            }
            byte[] pixels = read.GetRawTextureData();
            Object.Destroy(read);
            return pixels;
        }

        private static byte Byte(float value)
        {
            return value <= 0f ? (byte)0 : value >= 1f ? (byte)255 : (byte)(value * 255f + 0.5f);
        }

        /// <summary>The mode's mix of backdrop b and source s (colour only).</summary>
        private static Color Mix(Color b, Color s, BlendingMode mode)
        {
            switch (mode)
            {
                case BlendingMode.DarkerColor:
                    return Lum(s) < Lum(b) ? s : b;
                case BlendingMode.LighterColor:
                    return Lum(s) > Lum(b) ? s : b;
                case BlendingMode.Hue:
                    return SetLum(SetSat(s, Sat(b)), Lum(b));
                case BlendingMode.Saturation:
                    return SetLum(SetSat(b, Sat(s)), Lum(b));
                case BlendingMode.Color:
                    return SetLum(s, Lum(b));
                case BlendingMode.Luminosity:
                    return SetLum(b, Lum(s));
                default:
                    return new Color(Channel(b.r, s.r, mode), Channel(b.g, s.g, mode), Channel(b.b, s.b, mode));
            }
        }

        private static float Channel(float b, float s, BlendingMode mode)
        {
            switch (mode)
            {
                case BlendingMode.Darken:
                    return Mathf.Min(b, s);
                case BlendingMode.Multiply:
                    return b * s;
                case BlendingMode.ColorBurn:
                    return b >= 1f ? 1f : s <= 0f ? 0f : 1f - Mathf.Min(1f, (1f - b) / s);
                case BlendingMode.LinearBurn:
                    return Mathf.Clamp01(b + s - 1f);
                case BlendingMode.Lighten:
                    return Mathf.Max(b, s);
                case BlendingMode.Screen:
                    return b + s - b * s;
                case BlendingMode.ColorDodge:
                    return b <= 0f ? 0f : s >= 1f ? 1f : Mathf.Min(1f, b / (1f - s));
                case BlendingMode.LinearDodge:
                    return Mathf.Clamp01(b + s);
                case BlendingMode.Overlay:
                    return Channel(s, b, BlendingMode.HardLight);
                case BlendingMode.SoftLight:
                    if (s <= 0.5f)
                    {
                        return b - (1f - 2f * s) * b * (1f - b);
                    }
                    float d = b <= 0.25f ? ((16f * b - 12f) * b + 4f) * b : Mathf.Sqrt(b);
                    return b + (2f * s - 1f) * (d - b);
                case BlendingMode.HardLight:
                    return s <= 0.5f ? b * 2f * s : Channel(b, 2f * s - 1f, BlendingMode.Screen);
                case BlendingMode.VividLight:
                    return s <= 0.5f ? Channel(b, 2f * s, BlendingMode.ColorBurn) : Channel(b, 2f * s - 1f, BlendingMode.ColorDodge);
                case BlendingMode.LinearLight:
                    return Mathf.Clamp01(b + 2f * s - 1f);
                case BlendingMode.PinLight:
                    return s <= 0.5f ? Mathf.Min(b, 2f * s) : Mathf.Max(b, 2f * s - 1f);
                case BlendingMode.HardMix:
                    return b + s >= 1f ? 1f : 0f;
                case BlendingMode.Difference:
                    return Mathf.Abs(b - s);
                case BlendingMode.Exclusion:
                    return b + s - 2f * b * s;
                case BlendingMode.Subtract:
                    return Mathf.Clamp01(b - s);
                case BlendingMode.Divide:
                    return s <= 0f ? 1f : Mathf.Clamp01(b / s);
                default:
                    return s;
            }
        }

        private static float Lum(Color c)
        {
            return 0.3f * c.r + 0.59f * c.g + 0.11f * c.b;
        }

        private static Color SetLum(Color c, float l)
        {
            float d = l - Lum(c);
            c = new Color(c.r + d, c.g + d, c.b + d);
            float lum = Lum(c);
            float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            float k = min < 0f ? lum / (lum - min) : 1f;
            if (max > 1f)
            {
                k = Mathf.Min(k, (1f - lum) / (max - lum));
            }
            return new Color(lum + (c.r - lum) * k, lum + (c.g - lum) * k, lum + (c.b - lum) * k);
        }

        private static float Sat(Color c)
        {
            return Mathf.Max(c.r, Mathf.Max(c.g, c.b)) - Mathf.Min(c.r, Mathf.Min(c.g, c.b));
        }

        private static Color SetSat(Color c, float s)
        {
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            return max > min ? new Color((c.r - min) * s / (max - min), (c.g - min) * s / (max - min), (c.b - min) * s / (max - min)) : new Color(0f, 0f, 0f);
        }
    }
}
