// The project's grime bake: dirt gathered in the model's cavities and on up-facing surfaces into a layer.
using System;
using UnityEngine;

/// <summary>
/// Bakes grime into a layer: dirt gathers in the concave texels of each part (from
/// CurvatureBaker, scaled so the <see cref="cavityPercentile"/> share of concave texels reaches
/// full strength) and, with <see cref="settleAmount"/>, on surfaces facing up. BakeBreakupNoise
/// varies it over the surface. The result is <see cref="grimeColor"/> with the grime as alpha;
/// texels outside the region (onlyParts, or outside regionCamera's view) keep the layer's paint.
/// </summary>
public class GrimeMaskBaker : CurvatureMaskBaker
{
    public Color grimeColor = new Color(0.20f, 0.16f, 0.11f, 1f);
    [Range(0.5f, 1f)] public float cavityPercentile = 0.9f;
    [Range(0f, 1f)] public float settleAmount = 0.25f;

    protected override Color MaskColor => grimeColor;

    public void StartBakeGrimeIntoLayer(int layerIndex, Action<float, string> progress, Action<bool> done)
    {
        StartBake(layerIndex, progress, done);
    }

    protected override float ScaleOf(CurvatureBaker.CurvatureData data)
    {
        return CurvatureBaker.PositivePercentile(data.curvature, data.mapped, true, cavityPercentile);
    }

    protected override float MaskAt(float curvature, float scale, Vector3 worldNormal, Vector3 worldPos, float modelSize)
    {
        return GrimeAt(curvature, scale, worldNormal, worldPos, modelSize);
    }

    /// <summary>Grime (0..1) of one texel from its curvature, world normal and position.</summary>
    public float GrimeAt(float curvature, float concaveScale, Vector3 worldNormal, Vector3 worldPos, float modelSize)
    {
        float cavity = curvature < 0f && concaveScale > 0f ? Mathf.Clamp01(-curvature / concaveScale) : 0f;
        float settle = settleAmount * Mathf.Clamp01(Vector3.Dot(worldNormal, Vector3.up));
        return Shape(Mathf.Max(cavity, settle), worldPos, modelSize);
    }
}
