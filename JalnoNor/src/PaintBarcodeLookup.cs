using System;
using System.Collections.Generic;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Barcode -> paint. The lookup is:
///   1. the taught book - a stale id simply finds no paint;
///   2. Tamiya's item number, which the barcode spells out;
///   3. a catalog number contained in the barcode.
/// Anything left is shown, ranked, as candidates to confirm.
/// </summary>
public class PaintBarcodeLookup : MonoBehaviour
{
    public PaintDatabase database;
    public PaintBarcodeBook book;

    /// <summary>Strongest candidates to show when the barcode names no paint.</summary>
    public int maxCandidates = 8;

    /// <summary>The last code resolved and its answer.</summary>
    public string lastCode = "";
    public string lastAnswer = "";

    /// <summary>
    /// Built on the first FindById and never rebuilt. Where two entries share an id, the later one
    /// wins.
    /// </summary>
    private Dictionary<string, PaintEntry> byId;

    /// <summary>A paint by id, or null.</summary>
    public PaintEntry FindById(string id)
    {
        if (string.IsNullOrEmpty(id) || database == null) return null;
        if (byId == null)
        {
            byId = new Dictionary<string, PaintEntry>();
            foreach (var entry in database.Entries)
                if (!string.IsNullOrEmpty(entry.id)) byId[entry.id] = entry;
        }
        return byId.TryGetValue(id, out var found) ? found : null;
    }

    public PaintBarcodeMatch Resolve(string raw)
    {
        var match = new PaintBarcodeMatch();
        match.code = BarcodePatterns.Normalize(raw);
        lastCode = match.code;
        // lastCode and lastAnswer are updated on every call, including rejected input.
        if (match.code.Length == 0) { lastAnswer = "not a valid barcode"; return match; }

        // Worked out before any lookup, so even an unknown barcode can still name its brand.
        match.prefixBrands = PaintBarcodeRules.BrandsForPrefix(match.code);

        // 1. Taught here already; the barcode number is the whole key.
        if (book != null)
        {
            string id = book.Lookup(match.code);
            if (id != null)
            {
                var paint = FindById(id);
                // A taught answer outranks every rule below. Teaching a code overrides a wrong
                // automatic match.
                if (paint != null) { match.paint = paint; match.source = PaintBarcodeMatch.Source.Taught;
                                     lastAnswer = "taught: " + paint.DisplayName(); return match; }
                // Taught, but the paint is no longer in the database: keep the id so the answer can say so.
                match.staleTaughtId = id;
            }
        }

        // A taught answer needs the database too, so with no database only the stale id can come
        // back.
        if (database == null) { lastAnswer = "no paint database"; return match; }
        var entries = database.Entries;

        // 2. A Tamiya item number spelled out by the barcode.
        string tamiya = PaintBarcodeRules.TamiyaCode(match.code);
        if (tamiya != null)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                // Only the first Tamiya entry with this code is used. Codes are compared
                // case-insensitively, so "x-5" matches "X-5".
                if (e.brand == "Tamiya" && string.Equals(e.code, tamiya, StringComparison.OrdinalIgnoreCase))
                {
                    match.paint = e; match.source = PaintBarcodeMatch.Source.TamiyaItem;
                    lastAnswer = "tamiya item: " + e.DisplayName(); return match;
                }
            }
        }

        // 3. The barcode number contains the manufacturer's part number.
        var candidates = new List<PaintEntry>();
        var weight = new List<int>();
        PaintEntry sureThing = null;
        int sureThings = 0;
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            int hit = PaintBarcodeRules.ContainmentScore(match.code, e.code);
            // Catalog codes with fewer than four digits always score 0 and never become
            // candidates.
            if (hit == 0) continue;
            // Brand names are compared exactly, so they must be spelled here just as in the
            // Prefixes table.
            bool matchingBrand = match.prefixBrands.Contains(e.brand);

            // The barcode spells out a complete catalog number of a brand that owns its prefix.
            // If exactly one paint does so, that is the answer.
            if (hit == 3 && matchingBrand) { sureThing = e; sureThings++; }

            // Rank by containment strength, paints of the prefix's brand first.
            int w = hit * 10 + (matchingBrand ? 50 : 0);
            // This is an insertion sort that stops at the first weight that is not lower. Equal
            // weights keep database order. Example: an exact match of the prefix brand weighs
            // 3*10+50 = 80, and a start/end match of another brand weighs 2*10 = 20.
            int at = candidates.Count;
            while (at > 0 && weight[at - 1] < w) at--;
            candidates.Insert(at, e); weight.Insert(at, w);
        }

        // With two or more exact prefix-brand matches there is no single answer, so they are all
        // shown as candidates instead.
        if (sureThings == 1)
        { match.paint = sureThing; match.source = PaintBarcodeMatch.Source.CatalogNumber;
          lastAnswer = "catalog number: " + sureThing.DisplayName(); return match; }

        // If any candidate belongs to a brand owning the barcode's prefix, show only those brands' paints.
        bool restrictByPrefix = false;
        for (int i = 0; i < candidates.Count; i++)
            if (match.prefixBrands.Contains(candidates[i].brand)) { restrictByPrefix = true; break; }

        int shown = 0;
        for (int i = 0; i < candidates.Count && shown < maxCandidates; i++)
        {
            // This filter is applied before the limit, so other brands never push prefix-brand
            // paints out of the top maxCandidates.
            if (restrictByPrefix && !match.prefixBrands.Contains(candidates[i].brand)) continue;
            match.candidates.Add(candidates[i]);
            shown++;
        }

        lastAnswer = match.candidates.Count > 0
            ? match.candidates.Count + " candidates"
            : match.prefixBrands.Count > 0 ? "unknown " + match.prefixBrands[0] + " barcode" : "unknown barcode";
        return match;
    }
}

public class PaintBarcodeMatch
{
    public enum Source { None, Taught, CatalogNumber, TamiyaItem }

    public string code = "";
    public PaintEntry paint;
    public Source source = Source.None;

    // Brands whose GS1 prefix the barcode starts with, known even when the paint itself is not.
    public List<string> prefixBrands = new List<string>();

    public List<PaintEntry> candidates = new List<PaintEntry>();

    /// <summary>
    /// Set when the taught book named a paint for this barcode but that paint is no longer in the database.
    /// </summary>
    public string staleTaughtId = "";

    /// <summary>One short sentence naming how the answer was worked out.</summary>
    public string HowText()
    {
        switch (source)
        {
            case Source.Taught:        return "You linked this barcode to this paint.";
            case Source.CatalogNumber: return "The catalog number is printed inside the barcode.";
            case Source.TamiyaItem:    return "Read from Tamiya's item number in the barcode.";
            default:                   return "";
        }
    }
}
