using System.Text;

/// <summary>
/// Big-endian reader over a byte array, as Photoshop's ABR and PSD files store their numbers.
/// Reads past the end throw IndexOutOfRange, so callers check CanRead first.
/// </summary>
public class AbrBinaryReader {
    public readonly byte[] data;
    public int position;

    public AbrBinaryReader(byte[] data) {
        this.data = data ?? new byte[0];
    }

    public int Length { get { return data.Length; } }

    public int Remaining { get { return data.Length - position; } }

    public bool CanRead(int count) {
        return count >= 0 && position >= 0 && (long)position + count <= data.Length;
    }

    public void Seek(int offset) {
        position = offset;
    }

    public void Skip(int count) {
        position += count;
    }

    public byte ReadByte() {
        return data[position++];
    }

    public ushort ReadUInt16() {
        int v = (data[position] << 8) | data[position + 1];
        position += 2;
        return (ushort)v;
    }

    public short ReadInt16() {
        return (short)ReadUInt16();
    }

    public uint ReadUInt32() {
        uint v = ((uint)data[position] << 24) | ((uint)data[position + 1] << 16) | ((uint)data[position + 2] << 8) | data[position + 3];
        position += 4;
        return v;
    }

    public int ReadInt32() {
        return (int)ReadUInt32();
    }

    public string ReadAscii(int count) {
        string s = Encoding.ASCII.GetString(data, position, count);
        position += count;
        return s;
    }

    /// <summary>Pascal string: a length byte, the text, padded so the whole takes a multiple of pad bytes.</summary>
    public string ReadPascalString(int pad) {
        int n = ReadByte();
        string s = Encoding.ASCII.GetString(data, position, n);
        position += n;
        int total = n + 1;
        if (pad > 1 && total % pad != 0) position += pad - total % pad;
        return s;
    }

    /// <summary>UTF-16BE string preceded by its length in characters (the last may be a terminating zero).</summary>
    public string ReadUnicodeString() {
        int n = ReadInt32();
        StringBuilder sb = new StringBuilder(n);
        for (int i = 0; i < n; i++) {
            char c = (char)ReadUInt16();
            if (c != 0) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Unpacks one PackBits row of compressedLength bytes into target at offset, writing at most
    /// rowBytes. A header n of 0..127 copies n+1 literal bytes; -1..-127 repeats the next byte
    /// 1-n times; -128 is skipped. The reader always ends just past the compressed row.
    /// </summary>
    public void DecodePackBitsRow(byte[] target, int offset, int compressedLength, int rowBytes) {
        int end = position + compressedLength;
        int written = 0;
        while (position < end && written < rowBytes) {
            sbyte n = (sbyte)data[position++];
            if (n >= 0) {
                int count = n + 1;
                for (int i = 0; i < count && position < end; i++) {
                    byte b = data[position++];
                    if (written < rowBytes) target[offset + written++] = b;
                }
            } else if (n != -128) {
                int count = 1 - n;
                if (position >= end) break;
                byte b = data[position++];
                for (int i = 0; i < count && written < rowBytes; i++) target[offset + written++] = b;
            }
        }
        position = end;
    }
}
