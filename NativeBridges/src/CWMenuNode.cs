/*
 * Builds a tree of menu nodes with factory helpers and serializes it into the JSON string for the
 * native menu bar. MenusToJson writes each top-level node as a menu with a title and an item list.
 * WriteItem recurses into children and passes all text through WriteString for escaping.
 */
using System.Collections.Generic;
using System.Text;

/// <summary>One node of the native menu bar.</summary>
public class CWMenuNode
{
    public string          label;     // visible title for menus/items
    public string          token;     // command id sent on fire
    public string          sel;       // Cocoa selector ("undo:") when set
    public string          key;       // key equivalent ("s")
    public string          mods;      // modifiers: any of cmd,shift,option,ctrl,fn
    public bool            separator;
    public List<CWMenuNode> items; // children (menus + submenus)
    public string          dynamicKey;
    public bool            disabled;
    public string          hint;      // reason text when disabled

    /// <summary>
    /// Menu starts with an empty item list; Command fires a token, Selector names a Cocoa selector,
    /// and Refused is disabled with a hint.
    /// </summary>
    public static CWMenuNode Menu(string title)
        => new CWMenuNode { label = title, items = new List<CWMenuNode>() };
    public static CWMenuNode Command(string label, string token, string key = null, string mods = null)
        => new CWMenuNode { label = label, token = token, key = key, mods = mods };
    public static CWMenuNode Refused(string label, string token, string why)
        => new CWMenuNode { label = label, token = token, disabled = true, hint = why };
    public static CWMenuNode Selector(string label, string sel, string key = null, string mods = null)
        => new CWMenuNode { label = label, sel = sel, key = key, mods = mods };
    public static CWMenuNode Separator() => new CWMenuNode { separator = true };
    /// <summary>
    /// Creates the child list on first use and returns this, so calls can be chained.
    /// </summary>
    public CWMenuNode Add(CWMenuNode child) { (items ?? (items = new List<CWMenuNode>())).Add(child); return this; }

    // ---- JSON ---------------------------------------------------------
    public static string MenusToJson(List<CWMenuNode> menus)
    {
        // A null menus list still produces {"menus":[]}.
        var sb = new StringBuilder(512);
        sb.Append("{\"menus\":[");
        if (menus != null) for (int i = 0; i < menus.Count; i++) { if (i > 0) sb.Append(','); WriteMenu(sb, menus[i]); }
        sb.Append("]}");
        return sb.ToString();
    }
    static void WriteMenu(StringBuilder sb, CWMenuNode menu)
    {
        sb.Append('{');
        // The title is always written; a null label becomes an empty string.
        sb.Append("\"title\":"); WriteString(sb, menu.label);
        sb.Append(",\"items\":[");
        if (menu.items != null) for (int i = 0; i < menu.items.Count; i++) { if (i > 0) sb.Append(','); WriteItem(sb, menu.items[i]); }
        sb.Append("]}");
    }
    static void WriteItem(StringBuilder sb, CWMenuNode n)
    {
        sb.Append('{');
        // A separator writes only its flag and ignores every other field.
        if (n.separator) { sb.Append("\"sep\":true"); sb.Append('}'); return; }
        // Tracks whether a field has been written, so commas go only between fields; null or empty
        // fields are omitted.
        bool any = false;
        if (!string.IsNullOrEmpty(n.label)) { sb.Append("\"label\":"); WriteString(sb, n.label); any = true; }
        if (!string.IsNullOrEmpty(n.token)) { if (any) sb.Append(','); sb.Append("\"token\":"); WriteString(sb, n.token); any = true; }
        if (!string.IsNullOrEmpty(n.sel))   { if (any) sb.Append(','); sb.Append("\"sel\":");   WriteString(sb, n.sel); any = true; }
        if (!string.IsNullOrEmpty(n.key))   { if (any) sb.Append(','); sb.Append("\"key\":");   WriteString(sb, n.key); any = true; }
        if (!string.IsNullOrEmpty(n.mods))  { if (any) sb.Append(','); sb.Append("\"mods\":");  WriteString(sb, n.mods); any = true; }
        // Children are written recursively as nested items; an empty list is left out.
        if (n.items != null && n.items.Count > 0)
        {
            if (any) sb.Append(',');
            sb.Append("\"items\":[");
            for (int i = 0; i < n.items.Count; i++) { if (i > 0) sb.Append(','); WriteItem(sb, n.items[i]); }
            sb.Append(']');
        }
        sb.Append('}');
    }
    static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        if (s != null) foreach (char c in s)
        {
            switch (c)
            {
                case '"':  sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default: if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
            }
        }
        sb.Append('"');
    }
}
