// The project's on-disk cache of online material thumbnails: the downloaded bytes stored under a hash of their address.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// <summary>
/// One file per thumbnail address in persistentDataPath/OnlineThumbs, named by the SHA-1 of the
/// address, holding the bytes exactly as downloaded. A file that later fails to decode is
/// forgotten by the caller so it is fetched again.
/// </summary>
public class OnlineThumbnailDiskCache : MonoBehaviour
{
    public bool useDiskCache = true;
    public int diskHits, diskMisses, diskWrites;
    public string lastError = "";

    public static string Directory()
    {
        return Path.Combine(Application.persistentDataPath, "OnlineThumbs");
    }

    /// <summary>Lower-case hex SHA-1 of the UTF-8 text.</summary>
    public static string HashOf(string text)
    {
        using (SHA1 sha = SHA1.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
            return sb.ToString();
        }
    }

    public string PathFor(string url)
    {
        return Path.Combine(Directory(), HashOf(url) + ".img");
    }

    public bool Has(string url)
    {
        if (!useDiskCache || string.IsNullOrEmpty(url)) return false;
        try { return File.Exists(PathFor(url)); }
        catch { return false; }
    }

    public byte[] Read(string url)
    {
        if (!Has(url)) { diskMisses++; return null; }
        try
        {
            byte[] bytes = File.ReadAllBytes(PathFor(url));
            diskHits++;
            return bytes;
        }
        catch (Exception ex) { lastError = ex.Message; diskMisses++; return null; }
    }

    public void Write(string url, byte[] bytes)
    {
        if (!useDiskCache || string.IsNullOrEmpty(url) || bytes == null || bytes.Length == 0) return;
        try
        {
            System.IO.Directory.CreateDirectory(Directory());
            File.WriteAllBytes(PathFor(url), bytes);
            diskWrites++;
        }
        catch (Exception ex) { lastError = ex.Message; }
    }

    public void Forget(string url)
    {
        try
        {
            string p = PathFor(url);
            if (File.Exists(p)) File.Delete(p);
        }
        catch (Exception ex) { lastError = ex.Message; }
    }
}
