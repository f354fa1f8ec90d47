using UnityEngine;

/// <summary>
/// Brush-fill dirt, industrial grime: occluded spots and creases, optionally the model's base.
/// </summary>
public class DirtMaskGenerator : MaskGenerator
{
    public float dirtLevel = 0.5f;
    public float dirtContrast = 0.4f;
    public float occlusionWeight = 1f;
    public float occlusionStrength = 2f;
    public float creaseWeight = 0.6f;
    public float groundWeight = 0f;

    public override string DisplayName { get { return "Dirt"; } }

    public override bool NeedsOcclusion { get { return true; } }

    void Awake()
    {
        // Noise defaults differ per generator; these run when the component wakes, so they
        // override the base values.
        noiseAmount = 0.5f; noiseScale = 0.45f; noiseContrast = 1.8f;
    }

    public float Strength(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        float occ = MaskGenSignals.Occlusion(part, i, occlusionStrength, 1f);
        // Negative curvature counts as crease; with no curvature data only occlusion and ground
        // add.
        float crease = part.curvature != null ? Mathf.Clamp01(-part.curvature[i]) : 0f;
        float s = occlusionWeight * occ + creaseWeight * crease;
        if (groundWeight > 0f)
            s += groundWeight * (1f - MaskGenSignals.Position(part, i, cache, Vector3.up, 0f, 1f, true));
        return Mathf.Clamp01(s);
    }

    protected override float Raw(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        // Level inverted so a higher dirtLevel covers more of the model, like a fill value.
        float threshold = 1f - Mathf.Clamp01(dirtLevel);
        // Contrast 0 gives a ramp of half-width 0.5, contrast 1 a near-hard step of 0.02. Example:
        // level 0.5, contrast 0.4 gives 0.5 ± 0.308.
        float half = Mathf.Lerp(0.5f, 0.02f, Mathf.Clamp01(dirtContrast));
        return MaskGenMath.SmoothStep(threshold - half, threshold + half, Strength(part, i, cache));
    }
}
