using System.Collections.Generic;

/// <summary>
/// Equality comparer for long keys whose hash mixes all 64 bits, so packed keys
/// spread evenly across a dictionary's buckets.
/// </summary>
public sealed class MixedLongComparer : IEqualityComparer<long>
{
    public static readonly MixedLongComparer Instance = new MixedLongComparer();

    public bool Equals(long x, long y)
    {
        return x == y;
    }

    public int GetHashCode(long key)
    {
        unchecked
        {
            ulong h = (ulong)key;
            // unchecked lets the multiplications wrap mod 2^64 as the mixing needs; the shifts and
            // multiplies spread each input bit over the whole word.
            h = (h ^ (h >> 30)) * 13787848793156543929UL;
            h = (h ^ (h >> 27)) * 10723151780598845931UL;
            h ^= h >> 31;
            // Folding the two halves keeps the high bits in the 32-bit hash instead of just
            // truncating them away.
            return (int)h ^ (int)(h >> 32);
        }
    }
}
