/*
 * Pressing Space while no TextField has focus starts a one-off coroutine that measures what one
 * guard pass frees. It samples the probe, then records the undo step count, footprint, headroom,
 * undo payload, ledger text and Unity's allocated memory. It calls the guard's TrimPass with a
 * very large count, waits one real-time second, samples again and logs a before/after report. The
 * running flag stops Update from starting a second run until the coroutine ends.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Profiling;
using UnityEngine.UIElements;

// Ground-truth data for the guard. Press Space (when not typing into a text
// field). Runs one real guard pass and reports what it freed in undo payload,
// footprint, headroom and Unity's allocated memory.
public class UndoMemoryGuardSelfTest : MonoBehaviour
{
    public UndoMemoryGuard guard;
    public DeviceMemoryProbe probe;
    public UndoJournal journal;
    public UIDocument uiDocument;

    public bool probeEnabled = true;
    public string lastReport = "";
    public bool running;

    void Update()
    {
        if (!probeEnabled || running)
        {
            return;
        }
        Keyboard kb = Keyboard.current;
        if (kb == null || !kb.spaceKey.wasPressedThisFrame)
        {
            return;
        }
        if (IsTextInputFocused())
        {
            return;
        }
        StartCoroutine(Run());
    }

    public IEnumerator Run()
    {
        // Set before anything else and cleared on both exit paths, so a Space press during the
        // one-second wait is ignored.
        running = true;
        if (guard == null || journal == null)
        {
            lastReport = "==== UNDO MEMORY TEST ====\nFAIL: guard or journal not wired\n==== END ====";
            Debug.Log(lastReport);
            running = false;
            yield break;
        }

        if (probe != null)
        {
            probe.Sample();
        }
        // Flushing first makes stepsBefore count the same entries TrimPass sees, since TrimPass
        // flushes too.
        journal.FlushPending();
        int stepsBefore = journal.undoEntries.Count;
        long footBefore = Footprint();
        long availBefore = probe != null ? probe.availableBytes : 0;
        long payloadBefore = PaintHistoryBudget.PayloadBytes();
        string ledgerBefore = PaintHistoryBudget.Describe();
        long allocBefore = Profiler.GetTotalAllocatedMemoryLong();

        // The huge count means no practical cap. TrimPass still stops once only keepNewestEntries
        // steps remain or an eviction fails. Its drops are also added to the guard's own counters,
        // and they push back its next pass time.
        int dropped = guard.TrimPass(100000);

        // Settle a moment so footprint sampling can catch up, then
        // measure what the drops bought in each metric.
        yield return new WaitForSecondsRealtime(1f);
        if (probe != null)
        {
            probe.Sample();
        }
        long footAfter = Footprint();
        long availAfter = probe != null ? probe.availableBytes : 0;
        long payloadAfter = PaintHistoryBudget.PayloadBytes();
        long allocAfter = Profiler.GetTotalAllocatedMemoryLong();

        // This goes negative if the payload grew during the wait.
        long freed = payloadBefore - payloadAfter;
        long footGain = footBefore - footAfter;
        // Undo payload as a share of footprint. For example, 300 MB of payload over a 1200 MB
        // footprint gives "25%". The zero check avoids dividing by zero.
        string bytesPerFoot = footBefore > 0
            ? (100.0 * payloadBefore / footBefore).ToString("0") + "%"
            : "?";
        lastReport =
            "==== UNDO MEMORY TEST ====\n"
            + "platform " + Application.platform + ", footprint exact "
            + (probe != null && probe.IsFootprintExact) + "\n"
            + "steps " + stepsBefore + " -> " + journal.undoEntries.Count
            + " (dropped " + dropped + ", keep " + guard.keepNewestEntries + ")\n"
            + "undo payload " + Mb(payloadBefore)
            + " -> " + Mb(payloadAfter)
            + " MB (freed " + Mb(freed) + ")\n"
            + "footprint " + Mb(footBefore) + " -> "
            + Mb(footAfter)
            + " MB (freed " + Mb(footGain) + ")\n"
            + "headroom " + Mb(availBefore) + " -> "
            + Mb(availAfter) + " MB\n"
            + "unity allocated " + Mb(allocBefore) + " -> "
            + Mb(allocAfter) + " MB\n"
            + "undo share of footprint before: " + bytesPerFoot + "\n"
            + "ledger before: " + ledgerBefore + "\n"
            + "ledger after:  " + PaintHistoryBudget.Describe() + "\n"
            + "guard: trimBelow " + guard.trimBelowMB + " MB, trimUntil "
            + guard.trimUntilMB + " MB, tile budget "
            + (PaintHistoryBudget.Instance != null
                ? PaintHistoryBudget.Instance.budgetMB.ToString() : "none") + " MB\n"
            + "==== END UNDO MEMORY TEST ====";
        Debug.Log(lastReport);
        running = false;
    }

    /// <summary>
    /// Uses the probe's footprint when it has one, else Unity's allocated total. The before and
    /// after figures can come from different sources if HasFootprint changes between the two calls.
    /// </summary>
    private long Footprint()
    {
        if (probe != null && probe.HasFootprint)
        {
            return probe.footprintBytes;
        }
        return Profiler.GetTotalAllocatedMemoryLong();
    }

    /// <summary>
    /// Rounds to whole MB, so 3,000,000 bytes (about 2.86 MB) prints as "3".
    /// </summary>
    private static string Mb(long bytes)
    {
        return (bytes / (double)(1024 * 1024)).ToString("0");
    }

    private bool IsTextInputFocused()
    {
        // The first UIDocument found is kept in the field for later presses.
        if (uiDocument == null)
        {
            uiDocument = FindObjectOfType<UIDocument>();
        }
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }
        FocusController fc = uiDocument.rootVisualElement.focusController;
        if (fc == null)
        {
            return false;
        }
        // The focused element may sit inside a TextField rather than be the field itself, so the
        // loop walks up the parents until it finds one or reaches the root.
        VisualElement v = fc.focusedElement as VisualElement;
        while (v != null)
        {
            if (v is TextField)
            {
                return true;
            }
            v = v.parent;
        }
        return false;
    }
}
