using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Reticle for the Dirt brush: a ring of the brush radius at the surface under the pointer.</summary>
public class DirtCursorOverlay : BrushRingCursorOverlay
{
    public DirtToolController dirtTool;

    protected override string RingName { get { return "dirt-cursor"; } }

    protected override bool ToolArmed()
    {
        if (dirtTool == null) dirtTool = FindObjectOfType<DirtToolController>(true);
        return dirtTool != null && dirtTool.dirtActive && (dirtTool.paintInputBlocker == null || !dirtTool.paintInputBlocker.ToolsDormant);
    }

    protected override UIDocument ToolDocument { get { return dirtTool.uiDocument; } }
    protected override Camera ToolCamera { get { return dirtTool.viewCamera; } }
    protected override float BrushRadius { get { return dirtTool.brushSettings != null ? dirtTool.brushSettings.radius : 0.25f; } }
}
