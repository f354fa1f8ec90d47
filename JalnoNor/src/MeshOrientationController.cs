using System.Collections.Generic;
using UnityEngine;
using XDPaint;

// Interactive mesh orientation: rotate the imported model in 90-degree steps about world axes with tactile
// controls, so a mis-imported model (sideways, upside down) can be fixed before PBR or printing. Every orientation
// change refits to the printable volume (ground, centre, reframe) exactly like first import. Orientation is separate
// from PBR/layer undo; an orientation edit is undoable separately (and only while no paint was applied after it, so
// rotating mid-paint can never strand committed strokes in the wrong frame).
public class MeshOrientationController : MonoBehaviour
{
    public AppManager appManager;
    public ModelImporter modelImporter;
    // the active color layer's undo journal (via the engine); orientation steps share it so a single Ctrl+Z window
    // orders them correctly against paint strokes
    public PaintEngine paintEngine;
    /// <summary>
    /// Applies only to the local snapshot stack; once a snapshot would exceed it the oldest is
    /// dropped, and a value under 1 still keeps one step.
    /// </summary>
    public int undoLimit = 32;

    // reset target for the just-imported mesh only; cleared whenever another model supersedes it
    public bool hasBaseline;
    GameObject baselineModel;
    Quaternion baselineRotation = Quaternion.identity;
    Vector3 baselinePosition = Vector3.zero;

    /// <summary>
    /// paintMark is the PaintMark() total when the snapshot was taken; undo and redo compare
    /// against it to see whether paint happened since.
    /// </summary>
    class Snapshot { public Quaternion rotation; public Vector3 position; public int paintMark; }
    readonly List<Snapshot> undoStack = new List<Snapshot>();
    readonly List<Snapshot> redoStack = new List<Snapshot>();

    public int UndoCount => undoStack.Count;
    public int RedoCount => redoStack.Count;

    // the model that counts as "originally uploaded": resetting rotates it back to this rotation and position
    public void CaptureBaseline(GameObject model)
    {
        if (!model) return;
        baselineModel = model;
        baselineRotation = model.transform.rotation;
        baselinePosition = model.transform.position;
        hasBaseline = true;
        ClearHistory();
    }

    public void ClearHistory()
    {
        undoStack.Clear();
        redoStack.Clear();
    }

    public void RecordBeforeChange()
    {
        var m = CurrentModel();
        if (!m) return;
        // With a journal present the step goes into the shared journal, and the local stacks are
        // emptied so the two histories never both hold orientation steps.
        if (paintEngine != null && paintEngine.undoJournal != null)
        {
            // Only the before pose is known here; the after pose is filled in when the journal
            // first undoes this step, because the rotation and settle run after recording.
            var step = new MeshOrientationStep
            {
                model = m, beforeRotation = m.transform.rotation, beforePosition = m.transform.position
            };
            paintEngine.undoJournal.AddObjectStep(new UndoObjectStep("orientation",
                () => UndoJournalStep(step), () => RedoJournalStep(step)));
            undoStack.Clear();
            redoStack.Clear();
            return;
        }
        var s = new Snapshot { rotation = m.transform.rotation, position = m.transform.position, paintMark = PaintMark() };
        undoStack.Add(s);
        if (undoStack.Count > Mathf.Max(1, undoLimit)) undoStack.RemoveAt(0);
        redoStack.Clear();
    }

    // axis: 0 = X, 1 = Y, 2 = Z. The rotation is composed ON THE LEFT (world-axis composition), so it stays a pure
    // 90-degree step in world space no matter what the model's current orientation is.
    public void RotateStep(int axis, int sign)
    {
        var m = CurrentModel();
        if (!m) return;
        RecordBeforeChange();
        // Any axis value other than 0 or 1 falls through to Z, and sign 0 counts as positive, so a
        // call always turns by exactly 90 degrees.
        var dir = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
        float angle = 90f * (sign >= 0 ? 1f : -1f);
        m.transform.rotation = Quaternion.AngleAxis(angle, dir) * m.transform.rotation;
        Settle();
        Debug.Log($"[MeshOrientation] Rotated {angle} deg about world {(axis == 0 ? "X" : axis == 1 ? "Y" : "Z")}.");
    }

    public void ResetOrientation()
    {
        var m = CurrentModel();
        // Reset is refused unless the current model is the one whose baseline was captured, so
        // another model's pose is never applied to it.
        if (!m || !hasBaseline || m != baselineModel) return;
        RecordBeforeChange();
        m.transform.rotation = baselineRotation;
        m.transform.position = baselinePosition;
        Settle();
        Debug.Log("[MeshOrientation] Reset to the import orientation.");
    }

    public bool TryUndo()
    {
        if (undoStack.Count == 0) return false;
        var m = CurrentModel();
        if (!m) { ClearHistory(); return false; }
        var s = undoStack[undoStack.Count - 1];
        // The entry stays on the stack, so undo keeps returning false until the paint count falls
        // back to the mark.
        if (PaintMark() > s.paintMark) return false; // paint came after this step: its history is gone already
        undoStack.RemoveAt(undoStack.Count - 1);
        // The redo entry keeps the undone step's mark, so redo demands the same paint count that
        // held when the step was undone.
        redoStack.Add(new Snapshot { rotation = m.transform.rotation, position = m.transform.position, paintMark = s.paintMark });
        Apply(m, s);
        return true;
    }

    public bool TryRedo()
    {
        if (redoStack.Count == 0) return false;
        var m = CurrentModel();
        if (!m) { ClearHistory(); return false; }
        var s = redoStack[redoStack.Count - 1];
        int mark = PaintMark();
        // Fewer paint actions than the mark means paint was undone past this step; the entry is
        // kept for when the count comes back.
        if (mark < s.paintMark) return false;
        // More paint means a new stroke followed the undo, so every redo is dropped for good.
        if (mark > s.paintMark) { redoStack.Clear(); return false; }
        redoStack.RemoveAt(redoStack.Count - 1);
        undoStack.Add(new Snapshot { rotation = m.transform.rotation, position = m.transform.position, paintMark = s.paintMark });
        Apply(m, s);
        return true;
    }

    void UndoJournalStep(MeshOrientationStep step)
    {
        var m = CurrentModel();
        // A journal step made for an earlier model does nothing once that model has been replaced.
        if (!m || m != step.model) return;
        step.afterRotation = m.transform.rotation;
        step.afterPosition = m.transform.position;
        step.hasAfter = true;
        m.transform.rotation = step.beforeRotation;
        m.transform.position = step.beforePosition;
        if (appManager != null) appManager.ReframeCurrentModel();
        Debug.Log("[MeshOrientation] Undo via journal.");
    }

    void RedoJournalStep(MeshOrientationStep step)
    {
        var m = CurrentModel();
        // Redo without a prior journal undo has no after pose to restore, so it is skipped.
        if (!m || m != step.model || !step.hasAfter) return;
        m.transform.rotation = step.afterRotation;
        m.transform.position = step.afterPosition;
        if (appManager != null) appManager.ReframeCurrentModel();
        Debug.Log("[MeshOrientation] Redo via journal.");
    }

    /// <summary>
    /// Restores the exact pose that was stored, so it only reframes and does not ground or centre
    /// again.
    /// </summary>
    void Apply(GameObject model, Snapshot s)
    {
        model.transform.rotation = s.rotation;
        model.transform.position = s.position;
        if (appManager != null) appManager.ReframeCurrentModel();
    }

    void Settle()
    {
        if (appManager == null) return;
        appManager.GroundAndCenterCurrentModel();
        appManager.ReframeCurrentModel();
    }

    GameObject CurrentModel()
    {
        // The directly assigned importer takes precedence; the app manager's importer is used only
        // when that one has no model.
        if (modelImporter != null && modelImporter.currentModel != null) return modelImporter.currentModel;
        if (appManager != null && appManager.modelImporter != null) return appManager.modelImporter.currentModel;
        return null;
    }

    // total undo actions across all live layer textures: equal means no paint was (re)applied since the snapshot;
    // redo re-runs recorded actions without growing it, and a fresh stroke resets the redo counter
    int PaintMark()
    {
        if (paintEngine == null) return 0;
        int n = 0;
        var list = paintEngine.activePaintManagers;
        if (list == null) return 0;
        for (int i = 0; i < list.Count; i++)
        {
            var pm = list[i];
            // Managers not yet initialized or lacking a states controller add nothing, so the
            // total covers only ready layers.
            if (pm != null && pm.Initialized && pm.StatesController != null) n += pm.StatesController.GetUndoActionsCount();
        }
        return n;
    }
}

public class MeshOrientationStep
{
    public GameObject model;
    public Quaternion beforeRotation, afterRotation;
    public Vector3 beforePosition, afterPosition;
    public bool hasAfter;
}
