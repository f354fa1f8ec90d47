/*
 * Builds hover help text for UI Toolkit elements. BuildText first asks the catalog for a seed
 * string and fills its {label} placeholder. Without a seed it joins the control's label, a nearby
 * long label or a generic usage hint, and the current value. ControlLabel works down a chain of
 * fallbacks, from control-specific labels to a humanized element name, and Clean tidies whatever
 * it finds. Each text produced is recorded in missing under its element name and label, and
 * LogMissing prints that map to the Unity console.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;


public class HoverHelpAutoText : MonoBehaviour
{
    /// <summary>
    /// When false, BuildText returns null for every element.
    /// </summary>
    public bool enableAutoText = true;
    /// <summary>
    /// Length limit used by Shorten when trimming help taken from nearby labels.
    /// </summary>
    public int  maxHelpChars   = 260;
    /// <summary>
    /// How many parent levels NearAncestorTooltip checks: 2 means the parent and the grandparent.
    /// </summary>
    public int  ancestorTooltipReach = 2;

    /// <summary>
    /// Keyed by element name, or type name when unnamed, plus " | " plus label; only the first text
    /// seen for a key is kept, with newlines flattened to spaces.
    /// </summary>
    public Dictionary<string, string> missing = new Dictionary<string, string>();

    /// <summary>
    /// Checks run in order and the first match wins: picking-ignored elements are rejected before
    /// anything else, then known control types, a catalog entry, class names and name suffixes are
    /// tried. For example, a class "save-btn" or a name "zoom-toggle" makes an element count as
    /// interactive.
    /// </summary>
    public bool IsInteractive(VisualElement ve)
    {
        if (ve == null) return false;
        if (ve.pickingMode == PickingMode.Ignore) return false;

        if (ve is Button)          return true;
        if (ve is Toggle)          return true;
        if (ve is RadioButton)     return true;
        if (ve is Slider || ve is SliderInt || ve is MinMaxSlider) return true;
        if (ve is TextField || ve is IntegerField || ve is FloatField) return true;
        if (ve is DropdownField || ve is EnumField)    return true;
        if (ve is DarkDropdown)    return true;
        if (ve is SplitterBar)     return true;

        // Any element the catalog has help for counts as interactive, even a plain VisualElement.
        if (catalog != null && catalog.Has(ve))
        {
            return true;
        }

        foreach (string cls in ve.GetClasses())
        {
            if (cls == CollapsibleSection.headerClass) return true;
            if (cls.EndsWith("-btn") || cls.EndsWith("-button") || cls == "btn" || cls.Contains("swatch") || cls.EndsWith("-chip")) return true;
        }

        if (!string.IsNullOrEmpty(ve.name))
        {
            string n = ve.name;
            if (n.EndsWith("-btn") || n.EndsWith("-button") || n.EndsWith("-toggle") || n.EndsWith("-swatch") || n.EndsWith("-chip")) return true;
        }

        return false;
    }

    public HoverHelpCatalog catalog;

    /// <summary>
    /// Looks at up to four ancestors, and each composite control found overwrites result, so the
    /// highest one wins. A part inside a Slider that sits inside a Foldout within four steps gives
    /// the Foldout. With no match, ve itself is returned. ve must not be null.
    /// </summary>
    public VisualElement Outermost(VisualElement ve)
    {
        VisualElement result = ve;
        VisualElement p = ve.parent;

        for (int steps = 0; steps < 4 && p != null; steps++, p = p.parent)
        {
            if (p is Slider || p is SliderInt || p is MinMaxSlider || p is DarkDropdown || p is DropdownField || p is Foldout)
            {
                result = p;
            }
        }
        return result;
    }

    /// <summary>
    /// ve's own tooltip is not checked; only the nearest ancestorTooltipReach parents are, and the
    /// closest non-empty one is returned.
    /// </summary>
    public string NearAncestorTooltip(VisualElement ve)
    {
        VisualElement p = ve.parent;
        for (int i = 0; i < ancestorTooltipReach && p != null; i++, p = p.parent)
        {
            if (!string.IsNullOrEmpty(p.tooltip)) return p.tooltip;
        }
        return null;
    }

    public string lastElementName;
    public string lastText;

    public string BuildText(VisualElement ve)
    {
        if (!enableAutoText || ve == null) return null;

        string label = ControlLabel(ve);

        string text = null;
        if (catalog != null)
        {
            string seed = catalog.Lookup(ve);
            if (seed != null)
            {
                // An empty label leaves a leading newline from seeds such as "{label}\nClick to
                // open or close.", and Trim removes it, so the result becomes just "Click to open
                // or close."
                text = seed.Replace("{label}", string.IsNullOrEmpty(label) ? "" : label).Trim();
            }
        }

        if (text == null)
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(label)) sb.Append(label);

            // HowToUse always returns text, so meaning is never empty; help from a neighbouring
            // label wins when one is found.
            string meaning = NearbyHelp(ve) ?? HowToUse(ve);
            if (!string.IsNullOrEmpty(meaning))
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(meaning);
            }

            string now = CurrentValue(ve);
            if (!string.IsNullOrEmpty(now))
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append("Now: ").Append(now);
            }

            text = sb.ToString();
        }

        // Only a catalog seed that trims to nothing reaches this, and it is neither recorded nor
        // returned.
        if (string.IsNullOrEmpty(text)) return null;

        lastElementName = string.IsNullOrEmpty(ve.name) ? ve.GetType().Name : ve.name;
        lastText        = text;

        string key = lastElementName + " | " + label;
        if (!missing.ContainsKey(key))
        {
            missing[key] = text.Replace('\n', ' ');
        }

        return text;
    }

    /// <summary>
    /// The fallback order matters: typed control labels first, then a section title label, then any
    /// short descendant label, then a label from the surrounding row, and finally the element name
    /// itself.
    /// </summary>
    public string ControlLabel(VisualElement ve)
    {
        string s = null;

        Button b = ve as Button;
        // Button text goes through SymbolWord, so a bare "X" becomes "Close".
        if (b != null)   s = SymbolWord(b.text);

        if (string.IsNullOrEmpty(s))
        {
            Toggle t = ve as Toggle;
            // A Toggle's label is preferred over its inline text.
            if (t != null) s = !string.IsNullOrEmpty(t.label) ? t.label : t.text;
        }
        if (string.IsNullOrEmpty(s))
        {
            Slider s2 = ve as Slider;
            if (s2 != null) s = s2.label;
        }
        if (string.IsNullOrEmpty(s))
        {
            SliderInt si = ve as SliderInt;
            if (si != null) s = si.label;
        }
        if (string.IsNullOrEmpty(s))
        {
            TextField tf = ve as TextField;
            if (tf != null) s = tf.label;
        }
        if (string.IsNullOrEmpty(s))
        {
            DropdownField df = ve as DropdownField;
            if (df != null) s = df.label;
        }
        if (string.IsNullOrEmpty(s))
        {
            Foldout f = ve as Foldout;
            if (f != null) s = f.text;
        }

        if (string.IsNullOrEmpty(s))
        {
            // Q searches ve and its descendants for the first label with the collapsible section
            // title class.
            Label header = ve.Q<Label>(null, CollapsibleSection.titleClass);
            if (header != null) s = header.text;
        }

        if (string.IsNullOrEmpty(s))
        {
            Label anyText = ve.Q<Label>();
            // An arbitrary label is taken only if it looks like a name: 2 to 40 trimmed characters
            // and a single line.
            if (anyText != null && IsNameLike(anyText.text)) s = anyText.text;
        }

        if (string.IsNullOrEmpty(s))
        {
            s = RowLabel(ve);
        }

        if (string.IsNullOrEmpty(s))
        {
            s = Humanize(ve.name);
        }

        // Strips a trailing colon, so "Opacity:" becomes "Opacity".
        return Clean(s);
    }

    /// <summary>
    /// Searches the parent and then the grandparent for a name-like label that is not inside ve and
    /// is not marked as a value by class or name. It stops climbing once a searched ancestor has
    /// more than six children.
    /// </summary>
    public string RowLabel(VisualElement ve)
    {
        VisualElement search = ve.parent;
        for (int up = 0; up < 2 && search != null; up++, search = search.parent)
        {
            string found = null;
            search.Query<Label>().ForEach(delegate(Label l)
            {
                // ForEach cannot break, so this guard skips the remaining labels once one is
                // found.
                if (found != null || l == null) return;
                if (IsInside(l, ve)) return;
                foreach (string cls in l.GetClasses())
                {
                    if (cls.Contains("value")) return;
                }
                if (!string.IsNullOrEmpty(l.name) && l.name.Contains("value")) return;
                if (IsNameLike(l.text)) found = l.text;
            });

            if (found != null) return found;
            if (search.childCount > 6) break;
        }
        return null;
    }

    /// <summary>
    /// At ve and up to two of its ancestors, checks the next three visible siblings for a Label, or
    /// a single-child wrapper around one, with at least 30 trimmed characters. The scan at each
    /// level stops at the first interactive sibling.
    /// </summary>
    public string NearbyHelp(VisualElement ve)
    {
        VisualElement origin = ve;
        for (int up = 0; up < 3 && origin != null && origin.parent != null; up++, origin = origin.parent)
        {
            VisualElement parent = origin.parent;
            int i = parent.IndexOf(origin);
            if (i < 0) continue;

            for (int j = i + 1; j < parent.childCount && j <= i + 3; j++)
            {
                VisualElement sib = parent[j];
                if (sib == null || sib.resolvedStyle.display == DisplayStyle.None) continue;

                Label l = sib as Label;
                if (l == null && sib.childCount == 1) l = sib[0] as Label;
                if (l != null && l.text != null && l.text.Trim().Length >= 30)
                {
                    return Shorten(l.text);
                }

                if (IsInteractive(sib)) break;
            }
        }
        return null;
    }

    /// <summary>
    /// Picks a generic instruction by control type; a button whose text ends in "..." gets "Click
    /// to open it.", and anything else falls back to a click hint, so it never returns null.
    /// </summary>
    public string HowToUse(VisualElement ve)
    {
        if (ve is Slider || ve is SliderInt || ve is MinMaxSlider) return "Drag to change it.";
        if (ve is Toggle || ve is RadioButton)                      return "Click to turn it on or off.";
        if (ve is TextField || ve is IntegerField || ve is FloatField) return "Click and type a value, then press Enter.";
        if (ve is DropdownField || ve is EnumField || ve is DarkDropdown) return "Click to pick from a list.";
        if (ve is SplitterBar)                                      return "Drag to resize.";

        Button b = ve as Button;
        if (b != null && b.text != null && b.text.TrimEnd().EndsWith("..."))
        {
            return "Click to open it.";
        }

        return "Click to use it.";
    }

    public string CurrentValue(VisualElement ve)
    {
        Slider s = ve as Slider;
        // The format keeps up to two decimals: 0.5 gives "0.5" and 1.236 gives "1.24".
        if (s != null)     return s.value.ToString("0.##");

        SliderInt si = ve as SliderInt;
        if (si != null)    return si.value.ToString();

        Toggle t = ve as Toggle;
        if (t != null)     return t.value ? "On" : "Off";

        DropdownField df = ve as DropdownField;
        if (df != null)    return df.value;

        return null;
    }

    /// <summary>
    /// Maps single-symbol button captions to words; any other text is returned trimmed.
    /// </summary>
    public string SymbolWord(string t)
    {
        if (t == null) return null;
        string s = t.Trim();
        switch (s)
        {
            case "X": case "x": return "Close";
            case "?":           return "Help";
            case "<":           return "Previous";
            case ">":           return "Next";
            case "-":           return "Less";
            case "+":           return "More";
            case "...":         return "More options";
            default:            return s;
        }
    }

    public bool IsNameLike(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        string t = s.Trim();
        return t.Length >= 2 && t.Length <= 40 && t.IndexOf('\n') < 0;
    }

    /// <summary>
    /// Counts the container itself, so IsInside(x, x) is true.
    /// </summary>
    public bool IsInside(VisualElement child, VisualElement container)
    {
        for (VisualElement p = child; p != null; p = p.parent)
        {
            if (p == container) return true;
        }
        return false;
    }

    /// <summary>
    /// Flattens newlines and cuts after the second sentence end, where a sentence end is '.', '!'
    /// or '?' followed by a space or the end of the text. "Drag it. Then drop. Done." gives "Drag
    /// it. Then drop."
    /// </summary>
    public string Shorten(string text)
    {
        string t = text.Trim().Replace('\n', ' ');

        int sentences = 0;
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            if (c == '.' || c == '!' || c == '?')
            {
                if (i + 1 == t.Length || t[i + 1] == ' ')
                {
                    sentences++;
                    // The first sentence that ends at or past maxHelpChars is returned whole, so
                    // the result can be longer than the limit.
                    if (sentences == 2 || i + 1 >= maxHelpChars)
                    {
                        return t.Substring(0, i + 1);
                    }
                }
            }
        }

        if (t.Length > maxHelpChars)
        {
            // The length is over maxHelpChars here, so the search start index is valid. If the
            // last space is before index 40, or there is none (-1), the text is cut hard at the
            // limit.
            int cut = t.LastIndexOf(' ', maxHelpChars);
            if (cut < 40) cut = maxHelpChars;
            return t.Substring(0, cut) + "...";
        }

        return t;
    }

    public string Clean(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        string t = s.Trim();
        if (t.EndsWith(":")) t = t.Substring(0, t.Length - 1);
        return t;
    }

    /// <summary>
    /// Strips one known suffix and one known prefix, then starts a new capitalized word at '-',
    /// '_', '.' or a lower-to-upper change. "tb-saveFile-btn" becomes "saveFile" and then "Save
    /// File".
    /// </summary>
    public string Humanize(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;

        string n = name;

        string[] noise = new string[]
        {
            "-btn", "-button", "-toggle", "-slider", "-field", "-dropdown",
            "-chip", "-swatch", "Btn", "Button", "Toggle"
        };
        foreach (string piece in noise)
        {
            // The length check keeps names that are exactly a suffix; "Button" stays "Button".
            if (n.EndsWith(piece) && n.Length > piece.Length)
            {
                n = n.Substring(0, n.Length - piece.Length);
                break;
            }
        }

        string[] prefixes = new string[] { "tb-", "top-", "ui-" };
        foreach (string pre in prefixes)
        {
            if (n.StartsWith(pre) && n.Length > pre.Length) { n = n.Substring(pre.Length); break; }
        }

        StringBuilder sb = new StringBuilder();
        bool first = true;
        for (int i = 0; i < n.Length; i++)
        {
            char c = n[i];
            if (c == '-' || c == '_' || c == '.') { first = true; continue; }

            if (char.IsUpper(c) && i > 0 && char.IsLower(n[i - 1])) first = true;

            if (first && sb.Length > 0) sb.Append(' ');
            sb.Append(first ? char.ToUpperInvariant(c) : c);
            first = false;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes one console entry with the count and a "key =&gt; text" line for each recorded
    /// control.
    /// </summary>
    public void LogMissing()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("[HoverHelpAutoText] ").Append(missing.Count).Append(" controls with no tooltip of their own:\n");
        foreach (KeyValuePair<string, string> kv in missing)
        {
            sb.Append(kv.Key).Append(" => ").Append(kv.Value).Append('\n');
        }
        Debug.Log(sb.ToString());
    }
}
