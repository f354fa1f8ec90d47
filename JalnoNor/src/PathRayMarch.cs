/*
 * Gathers successive raycast hits along one ray by casting again from just beyond each hit,
 * stopping after maxHits hits (at least one cast) or when nothing more is hit. Hit distances are
 * rewritten relative to the original origin, so the results come out nearest first.
 */
using System.Collections.Generic;
using UnityEngine;
/// <summary>
/// Every surface along a ray, nearest first, up to a limit.
/// </summary>
public static class PathRayMarch
{
    public const int DefaultMaxHits = 24;

    public static RaycastHit[] AllHits(Vector3 origin, Vector3 direction, float maxDistance, int mask)
        => AllHits(origin, direction, maxDistance, mask, DefaultMaxHits);

    public static RaycastHit[] AllHits(Vector3 origin, Vector3 direction, float maxDistance, int mask, int maxHits)
    {
        var result = new List<RaycastHit>();
        if (direction.sqrMagnitude < 1e-20f) return result.ToArray();
        Vector3 d = direction.normalized;
        // An infinite or non-positive maxDistance means an unbounded march.
        bool open = float.IsInfinity(maxDistance) || maxDistance <= 0f;
        float left = open ? float.PositiveInfinity : maxDistance;
        float eps = open ? 1e-5f : Mathf.Max(maxDistance * 1e-5f, 1e-6f);
        Vector3 p = origin;
        float walked = 0f;
        for (int pass = Mathf.Max(1, maxHits); pass > 0; pass--)
        {
            if (!Physics.Raycast(p, d, out RaycastHit hit, left, mask, QueryTriggerInteraction.Ignore)) break;
            // The next start sits slightly past the hit; with maxDistance 100 and a hit at 10, eps
            // is 0.001 and the push is 10.001, which also reduces the remaining range.
            float push = hit.distance + Mathf.Max(eps, hit.distance * 1e-5f);
            hit.distance += walked;
            result.Add(hit);
            walked += push;
            p += d * push;
            if (!open)
            {
                left -= push;
                if (left <= 0f) break;
            }
        }
        return result.ToArray();
    }
}
