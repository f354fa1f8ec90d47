using UnityEngine;

// A plain noise mask over the whole surface.
public class NoiseMaskGenerator : MaskGenerator
{
    public float scale = 0.4f;
    public float contrast = 1.5f;
    public float seed;

    public override string DisplayName { get { return "Noise"; } }

    protected override float Raw(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        // Raw takes these separate fields; the shared noise post fields are applied on top of
        // them.
        return MaskGenSignals.Noise(part, i, scale, contrast, seed);
    }
}
