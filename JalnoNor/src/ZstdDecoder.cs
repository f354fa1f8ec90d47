using System;
using System.IO;
using ZstdSharp;

/// <summary>
/// Zstandard frames (the compression newer Blender versions save with), decoded by the
/// ZstdSharp library. Every frame in the buffer is decoded, in order.
/// </summary>
public static class ZstdDecoder
{
    /// <summary>The frame magic number 0xFD2FB528, little-endian.</summary>
    public static bool IsZstd(byte[] raw)
    {
        return raw != null && raw.Length >= 4 && raw[0] == 0x28 && raw[1] == 0xB5 && raw[2] == 0x2F && raw[3] == 0xFD;
    }

    /// <summary>The decompressed bytes; InvalidDataException when the data is damaged.</summary>
    public static byte[] Decompress(byte[] raw)
    {
        if (!IsZstd(raw)) throw new InvalidDataException("not a Zstandard frame");
        try
        {
            using (var src = new MemoryStream(raw))
            using (var z = new DecompressionStream(src))
            using (var dst = new MemoryStream(raw.Length * 4))
            {
                z.CopyTo(dst);
                return dst.ToArray();
            }
        }
        catch (Exception e) when (!(e is InvalidDataException))
        {
            throw new InvalidDataException(e.Message, e);
        }
    }
}
