using System.IO;
using UnityEngine;

/// <summary>
/// Tells the paint layer where the live brush result is to be written.
/// </summary>
public class TextureExportLink : MonoBehaviour
{
    public bool armed = false;
    public TextureFileFormat format = TextureFileFormat.Png;
    public bool shared = false;

    /// <summary>
    /// True when these settings were restored from a project rather than
    /// chosen by the user this session.
    /// </summary>
    public bool fromProject = false;

    /// <summary>
    /// Needs armed and both a folder and a stem; an armed link with an empty folder or stem reports
    /// no target.
    /// </summary>
    public bool HasTarget() => armed && !string.IsNullOrEmpty(folder) && !string.IsNullOrEmpty(stem);

    /// <summary>
    /// Settings from an Export PNG + FBX panel run, in the format that panel
    /// uses. Subtexture/submesh intent is held in the link's settings for the
    /// exporter to consult.
    /// </summary>
    public void Arm(string exportFolder, string exportStem, bool optAllSubmeshes, bool optMerge)
    {
        // Defaults to PNG when no format is given.
        Arm(exportFolder, exportStem, optAllSubmeshes, optMerge, TextureFileFormat.Png);
    }

    public void Arm(string exportFolder, string exportStem, bool optAllSubmeshes, bool optMerge,
                    TextureFileFormat exportFormat)
    {
        armed = true;
        // Null is stored as empty, so HasTarget afterwards reports false instead of throwing.
        folder = exportFolder == null ? "" : exportFolder;
        stem = exportStem == null ? "" : exportStem;
        allSubmeshes = optAllSubmeshes;
        merge = optMerge;
        format = exportFormat;
        // A user Arm always marks the settings as chosen this session.
        fromProject = false;
    }

    /// <summary>
    /// Restores the destination a painted project was being redirected to,
    /// and its subtexture/submesh settings. `wasLinked` false (or an empty
    /// destination) clears the link entirely.
    /// </summary>
    public void RestoreFromProject(bool wasLinked, string exportFolder, string exportStem,
                                   bool optAllSubmeshes, bool optMerge)
    {
        RestoreFromProject(wasLinked, exportFolder, exportStem, optAllSubmeshes, optMerge,
                           TextureFileFormat.Png);
    }

    public void RestoreFromProject(bool wasLinked, string exportFolder, string exportStem,
                                   bool optAllSubmeshes, bool optMerge, TextureFileFormat exportFormat)
    {
        // Always begin clean so a restore never inherits a stale link.
        Clear();
        // Clear has run, so any early return here leaves the link disarmed with empty settings.
        if (!wasLinked || string.IsNullOrEmpty(exportFolder) || string.IsNullOrEmpty(exportStem)) return;
        armed = true;
        folder = exportFolder;
        stem = exportStem;
        allSubmeshes = optAllSubmeshes;
        merge = optMerge;
        format = exportFormat;
        fromProject = true;
    }

    public void Clear()
    {
        armed = false;
        folder = "";
        stem = "";
        format = TextureFileFormat.Png;
        // shared is reset only here; Arm and RestoreFromProject never set it.
        shared = false;
        fromProject = false;
    }

    /// <summary>
    /// The next model is a new mesh, so the link no longer applies.
    /// </summary>
    public void ClearForNewSession() => Clear();

    public string TargetFileName()
    {
        if (!HasTarget()) return "";
        string ext = "." + TextureFileFormats.Extension(format);
        // A mesh-names stem produces a placeholder name, so one file name stands for many per-mesh
        // files.
        if (ExportFileNamer.IsMeshNamesStem(stem)) return "<mesh name>" + ext;
        return TextureExporter.SanitizeFilename(stem) + ext;
    }

    public string TargetFullPath()
    {
        if (!HasTarget()) return "";
        string file = TargetFileName();
        // HasTarget guarantees a non-empty folder, so this branch is not reached after it.
        if (string.IsNullOrEmpty(folder)) return file;
        // No separator is added when the folder already ends in one; e.g. "out/" and "a.png" give
        // "out/a.png", "out" gives "out" plus the platform separator plus "a.png".
        char last = folder[folder.Length - 1];
        if (last == Path.DirectorySeparatorChar || last == Path.AltDirectorySeparatorChar)
            return folder + file;
        return folder + Path.DirectorySeparatorChar + file;
    }

    /// <summary>
    /// Where the exporters write.
    /// </summary>
    public string folder = "";

    /// <summary>
    /// Chosen base name before any suffix.
    /// </summary>
    public string stem = "";

    // Per-batch intent remembered from the Export PNG + FBX panel.
    public bool allSubmeshes = true;
    public bool merge = true;
}
