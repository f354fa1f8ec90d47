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
            Color32[] src = Read(source, width, height);
            Color32[] dst = Read(destination, width, height);
            bool changed = false;
            for (int i = 0; i < dst.Length; i++)
            {
                float sa = src[i].a / 255f * opacity;
                if (sa <= 0f)
                {
                    continue;
                }
                Color s = src[i], b = dst[i];
                Color mixed = b.a > 0f ? Color.Lerp(s, Mix(b, s, mode), b.a) : s;
                float outA = sa + b.a * (1f - sa);
                Color outC = (mixed * sa + b * (b.a * (1f - sa))) / outA;
                outC.a = outA;
                dst[i] = outC;
                changed = true;
            }
            if (!changed)
            {
                return;
            }
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.SetPixels32(dst);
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

        /// <summary>The texture's pixels at width x height (scaled when its size differs).</summary>
        private static Color32[] Read(Texture texture, int width, int height)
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
            Color32[] pixels = read.GetPixels32();
            Object.Destroy(read);
            return pixels;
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
