/*
 * Copies one channel of a readable texture into the red, green and blue of a new opaque RGBA32
 * texture with mipmaps, inverting it when asked, and returns null for a null or unreadable source.
 */
using UnityEngine;

/// <summary>
/// Pulls one channel of a packed texture out as a grayscale image.
/// </summary>
public static class BlendTextureChannels
{
    /// <param name="component">0 = R, 1 = G, 2 = B, 3 = A.</param>
    public static Texture2D Extract(Texture2D src, int component, bool invert, bool linear)
    {
        if (src == null || !src.isReadable) return null;

        var pixels = src.GetPixels32();
        var dst = new Color32[pixels.Length];

        for (int i = 0; i < pixels.Length; i++)
        {
            byte v;
            // Any component other than 1, 2 or 3 reads red.
            switch (component)
            {
                case 1:  v = pixels[i].g; break;
                case 2:  v = pixels[i].b; break;
                case 3:  v = pixels[i].a; break;
                default: v = pixels[i].r; break;
            }
            // Inversion mirrors the byte, so 200 becomes 55.
            if (invert) v = (byte)(255 - v);
            dst[i] = new Color32(v, v, v, 255);
        }

        var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true, linear);
        tex.name = src.name + "_" + "RGBA"[Mathf.Clamp(component, 0, 3)] + (invert ? "_inv" : "");
        tex.SetPixels32(dst);
        // Apply(true, false) builds the mipmaps and keeps the pixels readable.
        tex.Apply(true, false);
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        return tex;
    }
}
