using System.Text;

/// <summary>
/// Names for materials and for files.
///
/// newmtl and usemtl keep spaces. A file base name has to be one token, so it holds no whitespace.
/// </summary>
public static class ObjNameSanitizer
{
    /// <summary>
    /// A name for newmtl and usemtl. Tabs and line breaks become spaces, other control characters are
    /// dropped and the result is trimmed. Empty names get the fallback, or "material" without one.
    /// </summary>
    public static string MaterialName(string raw, string fallback)
    {
        string name = raw;
        if (!string.IsNullOrEmpty(name))
        {
            StringBuilder cleaned = new StringBuilder(name.Length);
            for (int charIndex = 0; charIndex < name.Length; charIndex++)
            {
                char one = name[charIndex];
                // A line break inside a name would end the newmtl line early, so whitespace
                // controls become spaces.
                if (one == '\r' || one == '\n' || one == '\t') { cleaned.Append(' '); continue; }
                if (one < ' ') { continue; }
                cleaned.Append(one);
            }
            // After trimming, a name made only of control characters and spaces is empty and gets
            // the fallback.
            name = cleaned.ToString().Trim();
        }
        if (string.IsNullOrEmpty(name))
        {
            name = string.IsNullOrEmpty(fallback) ? "material" : fallback;
        }
        return name;
    }

    /// <summary>
    /// Part of a file name. Spaces, tabs and line breaks become underscores, other control characters
    /// are dropped, and leading or trailing underscores go.
    /// </summary>
    public static string FileBase(string raw)
    {
        if (string.IsNullOrEmpty(raw)) { return "material"; }
        StringBuilder cleaned = new StringBuilder(raw.Length);
        for (int charIndex = 0; charIndex < raw.Length; charIndex++)
        {
            char one = raw[charIndex];
            // Example: " My Mat\t" gives "_My_Mat_", which the trim turns into "My_Mat".
            if (one == ' ' || one == '\t' || one == '\r' || one == '\n') { cleaned.Append('_'); continue; }
            if (one < ' ') { continue; }                 // control characters
            cleaned.Append(one);
        }
        // The trim also removes underscores that were in the input. "__" therefore ends as
        // "material".
        string result = cleaned.ToString().Trim('_');
        return string.IsNullOrEmpty(result) ? "material" : result;
    }
}
