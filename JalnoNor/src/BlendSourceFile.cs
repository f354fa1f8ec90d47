using System.IO;
using UnityEngine;

/// <summary>
/// Remembers which .blend scene a model was exported from, in a plain sidecar
/// file next to the model.
/// </summary>
public static class BlendSourceFile
{
    public const string SidecarExtension = ".blendsource";

    public static bool IsBlend(string path)
    {
        return !string.IsNullOrEmpty(path) && path.EndsWith(".blend", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The .blend to run Blender on: the one the analysed model points at,
    /// else the one the project was created from if it still exists, else the
    /// copy stored with the project.
    /// </summary>
    public static string Current(ModelImporter importer)
    {
        // The analysed model's source takes priority even if that file no longer exists on disk.
        if (importer != null)
        {
            string fromAnalysisPath = FromPath(importer.currentFilePath);
            if (fromAnalysisPath.Length > 0) return fromAnalysisPath;
        }

        // The original path is used only if it still exists; otherwise the stored copy is tried.
        string fromProject = FromPath(projectBlendPath);
        if (fromProject.Length > 0 && File.Exists(fromProject)) return fromProject;

        if (projectCopyPath.Length > 0 && File.Exists(projectCopyPath)) return projectCopyPath;

        // When nothing exists, this may return a path to a missing file, or "" if no source is
        // known.
        return fromProject;
    }

    /// <summary>Where the .blend originally came from, if anywhere.</summary>
    public static string OriginalPath(ModelImporter importer)
    {
        string fromAnalysisPath = FromPath(importer != null ? importer.currentFilePath : null);
        if (fromAnalysisPath.Length > 0) return fromAnalysisPath;

        return FromPath(projectBlendPath);
    }

    public static bool UsingStoredCopy(ModelImporter importer)
    {
        string current = Current(importer);
        return current.Length > 0 && projectCopyPath.Length > 0 &&
               string.Equals(Path.GetFullPath(current), Path.GetFullPath(projectCopyPath), System.StringComparison.OrdinalIgnoreCase);
    }

    public static void RememberProjectBlend(string originalPath, string storedCopyPath)
    {
        // A path that is not a .blend leaves the previous source in place, but the copy path is
        // always replaced, with null stored as "".
        if (IsBlend(originalPath)) projectBlendPath = originalPath;
        projectCopyPath = storedCopyPath ?? "";
    }

    public static string FromPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";

        // A .blend path is its own source. Any other model path is resolved through its sidecar,
        // and any read error counts as no source.
        if (IsBlend(path)) return path;

        try
        {
            string sidecar = path + SidecarExtension;
            if (File.Exists(sidecar))
            {
                string stored = File.ReadAllText(sidecar).Trim();
                // Sidecar content is accepted only if it ends in .blend, so a damaged file returns
                // "".
                if (IsBlend(stored)) return stored;
            }
        }
        catch { }

        return "";
    }

    public static void WriteSidecar(string glbPath, string blendPath)
    {
        // Write failures are ignored; the model simply has no remembered source.
        try { File.WriteAllText(glbPath + SidecarExtension, blendPath); } catch { }
    }

    /// <summary>
    /// Remembers the .blend that the given model was made from.
    /// </summary>
    public static void RememberProjectSource(string sourceModelPath)
    {
        projectBlendPath = FromPath(sourceModelPath);
    }

    public static void Clear()
    {
        projectBlendPath = "";
        projectCopyPath = "";
    }

    public static string projectBlendPath = "";
    public static string projectCopyPath = "";
}
