/*
 * Fetches and reads the JalnoNor material catalog: CatalogUrl picks the address,
 * BuildCatalogRequest fetches it, and ParseCatalog turns the JSON into OnlineAsset entries through
 * ParseOne. Each asset's downloads become archive offers, so the provider reports that no
 * per-asset file lookup is needed. BuildFilesRequest then returns null, and ParseFiles only checks
 * that offers exist.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// JalnoNor's own material catalog, read from the address in the setting
/// "smp.online.jalnonor.catalogUrl" (by default a catalog served on this machine). The catalog
/// is JSON: { "assets": [ { "id", "title", "url", "license", "authors": [..], "tags": [..],
/// "thumbnail", "maps": ["Color", "Roughness", ..], "downloads": [ { "resolution", "url",
/// "size" } ] } ] }, each download a zip of the maps. Assets without a download are dropped.
/// </summary>
public class JalnoNorMaterialsProvider : IOnlineProvider
{
    public const string ProviderName = "JalnoNor Materials";
    public const string UrlKey = "smp.online.jalnonor.catalogUrl";
    public const string DefaultUrl = "http://localhost:8080/jalnonor-materials/catalog.json";

    public string Name { get { return ProviderName; } }
    public string SiteUrl { get { return CatalogUrl(); } }
    public bool NeedsFileLookup { get { return false; } }

    public static string CatalogUrl()
    {
        // An unset key reads as "", and so does a value saved as empty; both fall back to
        // DefaultUrl.
        string url = PlayerPrefs.GetString(UrlKey, "");
        return string.IsNullOrEmpty(url) ? DefaultUrl : url;
    }

    public UnityWebRequest BuildCatalogRequest()
    {
        return OnlineHttp.Get(CatalogUrl());
    }

    public List<OnlineAsset> ParseCatalog(string json, out string error)
    {
        error = "";
        var assets = new List<OnlineAsset>();
        JsonValue root = JsonValue.Parse(json);
        if (root == null)
        {
            error = "JalnoNor could not read its material catalog.\n\nDetails: " + JsonValue.LastError;
            return assets;
        }
        // Accepts either a bare array of assets or an object holding an "assets" array. Anything
        // else ends with an error and an empty list.
        JsonValue list = root.IsArray ? root : root.Member("assets");
        if (list == null || !list.IsArray)
        {
            error = "The material catalog has no asset list.";
            return assets;
        }
        for (int i = 0; i < list.Count; i++)
        {
            // ParseOne gives null for entries it rejects, so one bad entry is skipped without
            // failing the rest of the catalog.
            OnlineAsset a = ParseOne(list.At(i));
            if (a != null) assets.Add(a);
        }
        return assets;
    }

    OnlineAsset ParseOne(JsonValue node)
    {
        if (node == null || !node.IsObject) return null;
        string id = node.Str("id", "");
        // The id is the only required field, and the title falls back to it.
        if (id.Length == 0) return null;
        var a = new OnlineAsset();
        a.provider = ProviderName;
        a.id = id;
        a.title = node.Str("title", id);
        a.sourceUrl = node.Str("url", "");
        a.license = node.Str("license", "");
        a.authors = node.StringArray("authors");
        a.tags = node.StringArray("tags");
        a.thumbnailUrl = node.Str("thumbnail", "");
        foreach (string word in node.StringArray("maps"))
        {
            PaintChannel ch;
            // Unrecognised map words are ignored and repeats are kept out. The list is then put in
            // canonical order, so ["Roughness", "Color", "Color"] leaves two channels in canonical
            // order.
            if (OnlineMapNames.AmbientCgMapWord(word, out ch) && !a.availableMaps.Contains(ch)) a.availableMaps.Add(ch);
        }
        a.availableMaps = OnlineMapNames.InCanonicalOrder(a.availableMaps);
        JsonValue downloads = node.Member("downloads");
        if (downloads != null && downloads.IsArray)
        {
            for (int i = 0; i < downloads.Count; i++)
            {
                JsonValue d = downloads.At(i);
                // A download without a url is skipped. A missing resolution reads as "1K" and a
                // missing size as 0.
                if (d == null || !d.IsObject || d.Str("url", "").Length == 0) continue;
                var offer = new OnlineMapOffer();
                offer.resolution = d.Str("resolution", "1K");
                offer.isArchive = true;
                offer.archiveUrl = d.Str("url", "");
                offer.totalBytes = d.Long("size", 0L);
                a.offers.Add(offer);
            }
        }
        // An asset left with no usable download is dropped here.
        return a.offers.Count > 0 ? a : null;
    }

    public UnityWebRequest BuildFilesRequest(OnlineAsset asset)
    {
        return null;
    }

    public bool ParseFiles(OnlineAsset asset, string json, out string error)
    {
        error = "";
        // Succeeds only for an asset whose offers came from the catalog. The error is always left
        // empty.
        return asset != null && asset.offers.Count > 0;
    }
}
