using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Remembers the folder an imported scene's texture files were found in,
/// together with the model file they belong to, so later lookups against the
/// same model can reuse it.
/// </summary>
public static class LwoTextureFolder
{
    /// <summary>Remembered texture folder, "" if none.</summary>
    public static string folder = "";

    /// <summary>The model file the remembered folder belongs to.</summary>
    public static string sourceModelPath = "";

    /// <summary>Takes the folder of the first resolved clip that exists on disk.</summary>
    public static void Learn(LwoDocument doc, string lwoPath)
    {
        // Cleared before the search, so a model whose textures cannot be located forgets the
        // previous model's folder instead of inheriting it.
        folder = "";
        // A null path becomes "", which FolderFor never matches.
        sourceModelPath = string.IsNullOrEmpty(lwoPath) ? "" : lwoPath;
        if (doc == null || doc.clips == null) return;

        for (int i = 0; i < doc.clips.Count; i++)
        {
            LwoClip clip = doc.clips[i];
            if (clip == null || string.IsNullOrEmpty(clip.resolvedPath)) continue;

            string dir = "";
            try
            {
                // GetDirectoryName can throw on malformed paths; such a clip is skipped rather
                // than failing the import.
                dir = System.IO.Path.GetDirectoryName(clip.resolvedPath);
            }
            catch (Exception)
            {
                dir = "";
            }
            // The first clip whose folder exists wins; folders of later clips are never
            // considered.
            if (!string.IsNullOrEmpty(dir) && SafeDirectoryExists(dir))
            {
                folder = dir;
                return;
            }
        }
    }

    /// <summary>The remembered folder if it belongs to currentModelPath and
    /// still exists, else "".</summary>
    public static string FolderFor(string currentModelPath)
    {
        if (string.IsNullOrEmpty(folder)) return "";
        if (string.IsNullOrEmpty(currentModelPath)) return "";
        if (string.IsNullOrEmpty(sourceModelPath)) return "";
        // Only the same model gets the folder back, so textures found for one scene are not
        // offered for another.
        if (!SamePath(currentModelPath, sourceModelPath)) return "";
        // Checked again because the folder may have been moved or deleted since Learn.
        if (!SafeDirectoryExists(folder)) return "";
        return folder;
    }

    public static void Clear()
    {
        folder = "";
        sourceModelPath = "";
    }

    private static bool SamePath(string a, string b)
    {
        // Comparison ignores case and separator style, so "C:\Scenes\car.lxo" and
        // "c:/scenes/car.lxo" match.
        return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        string result = path.Replace('\\', '/');
        // Trailing separators are stripped, but a lone "/" is kept so a root path does not become
        // "". For example, "D:\tex\" becomes "D:/tex".
        while (result.Length > 1 && result.EndsWith("/"))
        {
            result = result.Substring(0, result.Length - 1);
        }
        return result;
    }

    private static bool SafeDirectoryExists(string path)
    {
        // Any I/O or permission error counts as "does not exist".
        try
        {
            return System.IO.Directory.Exists(path);
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// A Modo item from an LXO file's ITEM chunk.
///
/// An LXO file describes its shading network as a flat list of items
/// joined by LINK chunks: materials, image maps, texture layers,
/// procedural textures, masks and the item locators underneath them.
///
/// name is the internal unique name; visibleName is the display name,
/// present only where a VNAM subchunk was written.
/// </summary>
public class LxoItem
{
    /// <summary>e.g. "advancedMaterial", "imageMap", "mask", "txtrLocator", "mesh".</summary>
    public string type = "";

    public string name = "";
    public string visibleName = "";
    /// <summary>
    /// The identifier that LINK targets and parentId refer to; FindItem treats 0 as "no item".
    /// </summary>
    public uint id;

    /// <summary>The 'parent' link target, 0 if none.</summary>
    public uint parentId;

    public List<LxoLink> links = new List<LxoLink>();
    /// <summary>
    /// Keyed by channel name; a later subchunk for the same channel overwrites the earlier value.
    /// </summary>
    public Dictionary<string, string> strings = new Dictionary<string, string>();
    /// <summary>
    /// Integer channels are stored here as floats too.
    /// </summary>
    public Dictionary<string, float> scalars = new Dictionary<string, float>();

    /// <summary>Geometry layer this item sits in, or -1.</summary>
    public int layerIndex = -1;

    public string DisplayName()
    {
        // Falls back to the internal name, then the type, so the result is "" only when all three
        // are empty.
        if (!string.IsNullOrEmpty(visibleName)) return visibleName;
        if (!string.IsNullOrEmpty(name)) return name;
        return type;
    }

    public string GetString(string key)
    {
        string value;
        return strings.TryGetValue(key, out value) ? value : "";
    }

    /// <summary>LINKed target on the named graph ("inputValue",
    /// "shade"), or 0.</summary>
    public uint LinkOn(string graph)
    {
        for (int i = 0; i < links.Count; i++)
        {
            // The first link on the graph wins; later links on the same graph are not returned.
            if (links[i].graph == graph) return links[i].targetId;
        }
        return 0;
    }
}

public class LxoLink
{
    /// <summary>"parent", "inputValue", "shade", ...</summary>
    public string graph = "";

    public uint targetId;

    /// <summary>Link index read from the LINK subchunk, 0 if absent.</summary>
    public int linkIndex;
}

/// <summary>
/// LXO IFF parser. Pure IFF parsing.
///
/// An LXO is a Modo native scene. Inside the FORM 'LXOB' sit LWO2-style
/// layer chunks (LAYR/PNTS/POLS/VMAP/VMAD/PTAG), plus ITEM chunks describing
/// the shading graph: materials, image maps and texture layers, wired
/// together with LINK subchunks.
///
/// This parser covers the geometry and the item graph. Deriving
/// materials/textures from the graph is LxoMaterialMapper.
/// </summary>
public static class LxoParser
{
    private const string LogPrefix = "[LxoParser]";

    /// <summary>When true, Modo's coordinates are converted to left-handed
    /// for Unity's renderer.</summary>
    public static bool flipZ = true;

    /// <summary>Left-handed conversion mode: when true the X axis is
    /// mirrored, otherwise Z.</summary>
    public static bool mirrorXLikeFbx = true;

    /// <summary>Items of the most recently parsed LXO file.</summary>
    public static List<LxoItem> lastItems = new List<LxoItem>();

    /// <summary>CHNM channel names, indexed by the CHAN chunk's channel index.</summary>
    public static List<string> lastChannelNames = new List<string>();

    /// <summary>
    /// Parses LXO file bytes into a generic LwoDocument.
    /// Throws an Exception on malformed input.
    ///
    /// Geometry chunks (PNTS/POLS/PTAG/VMAP/VMAD) accumulate into the
    /// current layer; a LAYR chunk starts a new document layer.
    /// </summary>
    public static LwoDocument Parse(byte[] bytes)
    {
        // 12 bytes is the smallest header: "FORM", a 4-byte size and the form type.
        if (bytes == null || bytes.Length < 12)
        {
            throw new Exception("Not an LXO file (too short).");
        }

        int offset = 0;
        string formId = LwoReader.ReadID4(bytes, ref offset);
        uint size = LwoReader.ReadU4(bytes, ref offset);
        string formType = LwoReader.ReadID4(bytes, ref offset);

        if (formId != "FORM")
        {
            throw new Exception("Not an IFF file (missing FORM header).");
        }
        if (formType != "LXOB")
        {
            throw new Exception("Not a Modo scene (FORM type is '" + formType +
                                "', expected LXOB). Presets (LXPR / LXPM) are not scenes.");
        }

        // The FORM size counts from after the 8-byte "FORM" and size header; a size larger than
        // the file is clamped to the bytes present.
        int end = Math.Min(bytes.Length, 8 + (int)size);
        LwoDocument doc = new LwoDocument();
        doc.isLwo2 = true; // LXOB geometry uses LWO2 chunks
        // These lists are static and replaced on every parse, so FindItem and MeshItemForLayer
        // only see the most recent file.
        lastItems = new List<LxoItem>();
        lastChannelNames = new List<string>();
        LwoLayer layer = null;
        // PTAG and VMAD polygon numbers are local to the latest POLS chunk, and this holds the
        // layer's polygon count before that chunk. For example, 100 existing polygons plus local
        // polygon 5 gives polygon 105.
        int polsStart = 0;  // index of first polygon of the current pols chunk
        // Stays false until a readable POLS chunk arrives, so a PTAG or VMAD after curves, text or
        // a new LAYR is dropped rather than tagging the wrong polygons.
        bool polsValid = false; // was the current POLS chunk a face list?
        int skippedPols = 0;

        while (offset + 8 <= end)
        {
            int chunkStart = offset;
            string chunkId = LwoReader.ReadID4(bytes, ref offset);
            uint chunkSize = LwoReader.ReadU4(bytes, ref offset);

            // Compared unsigned against the bytes left, so a huge or corrupt size is rejected
            // before dataEnd is computed.
            if (chunkSize > (uint)(end - offset))
            {
                throw new Exception("Corrupt LXO file: chunk '" + chunkId + "' at offset " +
                                    chunkStart + " declares " + chunkSize + " bytes but only " +
                                    (end - offset) + " remain.");
            }
            int dataEnd = offset + (int)chunkSize;

            if (chunkId == "LAYR")
            {
                // A new geometry layer. POLS/PTAG/VMAP read hereafter belong
                // to it, not to the previous layer.
                layer = ParseLayr(bytes, ref offset, dataEnd);
                doc.layers.Add(layer);
                // Polygon numbers from the previous layer's POLS chunk do not apply to the new
                // layer.
                polsValid = false;
            }
            else if (chunkId == "PNTS")
            {
                // Geometry that appears before any LAYR chunk goes into an implicit layer.
                layer = EnsureLayer(doc, layer);
                // Each point is three 4-byte floats; a trailing partial point is ignored.
                int numPoints = (int)(chunkSize / 12);
                for (int i = 0; i < numPoints; i++)
                {
                    layer.points.Add(LwoReader.ReadVec3(bytes, ref offset));
                }
            }
            else if (chunkId == "POLS")
            {
                layer = EnsureLayer(doc, layer);
                polsValid = ParsePols(bytes, ref offset, dataEnd, layer, out polsStart);
                if (!polsValid) skippedPols++;
            }
            else if (chunkId == "TAGS")
            {
                while (offset < dataEnd)
                {
                    // PTAG tag numbers index this list, which spans all TAGS chunks in file order.
                    doc.tags.Add(LwoReader.ReadS0(bytes, ref offset));
                }
            }
            else if (chunkId == "PTAG")
            {
                layer = EnsureLayer(doc, layer);
                ParsePtag(bytes, ref offset, dataEnd, layer, polsStart, polsValid);
            }
            else if (chunkId == "VMAP")
            {
                layer = EnsureLayer(doc, layer);
                ParseVmap(bytes, ref offset, dataEnd, layer);
            }
            else if (chunkId == "VMAD")
            {
                layer = EnsureLayer(doc, layer);
                ParseVmad(bytes, ref offset, dataEnd, layer, polsStart, polsValid);
            }
            else if (chunkId == "CHNM")
            {
                // The declared count is followed only as far as the chunk's bytes reach.
                uint num = LwoReader.ReadU4(bytes, ref offset);
                for (uint i = 0; i < num && offset < dataEnd; i++)
                {
                    lastChannelNames.Add(LwoReader.ReadS0(bytes, ref offset));
                }
            }
            else if (chunkId == "ITEM")
            {
                // ParseItem takes offset by value; the code below moves on to dataEnd however much
                // the item read.
                LxoItem item = ParseItem(bytes, offset, dataEnd);
                if (item != null) lastItems.Add(item);
            }
            // Other chunks are skipped.

            // Skip to the next chunk. IFF word-aligns odd-sized chunks.
            offset = dataEnd;
            // An odd-sized chunk is followed by one pad byte that chunkSize does not include.
            if ((chunkSize & 1) != 0 && offset < end) offset++;

            // Raises an error instead of looping forever if the offset ever fails to advance.
            if (offset <= chunkStart)
            {
                throw new Exception("Corrupt LXO file: parser made no progress at offset " +
                                    chunkStart + ".");
            }
        }

        // Name unnamed layers after their mesh item.
        for (int i = 0; i < doc.layers.Count; i++)
        {
            // Needs the complete item list, so it runs only after the chunk loop.
            if (!string.IsNullOrEmpty(doc.layers[i].name)) continue;
            LxoItem meshItem = MeshItemForLayer(i);
            if (meshItem != null) doc.layers[i].name = meshItem.DisplayName();
        }

        // Runs once, after naming; running it twice would undo the mirroring.
        if (flipZ) ToLeftHanded(doc);

        if (skippedPols > 0)
        {
            Debug.Log(LogPrefix + " Skipped " + skippedPols + " non-polygon POLS chunk(s) (curves, text, bezier).");
        }
        return doc;
    }

    // ────────────────────────────────────────────────────────────
    //  Item graph accessors
    // ────────────────────────────────────────────────────────────

    public static LxoItem MeshItemForLayer(int layerIndex)
    {
        for (int i = 0; i < lastItems.Count; i++)
        {
            // layerIndex is 0-based and matched against the document's layer order, not the LAYR
            // number.
            if (lastItems[i].layerIndex == layerIndex && lastItems[i].type == "mesh") return lastItems[i];
        }
        return null;
    }

    public static LxoItem FindItem(uint id)
    {
        // 0 stands for an absent parent or link target, so it never matches an item.
        if (id == 0) return null;
        for (int i = 0; i < lastItems.Count; i++)
        {
            if (lastItems[i].id == id) return lastItems[i];
        }
        return null;
    }

    /// <summary>Reports the last parsed LXO file's item graph: every item's
    /// type, name, id, parent, layer, string channels and links, one item
    /// per line.</summary>
    public static string DumpItems()
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < lastItems.Count; i++)
        {
            LxoItem item = lastItems[i];
            sb.Append(item.type).Append(" '").Append(item.DisplayName()).Append("' id=")
              .Append(item.id).Append(" parent=").Append(item.parentId);
            if (item.layerIndex >= 0) sb.Append(" layer=").Append(item.layerIndex);
            foreach (KeyValuePair<string, string> kvp in item.strings)
            {
                sb.Append(' ').Append(kvp.Key).Append("=\"").Append(kvp.Value).Append('"');
            }
            for (int j = 0; j < item.links.Count; j++)
            {
                sb.Append(" link:").Append(item.links[j].graph).Append("->").Append(item.links[j].targetId);
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }

    // ────────────────────────────────────────────────────────────
    //  Geometry chunks
    // ────────────────────────────────────────────────────────────

    /// <summary>Coordinate conversion: X (or Z) negated, polygon winding
    /// reversed.</summary>
    private static void ToLeftHanded(LwoDocument doc)
    {
        for (int i = 0; i < doc.layers.Count; i++)
        {
            LwoLayer layer = doc.layers[i];
            for (int j = 0; j < layer.points.Count; j++)
            {
                Vector3 p = layer.points[j];
                if (mirrorXLikeFbx) p.x = -p.x; else p.z = -p.z;
                layer.points[j] = p;
            }
            Vector3 piv = layer.pivot;
            // The pivot is mirrored the same way so that points plus pivot stay consistent.
            if (mirrorXLikeFbx) piv.x = -piv.x; else piv.z = -piv.z;
            layer.pivot = piv;
            for (int j = 0; j < layer.polygons.Count; j++)
            {
                // Mirroring one axis turns every face inside out; reversing the vertex order
                // restores its front side.
                System.Array.Reverse(layer.polygons[j]);
            }
        }
    }
    
    private static LwoLayer EnsureLayer(LwoDocument doc, LwoLayer current)
    {
        if (current != null) return current;
        LwoLayer layer = new LwoLayer();
        // Numbered by position, so the first layer of a file with no LAYR chunk is 0.
        layer.number = doc.layers.Count;
        doc.layers.Add(layer);
        return layer;
    }

    /// <summary>LAYR: number u2, flags u2, pivot vec12, then an optional name.</summary>
    private static LwoLayer ParseLayr(byte[] bytes, ref int offset, int dataEnd)
    {
        LwoLayer layer = new LwoLayer();
        layer.number = LwoReader.ReadU2(bytes, ref offset);
        // Flags are read only to move past them and are not kept.
        LwoReader.ReadU2(bytes, ref offset); // flags
        layer.pivot = LwoReader.ReadVec3(bytes, ref offset);
        // The name is optional; a LAYR chunk that ends after the pivot leaves the name unset.
        if (offset < dataEnd)
            layer.name = LwoReader.ReadS0(bytes, ref offset);
        layer.hidden = false;
        return layer;
    }

    /// <summary>Dispatches on the POLS type ID. FACE, SUBD and PSUB are
    /// polygon lists and are read; SUBD/PSUB polygons are additionally marked
    /// in polygonIsSubpatch. Any other type (curves, text, bezier) is not
    /// supported and returns false, which the caller uses to skip the
    /// matching PTAG/VMAD data.
    /// </summary>
    private static bool ParsePols(byte[] bytes, ref int offset, int dataEnd, LwoLayer layer,
                                  out int polsStart)
    {
        // Set before the type check; callers use it only while the returned value is true.
        polsStart = layer.polygons.Count;
        string type = LwoReader.ReadID4(bytes, ref offset);
        if (type != "FACE" && type != "SUBD" && type != "PSUB")
        {
            return false;
        }
        bool isSubpatch = type != "FACE";

        while (offset + 2 <= dataEnd)
        {
            // Only the low 10 bits count vertices, so a polygon has at most 1023; the upper 6 bits
            // are dropped.
            int vertexCount = LwoReader.ReadU2(bytes, ref offset) & 0x3FF;
            int[] indices = new int[vertexCount];
            bool ok = true;
            for (int i = 0; i < vertexCount; i++)
            {
                // A polygon cut off by the chunk end is discarded, and reading stops there.
                if (offset >= dataEnd) { ok = false; break; }
                indices[i] = LwoReader.ReadVX(bytes, ref offset);
            }
            if (!ok) break;
            layer.polygons.Add(indices);
            // polygonSurfaceTag and polygonIsSubpatch stay parallel to polygons; -1 means untagged
            // until a PTAG sets it.
            layer.polygonSurfaceTag.Add(-1);
            layer.polygonIsSubpatch.Add(isSubpatch);
        }
        return true;
    }

    /// <summary>PTAG: 'MATR' then repeated (polygon vx, tag u2) pairs.</summary>
    private static void ParsePtag(byte[] bytes, ref int offset, int dataEnd,
                                  LwoLayer layer, int polsStart, bool polsValid)
    {
        string typeID = LwoReader.ReadID4(bytes, ref offset);
        // Only surface tags are kept; other PTAG kinds, and tags for skipped POLS chunks, are
        // ignored.
        if (typeID != "MATR" || !polsValid) return;

        while (offset < dataEnd)
        {
            int localPoly = LwoReader.ReadVX(bytes, ref offset);
            // A pair cut off by the chunk end stops reading.
            if (offset + 2 > dataEnd) break;
            int tagIndex = LwoReader.ReadU2(bytes, ref offset);

            int globalPoly = polsStart + localPoly;
            // Polygon numbers outside the layer are ignored.
            if (globalPoly >= 0 && globalPoly < layer.polygonSurfaceTag.Count)
            {
                layer.polygonSurfaceTag[globalPoly] = tagIndex;
            }
        }
    }

    private static void ParseVmap(byte[] bytes, ref int offset, int dataEnd, LwoLayer layer)
    {
        string typeID = LwoReader.ReadID4(bytes, ref offset);
        int dimension = LwoReader.ReadU2(bytes, ref offset);
        string name = LwoReader.ReadS0(bytes, ref offset);

        // Any other map type or dimension is skipped, and the caller moves past its data.
        if (typeID != "TXUV" || dimension != 2) return;

        LwoUvMap map = GetOrAddUvMap(layer, name);
        while (offset < dataEnd)
        {
            int pointIndex = LwoReader.ReadVX(bytes, ref offset);
            if (offset + 8 > dataEnd) break;
            float u = LwoReader.ReadF4(bytes, ref offset);
            float v = LwoReader.ReadF4(bytes, ref offset);
            // A later entry for the same point replaces the earlier UV.
            map.perPoint[pointIndex] = new Vector2(u, v);
        }
    }

    private static void ParseVmad(byte[] bytes, ref int offset, int dataEnd, LwoLayer layer,
                                  int polsStart, bool polsValid)
    {
        string typeID = LwoReader.ReadID4(bytes, ref offset);
        int dimension = LwoReader.ReadU2(bytes, ref offset);
        string name = LwoReader.ReadS0(bytes, ref offset);

        // Per-polygon UVs need polygon numbers from a readable POLS chunk, so they are skipped
        // otherwise.
        if (typeID != "TXUV" || dimension != 2 || !polsValid) return;

        LwoUvMap map = GetOrAddUvMap(layer, name);
        while (offset < dataEnd)
        {
            int pointIndex = LwoReader.ReadVX(bytes, ref offset);
            if (offset >= dataEnd) break;
            int localPoly = LwoReader.ReadVX(bytes, ref offset);
            if (offset + 8 > dataEnd) break;
            float u = LwoReader.ReadF4(bytes, ref offset);
            float v = LwoReader.ReadF4(bytes, ref offset);

            int globalPoly = polsStart + localPoly;
            // Keyed by point and global polygon, so a point shared by several faces can carry a
            // different UV on each face.
            map.perCorner[LwoUvMap.CornerKey(pointIndex, globalPoly)] = new Vector2(u, v);
        }
    }

    private static LwoUvMap GetOrAddUvMap(LwoLayer layer, string name)
    {
        // VMAP and VMAD chunks with the same name feed one map, holding per-point and per-corner
        // entries side by side.
        LwoUvMap existing = layer.FindUvMap(name);
        if (existing != null) return existing;
        LwoUvMap created = new LwoUvMap();
        created.name = name;
        layer.uvMaps.Add(created);
        return created;
    }

    // ────────────────────────────────────────────────────────────
    //  ITEM chunk (shading graph) -- LXOB only
    // ────────────────────────────────────────────────────────────

    private static LxoItem ParseItem(byte[] bytes, int offset, int dataEnd)
    {
        LxoItem item = new LxoItem();
        try
        {
            // A header cut short drops the whole item.
            item.type = LwoReader.ReadS0(bytes, ref offset);
            item.name = LwoReader.ReadS0(bytes, ref offset);
            item.id = LwoReader.ReadU4(bytes, ref offset);
        }
        catch (Exception)
        {
            return null;
        }

        // Each subchunk starts with a 4-byte ID and a 2-byte length, so fewer than 6 bytes cannot
        // start one.
        while (offset + 6 <= dataEnd)
        {
            int subStart = offset;
            string sub = LwoReader.ReadID4(bytes, ref offset);
            int subLen = LwoReader.ReadU2(bytes, ref offset);
            int subEnd = offset + subLen;
            // A subchunk that runs past its ITEM chunk ends the item's parsing; what was read so
            // far is kept.
            if (subEnd > dataEnd) break;

            try
            {
                ParseItemSubchunk(bytes, offset, subEnd, sub, item);
            }
            catch (Exception)
            {
                // A malformed subchunk of one item must not abort the scene.
            }

            offset = subEnd;
            if ((subLen & 1) != 0 && offset < dataEnd) offset++;
            if (offset <= subStart) break;
        }
        return item;
    }

    private static void ParseItemSubchunk(byte[] bytes, int offset, int subEnd,
                                          string sub, LxoItem item)
    {
        if (sub == "VNAM")
        {
            item.visibleName = LwoReader.ReadS0(bytes, ref offset);
        }
        else if (sub == "LINK")
        {
            LxoLink link = new LxoLink();
            link.graph = LwoReader.ReadS0(bytes, ref offset);
            // The target is read as a signed 4-byte value and reinterpreted as uint; missing
            // fields stay 0.
            if (offset + 4 <= subEnd) link.targetId = (uint)LwoReader.ReadI4(bytes, ref offset);
            if (offset + 4 <= subEnd) link.linkIndex = LwoReader.ReadI4(bytes, ref offset);
            item.links.Add(link);
            // Only the first parent link sets parentId; any later ones stay in links only.
            if (link.graph == "parent" && item.parentId == 0) item.parentId = link.targetId;
        }
        else if (sub == "CHNS")
        {
            string channel = LwoReader.ReadS0(bytes, ref offset);
            // A channel with no value is stored as "".
            string value = offset < subEnd ? LwoReader.ReadS0(bytes, ref offset) : "";
            item.strings[channel] = value;
        }
        else if (sub == "CHNL")
        {
            string channel = LwoReader.ReadS0(bytes, ref offset);
            int valueType = LwoReader.ReadU2(bytes, ref offset);
            // Value type 3 is a string, 2 a float and 1 an integer; other types are ignored.
            if (valueType == 3)
            {
                item.strings[channel] = LwoReader.ReadS0(bytes, ref offset);
            }
            else if (valueType == 2 && offset + 4 <= subEnd)
            {
                item.scalars[channel] = LwoReader.ReadF4(bytes, ref offset);
            }
            else if (valueType == 1 && offset + 4 <= subEnd)
            {
                // Integers are kept as floats, which are exact only up to 16,777,216.
                item.scalars[channel] = LwoReader.ReadI4(bytes, ref offset);
            }
        }
        else if (sub == "CHNV")
        {
            // A vector channel: named components.
            string channel = LwoReader.ReadS0(bytes, ref offset);
            int valueType = LwoReader.ReadU2(bytes, ref offset);
            int count = LwoReader.ReadU2(bytes, ref offset);
            // An unknown value type stops the loop, since its byte size cannot be known.
            for (int i = 0; i < count && offset < subEnd; i++)
            {
                string comp = LwoReader.ReadS0(bytes, ref offset);
                // The key is the channel, a dot and the component name, such as "pos.X", or the
                // index when the name is empty, such as "pos.1".
                string key = string.IsNullOrEmpty(comp) ? channel + "." + i : channel + "." + comp;
                if (valueType == 2 && offset + 4 <= subEnd)
                    item.scalars[key] = LwoReader.ReadF4(bytes, ref offset);
                else if (valueType == 1 && offset + 4 <= subEnd)
                    item.scalars[key] = LwoReader.ReadI4(bytes, ref offset);
                else if (valueType == 3)
                    item.strings[key] = LwoReader.ReadS0(bytes, ref offset);
                else break;
            }
        }
        else if (sub == "CHAN")
        {
            // A channel value, named through the CHNM channel list.
            int channelIndex = LwoReader.ReadVX(bytes, ref offset);
            int valueType = LwoReader.ReadU2(bytes, ref offset);
            // Names come from a CHNM chunk read earlier in the file; without one the key is "chan"
            // plus the index, such as "chan7".
            string name = channelIndex >= 0 && channelIndex < lastChannelNames.Count
                ? lastChannelNames[channelIndex] : "chan" + channelIndex;
            // Types 1 and 3 are both read as a 4-byte integer here.
            if (valueType == 1 || valueType == 3)
            {
                if (offset + 4 <= subEnd)
                    item.scalars[name] = LwoReader.ReadI4(bytes, ref offset);
            }
            else if (valueType == 2 && offset + 4 <= subEnd)
            {
                item.scalars[name] = LwoReader.ReadF4(bytes, ref offset);
            }
        }
        else if (sub == "LAYR")
        {
            // 0-based index of the geometry layer the item belongs to.
            if (offset + 4 <= subEnd) item.layerIndex = (int)LwoReader.ReadU4(bytes, ref offset);
        }
    }
}

/// <summary>
/// Derives LXO surfaces and their image-map textures from the item graph.
/// </summary>
public static class LxoMaterialMapper
{
    private const string LogPrefix = "[LxoMaterialMapper]";

    /// <summary>
    /// Creates a LwoSurface for every polygon tag that is used by a polygon
    /// or has a material mask, and wires up its textures from the image maps
    /// under that mask (diffuse, normal, height, roughness, metallic).
    /// </summary>
    public static void Apply(LwoDocument doc, List<LxoItem> items)
    {
        if (doc == null) return;
        // With no items, every used tag still gets an untextured surface.
        if (items == null) items = new List<LxoItem>();

        HashSet<int> usedTags = new HashSet<int>();
        for (int i = 0; i < doc.layers.Count; i++)
        {
            LwoLayer layer = doc.layers[i];
            for (int j = 0; j < layer.polygonSurfaceTag.Count; j++)
            {
                // Untagged polygons (-1) create no surface.
                if (layer.polygonSurfaceTag[j] >= 0) usedTags.Add(layer.polygonSurfaceTag[j]);
            }
        }

        Dictionary<string, LxoItem> maskByTag = new Dictionary<string, LxoItem>();
        for (int i = 0; i < items.Count; i++)
        {
            LxoItem item = items[i];
            if (item.type != "mask") continue;
            string ptag = item.GetString("ptag");
            // The first mask for a tag wins.
            if (string.IsNullOrEmpty(ptag) || maskByTag.ContainsKey(ptag)) continue;
            string ptyp = item.GetString("ptyp");
            // A mask with no ptyp is taken as a material mask.
            if (!string.IsNullOrEmpty(ptyp) && ptyp != "Material") continue;
            maskByTag[ptag] = item;
        }

        int materialCount = 0;
        for (int t = 0; t < doc.tags.Count; t++)
        {
            string tagName = doc.tags[t];
            bool used = usedTags.Contains(t);

            bool hasMask = maskByTag.ContainsKey(tagName);
            // Tags that no polygon uses and no mask names produce no surface.
            if (!used && !hasMask) continue;

            // Two tags with the same name share the first surface.
            if (doc.FindSurface(tagName) != null) continue; // duplicate tag name

            LwoSurface surf = new LwoSurface();
            surf.name = tagName;
            surf.sourceName = tagName;
            doc.surfaces.Add(surf);

            LxoItem mask;
            // A used tag without a mask still keeps its surface, just without textures.
            if (!maskByTag.TryGetValue(tagName, out mask)) continue;

            for (int i = 0; i < items.Count; i++)
            {
                LxoItem item = items[i];
                if (item.type != "imageMap") continue;
                if (!IsUnder(item, mask, items)) continue;
                // Only an explicit enable value of 0 disables a map; a missing channel means
                // enabled.
                if (IsDisabled(item)) continue;

                LxoItem clip = ClipFor(item);
                if (clip == null) continue;

                string fileName = clip.GetString("filename");
                if (string.IsNullOrEmpty(fileName)) continue;

                // The clip is added before the effect is checked, so every enabled image map under
                // the mask gets a clip, whatever its effect.
                int clipIndex = AddClip(doc, fileName);
                string effect = item.GetString("effect");

                // An image map with no effect channel is treated as diffuse color. For each slot,
                // the first matching image map in item order wins.
                if (effect == "" || effect == "diffColor")
                {
                    if (surf.clipIndex < 0)
                    {
                        surf.clipIndex = clipIndex;
                        surf.uvMapName = UvMapFor(item);
                        // Counts surfaces given a color texture, for the log line.
                        materialCount++;
                    }
                }
                else if (effect == "normal")
                {
                    if (surf.normalClipIndex < 0) surf.normalClipIndex = clipIndex;
                }
                else if (effect == "bump" || effect == "displace")
                {
                    if (surf.heightClipIndex < 0) surf.heightClipIndex = clipIndex;
                }
                else if (effect == "rough" || effect == "roughness")
                {
                    if (surf.roughnessClipIndex < 0) surf.roughnessClipIndex = clipIndex;
                }
                else if (effect == "metallic")
                {
                    if (surf.metallicClipIndex < 0) surf.metallicClipIndex = clipIndex;
                }
            }
        }

        Debug.Log(LogPrefix + " " + doc.surfaces.Count + " material(s), " + maskByTag.Count +
                  " mask(s), " + doc.clips.Count + " image(s), " + materialCount + " color-textured.");
    }

    /// <summary>True if walking 'parent' links from item reaches ancestor.</summary>
    private static bool IsUnder(LxoItem item, LxoItem ancestor,
                                List<LxoItem> items)
    {
        uint id = item.parentId;
        // The 64-step cap ends the walk on parent cycles; deeper chains count as not under the
        // ancestor.
        for (int guard = 0; guard < 64 && id != 0; guard++)
        {
            if (id == ancestor.id) return true;
            LxoItem p = LxoParser.FindItem(id);
            if (p == null) return false;
            id = p.parentId;
        }
        return false;
    }

    private static bool IsDisabled(LxoItem item)
    {
        float enable;
        return item.scalars.TryGetValue("enable", out enable) && enable == 0f;
    }

    /// <summary>The first image item (still, sequence, clip or layer) an
    /// imageMap links to.</summary>
    private static LxoItem ClipFor(LxoItem imageMap)
    {
        for (int i = 0; i < imageMap.links.Count; i++)
        {
            // Links on any graph are followed, in link order.
            LxoItem n = LxoParser.FindItem(imageMap.links[i].targetId);
            if (n == null) continue;
            if (n.type == "videoStill" || n.type == "imageStill" ||
                n.type == "imageSequence" || n.type == "videoClip" || n.type == "imageLayer")
                return n;
        }
        return null;
    }

    private static string UvMapFor(LxoItem imageMap)
    {
        // The image map's own uvMap wins over a linked txtrLocator's.
        string uv = imageMap.GetString("uvMap");
        if (!string.IsNullOrEmpty(uv)) return uv;
        // Or from a linked txtrLocator.
        for (int i = 0; i < imageMap.links.Count; i++)
        {
            LxoItem n = LxoParser.FindItem(imageMap.links[i].targetId);
            if (n != null && n.type == "txtrLocator")
            {
                string uv2 = n.GetString("uvMap");
                if (!string.IsNullOrEmpty(uv2)) return uv2;
            }
        }
        return "";
    }

    /// <summary>Adds the file to the document's clip list once; clip
    /// indices are 1-based.</summary>
    private static int AddClip(LwoDocument doc, string fileName)
    {
        for (int i = 0; i < doc.clips.Count; i++)
        {
            // Matching is exact and case-sensitive, so the same file spelled differently is added
            // twice.
            if (doc.clips[i].fileName == fileName) return doc.clips[i].index;
        }
        LwoClip clip = new LwoClip();
        // Indices are 1-based, so the third distinct file gets index 3.
        clip.index = doc.clips.Count + 1;
        clip.fileName = fileName;
        doc.clips.Add(clip);
        return clip.index;
    }
}

/// <summary>
/// Loads an LXO scene file into a GameObject hierarchy.
/// </summary>
public static class LxoImporter
{
    private const string LogPrefix = "[LxoImporter]";

    /// <summary>When true, the parsed item graph is written to the log.</summary>
    public static bool debugDumpItems;

    public static GameObject Load(string filePath, bool importTextures, out string error)
    {
        return Load(filePath, importTextures, null, out error);
    }

    public static GameObject Load(string filePath, bool importTextures,
                                  ImportedRoughnessMapCapture roughnessCapture, out string error)
    {
        error = null;
        System.Diagnostics.Stopwatch total = System.Diagnostics.Stopwatch.StartNew();

        LwoDocument doc;
        double parseMs;
        try
        {
            long parseStart = System.Diagnostics.Stopwatch.GetTimestamp();
            doc = LxoParser.Parse(System.IO.File.ReadAllBytes(filePath));
            // Must follow Parse, because the mapper reads the item list that Parse has just
            // filled.
            LxoMaterialMapper.Apply(doc, LxoParser.lastItems);
            parseMs = (System.Diagnostics.Stopwatch.GetTimestamp() - parseStart) * 1000.0 /
                      System.Diagnostics.Stopwatch.Frequency;
        }
        catch (Exception ex)
        {
            // Read, parse and mapping failures all end here, with the exception message and a null
            // result.
            error = ex.Message;
            return null;
        }

        doc.name = System.IO.Path.GetFileNameWithoutExtension(filePath);

        if (debugDumpItems)
        {
            Debug.Log(LogPrefix + " Items of " + filePath + ":\n" + LxoParser.DumpItems());
        }

        // Smooth layers that carry subdivision/subpatch polygons.
        int smoothed = 0;
        // The preference is clamped to between 1 and 4 subdivision levels.
        int level = Mathf.Clamp(UserPreferences.GetLwoSubpatchLevel(LwoImporter.defaultSubpatchLevel), 1, 4);
        for (int i = 0; i < doc.layers.Count; i++)
        {
            if (LwoSubdivider.CountSubpatch(doc.layers[i]) == 0) continue;
            int produced;
            LwoLayer subdivided = LwoSubdivider.Subdivide(doc.layers[i], level, false, out produced);
            // A layer that yields nothing keeps its original polygons.
            if (subdivided == null || produced == 0) continue;
            // The smoothed layer keeps the original's name and number so that it is identified the
            // same way.
            subdivided.name = doc.layers[i].name;
            subdivided.number = doc.layers[i].number;
            doc.layers[i] = subdivided;
            smoothed++;
        }
        if (smoothed > 0)
        {
            Debug.Log(LogPrefix + " Smoothed " + smoothed + " subdivision layer(s) at level " + level + ".");
        }

        long sceneStart = System.Diagnostics.Stopwatch.GetTimestamp();
        GameObject root = PolygonDocumentImporter.Build(doc, filePath, importTextures, LogPrefix,
                                                        roughnessCapture, out error);
        // On failure, the error from Build is passed out unchanged.
        if (root == null) return null;
        double sceneMs = (System.Diagnostics.Stopwatch.GetTimestamp() - sceneStart) * 1000.0 /
                         System.Diagnostics.Stopwatch.Frequency;

        // Learned only after a successful Build, from each clip's resolvedPath.
        LwoTextureFolder.Learn(doc, filePath);

        if (LoadProfiler.Instance != null)
        {
            LoadProfiler.Instance.format += " [LXO managed]";
            // Timings are truncated to whole milliseconds.
            LoadProfiler.Instance.importParseMs = (long)parseMs;
            LoadProfiler.Instance.importSceneMs = (long)sceneMs;
        }

        total.Stop();
        Debug.Log(LogPrefix + " Imported " + doc.layers.Count + " layer(s) in " +
                  total.ElapsedMilliseconds + " ms: " + filePath);
        return root;
    }
}
