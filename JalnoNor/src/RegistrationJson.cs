// The project's reader and writer for the small flat JSON objects of string values kept in its settings files.
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// One JSON object whose values are strings (numbers and true/false are kept as their text; null
/// is left out). Nested objects and arrays are skipped. Anything unreadable yields an empty map.
/// </summary>
public static class RegistrationJson
{
    public static Dictionary<string, string> Parse(string json)
    {
        Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
        JsonValue root = string.IsNullOrEmpty(json) ? null : JsonValue.Parse(json);
        if (root == null || !root.IsObject) return map;
        foreach (KeyValuePair<string, JsonValue> kv in root.members)
        {
            string value = kv.Value.AsString(null);
            if (value != null) map[kv.Key] = value;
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
                JsonValue.Quote(sb, kv.Key);
                sb.Append(": ");
                JsonValue.Quote(sb, kv.Value ?? "");
            }
        }
        sb.Append("\n}\n");
        return sb.ToString();
    }
}
