using System;
using System.Text;
using UnityEngine;

/// <summary>
/// Big-endian readers for the LightWave IFF field types (ID4, U2, U4, I4, F4, VEC12, COL12,
/// VX, S0); each reads at <c>offset</c> and moves it past the field. The mirror of
/// <see cref="LwoBinaryWriter"/>.
/// </summary>
public static class LwoReader
{
    public static string ReadID4(byte[] b, ref int offset)
    {
        var chars = new char[4];
        for (int i = 0; i < 4; i++) chars[i] = (char)b[offset + i];
        offset += 4;
        return new string(chars);
    }

    public static ushort ReadU2(byte[] b, ref int offset)
    {
        ushort v = (ushort)((b[offset] << 8) | b[offset + 1]);
        offset += 2;
        return v;
    }

    public static uint ReadU4(byte[] b, ref int offset)
    {
        uint v = ((uint)b[offset] << 24) | ((uint)b[offset + 1] << 16) | ((uint)b[offset + 2] << 8) | b[offset + 3];
        offset += 4;
        return v;
    }

    public static int ReadI4(byte[] b, ref int offset)
    {
        return (int)ReadU4(b, ref offset);
    }

    public static float ReadF4(byte[] b, ref int offset)
    {
        var tmp = new byte[4];
        Array.Copy(b, offset, tmp, 0, 4);
        if (BitConverter.IsLittleEndian) Array.Reverse(tmp);
        offset += 4;
        return BitConverter.ToSingle(tmp, 0);
    }

    /// <summary>VEC12 as stored (x, y, z); axis conversion is the caller's.</summary>
    public static Vector3 ReadVec3(byte[] b, ref int offset)
    {
        float x = ReadF4(b, ref offset);
        float y = ReadF4(b, ref offset);
        float z = ReadF4(b, ref offset);
        return new Vector3(x, y, z);
    }

    /// <summary>COL12: three floats red, green, blue; alpha is 1.</summary>
    public static Color ReadColor(byte[] b, ref int offset)
    {
        float r = ReadF4(b, ref offset);
        float g = ReadF4(b, ref offset);
        float bl = ReadF4(b, ref offset);
        return new Color(r, g, bl, 1f);
    }

    /// <summary>VX: two bytes, or four when the first byte is 0xFF (low 24 bits hold the index).</summary>
    public static int ReadVX(byte[] b, ref int offset)
    {
        if (b[offset] == 0xFF)
        {
            int v = (b[offset + 1] << 16) | (b[offset + 2] << 8) | b[offset + 3];
            offset += 4;
            return v;
        }
        return ReadU2(b, ref offset);
    }

    /// <summary>S0: NUL-terminated ISO-8859-1 string, padded to an even length.</summary>
    public static string ReadS0(byte[] b, ref int offset)
    {
        int start = offset;
        int end = start;
        while (end < b.Length && b[end] != 0) end++;
        string s = Encoding.GetEncoding("ISO-8859-1").GetString(b, start, end - start);
        int len = end - start + 1;
        if ((len & 1) != 0) len++;
        offset = Math.Min(start + len, b.Length);
        return s;
    }
}
