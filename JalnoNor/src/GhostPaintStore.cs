/*
 * Keeps the sets in a dictionary keyed by cleaned name. It is loaded from the file once on first
 * use and rewritten whole after every Save or Delete. Format and Parse turn a Selection into the
 * line text and back. The ghoster is looked up lazily when none was assigned.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Named sets of ghosted faces, kept in a text file under the persistent data path so a set of
/// marks made with the Ghost brush can be put back later. One line a set:
/// name TAB renderer entries separated by '/', each "submesh:tri,tri,...;submesh:...".
/// Entries line up with MeshGhoster.CaptureSelection's renderer order.
/// </summary>
public class GhostPaintStore : MonoBehaviour
{
    public string fileName = "ghost-sets.txt";

    MeshGhoster ghosterRef;
    readonly Dictionary<string, MeshGhoster.Selection> sets = new Dictionary<string, MeshGhoster.Selection>();
    /// <summary>
    /// The flag is set before reading, so a missing file isn't checked again on every call.
    /// </summary>
    bool loaded;

    public MeshGhoster ghoster
    {
        get
        {
            // Looks again whenever the reference is null or the object has been destroyed.
            if (ghosterRef == null) ghosterRef = MeshGhoster.Active != null ? MeshGhoster.Active : FindObjectOfType<MeshGhoster>(true);
            return ghosterRef;
        }
        set { ghosterRef = value; }
    }

    string PathOf() => Path.Combine(Application.persistentDataPath, fileName);

    public List<string> Names()
    {
        Load();
        var names = new List<string>(sets.Keys);
        // The sort ignores case but the keys don't, so "A" and "a" stay two separate sets.
        names.Sort(System.StringComparer.OrdinalIgnoreCase);
        return names;
    }

    /// <summary>Stores the ghoster's current marks under a name (replacing one of that name).</summary>
    public bool Save(string name)
    {
        name = Clean(name);
        // Fails on an empty cleaned name, with no ghoster, or when nothing is marked.
        if (name.Length == 0 || ghoster == null || !ghoster.HasMarks) return false;
        Load();
        sets[name] = ghoster.CaptureSelection();
        Write();
        return true;
    }

    /// <summary>Puts a stored set back on the model, hidden or only marked.</summary>
    public bool Restore(string name, bool hide)
    {
        Load();
        MeshGhoster.Selection sel;
        // The name is cleaned the same way as in Save, so stray spaces still find the set.
        if (ghoster == null || !sets.TryGetValue(Clean(name), out sel)) return false;
        ghoster.ApplySelection(sel, hide);
        return true;
    }

    public bool Delete(string name)
    {
        Load();
        if (!sets.Remove(Clean(name))) return false;
        Write();
        return true;
    }

    static string Clean(string name)
    {
        // Tabs and line breaks would split the line format, so they become spaces. For example, "
        // My\tset " becomes "My set".
        return (name ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim();
    }

    void Load()
    {
        if (loaded) return;
        loaded = true;
        string path = PathOf();
        if (!File.Exists(path)) return;
        foreach (string line in File.ReadAllLines(path))
        {
            int tab = line.IndexOf('\t');
            // Skips lines with no tab or with an empty name. A later line with the same name
            // overwrites an earlier one.
            if (tab <= 0) continue;
            sets[line.Substring(0, tab)] = Parse(line.Substring(tab + 1));
        }
    }

    void Write()
    {
        var sb = new StringBuilder();
        foreach (var kv in sets) sb.Append(kv.Key).Append('\t').Append(Format(kv.Value)).Append('\n');
        File.WriteAllText(PathOf(), sb.ToString());
    }

    public static string Format(MeshGhoster.Selection sel)
    {
        var sb = new StringBuilder();
        for (int r = 0; r < sel.renderers.Count; r++)
        {
            if (r > 0) sb.Append('/');
            var subs = sel.renderers[r].submeshes;
            for (int s = 0; s < subs.Count; s++)
            {
                if (s > 0) sb.Append(';');
                // Example: renderer 0 with submesh 1 and triangles 4 and 7, plus renderer 1 with
                // submesh 0 and triangle 2, gives "1:4,7/0:2".
                sb.Append(subs[s].submesh).Append(':').Append(string.Join(",", subs[s].tris));
            }
        }
        return sb.ToString();
    }

    public static MeshGhoster.Selection Parse(string text)
    {
        var sel = new MeshGhoster.Selection();
        // Splitting on '/' keeps empty parts, so every renderer slot stays in place. "/0:3" gives
        // an empty first renderer and one mark on the second.
        foreach (string rend in text.Split('/'))
        {
            var marks = new MeshGhoster.RendererMarks();
            foreach (string sub in rend.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = sub.IndexOf(':');
                int index;
                // Parts with no index before the colon, or an index that doesn't parse, are
                // skipped, as are triangle numbers that don't parse.
                if (colon <= 0 || !int.TryParse(sub.Substring(0, colon), out index)) continue;
                var sm = new MeshGhoster.SubmeshMarks { submesh = index };
                foreach (string t in sub.Substring(colon + 1).Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    int tri;
                    if (int.TryParse(t, out tri)) sm.tris.Add(tri);
                }
                marks.submeshes.Add(sm);
            }
            sel.renderers.Add(marks);
        }
        return sel;
    }
}
