// Stand-in part of TriLibCore (TriLib, not available here): loads the textures of imported materials.
using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore.General;
using TriLibCore.Interfaces;
using TriLibCore.Mappers;
using UnityEngine;

namespace TriLibCore
{
    /// <summary>
    /// Hands each texture to the options' texture mappers (by CheckingOrder), then reads what they left (decoded
    /// pixels, a stream, or else the file found beside the model or the embedded data) into a
    /// Texture2D, and puts it on the material slot of its type.
    /// </summary>
    internal static class TextureLoader
    {
        public static void Apply(AssetLoaderContext context, IMaterial material, Material unityMaterial, ITexture texture, TextureType textureType)
        {
            var options = context.Options;
            if (options != null && (!options.ImportTextures || (textureType == TextureType.Displacement && !options.LoadDisplacementTextures)))
            {
                return;
            }
            if (!context.LoadedTextures.TryGetValue(texture, out var loading))
            {
                loading = new TextureLoadingContext { Context = context, Texture = texture, TextureType = textureType };
                Load(loading);
                context.LoadedTextures.Add(texture, loading);
            }
            context.LoadedCompoundTextures[new CompoundTextureKey(texture, textureType)] = loading;
            context.MaterialTextures[new CompoundMaterialKey(material, textureType)] = loading;
            var slot = SlotOf(textureType);
            if (loading.UnityTexture != null && unityMaterial != null && slot != null)
            {
                unityMaterial.SetTexture(slot, loading.UnityTexture);
            }
            // Cutout alpha materials: a material with a transparency texture, or whose diffuse texture has
            // see-through texels, is made an alpha-cutout material.
            if (options != null && options.AlphaMaterialMode == AlphaMaterialMode.Cutout && unityMaterial != null
                && (textureType == TextureType.Transparency ? loading.UnityTexture != null
                    : textureType == TextureType.Diffuse && HasAlphaPixels(loading.UnityTexture as Texture2D)))
            {
                unityMaterial.SetFloat("_Mode", 1f);
                unityMaterial.SetOverrideTag("RenderType", "TransparentCutout");
                unityMaterial.EnableKeyword("_ALPHATEST_ON");
                unityMaterial.renderQueue = 2450;
            }
        }

        private static void Load(TextureLoadingContext loading)
        {
            var mappers = loading.Context.Options != null ? loading.Context.Options.TextureMappers : null;
            if (mappers != null)
            {
                var ordered = new List<TextureMapper>(mappers);
                ordered.RemoveAll(mapper => mapper == null);
                ordered.Sort((a, b) => a.CheckingOrder.CompareTo(b.CheckingOrder));
                foreach (var mapper in ordered)
                {
                    if (!loading.HasValidData)
                    {
                        mapper.Map(loading);
                    }
                }
            }
            var texture = loading.Texture;
            if (!loading.HasValidData)
            {
                var path = Resolve(loading.Context, texture.Filename);
                if (path != null)
                {
                    texture.ResolvedFilename = path;
                    loading.Stream = File.OpenRead(path);
                }
                else if (loading.HasValidEmbeddedDataStream)
                {
                    loading.Stream = texture.DataStream;
                }
            }
            Texture2D result = null;
            if (loading.RawData != null && loading.Width > 0 && loading.Height > 0)
            {
                result = new Texture2D(loading.Width, loading.Height, TextureFormat.RGBA32, false);
                result.LoadRawTextureData(loading.RawData);
                result.Apply();
            }
            else if (loading.Stream != null)
            {
                byte[] bytes;
                using (var memory = new MemoryStream())
                {
                    if (loading.Stream.CanSeek)
                    {
                        loading.Stream.Position = 0;
                    }
                    loading.Stream.CopyTo(memory);
                    bytes = memory.ToArray();
                }
                if (loading.Stream != texture.DataStream)
                {
                    loading.Stream.Dispose();
                }
                result = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // Unity's LoadImage decodes only PNG and JPEG data, so a TGA, BMP or other texture
                // file comes out as no texture in this stub. TriLib decodes such formats with its
                // own image loader.
                if (!result.LoadImage(bytes))
                {
                    result = null;
                }
            }
            if (result != null)
            {
                result.name = texture.Name;
                loading.UnityTexture = result;
                loading.OriginalUnityTexture = result;
            }
        }

        private static bool HasAlphaPixels(Texture2D texture)
        {
            if (texture == null)
            {
                return false;
            }
            foreach (var pixel in texture.GetPixels32())
            {
                if (pixel.a < 255)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The file as named, else by its name in the model's folder (and below it when the options say so).</summary>
        private static string Resolve(AssetLoaderContext context, string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return null;
            }
            filename = filename.Replace('\\', '/');
            var basePath = context.BasePath ?? "";
            if (Path.IsPathRooted(filename) && File.Exists(filename))
            {
                return filename;
            }
            var relative = Path.Combine(basePath, filename);
            if (File.Exists(relative))
            {
                return relative;
            }
            var name = Path.GetFileName(filename);
            var beside = Path.Combine(basePath, name);
            if (File.Exists(beside))
            {
                return beside;
            }
            if (context.Options != null && context.Options.SearchTexturesRecursively && Directory.Exists(basePath))
            {
                try
                {
                    foreach (var found in Directory.EnumerateFiles(basePath, name, SearchOption.AllDirectories))
                    {
                        return found;
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
            return null;
        }

        private static string SlotOf(TextureType textureType)
        {
            switch (textureType)
            {
                case TextureType.Diffuse:
                    return "_MainTex";
                case TextureType.NormalMap:
                    return "_BumpMap";
                case TextureType.Specular:
                    return "_SpecGlossMap";
                case TextureType.Emission:
                    return "_EmissionMap";
                case TextureType.Metalness:
                    return "_MetallicGlossMap";
                case TextureType.Occlusion:
                    return "_OcclusionMap";
                case TextureType.Displacement:
                case TextureType.Height:
                    return "_ParallaxMap";
                default:
                    return null;
            }
        }

        /// <summary>The texture type of a material input named by an FBX property or an MTL statement.</summary>
        public static TextureType TypeOf(string input)
        {
            var name = (input ?? "").ToLowerInvariant();
            if (name.Contains("normal") || name.Contains("bump") || name == "norm")
            {
                return TextureType.NormalMap;
            }
            if (name.Contains("rough") || name == "map_pr")
            {
                return TextureType.Roughness;
            }
            if (name.Contains("metal") || name == "map_pm")
            {
                return TextureType.Metalness;
            }
            if (name.Contains("gloss") || name.Contains("shininess") || name == "map_ns")
            {
                return TextureType.GlossinessOrRoughness;
            }
            if (name.Contains("emissi") || name == "map_ke")
            {
                return TextureType.Emission;
            }
            if (name.Contains("displacement") || name == "disp")
            {
                return TextureType.Displacement;
            }
            if (name.Contains("height"))
            {
                return TextureType.Height;
            }
            if (name.Contains("occlusion") || name.Contains("ambient") || name == "map_ka")
            {
                return TextureType.Occlusion;
            }
            if (name.Contains("transparen") || name.Contains("opacity") || name == "map_d")
            {
                return TextureType.Transparency;
            }
            if (name.Contains("specular") || name == "map_ks")
            {
                return TextureType.Specular;
            }
            return TextureType.Diffuse;
        }
    }
}
