using System;
using System.IO;
using UnityEngine;

/// <summary>
/// A folder of images the app made itself (pasted from the clipboard, rotated photos), so they
/// can be loaded like any picked file. Files are named by time and content hash; the oldest are
/// removed once the cache holds more than maxFiles.
/// </summary>
public class ImageCacheManager : MonoBehaviour
{
    public string folderName = "ImageCache";
    public int maxFiles = 200;

    public string CacheFolder
    {
        get { return Path.Combine(Application.persistentDataPath, folderName); }
    }

    /// <summary>Writes the bytes as a new file with the given extension; returns its path, or
    /// "" when nothing could be written.</summary>
    public string SaveBytes(byte[] bytes, string extension)
    {
        if (bytes == null || bytes.Length == 0) return "";
        string ext = string.IsNullOrEmpty(extension) ? "png" : extension.TrimStart('.').ToLowerInvariant();
        try
        {
            string folder = CacheFolder;
            Directory.CreateDirectory(folder);
            string name = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Hash(bytes).ToString("x8") + "." + ext;
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, bytes);
            Trim(folder);
            return path;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[ImageCacheManager] Could not save to the cache: " + e.Message);
            return "";
        }
    }

    void Trim(string folder)
    {
        if (maxFiles <= 0) return;
        FileInfo[] files = new DirectoryInfo(folder).GetFiles();
        if (files.Length <= maxFiles) return;
        Array.Sort(files, (a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
        for (int i = 0; i < files.Length - maxFiles; i++)
        {
            try { files[i].Delete(); } catch (Exception) { }
        }
    }

    /// <summary>FNV-1a over the bytes, to tell files written in the same millisecond apart.</summary>
    static uint Hash(byte[] bytes)
    {
        uint h = 2166136261;
        for (int i = 0; i < bytes.Length; i++) h = (h ^ bytes[i]) * 16777619;
        return h;
    }
}
