using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Works out which of the command-line tokens are really files to open.
///
/// Windows hands an "Open with" file over as one plain full path. Tokens that start with "-" are
/// switches, not paths, and are skipped. macOS delivers "open" requests as Apple Events, NOT as
/// command-line arguments, so there is nothing here to read from that side.
///
/// Checking that a token names a real file, which JalnoNor can open, also means stray arguments are
/// ignored rather than treated as broken requests.
/// </summary>
public static class LaunchArgsFiles
{
    /// <summary>The real command line, for a normal launch.</summary>
    /// <returns>The openable files it names.</returns>
    public static string[] Collect()
    {
        // A failure to read the command line is treated as a launch with no files.
        string[] all;
        try   { all = Environment.GetCommandLineArgs(); }
        catch (Exception) { return new string[0]; }

        return Filter(all, 1);     // [0] is the executable
    }

    /// <summary>
    /// The kept tokens, in order, with duplicates removed.
    /// 
    /// Args:
    ///     args (string[]): 
    ///         The arguments.
    ///     firstIndex (int): 
    ///         The index of the first token to look at.
    /// 
    /// Returns:
    ///     string[]: 
    ///         The full paths of the openable files.
    /// </summary>
    public static string[] Filter(string[] args, int firstIndex)
    {
        List<string> kept = new List<string>();
        if (args == null) { return kept.ToArray(); }

        // Tokens before firstIndex are skipped, so callers can pass an argument list that still
        // holds the executable.
        for (int i = firstIndex; i < args.Length; i++)
        {
            string raw = args[i];
            if (string.IsNullOrEmpty(raw)) { continue; }

            // Whitespace is trimmed before the quotes, so a padded, quoted token still loses its
            // quotes.
            string p = raw.Trim().Trim('"');        // quoted paths
            if (p.Length == 0) { continue; }

            // The URL is turned into a path before the switch test, so a file URL is never taken
            // for a switch.
            p = FromFileUrl(p);                     // some hosts hand a launch over as a file URL

            // A real file whose path starts with "-" is skipped as well.
            if (p.StartsWith("-")) { continue; }    // a switch, not a path

            // A trailing separator means a trailing-" quoting bug upstream (\" escapes the quote on Windows,
            // fusing it into the path) - and Path.GetFileName then returns "" hiding the real file.
            if (p.Length > 3 && (p.EndsWith("\\") || p.EndsWith("/"))) { p = p.TrimEnd('\\', '/'); }

            // Folders pass this test but are then rejected by IsOpenable, unless they count as
            // project paths.
            if (!File.Exists(p) && !Directory.Exists(p)) { continue; }
            if (!OSDocumentTypes.IsOpenable(p))          { continue; }

            string full;
            try   { full = Path.GetFullPath(p); }
            catch (Exception) { continue; }

            // Paths are compared after GetFullPath, so "a.png" and ".\a.png" count as one file.
            // The comparison is case-sensitive.
            if (!kept.Contains(full)) { kept.Add(full); }
        }

        return kept.ToArray();
    }

    /// <summary>
    /// A "file:///..." URL converted to a local path, and anything else left alone.
    /// 
    /// Args:
    ///     s (string): 
    ///         The s.
    /// 
    /// Returns:
    ///     string: 
    ///         The local path, or s unchanged.
    /// </summary>
    public static string FromFileUrl(string s)
    {
        // Any string that is not a valid URI comes back unchanged rather than throwing.
        if (string.IsNullOrEmpty(s)) { return s; }
        if (!s.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) { return s; }
        try { return new Uri(s).LocalPath; }
        catch (Exception) { return s; }
    }
}
