using UnityEngine;

/// <summary>
/// The spray can's nozzle: how many grains a second it throws (fewer the farther the can is
/// held), how wide the cloud is on screen, how the grains gather toward the centre, and how
/// much their size and opacity vary. Values are read through the methods, clamped to sense.
/// </summary>
public class SpraySettings : MonoBehaviour
{
    /// <summary>Grains per second at full flow.</summary>
    public float flow = 300f;
    public int maxPerFrame = 64;
    /// <summary>Radius of the grain cloud on screen, pixels.</summary>
    public float radiusPixels = 40f;
    /// <summary>Full flow up to nearDistance from the camera, none beyond farDistance.</summary>
    public float nearDistance = 0.5f;
    public float farDistance = 20f;
    [Range(0f, 1f)] public float hardness = 0.6f;
    /// <summary>One grain's size as a share of the brush size.</summary>
    public float grainSize = 0.08f;
    [Range(0f, 1f)] public float grainSizeJitter = 0.4f;
    [Range(0f, 1f)] public float opacityJitter = 0.25f;
    /// <summary>0 spreads grains evenly over the disc; higher packs them toward the centre.</summary>
    [Range(0f, 2f)] public float centerBias = 0.3f;
    /// <summary>How far a grain's place on a radial gradient may stray, as a share of the radius.</summary>
    [Range(0f, 1f)] public float gradientRadialRandom = 0.1f;

    public float DistanceFactor(float cameraDistance)
    {
        if (farDistance <= nearDistance) return cameraDistance <= nearDistance ? 1f : 0f;
        return Mathf.Clamp01(1f - (cameraDistance - nearDistance) / (farDistance - nearDistance));
    }

    public float FlowPerSecond() { return Mathf.Max(0f, flow); }
    public int MaxParticlesPerFrame() { return Mathf.Max(1, maxPerFrame); }
    public float RadiusPixels() { return Mathf.Max(2f, radiusPixels); }
    public float Hardness() { return Mathf.Clamp01(hardness); }
    public float GrainSizeScale() { return Mathf.Max(0.001f, grainSize); }
    public float GrainSizeJitter() { return Mathf.Clamp01(grainSizeJitter); }
    public float OpacityJitter() { return Mathf.Clamp01(opacityJitter); }
    public float CenterBias() { return Mathf.Max(0f, centerBias); }
    public float GradientRadialRandom() { return Mathf.Clamp01(gradientRadialRandom); }
}
