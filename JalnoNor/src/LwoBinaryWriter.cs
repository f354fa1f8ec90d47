using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Big-endian IFF writer for LightWave object files: chunks carry a U4 size,
/// sub-chunks a U2 size. Sizes are back-patched when a chunk or sub-chunk is
/// closed, and odd bodies are padded to even length.
/// </summary>
public class LwoBinaryWriter
{
    public MemoryStream stream = new MemoryStream(1 << 16);

    private readonly Stack<long> u4Starts = new Stack<long>();
    private readonly Stack<long> u2Starts = new Stack<long>();

    /// <summary>4-char ID, space-padded.</summary>
    public void ID4(string id)
    {
        for (int i = 0; i < 4; i++) stream.WriteByte(i < id.Length ? (byte)id[i] : (byte)' ');
    }

    public void U2(int v)
    {
        stream.WriteByte((byte)((v >> 8) & 0xff));
        stream.WriteByte((byte)(v & 0xff));
    }

    public void U4(uint v)
    {
        stream.WriteByte((byte)((v >> 24) & 0xff));
        stream.WriteByte((byte)((v >> 16) & 0xff));
        stream.WriteByte((byte)((v >> 8) & 0xff));
        stream.WriteByte((byte)(v & 0xff));
    }

    public void U1(int v)
    {
        stream.WriteByte((byte)(v & 0xff));
    }

    /// <summary>Big-endian 32-bit signed integer.</summary>
    public void I4(int v)
    {
        U4((uint)v);
    }

    /// <summary>Big-endian IEEE double.</summary>
    public void D8(double d)
    {
        byte[] b = BitConverter.GetBytes(d);
        if (BitConverter.IsLittleEndian) Array.Reverse(b);
        stream.Write(b, 0, 8);
    }

    /// <summary>Big-endian IEEE float.</summary>
    public void F4(float f)
    {
        byte[] b = BitConverter.GetBytes(f);
        if (BitConverter.IsLittleEndian) Array.Reverse(b);
        stream.Write(b, 0, 4);
    }

    /// <summary>VEC12, three floats in x,y,z order.</summary>
    public void Vec12(Vector3 v)
    {
        F4(v.x);
        F4(v.y);
        F4(v.z);
    }

    /// <summary>VX, the variable-length index: 2 bytes below 0xFF00, else
    /// 4 bytes with the high byte forced to 0xFF.</summary>
    public void VX(int index)
    {
        if (index < 0xFF00) U2(index);
        else U4((uint)(0xFF000000u | (uint)index));
    }

    /// <summary>S0, the string plus one terminating NUL, padded to even
    /// total length.</summary>
    public void S0(string s)
    {
        if (s == null) s = "";
        byte[] bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(s);
        stream.Write(bytes, 0, bytes.Length);
        stream.WriteByte(0);
        if (((bytes.Length + 1) & 1) != 0) stream.WriteByte(0);
    }

    /// <summary>Open a U4-sized chunk, back-patched by EndChunk.</summary>
    public void BeginChunk(string id)
    {
        ID4(id);
        u4Starts.Push(stream.Position);
        U4(0);
    }

    public void EndChunk()
    {
        long start = u4Starts.Pop();
        long len = stream.Position - start - 4;
        if ((len & 1) != 0) stream.WriteByte(0);
        long end = stream.Position;
        stream.Position = start;
        U4((uint)len);
        stream.Position = end;
    }

    /// <summary>Open a U2-sized sub-chunk; a body past 65535 bytes will not
    /// fit.</summary>
    public void BeginSub(string id)
    {
        ID4(id);
        u2Starts.Push(stream.Position);
        U2(0);
    }

    public void EndSub()
    {
        long start = u2Starts.Pop();
        long len = stream.Position - start - 2;
        if ((len & 1) != 0) stream.WriteByte(0);
        long end = stream.Position;
        stream.Position = start;
        U2((int)len);
        stream.Position = end;
    }

    /// <summary>Splice already-built bytes into the stream.</summary>
    public void Raw(byte[] bytes, int start, int count)
    {
        stream.Write(bytes, start, count);
    }

    public byte[] ToArray()
    {
        return stream.ToArray();
    }
}
