using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Loads Resources/PaintDatabase/paints.csv and answers nearest-paint queries.
/// </summary>
public class PaintDatabase : MonoBehaviour
{
    /// <summary>
    /// Relative to a Resources/ folder, WITHOUT the .csv extension - Resources.Load is
    /// extension-less and would otherwise miss the file.
    /// </summary>
    public const string ResourcePath = "PaintDatabase/paints";

    /// <summary>
    /// True once the last load produced at least one entry.
    /// </summary>
    public bool loaded = false;

    /// <summary>
    /// All loaded paints; null until the first Load().
    /// </summary>
    private List<PaintEntry> entries;

    /// <summary>
    /// Distinct brand names, sorted - rebuilt once per (re)load rather than recollected
    /// every time the UI asks for the dropdown contents.
    /// </summary>
    private List<string> brands;

    /// <summary>
    /// Lazy so a caller that reads it before anything called Load() still gets data.
    /// </summary>
    public List<PaintEntry> Entries
    {
        // Load runs only while entries is null; a failed load leaves an empty list, so it is not
        // retried.
        get { if (entries == null) Load(); return entries; }
    }
    public List<string> Brands
    {
        get { if (entries == null) Load();  return brands; }
    }
    /// <summary>
    /// Distinct line names within a brand (empty list when the brand is unknown).
    /// </summary>
    public List<string> LinesFor(string brand)
    {
        if (entries == null) Load();
        List<string> lines;
        // Returns the stored list itself, so callers mutating it change the database's copy.
        if (brand != null && linesByBrand.TryGetValue(brand, out lines)) {
            return lines;
        }
        return new List<string>();
    }

    /// <summary>
    /// Full database reload - clears everything first so no duplicates or stale data remain.
    /// </summary>
    public void Load()
    {
        // Every collection and status is reset first, so a failed load leaves empty data rather
        // than stale data.
        entries = new List<PaintEntry>();
        brands = new List<string>();
        linesByBrand.Clear();
        loaded = false;
        loadError = "";

        TextAsset csv = Resources.Load<TextAsset>(ResourcePath);
        if (csv == null) {
            loadError = "Resources/PaintDatabase/paints.csv is missing";
            Debug.LogError("[PaintDatabase] " + loadError);
            return;
        }

        List<List<string>> rows = PaintCsv.Parse(csv.text);
        // The text is parsed; the TextAsset is no longer needed.
        Resources.UnloadAsset(csv);

        // rows[0] is the header.
        if (rows.Count < 2 || rows[0].Count < 12) {
            loadError =  "paints.csv header not recognized";
            Debug.LogError("[PaintDatabase] " + loadError);
            return;
        }

        HashSet<string> brandSet = new HashSet<string>();
        Dictionary<string, HashSet<string>> lineSet = new Dictionary<string, HashSet<string>>();

        for (int r = 1; r < rows.Count; r++)
        {
            List<string> cells = rows[r];
            if (cells.Count < 12) {
                continue;
            }
            PaintEntry e = new PaintEntry();
            e.id = cells[0];
            e.brand = cells[1];
            e.line = cells[2];
            e.code = cells[3];
            e.name =  cells[4];
            e.hex = cells[5];
            int ri, gi, bi;
            float L, A, B;
            if (int.TryParse(cells[6], out ri)
                && int.TryParse(cells[7], out gi)
                && int.TryParse(cells[8], out bi)
                && float.TryParse(cells[9], NumberStyles.Float, CultureInfo.InvariantCulture, out L)
                && float.TryParse(cells[10], NumberStyles.Float, CultureInfo.InvariantCulture, out A)
                && float.TryParse(cells[11], NumberStyles.Float, CultureInfo.InvariantCulture, out B))
            {
                // RGB values are cast to byte without clamping, so values outside 0..255 wrap.
                e.rgb = new Color32((byte)ri, (byte)gi, (byte)bi, 255);
                e.labL = L;
                e.labA = A;
                e.labB = B;
                entries.Add(e);
                // The first entry of a brand creates its line set.
                if (brandSet.Add(e.brand)) {
                    lineSet[e.brand] = new HashSet<string>();
                }
                lineSet[e.brand].Add(e.line);
            }

            // Rows with non-numeric colour cells are skipped rather than loaded as a
            // bogus (0,0,0) entry.
        }
        brands.AddRange(brandSet);
        brands.Sort(System.StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, HashSet<string>> kv in lineSet)
        {
            List<string> l = new List<string>(kv.Value);
            l.Sort(System.StringComparer.OrdinalIgnoreCase);
            linesByBrand[kv.Key] = l;
        }
        loaded = entries.Count > 0;
        if (!loaded) {
            loadError = "paints.csv parsed to zero rows";
            Debug.LogError("[PaintDatabase] " + loadError);
        }
    }

    /// <summary>
    /// Brand/line filtered query - returns matches in increasing score, at most 'count'
    /// of them, each paired with its match score.
    /// </summary>
    public List<KeyValuePair<PaintEntry, float>> Nearest(Color target, int count, 
                                                         string brandFilter, string lineFilter)
    {
        List<KeyValuePair<PaintEntry, float>> best = new List<KeyValuePair<PaintEntry, float>>();
        List<PaintEntry> all = Entries;
        if (all.Count == 0 || count <= 0) {
            return best;
        }

        float targetL, targetA, targetB;
        PaintColorMatch.RgbToLab(target,  out targetL, out targetA, out targetB);
        for(int i = 0; i < all.Count; i++) {
            PaintEntry e = all[i];
            if (string.IsNullOrEmpty(brandFilter) == false && e.brand != brandFilter) {
                continue;
            }
            if (string.IsNullOrEmpty(lineFilter) == false && e.line != lineFilter) {
                continue;
            }
            float score = PaintColorMatch.MatchScore(targetL, targetA, targetB, e.labL, e.labA, e.labB);
   
            // Insertion sort into a tiny ordered list.
            int slot = best.Count;
            // Ties keep earlier entries ahead, since only strictly larger scores are shifted.
            while (slot > 0 && best[slot - 1].Value > score) {
                slot--;
            }
            // A score past the last of a full list is dropped; inserting at a full list trims the
            // tail.
            if (slot < count) {
                 best.Insert(slot, new KeyValuePair<PaintEntry, float>(e, score));
                if (best.Count > count) {
                    best.RemoveAt(best.Count - 1);
                }   
            }

        }
        return best;
    }
  

    /// <summary>
    /// The last load problem; empty when the load succeeded.
    /// </summary>
    public string loadError = "";
    private readonly Dictionary<string, List<string>> linesByBrand = new Dictionary<string, List<string>>();
}
