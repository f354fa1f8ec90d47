/*
 * Writes and reads a tab-separated text file holding the leading entries of selected catalogue
 * kinds, so they can be shown before the full catalogue exists. Save writes the Header line, then
 * for each kind a K line with the full count followed by 13-field E lines. It writes to a .tmp
 * file and moves it into place, and in the editor it also writes a filtered seed under
 * StreamingAssets. Load reads the persistent file, or the seed when that file is missing, and
 * fills caller-supplied lists and totals indexed by kind number. File paths pass through
 * ToPortable and FromPortable so StreamingAssets locations are stored relative to that root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

// ====================================================================
// Unified Library — start-row disk cache.
//
// The first entries of each cached kind (and, for factories, one entry per distinct
// factory id) are written to disk so the first row of each tab can be drawn from the
// file before the catalog has been built.
// ====================================================================

public class UnifiedLibraryStartCache : MonoBehaviour
{
    /// <summary>
    /// Load rejects any file whose trimmed first line differs from this, so changing it makes
    /// existing files unreadable.
    /// </summary>
    public const string Header = "MPLIBROW 1";
    /// <summary>
    /// Stands in for the StreamingAssets root at the start of a stored path.
    /// </summary>
    public const string StreamingToken = "{SA}";

    /// <summary>
    /// Number of leading entries kept per kind; factories can keep more because of the per-id rule
    /// in Save.
    /// </summary>
    public int perKind = 24;
    public string fileName = "startrow.txt";
    /// <summary>
    /// Only these kinds are saved; IsCachedKind tests membership in this list.
    /// </summary>
    public static readonly UnifiedLibraryKind[] CachedKinds = new UnifiedLibraryKind[]
    {
        UnifiedLibraryKind.PbrMaterial, UnifiedLibraryKind.RealPaint,
        UnifiedLibraryKind.Decal, UnifiedLibraryKind.Factory
    };

    public string lastError = "";
    public string lastSource = "none";                   // "file", "seed" or "none"
    public bool lastLoadOk;
    public int lastLoadEntries;
    public float lastLoadMs;
    public int lastSaveEntries;
    public float lastSaveMs;

    // Fallback copy under StreamingAssets, written when saving in the editor and read
    // when persistentDataPath has no file yet.
    public bool writeSeedInEditor = true;
    public string seedFolder = "LibraryStartRow";

    public string PathFor()
    {
        return Path.Combine(Path.Combine(Application.persistentDataPath, "LibraryThumbs"), fileName);
    }

    public string SeedPath()
    {
        return Path.Combine(Path.Combine(Application.streamingAssetsPath, seedFolder), fileName);
    }

    // A path under StreamingAssets is stored relative to it, behind StreamingToken;
    // every other path is stored as it is.
    public static string ToPortable(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        // Separators are normalised only for the comparison, and the prefix test ignores case. A
        // matching path becomes the token plus the remainder with forward slashes; other paths
        // come back unchanged.
        string sa = Application.streamingAssetsPath.Replace('\\', '/');
        string p = path.Replace('\\', '/');
        if (p.StartsWith(sa, StringComparison.OrdinalIgnoreCase))
            return StreamingToken + p.Substring(sa.Length);
        return path;
    }
    public static string FromPortable(string path)
    {
        // null becomes empty, and a path without the token is returned as it is.
        if (string.IsNullOrEmpty(path) || !path.StartsWith(StreamingToken)) return path ?? "";
        return Application.streamingAssetsPath + path.Substring(StreamingToken.Length);
    }
    public static bool IsCachedKind(UnifiedLibraryKind k)
    {
        for (int i = 0; i < CachedKinds.Length; i++) if (CachedKinds[i] == k) return true;
        return false;
    }

    // ---- save ----------------------------------------------------------
    public void Save(UnifiedLibraryCatalog catalog)
    {
        if (catalog == null) return;
        float t0 = Time.realtimeSinceStartup;
        try
        {
            StringBuilder sb = new StringBuilder(16 * 1024);
            sb.Append(Header).Append('\n');
            int n = 0;

            for (int k = 0; k < CachedKinds.Length; k++)
            {
                UnifiedLibraryKind kind = CachedKinds[k];
                if (catalog.fromCache[(int)kind]) continue;      // saving the cache we loaded is pointless
                List<UnifiedLibraryEntry> src = catalog.ListFor(kind);
                if (src == null || src.Count == 0) continue;

                // The K line records the kind's full entry count, not the number written, and Load
                // copies it into totals.
                sb.Append("K\t").Append((int)kind).Append('\t').Append(src.Count).Append('\n');

                // Tracks factory ids already written, reset for each kind.
                HashSet<string> seen = new HashSet<string>();
                int took = 0;
                for (int i = 0; i < src.Count; i++)
                {
                    UnifiedLibraryEntry e = src[i];
                    if (e == null) continue;

                    // With perKind = 24 and 30 distinct factory ids, the first 24 entries are
                    // written, plus the first entry of every id not yet seen; a null id counts as
                    // the empty id.
                    bool wanted = took < perKind;
                    // Factories also keep the first entry of every distinct factory id,
                    // beyond the first perKind entries.
                    if (kind == UnifiedLibraryKind.Factory)
                    {
                        string id = e.factoryId ?? "";
                        if (seen.Add(id)) wanted = true;
                    }
                    if (!wanted) continue;

                    // took counts up to perKind only, so entries written for a new factory id
                    // beyond that do not change it.
                    if (took < perKind) took++;
                    AppendEntry(sb, e);
                    n++;
                }
            }

            string path = PathFor();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writing to a temporary file first means the target is replaced only by a complete
            // file.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, sb.ToString());
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            lastSaveEntries = n;

            // The seed is produced only when running in the editor.
            if (Application.isEditor && writeSeedInEditor) WriteSeed(sb.ToString());
            lastError = "";
        }
        catch (Exception ex)
        {
            lastError = "save: " + ex.Message;
            Debug.LogWarning("[UnifiedLibraryStartCache] Could not save the start row: " + ex.Message);
        }
        lastSaveMs = (Time.realtimeSinceStartup - t0) * 1000f;
    }

    void WriteSeed(string text)
    {
        try
        {
            // Entries whose file path lies outside StreamingAssets are left out of the seed.
            StringBuilder sb = new StringBuilder(text.Length);
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0) continue;
                // Index 11 is the portable file path written by AppendEntry. Header and K lines
                // are copied as they are, so K totals still include entries dropped here.
                if (line.StartsWith("E\t"))
                {
                    string[] f = line.Split('\t');
                    if (f.Length >= 13 && f[11].Length > 0
                        && !f[11].StartsWith(StreamingToken)) continue;
                }
                sb.Append(line).Append('\n');
            }

            string path = SeedPath();
            string body = sb.ToString();
            // An unchanged seed is not rewritten.
            if (File.Exists(path) && File.ReadAllText(path) == body) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, body);
            Debug.Log("[UnifiedLibraryStartCache] seed written: " + path);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[UnifiedLibraryStartCache] Could not write the seed: " + ex.Message);
        }
    }

    // ---- load ----------------------------------------------------------
    // Reads the file from persistentDataPath, or the seed under StreamingAssets when
    // there is none; lastSource tells which. Returns true when entries were loaded.
    public bool Load(List<UnifiedLibraryEntry>[] lists, int[] totals)
    {
        float t0 = Time.realtimeSinceStartup;
        lastLoadOk = false;
        lastLoadEntries = 0;
        lastSource = "none";
        try
        {
            string path = PathFor();
            // lastSource names the candidate being tried and is reset to "none" on every failure
            // path.
            lastSource = "file";
            if (!File.Exists(path))
            {
                path = SeedPath();
                lastSource = "seed";
            }
            if (!File.Exists(path))
            {
                lastSource = "none";
                lastError = "no file yet, no seed";
                return false;
            }

            string[] lines = File.ReadAllLines(path);
            if (lines.Length == 0 || lines[0].Trim() != Header)
            {
                lastSource = "none";
                lastError = "old or empty file";
                return false;
            }

            for (int i = 1; i < lines.Length; i++)
            {
                string[] f = lines[i].Split('\t');
                if (f.Length == 0) continue;

                if (f[0] == "K" && f.Length >= 3)
                {
                    int k, total;
                    // Totals are indexed by kind number; a K line with unparsable numbers or an
                    // out-of-range kind is ignored.
                    if (int.TryParse(f[1], out k) && int.TryParse(f[2], out total) && k >= 0 && k < totals.Length)
                        totals[k] = total;
                }
                else if (f[0] == "E" && f.Length >= 13)
                {
                    UnifiedLibraryEntry e = ParseEntry(f);
                    if (e == null) continue;
                    int k = (int)e.kind;
                    // Entries whose kind has no slot or a null list are skipped and not counted.
                    if (k < 0 || k >= lists.Length || lists[k] == null) continue;
                    lists[k].Add(e);
                    lastLoadEntries++;
                }
            }

            // Success requires at least one entry. Totals may already be changed even when this is
            // false, and entries added before an exception stay in the lists.
            lastLoadOk = lastLoadEntries > 0;
            if (!lastLoadOk) { lastSource = "none"; lastError = "file had no entries"; }
            else lastError = "";
        }
        catch (Exception ex)
        {
            lastError = "load: " + ex.Message;
            lastLoadOk = false;
            lastSource = "none";
        }
        lastLoadMs = (Time.realtimeSinceStartup - t0) * 1000f;
        return lastLoadOk;
    }

    /// <summary>
    /// The field order must match the indices in ParseEntry: E, kind, title, sub, search, thumbKey,
    /// hasColor, r, g, b, index, path, factoryId; colour alpha is not stored.
    /// </summary>
    static void AppendEntry(StringBuilder sb, UnifiedLibraryEntry e)
    {
        Color c = e.color;
        sb.Append("E\t").Append((int)e.kind).Append('\t')
          .Append(Clean(e.title)).Append('\t')
          .Append(Clean(e.sub)).Append('\t')
          .Append(Clean(e.search)).Append('\t')
          .Append(Clean(e.thumbKey)).Append('\t')
          .Append(e.hasColor ? '1' : '0').Append('\t')
          .Append(F(c.r)).Append('\t').Append(F(c.g)).Append('\t').Append(F(c.b)).Append('\t')
          .Append(e.index).Append('\t')
          .Append(Clean(ToPortable(e.filePath))).Append('\t')
          .Append(Clean(e.factoryId)).Append('\n');
    }

    static UnifiedLibraryEntry ParseEntry(string[] f)
    {
        int kind;
        if (!int.TryParse(f[1], out kind)) return null;

        UnifiedLibraryEntry e = new UnifiedLibraryEntry
        {
            kind = (UnifiedLibraryKind)kind,
            title = f[2],
            sub = f[3],
            search = f[4],
            thumbKey = f[5],
            hasColor = f[6] == "1"
        };
        float r, g, b;
        // An unparsable channel leaves its value at 0, because TryParse sets the out value to 0 on
        // failure.
        float.TryParse(f[7], NumberStyles.Float, CultureInfo.InvariantCulture, out r);
        float.TryParse(f[8], NumberStyles.Float, CultureInfo.InvariantCulture, out g);
        float.TryParse(f[9], NumberStyles.Float, CultureInfo.InvariantCulture, out b);
        e.color = new Color(r, g, b, 1f);

        int idx;
        // An unparsable index becomes -1.
        e.index = int.TryParse(f[10], out idx) ? idx : -1;
        e.filePath = FromPortable(f[11]);
        e.factoryId = f[12];
        e.fromCache = true;
        return e;
    }

    /// <summary>
    /// Tabs and line breaks delimit fields and lines, so they are replaced with spaces; null
    /// becomes empty.
    /// </summary>
    static string Clean(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
    }

    static string F(float v)
    {
        // Invariant culture with at most five decimals, so 0.123456 is written as "0.12346" and 1
        // as "1".
        return v.ToString("0.#####", CultureInfo.InvariantCulture);
    }
}
