using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Picks the turn of a decal frame over a flattened outline: its right axis runs along the
/// shape's long (principal) axis. A near-round shape has no long axis, so its up is lined up
/// with world up instead, when the surface is not facing straight up or down.
/// </summary>
public static class SkeletonFrameAxis
{
    /// <summary>Below this ratio of the principal spreads the shape counts as round.</summary>
    public const float RoundRatio = 1.15f;

    /// <summary>The angle (radians) from u toward v of the frame's right axis.</summary>
    public static float Choose(List<Vector2> flat, Vector3 normal, Vector3 u, Vector3 v)
    {
        int n = flat != null ? flat.Count : 0;
        if (n >= 2)
        {
            Vector2 mean = Vector2.zero;
            foreach (Vector2 p in flat) mean += p;
            mean /= n;
            float sxx = 0f, syy = 0f, sxy = 0f;
            foreach (Vector2 p in flat)
            {
                Vector2 d = p - mean;
                sxx += d.x * d.x; syy += d.y * d.y; sxy += d.x * d.y;
            }
            float tr = sxx + syy, det = sxx * syy - sxy * sxy;
            float disc = Mathf.Sqrt(Mathf.Max(0f, tr * tr * 0.25f - det));
            float major = tr * 0.5f + disc, minor = tr * 0.5f - disc;
            if (minor > 1e-12f ? major / minor >= RoundRatio * RoundRatio : major > 1e-12f)
                return 0.5f * Mathf.Atan2(2f * sxy, sxx - syy);
        }
        Vector3 up = Vector3.ProjectOnPlane(Vector3.up, normal);
        if (up.sqrMagnitude < 1e-4f) return 0f;
        Vector3 right = Vector3.Cross(up.normalized, normal);
        return Mathf.Atan2(Vector3.Dot(right, v), Vector3.Dot(right, u));
    }
}
