/*
 * Keeps an undo/redo list of snapshots, each an array with one texture per submesh of paintMask,
 * and index marks the snapshot currently shown. PushState trims any redo entries, appends a new
 * snapshot and drops the oldest ones past the cap. Undo and Redo move index and write the chosen
 * snapshot back through SetLiveMask. The history destroys every texture it discards, and Reset,
 * also run from OnDisable, empties it.
 */
using System.Collections.Generic;
using UnityEngine;

public class MaskHistory : MonoBehaviour
{
    public PaintMask paintMask;
    public int maxStates = 24;

    public List<Texture2D[]> states = new List<Texture2D[]>();
    public int index = -1;

    public bool CanUndo { get { return index > 0; } }
    public bool CanRedo { get { return index >= 0 && index < states.Count - 1; } }

    public void Reset()
    {
        for (int i = 0; i < states.Count; i++) { DestroyState(states[i]); }
        states.Clear();
        index = -1;
    }

    public void CaptureBaselineIfEmpty()
    {
        if (states.Count > 0) { return; }
        Texture2D[] baseline = Snapshot();
        if (baseline == null) { return; }
        states.Add(baseline);
        index = 0;
    }

    public void PushState()
    {
        if (paintMask == null) { return; }
        // On an empty history this adds a baseline and then a second snapshot in the same call,
        // leaving two entries with index 1.
        CaptureBaselineIfEmpty();
        // Drop any redo tail. Editing after an undo starts a new branch of history.
        for (int i = states.Count - 1; i > index; i--)
        {
            DestroyState(states[i]);
            states.RemoveAt(i);
        }
        Texture2D[] snap = Snapshot();
        if (snap == null) { return; }
        states.Add(snap);
        index = states.Count - 1;
        // Max keeps at least two entries, so one undo step survives even with maxStates at 0 or 1.
        // With 24, a 25th entry evicts the oldest and index drops from 24 to 23, still pointing at
        // the same snapshot.
        while (states.Count > Mathf.Max(2, maxStates))
        {
            DestroyState(states[0]);
            states.RemoveAt(0);
            index--;
        }
    }

    public bool Undo()
    {
        if (!CanUndo) { return false; }
        index--;
        Apply(states[index]);
        return true;
    }

    public bool Redo()
    {
        if (!CanRedo) { return false; }
        index++;
        Apply(states[index]);
        return true;
    }

    private Texture2D[] Snapshot()
    {
        if (paintMask == null) { return null; }
        int count = paintMask.SubmeshCount;
        Texture2D[] snap = new Texture2D[count];
        for (int i = 0; i < count; i++) { snap[i] = paintMask.ReadLiveMask(i); }
        return snap;
    }

    private void Apply(Texture2D[] snap)
    {
        if (paintMask == null || snap == null) { return; }
        // If the submesh count has changed since the snapshot was taken, only the indices both
        // sides share are written; null entries leave that submesh as it is.
        int count = Mathf.Min(snap.Length, paintMask.SubmeshCount);
        for (int i = 0; i < count; i++)
        {
            if (snap[i] != null) { paintMask.SetLiveMask(i, snap[i]); }
        }
    }

    private static void DestroyState(Texture2D[] snap)
    {
        if (snap == null) { return; }
        for (int i = 0; i < snap.Length; i++)
        {
            if (snap[i] != null) { Object.Destroy(snap[i]); }
        }
    }

    private void OnDisable() { Reset(); }
}
