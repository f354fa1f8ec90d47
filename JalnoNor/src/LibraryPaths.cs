using System.IO;
using UnityEngine;

/// <summary>
/// Where the Personal Library keeps its files: the folder the user chose in Settings, else
/// "PersonalLibrary" under the app's data folder. Items store paths relative to it.
/// </summary>
public static class LibraryPaths
{
    public const string DefaultFolderName = "PersonalLibrary";

    public static string Root()
    {
        string chosen = UserPreferences.GetLibraryRoot();
        if (!string.IsNullOrEmpty(chosen)) return chosen;
        return Path.Combine(Application.persistentDataPath, DefaultFolderName);
    }

    /// <summary>True when a chosen folder is gone (an unplugged drive, a deleted folder); the
    /// default folder is never missing, it is made on first use.</summary>
    public static bool RootMissing()
    {
        string chosen = UserPreferences.GetLibraryRoot();
        return !string.IsNullOrEmpty(chosen) && !Directory.Exists(chosen);
    }

    /// <summary>A stored path made absolute against the root; absolute paths pass through.</summary>
    public static string Absolute(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return "";
        if (Path.IsPathRooted(stored)) return stored;
        return Path.Combine(Root(), stored.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
    }
}
