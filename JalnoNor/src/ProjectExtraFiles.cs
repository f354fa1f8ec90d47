// The project's helpers for the extra files that tools keep in a project's data folder (and the old sidecars beside the project file).
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Extras live flat in the project's data folder (<see cref="ProjectManager.DataDirFor"/>).
/// A folder of files is stored flat under a prefix, with sub-folders joined by '~' in the name,
/// and unpacked back into a tree. Older projects kept each extra beside the project file as
/// "&lt;project file&gt;&lt;extension&gt;".
/// </summary>
public static class ProjectExtraFiles
{
    private const char PathJoin = '~';

    /// <summary>
    /// The file to read for <paramref name="name"/>: the one in the data folder, else the legacy
    /// sidecar when that exists, else the data-folder path (which then does not exist). "" when no
    /// project file is set.
    /// </summary>
    public static string ReadPath(ProjectManager pm, string name, string legacyExtension = null)
    {
        if (pm == null || string.IsNullOrEmpty(pm.currentProjectFilePath)) return "";
        string inData = Path.Combine(pm.currentProjectDataDir, name);
        if (File.Exists(inData)) return inData;
        if (!string.IsNullOrEmpty(legacyExtension))
        {
            string legacy = pm.currentProjectFilePath + legacyExtension;
            if (File.Exists(legacy)) return legacy;
        }
        return inData;
    }

    /// <summary>Deletes the legacy sidecar file or folder "&lt;projectFile&gt;&lt;suffix&gt;" if there is one.</summary>
    public static void RemoveLegacy(string projectFile, string suffix)
    {
        if (string.IsNullOrEmpty(projectFile) || string.IsNullOrEmpty(suffix)) return;
        string path = projectFile + suffix;
        try
        {
            if (File.Exists(path)) File.Delete(path);
            else if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[ProjectExtraFiles] could not remove " + path + ": " + ex.Message);
        }
    }

    /// <summary>An empty folder under the temporary cache, made fresh for each call.</summary>
    public static string ScratchFolder(string name)
    {
        string path = Path.Combine(Application.temporaryCachePath, name);
        if (Directory.Exists(path)) Directory.Delete(path, true);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Copies every file under <paramref name="source"/> into <paramref name="dir"/> as prefix + flattened relative path. Returns the count.</summary>
    public static int FlattenInto(string source, string dir, string prefix)
    {
        if (string.IsNullOrEmpty(source) || !Directory.Exists(source) || string.IsNullOrEmpty(dir)) return 0;
        Directory.CreateDirectory(dir);
        string root = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        int count = 0;
        foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetFullPath(file).Substring(root.Length + 1)
                .Replace(Path.DirectorySeparatorChar, PathJoin).Replace(Path.AltDirectorySeparatorChar, PathJoin);
            File.Copy(file, Path.Combine(dir, prefix + rel), true);
            count++;
        }
        return count;
    }

    /// <summary>Rebuilds the tree stored by <see cref="FlattenInto"/> under <paramref name="target"/>. False when no file has the prefix.</summary>
    public static bool UnflattenFrom(string dir, string prefix, string target)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir) || string.IsNullOrEmpty(prefix)) return false;
        bool any = false;
        foreach (string file in Directory.GetFiles(dir, prefix + "*", SearchOption.TopDirectoryOnly))
        {
            string rel = Path.GetFileName(file).Substring(prefix.Length);
            if (rel.Length == 0) continue;
            string dest = Path.Combine(target, rel.Replace(PathJoin, Path.DirectorySeparatorChar));
            string parent = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            File.Copy(file, dest, true);
            any = true;
        }
        return any;
    }
}
