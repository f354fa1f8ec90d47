using System;
using System.IO;
using UnityEngine;

// Locations of the two log files Unity keeps in a standalone build:
//   Player.log      written LIVE, flushed continuously -> readable while the app runs
//   Player-prev.log the previous run's log, moved aside at startup
// Inside the Editor both are empty.
public static class PlayerLogFiles
{
    public const string LogFileName = "Player.log";
    public const string PreviousLogFileName = "Player-prev.log";

    // Absolute folder of the log files: the directory of Unity's console log path.
    // Empty inside the Editor and whenever it cannot be resolved.
    public static string LogFolder()
    {
        if (Application.isEditor)
            return "";
        try
        {
            // The folder comes from the console log path, so Player.log and Player-prev.log are
            // looked up beside it.
            string p = Application.consoleLogPath;
            if (!string.IsNullOrEmpty(p))
            {
                string dir = Path.GetDirectoryName(p);
                if (!string.IsNullOrEmpty(dir))
                    return dir;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[PlayerLogFiles] consoleLogPath unavailable: " + e.Message);
        }
        // Mirror Unity's own default location as a fallback (Windows standalone).
        try
        {
            string persistent = Application.persistentDataPath;
            if (!string.IsNullOrEmpty(persistent)
                && Application.platform == RuntimePlatform.WindowsPlayer)
                return persistent;
        }
        catch (Exception) { }
        return "";
    }

    // Full path of the live log file, or "" in the Editor.
    public static string CurrentLogPath()
    {
        string folder = LogFolder();
        return string.IsNullOrEmpty(folder)
            ? ""
            : Path.Combine(folder, LogFileName);
    }

    // Full path of the previous run's log, or "" in the Editor / when absent.
    public static string PreviousLogPath()
    {
        string folder = LogFolder();
        if (string.IsNullOrEmpty(folder))
            return "";
        string path = Path.Combine(folder, PreviousLogFileName);
        try
        {
            // File.Exists failures such as access errors are reported as absent rather than
            // thrown.
            return File.Exists(path) ? path : "";
        }
        catch (Exception)
        {
            return "";
        }
    }
}
