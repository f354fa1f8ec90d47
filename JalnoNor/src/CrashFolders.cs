using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Finds crash reports: folders under &lt;temp&gt;/&lt;company&gt;/&lt;product&gt;/Crashes/, and loose
/// *.dmp files beside the executable. Also prunes old report folders.
/// </summary>
public static class CrashFolders
{
    /// <summary>
    /// Holds the message of the latest caught exception; FindAll and Prune reset it, the other
    /// methods only set it.
    /// </summary>
    public static string lastError = "";

    public static string CrashRoot()
    {
        try
        {
            string temp = Path.GetTempPath();
            // An empty string means "no location"; callers check IsNullOrEmpty before using it.
            if (string.IsNullOrEmpty(temp)) return "";
            return Path.Combine(Path.Combine(Path.Combine(temp, Application.companyName), Application.productName), "Crashes");
        }
        catch (Exception e)
        {
            lastError = e.Message;
            return "";
        }
    }

    public static string ExecutableFolder()
    {
        try
        {
            // dataPath's parent is the folder holding the executable in a standalone player.
            var parent = Directory.GetParent(Application.dataPath);
            return parent != null ? parent.FullName : "";
        }
        catch (Exception e)
        {
            lastError = e.Message;
            return "";
        }
    }

    /// <summary>Player.log in the persistent data folder; empty when it does not exist.</summary>
    public static string PlayerLogPath()
    {
        try
        {
            string dir = Application.persistentDataPath;
            if (string.IsNullOrEmpty(dir)) return "";
            string path = Path.Combine(dir, "Player.log");
            return File.Exists(path) ? path : "";
        }
        catch (Exception e)
        {
            lastError = e.Message;
            return "";
        }
    }

    /// <summary>The newest valid report first; null when there is none.</summary>
    public static CrashReportRecord Newest()
    {
        var all = FindAll();
        return all.Count > 0 ? all[0] : null;
    }

    /// <summary>Every report found, newest first: the Crashes folder entries, and loose
    /// *.dmp files in the executable's folder.</summary>
    public static List<CrashReportRecord> FindAll()
    {
        lastError = "";

        var folders = new List<CrashReportRecord>();
        var root = CrashRoot();
        if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
        {
            string[] subs;
            try { subs = Directory.GetDirectories(root); }
            catch (Exception e) { lastError = e.Message; subs = new string[0]; }
            for (int i = 0; i < subs.Length; i++)
            {
                var record = Describe(subs[i]);
                if (record != null) folders.Add(record);
            }
        }

        var exeFolder = ExecutableFolder();
        if (!string.IsNullOrEmpty(exeFolder) && Directory.Exists(exeFolder))
        {
            string[] loose;
            try { loose = Directory.GetFiles(exeFolder, "*.dmp"); }
            catch (Exception e) { lastError = e.Message; loose = new string[0]; }
            for (int i = 0; i < loose.Length; i++)
            {
                // Each loose dump becomes its own record whose folder is the executable folder, so
                // Prune's root check never deletes it.
                var record = new CrashReportRecord();
                record.folder = exeFolder;
                try
                {
                    var info = new FileInfo(loose[i]);
                    record.whenUtc = info.LastWriteTimeUtc;
                    record.totalBytes = info.Length;
                }
                catch (Exception e) { lastError = e.Message; continue; }
                record.files.Add(loose[i]);
                folders.Add(record);
            }
        }

        // Descending by newest write time, so index 0 is the newest report.
        folders.Sort((a, b) => b.whenUtc.CompareTo(a.whenUtc));
        return folders;
    }

    /// <summary>Inspects one folder. Missing, empty or unreadable folders produce null.</summary>
    public static CrashReportRecord Describe(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return null;
            var files = Directory.GetFiles(dir, "*", SearchOption.TopDirectoryOnly);
            if (files.Length == 0) return null;

            var record = new CrashReportRecord();
            record.folder = dir;
            // A folder's time is its newest file's write time, not the folder's own timestamp.
            DateTime newest = DateTime.MinValue;
            for (int i = 0; i < files.Length; i++)
            {
                var info = new FileInfo(files[i]);
                record.files.Add(files[i]);
                record.totalBytes += info.Length;
                if (info.LastWriteTimeUtc > newest) newest = info.LastWriteTimeUtc;
            }
            record.whenUtc = newest;
            return record;
        }
        catch (Exception e)
        {
            lastError = e.Message;
            return null;
        }
    }

    /// <summary>Deletes report folders older than keepDays, then the oldest remaining while the
    /// total still exceeds capBytes. The newest report is never deleted, and deletion refuses any
    /// path outside the Crashes folder. Returns bytes freed.</summary>
    public static long Prune(int keepDays, long capBytes)
    {
        lastError = "";
        long freed = 0;
        var all = FindAll();
        // With one report or none there is nothing deletable, since the newest is always kept.
        if (all.Count <= 1) return 0;

        var root = CrashRoot();

        // Newest is index 0; it is always kept.
        var cutoff = DateTime.UtcNow.AddDays(-Math.Max(1, keepDays));
        var kept = new List<CrashReportRecord>();
        kept.Add(all[0]);
        for (int i = 1; i < all.Count; i++)
        {
            var r = all[i];
            // Only folders under the Crashes root are deleted.
            if (UnderRoot(r.folder, root) && r.whenUtc < cutoff)
            {
                // A failed delete frees nothing and the record is no longer counted toward the
                // cap.
                if (DeleteFolder(r.folder)) freed += r.totalBytes;
            }
            else kept.Add(r);
        }

        long total = 0;
        for (int i = 0; i < kept.Count; i++)
            if (UnderRoot(kept[i].folder, root)) total += kept[i].totalBytes;
        // Walks from the oldest kept report back, stopping before index 0 so the newest survives
        // even when it alone exceeds capBytes.
        for (int i = kept.Count - 1; i >= 1 && total > capBytes; i--)
        {
            var r = kept[i];
            if (UnderRoot(r.folder, root))
            {
                if (DeleteFolder(r.folder)) { freed += r.totalBytes; total -= r.totalBytes; }
            }
        }
        return freed;
    }

    /// <summary>Whether the folder lies under root. Separators are normalised and compared
    /// case-insensitively before the prefix check; an empty root holds nothing.</summary>
    static bool UnderRoot(string folder, string root)
    {
        return !string.IsNullOrEmpty(root)
            && folder.Replace('/', '\\').StartsWith(root.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase);
    }

    static bool DeleteFolder(string dir)
    {
        try
        {
            Directory.Delete(dir, true);
            return true;
        }
        catch (Exception e)
        {
            lastError = e.Message;
            return false;
        }
    }
}
