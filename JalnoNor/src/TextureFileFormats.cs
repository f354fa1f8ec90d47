/*
 * Maps TextureFileFormat values to and from extensions, display labels, file paths and stored
 * preference indices. Unmatched values give PNG, except in FromPath, which returns the caller's
 * fallback.
 */
using System;
using System.IO;
using UnityEngine;

public static class TextureFileFormats {
    public static string Extension(TextureFileFormat format) {
        switch (format) {
            case TextureFileFormat.Tga: return "tga";
            case TextureFileFormat.Exr: return "exr";
            default: return "png";
        }
    }

    public static string Label(TextureFileFormat format) {
        switch (format) {
            case TextureFileFormat.Tga: return "TGA";
            case TextureFileFormat.Exr: return "EXR";
            default: return "PNG";
        }
    }

    /// <summary>
    /// The label order matches FromIndex, so a label's position is its stored index: 0 PNG, 1 TGA,
    /// 2 EXR.
    /// </summary>
    public static string[] Labels() {
        return new string[] { "PNG", "TGA", "EXR" };
    }

    public static TextureFileFormat FromPath(string path, TextureFileFormat fallback) {
        if (string.IsNullOrEmpty(path)) return fallback;
        string ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext)) return fallback;
        // Case and the leading dot are ignored, so "Photo.TGA" gives Tga.
        ext = ext.TrimStart('.').ToLowerInvariant();
        if (ext == "tga") return TextureFileFormat.Tga;
        if (ext == "png") return TextureFileFormat.Png;
        if (ext == "exr") return TextureFileFormat.Exr;
        return fallback;
    }

    public static TextureFileFormat FromIndex(int i) {
        if (i == 1) return TextureFileFormat.Tga;
        if (i == 2) return TextureFileFormat.Exr;
        return TextureFileFormat.Png;
    }
}
