using UnityEngine;

/// <summary>
/// Where the model points along a picked direction.
/// </summary>
public class DirectionMaskGenerator : MaskGenerator
{
    public Vector3 direction = Vector3.up;
    public float angle = 35f;
    public float softness = 25f;

    public override string DisplayName { get { return "Direction"; } }

    protected override float Raw(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        // The angle and softness are passed through in the units the signal expects, 35 and 25 by
        // default.
        return MaskGenSignals.Direction(part, i, direction, angle, softness);
    }
}
