/*
 * Checks that loading an albedo file also finds the normal and roughness files that share its name
 * stem, and adds each as a new layer in its matching channel. Three solid 16 by 16 PNGs are
 * written to a fresh temp folder. The engine, layer manager, channel layer manager and loader are
 * wired on one GameObject, and a one-quad model is attached. The albedo path is then loaded, and
 * the newest layer of each channel is read back by name.
 */
using System.IO;
using JalnoNor.PBR;
using UnityEngine;
using Xunit;

public class PbrSetLoadingTests
{
    [Fact]
    public void LoadPbrSetPutsTheNormalAndRoughnessMapsBesideTheAlbedoIntoTheirChannels()
    {
        string dir = Path.Combine(Path.GetTempPath(), "jalnonor-pbr-set-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        WritePng(Path.Combine(dir, "wood_albedo.png"), new Color32(150, 90, 40, 255));
        WritePng(Path.Combine(dir, "wood_normal.png"), new Color32(128, 128, 255, 255));
        WritePng(Path.Combine(dir, "wood_roughness.png"), new Color32(200, 200, 200, 255));

        GameObject app = new GameObject("app");
        PaintEngine engine = app.AddComponent<PaintEngine>();
        LayerManager layers = app.AddComponent<LayerManager>();
        // The layer manager is initialised with the engine before the channel manager and the
        // loader are given references to it.
        layers.Initialize(engine);
        ChannelLayerManager channels = app.AddComponent<ChannelLayerManager>();
        channels.paintEngine = engine;
        channels.layerManager = layers;
        ChannelMapSetLoader loader = app.AddComponent<ChannelMapSetLoader>();
        loader.layerManager = layers;
        loader.channelLayers = channels;
        // Without an attached model there would be nothing for LoadSet to add layers to.
        engine.AttachToModel(Quad());

        // No normal or roughness channel exists yet: loading the set has to make them.

        Assert.Equal(3, loader.LoadSet(Path.Combine(dir, "wood_albedo.png")));
        // Count minus one addresses the newest layer in the channel, which must carry the file's
        // stem as its name.
        Assert.Equal("wood_normal", channels.GetLayerName(0, PaintChannel.Normal, channels.GetLayerCount(0, PaintChannel.Normal) - 1));
        Assert.Equal("wood_roughness", channels.GetLayerName(0, PaintChannel.Rough, channels.GetLayerCount(0, PaintChannel.Rough) - 1));
    }

    /// <summary>
    /// Builds a model root with one child part: a unit quad in the XY plane made of triangles (0,
    /// 2, 1) and (0, 3, 2), with UVs matching its corners, and a Standard material with a 64 by 64
    /// main texture.
    /// </summary>
    static GameObject Quad()
    {
        GameObject model = new GameObject("model");
        GameObject part = new GameObject("quad");
        part.transform.SetParent(model.transform, false);
        Mesh mesh = new Mesh();
        mesh.vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 0) };
        mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        Material material = new Material(Shader.Find("Standard"));
        material.mainTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        part.AddComponent<MeshRenderer>().sharedMaterial = material;
        return model;
    }

    /// <summary>
    /// Writes a 16 by 16 PNG with every one of the 256 pixels set to the one colour.
    /// </summary>
    static void WritePng(string path, Color32 colour)
    {
        Texture2D tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        Color32[] px = new Color32[16 * 16];
        for (int i = 0; i < px.Length; i++) px[i] = colour;
        tex.SetPixels32(px);
        tex.Apply();
        File.WriteAllBytes(path, tex.EncodeToPNG());
    }
}
