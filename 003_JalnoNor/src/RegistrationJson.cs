// The project's reader and writer for the small flat JSON objects of string values kept in its settings files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// One JSON object whose values are strings (numbers, true/false and null are kept as their
/// text). Nested objects and arrays are skipped. Anything unreadable yields an empty map.
/// </summary>
public static class RegistrationJson
{
    public static Dictionary<string, string> Parse(string json)
    {
        Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(json)) return map;
        int i = 0;
        try
        {
            Skip(json, ref i);
            if (i >= json.Length || json[i] != '{') return map;
            i++;
            while (true)
            {
                Skip(json, ref i);
                if (i >= json.Length) break;
                if (json[i] == '}') break;
                if (json[i] == ',') { i++; continue; }
                string key = ReadString(json, ref i);
                Skip(json, ref i);
                if (i >= json.Length || json[i] != ':') break;
                i++;
                Skip(json, ref i);
                if (i >= json.Length) break;
                char c = json[i];
                if (c == '"') map[key] = ReadString(json, ref i);
                else if (c == '{' || c == '[') SkipNested(json, ref i);
                else
                {
                    int start = i;
                    while (i < json.Length && json[i] != ',' && json[i] != '}' && !char.IsWhiteSpace(json[i])) i++;
                    string bare = json.Substring(start, i - start);
                    if (bare != "null") map[key] = bare;
                }
            }
        }
        catch (Exception)
        {
            map.Clear();
        }
        return map;
    }

    public static string Write(Dictionary<string, string> map)
    {
        StringBuilder sb = new StringBuilder("{\n");
        bool first = true;
        if (map != null)
        {
            foreach (KeyValuePair<string, string> kv in map)
            {
                if (!first) sb.Append(",\n");
                first = false;
                sb.Append("  ");
                Quote(sb, kv.Key);
                sb.Append(": ");
                Quote(sb, kv.Value ?? "");
            }
        }
        sb.Append("\n}\n");
        return sb.ToString();
    }

    private static void Skip(string s, ref int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
    }

    private static string ReadString(string s, ref int i)
    {
        if (s[i] != '"') throw new FormatException("string expected");
        i++;
        StringBuilder sb = new StringBuilder();
        while (i < s.Length)
        {
            char c = s[i++];
            if (c == '"') return sb.ToString();
            if (c != '\\') { sb.Append(c); continue; }
            char e = s[i++];
            switch (e)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'u':
                    sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    i += 4;
                    break;
                default: sb.Append(e); break;
            }
        }
        throw new FormatException("unterminated string");
    }

    private static void SkipNested(string s, ref int i)
    {
        int depth = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (c == '"') { ReadString(s, ref i); continue; }
            if (c == '{' || c == '[') depth++;
            else if (c == '}' || c == ']') { depth--; if (depth == 0) { i++; return; } }
            i++;
        }
    }

    private static void Quote(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
