// Stand-in for UnityEngine.BoneWeight (Unity engine, not available here).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Equality compares all four indices and weights exactly; the hash shifts the indices together
    /// and mixes in weight0 only.
    /// </summary>
    [Serializable]
    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }

        public bool Equals(BoneWeight other)
        {
            return boneIndex0 == other.boneIndex0 && boneIndex1 == other.boneIndex1 && boneIndex2 == other.boneIndex2 && boneIndex3 == other.boneIndex3
                && weight0 == other.weight0 && weight1 == other.weight1 && weight2 == other.weight2 && weight3 == other.weight3;
        }

        public override bool Equals(object other) => other is BoneWeight b && Equals(b);
        public override int GetHashCode() => boneIndex0 ^ (boneIndex1 << 8) ^ (boneIndex2 << 16) ^ (boneIndex3 << 24) ^ weight0.GetHashCode();
        public static bool operator ==(BoneWeight lhs, BoneWeight rhs) => lhs.Equals(rhs);
        public static bool operator !=(BoneWeight lhs, BoneWeight rhs) => !lhs.Equals(rhs);
    }
}
