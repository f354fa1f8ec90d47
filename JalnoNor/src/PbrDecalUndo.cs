/*
 * Keeps a cloned snapshot of the decal store's items and records undo steps for decal changes.
 * After each commit it compares a text signature of the current items with that snapshot, and when
 * they differ it pushes a step onto the paint engine's journal. The step's undo and redo callbacks
 * restore the before and after copies. Before an undo or redo, pending decal edits are flushed so
 * they reach the journal first. While a restore runs, a flag makes the commit path ignore the
 * changes it causes, and clearing the journal resyncs the snapshot.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

public class PbrDecalUndo : MonoBehaviour
{
    public PbrDecalTool     tool;
    public PbrDecalStore    store;
    public PbrDecalBaker    baker;
    public PaintEngine      paintEngine;

    /// <summary>
    /// Deep copy of the store items as last recorded or restored; it becomes the "before" state of
    /// the next recorded step.
    /// </summary>
    public List<PbrDecalData> committed = new List<PbrDecalData>();
    public string committedSig = "";

    public int  stepsRecorded;
    public int  restores;
    public bool restoring;
    bool hooked;

    UndoJournal journalHooked;

    /// <summary>
    /// Runs from Update because the engine's journal may not exist yet at Start; once a journal is
    /// stored, later calls return at once.
    /// </summary>
    void HookJournal()
    {
        if (journalHooked != null || paintEngine == null || paintEngine.undoJournal == null) return;
        journalHooked = paintEngine.undoJournal;
        journalHooked.OnCleared += Resync;
    }

    void Start()
    {
        Hook();
        Resync();
    }

    public void Hook()
    {
        if (hooked || paintEngine == null) return;
        hooked = true;
        paintEngine.BeforeUndoRedo += OnBeforeUndoRedo;
    }

    void OnDestroy()
    {
        if (!hooked || paintEngine == null) return;
        paintEngine.BeforeUndoRedo -= OnBeforeUndoRedo;
        if (journalHooked != null) journalHooked.OnCleared -= Resync;
    }

    public void Resync()
    {
        // A missing store gives an empty snapshot.
        committed    = Copy(store != null ? store.items : null);
        committedSig = Sig(committed);
    }

    void Update() { HookJournal(); }

    void OnBeforeUndoRedo()
    {
        // Ignored during Restore so that restoring cannot trigger a nested commit.
        if (tool == null || baker == null || restoring) return;
        if (tool.storeDirty || baker.HasUncommitted())
            tool.FlushCommit();
    }

    public void AfterCommit()
    {
        if (restoring || store == null || paintEngine == null || paintEngine.undoJournal == null)
            return;

        var after = Copy(store.items);
        string afterSig = Sig(after);
        // An equal signature means nothing changed, so no empty undo step is pushed.
        if (afterSig == committedSig) return;

        // The old list is replaced, never mutated, so the lambdas below keep fixed snapshots of
        // the before and after states.
        var before = committed;
        committed    = after;
        committedSig = afterSig;

        paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(
            "PBR decals",
            () => Restore(before),
            () => Restore(after)));
        stepsRecorded++;
    }

    public void Restore(List<PbrDecalData> set)
    {
        if (store == null) return;
        restoring = true;
        try
        {
            // The id is read before ReplaceAll because the previously selected object may no
            // longer be in the store; an id of 0 or less means no selection.
            int selectedId = tool != null && tool.selected != null ? tool.selected.id : 0;
            // The store gets its own clones, so later edits to live decals cannot alter the
            // snapshot held by the undo step.
            store.ReplaceAll(Copy(set));

            if (tool != null)
            {
                tool.storeDirty  = false;
                tool.channelWait = false;
                tool.selected = selectedId > 0 ? store.FindById(selectedId) : null;
                if (tool.optionBar != null) tool.optionBar.SyncFromTool();
            }
            if (baker != null) baker.ForgetUncommitted();

            // The snapshot now matches the restored state, so the next AfterCommit diffs against
            // it.
            committed    = Copy(set);
            committedSig = Sig(committed);
            restores++;
        }
        finally { restoring = false; }
    }

    /// <summary>
    /// Clones each non-null entry; null entries are skipped and a null list yields an empty one.
    /// </summary>
    public static List<PbrDecalData> Copy(List<PbrDecalData> list)
    {
        var outList = new List<PbrDecalData>();
        if (list == null) return outList;
        for (int i = 0; i < list.Count; i++)
            if (list[i] != null) outList.Add(list[i].Clone());
        return outList;
    }

    /// <summary>
    /// Concatenates every field into one string, so two lists compare equal only when item order
    /// and all values match. Floats use round-trip "R" with invariant culture, so tiny differences
    /// still show and the result does not depend on locale.
    /// </summary>
    public static string Sig(List<PbrDecalData> list)
    {
        var sb = new StringBuilder();
        var inv = CultureInfo.InvariantCulture;
        if (list == null) return "";

        for (int i = 0; i < list.Count; i++)
        {
            var d = list[i];
            if (d == null) continue;

            sb.Append(d.id).Append('|').Append(d.decalName).Append('|')
              .Append(d.layerName).Append('|').Append(d.vectorOrder).Append('|')
              .Append(d.userName).Append('|')
              .Append(d.localPos.ToString("R")).Append(d.localNormal.ToString("R"))
              .Append(d.localRight.ToString("R"))
              .Append(d.rotationDeg.ToString("R", inv)).Append(',')
              .Append(d.width.ToString("R", inv)).Append(',')
              .Append(d.height.ToString("R", inv)).Append(',')
              .Append(d.depthFactor.ToString("R", inv)).Append(',')
              .Append(d.maxAngleDeg.ToString("R", inv)).Append(',')
              .Append(d.flipX).Append(d.flipY)
              .Append(d.wrapMode).Append(d.wrapLength.ToString("R", inv)).Append(',')
              .Append(d.opacity.ToString("R", inv))
              .Append(d.tint.ToString())
              .Append(d.nineSlice).Append(d.sliceBorder.ToString("R", inv))
              .Append(d.sliceCorner.ToString("R", inv));
            // Channel flags become 0/1 digits, and each amount is prefixed by a comma.
            for (int c = 0; c < d.channelOn.Length; c++) sb.Append(d.channelOn[c] ? '1' : '0');
            for (int c = 0; c < d.channelAmount.Length; c++) sb.Append(',').Append(d.channelAmount[c].ToString("R", inv));
            sb.Append(';');
        }
        return sb.ToString();
    }
}
