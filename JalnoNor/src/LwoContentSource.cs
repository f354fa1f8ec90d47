using UnityEngine;

/// <summary>
/// Which Lightwave model the content announcement applies to: first any .lwo
/// the current importer holds, then the last .lwo a project import was
/// started from.
/// </summary>
public static class LwoContentSource
{
    /// <summary>Last .lwo a project import was started from; cleared when a
    /// new model load completes.</summary>
    public static string projectLwoPath = "";

    /// <summary>The Lightwave model to announce for, or "" when there is none.</summary>
    public static string Current()
    {
        ModelImporter importer = ImageDialogFolder.CurrentModelImporter();
        if (importer != null && LightwaveContentFolder.IsLwo(importer.currentFilePath))
            return importer.currentFilePath;
        if (LightwaveContentFolder.IsLwo(projectLwoPath))
            return projectLwoPath;
        return "";
    }

    /// <summary>Remember a project's Lightwave source, or forget it when the
    /// source is not a .lwo.</summary>
    public static void RememberProjectSource(string sourceModelPath)
    {
        projectLwoPath = LightwaveContentFolder.IsLwo(sourceModelPath) ? sourceModelPath : "";
    }

    public static void Clear()
    {
        projectLwoPath = "";
    }
}
