// The project's undo history of the transparency masks, stepped together with paint undo.
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Undo and redo stack of transparency mask snapshots, one texture per part. Each state also
/// records the paint undo tally at the time it was pushed, so the combined steps only move
/// when paint moves with them (as <see cref="SubmeshOpacityHistory"/> does for opacity).
/// Snapshots belong to this history and are destroyed when dropped.
/// </summary>
public class TransparencyMaskHistory : MonoBehaviour
{
    public TransparencyMask transparencyMask;
    public PaintEngine paintEngine;
    public int maxStates = 24;

    public List<Texture2D[]> states = new List<Texture2D[]>();
    public List<int> paintMarks = new List<int>();
    public int index = -1;

    public bool CanUndo { get { return index > 0; } }
    public bool CanRedo { get { return index >= 0 && index < states.Count - 1; } }

    private void Wire()
    {
        if (transparencyMask == null) transparencyMask = FindObjectOfType<TransparencyMask>(true);
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>();
    }

    public void Reset()
    {
        for (int i = 0; i < states.Count; i++) DestroyState(states[i]);
        states.Clear();
        paintMarks.Clear();
        index = -1;
    }

    public void CaptureBaselineIfEmpty()
    {
        if (states.Count > 0) return;
        Texture2D[] baseline = Snapshot();
        if (baseline == null) return;
        states.Add(baseline);
        paintMarks.Add(PaintMark());
        index = 0;
    }

    public void PushState()
    {
        Wire();
        if (transparencyMask == null) return;
        CaptureBaselineIfEmpty();
        for (int i = states.Count - 1; i > index; i--)
        {
            DestroyState(states[i]);
            states.RemoveAt(i);
            if (i < paintMarks.Count) paintMarks.RemoveAt(i);
        }
        Texture2D[] snap = Snapshot();
        if (snap == null) return;
        states.Add(snap);
        paintMarks.Add(PaintMark());
        index = states.Count - 1;
        while (states.Count > Mathf.Max(2, maxStates))
        {
            DestroyState(states[0]);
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

    /// <summary>Steps back one mask state with a paint undo, only when the state's paint tally is current and the next undo record holds paint.</summary>
    public bool StepUndoWithPaint()
    {
        Wire();
        if (!CanUndo || index >= paintMarks.Count) return false;
        if (paintMarks[index] != PaintMark()) return false;
        if (paintEngine != null && paintEngine.undoJournal != null
            && !paintEngine.undoJournal.NextUndoHasPaint()) return false;
        return Undo();
    }

    /// <summary>Steps forward one mask state after a paint redo, only when that step carried paint and the next state's tally matches.</summary>
    public bool StepRedoWithPaint()
    {
        Wire();
        if (!CanRedo) return false;
        int next = index + 1;
        if (next >= paintMarks.Count) return false;
        if (paintEngine != null && paintEngine.undoJournal != null
            && !paintEngine.undoJournal.LastStepHadPaint()) return false;
        if (paintMarks[next] != PaintMark()) return false;
        return Redo();
    }

    /// <summary>Total undo-action count across the active, initialized paint managers.</summary>
    public int PaintMark()
    {
        if (paintEngine == null || paintEngine.activePaintManagers == null) return 0;
        int n = 0;
        List<PaintManager> all = paintEngine.activePaintManagers;
        for (int i = 0; i < all.Count; i++)
        {
            PaintManager m = all[i];
            if (m == null || !m.Initialized || m.StatesController == null) continue;
            n += m.StatesController.GetUndoActionsCount();
        }
        return n;
    }

    private Texture2D[] Snapshot()
    {
        Wire();
        if (transparencyMask == null) return null;
        int count = transparencyMask.SubmeshCount;
        Texture2D[] snap = new Texture2D[count];
        for (int i = 0; i < count; i++) snap[i] = transparencyMask.ReadLiveMask(i);
        return snap;
    }

    private void Apply(Texture2D[] snap)
    {
        if (transparencyMask == null || snap == null) return;
        int count = Mathf.Min(snap.Length, transparencyMask.SubmeshCount);
        for (int i = 0; i < count; i++)
            if (snap[i] != null) transparencyMask.SetLiveMask(i, snap[i]);
        transparencyMask.MarkTransparencyChanged();
    }

    private static void DestroyState(Texture2D[] snap)
    {
        if (snap == null) return;
        for (int i = 0; i < snap.Length; i++)
            if (snap[i] != null) Object.Destroy(snap[i]);
    }

    private void OnDisable()
    {
        Reset();
    }
}
