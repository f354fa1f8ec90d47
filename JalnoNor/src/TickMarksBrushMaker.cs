/*
 * Generates and maintains hidden library brushes for tracks flagged with tickMarks. SetOn
 * snapshots a track's previous brush, fit, tiling, colour fill, tint, channels and Mecha line,
 * then calls Build. Build turns the TickMarksPattern result into height and mask strips on a
 * hidden brush whose generatedFrom holds the pattern key. Turning the pattern off goes through
 * Restore. Update calls Watch every frame, but Watch only scans when the store revision moves or a
 * retry is queued. It rebuilds brushes whose key no longer matches or whose aspect has drifted,
 * and defers rebuilds while the pointer is pressed.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

public class TickMarksBrushMaker : MonoBehaviour
{
    public string namePrefix = "Tick Marks";

    /// <summary>
    /// Passed to MechaLineBrushMaker.AspectOk in Watch; after a baked edit, a brush whose aspect
    /// falls outside this tolerance is rebuilt.
    /// </summary>
    public float aspectTolerance = 0.1f;

    /// <summary>
    /// Copied into the brush's normalFromHeightStrength in Fill before the normal is built.
    /// </summary>
    public float normalStrength = 0.07f;

    public float heightAmount = 0.25f;

    public RibbonBrushLibrary library;

    public RibbonPathStore store;

    public RibbonPathTool tool;

    /// <summary>
    /// Counters change only on success: builds on every successful Build, watchRebuilds when Watch
    /// rebuilt and told the store, silentRebuilds when it rebuilt for a brush name the library
    /// lacked.
    /// </summary>
    public int builds;

    public int watchRebuilds;

    public int silentRebuilds;

    /// <summary>
    /// lastMs, lastW and lastH describe the latest successful Build only, while lastResult is
    /// written even when the pattern failed.
    /// </summary>
    public float lastMs;

    public int lastW;

    public int lastH;

    public TickMarksPattern.Result lastResult;

    /// <summary>
    /// Cleared at the start of each Build, so it reports only the latest attempt.
    /// </summary>
    public string lastProblem = "";

    /// <summary>
    /// Starts at -1 so the first Watch scans, unless the store's revision is also -1.
    /// </summary>
    private int watchedRevision = -1;

    /// <summary>
    /// Set when a rebuild was deferred by a press; it forces the next Watch to rescan even though
    /// the store revision has not moved.
    /// </summary>
    private bool watchRetry;

    /// <summary>
    /// Revision of each track as Watch last handled it, keyed by the track object; a higher
    /// revision later counts as a change.
    /// </summary>
    private readonly Dictionary<RibbonPathData, int> seen = new Dictionary<RibbonPathData, int>();

    /// <summary>
    /// Looked up lazily by RebuildMechaLine when not assigned.
    /// </summary>
    public MechaLineBrushMaker mechaMaker;

    /// <summary>Whether this track is a Tick Marks track.</summary>
    public static bool IsTickTrack(RibbonPathData d)
    {
        return d != null && d.tickMarks;
    }

    /// <summary>The track's generated brush, or null if the track's brush is not a hidden
    /// Tick Marks brush.</summary>
    public RibbonBrush BrushOf(RibbonPathData d)
    {
        if (d == null || library == null)
        {
            return null;
        }
        RibbonBrush b = library.Find(d.brushName);
        // Ownership test: a brush counts only if it is hidden and generated from a "ticks:" key. A
        // menu brush with the same name yields null, so Build makes a new brush rather than
        // overwriting it.
        if (b != null && b.hiddenFromMenu && b.generatedFrom != null && b.generatedFrom.StartsWith("ticks:"))
        {
            return b;
        }
        return null;
    }

    /// <summary>Whether the track's brush was generated from its CURRENT settings.</summary>
    public bool PatternMatches(RibbonPathData d)
    {
        RibbonBrush b = BrushOf(d);
        // Any setting that feeds TickMarksPattern.Key changes the key, so this turns false and
        // Watch rebuilds.
        return b != null && b.IsUsable() && b.generatedFrom == TickMarksPattern.Key(d);
    }

    /// <summary>Generates the track's brush at the track's aspect.</summary>
    public RibbonBrush Build(RibbonPathData d)
    {
        lastProblem = "";
        if (d == null || library == null || tool == null)
        {
            lastProblem = "not wired";
            return null;
        }
        // The curve is needed first because the aspect is derived from it.
        RibbonPathCurve curve = tool.GetCurve(d);
        if (curve == null || !curve.Usable)
        {
            lastProblem = "the track has no curve yet";
            return null;
        }
        Stopwatch sw = Stopwatch.StartNew();
        float aspect = MechaLineBrushMaker.AspectFor(d, curve);
        TickMarksPattern.Result r = TickMarksPattern.Build(d, aspect);
        lastResult = r;
        // A null height means the pattern failed; the track and any existing brush are left
        // untouched.
        if (r.height == null)
        {
            lastProblem = r.problem;
            return null;
        }
        // An owned brush is reused so its name stays stable. Otherwise a new one is hosted under
        // the library with a unique name and hidden from the menu.
        RibbonBrush brush = BrushOf(d);
        if (brush == null)
        {
            library.EnsureLoaded();
            var host = new GameObject("RibbonBrush " + namePrefix);
            host.transform.SetParent(library.transform, false);
            brush = host.AddComponent<RibbonBrush>();
            brush.brushName = library.UniqueName(namePrefix);
            brush.builtIn = false;
            brush.hiddenFromMenu = true;
            library.Register(brush);
        }
        Fill(brush, r);
        // Written after Fill, so PatternMatches only turns true once the new textures exist.
        brush.generatedFrom = TickMarksPattern.Key(d);
        d.brushName = brush.brushName;
        // Fit and tiling 0 match the defaultFit and defaultTiling that Fill gives the brush.
        d.fitMode = 0;
        d.tiling = 0;
        d.colorFill = true;
        sw.Stop();
        builds++;
        lastMs = (float)sw.Elapsed.TotalMilliseconds;
        lastW = r.w;
        lastH = r.h;
        lastProblem = r.problem;
        return brush;
    }

    private void Fill(RibbonBrush b, TickMarksPattern.Result r)
    {
        // Old textures are destroyed before replacement so each rebuild does not leave the
        // previous set behind.
        if (b.heightTex != null)
        {
            Destroy(b.heightTex);
        }
        if (b.maskTex != null)
        {
            Destroy(b.maskTex);
        }
        if (b.normalTex != null)
        {
            Destroy(b.normalTex);
        }
        // Unity's Destroy is deferred, so the reference is cleared explicitly rather than left
        // looking valid until frame end.
        b.normalTex = null;
        b.normalGenerated = false;
        b.heightTex = RibbonBrush.MakeStrip(r.w, r.h, r.height, true, b.brushName + "_height");
        b.maskTex = RibbonBrush.MakeStrip(r.w, r.h, r.mask, true, b.brushName + "_mask");
        // Set BEFORE BuildNormalFromHeight(): the strength is read when it runs.
        b.normalFromHeightStrength = normalStrength;
        b.BuildNormalFromHeight();
        b.heightAmount = heightAmount;
        b.normalAmount = 1f;
        b.startOffset = 0f;
        b.endOffset = 1f;
        b.tileable = false;
        b.defaultFit = 0;
        b.defaultTiling = 0;
        b.edgeSoftness = 0f;
    }

    /// <summary>Turns the pattern on or off for one track, and puts back what was there before.</summary>
    public void SetOn(RibbonPathData d, bool on)
    {
        // Already in the requested state: nothing happens, so a repeated call cannot overwrite the
        // snapshot.
        if (d == null || d.tickMarks == on)
        {
            return;
        }
        d.PadTicks();
        if (on)
        {
            RibbonBrush mine = library != null ? library.Find(d.brushName) : null;
            // If the track already points at its own tick brush, the snapshot is skipped so the
            // saved pre-pattern state is not replaced with tick state.
            bool own = mine != null && mine.hiddenFromMenu && mine.generatedFrom != null && mine.generatedFrom.StartsWith("ticks:");
            if (!own)
            {
                Snapshot(d);
            }
            // The Mecha line is cleared while the pattern is on; Restore puts it back.
            d.mechaLine = "";
            d.tickMarks = true;
            // The rail colour takes the paint colour at full alpha.
            if (tool != null && tool.paintEngine != null)
            {
                Color c = tool.paintEngine.brushColor;
                d.tint = new Color(c.r, c.g, c.b, 1f);
            }
            d.channelOn[0] = true;
            // A failed Build is not reported here; Watch tries again on a later store change.
            Build(d);
            return;
        }
        // The flag is cleared before Restore so Watch stops treating the track as a tick track.
        d.tickMarks = false;
        Restore(d);
    }

    /// <summary>Remembers what a track had before its brush was replaced.</summary>
    public void Snapshot(RibbonPathData d)
    {
        d.tickPrevBrush = d.brushName;
        d.tickPrevFit = d.fitMode;
        d.tickPrevTiling = d.tiling;
        d.tickPrevColorFill = d.colorFill;
        d.tickPrevTint = d.tint;
        // Cloned so later edits to the live array do not alter the snapshot.
        d.tickPrevChannels = d.channelOn != null ? (bool[])d.channelOn.Clone() : null;
        d.tickPrevMechaLine = d.mechaLine ?? "";
        d.tickPrevSaved = true;
    }

    /// <summary>Turns the pattern off and puts back what the track had: its Mecha line if it had
    /// one, otherwise its own brush, or the first plain brush.</summary>
    public void Restore(RibbonPathData d)
    {
        RibbonBrush prev = library != null ? library.Find(d.tickPrevBrush) : null;
        // Requires a snapshot, so leftover Mecha text without tickPrevSaved is ignored.
        bool mechaWas = d.tickPrevSaved && !string.IsNullOrEmpty(d.tickPrevMechaLine);
        if (mechaWas)
        {
            d.mechaLine = d.tickPrevMechaLine;
            // The previous brush is kept only if it is hidden and not a tick brush; otherwise the
            // name is cleared and RebuildMechaLine at the end regenerates from the curve.
            d.brushName = prev != null && prev.hiddenFromMenu && (prev.generatedFrom == null || !prev.generatedFrom.StartsWith("ticks:")) ? prev.brushName : "";
        }
        else
        {
            // A missing or hidden previous brush is swapped for FirstPlain. If that is null too,
            // brushName keeps the tick brush name.
            if (prev == null || prev.hiddenFromMenu)
            {
                prev = FirstPlain();
            }
            if (prev != null)
            {
                d.brushName = prev.brushName;
            }
        }
        // Fit and tiling are restored even without a snapshot, taking whatever the tickPrev fields
        // hold.
        d.fitMode = d.tickPrevFit;
        d.tiling = d.tickPrevTiling;
        if (d.tickPrevSaved)
        {
            d.colorFill = d.tickPrevColorFill;
            d.tint = d.tickPrevTint;
            if (d.tickPrevChannels != null && d.channelOn != null)
            {
                // Only the overlap is copied: 4 live channels and 3 saved restore channels 0 to 2
                // and leave channel 3 as it is.
                int n = d.channelOn.Length < d.tickPrevChannels.Length ? d.channelOn.Length : d.tickPrevChannels.Length;
                for (int i = 0; i < n; i++)
                {
                    d.channelOn[i] = d.tickPrevChannels[i];
                }
            }
        }
        else
        {
            // Without a snapshot, colour fill is switched off, undoing the true that Build set.
            d.colorFill = false;
        }
        if (mechaWas)
        {
            // Runs last, after fit, tiling, tint and channels are back in place.
            RebuildMechaLine(d);
        }
    }

    /// <summary>Rebuilds a track's Mecha line brush from its curve.</summary>
    private void RebuildMechaLine(RibbonPathData d)
    {
        if (tool == null)
        {
            return;
        }
        if (mechaMaker == null)
        {
            // The true argument includes inactive objects; the result is cached in the field.
            mechaMaker = Object.FindObjectOfType<MechaLineBrushMaker>(true);
        }
        if (mechaMaker == null)
        {
            return;
        }
        RibbonPathCurve curve = tool.GetCurve(d);
        if (curve == null || !curve.Usable)
        {
            return;
        }
        mechaMaker.Build(d, curve);
    }

    /// <summary>The library's first usable brush that is not hidden, a kit part or PBR controls;
    /// the library's first brush otherwise.</summary>
    private RibbonBrush FirstPlain()
    {
        if (library == null)
        {
            return null;
        }
        library.EnsureLoaded();
        for (int i = 0; i < library.brushes.Count; i++)
        {
            RibbonBrush b = library.brushes[i];
            if (b != null && !b.hiddenFromMenu && !b.kitPart && !b.pbrControls && b.IsUsable())
            {
                return b;
            }
        }
        // Falls back to the first brush when no brush passes the filter.
        return library.First();
    }

    /// <summary>Called when a worked track changes; rebuilds its brush straight away.</summary>
    public void Rebuild(RibbonPathData d)
    {
        if (!IsTickTrack(d))
        {
            return;
        }
        Build(d);
    }

    private void Update()
    {
        Watch();
    }

    /// <summary>Keeps every Tick Marks track's brush in step with its settings.</summary>
    public void Watch()
    {
        if (store == null || tool == null || library == null)
        {
            return;
        }
        // An unchanged store with no pending retry skips the whole scan.
        if (store.revision == watchedRevision && !watchRetry)
        {
            return;
        }
        watchedRevision = store.revision;
        watchRetry = false;
        bool dragging = PointerInput.HasDevice() && PointerInput.IsPressed();
        // Brush names already taken by earlier tracks in this pass. A second track sharing a
        // generated brush loses the name, so Build gives it a brush of its own.
        var claimed = new HashSet<string>();
        for (int i = 0; i < store.items.Count; i++)
        {
            RibbonPathData d = store.items[i];
            if (!IsTickTrack(d))
            {
                continue;
            }
            RibbonPathCurve curve = tool.GetCurve(d);
            if (curve == null || !curve.Usable)
            {
                continue;
            }
            // True only for a track seen before whose revision has since risen; a first sighting
            // never counts as changed.
            bool changed = seen.TryGetValue(d, out int before) && d.revision > before;
            RibbonBrush brush = BrushOf(d);
            if (brush != null && claimed.Contains(brush.brushName))
            {
                // Another track already took this brush's name, so it cannot have been made for
                // this track.
                d.brushName = "";
                brush = null;
            }
            if (brush == null || !PatternMatches(d))
            {
                // A name the library does not know is rebuilt even during a press, and the store
                // is not told.
                bool foreign = !string.IsNullOrEmpty(d.brushName) && library.Find(d.brushName) == null;
                // Never mid-stroke: regenerating the brush's texture would split the stroke
                // being painted.
                if (dragging && !foreign)
                {
                    watchRetry = true;
                    continue;
                }
                // On failure the code falls through to record the revision, so the build is not
                // retried until the store revision changes.
                if (Build(d) != null)
                {
                    claimed.Add(d.brushName);
                    if (foreign)
                    {
                        // The track named a brush the library does not have - not an edit made
                        // here, so the store is not told.
                        silentRebuilds++;
                        seen[d] = d.revision;
                    }
                    else
                    {
                        watchRebuilds++;
                        store.Changed(d);
                        seen[d] = d.revision;
                    }
                    continue;
                }
            }
            else if (changed && d.bakedRevision == d.revision && !MechaLineBrushMaker.AspectOk(brush, d, curve, aspectTolerance))
            {
                if (dragging)
                {
                    watchRetry = true;
                    continue;
                }
                if (Build(d) != null)
                {
                    watchRebuilds++;
                    claimed.Add(d.brushName);
                    store.Changed(d);
                    seen[d] = d.revision;
                    continue;
                }
            }
            if (!string.IsNullOrEmpty(d.brushName))
            {
                claimed.Add(d.brushName);
            }
            seen[d] = d.revision;
        }
        // Pruning waits until seen holds more than 8 extra entries: with 10 tracks, it starts at
        // 19 and drops keys no longer in the store.
        if (seen.Count > store.items.Count + 8)
        {
            var gone = new List<RibbonPathData>();
            foreach (var kv in seen)
            {
                if (!store.items.Contains(kv.Key))
                {
                    gone.Add(kv.Key);
                }
            }
            for (int i = 0; i < gone.Count; i++)
            {
                seen.Remove(gone[i]);
            }
        }
    }
}
