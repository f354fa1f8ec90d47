using UnityEngine;

/// Adapter for mecha lines.
/// Shares the ribbon path storage but opens items in the mecha line tool.
public class MechaLinePointerAdapter : RibbonPathPointerAdapter
{
    public MechaLineTool mechaLineTool;

    public override void OpenInTool(object o)
    {
        if (mechaLineTool == null || toolsPanel == null) return;
        RibbonPathData d = o as RibbonPathData;
        bool member = d != null && Contains(d);
        // The ribbon tool's selection is set and its placing state reset before the mecha line
        // tool opens on the same item.
        if (member && tool != null) { tool.selected = d; tool.selectedDot = -1; tool.placing = false; }
        // Reselecting the current tool is skipped; it is only reactivated if inactive.
        if (toolsPanel.CurrentTool != "mechaline") toolsPanel.SelectMechaLine();
        else if (!mechaLineTool.active) mechaLineTool.SetActive(true);
        if (member) mechaLineTool.SetTarget(d, true);
    }

    public override object ToolSelection() => mechaLineTool != null ? (object)mechaLineTool.target : null;
}
