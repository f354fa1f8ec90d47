using UnityEngine;

// A mask of the creases, read from the cache's ambient occlusion data.
public class OcclusionMaskGenerator : MaskGenerator
{
    public float strength = 1.5f;
    public float contrast = 1f;

    public override string DisplayName { get { return "Occlusion"; } }
    public override bool NeedsOcclusion { get { return true; } }

    protected override float Raw(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        // NeedsOcclusion is true, so part.ao is filled when Raw runs; without it the mask would be
        // all 0.
        return MaskGenSignals.Occlusion(part, i, strength, contrast);
    }
}
