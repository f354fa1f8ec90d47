using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Loads an image file or its bytes into a readable Texture2D. Photoshop files go through
/// <see cref="PsdDecoder"/>; the rest through the engine's decoder. On failure the result is
/// null and <see cref="LastError"/> says why.
/// </summary>
public static class ImageFileLoader
{
    /// <summary>Why the last load failed; "" after a load that worked.</summary>
    public static string LastError = "";

    public static Texture2D Load(string path, bool linear = false, bool mipmaps = true)
    {
        LastError = "";
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            LastError = "file not found: " + path;
            return null;
        }
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception e)
        {
            LastError = "could not read the file: " + e.Message;
            return null;
        }
        return LoadFromBytes(bytes, path, linear, mipmaps);
    }

    /// <summary>Decodes bytes; <paramref name="nameHint"/> (a path or URL) names the texture and
    /// helps tell the format.</summary>
    public static Texture2D LoadFromBytes(byte[] bytes, string nameHint, bool linear = false, bool mipmaps = true)
    {
        LastError = "";
        if (bytes == null || bytes.Length == 0)
        {
            LastError = "the file is empty";
            return null;
        }
        string name = string.IsNullOrEmpty(nameHint) ? "image" : Path.GetFileNameWithoutExtension(StripQuery(nameHint));
        if (IsPsd(bytes))
        {
            DecodedImage image = PsdDecoder.Decode(bytes);
            if (image == null || !image.ok)
            {
                LastError = image != null && !string.IsNullOrEmpty(image.error) ? image.error : "could not decode the Photoshop image";
                return null;
            }
            var psd = new Texture2D(image.width, image.height, TextureFormat.RGBA32, mipmaps, linear);
            psd.name = name;
            psd.SetPixels32(FlipRows(image.pixelsTopDown, image.width, image.height));
            psd.Apply(mipmaps);
            return psd;
        }
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps, linear);
        tex.name = name;
        if (!tex.LoadImage(bytes))
        {
            UnityEngine.Object.Destroy(tex);
            string ext = ImageFileExtensions.Normalize(StripQuery(nameHint ?? ""));
            LastError = ext.Length > 0 && !ImageFileExtensions.Matches(ext)
                ? "." + ext + " is not an image format JalnoNor reads"
                : "the image data could not be decoded (damaged or unsupported variant)";
            return null;
        }
        return tex;
    }

    /// <summary>Decodes the formats JalnoNor reads itself (Photoshop, TGA) to top-down pixels
    /// without making a texture; null for any other format.</summary>
    public static DecodedImage DecodeOnly(byte[] data, string nameHint)
    {
        if (data == null || data.Length == 0) return null;
        if (IsPsd(data)) return PsdDecoder.Decode(data);
        if (!ModelTgaTexture.LooksLikeTga(data, nameHint)) return null;
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
        try
        {
            if (!tex.LoadImage(data)) return DecodedImage.Fail("the TGA data could not be decoded");
            return DecodedImage.From(tex.width, tex.height, FlipRows(tex.GetPixels32(), tex.width, tex.height));
        }
        finally
        {
            UnityEngine.Object.Destroy(tex);
        }
    }

    private static bool IsPsd(byte[] b)
    {
        return b.Length >= 4 && b[0] == (byte)'8' && b[1] == (byte)'B' && b[2] == (byte)'P' && b[3] == (byte)'S';
    }

    /// <summary>Swaps row order (top-down to bottom-up and back).</summary>
    private static Color32[] FlipRows(Color32[] src, int w, int h)
    {
        var dst = new Color32[w * h];
        for (int y = 0; y < h; y++) Array.Copy(src, y * w, dst, (h - 1 - y) * w, w);
        return dst;
    }

    private static string StripQuery(string s)
    {
        int q = s.IndexOfAny(new[] { '?', '#' });
        return q >= 0 ? s.Substring(0, q) : s;
    }
}
