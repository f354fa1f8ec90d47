using UnityEngine;
using Xunit;

public class ToolSwitchingTests
{
    [Fact]
    public void PickingAToolSwitchesItsControllerOnAndThePreviousOneOff()
    {
        var go = new GameObject("tool switching test");
        ToolsPanel panel = go.AddComponent<ToolsPanel>();
        panel.decimateTool = go.AddComponent<DecimateBrushTool>();
        panel.circleTrackTool = go.AddComponent<CircleTrackTool>();
        panel.circleTrackTool.toolsPanel = panel;

        // SelectTool is the dock's own path (a click on a tool button).
        panel.SelectTool(ToolsPanel.ToolDecimate);
        Assert.True(panel.decimateTool.active);

        panel.SelectTool(ToolsPanel.ToolCircleTrack);
        Assert.False(panel.decimateTool.active);
        Assert.True(panel.circleTrackTool.active);

        // Circle Track goes off inside the switch, so its own fall-back to the brush stays out of it.
        panel.SelectTool(ToolsPanel.ToolBrush);
        Assert.False(panel.circleTrackTool.active);
        Assert.Equal(ToolsPanel.ToolBrush, panel.CurrentTool);
        Object.DestroyImmediate(go);
    }

    [Fact]
    public void PickingAToolOtherThanASelectToolSwitchesTheSelectionToolOff()
    {
        var go = new GameObject("selection switching test");
        ToolsPanel panel = go.AddComponent<ToolsPanel>();
        SelectionTool select = panel.selectionTool = go.AddComponent<SelectionTool>();
        select.paintInputBlocker = go.AddComponent<PaintInputBlocker>();
        select.orbitCamera = go.AddComponent<OrbitCamera>();

        panel.SelectSelection();
        Assert.True(select.paintInputBlocker.selectionToolActive);
        Assert.True(select.orbitCamera.suppressPlainLeftRotate);

        // Brush leaves the left button to the camera again.
        panel.SelectTool(ToolsPanel.ToolBrush);
        Assert.False(select.toolActive);
        Assert.False(select.paintInputBlocker.selectionToolActive);
        Assert.False(select.orbitCamera.suppressPlainLeftRotate);
        Object.DestroyImmediate(go);
    }
}
