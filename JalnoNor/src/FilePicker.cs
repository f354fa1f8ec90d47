using System;
using System.Collections.Generic;
using TriLibCore.SFB;

/// Single entry point for every in-app file dialog. Always the blocking native panel,
/// driven through NativeDialogs.
public static class FilePicker
{
    /// Runs the blocking panel synchronously and hands back zero or more paths.
    /// `multiselect` only has an effect on the Open variant.
    public static void Open(string title, string startDirectory,
                            ExtensionFilter[] extensions, bool multiselect, Action<List<string>> onPicked)
    {
        // With no callback the dialog is never shown.
        if (onPicked == null) return;

        string startPath = startDirectory ?? "";
        IList<ItemWithStream> items =
            NativeDialogs.OpenFilePanel(title, startPath, extensions, multiselect);

        // The callback always runs, with an empty list when nothing usable was picked.
        onPicked(ToPaths(items));
    }

    /// True when every extension in the filter list is a still IMAGE (`*.png`, `*.jpg`,
    /// ...) and there is at least one.
    public static bool IsImageOnly(ExtensionFilter[] extensions)
    {
        // No filter at all is NOT image-only: a filterless import may be for 3D meshes,
        // which a preview cannot show.
        if (extensions == null || extensions.Length == 0) return false;

        // Counting the accepted extensions keeps a filter list holding only blanks or "*" from
        // passing as image-only.
        int imageExtensions = 0;
        for (int i = 0; i < extensions.Length; i++)
        {
            string[] list = extensions[i].Extensions;
            if (list == null) continue;

            for (int j = 0; j < list.Length; j++)
            {
                // Skip blanks and the "all files" wildcard before consulting the image
                // extension registry.
                string ext = list[j] == null ? "" : list[j].Trim();
                if (ext.Length == 0 || ext == "*") continue;

                // One non-image extension anywhere rejects the whole list.
                if (!ImageFileExtensions.Matches(ext)) return false;   // a video/model/world = no
                imageExtensions++;
            }
        }

        return imageExtensions > 0;
    }

    /// Maps the library's picked items to plain paths, skipping empty and blank names.
    public static List<string> ToPaths(IList<ItemWithStream> items)
    {
        List<string> paths = new List<string>();
        if (items == null) return paths;

        for (int i = 0; i < items.Count; i++)
        {
            if (items[i] == null) continue;
            string path = items[i].Name;
            // Whitespace-only names are skipped, and kept names are added untrimmed.
            if (!string.IsNullOrEmpty(path) && path.Trim().Length > 0)
            {
                paths.Add(path);
            }
        }
        return paths;
    }
}
