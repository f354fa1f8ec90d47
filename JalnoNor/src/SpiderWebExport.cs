using System.Collections.Generic;
using JalnoNor.Gltf;
using UnityEngine;

/// <summary>
/// Pulls what the glb needs out of the built webs: one part for the silk,
/// one for the sheets, one for the coat mesh, each shiny or not on its own.
///
/// The parts are read from each web's own mesh rather than rebuilt.
/// </summary>
public static class SpiderWebExport
{
    /// <summary>
    /// The coat mesh's part, named after its web the way its dust part is.
    /// </summary>
    public const string CoatSuffix = "_Coat";

    /// <summary>
    /// What tells the dust part's name apart from a web's own.
    /// </summary>
    public const string DustSuffix = "_Dust";

    public static List<GlbExportPart> Parts(
        List<WebMeshBuilder> webs,
        WebLook look,
        Transform root,
        Matrix4x4 prefix,
        bool withTexture
        )
    {
        List<GlbExportPart> parts = new List<GlbExportPart>();
        if (webs == null || root == null)
        {
            return parts;
        }

        for (int index = 0; index < webs.Count; index++)
        {
            WebMeshBuilder builder = webs[index];
            if (builder == null || !builder.HasGeometry())
            {
                continue;
            }

            // Brings each web from world space into root's local space, so parts sit relative to
            // the exported root.
            Matrix4x4 matrix =
                root.worldToLocalMatrix * builder.transform.localToWorldMatrix;
            // An identity prefix is skipped; any other prefix is applied after the root-relative
            // matrix.
            if (prefix != Matrix4x4.identity)
            {
                matrix = prefix * matrix;
            }

            string name = builder.gameObject.name;

            // Submesh 0 is silk, 1 the sheets, 2 the coat; a web with none of a kind adds no part
            // for it.
            if (builder.silkTriangles > 0)
            {
                GlbExportPart silk =
                    GlbExportPart.FromSubmesh(name, builder.mesh, 0, matrix, null);
                // All three parts get positional -1.
                silk.positional = -1;
                // Without data or a look, silk falls back to roughness 0.3.
                silk.roughnessFactor = builder.data != null && look != null
                    ? 1f - look.SilkSmoothness(builder.data)
                    : 0.3f;
                parts.Add(silk);
            }

            if (builder.sheetTriangles > 0)
            {
                Texture2D dust = null;
                if (withTexture && look != null)
                {
                    // The dust map may not exist until the look is built.
                    look.EnsureBuilt();
                    if (look.dustMap != null)
                    {
                        // Each part gets its own copy of the map rather than the look's texture
                        // itself.
                        dust = Object.Instantiate(look.dustMap);
                    }
                }
                GlbExportPart part =
                    GlbExportPart.FromSubmesh(name + DustSuffix, builder.mesh, 1, matrix, dust);
                part.positional = -1;
                part.roughnessFactor = 0.85f;
                parts.Add(part);
            }

            if (builder.coatTriangles > 0)
            {
                // The coat table is copied per part for the same reason.
                Texture2D coat = withTexture
                    ? Object.Instantiate(WebCoatLut.Texture())
                    : null;
                GlbExportPart part =
                    GlbExportPart.FromSubmesh(name + CoatSuffix, builder.mesh, 2, matrix, coat);
                part.positional = -1;
                part.roughnessFactor = look != null ? 1f - look.coatSmoothness : 0.8f;
                parts.Add(part);
            }
        }

        return parts;
    }

    /// <summary>How many triangles the glb will hold.</summary>
    public static int TriangleCount(List<WebMeshBuilder> webs)
    {
        int total = 0;
        if (webs != null)
        {
            for (int i = 0; i < webs.Count; i++)
            {
                if (webs[i] != null && webs[i].HasGeometry())
                {
                    // This counts the builder's whole triangleCount, and ShowingCount uses the
                    // same HasGeometry test as Parts, so both match what Parts exports.
                    total += webs[i].triangleCount;
                }
            }
        }
        return total;
    }

    /// <summary>
    /// How many webs the glb will hold.
    /// </summary>
    public static int ShowingCount(List<WebMeshBuilder> webs)
    {
        int count = 0;
        if (webs != null)
        {
            for (int i = 0; i < webs.Count; i++)
            {
                if (webs[i] != null && webs[i].HasGeometry())
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Writes the coat field's table beside the model as a PNG and returns its
    /// file name. Empty when nothing was written.
    /// </summary>
    public static string WriteCoatMap(string folder, string stem)
    {
        if (string.IsNullOrEmpty(folder))
        {
            return "";
        }
        // A missing stem gives "Model_Web_Coat_baseColor.png".
        string file = (string.IsNullOrEmpty(stem) ? "Model" : stem) + "_Web_Coat_baseColor.png";
        // A failed write is only logged; callers see an empty name, the same as no folder.
        try
        {
            System.IO.File.WriteAllBytes(
                System.IO.Path.Combine(folder, file), WebCoatLut.Texture().EncodeToPNG());
            return file;
        }
        catch (System.Exception exception)
        {
            Debug.LogWarning("[SpiderWebExport] Could not write the coat map: " + exception.Message);
        }
        return "";
    }

    /// <summary>
    /// The dust sheets' base-colour map, written beside the model the way
    /// the coat field's table is. Empty when there was no dust map to write,
    /// like WriteCoatMap.
    /// </summary>
    public static string WriteDustMap(WebLook look, string folder, string stem)
    {
        if (look == null || string.IsNullOrEmpty(folder))
        {
            return "";
        }
        // Build first so the dust map exists before it is checked.
        look.EnsureBuilt();
        if (look.dustMap == null)
        {
            return "";
        }

        string file = (string.IsNullOrEmpty(stem) ? "Model" : stem) + "_Web_Dust_baseColor.png";
        try
        {
            System.IO.File.WriteAllBytes(
                System.IO.Path.Combine(folder, file), look.dustMap.EncodeToPNG());
            return file;
        }
        catch (System.Exception exception)
        {
            Debug.LogWarning("[SpiderWebExport] Could not write the dust map: " + exception.Message);
        }
        return "";
    }
}
