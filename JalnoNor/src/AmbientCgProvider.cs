/*
 * Fetches the ambientCG material list one page at a time and turns it into OnlineAsset entries.
 * BuildPageRequest builds the request for each page. HasMorePages reads a reply to tell whether
 * another page exists. IsCompleteCatalog and ParseCatalog expect page bodies joined with
 * PageSeparator; ParseCatalog splits them again, parses each page through ParsePage and ParseOne,
 * and drops repeated asset ids. Each asset already carries one zip download offer per resolution,
 * so BuildFilesRequest returns null and ParseFiles succeeds without doing anything.
 */
using System;
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine.Networking;

/// <summary>
/// Material catalog from ambientCG, read page by page. Every material offers one zip archive per
/// resolution, so no separate file lookup is needed.
/// </summary>
public class AmbientCgProvider : IOnlineProvider, IOnlinePagedProvider
{
    public const string ProviderName = "ambientCG";
    public const string UrlKey = "smp.online.ambientcg.url";

    /// <summary>
    /// The key is searched with its quotes, so only the JSON member name matches and not the same
    /// word inside some value.
    /// </summary>
    private const string NextPageKey = "\"nextPageHttp\"";
    /// <summary>
    /// Only this many leading characters are searched. A next page key placed further into the body
    /// is not seen, and the page then counts as the last one.
    /// </summary>
    private const int NextPageSearchLength = 4000;

    /// <summary>
    /// Tried in this order by PickThumbnail, ignoring case; a key listed earlier wins over later
    /// ones.
    /// </summary>
    private static readonly string[] ThumbKeys =
    {
        "256-JPG-242424", "256-PNG-242424", "512-JPG-242424", "256-JPG", "256-PNG", "512-JPG", "512-PNG"
    };
    /// <summary>
    /// Offers are built in this order, and a resolution not listed here is never offered.
    /// </summary>
    private static readonly string[] Resolutions = { "1K", "2K", "4K" };

    /// <summary>
    /// Sent as the page size and also used as the step between page offsets.
    /// </summary>
    public int catalogLimit = 500;
    public int maxPages = 20;
    public string sort = "popular";

    /// <summary>
    /// ParseCatalog and IsCompleteCatalog split stored text on this marker, so a page body that
    /// contained it would be cut in two.
    /// </summary>
    public string PageSeparator { get { return "\n#JALNONOR-PAGE#\n"; } }
    public int MaxPages { get { return maxPages; } }
    public string Name { get { return ProviderName; } }
    public string SiteUrl { get { return "https://ambientcg.com"; } }
    public bool NeedsFileLookup { get { return false; } }

    public UnityWebRequest BuildCatalogRequest()
    {
        // The first catalog request is page 0, which is sent without an offset parameter.
        return BuildPageRequest(0);
    }

    public UnityWebRequest BuildPageRequest(int pageIndex)
    {
        // Example: page 2 with a limit of 500 gives offset 1000. Page 0 gives 0, and then the
        // offset parameter is left out of the URL.
        int offset = pageIndex * catalogLimit;
        // The base address is read from PlayerPrefs under UrlKey, with the public site as the
        // default. Sort and limit are inserted as they are.
        string url = UnityEngine.PlayerPrefs.GetString(UrlKey, "https://ambientcg.com") + "/api/v3/assets?type=material&sort=" + sort
                     + "&limit=" + catalogLimit.ToString()
                     + (offset > 0 ? "&offset=" + offset.ToString() : "")
                     + "&include=downloads,thumbnails,maps,title,url,tags,releaseDate";
        return OnlineHttp.Get(url);
    }

    /// <summary>
    /// Looks for the next page link near the top of a page. A string value there means there is another page.
    /// </summary>
    public bool HasMorePages(string pageBody)
    {
        if (string.IsNullOrEmpty(pageBody)) { return false; }

        int searchLength = Math.Min(pageBody.Length, NextPageSearchLength);
        int keyAt = pageBody.IndexOf(NextPageKey, 0, searchLength, StringComparison.Ordinal);
        if (keyAt < 0) { return false; }

        // After the key, spaces, colons, tabs and line breaks are skipped, and the first other
        // character decides. A quote starts a string value and means another page; anything else,
        // such as the n of null, means none. For example, "nextPageHttp": "..." gives true and
        // "nextPageHttp":null gives false.
        int valueAt = keyAt + NextPageKey.Length;
        while (valueAt < pageBody.Length && IsSeparator(pageBody[valueAt])) { valueAt++; }
        // A body that ends right after the key also gives false.
        return valueAt < pageBody.Length && pageBody[valueAt] == '"';
    }

    private static bool IsSeparator(char one)
    {
        return one == ' ' || one == ':' || one == '\t' || one == '\r' || one == '\n';
    }

    /// <summary>
    /// A catalog is complete when its last page has no next page.
    /// </summary>
    public bool IsCompleteCatalog(string body)
    {
        if (string.IsNullOrEmpty(body)) { return false; }
        // Only the text after the last separator is checked. A body without any separator is
        // itself the last page, and a null or empty body is never complete.
        int separatorAt = body.LastIndexOf(PageSeparator, StringComparison.Ordinal);
        string lastPage = separatorAt < 0 ? body : body.Substring(separatorAt + PageSeparator.Length);
        return !HasMorePages(lastPage);
    }

    public UnityWebRequest BuildFilesRequest(OnlineAsset asset)
    {
        // No per-asset request is needed, because ParseOne already fills each asset's offers from
        // the catalog.
        return null;
    }

    public bool ParseFiles(OnlineAsset asset, string json, out string error)
    {
        error = "";
        return true;
    }

    /// <summary>
    /// Parses all pages joined by the page separator. Only the first page has to be readable; an asset
    /// that appears on more than one page is kept once.
    /// </summary>
    public List<OnlineAsset> ParseCatalog(string json, out string error)
    {
        error = "";
        if (json == null) { json = ""; }

        // StringSplitOptions.None keeps empty pieces, such as the one after a trailing separator,
        // and each piece goes through ParsePage like any other page.
        string[] pages = json.Split(new string[] { PageSeparator }, StringSplitOptions.None);
        List<OnlineAsset> assets = null;
        HashSet<string> seenIds = new HashSet<string>();
        for (int pageIndex = 0; pageIndex < pages.Length; pageIndex++)
        {
            string pageError;
            List<OnlineAsset> pageAssets = ParsePage(pages[pageIndex], out pageError);
            // If the first page fails, the whole catalog fails with that page's message. A later
            // page that fails is skipped, so the assets of the readable pages are still returned.
            if (pageAssets == null)
            {
                if (pageIndex == 0)
                {
                    error = pageError;
                    return null;
                }
                continue;
            }

            // The list is created at the first readable page, with a capacity that assumes every
            // page is as full as this one.
            if (assets == null) { assets = new List<OnlineAsset>(pageAssets.Count * pages.Length); }
            foreach (OnlineAsset asset in pageAssets)
            {
                // HashSet.Add returns false for an id already seen, so the first page that holds
                // an id wins and later copies are dropped.
                if (seenIds.Add(asset.id)) { assets.Add(asset); }
            }
        }
        return assets ?? new List<OnlineAsset>();
    }

    private List<OnlineAsset> ParsePage(string json, out string error)
    {
        error = "";
        // A null root means the text was not valid JSON; JsonValue.LastError is passed on in the
        // message.
        JsonValue root = JsonValue.Parse(json);
        if (root == null)
        {
            error = "JalnoNor could not read the list ambientCG sent back.\n\nDetails: " + JsonValue.LastError;
            return null;
        }

        // The page must have an assets member that is an array. Entries that ParseOne rejects are
        // left out without raising an error.
        JsonValue list = root.Member("assets");
        if (list == null || !list.IsArray)
        {
            error = "ambientCG answered, but not with a material list.";
            return null;
        }

        List<OnlineAsset> assets = new List<OnlineAsset>();
        for (int index = 0; index < list.Count; index++)
        {
            OnlineAsset asset = ParseOne(list.At(index));
            if (asset != null) { assets.Add(asset); }
        }
        return assets;
    }

    private OnlineAsset ParseOne(JsonValue node)
    {
        if (node == null || !node.IsObject) { return null; }

        // assetId is preferred, with id as the fallback. An entry with neither is dropped.
        string id = node.Str("assetId", node.Str("id", ""));
        if (string.IsNullOrEmpty(id)) { return null; }

        OnlineAsset asset = new OnlineAsset();
        asset.provider = ProviderName;
        asset.id = id;
        asset.title = node.Str("title", id);
        asset.sourceUrl = node.Str("url", "https://ambientcg.com/a/" + id);
        // License and author are fixed values for every asset and are not read from the reply.
        asset.license = "CC0 1.0";
        asset.authors.Add("ambientCG.com (Robin Sample)");
        asset.tags = node.StringArray("tags");
        asset.thumbnailUrl = PickThumbnail(node.Member("thumbnails"));
        asset.availableMaps = ParseMaps(node.Member("maps"));
        asset.offers = ParseDownloads(node.Member("downloads"));

        // Without a downloadable archive the material is of no use.
        if (asset.offers.Count == 0) { return null; }
        return asset;
    }

    private List<PaintChannel> ParseMaps(JsonValue maps)
    {
        List<PaintChannel> channels = new List<PaintChannel>();
        if (maps == null || !maps.IsArray) { return channels; }

        for (int index = 0; index < maps.Count; index++)
        {
            JsonValue map = maps.At(index);
            PaintChannel channel;
            // Words that OnlineMapNames.AmbientCgMapWord does not know are ignored, and a channel
            // named twice is kept once. The list is then put into canonical order.
            if (map != null && OnlineMapNames.AmbientCgMapWord(map.AsString(""), out channel) && !channels.Contains(channel))
            {
                channels.Add(channel);
            }
        }
        return OnlineMapNames.InCanonicalOrder(channels);
    }

    /// <summary>
    /// Takes the first preferred thumbnail that is there, otherwise any thumbnail at all.
    /// </summary>
    private string PickThumbnail(JsonValue thumbs)
    {
        if (thumbs == null || !thumbs.IsObject) { return ""; }

        for (int keyIndex = 0; keyIndex < ThumbKeys.Length; keyIndex++)
        {
            // A preferred key whose value is empty does not stop the search; the next key is
            // tried.
            JsonValue thumb = thumbs.MemberIgnoreCase(ThumbKeys[keyIndex]);
            if (thumb == null) { continue; }
            string url = thumb.AsString("");
            if (!string.IsNullOrEmpty(url)) { return url; }
        }

        // If no preferred key matches, the first key in the order Keys() returns whose value is a
        // non-empty string is used.
        List<string> keys = thumbs.Keys();
        for (int keyIndex = 0; keyIndex < keys.Count; keyIndex++)
        {
            string url = thumbs.Str(keys[keyIndex], "");
            if (!string.IsNullOrEmpty(url)) { return url; }
        }
        return "";
    }

    /// <summary>
    /// One offer per resolution, JPG archives preferred over PNG ones.
    /// </summary>
    private List<OnlineMapOffer> ParseDownloads(JsonValue downloads)
    {
        List<OnlineMapOffer> offers = new List<OnlineMapOffer>();
        if (downloads == null || !downloads.IsArray) { return offers; }

        for (int resolutionIndex = 0; resolutionIndex < Resolutions.Length; resolutionIndex++)
        {
            // For each resolution, JPG is tried first and PNG second. Example: a reply with only
            // 2K-PNG and 4K-JPG archives gives two offers, 2K from the PNG archive and 4K from the
            // JPG one, and no 1K offer.
            OnlineMapOffer offer = FindArchive(downloads, Resolutions[resolutionIndex] + "-JPG")
                                   ?? FindArchive(downloads, Resolutions[resolutionIndex] + "-PNG");
            if (offer != null) { offers.Add(offer); }
        }
        return offers;
    }

    private OnlineMapOffer FindArchive(JsonValue downloads, string attributes)
    {
        for (int index = 0; index < downloads.Count; index++)
        {
            JsonValue download = downloads.At(index);
            if (download == null || !download.IsObject) { continue; }
            // Attributes and extension are both compared ignoring case. The first zip entry that
            // matches and has a non-empty url wins.
            if (!string.Equals(download.Str("attributes", ""), attributes, StringComparison.OrdinalIgnoreCase)) { continue; }
            if (!string.Equals(download.Str("extension", ""), "zip", StringComparison.OrdinalIgnoreCase)) { continue; }

            string url = download.Str("url", "");
            if (string.IsNullOrEmpty(url)) { continue; }

            OnlineMapOffer offer = new OnlineMapOffer();
            // The resolution is the text before the first hyphen, for example "2K" from "2K-JPG".
            offer.resolution = attributes.Substring(0, attributes.IndexOf('-'));
            offer.isArchive = true;
            offer.archiveUrl = url;
            // A missing size is stored as 0.
            offer.totalBytes = download.Long("size", 0L);
            return offer;
        }
        return null;
    }
}
