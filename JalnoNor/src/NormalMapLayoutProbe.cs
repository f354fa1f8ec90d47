using UnityEngine;
using UnityEngine.Experimental.Rendering;

/// <summary>
/// Discovers whether a decoded normal texture is plain RGB or packed with
/// the x component in alpha (RG/AG layout).
///
/// The texture is blitted to a small 32x32 RGBA8 render texture and read
/// back; the mean of each channel decides the layout. A packed map reads
/// with R near full and B low.
/// </summary>
public static class NormalMapLayoutProbe
{
    const int ProbeSize = 32;

    /// <summary>
    /// Textures no larger than this in both dimensions are treated as
    /// placeholders. Placeholders carry no packing information and must not
    /// be classified.
    /// </summary>
    public static int placeholderMaxSize = 16;

    /// <summary>
    /// Entry gate. When off, every texture is reported as RGB.
    /// </summary>
    public static bool autoDetect = true;
    /// <summary>
    /// Both thresholds apply to channel means on a 0..1 scale.
    /// </summary>
    public static float redMin = 0.85f;
    public static float blueMax = 0.8f;
    public static string lastReport = "";

    /// <summary>
    /// RG/AG detection: mean red above <see cref="redMin"/> and mean blue
    /// below <see cref="blueMax"/>.
    /// </summary>
    /// <returns>
    /// True when the texture is packed with x in alpha, false otherwise
    /// (RGB assumed).
    /// Callers should ask once per fresh assignment and cache the result -
    /// reading pixels every frame would be pointless and expensive.
    /// </returns>
    public static bool IsRgOrAg(Texture src)
    {
        if (src == null) { lastReport = "no texture"; return false; }
        const int s = ProbeSize;
        var rt = RenderTexture.GetTemporary(new RenderTextureDescriptor(s, s, GraphicsFormat.R8G8B8A8_UNorm, 0)
        {
            msaaSamples = 1,
            useMipMap = false
        });
        var previous = RenderTexture.active;
        Texture2D tex = null;
        try
        {
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            tex = new Texture2D(s, s, TextureFormat.RGBA32, false, true);
            tex.ReadPixels(new Rect(0, 0, s, s), 0, 0, false);
            tex.Apply(false);
            var pixels = tex.GetPixels32();
            float sumR = 0f, sumG = 0f, sumB = 0f, sumA = 0f;
            for (int i = 0; i < pixels.Length; i++)
            {
                sumR += pixels[i].r;
                sumG += pixels[i].g;
                sumB += pixels[i].b;
                sumA += pixels[i].a;
            }
            // Dividing by texel count times 255 brings the sums to 0..1. Example: 1024 texels all
            // with r = 230 give 230/255 ≈ 0.90, which is above 0.85.
            float n = pixels.Length * 255f;
            sumR /= n; sumG /= n; sumB /= n; sumA /= n;
            // Both conditions must hold, and both are strict; autoDetect is applied after
            // measuring, so the report is still logged.
            bool rgOrAg = autoDetect && sumR > redMin && sumB < blueMax;
            lastReport = src.name + " " + src.width + "x" + src.height + " " + src.graphicsFormat
                         + " mean rgba=(" + sumR.ToString("F2") + ", " + sumG.ToString("F2") + ", "
                         + sumB.ToString("F2") + ", " + sumA.ToString("F2") + ") layout="
                         + (rgOrAg ? "RGorAG (x in alpha) - unpacking" : "RGB");
            Debug.Log("[NormalMapLayoutProbe] " + lastReport);
            return rgOrAg;
        }
        finally
        {
            // Restored in finally so the caller's active render target survives an exception.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            if (tex != null) Object.Destroy(tex);
        }
    }

    /// <summary>Whether the given texture is missing or small enough to be a placeholder.</summary>
    public static bool IsPlaceholder(Texture src)
    {
        if (src == null) return true;
        // Both sides must be within the limit: 16x16 and 8x16 count as placeholders, 16x32 does
        // not. A null texture counts as a placeholder.
        return src.width <= placeholderMaxSize && src.height <= placeholderMaxSize;
    }
}
