// The project's key=value line format for the decal sidecar: invariant-culture writers and tolerant readers.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>
/// One "key=value" pair a line. Writers format numbers with the invariant culture; Esc keeps a
/// value on one line (backslash doubled, newline as \n, CR dropped). Readers take a fallback
/// that is returned when the key is missing or its value does not parse.
/// </summary>
public static class PbrDecalKv
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Line(StringBuilder sb, string key, string value)
    {
        sb.Append(key).Append('=').Append(value ?? "").Append('\n');
    }

    public static string I(int v) { return v.ToString(Inv); }
    public static string N(float v) { return v.ToString("R", Inv); }
    public static string B(bool v) { return v ? "1" : "0"; }
    public static string V(Vector3 v) { return N(v.x) + "," + N(v.y) + "," + N(v.z); }

    public static string Esc(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "");
    }

    public static string Unesc(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        StringBuilder sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                i++;
                sb.Append(s[i] == 'n' ? '\n' : s[i]);
            }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }

    public static string JoinInts(int[] values)
    {
        if (values == null || values.Length == 0) return "";
        StringBuilder sb = new StringBuilder(values.Length * 4);
        for (int i = 0; i < values.Length; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(values[i].ToString(Inv));
        }
        return sb.ToString();
    }

    /// <summary>Parses a comma list of integers; entries that don't parse are skipped.</summary>
    public static int[] Ints(string text)
    {
        if (string.IsNullOrEmpty(text)) return new int[0];
        string[] parts = text.Split(',');
        List<int> list = new List<int>(parts.Length);
        for (int i = 0; i < parts.Length; i++)
        {
            int v;
            if (int.TryParse(parts[i].Trim(), NumberStyles.Integer, Inv, out v)) list.Add(v);
        }
        return list.ToArray();
    }

    /// <summary>Splits text into key -> raw value at the first '='; later duplicates win, blank and '#' lines are skipped.</summary>
    public static Dictionary<string, string> Map(string text)
    {
        Dictionary<string, string> m = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(text)) return m;
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].TrimEnd('\r');
            if (line.Length == 0 || line[0] == '#') continue;
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            m[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
        }
        return m;
    }

    public static string S(Dictionary<string, string> m, string key, string fallback)
    {
        string v;
        return m.TryGetValue(key, out v) ? Unesc(v) : fallback;
    }

    public static int Int(Dictionary<string, string> m, string key, int fallback)
    {
        string s;
        int v;
        return m.TryGetValue(key, out s) && int.TryParse(s.Trim(), NumberStyles.Integer, Inv, out v) ? v : fallback;
    }

    public static float F(Dictionary<string, string> m, string key, float fallback)
    {
        string s;
        float v;
        return m.TryGetValue(key, out s) && float.TryParse(s.Trim(), NumberStyles.Float, Inv, out v) ? v : fallback;
    }

    public static bool Bo(Dictionary<string, string> m, string key, bool fallback)
    {
        string s;
        if (!m.TryGetValue(key, out s)) return fallback;
        s = s.Trim();
        if (s == "1" || s == "true" || s == "True") return true;
        if (s == "0" || s == "false" || s == "False") return false;
        return fallback;
    }

    /// <summary>Reads "x,y,z"; false when missing or not three numbers.</summary>
    public static bool Vec(Dictionary<string, string> m, string key, out Vector3 v)
    {
        v = Vector3.zero;
        string s;
        if (!m.TryGetValue(key, out s)) return false;
        string[] p = s.Split(',');
        if (p.Length != 3) return false;
        float x, y, z;
        if (!float.TryParse(p[0].Trim(), NumberStyles.Float, Inv, out x)) return false;
        if (!float.TryParse(p[1].Trim(), NumberStyles.Float, Inv, out y)) return false;
        if (!float.TryParse(p[2].Trim(), NumberStyles.Float, Inv, out z)) return false;
        v = new Vector3(x, y, z);
        return true;
    }
}
