using UnityEngine;

/// <summary>
/// Caps the depth scale of a brush stamp relative to the brush radius, and raises
/// the brush hardness while the clamp is enabled.
/// </summary>
public class SurfaceDepthClamp : MonoBehaviour
{
    /// <summary>
    /// Depth reach of the brush, as a fraction of the brush radius.
    /// </summary>
    public bool  clampEnabled      = true;
    public float radiusFraction    = 0.5f;

    /// <summary>Absolute cap on the reach. Zero means no cap.</summary>
    public float maxDistance       = 0f;

    /// <summary>
    /// Lower bound on the capped depth scale.
    /// </summary>
    public float minScaleZ        = 0.1f;

    /// <summary>
    /// The hardness floor applied while the clamp is enabled.
    /// </summary>
    public float minHardnessWhileClamped = 8f;

    /// <summary>
    /// Limits the magnitude of scale.z to the reach over the radius, but never below
    /// <see cref="minScaleZ"/>. The sign of scale.z is kept.
    /// </summary>
    public Vector3 Apply(Vector3 scale, float radius)
    {
        if (!clampEnabled || radius <= 0f) return scale;

        // A negative fraction counts as 0.
        float reach = radius * Mathf.Max(0f, radiusFraction);
        if (maxDistance > 0f) reach = Mathf.Min(reach, maxDistance);

        // For example, a radius of 10 with a fraction of 0.5 gives a reach of 5 and a floor of
        // 0.5. The value is reach divided by radius, so it does not depend on the radius unless
        // maxDistance caps the reach.
        float floorZ = Mathf.Max(minScaleZ, reach / radius);

        // A scale already within the limit, including one exactly at the limit, is returned
        // unchanged, so this only ever shrinks |z|.
        if (floorZ >= Mathf.Abs(scale.z)) return scale;
        scale.z = scale.z < 0f ? -floorZ : floorZ;
        return scale;
    }

    /// <summary>
    /// The hardness to use for a dab while the clamp is enabled.
    /// </summary>
    public float HardnessFor(float hardness)
    {
        return clampEnabled ? Mathf.Max(hardness, minHardnessWhileClamped) : hardness;
    }
}
