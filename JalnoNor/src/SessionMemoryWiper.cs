using System;
using UnityEngine;

/// <summary>
/// Sheds the editing session's memory at the moments a pause is expected: a new model, or a
/// cleared scene. The outgoing model's notes go (unless the load only rebuilds the same
/// image-plane project, which keeps them), dead assets are unloaded and the garbage collected.
/// </summary>
public class SessionMemoryWiper : MonoBehaviour
{
    public NotesStore notesStore;
    public NotesController notesController;

    public int wipes;
    public string lastReason = "";
    public long lastFreedBytes;

    /// <summary>A new model is coming (or the scene was cleared); rebuilt keeps the notes of the project being rebuilt.</summary>
    public void WipeForNewModel(string reason, bool rebuilt)
    {
        wipes++;
        lastReason = reason ?? "";
        if (!rebuilt)
        {
            if (notesStore != null) notesStore.Clear();
            if (notesController != null) notesController.SyncWindows();
        }
        ReclaimMemory();
    }

    /// <summary>Unloads assets nothing references and collects the garbage now.</summary>
    public void ReclaimMemory()
    {
        long before = GC.GetTotalMemory(false);
        Resources.UnloadUnusedAssets();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        lastFreedBytes = Math.Max(0L, before - GC.GetTotalMemory(false));
    }
}
