using UnityEngine;
using UnityEngine.Profiling;

// Drops the oldest undo steps when memory runs low: on a memory warning, and
// any time headroom falls under trimBelowMB, drop the oldest history steps in
// small passes until headroom is back above trimUntilMB or only
// keepNewestEntries steps are left. Every number it uses is owned by
// PaintHistoryBudget and the memory probe. Silent until a drop is actually
// needed; each episode ends with a report in the log.
public class UndoMemoryGuard : MonoBehaviour
{
    public DeviceMemoryProbe probe;
    public UndoJournal journal;
    public StatusBarController statusBar;

    [Tooltip("Build-time kill switch.")]
    public bool guardEnabled = true;
    [Tooltip("Start dropping undo steps when headroom falls below this many MB.")]
    public int trimBelowMB = 600;
    [Tooltip("Stop once headroom is back above this many MB.")]
    public int trimUntilMB = 900;
    [Tooltip("Never drop below this many of the newest steps.")]
    public int keepNewestEntries = 3;
    [Tooltip("Steps dropped per pass. Passes are spaced out so no frame is long.")]
    public int entriesPerPass = 2;
    [Tooltip("Seconds between passes during one episode.")]
    public float passSeconds = 0.5f;
    [Tooltip("iOS only: tighten the tile-history soft budget to this to curb new growth.")]
    public int iosTileBudgetMB = 256;

    public bool trimming;
    public int trimmedThisEpisode;
    public int trimmedTotal;
    public int episodes;
    public string trimReason = "";
    public string lastReport = "";

    float nextPassTime;
    long availAtStart, retainedAtStart, footprintAtStart;

    void Start()
    {
        // On iOS, lower the tile-history budget to curb new growth.
        if (Application.platform == RuntimePlatform.IPhonePlayer
            && PaintHistoryBudget.Instance != null
            && PaintHistoryBudget.Instance.budgetMB > iosTileBudgetMB)
        {
            PaintHistoryBudget.Instance.budgetMB = iosTileBudgetMB;
        }
        if (probe != null)
        {
            probe.OnMemoryWarning += HandleMemoryWarning;
        }
    }

    void OnDestroy()
    {
        if (probe != null)
        {
            probe.OnMemoryWarning -= HandleMemoryWarning;
        }
    }

    private void HandleMemoryWarning(int count)
    {
        if (!guardEnabled)
        {
            return;
        }
        if (!trimming)
        {
            BeginTrim("iOS memory warning #" + count);
        }
        // On the warning itself drop a bigger first pass, then let Update continue.
        TrimPass(entriesPerPass * 2);
    }

    private void Update()
    {
        if (!guardEnabled || probe == null || journal == null)
        {
            return;
        }
        // Without a known memory limit the headroom reading means nothing;
        // never start an episode off it.
        if (!probe.HasLimit && !trimming)
        {
            return;
        }
        // Whole-MB integer division, so 599.9 MB reads as 599 and counts as below the default 600
        // threshold.
        long availMB = probe.availableBytes / (1024 * 1024);
        if (!trimming && availMB < trimBelowMB)
        {
            BeginTrim("headroom " + availMB + " MB < " + trimBelowMB + " MB");
        }
        if (!trimming)
        {
            return;
        }
        // Once begun, an episode ends only in this check after a pass, never straight from a
        // headroom reading, so every episode writes a report.
        if (Time.unscaledTime < nextPassTime)
        {
            return;
        }
        // Stop once headroom is back or nothing droppable is left.
        bool reached = !probe.HasLimit || availMB >= trimUntilMB;
        bool idle = journal.undoEntries.Count <= keepNewestEntries;
        if (reached || idle)
        {
            EndTrim();
            return;
        }
        TrimPass(entriesPerPass);
    }

    public void BeginTrim(string reason)
    {
        trimming = true;
        trimReason = reason;
        trimmedThisEpisode = 0;
        availAtStart = probe != null ? probe.availableBytes : 0;
        footprintAtStart = probe != null ? probe.footprintBytes : 0;
        retainedAtStart = PaintHistoryBudget.PayloadBytes();
        // Zero means the first Update pass runs right away.
        nextPassTime = 0f;
    }

    // One pass of up to n steps; returns how many were dropped. Also the entry
    // point for the self test.
    public int TrimPass(int n)
    {
        if (journal == null)
        {
            return 0;
        }
        // Pending diffs are flushed first so the entries and payload counts are settled before
        // eviction.
        journal.FlushPending();
        int dropped = 0;
        for (int i = 0; i < n; i++)
        {
            // The floor is checked before each drop, so a pass never goes below keepNewestEntries
            // whatever n is.
            if (journal.undoEntries.Count <= keepNewestEntries)
            {
                break;
            }
            if (!journal.EvictOldestEntry())
            {
                break;
            }
            dropped++;
        }
        trimmedThisEpisode += dropped;
        trimmedTotal += dropped;
        nextPassTime = Time.unscaledTime + passSeconds;
        return dropped;
    }

    public void EndTrim()
    {
        trimming = false;
        episodes++;
        long availNow = probe != null ? probe.availableBytes : 0;
        long fpNow = probe != null ? probe.footprintBytes : 0;
        long retainedNow = PaintHistoryBudget.PayloadBytes();
        long gain = availNow - availAtStart;
        long freed = retainedAtStart - retainedNow;
        string verdict;
        if (trimmedThisEpisode == 0)
        {
            verdict = "NOTHING TO DROP (" + journal.undoEntries.Count
                + " steps, keep " + keepNewestEntries
                + ") - undo is not what is holding the memory";
        }
        else if (gain < freed / 4)
        {
            verdict = "undo freed " + Mb(freed) + " MB but headroom came back only "
                + Mb(gain) + " MB - undo is NOT the main holder";
        }
        else
        {
            verdict = "undo WAS holding it: freed " + Mb(freed)
                + " MB, headroom came back " + Mb(gain) + " MB";
        }
        lastReport =
            "==== UNDO MEMORY GUARD (episode " + episodes + ") ====\n"
            + "reason: " + trimReason + "\n"
            + "dropped " + trimmedThisEpisode + " oldest undo steps, "
            + journal.undoEntries.Count + " left\n"
            + "headroom " + Mb(availAtStart) + " -> " + Mb(availNow) + " MB\n"
            + "footprint " + Mb(footprintAtStart) + " -> " + Mb(fpNow) + " MB\n"
            + "undo payload " + Mb(retainedAtStart) + " -> " + Mb(retainedNow) + " MB\n"
            + PaintHistoryBudget.Describe() + "\n"
            + "VERDICT: " + verdict + "\n"
            + "==== END UNDO MEMORY GUARD ====";
        Debug.Log(lastReport);
        if (statusBar != null && trimmedThisEpisode > 0)
        {
            statusBar.SetWarning("Memory was low: dropped the " + trimmedThisEpisode
                + " oldest undo steps (" + Mb(freed) + " MB). Save soon.");
        }
    }

    public static string Mb(long bytes)
    {
        // Rounded to whole MB, and negative when memory grew.
        return (bytes / (double)(1024 * 1024)).ToString("0");
    }
}
