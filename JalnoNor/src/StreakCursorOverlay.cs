using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Reticle for the Streak brush: a ring of the brush radius at the surface under the pointer.</summary>
public class StreakCursorOverlay : BrushRingCursorOverlay
{
    public StreakBrushController tool;

    protected override string RingName { get { return "streak-cursor"; } }

    protected override bool ToolArmed()
    {
        if (tool == null) tool = FindObjectOfType<StreakBrushController>(true);
        return tool != null && tool.streakActive && (tool.paintInputBlocker == null || !tool.paintInputBlocker.ToolsDormant);
    }

    protected override UIDocument ToolDocument { get { return tool.uiDocument; } }
    protected override Camera ToolCamera { get { return tool.viewCamera; } }
    protected override float BrushRadius { get { return tool.brushSettings != null ? tool.brushSettings.radius : 0.25f; } }
}
