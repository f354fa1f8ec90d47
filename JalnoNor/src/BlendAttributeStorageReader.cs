/*
 * Fills a BlendMeshData from a mesh's attribute_storage. It walks the Attribute array and follows
 * each entry's data pointer through an AttributeArray or AttributeSingle wrapper to the raw
 * values. BlendArrays then reads those into positions, corner vertices, face materials, sharp
 * flags and UV layers. Each element count is the mesh's totvert, totpoly or totloop, chosen by the
 * attribute's domain. Single-storage attributes hold one value that is repeated across the domain,
 * and after the scan the active and render UV indexes are matched by name.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Blender 5.0 generic attributes: a Mesh's "attribute_storage" holds
/// dna_attributes_num Attribute entries (name, data type, domain, storage type and
/// data: AttributeArray or AttributeSingle). We read position/corner_vert/material_index/sharp_face
/// and the CORNER FLOAT2 map layers (active/default uv maps by name).
/// </summary>
public static class BlendAttributeStorageReader
{
    /// <summary>Attribute data types.</summary>
    public const int TypeBool = 0, TypeInt32 = 3, TypeFloat2 = 6, TypeFloat3 = 7;
    /// <summary>Attribute domains.</summary>
    public const int DomainPoint = 0, DomainFace = 2, DomainCorner = 3;

    /// <summary>
    /// Returns false without touching m when there is no storage, no entries or no entries block.
    /// Otherwise it assigns m.uvLayers and m.layout and returns true only when m.positions is
    /// non-empty.
    /// </summary>
    public static bool TryRead(BlendStructView me, BlendMeshData m, BlendReport report)
    {
        BlendStructView storage = me.Embedded("attribute_storage");
        if (storage == null) return false;
        int count = storage.Int("dna_attributes_num");
        if (count <= 0) return false;
        BlendBlock ab = storage.DerefBlock("dna_attributes");
        if (ab == null) return false;
        BlendFile f = me.file;
        int totv = me.Int("totvert"), totp = me.Int("totpoly"), totl = me.Int("totloop");

        List<BlendUvLayer> uvs = new List<BlendUvLayer>();
        for (int i = 0; i < count; i++)
        {
            // Views the i-th Attribute struct inside the entries block; a view that can't be made
            // ends the scan early and keeps what was read so far.
            BlendStructView a = f.ViewOfBlock(ab, "Attribute", i);
            if (a == null) break;
            string name = a.PointedString("name") ?? "";
            int dtype = a.Int("data_type");
            int domain = a.Int("domain");
            int storage_ = a.Int("storage_type");
            // The domain picks the element count: a corner attribute on a mesh with 24 loops gets
            // 24, and any other domain gets 0.
            int n = domain == DomainCorner ? totl : domain == DomainFace ? totp : domain == DomainPoint ? totv : 0;
            BlendBlock payload = DataBlock(a, storage_);

            // Known names are matched first, so only the remaining FLOAT2 corner attributes become
            // UV layers, and dot-prefixed names are skipped. For position and corner_vert, a
            // failed read keeps the array m already had.
            if (name == "position" && dtype == TypeFloat3 && domain == DomainPoint)
                m.positions = ReadFloats(f, payload, storage_, n, 3) ?? m.positions;
            else if (name == ".corner_vert" && dtype == TypeInt32 && domain == DomainCorner)
                m.cornerVerts = ReadInts(f, payload, storage_, n) ?? m.cornerVerts;
            else if (name == "material_index" && dtype == TypeInt32 && domain == DomainFace)
                m.faceMaterial = ReadInts(f, payload, storage_, n);
            else if (name == "sharp_face" && dtype == TypeBool && domain == DomainFace)
                m.faceSharp = ReadBools(f, payload, storage_, n);
            else if (name == "custom_normal")
                m.hasCustomNormals = true;
            else if (dtype == TypeFloat2 && domain == DomainCorner && !name.StartsWith("."))
            {
                BlendUvLayer l = new BlendUvLayer();
                l.name = name;
                l.uv = ReadFloats(f, payload, storage_, n, 2);
                if (l.uv != null) uvs.Add(l);
            }
        }
        m.uvLayers = uvs;

        // Active / default (render) UV maps by name.
        string active = me.PointedString("active_uv_map_attribute");
        string render = me.PointedString("default_uv_map_attribute");
        for (int i = 0; i < uvs.Count; i++)
        {
            if (active != null && uvs[i].name == active) m.activeUv = i;
            if (render != null && uvs[i].name == render) m.renderUv = i;
        }
        m.layout = "attributes (5.0+)";
        return m.positions.Length > 0;
    }

    /// <summary>Every Attribute has .data pointing at an AttributeArray
    /// or an AttributeSingle, which in turn points at the values.</summary>
    private static BlendBlock DataBlock(BlendStructView a, int storageType)
    {
        // Storage type 1 selects the AttributeSingle layout; every other value is read as
        // AttributeArray.
        BlendStructView inner = storageType == 1
            ? a.DerefAs("data", "AttributeSingle") : a.DerefAs("data", "AttributeArray");
        if (inner == null) return null;
        return inner.DerefBlock("data");     // void* data
    }

    /// <summary>Read float-like data (float/float2/float3 flat). Single storage:
    /// one value repeated count times.</summary>
    private static float[] ReadFloats(BlendFile f, BlendBlock b, int storageType, int count, int per)
    {
        if (b == null) return null;
        // Array storage is already flat, count elements of per floats each: 8 vertices of float3
        // read 24 floats.
        if (storageType != 1) return BlendArrays.Floats(f, b, count * per);
        float[] one = BlendArrays.Floats(f, b, per);
        // Single storage reads one element of per floats and tiles it: a float2 (0.5, 0.25) over 3
        // corners becomes 0.5, 0.25 repeated three times.
        float[] r = new float[count * per];
        for (int i = 0; i < count; i++)
            for (int k = 0; k < per; k++) r[i * per + k] = one[k];
        return r;
    }

    private static int[] ReadInts(BlendFile f, BlendBlock b, int storageType, int count)
    {
        if (b == null) return null;
        if (storageType != 1) return BlendArrays.Ints(f, b, count);
        // The same tiling as ReadFloats, with one int repeated count times.
        int[] one = BlendArrays.Ints(f, b, 1);
        int[] r = new int[count];
        for (int i = 0; i < count; i++) r[i] = one[0];
        return r;
    }

    private static bool[] ReadBools(BlendFile f, BlendBlock b, int storageType, int count)
    {
        if (b == null) return null;
        if (storageType != 1) return BlendArrays.Bools(f, b, count);
        bool[] one = BlendArrays.Bools(f, b, 1);
        bool[] r = new bool[count];
        for (int i = 0; i < count; i++) r[i] = one[0];
        return r;
    }
}
