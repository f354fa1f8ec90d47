using UnityEngine;

/// <summary>
/// Converts a grayscale bump/height Texture2D into a normal map Texture2D,
/// via a GPU height-gradient kernel (Hidden/SMP/NormalFromHeight).
///
/// Used when a material pack ships bump but no normal, so the normal slot
/// still ends up with a ready-to-use tangent normal.
/// </summary>
public static class GrayBumpToNormal
{
    /// <summary>Tangent normal strength multiplier applied by the kernel.</summary>
    public static float strength = 0.5f;

    const string ShaderName = "Hidden/SMP/NormalFromHeight";

    static Material converter;

    /// <summary>
    /// Returns a new linear RGBA32 texture the caller owns, or null when the input is null or the
    /// shader is not found.
    /// </summary>
    public static Texture2D Build(Texture2D gray)
    {
        if (gray == null)
        {
            return null;
        }
        // The material is made once and reused; HideAndDontSave keeps it out of the scene and
        // alive across scene loads.
        if (converter == null)
        {
            Shader s = Shader.Find(ShaderName);
            if (s == null)
            {
                Debug.LogWarning("[GrayBumpToNormal] shader " + ShaderName + " not found.");
                return null;
            }
            converter = new Material(s);
            converter.hideFlags = HideFlags.HideAndDontSave;
        }

        // A white mask and base height 0.5 are set every call so the shared material carries no
        // state from elsewhere.
        converter.SetTexture("_MaskTex", Texture2D.whiteTexture);
        converter.SetFloat("_BaseHeight", 0.5f);
        converter.SetFloat("_Strength", Mathf.Max(0f, strength));

        RenderTexture rt = RenderTexture.GetTemporary(
            new RenderTextureDescriptor(gray.width, gray.height, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm, 0)
            {
                msaaSamples = 1,
                useMipMap = false,
                autoGenerateMips = false
            });

        // The previous active target is restored in finally, since ReadPixels needs rt active and
        // other code expects its own target back.
        RenderTexture prevActive = RenderTexture.active;
        Texture2D output = null;
        try
        {
            // Runs shader pass 1 of the converter, not pass 0.
            Graphics.Blit(gray, rt, converter, 1);

            RenderTexture.active = rt;
            output = new Texture2D(gray.width, gray.height, TextureFormat.RGBA32, false, true);
            output.hideFlags = HideFlags.HideAndDontSave;
            // Reads back from the GPU to the CPU, which stalls until the blit has finished.
            output.ReadPixels(new Rect(0, 0, gray.width, gray.height), 0, 0, false);
            output.Apply(false, false);
        }
        finally
        {
            RenderTexture.active = prevActive;
            RenderTexture.ReleaseTemporary(rt);
        }

        Debug.Log("[GrayBumpToNormal] converted a " + gray.width + "x" + gray.height
            + " grayscale bump to a normal map at strength " + strength.ToString("F2"));
        return output;
    }
}
