// Stand-in for Unity.Mathematics.float4 (Unity Mathematics package, not available here).
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct float4 : IEquatable<float4>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public float4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    case 3: return w;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    case 3: w = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public float4 yzwx => new float4(y, z, w, x);

        public static float4 operator -(float4 v) => new float4(-v.x, -v.y, -v.z, -v.w);
        public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator -(float4 a, float4 b) => new float4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static float4 operator *(float4 a, float b) => new float4(a.x * b, a.y * b, a.z * b, a.w * b);
        public static float4 operator *(float a, float4 b) => b * a;

        public bool Equals(float4 other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override bool Equals(object o) => o is float4 v && Equals(v);
        /// <summary>
        /// Unity.Mathematics hashes a float4 through math.hash, so the values from this XOR of
        /// shifted component hashes differ from the package's.
        /// </summary>
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
        public override string ToString() => "float4(" + x + "f, " + y + "f, " + z + "f, " + w + "f)";
    }
}
