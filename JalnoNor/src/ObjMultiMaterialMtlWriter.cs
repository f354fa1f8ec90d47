// The project's material library for a multi-material OBJ: one material per surface, each pointing at its own albedo PNG.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Writes "&lt;obj&gt;.mtl" beside the OBJ with one material per surface, each with a white
/// albedo "&lt;obj&gt;_&lt;material&gt;_albedo.png" (so the file opens textured everywhere) that
/// <see cref="WriteAlbedo"/> later replaces with the painted result.
/// </summary>
public static class ObjMultiMaterialMtlWriter
{
    private const string LogPrefix = "[ObjMultiMaterialMtlWriter]";

    /// <summary>
    /// The three out lists run parallel to surfaceNames, index by index; on failure they keep only
    /// the materials handled before it, and false comes back for a missing path or name list.
    /// </summary>
    public static bool WriteBlankLibrary(string objPath, List<string> surfaceNames, List<int> resolutions,
        out string mtlFileName, out List<string> materialNames, out List<string> albedoPaths)
    {
        mtlFileName = null;
        materialNames = new List<string>();
        albedoPaths = new List<string>();
        if (string.IsNullOrEmpty(objPath) || surfaceNames == null) return false;
        string dir = Path.GetDirectoryName(objPath);
        // A bare file name has no directory part, so the files go to the working directory.
        if (string.IsNullOrEmpty(dir)) dir = Directory.GetCurrentDirectory();
        string objBase = Path.GetFileNameWithoutExtension(objPath);
        string fileBase = ObjNameSanitizer.FileBase(objBase);
        mtlFileName = fileBase + ".mtl";
        HashSet<string> used = new HashSet<string>();
        StringBuilder mtl = new StringBuilder(256 * surfaceNames.Count);
        mtl.Append("# JalnoNor materials (").Append(surfaceNames.Count).Append(")\n");
        try
        {
            for (int i = 0; i < surfaceNames.Count; i++)
            {
                string name = ObjNameSanitizer.MaterialName(surfaceNames[i], "Surface" + (i + 1));
                string unique = name;
                // Duplicate sanitised names take suffixes from 2: two surfaces named Wood become
                // Wood and Wood_2.
                for (int k = 2; !used.Add(unique); k++) unique = name + "_" + k;
                string texFile = fileBase + "_" + ObjNameSanitizer.FileBase(unique) + "_albedo.png";
                string texPath = Path.Combine(dir, texFile);
                // A surface without a resolution entry gets 1024.
                int res = resolutions != null && i < resolutions.Count ? resolutions[i] : 1024;
                // Errors while writing a texture arrive as exceptions, caught below, logged and
                // turned into false; the .mtl itself is written only after every PNG.
                if (!WriteWhite(texPath, res)) return false;
                mtl.Append("\nnewmtl ").Append(unique).Append('\n');
                // Black ambient, white diffuse, fully opaque, illumination model 1 with no
                // specular term, so the albedo map alone sets the colour.
                mtl.Append("Ka 0 0 0\nKd 1 1 1\nd 1\nillum 1\n");
                mtl.Append("map_Kd ").Append(texFile).Append('\n');
                materialNames.Add(unique);
                albedoPaths.Add(texPath);
            }
            File.WriteAllText(Path.Combine(dir, mtlFileName), mtl.ToString());
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError(LogPrefix + " Failed to write the materials for '" + objPath + "': " + ex.Message);
            return false;
        }
    }

    /// <summary>Overwrites one surface's albedo PNG with <paramref name="tex"/>; false for no path or no texture.</summary>
    public static bool WriteAlbedo(string albedoPath, Texture2D tex)
    {
        if (string.IsNullOrEmpty(albedoPath) || tex == null) return false;
        try
        {
            // EncodeToPNG needs a readable texture; any failure is logged and gives false.
            File.WriteAllBytes(albedoPath, tex.EncodeToPNG());
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError(LogPrefix + " Failed to write '" + albedoPath + "': " + ex.Message);
            return false;
        }
    }

    private static bool WriteWhite(string path, int resolution)
    {
        // Zero or less means 1024, and the result is clamped to 256..4096: 100 becomes 256, 8192
        // becomes 4096.
        int res = Mathf.Clamp(resolution > 0 ? resolution : 1024, 256, 4096);
        Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
        try
        {
            Color32[] px = new Color32[res * res];
            Color32 white = new Color32(255, 255, 255, 255);
            for (int i = 0; i < px.Length; i++) px[i] = white;
            tex.SetPixels32(px);
            tex.Apply(false, false);
            File.WriteAllBytes(path, tex.EncodeToPNG());
            return true;
        }
        finally
        {
            // Destroying in finally releases the temporary texture even when encoding or the file
            // write throws.
            UnityEngine.Object.Destroy(tex);
        }
    }
}
