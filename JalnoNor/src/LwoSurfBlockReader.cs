/*
 * Splits a BLOK's byte range into sub-chunks and fills one LwoSurfBlock from them. The first
 * sub-chunk is treated as the header: its tag is kept, and its payload starts with an ordinal
 * string followed by nested sub-chunks that are scanned for CHAN and ENAB. Every later sub-chunk
 * is matched by tag against PROJ, IMAG and VMAP.
 */
using System.Collections.Generic;

/// <summary>
/// Reads one LWO2 BLOK: the first sub-chunk is the header (its ordinal string, then CHAN and
/// ENAB among its own sub-chunks); PROJ, IMAG and VMAP follow as the block's sub-chunks.
/// </summary>
public static class LwoSurfBlockReader
{
    public static LwoSurfBlock Read(byte[] bytes, int start, int end)
    {
        var block = new LwoSurfBlock();
        List<LwoChunk> subs = LwoSubChunkWalker.Walk(bytes, start, end);
        for (int i = 0; i < subs.Count; i++)
        {
            LwoChunk sub = subs[i];
            int p = sub.dataStart;
            int subEnd = sub.dataStart + sub.dataLength;
            // Only index 0 is the header, whatever its tag. An empty header keeps its tag but
            // leaves ordinal, channel and enabled at their defaults.
            if (i == 0)
            {
                block.headerType = sub.tag;
                if (sub.dataLength <= 0) continue;
                block.ordinal = LwoReader.ReadS0(bytes, ref p);
                // ReadS0 moved p past the ordinal, so the nested walk starts right after it and
                // stops at the header's end.
                List<LwoChunk> header = LwoSubChunkWalker.Walk(bytes, p, subEnd);
                for (int h = 0; h < header.Count; h++)
                {
                    int q = header[h].dataStart;
                    if (header[h].tag == "CHAN" && header[h].dataLength >= 4) block.channel = LwoReader.ReadID4(bytes, ref q);
                    else if (header[h].tag == "ENAB" && header[h].dataLength >= 2) block.enabled = LwoReader.ReadU2(bytes, ref q) != 0;
                }
                continue;
            }
            // Unknown tags and payloads too short for their value are skipped, leaving the field
            // at its default; a repeated tag overwrites the earlier value.
            switch (sub.tag)
            {
                case "PROJ":
                    if (sub.dataLength >= 2) block.projectionMode = LwoReader.ReadU2(bytes, ref p);
                    break;
                case "IMAG":
                    if (sub.dataLength >= 2) block.clipIndex = LwoReader.ReadVX(bytes, ref p);
                    break;
                case "VMAP":
                    if (sub.dataLength > 0) block.uvMapName = LwoReader.ReadS0(bytes, ref p);
                    break;
            }
        }
        return block;
    }
}
