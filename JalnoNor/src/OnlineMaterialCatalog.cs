using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Catalogue of materials that live on the web rather than on disc.  It asks each provider for
/// its list, and it downloads a material's files only when the user chooses one.
///
/// A provider's list is read from the copy the app shipped with first, then from a cached copy
/// that is younger than <see cref="cacheHours"/>, and only then from the network.
/// </summary>
public class OnlineMaterialCatalog : MonoBehaviour
{
    /// <summary>Hours a cached catalogue copy is trusted for.</summary>
    public double cacheHours = 24d;

    /// <summary>
    /// Read the catalogue the app shipped with (StreamingAssets/PbrCatalogs) BEFORE trying
    /// the network.
    /// </summary>
    public bool useBundledCatalogs = true;

    /// <summary>Folder under StreamingAssets that holds one sub-folder per provider.</summary>
    public string bundledFolder = "PbrCatalogs";

    /// <summary>Which providers have produced their catalogue from the shipped files this session.</summary>
    public List<string> bundledProviders = new List<string>();

    /// <summary>
    /// Whether the USER wants PBR Materials.  When this is false nothing in this class issues a
    /// request of any kind.
    /// </summary>
    public bool enabledByUser = true;

    /// <summary>
    /// The registry that says what exists for each provider and how to reach its files again.
    /// </summary>
    public List<IOnlineProvider> providers = new List<IOnlineProvider>();

    /// <summary>Every asset currently known.</summary>
    public List<OnlineAsset> assets = new List<OnlineAsset>();

    /// <summary>Per provider: what went wrong last time, so the list can say so instead of going quiet.</summary>
    public Dictionary<string, string> errors = new Dictionary<string, string>();

    public event Action OnCatalogChanged;

    public bool loaded;
    public bool loading;

    private readonly Dictionary<string, List<OnlineAsset>> buckets = new Dictionary<string, List<OnlineAsset>>();
    private int inFlight = 0;
    private bool everLoaded = false;

    /// <summary>No caller initializes the catalogue before its searches run, so it reads the user setting on waking.</summary>
    private void Awake()
    {
        Initialize();
    }

    /// <summary>Read the user setting and create the three providers the first time.</summary>
    public void Initialize()
    {
        // The stored preference wins over the field's initial value; true is only the default when
        // nothing was saved.
        enabledByUser = UserPreferences.GetOnlineMaterialsEnabled(true);
        // Guarded so a second Initialize does not add the providers twice.
        if (providers.Count == 0)
        {
            providers.Add(new JalnoNorMaterialsProvider());
            providers.Add(new AmbientCgProvider());
            providers.Add(new PolyHavenProvider());
        }
    }

    /// <summary>Turn the whole facility on or off and persist the choice.</summary>
    public void SetEnabled(bool on)
    {
        enabledByUser = on;
        UserPreferences.SaveOnlineMaterialsEnabled(on);
        Notify();
    }

    /// <summary>
    /// Fetch every provider's catalogue.  A no-op while one is already running, and once something
    /// has loaded it only goes again when asked through Refresh.
    /// </summary>
    public void EnsureLoaded()
    {
        // everLoaded is set only when a load ended with at least one asset, so an empty or failed
        // first load lets the next EnsureLoaded try again.
        if (everLoaded || loading)
            return;
        Refresh();
    }

    /// <summary>
    /// Fetch every provider's catalogue.  Exposed publicly so the Materials tab can offer a
    /// "Refresh" button once something has loaded.
    /// </summary>
    public void Refresh()
    {
        if (loading)
            return;
        // Turning the facility off empties the list but still reports loaded, so the panel shows
        // an empty, finished state rather than a spinner, and no request is sent.
        if (!enabledByUser)
        {
            loaded  = true;
            // Cleared so that turning the facility back on lets EnsureLoaded fetch again.
            everLoaded = false;
            buckets.Clear();
            RebuildAssets();
            Notify();
            return;
        }
        loading = true;
        loaded  = false;
        // Errors are cleared before any provider starts, so ErrorFor only reports this round's
        // failures.
        errors.Clear();

        // Non-null providers are collected first so inFlight matches exactly the number of
        // coroutines started; FinishProvider relies on that count reaching zero once.
        List<IOnlineProvider> jobs = new List<IOnlineProvider>();
        for (int i = 0; i < providers.Count; i++)
            if (providers[i] != null)
                jobs.Add(providers[i]);

        inFlight = jobs.Count;
        // With no providers no coroutine would ever call FinishProvider, so loading is closed here
        // instead.
        if (inFlight == 0)
        {
            loading = false;
            loaded  = true;
            Notify();
            return;
        }

        for (int i = 0; i < jobs.Count; i++)
            StartCoroutine(LoadProvider(jobs[i]));
    }

    /// <summary>
    /// Make sure an asset has every file it needs.  Assets that already list their offers return
    /// at once; the others are looked up with their provider, when that provider needs it.
    /// </summary>
    public void EnsureFiles(OnlineAsset asset, Action<bool, string> onDone)
    {
        if (asset == null)
        {
            if (onDone != null) onDone(false, "No material was selected.");
            return;
        }
        // Providers that list offers in the catalogue need no second request.
        if (asset.offers != null && asset.offers.Count > 0)
        {
            if (onDone != null) onDone(true, "");
            return;
        }

        IOnlineProvider p = ProviderFor(asset.provider);
        if (p == null || !p.NeedsFileLookup)
        {
            if (onDone != null) onDone(false, asset.title + " does not list any files JalnoNor can download.");
            return;
        }
        // Checked after the provider test so a provider without a lookup still gets its specific
        // message even when the facility is off.
        if (!enabledByUser)
        {
            if (onDone != null) onDone(false, "PBR Materials is turned off in Settings, so nothing was requested.");
            return;
        }
        StartCoroutine(LoadFiles(p, asset, onDone));
    }

    /// <summary>The provider object that owns a given provider name.</summary>
    public IOnlineProvider ProviderFor(string name)
    {
        for (int i = 0; i < providers.Count; i++)
            if (providers[i] != null && providers[i].Name == name)
                return providers[i];
        return null;
    }

    /// <summary>
    /// Match every asset against <paramref name="query"/> (OnlineAsset.MatchesQuery), optionally
    /// keeping a single provider.
    /// </summary>
    public List<OnlineAsset> Search(string query, string providerFilter)
    {
        List<OnlineAsset> found = new List<OnlineAsset>();
        for (int i = 0; i < assets.Count; i++)
        {
            OnlineAsset a = assets[i];
            if (a == null)
                continue;
            if (!string.IsNullOrEmpty(providerFilter) && a.provider != providerFilter)
                continue;
            if (!a.MatchesQuery(query))
                continue;
            found.Add(a);
        }
        return found;
    }

    /// <summary>How many assets a provider returned the last time it was asked.</summary>
    public int CountFor(string providerName)
    {
        List<OnlineAsset> bucket;
        return buckets.TryGetValue(providerName, out bucket) ? bucket.Count : 0;
    }

    /// <summary>What went wrong for a provider the last time it was asked, or "".</summary>
    public string ErrorFor(string providerName)
    {
        string message;
        return errors.TryGetValue(providerName, out message) ? message : "";
    }

    /// <summary>What the panel prints under the list - it has to be true rather than reassuring.</summary>
    public string StatusLine()
    {
        if (!enabledByUser)
            return "PBR Materials is turned off (Settings > PBR MATERIALS). Nothing has been requested.";
        if (loading)
            return "Looking up materials...";
        if (!loaded)
            return "Not loaded yet.";

        List<string> parts = new List<string>();
        List<string> failed = new List<string>();
        for (int i = 0; i < providers.Count; i++)
        {
            IOnlineProvider p = providers[i];
            if (p == null)
                continue;
            if (!string.IsNullOrEmpty(ErrorFor(p.Name)))
                failed.Add(p.Name);
            else
                parts.Add(p.Name + " " + CountFor(p.Name));
        }

        string line = parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "";
        if (failed.Count > 0)
        {
            string names = string.Join(" and ", failed.ToArray());
            string sep   = string.IsNullOrEmpty(line) ? "" : ".  ";
            line = line + sep + names + " could not be reached, so those materials are missing.";
        }
        if (string.IsNullOrEmpty(line))
            line = "No materials found.";
        return line;
    }

    // ------------------------------------------------------------------
    // One provider
    // ------------------------------------------------------------------

    private IEnumerator LoadProvider(IOnlineProvider p)
    {
        string cachePath = OnlineMaterialPaths.CatalogCachePath(p.Name);
        IOnlinePagedProvider paged = p as IOnlinePagedProvider;
        bool accepted = false;

        // Order is shipped files, then a fresh cache, then the network; each step that accepts
        // calls FinishProvider exactly once and leaves.
        if (useBundledCatalogs)
        {
            string shipped = ReadBundled(p, paged);
            if (!string.IsNullOrEmpty(shipped))
            {
                yield return AcceptRoutine(p, shipped, false, result => { accepted = result; });
                if (accepted)
                {
                    if (!bundledProviders.Contains(p.Name))
                        bundledProviders.Add(p.Name);
                    FinishProvider();
                    yield break;
                }
                Debug.LogWarning("[OnlineMaterialCatalog] the app's " + p.Name +
                                 " list did not read - asking the site instead.");
            }
        }

        // A missing cache file is treated as not fresh, because the copy is read only when its age
        // is within cacheHours.
        bool freshCopy = OnlineMaterialPaths.AgeHours(cachePath) <= cacheHours;
        if (freshCopy)
        {
            string cached = OnlineMaterialPaths.ReadText(cachePath);
            // A paged cache that is not a complete catalogue is skipped so a partial list is not
            // served as if it were whole.
            bool cacheOk = paged == null || paged.IsCompleteCatalog(cached);
            if (!string.IsNullOrEmpty(cached) && cacheOk)
            {
                yield return AcceptRoutine(p, cached, false, result => { accepted = result; });
                if (accepted)
                {
                    FinishProvider();
                    yield break;
                }
            }
        }

        string body = "";
        string transportError = null;
        using (UnityWebRequest req = p.BuildCatalogRequest())
        {
            if (req == null)
            {
                FailProvider(p, "JalnoNor could not build a request for " + p.Name + ".");
                FinishProvider();
                yield break;
            }
            yield return req.SendWebRequest();
            if (OnlineHttp.Failed(req))
                transportError = OnlineHttp.Describe(req, p.Name);
            else
                body = req.downloadHandler != null ? req.downloadHandler.text : "";
        }

        // Page 0 came from BuildCatalogRequest; further pages start at index 1 and stop at
        // MaxPages, when the last page says there are no more, or on the first failure.
        if (transportError == null && paged != null)
        {
            List<string> pages = new List<string>();
            pages.Add(body);
            int page = 1;
            while (page < paged.MaxPages && paged.HasMorePages(pages[pages.Count - 1]))
            {
                string nextBody = null;
                string nextErr = null;
                using (UnityWebRequest nextReq = paged.BuildPageRequest(page))
                {
                    if (nextReq == null)
                        break;
                    yield return nextReq.SendWebRequest();
                    if (OnlineHttp.Failed(nextReq))
                        nextErr = OnlineHttp.Describe(nextReq, p.Name);
                    else
                        nextBody = nextReq.downloadHandler != null ? nextReq.downloadHandler.text : "";
                }
                // A failed or empty later page keeps the pages already read rather than failing
                // the provider; with page 3 failing, pages 0 to 2 are joined.
                if (nextErr != null || string.IsNullOrEmpty(nextBody))
                {
                    Debug.LogWarning("[OnlineMaterialCatalog] " + p.Name + " page " + page +
                                     " did not arrive, keeping the first " + page + " page(s): " + nextErr);
                    break;
                }
                pages.Add(nextBody);
                page++;
            }
            // Pages are joined with the provider's own separator so ParseCatalog and
            // IsCompleteCatalog see the same shape as the shipped files.
            body = string.Join(paged.PageSeparator, pages.ToArray());
        }

        if (transportError != null)
        {
            // A stale copy beats nothing at all - the cache is only ever written from a parse
            // that succeeded.
            string fallback = OnlineMaterialPaths.ReadText(cachePath);
            // The stale copy is read regardless of its age; the provider is still marked failed so
            // the status line says its list may be out of date.
            if (!string.IsNullOrEmpty(fallback))
                yield return AcceptRoutine(p, fallback, false, result => { accepted = result; });
            FailProvider(p, transportError);
            FinishProvider();
        }
        else
        {
            // Only this call passes fromNetwork, which is what allows the body to be written to
            // the cache.
            yield return AcceptRoutine(p, body, true, result => { accepted = result; });
            FinishProvider();
        }
    }

    /// <summary>
    /// Read one provider's committed files and join the pages.  Returns null when they are missing
    /// or unreadable - which the caller treats as "ask the provider", not as a failure.
    /// </summary>
    private string ReadBundled(IOnlineProvider p, IOnlinePagedProvider paged)
    {
        try
        {
            string root = Path.Combine(Application.streamingAssetsPath,
                                       Path.Combine(bundledFolder, p.Name));
            if (!Directory.Exists(root))
                return null;
            string[] files = Directory.GetFiles(root, "page_*.json");
            if (files.Length == 0)
                return null;
            // Ordinal sort keeps page files in name order on every platform and culture.
            System.Array.Sort(files, StringComparer.Ordinal);
            // A provider that is not paged uses only the first page file.
            if (paged == null)
                return File.ReadAllText(files[0]);
            string[] bodies = new string[files.Length];
            for (int i = 0; i < files.Length; i++)
                bodies[i] = File.ReadAllText(files[i]);
            return string.Join(paged.PageSeparator, bodies);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[OnlineMaterialCatalog] could not read the app's " + p.Name +
                             " list: " + exception.Message);
            return null;
        }
    }

    /// <summary>Record the provider's answer; a paged provider's JSON is decoded on a worker thread first.</summary>
    private IEnumerator AcceptRoutine(IOnlineProvider p, string body, bool fromNetwork, Action<bool> done)
    {
        // Only paged providers parse on a worker thread; the others parse at once on the main
        // thread.
        if (!(p is IOnlinePagedProvider))
        {
            bool ok = AcceptResponse(p, body, fromNetwork);
            if (done != null) done(ok);
            yield break;
        }

        List<OnlineAsset> parsed = null;
        string error = "";
        System.Threading.Tasks.Task reader = System.Threading.Tasks.Task.Run(delegate
        {
            parsed = p.ParseCatalog(body, out error);
        });
        // Polling once per frame keeps the main thread free while the worker parses.
        while (!reader.IsCompleted)
            yield return null;
        // A thrown parse becomes an ordinary failure so the caller can fall through to the next
        // source.
        if (reader.IsFaulted)
        {
            parsed = null;
            error = "JalnoNor could not read the list " + p.Name + " sent back.";
            Debug.LogWarning("[OnlineMaterialCatalog] " + p.Name + " parse failed: " + reader.Exception);
        }

        bool ok2 = ApplyParsed(p, body, fromNetwork, parsed, error);
        if (done != null) done(ok2);
    }

    /// <summary>Parse on the calling (main) thread.</summary>
    private bool AcceptResponse(IOnlineProvider p, string body, bool fromNetwork)
    {
        string error;
        List<OnlineAsset> parsed = p.ParseCatalog(body, out error);
        return ApplyParsed(p, body, fromNetwork, parsed, error);
    }

    /// <summary>Common tail used by both the synchronous and threaded paths.</summary>
    private bool ApplyParsed(IOnlineProvider p, string body, bool fromNetwork,
                             List<OnlineAsset> parsed, string error)
    {
        if (parsed == null)
        {
            // A bad shipped or cached copy does not set an error, because a later source may still
            // succeed.
            if (fromNetwork)
                FailProvider(p, error);
            return false;
        }
        // Replacing the whole bucket means a provider's later answer overrides its earlier one
        // instead of adding duplicates.
        buckets[p.Name] = parsed;
        RebuildAssets();

        // Only a network answer that produced materials is written to the cache.
        string cachePath = OnlineMaterialPaths.CatalogCachePath(p.Name);
        // An empty result is shown but not cached, so a later visit asks again instead of trusting
        // an empty list for cacheHours.
        if (fromNetwork && parsed.Count > 0)
        {
            OnlineMaterialPaths.EnsureDirectory(OnlineMaterialPaths.RootDirectory());
            OnlineMaterialPaths.WriteText(cachePath, body);
        }

        Notify();
        return true;
    }

    private void FailProvider(IOnlineProvider p, string message)
    {
        errors[p.Name] = string.IsNullOrEmpty(message) ? ("JalnoNor could not reach " + p.Name + ".") : message;
        Notify();
    }

    private void FinishProvider()
    {
        // Each provider coroutine must call this exactly once; loading only ends when the last one
        // reports.
        inFlight--;
        if (inFlight > 0)
            return;

        loading = false;
        loaded  = true;
        if (assets.Count > 0)
            everLoaded = true;
        Notify();
    }

    /// <summary>Join every provider's bucket into the single list the panel and search read.</summary>
    private void RebuildAssets()
    {
        assets.Clear();
        // Rebuilt in provider order, so the joined list is stable whatever order the providers
        // answered in.
        for (int i = 0; i < providers.Count; i++)
        {
            IOnlineProvider p = providers[i];
            List<OnlineAsset> bucket;
            if (p != null && buckets.TryGetValue(p.Name, out bucket) && bucket != null)
                assets.AddRange(bucket);
        }
    }

    /// <summary>Ask the provider for one asset's file list and let it fill the asset in.</summary>
    private IEnumerator LoadFiles(IOnlineProvider p, OnlineAsset asset, Action<bool, string> onDone)
    {
        string body = "";
        string transportError = null;
        using (UnityWebRequest req = p.BuildFilesRequest(asset))
        {
            if (req == null)
            {
                if (onDone != null) onDone(false, "JalnoNor could not build a request for " + asset.title + ".");
                yield break;
            }
            yield return req.SendWebRequest();
            if (OnlineHttp.Failed(req))
            {
                transportError = OnlineHttp.Describe(req, p.Name);
            }
            else
            {
                body = (req.downloadHandler != null ? req.downloadHandler.text : "");
            }
        }
        if (transportError != null)
        {
            if (onDone != null) onDone(false, transportError);
            yield break;
        }
        string error;
        // The provider fills the asset in; error is passed on even when ok is true.
        bool ok = p.ParseFiles(asset, body, out error);
        if (onDone != null)
            onDone(ok, error);
    }

    private void Notify()
    {
        if (OnCatalogChanged != null)
            OnCatalogChanged();
    }
}
