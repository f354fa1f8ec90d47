using System;
using System.IO;

/// <summary>
/// LightWave's content folder for an object: the nearest folder above it that holds
/// Objects, Images and Scenes together (the rule ContentTreeRules uses).
/// </summary>
public static class LightwaveContentFolder
{
    public static bool IsLwo(string path)
    {
        return !string.IsNullOrEmpty(path) && string.Equals(Path.GetExtension(path), ".lwo", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The content folder the object sits in, or null when it is in none.</summary>
    public static string ContentFolderFor(string lwoPath)
    {
        ContentTreeKind kind;
        string root = ContentTreeRules.FindRoot(lwoPath, out kind);
        return kind == ContentTreeKind.LightWave ? root : null;
    }
}
