/*
 * Builds a one-part paint scene whose base layer is a white texture and adds a Multiply layer at
 * half opacity. It reads the merged image back from the clipboard, then repeats with that layer
 * hidden.
 */
using UnityEngine;
using XDPaint;
using XDPaint.Core;
using Xunit;

public class LayerCompositeTests
{
    [Fact]
    public void CopyMergedLaysEachLayerOverTheOneBelowWithItsModeAndOpacity()
    {
        var engine = new GameObject("engine").AddComponent<PaintEngine>();
        var layers = engine.gameObject.AddComponent<LayerManager>();
        layers.paintEngine = engine;
        var copy = engine.gameObject.AddComponent<CopyImageController>();
        copy.paintEngine = engine;
        copy.layerManager = layers;

        // A part whose source texture is plain white becomes the base layer.
        var white = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        var pixels = new Color32[64];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, 255);
        white.SetPixels32(pixels);
        white.Apply();
        var material = new Material(Shader.Find("Standard"));
        material.SetTexture("_MainTex", white);
        var part = new GameObject("part");
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        part.AddComponent<MeshRenderer>().sharedMaterial = material;
        var pm = part.AddComponent<PaintManager>();
        pm.Material.SourceMaterial = material;
        pm.Init();
        engine.activePaintManagers.Add(pm);

        // The added layer takes index 1, above the base layer at 0, and the calls below address it
        // by that index.
        layers.AddLayer();
        layers.FillLayer(1, new Color(0.2f, 1f, 0.6f), null, 1f);
        layers.SetLayerBlendingMode(1, BlendingMode.Multiply);
        layers.SetLayerOpacity(1, 0.5f);

        Assert.True(copy.CopyResultToClipboard(0));
        Texture2D got;
        Assert.True(CWClipboardBridge.TryGetImageTexture(out got));
        // White times the fill, laid over white at half strength.
        Color32 px = got.GetPixels32()[27];
        // Red is 0.5 × 1 + 0.5 × 0.2 = 0.6, about 153; blue is 0.5 + 0.5 × 0.6 = 0.8, about 204;
        // green stays 1. The ranges allow for rounding.
        Assert.InRange(px.r, 152, 154);
        Assert.Equal(255, px.g);
        Assert.InRange(px.b, 203, 205);
        Assert.Equal(255, px.a);

        // A hidden layer leaves the base as it was.
        layers.ToggleVisibility(1);
        Assert.True(copy.CopyResultToClipboard(0));
        Assert.True(CWClipboardBridge.TryGetImageTexture(out got));
        Assert.Equal(new Color32(255, 255, 255, 255), got.GetPixels32()[27]);
    }
}
