/*
 * Mixes up to seven built-in signals into one mask. Each signal with a positive weight is computed
 * per texel and folded into an accumulator by the chosen combine mode, then the result is clamped
 * to 0..1. Occlusion and thickness inputs are requested only when their weights are above zero.
 * ClearWeights lets a caller turn everything off and then enable just the signals it wants.
 */
using UnityEngine;

/// <summary>
/// Every built-in signal in one generator, combined at a configurable weight
/// (weighted blend / max / multiply).
/// </summary>
public class MaskEditorGenerator : MaskGenerator
{
    /// <summary>
    /// Any value other than 1 or 2 acts as the weighted blend, both in Mix and in the starting
    /// value of the accumulator.
    /// </summary>
    public int combineMode;          // 0 blend, 1 max, 2 multiply
    public float convexWeight = 1f;
    public float convexThreshold = 0.3f;
    public float convexSoftness = 0.25f;
    public float concaveWeight = 0f;
    public float concaveThreshold = 0.3f;
    public float concaveSoftness = 0.25f;
    public float occlusionWeight = 0f;
    public float occlusionStrength = 1.5f;
    public float occlusionContrast = 1f;
    public float directionWeight = 0f;
    public Vector3 direction = Vector3.up;
    public float directionAngle = 35f;
    public float directionSoftness = 25f;
    public float positionWeight = 0f;
    public Vector3 positionAxis = Vector3.up;
    public float positionStart = 0f;
    public float positionEnd = 1f;
    public bool positionWorldSpace = true;
    public float thinWeight = 0f;
    public float thinThreshold = 0.5f;
    public float thinSoftness = 0.35f;
    public float noiseWeight = 0f;
    public float noiseSignalScale = 0.4f;
    public float noiseSignalContrast = 1.5f;
    public float noiseSignalSeed = 0f;

    public override string DisplayName { get { return "Mask Editor"; } }

    public override bool NeedsOcclusion { get { return occlusionWeight > 0f; } }
    public override bool NeedsThickness { get { return thinWeight > 0f; } }

    /// <summary>Every contributing signal off - the caller picks just the ones it wants.</summary>
    public void ClearWeights()
    {
        convexWeight = concaveWeight = occlusionWeight = directionWeight = 0f;
        positionWeight = thinWeight = noiseWeight = 0f;
    }

    protected override float Raw(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        // Multiply starts from 1 so the first signal scales from full, while blend and max start
        // from 0. With every weight at zero, any stays false and Raw returns 0 rather than the
        // multiply start of 1.
        float acc = combineMode == 2 ? 1f : 0f;
        bool any = false;

        if (convexWeight > 0f) Mix(ref acc, ref any, convexWeight, MaskGenSignals.Convex(part, i, convexThreshold, convexSoftness));
        if (concaveWeight > 0f) Mix(ref acc, ref any, concaveWeight, MaskGenSignals.Concave(part, i, concaveThreshold, concaveSoftness));
        if (occlusionWeight > 0f) Mix(ref acc, ref any, occlusionWeight, MaskGenSignals.Occlusion(part, i, occlusionStrength, occlusionContrast));
        if (directionWeight > 0f) Mix(ref acc, ref any, directionWeight, MaskGenSignals.Direction(part, i, direction, directionAngle, directionSoftness));
        if (positionWeight > 0f) Mix(ref acc, ref any, positionWeight, MaskGenSignals.Position(part, i, cache, positionAxis, positionStart, positionEnd, positionWorldSpace));
        if (thinWeight > 0f) Mix(ref acc, ref any, thinWeight, MaskGenMath.Threshold(MaskGenSignals.Thin(part, i), thinThreshold, thinSoftness));
        if (noiseWeight > 0f) Mix(ref acc, ref any, noiseWeight, MaskGenSignals.Noise(part, i, noiseSignalScale, noiseSignalContrast, noiseSignalSeed));

        // The blend can pass 1 when weights add up past 1, for example weights 1 and 0.6 on two
        // full signals give 1.6, which is clamped to 1.
        if (!any) return 0f;
        return Mathf.Clamp01(acc);
    }

    void Mix(ref float acc, ref bool any, float weight, float signal)
    {
        any = true;
        switch (combineMode)
        {
            // Max compares weighted signals, so a weight below 1 caps that signal's share: weight
            // 0.5 on a full signal contributes at most 0.5.
            case 1: acc = Mathf.Max(acc, weight * signal); break;          // union
            // Here the weight is a blend factor clamped to 0..1, not a scale. Weight 0.5 with
            // signal 0.2 multiplies acc by 0.6, and any weight above 1 acts like 1.
            case 2: acc = acc * Mathf.Lerp(1f, signal, Mathf.Clamp01(weight)); break; // multiply
            default: acc = acc + weight * signal; break;                   // weighted blend
        }
    }
}
