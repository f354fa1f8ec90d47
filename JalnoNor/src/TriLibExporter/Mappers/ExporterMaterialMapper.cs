using System;
using System.IO;
using TriLibExporter.Objects;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using Component = UnityEngine.Component;

namespace TriLibExporter.Mappers
{
    /// <summary>Used to customize the exporter behavior for specific Unity shaders.</summary>
    public abstract class ExporterMaterialMapper : ScriptableObject
    {
        /// <summary>
        /// Extension used for texture paths; null or empty falls back to "png", but the data is
        /// always PNG encoded.
        /// </summary>
        public static string TextureExtensionOut = "png";

        /// <summary>Defines this mapper priority when searching for compatible ones.</summary>
        public abstract int Priority { get; }

        /// <summary>Returns true if this mapper is compatible with a provided Unity shader and false otherwise.</summary>
        /// <param name="context">The loading asset context.</param>
        /// <param name="material">The material to evaluate.</param>
        public abstract bool IsCompatible(AssetWriterContext context, UnityEngine.Material material);
        
         /// <summary>Maps a provided Unity shader to an internal asset.</summary>
        /// <param name="materialMapperContext">The mapping context.</param>
        public abstract void Map(ExporterMaterialMapperContext materialMapperContext);
        
        /// <summary>Converts a texture to a valid PNG byte array.</summary>
        public static byte[] GetPNGData(Objects.Texture texture)
        {
            if (texture?.Data == null)
            {
                throw new ArgumentNullException(nameof(texture));
            }
            // Pixels are encoded as sRGB RGBA8 with the texture's own width and height, so Data
            // must hold Width × Height entries.
            return ImageConversion.EncodeArrayToPNG(texture.Data, GraphicsFormat.R8G8B8A8_SRGB, (uint)texture.Width, (uint)texture.Height);
        }
        
        /// <summary>Saves a texture to disk.</summary>
        /// <param name="assetWriterContext">The loading asset context.</param>
        /// <param name="texture">The texture to save.</param>
        public static void SaveTexture(AssetWriterContext assetWriterContext, Objects.Texture texture)
        {
            var pngData = GetPNGData(texture);
            var externalDataMapper = assetWriterContext.Options.ExternalDataMapper;
            if (externalDataMapper != null)
            {
                // If the mapper returns a stream, the data goes only there and nothing is written
                // to disk.
                var stream = externalDataMapper.Map(assetWriterContext, texture.Path);
                if (stream != null)
                {
                    stream.Write(pngData);
                    return;
                }
            }
            File.WriteAllBytes(texture.Path, pngData);
        }

        /// <summary>Gets a Texture reference from a Unity normal texture.</summary>
        /// <param name="assetWriterContext">The loading context.</param>
        /// <param name="texture">Unity Texture to convert.</param>
        protected static Objects.Texture GetNormalTextureData(AssetWriterContext assetWriterContext, UnityEngine.Texture texture)
        {
            if (!assetWriterContext.Options.ExportTextures)
            {
                return null;
            }
            // The cache is keyed by the Unity texture and the conversion, so another conversion of
            // the same texture gets its own result.
            if (texture != null && assetWriterContext.TextureMapping.TryGetValue((texture, "normal"), out var outputTexture))
            {
                return outputTexture;
            }
            if (!ConvertTexture(texture, out var finalTexture2D))
            {
                return null;
            }
            var colors = finalTexture2D.GetPixels32();
            for (var i = 0; i < colors.Length; i++)
            {
                // Red is taken from alpha and blue is rebuilt from alpha and green, so the output
                // is a full three-channel normal map with opaque alpha.
                var g = colors[i].g;
                var a = colors[i].a;
                colors[i].r = a;
                colors[i].b = AxisUtils.ReconstructZ(a, g);
                colors[i].a = 255;
            }
            outputTexture = new Objects.Texture(assetWriterContext, texture, colors);
            UpdateTexturePath(assetWriterContext, outputTexture);
            // Embedded textures still get a path but are not written to a file here.
            if (!assetWriterContext.Options.EmbedTextures)
            {
                SaveTexture(assetWriterContext, outputTexture);
            }
            // Add throws if the texture is already mapped, so the lookup above must run first.
            assetWriterContext.TextureMapping.Add((texture, "normal"), outputTexture);
            return outputTexture;
        }

        /// <summary>Gets a Texture reference from a Unity texture.</summary>
        /// <param name="assetWriterContext">The loading context.</param>
        /// <param name="texture">Unity Texture to convert.</param>
        /// <param name="channelIndex">Texture channel index.</param>
        /// <param name="invertChannel">Inverts the specific channel value.</param>
        /// <param name="mixWithColor">Mix the channel with the specified color.</param>
        protected static Objects.Texture GetTextureData(AssetWriterContext assetWriterContext, UnityEngine.Texture texture, int channelIndex, bool invertChannel = false, Color? mixWithColor = null)
        {
            if (!assetWriterContext.Options.ExportTextures)
            {
                return null;
            }
            if (texture != null && assetWriterContext.TextureMapping.TryGetValue((texture, $"{channelIndex}{invertChannel}"), out var outputTexture))
            {
                return outputTexture;
            }
            if (!ConvertTexture(texture, out var finalTexture2D))
            {
                return null;
            }
            var colors = finalTexture2D.GetPixels32();
            // Only channel 0 of each result pixel is written; the other channels and alpha stay 0.
            var resultColor = new Color32[colors.Length];
            if (invertChannel)
            {
                for (var i = 0; i < colors.Length; i++)
                {
                    // Inversion is 255 minus the byte, so 0 becomes 255 and 128 becomes 127.
                    resultColor[i][0] = (byte)(255 - colors[i][channelIndex]);
                }
            }
            else
            {
                for (var i = 0; i < colors.Length; i++)
                {
                    resultColor[i][0] = colors[i][channelIndex];
                }
            }
            outputTexture = new Objects.Texture(assetWriterContext, texture, resultColor, $"{channelIndex}");
            UpdateTexturePath(assetWriterContext, outputTexture);
            if (!assetWriterContext.Options.EmbedTextures)
            {
                SaveTexture(assetWriterContext, outputTexture);
            }
            assetWriterContext.TextureMapping.Add((texture, $"{channelIndex}{invertChannel}"), outputTexture);
            return outputTexture;
        }

        /// <summary>Gets a Texture reference from a Unity texture.</summary>
        /// <param name="assetWriterContext">The loading context.</param>
        /// <param name="texture">Unity Texture to convert.</param>
        protected static Objects.Texture GetTextureData(AssetWriterContext assetWriterContext, UnityEngine.Texture texture)
        {
            if (!assetWriterContext.Options.ExportTextures)
            {
                return null;
            }
            if (texture != null && assetWriterContext.TextureMapping.TryGetValue((texture, ""), out var outputTexture))
            {
                return outputTexture;
            }
            if (!ConvertTexture(texture, out var finalTexture2D))
            {
                return null;
            }
            var colors = finalTexture2D.GetPixels32();
            outputTexture = new Objects.Texture(assetWriterContext, texture, colors);
            UpdateTexturePath(assetWriterContext, outputTexture);
            if (!assetWriterContext.Options.EmbedTextures)
            {
                SaveTexture(assetWriterContext, outputTexture);
            }
            assetWriterContext.TextureMapping.Add((texture, ""), outputTexture);
            return outputTexture;
        }
        
        /// <summary>Converts a Unity Texture type to Texture 2D if applicable.</summary>
        /// <param name="texture">The Unity Texture to convert.</param>
        /// <param name="finalTexture2D">Texture 2D resulted from the conversion</param>
        private static bool ConvertTexture(UnityEngine.Texture texture, out Texture2D finalTexture2D)
        {
            if (texture == null)
            {
                finalTexture2D = null;
                return false;
            }
            // A null result from AsRGBA32 is treated as a texture that cannot be exported.
            finalTexture2D = texture.AsRGBA32();
            if (finalTexture2D == null)
            {
                return false;
            }
            return true;
        }

        private static void UpdateTexturePath(AssetWriterContext assetWriterContext, Objects.Texture outputTexture)
        {
            var textureExtensionOut = string.IsNullOrEmpty(TextureExtensionOut) ? "png" : TextureExtensionOut;
            // A blank name is replaced by a new GUID, so the file name differs on every run.
            outputTexture.Path = FileUtil.SanitizePath(assetWriterContext.FileDirectory + "/" + (string.IsNullOrWhiteSpace(outputTexture.Name) ? Guid.NewGuid().ToString() : outputTexture.Name) + "." + textureExtensionOut);
        }
    }
}
