/// <summary>
/// The print density in a JPEG's JFIF header (APP0 "JFIF\0": units, X and Y density), so a
/// printer scales the page to the intended dots per inch.
/// </summary>
public static class JfifDensity
{
    /// <summary>Offset of the JFIF units byte, or -1 when the data has no JFIF header.</summary>
    static int UnitsOffset(byte[] b)
    {
        if (b == null || b.Length < 20 || b[0] != 0xFF || b[1] != 0xD8) return -1;
        int pos = 2;
        while (pos + 4 <= b.Length && b[pos] == 0xFF)
        {
            byte marker = b[pos + 1];
            int len = (b[pos + 2] << 8) | b[pos + 3];
            if (marker == 0xDA || len < 2) return -1;
            if (marker == 0xE0 && len >= 16 && pos + 4 + 12 <= b.Length
                && b[pos + 4] == 'J' && b[pos + 5] == 'F' && b[pos + 6] == 'I' && b[pos + 7] == 'F' && b[pos + 8] == 0)
                return pos + 11;
            pos += 2 + len;
        }
        return -1;
    }

    /// <summary>Sets the density to dpi dots per inch in place; false when there is no JFIF
    /// header to hold it or the value does not fit.</summary>
    public static bool Stamp(byte[] jpeg, int dpi)
    {
        int u = UnitsOffset(jpeg);
        if (u < 0 || dpi <= 0 || dpi > 65535) return false;
        jpeg[u] = 1;
        jpeg[u + 1] = (byte)(dpi >> 8); jpeg[u + 2] = (byte)dpi;
        jpeg[u + 3] = (byte)(dpi >> 8); jpeg[u + 4] = (byte)dpi;
        return true;
    }

    /// <summary>The horizontal density in dots per inch (converted from dots per cm when the
    /// file uses those); 0 when it has none.</summary>
    public static int Read(byte[] jpeg)
    {
        int u = UnitsOffset(jpeg);
        if (u < 0) return 0;
        int x = (jpeg[u + 1] << 8) | jpeg[u + 2];
        if (jpeg[u] == 1) return x;
        if (jpeg[u] == 2) return (int)System.Math.Round(x * 2.54);
        return 0;
    }
}
