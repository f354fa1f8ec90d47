using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Finds and settles project saves that a crash left half-installed: a ".saving" archive is
/// built completely beside its destination before it replaces it, so one still lying there is a
/// whole save that never landed. Searched for in the app's data and autosave folders and the
/// last project folder.
/// </summary>
public static class InterruptedSave
{
    public const string Suffix = ".saving";

    /// <summary>The newest left-over save, or null when there is none.</summary>
    public static InterruptedSaveFind Find()
    {
        InterruptedSaveFind best = null;
        foreach (string folder in Folders())
        {
            string[] files;
            try { files = Directory.GetFiles(folder, "*" + Suffix); }
            catch (Exception) { continue; }
            foreach (string f in files)
            {
                var info = new FileInfo(f);
                if (info.Length <= 0) continue;
                if (best != null && info.LastWriteTime <= best.writtenAt) continue;
                best = new InterruptedSaveFind
                {
                    tempPath = f,
                    targetPath = f.Substring(0, f.Length - Suffix.Length),
                    writtenAt = info.LastWriteTime,
                    bytes = info.Length
                };
            }
        }
        return best;
    }

    static IEnumerable<string> Folders()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string> { Application.persistentDataPath, ProjectAutosave.AutosaveFolder(), UserPreferences.GetLastUsedFolder(4) };
        foreach (string f in list)
            if (!string.IsNullOrEmpty(f) && Directory.Exists(f) && seen.Add(Path.GetFullPath(f))) yield return f;
    }

    /// <summary>Installs the left-over save at its destination; a file already there is kept as
    /// "name.before-recovery". False with the reason when it cannot.</summary>
    public static bool Recover(InterruptedSaveFind find, out string error)
    {
        error = "";
        if (find == null || !File.Exists(find.tempPath)) { error = "The interrupted save is no longer there."; return false; }
        try
        {
            if (File.Exists(find.targetPath))
            {
                string keep = find.targetPath + ".before-recovery";
                if (File.Exists(keep)) File.Delete(keep);
                File.Move(find.targetPath, keep);
            }
            File.Move(find.tempPath, find.targetPath);
            return true;
        }
        catch (Exception e)
        {
            error = "JalnoNor could not put the save in place: " + e.Message;
            return false;
        }
    }

    public static bool Discard(InterruptedSaveFind find)
    {
        if (find == null) return false;
        try
        {
            if (File.Exists(find.tempPath)) File.Delete(find.tempPath);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
