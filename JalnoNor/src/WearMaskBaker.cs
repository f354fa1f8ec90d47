// The project's Smart Wear bake: paint worn off the model's convex edges into a layer.
using System;
using UnityEngine;

/// <summary>
/// Smart Wear: bakes edge wear into a layer. Paint wears off the convex texels of each part (from
/// CurvatureBaker, scaled so the <see cref="edgePercentile"/> share of convex texels reaches
/// full strength). BakeBreakupNoise chips it over the surface. The result is
/// <see cref="wearColor"/> (bare metal) with the wear as alpha; texels outside the region
/// (onlyParts, or outside regionCamera's view) keep the layer's paint.
/// </summary>
public class WearMaskBaker : CurvatureMaskBaker
{
    public Color wearColor = new Color(0.72f, 0.72f, 0.70f, 1f);
    [Range(0.5f, 1f)] public float edgePercentile = 0.9f;

    protected override Color MaskColor => wearColor;

    public void StartBakeWearIntoLayer(int layerIndex, Action<float, string> progress, Action<bool> done)
    {
        StartBake(layerIndex, progress, done);
    }

    protected override float ScaleOf(CurvatureBaker.CurvatureData data)
    {
        return CurvatureBaker.PositivePercentile(data.curvature, data.mapped, false, edgePercentile);
    }

    protected override float MaskAt(float curvature, float scale, Vector3 worldNormal, Vector3 worldPos, float modelSize)
    {
        return WearAt(curvature, scale, worldPos, modelSize);
    }

    /// <summary>Wear (0..1) of one texel from its curvature and position.</summary>
    public float WearAt(float curvature, float convexScale, Vector3 worldPos, float modelSize)
    {
        float edge = curvature > 0f && convexScale > 0f ? Mathf.Clamp01(curvature / convexScale) : 0f;
        return Shape(edge, worldPos, modelSize);
    }
}
