/*
 * Drives ToolsPanel's selection calls on one GameObject that carries the panel and every tool it
 * switches, then reads what each tool exposes: a controller's active flag, the selection tool's
 * effect on the paint blocker and orbit camera, and the display style of the snow and sandstorm
 * reticles. The panel's tool fields must be wired before the first selection call. Each test
 * destroys its object at the end, so no tool state carries into the next test.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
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
        // Circle Track holds a reference back to the panel, so it is wired before any SelectTool
        // call reaches it.
        panel.circleTrackTool.toolsPanel = panel;

        // SelectTool is the dock's own path (a click on a tool button).
        panel.SelectTool(ToolsPanel.ToolDecimate);
        Assert.True(panel.decimateTool.active);

        panel.SelectTool(ToolsPanel.ToolCircleTrack);
        // One SelectTool call must both turn the previous controller off and the new one on.
        Assert.False(panel.decimateTool.active);
        Assert.True(panel.circleTrackTool.active);

        // Circle Track goes off inside the switch, so its own fall-back to the brush stays out of it.
        panel.SelectTool(ToolsPanel.ToolBrush);
        Assert.False(panel.circleTrackTool.active);
        // The panel's current tool must end on the brush, not on whatever Circle Track's own
        // switch-off might pick.
        Assert.Equal(ToolsPanel.ToolBrush, panel.CurrentTool);
        Object.DestroyImmediate(go);
    }

    [Fact]
    public void PickingAToolOtherThanASelectToolSwitchesTheSelectionToolOff()
    {
        var go = new GameObject("selection switching test");
        ToolsPanel panel = go.AddComponent<ToolsPanel>();
        // The chained assignment sets the panel's field and keeps a local handle for the asserts
        // below.
        SelectionTool select = panel.selectionTool = go.AddComponent<SelectionTool>();
        select.paintInputBlocker = go.AddComponent<PaintInputBlocker>();
        select.orbitCamera = go.AddComponent<OrbitCamera>();

        // SelectSelection is its own entry point, separate from SelectTool, and it is the one that
        // turns the selection tool on.
        panel.SelectSelection();
        // While selecting, the paint blocker is told a selection is in progress and plain
        // left-drag stops rotating the camera.
        Assert.True(select.paintInputBlocker.selectionToolActive);
        Assert.True(select.orbitCamera.suppressPlainLeftRotate);

        // Brush leaves the left button to the camera again.
        panel.SelectTool(ToolsPanel.ToolBrush);
        Assert.False(select.toolActive);
        Assert.False(select.paintInputBlocker.selectionToolActive);
        Assert.False(select.orbitCamera.suppressPlainLeftRotate);
        Object.DestroyImmediate(go);
    }

    [Fact]
    public void PickingSnowThenSandstormMovesTheReticleToThatTool()
    {
        var go = new GameObject("reticle test");
        var doc = go.AddComponent<UIDocument>();
        // Makes sure a mouse device is current before the reticles are set up and updated.
        if (Mouse.current == null) new Mouse().MakeCurrent();
        ToolsPanel panel = go.AddComponent<ToolsPanel>();
        panel.snowTool = go.AddComponent<SnowTool>();
        panel.sandstormTool = go.AddComponent<SandstormTool>();
        var snowReticle = go.AddComponent<SnowCursorOverlay>();
        snowReticle.snowTool = panel.snowTool;
        snowReticle.Initialize(doc);
        var sandReticle = go.AddComponent<SandstormCursorOverlay>();
        sandReticle.sandTool = panel.sandstormTool;
        sandReticle.Initialize(doc);
        // Each reticle is one element at the document's root, in the order they were made.
        VisualElement snowRing = doc.rootVisualElement[0], sandRing = doc.rootVisualElement[1];
        // Update is a non-public instance method that nothing calls in this test, so reflection
        // runs it once per simulated frame.
        BindingFlags own = BindingFlags.NonPublic | BindingFlags.Instance;
        System.Action frame = () =>
        {
            typeof(SnowCursorOverlay).GetMethod("Update", own).Invoke(snowReticle, null);
            typeof(SandstormCursorOverlay).GetMethod("Update", own).Invoke(sandReticle, null);
        };

        panel.SelectTool(ToolsPanel.ToolSnow);
        frame();
        // After Snow is picked and a frame has run, only the snow reticle is shown.
        Assert.Equal(DisplayStyle.Flex, snowRing.style.display.value);
        Assert.Equal(DisplayStyle.None, sandRing.style.display.value);

        panel.SelectTool(ToolsPanel.ToolSandstorm);
        frame();
        Assert.Equal(DisplayStyle.None, snowRing.style.display.value);
        Assert.Equal(DisplayStyle.Flex, sandRing.style.display.value);
        Object.DestroyImmediate(go);
    }
}
