// Stand-in for UnityEngine.BoneWeight1 (Unity engine, not available here).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Equality compares the index and the weight exactly, with no tolerance.
    /// </summary>
    [Serializable]
    public struct BoneWeight1 : IEquatable<BoneWeight1>
    {
        public float weight { get; set; }
        public int boneIndex { get; set; }

        public bool Equals(BoneWeight1 other) => boneIndex == other.boneIndex && weight == other.weight;
        public override bool Equals(object other) => other is BoneWeight1 b && Equals(b);
        public override int GetHashCode() => boneIndex ^ weight.GetHashCode();
        public static bool operator ==(BoneWeight1 lhs, BoneWeight1 rhs) => lhs.Equals(rhs);
        public static bool operator !=(BoneWeight1 lhs, BoneWeight1 rhs) => !lhs.Equals(rhs);
    }
}
