using System;
using System.IO;
using UnityEngine;

/// <summary>
/// TGA handling for models whose textures are found on disk: deciding
/// whether bytes or a stream hold a TGA, and laying decoded pixels out
/// for the downstream extractor.
/// </summary>
public static class ModelTgaTexture
{
    /// <summary>
    /// Input shorter than the 18-byte TGA header is never treated as a TGA.
    /// </summary>
    const int TgaMinimumSize = 18;
    /// <summary>
    /// A TGA 2.0 footer is 26 bytes: two 4-byte offsets followed by the 18-byte signature.
    /// </summary>
    const int Tga2FooterLength = 26;
    const int Tga2SignatureLength = 18;
    const string Tga2Signature = "TRUEVISION-XFILE.";

    // ------------------------------------------------------------------
    // Steering - cheap first, so that a PNG/JPG asked for under a .tga
    // name is never read as one.
    // ------------------------------------------------------------------

    /// <summary>
    /// True when the bytes carry no other format's signature and either
    /// end in a TGA 2.0 footer or come under a .tga name. Deliberately
    /// reluctant: reading PNG/JPG/DDS bytes as TGA would make them come
    /// out as noise.
    /// </summary>
    public static bool LooksLikeTga(byte[] data, string nameHint)
    {
        if (data == null || data.Length < TgaMinimumSize) return false;
        // Signatures are checked before the footer and the name, so a PNG saved under a .tga name
        // is rejected.
        if (HasOtherSignature(data)) return false;

        if (HasTga2Footer(data)) return true;
        // Older TGA files carry no footer, so for them the .tga name is the only evidence left.
        return NameSaysTga(nameHint);
    }

    /// <summary>
    /// Same test against a stream.
    ///
    /// Reads two small windows rather than the whole stream: the first
    /// bytes for the other formats' signatures, and the last 26 bytes for
    /// the TGA 2.0 footer. Restores the position.
    /// </summary>
    public static bool StreamLooksLikeTga(Stream stream, string nameHint)
    {
        if (stream == null || !stream.CanRead || !stream.CanSeek) return false;
        long restore = stream.Position;
        try
        {
            long length = stream.Length;
            if (length < TgaMinimumSize) return false;

            var head = new byte[16];
            stream.Position = 0;
            // The file is at least 18 bytes here, so the 16-byte head can always be filled. Four
            // bytes cover the longest signature that is checked.
            if (ReadFully(stream, head, (int)Math.Min(16, length)) < 2) return false;
            if (HasOtherSignature(head)) return false;

            // The footer is only looked for when the file can hold both a header and a footer: at
            // least 18 + 26 = 44 bytes.
            if (length >= TgaMinimumSize + Tga2FooterLength)
            {
                var tail = new byte[Tga2FooterLength];
                stream.Position = length - Tga2FooterLength;
                if (ReadFully(stream, tail, tail.Length) == tail.Length && HasTga2Footer(tail))
                    return true;
            }

            return NameSaysTga(nameHint);
        }
        catch (Exception) { return false; }
        finally { try { stream.Position = restore; } catch (Exception) { } }
    }

    /// <summary>
    /// The formats whose signature is unambiguous. A file named .tga that
    /// starts with one of these is not a TGA.
    /// </summary>
    public static bool HasOtherSignature(byte[] data)
    {
        if (StartsWith(data, 0x89, 0x50, 0x4E, 0x47)) return true;  // PNG
        if (StartsWith(data, 0xFF, 0xD8, 0xFF)) return true;        // JPEG
        if (StartsWith(data, 0x42, 0x4D)) return true;              // BMP
        if (StartsWith(data, 0x47, 0x49, 0x46)) return true;        // GIF
        if (StartsWith(data, 0x38, 0x42, 0x50, 0x53)) return true;  // PSD
        if (StartsWith(data, 0x52, 0x49, 0x46, 0x46)) return true;  // RIFF/WEBP
        if (StartsWith(data, 0x76, 0x2F, 0x31, 0x01)) return true;  // OpenEXR
        if (StartsWith(data, 0x23, 0x3F)) return true;              // HDR/PIC
        if (StartsWith(data, 0x44, 0x44, 0x53, 0x20)) return true;  // DDS
        if (StartsWith(data, 0x49, 0x49, 0x2A, 0x00)) return true;  // TIFF LE
        if (StartsWith(data, 0x4D, 0x4D, 0x00, 0x2A)) return true;  // TIFF BE
        return false;
    }

    public static bool NameSaysTga(string nameHint)
    {
        if (string.IsNullOrEmpty(nameHint)) return false;
        string ext;
        try { ext = Path.GetExtension(nameHint); }
        catch (ArgumentException) { return false; }
        return string.Equals(ext, ".tga", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// TGA 2.0 marks itself at the end of the file, and the marker is
    /// specified rather than heuristic - 18 bytes starting with
    /// "TRUEVISION-XFILE." followed by a NUL.
    /// </summary>
    public static bool HasTga2Footer(byte[] data)
    {
        if (data == null || data.Length < Tga2FooterLength) return false;
        // Example: for a 26-byte tail, start is 8, the 17 signature characters are compared at
        // bytes 8 to 24, and byte 25 must be the NUL.
        int start = data.Length - Tga2SignatureLength;
        for (int i = 0; i < Tga2Signature.Length; i++)
            if (data[start + i] != (byte)Tga2Signature[i]) return false;
        return data[data.Length - 1] == 0;
    }

    // ------------------------------------------------------------------
    // Layout - the shape the downstream extractor takes: RGBA with the
    // first row at the bottom.
    // ------------------------------------------------------------------

    /// <summary>
    /// The decoder's top-down colors laid out bottom-up as flat RGBA32.
    /// Do not "simplify" the flip away: an unflipped buffer samples the
    /// wrong V.
    /// </summary>
    public static byte[] ToBottomUpRgba(DecodedImage img)
    {
        int w = img.width, h = img.height;
        var rgba = new byte[w * h * 4];
        for (int row = 0; row < h; row++)
        {
            int srcRow = row * w;
            // Example: with h = 4, source row 0 is written to destination row 3, at offset 3 * w *
            // 4.
            int dstRow = (h - 1 - row) * w * 4;   // top-down --> from bottom
            for (int x = 0; x < w; x++)
            {
                var c = img.pixelsTopDown[srcRow + x];
                int d = dstRow + x * 4;
                rgba[d] = c.r; rgba[d + 1] = c.g; rgba[d + 2] = c.b; rgba[d + 3] = c.a;
            }
        }
        return rgba;
    }

    /// <summary>
    /// Reads a whole stream from its start and puts the position back
    /// where it was, for a stream that is still going to be read.
    /// </summary>
    public static byte[] PeekAll(Stream stream)
    {
        if (stream == null || !stream.CanRead || !stream.CanSeek) return null;
        long restore = stream.Position;
        try
        {
            stream.Position = 0;
            long length = stream.Length;
            // Empty streams, and streams too long for an int-indexed byte array, give null.
            if (length <= 0 || length > int.MaxValue) return null;
            var data = new byte[length];
            return ReadFully(stream, data, data.Length) == data.Length ? data : null;
        }
        catch (Exception) { return null; }
        finally { try { stream.Position = restore; } catch (Exception) { } }
    }

    static int ReadFully(Stream stream, byte[] buffer, int count)
    {
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            // A read of zero bytes means end of stream; callers compare the returned count with
            // what they asked for.
            if (n <= 0) break;
            read += n;
        }
        return read;
    }

    static bool StartsWith(byte[] data, params byte[] magic)
    {
        // Input shorter than the signature is a non-match rather than an index error.
        if (data.Length < magic.Length) return false;
        for (int i = 0; i < magic.Length; i++)
            if (data[i] != magic[i]) return false;
        return true;
    }
}
