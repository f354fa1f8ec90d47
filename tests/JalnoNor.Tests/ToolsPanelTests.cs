/*
 * Checks that the bucket and region fill never stay on together: choosing the bucket after region
 * fill must leave the region fill controller inactive.
 */
using UnityEngine;
using Xunit;

public class ToolsPanelTests
{
    [Fact]
    public void PickingTheBucketSwitchesRegionFillOff()
    {
        var go = new GameObject("bucket after region fill test");
        ToolsPanel panel = go.AddComponent<ToolsPanel>();
        panel.regionFillTool = go.AddComponent<RegionFillController>();

        panel.SelectTool(ToolsPanel.ToolRegionFill);
        Assert.True(panel.regionFillTool.active);

        // Only one of the two fill tools answers a click.
        panel.SelectTool(ToolsPanel.ToolBucket);
        Assert.False(panel.regionFillTool.active);
        Object.DestroyImmediate(go);
    }
}
