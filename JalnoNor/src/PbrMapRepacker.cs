using System;
using JalnoNor.PBR;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

/// <summary>
/// Turns an <see cref="ImportedPbrMapSet"/> into channel textures by blitting each source map
/// through a channel-extraction shader and reading the result back.
/// </summary>
public static class PbrMapRepacker
{
    /// <summary>
    /// Looked up with Shader.Find. If the shader is absent, IsAvailable is false and every Build
    /// method returns null.
    /// </summary>
    public const string ShaderName = "Hidden/SMP/PbrMapRepack";

    static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    static readonly int ChannelMaskId = Shader.PropertyToID("_ChannelMask");
    static readonly int InvertId = Shader.PropertyToID("_Invert");
    static readonly int FactorId = Shader.PropertyToID("_Factor");
    static readonly int SrcIsSrgbId = Shader.PropertyToID("_SrcIsSrgb");
    static readonly int PassThroughRgbId = Shader.PropertyToID("_PassThroughRgb");
    static readonly int TilingId = Shader.PropertyToID("_Tiling");
    static readonly int SwapRbId = Shader.PropertyToID("_SwapRb");
    static readonly int UnpackAgId = Shader.PropertyToID("_UnpackAg");

    /// <summary>
    /// Created lazily and shared by all Extract calls. Each call overwrites every property before
    /// blitting.
    /// </summary>
    static Material repackMaterial;

    /// <summary>
    /// Probe state: whether to exchange the red and blue channels of a normal map as it is
    /// extracted. Not applied to two-channel (RG / AG) normal maps.
    /// </summary>
    public static bool SwapNormalRedBlue = false;

    /// <summary>Probe: longest edge of the texture used to test a map's alpha for smoothness data.</summary>
    public static int SmoothnessProbeSize = 512;

    /// <summary>
    /// Probe: whether the hardware sRGB decode of an imported normal map is undone in the
    /// channel-extraction blit. Only takes effect for normal maps whose format is sRGB.
    /// </summary>
    public static bool DecodeNormalAsSrgb = true;

    public static bool IsAvailable() => EnsureMaterial() != null;

    /// <summary>
    /// Metallic channel from the separate metallic map or the combined metallic/roughness map.
    /// Returns null when neither is present or the source is a placeholder.
    /// </summary>
    public static Texture2D BuildMetallic(ImportedPbrMapSet set, int width, int height)
    {
        if (set == null) return null;

        // The separate metallic map is used only when there is no combined map. A combined map
        // always wins.
        if (set.metallicRoughnessMap == null && set.metallicMap != null)
        {
            if (IsPlaceholderMap(set.metallicMap, "metallic")) return null;
            return Extract(set.metallicMap, width, height, new Vector4(1f, 0f, 0f, 0f), false, 1f);
        }
        if (set.metallicRoughnessMap == null) return null;
        if (IsPlaceholderMap(set.metallicRoughnessMap, "metallic")) return null;

        // glTF keeps metalness in the B channel; otherwise it is read from R.
        Vector4 mask = set.layout == PbrMapLayout.Gltf
            ? new Vector4(0f, 0f, 1f, 0f)
            : new Vector4(1f, 0f, 0f, 0f);
        // metallicFactor applies only to the glTF layout. Other layouts extract unscaled.
        float factor = set.layout == PbrMapLayout.Gltf ? set.metallicFactor : 1f;
        return Extract(set.metallicRoughnessMap, width, height, mask, false, factor);
    }

    public static Texture2D BuildRoughness(ImportedPbrMapSet set, int width, int height)
    {
        if (set == null) return null;

        // A separate roughness (or gloss) map takes precedence.
        if (set.roughnessMap != null && !IsPlaceholderMap(set.roughnessMap, "roughness"))
        {
            // A placeholder separate map does not end the search: it falls through to the combined
            // map below.
            Debug.Log("[PbrMapRepacker] roughness from separate map " + set.roughnessMap.name +
                      " (" + set.roughnessMap.width + "x" + set.roughnessMap.height + ")" +
                      (set.roughnessMapIsGloss ? ", glossiness - inverted" : ""));
            return Extract(set.roughnessMap, width, height, new Vector4(1f, 0f, 0f, 0f),
                set.roughnessMapIsGloss, 1f);
        }

        if (set.metallicRoughnessMap == null) return null;
        if (IsPlaceholderMap(set.metallicRoughnessMap, "roughness")) return null;

        if (set.layout == PbrMapLayout.Gltf)
            return Extract(set.metallicRoughnessMap, width, height, new Vector4(0f, 1f, 0f, 0f), false,
                set.roughnessFactor);

        // Otherwise smoothness lives in the metallic map's alpha, inverted into roughness. The alpha
        // is first probed for actual variation, so a constant opaque alpha does not seed a channel.
        if (!HasSmoothnessAlpha(set.metallicRoughnessMap, width, height)) return null;

        // Mask on alpha with invert on, so roughness is the inverse of smoothness, scaled by
        // roughnessFactor.
        return Extract(set.metallicRoughnessMap, width, height, new Vector4(0f, 0f, 0f, 1f), true,
            set.roughnessFactor);
    }

    /// <summary>
    /// A placeholder source contributes nothing, so no channel is seeded from it.
    /// </summary>
    static bool IsPlaceholderMap(Texture src, string what)
    {
        if (!NormalMapLayoutProbe.IsPlaceholder(src)) return false;
        Debug.Log("[PbrMapRepacker] " + what + " source " + (src != null ? src.name : "null") + " is " +
                  (src != null ? src.width + "x" + src.height : "0x0") + " - a placeholder, not seeding a " + what + " channel.");
        return true;
    }

    /// <summary>
    /// True when the map's alpha carries real per-texel variation, false when it is constant or
    /// the format has no alpha. A probe that cannot be sampled counts as true.
    /// </summary>
    public static bool HasSmoothnessAlpha(Texture src, int width, int height)
    {
        if (src == null) return false;
        GraphicsFormat format = src.graphicsFormat;
        if (!GraphicsFormatUtility.HasAlphaChannel(format))
        {
            Debug.Log("[PbrMapRepacker] " + src.name + " format " + format +
                      " has no alpha - no smoothness, not seeding a roughness channel.");
            return false;
        }

        // The probe needs shape, not fidelity: it is scaled down to at most SmoothnessProbeSize.
        int pw = width, ph = height;
        // Example with the probe size 512: 2048x1024 gives scale 0.25, so the probe is 512x256.
        // Max(1, ...) keeps a very thin edge at 1 texel or more. Sizes at or under 512 stay
        // unchanged.
        int mdim = Mathf.Max(pw, ph);
        if (mdim > SmoothnessProbeSize && mdim > 0)
        {
            float ms = (float)SmoothnessProbeSize / mdim;
            pw = Mathf.Max(1, Mathf.RoundToInt(pw * ms));
            ph = Mathf.Max(1, Mathf.RoundToInt(ph * ms));
        }

        Texture2D probe = Extract(src, pw, ph, new Vector4(0f, 0f, 0f, 1f), false, 1f);
        // Extract returns null when the shader is missing or the size is not positive.
        if (probe == null) return true; // could not sample - do not guess it away

        int minA = 255;
        NativeArray<byte> data = probe.GetRawTextureData<byte>();
        // RGBA32 is four bytes per texel, and only the first byte of each texel is compared.
        for (int i = 0; i < data.Length; i += 4)
        {
            int a = data[i];
            if (a < minA) minA = a;
        }

        // The probe is a hidden texture that nothing else references, so it is destroyed here in
        // both play and edit mode.
        if (Application.isPlaying) UnityEngine.Object.Destroy(probe);
        else UnityEngine.Object.DestroyImmediate(probe);

        // One LSB of headroom before a constant white counts as variation.
        bool varies = minA < 254;
        // Only the minimum is tracked. A uniform alpha of 200 therefore counts as variation, while
        // 254 or 255 everywhere does not.
        Debug.Log("[PbrMapRepacker] " + src.name + " format " + format + " alpha min " + minA + "/255 over " +
                  pw + "x" + ph + " probe - " +
                  (varies ? "real smoothness, seeding roughness." : "alpha is solid 1 (no smoothness data), not seeding a roughness channel."));
        return varies;
    }

    public static Texture2D BuildOcclusion(ImportedPbrMapSet set, int width, int height)
    {
        if (set == null || set.occlusionMap == null) return null;
        if (IsPlaceholderMap(set.occlusionMap, "occlusion")) return null;
        // glTF keeps occlusion in R; otherwise it is read from G.
        Vector4 mask = set.layout == PbrMapLayout.Gltf
            ? new Vector4(1f, 0f, 0f, 0f)
            : new Vector4(0f, 1f, 0f, 0f);
        // glTF keeps occlusion in R; other layouts read it from G.
        return Extract(set.occlusionMap, width, height, mask, false, 1f);
    }

    public static Texture2D BuildNormal(ImportedPbrMapSet set, int width, int height)
    {
        if (set == null || set.normalMap == null) return null;
        if (NormalMapLayoutProbe.IsPlaceholder(set.normalMap))
        {
            Debug.Log("[PbrMapRepacker] normal map " + set.normalMap.name + " is " + set.normalMap.width + "x" +
                      set.normalMap.height + " - a placeholder, not seeding a normal channel.");
            return null;
        }

        Debug.Log("[PbrMapRepacker] imported normal map format is " + set.normalMap.graphicsFormat +
                  " (IsSrgb=" + IsSrgb(set.normalMap) + "); undoing hardware sRGB decode: " +
                  (DecodeNormalAsSrgb && IsSrgb(set.normalMap)));

        // A grayscale map is a height/bump map: it is converted into a normal map.
        if (NormalMapGrayProbe.IsGrayscale(set.normalMap))
        {
            // Extracted into an sRGB destination without undoing sRGB. If GrayBumpToNormal.Build
            // returns null, the map falls through and is treated as an ordinary normal map.
            Texture2D gray = Extract(set.normalMap, width, height, new Vector4(1f, 0f, 0f, 0f),
                false, 1f, false);
            Texture2D built = GrayBumpToNormal.Build(gray);
            if (gray != null) UnityEngine.Object.Destroy(gray);
            if (built != null)
                return built;
        }

        // Two-channel (RG / AG) normal maps are unpacked in the shader and never red/blue swapped.
        bool ag = NormalMapLayoutProbe.IsRgOrAg(set.normalMap);
        // sRGB undo needs both the probe setting and an sRGB source format. A linear source is
        // never undone, whatever DecodeNormalAsSrgb says.
        return Extract(set.normalMap, width, height, Vector4.zero, false, 1f, true, true,
            DecodeNormalAsSrgb && IsSrgb(set.normalMap), 1f,
            SwapNormalRedBlue && !ag, ag);
    }

    /// <summary>Draw an engine-owned texture (a user's paint canvas) through the same channel converter.</summary>
    public static Texture2D BuildFromMap(Texture src, PaintChannel ch, int width, int height)
    {
        return BuildFromMap(src, ch, width, height, 1f);
    }

    public static Texture2D BuildFromMap(Texture src, PaintChannel ch, int width, int height, float tiles)
    {
        if (src == null || width <= 0 || height <= 0) return null;
        // Tiling below one is raised to one. For tiling above one, the caller's texture is
        // switched to Repeat and is not restored afterwards.
        if (tiles < 1f) tiles = 1f;

        // Tiling past one repeat needs repeat sampling on the source.
        if (tiles > 1f) src.wrapMode = TextureWrapMode.Repeat;

        // Albedo keeps RGB and writes to an sRGB destination. Emissive and Normal write linear,
        // undoing sRGB when the source format is sRGB.
        if (ch == PaintChannel.Albedo)
            return Extract(src, width, height, Vector4.zero, false, 1f, true, false, false, tiles);
        if (ch == PaintChannel.Emissive)
            return Extract(src, width, height, Vector4.zero, false, 1f, true, true,
                IsSrgb(src), tiles);
        // Canvas normals are never red/blue swapped, whatever SwapNormalRedBlue says. Two-channel
        // sources are unpacked.
        if (ch == PaintChannel.Normal)
            return Extract(src, width, height, Vector4.zero, false, 1f, true, true, IsSrgb(src), tiles,
                swapRb: false, unpackAg: NormalMapLayoutProbe.IsRgOrAg(src));

        // Every other channel is a data channel: red-only extraction into a linear texture.
        return Extract(src, width, height, new Vector4(1f, 0f, 0f, 0f), false, 1f, false, true,
            IsSrgb(src), tiles);
    }

    /// <summary>
    /// Short form: linear destination, sRGB undo taken from the source format, no tiling, no
    /// two-channel unpack.
    /// </summary>
    static Texture2D Extract(Texture src, int width, int height, Vector4 mask, bool invert, float factor,
        bool passThroughRgb = false, bool swapRb = false)
    {
        return Extract(src, width, height, mask, invert, factor, passThroughRgb, true,
            IsSrgb(src), 1f, swapRb, false);
    }

    static Texture2D Extract(Texture src, int width, int height, Vector4 mask, bool invert, float factor,
        bool passThroughRgb, bool linearDestination, bool srcIsSrgb, float tiles = 1f, bool swapRb = false, bool unpackAg = false)
    {
        if (src == null || width <= 0 || height <= 0) return null;
        Material mat = EnsureMaterial();
        if (mat == null) return null;

        // All nine properties are set on every call, because the material is shared and a skipped
        // one would keep the previous call's value.
        mat.SetTexture(MainTexId, src);
        mat.SetVector(ChannelMaskId, mask);
        mat.SetFloat(InvertId, invert ? 1f : 0f);
        mat.SetFloat(FactorId, factor);
        mat.SetFloat(PassThroughRgbId, passThroughRgb ? 1f : 0f);
        mat.SetFloat(SrcIsSrgbId, srcIsSrgb ? 1f : 0f);
        mat.SetFloat(TilingId, tiles < 1f ? 1f : tiles);
        mat.SetFloat(SwapRbId, swapRb ? 1f : 0f);
        mat.SetFloat(UnpackAgId, unpackAg ? 1f : 0f);

        // The destination format follows linearDestination, matching the linear flag of the
        // Texture2D read back below.
        RenderTexture dest = RenderTexture.GetTemporary(new RenderTextureDescriptor(
            width, height, linearDestination ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB, 0)
        { msaaSamples = 1, useMipMap = false, autoGenerateMips = false });

        // The active render target is restored and the temporary released in finally, even if the
        // blit or ReadPixels throws.
        RenderTexture previous = RenderTexture.active;
        try
        {
            Graphics.Blit(src, dest, mat, 0);

            RenderTexture.active = dest;
            Texture2D result = new Texture2D(width, height, TextureFormat.RGBA32, false, linearDestination);
            // The result is hidden and never saved, so the caller owns it and must destroy it.
            result.hideFlags = HideFlags.HideAndDontSave;
            result.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            result.Apply(false);
            return result;
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(dest);
        }
    }

    /// <summary>
    /// sRGB or linear, decided from the source texture's graphics format.
    /// </summary>
    public static bool IsSrgb(Texture tex)
    {
        if (tex == null) return false;
        return GraphicsFormatUtility.IsSRGBFormat(tex.graphicsFormat);
    }

    static Material EnsureMaterial()
    {
        // A missing shader is not cached, so every call retries Shader.Find and logs the warning
        // again.
        if (repackMaterial != null) return repackMaterial;
        Shader shader = Shader.Find(ShaderName);
        if (shader == null)
        {
            Debug.LogWarning("[PbrMapRepacker] shader " + ShaderName + " not found - imported PBR maps will not seed any channel.");
            return null;
        }
        repackMaterial = new Material(shader);
        repackMaterial.hideFlags = HideFlags.HideAndDontSave;
        return repackMaterial;
    }
}
