using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Turns Blender materials into Unity materials, loading the images behind
/// their inputs.
///
/// Only image-backed inputs become textures; a procedural node chain has no
/// image and is left at its default.
/// </summary>
public static class BlendMaterialBuilder
{
    private const string LogPrefix = "[BlendMaterialBuilder]";

    /// <summary>
    /// One material per submeshSlots entry, plus the per-slot report arrays.
    /// New materials are created white, so an input with no image doesn't
    /// render black.
    ///
    /// Decoded images are cached, so an image used by several inputs is
    /// decoded once.
    /// </summary>
    public static Material[] Build(BlendDocument doc, BlendObjectData obj, List<int> submeshSlots,
                                   string blendPath, bool importTextures,
                                   Dictionary<string, Texture2D> cache, BlendLoadedTextures owner,
                                   Renderer renderer, ImportedRoughnessMapCapture roughnessCapture,
                                   List<string> unreadable,
                                   out string[] materialNames, out float[] metallicScalars,
                                   out float[] roughnessScalars)
    {
        int n = submeshSlots.Count;
        Material[] result = new Material[n];
        materialNames = new string[n];
        metallicScalars = new float[n];
        roughnessScalars = new float[n];

        for (int i = 0; i < n; i++)
        {
            int slot = submeshSlots[i];
            // A slot beyond the object's slot list, or one with no material, gets -1 and therefore
            // a default white material named "Default" or "Slot N", counting from 1.
            int matIndex = (slot < obj.slotMaterials.Length) ? obj.slotMaterials[slot] : -1;
            BlendMaterialData data = matIndex >= 0 ? doc.materials[matIndex] : null;

            Material mat = ImportedMaterialFactory.CreateWhite(data != null ? data.name
                                                               : obj.slotMaterials.Length == 0 ? "Default" : "Slot " + (slot + 1));
            result[i] = mat;
            // An empty name marks a slot that has no Blender material.
            materialNames[i] = data != null ? data.name : "";

            // NaN stands for no scalar value: this applies when the input is missing or comes from
            // an image or a node chain.
            metallicScalars[i] = float.NaN;
            roughnessScalars[i] = float.NaN;

            if (data == null)
                continue;
            if (data.metallic.kind == BlendInputKind.Scalar) metallicScalars[i] = data.metallic.value[0];
            if (data.roughness.kind == BlendInputKind.Scalar) roughnessScalars[i] = data.roughness.value[0];

            if (!importTextures)
                continue;

            // Base colour is decoded as sRGB and kept whole, so any channel split or inversion is
            // ignored for it; the other maps are decoded as linear.
            Texture2D baseColor = Load(doc, data.baseColor, blendPath, false, cache, owner, unreadable, true);
            if (baseColor != null)
                ImportedMaterialFactory.ApplyColorTexture(mat, baseColor);

            Texture2D metallic = Load(doc, data.metallic, blendPath, true, cache, owner, unreadable);
            if (metallic != null && mat.HasProperty("_MetallicGlossMap"))
                mat.SetTexture("_MetallicGlossMap", metallic);

            Texture2D normal = Load(doc, data.normal, blendPath, true, cache, owner, unreadable, true);
            if (normal != null && mat.HasProperty("_BumpMap"))
                mat.SetTexture("_BumpMap", normal);

            // An inverted roughness read from a whole image (no channel, not
            // Alpha) is kept uninverted here; the inversion is handed to the
            // roughness capture instead.
            bool invert = data.roughness.invert && data.roughness.channel < 0 && data.roughness.imageOutput != "Alpha";
            Texture2D roughness = Load(doc, data.roughness, blendPath, true, cache, owner, unreadable, invert);
            Texture2D height = Load(doc, data.height, blendPath, true, cache, owner, unreadable);
            // Roughness and height reach the material only through the capture, and only when both
            // the capture and the renderer are present.
            if ((roughness != null || height != null) && roughnessCapture != null && renderer != null)
                roughnessCapture.AddSource(renderer, i, roughness, height, invert, data.name);
        }

        return result;
    }

    /// <summary>
    /// A connected image input, decoded and possibly cut down to one channel
    /// and/or inverted, the way the socket it feeds reads it.
    ///
    /// The derived texture is cached under "image:space:channel[:inv]" on top
    /// of the raw decode cached under "image:space:-1".
    /// </summary>
    private static Texture2D Load(BlendDocument doc, BlendChannelInput input, string blendPath, bool linear,
                                  Dictionary<string, Texture2D> cache, BlendLoadedTextures owner,
                                  List<string> unreadable, bool keepWhole = false)
    {
        if (input == null || input.kind != BlendInputKind.Image || input.imageIndex < 0
            || input.imageIndex >= doc.images.Count)
            return null;

        // Unless the image is kept whole, the Alpha output selects channel 3, whatever channel the
        // input itself names.
        int channel = keepWhole ? -1 : input.imageOutput == "Alpha" ? 3 : input.channel;
        bool invert = input.invert && !keepWhole;
        // A plain whole-image read is not derived, so its key, such as "3:lin:-1", is the same as
        // the raw key and reuses the raw decode.
        bool derived = channel >= 0 || invert;
        string raw = input.imageIndex + (linear ? ":lin" : ":srgb");
        string key = raw + ":" + channel + (invert ? ":inv" : "");

        Texture2D derivedTexture;
        if (cache.TryGetValue(key, out derivedTexture))
            return derivedTexture;

        Texture2D full;
        string rawKey = raw + ":-1";
        if (!cache.TryGetValue(rawKey, out full))
        {
            full = Decode(doc, doc.images[input.imageIndex], blendPath, linear, unreadable);
            // A failed decode is cached as null too, so a missing image is looked up once and is
            // not reported twice.
            cache[rawKey] = full;
            if (owner != null)
                owner.Own(full);
        }

        derivedTexture = full;
        if (full != null && derived)
        {
            // When no channel is given but the texture must be inverted, channel 0 is extracted.
            derivedTexture = BlendTextureChannels.Extract(full, channel < 0 ? 0 : channel, invert, linear);
            if (derivedTexture == null)
            {
                Debug.LogWarning(LogPrefix + " '" + full.name + "' cannot be read back to split its channels; the whole image was used.");
                derivedTexture = full;
            }
            else if (owner != null)
            {
                owner.Own(derivedTexture);
            }
        }
        cache[key] = derivedTexture;
        return derivedTexture;
    }

    private static Texture2D Decode(BlendDocument doc, BlendImageData img, string blendPath,
                                    bool linear, List<string> unreadable)
    {
        Texture2D tex = null;
        string source;

        if (img.packed != null)
        {
            tex = ImageFileLoader.LoadFromBytes(img.packed, img.filePath, linear, true);
            source = "packed in the .blend";
            if (tex != null)
                tex.name = Path.GetFileNameWithoutExtension(img.filePath.Length > 0 ? img.filePath : img.name);
            else
                unreadable.Add(img.name + " (packed) - " + ImageFileLoader.LastError);
        }
        else
        {
            // Source 6 is treated as tiled: the first listed tile is used, or 1001 when the list
            // is empty. Every other source uses tile 0.
            int udimTile = img.source == 6 ? (img.tiles.Length > 0 ? img.tiles[0] : 1001) : 0;
            string resolved = BlendImageReader.Resolve(img, blendPath, udimTile);
            if (resolved == null)
            {
                // A leading "//" marks the path as relative to the .blend file; it is stripped and
                // backslashes are turned into forward slashes before the fallback search.
                string raw = (img.filePath.StartsWith("//") ? img.filePath.Substring(2) : img.filePath).Replace('\\', '/');
                ModelTextureResolution rr = ModelTexturePathResolver.Resolve(raw, SafeDir(blendPath), false, false);
                if (!string.IsNullOrEmpty(rr.Path))
                    resolved = rr.Path;
            }
            if (resolved == null)
            {
                Debug.LogWarning(LogPrefix + " Image '" + img.name + "' not found ('" + img.filePath + "') - that channel starts blank.");
                return null;
            }
            img.resolvedPath = resolved;
            tex = ImageFileLoader.Load(resolved, linear, true);
            source = resolved;
            if (tex == null)
            {
                Debug.LogWarning(LogPrefix + " Could not decode " + resolved + " - " + ImageFileLoader.LastError);
                unreadable.Add(Path.GetFileName(resolved) + " - " + ImageFileLoader.LastError);
                return null;
            }
            // This registration happens only for images loaded from disk; packed images skip it.
            UdimTextureSourceTable.RegisterStatic(tex, img.filePath, resolved, SafeDir(blendPath), "blend");
        }

        if (tex != null)
        {
            // Blender's Image node extension defaults to REPEAT.
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            Debug.Log(LogPrefix + " Loaded '" + img.name + "' (" + (linear ? "linear" : "sRGB") + ") from " + source);
        }
        return tex;
    }

    private static string SafeDir(string p)
    {
        // Returns "" when the path can't be parsed, so the resolvers always receive a string.
        try { return Path.GetDirectoryName(p); }
        catch { return ""; }
    }
}
