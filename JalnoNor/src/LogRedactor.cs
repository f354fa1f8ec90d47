using System;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

/// Strips local paths and obvious personal data from a Player.log tail before it is shown in a shareable form or
/// uploaded. The on-disk file underneath is left exactly as Unity wrote it.
///
/// Allowed example:
///   "C:\Users\alice\Desktop\project.jalnonor" -> "project.jalnonor"
///   "/Users/alice/Desktop/project.jalnonor"  -> "project.jalnonor"
///
/// This is intentionally not a full DLP engine. It removes the common shapes (drive/UNC/POSIX paths, e-mail, IP)
/// and also replaces the current OS user name wherever it appears bare.
public static class LogRedactor
{
    public const string UserToken = "<user>";
    public const string EmailToken = "<email>";
    public const string IpToken = "<ip>";

    /// Redacts every line, then replaces the current OS user name wherever it appears bare.
    public static string Redact(string log)
    {
        if (string.IsNullOrEmpty(log))
        {
            return "";
        }
        try
        {
            StringBuilder sb = new StringBuilder(log.Length);
            // \r\n is normalised first so a stray \r does not stay at the end of every line. A
            // '\n' is added after each line, so the output always ends with a newline.
            string[] lines = log.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                sb.Append(RedactLine(lines[i]));
                sb.Append('\n');
            }
            string result = sb.ToString();

            string currentUser = CurrentUserName();
            // Names shorter than 3 characters are skipped, because replacing something like "al"
            // everywhere would damage unrelated words.
            if (!string.IsNullOrEmpty(currentUser) && currentUser.Length >= 3)
            {
                // The user name on this machine is personal data, even when it appears as a bare word.
                result = Regex.Replace(result, Regex.Escape(currentUser), UserToken, RegexOptions.IgnoreCase);
            }
            return result;
        }
        catch (Exception e)
        {
            // A redaction mistake must never throw out of an export path. Worst case sends nothing.
            Debug.LogWarning("[LogRedactor] Redaction failed; sending nothing. " + e.Message);
            return "";
        }
    }

    /// Redacts one line in a fixed order so a path is not half-rewritten before it is caught.
    public static string RedactLine(string line)
    {
        // Null is returned unchanged, not turned into "", so Redact can append it as empty.
        if (string.IsNullOrEmpty(line))
        {
            return line;
        }

        // Directory portions only; the final file/leaf name survives so the line still says WHICH file failed.

        // Windows drive path: C:\Users\alice\project.jalnonor -> project.jalnonor
        line = Regex.Replace(
            line,
            @"[A-Za-z]:\\(?:[^\\/:*?""<>|\r\n]+\\)*([^\\/:*?""<>|\r\n]*)",
            "$1");

        // UNC: \\server\share\alice\project.jalnonor -> project.jalnonor
        line = Regex.Replace(
            line,
            @"\\\\[^\\/:*?""<>|\r\n]+\\(?:[^\\/:*?""<>|\r\n]+\\)*([^\\/:*?""<>|\r\n]*)",
            "$1");

        // POSIX absolute path: /Users/alice/project.jalnonor -> project.jalnonor
        line = Regex.Replace(
            line,
            @"(?<![\w.])/(?:[^\s/:*?""<>|]+/)+([^\s/:*?""<>|]*)",
            "$1");

        // E-mail.
        line = Regex.Replace(line, @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", EmailToken);

        // IPv4.
        line = Regex.Replace(line, @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b", IpToken);

        return line;
    }

    /// The OS user name this build runs as. Tries Environment.UserName first, then falls back to the leaf of
    /// Environment.GetFolderPath(SpecialFolder.UserProfile). Returns "" if neither is available, in which case
    /// redaction still strips every path and token but cannot catch a bare user name.
    public static string CurrentUserName()
    {
        try
        {
            string byName = Environment.UserName;
            if (!string.IsNullOrEmpty(byName))
            {
                return byName;
            }
        }
        catch (Exception) { }
        try
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(profile))
            {
                // The trailing separator is trimmed first, otherwise GetFileName would return ""
                // for a path ending in one.
                string leaf = System.IO.Path.GetFileName(profile.TrimEnd(System.IO.Path.DirectorySeparatorChar));
                if (!string.IsNullOrEmpty(leaf))
                {
                    return leaf;
                }
            }
        }
        catch (Exception) { }
        return "";
    }
}
