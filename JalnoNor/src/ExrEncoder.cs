/*
 * Builds a complete OpenEXR file in memory and returns its bytes, or null for a null texture.
 * Colour maps are converted pixel by pixel first. The header is then written as a run of named
 * attributes through Attribute, with Channels and Box supplying the channel-list and window bytes.
 * After the header come the scanline offset table and one uncompressed chunk per row, every sample
 * passing through ToHalf, so the pixel data and the channel list's declared type must stay in
 * step.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Writes a texture as an OpenEXR file: one part, scanline order, no compression, half-float
/// R, G, B, A channels. Colour maps are turned scene-linear (sRGB decoded) and carried into the
/// chosen ACES space; data maps (normals, roughness, height) are written as they are.
/// </summary>
public static class ExrEncoder
{
    public static byte[] Encode(Texture2D texture, bool isColor, AcesColorSpace space)
    {
        if (texture == null) return null;
        int w = texture.width, h = texture.height;
        Color[] px = texture.GetPixels();
        if (isColor)
        {
            for (int i = 0; i < px.Length; i++)
            {
                Color c = px[i].linear;
                px[i] = AcesColor.FromLinearRec709(c, space);
                // Alpha is taken from the decoded input, so the written alpha never depends on
                // what the colour conversion returns.
                px[i].a = c.a;
            }
        }

        using (MemoryStream ms = new MemoryStream())
        using (BinaryWriter bw = new BinaryWriter(ms))
        {
            // OpenEXR magic number, then version field 2 with no flag bits set, which marks a
            // single-part scanline file.
            bw.Write(20000630);
            bw.Write(2);
            Attribute(bw, "channels", "chlist", Channels());
            // Compression 0 is none and lineOrder 0 is increasing Y, matching the raw chunks
            // written below in order.
            Attribute(bw, "compression", "compression", new byte[] { 0 });
            byte[] box = Box(w, h);
            Attribute(bw, "dataWindow", "box2i", box);
            Attribute(bw, "displayWindow", "box2i", box);
            Attribute(bw, "lineOrder", "lineOrder", new byte[] { 0 });
            Attribute(bw, "pixelAspectRatio", "float", BitConverter.GetBytes(1f));
            Attribute(bw, "screenWindowCenter", "v2f", Concat(BitConverter.GetBytes(0f), BitConverter.GetBytes(0f)));
            Attribute(bw, "screenWindowWidth", "float", BitConverter.GetBytes(1f));
            // A single zero byte ends the header's attribute list.
            bw.Write((byte)0);

            // Pixel bytes per scanline: four channels of two-byte halves per pixel, so a 256-wide
            // image gives 2048.
            int lineBytes = w * 2 * 4;
            long tableStart = ms.Position;
            // The table holds one 8-byte absolute offset per scanline, so chunk 0 starts right
            // after it; each chunk is a 4-byte y, a 4-byte size and the data, so with h = 2 the
            // second offset is firstLine + 8 + lineBytes.
            long firstLine = tableStart + 8L * h;
            for (int y = 0; y < h; y++) bw.Write(firstLine + (long)y * (8 + lineBytes));

            for (int y = 0; y < h; y++)
            {
                bw.Write(y);
                bw.Write(lineBytes);
                // GetPixels lists rows bottom to top while EXR scanline 0 is the top, so file row
                // y reads source row h - 1 - y.
                int row = (h - 1 - y) * w;
                // Each channel's whole row is stored contiguously, in the same A, B, G, R order as
                // the channel list; changing one order without the other breaks the file.
                for (int ch = 0; ch < 4; ch++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        Color c = px[row + x];
                        float v = ch == 0 ? c.a : ch == 1 ? c.b : ch == 2 ? c.g : c.r;
                        bw.Write(ToHalf(v));
                    }
                }
            }
            bw.Flush();
            return ms.ToArray();
        }
    }

    /// <summary>Channel list in the name order EXR requires (A, B, G, R), all HALF, unsampled.</summary>
    private static byte[] Channels()
    {
        using (MemoryStream ms = new MemoryStream())
        using (BinaryWriter bw = new BinaryWriter(ms))
        {
            foreach (string name in new[] { "A", "B", "G", "R" })
            {
                bw.Write(Encoding.ASCII.GetBytes(name));
                bw.Write((byte)0);
                // Pixel type 1 is HALF, followed by the pLinear byte 0 and three reserved zero
                // bytes.
                bw.Write(1);
                bw.Write((byte)0);
                bw.Write(new byte[3]);
                bw.Write(1);
                bw.Write(1);
            }
            // An empty name ends the channel list.
            bw.Write((byte)0);
            bw.Flush();
            return ms.ToArray();
        }
    }

    private static byte[] Box(int w, int h)
    {
        // Four ints xMin, yMin, xMax, yMax with inclusive maxima, so a 4×2 texture gives 0, 0, 3,
        // 1.
        return Concat(Concat(BitConverter.GetBytes(0), BitConverter.GetBytes(0)),
                      Concat(BitConverter.GetBytes(w - 1), BitConverter.GetBytes(h - 1)));
    }

    private static void Attribute(BinaryWriter bw, string name, string type, byte[] value)
    {
        // Layout is a NUL-terminated name, a NUL-terminated type, an int byte size, then the
        // value, all little-endian as BinaryWriter writes them.
        bw.Write(Encoding.ASCII.GetBytes(name));
        bw.Write((byte)0);
        bw.Write(Encoding.ASCII.GetBytes(type));
        bw.Write((byte)0);
        bw.Write(value.Length);
        bw.Write(value);
    }

    private static byte[] Concat(byte[] a, byte[] b)
    {
        byte[] r = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, r, 0, a.Length);
        Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
        return r;
    }

    /// <summary>IEEE 754 binary16, rounded to nearest; overflow becomes infinity, NaN stays NaN.</summary>
    private static ushort ToHalf(float value)
    {
        uint f = BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
        uint sign = (f >> 16) & 0x8000u;
        int exp = (int)((f >> 23) & 0xFF);
        uint mant = f & 0x7FFFFFu;
        // Exponent 255 is infinity or NaN; a NaN keeps a nonzero half mantissa (0x200) so it does
        // not turn into infinity.
        if (exp == 255) return (ushort)(sign | 0x7C00u | (mant != 0 ? 0x200u : 0u));
        // Rebias from 127 to 15: 1.0 has exp 127, giving e = 15 and the result 0x3C00.
        int e = exp - 127 + 15;
        if (e >= 31) return (ushort)(sign | 0x7C00u);
        if (e <= 0)
        {
            // Values below the smallest half subnormal become a zero of the same sign.
            if (e < -10) return (ushort)sign;
            mant |= 0x800000u;
            // Subnormal case: the implicit bit is restored and the significand shifted down; for
            // 2^-15, e = 0 and shift 14 leave 0x200, which is 512 × 2^-24.
            int shift = 14 - e;
            uint half = mant >> shift;
            if (((mant >> (shift - 1)) & 1u) != 0) half++;
            return (ushort)(sign | half);
        }
        uint h = sign | ((uint)e << 10) | (mant >> 13);
        // Adding the first dropped bit rounds halfway cases away from zero, and a carry flows into
        // the exponent: e = 30 with an all-ones mantissa gives 0x7BFF + 1 = 0x7C00, infinity.
        if ((mant & 0x1000u) != 0) h++;
        return (ushort)h;
    }
}
