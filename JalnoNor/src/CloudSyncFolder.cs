using System;
using System.IO;

/// Detection of cloud-sync folders (OneDrive, Dropbox, Google Drive, iCloud Drive, ...),
/// for the one-time Save warning.
///
/// With "Files On-Demand" a project that has not been downloaded is a cloud-only
/// placeholder, and OPENING one then blocks while the client fetches it - which looks
/// exactly like the program hanging. So the warning steers people toward keeping the
/// project folder out of a synced folder.
public static class CloudSyncFolder
{
    // Win32 FileAttributes bits that mark a cloud placeholder.
    public const int FileAttributeRecallOnDataAccess = 0x00400000;
    public const int FileAttributeRecallOnOpen = 0x00040000;
    public const int FileAttributeOffline = 0x00001000;

    /// Whether a single file is a cloud-only placeholder.
    ///
    /// Never throws: a file that cannot even be stat-ed is reported as NOT a placeholder.
    public static bool IsPlaceholder(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            // The enum is cast to int so each placeholder bit can be masked on its own. Any one of
            // the three is enough.
            int a = (int)File.GetAttributes(path);
            return (a & FileAttributeRecallOnDataAccess) != 0
                || (a & FileAttributeRecallOnOpen) != 0
                || (a & FileAttributeOffline) != 0;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[CloudSyncFolder] Could not read attributes of '" + path + "': " + e.Message);
            return false;
        }
    }

    /// Which cloud client manages the folder containing `path`, or "" if it is not a
    /// cloud-synced folder.
    ///
    /// Detection is by PATH (and OneDrive's environment variables), not by asking the
    /// client. It reports FACTS about one folder and makes NO judgement about whether
    /// saving there causes problems.
    public static string SyncClientFor(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        string full;
        // A path that GetFullPath rejects is still checked as written.
        try { full = Path.GetFullPath(path); }
        catch (Exception) { full = path; }

        // OneDrive first, and from ENVIRONMENT VARIABLES rather than a path fragment:
        // OneDrive for Business folders sit under a tenant-named directory ("OneDrive -
        // Contoso"), which the env var covers directly.
        foreach (string env in new string[]{"OneDrive", "OneDriveConsumer", "OneDriveCommercial"})
        {
            string root = SafeEnv(env);
            // SafeEnv yields null for an unset variable, so an unset variable never matches.
            if (!string.IsNullOrEmpty(root) && StartsWithFolder(full, root)) return "OneDrive";
        }

        // Other clients by path component. Matching any component catches a project saved
        // ANYWHERE inside the client's folder, including redirected user folders.
        string[] known = new string[] { "OneDrive", "Dropbox", "Google Drive", "GoogleDrive",
            "iCloudDrive", "iCloud Drive", "Creative Cloud Files", "Box", "pCloudDrive" };
        // Splitting on both separators means a name must be a whole component: "Dropbox" matches,
        // "MyDropbox" does not. Any folder named exactly "Box" also counts.
        string[] parts = full.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
        for (int i = 0; i < parts.Length; i++)
        {
            for (int k = 0; k < known.Length; k++)
            {
                if (String.Equals(parts[i], known[k], StringComparison.OrdinalIgnoreCase))
                {
                    // Both Google spellings report as "Google Drive".
                    return known[k] == "GoogleDrive" ? "Google Drive" : known[k];
                }
            }
            // Business OneDrive tenants create "OneDrive - <org>" components.
            if (parts[i].StartsWith("OneDrive -", StringComparison.OrdinalIgnoreCase)) return "OneDrive";
        }
        return "";
    }

    /// Whether the folder containing `path` is managed by a cloud-sync client.
    public static bool IsInSyncedFolder(string path)
    {
        return !String.IsNullOrEmpty(SyncClientFor(path));
    }

    static string SafeEnv(string name)
    {
        // An unset variable comes back as null here; an exception comes back as "".
        try { return Environment.GetEnvironmentVariable(name); }
        catch (Exception) { return ""; }
    }

    /// A case-insensitive "is this path inside that folder" test that respects the path
    /// boundary, so "C:\OneDriveNot" does not match a root of "C:\OneDrive".
    static bool StartsWithFolder(string full, string root)
    {
        try { root = Path.GetFullPath(root); }
        catch (Exception) { }
        // Trailing separators are dropped so "C:\OneDrive\" and "C:\OneDrive" compare the same.
        root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.IsNullOrEmpty(root)) return false;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
        // The root folder itself counts as inside.
        if (full.Length == root.Length) return true;
        // Example: with root "C:\OneDrive", the path "C:\OneDrive\art" has '\' at index 11, so it
        // matches.
        char c = full[root.Length];
        return c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar;
    }
}
