/*
 * Geometry helpers: a closest-point-on-triangle query that tests vertex, edge and face regions in
 * turn, plus two packers that fold integer triples or index pairs into one long key.
 */
using UnityEngine;

public static class WireRevealMath
{
    /// <summary>Closest point on a world-space triangle to a world point.</summary>
    public static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        // d1 and d2 project p onto both edges from a; both non-positive puts p in vertex a's
        // region.
        Vector3 ab = b - a, ac = c - a, ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        if (d1 <= 0f && d2 <= 0f) return a;

        Vector3 bp = p - b;
        float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3) return b;

        // vc is a barycentric area term; non-positive, with p between a and b along ab, means the
        // answer lies on edge ab.
        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0f && d1 >= 0f && d3 <= 0f)
        {
            float v = d1 / (d1 - d3);
            return a + v * ab;
        }

        Vector3 cp = p - c;
        float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6) return c;

        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f)
        {
            float w = d2 / (d2 - d6);
            return a + w * ac;
        }

        float va = d3 * d6 - d5 * d4;
        if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f)
        {
            float w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
            return b + w * (c - b);
        }

        // Reaching here means p projects inside the face, so va, vb and vc normalise into
        // barycentric weights.
        float denom = 1f / (va + vb + vc);
        float v2 = vb * denom, w2 = vc * denom;
        return a + ab * v2 + ac * w2;
    }

    public static long CellKey(int x, int y, int z)
    {
        // Each coordinate keeps its low 21 bits; negatives wrap, so -1 becomes 2097151.
        const int mask = (1 << 21) - 1;
        return ((long)(x & mask) << 42) |
               ((long)(y & mask) << 21) | (long)(z & mask);
    }
    public static long EdgeKey(int a, int b)
    {
        // Ordering makes EdgeKey(3,7) equal EdgeKey(7,3); the uint cast stops hi sign-extending
        // over lo.
        int lo = a < b ? a : b, hi = a < b ? b : a;
        return ((long)lo << 32) | (uint)hi;
    }
}
