// One selected keyframe on the camera timeline: which channel and which key index on it.

using System;

namespace RuntimeCameraTimeline
{
    public struct SelectedKey : IEquatable<SelectedKey>
    {
        public CameraProperty property;
        public int index;

        public SelectedKey(CameraProperty property, int index)
        {
            this.property = property;
            this.index = index;
        }

        public bool Equals(SelectedKey other)
        {
            return property == other.property && index == other.index;
        }

        public override bool Equals(object obj)
        {
            return obj is SelectedKey && Equals((SelectedKey)obj);
        }

        public override int GetHashCode()
        {
            return ((int)property * 397) ^ index;
        }
    }
}
