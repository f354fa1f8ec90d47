// The project's walker over sibling chunks in a 3dm byte range.
using System.Collections.Generic;

public static class RhinoChunkWalker
{
    /// <summary>
    /// The chunks one after another in b[start..end). Stops at the first header that does not fit
    /// or whose data would run past <paramref name="end"/> (such as a parent's trailing CRC).
    /// </summary>
    public static List<RhinoChunk> Walk(byte[] b, int start, int end, int lengthSize)
    {
        List<RhinoChunk> list = new List<RhinoChunk>();
        if (b == null) return list;
        if (end > b.Length) end = b.Length;
        int o = start;
        while (o >= 0 && o + 4 + lengthSize <= end)
        {
            RhinoChunk c = new RhinoChunk { start = o };
            int p = o;
            c.tcode = RhinoArchive.ReadUInt32(b, ref p);
            c.value = RhinoArchive.ReadChunkValue(b, ref p, lengthSize);
            c.dataStart = p;
            if (!c.IsShort() && (c.value < 0 || (long)p + c.value > end)) break;
            list.Add(c);
            o = c.DataEnd();
        }
        return list;
    }

    public static RhinoChunk First(List<RhinoChunk> chunks, uint tcode)
    {
        if (chunks == null) return null;
        for (int i = 0; i < chunks.Count; i++)
        {
            if (chunks[i].tcode == tcode) return chunks[i];
        }
        return null;
    }
}
