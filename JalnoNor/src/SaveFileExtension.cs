using System.IO;

/// <summary>
/// Normalizes save-dialog file names to a given extension, dropping a trailing "."
/// so a bare "name." comes back as "name.png".
/// </summary>
public static class SaveFileExtension
{
    /// <summary>Returns <paramref name="path"/> with a ".png" ending (replacing any trailing dot).</summary>
    public static string EnsurePng(string path) => Ensure(path, "png");

    /// <summary>Returns <paramref name="path"/> ending with <paramref name="extension"/> (no dot), replacing any trailing dot.</summary>
    public static string Ensure(string path, string extension)
    {
        // Null or empty paths come back unchanged, so a cancelled dialog stays cancelled.
        if (string.IsNullOrEmpty(path))
            return path;

        if (string.IsNullOrEmpty(extension))
            return path;

        // The extension may be given with or without a dot; "PNG" and ".png" both become ".png".
        string ext = extension.StartsWith(".") ? extension : "." + extension;
        ext = ext.ToLowerInvariant();

        string existingExt = Path.GetExtension(path);
        // The match ignores case, so "a.PNG" is kept as it is.
        if (!string.IsNullOrEmpty(existingExt) && string.Equals(existingExt, ext, System.StringComparison.OrdinalIgnoreCase))
            return path;

        // A trailing dot is dropped, so "name." gives "name.png", not "name..png".
        if (path.EndsWith("."))
            path = path.Substring(0, path.Length - 1);

        // A different existing extension is kept and the new one is appended, e.g. "a.jpg" becomes
        // "a.jpg.png".
        return path + ext;
    }
}
