using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Undo history. Snapshot based: every snapshot on the undo stack is the state
/// that existed before a whole action, so stepping back takes the model back by
/// exactly what that action did. At most maxSteps snapshots are kept; the
/// oldest is dropped first.
/// </summary>
public class RetopoHistory : MonoBehaviour
{
    public int maxSteps = 128;
    public List<RetopoSnapshot> undoStack = new List<RetopoSnapshot>();
    public List<RetopoSnapshot> redoStack = new List<RetopoSnapshot>();

    public bool CanUndo { get { return undoStack.Count > 0; } }
    public bool CanRedo { get { return redoStack.Count > 0; } }
    public int UndoCount { get { return undoStack.Count; } }
    public int RedoCount { get { return redoStack.Count; } }

    /// <summary>Push onto a new branch: clears the ability to redo.</summary>
    public void Push(RetopoSnapshot snapshot)
    {
        if (snapshot == null) return;
        // Only the top is compared, and a repeat returns before the redo stack is cleared.
        if (undoStack.Count > 0 && undoStack[undoStack.Count - 1].SameAs(snapshot))
        {
            // A repeated position is the same held state. Keep the older
            // snapshot: that is the state undo means.
            return;
        }
        undoStack.Add(snapshot);
        // The oldest is evicted first; a maxSteps of zero or less keeps nothing.
        if (undoStack.Count > maxSteps) undoStack.RemoveAt(0);
        redoStack.Clear();
    }

    /// <summary>Step back. current is pushed onto the redo stack.</summary>
    public RetopoSnapshot StepBack(RetopoSnapshot current)
    {
        if (undoStack.Count == 0) return null;
        var target = undoStack[undoStack.Count - 1];
        undoStack.RemoveAt(undoStack.Count - 1);
        // With a null current nothing goes on the redo stack, so this step cannot be redone.
        if (current != null)
        {
            // Takes the target's label so the redo entry names the same action.
            current.label = target.label;
            redoStack.Add(current);
        }
        return target;
    }

    /// <summary>Step forward. current is pushed onto the undo stack.</summary>
    public RetopoSnapshot StepForward(RetopoSnapshot current)
    {
        if (redoStack.Count == 0) return null;
        var target = redoStack[redoStack.Count - 1];
        redoStack.RemoveAt(redoStack.Count - 1);
        if (current != null)
        {
            current.label = target.label;
            // Redo entries only come from StepBack and Push clears them, so undo and redo together
            // never exceed maxSteps and no cap is needed here.
            undoStack.Add(current);
        }
        return target;
    }

    public void Clear()
    {
        undoStack.Clear();
        redoStack.Clear();
    }

    /// <summary>Label of the step undo would revert; empty when there is none.</summary>
    public string NextUndoLabel
    {
        get
        {
            if (undoStack.Count > 0) return undoStack[undoStack.Count - 1].label;
            return "";
        }
    }

    public string NextRedoLabel
    {
        get
        {
            if (redoStack.Count > 0) return redoStack[redoStack.Count - 1].label;
            return "";
        }
    }
}
