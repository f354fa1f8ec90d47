using System.IO;
using System.Text;

/// <summary>
/// The first bytes of a (decompressed) .blend file. Classic files: "BLENDER", '_' (4-byte
/// pointers) or '-' (8-byte), 'v' (little endian) or 'V' (big endian), three version digits.
/// Newer files: "BLENDER", two digits giving the header size, '-', two format digits, 'v', four
/// version digits; their block headers have 64-bit fields.
/// </summary>
public class BlendHeader
{
    public int pointerSize;
    public bool littleEndian;
    /// <summary>Blender version times 100, e.g. 293 or 420.</summary>
    public int version;
    public int fileFormat;
    public bool newStyle;
    public int headerSize;
    public int blockHeaderSize;

    public static BlendHeader Parse(byte[] data)
    {
        if (data == null || data.Length < 12 || Encoding.ASCII.GetString(data, 0, 7) != "BLENDER")
            throw new InvalidDataException("This is not a Blender file (no BLENDER signature).");
        BlendHeader h = new BlendHeader();
        if (IsDigit(data[7]) && IsDigit(data[8]))
        {
            h.newStyle = true;
            h.headerSize = (data[7] - '0') * 10 + (data[8] - '0');
            if (h.headerSize < 17 || data.Length < h.headerSize || data[9] != '-')
                throw new InvalidDataException("This Blender file has a header JalnoNor does not understand.");
            h.pointerSize = 8;
            h.fileFormat = Digits(data, 10, 2);
            h.littleEndian = data[12] == 'v';
            h.version = Digits(data, 13, 4);
            h.blockHeaderSize = 32;
        }
        else
        {
            h.headerSize = 12;
            if (data[7] == '_') h.pointerSize = 4;
            else if (data[7] == '-') h.pointerSize = 8;
            else throw new InvalidDataException("This Blender file has an unknown pointer size marker.");
            h.littleEndian = data[8] == 'v';
            h.version = Digits(data, 9, 3);
            h.blockHeaderSize = 16 + h.pointerSize;
        }
        if (!h.littleEndian)
            throw new InvalidDataException("This Blender file was saved big-endian, which JalnoNor does not read. Re-save it with a current Blender.");
        return h;
    }

    static bool IsDigit(byte b)
    {
        return b >= '0' && b <= '9';
    }

    static int Digits(byte[] data, int start, int count)
    {
        int v = 0;
        for (int i = 0; i < count; i++)
        {
            byte b = data[start + i];
            if (!IsDigit(b)) throw new InvalidDataException("This Blender file's version is unreadable.");
            v = v * 10 + (b - '0');
        }
        return v;
    }
}
