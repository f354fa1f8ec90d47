using System.Collections.Generic;
using JalnoNor.Gltf;
using JalnoNor.PBR;
using UnityEngine;

public static class DropletExport
{
    public const string PartName = "Droplets";

    /// <summary>True while the tool holds any droplets and the operator has drop display on.</summary>
    public static bool Showing(DropletTool tool)
    {
        // Showing requires a non-empty store, display turned on, and built geometry; Part and the
        // caller rely on all of these.
        return tool != null && tool.store != null && tool.store.Count > 0 && tool.showDrops
               && tool.builder != null && tool.builder.HasGeometry();
    }

    /// <summary>
    /// The shown droplets as one glTF part, or null when nothing is shown or
    /// <paramref name="root"/> is null. The mesh is expressed relative to <paramref name="root"/>,
    /// with <paramref name="prefix"/> applied on top when it is not the identity.
    /// <paramref name="withTexture"/> attaches a copy of the palette-index map.
    /// One combined mesh, the tool's shared maps.
    /// </summary>
    public static GlbExportPart Part(DropletTool tool, Transform root,
        Matrix4x4 prefix, bool withTexture)
    {
        if (!Showing(tool) || root == null)
        {
            return null;
        }

        DropletMeshBuilder builder = tool.builder;
        // Rebuilds before combining so that the exported mesh matches the current store.
        builder.Build(tool.store);
        Mesh mesh = builder.CombinedMesh(tool.store);
        // Maps builder-local vertices into the root's space; the prefix is applied last, on the
        // outside.
        Matrix4x4 toRoot = root.worldToLocalMatrix * builder.transform.localToWorldMatrix;
        if (prefix != Matrix4x4.identity)
        {
            toRoot = prefix * toRoot;
        }

        // The palette map is copied so that the exported part does not share the builder's live
        // texture.
        Texture2D tex = (withTexture && builder.paletteMap != null) ? Object.Instantiate(builder.paletteMap) : null;
        GlbExportPart part = GlbExportPart.FromSubmesh(PartName, mesh, 0, toRoot, tex);
        part.positional = -1;
        part.roughnessFactor = 0.65f;
        return part;
    }

    public static int TriangleCount(DropletTool tool)
    {
        return tool != null && tool.store != null ? tool.store.TriangleCount() : 0;
    }

    /// <summary>
    /// Write the RAW palette-index map as a PNG into <paramref name="folder"/> for a glTF
    /// export. Returns the written filename (relative), or "" on failure, followed by three
    /// empty entries; an empty list when there is nothing to write.
    /// </summary>
    public static List<string> WriteMap(DropletTool tool, string folder, string stem)
    {
        List<string> stems = new List<string>();
        if (tool == null || tool.builder == null || string.IsNullOrEmpty(folder))
        {
            return stems;
        }

        // The map is rebuilt from the store first so that the PNG reflects the current droplets.
        tool.builder.Build(tool.store);
        if (tool.builder.paletteMap == null)
        {
            return stems;
        }

        string file = (string.IsNullOrEmpty(stem) ? "Model" : stem) + "_Droplets_baseColor.png";
        try
        {
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, file),
                tool.builder.paletteMap.EncodeToPNG());
            stems.Add(file);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[DropletExport] Could not write " + file + ": " + e.Message);
            // The empty entry keeps the list at four entries whether or not the write succeeded.
            stems.Add("");
        }
        stems.Add("");
        stems.Add("");
        stems.Add("");
        return stems;
    }
}
