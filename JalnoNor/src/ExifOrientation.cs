/*
 * Walks the JPEG's marker segments from the start-of-image marker until it finds an APP1 segment
 * that opens with the Exif header, then reads the TIFF header and scans the first IFD for the
 * orientation entry. Read wraps the walk so that a read past the end of truncated data also gives
 * 1.
 */
using System;

/// <summary>
/// Reads the EXIF orientation tag (0x0112, values 1 to 8) from a JPEG's APP1 segment. Anything
/// that isn't a JPEG with a readable tag reads as 1 (upright).
/// </summary>
public static class ExifOrientation
{
    public static int Read(byte[] data)
    {
        try
        {
            return ReadInner(data);
        }
        catch (IndexOutOfRangeException)
        {
            // U16 and U32 do no bounds checks, so a short or cut-off file ends up here.
            return 1;
        }
    }

    private static int ReadInner(byte[] d)
    {
        if (d == null || d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return 1;
        int p = 2;
        while (p + 4 <= d.Length)
        {
            if (d[p] != 0xFF) return 1;
            byte marker = d[p + 1];
            // Once scan data (0xDA) or end of image (0xD9) is reached, no APP segment can follow.
            if (marker == 0xD9 || marker == 0xDA) return 1;
            // The big-endian length counts its own two bytes but not the marker, so the next
            // segment starts at p + 2 + len: with p = 2 and len = 16, that is 20.
            int len = (d[p + 2] << 8) | d[p + 3];
            if (len < 2) return 1;
            int body = p + 4;
            if (marker == 0xE1 && body + 6 <= d.Length && d[body] == 'E' && d[body + 1] == 'x' && d[body + 2] == 'i'
                && d[body + 3] == 'f' && d[body + 4] == 0 && d[body + 5] == 0)
            {
                // Offsets inside the TIFF block count from just after "Exif\0\0", and the segment
                // end bounds the IFD.
                return FromTiff(d, body + 6, p + 2 + len);
            }
            p += 2 + len;
        }
        return 1;
    }

    private static int FromTiff(byte[] d, int tiff, int end)
    {
        bool little;
        if (d[tiff] == 'I' && d[tiff + 1] == 'I') little = true;
        else if (d[tiff] == 'M' && d[tiff + 1] == 'M') little = false;
        else return 1;
        if (U16(d, tiff + 2, little) != 42) return 1;
        // The IFD offset is relative to the TIFF header, not to the file.
        int ifd = tiff + (int)U32(d, tiff + 4, little);
        if (ifd + 2 > end) return 1;
        int count = U16(d, ifd, little);
        for (int i = 0; i < count; i++)
        {
            // Each IFD entry is 12 bytes: tag, type, count, then the value, whose first short sits
            // at entry + 8.
            int entry = ifd + 2 + i * 12;
            if (entry + 12 > end) return 1;
            if (U16(d, entry, little) != 0x0112) continue;
            int value = U16(d, entry + 8, little);
            return value >= 1 && value <= 8 ? value : 1;
        }
        return 1;
    }

    private static int U16(byte[] d, int at, bool little)
    {
        return little ? d[at] | (d[at + 1] << 8) : (d[at] << 8) | d[at + 1];
    }

    private static uint U32(byte[] d, int at, bool little)
    {
        return little
            ? (uint)(d[at] | (d[at + 1] << 8) | (d[at + 2] << 16) | (d[at + 3] << 24))
            : (uint)((d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3]);
    }
}
