/*
 * Rewrites an export folder's existing index.html in place. Write reads the page and escapes the
 * title and description through Escape. It then builds a block of description, Open Graph and
 * Twitter meta tags, swaps the template title line, splices the tags in through ReplaceMarkerLine,
 * and writes the page back as UTF-8 without a BOM. An empty title falls back to the template's own
 * title text, and image tags appear only when a preview file name is given.
 */
using System;
using System.IO;
using System.Text;

/// <summary>
/// Stamps an export's page: the title and the meta tags search engines and shared-link previews read,
/// including a preview image when one is given.
/// </summary>
public static class WebExportPageFile
{
    public const string IndexName = "index.html";

    /// <summary>The title line the viewer page ships with.</summary>
    public const string TemplateTitle = "<title>JalnoNor Web Export</title>";

    /// <summary>
    /// ReplaceMarkerLine replaces the whole line holding this marker with the tag block.
    /// </summary>
    public const string MetaMarker = "<!-- MP_META";

    public static void Write(string folder, string title, string description, string pageUrl,
                             string previewFile, int previewWidth, int previewHeight)
    {
        string path = Path.Combine(folder, IndexName);
        string text = File.ReadAllText(path);

        string safeTitle = Escape(string.IsNullOrEmpty(title) ? "JalnoNor Web Export" : title);
        string safeDesc = Escape(description);
        bool hasImage = !string.IsNullOrEmpty(previewFile);
        // pageUrl and previewFile are joined as they stand, so "site/x/" and "p.png" give
        // site/x/p.png, and with no pageUrl the image is the bare file name.
        string image = hasImage ? Escape(pageUrl + previewFile) : "";

        var tags = new StringBuilder();
        tags.Append("<meta name=\"description\" content=\"").Append(safeDesc).Append("\">\n");
        tags.Append("<meta property=\"og:type\" content=\"website\">\n");
        tags.Append("<meta property=\"og:title\" content=\"").Append(safeTitle).Append("\">\n");
        tags.Append("<meta property=\"og:description\" content=\"").Append(safeDesc).Append("\">\n");
        if (!string.IsNullOrEmpty(pageUrl))
            tags.Append("<meta property=\"og:url\" content=\"").Append(Escape(pageUrl)).Append("\">\n");
        if (hasImage)
        {
            tags.Append("<meta property=\"og:image\" content=\"").Append(image).Append("\">\n");
            tags.Append("<meta property=\"og:image:width\" content=\"").Append(previewWidth).Append("\">\n");
            tags.Append("<meta property=\"og:image:height\" content=\"").Append(previewHeight).Append("\">\n");
            tags.Append("<meta property=\"og:image:alt\" content=\"").Append(safeTitle).Append("\">\n");
        }
        tags.Append("<meta name=\"twitter:card\" content=\"")
            .Append(hasImage ? "summary_large_image" : "summary").Append("\">\n");
        tags.Append("<meta name=\"twitter:title\" content=\"").Append(safeTitle).Append("\">\n");
        tags.Append("<meta name=\"twitter:description\" content=\"").Append(safeDesc).Append("\">\n");
        if (hasImage)
            tags.Append("<meta name=\"twitter:image\" content=\"").Append(image).Append("\">\n");

        // Only the exact template title text is replaced; a page whose title differs keeps it but
        // still receives the tags.
        text = text.Replace(TemplateTitle, "<title>" + safeTitle + "</title>");
        text = ReplaceMarkerLine(text, tags.ToString());
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }

    /// <summary>Swap the marker line for `tags`; a page without the marker gets the tags before &lt;/head&gt;
    /// instead, and a file without either is left alone.</summary>
    private static string ReplaceMarkerLine(string html, string tags)
    {
        int at = html.IndexOf(MetaMarker, StringComparison.Ordinal);
        if (at < 0)
        {
            int head = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
            return head < 0 ? html : html.Substring(0, head) + tags + html.Substring(head);
        }
        int toEol = html.IndexOf('\n', at);
        // With no newline after the marker, Substring(html.Length) yields an empty tail, so
        // everything from the marker on is replaced.
        if (toEol < 0) toEol = html.Length - 1;
        return html.Substring(0, at) + tags + html.Substring(toEol + 1);
    }

    /// <summary>HTML-safe text for a title or description: no tags, no raw ampersands, and only plain ASCII,
    /// with everything else written as numeric character references.</summary>
    public static string Escape(string s)
    {
        if (s == null) return "";
        var sb = new StringBuilder(s.Length + 8);
        // Characters above 126 that are not surrogates become decimal references, so é becomes
        // &#233; and the output stays ASCII.
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Both quote kinds are escaped because the text lands inside double-quoted attributes;
            // control characters, newlines and tabs included, become spaces.
            if (c == '&') sb.Append("&amp;");
            else if (c == '<') sb.Append("&lt;");
            else if (c == '>') sb.Append("&gt;");
            else if (c == '"') sb.Append("&quot;");
            else if (c == '\'') sb.Append("&#39;");
            else if (c < 32) sb.Append(' ');
            else if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                // A valid surrogate pair becomes one reference to its code point, e.g. U+1F600 as
                // &#128512;, and i skips the low half.
                sb.Append("&#").Append(char.ConvertToUtf32(c, s[i + 1])).Append(';');
                i++;
            }
            else if (char.IsSurrogate(c)) sb.Append(' ');
            else if (c > 126) sb.Append("&#").Append((int)c).Append(';');
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
