/*
 * Reduces an HTML description to short plain text in several passes. Tags that end a line become
 * line breaks, list items become dashes, and every other tag is dropped. Entities are then
 * decoded, and a character map swaps typographic dashes, quotes, ellipses, non-breaking spaces and
 * the multiplication sign for plain ASCII. Finally the lines are tidied, cut at the first closing
 * phrase and capped at maxChars.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Turns an HTML product description into short plain text: tags go, typographic characters become
/// plain ones, blank lines are dropped and the text ends before the store's closing boilerplate.
/// </summary>
public static class FabDescriptionText
{
    /// <summary>
    /// A line that begins with one of these phrases, ignoring case, ends the text; that line and
    /// everything after it are dropped.
    /// </summary>
    public static readonly string[] StopAt =
    {
        "Create high-quality 3D experiences",
        "For any questions or support regarding Quixel"
    };

    /// <summary>
    /// The upper bound on the result's length, counted after the "..." is added.
    /// </summary>
    public static int maxChars = 1200;

    public static string Clean(string html)
    {
        if (string.IsNullOrEmpty(html)) { return ""; }

        string text = html;
        // Line-ending tags become newlines before the catch-all pattern removes all remaining
        // tags; otherwise paragraphs and list items would run together on one line.
        text = Regex.Replace(text, "<\\s*br\\s*/?\\s*>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, "<\\s*/\\s*(p|div|li|h[1-6]|tr|ul|ol)\\s*>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, "<\\s*li[^>]*>", "- ", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, "<[^>]+>", "");
        // Entities are decoded after stripping, so an encoded "&lt;b&gt;" stays as visible text.
        text = WebUtility.HtmlDecode(text);

        StringBuilder plain = new StringBuilder(text.Length);
        for (int charIndex = 0; charIndex < text.Length; charIndex++)
        {
            char one = text[charIndex];
            switch (one)
            {
                // Carriage returns are dropped so that a CRLF pair leaves a single line break.
                case '\r':
                    break;
                case '\u00A0':
                    plain.Append(' ');
                    break;
                case '\u2010':
                case '\u2011':
                case '\u2012':
                case '\u2013':
                case '\u2014':
                case '\u2015':
                    plain.Append('-');
                    break;
                case '\u2018':
                case '\u2019':
                    plain.Append('\'');
                    break;
                case '\u201C':
                case '\u201D':
                    plain.Append('"');
                    break;
                case '\u2026':
                    plain.Append("...");
                    break;
                case '\u00D7':
                    plain.Append('x');
                    break;
                default:
                    plain.Append(one);
                    break;
            }
        }

        string[] lines = plain.ToString().Split(new char[] { '\n' }, StringSplitOptions.None);
        List<string> kept = new List<string>();
        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            // Runs of spaces and tabs shrink to one space. Lines that end up empty are skipped, so
            // no blank lines survive.
            string line = Regex.Replace(lines[lineIndex], "[ \\t]+", " ").Trim();
            if (line.Length == 0) { continue; }
            if (IsStop(line)) { break; }
            kept.Add(line);
        }

        string result = string.Join("\n", kept.ToArray());
        if (result.Length > maxChars)
        {
            // Example with maxChars 1200: the first 1197 characters are kept, trailing whitespace
            // is trimmed, and "..." is appended, so the result is at most 1200 characters.
            result = result.Substring(0, maxChars - 3).TrimEnd() + "...";
        }
        return result;
    }

    private static bool IsStop(string line)
    {
        for (int stopIndex = 0; stopIndex < StopAt.Length; stopIndex++)
        {
            if (line.StartsWith(StopAt[stopIndex], StringComparison.OrdinalIgnoreCase)) { return true; }
        }
        return false;
    }
}
