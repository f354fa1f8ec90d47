using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

// Where a Sketchfab result becomes a FabListing; SketchfabSearch below does
// the HTTP and the paging.
//
// One catalogue = one panel, and this panel's catalogue is a single creator's
// downloadable models.
//   GET https://api.sketchfab.com/v3/search
//     ?type=models
//     &user=<creator>
//     &count=<pageSize, at most 24>
//     &downloadable=true
//     &license=<slug>   (only when licenseSlug is set)
//     &q=...            &cursor=<next cursor>

// Maps Sketchfab's v3 model JSON onto FabListing.
public static class SketchfabListing
{
    public const string Site = "sketchfab.com";
    public const string TypeKey = "sketchfab-model";

    public static FabListing FromJson(JsonValue v, int minWidth, string sourceLabel)
    {
        if (v == null || !v.IsObject) return null;
        var l = new FabListing();
        l.uid = v.Str("uid", "");
        // Rows without a uid are dropped, because the fallback listing URL and fallback title are
        // both built from it.
        if (string.IsNullOrEmpty(l.uid)) return null;
        l.site = Site;
        l.listingType = TypeKey;

        l.rawTitle = v.Str("name", "");
        l.title = CleanTitle(l.rawTitle, l.uid);
        l.listingUrl = v.Str("viewerUrl", "");
        if (l.listingUrl.Length == 0) l.listingUrl = "https://sketchfab.com/3d-models/" + l.uid;
        l.detailUrl = "";               // everything we want is in the search row
        l.free = true;
        l.price = 0;
        l.faceCount = v.Long("faceCount", 0);

        JsonValue user = v.Member("user");
        if (user != null) l.seller = user.Str("displayName", user.Str("username", ""));
        // A non-empty sourceLabel always wins over the uploader's display name.
        if (!string.IsNullOrEmpty(sourceLabel)) l.seller = sourceLabel;

        JsonValue cats = v.Member("categories");
        if (cats != null && cats.IsArray && cats.Count > 0)
        {
            JsonValue c0 = cats.At(0);
            if (c0 != null) l.category = CategoryWords(c0.Str("name", ""));
        }
        JsonValue tags = v.Member("tags");
        if (tags != null && tags.IsArray)
            for (int i = 0; i < tags.Count; i++)
            {
                JsonValue t = tags.At(i);
                string s = t != null ? t.Str("name", "") : "";
                if (s.Length > 0) l.tags.Add(s);
            }

        JsonValue lic = v.Member("license");
        l.license = lic != null && lic.IsObject ? lic.Str("label", "") : "";
        l.licenseShort = ShortLicense(l.license);       // "CC0", "CC BY-NC", ...
        // Both flags are substring tests on the full label, so they hold for any label wording
        // that contains these words, not only the mapped ones.
        l.nonCommercial = l.license.IndexOf("NonCommercial", StringComparison.OrdinalIgnoreCase) >= 0;
        l.attributionRequired = l.license.IndexOf("Attribution", StringComparison.OrdinalIgnoreCase) >= 0;

        // The readme is Markdown with emoji, often not in English - strip it
        // down to words.
        l.description = CleanDescription(v.Str("description", ""));
        l.descriptionLoaded = true;

        JsonValue thumbs = v.Member("thumbnails");
        JsonValue images = thumbs != null ? thumbs.Member("images") : null;
        l.thumbUrl = PickImage(images, minWidth);   // the grid tile
        l.bigUrl = PickImage(images, 960);          // the popover
        // A single offered image serves as both tile and popover.
        if (l.bigUrl.Length == 0) l.bigUrl = l.thumbUrl;

        l.getLabel = "Get this on Sketchfab";
        l.howTo = HowTo(l);
        l.disclaimer =
            "Sketchfab is run independently by Epic Games. These specimens were " +
            "scanned by Kyushu University (Kano Lab, ffish.asia / floraZia.com). " +
            "JalnoNor is not affiliated with Sketchfab, Epic Games or Kyushu " +
            "University: we do not endorse them and they do not endorse us.";
        return l;
    }

    // "3D model - CC0 - on Sketchfab (click to preview)" is the subtitle under each tile's name.
    public static string SubLine(FabListing l)
    {
        string s = "3D model";
        if (!string.IsNullOrEmpty(l.licenseShort)) s += " - " + l.licenseShort;
        if (l.nonCommercial) s += " (not for sale)";
        s += " - on Sketchfab (click to preview)";
        return s;
    }

    // Download -> paint: the steps to get the model, plus the licence terms
    // that come with it.
    public static string HowTo(FabListing l)
    {
        string s = "On Sketchfab: sign in (free), Download, pick glTF. Then drop the zip on " +
                   "JalnoNor to paint it.";
        if (l.nonCommercial)
            s += "\nNON-COMMERCIAL LICENSE: you may not sell this model or work made from it.";
        if (l.attributionRequired)
            s += "\nCredit required: \"" + l.title + "\" by ffish.asia / floraZia.com (Kyushu University), "
                 + l.licenseShort + ", " + l.listingUrl;
        else if (l.licenseShort == "CC0")
            s += "\nCC0: no credit needed, commercial use allowed.";
        return s;
    }

    // "CC0 Public Domain" -> "CC0", "CC Attribution-ShareAlike" -> "CC BY-SA"
    public static string ShortLicense(string label)
    {
        if (string.IsNullOrEmpty(label)) return "";
        switch (label)
        {
            case "CC0 Public Domain":                          return "CC0";
            case "CC Attribution":                             return "CC BY";
            case "CC Attribution-ShareAlike":                  return "CC BY-SA";
            case "CC Attribution-NoDerivs":                    return "CC BY-ND";
            case "CC Attribution-NonCommercial":               return "CC BY-NC";
            case "CC Attribution-NonCommercial-ShareAlike":    return "CC BY-NC-SA";
            case "CC Attribution-NonCommercial-NoDerivs":      return "CC BY-NC-ND";
            default:                                           return label;
        }
    }

    // "living-creatures" -> "Living Creatures"
    public static string CategoryWords(string slug)
    {
        if (string.IsNullOrEmpty(slug)) return "";
        string[] parts = slug.Split('-');
        for (int i = 0; i < parts.Length; i++)
            if (parts[i].Length > 0) parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
        return string.Join(" ", parts);
    }

    // The model name with the non-ASCII parts and a leading "CC0" dropped, and
    // the male / female signs written out after it, e.g. "... (male + female)".
    public static string CleanTitle(string raw, string uid)
    {
        if (raw == null) raw = "";
        string sex = "";
        if (raw.IndexOf('\u2642') >= 0) sex = "male";   // male sign
        // Both signs give "male + female"; the order of the checks fixes that wording whichever
        // sign comes first in the title.
        if (raw.IndexOf('\u2640') >= 0) sex = sex.Length > 0 ? "male + female" : "female";
        string t = AsciiOnly(raw);               // drops the CJK parts
        t = t.Trim();
        // Only a whole word "CC0" is cut, so a name that merely starts with those letters keeps
        // them.
        if (t.StartsWith("CC0 ") || t == "CC0") t = t.Substring(3);   // licence, not part of the name
        t = TidyPunctuation(t);
        // A title that is empty after stripping, e.g. all CJK, becomes "Specimen " plus the first
        // six uid characters.
        if (t.Length == 0) t = "Specimen " + (uid.Length > 6 ? uid.Substring(0, 6) : uid);
        if (sex.Length > 0) t += " (" + sex + ")";
        return t;
    }

    // Collapses runs of spaces, drops the space before ',' '.' ')', removes
    // empty "()" and leading punctuation.
    private static string TidyPunctuation(string s)
    {
        StringBuilder sb = new StringBuilder(s.Length);
        bool pendingSpace = false;
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch == ' ') { pendingSpace = true; continue; }
            // A space is written only before the next kept character and never at the start or
            // before , . ), which also drops trailing spaces.
            if (pendingSpace && sb.Length > 0 && ch != ',' && ch != '.' && ch != ')') sb.Append(' ');
            pendingSpace = false;
            sb.Append(ch);
        }
        // Removing "()" after the space pass clears brackets left empty once their CJK text was
        // dropped.
        string r = sb.ToString().Replace("()", "").Trim();
        while (r.Length > 0 && (r[0] == ',' || r[0] == '.' || r[0] == '-' || r[0] == ':' || r[0] == '?' || r[0] == '!' || r[0] == ' '))
            r = r.Substring(1);
        return r.Trim();
    }

    // The readme turned into plain lines: emoji dropped, bold marks, heading
    // hashes and quote marks stripped, lines without words dropped.
    public static string CleanDescription(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        string[] lines = raw.Replace("\r", "").Split('\n');
        var keep = new List<string>();
        for (int i = 0; i < lines.Length; i++)
        {
            string t = AsciiOnly(lines[i]).Replace("**", "").Replace("__", "");
            // The leading '#', ' ' and '>' are trimmed in any mix, so "## > Note" becomes "Note".
            t = t.TrimStart('#', ' ', '>').Trim();
            t = TidyPunctuation(t);
            if (HasLetterOrDigit(t)) keep.Add(t);
        }
        string s = string.Join("\n", keep.ToArray());
        // The cut counts the joined text, newlines included, and the "..." is added past the
        // limit.
        if (s.Length > FabDescriptionText.maxChars) s = s.Substring(0, FabDescriptionText.maxChars) + "...";
        return s;
    }

    // Chinese and Japanese readmes dumped straight into a Label show up as boxes.
    // Keeps printable ASCII and maps a few full-width characters, nothing else.
    public static string AsciiOnly(string s)
    {
        StringBuilder sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            // Every other character is dropped, surrogate halves of emoji among them, so no broken
            // pairs reach the Label.
            if (ch >= 32 && ch < 127) sb.Append(ch);
            else if (ch == '\t' || ch == '\u3000') sb.Append(' ');          // ideographic space
            else if (ch == '\uFF1A') sb.Append(':');                        // fullwidth colon
            else if (ch == '\uFF08') sb.Append('(');
            else if (ch == '\uFF09') sb.Append(')');
        }
        return sb.ToString();
    }

    private static bool HasLetterOrDigit(string s)
    {
        for (int i = 0; i < s.Length; i++) if (char.IsLetterOrDigit(s[i])) return true;
        return false;
    }

    // Smallest image at least minWidth wide, else the widest one offered.
    private static string PickImage(JsonValue images, int minWidth)
    {
        if (images == null || !images.IsArray) return "";
        string best = "";  long bestW = long.MaxValue;       // smallest one that is wide enough
        string widest = "";  long widestW = -1;              // the widest one, if none is wide enough
        for (int i = 0; i < images.Count; i++)
        {
            JsonValue im = images.At(i);
            if (im == null) continue;
            string u = im.Str("url", "");
            long w = im.Long("width", 0);
            if (u.Length == 0) continue;
            // The width test keeps the narrowest image that still meets minWidth, e.g. widths 200,
            // 720, 1024 with minWidth 256 pick 720. Images with no width count as 0 and only win
            // as the widest when nothing else is offered.
            if (w >= minWidth && w < bestW) { best = u; bestW = w; }
            if (w > widestW) { widest = u; widestW = w; }
        }
        // If no image reaches minWidth the widest one is used, so a tile gets a picture whenever
        // any URL is present.
        return best.Length > 0 ? best : widest;
    }
}

// One SketchfabSearch is one catalogue: a single creator's downloadable models,
// searched through the unauthenticated GET /v3/search and paged with the
// cursor the API hands back. Nothing is sent while the PBR Materials switch
// in Settings is off.

public class SketchfabSearch : MonoBehaviour
{
    public string endpoint = "https://api.sketchfab.com/v3/search";
    public const string EndpointKey = "smp.online.sketchfab.url";
    public string creator = "ffishAsia-and-floraZia";
    public string sourceLabel = "Kyushu University (ffish.asia / floraZia.com)";

    public bool downloadableOnly = true;     // only models that can be downloaded
    public string licenseSlug = "";          // empty: no licence filter is sent
    public int pageSize = 24;                // count= ; clamped to 1..24
    public float requestDelay = 0.4f;        // typing / picking a category is a query change
    public int timeoutSeconds = 20;
    public int thumbMinWidth = 256;          // pick the *smallest* image at least this wide

    public OnlineMaterialCatalog pbrCatalog;          // optional off-switch
    public bool loading;
    public int revision;                 // the panel rebuilds when this bumps
    public int requestCount;             // how many search GETs have gone out
    public event Action OnResultsChanged;

    public List<FabListing> results = new List<FabListing>();
    public string query = "";            // the query the rows actually came from
    public string wantedQuery = "";      // the query in the box
    public string nextCursor = "";       // empty when the list is exhausted
    public bool lastOk = true;
    public string lastError = "";
    public string lastUrl = "";

    private bool pending;
    private float sendAt;
    private bool asked;                  // SetQuery has been called at least once
    private int serial;                  // bumps on every request; stale responses bail

    public bool Allowed() => pbrCatalog == null || pbrCatalog.enabledByUser;
    public bool HasMore() => !string.IsNullOrEmpty(nextCursor);

    // Debounced: the search goes out requestDelay seconds after the last
    // change. The same query twice in a row is ignored, except the first call.
    public void SetQuery(string q)
    {
        q = q == null ? "" : q.Trim();
        // The asked flag lets the very first call through even when the box is empty and
        // wantedQuery already equals "", so the panel always loads once.
        if (asked && q == wantedQuery) return;
        asked = true;
        wantedQuery = q;
        pending = true;
        // Each call pushes sendAt forward, so with requestDelay 0.4 a burst of keystrokes 0.1 s
        // apart sends one request 0.4 s after the last key. Real time is used, so a paused
        // timeScale does not hold the search back.
        sendAt = Time.realtimeSinceStartup + Mathf.Max(0f, requestDelay);
    }

    public void LoadMore()
    {
        // Refused while a fetch runs so two pages with the same cursor cannot be appended twice.
        if (!HasMore() || loading || !Allowed()) return;
        serial++;
        // The rows' own query is reused, not wantedQuery, so a pending edit in the box cannot mix
        // pages of two searches.
        StartCoroutine(Fetch(query, nextCursor, serial));
    }

    void Update()
    {
        if (!pending || Time.realtimeSinceStartup < sendAt) return;
        pending = false;
        // Bumping serial here also orphans any fetch still in flight, including when the switch is
        // off and nothing new is sent.
        serial++;
        // The off-switch is checked when the request would go out, not in SetQuery, so turning it
        // off during the delay still stops the call.
        if (!Allowed())
        {
            results.Clear();
            query = wantedQuery;
            nextCursor = "";
            loading = false;
            lastOk = false;
            lastError = "PBR Materials is switched off in Settings, so JalnoNor does not contact sketchfab.com.";
            Changed();
            return;
        }
        StartCoroutine(Fetch(wantedQuery, "", serial));
    }

    public string UrlFor(string q, string cursor)
    {
        string url = PlayerPrefs.GetString(EndpointKey, endpoint) + "?type=models"
                   + "&user=" + Uri.EscapeDataString(creator)
                   + "&count=" + Mathf.Clamp(pageSize, 1, 24);
        if (downloadableOnly) url += "&downloadable=true";
        if (!string.IsNullOrEmpty(licenseSlug)) url += "&license=" + Uri.EscapeDataString(licenseSlug);
        // The query and the cursor go at the end, in that order, both escaped.
        if (!string.IsNullOrEmpty(q)) url += "&q=" + Uri.EscapeDataString(q);
        if (!string.IsNullOrEmpty(cursor)) url += "&cursor=" + Uri.EscapeDataString(cursor);
        return url;
    }

    IEnumerator Fetch(string q, string cursor, int mySerial)
    {
        loading = true;
        string url = UrlFor(q, cursor);
        lastUrl = url;
        requestCount++;  // anything reading the Inspector can see how many searches have gone out

        using (UnityWebRequest req = OnlineHttp.Get(url, timeoutSeconds))
        {
            req.SetRequestHeader("Accept", "application/json");
            yield return req.SendWebRequest();
            // The serial is bumped by every new query and every LoadMore, so a response whose
            // serial no longer matches is dropped before touching results; loading is left as the
            // newer fetch set it.
            if (mySerial != serial) yield break;   // the user typed again; nobody wants this page
            loading = false;

            // An empty cursor marks page one: it replaces the list, while later pages append and a
            // failed later page keeps the rows already shown.
            bool first = string.IsNullOrEmpty(cursor);
            if (OnlineHttp.Failed(req))
            {
                Fail(OnlineHttp.Describe(req, "sketchfab.com"), q, first);
                yield break;
            }

            JsonValue doc = JsonValue.Parse(req.downloadHandler != null ? req.downloadHandler.text : "");
            JsonValue rs = doc != null ? doc.Member("results") : null;
            if (rs == null || !rs.IsArray)
            {
                Fail("sketchfab.com answered, but not with a list of models (its API may have changed).", q, first);
                yield break;
            }

            if (first) results.Clear();
            query = q;
            for (int i = 0; i < rs.Count; i++)
            {
                FabListing l = SketchfabListing.FromJson(rs.At(i), thumbMinWidth, sourceLabel);
                if (l != null) results.Add(l);
            }
            JsonValue cur = doc.Member("cursors");
            JsonValue nx = cur != null ? cur.Member("next") : null;
            // A missing or null "next" clears the cursor, which turns HasMore off and makes
            // LoadMore a no-op; only a string value keeps paging alive.
            nextCursor = nx != null && nx.kind == JsonValue.Kind.Str ? nx.stringValue : "";   // null = last page
            lastOk = true;
            lastError = "";
            Changed();
        }
    }

    void Fail(string message, string q, bool first)
    {
        lastOk = false;
        lastError = message;
        Debug.LogWarning("[SketchfabSearch] " + message + " (" + lastUrl + ")");
        // Only a failed first page clears the list and cursor; a failed LoadMore keeps the earlier
        // rows and the cursor, so the same page can be asked for again.
        if (first)
        {
            results.Clear();
            query = q;
            nextCursor = "";
        }
        Changed();
    }

    void Changed()
    {
        revision++;                      // the panel rebuilds when this moves
        if (OnResultsChanged != null) OnResultsChanged();
    }
}
