// Renders a JalnoNor factory's output into a thumbnail without opening its window.
//
// Renders are queued and drained one at a time, on a background thread, so rendering a whole
// shelf of presets does not freeze the app. A factory whose window is open is left alone.

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalnoNor.FurFactory;
using JalnoNor.LabFactory;
using JalnoNor.ScaleFactory;
using JalnoNor.TextureFactory;
using UnityEngine;

public class UnifiedLibraryFactoryThumbs : MonoBehaviour
{
    public LabFactoryController rustFactory;
    public LabFactoryController featherFactory;
    public FurFactoryController furFactory;
    public ScaleFactoryController scaleFactory;

    public int thumbSize = 128;

    public int rendered;
    public int failed;
    public float lastRenderMs;
    public string busyWith = "";

    public event Action<string, Texture2D> OnRendered;

    private readonly List<UnifiedLibraryEntry> queue = new List<UnifiedLibraryEntry>();
    /// <summary>
    /// Mirrors the keys in queue so duplicate checks cost no list scan; both must be changed
    /// together.
    /// </summary>
    private readonly HashSet<string> queuedKeys = new HashSet<string>();

    // The job in flight.
    private Task<Color32[]> job;
    private UnifiedLibraryEntry jobEntry;
    private float jobStart;

    public int QueueCount => queue.Count;

    public bool IsQueuedOrRunning(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        if (queuedKeys.Contains(key)) return true;
        // The running job is no longer in queuedKeys, so it is checked separately to keep Request
        // from queueing it again.
        return jobEntry != null && jobEntry.thumbKey == key;
    }

    // Whether the render in flight belongs to the given factory.
    public bool IsRunningFor(string factoryId)
    {
        return job != null && jobEntry != null && jobEntry.factoryId == factoryId;
    }

    // Safe to call for an entry that is already queued or running: it no-ops.
    public void Request(UnifiedLibraryEntry e)
    {
        if (e == null || e.kind != UnifiedLibraryKind.Factory) return;
        if (string.IsNullOrEmpty(e.thumbKey)) return;
        if (IsQueuedOrRunning(e.thumbKey)) return;
        queue.Add(e);
        queuedKeys.Add(e.thumbKey);
    }

    // Drops every pending render; the one in flight still finishes.
    public void ClearQueue()
    {
        queue.Clear();
        queuedKeys.Clear();
    }

    void Update()
    {
        if (job != null)
        {
            // Polled once per frame; the task result is read only here on the main thread, after
            // completion.
            if (!job.IsCompleted) return;
            Finish();
        }
        // Starts at most one job per frame, and only after the previous one is finished.
        if (job == null && queue.Count > 0) StartNext();
    }

    // Skips items whose factory window is open, and drops items that fail to start rather than
    // stalling, so one bad entry does not hold up every thumbnail behind it.
    private void StartNext()
    {
        for (int i = 0; i < queue.Count; i++)
        {
            UnifiedLibraryEntry e = queue[i];
            // Entries whose window is open stay in the queue and are tried again on a later frame.
            if (!WindowOpenFor(e.factoryId))
            {
                queue.RemoveAt(i);
                queuedKeys.Remove(e.thumbKey);
                // The entry is dequeued before the start attempt, so an entry that fails to start
                // is dropped for good.
                if (!StartJob(e))
                {
                    failed++;
                    // RemoveAt moved the next item onto slot i, so keep reading that slot.
                    i--;
                    continue;
                }
                return;
            }
        }
    }

    private bool WindowOpenFor(string id)
    {
        switch (id)
        {
            case "rust":    return rustFactory    != null && rustFactory.IsWindowOpen();
            case "feather": return featherFactory != null && featherFactory.IsWindowOpen();
            case "fur":     return furFactory     != null && furFactory.IsWindowOpen();
            case "scale":   return scaleFactory   != null && scaleFactory.IsWindowOpen();
            default:        return false;
        }
    }

    private bool StartJob(UnifiedLibraryEntry e)
    {
        // Clamped to 32..256, so a size of 512 renders at 256; Finish clamps the same way, so both
        // sides agree on the pixel count.
        int size = Mathf.Clamp(thumbSize, 32, 256);
        try
        {
            switch (e.factoryId)
            {
                case "rust":    job = StartLab(rustFactory,    e.index, size);   break;
                case "feather": job = StartLab(featherFactory, e.index, size);   break;
                case "fur":     job = StartFur(e.index, size);                   break;
                case "scale":   job = StartScale(e.index, size);                 break;
                default:        job = null;                                      break;
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("[UnifiedLibrary] Factory thumbnail for " + e.title
                           + " could not start: " + ex);
            job = null;
        }
        if (job == null) return false;

        jobEntry = e;
        jobStart = Time.realtimeSinceStartup;
        busyWith = e.sub + " / " + e.title;
        return true;
    }

    private static Task<Color32[]> StartLab(LabFactoryController c, int index, int size)
    {
        if (c == null || c.manager == null) return null;
        LabFactoryManager m = c.manager;
        // Preset settings are read on the main thread; only the Render and Map calls run on the
        // worker.
        m.EnsureReady();
        if (index < 0 || index >= m.presets.Count) return null;

        LabSettings s = m.PresetSettings(index, m.settings);
        // Runs off the main thread, so the lambda must touch no Unity objects.
        return Task.Run(() =>
        {
            LabJob j = m.Render(s, size);
            return j == null ? null : m.Map(j, "color");
        });
    }

    private Task<Color32[]> StartFur(int index, int size)
    {
        if (furFactory == null || furFactory.manager == null) return null;
        FurFactoryManager m = furFactory.manager;
        // The out-of-range index and CanGenerate checks return null, which StartNext counts as a
        // failure.
        if (!m.CanGenerate() || index < 0 || index >= m.presets.Count) return null;

        FurPreset preset = m.presets[index];
        TfParams p = m.BuildParams();
        // A copy of the options, so the preset's values don't leak into the manager's own.
        p.options = new Dictionary<string, string>(p.options);
        p.options["coat"]     = preset.coat;
        p.options["length"]   = preset.length;
        p.options["flow"]     = preset.flow;
        p.options["markings"] = preset.markings;
        // Captured into a local before Task.Run, so the worker does not read the preset object
        // later.
        string pal = preset.paletteId;

        return Task.Run(() => m.RenderPixels(size, p, false, 0d, pal));
    }

    private Task<Color32[]> StartScale(int index, int size)
    {
        if (scaleFactory == null || scaleFactory.manager == null) return null;
        ScaleFactoryManager m = scaleFactory.manager;
        if (!m.CanGenerate() || index < 0 || index >= m.presets.Count) return null;

        // Clone-then-apply, so the manager's own settings stay untouched.
        ScaleFactorySettings s = m.settings.Clone();
        m.ApplyPreset(index, s);
        TfParams p = m.BuildParams(s);
        ScaleKnobs knobs = s.ToKnobs();
        string pal = s.paletteId;

        return Task.Run(() => m.RenderPixels(size, p, knobs, false, 0d, pal, null));
    }

    private void Finish()
    {
        // The job fields are cleared before the result is inspected, so an early return still
        // frees the slot for the next render.
        Task<Color32[]> t = job;
        UnifiedLibraryEntry e = jobEntry;
        job = null;
        jobEntry = null;
        busyWith = "";
        // Measured per frame, so this includes up to one frame of polling delay on top of the
        // render itself.
        lastRenderMs = (Time.realtimeSinceStartup - jobStart) * 1000f;

        if (e == null) return;

        // A faulted Task carries its exception to anything that asks for its result; check
        // first so one bad preset cannot become an unhandled task fault.
        if (t.IsFaulted || t.Result == null)
        {
            failed++;
            if (t.IsFaulted)
                Debug.LogError("[UnifiedLibrary] Factory thumbnail for " + e.title + " failed: "
                               + t.Exception);
            return;
        }

        int size = Mathf.Clamp(thumbSize, 32, 256);
        Texture2D tex = ToTexture(e.factoryId, t.Result, size, "LibraryThumb " + e.title);
        if (tex == null)
        {
            failed++;
            return;
        }

        rendered++;
        // Ownership of the texture passes to the subscriber; with no listener it is destroyed so
        // it does not leak.
        if (OnRendered != null) OnRendered(e.thumbKey, tex);
        else Destroy(tex);
    }

    private Texture2D ToTexture(string id, Color32[] topDown, int size, string name)
    {
        switch (id)
        {
            case "rust":
                return rustFactory    != null && rustFactory.manager    != null
                    ? rustFactory.manager.PixelsToTexture(topDown, size, name)    : null;
            case "feather":
                return featherFactory != null && featherFactory.manager != null
                    ? featherFactory.manager.PixelsToTexture(topDown, size, name) : null;
            case "fur":
                return furFactory     != null && furFactory.manager     != null
                    ? furFactory.manager.PixelsToTexture(topDown, size, name)     : null;
            case "scale":
                return scaleFactory   != null && scaleFactory.manager   != null
                    ? scaleFactory.manager.PixelsToTexture(topDown, size, name)   : null;
            default:
                return null;
        }
    }
}
