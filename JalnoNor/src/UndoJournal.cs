using System;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;
using XDPaint.States;

// Tracks paint + object steps in chronological entries spanning multiple PaintManagers.
// Pending entry absorbs StateGroupAdded signals within a frame; flushed on LateUpdate.
// Undo/Redo walk entries, calling each manager's own Undo/Redo. This is what makes
// cross-layer undo interleave correctly AND undo painting on layers that have
// already scrolled off (each manager keeps its internal paint history).
public class UndoJournal : MonoBehaviour
{
    public List<UndoJournalEntry> undoEntries = new List<UndoJournalEntry>();
    public List<UndoJournalEntry> redoEntries = new List<UndoJournalEntry>();
    public int undoEntryCount;
    public int redoEntryCount;
    public int newestEntryManagers;

    UndoJournalEntry pendingEntry = new UndoJournalEntry();
    Dictionary<PaintManager, Action> subscriptions =
        new Dictionary<PaintManager, Action>();
    bool coalescing;
    UndoJournalEntry lastFlushed;
    int lastFlushFrame = -1;

    // Filled by UndoStep/RedoStep with the managers whose paint history was
    // actually stepped, so other code can tell which layers changed.
    public List<PaintManager> lastStepManagers = new List<PaintManager>();
    public bool LastStepTouched(PaintManager pm)
    {
        if (pm == null)
        {
            return false;
        }
        for (var i = 0; i < lastStepManagers.Count; i++)
        {
            if (lastStepManagers[i] == pm)
            {
                return true;
            }
        }
        return false;
    }

    public bool savePointSet;
    public UndoJournalEntry savedTopEntry;
    public event Action<PaintManager> OnManagerTouched;
    public event Action OnCleared;
    public event Action OnObjectStepsApplied;

    // Append a non-paint step. Goes into the current pending entry so it pairs
    // with whatever paint state has been touched since the last flush.
    public void AddObjectStep(UndoObjectStep step)
    {
        if (step == null)
        {
            return;
        }
        // While a coalescing window is open, or paint is already pending, the step joins the
        // pending entry so it flushes together with that paint.
        if (!pendingEntry.IsEmpty || coalescing)
        {
            pendingEntry.objectSteps.Add(step);
            RaiseObjectStepsApplied();
            return;
        }
        // Attach to the entry flushed earlier in this same frame, if any.
        var lastEntry = undoEntries.Count > 0 ? undoEntries[undoEntries.Count - 1] : null;
        // A step arriving after LateUpdate or an explicit flush in the same frame joins that entry
        // instead of making a separate undo step; the frame check keeps it from attaching to an
        // entry from an earlier frame.
        if (lastEntry != null && lastEntry == lastFlushed && lastFlushFrame == Time.frameCount)
        {
            lastEntry.objectSteps.Add(step);
            RaiseObjectStepsApplied();
            return;
        }
        // With nothing to join, the step becomes its own entry right away, so it can be undone
        // before the next LateUpdate.
        pendingEntry.objectSteps.Add(step);
        FlushPending();
        RaiseObjectStepsApplied();
    }

    // Catch listener exceptions so a broken subscriber can't strand the journal
    // mid-step.
    void RaiseObjectStepsApplied()
    {
        if (OnObjectStepsApplied == null)
        {
            return;
        }
        try
        {
            OnObjectStepsApplied();
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    public void Register(PaintManager pm)
    {
        // Registering twice is ignored, so one state group is never counted twice.
        if (pm == null || subscriptions.ContainsKey(pm))
        {
            return;
        }
        var states = pm.StatesController as StatesController;
        if (states == null)
        {
            return;
        }
        // The handler is stored so the exact same delegate can be removed in Unregister; a new
        // lambda would not unsubscribe.
        Action handler = () => HandleStateGroupAdded(pm);
        states.OnStateGroupAdded += handler;
        subscriptions[pm] = handler;
    }

    public void Unregister(PaintManager pm)
    {
        if (pm == null)
        {
            return;
        }
        if (subscriptions.TryGetValue(pm, out var handler))
        {
            var states = pm.StatesController as StatesController;
            if (states != null)
            {
                states.OnStateGroupAdded -= handler;
            }
            subscriptions.Remove(pm);
        }
        // Strip this manager from any entries that mention it. Empty entries are dropped.
        RemoveManagerFromEntries(undoEntries, pm);
        RemoveManagerFromEntries(redoEntries, pm);
        // managers and counts are parallel lists, so both must lose the same index.
        var pendingIndex = pendingEntry.managers.IndexOf(pm);
        if (pendingIndex >= 0)
        {
            pendingEntry.managers.RemoveAt(pendingIndex);
            pendingEntry.counts.RemoveAt(pendingIndex);
        }
    }

    public void Clear()
    {
        undoEntries.Clear();
        redoEntries.Clear();
        // A fresh object replaces the pending entry instead of clearing it, since the old one may
        // already be referenced elsewhere.
        pendingEntry = new UndoJournalEntry();
        savePointSet = false;
        savedTopEntry = null;
        lastStepManagers.Clear();
        lastFlushed = null;
        if (OnCleared != null)
        {
            OnCleared();
        }
    }

    // Call when the layer set has just been materialized/replaced so the dirty
    // indicator starts clean. Flushes pending events to be safe, then snapshots
    // the current top entry as the save point.
    public void MarkSavePoint()
    {
        FlushPending();
        savedTopEntry = undoEntries.Count > 0 ? undoEntries[undoEntries.Count - 1] : null;
        savePointSet = true;
    }

    // True when the journal's top entry is no longer the saved top — i.e. paint
    // has happened outside the saved state, dirty.
    public bool MovedSinceSavePoint()
    {
        if (!pendingEntry.IsEmpty)
        {
            return true;
        }
        // Compares entry identity, not content: undoing back to the saved top reads as clean,
        // while any new or evicted entry reads as dirty.
        var top = undoEntries.Count > 0 ? undoEntries[undoEntries.Count - 1] : null;
        return top != savedTopEntry;
    }

    public bool CanUndo()
    {
        return undoEntries.Count > 0 || !pendingEntry.IsEmpty;
    }

    public bool CanRedo()
    {
        return redoEntries.Count > 0;
    }

    // True if the next undo would step a paint batch. Entries that register
    // zero managers return false.
    public bool NextUndoHasPaint()
    {
        if (!pendingEntry.IsEmpty)
        {
            // Pending entry is what an undo would flush and step first.
            return pendingEntry.managers.Count > 0;
        }
        if (undoEntries.Count == 0)
        {
            return false;
        }
        return undoEntries[undoEntries.Count - 1].managers.Count > 0;
    }

    // True if the last completed undo or redo step touched any manager.
    public bool LastStepHadPaint()
    {
        return lastStepManagers.Count > 0;
    }

    public bool UndoStep()
    {
        // Pending paint is flushed first so the stroke just drawn is the one undone, not an older
        // entry.
        FlushPending();
        lastStepManagers.Clear();
        LayerStackCache.Invalidate();
        // Walks from the newest entry down; an entry whose managers and object steps all turn out
        // to be no-ops is dropped for good rather than moved to redo, and the loop tries the next
        // older one.
        while (undoEntries.Count > 0)
        {
            var entry = undoEntries[undoEntries.Count - 1];
            undoEntries.RemoveAt(undoEntries.Count - 1);
            var performed = false;
            for (var i = 0; i < entry.managers.Count; i++)
            {
                var pm = entry.managers[i];
                if (pm == null || !pm.Initialized || pm.StatesController == null)
                {
                    continue;
                }
                var stepsForManager = 0;
                // Stops early when the manager's own history runs out (e.g. after eviction), so an
                // entry counting 3 groups may undo only 1; the entry still counts as performed if
                // any step ran.
                for (var n = 0; n < entry.counts[i]; n++)
                {
                    if (!pm.StatesController.CanUndo())
                    {
                        break;
                    }
                    pm.StatesController.Undo();
                    performed = true;
                    stepsForManager++;
                }
                if (stepsForManager > 0)
                {
                    lastStepManagers.Add(pm);
                }
                OnManagerTouched?.Invoke(pm);
            }
            // Object steps are undone newest-first, the reverse of how they were recorded, so
            // later edits are unwound before the earlier ones they may depend on.
            for (var i = entry.objectSteps.Count - 1; i >= 0; i--)
            {
                var step = entry.objectSteps[i];
                if (step != null && step.undo != null)
                {
                    // A throwing undo closure is logged and still counts as performed, so one bad
                    // step never leaves the entry half-moved between the two lists.
                    try
                    {
                        step.undo();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                    performed = true;
                }
            }
            if (performed)
            {
                redoEntries.Add(entry);
                if (entry.objectSteps.Count > 0)
                {
                    RaiseObjectStepsApplied();
                }
                return true;
            }
        }
        return false;
    }

    public bool RedoStep()
    {
        // Unlike UndoStep there is no flush here: flushing would clear redoEntries and leave
        // nothing to redo.
        lastStepManagers.Clear();
        LayerStackCache.Invalidate();
        while (redoEntries.Count > 0)
        {
            var entry = redoEntries[redoEntries.Count - 1];
            redoEntries.RemoveAt(redoEntries.Count - 1);
            var performed = false;
            for (var i = 0; i < entry.managers.Count; i++)
            {
                var pm = entry.managers[i];
                if (pm == null || !pm.Initialized || pm.StatesController == null)
                {
                    continue;
                }
                var stepsForManager = 0;
                for (var n = 0; n < entry.counts[i]; n++)
                {
                    if (!pm.StatesController.CanRedo())
                    {
                        break;
                    }
                    pm.StatesController.Redo();
                    performed = true;
                    stepsForManager++;
                }
                if (stepsForManager > 0)
                {
                    lastStepManagers.Add(pm);
                }
                OnManagerTouched?.Invoke(pm);
            }
            // Redo replays object steps oldest-first, mirroring the reverse order used by undo.
            for (var i = 0; i < entry.objectSteps.Count; i++)
            {
                var step = entry.objectSteps[i];
                if (step != null && step.redo != null)
                {
                    try
                    {
                        step.redo();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                    performed = true;
                }
            }
            if (performed)
            {
                undoEntries.Add(entry);
                if (entry.objectSteps.Count > 0)
                {
                    RaiseObjectStepsApplied();
                }
                return true;
            }
        }
        return false;
    }

    public void FlushPending()
    {
        if (pendingEntry.IsEmpty)
        {
            return;
        }
        undoEntries.Add(pendingEntry);
        // Any new entry invalidates the redo branch.
        redoEntries.Clear();
        lastFlushed = pendingEntry;
        lastFlushFrame = Time.frameCount;
        pendingEntry = new UndoJournalEntry();
        EnforceHistoryBudget();
    }

    // Enforce the process-wide RAM budget by evicting the oldest entries until
    // under it. Keep at least one entry so a single brushstroke that just
    // happens to exceed the budget can still be undone.
    public void EnforceHistoryBudget()
    {
        var safety = 1000;
        // The safety counter caps the loop at 1000 evictions in case the budget never reports
        // under, and at least one entry is always kept.
        while (safety-- > 0 && PaintHistoryBudget.OverBudget() && undoEntries.Count > 1)
        {
            EvictOldestEntry();
            PaintHistoryBudget.NoteEvicted();
        }
    }

    // Remove the oldest journal entry plus the per-manager paint history that
    // backed it, so the memory it held actually gets released.
    public bool EvictOldestEntry()
    {
        // Never removes the last remaining entry.
        if (undoEntries.Count <= 1)
        {
            return false;
        }
        var entry = undoEntries[0];
        undoEntries.RemoveAt(0);
        // Evicting the saved top means the save state can no longer be reached by undo, so the
        // save point is dropped.
        if (entry == savedTopEntry)
        {
            savePointSet = false;
            savedTopEntry = null;
        }
        for (var i = 0; i < entry.managers.Count; i++)
        {
            var pm = entry.managers[i];
            if (pm == null || !pm.Initialized)
            {
                continue;
            }
            var states = pm.StatesController as StatesController;
            // Drops the same number of oldest groups from the manager's own history that this
            // entry accounted for, keeping journal counts and manager history aligned from the
            // bottom.
            states?.EvictOldestGroups(entry.counts[i]);
        }
        return true;
    }

    // Open a coalescing window: all paint and object steps recorded between
    // now and EndCoalesce end up in a single entry, so a single canvas
    // operation undoes as one step rather than being split across paint flushes.
    public void BeginCoalesce()
    {
        coalescing = true;
    }

    // Same as BeginCoalesce, but first flushes pending steps and tags the
    // upcoming entry with the given action tag.
    public void BeginCoalesce(string actionTag)
    {
        // Flushing first keeps earlier pending paint out of the tagged entry.
        FlushPending();
        coalescing = true;
        pendingEntry.actionTag = actionTag;
    }

    public void EndCoalesce()
    {
        // Flushes right away so the coalesced operation is one entry even if EndCoalesce runs
        // mid-frame.
        coalescing = false;
        FlushPending();
    }

    // True when the most recently materialized entry has the given tag.
    // Flushes any pending paint so the answer reflects current state.
    public bool IsTopAction(string actionTag)
    {
        FlushPending();
        return undoEntries.Count > 0 && undoEntries[undoEntries.Count - 1].actionTag == actionTag;
    }

    void LateUpdate()
    {
        // Flushing is held back during coalescing so paint from several frames lands in one entry.
        if (!coalescing)
        {
            FlushPending();
        }
        undoEntryCount = undoEntries.Count;
        redoEntryCount = redoEntries.Count;
        newestEntryManagers = undoEntries.Count > 0 ? undoEntries[undoEntries.Count - 1].managers.Count : 0;
    }

    void HandleStateGroupAdded(PaintManager pm)
    {
        // Each StateGroupAdded from the same manager within a frame bumps its count; e.g. three
        // strokes give counts[i] = 3, undone as three manager Undo calls.
        pendingEntry.AddOrIncrement(pm);
        OnManagerTouched?.Invoke(pm);
    }

    void RemoveManagerFromEntries(List<UndoJournalEntry> entries, PaintManager pm)
    {
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            var entry = entries[i];
            var index = entry.managers.IndexOf(pm);
            if (index >= 0)
            {
                // Same parallel-list rule; an entry left with no managers and no object steps is
                // removed entirely.
                entry.managers.RemoveAt(index);
                entry.counts.RemoveAt(index);
            }
            if (entry.IsEmpty)
            {
                entries.RemoveAt(i);
            }
        }
    }
}

/// <summary>
/// managers[i] pairs with counts[i], the number of state groups that manager added for this entry.
/// </summary>
public class UndoJournalEntry
{
    public List<PaintManager> managers = new List<PaintManager>();
    public List<int> counts = new List<int>();
    public List<UndoObjectStep> objectSteps = new List<UndoObjectStep>();
    // Action identity for tagged entries. Lets callers detect a repeat of the
    // same action at the top of the journal.
    public string actionTag;

    public void AddOrIncrement(PaintManager pm)
    {
        var index = managers.IndexOf(pm);
        if (index >= 0)
        {
            counts[index] = counts[index] + 1;
            return;
        }
        managers.Add(pm);
        counts.Add(1);
    }

    public bool IsEmpty
    {
        // An entry holding only an action tag still counts as empty and is never flushed.
        get { return managers.Count == 0 && objectSteps.Count == 0; }
    }
}

// A non-paint history event. The label describes the operation; undo/redo
// closures know how to restore the affected data.
public class UndoObjectStep
{
    public string label = "";
    public Action undo;
    public Action redo;

    public UndoObjectStep(string label, Action undo, Action redo)
    {
        this.label = label;
        this.undo = undo;
        this.redo = redo;
    }
}
