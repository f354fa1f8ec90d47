/*
 * Reads mesh channels from the older CustomData layout. Layers collects the CustomDataLayer views
 * of an embedded vdata, pdata or ldata field, and Named finds one by its name. ReadNamed pulls
 * positions, corner vertices, face materials, sharp flags, UV layers and a custom-normal flag into
 * a BlendMeshData. Element counts come from the mesh's totvert, totpoly and totloop, and every
 * array read goes through BlendArrays.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A Mesh's data in the older layout: embedded CustomData fields
/// (ldata/pdata/vdata) holding CustomDataLayer arrays; the UV maps are the MLoopUV
/// or named float2 layers. (Blender 5.x replaces all of it with
/// attribute_storage.)
/// </summary>
public static class BlendCustomDataReader
{
    public const int CdMLoopUv = 16;          // CD_MLOOPUV
    public const int CdPropFloat2 = 49;       // CD_PROP_FLOAT2
    public const int CdCustomLoopNormal = 41; // CD_CUSTOMLOOPNORMAL

    /// <summary>The CustomDataLayer array of an embedded CustomData field (ldata,
    /// pdata, vdata).</summary>
    public static List<BlendStructView> Layers(BlendStructView me, string field)
    {
        // Always returns a list, which is empty when the field, its layers block or a positive
        // layer count is missing, so callers can loop without null checks.
        List<BlendStructView> list = new List<BlendStructView>();
        BlendStructView cd = me.Embedded(field);
        if (cd == null) return list;
        int totlayer = cd.Int("totlayer");
        BlendBlock arr = cd.DerefBlock("layers");
        if (arr == null || totlayer <= 0) return list;
        for (int i = 0; i < totlayer; i++)
        {
            BlendStructView l = me.file.ViewOfBlock(arr, "CustomDataLayer", i);
            // A layer that can't be viewed ends the list early.
            if (l == null) break;
            list.Add(l);
        }
        return list;
    }

    public static BlendStructView Named(List<BlendStructView> layers, string name)
    {
        // The first layer with exactly that name wins; null when none matches.
        for (int i = 0; i < layers.Count; i++)
            if (layers[i].String("name") == name) return layers[i];
        return null;
    }

    /// <summary>Read the common channels (position, corner_vert, material_index,
    /// sharp_face, UV layers with their active/render flags, custom normals) from
    /// named CustomData layers. Returns true when there's a vertex table.</summary>
    public static bool ReadNamed(BlendStructView me, BlendMeshData m)
    {
        BlendFile f = me.file;
        int totvert = me.Int("totvert"), totpoly = me.Int("totpoly"), totloop = me.Int("totloop");
        List<BlendStructView> vd = Layers(me, "vdata"), pd = Layers(me, "pdata"), ld = Layers(me, "ldata");

        bool any = false;
        BlendStructView pos = Named(vd, "position");
        if (pos != null)
        {
            // Three floats per vertex, so 100 vertices read 300 floats; a block that is too short
            // throws from BlendArrays.
            float[] a = BlendArrays.Floats(f, pos.DerefBlock("data"), totvert * 3);
            if (a != null) { m.positions = a; any = true; }
        }
        BlendStructView cv = Named(ld, ".corner_vert");
        // A failed read leaves the corner-vertex array m already had.
        if (cv != null) { int[] a = BlendArrays.Ints(f, cv.DerefBlock("data"), totloop); if (a != null) m.cornerVerts = a; }
        BlendStructView mi = Named(pd, "material_index");
        if (mi != null) m.faceMaterial = BlendArrays.Ints(f, mi.DerefBlock("data"), totpoly);
        BlendStructView sf = Named(pd, "sharp_face");
        if (sf != null) m.faceSharp = BlendArrays.Bools(f, sf.DerefBlock("data"), totpoly);

        // UV layers: CD_MLOOPUV is the MLoopUV struct; CD_PROP_FLOAT2 named layers
        // are packed float2 pairs.
        List<BlendStructView> named = new List<BlendStructView>();
        // MLoopUV layers take precedence: FLOAT2 layers are used only when no MLoopUV layer
        // exists, and dot-prefixed names are skipped.
        for (int i = 0; i < ld.Count; i++)
            if (ld[i].Int("type") == CdMLoopUv) named.Add(ld[i]);
        bool mloopuv = named.Count > 0;
        if (!mloopuv)
            for (int i = 0; i < ld.Count; i++)
            {
                string n = ld[i].String("name");
                if (ld[i].Int("type") == CdPropFloat2 && !n.StartsWith(".")) named.Add(ld[i]);
            }

        m.uvLayers = new List<BlendUvLayer>();
        for (int i = 0; i < named.Count; i++)
        {
            BlendBlock data = named[i].DerefBlock("data");
            // MLoopUV is a struct, so its uv pair is read strided by the struct size; FLOAT2 data
            // is packed at two floats per loop.
            float[] uv = mloopuv
                ? BlendArrays.StructFloats(f, data, "MLoopUV", "uv", totloop)
                : BlendArrays.Floats(f, data, totloop * 2);
            if (uv == null) continue;
            BlendUvLayer l = new BlendUvLayer();
            l.name = named[i].String("name");
            l.uv = uv;
            m.uvLayers.Add(l);
        }
        if (named.Count > 0)
        {
            // The first UV layer carries the active/render indices.
            int a = named[0].Int("active"), r = named[0].Int("active_rnd");
            m.activeUv = a >= 0 && a < m.uvLayers.Count ? a : -1;
            m.renderUv = r >= 0 && r < m.uvLayers.Count ? r : -1;
        }
        // Either the custom loop normal layer type or a layer named custom_normal marks the mesh
        // as having custom normals.
        for (int i = 0; i < ld.Count; i++)
            if (ld[i].Int("type") == CdCustomLoopNormal || ld[i].String("name") == "custom_normal")
                m.hasCustomNormals = true;
        // The result depends only on positions being read; the other channels are optional.
        return any;
    }
}
