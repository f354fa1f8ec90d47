using System.Collections.Generic;
using System.IO;
using JalnoNor.Gltf;
using UnityEngine;

/// <summary>
/// Writes a baked SAND pile as glb parts and PNG maps: the top sand (submesh 0) and the wall sand
/// (submesh 1) of the builder's mesh, each as its own node with the sand material's maps.
/// </summary>
public static class SandstormExport
{
    /// <summary>
    /// Node name of the top sand; the map file names of WriteMaps use the same word.
    /// </summary>
    public const string PartName = "Sandstorm";

    /// <summary>
    /// The top sand submesh of the sand mesh, as its own node, in the model root's space (after
    /// `prefix`).  Null when there is no sand.
    /// </summary>
    public static GlbExportPart Part(SandstormMeshBuilder builder, SandstormLook look, Transform root,
                                     Matrix4x4 prefix, bool withTexture)
    {
        // No mesh, or no root to express it in, gives no part rather than an empty node.
        if (builder == null || !builder.HasGeometry() || root == null) return null;

        // Sand object's local space to world to root-local space, so the part sits where the sand
        // sits relative to the model.
        Matrix4x4 toLocal = root.worldToLocalMatrix * builder.sandObject.transform.localToWorldMatrix;
        // The prefix is applied last, on the outside; skipping it for identity only saves a
        // multiply.
        if (prefix != Matrix4x4.identity) toLocal = prefix * toLocal;

        Texture2D tex = null;
        if (withTexture && look != null)
        {
            // GetMaterial is called before the maps are read, so they exist before albedoMap is
            // tested.
            look.GetMaterial();
            // The part gets its own copy of the albedo, not the one the live material shows.
            if (look.albedoMap != null) tex = Object.Instantiate(look.albedoMap);
        }

        // Submesh 0 is the top sand; submesh 1 goes out through SidePart.
        GlbExportPart part = GlbExportPart.FromSubmesh(PartName, builder.mesh, 0, toLocal, tex);
        part.positional = -1;
        if (look != null)
        {
            part.normalTexture    = look.normalMap;
            // One roughness factor for the whole part, taken as the average of the look's
            // roughness.
            part.roughnessFactor  = look.AverageRoughness();
        }
        return part;
    }

    /// <summary>
    /// The three sand textures as PNGs in `folder` — albedo, normal, roughness.  Returns the file
    /// names written; empty when there is no look or a write failed.
    /// </summary>
    public static List<string> WriteMaps(SandstormLook look, string folder, string stem)
    {
        var written = new List<string>();
        // Nothing is written without a look or a folder; the empty list tells the caller no maps
        // exist.
        if (look == null || string.IsNullOrEmpty(folder)) return written;
        // Makes sure the albedo and normal maps are built before they are encoded.
        look.GetMaterial();

        // An empty stem falls back to "Model", so the names are never just "_Sandstorm_...".
        string name  = string.IsNullOrEmpty(stem) ? "Model" : stem;
        string colF  = name + "_Sandstorm_baseColor.png";
        string normF = name + "_Sandstorm_normal.png";
        string roughF = name + "_Sandstorm_roughness.png";

        Texture2D rough = null;
        try
        {
            File.WriteAllBytes(Path.Combine(folder, colF),   look.albedoMap.EncodeToPNG());
            File.WriteAllBytes(Path.Combine(folder, normF),  look.normalMap.EncodeToPNG());
            // The roughness map is built just for this write and destroyed in the finally block.
            rough = look.BuildRoughnessMap();
            File.WriteAllBytes(Path.Combine(folder, roughF), rough.EncodeToPNG());
            // Names are added only after all three writes succeed, so the list is all three or
            // none.
            written.Add(colF); written.Add(normF); written.Add(roughF);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[SandstormExport] Could not write the sand maps: " + e.Message);
            // Files already written before the failure stay on disk, but none are reported.
            written.Clear();
        }
        finally { if (rough != null) Object.Destroy(rough); }
        return written;
    }

    /// <summary>
    /// Used both as the wall-sand node name and in its map file names.
    /// </summary>
    public const string SidePartName = "SandstormSide";

    /// <summary>
    /// The wall sand, as its own node with its own material maps.  Returns null when there is no
    /// wall sand.
    /// </summary>
    public static GlbExportPart SidePart(SandstormMeshBuilder builder, SandstormLook look,
                                         Transform root, Matrix4x4 prefix, bool withTexture)
    {
        // HasSideGeometry is tested rather than HasGeometry, so a pile with only top sand gives no
        // wall part.
        if (builder == null || !builder.HasSideGeometry() || root == null) return null;

        Matrix4x4 toLocal = root.worldToLocalMatrix * builder.sandObject.transform.localToWorldMatrix;
        if (prefix != Matrix4x4.identity) toLocal = prefix * toLocal;

        Texture2D tex = null;
        if (withTexture && look != null)
        {
            // Builds the wall-sand material and maps before sideAlbedoMap is read.
            look.GetSideMaterial();
            if (look.sideAlbedoMap != null) tex = Object.Instantiate(look.sideAlbedoMap);
        }

        // Submesh 1 is the wall sand in the builder's mesh.
        GlbExportPart part = GlbExportPart.FromSubmesh(SidePartName, builder.mesh, 1, toLocal, tex);
        part.positional = -1;
        if (look != null)
        {
            part.normalTexture   = look.sideNormalMap;
            // The wall part uses the same average roughness as the top sand.
            part.roughnessFactor = look.AverageRoughness();
        }
        return part;
    }

    /// <summary>
    /// The wall-sand textures beside the others:  `..._Sandstorm_*` for the top sand,
    /// `..._SandstormSide_*` for the wall sand.
    /// </summary>
    public static List<string> WriteSideMaps(SandstormLook look, string folder, string stem)
    {
        var written = new List<string>();
        if (look == null || string.IsNullOrEmpty(folder)) return written;
        look.GetSideMaterial();

        string name   = string.IsNullOrEmpty(stem) ? "Model" : stem;
        string colF   = name + "_" + SidePartName + "_baseColor.png";
        string normF  = name + "_" + SidePartName + "_normal.png";
        string roughF = name + "_" + SidePartName + "_roughness.png";

        Texture2D rough = null;
        try
        {
            File.WriteAllBytes(Path.Combine(folder, colF),   look.sideAlbedoMap.EncodeToPNG());
            File.WriteAllBytes(Path.Combine(folder, normF),  look.sideNormalMap.EncodeToPNG());
            // The side roughness map is a temporary texture, destroyed in the finally block.
            rough = look.BuildSideRoughnessMap();
            File.WriteAllBytes(Path.Combine(folder, roughF), rough.EncodeToPNG());
            written.Add(colF); written.Add(normF); written.Add(roughF);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[SandstormExport] Could not write the sand side maps: " + e.Message);
            // All or none: a partial write reports no files.
            written.Clear();
        }
        finally { if (rough != null) Object.Destroy(rough); }
        return written;
    }
}
