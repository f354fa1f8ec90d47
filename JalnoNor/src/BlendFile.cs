using System;
using System.IO;
using System.Text;

/// <summary>
/// A parsed .blend file held whole in memory: header, block table and DNA. Structs are read
/// through views at absolute offsets of data; pointers are resolved by the old addresses blocks
/// were saved from.
/// </summary>
public class BlendFile
{
    public byte[] data;
    public string compression;
    public BlendHeader header;
    public BlendBlockTable table;
    public BlendDna dna;

    public static BlendFile Open(byte[] raw)
    {
        BlendFile f = new BlendFile();
        f.data = BlendDecompressor.Decompress(raw, out f.compression);
        f.header = BlendHeader.Parse(f.data);
        f.table = BlendBlockTable.Walk(f.data, f.header);
        var dnaBlocks = f.table.Code("DNA1");
        if (dnaBlocks.Count == 0)
            throw new InvalidDataException("This Blender file has no structure description (DNA1 block); it may be damaged.");
        f.dna = BlendDna.Parse(f.data, dnaBlocks[0].bodyOffset, dnaBlocks[0].length, f.header.pointerSize);
        return f;
    }

    /// <summary>The index-th struct of the named type in a block; null past the block's end.</summary>
    public BlendStructView ViewOfBlock(BlendBlock block, string structName, int index)
    {
        if (block == null) return null;
        BlendDnaStruct s = dna.Struct(structName);
        if (s == null) s = dna.StructAt(block.sdnaIndex);
        if (s == null || index < 0) return null;
        long at = block.bodyOffset + (long)index * s.size;
        if (at + s.size > block.bodyOffset + block.length) return null;
        return new BlendStructView(this, block, s, at);
    }

    /// <summary>The struct a saved pointer points at, inside whichever block holds that address.</summary>
    public BlendStructView ViewOfPointer(ulong ptr, int owner, string structName)
    {
        if (ptr == 0ul) return null;
        BlendBlock b = table.Resolve(ptr, owner);
        if (b == null) return null;
        BlendDnaStruct s = dna.Struct(structName);
        if (s == null) s = dna.StructAt(b.sdnaIndex);
        if (s == null) return null;
        long at = b.bodyOffset + (long)(ptr - b.oldPtr);
        if (at < b.bodyOffset || at + s.size > b.bodyOffset + b.length) return null;
        return new BlendStructView(this, b, s, at);
    }

    public ulong ReadPointer(long offset)
    {
        if (offset < 0 || offset + header.pointerSize > data.Length) return 0ul;
        return header.pointerSize == 8
            ? BitConverter.ToUInt64(data, (int)offset)
            : BitConverter.ToUInt32(data, (int)offset);
    }

    /// <summary>Zero-terminated UTF-8 text of at most maxLength bytes.</summary>
    public string ReadCString(long offset, int maxLength)
    {
        if (offset < 0 || offset >= data.Length) return "";
        int start = (int)offset;
        int end = (int)Math.Min(data.Length, offset + Math.Max(0, maxLength));
        int n = start;
        while (n < end && data[n] != 0) n++;
        return Encoding.UTF8.GetString(data, start, n - start);
    }

    /// <summary>Text a pointer points at, up to its block's end; null when it resolves nowhere.</summary>
    public string CString(ulong ptr, int owner)
    {
        BlendBlock b = table.Resolve(ptr, owner);
        if (b == null) return null;
        long at = b.bodyOffset + (long)(ptr - b.oldPtr);
        long left = b.bodyOffset + b.length - at;
        if (left <= 0) return null;
        return ReadCString(at, (int)Math.Min(left, int.MaxValue));
    }
}
