// The project's list of recently imported mesh files.
using System.Collections.Generic;
using System.IO;

public static class RecentMeshFiles
{
    private static readonly RecentFileList Store = new RecentFileList("smp.recent.meshes", 12);

    public static List<string> List() { return Store.List(); }
    public static void Add(string path) { Store.Add(path); }
    public static void Remove(string path) { Store.Remove(path); }

    public static bool Exists(string path)
    {
        return !string.IsNullOrEmpty(path) && File.Exists(path);
    }

    /// <summary>"model.fbx  (Folder)": the file name with the folder it is in.</summary>
    public static string DisplayName(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        string folder = Path.GetFileName(Path.GetDirectoryName(path) ?? "");
        return Path.GetFileName(path) + (string.IsNullOrEmpty(folder) ? "" : "  (" + folder + ")");
    }
}
