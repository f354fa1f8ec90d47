using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Undo / Redo for the Cable &amp; Pipe tool, recorded into the paint engine's
/// undo journal.
///
/// "Did the tool change" is compared off CableStore.revision, and a change is
/// only treated as a finished edit once the pointer is up and the store has
/// been quiet for <see cref="quietSeconds"/>.
///
/// While the pointer is down, a drag is alive, and we must not record a step
/// half way through one.
///
/// While the user is not editing with the tool, changes are adopted as the new
/// baseline instead of being recorded. The step is the whole edit.
/// </summary>
public class CableUndo : MonoBehaviour
{
    public CableStore store;
    public CableTool tool;
    public PaintEngine paintEngine;
    public ToolsPanel toolsPanel;

    /// <summary>Undo records we actually pushed. Exposed so a test can prove it.</summary>
    public int stepsRecorded;

    /// <summary>How many times a Restore replayed a snapshot. Exposed so a test can prove it.</summary>
    public int restores;

    /// <summary>True while we are replaying a snapshot, so it is never re-recorded.</summary>
    public bool restoring;

    /// <summary>Quiet time after the last change before we treat it as a finished edit.</summary>
    public float quietSeconds = 0.35f;

    /// <summary>Cables as of the last recorded step (the undo side of the next step).</summary>
    public List<CableData> committed = new List<CableData>();

    /// <summary>Store revision committed/adopted. <see cref="CableStore.revision"/>.</summary>
    public int committedRevision = -1;

    /// <summary>The label of the last step recorded, so a test can name it.</summary>
    public string lastStepLabel = "";

    private void Start()
    {
        Hook();
        Resync();
    }

    public void Hook()
    {
        if (!hooked && store != null)
        {
            hooked = true;
            store.OnChanged += OnStoreChanged;
        }
        if (!engineHooked && paintEngine != null)
        {
            engineHooked = true;
            paintEngine.BeforeUndoRedo += RecordPending;
        }
    }

    private bool hooked;
    private bool engineHooked;
    private UndoJournal journalHooked;

    /// <summary>
    /// The journal may not be there on the very first frame, so this is
    /// picked up the first Update it is there.
    /// </summary>
    private void HookJournal()
    {
        if (journalHooked != null || paintEngine == null || paintEngine.undoJournal == null) return;
        journalHooked = paintEngine.undoJournal;
        // When the stack is cleared, the current state becomes the baseline.
        journalHooked.OnCleared += Resync;
    }

    private void OnDestroy()
    {
        if (hooked && store != null) store.OnChanged -= OnStoreChanged;
        if (engineHooked && paintEngine != null) paintEngine.BeforeUndoRedo -= RecordPending;
        if (journalHooked != null) journalHooked.OnCleared -= Resync;
    }

    private float lastChange;

    /// <summary>True when the latest store change was made while the user was editing.</summary>
    private bool changedWhileEditing;

    private void OnStoreChanged()
    {
        if (restoring) return;
        lastChange = Time.unscaledTime;
        changedWhileEditing = UserEditing();
    }

    private void Update()
    {
        if (paintEngine == null)
        {
            // The engine may appear after Start, so it is looked up and hooked again until it is
            // found; Hook's flags stop a second subscription.
            paintEngine = FindObjectOfType<PaintEngine>(true);
            Hook();
        }
        HookJournal();
        // Nothing to do while a snapshot is being replayed or when the store revision already
        // matches what was committed or adopted.
        if (store == null || restoring || store.revision == committedRevision) return;

        if (!UserEditing())
        {
            // An edit made before the tool was switched is still recorded as a step.
            if (changedWhileEditing)
            {
                changedWhileEditing = false;
                RecordPending();
                return;
            }
            // Another tool, or editing is disabled: adopt, so
            // it becomes the baseline rather than going stale and recording as
            // an edit the next time the user really is drawing.
            Resync();
            return;
        }
        // A drag still in progress is never cut into a step; recording waits until the pointer is
        // released.
        if (PointerInput.HasDevice() && PointerInput.IsPressed()) return;
        // With quietSeconds at 0.35, a change at 10.0s is recorded no earlier than 10.35s, so a
        // burst of changes becomes one step.
        if (Time.unscaledTime - lastChange < quietSeconds) return;
        RecordPending();
    }

    /// <summary>
    /// Mode comes from ToolsPanel, not from the tool's own active flag.
    /// Without a ToolsPanel (a test) it falls back to the tool's flag.
    /// </summary>
    private bool UserEditing()
    {
        if (toolsPanel == null) toolsPanel = FindObjectOfType<ToolsPanel>(true);
        if (toolsPanel == null)
        {
            return tool != null && tool.active;
        }
        string cur = toolsPanel.CurrentTool;
        // Both the cable tool and the pointer count as editing, so changes made under either are
        // recorded rather than adopted.
        return cur == "cablepipe" || cur == "pointer";
    }

    /// <summary>
    /// Record whatever the store gained since the last commit as one step.
    /// Called when an edit has settled, and before the paint engine runs an
    /// undo or redo.
    /// </summary>
    public void RecordPending()
    {
        if (store == null || restoring || store.revision == committedRevision) return;
        if (paintEngine == null || paintEngine.undoJournal == null)
        {
            // No stack to record into. Adopt
            // the change so it does not pile up as one ever-growing "step".
            Resync();
            return;
        }

        List<CableData> after = Copy(store.items);
        // Comparing the serialised text catches a revision bump that left the cables as they were,
        // so no empty step lands in the journal.
        if (CableProjectSync.ToText(after) == CableProjectSync.ToText(committed))
        {
            // The revision moved but the content did not.
            committedRevision = store.revision;
            return;
        }

        // The old committed list is captured before being replaced, so the undo closure keeps the
        // pre-edit state while the redo closure keeps the copy just taken.
        List<CableData> before = committed;
        committed = after;
        committedRevision = store.revision;
        lastStepLabel = "Cables + pipes " + before.Count + " -> " + after.Count;

        paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(
            "cables + pipes",
            () => Restore(before),
            () => Restore(after)));
        stepsRecorded++;
    }

    /// <summary>
    /// The state we carry forward. Called when editing stops being allowed, or
    /// the stack is cleared, so the next real edit is measured from here.
    /// </summary>
    public void Resync()
    {
        if (store == null) return;
        committed = Copy(store.items);
        committedRevision = store.revision;
    }

    /// <summary>
    /// Make the store match the given state. Used by the undo and redo steps.
    /// </summary>
    public void Restore(List<CableData> set)
    {
        if (store == null) return;
        restoring = true;
        try
        {
            // Remember the selection by uid, so it can be picked up again
            // in the restored state.
            int selectedUid = tool != null && tool.selected != null ? tool.selected.uid : 0;
            bool wasPlacing = tool != null && tool.placing;
            int oldDot = tool != null ? tool.selectedDot : -1;

            // ReplaceAll raises OnChanged, which is ignored while restoring.
            store.ReplaceAll(Copy(set));

            if (tool != null)
            {
                CableData reselect = selectedUid != 0 ? store.Find(selectedUid) : null;
                tool.selected = reselect;
                // Any drag in progress is dropped, because its cable and dot may not exist in the
                // restored list.
                tool.dragKind = 0;
                tool.dragDot = -1;

                // Only bring placing back if that cable is still there. If the
                // state we are restoring never had it selected, do not leave
                // the tool placing a dot onto it.
                if (reselect == null)
                {
                    tool.placing = false;
                    tool.selectedDot = -1;
                }
                else
                {
                    // Placing comes back only for a cable that has at least one dot, and the
                    // selected dot is then its last one, e.g. Count 4 gives dot 3.
                    tool.placing = wasPlacing && reselect.Count >= 1;
                    tool.selectedDot = tool.placing ? reselect.Count - 1
                        : (oldDot < reselect.Count ? oldDot : -1);
                }
                if (tool.optionBar != null) tool.optionBar.SyncFromTool();
                if (tool.overlay != null) tool.overlay.MarkDirty();
                tool.Say(reselect != null && tool.placing
                    ? "Cable & Pipe: undone - keep clicking to place dots."
                    : "Cable & Pipe: undone / redone.");
            }

            // The restored state becomes the new baseline, so the next edit is measured from it
            // and the replay is not recorded again as an edit.
            committed = Copy(set);
            committedRevision = store.revision;
            restores++;
        }
        finally
        {
            // Cleared in finally so that a throw during the replay cannot leave recording switched
            // off for good.
            restoring = false;
        }
    }

    /// <summary>A deep copy of a cable list. Empty if null.</summary>
    public static List<CableData> Copy(List<CableData> list)
    {
        var outList = new List<CableData>();
        if (list == null) return outList;
        for (int i = 0; i < list.Count; i++)
        {
            // Null entries are dropped and every cable is cloned, so later changes to the store
            // cannot reach a snapshot held by a step.
            if (list[i] != null) outList.Add(list[i].Clone());
        }
        return outList;
    }
}
