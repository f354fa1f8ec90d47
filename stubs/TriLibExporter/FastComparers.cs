// Stand-in for TriLibExporter's exact-value comparers (TriLib's exporter, not available here).
using System.Collections.Generic;
using UnityEngine;

namespace TriLibExporter
{
    /// <summary>Compares vectors by their exact component values.</summary>
    public class FastVector4Comparer : IEqualityComparer<Vector4>
    {
        public static readonly FastVector4Comparer Instance = new FastVector4Comparer();

        public bool Equals(Vector4 a, Vector4 b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;

        public int GetHashCode(Vector4 v) => FastHash.Of(v.x, v.y, v.z, v.w);
    }

    public class FastVector3Comparer : IEqualityComparer<Vector3>
    {
        public static readonly FastVector3Comparer Instance = new FastVector3Comparer();

        public bool Equals(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;

        public int GetHashCode(Vector3 v) => FastHash.Of(v.x, v.y, v.z, 0f);
    }

    public class FastVector2Comparer : IEqualityComparer<Vector2>
    {
        public static readonly FastVector2Comparer Instance = new FastVector2Comparer();

        public bool Equals(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;

        public int GetHashCode(Vector2 v) => FastHash.Of(v.x, v.y, 0f, 0f);
    }

    public class FastColorComparer : IEqualityComparer<Color>
    {
        public static readonly FastColorComparer Instance = new FastColorComparer();

        public bool Equals(Color a, Color b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;

        public int GetHashCode(Color c) => FastHash.Of(c.r, c.g, c.b, c.a);
    }

    public class FastLongComparer : IEqualityComparer<long>
    {
        public static readonly FastLongComparer Instance = new FastLongComparer();

        public bool Equals(long a, long b) => a == b;

        public int GetHashCode(long value) => (int)value ^ (int)(value >> 32);
    }

    internal static class FastHash
    {
        public static int Of(float a, float b, float c, float d)
        {
            unchecked
            {
                var hash = a.GetHashCode();
                hash = hash * 397 ^ b.GetHashCode();
                hash = hash * 397 ^ c.GetHashCode();
                return hash * 397 ^ d.GetHashCode();
            }
        }
    }
}
