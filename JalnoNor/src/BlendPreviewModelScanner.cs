/*
 * Produces per-mode thumbnail previews of one paint layer entirely on the CPU. Scan reads layer
 * render textures back at thumbnail size and flattens every visible layer below the target into a
 * backdrop. It returns the target's own pixels and opacity separately so they can be reused for
 * every mode. Thumbnail copies that backdrop, composites the layer in one mode and flattens the
 * result over a grey checker into an opaque texture. Composite, Blend and the colour helpers are
 * static and need no layer manager.
 */
using UnityEngine;
using XDPaint.Core;

/// <summary>
/// Makes the Blend Preview thumbnails on the CPU: the layers under a layer are flattened
/// (each with its own mode and opacity), then the layer is laid over that backdrop in a given
/// blend mode. The modes follow the usual painting definitions (the W3C compositing formulas,
/// plus the linear, vivid, pin and hard-mix lights, subtract, divide and the darker/lighter colour
/// picks).
/// </summary>
public class BlendPreviewModelScanner : MonoBehaviour
{
    public LayerManager layerManager;
    public int thumbnailSize = 96;

    /// <summary>Backdrop (layers below) and the layer itself, both size x size; false without layers.</summary>
    public bool Scan(int layerIndex, int size, out Color[] backdrop, out Color[] source, out float opacity)
    {
        backdrop = null;
        source = null;
        opacity = 1f;
        if (layerManager == null || !layerManager.HasLayers() || layerIndex < 0 || layerIndex >= layerManager.GetLayerCount())
            return false;
        backdrop = new Color[size * size];
        // The backdrop starts fully transparent, so the first visible layer is laid down as itself
        // rather than blended against white.
        for (int i = 0; i < backdrop.Length; i++) backdrop[i] = new Color(1f, 1f, 1f, 0f);
        // Layers are composited from index 0 upward and stop just below layerIndex, with hidden or
        // unreadable ones skipped.
        for (int l = 0; l < layerIndex; l++)
        {
            if (!layerManager.IsLayerVisible(l)) continue;
            Color[] px = Read(layerManager.GetLayerRenderTexture(l), size);
            if (px == null) continue;
            Composite(backdrop, px, layerManager.GetLayerBlendingMode(l), layerManager.GetLayerOpacity(l));
        }
        source = Read(layerManager.GetLayerRenderTexture(layerIndex), size);
        opacity = layerManager.GetLayerOpacity(layerIndex);
        // Returns false when the target layer cannot be read; the backdrop has been filled by
        // then.
        return source != null;
    }

    /// <summary>A size x size thumbnail of the layer over its backdrop in mode.</summary>
    public Texture2D Thumbnail(Color[] backdrop, Color[] source, float opacity, BlendingMode mode, int size)
    {
        // The backdrop is cloned so the same one can be reused for every mode.
        Color[] result = (Color[])backdrop.Clone();
        Composite(result, source, mode, opacity);
        for (int i = 0; i < result.Length; i++)
        {
            // A checker shows through where nothing is painted.
            int x = i % size, y = i / size;
            // The squares are 8 pixels and alternate between 0.8 and 0.6. Pixel (9,3) gives 9/8 +
            // 3/8 = 1, which is odd, so it gets 0.6.
            float check = ((x / 8 + y / 8) & 1) == 0 ? 0.8f : 0.6f;
            Color c = result[i];
            // Each pixel is mixed toward the checker by its missing alpha, and the output is
            // always opaque.
            result[i] = new Color(Mathf.Lerp(check, c.r, c.a), Mathf.Lerp(check, c.g, c.a), Mathf.Lerp(check, c.b, c.a), 1f);
        }
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.SetPixels(result);
        tex.Apply();
        return tex;
    }

    /// <summary>Lays src over dst (in place) in the given mode with the layer opacity.</summary>
    public static void Composite(Color[] dst, Color[] src, BlendingMode mode, float opacity)
    {
        for (int i = 0; i < dst.Length && i < src.Length; i++)
        {
            Color b = dst[i], s = src[i];
            // The pixel's alpha is scaled by the layer opacity. Fully transparent results leave
            // the backdrop pixel unchanged.
            float sa = Mathf.Clamp01(s.a * opacity);
            if (sa <= 0f) continue;
            Color mixed = Blend(new Color(b.r, b.g, b.b), new Color(s.r, s.g, s.b), mode);
            // Where the backdrop is empty the layer shows as itself.
            Color c = Color.Lerp(s, mixed, b.a);
            // Standard over alpha: with sa 0.5 and a backdrop alpha of 0.5, outA is 0.5 + 0.5 ×
            // 0.5 = 0.75.
            float outA = sa + b.a * (1f - sa);
            // Each colour is weighted by its share of the coverage, then divided by outA. A red
            // layer at sa 0.5 over opaque blue in the default mode gives outA 1 and colour (0.5,
            // 0, 0.5).
            Color outC = (c * sa + b * (b.a * (1f - sa))) / Mathf.Max(outA, 1e-6f);
            outC.a = outA;
            dst[i] = outC;
        }
    }

    public static Color Blend(Color b, Color s, BlendingMode mode)
    {
        switch (mode)
        {
            // These modes pick a whole colour by luminance, and ties keep the backdrop.
            case BlendingMode.DarkerColor: return Lum(s) < Lum(b) ? s : b;
            case BlendingMode.LighterColor: return Lum(s) > Lum(b) ? s : b;
            // Hue, Saturation, Color and Luminosity take luminance and saturation from different
            // inputs, so they work on the whole colour instead of per channel.
            case BlendingMode.Hue: return SetLum(SetSat(s, Sat(b)), Lum(b));
            case BlendingMode.Saturation: return SetLum(SetSat(b, Sat(s)), Lum(b));
            case BlendingMode.Color: return SetLum(s, Lum(b));
            case BlendingMode.Luminosity: return SetLum(b, Lum(s));
            default:
                // All other modes work channel by channel. Any mode not handled in Channel,
                // including the normal one, returns the layer colour.
                return new Color(Channel(b.r, s.r, mode), Channel(b.g, s.g, mode), Channel(b.b, s.b, mode));
        }
    }

    static float Channel(float b, float s, BlendingMode mode)
    {
        switch (mode)
        {
            case BlendingMode.Darken: return Mathf.Min(b, s);
            case BlendingMode.Multiply: return b * s;
            // The edge cases come first: a white backdrop stays 1 and a black layer gives 0, so
            // the division never sees s = 0.
            case BlendingMode.ColorBurn: return b >= 1f ? 1f : s <= 0f ? 0f : 1f - Mathf.Min(1f, (1f - b) / s);
            case BlendingMode.LinearBurn: return Mathf.Clamp01(b + s - 1f);
            case BlendingMode.Lighten: return Mathf.Max(b, s);
            case BlendingMode.Screen: return b + s - b * s;
            case BlendingMode.ColorDodge: return b <= 0f ? 0f : s >= 1f ? 1f : Mathf.Min(1f, b / (1f - s));
            case BlendingMode.LinearDodge: return Mathf.Clamp01(b + s);
            // Overlay is Hard Light with the backdrop and layer swapped.
            case BlendingMode.Overlay: return Channel(s, b, BlendingMode.HardLight);
            case BlendingMode.SoftLight:
                if (s <= 0.5f) return b - (1f - 2f * s) * b * (1f - b);
                // d is a cubic curve for dark backdrops and a square root above 0.25. The cubic
                // gives 0 at 0 and 0.5 at 0.25, joining the square root there.
                float d = b <= 0.25f ? ((16f * b - 12f) * b + 4f) * b : Mathf.Sqrt(b);
                return b + (2f * s - 1f) * (d - b);
            // Above half, the layer is rescaled and screened: s 0.75 gives Screen(b, 0.5) = 0.5 +
            // 0.5b.
            case BlendingMode.HardLight: return s <= 0.5f ? b * 2f * s : Channel(b, 2f * s - 1f, BlendingMode.Screen);
            case BlendingMode.VividLight:
                // Vivid Light burns with a doubled layer below half and dodges with a rescaled one
                // above.
                return s <= 0.5f ? Channel(b, 2f * s, BlendingMode.ColorBurn) : Channel(b, 2f * s - 1f, BlendingMode.ColorDodge);
            case BlendingMode.LinearLight: return Mathf.Clamp01(b + 2f * s - 1f);
            case BlendingMode.PinLight: return s <= 0.5f ? Mathf.Min(b, 2f * s) : Mathf.Max(b, 2f * s - 1f);
            // Hard Mix thresholds the Vivid Light result, so every channel ends up 0 or 1.
            case BlendingMode.HardMix: return Channel(b, s, BlendingMode.VividLight) < 0.5f ? 0f : 1f;
            case BlendingMode.Difference: return Mathf.Abs(b - s);
            case BlendingMode.Exclusion: return b + s - 2f * b * s;
            case BlendingMode.Subtract: return Mathf.Clamp01(b - s);
            // Dividing by a black layer gives white instead of a division by zero.
            case BlendingMode.Divide: return s <= 0f ? 1f : Mathf.Clamp01(b / s);
            default: return s;
        }
    }

    static float Lum(Color c)
    {
        // Luminance weights 0.3, 0.59 and 0.11, which add up to 1.
        return 0.3f * c.r + 0.59f * c.g + 0.11f * c.b;
    }

    static Color ClipColor(Color c)
    {
        float l = Lum(c);
        float n = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
        float x = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        // Channels outside 0..1 are pulled toward the luminance along a straight line, which keeps
        // the luminance while bringing the colour back into range.
        if (n < 0f) c = new Color(l + (c.r - l) * l / (l - n), l + (c.g - l) * l / (l - n), l + (c.b - l) * l / (l - n));
        if (x > 1f) c = new Color(l + (c.r - l) * (1f - l) / (x - l), l + (c.g - l) * (1f - l) / (x - l), l + (c.b - l) * (1f - l) / (x - l));
        return c;
    }

    static Color SetLum(Color c, float l)
    {
        float d = l - Lum(c);
        return ClipColor(new Color(c.r + d, c.g + d, c.b + d));
    }

    static float Sat(Color c)
    {
        return Mathf.Max(c.r, Mathf.Max(c.g, c.b)) - Mathf.Min(c.r, Mathf.Min(c.g, c.b));
    }

    static Color SetSat(Color c, float s)
    {
        float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
        float range = max - min;
        // A grey input has no hue to scale, so it becomes black.
        if (range <= 0f) return new Color(0f, 0f, 0f);
        return new Color((c.r - min) * s / range, (c.g - min) * s / range, (c.b - min) * s / range);
    }

    /// <summary>A render texture's pixels, sampled down to size x size.</summary>
    static Color[] Read(RenderTexture rt, int size)
    {
        if (rt == null || rt.width <= 0 || rt.height <= 0) return null;
        RenderTexture prev = RenderTexture.active;
        // ReadPixels copies from the active render texture, so the target is made active briefly
        // and the previous one is restored.
        RenderTexture.active = rt;
        Texture2D full = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        full.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        full.Apply();
        RenderTexture.active = prev;
        Color[] px = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                px[y * size + x] = full.GetPixelBilinear((x + 0.5f) / size, (y + 0.5f) / size);
        // The full-size readback texture is only temporary and is destroyed once sampled.
        Destroy(full);
        return px;
    }
}
