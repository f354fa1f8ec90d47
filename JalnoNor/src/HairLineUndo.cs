using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Undo and redo for hair brush lines. It observes: edits land live, and a quiet moment after
/// the last change is recorded as one reversible step in the paint engine's undo journal.
///
/// One step per burst rather than one per change, so a single drag does not bury the actual
/// history.
/// </summary>
public class HairLineUndo : MonoBehaviour
{
    public HairBrushLinesStore store;
    public HairBrushTool tool;
    public PaintEngine paintEngine;
    public ToolsPanel toolsPanel;

    public float quietSeconds = 0.35f;

    /// <summary>
    /// The set as of the last recorded (or adopted) moment. The anchor of the next step: an
    /// undone edit returns here, so what follows must start from it, not from the live set.
    /// </summary>
    public List<HairBrushLineData> committed = new List<HairBrushLineData>();
    public int committedRevision = -1;

    /// <summary>
    /// True while an undo or redo is rewriting the set, so the change it causes is not
    /// recorded as a fresh edit of its own.
    /// </summary>
    public bool restoring;
    public int stepsRecorded;

    private float lastChange;
    private bool changedWhileEditing;
    private bool hooked;
    private UndoJournal journalHooked;

    private void HookJournal()
    {
        if (journalHooked != null || paintEngine == null || paintEngine.undoJournal == null) return;
        journalHooked = paintEngine.undoJournal;
        // Clearing the journal drops every recorded step, so committed is re-adopted from the live
        // set to start fresh.
        journalHooked.OnCleared += Resync;
    }

    private void Start()
    {
        Hook();
        Resync();
    }

    public void Hook()
    {
        if (hooked || store == null) return;
        hooked = true;
        store.OnChanged += OnStoreChanged;
        // Flushes pending edits just before undo or redo so they become a step of their own
        // instead of being lost or misordered.
        if (paintEngine != null) paintEngine.BeforeUndoRedo += RecordPending;
    }

    private void OnDestroy()
    {
        if (!hooked) return;
        if (store != null) store.OnChanged -= OnStoreChanged;
        if (paintEngine != null)
        {
            paintEngine.BeforeUndoRedo -= RecordPending;
            if (journalHooked != null) journalHooked.OnCleared -= Resync;
        }
    }

    private void OnStoreChanged()
    {
        // Changes made by Restore must not restart the quiet timer or they would be recorded as
        // new edits.
        if (restoring) return;
        lastChange = Time.unscaledTime;
        changedWhileEditing = UserEditing();
    }

    private void Update()
    {
        HookJournal();
        if (store == null || restoring) return;
        if (store.revision == committedRevision) return;

        // The set changed while no hair editing tool is current: adopt it now so a later
        // gesture does not capture it as its own before image and undo would eat foreign work.
        // An edit made before the tool was switched is still recorded as a step.
        if (!UserEditing())
        {
            if (changedWhileEditing) { changedWhileEditing = false; RecordPending(); }
            else Resync();
            return;
        }

        // Nothing is recorded while the pointer is held, so a whole drag becomes one step.
        if (PointerInput.HasDevice() && PointerInput.IsPressed()) return; // mid-gesture
        // Waits quietSeconds of real time, unaffected by time scale, after the last change.
        if (Time.unscaledTime - lastChange < quietSeconds) return;
        RecordPending();
    }

    private bool UserEditing()
    {
        if (toolsPanel == null) return tool != null && tool.active;
        string t = toolsPanel.CurrentTool;
        return t == "hairbrush" || t == "pointer";
    }

    /// <summary>
    /// Records the change since committed as one undo step. The engine calls this just before
    /// every undo or redo, so pending edits stay ordered.
    /// </summary>
    public void RecordPending()
    {
        if (store == null || restoring || store.revision == committedRevision) return;
        if (paintEngine == null || paintEngine.undoJournal == null) { Resync(); return; }

        // The before set is the previous committed copy, never the live items, so undo returns to
        // a state already seen.
        List<HairBrushLineData> before = committed;
        // Copied so the step's lists are not altered by later edits to the live lines.
        List<HairBrushLineData> after = Copy(store.items);
        // The new committed is the after copy, keeping the chain: the next step's before equals
        // this step's after.
        committed = after;
        committedRevision = store.revision;
        paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(
            "hair lines",
            () => Restore(before),
            () => Restore(after)));
        stepsRecorded++;
    }

    public void Resync()
    {
        if (store == null) return;
        committed = Copy(store.items);
        committedRevision = store.revision;
    }

    public void Restore(List<HairBrushLineData> set)
    {
        if (store == null) return;
        restoring = true;
        try
        {
            // Copied again so editing the restored lines cannot change the list held by the undo
            // step.
            store.ReplaceAll(Copy(set));
            // A selection on a just-removed line must not survive it.
            if (tool != null && tool.selected != null && !store.items.Contains(tool.selected))
            {
                tool.selected = null;
                if (tool.optionBar != null) tool.optionBar.SyncFromTool();
            }
            // Restoring moves the anchor too, so the next step starts from the restored state.
            committed = Copy(set);
            committedRevision = store.revision;
        }
        finally { restoring = false; }
    }

    public static List<HairBrushLineData> Copy(List<HairBrushLineData> list)
    {
        List<HairBrushLineData> copy = new List<HairBrushLineData>();
        if (list == null) return copy;
        for (int i = 0; i < list.Count; i++)
            if (list[i] != null) copy.Add(list[i].Clone());
        return copy;
    }
}
