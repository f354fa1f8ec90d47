using UnityEngine;
using System;
using System.IO;


/// <summary>
/// Where Screenshot shoots quick-saves: the folder of the last picture saved.
/// Adds no dialogs and no assets. The post-save hook records back the folder the user actually chose.
/// </summary>
public class ScreenshotSaveTarget : MonoBehaviour
{
    public string folder = "";
    public string extension = ".png";
    public int maxCollisionRetries = 99;

    public bool HasTarget()
    {
        // A folder that was recorded but has since been deleted counts as no target, so NextPath
        // returns "" instead of a path into a missing directory.
        return !string.IsNullOrEmpty(folder) && Directory.Exists(folder);
    }

    /// <summary>Save-on-completion, the EXACT full path of what was written: its folder becomes the
    /// quick-save target and its extension the one quick-saves are made with.</summary>
    public void RecordSavedPath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return;
        try
        {
            // A bare file name has no directory; the previous target is then kept rather than
            // cleared.
            string dir = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(dir))
                return;
            folder = dir;
            string ext = Path.GetExtension(path);
            // An extensionless path keeps the previous extension, so quick-saves never lose
            // theirs.
            if (!string.IsNullOrEmpty(ext))
                extension = ext;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[ScreenshotSaveTarget] Ignoring odd save path \"" + path + "\": " + ex.Message);
        }
    }

    public void Clear()
    {
        folder = "";
    }

    /// <summary>
    /// folder\baseName_yyyyMMdd_HHmmss.ext - the timestamp means every shot lands in a free slot on its
    /// own; the counter is only a belt for two shots inside one second. "" with no target.
    /// </summary>
    public string NextPath(string baseName)
    {
        if (!HasTarget())
            return "";
        string safe = Sanitize(baseName);
        // A name that sanitizes to nothing still yields a usable file name.
        if (string.IsNullOrEmpty(safe))
            safe = "JalnoNor";
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string path = Path.Combine(folder, safe + "_" + stamp + extension);
        if (!File.Exists(path))
            return path;
        // Numbering starts at 2, the unnumbered name counting as the first: a second shot in the
        // same second becomes Name_20240101_120000_2.png.
        for (int i = 2; i <= maxCollisionRetries; i++)
        {
            path = Path.Combine(folder, safe + "_" + stamp + "_" + i + extension);
            if (!File.Exists(path))
                return path;
        }
        // If every numbered slot is taken, this is the last one tried and will be overwritten.
        return path;   // Astronomically unlikely; overwriting is the lesser evil.
    }

    /// <summary>The quick-save folder's name, for the action's toast and the sidebar's info line.</summary>
    public string TargetLabel()
    {
        if (!HasTarget())
            return "";
        string name = new DirectoryInfo(folder).Name;
        // A drive root has an empty Name, so the full folder path is shown instead.
        return string.IsNullOrEmpty(name) ? folder : name;
    }

    private string Sanitize(string name)
    {
        if (string.IsNullOrEmpty(name))
            return "";
        char[] bad = Path.GetInvalidFileNameChars();
        // Each invalid character becomes an underscore rather than being dropped, so name length
        // and word breaks survive.
        for (int i = 0; i < bad.Length; i++)
            name = name.Replace(bad[i], '_');
        return name.Trim();
    }
}
