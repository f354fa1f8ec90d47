/*
 * Rewrites an original LightWave object file so the painted surfaces and UV maps land on the
 * polygons they came from, while every other chunk passes through byte for byte. Encode guards
 * EncodeInner, which first walks the original's chunks to gather each layer's points, polygon
 * sets, surface tags and UV maps, then matches each of our polygons back to an original polygon by
 * point position and winding. From those matches it settles the tag table and the map each painted
 * polygon writes into, marks which original chunks are replaced, and makes one ordered pass that
 * copies kept chunks and inserts the rewritten TAGS, VMAP, PTAG and VMAD data where they belong.
 * FlushOrd, WriteMaps, PointValues and FinalCorner all read the same per-layer match dictionaries,
 * keyed by packed polygon keys. DescribeRebuildLosses stands apart: it only reads the original and
 * lists what a full rebuild would drop.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Writes painted results back over an original .lwo file. It walks the original chunk by
/// chunk and passes every chunk it does not replace through untouched. It rewrites the surface
/// tags, the painted UV maps and the painted surfaces.
///
/// The painted polygons keep their points, their order and their tags, so a painted map that
/// already exists is rewritten at the corners it already belongs to. Geometry that cannot be
/// matched back to the original's polygons is refused outright, because silently painting the
/// wrong faces is worse than not writing. DescribeRebuildLosses lists what a full rebuild,
/// instead of a write-back, would lose.
/// </summary>
public static class LwoWriteBack
{
    /// <summary>
    /// Chunks that belong to a layer's geometry: each one met while walking is assigned to the
    /// current layer and read by ReadGeometryChunk. During the write pass it is handled with that
    /// layer rather than copied as a free-standing chunk.
    /// </summary>
    static readonly HashSet<string> GeometryChunks = new HashSet<string>
        { "PNTS", "BBOX", "POLS", "PTAG", "VMAP", "VMAD", "VMPA" };

    /// <summary>
    /// The original file as the importer read it, rewritten so its structure comes back exactly
    /// as it was and the painted faces read our polygons. Returns null, and says why, when the
    /// original cannot be followed without a risk of painting the wrong polygon.
    /// </summary>
    public static byte[] Encode(byte[] src, string srcName, List<LwoLayerData> ourLayers, List<int> ourLayerSource,
        List<string> ourSurfaceNames, bool hasUv, List<string> clipPaths, System.Action<LwoBinaryWriter, int, string, string> writeSurface, out string report)
    {
        report = "";
        try
        {
            return EncodeInner(src, srcName, ourLayers, ourLayerSource, ourSurfaceNames, hasUv, clipPaths, writeSurface, out report);
        }
        catch (System.Exception ex)
        {
            // Any exception thrown while EncodeInner reads or writes ends up here, so callers only
            // ever get null plus a report, never an error.
            report = "could not read the original file (" + ex.Message + ")";
            return null;
        }
    }

    /// <summary>
    /// Encode's work, run under its try so a malformed file becomes a message, not an error.
    /// </summary>
    static byte[] EncodeInner(byte[] src, string srcName, List<LwoLayerData> ourLayers, List<int> ourLayerSource,
        List<string> ourSurfaceNames, bool hasUv, List<string> clipPaths, System.Action<LwoBinaryWriter, int, string, string> writeSurface, out string report)
    {
        report = "";
        // Twelve bytes is the smallest file that holds the FORM id, its size and the format id
        // read next.
        if (src == null || src.Length < 12) { report = "no original file kept"; return null; }
        int pos = 0;
        string form = LwoReader.ReadID4(src, ref pos);
        uint formSize = LwoReader.ReadU4(src, ref pos);
        string format = LwoReader.ReadID4(src, ref pos);
        if (form != "FORM" || (format != "LWO2" && format != "LWO3"))
        { report = "the original is not an LWO2 / LWO3 file"; return null; }
        bool lwo2 = format == "LWO2";
        // The FORM size counts the bytes after its 8-byte id and size header, so the walk ends at
        // 8 + formSize, clamped to the file's length. A 1000-byte file claiming a size of 2000 is
        // walked only to byte 1000.
        int end = (int)System.Math.Min((long)src.Length, 8L + formSize);

        // Chunks are walked from byte 12, just past the FORM header. Their index in this list is
        // the index used by chunkLayer, skip, tagChunk and every chunk index stored on a layer.
        var chunks = LwoChunkWalker.Walk(src, 12, end, 0);
        // The parsed document is used only for its surfaces and clips: surface UV map names, the
        // LWO2 surface conversion and clip file names.
        LwoDocument doc = LwoParser.Parse(src);

        // Walk the original learning where the geometry is, so a corner can be matched to the
        // polygon OUR exporter wrote. chunkLayer maps each chunk to the layer it belongs to.
        List<LwoSourceLayer> srcLayers = new List<LwoSourceLayer>();
        // chunkLayer holds, per chunk, the index into srcLayers (not the file's layer number), or
        // -1 for chunks outside any layer such as TAGS, CLIP and SURF.
        int[] chunkLayer = new int[chunks.Count];
        int tagChunk = -1; List<string> tagSequence = new List<string>();
        // lastLayerChunk ends as the last chunk belonging to any layer, and the write pass appends
        // new layers right after it.
        LwoSourceLayer current = null; int lastLayerChunk = -1;
        for (int i = 0; i < chunks.Count; i++)
        {
            chunkLayer[i] = -1;
            var c = chunks[i];
            if (c.isForm) continue;
            int p = c.dataStart, e = c.dataStart + c.dataLength;
            if (c.tag == "TAGS")
            {
                // Only the first TAGS chunk is read and later replaced. Its strings, in order, are
                // the tag indices that PTAG chunks refer to.
                if (tagChunk < 0) { tagChunk = i; while (p < e) tagSequence.Add(LwoReader.ReadS0(src, ref p)); }
            }
            else if (c.tag == "LAYR")
            {
                current = new LwoSourceLayer();
                current.number = LwoReader.ReadU2(src, ref p);
                // The layer flags are skipped here; only the number, pivot and optional name are
                // kept.
                LwoReader.ReadU2(src, ref p);
                current.pivot = LwoReader.ReadVec3(src, ref p);
                if (p < e) current.name = LwoReader.ReadS0(src, ref p);
                srcLayers.Add(current);
                chunkLayer[i] = srcLayers.Count - 1; current.lastChunk = i; lastLayerChunk = i;
            }
            else if (GeometryChunks.Contains(c.tag))
            {
                // Geometry met before any LAYR chunk gets a layer of its own, so it still has
                // somewhere to go.
                if (current == null) { current = new LwoSourceLayer(); srcLayers.Add(current); }
                chunkLayer[i] = srcLayers.Count - 1; current.lastChunk = i; lastLayerChunk = i;
                ReadGeometryChunk(src, c, i, current);
            }
        }
        if (srcLayers.Count == 0) { report = "the original has no layers"; return null; }

        // Match every polygon of OUR layers back to the original polygon of the same points.
        // A polygon we cannot place exactly where it was stops the write entirely: a polygon
        // matched to the wrong original would paint the wrong faces.
        var matchedSurf = new List<Dictionary<long, int>>();
        // All three are per source layer and keyed by PolyKey. matchedSurf gives the index of our
        // surface painted on that original polygon, matchedUv its UVs in the original's corner
        // order, and matchedUvSet which of those corners were actually given a value.
        var matchedUv = new List<Dictionary<long, Vector2[]>>();
        var matchedUvSet = new List<Dictionary<long, bool[]>>();
        for (int i = 0; i < srcLayers.Count; i++)
        { matchedSurf.Add(new Dictionary<long, int>()); matchedUv.Add(new Dictionary<long, Vector2[]>()); matchedUvSet.Add(new Dictionary<long, bool[]>()); }
        int matchedFaces = 0;
        for (int i = 0; i < ourLayers.Count; i++)
        {
            // int.MinValue marks a layer of ours with no original under it. It is skipped here and
            // later written whole by WriteNewLayers.
            if (ourLayerSource[i] == int.MinValue) continue;
            int si = -1;
            // ourLayerSource holds the file's layer number, so the srcLayers index is looked up by
            // number. The message below adds one to count layers from one.
            for (int k = 0; k < srcLayers.Count; k++) if (srcLayers[k].number == ourLayerSource[i]) { si = k; break; }
            if (si < 0) { report = "layer " + (ourLayerSource[i] + 1) + " is not in the original file"; return null; }
            int unmatched = MatchLayer(ourLayers[i], srcLayers[si], matchedSurf[si], matchedUv[si], matchedUvSet[si], ref matchedFaces);
            // A single unmatched face fails the whole write, even when every other layer matched.
            if (unmatched > 0)
            { report = unmatched + " face(s) of layer '" + ourLayers[i].name + "' no longer sit on the original's points (the shape was edited, or Use original orientation / scale is off)"; return null; }
        }

        // --- The tag table. A painted surface whose tag in the file is carried only by
        // polygons we matched keeps that tag's index; any other gets a new, unique tag.
        var surfTag = new Dictionary<int, int>(); var surfCount = new Dictionary<int, int>();
        // surfTag counts, per tag index, every polygon in the file that carries it, while
        // surfCount counts only the matched ones among them. Both span all layers, so a tag still
        // used by unmatched polygons anywhere is not taken over.
        for (int l = 0; l < srcLayers.Count; l++)
            for (int q = 0; q < srcLayers[l].pols.Count; q++)
            {
                var pl = srcLayers[l].pols[q];
                for (int k = 0; k < pl.tags.Length; k++)
                {
                    int t = pl.tags[k];
                    if (t < 0) continue;
                    Bump(surfTag, t);
                    if (matchedSurf[l].ContainsKey(LwoSourceLayer.PolyKey(q, k))) Bump(surfCount, t);
                }
            }
        // finalTags starts as the original list, so every original tag keeps its index and new
        // tags are only appended. usedTags holds the existing names lower-cased and is handed to
        // ExportFileNamer.Uniquify for each new name.
        var finalTags = new List<string>(tagSequence);
        var usedTags = new HashSet<string>();
        for (int i = 0; i < tagSequence.Count; i++) usedTags.Add(tagSequence[i].ToLowerInvariant());
        var ownPackets = new HashSet<int>(); var uniqueOwn = new HashSet<string>();
        int[] ourFinal = new int[ourSurfaceNames.Count];
        string[] ourWritten = new string[ourSurfaceNames.Count];
        for (int i = 0; i < ourSurfaceNames.Count; i++)
        {
            string name = ourSurfaceNames[i];
            // Example: our surface 'Body' is tag 3, carried by 10 polygons, and all 10 were
            // matched, so it keeps index 3 and replaces the file's 'Body'. Had only 8 matched, the
            // two unpainted ones still need the old 'Body', so ours would be appended under a new
            // name. A name not in the list gives -1, whose counts read as 0.
            int ti = tagSequence.IndexOf(name), pol = 0, surf = 0;
            surfTag.TryGetValue(ti, out pol); surfCount.TryGetValue(ti, out surf);
            // ownPackets stops a second surface of ours from claiming the same tag index.
            // uniqueOwn records the names whose original SURF chunk is left out in the write pass.
            if (ti >= 0 && !ownPackets.Contains(ti) && pol > 0 && surf == pol)
            { ownPackets.Add(ti); uniqueOwn.Add(name); ourFinal[i] = ti; ourWritten[i] = name; }
            else
            { ourWritten[i] = ExportFileNamer.Uniquify(name, usedTags); finalTags.Add(ourWritten[i]); ourFinal[i] = finalTags.Count - 1; }
        }

        // --- The map each painted polygon's UVs go into, the maps each layer rewrites, and the
        // map each of our surfaces is written against.
        string[] surfaceMap = new string[ourSurfaceNames.Count];
        var paintedMaps = new List<List<string>>();
        var mapOfPoly = new List<Dictionary<long, string>>();
        for (int l = 0; l < srcLayers.Count; l++)
        {
            var maps = new List<string>();
            var byPoly = new Dictionary<long, string>();
            foreach (var kv in matchedSurf[l])
            {
                // The key packs the polygon-set ordinal in its upper 32 bits and the polygon's
                // index within the set in the lower 32.
                int ord = (int)(kv.Key >> 32), q = (int)(kv.Key & 0xffffffffL);
                int t = srcLayers[l].pols[ord].tags[q];
                // The map is chosen from the polygon's original tag, not from our surface. A
                // missing or out-of-range tag passes null and falls back to the layer's first map
                // or 'UVMap'.
                string map = PaintedMapName(doc, srcLayers[l], t >= 0 && t < tagSequence.Count ? tagSequence[t] : null);
                byPoly[kv.Key] = map;
                // Without UVs no map is rewritten, but byPoly and surfaceMap are still filled, so
                // tags and surfaces still get a map name.
                if (hasUv && !maps.Contains(map)) maps.Add(map);
                // Each of our surfaces is written against the map of the first matched polygon
                // enumerated for it.
                if (surfaceMap[kv.Value] == null) surfaceMap[kv.Value] = map;
            }
            paintedMaps.Add(maps);
            mapOfPoly.Add(byPoly);
        }
        // A surface with no matched polygon, for example one used only on new layers, defaults to
        // 'UVMap'.
        for (int i = 0; i < surfaceMap.Length; i++) if (surfaceMap[i] == null) surfaceMap[i] = "UVMap";

        // --- Which of the original's chunks the new file replaces and so leaves out.
        bool[] skip = new bool[chunks.Count];
        // Only layer chunks can be skipped here; every chunk outside the layers is decided during
        // the write pass.
        for (int i = 0; i < chunks.Count; i++)
        {
            int l = chunkLayer[i];
            if (l < 0) continue;
            var c = chunks[i];
            int p = c.dataStart;
            // Rewritten UV maps and, in layers holding matched polygons, surface PTAGs are the
            // only chunks left out, and each is written anew later: maps by WriteMaps and
            // FlushOrd, surface tags by FlushOrd. PTAGs of other kinds stay.
            if (c.tag == "VMAP" || c.tag == "VMAD")
            {
                // Every VMAP or VMAD header is read, whatever its type, because the decision rests
                // on type, dimension and name together.
                string type = LwoReader.ReadID4(src, ref p);
                int dim = LwoReader.ReadU2(src, ref p);
                string name = LwoReader.ReadS0(src, ref p);
                // Only a map that is rewritten is left out: a TXUV chunk of another name is kept.
                if (type == "TXUV" && dim == 2 && paintedMaps[l].Contains(name))
                {
                    skip[i] = true;
                    // A VMPA directly before a skipped map in the same layer is dropped with it,
                    // because the rewritten map gets its own VMPA from WriteVmpa.
                    if (i > 0 && chunks[i - 1].tag == "VMPA" && chunkLayer[i - 1] == l) skip[i - 1] = true;
                }
            }
            else if (c.tag == "PTAG" && matchedSurf[l].Count > 0 && LwoReader.ReadID4(src, ref p) == "SURF")
                skip[i] = true;
        }

        // --- Write the file: the original's chunks in their order, the painted maps rewritten
        // into the layers they came from, and our surfaces at the end. One pass over the original.
        var w = new LwoBinaryWriter();
        // The output is always LWO3, even for an LWO2 original, which is why LWO2 clips, surfaces
        // and envelopes get their own handling below.
        w.BeginChunk("FORM"); w.ID4("LWO3");
        bool wroteTags = false;
        // curLayer and curOrd name the polygon set whose PTAG and VMAD data FlushOrd still owes;
        // -1 means none is pending.
        int curLayer = -1, curOrd = -1;
        int maxSrcLayer = -1; foreach (var sl in srcLayers) if (sl.number > maxSrcLayer) maxSrcLayer = sl.number;
        // maxClip starts at 0, so the clips added after the pass are numbered from one past the
        // highest original index, and from 1 in a file with no clips.
        int maxClip = 0;
        for (int i = 0; i < doc.clips.Count; i++) if (doc.clips[i].index > maxClip) maxClip = doc.clips[i].index;
        int kept = 0, surfaceCarry = 0, envelopes = 0, newLayers = 0;

        // ordFlushed marks each polygon set whose data is already written, so the several FlushOrd
        // calls that can reach one set write it only once.
        var ordFlushed = new List<bool[]>();
        for (int i = 0; i < srcLayers.Count; i++) ordFlushed.Add(new bool[srcLayers[i].pols.Count]);

        for (int ci = 0; ci < chunks.Count; ci++)
        {
            var c = chunks[ci]; int l = chunkLayer[ci];
            // When the original has no TAGS chunk, the new one goes in just before the first layer
            // chunk, so its names come before every PTAG that refers to them.
            if (!wroteTags && tagChunk < 0 && (l >= 0 || c.tag == "LAYR"))
            { WriteTags(w, finalTags); wroteTags = true; }
            // The original TAGS chunk is replaced in place by the full final list.
            if (ci == tagChunk) { WriteTags(w, finalTags); wroteTags = true; continue; }
            if (l >= 0)
            {
                var sl = srcLayers[l];
                // A new LAYR or POLS ends the previous polygon set. Its tags and corner maps are
                // written now, after its own kept chunks and before the next set begins.
                if (c.tag == "LAYR" || c.tag == "POLS") FlushOrd(w, curLayer, curOrd, srcLayers, matchedSurf, matchedUv, matchedUvSet, mapOfPoly, paintedMaps, ourFinal, ordFlushed);
                if (c.tag == "LAYR") { curLayer = l; curOrd = -1; }
                if (c.tag == "POLS")
                {
                    if (ci == sl.firstPolsChunk && paintedMaps[l].Count > 0)
                        WriteMaps(w, sl, l, matchedUv, matchedUvSet, mapOfPoly, paintedMaps[l]);
                    // PolsOrdinalOf gives which polygon set of the layer this chunk is, the same
                    // ordinal that polygon keys carry.
                    curLayer = l; curOrd = sl.PolsOrdinalOf(ci);
                }
                // A skipped chunk is left out of the output but still reaches the flush check
                // below, since it may be the layer's last chunk.
                if (!skip[ci]) { CopyChunk(w, src, c); kept++; }
                // At the layer's last chunk its pending set is flushed, so nothing it owes spills
                // into the next layer or into the chunks after it.
                if (ci == sl.lastChunk) { FlushOrd(w, l, curOrd, srcLayers, matchedSurf, matchedUv, matchedUvSet, mapOfPoly, paintedMaps, ourFinal, ordFlushed); curOrd = -1; }
                // Layers of ours with no original go in right after the original's last layer
                // chunk.
                if (ci == lastLayerChunk) newLayers = WriteNewLayers(w, ourLayers, ourLayerSource, ourFinal, maxSrcLayer, hasUv);
                continue;
            }
            // From here on the chunk is outside any layer.
            string kind = c.Kind();
            if (kind == "CLIP")
            {
                // An LWO2 clip is rewritten in the LWO3 form under its own index; any other
                // clip is kept exactly as it is.
                if (lwo2 && !c.isForm)
                {
                    // The clip's index is read from the LWO2 chunk and looked up in the parsed
                    // document for its file name. A clip without a file name is not written at
                    // all.
                    int cp = c.dataStart; uint index = LwoReader.ReadU4(src, ref cp);
                    LwoClip cl = doc.FindClip((int)index);
                    if (cl != null && !string.IsNullOrEmpty(cl.fileName))
                        LwoNodeBlocks.Clip(w, (int)index, cl.fileName);
                }
                else { CopyChunk(w, src, c); kept++; }
                continue;
            }
            if (kind == "SURF")
            {
                // A name in uniqueOwn means one of our surfaces took over its tag, so the original
                // is left out and ours, written at the end, stands in its place.
                string name = SurfaceName(src, c);
                if (name != null && uniqueOwn.Contains(name))
                { /* a painted surface replaces it and is written below */ }
                else if (lwo2 && !c.isForm)
                {
                    // An LWO2 surface cannot sit in an LWO3 file as it is, so it is converted.
                    WriteConvertedSurface(w, doc, name); surfaceCarry++;
                }
                else { CopyChunk(w, src, c); kept++; }
                continue;
            }
            // LWO2 envelope chunks are left out and only counted for the report.
            if (lwo2 && !c.isForm && c.tag == "ENVL") { envelopes++; continue; }
            CopyChunk(w, src, c); kept++;
        }
        // Clip i of clipPaths gets index maxClip + i + 1. With clips 1 and 4 in the original, our
        // first two become 5 and 6.
        for (int i = 0; i < clipPaths.Count; i++) LwoNodeBlocks.Clip(w, maxClip + i + 1, clipPaths[i]);
        // Our surfaces go last, each under the name actually written in TAGS and against the map
        // chosen for it above. writeSurface does the encoding.
        for (int i = 0; i < ourSurfaceNames.Count; i++)
            writeSurface(w, i, ourWritten[i], surfaceMap[i]);
        w.EndChunk();

        // --- The summary for the write-back report.
        int updatedPolys = 0;
        for (int i = 0; i < matchedSurf.Count; i++) updatedPolys += matchedSurf[i].Count;
        // mapsTouched merges the painted map names of all layers without repeats, in first-seen
        // order.
        var mapsTouched = new List<string>();
        for (int i = 0; i < paintedMaps.Count; i++)
            for (int k = 0; k < paintedMaps[i].Count; k++)
                if (!mapsTouched.Contains(paintedMaps[i][k])) mapsTouched.Add(paintedMaps[i][k]);
        report = "written over the original " + srcName + ": " + kept + " chunk(s) kept as they were"
            + (mapsTouched.Count > 0 ? ", UV map '" + string.Join("', '", mapsTouched.ToArray()) + "' updated on " + updatedPolys + " painted polygon(s)" : "")
            + ", " + ourSurfaceNames.Count + " painted surface(s)"
            + (uniqueOwn.Count > 0 ? " (" + uniqueOwn.Count + " replacing the old one of the same name)" : "")
            + (newLayers > 0 ? ", " + newLayers + " new layer(s) for parts added in JalnoNor" : "")
            + (lwo2 ? "; LWO2 file saved as LWO3"
                + (surfaceCarry > 0 ? ", " + surfaceCarry + " unpainted surface(s) carried as plain Principled" : "")
                + (envelopes > 0 ? ", " + envelopes + " surface envelope(s) not carried" : "") : "");
        return w.ToArray();
    }

    /// <summary>One geometry/map chunk's contents, gathered while walking the original.</summary>
    static void ReadGeometryChunk(byte[] src, LwoChunk c, int index, LwoSourceLayer layer)
    {
        // p and e bound the payload, and each kind below reads only within them.
        int p = c.dataStart, e = c.dataStart + c.dataLength;
        if (c.tag == "PNTS")
        {
            // Each point is three 4-byte floats, so a 36-byte PNTS holds 3 points and a trailing
            // partial point is ignored.
            int count = c.dataLength / 12;
            for (int i = 0; i < count; i++) layer.points.Add(LwoReader.ReadVec3(src, ref p));
        }
        else if (c.tag == "POLS")
        {
            // Each POLS chunk becomes its own set, and chunkIndex ties it back to the chunk list.
            LwoSourcePols pols = new LwoSourcePols();
            pols.chunkIndex = index;
            pols.type = LwoReader.ReadID4(src, ref p);
            while (p + 2 <= e)
            {
                // The low ten bits of the count word are the corner count; the upper six carry
                // flags and are dropped.
                int n = LwoReader.ReadU2(src, ref p) & 1023;
                int[] corners = new int[n];
                bool ok = true;
                // A polygon cut off by the end of the chunk is dropped, and reading stops there.
                for (int k = 0; k < n; k++) { if (p >= e) { ok = false; break; } corners[k] = LwoReader.ReadVX(src, ref p); }
                if (!ok) break;
                pols.polys.Add(corners);
            }
            // Every polygon starts untagged at -1, and a later PTAG fills in the tags it names.
            pols.tags = new int[pols.polys.Count];
            for (int i = 0; i < pols.tags.Length; i++) pols.tags[i] = -1;
            layer.pols.Add(pols);
            // firstPolsChunk is where WriteMaps later puts the layer's rewritten point maps.
            if (layer.firstPolsChunk < 0) layer.firstPolsChunk = index;
        }
        else if (c.tag == "PTAG")
        {
            // A PTAG before any POLS has no polygons to tag; otherwise it tags the latest set.
            if (layer.pols.Count == 0) return;
            string type = LwoReader.ReadID4(src, ref p);
            // Only surface PTAGs are stored; other kinds leave the tags alone.
            if (type != "SURF") return;
            LwoSourcePols pols = layer.pols[layer.pols.Count - 1];
            while (p < e)
            {
                int poly = LwoReader.ReadVX(src, ref p);
                if (p + 2 > e) break;
                int tag = LwoReader.ReadU2(src, ref p);
                // An index outside the latest set is ignored, and a repeated index keeps the last
                // tag read.
                if (poly >= 0 && poly < pols.tags.Length) pols.tags[poly] = tag;
            }
        }
        else if (c.tag == "VMAP" || c.tag == "VMAD")
        {
            string type = LwoReader.ReadID4(src, ref p);
            int dim = LwoReader.ReadU2(src, ref p);
            string name = LwoReader.ReadS0(src, ref p);
            // Only two-dimensional TXUV maps are kept; all other map types are skipped.
            if (type != "TXUV" || dim != 2) return;
            // UvMapIndex is called with true only here; everywhere else it gets false, and a
            // negative result means the layer has no such map.
            int m = layer.UvMapIndex(name, true);
            if (c.tag == "VMAP")
            {
                while (p < e)
                {
                    int pt = LwoReader.ReadVX(src, ref p);
                    // A point entry needs the 8 bytes of its two floats, so a short tail ends the
                    // read.
                    if (p + 8 > e) break;
                    float u = LwoReader.ReadF4(src, ref p), v = LwoReader.ReadF4(src, ref p);
                    layer.uvPerPoint[m][pt] = new Vector2(u, v);
                }
            }
            else
            {
                // A VMAD belongs to the most recent polygon set, so the set's ordinal is taken
                // from it.
                int ord = layer.pols.Count - 1;
                if (ord < 0) return;
                while (p < e)
                {
                    // A VMAD entry gives the point first and the polygon second. The key is built
                    // as (set, polygon, point), the same order FinalCorner uses to look it up.
                    int q = LwoReader.ReadVX(src, ref p);
                    if (p >= e) break;
                    int k = LwoReader.ReadVX(src, ref p);
                    if (p + 8 > e) break;
                    float u = LwoReader.ReadF4(src, ref p), v = LwoReader.ReadF4(src, ref p);
                    layer.uvPerCorner[m][LwoSourceLayer.CornerKey(ord, k, q)] = new Vector2(u, v);
                }
            }
        }
    }

    /// <summary>The point with negative zeros folded into positive ones, so equal points compare and hash alike.</summary>
    static Vector3 Fold(Vector3 v) { return new Vector3(v.x + 0f, v.y + 0f, v.z + 0f); }

    /// <summary>
    /// Finds, for every polygon of OUR layer, the original polygon it was made from: the one that
    /// holds its corners' points, running the same way round. Returns how many of our polygons
    /// could not be matched - the layer is written back only at zero.
    /// </summary>
    static int MatchLayer(LwoLayerData ours, LwoSourceLayer sl, Dictionary<long, int> matchedSurf,
        Dictionary<long, Vector2[]> matchedUv, Dictionary<long, bool[]> matchedUvSet, ref int matchedFaces)
    {
        // Original points are compared in world terms: each is offset by the layer pivot and
        // folded, and must equal our point exactly, with no tolerance.
        int n = sl.points.Count;
        Vector3[] pos = new Vector3[n];
        // bySpot lists every original point index at a position, since distinct points can share
        // one.
        var bySpot = new Dictionary<Vector3, List<int>>();
        for (int i = 0; i < n; i++)
        {
            pos[i] = Fold(sl.points[i] + sl.pivot);
            List<int> at;
            if (!bySpot.TryGetValue(pos[i], out at)) { at = new List<int>(1); bySpot[pos[i]] = at; }
            at.Add(i);
        }
        // Every polygon of the original that uses each point, to check a candidate against.
        var polysAtPoint = new List<long>[n];
        // Only sets that IsSurface accepts offer candidates, so a polygon in any other set can
        // never be matched.
        for (int ord = 0; ord < sl.pols.Count; ord++)
        {
            LwoSourcePols pols = sl.pols[ord];
            if (!pols.IsSurface()) continue;
            for (int q = 0; q < pols.polys.Count; q++)
                foreach (int pt in pols.polys[q])
                {
                    // Corner indices outside the point list are skipped.
                    if (pt < 0 || pt >= n) continue;
                    if (polysAtPoint[pt] == null) polysAtPoint[pt] = new List<long>(4);
                    polysAtPoint[pt].Add(LwoSourceLayer.PolyKey(ord, q));
                }
        }
        // How much each original polygon has been used already, so that of several fitting
        // candidates the least used one is taken.
        var popCount = new Dictionary<long, int>();
        int unmatched = 0;
        var seen = new HashSet<long>();
        // Candidates come only from polygons touching a point at our first corner's position.
        // CornerMap then checks every corner and the winding.
        for (int i = 0; i < ours.polygons.Count; i++)
        {
            int[] pol = ours.polygons[i];
            Vector2[] uvs = ours.polygonUvs[i];
            int count = pol.Length;
            Vector3[] want = new Vector3[count];
            for (int k = 0; k < count; k++) want[k] = Fold(ours.points[pol[k]]);
            // hit, hitCount and hitMap keep the best candidate so far. The strict less-than below
            // keeps the earliest candidate among equally used ones.
            long hit = -1; int hitCount = int.MaxValue; int[] hitMap = null;
            List<int> at;
            if (bySpot.TryGetValue(want[0], out at))
            {
                // seen keeps a polygon that touches several points at that spot from being tested
                // twice.
                seen.Clear();
                for (int a = 0; a < at.Count; a++)
                {
                    List<long> cand = polysAtPoint[at[a]];
                    if (cand == null) continue;
                    for (int c = 0; c < cand.Count; c++)
                    {
                        long key = cand[c];
                        if (!seen.Add(key)) continue;
                        int ord = (int)(key >> 32), q = (int)(key & 0xffffffffL);
                        int[] map = CornerMap(sl.pols[ord].polys[q], pos, want);
                        if (map == null) continue;
                        // An original polygon not yet used reads 0 here.
                        int cntMade; popCount.TryGetValue(key, out cntMade);
                        if (cntMade < hitCount) { hit = key; hitCount = cntMade; hitMap = map; }
                    }
                }
            }
            if (hit < 0) { unmatched++; continue; }
            matchedFaces++;
            int[] sp = sl.pols[(int)(hit >> 32)].polys[(int)(hit & 0xffffffffL)];
            // Use grows by our polygon's corner count. When an original quad takes one of our
            // triangles it goes to 3, so the next triangle that also fits a quad still at 0 goes
            // to that one instead.
            popCount[hit] = hitCount + count;
            // The first of our polygons matched to an original keeps its surface; later ones only
            // add UVs.
            if (!matchedSurf.ContainsKey(hit)) matchedSurf[hit] = ours.polygonSurface[i];
            Vector2[] arr; bool[] set;
            if (!matchedUv.TryGetValue(hit, out arr)) { arr = new Vector2[sp.Length]; set = new bool[sp.Length]; matchedUv[hit] = arr; matchedUvSet[hit] = set; }
            else set = matchedUvSet[hit];
            // Each original corner takes the first UV given to it, so a second matched polygon
            // only fills corners not yet set.
            if (uvs != null)
                for (int k = 0; k < count; k++)
                    if (!set[hitMap[k]]) { arr[hitMap[k]] = uvs[k]; set[hitMap[k]] = true; }
        }
        return unmatched;
    }

    /// <summary>
    /// The corner of the original polygon that holds each of OUR polygon's points, or null when
    /// they are not all found running the same way round. A polygon running the other way is
    /// refused: its painted texture would read back flipped, with no error anywhere.
    /// </summary>
    static int[] CornerMap(int[] sp, Vector3[] pos, Vector3[] qpos)
    {
        // Our polygon may have fewer corners than the original, but never more.
        int sn = sp.Length, qn = qpos.Length;
        if (qn > sn) return null;
        int[] map = new int[qn];
        // Each of our corners takes the first original corner at the same position that no earlier
        // corner of ours has claimed.
        for (int k = 0; k < qn; k++)
        {
            map[k] = -1;
            for (int m = 0; m < sn; m++)
            {
                int pt = sp[m];
                if (pt < 0 || pt >= pos.Length || !pos[pt].Equals(qpos[k])) continue;
                bool taken = false;
                for (int j = 0; j < k; j++) if (map[j] == m) { taken = true; break; }
                if (!taken) { map[k] = m; break; }
            }
            if (map[k] < 0) return null;
        }
        // Taken in our order, each corner's distance from the first, counted forward round the
        // original, must strictly grow. With a four-corner original, map [2,3,0] gives steps 1 and
        // 2 and is accepted; map [2,1,0] gives 3 and then 2 and is refused as reversed.
        int chosen = 0;
        for (int k = 1; k < qn; k++)
        {
            int step = ((map[k] - map[0]) % sn + sn) % sn;
            if (step <= chosen) return null;
            chosen = step;
        }
        return map;
    }

    /// <summary>
    /// The map a layer's painted polygons put their UVs into: the one their own surface names,
    /// provided the layer holds a map by that name, else the first map the layer had, else
    /// "UVMap".
    /// </summary>
    static string PaintedMapName(LwoDocument doc, LwoSourceLayer sl, string surfaceName)
    {
        // The surface's own map wins only when this layer holds it, so a map the surface names but
        // the layer lacks is never chosen.
        LwoSurface s = surfaceName != null ? doc.FindSurface(surfaceName) : null;
        if (s != null && !string.IsNullOrEmpty(s.uvMapName) && sl.UvMapIndex(s.uvMapName, false) >= 0) return s.uvMapName;
        if (sl.uvMapNames.Count > 0) return sl.uvMapNames[0];
        return "UVMap";
    }

    /// <summary>A chunk exactly as the file has it - header, payload and pad byte.</summary>
    static void CopyChunk(LwoBinaryWriter w, byte[] src, LwoChunk c)
    {
        // A FORM's header is 12 bytes (id, size and form type) and is copied with all its
        // children; a plain chunk's header is 8 bytes.
        if (c.isForm) { w.Raw(src, c.dataStart - 12, 12 + c.dataLength); return; }
        int len = c.dataLength;
        w.Raw(src, c.dataStart - 8, 8 + len);
        // IFF pads odd-length chunks to an even size, so a zero byte follows an odd payload.
        if ((len & 1) != 0) w.U1(0);
    }

    /// <summary>
    /// The order of the strings sets the tag indices that PTAG chunks refer to.
    /// </summary>
    static void WriteTags(LwoBinaryWriter w, List<string> tags)
    {
        w.BeginChunk("TAGS");
        for (int i = 0; i < tags.Count; i++) w.S0(tags[i]);
        w.EndChunk();
    }

    /// <summary>A SURF chunk's surface name - a SURF FORM keeps it among its children.</summary>
    static string SurfaceName(byte[] src, LwoChunk c)
    {
        // A plain SURF chunk starts with the name. A SURF FORM keeps it in an anonymous child, and
        // null comes back when there is none.
        int p = c.dataStart;
        if (!c.isForm) return LwoReader.ReadS0(src, ref p);
        for (int i = 0; i < c.children.Count; i++)
            if (c.children[i].IsAnonymous()) { p = c.children[i].dataStart; return LwoReader.ReadS0(src, ref p); }
        return null;
    }

    /// <summary>
    /// An original LWO2 surface, written as a plain Principled LWO3 surface with its colour and
    /// its colour, roughness, metallic and normal images.
    /// </summary>
    static void WriteConvertedSurface(LwoBinaryWriter w, LwoDocument doc, string name)
    {
        // An unknown or null name still yields a surface, built from a new LwoPrincipledSurface's
        // starting values, so every tag keeps a surface.
        LwoSurface s = doc.FindSurface(name);
        LwoPrincipledSurface p = new LwoPrincipledSurface();
        p.name = name ?? "Surface";
        if (s != null)
        {
            p.baseColor = s.color;
            p.colorClip = ClipPath(doc, s.clipIndex);
            p.roughnessClip = ClipPath(doc, s.roughnessClipIndex);
            p.metallicClip = ClipPath(doc, s.metallicClipIndex);
            p.normalClip = ClipPath(doc, s.normalClipIndex);
        }
        // The map name handed on is the surface's own UV map, or 'UVMap' when it has none.
        string intensityMap = s != null && !string.IsNullOrEmpty(s.uvMapName) ? s.uvMapName : "UVMap";
        LwoFileEncoder3.WriteSurface(w, p, true, intensityMap);
    }

    static string ClipPath(LwoDocument doc, int index)
    {
        // A negative index means no image. An unknown clip, or one without a file name, also gives
        // null.
        if (index < 0) return null;
        LwoClip c = doc.FindClip(index);
        return c != null && !string.IsNullOrEmpty(c.fileName) ? c.fileName : null;
    }

    /// <summary>
    /// A layer's painted maps as point maps, written just before its first polygon set, each
    /// behind its own VMPA.
    /// </summary>
    static void WriteMaps(LwoBinaryWriter w, LwoSourceLayer sl, int l, List<Dictionary<long, Vector2[]>> matchedUv,
        List<Dictionary<long, bool[]>> matchedUvSet, List<Dictionary<long, string>> mapOfPoly, List<string> maps)
    {
        // A map with no values for this layer writes nothing, not even its VMPA.
        for (int m = 0; m < maps.Count; m++)
        {
            Dictionary<int, Vector2> values = PointValues(sl, l, maps[m], matchedUv, matchedUvSet, mapOfPoly);
            if (values.Count == 0) continue;
            // Points are written in ascending index order.
            var points = new List<int>(values.Keys); points.Sort();
            WriteVmpa(w);
            w.BeginChunk("VMAP"); w.ID4("TXUV"); w.U2(2); w.S0(maps[m]);
            for (int i = 0; i < points.Count; i++)
            {
                var uv = values[points[i]];
                w.VX(points[i]); w.F4(uv.x); w.F4(uv.y);
            }
            w.EndChunk();
        }
    }

    /// <summary>
    /// The UV a polygon's corner ends up with in a painted map - the texture editor's value
    /// where one was painted, the file's own kept corner value (matched by polygon) or point
    /// value otherwise. Reports whether any value for that corner was found at all.
    /// </summary>
    static bool FinalCorner(LwoSourceLayer sl, int l, int mapIndex, string map, int ord, int q, int k,
        List<Dictionary<long, Vector2[]>> matchedUv, List<Dictionary<long, bool[]>> matchedUvSet, List<Dictionary<long, string>> mapOfPoly, out Vector2 uv)
    {
        // A painted value applies only when this polygon was matched, its painted map is the one
        // asked for and this corner was set.
        long key = LwoSourceLayer.PolyKey(ord, q);
        string name;
        Vector2[] arr;
        if (mapOfPoly[l].TryGetValue(key, out name) && name == map && matchedUv[l].TryGetValue(key, out arr) && matchedUvSet[l][key][k])
        { uv = arr[k]; return true; }
        uv = Vector2.zero;
        // A map the layer never had has no kept values to fall back on.
        if (mapIndex < 0) return false;
        int point = sl.pols[ord].polys[q][k];
        // Otherwise the original's per-polygon value for this corner is used, and failing that its
        // per-point value.
        if (sl.uvPerCorner[mapIndex].TryGetValue(LwoSourceLayer.CornerKey(ord, q, point), out uv)) return true;
        return sl.uvPerPoint[mapIndex].TryGetValue(point, out uv);
    }

    /// <summary>
    /// The point-value form of a painted map: each point takes the first corner value found for
    /// it, and a point no polygon gives a value keeps the file's own point value. Corners that
    /// differ from their point's value go into a per-polygon map instead.
    /// </summary>
    static Dictionary<int, Vector2> PointValues(LwoSourceLayer sl, int l, string map,
        List<Dictionary<long, Vector2[]>> matchedUv, List<Dictionary<long, bool[]>> matchedUvSet, List<Dictionary<long, string>> mapOfPoly)
    {
        // Points take the first final corner value met in set, polygon and corner order. If point
        // 7 gets a kept value from polygon 0 and a different painted one from polygon 1, it keeps
        // polygon 0's, and FlushOrd puts polygon 1's corner in a VMAD.
        int m = sl.UvMapIndex(map, false);
        var result = new Dictionary<int, Vector2>();
        for (int ord = 0; ord < sl.pols.Count; ord++)
        {
            var polys = sl.pols[ord].polys;
            for (int q = 0; q < polys.Count; q++)
                for (int k = 0; k < polys[q].Length; k++)
                {
                    int point = polys[q][k];
                    Vector2 uv;
                    if (!result.ContainsKey(point) && FinalCorner(sl, l, m, map, ord, q, k, matchedUv, matchedUvSet, mapOfPoly, out uv))
                        result[point] = uv;
                }
        }
        // Points no polygon gave a value, such as points outside every polygon, keep the
        // original's point value.
        if (m >= 0)
            foreach (var kv in sl.uvPerPoint[m])
                if (!result.ContainsKey(kv.Key)) result[kv.Key] = kv.Value;
        return result;
    }

    /// <summary>
    /// The data hung on one polygon set of a layer, written once: the polygons' surface tags,
    /// with the matched polygons carrying their new tags, and for every painted map the corners
    /// whose value differs from their point's value.
    /// </summary>
    static void FlushOrd(LwoBinaryWriter w, int l, int ord, List<LwoSourceLayer> layers, List<Dictionary<long, int>> matchedSurf,
        List<Dictionary<long, Vector2[]>> matchedUv, List<Dictionary<long, bool[]>> matchedUvSet, List<Dictionary<long, string>> mapOfPoly,
        List<List<string>> replacedMaps, int[] finalTag, List<bool[]> ordFlushed)
    {
        // A layer or set of -1 means nothing is pending, and ordFlushed makes a second call for
        // the same set do nothing.
        if (l < 0 || ord < 0 || ordFlushed[l][ord]) return;
        ordFlushed[l][ord] = true;
        LwoSourceLayer sl = layers[l];
        LwoSourcePols pols = sl.pols[ord];
        // Tags are rewritten only in layers with matches, the same condition under which
        // EncodeInner skips their surface PTAGs.
        if (matchedSurf[l].Count > 0)
        {
            bool any = false;
            // A PTAG is written only if some polygon in the set ends up tagged.
            for (int q = 0; q < pols.polys.Count && !any; q++)
                any = pols.tags[q] >= 0 || matchedSurf[l].ContainsKey(LwoSourceLayer.PolyKey(ord, q));
            if (any)
            {
                w.BeginChunk("PTAG"); w.ID4("SURF");
                for (int q = 0; q < pols.polys.Count; q++)
                {
                    // A matched polygon's value is the index of our surface, which finalTag turns
                    // into its final tag index. Other polygons keep their original tag, and
                    // untagged ones (-1) are left out.
                    int key; int t = matchedSurf[l].TryGetValue(LwoSourceLayer.PolyKey(ord, q), out key)
                        ? finalTag[key] : pols.tags[q];
                    if (t >= 0) { w.VX(q); w.U2(t); }
                }
                w.EndChunk();
            }
        }
        var maps = replacedMaps[l];
        for (int m = 0; m < maps.Count; m++)
        {
            // These are the same point values WriteMaps wrote, so only corners that disagree with
            // them need a VMAD entry.
            var values = PointValues(sl, l, maps[m], matchedUv, matchedUvSet, mapOfPoly);
            int mapIndex = sl.UvMapIndex(maps[m], false);
            var fp = new List<int>(); var fq = new List<int>(); var fv = new List<Vector2>();
            for (int q = 0; q < pols.polys.Count; q++)
                for (int k = 0; k < pols.polys[q].Length; k++)
                {
                    Vector2 uv;
                    if (!FinalCorner(sl, l, mapIndex, maps[m], ord, q, k, matchedUv, matchedUvSet, mapOfPoly, out uv)) continue;
                    int point = pols.polys[q][k];
                    Vector2 at;
                    if (values.TryGetValue(point, out at) && at.Equals(uv)) continue;
                    fp.Add(point); fq.Add(q); fv.Add(uv);
                }
            if (fp.Count == 0) continue;
            WriteVmpa(w);
            // Entries are written point first and polygon second, the order ReadGeometryChunk
            // reads back.
            w.BeginChunk("VMAD"); w.ID4("TXUV"); w.U2(2); w.S0(maps[m]);
            for (int i = 0; i < fp.Count; i++)
            {
                w.VX(fp[i]); w.VX(fq[i]);
                w.F4(fv[i].x); w.F4(fv[i].y);
            }
            w.EndChunk();
        }
    }

    /// <summary>
    /// The same fixed VMPA chunk, holding two 4-byte values, goes ahead of every rewritten VMAP and
    /// VMAD.
    /// </summary>
    static void WriteVmpa(LwoBinaryWriter w)
    {
        w.BeginChunk("VMPA");
        w.U4(0u); w.U4(6u);
        w.EndChunk();
    }

    /// <summary>
    /// Our layers that have no layer of the original under them, written as new layers numbered
    /// after the original's highest, with their surfaces on the final tags.
    /// </summary>
    static int WriteNewLayers(LwoBinaryWriter w, List<LwoLayerData> ourLayers, List<int> ourLayerSource, int[] finalTag, int maxLayer, bool hasUv)
    {
        // polygonSurface is swapped to final tag indices only for the WriteLayer call and then put
        // back, so the caller's layer keeps its surface indices.
        int n = 0;
        for (int i = 0; i < ourLayers.Count; i++)
        {
            if (ourLayerSource[i] != int.MinValue) continue;
            LwoLayerData ld = ourLayers[i];
            List<int> own = ld.polygonSurface;
            var tags = new List<int>(own.Count);
            for (int k = 0; k < own.Count; k++) tags.Add(finalTag[own[k]]);
            ld.polygonSurface = tags;
            // New layers are numbered upward from one above the original's highest: with layers 0
            // and 2 in the file, they become 3, 4 and so on.
            LwoFileEncoder.WriteLayer(w, maxLayer + 1 + n, ld, hasUv, true);
            ld.polygonSurface = own;
            n++;
        }
        return n;
    }

    /// <summary>
    /// Adds one to a count, treating an absent key as 0.
    /// </summary>
    static void Bump(Dictionary<int, int> d, int key)
    {
        int c; d.TryGetValue(key, out c); d[key] = c + 1;
    }

    /// <summary>
    /// What the original file holds that a rebuild cannot put back: layer pivots, parenting and
    /// hidden flags, SubPatch and other non-face polygons, smoothing groups and per-polygon
    /// colours, selection sets, vertex colour maps, every UV map beyond the first per layer, other
    /// vertex maps, part names, and the original LightWave surface settings.
    /// </summary>
    public static string DescribeRebuildLosses(byte[] src)
    {
        // Without a usable file, or on any read error, the answer is an empty string.
        if (src == null || src.Length < 12) return "";
        try
        {
            int pos = 0;
            LwoReader.ReadID4(src, ref pos);
            uint formSize = LwoReader.ReadU4(src, ref pos);
            // The walk bounds are computed as in EncodeInner, but the format id is not checked.
            int end = (int)System.Math.Min((long)src.Length, 8L + formSize);
            var chunks = LwoChunkWalker.Walk(src, 12, end, 0);
            var byType = new Dictionary<string, int>();
            int subPatch = 0, parts = 0, smooth = 0, colors = 0, pivots = 0, parented = 0, hidden = 0;
            int layers = 0, extra = 0, faces = 0;
            var picks = new HashSet<string>();
            var vertMaps = new HashSet<string>();
            var uvMaps = new HashSet<string>();
            var mapsOfLayer = new HashSet<string>();
            foreach (var c in chunks)
            {
                if (c.isForm) continue;
                int p = c.dataStart, e = c.dataStart + c.dataLength;
                if (c.tag == "LAYR")
                {
                    // TXUV names are gathered per layer. At each new LAYR, and after the last
                    // chunk, every map beyond a layer's first counts as extra.
                    if (mapsOfLayer.Count > 1) extra += mapsOfLayer.Count - 1;
                    mapsOfLayer.Clear(); layers++;
                    LwoReader.ReadU2(src, ref p);
                    ushort flags = LwoReader.ReadU2(src, ref p);
                    Vector3 pivot = LwoReader.ReadVec3(src, ref p);
                    // Bit 0 of the layer flags is counted as hidden.
                    if ((flags & 1) != 0) hidden++;
                    if (pivot != Vector3.zero) pivots++;
                    if (p < e) LwoReader.ReadS0(src, ref p);
                    // The optional parent number follows the name: 0xffff counts as no parent, and
                    // any other value as parented.
                    if (p + 2 <= e && LwoReader.ReadU2(src, ref p) != 0xffff) parented++;
                }
                else if (c.tag == "POLS")
                {
                    string type = LwoReader.ReadID4(src, ref p);
                    int count = 0;
                    while (p + 2 <= e)
                    {
                        int n = LwoReader.ReadU2(src, ref p) & 1023;
                        for (int k = 0; k < n && p < e; k++) LwoReader.ReadVX(src, ref p);
                        count++;
                        // FACE polygons with fewer than three corners are counted separately, as
                        // one- or two-point polygons.
                        if (type == "FACE" && n < 3) faces++;
                    }
                    // PTCH and SUBD both count as SubPatch. Other non-FACE types are tallied by
                    // type and named by PolsWord.
                    if (type == "PTCH" || type == "SUBD") subPatch += count;
                    else if (type != "FACE") { int c0; byType.TryGetValue(type, out c0); byType[type] = c0 + count; }
                }
                else if (c.tag == "PTAG")
                {
                    string type = LwoReader.ReadID4(src, ref p);
                    // Each PTAG counts once per chunk, and only whether any exist reaches the
                    // list.
                    if (type == "PART") parts++;
                    else if (type == "SMGP") smooth++;
                    else if (type == "COLR") colors++;
                }
                else if (c.tag == "VMAP")
                {
                    // uvMaps collects vertex maps of every type not handled here, by type and
                    // name; weight, morph and spot maps are not reported.
                    string type = LwoReader.ReadID4(src, ref p);
                    LwoReader.ReadU2(src, ref p);
                    string name = LwoReader.ReadS0(src, ref p);
                    if (type == "PICK") picks.Add(name);
                    else if (type == "RGB " || type == "RGBA") vertMaps.Add(name);
                    else if (type == "TXUV") mapsOfLayer.Add(name);
                    else if (type != "WGHT" && type != "MORF" && type != "SPOT")
                        uvMaps.Add(type.Trim() + " '" + name + "'");
                }
            }
            if (mapsOfLayer.Count > 1) extra += mapsOfLayer.Count - 1;
            var list = new List<string>();
            foreach (var kv in byType) list.Add(kv.Value + " " + PolsWord(kv.Key));
            if (faces > 0) list.Add(faces + " one- or two-point polygon(s)");
            if (subPatch > 0) list.Add("SubPatch on " + subPatch + " polygon(s) (written as plain polygons)");
            if (parts > 0) list.Add("part names");
            if (smooth > 0) list.Add("smoothing groups");
            if (colors > 0) list.Add("polygon colors");
            if (picks.Count > 0) list.Add(picks.Count + " selection set(s)");
            if (vertMaps.Count > 0) list.Add(vertMaps.Count + " vertex color map(s)");
            if (extra > 0) list.Add(extra + " extra UV map(s)");
            if (uvMaps.Count > 0) list.Add("vertex maps " + string.Join(", ", new List<string>(uvMaps).ToArray()));
            if (pivots > 0) list.Add(pivots + " layer pivot(s)");
            if (parented > 0) list.Add("layer parenting");
            if (hidden > 0) list.Add(hidden + " hidden-layer flag(s)");
            // The surface settings are always listed, since a rebuild never carries them.
            list.Add("the original LightWave surface settings");
            return string.Join(", ", list.ToArray());
        }
        catch { return ""; }
    }

    /// <summary>
    /// Known types get a plain word; any other type is shown trimmed and in quotes.
    /// </summary>
    static string PolsWord(string type)
    {
        if (type == "BONE") return "skelegon(s)";
        if (type == "CURV") return "spline curve(s)";
        if (type == "MBAL") return "metaball(s)";
        return "'" + type.Trim() + "' polygon(s)";
    }
}
