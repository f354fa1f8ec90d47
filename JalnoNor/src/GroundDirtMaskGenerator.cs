using UnityEngine;

/// <summary>
/// Dirt near the model's base, heavier in occluded spots and on undersides.
/// </summary>
public class GroundDirtMaskGenerator : MaskGenerator
{
    public float height = 0.4f;       // how far up from the lowest point soil reaches
    public float dirtLevel = 0.6f;
    public float dirtContrast = 0.3f;
    public float occlusionBoost = 0.5f; // settled spots read dirtier

    public override string DisplayName { get { return "Ground Dirt"; } }

    public override bool NeedsOcclusion { get { return true; } }

    void Awake()
    {
        noiseAmount = 0.55f; noiseScale = 0.5f; noiseContrast = 1.8f;
    }

    public float Strength(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        // The height band is at least 0.01, so a zero height still gives a thin band.
        float baseHeight = Mathf.Max(0.01f, height);
        float belowBase = 1f - MaskGenSignals.Position(part, i, cache, Vector3.up, 0f, baseHeight, true);
        float ao = MaskGenSignals.Occlusion(part, i, 2f, 1f);
        // Maps normal y from -1..1 to 1..0: straight down gives 1, sideways 0.5.
        float underside = Mathf.Clamp01(0.5f - 0.5f * part.worldNormal[i].y); // down-facing
        // The 0.75 scale keeps a plain base below full strength unless occlusion or underside push
        // it up. Example: base 1, ao 1, underside 0 gives 1.5 * 0.75, clamped to 1.
        return Mathf.Clamp01(belowBase * (1f + occlusionBoost * ao + undersideBoost * underside) * 0.75f);
    }
    public float undersideBoost = 0.25f;

    protected override float Raw(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        float threshold = 1f - Mathf.Clamp01(dirtLevel);
        float half = Mathf.Lerp(0.5f, 0.02f, Mathf.Clamp01(dirtContrast));
        return MaskGenMath.SmoothStep(threshold - half, threshold + half, Strength(part, i, cache));
    }
}
