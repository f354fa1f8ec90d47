using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore.SFB;

/// <summary>
/// File extensions recognised as images, lowercase and without dots.
/// </summary>
public static class ImageFileExtensions
{
    public static readonly string[] All = { "png", "jpg", "jpeg", "tga", "psd", "bmp", "gif", "hdr" };

    public static readonly string[] AllDotted = Dotted();

    private static string[] Dotted()
    {
        var dotted = new string[All.Length];
        for (int i = 0; i < All.Length; i++) dotted[i] = "." + All[i];
        return dotted;
    }

    /// <summary>The extension of a path or a bare extension, lowercase, without the dot.</summary>
    public static string Normalize(string pathOrExtension)
    {
        if (string.IsNullOrEmpty(pathOrExtension)) return "";
        string s = pathOrExtension.Trim();
        int dot = s.LastIndexOf('.');
        int slash = Math.Max(s.LastIndexOf('/'), s.LastIndexOf('\\'));
        if (dot >= 0 && dot > slash) s = s.Substring(dot + 1);
        else if (slash >= 0) return "";
        return s.ToLowerInvariant();
    }

    public static bool Matches(string pathOrExtension)
    {
        if (string.IsNullOrEmpty(pathOrExtension)) return false;
        return Array.IndexOf(All, Normalize(pathOrExtension)) >= 0;
    }

    /// <summary>The image files directly in a folder, sorted by name; empty when the folder is missing.</summary>
    public static List<string> FilesIn(string folder)
    {
        var files = new List<string>();
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return files;
        try
        {
            foreach (string f in Directory.GetFiles(folder))
            {
                if (Matches(f)) files.Add(f);
            }
        }
        catch (Exception)
        {
            return files;
        }
        files.Sort(StringComparer.OrdinalIgnoreCase);
        return files;
    }

    /// <summary>File dialog filters: the images, then all files.</summary>
    public static ExtensionFilter[] Filters(string label = "Images")
    {
        return new[]
        {
            new ExtensionFilter(label, All),
            new ExtensionFilter("All Files", "*"),
        };
    }
}
