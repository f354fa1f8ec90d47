// The project's record of one material a provider offers online: identity, credits, maps and download offers.
using System;
using System.Collections.Generic;
using JalnoNor.PBR;

/// <summary>
/// One material in the online catalogue. <see cref="offers"/> holds the downloadable
/// resolutions; <see cref="availableMaps"/> the channels the material comes with.
/// </summary>
[Serializable]
public class OnlineAsset
{
    public string provider = "";
    public string id = "";
    public string title = "";
    public string sourceUrl = "";
    public string thumbnailUrl = "";
    public string license = "";
    public string licenseNote = "";
    public List<string> authors = new List<string>();
    public List<string> tags = new List<string>();
    public List<PaintChannel> availableMaps = new List<PaintChannel>();
    public List<OnlineMapOffer> offers = new List<OnlineMapOffer>();

    /// <summary>"by A, B", or the provider when no author is named.</summary>
    public string AuthorLine()
    {
        if (authors == null || authors.Count == 0) return string.IsNullOrEmpty(provider) ? "" : "from " + provider;
        return "by " + string.Join(", ", authors.ToArray());
    }

    /// <summary>The map names in display form, comma separated.</summary>
    public string MapListText()
    {
        if (availableMaps == null || availableMaps.Count == 0) return "";
        List<string> names = new List<string>(availableMaps.Count);
        for (int i = 0; i < availableMaps.Count; i++) names.Add(OnlineMapNames.Display(availableMaps[i]));
        return string.Join(", ", names.ToArray());
    }

    /// <summary>
    /// True when every word of <paramref name="query"/> occurs (case-insensitive) in the title,
    /// id, provider, a tag or an author. An empty query matches everything.
    /// </summary>
    public bool MatchesQuery(string query)
    {
        if (string.IsNullOrEmpty(query)) return true;
        string[] words = query.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
        for (int w = 0; w < words.Length; w++)
        {
            if (!Has(words[w])) return false;
        }
        return true;
    }

    private bool Has(string word)
    {
        if (Contains(title, word) || Contains(id, word) || Contains(provider, word)) return true;
        if (tags != null) for (int i = 0; i < tags.Count; i++) if (Contains(tags[i], word)) return true;
        if (authors != null) for (int i = 0; i < authors.Count; i++) if (Contains(authors[i], word)) return true;
        return false;
    }

    private static bool Contains(string hay, string word)
    {
        return !string.IsNullOrEmpty(hay) && hay.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
