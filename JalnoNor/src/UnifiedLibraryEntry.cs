// One item the user can click: a stamp, sample or pattern already on this machine, a reference
// image, a listing on Fab's site, or a JalnoNor factory whose output can be generated rather
// than downloaded.
//
// The kinds carry different payloads. One record with one kind tag keeps the panel's click
// path short.

using System;
using UnityEngine;

public class UnifiedLibraryEntry : System.Object
{
    public UnifiedLibraryKind kind;

    // What the panel shows.
    public string title = "";
    public string sub = "";

    // Lower-case haystack for the filter box.
    public string search = "";

    public Texture2D liveTexture;
    public string thumbKey = "";    // cache key for the thumbnail
    public bool hasColor;
    public Color color = Color.black;

    // The payload, one per kind.
    public int index = -1;
    public string filePath = "";

    public OnlineAsset asset;
    public PaintEntry paint;
    public LibraryItem personal;

    public ReferenceImageWindow refWindow;
    public FabListing fab;

    // Factory only: which factory. thumbKey is also set for cached entries.
    public string factoryId = "";
    public bool fromCache;

    public string Tooltip()
    {
        string tip = title;
        if (!string.IsNullOrEmpty(sub)) tip += "\n" + sub;
        // The kind label always ends the tooltip; sub is skipped when empty so no blank line
        // appears.
        tip += "\n" + UnifiedLibraryCatalog.KindLabel(kind);
        return tip;
    }

    // Every term is AND-matched against the haystack. Taking the array in rather than
    // splitting here lets the panel parse the box once per keystroke instead of once per entry.
    public bool Matches(string[] words)
    {
        // A null or empty term list matches every entry, so a blank filter box shows the whole
        // library.
        if (words == null || words.Length == 0) return true;
        for (int i = 0; i < words.Length; i++)
        {
            // Ordinal and case-sensitive, so callers must pass lower-case terms to match the
            // lower-case haystack.
            if (search.IndexOf(words[i], StringComparison.Ordinal) < 0) return false;
        }
        return true;
    }
}
