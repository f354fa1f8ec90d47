using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// A library of named selections — save several distinct selections under different names on the
/// model, then restore or delete them. The library is stored next to the opened model as
/// companion files.
///
/// A selection is captured completely: the outlines (SelectionStore) plus the per-pixel
/// inside-area (SelectionMask picks + inverted flag).
/// </summary>
public class SelectionLibrary : MonoBehaviour
{
    public SelectionTool tool;
    public SelectionStore store;
    public SelectionMask selectionMask;

    /// <summary>Companion manifest written next to the model.</summary>
    public const string ManifestName = "selections.txt";

    public List<SelectionLibraryEntry> entries = new List<SelectionLibraryEntry>();
    private bool subscribed;

    /// <summary>Fired whenever the set of library entries changes.</summary>
    public event Action OnChanged;

    public static string ManifestPath(string dir) => Path.Combine(dir, ManifestName);

    /// <summary>PNG of the live pick mask for a submesh. Distinct from the indexed library
    /// entries' "_selset{k}" pngs so the two sets never collide.</summary>
    public static string LivePickPngPath(string dir, string baseName) => Path.Combine(dir, baseName + "_selpick.png");

    /// <summary>Subscribes once to the mask's model-changed event so the library is dropped
    /// whenever the model underneath changes.</summary>
    public void Initialize()
    {
        // A second call, or a call made before the mask is assigned, does not subscribe again.
        if (subscribed || selectionMask == null) return;
        selectionMask.OnModelChanged += OnModelChanged;
        subscribed = true;
    }

    private void OnModelChanged()
    {
        // An empty library raises no OnChanged event.
        if (entries.Count == 0) return;
        for (int i = 0; i < entries.Count; i++) entries[i].FreeTextures();
        entries.Clear();
        Changed();
    }

    public static string PickPngPath(string dir, string baseName, int k) =>
        Path.Combine(dir, baseName + "_selset" + k.ToString(CultureInfo.InvariantCulture) + ".png");

    public List<string> ListNames()
    {
        var names = new List<string>(entries.Count);
        for (int i = 0; i < entries.Count; i++) names.Add(entries[i].name);
        return names;
    }

    public bool Exists(string name) => Find(name) != null;

    public SelectionLibraryEntry Find(string name)
    {
        for (int i = 0; i < entries.Count; i++) if (entries[i].name == name) return entries[i];
        return null;
    }

    /// <summary>Whether there is anything selected right now to save.</summary>
    public bool HasCurrent()
    {
        if (selectionMask != null) return selectionMask.HasSelection;
        return store != null && store.Count > 0;
    }

    /// <summary>
    /// Store the current selection under a name (trimmed; must not be empty). If an entry with
    /// that name already exists it is replaced. The outlines are cloned and the mask picks are
    /// read as fresh copies, so later live edits do not alter the saved entry.
    /// </summary>
    public bool SaveCurrent(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        name = name.Trim();
        if (name.Length == 0) return false;
        if (!HasCurrent()) return false;

        var entry = new SelectionLibraryEntry { name = name };
        if (store != null)
            for (int i = 0; i < store.items.Count; i++)
                if (store.items[i] != null) entry.outlines.Add(store.items[i].Clone());
        if (selectionMask != null)
        {
            // The saved copies belong to the entry and are released through FreeTextures.
            entry.picks = selectionMask.ReadPicks();   // fresh, independent copies
            entry.maskInverted = selectionMask.inverted;
        }

        var existing = Find(name);
        if (existing != null)
        {
            // The replaced entry keeps its position in the list, and its textures are freed before
            // it is dropped.
            int idx = entries.IndexOf(existing);
            existing.FreeTextures();
            entries[idx] = entry;
        }
        else
        {
            entries.Add(entry);
        }

        Changed();
        return true;
    }

    /// <summary>
    /// Restore a selection (replaces the current selection). The live mask and outlines are
    /// rewritten from the saved copy.
    /// </summary>
    public bool Restore(string name)
    {
        var entry = Find(name);
        if (entry == null) return false;
        // The current selection is cleared through the tool when there is one. The store is
        // cleared directly only when no tool is set.
        if (tool != null) tool.ClearSelections();
        else if (store != null) store.Clear();
        if (store != null)
        {
            // Clone the saved outlines again so the library entry stays isolated from later
            // live edits.
            var cloned = new List<SelectionData>();
            // The outlines are cloned again so that live edits after the restore do not change the
            // saved entry.
            for (int i = 0; i < entry.outlines.Count; i++) cloned.Add(entry.outlines[i].Clone());
            store.ReplaceAll(cloned);
        }
        if (selectionMask != null)
        {
            selectionMask.WritePicks(entry.picks);
            selectionMask.SetInverted(entry.maskInverted);
        }
        return true;
    }

    public void Delete(string name)
    {
        var entry = Find(name);
        if (entry == null) return;
        entry.FreeTextures();
        entries.Remove(entry);
        Changed();
    }

    /// <summary>Forget every name along with its selection.</summary>
    public void ClearAll()
    {
        for (int i = 0; i < entries.Count; i++) entries[i].FreeTextures();
        entries.Clear();
        Changed();
    }

    private void Changed()
    {
        OnChanged?.Invoke();
    }

    private void OnDestroy()
    {
        // The entries own their pick textures, so those are destroyed together with the component.
        for (int i = 0; i < entries.Count; i++) entries[i].FreeTextures();
    }

    // ---------------------------------------------------------- persistence (companion file)

    /// <summary>
    /// Write every entry next to the model: a manifest at <see cref="ManifestName"/> with n.name,
    /// n.inverted, n.outlines, n.outline.j (SelectionData.Encode) and n.parts keys, and one
    /// "{baseName}_selset{n}.png" per part holding the entry's mask. The live pick mask is read
    /// and written as "{baseName}_selpick.png" with a live.parts key.
    /// Paths are handed to <paramref name="track"/> as they are written.
    /// </summary>
    public void SaveToDir(string dir, IList<string> baseNames, Func<string, string> track)
    {
        if (string.IsNullOrEmpty(dir)) return;
        var sb = new StringBuilder();
        // The keys are "count", then "{i}.name", "{i}.inverted", "{i}.outlines", "{i}.outline.{j}"
        // and "{i}.parts" for each entry, and finally "live.parts". LoadFromDir reads back exactly
        // these keys.
        sb.Append("count=").Append(entries.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            string p = i.ToString(CultureInfo.InvariantCulture) + ".";
            sb.Append(p).Append("name=").Append(Clean(e.name)).Append('\n');
            sb.Append(p).Append("inverted=").Append(e.maskInverted ? "1" : "0").Append('\n');
            sb.Append(p).Append("outlines=").Append(e.outlines.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
            for (int j = 0; j < e.outlines.Count; j++)
                sb.Append(p).Append("outline.").Append(j.ToString(CultureInfo.InvariantCulture))
                  .Append('=').Append(e.outlines[j].Encode()).Append('\n');
            int parts = e.picks != null ? e.picks.Length : 0;
            sb.Append(p).Append("parts=").Append(parts.ToString(CultureInfo.InvariantCulture)).Append('\n');
            for (int k = 0; k < parts; k++)
            {
                // A null part writes no file, but it still counts in parts=, so on load its slot
                // is looked up and found missing.
                if (e.picks[k] == null) continue;
                // Parts beyond the supplied base names fall back to "submesh{k}". LoadFromDir uses
                // the same rule, so both sides agree on file names.
                string bn = baseNames != null && k < baseNames.Count ? baseNames[k] : "submesh" + k;
                // The file name takes the entry index i and the part's base name, so part 0 of
                // entry 2 with base name "hull" becomes "hull_selset2.png"; parts are told apart
                // only by their base names.
                string path = PickPngPath(dir, bn, i);
                track?.Invoke(path);
                try { File.WriteAllBytes(path, e.picks[k].EncodeToPNG()); }
                catch (Exception ex) { Debug.LogWarning("[SelectionLibrary] Could not write " + path + ": " + ex.Message); }
            }
        }
        // Live pick mask under the "_selpick" suffix. The copies read here are written to disk,
        // then destroyed.
        var livePicks = selectionMask != null ? selectionMask.ReadPicks() : null;
        int liveParts = livePicks != null ? livePicks.Length : 0;
        sb.Append("live.parts=").Append(liveParts.ToString(CultureInfo.InvariantCulture)).Append('\n');
        for (int k = 0; k < liveParts; k++)
        {
            if (livePicks[k] == null) continue;
            string bn = baseNames != null && k < baseNames.Count ? baseNames[k] : "submesh" + k;
            string path = LivePickPngPath(dir, bn);
            track?.Invoke(path);
            try { File.WriteAllBytes(path, livePicks[k].EncodeToPNG()); }
            catch (Exception ex) { Debug.LogWarning("[SelectionLibrary] Could not write " + path + ": " + ex.Message); }
            // ReadPicks hands back copies owned by this method; each one is destroyed once it has
            // been written, whether or not the write succeeded.
            UnityEngine.Object.Destroy(livePicks[k]);
        }
        string mpath = ManifestPath(dir);
        track?.Invoke(mpath);
        try { File.WriteAllText(mpath, sb.ToString()); }
        catch (Exception ex) { Debug.LogWarning("[SelectionLibrary] Could not write " + mpath + ": " + ex.Message); }
    }

    /// <summary>
    /// Scan <paramref name="dir"/> for a library manifest and rebuild the entries from it.
    /// Always clears first; a missing manifest leaves the library empty. <paramref name="baseNames"/>
    /// names each submesh's PNG (same names SaveToDir used); missing PNGs simply leave that part unset.
    /// </summary>
    public void LoadFromDir(string dir, IList<string> baseNames)
    {
        // The model check runs before the entries are cleared, so a model change drops the old
        // library through OnModelChanged first. After that, the manifest loads into an empty list.
        if (selectionMask != null) selectionMask.CheckModelChanged();
        for (int i = 0; i < entries.Count; i++) entries[i].FreeTextures();
        entries.Clear();
        string mpath = string.IsNullOrEmpty(dir) ? null : ManifestPath(dir);
        if (mpath == null || !File.Exists(mpath)) { Changed(); return; }
        var map = new Dictionary<string, string>();
        try
        {
            foreach (string line in File.ReadAllLines(mpath))
            {
                int eq = line.IndexOf('=');
                // Only the first '=' splits a line, so encoded outline values may contain '='. A
                // line with no key is skipped, and a repeated key keeps its last value.
                if (eq > 0) map[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
        }
        catch (Exception ex) { Debug.LogWarning("[SelectionLibrary] Could not read " + mpath + ": " + ex.Message); Changed(); return; }
        // A missing or unparsable count reads as 0 and yields an empty library. The same holds for
        // outlines, parts and live.parts.
        int count = Int(map, "count");
        for (int i = 0; i < count; i++)
        {
            string p = i.ToString(CultureInfo.InvariantCulture) + ".";
            var entry = new SelectionLibraryEntry
            {
                name = Str(map, p + "name", "Selection " + (i + 1)),
                maskInverted = Str(map, p + "inverted", "0") == "1"
            };
            // Outlines that fail to decode are skipped, so an entry can come back with fewer
            // outlines than the count it was saved with.
            int strokes = Int(map, p + "outlines");
            for (int j = 0; j < strokes; j++)
            {
                var d = SelectionData.Decode(Str(map, p + "outline." + j.ToString(CultureInfo.InvariantCulture), ""));
                if (d != null) entry.outlines.Add(d);
            }
            int parts = Int(map, p + "parts");
            if (parts > 0)
            {
                entry.picks = new Texture2D[parts];
                bool any = false;
                for (int k = 0; k < parts; k++)
                {
                    string bn = baseNames != null && k < baseNames.Count ? baseNames[k] : "submesh" + k;
                    string path = PickPngPath(dir, bn, i);
                    // A missing PNG leaves that part's slot null, and loading goes on with the
                    // next part.
                    if (!File.Exists(path)) continue;
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (t.LoadImage(File.ReadAllBytes(path))) { entry.picks[k] = t; any = true; }
                    else UnityEngine.Object.Destroy(t);
                }
                // An entry whose PNGs are all absent or unreadable ends with picks set to null,
                // not an array of nulls, so PickedParts and FreeTextures see it as having no mask.
                if (!any) entry.picks = null;
            }
            entries.Add(entry);
        }
        // Live pick mask saved under the "_selpick" suffix, written back into the live mask.
        int liveParts = Int(map, "live.parts");
        if (liveParts > 0 && selectionMask != null)
        {
            var livePicks = new Texture2D[liveParts];
            for (int k = 0; k < liveParts; k++)
            {
                string bn = baseNames != null && k < baseNames.Count ? baseNames[k] : "submesh" + k;
                string path = LivePickPngPath(dir, bn);
                if (!File.Exists(path)) continue;
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (t.LoadImage(File.ReadAllBytes(path))) livePicks[k] = t; else UnityEngine.Object.Destroy(t);
            }
            // WritePicks receives the whole array, including null slots for missing or unreadable
            // PNGs. The loaded textures are destroyed right after, so only the live mask keeps
            // their content.
            selectionMask.WritePicks(livePicks);
            for (int k = 0; k < livePicks.Length; k++)
                if (livePicks[k] != null) UnityEngine.Object.Destroy(livePicks[k]);
        }
        Changed();
    }

    /// <summary>
    /// Line breaks in a name are turned into spaces because each manifest key must sit on one line.
    /// </summary>
    private static string Clean(string s) => (s ?? "").Replace("\n", " ").Replace("\r", " ");

    private static string Str(Dictionary<string, string> map, string key, string def) =>
        map.TryGetValue(key, out var v) ? v : def;

    private static int Int(Dictionary<string, string> map, string key)
    {
        // The number is parsed with the invariant culture, matching how SaveToDir writes numbers.
        // An absent or malformed value gives 0.
        return map.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;
    }
}

/// <summary>
/// One saved selection: the outlines plus the per-part inside-area masks.
/// </summary>
public class SelectionLibraryEntry
{
    public string name = "";
    public List<SelectionData> outlines = new List<SelectionData>();
    public Texture2D[] picks;      // one per part
    public bool maskInverted;

    /// <summary>Number of parts that hold a pick mask.</summary>
    public int PickedParts
    {
        get
        {
            int n = 0;
            if (picks != null) for (int i = 0; i < picks.Length; i++) if (picks[i] != null) n++;
            return n;
        }
    }

    public void FreeTextures()
    {
        if (picks == null) return;
        for (int i = 0; i < picks.Length; i++)
            if (picks[i] != null) UnityEngine.Object.Destroy(picks[i]);
        // Setting picks to null makes a second call do nothing, and it leaves the entry with no
        // mask.
        picks = null;
    }
}
