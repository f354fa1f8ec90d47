using UnityEngine;
using Xunit;

public class CraterToolTests
{
    [Fact]
    public void NewShapeLeavesTheLastCraterAloneWithLiveEditOff()
    {
        var go = new GameObject("crater tool test");
        var tool = go.AddComponent<CraterTool>();
        tool.settings = go.AddComponent<CraterSettings>();
        tool.settings.liveEdit = false;
        tool.hasLast = true;

        tool.NewShape();

        Assert.False(tool.liveQueued);
    }
}
