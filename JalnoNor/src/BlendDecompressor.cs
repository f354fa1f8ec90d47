/*
 * Turns a file's raw bytes into the flat uncompressed image the parser walks. It checks for gzip
 * first, then zstd through ZstdDecoder, then the plain BLENDER signature, and reports which one
 * matched through compression. LooksLikeBlend makes the same three checks without decompressing.
 */
using System;
using System.IO;
using System.IO.Compression;

/// <summary>
/// A .blend file is either plain ("BLENDER"), gzip (1F 8B), or zstd (28 B5 2F FD)
/// compressed. We inflate a compressed file whole, in memory, before parsing: the
/// block addresses inside point at one flat image of the file, so nothing else in
/// the parser has to care how it arrived.
/// </summary>
public static class BlendDecompressor
{
    /// <summary>The file's bytes, decompressed when needed. Throws with a
    /// player-readable message when the bytes aren't a Blender file.</summary>
    public static byte[] Decompress(byte[] raw, out string compression)
    {
        if (raw == null || raw.Length < 4)
            throw new InvalidDataException("The file is empty or too short to be a Blender file.");

        if (raw[0] == 0x1F && raw[1] == 0x8B)
        {
            compression = "gzip";
            using (MemoryStream src = new MemoryStream(raw))
            using (GZipStream gz = new GZipStream(src, CompressionMode.Decompress))
            using (MemoryStream dst = new MemoryStream(raw.Length * 4))
            {
                gz.CopyTo(dst);
                return dst.ToArray();
            }
        }
        if (ZstdDecoder.IsZstd(raw))
        {
            compression = "zstd";
            // ZstdDecoder's InvalidDataException is rewrapped with a player-readable message that
            // keeps the inner message as details.
            try
            {
                return ZstdDecoder.Decompress(raw);
            }
            catch (InvalidDataException e)
            {
                throw new InvalidDataException(
                    "JalnoNor could not decompress this Blender file. It may be damaged."
                    + "\n\nDetails: " + e.Message);
            }
        }
        // A plain file is returned as the same array that was passed in.
        if (raw.Length >= 7 && raw[0] == 'B' && raw[1] == 'L' && raw[2] == 'E' && raw[3] == 'N'
            && raw[4] == 'D' && raw[5] == 'E' && raw[6] == 'R')
        {
            compression = "none";
            return raw;
        }
        throw new InvalidDataException(
            "This is not a Blender file (no BLENDER signature, not gzip or zstd compressed).");
    }

    /// <summary>Cheap sniff: does this byte array look
    /// like a Blender file (plain, gzip, or zstd)?</summary>
    public static bool LooksLikeBlend(byte[] raw)
    {
        // Requires seven bytes even for the compressed checks, whereas Decompress accepts
        // four-byte input, so a 5-byte gzip header passes there but not here.
        if (raw == null || raw.Length < 7) return false;
        if (raw[0] == 0x1F && raw[1] == 0x8B) return true;
        if (ZstdDecoder.IsZstd(raw)) return true;
        return raw[0] == 'B' && raw[1] == 'L' && raw[2] == 'E' && raw[3] == 'N' && raw[4] == 'D'
            && raw[5] == 'E' && raw[6] == 'R';
    }
}
