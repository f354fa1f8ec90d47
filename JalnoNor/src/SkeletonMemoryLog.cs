/*
 * Begin records baseline counters and starts watching. Update then polls each frame until the
 * decal tool settles or the wait limit is reached, and Write turns the differences into one line.
 * Resolve finds the journal and the memory probe lazily on each Begin. Calling Begin again while a
 * span is open overwrites the baseline, so the earlier span is never logged on its own.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using XDPaint.States;

// Measures what one skeleton operation cost, from Begin until the decal tool
// settles (or a timeout passes), and logs one line:
//   - GPU commits and preview-only retries issued,
//   - full undo copies taken and their size,
//   - undo/redo journal sizes and the paint managers' heavy group counts,
//   - the device memory footprint and headroom where the probe reports one.
public class SkeletonMemoryLog : MonoBehaviour
{
    public PbrDecalTool    decalTool;
    public UndoJournal     journal;
    public DeviceMemoryProbe probe;
    /// <summary>
    /// When this is false, Begin returns at once, watching stays false and nothing is written.
    /// </summary>
    public bool            logEnabled = true;

    // A span that never settles is still logged after this long, marked as such.
    public float maxWaitSeconds = 3f;

    /// <summary>
    /// Begin sets this and Update clears it before calling Write, so each Begin yields at most one
    /// line.
    /// </summary>
    public bool   watching;
    public int    logged;
    public string lastLine = "";

    string label = "";
    float  startTime;
    int    startFullRecords;
    long   startFullBytes;
    int    startCommits;
    int    startDeferred;
    /// <summary>
    /// The start values stay zero when no probe is found.
    /// </summary>
    long   startAvail;
    long   startFootprint;

    public void Begin(string what)
    {
        if (!logEnabled) return;
        // Resolve fills only the references that are still null, so values assigned in the
        // inspector are kept.
        Resolve();
        watching          = true;
        label             = what;
        // Unscaled time keeps a paused or slowed timeScale from stretching the timeout.
        startTime         = Time.unscaledTime;
        startFullRecords  = PaintHistoryBudget.FullRecordsStatic();
        startFullBytes    = PaintHistoryBudget.FullBytesStatic();
        // These counts are baselines; Write reports the difference from them and uses zero when
        // the decal tool or its baker is missing.
        startCommits      = decalTool != null && decalTool.baker != null ? decalTool.baker.commits : 0;
        startDeferred     = decalTool != null ? decalTool.deferredChannelCommits : 0;
        // Sampling first makes the baseline reflect the moment Begin is called rather than an
        // older reading.
        if (probe != null) probe.Sample();
        startAvail        = probe != null ? probe.availableBytes : 0L;
        startFootprint    = probe != null ? probe.footprintBytes : 0L;
    }

    void Update()
    {
        if (!watching) return;
        // A missing decal tool counts as settled, so the line is written on the next frame.
        bool settled = decalTool == null || (!decalTool.storeDirty && !decalTool.channelWait);
        // With maxWaitSeconds at 3, an unsettled span returns here at 2.5 s and is written at 3 s
        // with settled set to false.
        if (!settled && Time.unscaledTime - startTime < maxWaitSeconds) return;
        watching = false;
        Write(settled);
    }

    void Write(bool settled)
    {
        // Resampling gives the end values that the footprint part compares with the baseline.
        if (probe != null) probe.Sample();

        int    fullRecords = PaintHistoryBudget.FullRecordsStatic();
        long   fullBytes   = PaintHistoryBudget.FullBytesStatic();
        int    commits     = decalTool != null && decalTool.baker != null
                             ? decalTool.baker.commits - startCommits : 0;
        int    deferred    = decalTool != null ? decalTool.deferredChannelCommits - startDeferred : 0;

        // heavy group counts over all initialized paint managers
        int heavyMax = 0, heavyTotal = 0, managers = 0;
        var pe = decalTool != null ? decalTool.paintEngine : null;
        // The scene search includes inactive objects.
        if (pe == null) pe = FindObjectOfType<PaintEngine>(true);
        CountHeavy(pe, ref heavyMax, ref heavyTotal, ref managers);

        string s =
            "[BiomechMem] " + label +
            " | settled " + (settled ? "yes" : "NO (still waiting after " + maxWaitSeconds + "s)") +
            " in " + (Time.unscaledTime - startTime).ToString("0.00") + "s" +
            " | commits " + commits + ", preview-only retries " + deferred +
            " | full undo copies +" + (fullRecords - startFullRecords) +
            " (now " + fullRecords + ", " + PaintHistoryBudget.Mb(fullBytes) + " MB, +" +
                PaintHistoryBudget.Mb(fullBytes - startFullBytes) + " MB)" +
            " | journal " + (journal != null ? journal.undoEntries.Count + " undo / " +
                journal.redoEntries.Count + " redo" : "none") +
            " | heavy groups " + heavyTotal + " over " + managers + " managers (max " +
                heavyMax + " on one)" +
            " | " + PaintHistoryBudget.Describe();

        if (probe != null && probe.HasFootprint)
            s += " | footprint " + DeviceMemoryProbe.FormatBytes(startFootprint) +
                 " -> " + DeviceMemoryProbe.FormatBytes(probe.footprintBytes) +
                 ", headroom " + DeviceMemoryProbe.FormatBytes(startAvail) +
                 " -> " + DeviceMemoryProbe.FormatBytes(probe.availableBytes) +
                 ", warnings " + probe.memoryWarningCount;

        lastLine = s;
        logged++;
        Debug.Log(s);
    }

    static void CountHeavy(PaintEngine pe, ref int heavyMax, ref int heavyTotal, ref int managers)
    {
        // The engine only gates the count; the loop does not use it.
        if (pe == null) return;
        // every paint manager in the scene is counted
        foreach (var pm in FindObjectsOfType<PaintManager>(true))
        {
            if (pm == null || !pm.Initialized) continue;
            // Managers whose controller is not a StatesController are skipped and are not included
            // in the manager count.
            var ctrl = pm.StatesController as StatesController;
            if (ctrl == null) continue;
            int g = ctrl.HeavyGroupCount();
            managers++;
            heavyTotal += g;
            if (g > heavyMax) heavyMax = g;
        }
    }

    void Resolve()
    {
        // The decal tool's own journal is preferred, and the scene search serves as the fallback.
        if (journal == null && decalTool != null && decalTool.paintEngine != null)
            journal = decalTool.paintEngine.undoJournal;
        if (journal == null) journal = FindObjectOfType<UndoJournal>(true);
        if (probe == null) probe = FindObjectOfType<DeviceMemoryProbe>(true);
    }
}
