using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The one place that decides which folder a dialog opens in and where a model or
/// texture lands on the way out.
///
/// The order is fixed, for import and export alike: the content directory first, then
/// the folder set for this purpose, then the project detected from the loaded model,
/// and the last used folder as the final fallback.
/// </summary>
public static class FolderRouter
{
    /// The folder to open a file dialog in for this purpose.
    /// "" means the dialog is left to the OS last location.
    public static string Start(FolderPurpose purpose)
    {
        // The content directory outranks every other choice, so a set content tree keeps dialogs
        // inside it even after the user browsed elsewhere.
        string fromTree = ContentDirectoryFolder(purpose);
        if (!string.IsNullOrEmpty(fromTree)) return fromTree;
        string explicitFolder = AsFolder(ExplicitDefault(purpose));
        if (!string.IsNullOrEmpty(explicitFolder)) return explicitFolder;
        string detected = DetectedFolder(purpose);
        if (!string.IsNullOrEmpty(detected)) return detected;
        return AsFolder(LastUsed(purpose));
    }

    /// The same, with a preferred folder tried before the last used one.
    public static string StartOr(FolderPurpose purpose, string preferred)
    {
        string fromTree = ContentDirectoryFolder(purpose);
        if (!string.IsNullOrEmpty(fromTree)) return fromTree;
        string explicitFolder = AsFolder(ExplicitDefault(purpose));
        if (!string.IsNullOrEmpty(explicitFolder)) return explicitFolder;
        string detected = DetectedFolder(purpose);
        if (!string.IsNullOrEmpty(detected)) return detected;
        // The preferred folder sits below the detected project and above the last used one; a file
        // path here resolves to its folder.
        string asked = AsFolder(preferred);
        if (!string.IsNullOrEmpty(asked)) return asked;
        return AsFolder(LastUsed(purpose));
    }

    /// The folder a model or texture should be written to regardless of what directory
    /// the asking dialog opens in. Returning "" means the export
    /// is free to use whatever its own save dialog gives it.
    public static string Stated(FolderPurpose purpose)
    {
        // Only the two user stated sources count here; detected and last used folders are left to
        // the save dialog.
        string fromTree = ContentDirectoryFolder(purpose);
        if (!string.IsNullOrEmpty(fromTree)) return fromTree;
        return AsFolder(ExplicitDefault(purpose));
    }

    /// Remembers where a picked file came from so the next dialog answers "last used"
    /// correctly. Passing a file path or a folder both work.
    public static void RecordUse(FolderPurpose purpose, string chosenPathOrFolder)
    {
        string folder = AsFolder(chosenPathOrFolder);
        // A pick whose folder no longer exists is not recorded, so "last used" is never replaced
        // by a dead path.
        if (string.IsNullOrEmpty(folder)) return;
        UserPreferences.SaveLastUsedFolder((int)purpose, folder);
    }

    /// A sentence to go in a tooltip saying why this dialog is open where it is.
    public static string ExplainStart(FolderPurpose purpose)
    {
        // Tests run in the same order as Start, so the explanation names the source Start actually
        // used.
        if (!string.IsNullOrEmpty(ContentDirectoryFolder(purpose))) return "Default content directory";
        if (!string.IsNullOrEmpty(AsFolder(ExplicitDefault(purpose)))) return "Default folder setting";
        if (!string.IsNullOrEmpty(DetectedFolder(purpose)))
        {
            ContentTreeDetector detector = ContentTreeDetector.Instance();
            // With no detector instance, the text says "content" instead of a package name.
            string tree = detector == null ? "content" : ContentTreeRules.DisplayName(detector.kind);
            return "Detected " + tree + " project of the loaded model";
        }
        if (!string.IsNullOrEmpty(AsFolder(LastUsed(purpose)))) return "Last used";
        return "OS last location";
    }

    static string ContentDirectoryFolder(FolderPurpose purpose)
    {
        // The content directory counts only if it is itself a recognised tree root; a plain folder
        // here is ignored and the next source is tried.
        string root = UserPreferences.GetContentDirectory();
        if (string.IsNullOrEmpty(root)) return "";
        ContentTreeKind kind = ContentTreeRules.KindAt(root);
        if (kind == ContentTreeKind.None) return "";
        return ContentTreeRules.Subfolder(root, kind, purpose);
    }

    //A folder the user stated rather than left on auto, one per purpose because one value
    //cannot serve all of these at once.
    static string ExplicitDefault(FolderPurpose purpose)
    {
        if (purpose == FolderPurpose.ImportModel)    return UserPreferences.GetModelsFolder();
        if (purpose == FolderPurpose.ImportTexture)  return UserPreferences.GetTexturesFolder();
        if (purpose == FolderPurpose.ExportModel)    return UserPreferences.GetExportModelsFolder();
        if (purpose == FolderPurpose.ExportTexture)  return UserPreferences.GetExportTexturesFolder();
        if (purpose == FolderPurpose.Project)        return UserPreferences.GetProjectFolder();
        return "";
    }

    static string DetectedFolder(FolderPurpose purpose)
    {
        return ContentTreeDetector.Detected(purpose);
    }

    static string LastUsed(FolderPurpose purpose)
    {
        return UserPreferences.GetLastUsedFolder((int)purpose);
    }

    /// Accepts either a file path or a folder, since both arrive here.
    public static string AsFolder(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        try
        {
            // A missing file whose parent folder exists still yields that folder, so a typed save
            // name routes correctly; a path with neither yields "".
            if (Directory.Exists(path)) return path;
            if (File.Exists(path))      return Path.GetDirectoryName(path);
            string parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent)) return parent;
        }
        catch (Exception) { }
        return "";
    }
}
