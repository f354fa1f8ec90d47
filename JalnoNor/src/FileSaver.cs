using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore.SFB;
using UnityEngine;

/// Save-dialog plumbing: ask the user where to write a file, and hand finished files over.
///
/// Ask() opens the blocking native Save dialog and returns the chosen path; callers write
/// to it themselves. Deliver() and DeliverFolder() are the hand-off for files staged in the
/// temporary export folder; on this platform the files are already on disk, so delivery
/// only reports success.
public static class FileSaver
{
    /// The folder staged files are written into, under the temporary cache.
    const string TempFolderName = "Export";

    /// Set once the leftover staging folder has been cleared this session.
    static bool swept;

    // ------------------------------------------------------------ saving to disk
    public static string Ask(string title, string startDirectory, string defaultName, string extension)
    {
        // extension must be non-null. Example: "png" builds the filter "PNG (*.png)".
        ExtensionFilter[] filters = {
            new ExtensionFilter(extension.ToUpperInvariant() + " (*." + extension + ")", extension)
        };
        return Ask(title, startDirectory, defaultName, filters);
    }

    /// The blocking native Save dialog. Returns the path the user chose, or null when they
    /// cancelled (or no dialog could open) - the caller must treat null as "saved nothing".
    ///
    /// startDirectory seeds the dialog; null is passed on as an empty start path.
    /// defaultName is sanitised before it is suggested.
    public static string Ask(string title, string startDirectory, string defaultName, ExtensionFilter[] filters)
    {
        string startPath = startDirectory ?? "";
        string start = SanitizeName(defaultName);

        ItemWithStream item = NativeDialogs.SaveFilePanel(title, startPath, start, filters);

        if (item == null || string.IsNullOrEmpty(item.Name)) return null;     // cancelled
        if (item.Name.Trim().Length == 0) return null;       // never let a blank name through

        return item.Name;
    }

    // --------------------------------------------------------- delivery

    /// Hands a single file over. The file is already on disk, so there is nothing more to do.
    public static void Deliver(string path)
    {
        // There is no callback, so the result is not reported anywhere.
        Deliver(new List<string> { path }, null);
    }

    /// Hands several already-staged files over together, then reports success.
    public static void Deliver(IList<string> paths, Action<bool> onDone)
    {
        // The paths are not inspected, and every call reports true.
        if (onDone != null) onDone(true);
    }

    /// Variant of the above for a single file that also reports completion.
    public static void Deliver(string path, Action<bool> onDone)
    {
        List<string> list = new List<string>();
        list.Add(path);
        Deliver(list, onDone);
    }

    /// Hands every file an export left in its staging folder over in one go.
    public static void DeliverFolder(string path)
    {
        DeliverFolder(path, null);
    }

    /// Hands every file an export left in the staging folder over together, so a
    /// multi-file export (a Wavefront OBJ is the mesh plus its .mtl sidecar) is delivered
    /// as one batch. If the path is not staged, or the folder cannot be listed, the
    /// reported path alone is delivered.
    public static void DeliverFolder(string path, Action<bool> onDone)
    {
        List<string> list = new List<string>();

        // Every file in the folder, not just `path` - exporters emit sidecars next to the
        // main file, and those land in the same staging folder.
        if (IsTemporary(path))
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    string[] files = Directory.GetFiles(dir);
                    // Sorted so the batch order does not depend on the file system's listing
                    // order; for example, "model.mtl" comes before "model.obj".
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    list.AddRange(files);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[FileSaver] Could not list the export folder: " + e.Message);
            }
        }

        // An empty folder, a listing failure or a path outside staging all fall back to the
        // reported path.
        if (list.Count == 0) list.Add(path);

        Deliver(list, onDone);
    }

    /// True when the path is inside the temporary staging folder.
    public static bool IsTemporary(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        string root = TempRoot();
        if (string.IsNullOrEmpty(root)) return false;

        string full;
        // A path that GetFullPath rejects is treated as not staged.
        try { full = Path.GetFullPath(path); }
        catch { return false; }

        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    // -------------------------------------------------------------------- misc

    /// Strips the staging folder off a path so a failure message names the file instead of
    /// dumping the whole staging path at the user. Other paths come back unchanged.
    public static string DisplayName(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        // Example: a staged file comes back as just its file name, such as "model.obj".
        return IsTemporary(path) ? Path.GetFileName(path) : path;
    }

    /// Always true: a save goes straight to disk, so chosen locations can be remembered.
    public static bool CanRememberLocations
    {
        get
        {
            return true;
        }
    }

    /// Strips characters that would make the dialog reject the suggested file name.
    public static string SanitizeName(string name)
    {
        // A null or empty name falls back to "Export"; otherwise surrounding whitespace is
        // trimmed.
        string fallback = string.IsNullOrEmpty(name) ? TempFolderName : name.Trim();

        char[] invalid = Path.GetInvalidFileNameChars();
        char[] chars = fallback.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            // Slashes are replaced on every platform, even where GetInvalidFileNameChars does not
            // list them. Example: "a/b" becomes "a_b".
            if (Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == '/' || chars[i] == '\\')
            {
                chars[i] = '_';
            }
        }

        string result = new string(chars);
        // A whitespace-only name trims to empty here and also ends up as "Export".
        return result.Length == 0 ? TempFolderName : result;
    }

    static string FirstExtension(ExtensionFilter[] filters)
    {
        if (filters == null) return "";
        for (int i = 0; i < filters.Length; i++)
        {
            if (filters[i].Extensions == null) continue;
            for (int j = 0; j < filters[i].Extensions.Length; j++)
            {
                string e = filters[i].Extensions[j];
                if (!string.IsNullOrEmpty(e) && e != "*") return e.TrimStart('.');
            }
        }
        return "";
    }

    /// The staging root itself (never a per-call folder).
    static string TempRoot()
    {
        // Returns null when the cache path cannot be resolved. IsTemporary then treats every path
        // as not staged.
        try { return Path.GetFullPath(Path.Combine(Application.temporaryCachePath, TempFolderName)); }
        catch { return null; }
    }

    /// A fresh subfolder per call so concurrent exports cannot clobber each other. The
    /// whole staging root is wiped once per session before the first one is made.
    static string FreshTempFolder()
    {
        string root = TempRoot();
        if (root == null) return null;

        try
        {
            if (!swept)
            {
                swept = true;
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }

            string folder = Path.Combine(root, DateTime.Now.Ticks.ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }
        catch (Exception e)
        {
            Debug.LogError("[FileSaver] Could not create an export folder in the cache: " + e.Message);
            return null;
        }
    }
}
