using System;
using System.IO;

// A path in its LightWave form - forward slashes - made relative to the content folder when it lies
// inside it.
public static class LwoNeutralPath
{
    // Empty returns empty - a scene with no texture. A path inside the content folder is made relative
    // to it so a saved model reloads on another machine; when the file is outside the content folder it
    // falls back to the absolute path, and then does not travel.
    public static string For(string osPath, string lwoPath)
    {
        if (string.IsNullOrEmpty(osPath))
        {
            return "";
        }

        // If the full path cannot be resolved, the input path is used as it stands.
        string full = osPath;
        try
        {
            full = Path.GetFullPath(osPath);
        }
        catch
        {
        }

        string content = null;
        try
        {
            // If no content folder can be found, or looking it up throws, the path is written in
            // absolute form.
            content = LightwaveContentFolder.ContentFolderFor(lwoPath);
        }
        catch
        {
        }

        if (!string.IsNullOrEmpty(content))
        {
            string root = content;
            try
            {
                root = Path.GetFullPath(content);
            }
            catch
            {
            }

            // Adding one trailing separator stops a sibling folder such as "Content2" from
            // matching "Content".
            root = root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // The comparison ignores case, so a path still matches when only its case differs.
            if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                // The folders below the root are kept, so two files that share a basename in different
                // folders stay apart.
                return full.Substring(root.Length).Replace('\\', '/');
            }
        }

        return Absolute(full);
    }

    // An absolute path in LightWave's form.
    public static string Absolute(string full)
    {
        string p = full.Replace('\\', '/');
        // The check looks for a drive letter only. UNC and Unix paths pass through with only their
        // slashes changed.
        if (p.IndexOf(':') == 1)
        {
            // LightWave writes the drive without the slash after it: "C:/x/y.png" becomes "C:x/y.png".
            return p.Substring(0, 2) + p.Substring(2).TrimStart('/');
        }

        return p;
    }
}
