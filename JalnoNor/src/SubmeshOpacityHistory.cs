using System.Collections.Generic;
using UnityEngine;
using XDPaint;

// The paint undo stack remembers pixels, not regions, so it knows nothing about mesh
// opacity. A Transparent change has to ride alongside it, or undo takes the paint back while
// leaving the Transparent submeshes standing.
//
// Each state is the set of transparent submesh indices. The combined undo/redo steps ask
// the paint undo journal whether the next record holds paint, and compare the paint
// tally recorded with each state against the current one.
public class SubmeshOpacityHistory : MonoBehaviour
{
    public ModelOpacityController modelOpacity;
    public PaintEngine paintEngine;         // source of the paint tally and the undo journal
    public int maxStates = 64;              // a state is one list of indices: the cap is cheap

    public List<List<int>> states = new List<List<int>>();

    // paintMarks[i] is the total paint-state count at the time states[i] entered the
    // buffer.
    public List<int> paintMarks = new List<int>();
    /// <summary>
    /// index points at the state that matches the current opacity; -1 means the buffer is empty.
    /// </summary>
    public int index = -1;

    /// <summary>
    /// Undo needs a state below index; state 0 is the floor and cannot be undone past.
    /// </summary>
    public bool CanUndo { get { return index > 0; } }
    public bool CanRedo { get { return index >= 0 && index < states.Count - 1; } }

    public void Reset()
    {
        states.Clear();
        paintMarks.Clear();
        index = -1;
    }

    // Initial baseline: before the first recorded change, one snapshot captures the current
    // mesh opacity, so the first Transparent change can be taken back. Only fills an empty buffer.
    public void CaptureBaselineIfEmpty()
    {
        if (states.Count > 0) return;
        if (modelOpacity == null) return;
        states.Add(modelOpacity.TransparentIndices());
        paintMarks.Add(PaintMark());
        index = 0;
    }

    public void PushState()
    {
        if (modelOpacity == null) return;

        CaptureBaselineIfEmpty();

        // Pushing after an undo drops every redo state above index, together with their paint
        // marks.
        for (int i = states.Count - 1; i > index; i--)
        {
            states.RemoveAt(i);
            if (i < paintMarks.Count) paintMarks.RemoveAt(i);
        }
        states.Add(modelOpacity.TransparentIndices());
        paintMarks.Add(PaintMark());
        index = states.Count - 1;

        // The cap never goes below 2, so a baseline and one change always remain; dropping from
        // the front moves index down by one.
        while (states.Count > Mathf.Max(2, maxStates))
        {
            states.RemoveAt(0);
            if (paintMarks.Count > 0) paintMarks.RemoveAt(0);
            index--;
        }
    }

    public bool Undo()
    {
        if (!CanUndo) return false;
        index--;
        Apply(states[index]);
        return true;
    }

    public bool Redo()
    {
        if (!CanRedo) return false;
        index++;
        Apply(states[index]);
        return true;
    }

    // Steps back one opacity state together with a paint undo, but only when the current
    // state's paint tally matches and the next undo record actually holds paint.
    public bool StepUndoWithPaint()
    {
        if (!CanUndo) return false;
        // States without a matching paint mark cannot be paired with a paint step.
        if (index >= paintMarks.Count) return false;                // incomplete
        // the tally differs: paint has moved since this state was recorded
        if (paintMarks[index] != PaintMark()) return false;
        // the move is paint only if the records to pop hold paint
        if (paintEngine != null && paintEngine.undoJournal != null
            && !paintEngine.undoJournal.NextUndoHasPaint()) return false;
        return Undo();
    }

    // Steps forward one opacity state together with a paint redo, but only when the last
    // step carried paint and the next state's paint tally matches.
    public bool StepRedoWithPaint()
    {
        if (!CanRedo) return false;
        int next = index + 1;
        if (next >= paintMarks.Count) return false;
        if (paintEngine != null && paintEngine.undoJournal != null
            && !paintEngine.undoJournal.LastStepHadPaint()) return false;
        // For redo, the next state's mark must equal the current tally after the paint redo.
        if (paintMarks[next] != PaintMark()) return false;
        return Redo();
    }

    // Total undo-action count across the active, initialized paint managers.
    public int PaintMark()
    {
        if (paintEngine == null) return 0;
        List<PaintManager> all = paintEngine.activePaintManagers;
        if (all == null) return 0;
        int n = 0;
        for (int i = 0; i < all.Count; i++)
        {
            PaintManager m = all[i];
            // Managers that are null, uninitialised or have no StatesController add nothing to the
            // tally.
            if (m == null || !m.Initialized || m.StatesController == null) continue;
            n += m.StatesController.GetUndoActionsCount();
        }
        return n;
    }

    private void Apply(List<int> snap)
    {
        if (modelOpacity == null || snap == null) return;
        modelOpacity.RestoreTransparentSet(snap);
    }

    private void OnDisable()
    {
        Reset();
    }
}
