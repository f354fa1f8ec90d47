/*
 * Turns the bytes of a .3dm file into a RhinoDocument. Parse finds the header signature and reads
 * the version, which fixes whether chunk lengths are 4 or 8 bytes; that lengthSize is then
 * threaded through every RhinoChunkWalker and RhinoArchive call. The top-level chunks are walked
 * once, and each recognised table is handed to its reader, all of which append into the one shared
 * document. Object records keep only the meshes that FindMeshes can read through RhinoMeshReader,
 * and objects left with none are tallied in doc.skipped, which RhinoImporter later uses to word
 * its error message. Unreadable layer, material, attribute and mesh records are logged rather than
 * failing the parse.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

// Reads a Rhino 3dm file into RhinoDocument / RhinoObject / RhinoMeshData.
//
// The settings, layer, material and object tables are walked. Objects contribute the ON_Mesh payloads
// found under their geometry (for Breps and extrusions, the saved render mesh); objects without any
// readable mesh are counted as skipped by kind.
public static class RhinoParser
{
    const string LogPrefix = "[RhinoParser]";

    // The file signature begins the 32-byte start section; only this prefix is matched.
    const string Magic = "3D Geometry File Format ";

    /// <summary>
    /// Chunk type codes compared against RhinoChunk.tcode: the Table codes pick top-level tables in
    /// Parse, and the Record codes pick the entries inside those tables.
    /// </summary>
    const uint TableMaterial = 0x10000010;
    const uint TableLayer = 0x10000011;
    const uint TableObject = 0x10000013;
    const uint TableSettings = 0x10000015;
    const uint UnitsRecord = 0x20008031;
    const uint MaterialRecord = 0x20008040;
    const uint LayerRecord = 0x20008050;
    const uint ObjectRecord = 0x20008070;
    const uint ObjectRecordType = 0x82000071;
    const uint ObjectRecordAttributes = 0x02008072;
    const uint ClassChunk = 0x00027FFA;
    const uint ClassUuidChunk = 0x0002FFFB;
    const uint ClassDataChunk = 0x0002FFFC;
    const uint AnonymousChunk = 0x40008000;
    /// <summary>
    /// Class UUID searched for, as bytes, inside each material record to find texture records.
    /// </summary>
    const string TextureClassId = "D6FF106D-329B-4f29-97E2-FD282A618020";

    public static RhinoDocument Parse(byte[] bytes)
    {
        // Files under 64 bytes are rejected before any offset arithmetic, since the header reads
        // reach start + 32.
        if (bytes == null || bytes.Length < 64)
        {
            throw new Exception("Not a Rhino 3DM file (too short).");
        }
        // The signature is searched only in the first 1 MiB (1,048,576 bytes). Leading bytes
        // before it are tolerated, but a signature further into the file is not found.
        int start = RhinoArchive.IndexOf(bytes, System.Text.Encoding.ASCII.GetBytes(Magic), 0,
            Math.Min(bytes.Length, 1024 * 1024));
        if (start < 0)
        {
            throw new Exception("Not a Rhino 3DM file (no '3D Geometry File Format' header).");
        }
        var doc = new RhinoDocument();

        // The eight bytes at +24 are the version as ASCII digits; versions from 50 on
        // have 8-byte chunk lengths.
        string versionText = Encoding.ASCII.GetString(bytes, start + 24, 8).Trim(' ', '\0');
        // The eight version characters are trimmed of spaces and nulls first, so a padded field
        // such as "      50" parses as 50.
        if (!int.TryParse(versionText, out int version))
        {
            throw new Exception("Rhino 3DM header has an unreadable version ('" + versionText + "').");
        }
        doc.version = version;
        if (version < 3)
        {
            throw new Exception("Rhino " + version + " files (1998-2001) are not supported; "
                + "open it in Rhino and save as a current .3dm.");
        }
        // For example, version 50 or above gives 8-byte chunk lengths and version 4 gives 4; every
        // chunk read below depends on this size.
        int lengthSize = version < 50 ? 4 : 8;

        // Top-level chunks begin right after the 32-byte start section.
        var objects = RhinoChunkWalker.Walk(bytes, start + 32, bytes.Length, lengthSize);
        // Tables are handled in file order. Each reader only appends to doc, and objects keep raw
        // layer and material indexes, so no reader here depends on another table having been read
        // first.
        for (int i = 0; i < objects.Count; i++)
        {
            RhinoChunk t = objects[i];
            if (t.tcode == TableSettings)
            {
                ParseSettings(bytes, t, lengthSize, doc);
            }
            else if (t.tcode == TableLayer)
            {
                ParseLayerTable(bytes, t, lengthSize, doc);
            }
            else if (t.tcode == TableMaterial)
            {
                ParseMaterialTable(bytes, t, lengthSize, doc);
            }
            else if (t.tcode == TableObject)
            {
                ParseObjectTable(bytes, t, lengthSize, doc);
            }
        }

        // The mesh total only feeds the log line below.
        int meshCount = 0;
        for (int i = 0; i < doc.objects.Count; i++)
        {
            meshCount += doc.objects[i].meshes.Count;
        }
        Debug.Log(LogPrefix + " 3dm version " + version + ", " + doc.UnitsName() + ": " + doc.objects.Count
            + " object(s) with " + meshCount + " mesh(es), " + doc.layers.Count + " layer(s), "
            + doc.materials.Count + " material(s)" + SkippedSummary(doc));
        return doc;
    }

    static string SkippedSummary(RhinoDocument doc)
    {
        // With no skipped objects the log sentence just ends with "."; skipped {"curve": 3} gives
        // "; not imported: 3 curve".
        if (doc.skipped.Count == 0)
        {
            return ".";
        }
        var sb = new System.Text.StringBuilder("; not imported:");
        foreach (KeyValuePair<string, int> kv in doc.skipped)
        {
            sb.Append(' ').Append(kv.Value).Append(' ').Append(kv.Key);
        }
        return sb.ToString();
    }

    // ---------- settings ----------

    // Reads the unit system. Tolerant by design: a units read failure leaves the document in meters
    // rather than failing the import.
    static void ParseSettings(byte[] b, RhinoChunk table, int lengthSize, RhinoDocument doc)
    {
        // Only the first units record is used: both the break on an unknown version and the return
        // after the read end the method.
        var items = RhinoChunkWalker.Walk(b, table.dataStart, table.DataEnd(), lengthSize);
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].tcode == UnitsRecord)
            {
                try
                {
                    int o = items[i].dataStart;
                    int major = RhinoArchive.ReadInt32(b, ref o);
                    // A units record outside major versions 100 to 199 leaves unitSystem
                    // unchanged.
                    if (major < 100 || major >= 200)
                    {
                        break;
                    }
                    doc.unitSystem = RhinoArchive.ReadInt32(b, ref o);
                    o += 8 * 3;
                    // Version 101 adds one more 8-byte value that is skipped, and version 102 adds
                    // the custom meters-per-unit double read after it.
                    if (major >= 101)
                    {
                        o += 8;
                        if (major >= 102)
                        {
                            doc.customMetersPerUnit = RhinoArchive.ReadDouble(b, ref o);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning(LogPrefix + " Units record unreadable (" + ex.Message + "); taking meters.");
                }
                return;
            }
        }
    }

    // ---------- layers ----------

    static void ParseLayerTable(byte[] b, RhinoChunk table, int lengthSize, RhinoDocument doc)
    {
        var items = RhinoChunkWalker.Walk(b, table.dataStart, table.DataEnd(), lengthSize);
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].tcode != LayerRecord)
            {
                continue;
            }
            // Records with no class chunk, or no class data chunk inside it, are skipped without a
            // warning.
            RhinoChunk cls = ClassData(b, items[i].dataStart, items[i].DataEnd(), lengthSize, out string classId);
            if (cls == null)
            {
                continue;
            }
            try
            {
                int o = cls.dataStart;
                RhinoArchive.ReadChunkVersion(b, ref o, out int major, out int minor);
                // Only layout major 1 is read; layers of any other version are dropped silently.
                if (major != 1)
                {
                    continue;
                }
                var layer = new RhinoLayer();
                // The discarded Int32 reads keep o in step with the fixed layout between the
                // fields that are kept.
                RhinoArchive.ReadInt32(b, ref o);
                layer.index = RhinoArchive.ReadInt32(b, ref o);
                RhinoArchive.ReadInt32(b, ref o);
                layer.materialIndex = RhinoArchive.ReadInt32(b, ref o);
                RhinoArchive.ReadInt32(b, ref o);
                layer.color = RhinoArchive.ReadColor(b, ref o);
                // The 20 bytes between the color and the name are skipped.
                o += 20;
                layer.name = RhinoArchive.ReadWString(b, ref o);
                // The visibility byte exists only from minor version 1 on; older layers stay
                // visible.
                if (minor >= 1)
                {
                    layer.visible = RhinoArchive.ReadByte(b, ref o) != 0;
                }
                doc.layers.Add(layer);
            }
            catch (Exception ex)
            {
                // A layer that fails is not added. The number in the warning is the count of good
                // layers so far, not the record's position in the table.
                Debug.LogWarning(LogPrefix + " Layer record " + doc.layers.Count + " unreadable: " + ex.Message);
            }
        }
    }

    // ---------- materials ----------

    static void ParseMaterialTable(byte[] b, RhinoChunk table, int lengthSize, RhinoDocument doc)
    {
        var items = RhinoChunkWalker.Walk(b, table.dataStart, table.DataEnd(), lengthSize);
        // The texture UUID bytes are built once per table and reused for every record's scan.
        byte[] texUuid = RhinoArchive.UuidBytes(TextureClassId);
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].tcode != MaterialRecord)
            {
                continue;
            }
            RhinoChunk cls = ClassData(b, items[i].dataStart, items[i].DataEnd(), lengthSize, out string classId);
            if (cls == null)
            {
                continue;
            }
            var mat = new RhinoMaterial();
            // The default index is the material's position in doc.materials. The record may
            // overwrite it, and the index also feeds the fallback name below.
            mat.index = doc.materials.Count;
            try
            {
                int o = cls.dataStart;

                // Newer materials open with an anonymous chunk and a section mask; older ones open
                // with a chunk version pair (2.x).
                uint firstCode = System.BitConverter.ToUInt32(b, o);
                // The first four bytes are peeked without moving o, to choose between the two
                // layouts.
                if (firstCode == AnonymousChunk)
                {
                    // Skips the outer anonymous chunk's tcode and length plus 8 more bytes,
                    // landing on the inner chunk header.
                    o += 4 + lengthSize + 8;
                    uint code = RhinoArchive.ReadUInt32(b, ref o);
                    long vlen = RhinoArchive.ReadChunkValue(b, ref o, lengthSize);
                    // The section end is taken before its fields are read, so o can jump to it
                    // whatever the mask left unread.
                    int sectionEnd = o + (int)vlen;
                    if (code == AnonymousChunk)
                    {
                        o += 8;
                        // Each mask bit marks a field as present: bits 1 and 2 mark 16-byte fields
                        // that are skipped, bit 4 the index and bit 8 the name.
                        uint sectionMask = RhinoArchive.ReadUInt32(b, ref o);
                        if ((sectionMask & 1) != 0)
                        {
                            o += 16;
                        }
                        if ((sectionMask & 2) != 0)
                        {
                            o += 16;
                        }
                        if ((sectionMask & 4) != 0)
                        {
                            mat.index = RhinoArchive.ReadInt32(b, ref o);
                        }
                        if ((sectionMask & 8) != 0)
                        {
                            mat.name = RhinoArchive.ReadWString(b, ref o);
                        }
                        o = sectionEnd;                          // the diffuse color lives in the next chunk
                        // After skipping 16 bytes of the next chunk, the first color is thrown
                        // away and the second is taken as the diffuse color.
                        o += 16;
                        RhinoArchive.ReadColor(b, ref o);
                        mat.diffuse = RhinoArchive.ReadColor(b, ref o);
                    }
                }
                else
                {
                    RhinoArchive.ReadChunkVersion(b, ref o, out int major, out int minor);
                    // Only 2.x records are read; other versions keep the defaults, though the
                    // texture scan below still runs.
                    if (major == 2)
                    {
                        o += 4 + lengthSize + 8;
                        o += 16;
                        mat.index = RhinoArchive.ReadInt32(b, ref o);
                        mat.name = RhinoArchive.ReadWString(b, ref o);
                        o += 16;
                        RhinoArchive.ReadColor(b, ref o);
                        mat.diffuse = RhinoArchive.ReadColor(b, ref o);
                    }
                }

                // Every occurrence of the texture class UUID in the record is tried as a texture
                // record carrying a file path; anything that does not fit fails its checks.
                int scanFrom = cls.dataStart;
                while (true)
                {
                    // The search is bounded by the class data end, so every match lies inside this
                    // material record.
                    scanFrom = RhinoArchive.IndexOf(b, texUuid, scanFrom, cls.DataEnd());
                    if (scanFrom < 0)
                    {
                        break;
                    }
                    try
                    {
                        // As in FindMeshes, the reader moves past the 16 UUID bytes and the 4
                        // bytes after them, where a class data chunk header must follow.
                        int u = scanFrom + 16 + 4;
                        uint tint = RhinoArchive.ReadUInt32(b, ref u);
                        RhinoArchive.ReadChunkValue(b, ref u, lengthSize);
                        if (tint == ClassDataChunk)
                        {
                            uint ifaceCode = RhinoArchive.ReadUInt32(b, ref u);
                            RhinoArchive.ReadChunkValue(b, ref u, lengthSize);
                            if (ifaceCode == AnonymousChunk)
                            {
                                // Inside the anonymous chunk, 28 bytes are skipped and a wide
                                // string is read as the texture path; empty paths are dropped.
                                u += 28;
                                string path = RhinoArchive.ReadWString(b, ref u);
                                if (!string.IsNullOrEmpty(path))
                                {
                                    mat.textureFiles.Add(path);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // not a full texture record after all
                    }
                    // Stepping past the matched UUID makes the next search start after it, so the
                    // loop always moves forward and ends.
                    scanFrom += 16;
                }
            }
            catch (Exception ex)
            {
                // A failure still adds the material with whatever fields were read before it. It
                // also skips the texture scan, which sits inside the same try.
                Debug.LogWarning(LogPrefix + " Material record " + doc.materials.Count + " unreadable: " + ex.Message);
            }
            if (string.IsNullOrEmpty(mat.name))
            {
                // For example, an unnamed material with index 0 becomes "Material 1".
                mat.name = "Material " + (mat.index + 1);
            }
            doc.materials.Add(mat);
        }
    }

    // ---------- objects ----------

    static void ParseObjectTable(byte[] b, RhinoChunk table, int lengthSize, RhinoDocument doc)
    {
        var items = RhinoChunkWalker.Walk(b, table.dataStart, table.DataEnd(), lengthSize);
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].tcode != ObjectRecord)
            {
                continue;
            }
            var obj = new RhinoObject();
            // The members of each object record are walked on their own, and a fresh RhinoObject
            // gathers whatever they hold.
            var members = RhinoChunkWalker.Walk(b, items[i].dataStart, items[i].DataEnd(), lengthSize);
            for (int m = 0; m < members.Count; m++)
            {
                RhinoChunk member = members[m];
                if (member.tcode == ObjectRecordType)
                {
                    // The value field of the type chunk is taken as the object type bits that
                    // KindName tests.
                    obj.objectType = (uint)member.value;
                }
                else if (member.tcode == ClassChunk)
                {
                    // The class ID is in the class UUID chunk inside the geometry.
                    RhinoChunk header = RhinoChunkWalker.First(
                        RhinoChunkWalker.Walk(b, member.dataStart, member.DataEnd(), lengthSize),
                        ClassUuidChunk);
                    if (header != null)
                    {
                        int u = header.dataStart;
                        obj.classId = RhinoArchive.ReadUuid(b, ref u);
                    }
                    // FindMeshes searches the whole class chunk, not only its class data chunk, so
                    // meshes nested anywhere under the geometry are found.
                    FindMeshes(b, member.dataStart, member.DataEnd(), lengthSize, obj);
                }
                else if (member.tcode == ObjectRecordAttributes)
                {
                    try
                    {
                        // Attribute errors are caught here, so the object keeps its meshes and its
                        // default attributes.
                        ParseAttributes(b, member.dataStart, member.dataStart + member.PayloadLength(), lengthSize, obj);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning(LogPrefix + " Object " + doc.objects.Count + " attributes unreadable: " + ex.Message);
                    }
                }
            }
            if (obj.meshes.Count == 0)
            {
                // Objects without a mesh are counted by kind.
                string kind = obj.KindName();
                if (obj.IsBrep() || obj.IsExtrusion())
                {
                    // RhinoImporter.NothingMessage looks for this exact suffix to choose its
                    // re-save advice.
                    kind += " without saved render mesh";
                }
                else if (obj.IsSubD())
                {
                    kind = "SubD (no mesh saved; convert to mesh in Rhino)";
                }
                // Skipped objects never enter doc.objects, so a file holding only such objects
                // parses to zero objects, and RhinoImporter reports that.
                doc.Skip(kind);
            }
            else
            {
                doc.objects.Add(obj);
            }
        }
    }

    // Finds every ON_Mesh class UUID under a geometry payload and reads the mesh behind it, after
    // checking the class UUID chunk envelope in front of it and the class data chunk after it.
    static void FindMeshes(byte[] b, int start, int end, int lengthSize, RhinoObject obj)
    {
        int search = start;
        while (true)
        {
            // The search is bounded by end, so UUID matches beyond this geometry payload are not
            // considered.
            search = RhinoArchive.IndexOf(b, RhinoArchive.MeshClassId, search, end);
            if (search < 0)
            {
                break;
            }
            int recordEnd = search + 16;
            try
            {
                // For example, with 8-byte lengths the envelope header starts 12 bytes before the
                // UUID, and with 4-byte lengths 8 bytes before it. A match too close to start is
                // left unread.
                int envStart = search - (4 + lengthSize);        // tcode + envelope length
                if (envStart >= start)
                {
                    int e = envStart;
                    uint envTcode = RhinoArchive.ReadUInt32(b, ref e);
                    long envLength = RhinoArchive.ReadChunkValue(b, ref e, lengthSize);
                    // An envelope length of 20 covers the 16-byte UUID and the 4 bytes after it;
                    // any other value means the bytes matched by chance.
                    if (envTcode == ClassUuidChunk && envLength == 20)
                    {
                        int c = search + 16 + 4;                 // past class UUID and CRC
                        uint metaTcode = RhinoArchive.ReadUInt32(b, ref c);
                        long metaLength = RhinoArchive.ReadChunkValue(b, ref c, lengthSize);
                        // The class data must be non-empty and end within the geometry payload
                        // before the mesh is read.
                        if (metaTcode == ClassDataChunk && metaLength > 0 && c + metaLength <= end)
                        {
                            RhinoMeshData m = RhinoMeshReader.Read(b, c, c + (int)metaLength, lengthSize);
                            // Meshes with no vertices or no faces, and copies of a mesh already
                            // kept, are dropped.
                            if (m.vertices.Count > 0 && m.faces.Count > 0 && !IsDuplicate(obj, m))
                            {
                                obj.meshes.Add(m);
                            }
                            // Resuming after the payload keeps the search from rescanning the mesh
                            // just read. After a mismatch or a read failure, the search resumes
                            // only 16 bytes on, just past the matched UUID.
                            recordEnd = c + (int)metaLength;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning(LogPrefix + " A mesh in object '" + obj.name + "' did not read: " + ex.Message);
            }
            search = recordEnd;
        }
    }

    // The same mesh can be found twice under one object; keep the first copy.
    static bool IsDuplicate(RhinoObject obj, RhinoMeshData mesh)
    {
        // Two meshes count as the same when their vertex and face counts agree and their first and
        // last vertices compare equal under Unity's approximate Vector3 equality. Index 0 is valid
        // because only meshes with vertices are ever stored.
        for (int i = 0; i < obj.meshes.Count; i++)
        {
            RhinoMeshData m = obj.meshes[i];
            if (m.vertices.Count == mesh.vertices.Count && m.faces.Count == mesh.faces.Count
                && m.vertices[0] == mesh.vertices[0]
                && m.vertices[m.vertices.Count - 1] == mesh.vertices[mesh.vertices.Count - 1])
            {
                return true;
            }
        }
        return false;
    }

    // Reads the object attributes record.
    static void ParseAttributes(byte[] b, int start, int end, int lengthSize, RhinoObject obj)
    {
        int o = start;
        // The chunk version picks the fixed layout (major 1) or the item list (major 2); any other
        // major sets only the layer index.
        RhinoArchive.ReadChunkVersion(b, ref o, out int major, out int minor);
        // Both layouts skip 16 bytes before the layer index.
        o += 16;
        obj.layerIndex = RhinoArchive.ReadInt32(b, ref o);
        if (major == 1)
        {
            // Fixed-size layout.
            obj.materialIndex = RhinoArchive.ReadInt32(b, ref o);
            // The skipped widths (4, 20 and 4 bytes, then two single bytes) keep o aligned with
            // the fields that are kept.
            o += 4;
            o += 20;
            o += 4;
            obj.mode = RhinoArchive.ReadByte(b, ref o);
            o++;
            o++;
            obj.materialSource = RhinoArchive.ReadByte(b, ref o);
            obj.name = RhinoArchive.ReadWString(b, ref o);
            obj.visible = obj.mode != 1;          // mode 1 is hidden
        }
        else if (major == 2)
        {
            // Items, each led by an id byte; 0 ends the list.
            while (o < end)
            {
                byte cid = RhinoArchive.ReadByte(b, ref o);
                // Each known id has a payload of fixed or self-described size, which is read or
                // skipped so that o lands on the next id byte. An unknown id stops the read, since
                // its size cannot be known.
                switch (cid)
                {
                    case 1:
                        obj.name = RhinoArchive.ReadWString(b, ref o);
                        break;
                    case 2:
                        RhinoArchive.ReadWString(b, ref o);
                        break;
                    case 3:
                        o += 4;
                        break;
                    case 4:
                        obj.materialIndex = RhinoArchive.ReadInt32(b, ref o);
                        break;
                    case 5:
                        RhinoArchive.ReadUInt32(b, ref o);
                        // Item 5 is a whole chunk: its tcode and length are read, and its payload
                        // is skipped by length.
                        long udLen = RhinoArchive.ReadChunkValue(b, ref o, lengthSize);
                        o += (int)udLen;                      // whole chunk
                        break;
                    case 6:
                        o += 4;
                        break;
                    case 7:
                        o += 4;
                        break;
                    case 8:
                        o += 8;
                        break;
                    case 9:
                        o++;
                        break;
                    case 10:
                        o += 4;
                        break;
                    case 11:
                        obj.visible = RhinoArchive.ReadByte(b, ref o) != 0;
                        break;
                    case 12:
                        obj.mode = RhinoArchive.ReadByte(b, ref o);
                        break;
                    case 13:
                        o++;
                        break;
                    case 14:
                        o++;
                        break;
                    case 15:
                        o++;
                        break;
                    case 16:
                        obj.materialSource = RhinoArchive.ReadByte(b, ref o);
                        break;
                    case 17:
                        o++;
                        break;
                    default:
                        return;       // end of the list, or an item this reader does not know
                }
            }
        }
    }

    // Class data layout under a table record: class chunk holding the class UUID chunk and the
    // class data chunk, which is returned.
    static RhinoChunk ClassData(byte[] b, int start, int end, int lengthSize, out string classId)
    {
        classId = "";
        // Returns null when the record has no class chunk; classId then stays empty.
        var items = RhinoChunkWalker.Walk(b, start, end, lengthSize);
        RhinoChunk cid = RhinoChunkWalker.First(items, ClassChunk);
        if (cid == null)
        {
            return null;
        }
        var cidItems = RhinoChunkWalker.Walk(b, cid.dataStart, cid.DataEnd(), lengthSize);
        RhinoChunk uuid = RhinoChunkWalker.First(cidItems, ClassUuidChunk);
        if (uuid != null)
        {
            int o = uuid.dataStart;
            classId = RhinoArchive.ReadUuid(b, ref o);
        }
        // This can also be null when the class data chunk is missing, and callers skip such
        // records. classId stays empty when there is no UUID chunk.
        return RhinoChunkWalker.First(cidItems, ClassDataChunk);
    }
}
