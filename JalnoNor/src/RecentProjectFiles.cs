// The project's list of recently saved or opened project files.
using System.Collections.Generic;

public static class RecentProjectFiles
{
    private static readonly RecentFileList Store = new RecentFileList("smp.recent.projects", 12);

    public static List<string> List() { return Store.List(); }
    public static void Add(string path) { Store.Add(path); }
    public static void Remove(string path) { Store.Remove(path); }
}
