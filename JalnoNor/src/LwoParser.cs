using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Reads a LightWave object off disk into an <see cref="LwoDocument"/>: the IFF container first,
/// then every LAYR/PNTS/POLS/TAGS/PTAG/VMAP/VMAD block, plus CLIP and SURF blocks (read through
/// <see cref="LwoChunkWalker"/>, <see cref="LwoSubChunkWalker"/> and <see cref="LwoSurfBlockReader"/>).
///
/// Scope limits: CLIP sources other than still STIL images (ISEQ/ANIM/XREF/STCC) are logged
/// and skipped; only the first solid COLR of a surface is used.
/// </summary>
public static class LwoParser
{
    private const string LogPrefix = "[LwoParser]";

    /// <summary>
    /// Throws on anything that is not an LWO2 or LWO3 FORM. Otherwise every top-level block is
    /// scanned in file order, because layer state carries from one block to the next.
    /// </summary>
    public static LwoDocument Parse(byte[] bytes)
    {
        // Twelve bytes cover the FORM ID, the size and the type ID.
        if (bytes == null || bytes.Length < 12)
            throw new Exception("Not an LWO file (too short).");

        int offset = 0;
        string formId = LwoReader.ReadID4(bytes, ref offset);
        uint formSize = LwoReader.ReadU4(bytes, ref offset);
        string type = LwoReader.ReadID4(bytes, ref offset);

        if (formId != "FORM")
            throw new Exception("Not an IFF file (missing FORM header).");
        if (type == "LWOB")
            throw new Exception("LWOB (LightWave 5) not supported - too old; resave as LWO2 or LWO3 in any LightWave 6.0 or later.");
        if (type != "LWO2" && type != "LWO3")
            throw new Exception("Not a LightWave LWO2 or LWO3 object (FORM type is '" + type + "').");

        bool isLwo2 = type == "LWO2";

        // The FORM size counts from after the 8-byte header. A size larger than the file is
        // clipped to the data actually present.
        int end = 8 + (int)formSize;
        if (end > bytes.Length)
            end = bytes.Length;

        LwoDocument doc = new LwoDocument();
        doc.isLwo2 = isLwo2;

        // POLS, PTAG and VMAD poly indices must be remapped once we know how many points the
        // owning layer had at the time, and PTAG only decodes correctly once its POLS polygon
        // types are known. Track the current layer and where its polygons start so both are
        // resolved at the point each block is read, not after the whole scan.
        LwoLayer currentLayer = null;
        int currentPolsStart = 0;
        bool currentPolsValid = false;

        while (offset + 8 <= end)
        {
            int blockStart = offset;
            string tag = LwoReader.ReadID4(bytes, ref offset);
            uint size = LwoReader.ReadU4(bytes, ref offset);

            // The comparison is made in uint, so a huge declared size cannot overflow into a
            // negative int.
            if (size > (uint)(end - offset))
                throw new Exception(
                    "Corrupt LWO file: block '" + tag + "' at offset " + blockStart
                    + " declares " + size + " bytes but only " + (end - offset) + " remain.");

            int dataStart = offset;
            int dataEnd = offset + (int)size;

            if (tag == "FORM")
            {
                // An LWO3 CLIP or SURF arrives as a nested FORM whose subtype follows its tag.
                string subType = LwoReader.ReadID4(bytes, ref offset);
                if (subType == "CLIP")
                    ParseClip(bytes, offset, dataEnd, doc);
                else if (subType == "SURF")
                    ParseSurf(bytes, offset, dataEnd, doc);
            }
            else if (isLwo2 && tag == "CLIP")
            {
                ParseClip2(bytes, dataStart, dataEnd, doc);
            }
            else if (isLwo2 && tag == "SURF")
            {
                ParseSurf2(bytes, dataStart, dataEnd, doc);
            }
            else if (tag == "LAYR")
            {
                currentLayer = ParseLayr(bytes, ref offset, dataEnd);
                doc.layers.Add(currentLayer);
                // A new layer starts with no polygons read, so PTAG and VMAD are ignored until
                // that layer's POLS arrives.
                currentPolsValid = false;
            }
            else if (tag == "PNTS")
            {
                currentLayer = EnsureLayer(doc, currentLayer);
                // Each point is three 4-byte floats, e.g. a 36-byte block holds 3 points. Any
                // trailing partial bytes are ignored.
                int count = (int)(size / 12);
                for (int i = 0; i < count; i++)
                    currentLayer.points.Add(LwoAxes.FromLightwave(LwoReader.ReadVec3(bytes, ref offset)));
            }
            else if (tag == "POLS")
            {
                currentLayer = EnsureLayer(doc, currentLayer);
                // The start index is taken before reading, so local polygon indices in later
                // blocks can be offset into this layer's list.
                currentPolsValid = ParsePols(bytes, ref offset, dataEnd, currentLayer, out currentPolsStart);
            }
            else if (tag == "TAGS")
            {
                while (offset < dataEnd)
                    doc.tags.Add(LwoReader.ReadS0(bytes, ref offset));
            }
            else if (tag == "PTAG")
            {
                currentLayer = EnsureLayer(doc, currentLayer);
                ParsePtag(bytes, ref offset, dataEnd, currentLayer, currentPolsStart, currentPolsValid);
            }
            else if (tag == "VMAP")
            {
                currentLayer = EnsureLayer(doc, currentLayer);
                ParseVmap(bytes, ref offset, dataEnd, currentLayer);
            }
            else if (tag == "VMAD")
            {
                currentLayer = EnsureLayer(doc, currentLayer);
                ParseVmad(bytes, ref offset, dataEnd, currentLayer, currentPolsStart, currentPolsValid);
            }

            // Re-seek to the declared block end so one malformed block cannot derail the scan.
            offset = dataEnd;
            // IFF pads odd-sized blocks to an even length, e.g. a block of size 5 advances 6
            // bytes.
            if ((size & 1u) != 0u && offset < end)
                offset++;

            // Guards against a loop that stops advancing, so a malformed file cannot hang the
            // scan.
            if (offset <= blockStart)
                throw new Exception("Corrupt LWO file: parser made no progress at offset " + blockStart + ".");
        }

        return doc;
    }

    /// <summary>
    /// POLS/PTAG/VMAD all depend on a layer existing. Some files write geometry without a LAYR
    /// block, so create a default unnamed layer on demand instead of dereferencing null.
    /// </summary>
    private static LwoLayer EnsureLayer(LwoDocument doc, LwoLayer current)
    {
        if (current != null)
            return current;
        LwoLayer layer = new LwoLayer();
        layer.number = 0;
        layer.name = "";
        doc.layers.Add(layer);
        return layer;
    }

    private static LwoLayer ParseLayr(byte[] bytes, ref int offset, int dataEnd)
    {
        LwoLayer layer = new LwoLayer();
        layer.number = LwoReader.ReadU2(bytes, ref offset);
        ushort flags = LwoReader.ReadU2(bytes, ref offset);
        // Bit 0 of the flags marks the layer as hidden.
        layer.hidden = (flags & 0x0001) != 0;
        layer.pivot = LwoAxes.FromLightwave(LwoReader.ReadVec3(bytes, ref offset));

        // Older layer blocks may omit the name entirely; treat that as unnamed rather than failing.
        if (offset < dataEnd)
            layer.name = LwoReader.ReadS0(bytes, ref offset);

        return layer;
    }

    /// <summary>
    /// Returns false for polygon types other than FACE/PTCH/SUBD (e.g. BONE), since no
    /// polygons are created for them and any PTAG/VMAD referring to them would mis-index.
    /// </summary>
    private static bool ParsePols(byte[] bytes, ref int offset, int dataEnd, LwoLayer layer, out int polsStart)
    {
        // Polygons from several POLS blocks are appended to one list, so this start offset turns
        // block-local indices into list indices.
        polsStart = layer.polygons.Count;

        string type = LwoReader.ReadID4(bytes, ref offset);
        if (type != "FACE" && type != "PTCH" && type != "SUBD")
        {
            Debug.Log(LogPrefix + " Skipping POLS type '" + type + "' (only FACE/PTCH/SUBD import).");
            return false;
        }
        // PTCH/SUBD select subdivision surfaces; FACE stays planar.
        bool isSubpatch = type != "FACE";

        while (offset + 2 <= dataEnd)
        {
            // The low 10 bits hold the vertex count, limiting it to 1023. The upper bits are flags
            // and are dropped.
            int vertexCount = LwoReader.ReadU2(bytes, ref offset) & 1023;
            int[] indices = new int[vertexCount];
            bool complete = true;
            for (int i = 0; i < vertexCount; i++)
            {
                // A truncated polygon at the block end is dropped whole rather than kept
                // partially.
                if (offset >= dataEnd)
                {
                    complete = false;
                    break;
                }
                indices[i] = LwoReader.ReadVX(bytes, ref offset);
            }
            if (!complete)
                break;
            layer.polygons.Add(indices);
            // Every polygon starts untagged, and PTAG fills the tag in later.
            layer.polygonSurfaceTag.Add(-1);
            layer.polygonIsSubpatch.Add(isSubpatch);
        }
        return true;
    }

    /// <summary>Only SURF tags are decoded; polygons tagged otherwise are left at -1.</summary>
    private static void ParsePtag(byte[] bytes, ref int offset, int dataEnd, LwoLayer layer, int polsStart, bool polsValid)
    {
        if (LwoReader.ReadID4(bytes, ref offset) != "SURF")
            return;
        if (!polsValid)
            return;

        while (offset < dataEnd)
        {
            int polyLocalIndex = LwoReader.ReadVX(bytes, ref offset);
            if (offset + 2 > dataEnd)
                break;
            int surfIndex = LwoReader.ReadU2(bytes, ref offset);

            // Out-of-range polygon indices are skipped rather than thrown.
            int globalIndex = polsStart + polyLocalIndex;
            if (globalIndex >= 0 && globalIndex < layer.polygonSurfaceTag.Count)
                layer.polygonSurfaceTag[globalIndex] = surfIndex;
        }
    }

    /// <summary>
    /// Reads WGHT weight maps, MORF/SPOT morph maps (stored as deltas from the base points)
    /// and TXUV texture UVs; other map types are ignored.
    /// </summary>
    private static void ParseVmap(byte[] bytes, ref int offset, int dataEnd, LwoLayer layer)
    {
        string mapType = LwoReader.ReadID4(bytes, ref offset);
        int dimension = LwoReader.ReadU2(bytes, ref offset);
        string name = LwoReader.ReadS0(bytes, ref offset);

        if (mapType == "WGHT" && dimension == 1)
        {
            Dictionary<int, float> weights = layer.GetOrAddWeightMap(name);
            while (offset < dataEnd)
            {
                int pointIndex = LwoReader.ReadVX(bytes, ref offset);
                if (offset + 4 > dataEnd)
                    break;
                float weight = LwoReader.ReadF4(bytes, ref offset);
                // If a point index repeats, the later weight replaces the earlier one.
                weights[pointIndex] = weight;
            }
            return;
        }

        if ((mapType == "MORF" || mapType == "SPOT") && dimension == 3)
        {
            Dictionary<int, Vector3> morph = layer.GetOrAddMorphMap(name);
            bool isSpot = mapType == "SPOT";
            while (offset < dataEnd)
            {
                int pointIndex = LwoReader.ReadVX(bytes, ref offset);
                if (offset + 12 > dataEnd)
                    break;
                Vector3 delta = LwoAxes.FromLightwave(LwoReader.ReadVec3(bytes, ref offset));
                if (isSpot)
                {
                    // SPOT is authored as absolute positions, not an additive delta.
                    if (pointIndex < 0 || pointIndex >= layer.points.Count)
                        continue;
                    delta = delta - layer.points[pointIndex];
                }
                morph[pointIndex] = delta;
            }
            return;
        }

        if (mapType != "TXUV" || dimension != 2)
            return;

        LwoUvMap uvMap = GetOrAddUvMap(layer, name);

        while (offset < dataEnd)
        {
            int pointIndex = LwoReader.ReadVX(bytes, ref offset);
            if (offset + 8 > dataEnd)
                break;
            float u = LwoReader.ReadF4(bytes, ref offset);
            float v = LwoReader.ReadF4(bytes, ref offset);
            // Point indices are stored without a range check.
            uvMap.perPoint[pointIndex] = new Vector2(u, v);
        }
    }

    /// <summary>VMAD is the per-polygon-corner analogue of VMAP TXUV; reuses the same UV-set
    /// accumulation so both read paths land in one <see cref="LwoUvMap"/>. Other VMAD types
    /// are ignored.</summary>
    private static void ParseVmad(byte[] bytes, ref int offset, int dataEnd, LwoLayer layer, int polsStart, bool polsValid)
    {
        string mapType = LwoReader.ReadID4(bytes, ref offset);
        int dimension = LwoReader.ReadU2(bytes, ref offset);
        string name = LwoReader.ReadS0(bytes, ref offset);

        if (mapType != "TXUV" || dimension != 2 || !polsValid)
            return;

        LwoUvMap uvMap = GetOrAddUvMap(layer, name);

        while (offset < dataEnd)
        {
            int pointIndex = LwoReader.ReadVX(bytes, ref offset);
            // Each entry is a point VX, a polygon VX, then two floats. The loop stops at the first
            // entry that does not fit.
            if (offset >= dataEnd)
                break;
            int polyLocalIndex = LwoReader.ReadVX(bytes, ref offset);
            if (offset + 8 > dataEnd)
                break;
            float u = LwoReader.ReadF4(bytes, ref offset);
            float v = LwoReader.ReadF4(bytes, ref offset);

            int globalPolygon = polsStart + polyLocalIndex;
            // Corner UVs are keyed by point and global polygon index, so the same point can carry
            // different UVs on different polygons.
            uvMap.perCorner[LwoUvMap.CornerKey(pointIndex, globalPolygon)] = new Vector2(u, v);
        }
    }

    private static LwoUvMap GetOrAddUvMap(LwoLayer layer, string name)
    {
        LwoUvMap uvMap = layer.FindUvMap(name);
        if (uvMap == null)
        {
            uvMap = new LwoUvMap();
            uvMap.name = name;
            layer.uvMaps.Add(uvMap);
        }
        return uvMap;
    }

    /// <summary>Finds the anonymous sub-chunk holding the clip index, then the still-image
    /// source.</summary>
    private static void ParseClip(byte[] bytes, int start, int end, LwoDocument doc)
    {
        // A clip index read as a u4 above int.MaxValue casts to a negative number, and the clip is
        // then skipped as if it had no index.
        List<LwoChunk> children = LwoChunkWalker.Walk(bytes, start, end, 0);

        int clipIndex = -1;
        for (int i = 0; i < children.Count; i++)
        {
            LwoChunk child = children[i];
            if (child.IsAnonymous() && child.dataLength >= 4)
            {
                int p = child.dataStart;
                clipIndex = (int)LwoReader.ReadU4(bytes, ref p);
                break;
            }
        }
        if (clipIndex < 0)
        {
            Debug.LogWarning(LogPrefix + " CLIP form without an index - skipped.");
            return;
        }

        // A STIL clip whose payload is empty is treated like a clip with no usable source.
        LwoChunk stil = LwoChunkWalker.FindFirst(children, "STIL");
        int payloadStart;
        int payloadLength;
        if (stil != null && LwoChunkWalker.TryGetPayload(stil, out payloadStart, out payloadLength) && payloadLength > 0)
        {
            int p = payloadStart;
            LwoClip clip = new LwoClip();
            clip.index = clipIndex;
            clip.fileName = LwoReader.ReadS0(bytes, ref p);
            doc.clips.Add(clip);
            return;
        }

        string[] unsupported = { "ISEQ", "ANIM", "XREF", "STCC" };
        for (int i = 0; i < unsupported.Length; i++)
        {
            if (LwoChunkWalker.FindFirst(children, unsupported[i]) != null)
            {
                Debug.LogWarning(LogPrefix + " CLIP " + clipIndex + " uses unsupported source '" + unsupported[i] + "' (only STIL still images import).");
                return;
            }
        }

        Debug.LogWarning(LogPrefix + " CLIP " + clipIndex + " has no recognizable still-image source - skipped.");
    }

    /// <summary>
    /// LWO2 CLIP reader: u4 clip index, then sub-chunks; only a STIL still image is imported,
    /// ISEQ/ANIM/XREF/STCC sources are logged as unsupported.
    /// </summary>
    private static void ParseClip2(byte[] bytes, int start, int end, LwoDocument doc)
    {
        if (start + 4 > end)
        {
            Debug.LogWarning(LogPrefix + " LWO2 CLIP chunk too short for an index - skipped.");
            return;
        }

        int offset = start;
        int clipIndex = (int)LwoReader.ReadU4(bytes, ref offset);

        List<LwoChunk> subChunks = LwoSubChunkWalker.Walk(bytes, offset, end);
        LwoChunk stil = LwoSubChunkWalker.FindFirst(subChunks, "STIL");
        // Unlike the LWO3 reader, this one uses the sub-chunk data directly, with no payload
        // unwrapping.
        if (stil != null && stil.dataLength > 0)
        {
            int p = stil.dataStart;
            LwoClip clip = new LwoClip();
            clip.index = clipIndex;
            clip.fileName = LwoReader.ReadS0(bytes, ref p);
            doc.clips.Add(clip);
            return;
        }

        string[] unsupported = { "ISEQ", "ANIM", "XREF", "STCC" };
        for (int i = 0; i < unsupported.Length; i++)
        {
            if (LwoSubChunkWalker.FindFirst(subChunks, unsupported[i]) != null)
            {
                Debug.LogWarning(LogPrefix + " CLIP " + clipIndex + " uses unsupported source '" + unsupported[i] + "' (only STIL still images import).");
                return;
            }
        }

        Debug.LogWarning(LogPrefix + " CLIP " + clipIndex + " has no recognizable still-image source - skipped.");
    }

    /// <summary>
    /// LWO2 SURF reader: name/source strings, then consecutive sub-chunks until the block end.
    /// Only the first COLR sets the solid base colour; every BLOK is collected and the colour
    /// image block is selected from them.
    /// </summary>
    private static void ParseSurf2(byte[] bytes, int start, int end, LwoDocument doc)
    {
        int offset = start;

        LwoSurface surface = new LwoSurface();
        surface.name = LwoReader.ReadS0(bytes, ref offset);
        // The source name is optional, and it is read only if bytes remain.
        if (offset < end)
            surface.sourceName = LwoReader.ReadS0(bytes, ref offset);

        List<LwoChunk> subChunks = LwoSubChunkWalker.Walk(bytes, offset, end);
        List<LwoSurfBlock> blocks = new List<LwoSurfBlock>();

        for (int i = 0; i < subChunks.Count; i++)
        {
            LwoChunk sub = subChunks[i];
            if (sub.tag == "COLR")
            {
                // Only the first solid colour counts.
                if (!surface.hasColor && sub.dataLength >= 12)
                {
                    int p = sub.dataStart;
                    surface.color = LwoReader.ReadColor(bytes, ref p);
                    surface.hasColor = true;
                }
            }
            else if (sub.tag == "BLOK")
            {
                // Each BLOK is parsed within its own bounds, so an oversized block cannot read
                // into its siblings.
                blocks.Add(LwoSurfBlockReader.Read(bytes, sub.dataStart, sub.dataStart + sub.dataLength));
            }
        }

        LwoSurfBlock selected = SelectColorBlock(blocks);
        if (selected != null)
        {
            surface.clipIndex = selected.clipIndex;
            surface.uvMapName = selected.uvMapName ?? "";
            surface.projectionMode = selected.projectionMode;
        }

        doc.surfaces.Add(surface);
    }

    /// <summary>
    /// Keeps enabled IMAP blocks on the COLR channel with a clip index, sorts them by ordinal,
    /// and prefers the first that has a UV map name, falling back to the first overall.
    /// </summary>
    private static LwoSurfBlock SelectColorBlock(List<LwoSurfBlock> blocks)
    {
        List<LwoSurfBlock> filtered = new List<LwoSurfBlock>();
        for (int i = 0; i < blocks.Count; i++)
        {
            LwoSurfBlock block = blocks[i];
            // Only enabled colour image maps that name a clip can be chosen.
            if (block.headerType == "IMAP" && block.channel == "COLR"
                && block.enabled && block.clipIndex >= 0)
            {
                filtered.Add(block);
            }
        }
        if (filtered.Count == 0)
            return null;

        // Blocks are ordered by their ordinal strings. Comparing those strings culture-sensitively
        // could reorder them.
        SortByOrdinal(filtered);

        for (int i = 0; i < filtered.Count; i++)
        {
            if (!string.IsNullOrEmpty(filtered[i].uvMapName))
                return filtered[i];
        }
        // With no UV-mapped block, the lowest-ordinal block is used.
        return filtered[0];
    }

    /// <summary>ASCII byte-order insertion sort (.NET's instance CompareTo is culture-sensitive,
    /// unsafe for this).</summary>
    private static void SortByOrdinal(List<LwoSurfBlock> list)
    {
        // A stable sort, so blocks with equal ordinals keep their file order.
        for (int i = 1; i < list.Count; i++)
        {
            LwoSurfBlock item = list[i];
            int j = i - 1;
            while (j >= 0 && string.CompareOrdinal(list[j].ordinal, item.ordinal) > 0)
            {
                list[j + 1] = list[j];
                j--;
            }
            list[j + 1] = item;
        }
    }

    private static void ParseSurf(byte[] bytes, int start, int end, LwoDocument doc)
    {
        // The SURF form's first sub-chunk has no ID at all, just the name + source strings
        // back to back.
        List<LwoChunk> children = LwoChunkWalker.Walk(bytes, start, end, 0);

        LwoSurface surface = new LwoSurface();

        for (int i = 0; i < children.Count; i++)
        {
            LwoChunk child = children[i];
            if (child.IsAnonymous() && child.dataLength > 0)
            {
                int p = child.dataStart;
                int childEnd = child.dataStart + child.dataLength;
                surface.name = LwoReader.ReadS0(bytes, ref p);
                if (p < childEnd)
                    surface.sourceName = LwoReader.ReadS0(bytes, ref p);
                break;
            }
        }

        // The node graph is tried first. The classic image-block scan runs only if the graph
        // yields nothing.
        if (!LwoNodeGraphReader.Read(bytes, children, surface, doc))
        {
            List<SurfImageEntry> entries = new List<SurfImageEntry>();
            ScanForImageBlocks(bytes, children, surface, entries);

            SurfImageEntry winner = null;
            // A UV-mapped image is preferred, falling back to the first entry that has any clip.
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].clipIndex >= 0 && !string.IsNullOrEmpty(entries[i].uvMapName))
                {
                    winner = entries[i];
                    break;
                }
            }
            if (winner == null)
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    if (entries[i].clipIndex >= 0)
                    {
                        winner = entries[i];
                        break;
                    }
                }
            }

            if (winner != null)
            {
                surface.clipIndex = winner.clipIndex;
                surface.uvMapName = winner.uvMapName ?? "";
                surface.projectionMode = winner.projectionMode;
            }
        }

        doc.surfaces.Add(surface);
    }

    /// <summary>
    /// Recursive walk over nested forms collecting image-carrying blocks (IMAG clip index,
    /// VMAP UV name, PROJ projection). The first COLR found sets the surface colour. Entries
    /// found in nested forms inherit the parent's UV map name and projection when they did not
    /// set their own.
    /// </summary>
    private static void ScanForImageBlocks(byte[] bytes, List<LwoChunk> blocks, LwoSurface surface, List<SurfImageEntry> entries)
    {
        SurfImageEntry here = new SurfImageEntry();
        List<LwoChunk> nestedForms = new List<LwoChunk>();

        // Within one level, only the first IMAG, VMAP and PROJ each count. Later ones are ignored.
        for (int i = 0; i < blocks.Count; i++)
        {
            LwoChunk block = blocks[i];
            string kind = block.Kind();
            int payloadStart;
            int payloadLength = 0;

            if (kind == "IMAG")
            {
                if (LwoChunkWalker.TryGetPayload(block, out payloadStart, out payloadLength) && payloadLength >= 2)
                {
                    int p = payloadStart;
                    int fileIndex = LwoReader.ReadVX(bytes, ref p);
                    if (here.clipIndex < 0)
                        here.clipIndex = fileIndex;
                }
            }
            else if (kind == "VMAP")
            {
                if (LwoChunkWalker.TryGetPayload(block, out payloadStart, out payloadLength) && payloadLength > 0)
                {
                    int p = payloadStart;
                    string name = LwoReader.ReadS0(bytes, ref p);
                    if (string.IsNullOrEmpty(here.uvMapName))
                        here.uvMapName = name;
                }
            }
            else if (kind == "PROJ")
            {
                if (LwoChunkWalker.TryGetPayload(block, out payloadStart, out payloadLength) && payloadLength >= 2)
                {
                    int p = payloadStart;
                    int projection = LwoReader.ReadU2(bytes, ref p);
                    if (here.projectionMode < 0)
                        here.projectionMode = projection;
                }
            }
            else if (kind == "COLR")
            {
                // Solid-colour fallback, first colour wins as in ParseSurf2.
                if (!surface.hasColor
                    && LwoChunkWalker.TryGetPayload(block, out payloadStart, out payloadLength)
                    && payloadLength >= 12)
                {
                    int p = payloadStart;
                    surface.color = LwoReader.ReadColor(bytes, ref p);
                    surface.hasColor = true;
                }
            }
            else if (block.isForm)
            {
                nestedForms.Add(block);
            }
        }

        // Children are scanned after the parent's own values are known, so the children can
        // inherit those values.
        for (int i = 0; i < nestedForms.Count; i++)
        {
            int before = entries.Count;
            ScanForImageBlocks(bytes, nestedForms[i].children, surface, entries);
            for (int k = before; k < entries.Count; k++)
            {
                if (string.IsNullOrEmpty(entries[k].uvMapName))
                    entries[k].uvMapName = here.uvMapName;
                if (entries[k].projectionMode < 0)
                    entries[k].projectionMode = here.projectionMode;
            }
        }

        // Nested entries are added before their parent's, so the winner search meets the deepest
        // images first.
        if (here.clipIndex >= 0)
            entries.Add(here);
    }

    /// <summary>One discovered image-carrying block.</summary>
    private class SurfImageEntry
    {
        /// <summary>
        /// A clip index of -1 means no IMAG was found, and such entries are never added.
        /// </summary>
        public int clipIndex = -1;
        public string uvMapName = "";
        public int projectionMode = -1; // -1 = none set anywhere
    }
}
