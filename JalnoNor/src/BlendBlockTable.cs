/*
 * Scans a decompressed .blend image block by block from the end of the file header, decoding each
 * block header in the old or new layout. Every block is indexed by code, by owner and by saved
 * address, so that stored pointers can be mapped back to blocks. Ownership comes from file order:
 * a two-character id block opens an owner, and the DATA blocks after it inherit that owner until
 * any other block appears. Resolve then searches those indexes in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// One data block in a .blend file: a record of some type (an object, a mesh,
/// a material...) with its bytes somewhere in the whole file. Everything in
/// .blend files points at everything else by the old memory address a block
/// had when the file was saved, so blocks carry that old address too.
/// </summary>
public class BlendBlock
{
    public string code;
    public int sdnaIndex;
    public ulong oldPtr;       // address it had when written (0 when none)
    public long length;        // bytes of real data it owns, directly after it in the file
    public long count;         // how many of that type sit in one array block
    public long bodyOffset;    // where that data starts in the file image

    public int index;           // position of this block in the block table
    public bool isId;           // it's one of Blender's named id types ("OB", "ME")
    public int owner = -1;      // the index of the id block whose data this is
    public override string ToString()
    {
        return code + " sdna " + sdnaIndex + " len " + length + " x" + count + " @" + bodyOffset;
    }
}

/// <summary>
/// Every block in a .blend file, in file order, with indexes so a pointer can
/// be resolved: look for the address among the blocks of the pointer's owner,
/// then among the ids, then among all blocks.
/// </summary>
public class BlendBlockTable
{
    public List<BlendBlock> blocks = new List<BlendBlock>();
    public Dictionary<string, List<BlendBlock>> byCode = new Dictionary<string, List<BlendBlock>>();
    public Dictionary<ulong, BlendBlock> ids = new Dictionary<ulong, BlendBlock>();
    /// <summary>
    /// Maps each owner index to its saved addresses; DATA blocks with no preceding id block fall
    /// under owner -1.
    /// </summary>
    public Dictionary<int, Dictionary<ulong, BlendBlock>> perOwner = new
        Dictionary<int, Dictionary<ulong, BlendBlock>>();
    /// <summary>
    /// The first block seen for each saved address across the whole file; later duplicates are
    /// ignored.
    /// </summary>
    public Dictionary<ulong, BlendBlock> anyBlock = new Dictionary<ulong, BlendBlock>();
    /// <summary>
    /// Set when the walk stops at an ENDB block rather than running out of bytes.
    /// </summary>
    public bool endedWithEndb;
    public static BlendBlockTable Walk(byte[] data, BlendHeader header)
    {
        BlendBlockTable t = new BlendBlockTable();
        long p = header.headerSize;
        int currentOwner = -1;
        // The loop stops once a whole block header no longer fits, so a file without ENDB ends
        // quietly with endedWithEndb false.
        while (p + header.blockHeaderSize <= data.Length)
        {
            BlendBlock b = new BlendBlock();
            b.code = CodeOf(data, (int)p);
            // New-style headers hold the sdna index and a 64-bit address after the code, then
            // 64-bit length and count. Old-style headers store a 32-bit length first, then an
            // address whose width follows the pointer size.
            if (header.newStyle)
            {
                b.sdnaIndex = BitConverter.ToInt32(data, (int)p + 4);
                b.oldPtr = BitConverter.ToUInt64(data, (int)p + 8);
                b.length = BitConverter.ToInt64(data, (int)p + 16);
                b.count = BitConverter.ToInt64(data, (int)p + 24);
            }
            else
            {
                b.length = BitConverter.ToInt32(data, (int)p + 4);
                if (header.pointerSize == 8)
                    b.oldPtr = BitConverter.ToUInt64(data, (int)p + 8);
                else
                    b.oldPtr = BitConverter.ToUInt32(data, (int)p + 8);
                b.sdnaIndex = BitConverter.ToInt32(data, (int)p + 8 + header.pointerSize);
                b.count = BitConverter.ToInt32(data, (int)p + 12 + header.pointerSize);
            }
            b.bodyOffset = p + header.blockHeaderSize;
            b.index = t.blocks.Count;
            // Negative lengths and bodies past the image end are rejected before anything is
            // indexed, so each stored block's body lies inside data.
            if (b.length < 0 || b.bodyOffset + b.length > data.Length)
                throw new InvalidDataException(
                    "This Blender file is cut short or damaged (block " + b.code + " runs past the end of the file).");
            t.blocks.Add(b);
            // ENDB is added to blocks but to none of the code or address indexes.
            if (b.code == "ENDB")
            {
                t.endedWithEndb = true;
                break;
            }
            b.isId = IsIdCode(b.code);
            // An id block owns itself and becomes the current owner; when addresses repeat, the
            // first id keeps its ids entry.
            if (b.isId)
            {
                currentOwner = b.index;
                b.owner = b.index;
                if (b.oldPtr != 0 && !t.ids.ContainsKey(b.oldPtr)) t.ids[b.oldPtr] = b;
            }
            else if (b.code == "DATA")
            {
                b.owner = currentOwner;
            }
            else currentOwner = -1;
            if (!t.byCode.TryGetValue(b.code, out List<BlendBlock> list)) t.byCode[b.code] = list = new
                    List<BlendBlock>();
            list.Add(b);
            if (b.oldPtr != 0)
            {
                if (!t.perOwner.TryGetValue(b.owner, out Dictionary<ulong, BlendBlock> map))
                    t.perOwner[b.owner] = map = new Dictionary<ulong, BlendBlock>();
                if (!map.ContainsKey(b.oldPtr)) map[b.oldPtr] = b;
                if (!t.anyBlock.ContainsKey(b.oldPtr)) t.anyBlock[b.oldPtr] = b;
            }

            // The next header starts directly after this block's body.
            p = b.bodyOffset + b.length;
        }
        return t;
    }

    public List<BlendBlock> Code(string code)
    {
        return byCode.TryGetValue(code, out List<BlendBlock> list) ? list : new List<BlendBlock>();
    }

    /// <summary>Pointer -> the block it was saved from, searching the owner's table,
    /// then the id table, then everything. With idFirst the id table is searched first.</summary>
    public BlendBlock Resolve(ulong ptr, int ownerIndex)
    {
        return Resolve(ptr, ownerIndex, false);
    }

    public BlendBlock Resolve(ulong ptr, int ownerIndex, bool idFirst)
    {
        // A zero address resolves to null before any lookup.
        if (ptr == 0) return null;
        if (idFirst && ids.TryGetValue(ptr, out BlendBlock bi)) return bi;
        // Example: DATA blocks owned by two different meshes may share a saved address. Searching
        // the owner's own map first returns the one belonging to ownerIndex, before falling back
        // to ids and then to the first block anywhere.
        if (perOwner.TryGetValue(ownerIndex, out Dictionary<ulong, BlendBlock> map) &&
            map.TryGetValue(ptr, out BlendBlock b))
            return b;
        if (ids.TryGetValue(ptr, out b)) return b;
        if (anyBlock.TryGetValue(ptr, out b)) return b;
        return null;
    }

    private static string CodeOf(byte[] data, int pos)
    {
        StringBuilder sb = new StringBuilder(4);
        for (int i = 0; i < 4; i++)
        {
            byte c = data[pos + i];
            // Reading stops at the first zero byte, so a code padded with zeros, such as "ME",
            // comes back without its padding.
            if (c == 0) break;
            sb.Append((char)c);
        }
        return sb.ToString();
    }

    /// <summary>Id type codes are exactly two characters ("OB", "ME", "WM", "SC"); those
    /// blocks start a new owner that their following DATA blocks belong to.</summary>
    private static bool IsIdCode(string code)
    {
        return code.Length == 2;
    }
}
