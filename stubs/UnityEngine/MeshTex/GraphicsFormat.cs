// Stand-in for UnityEngine.Experimental.Rendering GraphicsFormat, TextureCreationFlags, FormatUsage and GraphicsFormatUtility (Unity engine, not available here).
using System;

namespace UnityEngine.Experimental.Rendering
{
    /// <summary>
    /// Members are numbered by their order in this list, so only the first few match Unity's
    /// numbering. Unity's enum also has signed, integer, packed and many compressed formats that
    /// are not here, so casting a format to or from int does not give Unity's values.
    /// </summary>
    public enum GraphicsFormat
    {
        None = 0,
        R8_SRGB,
        R8G8_SRGB,
        R8G8B8_SRGB,
        R8G8B8A8_SRGB,
        R8_UNorm,
        R8G8_UNorm,
        R8G8B8_UNorm,
        R8G8B8A8_UNorm,
        R16_UNorm,
        R16G16_UNorm,
        R16G16B16_UNorm,
        R16G16B16A16_UNorm,
        R16_SFloat,
        R16G16_SFloat,
        R16G16B16_SFloat,
        R16G16B16A16_SFloat,
        R32_SFloat,
        R32G32_SFloat,
        R32G32B32_SFloat,
        R32G32B32A32_SFloat,
        B8G8R8A8_SRGB,
        B8G8R8A8_UNorm,
        E5B9G9R9_UFloatPack32,
        B10G11R11_UFloatPack32,
        A2B10G10R10_UNormPack32,
        D16_UNorm,
        D24_UNorm_S8_UInt,
        D32_SFloat,
        D32_SFloat_S8_UInt,
        RGBA_DXT1_SRGB,
        RGBA_DXT1_UNorm,
        RGBA_DXT5_SRGB,
        RGBA_DXT5_UNorm,
        RGBA_BC7_SRGB,
        RGBA_BC7_UNorm
    }

    [Flags]
    public enum TextureCreationFlags
    {
        None = 0,
        MipChain = 1,
        DontInitializePixels = 4,
        Crunch = 64,
        DontUploadUponCreate = 1024,
        IgnoreMipmapLimit = 2048
    }

    [Flags]
    public enum FormatUsage
    {
        Sample = 0,
        Linear = 1,
        Sparse = 2,
        Render = 4,
        Blend = 5,
        GetPixels = 6,
        SetPixels = 7,
        SetPixels32 = 8,
        ReadPixels = 9,
        LoadStore = 10,
        MSAA2x = 11,
        MSAA4x = 12,
        MSAA8x = 13,
        StencilSampling = 16
    }

    public static class GraphicsFormatUtility
    {
        public static uint GetBlockSize(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R8_SRGB:
                case GraphicsFormat.R8_UNorm:
                    return 1;
                case GraphicsFormat.R8G8_SRGB:
                case GraphicsFormat.R8G8_UNorm:
                case GraphicsFormat.R16_UNorm:
                case GraphicsFormat.R16_SFloat:
                case GraphicsFormat.D16_UNorm:
                    return 2;
                case GraphicsFormat.R8G8B8_SRGB:
                case GraphicsFormat.R8G8B8_UNorm:
                    return 3;
                case GraphicsFormat.R16G16B16_UNorm:
                case GraphicsFormat.R16G16B16_SFloat:
                    return 6;
                case GraphicsFormat.R16G16B16A16_UNorm:
                case GraphicsFormat.R16G16B16A16_SFloat:
                case GraphicsFormat.R32G32_SFloat:
                case GraphicsFormat.RGBA_DXT1_SRGB:
                case GraphicsFormat.RGBA_DXT1_UNorm:
                case GraphicsFormat.D32_SFloat_S8_UInt:
                    return 8;
                case GraphicsFormat.R32G32B32_SFloat:
                    return 12;
                case GraphicsFormat.R32G32B32A32_SFloat:
                case GraphicsFormat.RGBA_DXT5_SRGB:
                case GraphicsFormat.RGBA_DXT5_UNorm:
                case GraphicsFormat.RGBA_BC7_SRGB:
                case GraphicsFormat.RGBA_BC7_UNorm:
                    return 16;
                case GraphicsFormat.None:
                    return 0;
                default:
                    return 4;
            }
        }

        public static bool IsSRGBFormat(GraphicsFormat format)
        {
            return format.ToString().EndsWith("_SRGB", StringComparison.Ordinal);
        }

        public static bool HasAlphaChannel(GraphicsFormat format)
        {
            string n = format.ToString();
            return n.Contains("A8") || n.Contains("A16") || n.Contains("A32") || n.StartsWith("RGBA_", StringComparison.Ordinal) || format == GraphicsFormat.A2B10G10R10_UNormPack32;
        }

        public static bool IsCompressedFormat(GraphicsFormat format)
        {
            return format.ToString().StartsWith("RGBA_", StringComparison.Ordinal);
        }

        public static GraphicsFormat GetGraphicsFormat(TextureFormat format, bool isSRGB)
        {
            switch (format)
            {
                case TextureFormat.Alpha8:
                case TextureFormat.R8:
                    return isSRGB && format == TextureFormat.R8 ? GraphicsFormat.R8_SRGB : GraphicsFormat.R8_UNorm;
                case TextureFormat.RG16:
                    return isSRGB ? GraphicsFormat.R8G8_SRGB : GraphicsFormat.R8G8_UNorm;
                case TextureFormat.RGB24:
                    return isSRGB ? GraphicsFormat.R8G8B8_SRGB : GraphicsFormat.R8G8B8_UNorm;
                case TextureFormat.BGRA32:
                    return isSRGB ? GraphicsFormat.B8G8R8A8_SRGB : GraphicsFormat.B8G8R8A8_UNorm;
                case TextureFormat.R16:
                    return GraphicsFormat.R16_UNorm;
                case TextureFormat.RG32:
                    return GraphicsFormat.R16G16_UNorm;
                case TextureFormat.RGB48:
                    return GraphicsFormat.R16G16B16_UNorm;
                case TextureFormat.RGBA64:
                    return GraphicsFormat.R16G16B16A16_UNorm;
                case TextureFormat.RHalf:
                    return GraphicsFormat.R16_SFloat;
                case TextureFormat.RGHalf:
                    return GraphicsFormat.R16G16_SFloat;
                case TextureFormat.RGBAHalf:
                    return GraphicsFormat.R16G16B16A16_SFloat;
                case TextureFormat.RFloat:
                    return GraphicsFormat.R32_SFloat;
                case TextureFormat.RGFloat:
                    return GraphicsFormat.R32G32_SFloat;
                case TextureFormat.RGBAFloat:
                    return GraphicsFormat.R32G32B32A32_SFloat;
                case TextureFormat.RGB9e5Float:
                    return GraphicsFormat.E5B9G9R9_UFloatPack32;
                case TextureFormat.DXT1:
                    return isSRGB ? GraphicsFormat.RGBA_DXT1_SRGB : GraphicsFormat.RGBA_DXT1_UNorm;
                case TextureFormat.DXT5:
                    return isSRGB ? GraphicsFormat.RGBA_DXT5_SRGB : GraphicsFormat.RGBA_DXT5_UNorm;
                case TextureFormat.BC7:
                    return isSRGB ? GraphicsFormat.RGBA_BC7_SRGB : GraphicsFormat.RGBA_BC7_UNorm;
                // RGB565 has no case of its own and falls back to R8G8B8A8 here. Unity maps it to
                // its own 16-bit packed format, B5G6R5_UNormPack16, which this enum lacks.
                default:
                    return isSRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
            }
        }

        public static GraphicsFormat GetGraphicsFormat(RenderTextureFormat format, bool isSRGB)
        {
            return GetGraphicsFormat(RenderTexture.StorageFormat(format), isSRGB);
        }

        public static GraphicsFormat GetGraphicsFormat(RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return GetGraphicsFormat(format, readWrite == RenderTextureReadWrite.sRGB);
        }

        public static TextureFormat GetTextureFormat(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R8_SRGB:
                case GraphicsFormat.R8_UNorm:
                    return TextureFormat.R8;
                case GraphicsFormat.R8G8_SRGB:
                case GraphicsFormat.R8G8_UNorm:
                    return TextureFormat.RG16;
                case GraphicsFormat.R8G8B8_SRGB:
                case GraphicsFormat.R8G8B8_UNorm:
                    return TextureFormat.RGB24;
                case GraphicsFormat.B8G8R8A8_SRGB:
                case GraphicsFormat.B8G8R8A8_UNorm:
                    return TextureFormat.BGRA32;
                case GraphicsFormat.R16_UNorm:
                case GraphicsFormat.D16_UNorm:
                    return TextureFormat.R16;
                case GraphicsFormat.R16G16_UNorm:
                    return TextureFormat.RG32;
                case GraphicsFormat.R16G16B16_UNorm:
                    return TextureFormat.RGB48;
                case GraphicsFormat.R16G16B16A16_UNorm:
                    return TextureFormat.RGBA64;
                case GraphicsFormat.R16_SFloat:
                    return TextureFormat.RHalf;
                case GraphicsFormat.R16G16_SFloat:
                    return TextureFormat.RGHalf;
                case GraphicsFormat.R16G16B16_SFloat:
                case GraphicsFormat.R16G16B16A16_SFloat:
                    return TextureFormat.RGBAHalf;
                case GraphicsFormat.R32_SFloat:
                case GraphicsFormat.D32_SFloat:
                case GraphicsFormat.D24_UNorm_S8_UInt:
                case GraphicsFormat.D32_SFloat_S8_UInt:
                    return TextureFormat.RFloat;
                case GraphicsFormat.R32G32_SFloat:
                    return TextureFormat.RGFloat;
                case GraphicsFormat.R32G32B32_SFloat:
                case GraphicsFormat.R32G32B32A32_SFloat:
                case GraphicsFormat.B10G11R11_UFloatPack32:
                    return TextureFormat.RGBAFloat;
                case GraphicsFormat.E5B9G9R9_UFloatPack32:
                    return TextureFormat.RGB9e5Float;
                default:
                    return TextureFormat.RGBA32;
            }
        }
    }
}
