using System;
using System.IO;

/// <summary>
/// Reads a zstd bit stream backwards: reading starts just below the end marker (the highest set
/// bit of the last byte) and moves toward the first byte.  Bits below position 0 read as zero.
/// 'bitPos' is the absolute bit index (0 = the lowest-order bit of data[start]);
/// negative positions read as zero bits for peeks and skips of any size.
/// </summary>
public class ZstdBackwardBits
{
    public ZstdBackwardBits(byte[] source, int streamStart, int streamLength)
    {
        if (streamLength <= 0 || streamStart < 0 || streamStart + streamLength > source.Length)
        { throw new InvalidDataException("zstd: empty or out-of-range bit stream"); }
        data = source; start = streamStart; length = streamLength;
        byte b = source[streamStart + streamLength - 1];
        if (b == 0) { throw new InvalidDataException("zstd: bit stream has no end marker"); }
        // Example: a 3-byte stream whose last byte is 0x05 has its marker at bit 2, so bitPos =
        // 2*8 + 2 = 18, just below the marker.
        bitPos = (long)(streamLength - 1) * 8 + HighBit(b);   // the end marker shows where bits stop
    }

    /// <summary>Reads n bits and moves the position back by n.</summary>
    public ulong Read(int n)
    {
        if (n == 0) { return 0; }
        long low = bitPos - n;
        ulong v = Get(low, n);
        bitPos = low;
        return v;
    }

    /// <summary>The n bits Read(n) would return, without consuming them.</summary>
    public ulong Peek(int n)
    {
        if (n == 0) { return 0; }
        return Get(bitPos - n, n);
    }

    /// <summary>Consumes n bits.</summary>
    public void Skip(int n) { bitPos -= n; }

    /// <summary>True once the stream has been read exactly down to its first bit.</summary>
    public bool Finished { get { return bitPos == 0; } }

    /// <summary>
    /// n bits whose lowest bit sits at absolute position 'low'; bits below 0 are zero, and only
    /// the bytes up to the end of the stream are read.
    /// </summary>
    ulong Get(long low, int n)
    {
        if (low < 0)
        {
            // Example: low = -3 and n = 5 gives 2 real bits, which are moved up by 3 so the
            // missing low bits read as zero.
            int real = (int)(n + low);                      // only the bits at ≥ 0 exist
            if (real <= 0) { return 0; }                    // wholly below position 0
            return Get(0, real) << (int)(-low);
        }
        int bytePos = start + (int)(low >> 3), shift = (int)(low & 7);
        int end = start + length;                           // one past the last byte
        ulong acc;
        // The fast 8-byte load is used only when all 8 bytes are inside the stream; otherwise
        // bytes past the end read as zero.
        if (bytePos + 8 <= end) { acc = BitConverter.ToUInt64(data, bytePos); }
        else
        {
            acc = 0;
            int avail = end - bytePos;
            for (int i = 0; i < avail; i++) { acc |= (ulong)data[bytePos + i] << (8 * i); }
        }
        acc >>= shift;
        return acc & ((1UL << n) - 1UL);
    }

    /// <summary>Bit index (0 = lowest) of the most significant set bit.</summary>
    public static int HighBit(uint v) { int r = 0; while ((v >>= 1) != 0) { r++; } return r; }

    public byte[] data;
    public int start, length;
    public long bitPos;   // current position; starts just below the end marker
}
