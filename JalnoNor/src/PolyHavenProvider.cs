/*
 * Turns Poly Haven's texture catalogue into OnlineAsset entries and, per asset, into downloadable
 * map offers. A caller sends BuildCatalogRequest and passes the response body to ParseCatalog.
 * Because NeedsFileLookup is true, each chosen asset then needs BuildFilesRequest and ParseFiles
 * before it has any offers. ParseFiles walks the fixed resolutions and asks FindFile for every
 * channel, trying the provider's map keys and the shared format preference. The API root is read
 * from PlayerPrefs on every request, so a changed setting takes effect on the next call.
 */
using System;
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine.Networking;

/// <summary>
/// Texture catalog from Poly Haven's public API: the asset list is one object keyed by asset id
/// (api.polyhaven.com/assets?t=textures); the files of one asset come from a second request
/// (api.polyhaven.com/files/&lt;id&gt;), keyed by map, then resolution, then format. Each
/// resolution becomes one offer of separate map files.
/// </summary>
public class PolyHavenProvider : IOnlineProvider
{
    public const string ProviderName = "Poly Haven";

    /// <summary>
    /// This PlayerPrefs key can hold a different API root; without it, the public API is used.
    /// </summary>
    public const string UrlKey = "smp.online.polyhaven.url";
    private static string ApiRoot { get { return UnityEngine.PlayerPrefs.GetString(UrlKey, "https://api.polyhaven.com"); } }
    /// <summary>
    /// Offers are created in this order, smallest resolution first.
    /// </summary>
    private static readonly string[] Resolutions = { "1k", "2k", "4k" };

    public string Name { get { return ProviderName; } }
    public string SiteUrl { get { return "https://polyhaven.com"; } }
    public bool NeedsFileLookup { get { return true; } }

    public UnityWebRequest BuildCatalogRequest()
    {
        return OnlineHttp.Get(ApiRoot + "/assets?t=textures");
    }

    public List<OnlineAsset> ParseCatalog(string json, out string error)
    {
        error = "";
        JsonValue root = JsonValue.Parse(json ?? "");
        if (root == null)
        {
            // Parse returns null for unreadable text, and LastError carries the parser's detail.
            error = "JalnoNor could not read the list Poly Haven sent back.\n\nDetails: " + JsonValue.LastError;
            return null;
        }
        if (!root.IsObject)
        {
            error = "Poly Haven answered, but not with a texture list.";
            return null;
        }

        List<OnlineAsset> assets = new List<OnlineAsset>();
        // Each top-level key is an asset id whose value describes that asset.
        foreach (string id in root.Keys())
        {
            JsonValue node = root.Member(id);
            // Empty ids and non-object entries are skipped without producing an error.
            if (string.IsNullOrEmpty(id) || node == null || !node.IsObject) { continue; }
            OnlineAsset asset = new OnlineAsset();
            asset.provider = ProviderName;
            asset.id = id;
            asset.title = node.Str("name", id);
            asset.sourceUrl = "https://polyhaven.com/a/" + id;
            // Every asset gets this fixed licence; it is not read from the response.
            asset.license = "CC0 1.0";
            JsonValue authors = node.Member("authors");
            // The author names are the keys of the "authors" object, and the values are ignored.
            // When there are none, the provider name stands in.
            if (authors != null && authors.IsObject) { asset.authors.AddRange(authors.Keys()); }
            if (asset.authors.Count == 0) { asset.authors.Add("Poly Haven"); }
            asset.tags = node.StringArray("tags");
            // Categories are merged into the tags, skipping any that are already present.
            foreach (string c in node.StringArray("categories"))
            {
                if (!asset.tags.Contains(c)) { asset.tags.Add(c); }
            }
            // When the entry gives no thumbnail, one is built from the asset id.
            asset.thumbnailUrl = node.Str("thumbnail_url", "https://cdn.polyhaven.com/asset_img/thumbs/" + id + ".png?width=256&height=256");
            assets.Add(asset);
        }
        return assets;
    }

    public UnityWebRequest BuildFilesRequest(OnlineAsset asset)
    {
        if (asset == null || string.IsNullOrEmpty(asset.id)) { return null; }
        // The id is escaped because it becomes a path segment.
        return OnlineHttp.Get(ApiRoot + "/files/" + Uri.EscapeDataString(asset.id));
    }

    /// <summary>
    /// Fills the asset's maps and offers from its file list: one offer per resolution that has a
    /// color map, holding the best format of every map Poly Haven names for each channel.
    /// </summary>
    public bool ParseFiles(OnlineAsset asset, string json, out string error)
    {
        error = "";
        JsonValue root = JsonValue.Parse(json ?? "");
        if (root == null || !root.IsObject)
        {
            error = "Poly Haven did not send a readable file list for " + (asset != null ? asset.title : "this texture") + ".";
            return false;
        }

        List<PaintChannel> found = new List<PaintChannel>();
        // Any earlier offers are replaced on each parse.
        asset.offers = new List<OnlineMapOffer>();
        foreach (string res in Resolutions)
        {
            OnlineMapOffer offer = new OnlineMapOffer();
            // The resolution is shown in upper case, so "2k" becomes "2K".
            offer.resolution = res.ToUpperInvariant();
            offer.mapUrls = new Dictionary<PaintChannel, string>();
            foreach (PaintChannel ch in OnlineMapNames.All)
            {
                long size;
                string url = FindFile(root, OnlineMapNames.PolyHavenKeys(ch), res, out size);
                if (string.IsNullOrEmpty(url)) { continue; }
                offer.mapUrls[ch] = url;
                // A file with no size adds 0, so totalBytes can undercount.
                offer.totalBytes += size;
                // The channels found are collected across all resolutions, not just the offers
                // that are kept.
                if (!found.Contains(ch)) { found.Add(ch); }
            }
            // A resolution without a colour map is dropped as an offer. Its other maps still
            // appear in availableMaps, because found was already updated.
            if (offer.mapUrls.ContainsKey(PaintChannel.Albedo)) { asset.offers.Add(offer); }
        }
        asset.availableMaps = OnlineMapNames.InCanonicalOrder(found);
        if (asset.offers.Count == 0)
        {
            error = (asset.title ?? "This texture") + " has no color map to download.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Map keys are tried in order, and within each the formats are tried in preference order; the
    /// first file with a non-empty url wins. The map key must match exactly, while the resolution
    /// and format match ignoring case. Returns null with size 0 when nothing matches.
    /// </summary>
    private static string FindFile(JsonValue root, string[] keys, string res, out long size)
    {
        size = 0L;
        foreach (string key in keys)
        {
            JsonValue map = root.Member(key);
            JsonValue atRes = map != null ? map.MemberIgnoreCase(res) : null;
            if (atRes == null || !atRes.IsObject) { continue; }
            foreach (string format in OnlineMapNames.FormatPreference)
            {
                JsonValue file = atRes.MemberIgnoreCase(format);
                if (file == null || !file.IsObject) { continue; }
                string url = file.Str("url", "");
                if (string.IsNullOrEmpty(url)) { continue; }
                size = file.Long("size", 0L);
                return url;
            }
        }
        return null;
    }
}
