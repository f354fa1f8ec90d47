/*
 * Turns the snow, side, loose-leaf and icicle meshes into glTF export parts and writes their
 * texture maps as PNG files. Each part method takes one submesh of a builder's mesh: 0 is the top,
 * 1 the side and 2 the loose leaves, while icicles use submesh 0 of their own mesh. It returns
 * null when there is nothing to export. Each map writer names files from the stem and the part
 * name and writes albedo, normal and a freshly built roughness map. It returns the three names, or
 * an empty list on any failure. The part names switch to the leaf names whenever the look reports
 * IsLeaves.
 */
using System.Collections.Generic;
using System.IO;
using JalnoNor.Gltf;
using UnityEngine;

public static class SnowExport
{
    /// <summary>
    /// These constants name the exported parts and also form the middle of the PNG file names.
    /// </summary>
    public const string PartName = "Snow";
    public const string IciclePartName = "Icicles";
    public const string SidePartName = "SnowSide";
    public const string LeavesPartName = "Leaves";
    public const string LeavesSidePartName = "LeavesSide";
    public const string LooseLeavesPartName = "LooseLeaves";

    public static string TopName(SnowLook look) => look != null && look.IsLeaves() ? LeavesPartName : PartName;
    public static string SideName(SnowLook look) => look != null && look.IsLeaves() ? LeavesSidePartName : SidePartName;

    /// <summary>
    /// A snow look yields two parts and a leaves look three. A null look counts as snow.
    /// </summary>
    public static string[] ObjectPartNames(SnowLook look) => look != null && look.IsLeaves()
        ? new[] { LeavesPartName, LeavesSidePartName, LooseLeavesPartName }
        : new[] { PartName, SidePartName };

    public static GlbExportPart Part(SnowMeshBuilder builder, SnowLook look,
                                     Transform root, Matrix4x4 prefix, bool withTexture)
    {
        // Callers must expect null when there is no builder, no top geometry or no root.
        if (builder == null || !builder.HasGeometry() || root == null) return null;

        // The vertices go from the snow object's local space through world space into the export
        // root's local space. Example: with an identity root and the snow object at (0,1,0), the
        // vertices move up by 1.
        Matrix4x4 m = root.worldToLocalMatrix * builder.snowObject.transform.localToWorldMatrix;
        // The multiply is skipped when the prefix is identity.
        if (prefix != Matrix4x4.identity) m = prefix * m;

        Texture2D albedo = null;
        if (withTexture && look != null)
        {
            // GetMaterial is called before albedoMap is read; its return value is discarded.
            look.GetMaterial();
            // Instantiate gives the part its own copy of the albedo. The normal texture below is
            // assigned by reference instead.
            if (look.albedoMap != null) albedo = Object.Instantiate(look.albedoMap);
        }

        GlbExportPart part = GlbExportPart.FromSubmesh(TopName(look), builder.mesh, 0, m, albedo);
        part.positional = -1;
        if (look != null)
        {
            part.normalTexture = look.normalMap;
            // Roughness is exported as one averaged scalar factor, not as a texture.
            part.roughnessFactor = look.AverageRoughness();
        }
        return part;
    }

    public static List<string> WriteMaps(SnowLook look, string folder, string stem)
    {
        var written = new List<string>();
        // A null look or an empty folder writes nothing and returns an empty list.
        if (look == null || string.IsNullOrEmpty(folder)) return written;

        look.GetMaterial();

        // Example: stem "Cabin" gives Cabin_Snow_baseColor.png for snow and
        // Cabin_Leaves_baseColor.png for leaves; an empty stem gives Model_Snow_baseColor.png.
        string baseName = string.IsNullOrEmpty(stem) ? "Model" : stem;
        string top      = TopName(look);
        string albedoName  = baseName + "_" + top + "_baseColor.png";
        string normalName  = baseName + "_" + top + "_normal.png";
        string roughName   = baseName + "_" + top + "_roughness.png";

        Texture2D rough = null;
        try
        {
            // Any exception from a missing map, encoding or file I/O goes to the catch. Files
            // already written stay on disk, but the returned list is cleared.
            File.WriteAllBytes(Path.Combine(folder, albedoName), look.albedoMap.EncodeToPNG());
            File.WriteAllBytes(Path.Combine(folder, normalName), look.normalMap.EncodeToPNG());
            rough = look.BuildRoughnessMap();
            File.WriteAllBytes(Path.Combine(folder, roughName), rough.EncodeToPNG());
            // Names are added only after all three writes succeed, so callers get all three or
            // none.
            written.Add(albedoName);
            written.Add(normalName);
            written.Add(roughName);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[SnowExport] Could not write the snow maps: " + e.Message);
            written.Clear();
        }
        finally
        {
            // The roughness map is built only for this export and is destroyed even on failure.
            // The albedo and normal maps belong to the look and are left alone.
            if (rough != null) Object.Destroy(rough);
        }

        return written;
    }

    public static GlbExportPart IciclePart(IcicleBuilder builder, IcicleLook look,
                                           Transform root, Matrix4x4 prefix, bool withTexture)
    {
        if (builder == null || !builder.HasGeometry() || root == null) return null;

        // Same transform chain as Part, but from the icicle builder's own object and mesh.
        Matrix4x4 m = root.worldToLocalMatrix * builder.iceObject.transform.localToWorldMatrix;
        if (prefix != Matrix4x4.identity) m = prefix * m;

        Texture2D albedo = null;
        if (withTexture && look != null)
        {
            look.GetMaterial();
            if (look.albedoMap != null) albedo = Object.Instantiate(look.albedoMap);
        }

        GlbExportPart part = GlbExportPart.FromSubmesh(IciclePartName, builder.mesh, 0, m, albedo);
        part.positional = -1;
        if (look != null)
        {
            part.normalTexture = look.normalMap;
            part.roughnessFactor = look.AverageRoughness();
        }
        return part;
    }

    public static List<string> WriteIcicleMaps(IcicleLook look, string folder, string stem)
    {
        var written = new List<string>();
        if (look == null || string.IsNullOrEmpty(folder)) return written;

        look.GetMaterial();

        string baseName    = string.IsNullOrEmpty(stem) ? "Model" : stem;
        // Icicle files always use the fixed Icicles name; there is no leaves variant.
        string albedoName  = baseName + "_Icicles_baseColor.png";
        string normalName  = baseName + "_Icicles_normal.png";
        string roughName   = baseName + "_Icicles_roughness.png";

        Texture2D rough = null;
        try
        {
            File.WriteAllBytes(Path.Combine(folder, albedoName), look.albedoMap.EncodeToPNG());
            File.WriteAllBytes(Path.Combine(folder, normalName), look.normalMap.EncodeToPNG());
            rough = look.BuildRoughnessMap();
            File.WriteAllBytes(Path.Combine(folder, roughName), rough.EncodeToPNG());
            written.Add(albedoName);
            written.Add(normalName);
            written.Add(roughName);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[SnowExport] Could not write the icicle maps: " + e.Message);
            written.Clear();
        }
        finally
        {
            if (rough != null) Object.Destroy(rough);
        }

        return written;
    }

    public static GlbExportPart SidePart(SnowMeshBuilder builder, SnowLook look,
                                         Transform root, Matrix4x4 prefix, bool withTexture)
    {
        // Side geometry is submesh 1 of the same mesh as the top, so it shares the top's
        // transform.
        if (builder == null || !builder.HasSideGeometry() || root == null) return null;

        Matrix4x4 m = root.worldToLocalMatrix * builder.snowObject.transform.localToWorldMatrix;
        if (prefix != Matrix4x4.identity) m = prefix * m;

        Texture2D albedo = null;
        if (withTexture && look != null)
        {
            // The side uses its own material and side maps, but its roughness factor below comes
            // from the same AverageRoughness as the top.
            look.GetSideMaterial();
            if (look.sideAlbedoMap != null) albedo = Object.Instantiate(look.sideAlbedoMap);
        }

        GlbExportPart part = GlbExportPart.FromSubmesh(SideName(look), builder.mesh, 1, m, albedo);
        part.positional = -1;
        if (look != null)
        {
            part.normalTexture = look.sideNormalMap;
            part.roughnessFactor = look.AverageRoughness();
        }
        return part;
    }

    public static List<string> WriteSideMaps(SnowLook look, string folder, string stem)
    {
        var written = new List<string>();
        if (look == null || string.IsNullOrEmpty(folder)) return written;

        look.GetSideMaterial();

        string baseName    = string.IsNullOrEmpty(stem) ? "Model" : stem;
        // Example: stem "Cabin" gives Cabin_SnowSide_normal.png for snow and
        // Cabin_LeavesSide_normal.png for leaves.
        string part        = SideName(look);
        string albedoName  = baseName + "_" + part + "_baseColor.png";
        string normalName  = baseName + "_" + part + "_normal.png";
        string roughName   = baseName + "_" + part + "_roughness.png";

        Texture2D rough = null;
        try
        {
            File.WriteAllBytes(Path.Combine(folder, albedoName), look.sideAlbedoMap.EncodeToPNG());
            File.WriteAllBytes(Path.Combine(folder, normalName), look.sideNormalMap.EncodeToPNG());
            // BuildSideRoughnessMap supplies the side roughness, which is destroyed in finally
            // just like the top's.
            rough = look.BuildSideRoughnessMap();
            File.WriteAllBytes(Path.Combine(folder, roughName), rough.EncodeToPNG());
            written.Add(albedoName);
            written.Add(normalName);
            written.Add(roughName);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[SnowExport] Could not write the snow side maps: " + e.Message);
            written.Clear();
        }
        finally
        {
            if (rough != null) Object.Destroy(rough);
        }

        return written;
    }

    public static GlbExportPart LooseLeavesPart(SnowMeshBuilder builder, SnowLook look,
                                                Transform root, Matrix4x4 prefix, bool withTexture)
    {
        // Loose leaves exist only for leaves looks; a snow look returns null even if leaf geometry
        // is present.
        if (builder == null || !builder.HasLeafGeometry() || root == null
            || look == null || !look.IsLeaves()) return null;

        Matrix4x4 m = root.worldToLocalMatrix * builder.snowObject.transform.localToWorldMatrix;
        if (prefix != Matrix4x4.identity) m = prefix * m;

        look.GetLooseLeafMaterial();
        // The loose-leaf textures come from the LeafLook atlas, not from the snow look's own maps.
        LeafLook leaves = look.Leaves();

        Texture2D albedo = null;
        if (withTexture && leaves.atlasAlbedo != null) albedo = Object.Instantiate(leaves.atlasAlbedo);

        GlbExportPart part = GlbExportPart.FromSubmesh(LooseLeavesPartName, builder.mesh, 2, m, albedo);
        part.positional = -1;
        part.normalTexture = leaves.atlasNormal;
        // The leaf average roughness takes the look's rough value as input.
        part.roughnessFactor = leaves.AverageRoughness(look.rough);
        return part;
    }

    public static List<string> WriteLooseLeafMaps(SnowLook look, string folder, string stem)
    {
        var written = new List<string>();
        // Beyond the usual checks, a non-leaves look writes nothing.
        if (look == null || !look.IsLeaves() || string.IsNullOrEmpty(folder)) return written;

        look.GetLooseLeafMaterial();
        LeafLook leaves = look.Leaves();

        string baseName    = string.IsNullOrEmpty(stem) ? "Model" : stem;
        // Loose-leaf files use the fixed LooseLeaves name, for example
        // Cabin_LooseLeaves_roughness.png.
        string albedoName  = baseName + "_LooseLeaves_baseColor.png";
        string normalName  = baseName + "_LooseLeaves_normal.png";
        string roughName   = baseName + "_LooseLeaves_roughness.png";

        Texture2D rough = null;
        try
        {
            File.WriteAllBytes(Path.Combine(folder, albedoName), leaves.atlasAlbedo.EncodeToPNG());
            File.WriteAllBytes(Path.Combine(folder, normalName), leaves.atlasNormal.EncodeToPNG());
            rough = leaves.BuildLooseRoughnessMap();
            File.WriteAllBytes(Path.Combine(folder, roughName), rough.EncodeToPNG());
            written.Add(albedoName);
            written.Add(normalName);
            written.Add(roughName);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[SnowExport] Could not write the loose leaf maps: " + e.Message);
            written.Clear();
        }
        finally
        {
            if (rough != null) Object.Destroy(rough);
        }

        return written;
    }
}
