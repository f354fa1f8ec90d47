using System.Collections.Generic;

/// <summary>
/// Walks the sub-chunks inside a SURF, CLIP or BLOK: a 4-char tag and a 2-byte big-endian size,
/// padded to even length. Stops on a size that points past the end.
/// </summary>
public static class LwoSubChunkWalker
{
    /// <summary>Sub-chunks in bytes[start, end).</summary>
    public static List<LwoChunk> Walk(byte[] bytes, int start, int end)
    {
        var list = new List<LwoChunk>();
        if (bytes == null) return list;
        if (start < 0) start = 0;
        if (end > bytes.Length) end = bytes.Length;
        int pos = start;
        while (pos + 6 <= end)
        {
            string tag = LwoReader.ReadID4(bytes, ref pos);
            int size = LwoReader.ReadU2(bytes, ref pos);
            if (size > end - pos) break;
            var c = new LwoChunk();
            c.tag = tag;
            c.dataStart = pos;
            c.dataLength = size;
            list.Add(c);
            pos += size;
            if ((size & 1) != 0 && pos < end) pos++;
        }
        return list;
    }

    public static LwoChunk FindFirst(List<LwoChunk> chunks, string tag)
    {
        if (chunks == null) return null;
        for (int i = 0; i < chunks.Count; i++)
            if (chunks[i].tag == tag) return chunks[i];
        return null;
    }
}
