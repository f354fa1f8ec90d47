/*
 * Scores each texel by how convex it is and lowers that score where occlusion is high. Thin convex
 * spots get extra wear. The score then goes through a fill-like ramp, so a higher wearLevel wears
 * more of the surface.
 */
using UnityEngine;

/// <summary>
/// Paint worn off the edges and prominences.
/// </summary>
public class EdgeWearMaskGenerator : MaskGenerator
{
    public float wearLevel = 0.5f;
    public float wearContrast = 0.5f;
    public float occlusionProtection = 0.5f;   // how much occlusion shields a convex spot
    public float thinBoost = 0.3f;             // extra wear where the shell is thin

    public override string DisplayName { get { return "Edge Wear"; } }

    public override bool NeedsOcclusion { get { return true; } }
    public override bool NeedsThickness { get { return true; } }

    void Awake()
    {
        noiseAmount = 0.45f; noiseScale = 0.55f; noiseContrast = 2f;
    }

    public float Strength(MaskGenInputs part, int i)
    {
        float convex = part.curvature != null ? Mathf.Clamp01(part.curvature[i]) : 0f;
        // Without occlusion data, ao counts as 1, so the shield is zero and no convex spot is
        // protected.
        float ao = part.ao != null ? part.ao[i] : 1f;
        float shield = Mathf.Clamp01(occlusionProtection) * (1f - ao);
        return convex * (1f - shield) + Mathf.Max(0f, thinBoost) * MaskGenSignals.Thin(part, i) * convex;
    }

    protected override float Raw(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        float threshold = 1f - Mathf.Clamp01(wearLevel);
        // Worked example: wearLevel 0.5 gives a threshold of 0.5, and wearContrast 0.5 gives half
        // = 0.26. Strengths from 0.24 to 0.76 then ramp from 0 to 1.
        float half = Mathf.Lerp(0.5f, 0.02f, Mathf.Clamp01(wearContrast));
        return MaskGenMath.SmoothStep(threshold - half, threshold + half, Strength(part, i));
    }
}
