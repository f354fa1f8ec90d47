// The project's view of one 3dm chunk header: type code, length or value, and where its data lies.
/// <summary>
/// A chunk is a 4-byte type code and a length; a "short" chunk (top bit of the code set) holds a
/// value in place of the length and has no data. Codes with bit 0x8000 end their data with a 4-byte CRC.
/// </summary>
public class RhinoChunk
{
    public uint tcode;
    /// <summary>The data length (CRC included), or a short chunk's value.</summary>
    public long value;
    /// <summary>Position of the chunk header.</summary>
    public int start;
    /// <summary>Position of the first data byte.</summary>
    public int dataStart;

    public bool IsShort()
    {
        return (tcode & 0x80000000u) != 0;
    }

    public bool HasCrc()
    {
        return !IsShort() && (tcode & 0x8000u) != 0;
    }

    public int DataEnd()
    {
        return IsShort() ? dataStart : dataStart + (int)value;
    }

    /// <summary>The data length without the trailing CRC.</summary>
    public int PayloadLength()
    {
        if (IsShort()) return 0;
        return HasCrc() ? (int)value - 4 : (int)value;
    }
}
