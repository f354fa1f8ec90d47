using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// Bump erase by flattening: with it on, erasing while the Bump tool is active paints the bump
/// channel back to flat (mid-gray height, straight-up normal) instead of carving the other way.
/// </summary>
public class BumpEraseFlatten : MonoBehaviour
{
    public BumpToolController bumpTool;
    public bool flattenOnErase = true;

    public bool ShouldFlatten()
    {
        if (bumpTool == null) bumpTool = FindObjectOfType<BumpToolController>(true);
        return flattenOnErase && bumpTool != null && bumpTool.IsActive;
    }

    public Color FlatColorFor(PaintChannel ch)
    {
        return PaintEngine.GetChannelNeutralColor(ch);
    }
}
