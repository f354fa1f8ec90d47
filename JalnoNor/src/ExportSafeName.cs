using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Export names that cannot collide with the thing being exported: a base name gets <b>_MP</b>
/// appended, optionally followed by a counter (<c>X_MP</c>, <c>X_MP (2)</c>, ...), plus helpers to
/// check whether files already exist and to find the folder a model was loaded from.
/// </summary>
public static class ExportSafeName
{
    public const string Tag = "_MP";
    public const int MaxCounter = 999;

    // Group 1 is the base; group 2 is a counter. Anchored at the end: "A_MP_B" stays "A_MP_B".
    private static readonly Regex TagAtEnd = new Regex(@"^(.*)_MP(?: \((\d+)\))?$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Strips a trailing tag (and its counter, if any) from a stem. firstCounter is the number the
    /// next candidate should use: after "_MP" or "_MP (1)" comes "_MP (2)", after "_MP (2)" comes "_MP (3)".
    /// A stem that does not end in the tag, or is nothing but the tag, is returned unchanged with firstCounter 1.
    /// </summary>
    public static void Split(string sourceStem, out string baseName, out int firstCounter)
    {
        baseName = sourceStem ?? "";
        firstCounter = 1;

        Match m = TagAtEnd.Match(baseName);
        // A stem that is only the tag, such as "_MP", leaves an empty base and is kept whole.
        if (!m.Success || m.Groups[1].Value.Length == 0) return;

        baseName = m.Groups[1].Value;
        int counter = 1;
        // A counter too large for int fails to parse and leaves 0 in counter, so firstCounter
        // becomes 2.
        if (m.Groups[2].Success) int.TryParse(m.Groups[2].Value, out counter);
        // At least 2: "X_MP (1)" and "X_MP" both continue at 2, and "X_MP (7)" continues at 8.
        firstCounter = Mathf.Max(2, counter + 1);
    }

    /// <summary>The n-th candidate: _MP for n up to 1, then _MP (2), _MP (3), ...</summary>
    public static string Candidate(string baseName, int n)
    {
        // 0 and 1 both give the bare tag: Candidate("X", 1) is "X_MP" and Candidate("X", 3) is
        // "X_MP (3)".
        return n > 1 ? baseName + Tag + " (" + n + ")" : baseName + Tag;
    }

    /// <summary>True when any of the named files is already in the folder.</summary>
    public static bool AnyExists(string folder, List<string> files)
    {
        if (string.IsNullOrEmpty(folder) || files == null) return false;
        for (int i = 0; i < files.Count; i++)
        {
            if (string.IsNullOrEmpty(files[i])) continue;
            try
            {
                if (File.Exists(Path.Combine(folder, files[i]))) return true;
            }
            catch (System.Exception) { }
        }
        return false;
    }

    /// <summary>
    /// The folder a model was loaded from, or "" when there is none or it lies inside the app's own
    /// data, cache or temporary folders.
    /// </summary>
    public static string SourceFolder(string sourcePath)
    {
        if (string.IsNullOrEmpty(sourcePath)) return "";
        string dir;
        try
        {
            // The full path makes a relative sourcePath resolve against the current directory;
            // malformed paths return "".
            dir = Path.GetDirectoryName(Path.GetFullPath(sourcePath));
        }
        catch (System.Exception) { return ""; }
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return "";

        // Never next to the app's own data.
        if (Inside(dir, Application.streamingAssetsPath)) return "";
        if (Inside(dir, Application.dataPath)) return "";
        if (Inside(dir, Application.temporaryCachePath)) return "";
        if (Inside(dir, Application.persistentDataPath)) return "";
        if (Inside(dir, Path.GetTempPath())) return "";
        return dir;
    }

    private static bool Inside(string dir, string root)
    {
        if (string.IsNullOrEmpty(root)) return false;
        try
        {
            // The trailing slash stops "/data2" from counting as inside "/data". The comparison
            // ignores case on every platform.
            string a = Path.GetFullPath(dir).Replace('\\', '/').TrimEnd('/') + "/";
            string b = Path.GetFullPath(root).Replace('\\', '/').TrimEnd('/') + "/";
            return a.StartsWith(b, System.StringComparison.OrdinalIgnoreCase);
        }
        catch (System.Exception) { return false; }
    }
}
