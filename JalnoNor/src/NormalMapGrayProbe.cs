using UnityEngine;
using UnityEngine.Experimental.Rendering;

/// <summary>
/// Does this normal texture carry ONE value, replicated into R, G and B?
///
/// A greyscale height picture stored in the normal slot makes every
/// tangent-space component the same, which shades the model wrong. Such a
/// texture is reported as a greyscale bump so it can be converted to a
/// normal map.
///
/// The texture is blitted to a small 32x32 RGBA8 render texture and read
/// back; it counts as greyscale when the largest difference between R and G
/// or G and B over all probed texels stays below
/// <see cref="maxChannelDiff"/>.
/// </summary>
public static class NormalMapGrayProbe
{
    const int ProbeSize = 32;

    /// <summary>
    /// Entry gate. When off, no texture is reported as greyscale.
    /// </summary>
    public static bool autoDetect = true;

    /// <summary>
    /// Largest channel difference, 0..1, still counted as grey.
    /// </summary>
    public static float maxChannelDiff = 0.06f;
    public static string lastReport = "";

    /// <returns>true when R, G and B agree at every probed texel</returns>
    public static bool IsGrayscale(Texture src)
    {
        // A null texture returns false and sets lastReport, but nothing is logged.
        if (src == null) { lastReport = "no texture"; return false; }

        // GPU blit into a plain RGBA8 render texture first, then read that
        // back, rather than reading the source texture directly.
        const int s = ProbeSize;
        // The source is always reduced to 32x32, so the cost stays the same whatever the texture
        // size, and exactly 1024 texels are compared.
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
            // The final argument true makes the texture linear, so readback does no sRGB
            // conversion of the blitted values.
            tex = new Texture2D(s, s, TextureFormat.RGBA32, false, true);
            tex.ReadPixels(new Rect(0, 0, s, s), 0, 0, false);
            tex.Apply(false);
            var pixels = tex.GetPixels32();
            float worst = 0f;
            for (int i = 0; i < pixels.Length; i++)
            {
                // Alpha is ignored. Example: r = 140 and g = 128 give 12/255 ≈ 0.047, under 0.06,
                // so the texel is still grey; a gap of 16 gives ≈ 0.063, which is not.
                float dRG = Mathf.Abs(pixels[i].r - pixels[i].g) / 255f;
                float dGB = Mathf.Abs(pixels[i].g - pixels[i].b) / 255f;
                if (dRG > worst) worst = dRG;
                if (dGB > worst) worst = dGB;
            }
            // autoDetect is tested after measuring, so the report and log still appear when it is
            // off; they then say "color normal map". The comparison is strict.
            bool looker = autoDetect && worst < maxChannelDiff;
            lastReport = src.name + " " + src.width + "x" + src.height
                         + " largest channel difference=" + worst.ToString("F3")
                         + " -> " + (looker
                             ? "GRAYSCALE BUMP (height picture) - converting to a normal map"
                             : "color normal map");
            Debug.Log("[NormalMapGrayProbe] " + lastReport);
            return looker;
        }
        finally
        {
            // Restored in finally, even if ReadPixels throws, so the previously active render
            // target and the temporary pool are left as they were.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            if (tex != null) Object.Destroy(tex);
        }
    }
}
