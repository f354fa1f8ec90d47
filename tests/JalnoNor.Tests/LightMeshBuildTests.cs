using System.Diagnostics;
using System.IO;
using System.Reflection;
using JalnoNor.PBR;
using UnityEngine;
using Xunit;

public class LightMeshBuildTests
{
    [Fact]
    public void ALightMeshBuiltFromAnImageGetsItsHeightmapLayer()
    {
        // Joined as TestSceneSetup joins them: the relief builder loads its model through the app.
        var app = new GameObject("JalnoNorApp");
        var camera = new GameObject("Main Camera").AddComponent<OrbitCamera>();
        var appManager = app.AddComponent<AppManager>();
        appManager.orbitCamera = camera;
        appManager.modelImporter = app.AddComponent<ModelImporter>();
        appManager.paintEngine = app.AddComponent<PaintEngine>();
        appManager.textureExporter = app.AddComponent<TextureExporter>();
        var layers = app.AddComponent<LayerManager>();
        layers.Initialize(appManager.paintEngine);
        var relief = app.AddComponent<PhotoMeshBuilder>();
        relief.appManager = appManager;
        relief.paintEngine = appManager.paintEngine;
        relief.layerManager = layers;
        var lightMesh = app.AddComponent<GrayscaleHeightmapBuilder>();
        lightMesh.meshBuilder = relief;

        var image = new Texture2D(24, 16, TextureFormat.RGBA32, false);
        var px = new Color32[24 * 16];
        for (int i = 0; i < px.Length; i++) px[i] = new Color32((byte)(i % 24 * 10), 90, 40, 255);
        image.SetPixels32(px);
        image.Apply();
        string path = Path.Combine(Path.GetTempPath(), "lightmesh test.png");
        File.WriteAllBytes(path, image.EncodeToPNG());

        MethodInfo frame = typeof(PlayerLoopHost).GetMethod("RunFrame", BindingFlags.NonPublic | BindingFlags.Static);
        frame.Invoke(null, null);
        Assert.True(lightMesh.LoadImage(path));
        File.Delete(path);
        Assert.True(lightMesh.Build());
        // The paint system and the photo layer come some frames after the build.
        var clock = Stopwatch.StartNew();
        while (layers.FindLayerByName("Heightmap") < 0 && clock.Elapsed.TotalSeconds < 30) frame.Invoke(null, null);
        typeof(PlayerLoopHost).GetProperty("isRunning").SetValue(null, false);

        Assert.True(layers.FindLayerByName("Heightmap") >= 0);
        Object.DestroyImmediate(relief.GetLastRoot());
        Object.DestroyImmediate(camera.gameObject);
        Object.DestroyImmediate(app);
    }
}
