/*
 * Checks that attaching the paint engine to a model, with a paint resolution override set, leaves
 * the RenderTexture the caller had active.
 */
using UnityEngine;
using Xunit;

public class CanvasResizeTests
{
    [Fact]
    public void AttachingWithAPaintSizeLeavesTheCallersRenderTargetActive()
    {
        PaintEngine engine = new GameObject("engine").AddComponent<PaintEngine>();
        engine.paintResolutionOverride = 32;
        GameObject model = new GameObject("model");
        Mesh mesh = new Mesh();
        mesh.vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0) };
        mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1) };
        // The indices 0, 2, 1 make one triangle over the three UV corners.
        mesh.triangles = new[] { 0, 2, 1 };
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        Material material = new Material(Shader.Find("Standard"));
        material.mainTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        model.AddComponent<MeshRenderer>().sharedMaterial = material;
        RenderTexture mine = new RenderTexture(8, 8, 0);
        // The caller's own small target is made active before the call. The test then resets
        // RenderTexture.active to null so later tests start with none.
        RenderTexture.active = mine;

        engine.AttachToModel(model);

        Assert.Same(mine, RenderTexture.active);
        RenderTexture.active = null;
    }
}
