using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Reticle for the Sanding brush: a ring of the brush radius at the surface under the pointer.</summary>
public class SandCursorOverlay : BrushRingCursorOverlay
{
    public SandingToolController tool;

    protected override string RingName { get { return "sand-cursor"; } }

    protected override bool ToolArmed()
    {
        if (tool == null) tool = FindObjectOfType<SandingToolController>(true);
        return tool != null && tool.sandingActive && (tool.paintInputBlocker == null || !tool.paintInputBlocker.ToolsDormant);
    }

    protected override UIDocument ToolDocument { get { return tool.uiDocument; } }
    protected override Camera ToolCamera { get { return tool.viewCamera; } }
    protected override float BrushRadius { get { return tool.brushSettings != null ? tool.brushSettings.radius : 0.25f; } }
}
