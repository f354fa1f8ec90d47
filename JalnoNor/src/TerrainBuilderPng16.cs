/*
 * Encodes a row-major greyscale heightmap as a PNG byte array. Each row gets a leading filter byte
 * of zero, the rows are compressed into a zlib stream, and that stream is wrapped with the PNG
 * signature and IHDR, IDAT and IEND chunks. Encode8 takes one byte per pixel; Encode takes 16-bit
 * values.
 */
using System;
using System.IO;
using System.IO.Compression;

/// <summary>
/// Minimal greyscale PNG encoding (8- and 16-bit) for exporting Terrain Builder heightmaps.
/// </summary>
public static class TerrainBuilderPng16
{
    public static byte[] Encode8(byte[] values, int w, int h)
    {
        // Each row is w pixel bytes plus one filter byte, so w=4, h=2 gives stride 5 and a 10-byte
        // buffer.
        int stride = 1 + w;
        byte[] scan = new byte[stride * h];
        for (int y = 0; y < h; y++)
        {
            int o = y * stride;
            // Filter type zero means the row bytes are stored unchanged.
            scan[o] = 0;
            Array.Copy(values, y * w, scan, o + 1, w);
        }
        return Wrap(Zlib(scan), w, h, 8);
    }

    public static byte[] Encode(ushort[] values, int w, int h)
    {
        int stride = 1 + w * 2;
        byte[] scan = new byte[stride * h];
        for (int y = 0; y < h; y++)
        {
            int o = y * stride;
            scan[o] = 0;
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                ushort v = values[row + x];
                // PNG stores 16-bit samples high byte first, so 0x1234 becomes 0x12 then 0x34.
                scan[o + 1 + x * 2] = (byte)(v >> 8);
                scan[o + 2 + x * 2] = (byte)(v & 0xFF);
            }
        }
        return Wrap(Zlib(scan), w, h, 16);
    }

    static byte[] Wrap(byte[] z, int w, int h, int bits)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            ms.Write(sig, 0, sig.Length);
            byte[] ihdr = new byte[13];
            PutU32(ihdr, 0, (uint)w);
            PutU32(ihdr, 4, (uint)h);
            ihdr[8] = (byte)bits;
            // Colour type, compression, filter and interlace are all zero: plain greyscale,
            // non-interlaced.
            ihdr[9] = 0;
            ihdr[10] = 0;
            ihdr[11] = 0;
            ihdr[12] = 0;
            Chunk(ms, "IHDR", ihdr);
            Chunk(ms, "IDAT", z);
            Chunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }
    }

    static byte[] Zlib(byte[] data)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            ms.WriteByte(0x78);
            ms.WriteByte(0x9C);
            // DeflateStream writes raw deflate, so the zlib header and trailer are added by hand;
            // leaveOpen keeps ms usable after disposal flushes the final block.
            using (DeflateStream ds = new DeflateStream(ms, CompressionLevel.Optimal, true))
            {
                ds.Write(data, 0, data.Length);
            }
            // The Adler-32 checksum covers the uncompressed bytes and must follow the flushed
            // deflate data, high byte first.
            uint a = Adler32(data);
            ms.WriteByte((byte)(a >> 24));
            ms.WriteByte((byte)(a >> 16));
            ms.WriteByte((byte)(a >> 8));
            ms.WriteByte((byte)a);
            return ms.ToArray();
        }
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        byte[] len = new byte[4];
        PutU32(len, 0, (uint)data.Length);
        s.Write(len, 0, 4);
        byte[] t = { (byte)type[0], (byte)type[1], (byte)type[2], (byte)type[3] };
        s.Write(t, 0, 4);
        s.Write(data, 0, data.Length);
        // The CRC covers the type and data but not the length, starts from all ones and is
        // inverted at the end.
        uint crc = Crc(t, 0xFFFFFFFF);
        crc = Crc(data, crc) ^ 0xFFFFFFFF;
        byte[] c = new byte[4];
        PutU32(c, 0, crc);
        s.Write(c, 0, 4);
    }

    static void PutU32(byte[] b, int o, uint v)
    {
        b[o] = (byte)(v >> 24);
        b[o + 1] = (byte)(v >> 16);
        b[o + 2] = (byte)(v >> 8);
        b[o + 3] = (byte)v;
    }

    static uint[] crcTable;
    static uint Crc(byte[] data, uint crc)
    {
        // The lookup table is built on the first call and reused afterwards.
        if (crcTable == null)
        {
            crcTable = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                crcTable[i] = c;
            }
        }
        for (int i = 0; i < data.Length; i++)
            crc = crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    static uint Adler32(byte[] data)
    {
        uint a = 1, b = 0;
        for (int i = 0; i < data.Length; i++)
        {
            a = (a + data[i]) % 65521;
            b = (b + a) % 65521;
        }
        // The running sum b fills the high 16 bits and a the low 16.
        return (b << 16) | a;
    }
}
