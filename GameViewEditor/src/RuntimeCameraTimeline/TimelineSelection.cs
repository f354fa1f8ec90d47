// The set of selected keyframes on the camera timeline.

using System.Collections.Generic;

namespace RuntimeCameraTimeline
{
    /// <summary>
    /// Keys are held by channel and index, in the order they were selected; Snapshot hands out a copy so
    /// callers may change the curves while walking it.
    /// </summary>
    public class TimelineSelection
    {
        private readonly List<SelectedKey> keys = new List<SelectedKey>();

        public int Count
        {
            get { return keys.Count; }
        }

        public bool Contains(CameraProperty property, int index)
        {
            return keys.Contains(new SelectedKey(property, index));
        }

        public void Clear()
        {
            keys.Clear();
        }

        /// <summary>Makes this key the only selected one.</summary>
        public void Set(CameraProperty property, int index)
        {
            keys.Clear();
            keys.Add(new SelectedKey(property, index));
        }

        public void Add(CameraProperty property, int index)
        {
            if (!Contains(property, index)) keys.Add(new SelectedKey(property, index));
        }

        /// <summary>With additive set, toggles the key in or out; otherwise makes it the only selected key.</summary>
        public void Select(CameraProperty property, int index, bool additive)
        {
            if (!additive)
            {
                Set(property, index);
                return;
            }
            var key = new SelectedKey(property, index);
            if (!keys.Remove(key)) keys.Add(key);
        }

        /// <summary>Replaces the selection with the given keys, or adds them to it when additive.</summary>
        public void ReplaceWith(List<SelectedKey> hits, bool additive)
        {
            if (!additive) keys.Clear();
            for (int i = 0; i < hits.Count; i++)
            {
                if (!keys.Contains(hits[i])) keys.Add(hits[i]);
            }
        }

        public List<SelectedKey> Snapshot()
        {
            return new List<SelectedKey>(keys);
        }
    }
}
