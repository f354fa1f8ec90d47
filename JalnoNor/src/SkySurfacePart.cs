using UnityEngine;

/// <summary>
/// Marks the sky sphere's painted surface, so tools that work on the model (bevel, plain
/// strokes and fills across channels) leave the sky alone.
/// </summary>
public class SkySurfacePart : MonoBehaviour
{
    public static bool IsSkySurface(XDPaint.PaintManager pm)
    {
        return pm != null && pm.ObjectForPainting != null && pm.ObjectForPainting.GetComponent<SkySurfacePart>() != null;
    }
}
