/*
 * Stores thumbnails as PNG files under persistentDataPath/LibraryThumbs, the same folder the
 * start-row file uses, with one file per key named by a hash of version and key. Changing version
 * therefore leaves earlier files unreachable. Read decodes through ImageFileLoader and deletes
 * files that fail to decode, while Write encodes and saves; the counters tally hits, misses and
 * writes, and lastError keeps the latest exception message.
 */
using System;
using System.IO;
using UnityEngine;

// ====================================================================
// Unified Library — downloaded thumbnail disk cache.
//
// Thumbnails are stored as PNG files in persistentDataPath, named by a hash of the
// cache version and the thumbnail key, so a version bump invalidates them all.
// ====================================================================

public class UnifiedLibraryThumbDisk : MonoBehaviour
{
    public bool useDiskCache = true;
    public string version = "2";

    public int diskHits;
    public int diskMisses;
    public int diskWrites;
    public string lastError = "";

    public static string Directory()
    {
        return Path.Combine(Application.persistentDataPath, "LibraryThumbs");
    }
    public string PathFor(string key)
    {
        // The "|" separates the version from the key before hashing.
        return Path.Combine(Directory(),
            OnlineThumbnailDiskCache.HashOf(version + "|" + key) + ".png");
    }

    public bool Has(string key)
    {
        if (!useDiskCache || string.IsNullOrEmpty(key)) return false;
        try { return File.Exists(PathFor(key)); }
        catch { return false; }
    }

    public Texture2D Read(string key)
    {
        // A disabled cache or an empty key counts as a miss, just like an absent file.
        if (!Has(key)) { diskMisses++; return null; }
        try
        {
            Texture2D t = ImageFileLoader.LoadFromBytes(File.ReadAllBytes(PathFor(key)),
                                                        "thumb.png", false, false);
            // A file that does not decode is deleted so it is not read again.
            if (t == null) { Forget(key); diskMisses++; return null; }
            diskHits++;
            return t;
        }
        catch (Exception ex) { lastError = ex.Message; diskMisses++; return null; }
    }

    public void Write(string key, Texture2D tex)
    {
        if (!useDiskCache || string.IsNullOrEmpty(key) || tex == null) return;
        try
        {
            byte[] png = tex.EncodeToPNG();
            // If encoding yields no bytes, nothing is written and no error is recorded.
            if (png == null || png.Length == 0) return;

            System.IO.Directory.CreateDirectory(Directory());
            File.WriteAllBytes(PathFor(key), png);
            diskWrites++;
        }
        catch (Exception ex)
        {
            lastError = ex.Message;
        }
    }

    public void Forget(string key)
    {
        try
        {
            string p = PathFor(key);
            if (File.Exists(p)) File.Delete(p);
        }
        catch (Exception ex) { lastError = ex.Message; }
    }
}
