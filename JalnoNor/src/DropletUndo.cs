using UnityEngine;

/// <summary>
/// Gives Droplets history entries of their own.
///
/// A Droplets stroke is not a texture change, so PaintEngine's snapshot history
/// skipped it; after Undo the tool stayed usable and painted a black dot from
/// drops that no longer existed (and left one behind on Redo).
///
/// It follows the drop LOOK, not pointer events. A drawing tablet does not
/// reliably release at the end of a stroke: DropletTool.Update keys on the left
/// mouse button, but Painter restamps a pressure tablet's last-known press when
/// its button goes up between two frames without the release ever arriving. So the
/// store change event, DropletTool.spraying, and this are all unreliable on their
/// own. What IS reliable is that every Droplets brush edit calls OnChanged exactly
/// once (the store compares signatures and skips no-ops), and OnChanged fires
/// during the Update that processed the stroke. Pen, touch and mouse all go through
/// PointerInput.
/// </summary>
public class DropletUndo : MonoBehaviour
{
    public DropletStore store;
    public DropletTool tool;
    public PaintEngine paintEngine;
    public ToolsPanel toolsPanel;

    /// <summary>How long the drop look has to stay still before its step records.
    /// Generous, because the eraser hold and a slow stroke both pause the stream.</summary>
    public float quietSeconds = 0.25f;

    /// <summary>The drop look last recorded.</summary>
    public DropletSnapshot committed = new DropletSnapshot();
    /// <summary>
    /// The store revision that committed was taken at. Update and RecordPending do nothing while
    /// the store still reports this revision.
    /// </summary>
    public int committedRevision = -1;
    public int stepsRecorded;
    public int restores;
    public string lastStepLabel = "";
    /// <summary>
    /// True only inside Restore. OnStoreChanged, Update and RecordPending all ignore the store
    /// while it is set, so a restore never records itself as a new step.
    /// </summary>
    public bool restoring;
    /// <summary>
    /// Unscaled time, so the quiet window still runs out while the game's timeScale is paused or
    /// slowed.
    /// </summary>
    private float lastChange;
    /// <summary>
    /// Set when the store changes while the Droplets tool is in use, so a stroke still inside the
    /// quiet window when the user switches tools is recorded rather than adopted.
    /// </summary>
    private bool editPending;
    /// <summary>
    /// These flags stop Hook from subscribing twice, because Start calls it and Update calls it
    /// again once the engine turns up.
    /// </summary>
    private bool hooked;
    private bool engineHooked;
    /// <summary>
    /// Holds the journal instance itself, so OnDestroy unsubscribes from the same object it
    /// subscribed to.
    /// </summary>
    private UndoJournal journalHooked;

    void Start()
    {
        Hook();
        // Drops already present at startup become the baseline, not an undo step.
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
            // A pending stroke is flushed just before the journal moves. Undo then takes back that
            // stroke instead of the step before it.
            paintEngine.BeforeUndoRedo += RecordPending;
        }
    }

    // UndoJournal.Clear (what Edit > Undo History can do) wipes the steps out from
    // under us, so steps already counted for them would silently Restore nothing.
    private void HookJournal()
    {
        if (journalHooked != null || paintEngine == null || paintEngine.undoJournal == null) return;
        journalHooked = paintEngine.undoJournal;
        journalHooked.OnCleared += Resync;
    }

    void OnDestroy()
    {
        if (hooked && store != null) store.OnChanged -= OnStoreChanged;
        if (engineHooked && paintEngine != null) paintEngine.BeforeUndoRedo -= RecordPending;
        if (journalHooked != null) journalHooked.OnCleared -= Resync;
    }

    private void OnStoreChanged()
    {
        if (restoring) return;
        // Only the time is stamped here. Recording waits until Update sees the quiet window pass.
        lastChange = Time.unscaledTime;
        if (UserEditing()) editPending = true;
    }

    void Update()
    {
        if (paintEngine == null)
        {
            // Also searches inactive objects, and repeats every frame until an engine is found.
            paintEngine = FindObjectOfType<PaintEngine>(true);
            Hook();
        }

        HookJournal();

        // A store that has not moved since the last commit or resync needs no work, and neither
        // does one being restored.
        if (store == null || restoring || store.revision == committedRevision) return;

        if (!UserEditing())
        {
            // A stroke made before the tool switch still records as its own step.
            if (editPending)
            {
                RecordPending();
                return;
            }
            // An import, or an open project, just rebuilt the store.
            Resync();
            return;
        }

        if (tool != null && tool.spraying) return; // the eraser hold extends with the cursor, live
        if (PointerInput.HasDevice() && PointerInput.IsPressed()) return; // a pen still touching it pauses the stream for seconds, then resumes: not finished yet
        // Example: with the last change at 3.00 s and quietSeconds at 0.25, the step records on
        // the first frame at or after 3.25 s.
        if (Time.unscaledTime - lastChange < quietSeconds) return;
        RecordPending();
    }

    // The tools panel, not tool.active: a mouse camera gesture deactivates the tool
    // mid-stroke, so tool.active alone no longer identifies the Droplets tool. Falls
    // back to active if the panel is absent (older scenes without it wired).
    private bool UserEditing()
    {
        if (toolsPanel == null) toolsPanel = FindObjectOfType<ToolsPanel>(true);
        if (toolsPanel == null) return tool != null && tool.active;
        return toolsPanel.CurrentTool == "droplets";
    }

    /// <summary>Turn a finished drop-look change into one undo step, capturing the
    /// "after" now. Public so it can be driven directly, without waiting for the
    /// quiet window.</summary>
    public void RecordPending()
    {
        if (store == null || restoring || store.revision == committedRevision) return;
        editPending = false;
        if (paintEngine == null || paintEngine.undoJournal == null)
        {
            // No journal to record into: absorb the drift so it cannot re-fire.
            Resync();
            return;
        }

        // Taken now, after the stroke has settled, so it holds the finished "after" look.
        DropletSnapshot after = store.Snapshot();

        // Revision bumps on every replay too, so a rebuild that produced an
        // identical look is not a history event.
        if (after.SameAs(committed))
        {
            // The revision is still adopted, so the same rebuild is not checked again every frame.
            committedRevision = store.revision;
            return;
        }

        // before and after are captured by the step's closures. committed moves to after first, so
        // a later step starts from this look.
        DropletSnapshot before = committed;
        committed = after;
        committedRevision = store.revision;

        // Only drop counts go into the label, e.g. "Droplets 12 -> 15".
        lastStepLabel = "Droplets " + before.Count + " -> " + after.Count;
        paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(
            "droplets",
            () => Restore(before),
            () => Restore(after)));
        stepsRecorded++;
    }

    /// <summary>Adopt the store as the committed state without recording a step, for
    /// rebuilds that did not come from stroke editing: an image or a project being
    /// opened replaces the list, and that is not something history can undo, so the
    /// step it would otherwise record would later overwrite the opened image.</summary>
    public void Resync()
    {
        if (store == null) return;
        editPending = false;
        committed = store.Snapshot();
        committedRevision = store.revision;
    }

    public void Restore(DropletSnapshot s)
    {
        if (store == null) return;
        // finally clears restoring even if the store or the tool throws. Otherwise every later
        // change would be ignored.
        restoring = true;
        try
        {
            // A stroke that is still accumulating records its step only when the
            // stroke ends; nothing tells the tool the drops under it just went away.
            // End the stroke first - it records against the drops it was painting,
            // which are still the current ones, then we swap them out. Undo/Redo
            // interrupts a stroke by design, and this is what makes that explicit.
            if (tool != null) tool.EndStroke();
            store.Restore(s);
            // Glow comes from the snapshot, so undo puts back the setting that was in effect at
            // that step.
            if (tool != null && tool.settings != null && s != null) tool.settings.glow = s.glow;
            // A null snapshot leaves an empty committed look, so later SameAs checks still have
            // something to compare.
            committed = s ?? new DropletSnapshot();
            // Read after store.Restore, so the next Update sees no drift and records nothing for
            // the restore.
            committedRevision = store.revision;
            restores++;
            if (tool != null)
            {
                // The drops and the Glow both came from the step, so put the display
                // back in step too: a restored Glow left on screen shows the tool a
                // value its own history already walked past.
                if (tool.optionBar != null) tool.optionBar.SyncFromTool();
                if (tool.optionsPanel != null && tool.optionsPanel.IsOpen()) tool.optionsPanel.Refresh();
                if (tool.active) tool.Say("Droplets: undone / redone (" + store.Count + " drops).");
            }
        }
        finally
        {
            restoring = false;
        }
    }
}
