/*
 * Produces each texel's raw value by passing the part's thinness signal through a soft threshold
 * set by threshold and softness, and declares that thickness data is required.
 */
using UnityEngine;

// Thin surfaces get the mask, thick ones fall off.
public class ThicknessMaskGenerator : MaskGenerator
{
    public float threshold = 0.5f;
    public float softness = 0.35f;

    public override string DisplayName { get { return "Thin"; } }
    public override bool NeedsThickness { get { return true; } }

    protected override float Raw(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        return MaskGenMath.Threshold(MaskGenSignals.Thin(part, i), threshold, softness);
    }
}
