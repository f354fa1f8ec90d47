using UnityEngine;

/// <summary>
/// Writes a texture as a TGA file (Truevision format): uncompressed 32-bit BGRA, rows bottom
/// first as the texture stores them, with the TRUEVISION-XFILE footer. Null when the texture
/// cannot be read.
/// </summary>
public static class TgaEncoder
{
    public static byte[] Encode(Texture2D texture)
    {
        if (texture == null || !texture.isReadable) return null;
        int w = texture.width, h = texture.height;
        if (w <= 0 || h <= 0 || w > 65535 || h > 65535) return null;
        Color32[] px = texture.GetPixels32();
        const string Footer = "TRUEVISION-XFILE.\0";
        var data = new byte[18 + w * h * 4 + 8 + Footer.Length];
        data[2] = 2;                       // uncompressed true colour
        data[12] = (byte)(w & 0xFF); data[13] = (byte)(w >> 8);
        data[14] = (byte)(h & 0xFF); data[15] = (byte)(h >> 8);
        data[16] = 32;                     // bits per pixel
        data[17] = 8;                      // 8 alpha bits, origin bottom left
        int o = 18;
        for (int i = 0; i < w * h; i++)
        {
            Color32 c = px[i];
            data[o++] = c.b; data[o++] = c.g; data[o++] = c.r; data[o++] = c.a;
        }
        o += 8;                            // no extension or developer area
        for (int i = 0; i < Footer.Length; i++) data[o++] = (byte)Footer[i];
        return data;
    }
}
