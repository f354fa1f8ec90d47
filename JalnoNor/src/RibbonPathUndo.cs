using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

/// <summary>
/// Undo and Redo for a Track.
///
/// Every change to the Tracks becomes ONE step on the paint engine's undo journal holding the whole
/// list as it was and as it now is. Undo puts the old list back, Redo the new one. A restored toolpath
/// whose layer is gone is re-baked from its dots over the following frames.
/// </summary>
public class RibbonPathUndo : MonoBehaviour
{
    public RibbonPathTool tool;
    public RibbonPathStore store;
    public RibbonPathBaker baker;
    public PaintEngine paintEngine;

    /// <summary>Track steps filed on the undo journal.</summary>
    public int stepsRecorded;
    public int restores;

    /// <summary>
    /// Toolpaths re-baked after an undo/redo because their layer was gone.
    /// </summary>
    public int repaints;

    public bool restoring;

    /// <summary>Toolpaths still waiting for a re-bake on the last pass. 0 = settled.</summary>
    public int pendingRepaint;
    int repaintRetries;
    public int maxRepaintRetries = 60;
    bool hooked;

    /// <summary>The undo journal whose OnCleared is hooked.</summary>
    UndoJournal journalHooked;

    /// <summary>
    /// The Track set as it was the last time a step was filed or restored.
    /// </summary>
    public List<RibbonPathData> committed = new List<RibbonPathData>();

    /// <summary>
    /// The label of the last Track step filed.
    /// </summary>
    public string lastStepLabel = "";

    public string committedSig = "";

    void Start()
    {
        Hook();
        Resync();
    }

    public void Hook()
    {
        if (hooked || paintEngine == null) return;
        hooked = true;
        // Guarded so a repeated call does not subscribe twice and record twice per undo.
        paintEngine.BeforeUndoRedo += OnBeforeUndoRedo;
    }

    void HookJournal()
    {
        if (journalHooked != null || paintEngine == null || paintEngine.undoJournal == null) return;
        journalHooked = paintEngine.undoJournal;
        // When the journal is cleared the old steps are gone, so the current set becomes the new
        // baseline.
        journalHooked.OnCleared += Resync;
    }

    void OnDestroy()
    {
        if (hooked && paintEngine != null)
        {
            paintEngine.BeforeUndoRedo -= OnBeforeUndoRedo;
        }
        if (journalHooked != null) journalHooked.OnCleared -= Resync;
    }

    /// <summary>Before an undo or redo, file any pending Track change so the journal holds it.</summary>
    void OnBeforeUndoRedo()
    {
        // An undo or redo that runs while a restore is in progress must not file a step of its
        // own.
        if (restoring || tool == null || baker == null) return;
        // A pending request is dropped because this call files the change now.
        recordPending = false;
        // An unfinished bake is committed through the tool, whose commit is expected to record the
        // step.
        if (baker.HasUncommitted()) tool.FlushCommit();  /* the Tracks' own stroke, not a paint one */
        else Record();
    }

    /// <summary>
    /// Record the current set later in the frame, once the frame's own work is done.
    /// </summary>
    public bool recordPending;
    public void RequestRecord() { recordPending = true; }
    void LateUpdate()
    {
        if (!recordPending) return;
        recordPending = false;
        /* Don't record the Track change for THIS stroke yet - the bake is still in
         * flight and the layer pixels aren't there. */
        if (baker != null && baker.HasUncommitted()) return;
        Record();
    }

    void Update()
    {
        HookJournal();
        if (pendingRepaint > 0) RepaintMissing();
    }


    /// <summary>Nothing to file: the set is what it was when it last changed.</summary>
    public void Resync()
    {
        committed = Copy(store != null ? store.items : null);
        committedSig = Sig(committed);
    }

    /// <summary>
    /// File the CURRENT set as one journal step from the last one filed. Undoing the step restores
    /// the earlier set, redoing it the current one.
    /// </summary>
    public void Record()
    {
        if (restoring || store == null || paintEngine == null || paintEngine.undoJournal == null) return;
        List<RibbonPathData> after = Copy(store.items);
        string sig = Sig(after);
        // An unchanged signature files nothing, so repeated requests never add empty steps.
        if (sig == committedSig) return;
        // Both closures hold their own lists; the store gets a fresh copy on restore, so editing
        // the live list never changes a filed step.
        List<RibbonPathData> before = committed;
        committed = after;
        committedSig = sig;
        lastStepLabel = ("Tracks " + before.Count + " -> " + after.Count);
        paintEngine.undoJournal.AddObjectStep(new UndoObjectStep("Tracks",
            () => Restore(before),
            () => Restore(after)));
        stepsRecorded++;
    }

    public void Restore(List<RibbonPathData> set)
    {
        if (store == null) return;
        restoring = true;
        try
        {
            /* What is being edited goes through the same object by identity, so it has to be found INSIDE
             * the restored copies rather than kept as a reference into the list that is about to go away. */
            int selUid = tool != null && tool.selected != null ? tool.selected.uid : 0;
            bool placing = tool != null && tool.placing;
            int selDot = tool != null ? tool.selectedDot : -1;

            var copy = Copy(set);
            // The store gets a copy of the snapshot, so later edits cannot change the step's list.
            store.ReplaceAll(copy);
            if (baker != null) baker.Prune(store.items);

            /* A restored toolpath whose layer is gone is marked for a re-bake from its dots. */
            pendingRepaint = 0;
            for (int i = 0; i < store.items.Count; i++)
            {
                RibbonPathData d = store.items[i];
                if (d == null || d.Count < 2) continue;
                if (string.IsNullOrEmpty(d.layerName)) continue;
                if (HasAnyLayer(d)) continue;
                // A baked revision of -1 makes the toolpath count as not yet baked.
                d.bakedRevision = -1;
                d.needsUndoRepaint = true;
                pendingRepaint++;
            }
            repaintRetries = 0;

            /* Never leave editing state pointing at a toolpath that just left the list. */
            if (tool != null)
            {
                RibbonPathData sel = null;
                for (int i = 0; i < store.items.Count && selUid > 0; i++)
                    if (store.items[i] != null && store.items[i].uid == selUid) { sel = store.items[i]; break; }
                tool.selected = sel;
                tool.dragKind = 0;
                tool.dragDot = -1;
                tool.tangentDot = -1;
                tool.lastDotPressed = -1;
                if (sel == null)
                {
                    tool.placing = false;
                    tool.selectedDot = -1;
                }
                else
                {
                    tool.placing = placing;
                    // While placing, the last dot is selected; otherwise the old dot is kept only
                    // if it still exists in the restored toolpath.
                    tool.selectedDot = placing ? sel.Count - 1 : (selDot < sel.Count ? selDot : -1);
                }
                if (tool.optionBar != null) tool.optionBar.SyncFromTool();
                if (tool.overlay != null) tool.overlay.MarkDirty();
                tool.Say(sel != null && placing
                    ? "Track: undone - keep clicking to place dots."
                    : "Track: undone / redone.");
            }

            // Made the committed baseline so the next Record compares against the restored set and
            // does not file the undo itself as a step.
            committed = Copy(set);
            committedSig = Sig(committed);
            restores++;
        }
        finally { restoring = false; }
    }

    /// <summary>
    /// True when any layer already holds the toolpath's layer name. A restored Track whose layer is
    /// still there keeps its pixels and is not re-baked.
    /// </summary>
    public bool HasAnyLayer(RibbonPathData d)
    {
        if (d == null || string.IsNullOrEmpty(d.layerName) || baker == null) return false;
        if (baker.layerManager != null && baker.layerManager.FindLayerByName(d.layerName) >= 0) return true;
        if (baker.channelLayers == null || paintEngine == null) return false;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
            for (int c = 0; c < RibbonPathData.Channels.Length; c++)
            {
                PaintChannel ch = RibbonPathData.Channels[c];
                // The colour channel was already searched through the layer manager above.
                if (ch != PaintChannel.Albedo && baker.channelLayers.FindLayerByName(i, ch, d.layerName) >= 0)
                    return true;
            }
        return false;
    }

    /// <summary>
    /// The pass that follows an undo/redo of a Track: every toolpath marked for a re-bake is baked
    /// again from its dots, with undo recording paused so the replay does not become a step of its own.
    /// </summary>
    public void RepaintMissing()
    {
        if (store == null || baker == null || tool == null || paintEngine == null) { pendingRepaint = 0; return; }
        Transform root = tool.ModelRoot();
        // With no model root the queue is kept and tried again next frame.
        if (root == null) return;
        int painted = 0;
        // Paused so the re-bake becomes part of the restored state rather than a new undo step.
        var hooks = paintEngine.PauseUndoRecording();
        try
        {
            for (int i = 0; i < store.items.Count; i++)
            {
                RibbonPathData d = store.items[i];
                if (d == null || !d.needsUndoRepaint) continue;
                baker.Bake(d, tool.GetCurve(d), root, false);
                // Forgetting the bake keeps it from being committed later as a fresh Track change.
                baker.ForgetUncommitted(d);
                // While channels are still pending the toolpath stays queued; once the retries run
                // out it is marked done even if incomplete.
                if (baker.pendingChannels && repaintRetries < maxRepaintRetries)
                {
                    painted++;
                }
                else
                {
                    d.needsUndoRepaint = false;
                    d.bakedRevision = d.revision;
                    repaints++;
                }
            }
        }
        finally
        {
            paintEngine.ResumeUndoRecording(hooks);
        }
        /* A repaint that couldn't finish this pass stays in the queue and
        * is retried on the next frames, up to maxRepaintRetries. */
        repaintRetries++;
        // A value of 0 stops Update from calling this again.
        pendingRepaint = painted;
    }



    // ------------------------------------------------------------------ snapshot copies

    /// <summary>
    /// Deep-copy a Track list, keeping each toolpath's uid so "which one is selected" survives the round
    /// trip. Clone() does not keep uids - a restored toolpath must not become a different one.
    /// </summary>
    public static List<RibbonPathData> Copy(List<RibbonPathData> list)
    {
        var res = new List<RibbonPathData>();
        if (list == null) return res;
        for (int i = 0; i < list.Count; i++)
        {
            RibbonPathData d = list[i];
            if (d == null) continue;
            RibbonPathData c = d.Clone();
            // The uid is copied back by hand so the selection can be found again by uid after a
            // restore.
            c.uid = d.uid;
            res.Add(c);
        }
        return res;
    }

    /// <summary>
    /// An exact serialisation of a Track list. If two snapshots produce the same string they are the same
    /// list. The uid prefix is what lets the comparison catch a Track being added or removed even when
    /// every other byte is unchanged.
    /// </summary>
    public static string Sig(List<RibbonPathData> list)
    {
        if (list == null) return "";
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < list.Count; i++)
            if (list[i] != null) sb.Append(list[i].uid).Append(',');
        sb.Append('\n').Append(RibbonPathProjectSync.ToText(list));
        return sb.ToString();
    }
}
