// The project's on-disk home for online-material data: the cached provider catalogues and their plain-text reads and writes.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public static class OnlineMaterialPaths
{
    /// <summary>persistentDataPath/OnlineMaterials.</summary>
    public static string RootDirectory()
    {
        return Path.Combine(Application.persistentDataPath, "OnlineMaterials");
    }

    /// <summary>The cached catalogue of one provider: RootDirectory/catalog_&lt;provider&gt;.json.</summary>
    public static string CatalogCachePath(string providerName)
    {
        StringBuilder sb = new StringBuilder();
        foreach (char c in providerName ?? "")
        {
            sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_');
        }
        return Path.Combine(RootDirectory(), "catalog_" + sb + ".json");
    }

    public static void EnsureDirectory(string dir)
    {
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    }

    /// <summary>The file's age in hours; +infinity when it does not exist.</summary>
    public static double AgeHours(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return double.PositiveInfinity;
        return (DateTime.UtcNow - File.GetLastWriteTimeUtc(path)).TotalHours;
    }

    /// <summary>The file's text, or null when it is missing or unreadable.</summary>
    public static string ReadText(string path)
    {
        try
        {
            return !string.IsNullOrEmpty(path) && File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[OnlineMaterialPaths] could not read " + path + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>Writes through a temporary file, so a failed write never leaves half a catalogue.</summary>
    public static bool WriteText(string path, string text)
    {
        try
        {
            EnsureDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text ?? "", Encoding.UTF8);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[OnlineMaterialPaths] could not write " + path + ": " + ex.Message);
            return false;
        }
    }
}
