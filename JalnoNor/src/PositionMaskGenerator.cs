using UnityEngine;

// A band across the figure. worldSpace measures against the character's own bounds, feet to
// head, so head, neck and torso positionals all read "top 30%" the same way; otherwise each
// prop is measured against its own local bounds.
public class PositionMaskGenerator : MaskGenerator
{
    public Vector3 axis = Vector3.up;
    public float start;
    public float end = 1f;
    /// <summary>
    /// On by default, so every part is measured against the shared character bounds. Parts with no
    /// xform always are.
    /// </summary>
    public bool worldSpace = true;

    public override string DisplayName { get { return "Position"; } }

    protected override float Raw(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        return MaskGenSignals.Position(part, i, cache, axis, start, end, worldSpace);
    }
}
