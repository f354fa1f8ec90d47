using System.Collections.Generic;

/// <summary>
/// One IFF block of an LWO file: 4-char tag, form type for FORM blocks,
/// payload extent in the original byte[], and the blocks inside a FORM.
/// </summary>
public class LwoChunk
{
    public string tag;
    public bool isForm;
    /// <summary>A non-FORM block tagged with four spaces.</summary>
    public bool IsAnonymous() { return !isForm && tag == "    "; }
    /// <summary>FORM type for a FORM block, its own tag otherwise.</summary>
    public string Kind() { return isForm ? formType : tag; }
    public int dataStart;
    public int dataLength;
    public string formType = "";
    public List<LwoChunk> children = new List<LwoChunk>();
}

/// <summary>
/// Walks an LWO byte[]: reads a 4-char tag and a 4-byte big-endian size,
/// descends into FORM blocks after their 4-byte type, and stops on any size
/// that points past its parent, the stream end, or a 64-deep nest.
/// </summary>
public static class LwoChunkWalker
{
    public const int MaxDepth = 64;

    /// <summary>Blocks in bytes[start, end).</summary>
    public static List<LwoChunk> Walk(byte[] bytes, int start, int end, int depth = 0)
    {
        List<LwoChunk> blocks = new List<LwoChunk>();
        if (bytes == null || depth > MaxDepth) return blocks;
        if (start < 0) start = 0;
        if (end > bytes.Length) end = bytes.Length;
        int pos = start;
        while (pos + 8 <= end)
        {
            int before = pos;
            string tag = LwoReader.ReadID4(bytes, ref pos);
            uint size = LwoReader.ReadU4(bytes, ref pos);
            if (size > (uint)(end - pos)) break;
            LwoChunk b = new LwoChunk();
            b.tag = tag;
            if (tag == "FORM")
            {
                if (size < 4) break;
                int formEnd = pos;
                b.isForm = true;
                b.formType = LwoReader.ReadID4(bytes, ref pos);
                b.dataStart = pos;
                b.dataLength = (int)size - 4;
                b.children = Walk(bytes, b.dataStart, formEnd + (int)size, depth + 1);
                pos = formEnd + (int)size;
            }
            else
            {
                b.dataStart = pos;
                b.dataLength = (int)size;
                pos += (int)size;
            }
            if ((b.dataLength & 1) != 0 && !b.isForm && pos < end) pos++;
            blocks.Add(b);
            if (pos <= before) break;
        }
        return blocks;
    }

    /// <summary>First block of a given kind, depth-first.</summary>
    public static LwoChunk FindFirst(List<LwoChunk> blocks, string kind)
    {
        if (blocks == null) return null;
        for (int i = 0; i < blocks.Count; i++)
        {
            if (blocks[i].Kind() == kind) return blocks[i];
            LwoChunk f = FindFirst(blocks[i].children, kind);
            if (f != null) return f;
        }
        return null;
    }

    /// <summary>The byte extent of a block's contents: its own data for a
    /// plain block, the first anonymous child's data for a FORM.</summary>
    public static bool TryGetPayload(LwoChunk block, out int payloadStart, out int payloadLength)
    {
        payloadStart = 0;
        payloadLength = 0;
        if (block == null) return false;
        if (!block.isForm)
        {
            payloadStart = block.dataStart;
            payloadLength = block.dataLength;
            return true;
        }
        for (int i = 0; i < block.children.Count; i++)
        {
            if (block.children[i].IsAnonymous())
            {
                payloadStart = block.children[i].dataStart;
                payloadLength = block.children[i].dataLength;
                return true;
            }
        }
        return false;
    }

    /// <summary>Indented tag dump for the load log.</summary>
    public static string DumpTree(List<LwoChunk> blocks)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        DumpInto(sb, blocks, 0);
        return sb.ToString();
    }

    private static void DumpInto(System.Text.StringBuilder sb, List<LwoChunk> blocks, int depth)
    {
        if (blocks == null) return;
        for (int i = 0; i < blocks.Count; i++)
        {
            LwoChunk b = blocks[i];
            sb.Append(' ', depth * 2);
            if (b.isForm) sb.Append("FORM ").Append(b.formType);
            else if (b.IsAnonymous()) sb.Append("(anon)");
            else sb.Append(b.tag);
            sb.Append("  [").Append(b.dataLength).Append(" bytes @ ").Append(b.dataStart).Append("]\n");
            DumpInto(sb, b.children, depth + 1);
        }
    }
}
