using UnityEngine;
using Xunit;

public class CraterStampTests
{
    [Fact]
    public void TheEjectaToneReachesPastTheEjectaReach()
    {
        var go = new GameObject("crater stamp test");
        var field = go.AddComponent<TerrainBuilderField>();
        field.w = 201; field.h = 201;
        field.sizeX = 2f; field.sizeY = 2f;
        field.height = new float[field.w * field.h];
        var surface = new CraterSurface(field, null);
        var c = new CraterParams { radius = 0.1f, rimIrregular = 0f };

        CraterStamp.Stamp(surface, c, 1f, 1f);

        // 3.3 radii out: past the ejecta reach of 3 but inside the 1.2 times reach the fresh tone
        // is written to.
        Assert.True(surface.tone[100 * field.w + 133] > 0f);
    }
}
