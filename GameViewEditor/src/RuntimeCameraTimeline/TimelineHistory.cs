// Undo/redo snapshots of a camera clip's keys, and the key clipboard for copy and paste.

using System.Collections.Generic;

namespace RuntimeCameraTimeline
{
    /// <summary>
    /// Push stores a copy of every curve's keys before an edit; Undo and Redo swap the clip's keys with the
    /// stored ones. The clipboard keeps copied keys with times relative to the earliest one, so Paste puts
    /// that key at the playhead.
    /// </summary>
    public class TimelineHistory
    {
        /// <summary>
        /// One copied key plus the channel it came from, so Paste can put it back on the matching
        /// curve.
        /// </summary>
        private class ClipboardKey
        {
            public CameraProperty property;
            public CameraKeyframe key;
        }

        /// <summary>
        /// Pushing more undo steps than this drops the oldest one.
        /// </summary>
        public int maxSteps = 100;

        /// <summary>
        /// Each snapshot maps a channel to deep copies of its keys; the last entry in the list is
        /// the newest.
        /// </summary>
        private readonly List<Dictionary<CameraProperty, List<CameraKeyframe>>> undo = new List<Dictionary<CameraProperty, List<CameraKeyframe>>>();
        private readonly List<Dictionary<CameraProperty, List<CameraKeyframe>>> redo = new List<Dictionary<CameraProperty, List<CameraKeyframe>>>();
        private readonly List<ClipboardKey> clipboard = new List<ClipboardKey>();

        public bool CanUndo
        {
            get { return undo.Count > 0; }
        }

        public bool CanRedo
        {
            get { return redo.Count > 0; }
        }

        public int ClipboardCount
        {
            get { return clipboard.Count; }
        }

        /// <summary>Records the clip as it is now, before an edit; a new edit drops the redo steps.</summary>
        public void Push(CameraAnimationClip clip)
        {
            if (clip == null) return;
            undo.Add(Capture(clip));
            if (undo.Count > maxSteps) undo.RemoveAt(0);
            // A new edit makes the redo steps meaningless, so they are discarded.
            redo.Clear();
        }

        public void Undo(CameraAnimationClip clip)
        {
            if (clip == null || undo.Count == 0) return;
            // The current keys go onto the other stack before the restore, so Undo and Redo can
            // alternate indefinitely; Redo mirrors this.
            redo.Add(Capture(clip));
            Restore(clip, undo[undo.Count - 1]);
            undo.RemoveAt(undo.Count - 1);
        }

        public void Redo(CameraAnimationClip clip)
        {
            if (clip == null || redo.Count == 0) return;
            undo.Add(Capture(clip));
            Restore(clip, redo[redo.Count - 1]);
            redo.RemoveAt(redo.Count - 1);
        }

        /// <summary>Copies the selected keys to the clipboard; returns how many were copied.</summary>
        public int Copy(CameraAnimationClip clip, TimelineSelection selection)
        {
            if (clip == null || selection == null || selection.Count == 0) return 0;
            var copied = new List<ClipboardKey>();
            float earliest = float.PositiveInfinity;
            List<SelectedKey> keys = selection.Snapshot();
            for (int i = 0; i < keys.Count; i++)
            {
                CameraCurve curve = clip.GetCurve(keys[i].property);
                // Selection entries are skipped when their channel is missing or their index is
                // out of range, such as after keys were deleted.
                if (curve == null || keys[i].index < 0 || keys[i].index >= curve.Count) continue;
                CameraKeyframe key = curve.keys[keys[i].index].Clone();
                copied.Add(new ClipboardKey { property = keys[i].property, key = key });
                if (key.time < earliest) earliest = key.time;
            }
            // When nothing valid was selected, the existing clipboard is kept rather than emptied.
            if (copied.Count == 0) return 0;
            clipboard.Clear();
            for (int i = 0; i < copied.Count; i++)
            {
                // Times become offsets from the earliest copied key. Keys at 2.0 and 2.5 are
                // stored as 0 and 0.5, and pasting at 10 places them at 10 and 10.5.
                copied[i].key.time -= earliest;
                clipboard.Add(copied[i]);
            }
            return clipboard.Count;
        }

        /// <summary>Pastes the clipboard with its earliest key at time and selects the pasted keys.</summary>
        public void Paste(CameraAnimationClip clip, float time, TimelineSelection selection)
        {
            // Paste changes the clip without recording history; a caller that wants it undoable
            // calls Push first.
            if (clip == null || clipboard.Count == 0) return;
            var pasted = new List<KeyValuePair<CameraProperty, CameraKeyframe>>();
            for (int i = 0; i < clipboard.Count; i++)
            {
                CameraCurve curve = clip.GetCurve(clipboard[i].property);
                if (curve == null) continue;
                CameraKeyframe src = clipboard[i].key;
                int at = curve.AddKey(time + src.time, src.value, src.interpolation);
                CameraKeyframe placed = curve.keys[at];
                // AddKey receives only the time, value and interpolation, so hand-set tangents are
                // copied onto the placed key afterwards.
                if (src.brokenTangents)
                {
                    placed.brokenTangents = true;
                    placed.inTangent = src.inTangent;
                    placed.outTangent = src.outTangent;
                }
                pasted.Add(new KeyValuePair<CameraProperty, CameraKeyframe>(clipboard[i].property, placed));
            }
            if (selection == null) return;
            selection.Clear();
            for (int i = 0; i < pasted.Count; i++)
            {
                // Positions are looked up after all keys are added, rather than taken from
                // AddKey's return value, so the selection matches each curve's final order.
                int index = clip.GetCurve(pasted[i].Key).keys.IndexOf(pasted[i].Value);
                if (index >= 0) selection.Add(pasted[i].Key, index);
            }
        }

        private static Dictionary<CameraProperty, List<CameraKeyframe>> Capture(CameraAnimationClip clip)
        {
            clip.EnsureCurves();
            var state = new Dictionary<CameraProperty, List<CameraKeyframe>>();
            foreach (CameraCurve curve in clip.curves)
            {
                var keys = new List<CameraKeyframe>(curve.Count);
                // Clones keep the snapshot independent of later edits to the live keys.
                for (int i = 0; i < curve.Count; i++) keys.Add(curve.keys[i].Clone());
                state[curve.property] = keys;
            }
            return state;
        }

        private static void Restore(CameraAnimationClip clip, Dictionary<CameraProperty, List<CameraKeyframe>> state)
        {
            clip.EnsureCurves();
            foreach (CameraCurve curve in clip.curves)
            {
                // Every curve is cleared first, so a channel missing from the snapshot ends up
                // with no keys.
                curve.keys.Clear();
                if (state.TryGetValue(curve.property, out List<CameraKeyframe> keys))
                {
                    // Cloning again means later edits to the clip never reach the stored snapshot,
                    // so it can be restored more than once.
                    for (int i = 0; i < keys.Count; i++) curve.keys.Add(keys[i].Clone());
                }
            }
        }
    }
}
