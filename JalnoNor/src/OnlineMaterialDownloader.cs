// The project's downloader for online materials: fetches one offer's maps (or its archive) into the disk cache and decodes them into a material set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// One download at a time. Files land in OnlineMaterials/Assets/&lt;provider&gt;/&lt;id&gt;/&lt;resolution&gt;,
/// one "&lt;tag&gt;.&lt;ext&gt;" per map, with a "complete" marker written last, so a half-finished
/// download is never taken as cached. Archives are unpacked there, each entry sorted to its map by
/// the provider's naming. <see cref="progress"/> and <see cref="status"/> report as it goes.
/// </summary>
public class OnlineMaterialDownloader : MonoBehaviour
{
    public OnlineMaterialCatalog catalog;
    /// <summary>
    /// Used only for the map and archive requests; the file-list request is whatever the provider
    /// builds.
    /// </summary>
    public int timeoutSeconds = 120;

    /// <summary>
    /// True while Run is going; Fetch refuses a second call until it clears.
    /// </summary>
    public bool busy;
    public float progress;
    public string status = "";

    public event Action OnProgressChanged;

    private const string Marker = "complete";
    /// <summary>
    /// cancelled is checked before each request and after each one returns; current is the
    /// in-flight request that Cancel aborts.
    /// </summary>
    private bool cancelled;
    private UnityWebRequest current;

    public static string FolderFor(OnlineAsset asset, string resolution)
    {
        // Every part goes through Safe, so characters not allowed in file names become
        // underscores; an empty resolution uses the folder "default".
        return Path.Combine(Path.Combine(Path.Combine(Path.Combine(OnlineMaterialPaths.RootDirectory(), "Assets"),
            Safe(asset.provider)), Safe(asset.id)), Safe(string.IsNullOrEmpty(resolution) ? "default" : resolution));
    }

    public bool IsCached(OnlineAsset asset, string resolution)
    {
        // Only the marker counts: a folder holding maps but no marker reads as not cached.
        return asset != null && File.Exists(Path.Combine(FolderFor(asset, resolution), Marker));
    }

    public bool IsCachedAny(OnlineAsset asset)
    {
        if (asset == null || asset.offers == null) return false;
        for (int i = 0; i < asset.offers.Count; i++)
        {
            if (asset.offers[i] != null && IsCached(asset, asset.offers[i].resolution)) return true;
        }
        return false;
    }

    public void Cancel()
    {
        // The flag is seen by Run at its next check, which ends the run with "Download
        // cancelled.".
        if (!busy) return;
        cancelled = true;
        if (current != null) current.Abort();
    }

    /// <summary>
    /// Refusals before the coroutine starts go straight to failed; done is not called then.
    /// </summary>
    public void Fetch(OnlineAsset asset, string resolution, Action<OnlineMaterialSet> done, Action<string> failed)
    {
        if (busy)
        {
            if (failed != null) failed("Another download is still running.");
            return;
        }
        if (asset == null)
        {
            if (failed != null) failed("No material chosen.");
            return;
        }
        StartCoroutine(Run(asset, resolution, done, failed));
    }

    private IEnumerator Run(OnlineAsset asset, string resolution, Action<OnlineMaterialSet> done, Action<string> failed)
    {
        busy = true;
        cancelled = false;
        string error = null;
        string folder = FolderFor(asset, resolution);
        // A cached folder skips every request and goes straight to decoding.
        if (!IsCached(asset, resolution))
        {
            Report(0f, "Looking up " + asset.title + "...");
            if (catalog == null) catalog = FindObjectOfType<OnlineMaterialCatalog>(true);
            IOnlineProvider provider = catalog != null ? catalog.ProviderFor(asset.provider) : null;
            // The provider's file list is asked for only when the provider needs one and the
            // wanted resolution is not among the known offers.
            if (provider != null && provider.NeedsFileLookup && (asset.offers == null || asset.offers.Count == 0 || Offer(asset, resolution) == null))
            {
                using (UnityWebRequest req = provider.BuildFilesRequest(asset))
                {
                    current = req;
                    // current holds the request across the yield so Cancel can abort it while it
                    // waits.
                    yield return req.SendWebRequest();
                    current = null;
                    if (OnlineHttp.Failed(req)) error = OnlineHttp.Describe(req, provider.Name);
                    else if (!provider.ParseFiles(asset, req.downloadHandler.text, out error)) error = string.IsNullOrEmpty(error) ? "The file list did not read." : error;
                    else error = null;
                }
            }
            OnlineMapOffer offer = error == null ? Offer(asset, resolution) : null;
            if (error == null && (offer == null || !offer.IsUsable())) error = asset.title + " is not offered at " + resolution + ".";
            if (error == null)
            {
                Directory.CreateDirectory(folder);
                List<KeyValuePair<string, string>> jobs = new List<KeyValuePair<string, string>>();
                // An archive is a single job saved as archive.zip; otherwise there is one job per
                // map, named by channel tag plus the URL's extension.
                if (offer.isArchive) jobs.Add(new KeyValuePair<string, string>(offer.archiveUrl, Path.Combine(folder, "archive.zip")));
                else
                {
                    foreach (KeyValuePair<PaintChannel, string> kv in offer.mapUrls)
                        jobs.Add(new KeyValuePair<string, string>(kv.Value, Path.Combine(folder, OnlineMapNames.FileTag(kv.Key) + Ext(kv.Value))));
                }
                // The loop stops at the first error; progress is jobs done over jobs total, so
                // with 4 jobs the third reports 0.5 as "3 of 4".
                for (int i = 0; i < jobs.Count && error == null; i++)
                {
                    if (cancelled) { error = "Download cancelled."; break; }
                    Report(i / (float)jobs.Count, "Downloading " + asset.title + " (" + (i + 1) + " of " + jobs.Count + ")...");
                    using (UnityWebRequest req = OnlineHttp.Get(jobs[i].Key, timeoutSeconds))
                    {
                        current = req;
                        yield return req.SendWebRequest();
                        current = null;
                        // Checking cancelled first means an aborted request reports as a cancel
                        // rather than an HTTP failure.
                        if (cancelled) error = "Download cancelled.";
                        else if (OnlineHttp.Failed(req)) error = OnlineHttp.Describe(req, asset.provider);
                        else File.WriteAllBytes(jobs[i].Value, req.downloadHandler.data);
                    }
                }
                if (error == null && offer.isArchive) error = Unpack(Path.Combine(folder, "archive.zip"), folder);
            }
        }
        OnlineMaterialSet set = null;
        if (error == null)
        {
            Report(1f, "Reading the maps...");
            // Cached and fresh folders are both decoded here, and a decode error blocks the marker
            // below.
            set = Decode(asset, resolution, folder, out error);
        }
        // The marker goes down only once the maps have been read, so a download without usable maps is asked for again.
        if (error == null && !IsCached(asset, resolution)) File.WriteAllText(Path.Combine(folder, Marker), DateTime.UtcNow.ToString("o"));
        // busy clears before the callbacks, so done or failed may start another Fetch.
        busy = false;
        Report(error == null ? 1f : 0f, error ?? ("Downloaded " + asset.title + "."));
        if (error == null) { if (done != null) done(set); }
        else if (failed != null) failed(error);
    }

    private static OnlineMapOffer Offer(OnlineAsset asset, string resolution)
    {
        if (asset.offers == null) return null;
        for (int i = 0; i < asset.offers.Count; i++)
            if (asset.offers[i] != null && asset.offers[i].resolution == resolution) return asset.offers[i];
        // Without an exact match, the first offer stands in only when no resolution was asked for.
        return asset.offers.Count > 0 && string.IsNullOrEmpty(resolution) ? asset.offers[0] : null;
    }

    /// <summary>Unpacks every image of the archive whose name names a map, as "&lt;tag&gt;.&lt;ext&gt;".</summary>
    private static string Unpack(string zipPath, string folder)
    {
        try
        {
            using (FileStream fs = File.OpenRead(zipPath))
            using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (!PbrSetNaming.IsImageFile(entry.Name)) continue;
                    PaintChannel ch;
                    // Entries whose names are not images or do not match a map are skipped; two
                    // entries for the same channel and extension leave the later one on disk.
                    if (!OnlineMapNames.AmbientCgChannelFor(entry.Name, out ch)) continue;
                    string dest = Path.Combine(folder, OnlineMapNames.FileTag(ch) + Path.GetExtension(entry.Name).ToLowerInvariant());
                    using (Stream s = entry.Open())
                    using (FileStream o = File.Create(dest))
                    {
                        s.CopyTo(o);
                    }
                }
            }
            // The zip is deleted only after a full unpack; on an exception it stays and the
            // message is returned as the error.
            File.Delete(zipPath);
            return null;
        }
        catch (Exception ex)
        {
            return "The downloaded archive could not be unpacked: " + ex.Message;
        }
    }

    private static OnlineMaterialSet Decode(OnlineAsset asset, string resolution, string folder, out string error)
    {
        error = null;
        OnlineMaterialSet set = new OnlineMaterialSet { asset = asset, resolution = resolution ?? "" };
        foreach (PaintChannel ch in OnlineMapNames.All)
        {
            string tag = OnlineMapNames.FileTag(ch);
            // The first file under a tag that loads wins; the rest are ignored, and linear or
            // colour decoding follows the channel.
            foreach (string file in Directory.GetFiles(folder, tag + ".*"))
            {
                Texture2D tex = ImageFileLoader.Load(file, OnlineMapNames.DecodesLinear(ch), false);
                if (tex == null) continue;
                tex.name = asset.title + "_" + tag;
                set.Add(ch, tex);
                break;
            }
        }
        // An empty set still comes back, but Run only hands a set to done when the error is null.
        if (set.Count == 0) error = "None of the downloaded maps could be read.";
        return set;
    }

    private void Report(float value, string text)
    {
        progress = value;
        status = text;
        if (OnProgressChanged != null) OnProgressChanged();
    }

    private static string Ext(string url)
    {
        string path = url;
        int q = path.IndexOf('?');
        if (q >= 0) path = path.Substring(0, q);
        string ext = Path.GetExtension(path);
        // The query string is dropped first; no extension, or one over 5 characters with its dot,
        // gives .png: "a/b.jpg?x=1" gives ".jpg", "a/b.download" gives ".png".
        return string.IsNullOrEmpty(ext) || ext.Length > 5 ? ".png" : ext.ToLowerInvariant();
    }

    private static string Safe(string s)
    {
        if (string.IsNullOrEmpty(s)) return "_";
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }
}
