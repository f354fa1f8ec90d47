using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

// One entry per searchable action in the app.
public class FeatureEntry
{
    public string displayName;      // "Toggle F-Curve Editor"
    public string description;      // "Edit animation shape curves"
    public string keywords;         // "fcurve curve ease bezier frame"
    public string locationPath;     // "Window Menu > Animation"
    public Action invoke;           // the action itself (menu click or direct cmd)
    public string revealElement;    // UI element name to glow on reveal
    public string revealTool;       // tool id to select before revealing (toolbar buttons)
    public Action revealPrepare;    // optional extra model prep before reveal (e.g. open a tab)
    public bool hidden;             // excluded from search until restored (tutorialized out)
    public string gateTag;          // source tag (e.g. "tutorial") so a whole slice can be hidden/restored
}

public class FeatureRegistry : MonoBehaviour
{
    /// <summary>
    /// Registration order also breaks ties between equal scores in Search.
    /// </summary>
    public List<FeatureEntry> entries = new List<FeatureEntry>();

    /// <summary>
    /// Registers a searchable action and returns the entry, so a caller
    /// that wants to hide/restore it later (tutorial gating) keeps the
    /// reference.
    /// </summary>
    public FeatureEntry Register(string displayName, string description, string keywords,
        string locationPath, Action invoke, string revealElement, string revealTool)
    {
        // Null texts become "" because ScoreEntry lowercases every field without null checks.
        // Entries added straight to the list bypass this and must not hold nulls.
        var entry = new FeatureEntry();
        entry.displayName = displayName ?? "";
        entry.description = description ?? "";
        entry.keywords = keywords ?? "";
        entry.locationPath = locationPath ?? "";
        entry.invoke = invoke;
        entry.revealElement = revealElement;
        entry.revealTool = revealTool;
        entries.Add(entry);
        return entry;
    }

    /// <summary>
    /// Filter + rank entries against a query. Each whitespace-separated
    /// word MUST match somewhere (AND semantics), scored with
    /// field weighting: the display-name hits weigh more than a keyword
    /// hit, which weighs more than description/locationPath. A word may
    /// carry '*'/'?' wildcards (e.g. "*palet*"). The display name also
    /// matches with spaces/dashes/underscores ignored ("colorpicker"
    /// finds "Color Picker"). Results are ordered best-first; stable, so
    /// entries with equal scores keep registration order. maxResults <= 0
    /// means unlimited. Hidden entries are skipped entirely.
    /// </summary>
    public List<FeatureEntry> Search(string query, int maxResults)
    {
        var results = new List<FeatureEntry>();
        // An empty or whitespace-only query returns no results, not every entry.
        if (string.IsNullOrEmpty(query)) return results;

        // Lowercased once here; ScoreEntry relies on the words already being lowercase.
        var words = query.ToLowerInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return results;

        var scores = new List<int>();
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].hidden) continue;
            int s = ScoreEntry(entries[i], words);
            // Zero means at least one word did not match.
            if (s <= 0) continue;

            // Stable insert before the first strictly-worse score: entries
            // with equal scores keep their registration order.
            int pos = results.Count;
            while (pos > 0 && scores[pos - 1] < s) pos--;
            results.Insert(pos, entries[i]);
            scores.Insert(pos, s);
        }

        // Trimmed after ranking, so the best maxResults are kept.
        if (maxResults > 0 && results.Count > maxResults)
            results.RemoveRange(maxResults, results.Count - maxResults);

        return results;
    }

    /// <summary>
    /// Hides or restores every entry carrying the given source tag. Returns
    /// how many entries were touched, so a caller (the tutorial) can log it.
    /// </summary>
    public int SetGateHidden(string tag, bool hidden)
    {
        // Null or empty never matches, so untagged entries cannot be hidden as a group.
        if (string.IsNullOrEmpty(tag)) return 0;
        int n = 0;
        for (int i = 0; i < entries.Count; i++)
        {
            // Exact, case-sensitive tag comparison.
            if (entries[i].gateTag != tag) continue;
            entries[i].hidden = hidden;
            n++;
        }
        return n;
    }

    /// <summary>
    /// Scores one entry against the (lowercased, non-empty) query words:
    /// 4 = the name starts with the word, 3 = the name contains it,
    /// 2 = keywords contain it, 1 = description or location only.
    /// Returns 0 ("no match") unless EVERY word matches.
    /// </summary>
    public int ScoreEntry(FeatureEntry e, string[] words)
    {
        // A query of N words scores between N and 4N; for two words, a name prefix plus a keyword
        // hit gives 4+2=6.
        var name = e.displayName.ToLowerInvariant();
        var keywords = e.keywords.ToLowerInvariant();
        var description = e.description.ToLowerInvariant();
        var location = e.locationPath.ToLowerInvariant();

        // "colorpicker" finds "Color Picker" because the name is also
        // compared with spaces, dashes and underscores stripped. The other
        // fields stay literal.
        var nameTight = Tight(name);

        int total = 0;
        foreach (var word in words)
        {
            int ws = 0;
            if (word.IndexOf('*') >= 0 || word.IndexOf('?') >= 0)
            {
                // Trim '*' marks first: "*palet*" scores like "palet".
                string trimmed = word.Trim('*');
                // Only '*' is trimmed, so "?" alone still needs one character in some field.
                if (trimmed.Length == 0) ws = 1; // bare "*" matches everything, weakly
                else if (WildStartsWith(name, trimmed)) ws = 4;
                else if (WildContains(name, trimmed) || WildContains(nameTight, Tight(trimmed))) ws = 3;
                else if (WildContains(keywords, trimmed)) ws = 2;
                else if (WildContains(description, trimmed) || WildContains(location, trimmed)) ws = 1;
            }
            else
            {
                string tight = Tight(word);
                // A word made only of separators, such as "-", tightens to empty and must not
                // match every tight name.
                if (name.StartsWith(word) || (tight.Length > 0 && nameTight.StartsWith(tight))) ws = 4;
                else if (name.Contains(word) || (tight.Length > 0 && nameTight.Contains(tight))) ws = 3;
                else if (keywords.Contains(word)) ws = 2;
                else if (description.Contains(word) || location.Contains(word)) ws = 1;
            }
            if (ws == 0) return 0; // every word must match
            total += ws;
        }
        return total;
    }

    /// <summary>
    /// Spaces, tabs, dashes and underscores removed. The lookup tolerance
    /// the name field gets and the other fields do not.
    /// </summary>
    public static string Tight(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Only these four characters are removed; dots, slashes and other punctuation stay.
            if (c == ' ' || c == '-' || c == '_' || c == '\t') continue;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Substring match with a simple '*' (any run) / '?' (one char) matcher
    /// tried at every start position. Entry fields are short, so the
    /// quadratic scan is irrelevant.
    /// </summary>
    public static bool WildContains(string text, string pattern)
    {
        // Runs to text.Length inclusive so a pattern that can match empty, such as "*", still
        // matches empty text.
        for (int start = 0; start <= text.Length; start++)
            if (WildMatchAt(text, start, pattern, 0)) return true;
        return false;
    }

    /// <summary>
    /// Prefix-anchored version of <see cref="WildContains"/>, for the
    /// weight-4 "starts with" tier.
    /// </summary>
    public static bool WildStartsWith(string text, string pattern)
    {
        return WildMatchAt(text, 0, pattern, 0);
    }

    static bool WildMatchAt(string text, int t, string pattern, int p)
    {
        while (p < pattern.Length)
        {
            char pc = pattern[p];
            if (pc == '*')
            {
                // Try every tail position for the rest of the pattern.
                for (int k = t; k <= text.Length; k++)
                {
                    if (WildMatchAt(text, k, pattern, p + 1)) return true;
                }
                return false;
            }
            if (t >= text.Length) return false;
            if (pc != '?' && pc != text[t]) return false;
            t++;
            p++;
        }
        // The whole pattern was used; text after t may remain, so this is a prefix match at t and
        // not a full match.
        return true;
    }
}
