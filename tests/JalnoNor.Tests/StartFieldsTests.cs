using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using Xunit;

/// <summary>Jobs run through the objects the scene bootstrap builds and hands to each other.</summary>
public class StartFieldsTests : System.IDisposable
{
    static readonly MethodInfo frame = typeof(PlayerLoopHost).GetMethod("RunFrame", BindingFlags.NonPublic | BindingFlags.Static);

    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) frame.Invoke(null, null);
    }

    // The bootstrap on a fresh scene; its default sphere is loaded after these frames.
    PaintEngine Start()
    {
        Dispose();
        new GameObject("Scene").AddComponent<TestSceneSetup>();
        Frames(40);
        return Object.FindObjectOfType<PaintEngine>();
    }

    public void Dispose()
    {
        foreach (GameObject left in Object.FindObjectsOfType<GameObject>(true)) Object.DestroyImmediate(left);
    }

    [Fact]
    public void AMapBakedIntoTheCacheLetsTheMultiverseBrushPaintInMappedMode()
    {
        PaintEngine engine = Start();
        var brush = Object.FindObjectOfType<MultiverseBrushController>();
        PaintManager pm = engine.GetPaintManagerByIndex(0);
        Object.FindObjectOfType<LayerManager>().AddLayer();
        brush.SetSourceLayerIndex(0);
        Assert.True(Object.FindObjectOfType<MultiverseCorrBaker>().BakeAll(pm.ObjectForPainting));
        brush.mode = MultiverseBrushController.CorrespondenceMode.Mapped;
        brush.SetActive(true);
        typeof(PlayerLoopHost).GetProperty("isRunning").SetValue(null, false);

        Assert.NotNull(brush.CorrespondenceMapFor(pm));
        Assert.True(brush.CanPaintHere(pm));
    }

    [Fact]
    public void SandAllOnAFloorWithATowerFindsCornerPoints()
    {
        string model = Path.Combine(Path.GetTempPath(), "sand tower.obj");
        File.WriteAllText(model, "v -2 0 -2\nv 2 0 -2\nv 2 0 2\nv -2 0 2\n"
            + "v -.5 0 -.5\nv .5 0 -.5\nv .5 1.5 -.5\nv -.5 1.5 -.5\nv -.5 0 .5\nv .5 0 .5\nv .5 1.5 .5\nv -.5 1.5 .5\n"
            + "vt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nf 1/1 4/4 3/3 2/2\n"
            + "f 5/1 8/4 7/3 6/2\nf 9/1 10/2 11/3 12/4\nf 5/1 6/2 10/3 9/4\nf 8/1 12/4 11/3 7/2\nf 5/1 9/2 12/3 8/4\nf 6/1 7/4 11/3 10/2\n");
        Start();
        Object.FindObjectOfType<AppManager>().LoadModelFromPath(model);
        Frames(10);
        // The paint resolution the app asks for after a load.
        Button size = Object.FindObjectsOfType<UIDocument>().SelectMany(d => d.rootVisualElement.Query<Button>().ToList()).First(b => b.text == "512");
        using (var press = NavigationSubmitEvent.GetPooled()) { press.target = size; size.SendEvent(press); }
        Frames(20);
        var sand = Object.FindObjectOfType<SandstormTool>();
        sand.SetMode(SandstormTool.ModePile);
        sand.SandAll();
        typeof(PlayerLoopHost).GetProperty("isRunning").SetValue(null, false);
        File.Delete(model);

        Assert.True(sand.corners.seeds > 0, sand.lastStatus);
    }
}
