using System;
using System.Globalization;
using System.Text;

/// <summary>
/// One downloaded material a project used: where it came from, who made it, and under which
/// licence.  Its text form is folded to plain ASCII so the credits file reads anywhere.
/// </summary>
public class OnlineMaterialCredit
{
    private const char NonBreakingSpace = '\u00A0';
    private const char EnDash = '\u2013';
    private const char EmDash = '\u2014';
    private const char LeftSingleQuote = '\u2018';
    private const char RightSingleQuote = '\u2019';
    private const char LeftDoubleQuote = '\u201C';
    private const char RightDoubleQuote = '\u201D';
    private const char Ellipsis = '\u2026';

    /// <summary>ASCII spellings of U+00C0 to U+00FF.</summary>
    private static readonly string[] Latin1 = new string[]
    {
        "A", "A", "A", "A", "A", "A", "AE", "C", "E", "E", "E", "E", "I", "I", "I", "I",
        "D", "N", "O", "O", "O", "O", "O", "?", "O", "U", "U", "U", "U", "Y", "Th", "ss",
        "a", "a", "a", "a", "a", "a", "ae", "c", "e", "e", "e", "e", "i", "i", "i", "i",
        "d", "n", "o", "o", "o", "o", "o", "?", "o", "u", "u", "u", "u", "y", "th", "y"
    };

    public string provider   = "";
    public string assetId    = "";
    public string title      = "";
    public string authors    = "";
    public string license    = "CC0 1.0";
    public string sourceUrl  = "";
    public string resolution = "";
    public string fetchedUtc = "";

    /// <summary>True when both credits name the same provider, asset and resolution.</summary>
    public bool SameAs(OnlineMaterialCredit other)
    {
        if (other == null)
            return false;
        return provider == other.provider && assetId == other.assetId && resolution == other.resolution;
    }

    /// <summary>Title, authors and licence on one line.</summary>
    public string OneLine()
    {
        // An untitled credit falls back to its assetId.
        string line = string.IsNullOrEmpty(title) ? assetId : title;
        if (!string.IsNullOrEmpty(authors))
            line = line + " - " + authors;
        if (!string.IsNullOrEmpty(license))
            line = line + ", " + license;
        return line;
    }

    /// <summary>The block this credit contributes to the credits file.</summary>
    public string Paragraph()
    {
        StringBuilder sb = new StringBuilder(256);
        sb.AppendLine(string.IsNullOrEmpty(title) ? assetId : title);
        sb.AppendLine("  Source:     " + provider);
        // With no authors the provider is named as author, so the line is never blank.
        sb.AppendLine("  Author:     " + (string.IsNullOrEmpty(authors) ? provider : authors));
        sb.AppendLine("  License:    " + LicenseLongName());
        sb.AppendLine("  URL:        " + sourceUrl);
        sb.AppendLine("  Resolution: " + resolution);
        return sb.ToString();
    }

    /// <summary><see cref="Paragraph"/> folded to plain ASCII.</summary>
    public string ParagraphAscii()
    {
        return Ascii(Paragraph());
    }

    /// <summary>The licence's full name; an empty licence is taken to be CC0 1.0.</summary>
    public string LicenseLongName()
    {
        if (string.IsNullOrEmpty(license) || license == "CC0 1.0")
            return "Creative Commons CC0 1.0 Universal";
        return license;
    }

    /// <summary>Today's date in UTC as yyyy-MM-dd.</summary>
    public static string TodayUtc()
    {
        return DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>Keep line breaks, tabs and printable ASCII; fold everything else.</summary>
    public static string Ascii(string s)
    {
        if (string.IsNullOrEmpty(s))
            return "";
        StringBuilder sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Characters from space to tilde, plus line breaks and tabs, pass through unchanged; a
            // name like "Café" becomes "Cafe".
            if (c == '\n' || c == '\r' || c == '\t' || (c >= ' ' && c < 127))
                sb.Append(c);
            else
                sb.Append(Fold(c));
        }
        return sb.ToString();
    }

    private static string Fold(char c)
    {
        switch (c)
        {
            case NonBreakingSpace:
                return " ";
            case EnDash:
            case EmDash:
                // Dashes become a spaced hyphen, so "A–B" reads "A - B".
                return " - ";
            case LeftSingleQuote:
            case RightSingleQuote:
                return "'";
            case LeftDoubleQuote:
            case RightDoubleQuote:
                return "\"";
            case Ellipsis:
                return "...";
        }
        // Index is c minus 192; for example U+00E9 is 233, index 41, giving "e".
        if (c >= 192 && c <= 255)
        {
            int index = c - 192;
            if (index >= 0 && index < Latin1.Length)
                return Latin1[index];
        }
        // Anything with no ASCII spelling becomes "?", so every output character is ASCII.
        return "?";
    }
}
