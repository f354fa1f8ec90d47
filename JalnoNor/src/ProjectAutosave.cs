using System;
using System.IO;
using UnityEngine;

// Silent background snapshots: every intervalMinutes, if the open project has something
// worth saving, it is written to one of two autosave slots and the slots are alternated.
// Off by default - user opt-in. Snapshots ride the same SaveSnapshotToFile the normal
// save uses. Autosave always writes .mpaintz.
public class ProjectAutosave : MonoBehaviour {
    public ProjectManager projectManager;

    // How often to snapshot, in minutes. Serialized on the object for the Inspector -
    // there is deliberately no UI control yet.
    public float intervalMinutes = 5f;

    // Master switch - hydrated from preferences at launch, toggled by SetEnabled.
    public bool autosaveEnabled = false;

    public const string FolderName = "Autosave";
    public const int SlotCount = 2;

    /// <summary>
    /// Always 0 or 1 after a successful snapshot, because it advances modulo SlotCount.
    /// </summary>
    public int nextSlot;
    public float lastSnapshotAt;
    public bool snapshotting;

    public void SetEnabled(bool on) {
        autosaveEnabled = on;
        // Re-arm on toggle: a snapshot should not fire the moment the switch changes just
        // because the interval already elapsed while it was off.
        lastSnapshotAt = Time.unscaledTime;
        UserPreferences.SaveAutosaveEnabled(on);
    }

    public static string AutosaveFolder() { return Path.Combine(Application.persistentDataPath, FolderName); }
    /// <summary>
    /// Slot 0 gives "autosave0.mpaintz" inside the autosave folder under persistentDataPath.
    /// </summary>
    public static string SlotPath(int slot) { return Path.Combine(AutosaveFolder(), "autosave" + slot + ".mpaintz"); }

    private void Start() {
        // Hydrate the last toggled state - autosave is per user, not per project.
        autosaveEnabled = UserPreferences.GetAutosaveEnabled(false);
        // Autosave slots are never listed among the recent projects.
        for (int i = 0; i < SlotCount; i++) RecentProjectFiles.Remove(SlotPath(i));
        // The first snapshot falls one full interval after launch, not at the first frame.
        lastSnapshotAt = Time.unscaledTime;
    }

    private void Update() {
        if (!autosaveEnabled) return;
        // A negative interval is treated like 0.
        if (intervalMinutes <= 0f) return;    // 0 disables timed snapshots
        // Unscaled time keeps the timer running when Time.timeScale is 0; with 5 minutes the
        // threshold is 300 seconds.
        if (Time.unscaledTime - lastSnapshotAt < intervalMinutes * 60f) return;

        // Restart the interval whether or not a snapshot was due: an idle canvas should
        // not be re-checked every frame.
        lastSnapshotAt = Time.unscaledTime;
        TakeSnapshot();
    }

    // Writes one snapshot to the next slot. Returns true if one was written. Safe to call
    // from outside the timer; re-entrancy is guarded.
    public bool TakeSnapshot() {
        // The flag is cleared in finally, so even a thrown save leaves the next call able to run.
        if (snapshotting) return false;
        if (projectManager == null) return false;
        if (!HasSomethingWorthSaving()) return false;

        snapshotting = true;
        try {
            Directory.CreateDirectory(AutosaveFolder());
            var path = SlotPath(nextSlot);
            bool saved = projectManager.SaveSnapshotToFile(path);
            if (saved) {
                // The slot advances only after a successful save, so a failed write is retried
                // into the same slot and the other slot keeps the previous good snapshot.
                nextSlot = (nextSlot + 1) % SlotCount;
                // The stamp is written after the swap to the next slot but names the slot just
                // written.
                WriteStamp(path);
                // Deliberately no ProjectManager.MarkAsSaved here: snapshotting is not
                // saving - a close after an autosave must still ask before discarding.
            }
            return saved;
        } catch (Exception ex) {
            // Never let an autosave failure interrupt painting.
            Debug.LogWarning("[ProjectAutosave] Snapshot failed: " + ex.Message);
            return false;
        } finally {
            snapshotting = false;
        }
    }

    // Whether the open session has unsaved content that a snapshot would add.
    public bool HasSomethingWorthSaving() {
        if (projectManager == null) return false;
        // No file path: the session has never been saved, so an untitled canvas is never
        // autosaved.
        if (string.IsNullOrEmpty(projectManager.currentProjectFilePath)) return false;
        // Paint operations done but not yet saved (the engine's undo stack) and
        // asset/layer edits.
        return (projectManager.paintEngine != null && projectManager.paintEngine.CanUndo())
            || projectManager.assetsDirty
            || projectManager.layerStateDirty;
    }

    // Why this snapshot exists: which project it is, and when it was taken.
    private void WriteStamp(string slotPath) {
        try {
            var lines = new string[] {
                "project=" + (projectManager.currentProjectName ?? ""),
                "path=" + (projectManager.currentProjectFilePath ?? ""),
                "written=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            // The stamp sits beside the slot file as "autosave0.mpaintz.txt" and is overwritten on
            // every snapshot into that slot.
            File.WriteAllLines(slotPath + ".txt", lines);
        } catch (Exception ex) {
            Debug.LogWarning("[ProjectAutosave] Could not write the snapshot stamp: " + ex.Message);
        }
    }
}
