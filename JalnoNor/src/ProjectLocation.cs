// The project's facts about a project file on disk: whether it is there, its name and when it was saved.
using System;
using System.IO;

public static class ProjectLocation
{
    public static bool Exists(string path)
    {
        return !string.IsNullOrEmpty(path) && (File.Exists(path) || Directory.Exists(path));
    }

    public static string DisplayName(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        return Path.GetFileNameWithoutExtension(path.TrimEnd('/', '\\'));
    }

    /// <summary>The last write time (local), or DateTime.MinValue when the project is missing.</summary>
    public static DateTime SavedTime(string path)
    {
        if (string.IsNullOrEmpty(path)) return DateTime.MinValue;
        if (File.Exists(path)) return File.GetLastWriteTime(path);
        if (Directory.Exists(path)) return Directory.GetLastWriteTime(path);
        return DateTime.MinValue;
    }
}
