/*
 * Records undo steps for a store's list of text paths and restores the list, along with its
 * painted layers, when the paint engine undoes or redoes. A deep copy of the last known list and a
 * signature string of it are kept. A step is added only when the current list's signature differs,
 * and its undo and redo closures capture the before and after copies. Recording is requested
 * during the frame and done in LateUpdate, or forced from the engine's BeforeUndoRedo event.
 * Restore rebuilds the list by matching uids, then flags paths whose layer is gone so that Update
 * can repaint them with undo recording paused. A changed store replace count or a cleared journal
 * resyncs the known state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using XDPaint.States;

/// <summary>
/// Makes Text Path undoable.
/// </summary>
public class TextPathUndo : MonoBehaviour
{
    public TextPathTool tool;
    public TextPathStore store;
    public TextPathBaker baker;
    public PaintEngine paintEngine;

    /// <summary>The last state of the list that an undo step knows about.</summary>
    public List<TextPathData> committed = new List<TextPathData>();
    /// <summary>
    /// Signature of committed, compared in Record so that an unchanged list adds no step.
    /// </summary>
    public string committedSig = "";
    public string lastStepLabel = "";

    /// <summary>Counters of recorded steps, restores and repaints.</summary>
    public int stepsRecorded;
    public int restores;
    public int repaints;
    /// <summary>
    /// True while Restore runs, so Record and OnBeforeUndoRedo do nothing and a restore cannot
    /// record a step of its own.
    /// </summary>
    public bool restoring;

    /// <summary>Paths whose paint was missing after an undo and still being retried.</summary>
    public int pendingRepaint;
    /// <summary>
    /// Once repaintRetries reaches this count, a path whose bake still fails is cleared anyway
    /// instead of kept pending.
    /// </summary>
    public int maxRepaintRetries = 60;
    public bool recordPending;
    /// <summary>
    /// Sticky for the frame: one delete request makes the recorded step a delete, even if other
    /// requests in that frame were not.
    /// </summary>
    public bool recordPendingIsDelete;
    int repaintRetries;
    /// <summary>
    /// Starts at -1 so that it differs from any store count until the first Resync.
    /// </summary>
    public int seenReplaceCount = -1;

    void Start()
    {
        Hook();
        Resync();
    }

    public void Hook()
    {
        // The flag stops a second subscription when Hook is called again.
        if (hooked || paintEngine == null) return;
        hooked = true;
        paintEngine.BeforeUndoRedo += OnBeforeUndoRedo;
    }
    bool hooked;

    // Resync whenever the engine's journal is cleared.
    UndoJournal journalHooked;
    /// <summary>
    /// Called every Update because the journal may not exist yet at Start; it subscribes once.
    /// </summary>
    void HookJournal()
    {
        if (journalHooked != null || paintEngine == null || paintEngine.undoJournal == null) return;
        journalHooked = paintEngine.undoJournal;
        journalHooked.OnCleared += Resync;
    }

    void OnDestroy()
    {
        if (hooked && paintEngine != null) paintEngine.BeforeUndoRedo -= OnBeforeUndoRedo;
        if (journalHooked != null) journalHooked.OnCleared -= Resync;
    }

    public void Resync()
    {
        // A null store gives an empty committed list and signature.
        committed = Copy(store != null ? store.items : null);
        committedSig = Sig(committed);
        if (store != null) seenReplaceCount = store.replaceCount;
    }

    // The store's list was replaced wholesale; start over from it.
    void ResyncIfReplaced()
    {
        if (store != null && store.replaceCount != seenReplaceCount) Resync();
    }

    void Update()
    {
        HookJournal();
        ResyncIfReplaced();
        if (pendingRepaint > 0) RepaintMissing();
    }

    /// <summary>
    /// Asks for a step at the end of the frame. LateUpdate records it once the baker
    /// has nothing left uncommitted.
    /// </summary>
    public void RequestRecord(bool isDelete)
    {
        recordPending = true;
        if (isDelete) recordPendingIsDelete = true;
    }

    /// <summary>
    /// The flags are cleared before the baker check, so a request made while the baker has
    /// uncommitted work is not carried to the next frame; a later request or OnBeforeUndoRedo
    /// records the change.
    /// </summary>
    void LateUpdate()
    {
        if (!recordPending) return;
        bool del = recordPendingIsDelete;
        recordPending = false;
        recordPendingIsDelete = false;
        if (baker != null && baker.HasUncommitted()) return;
        Record(del);
    }

    // ------------------------------------------------------------------ record / restore

    /// <summary>
    /// Before an undo or redo: finish pending bakes, then flush what is still
    /// uncommitted, or else record the change.
    /// </summary>
    void OnBeforeUndoRedo()
    {
        if (restoring || tool == null || baker == null) return;
        ResyncIfReplaced();

        bool del = recordPendingIsDelete;
        recordPending = false;
        recordPendingIsDelete = false;
        // Pending bakes are processed first so that HasUncommitted reflects them; if work is still
        // uncommitted, it is flushed and no step is recorded here.
        tool.ProcessBakes();
        if (baker.HasUncommitted())
        {
            tool.FlushCommit();
            return;
        }
        Record(del);
    }

    /// <summary>
    /// Records one journal step from the last known state to the current list.
    /// </summary>
    public void Record(bool isDelete)
    {
        if (restoring || store == null || paintEngine == null || paintEngine.undoJournal == null) return;
        ResyncIfReplaced();
        List<TextPathData> after = Copy(store.items);
        string afterSig = Sig(after);
        // An equal signature means nothing changed since the last step, so repeated requests add
        // nothing.
        if (afterSig == committedSig) return;

        List<TextPathData> before = committed;
        committed = after;
        committedSig = afterSig;
        string what = Describe(before, after);
        lastStepLabel = what;

        // Undo restores the before copy without removing layers; redo passes isDelete, so redoing
        // a delete removes the layers of paths it drops.
        paintEngine.undoJournal.AddObjectStep(new UndoObjectStep("Text paths",
            delegate { Restore(before, false, "undone: " + what); },
            delegate { Restore(after, isDelete, "redone: " + what); }));
        stepsRecorded++;
    }

    /// <summary>
    /// Replace the list with a saved set and bring the paint back with it. Paths kept from
    /// the current list are updated in place (so their uid, and the tool's selection, hold),
    /// paths missing from it are re-created, and paths that no longer exist are forgotten.
    /// </summary>
    public void Restore(List<TextPathData> set, bool removeLayersOfDropped, string say)
    {
        if (store == null) return;
        restoring = true;
        try
        {
            // Placing mode and the selected dot are read before the list is rebuilt, so they can
            // be reapplied afterwards.
            bool placing = tool != null && tool.placing;
            int selDot = tool != null ? tool.selectedDot : -1;

            List<TextPathData> pool = new List<TextPathData>(store.items);
            List<TextPathData> rebuilt = new List<TextPathData>();
            // Only uids above zero match. Example: the live list holds uids 3 and 5 and the set
            // holds 5 and 7. Uid 5 is updated in place, 7 is cloned, and 3 stays in the pool to be
            // forgotten or have its layer removed.
            for (int i = 0; set != null && i < set.Count; i++)
            {
                TextPathData src = set[i];
                if (src == null) continue;
                TextPathData keep = null;
                for (int j = 0; j < pool.Count; j++)
                {
                    if (pool[j] == null) continue;
                    if (src.uid > 0 && pool[j].uid == src.uid) { keep = pool[j]; break; }
                }
                if (keep != null)
                {
                    pool.Remove(keep);
                    keep.CopyFrom(src);
                }
                else
                {
                    keep = src.Clone();
                    keep.uid = src.uid;
                }
                // The baker's written record is restored from the snapshot's undoParts.
                if (baker != null) baker.SetWritten(keep, src.undoParts);
                rebuilt.Add(keep);
            }
            for (int i = 0; i < pool.Count; i++)
            {
                if (pool[i] == null || baker == null) continue;
                if (removeLayersOfDropped) baker.RemoveLayerOf(pool[i]);
                else baker.Forget(pool[i]);
            }
            // Clear and AddRange keep the store's list instance.
            store.items.Clear();
            store.items.AddRange(rebuilt);

            pendingRepaint = 0;
            for (int i = 0; i < store.items.Count; i++)
            {
                TextPathData d = store.items[i];
                // The revision is bumped and bakedRevision matched to it, marking the restored
                // paint as current.
                d.revision++;
                d.bakedRevision = d.revision;
                d.needsUndoRepaint = false;
                // Paths with fewer than two points have no paint whose layer needs checking.
                if (d.Count < 2 || baker == null) continue;
                int idx = baker.ResolveLayer(d, false);
                if (idx >= 0) continue;

                // The layer the paint went onto is gone: repaint it later.
                d.layerHandle = null;
                d.needsUndoRepaint = true;
                pendingRepaint++;
            }
            repaintRetries = 0;
            store.Changed(null);

            if (tool != null)
            {
                // The selection is kept only if that object is still in the list; kept paths are
                // updated in place, so it usually is.
                TextPathData sel = tool.selected != null && store.items.Contains(tool.selected) ? tool.selected : null;
                tool.selected = sel;
                tool.dragKind = 0;
                tool.dragDot = -1;
                if (tool.handles != null) tool.handles.EndDrag();
                if (sel == null)
                {
                    tool.placing = false;
                    tool.selectedDot = -1;
                }
                else
                {
                    tool.placing = placing;
                    // While placing, the last dot is selected; otherwise the old index is kept if
                    // still in range. Example: selDot 4 with sel.Count 3 gives -1.
                    tool.selectedDot = placing ? sel.Count - 1 : (selDot < sel.Count ? selDot : -1);
                }
                if (tool.optionBar != null) tool.optionBar.SyncFromTool();
                if (tool.overlay != null) tool.overlay.MarkDirty();
                tool.Say("Text Path: " + say + (sel != null && placing ? " - keep clicking to place dots." : "."));
            }
            // The restored list becomes the new baseline for the next Record.
            committed = Copy(store.items);
            committedSig = Sig(committed);
            restores++;
        }
        finally { restoring = false; }
    }

    /// <summary>
    /// Repaints paths whose layer was lost during a restore, from the restored points.
    /// Retried from Update while pending, up to maxRepaintRetries.
    /// </summary>
    public void RepaintMissing()
    {
        // Without its dependencies no repaint can happen, so the pending count is dropped.
        if (store == null || baker == null || tool == null || paintEngine == null)
        {
            pendingRepaint = 0;
            return;
        }
        // Returning here does not count as a retry, so waiting for a model does not use up
        // maxRepaintRetries.
        if (tool.ModelRoot() == null)
        {
            // No model loaded right now; try again later.
            return;
        }
        // Undo recording is paused so the repaint bakes add no engine steps; the finally block
        // resumes it even on an exception.
        List<StatesController> mask = paintEngine.PauseUndoRecording();
        int left = 0;
        try
        {
            for (int i = 0; i < store.items.Count; i++)
            {
                TextPathData d = store.items[i];
                if (d == null || !d.needsUndoRepaint) continue;
                TextPathCurve curve = tool.GetCurve(d);
                bool ok = baker.Bake(d, curve, false);
                // The repaint is then not seen as an uncommitted edit by the HasUncommitted
                // checks.
                baker.ForgetUncommitted(d);
                // With maxRepaintRetries 60, passes 0 to 59 keep failed paths pending; on pass 60
                // they are cleared even if the bake failed.
                if (!ok && repaintRetries < maxRepaintRetries) { left++; continue; }

                d.needsUndoRepaint = false;
                d.bakedRevision = d.revision;
                repaints++;
            }
        }
        finally { paintEngine.ResumeUndoRecording(mask); }
        repaintRetries++;
        pendingRepaint = left;
        // The baseline is replaced only when no path is still pending.
        if (left == 0)
        {
            // Settled: this is the new known state.
            committed = Copy(store.items);
            committedSig = Sig(committed);
        }
    }

    // ------------------------------------------------------------------ helpers

    public List<TextPathData> Copy(List<TextPathData> list)
    {
        List<TextPathData> o = new List<TextPathData>();
        if (list == null) return o;
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] == null) continue;
            // The uid is ensured before it is read, so the snapshot's uid matches the live path's
            // uid.
            if (store != null) store.EnsureUid(list[i]);
            TextPathData c = list[i].Clone();
            c.uid = list[i].uid;
            // undoParts carries the baker's written record, which Restore hands back through
            // SetWritten.
            c.undoParts = baker != null ? baker.GetWritten(list[i]) : null;
            o.Add(c);
        }
        return o;
    }

    /// <summary>A name for the undo menu from what actually differs.</summary>
    public static string Describe(List<TextPathData> before, List<TextPathData> after)
    {
        int b = before != null ? before.Count : 0;
        int a = after != null ? after.Count : 0;
        if (a > b) return "new text path";
        if (a < b) return "text path deleted";
        for (int i = 0; i < a; i++)
        {
            TextPathData A = after[i], B = before[i];
            if (A == null || B == null) continue;
            if (One(A) == One(B)) continue;
            if (A.Count > B.Count) return "dot added";
            if (A.Count < B.Count) return "dot removed";
            for (int k = 0; k < A.Count; k++)
                if (A.points[k] != B.points[k]) return "dot moved";
            // Pad is called before the per-dot handle arrays are indexed up to Count.
            A.Pad();
            B.Pad();
            for (int k = 0; k < A.Count; k++)
                if (A.handled[k] != B.handled[k] || A.handleIn[k] != B.handleIn[k] || A.handleOut[k] != B.handleOut[k] || A.broken[k] != B.broken[k])
                    return "handle change";
            if (A.text != B.text) return "words changed";
            if (A.spanStart != B.spanStart || A.spanEnd != B.spanEnd) return "text moved along the path";
            if (A.color != B.color) return "color change";
            return "text setting change";
        }
        return "text path change";
    }

    public static string Sig(List<TextPathData> list)
    {
        if (list == null) return "";
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < list.Count; i++)
            if (list[i] != null) sb.Append(list[i].uid).Append(':').Append(One(list[i])).Append('\n');
        return sb.ToString();
    }

    static string One(TextPathData d)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        StringBuilder sb = new StringBuilder();
        d.Pad();
        sb.Append(d.text).Append('|').Append(d.fontName).Append('|');
        sb.Append(d.color.r.ToString("R", inv)).Append(',').Append(d.color.g.ToString("R", inv)).Append(',').Append(d.color.b.ToString("R", inv)).Append(',').Append(d.color.a.ToString("R", inv)).Append('|');
        sb.Append(d.height.ToString("R", inv)).Append('|').Append(d.spanStart.ToString("R", inv)).Append('|');
        sb.Append(d.stretch ? d.spanEnd.ToString("R", inv) : "auto").Append('|');
        sb.Append(d.stretch ? '1' : '0').Append('|').Append(d.spacing.ToString("R", inv)).Append('|');
        sb.Append(d.offset.ToString("R", inv)).Append('|').Append(d.align).Append('|');
        sb.Append(d.lineSpacing.ToString("R", inv)).Append('|').Append(d.symmetry ? '1' : '0').Append('|');
        for (int i = 0; i < d.Count; i++)
        {
            V(sb, d.points[i], inv);
            // A missing normal is written as zero.
            V(sb, i < d.normals.Count ? d.normals[i] : Vector3.zero, inv);
            sb.Append(d.handled[i] ? 'h' : '-').Append(d.broken[i] ? 'b' : '-');
            if (d.handled[i]) { V(sb, d.handleIn[i], inv); V(sb, d.handleOut[i], inv); }
            sb.Append(';');
        }
        return sb.ToString();
    }
    static void V(StringBuilder sb, Vector3 v, CultureInfo inv)
    {
        sb.Append(v.x.ToString("R", inv)).Append(',').Append(v.y.ToString("R", inv)).Append(',').Append(v.z.ToString("R", inv)).Append(' ');
    }
}
