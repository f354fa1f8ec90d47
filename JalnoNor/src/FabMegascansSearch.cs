/*
 * Runs searches against a configurable listing endpoint and keeps one growing result list for the
 * panel. SetQuery only schedules a first-page search. Update sends it once the delay has passed,
 * or records why it cannot, while LoadMore appends the next page using the stored cursor. Fetch
 * turns each answer into FabListing rows through FromJson, and every outcome ends in Changed,
 * which bumps revision and raises OnResultsChanged. A serial number shared by every entry point
 * lets only the newest request change the state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// The Megascans catalogue of the unified library: free fab.com Megascans listings, searched with
/// GET <see cref="Endpoint"/>?q=...&amp;count=...&amp;cursor=... and paged with the cursor the answer
/// hands back (JSON: "results" rows with uid/title/url/thumbnail, "cursors.next" or "next").
/// The address is the setting <see cref="EndpointKey"/>, else <see cref="endpoint"/>. No address is
/// built in: with it empty, or the PBR Materials switch off, nothing is sent and the panel shows why.
/// </summary>
public class FabMegascansSearch : MonoBehaviour
{
    public const string Site = "fab.com";
    public const string TypeKey = "megascans-material";

    public string endpoint = "";
    public const string EndpointKey = "smp.online.fab.url";
    public int pageSize = 24;
    public float requestDelay = 0.4f;
    public int timeoutSeconds = 20;

    public OnlineMaterialCatalog pbrCatalog;
    public bool loading;
    /// <summary>
    /// Counts every change, so pollers can tell when to redraw without subscribing to the event.
    /// </summary>
    public int revision;
    public int requestCount;
    public event Action OnResultsChanged;

    public List<FabListing> results = new List<FabListing>();
    public string query = "";
    public string wantedQuery = "";
    public string nextCursor = "";
    public bool lastOk = true;
    public string lastError = "";
    public string lastUrl = "";

    bool pending;
    float sendAt;
    /// <summary>
    /// Makes the very first SetQuery schedule a search even for the empty query that already equals
    /// wantedQuery.
    /// </summary>
    bool asked;
    /// <summary>
    /// Bumped for every request and every refusal; a Fetch whose serial is no longer current
    /// discards its answer.
    /// </summary>
    int serial;

    public bool Allowed() => pbrCatalog == null || pbrCatalog.enabledByUser;
    /// <summary>
    /// The stored setting wins; the endpoint field is only its fallback.
    /// </summary>
    public string Endpoint() => PlayerPrefs.GetString(EndpointKey, endpoint);
    public bool HasMore() => !string.IsNullOrEmpty(nextCursor);

    /// <summary>Debounced: the search goes out requestDelay seconds after the last change.</summary>
    public void SetQuery(string q)
    {
        q = q == null ? "" : q.Trim();
        // Repeating the last asked query sends nothing new, and a pending timer keeps its original
        // send time.
        if (asked && q == wantedQuery) return;
        asked = true;
        wantedQuery = q;
        pending = true;
        // Each change pushes sendAt later, so continuous typing sends one request after the pause.
        sendAt = Time.realtimeSinceStartup + Mathf.Max(0f, requestDelay);
    }

    public void LoadMore()
    {
        // Only one page load runs at a time; a new first-page search may still start meanwhile and
        // supersedes it through serial.
        if (!HasMore() || loading || !Allowed() || string.IsNullOrEmpty(Endpoint())) return;
        serial++;
        StartCoroutine(Fetch(query, nextCursor, serial));
    }

    void Update()
    {
        if (!pending || Time.realtimeSinceStartup < sendAt) return;
        pending = false;
        // Bumped before the checks so a refusal also cancels any answer still in flight.
        serial++;
        if (!Allowed())
        {
            Refuse("PBR Materials is switched off in Settings, so JalnoNor does not contact fab.com.");
            return;
        }
        if (string.IsNullOrEmpty(Endpoint()))
        {
            Refuse("No fab.com search address is set, so Megascans results cannot be listed.");
            return;
        }
        StartCoroutine(Fetch(wantedQuery, "", serial));
    }

    void Refuse(string why)
    {
        results.Clear();
        query = wantedQuery;
        nextCursor = "";
        loading = false;
        lastOk = false;
        lastError = why;
        Changed();
    }

    public string UrlFor(string q, string cursor)
    {
        // count is clamped to 1..100 and joined with & when the endpoint already has a query
        // string; endpoint E, pageSize 24 and q "moss rock" give E?count=24&q=moss%20rock.
        string url = Endpoint() + (Endpoint().IndexOf('?') >= 0 ? "&" : "?") + "count=" + Mathf.Clamp(pageSize, 1, 100);
        if (!string.IsNullOrEmpty(q)) url += "&q=" + Uri.EscapeDataString(q);
        if (!string.IsNullOrEmpty(cursor)) url += "&cursor=" + Uri.EscapeDataString(cursor);
        return url;
    }

    IEnumerator Fetch(string q, string cursor, int mySerial)
    {
        loading = true;
        string url = UrlFor(q, cursor);
        lastUrl = url;
        requestCount++;
        using (UnityWebRequest req = OnlineHttp.Get(url, timeoutSeconds))
        {
            req.SetRequestHeader("Accept", "application/json");
            yield return req.SendWebRequest();
            // A newer request started meanwhile: this answer is dropped, and loading is left for
            // that request to clear.
            if (mySerial != serial) yield break;
            loading = false;
            // An empty cursor marks a first page, which replaces results; later pages append.
            bool first = string.IsNullOrEmpty(cursor);
            if (OnlineHttp.Failed(req))
            {
                Fail(OnlineHttp.Describe(req, Site), q, first);
                yield break;
            }
            JsonValue doc = JsonValue.Parse(req.downloadHandler != null ? req.downloadHandler.text : "");
            JsonValue rs = doc != null ? doc.Member("results") : null;
            if (rs == null || !rs.IsArray)
            {
                Fail("fab.com answered, but not with a list of listings.", q, first);
                yield break;
            }
            if (first) results.Clear();
            query = q;
            for (int i = 0; i < rs.Count; i++)
            {
                FabListing l = FromJson(rs.At(i));
                if (l != null) results.Add(l);
            }
            JsonValue cur = doc.Member("cursors");
            // The cursor comes from cursors.next when a cursors object exists, else from a
            // top-level next; any non-string value ends paging.
            JsonValue nx = cur != null ? cur.Member("next") : doc.Member("next");
            nextCursor = nx != null && nx.kind == JsonValue.Kind.Str ? nx.stringValue : "";
            lastOk = true;
            lastError = "";
            Changed();
        }
    }

    /// <summary>One result row as a listing; rows without an id are dropped.</summary>
    public static FabListing FromJson(JsonValue v)
    {
        if (v == null || !v.IsObject) return null;
        var l = new FabListing();
        // uid falls back to id; a row with neither is dropped by returning null.
        l.uid = v.Str("uid", v.Str("id", ""));
        if (string.IsNullOrEmpty(l.uid)) return null;
        l.site = Site;
        l.listingType = v.Str("listingType", TypeKey);
        l.rawTitle = v.Str("title", v.Str("name", ""));
        // An empty title shows the uid instead.
        l.title = l.rawTitle.Length > 0 ? l.rawTitle.Trim() : l.uid;
        l.seller = v.Str("seller", "Quixel");
        l.category = v.Str("category", "");
        l.tags = v.StringArray("tags");
        l.listingUrl = v.Str("url", "");
        l.thumbUrl = v.Str("thumbnail", v.Str("thumbnailUrl", ""));
        l.bigUrl = v.Str("image", l.thumbUrl);
        l.license = v.Str("license", "");
        l.free = true;
        return l;
    }

    void Fail(string message, string q, bool first)
    {
        lastOk = false;
        lastError = message;
        Debug.LogWarning("[FabMegascansSearch] " + message + " (" + lastUrl + ")");
        // A failed later page keeps the shown results and cursor so LoadMore can retry; only a
        // failed first page clears them.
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
        revision++;
        if (OnResultsChanged != null) OnResultsChanged();
    }
}
