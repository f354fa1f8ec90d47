using UnityEngine;

// Value is 1 on the UV shell boundary and fades inward. Distance is computed in texture pixels,
// then divided by the configured pixel range.
public class UVBorderDistanceMaskGenerator : MaskGenerator
{
    public float distance = 0.03f;
    public float falloff = 1.0f;
    public float[] lastDistance;

    public override string DisplayName { get { return "UV Border Distance"; } }

    protected override void BeginPart(MaskGenInputs part, MaskGenInputCache cache)
    {
        // Distances are rebuilt once per part and read per texel in Raw; Raw depends on this
        // running first.
        lastDistance = MaskGenUvDistance.Build(part.mapped, part.resolution, out _, out _);
    }

    protected override float Raw(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        float px = lastDistance[i];
        // MaxValue marks texels with no reachable border, which get no mask.
        if (px == float.MaxValue) { return 0; }
        // Range in pixels, at least 1. At resolution 1024 and distance 0.03 it is 30.72, so a
        // texel 1 px from the border gives 1 and one 31.72 px away gives 0.
        float unit = Mathf.Max(1f, distance * part.resolution);
        float v = 1f - Mathf.Clamp01((px - 1f) / unit);
        // Exponent 1 skips Pow; other values are floored at 0.01.
        return falloff != 1f ? Mathf.Pow(v, Mathf.Max(0.01f, falloff)) : v;
    }
}
