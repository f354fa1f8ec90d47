/*
 * Turns a texture into file bytes for an export format. TGA and EXR go to their own encoders, and
 * every other value goes to Unity's PNG encoder.
 */
using UnityEngine;

public static class TextureEncoder {
    public static byte[] Encode(Texture2D texture, TextureFileFormat format) {
        return Encode(texture, format, true);
    }

    /// <summary>
    /// A null texture gives null. isColor and the current ACES color space are used only by the EXR
    /// path.
    /// </summary>
    public static byte[] Encode(Texture2D texture, TextureFileFormat format, bool isColor) {
        if (texture == null) return null;
        switch (format) {
            case TextureFileFormat.Tga: return TgaEncoder.Encode(texture);
            case TextureFileFormat.Exr:
                return ExrEncoder.Encode(texture, isColor, TextureExportFormatSetting.CurrentExrSpace());
            default: return texture.EncodeToPNG();
        }
    }

    public static string EncoderName(TextureFileFormat format) {
        if (format == TextureFileFormat.Exr) return "ExrEncoder";
        if (format == TextureFileFormat.Tga) return "TgaEncoder";
        return "EncodeToPNG";
    }
}
