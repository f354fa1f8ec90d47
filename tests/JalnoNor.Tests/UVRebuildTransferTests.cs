using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class UVRebuildTransferTests
{
    [Fact]
    public void RebuildUVsFromTheStartCarriesThePaintIntoAUVTransferLayer()
    {
        // The program's start as the player makes it (no outside host asked); with no model named
        // it paints the test sphere.
        UserPreferences.SaveUpdateCheckOnStartup(false);
        UserPreferences.SaveOnlineMaterialsEnabled(false);
        var before = new HashSet<GameObject>(Object.FindObjectsOfType<GameObject>(true));
        new GameObject("Scene").AddComponent<TestSceneSetup>();
        MethodInfo frame = typeof(PlayerLoopHost).GetMethod("RunFrame", BindingFlags.NonPublic | BindingFlags.Static);
        var clock = Stopwatch.StartNew();
        LayerManager layers = null;
        while ((layers == null || !layers.HasLayers()) && clock.Elapsed.TotalSeconds < 60)
        {
            frame.Invoke(null, null);
            layers = GameObject.Find("JalnoNorApp")?.GetComponentInChildren<LayerManager>();
        }
        GameObject ui = GameObject.Find("PaintToolUI");
        var stripes = new Texture2D(64, 32);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 64; x++) stripes.SetPixel(x, y, (x / 8) % 2 == 0 ? Color.red : Color.blue);
        string png = Path.Combine(Path.GetTempPath(), "uv rebuild stripes.png");
        File.WriteAllBytes(png, stripes.EncodeToPNG());
        ui.GetComponentInChildren<LayersPanel>().ImportImageIntoLayerFromPath(1, png);

        // Rebuild UVs with the structure kept, then Continue in its modal.
        var unwrap = ui.GetComponentInChildren<UVUnwrapController>();
        var stages = new List<string>();
        unwrap.onFlowStage += stages.Add;
        unwrap.BeginFlow();
        unwrap.keepStructureToggle.value = true;
        var modal = (VisualElement)typeof(UVUnwrapController).GetField("confirmOverlay", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(unwrap);
        Button go = modal.Query<Button>().ToList().Find(b => b.text == "Continue");
        using (var press = NavigationSubmitEvent.GetPooled()) { press.target = go; go.SendEvent(press); }
        clock.Restart();
        while (!stages.Contains("done") && clock.Elapsed.TotalSeconds < 20) frame.Invoke(null, null);
        typeof(PlayerLoopHost).GetProperty("isRunning").SetValue(null, false);

        // The transfer waits for the baker's layer manager, which the start hands it.
        Assert.Contains("transfer", stages);
        Assert.Equal(3, layers.GetLayerCount());
        Assert.Equal("UV Transfer", layers.GetLayerName(2));
        foreach (var o in Object.FindObjectsOfType<GameObject>(true))
            if (o != null && o.transform.parent == null && !before.Contains(o)) Object.DestroyImmediate(o);
    }
}
