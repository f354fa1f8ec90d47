using UnityEngine;
using Xunit;

public class UVChannelSwapTests
{
    [Fact]
    public void ASavedSwapReplaysOnTheSameFileAndExportPutsTheFilesOrderBackOnce()
    {
        Vector2[] file0 = { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1) };
        Vector2[] file1 = { new Vector2(0.5f, 0.5f), new Vector2(0.75f, 0.5f), new Vector2(0.5f, 0.75f) };
        var model = new GameObject("model");
        var part = new GameObject("Box");
        part.transform.SetParent(model.transform);
        var mesh = new Mesh { vertices = new Vector3[3], uv = file0, uv2 = file1, triangles = new[] { 0, 1, 2 } };
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        var swapper = new GameObject("swapper").AddComponent<UVChannelSwapper>();

        // The project's record names the file with other separators and case: it still replays.
        swapper.pendingSwaps = "Box|1";
        swapper.pendingForPath = "C:\\Models\\box.glb";
        swapper.HandleModelLoaded(model, "c:/models/BOX.glb");
        Assert.Equal(file1, mesh.uv);
        Assert.Equal(file0, mesh.uv2);

        Assert.Equal(1, swapper.RestoreOriginalOrderForExport(model));
        Assert.Equal(file0, mesh.uv);
        // A second restore before the reapply leaves the file's order alone.
        Assert.Equal(0, swapper.RestoreOriginalOrderForExport(model));
        swapper.ReapplyAfterExport(model);
        Assert.Equal(file1, mesh.uv);

        // The pending record was used up, so another load of the model replays nothing.
        swapper.HandleModelLoaded(model, "c:/models/other.glb");
        Assert.Empty(swapper.swapRecord);
        Assert.Equal(file1, mesh.uv);
    }
}
