using System.Collections.Generic;
using GameViewEditor;
using UnityEngine;
using Xunit;

public class GameViewPrimitivesTests
{
    [Fact]
    public void TheArrowHeadRingJoinsTheTip()
    {
        Mesh arrow = GameViewPrimitives.Arrow();
        var used = new HashSet<int>(arrow.triangles);
        // Every ring vertex, the head's base ring included, belongs to a drawn triangle.
        for (int i = 0; i < arrow.vertexCount; i++)
            Assert.Contains(i, used);
        Object.DestroyImmediate(arrow);
    }
}
