/*
 * Builds a per-texel mask from the part's curvature. mode picks the convex signal, the concave
 * signal, or the larger of the two, and all three share one threshold and softness.
 */
using UnityEngine;

/// <summary>
/// Convex or concave curvature of the surface picked as a mask.
/// </summary>
public class CurvatureMaskGenerator : MaskGenerator
{
    /// <summary>
    /// Any value other than 1 or 2 counts as convex, both in DisplayName and in Raw.
    /// </summary>
    public int mode;             // 0 convex, 1 concave, 2 both
    public float threshold = 0.3f;
    public float softness = 0.25f;

    public override string DisplayName
    {
        get { return mode == 1 ? "Concave" : mode == 2 ? "Curvature" : "Convex"; }
    }

    protected override float Raw(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        switch (mode)
        {
            case 1:  return MaskGenSignals.Concave(part, i, threshold, softness);
            case 2:  return Mathf.Max(MaskGenSignals.Convex(part, i, threshold, softness),
                                      MaskGenSignals.Concave(part, i, threshold, softness));
            default: return MaskGenSignals.Convex(part, i, threshold, softness);
        }
    }
}
