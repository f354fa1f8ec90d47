using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

public static class ComfyUiJson
{
    /// <summary>
    /// Finds the first occurrence of the quoted key at or after from and returns its string value;
    /// "" for a missing key, a non-string value or an out-of-range from.
    /// </summary>
    public static string ValueOfKey(string json, string key, int from)
    {
        if (string.IsNullOrEmpty(json) || from < 0 || from >= json.Length) { return ""; }
        // Ordinal search on the quoted key, so "type" does not match inside "node_type", but a
        // matching key nested anywhere deeper still counts.
        int at = json.IndexOf("\"" + key + "\"", from, StringComparison.Ordinal);
        if (at < 0) { return ""; }
        return ReadStringAfterKey(json, at);
    }

    public static string ValueOfKey(string json, string key)
    {
        return ValueOfKey(json, key, 0);
    }

    /// <summary>
    /// Scans every "filename" after "outputs"; the first image-named entry whose type is "output"
    /// wins, otherwise the first image-named entry at all.
    /// </summary>
    public static bool FindOutputImage(string json, out string filename, out string subfolder, out string type)
    {
        filename = "";
        subfolder = "";
        type = "";
        if (string.IsNullOrEmpty(json)) { return false; }
        int outputs = json.IndexOf("\"outputs\"", StringComparison.Ordinal);
        if (outputs < 0) { return false; }
        // SaveImage is often node 8 and PreviewImage peeks in while a job runs -
        // prefer whatever is marked a real output, remember the first one as a fallback.
        string fallbackName = "";
        string fallbackFolder = "";
        string fallbackType = "";
        int image = json.IndexOf("\"filename\"", outputs, StringComparison.Ordinal);
        while (image >= 0)
        {
            string name = ReadStringAfterKey(json, image);
            // The entry is taken to end at the next closing brace, so subfolder and type are only
            // read from the same object as the filename.
            int entryEnd = json.IndexOf('}', image);
            if (entryEnd < 0) { entryEnd = json.Length; }
            string folder = ValueInRange(json, "subfolder", image, entryEnd);
            string where = ValueInRange(json, "type", image, entryEnd);
            if (name.Length > 0 && IsImageName(name))
            {
                if (where == "output")
                {
                    filename = name;
                    subfolder = folder;
                    type = where;
                    return true;
                }
                if (fallbackName.Length == 0)
                {
                    fallbackName = name;
                    fallbackFolder = folder;
                    fallbackType = where;
                }
            }
            // Skips past the 10 characters of "\"filename\"" so the same key is not found again.
            image = json.IndexOf("\"filename\"", image + 10, StringComparison.Ordinal);
        }
        if (fallbackName.Length == 0) { return false; }
        filename = fallbackName;
        subfolder = fallbackFolder;
        // A fallback with no type is reported as "output".
        type = fallbackType.Length > 0 ? fallbackType : "output";
        return true;
    }

    /// <summary>
    /// ComfyUI's own verdict once a history entry has settled: "success",
    /// "error" or "cancelled", or "" if the payload does not look like history.
    /// </summary>
    public static string HistoryStatus(string json)
    {
        return ValueOfKey(json, "status_str");
    }

    /// <summary>
    /// The exception ComfyUI attached to a settled history entry, as the text an
    /// artist would expect to see: the failing node, then the reason. Empty if
    /// nothing failed.
    /// </summary>
    public static string ExecutionError(string json)
    {
        string exception = ValueOfKey(json, "exception_message");
        string node = ValueOfKey(json, "node_type");
        // Both keys are read from the start of the payload, so with several failures the first of
        // each is used.
        if (exception.Length == 0) { return ""; }
        return node.Length > 0 ? node + ": " + exception.Trim() : exception.Trim();
    }

    /// <summary>
    /// Why the server refused a prompt outright, before any node ran. ComfyUI
    /// sends this with HTTP 400, so the client has to be told to read it.
    /// </summary>
    public static string PromptError(string json)
    {
        if (string.IsNullOrEmpty(json)) { return ""; }
        string message = ValueOfKey(json, "message");
        int nodeErrors = json.IndexOf("\"node_errors\"", StringComparison.Ordinal);
        // Prefers a details value after node_errors, falling back to the first details anywhere.
        string details = nodeErrors >= 0 ? ValueOfKey(json, "details", nodeErrors) : "";
        if (details.Length == 0) { details = ValueOfKey(json, "details"); }
        // With no message only details is returned, which may itself be "".
        if (message.Length == 0) { return details; }
        return details.Length > 0 ? message + " - " + details : message;
    }

    /// <summary>
    /// The checkpoint names ComfyUI reports as installed, read out of
    /// /object_info/CheckpointLoaderSimple's ckpt_name input. Empty when the
    /// payload does not look like that response.
    /// </summary>
    public static List<string> CheckpointNames(string json)
    {
        return ComboNames(json, "ckpt_name");
    }

    /// <summary>
    /// Reads the installed names for a combo input, accepting either the bare nested-list form or
    /// the form with an options object; anything else gives an empty list.
    /// </summary>
    public static List<string> ComboNames(string json, string inputName)
    {
        List<string> names = new List<string>();
        if (string.IsNullOrEmpty(json)) { return names; }
        int input = json.IndexOf("\"" + inputName + "\"", StringComparison.Ordinal);
        if (input < 0) { return names; }
        int after = json.IndexOf(':', input);
        if (after < 0) { return names; }
        after = SkipWs(json, after + 1);
        // The value must open with a bracket; a string or object value yields no names.
        if (after >= json.Length || json[after] != '[') { return names; }
        int first = SkipWs(json, after + 1);
        if (first < json.Length && json[first] == '[')
        {
            // "listable" form: ["name.safetensors", ...]
            return ReadStringArray(json, first);
        }
        // Full form: ["name.safetensors", {"options": ["name.safetensors", ...]}]
        int options = json.IndexOf("\"options\"", first, StringComparison.Ordinal);
        if (options < 0) { return names; }
        int bracket = json.IndexOf('[', options);
        if (bracket < 0) { return names; }
        return ReadStringArray(json, bracket);
    }

    public static double NumberOfKey(string json, string key, double fallback)
    {
        if (string.IsNullOrEmpty(json)) { return fallback; }
        int at = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
        if (at < 0) { return fallback; }
        int colon = json.IndexOf(':', at);
        if (colon < 0) { return fallback; }
        int start = SkipWs(json, colon + 1);
        int end = start;
        // Collects only number characters, so a quoted value or true/false gives the fallback;
        // "1e" fails TryParse and also falls back.
        while (end < json.Length && "-+.0123456789eE".IndexOf(json[end]) >= 0) { end++; }
        double number;
        // Invariant culture keeps "0.5" from misparsing on machines that use a comma decimal
        // separator.
        if (end > start && double.TryParse(json.Substring(start, end - start),
            NumberStyles.Float, CultureInfo.InvariantCulture, out number))
        {
            return number;
        }
        return fallback;
    }

    /// <summary>
    /// Case-insensitive, so "A.PNG" counts; other extensions such as .gif do not.
    /// </summary>
    private static bool IsImageName(string n)
    {
        string lower = n.ToLowerInvariant();
        return lower.EndsWith(".png") || lower.EndsWith(".jpg")
            || lower.EndsWith(".jpeg") || lower.EndsWith(".webp");
    }

    // ── string-scanning internals ───────────────────────────────────────────

    private static string ValueInRange(string json, string key, int from, int to)
    {
        int at = json.IndexOf("\"" + key + "\"", from, StringComparison.Ordinal);
        // A key found past the entry's end belongs to a later entry and is ignored.
        if (at < 0 || at > to) { return ""; }
        return ReadStringAfterKey(json, at);
    }

    /// <summary>Index of the first character at or after i that is not whitespace.</summary>
    private static int SkipWs(string s, int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i])) { i++; }
        return i;
    }

    /// <summary>Reads every string literal until the array's own closing bracket.</summary>
    private static List<string> ReadStringArray(string json, int bracket)
    {
        List<string> values = new List<string>();
        int i = bracket + 1;
        while (i < json.Length)
        {
            i = SkipWs(json, i);
            if (i >= json.Length) { break; }
            char c = json[i];
            if (c == ']') { break; }
            if (c == ',') { i++; continue; }
            // Stops at the first non-string element, returning what was read so far.
            if (c != '"') { break; }
            int end;
            values.Add(ReadString(json, i, out end));
            i = end;
        }
        return values;
    }

    /// <summary>Reads the string that a key points at, from after the key's quotes.</summary>
    private static string ReadStringAfterKey(string json, int keyStart)
    {
        // keyStart is the key's opening quote; this finds its closing quote, assuming the key
        // holds no escaped quotes.
        int keyEnd = json.IndexOf('"', keyStart + 1);
        if (keyEnd < 0) { return ""; }
        int colon = json.IndexOf(':', keyEnd);
        if (colon < 0) { return ""; }
        int start = SkipWs(json, colon + 1);
        if (start >= json.Length || json[start] != '"') { return ""; }
        int end;
        return ReadString(json, start, out end);
    }

    /// <summary>
    /// Reads a JSON string literal starting at its opening quote, returning the
    /// unescaped text. end is the index just past the closing quote.
    /// </summary>
    private static string ReadString(string json, int quote, out int end)
    {
        StringBuilder value = new StringBuilder(64);
        int i = quote + 1;
        while (i < json.Length)
        {
            char c = json[i];
            if (c == '\\')
            {
                i++;
                if (i >= json.Length) { break; }
                char e = json[i];
                if (e == 'n') { value.Append('\n'); }
                else if (e == 'r') { value.Append('\r'); }
                else if (e == 't') { value.Append('\t'); }
                else if (e == 'b') { value.Append('\b'); }
                else if (e == 'f') { value.Append('\f'); }
                else if (e == 'u' && i + 4 < json.Length)
                {
                    int code;
                    if (int.TryParse(json.Substring(i + 1, 4), NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture, out code))
                    {
                        value.Append((char)code);
                    }
                    i += 4;
                }
                else { value.Append(e); }
                i++;
                continue;
            }
            if (c == '"')
            {
                end = i + 1;
                return value.ToString();
            }
            value.Append(c);
            i++;
        }
        // An unterminated string returns everything to the end of the text.
        end = json.Length;
        return value.ToString();
    }
}
