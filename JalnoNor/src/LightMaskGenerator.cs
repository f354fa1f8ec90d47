/*
 * Maps each texel to how lit it is from fromDirection, passing the wrap and occlusion-influence
 * settings to the shared light signal. It requests occlusion data before running.
 */
using UnityEngine;

/// <summary>
/// Direct light vs shadow from a direction.
/// </summary>
public class LightMaskGenerator : MaskGenerator
{
    public Vector3 fromDirection = new Vector3(0.3f, 1f, 0.2f);
    public float wrap = 0.2f;
    public float occlusionInfluence = 0.6f;

    public override string DisplayName { get { return "Light"; } }

    public override bool NeedsOcclusion { get { return true; } }

    protected override float Raw(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        return MaskGenSignals.Light(part, i, fromDirection, wrap, occlusionInfluence);
    }
}
