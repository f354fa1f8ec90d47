using UnityEngine;

/// <summary>
/// Pixel fixes applied to imported PBR maps: inverting gloss into roughness, flipping a
/// DirectX normal map's green channel to OpenGL, and splitting one channel out of a packed mask.
/// Textures must be readable.
/// </summary>
public static class MapPixelCorrections
{
    /// <summary>Inverts red, green and blue in place (alpha kept); returns the same texture.</summary>
    public static Texture2D Invert(Texture2D tex)
    {
        if (tex == null || !tex.isReadable) return tex;
        Color32[] px = tex.GetPixels32();
        for (int i = 0; i < px.Length; i++)
        {
            px[i].r = (byte)(255 - px[i].r);
            px[i].g = (byte)(255 - px[i].g);
            px[i].b = (byte)(255 - px[i].b);
        }
        tex.SetPixels32(px);
        tex.Apply(tex.mipmapCount > 1);
        return tex;
    }

    /// <summary>Inverts the green channel in place; returns the same texture.</summary>
    public static Texture2D FlipGreen(Texture2D tex)
    {
        if (tex == null || !tex.isReadable) return tex;
        Color32[] px = tex.GetPixels32();
        for (int i = 0; i < px.Length; i++) px[i].g = (byte)(255 - px[i].g);
        tex.SetPixels32(px);
        tex.Apply(tex.mipmapCount > 1);
        return tex;
    }

    /// <summary>A new linear greyscale texture holding one channel (0 red, 1 green, 2 blue,
    /// 3 alpha) of the source; null when the source cannot be read.</summary>
    public static Texture2D ExtractChannel(Texture2D source, int channel, string name)
    {
        if (source == null || !source.isReadable || channel < 0 || channel > 3) return null;
        Color32[] px = source.GetPixels32();
        var outPx = new Color32[px.Length];
        for (int i = 0; i < px.Length; i++)
        {
            byte v = channel == 0 ? px[i].r : channel == 1 ? px[i].g : channel == 2 ? px[i].b : px[i].a;
            outPx[i] = new Color32(v, v, v, 255);
        }
        var tex = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true, true);
        tex.name = name ?? "";
        tex.wrapMode = source.wrapMode;
        tex.SetPixels32(outPx);
        tex.Apply(true);
        return tex;
    }
}
