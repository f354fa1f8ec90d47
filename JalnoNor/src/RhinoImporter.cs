using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

// Imports Rhinoceros .3dm files.
//
// The file is parsed into a RhinoDocument, converted into the neutral polygon document and built
// through PolygonDocumentImporter.Build, like the other polygon importers.
//
// What comes across: meshes of Mesh objects, and the saved render meshes of Breps and extrusions,
// plus layers and materials. Surfaces without a saved render mesh, SubDs and other geometry are
// counted as skipped and reported.
// Texture file paths on materials are only recorded and logged.
public static class RhinoImporter
{
    const string LogPrefix = "[RhinoImporter]";

    // Texture paths found while loading, one line per texture, for the import log.
    public static string lastTextureReport = "";

    // Loads a .3dm and returns a built, paintable model, or null with error set.
    public static GameObject Load(string filePath, out string error)
    {
        error = null;
        var total = Stopwatch.StartNew();

        RhinoDocument rhino;
        LwoDocument lwo;
        double parseMs;
        try
        {
            long parseStart = Stopwatch.GetTimestamp();
            // Parse and convert share one try so any format error becomes the returned error text
            // instead of an exception.
            rhino = RhinoParser.Parse(File.ReadAllBytes(filePath));
            rhino.name = Path.GetFileNameWithoutExtension(filePath);
            // Objects without a readable mesh never reach this list, so zero here means nothing
            // paintable, not an empty file.
            if (rhino.objects.Count == 0)
            {
                error = NothingMessage(rhino);
                return null;
            }
            lwo = RhinoDocumentConverter.Convert(rhino);
            // Parse time covers conversion too; the build is timed separately below.
            parseMs = (Stopwatch.GetTimestamp() - parseStart) * 1000.0 / Stopwatch.Frequency;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
        // Runs only after a successful parse, so lastTextureReport keeps the previous file's text
        // when parsing throws.
        ReportTextures(rhino);

        long buildStart = Stopwatch.GetTimestamp();
        // The build gets a null transform argument and false; its own error text is kept unless
        // the document had no layers at all.
        var go = PolygonDocumentImporter.Build(lwo, filePath, false, LogPrefix, null, out error);
        if (go == null)
        {
            // With no layers the builder's error says little, so the user gets the same guidance
            // as for an empty object table.
            if (lwo.layers.Count == 0)
            {
                error = NothingMessage(rhino);
            }
            return null;
        }
        double sceneMs = (Stopwatch.GetTimestamp() - buildStart) * 1000.0 / Stopwatch.Frequency;
        if (LoadProfiler.Instance != null)
        {
            LoadProfiler.Instance.format += " [3DM managed]";
            // Milliseconds are truncated, not rounded, when stored as long.
            LoadProfiler.Instance.importParseMs = (long)parseMs;
            LoadProfiler.Instance.importSceneMs = (long)sceneMs;
        }

        total.Stop();
        Debug.Log(LogPrefix + " Imported Rhino " + VersionName(rhino.version) + " file in "
            + total.ElapsedMilliseconds + " ms: " + filePath);
        return go;
    }

    // The text shown when a file yields nothing to paint. Surface-only holdouts get the re-save
    // instructions, everything else names the geometry the file does hold.
    static string NothingMessage(RhinoDocument rhino)
    {
        bool holdouts = false;
        foreach (string key in rhino.skipped.Keys)
        {
            // Matches the suffix the parser appends to Brep and extrusion kinds, so both texts
            // must change together.
            if (key.Contains("without saved render mesh"))
            {
                holdouts = true;
            }
        }
        if (holdouts)
        {
            return "This Rhino file was saved without render meshes (\"Save small\"), so its surfaces have "
                + "no polygons to paint. In Rhino: File > Save As, untick Save small (or run Mesh on the "
                + "objects and save), then import again.";
        }
        // Nothing skipped and no objects means the object table was empty or absent.
        if (rhino.skipped.Count == 0)
        {
            return "This Rhino file has no objects.";
        }
        return "This Rhino file has no meshes or meshed surfaces to paint (it holds " + Describe(rhino.skipped)
            + "). In Rhino, convert SubDs with ToNURBS or Mesh, explode blocks, and save with render meshes.";
    }

    /// <summary>
    /// Joins counts as "3 curve, 1 SubD ..." in dictionary enumeration order.
    /// </summary>
    static string Describe(Dictionary<string, int> skipped)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var kv in skipped)
        {
            if (sb.Length > 0)
            {
                sb.Append(", ");
            }
            sb.Append(kv.Value).Append(' ').Append(kv.Key);
        }
        return sb.ToString();
    }

    static void ReportTextures(RhinoDocument rhino)
    {
        var sb = new System.Text.StringBuilder();
        // One line per texture path; a material naming no textures adds nothing, and an empty
        // report logs nothing.
        for (int i = 0; i < rhino.materials.Count; i++)
        {
            RhinoMaterial m = rhino.materials[i];
            for (int j = 0; j < m.textureFiles.Count; j++)
            {
                sb.Append(m.name).Append(": ").Append(m.textureFiles[j]).Append('\n');
            }
        }
        lastTextureReport = sb.ToString();
        if (lastTextureReport.Length > 0)
        {
            Debug.Log(LogPrefix + " Materials reference textures (not applied; paint or import them as images):\n"
                + lastTextureReport);
        }
    }

    // The Rhino version as users expect to see it ("8"); versions from 50 on store major version * 10.
    public static string VersionName(int version)
    {
        // Example: 70 gives "7", 60 gives "6"; values below 50 such as 4 are shown unchanged.
        return version >= 50 ? (version / 10).ToString() : version.ToString();
    }
}
