// The project's "show in folder": opens the system file browser at a file (selected) or folder.
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

public static class RevealInFileBrowser
{
    public static string lastError = "";

    /// <summary>Opens the file browser; false with <see cref="lastError"/> set when the path is missing or nothing could be started.</summary>
    public static bool Show(string path)
    {
        lastError = "";
        if (string.IsNullOrEmpty(path) || (!File.Exists(path) && !Directory.Exists(path)))
        {
            lastError = "Nothing to show: " + (string.IsNullOrEmpty(path) ? "no path" : path + " does not exist") + ".";
            return false;
        }
        string full = Path.GetFullPath(path);
        bool isFile = File.Exists(full);
        try
        {
            switch (Application.platform)
            {
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    Process.Start("explorer.exe", isFile ? "/select,\"" + full + "\"" : "\"" + full + "\"");
                    break;
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    Process.Start("open", isFile ? "-R \"" + full + "\"" : "\"" + full + "\"");
                    break;
                default:
                    Process.Start("xdg-open", "\"" + (isFile ? Path.GetDirectoryName(full) : full) + "\"");
                    break;
            }
            return true;
        }
        catch (Exception ex)
        {
            lastError = "Could not open the file browser: " + ex.Message;
            return false;
        }
    }
}
