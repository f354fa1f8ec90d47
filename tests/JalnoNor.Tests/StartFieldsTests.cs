/*
 * Runs the app's scene bootstrap inside the test process and drives the objects it builds. Start
 * clears the scene, adds TestSceneSetup to a fresh GameObject and pumps the player loop by
 * invoking PlayerLoopHost's private static RunFrame through reflection. After that, each test
 * finds the components it needs with FindObjectOfType. Start calls Dispose first, and xUnit calls
 * Dispose after each test, so every test begins from an empty scene. Tests that run the loop set
 * PlayerLoopHost.isRunning to false before they assert, and they delete the temporary files they
 * wrote.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using TriLibCore;
using TriLibCore.Fbx;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using Xunit;

/// <summary>Jobs run through the objects the scene bootstrap builds and hands to each other.</summary>
public class StartFieldsTests : System.IDisposable
{
    /// <summary>
    /// Looked up once for the whole class; if the method is not found this is null and the first
    /// Frames call throws.
    /// </summary>
    static readonly MethodInfo frame = typeof(PlayerLoopHost).GetMethod("RunFrame", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// Advances n frames synchronously on the calling thread; an n of zero or less runs none.
    /// </summary>
    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) frame.Invoke(null, null);
    }

    // The bootstrap on a fresh scene, asking no outside host; its default sphere is loaded after these frames.
    PaintEngine Start()
    {
        // Clearing first keeps FindObjectOfType from returning leftovers of an earlier bootstrap
        // instead of the ones built below.
        Dispose();
        // Both preferences are saved before TestSceneSetup exists, so the bootstrap's startup
        // already reads them as off.
        UserPreferences.SaveUpdateCheckOnStartup(false);
        UserPreferences.SaveOnlineMaterialsEnabled(false);
        new GameObject("Scene").AddComponent<TestSceneSetup>();
        Frames(40);
        // Returns null if no PaintEngine exists after the frames, and tests that use the engine
        // then fail on a null reference.
        return Object.FindObjectOfType<PaintEngine>();
    }

    public void Dispose()
    {
        // The true argument includes inactive objects, so hidden panels and dialogs are removed as
        // well.
        foreach (GameObject left in Object.FindObjectsOfType<GameObject>(true)) Object.DestroyImmediate(left);
    }

    // Opens model as a dropped file is, which asks for the paint size, and answers 512 in the prompt.
    static void OpenAnswering512(string model)
    {
        var app = Object.FindObjectOfType<AppManager>();
        // Set before the load so that this one load asks for the paint size.
        app.askResolutionOnNextLoad = true;
        app.LoadModelFromPath(model);
        Frames(10);
        // The prompt's root is a private field, read through reflection after ten frames have let
        // the dialog appear.
        var prompt = (VisualElement)typeof(ResolutionChoiceDialogController).GetField("overlay", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Object.FindObjectOfType<ResolutionChoiceDialogController>());
        // Find returns null if no button is labelled exactly 512, and SendEvent then throws.
        Button size = prompt.Query<Button>().ToList().Find(b => b.text == "512");
        // A submit event on the button activates it as a keyboard or gamepad press would; the
        // using block returns the pooled event.
        using (var press = NavigationSubmitEvent.GetPooled()) { press.target = size; size.SendEvent(press); }
        Frames(20);
    }

    [Fact]
    public void AMapBakedIntoTheCacheLetsTheMultiverseBrushPaintInMappedMode()
    {
        PaintEngine engine = Start();
        var brush = Object.FindObjectOfType<MultiverseBrushController>();
        PaintManager pm = engine.GetPaintManagerByIndex(0);
        Object.FindObjectOfType<LayerManager>().AddLayer();
        brush.SetSourceLayerIndex(0);
        var baker = Object.FindObjectOfType<MultiverseCorrBaker>();
        // A successful bake stores a map in corrCache keyed by the paint manager.
        Assert.True(baker.BakeAll(pm.ObjectForPainting));
        var good = (Texture2D)baker.corrCache.GetOrNull(pm);
        // The pixels are copied now so the failed bake below can be checked for unchanged content,
        // not only for the same texture reference.
        Color[] goodPixels = good.GetPixels();
        // A reference far off the model is refused and leaves the good map as it was.
        var slab = new GameObject("Slab").AddComponent<MeshFilter>();
        // A single triangle about a hundred units along x, well away from the model.
        slab.sharedMesh = new Mesh { vertices = new[] { new Vector3(100, 0, 0), new Vector3(101, 0, 0), new Vector3(100, 1, 0) }, uv = new[] { Vector2.zero, Vector2.right, Vector2.up }, triangles = new[] { 0, 1, 2 } };
        Assert.False(baker.BakeAll(slab.gameObject));
        Assert.Same(good, baker.corrCache.GetOrNull(pm));
        Assert.Equal(goodPixels, good.GetPixels());
        brush.mode = MultiverseBrushController.CorrespondenceMode.Mapped;
        brush.SetActive(true);
        // Stops the loop so no further frames change the brush or cache before the checks.
        typeof(PlayerLoopHost).GetProperty("isRunning").SetValue(null, false);

        Assert.Same(good, brush.CorrespondenceMapFor(pm));
        Assert.True(brush.CanPaintHere(pm));
    }

    [Fact]
    public void SandAllOnAFloorWithATowerFindsCornerPoints()
    {
        string model = Path.Combine(Path.GetTempPath(), "sand tower.obj");
        // A 4 by 4 floor quad at y 0 and a 1 by 1.5 by 1 box standing on its centre, every face a
        // quad with the four shared texture coordinates.
        File.WriteAllText(model, "v -2 0 -2\nv 2 0 -2\nv 2 0 2\nv -2 0 2\n"
            + "v -.5 0 -.5\nv .5 0 -.5\nv .5 1.5 -.5\nv -.5 1.5 -.5\nv -.5 0 .5\nv .5 0 .5\nv .5 1.5 .5\nv -.5 1.5 .5\n"
            + "vt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nf 1/1 4/4 3/3 2/2\n"
            + "f 5/1 8/4 7/3 6/2\nf 9/1 10/2 11/3 12/4\nf 5/1 6/2 10/3 9/4\nf 8/1 12/4 11/3 7/2\nf 5/1 9/2 12/3 8/4\nf 6/1 7/4 11/3 10/2\n");
        Start();
        OpenAnswering512(model);
        var sand = Object.FindObjectOfType<SandstormTool>();
        sand.SetMode(SandstormTool.ModePile);
        sand.SandAll();
        typeof(PlayerLoopHost).GetProperty("isRunning").SetValue(null, false);
        File.Delete(model);

        // lastStatus is shown as the failure message when no seeds were found.
        Assert.True(sand.corners.seeds > 0, sand.lastStatus);
    }

    [Fact]
    public void EverySubmeshGetsThePaintSizeAnsweredAtTheStart()
    {
        string model = Path.Combine(Path.GetTempPath(), "two materials.obj"), mtl = Path.ChangeExtension(model, ".mtl");
        // The material file is written first so the model's mtllib line finds it; ChangeExtension
        // keeps the space in the name, matching that line.
        File.WriteAllText(mtl, "newmtl Red\nKd 1 0 0\nnewmtl Blue\nKd 0 0 1\n");
        // Two quads share the edge 2 to 3, one in each material, so the model loads as two
        // submeshes.
        File.WriteAllText(model, "mtllib two materials.mtl\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nv 2 0 0\nv 2 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\n"
            + "usemtl Red\nf 1/1 2/2 3/3 4/4\nusemtl Blue\nf 2/1 5/2 6/3 3/4\n");
        PaintEngine engine = Start();
        OpenAnswering512(model);
        typeof(PlayerLoopHost).GetProperty("isRunning").SetValue(null, false);
        File.Delete(model);
        File.Delete(mtl);

        // Each submesh's layers are made at the answered size, not only the first one's.
        Assert.Equal(new[] { "512x512", "512x512" }, engine.activePaintManagers.Select(pm => string.Join(" ", pm.LayersController.Layers.Select(l => l.RenderTexture.width + "x" + l.RenderTexture.height).Distinct())));
    }

    [Fact]
    public void FbxExportWritesBackTheSourceFilesTextureAndVideoNodes()
    {
        // An ASCII FBX: the model hangs from the root, the mesh and material from the model, the
        // two textures from the material's NormalMap and SpecularColor slots, and each video from
        // its texture.
        string source = Path.Combine(Path.GetTempPath(), "tex.fbx"), path = Path.Combine(Path.GetTempPath(), "tex painted.fbx");
        // A quad whose material takes a normal and a specular map, each texture with its video.
        File.WriteAllText(source, "Objects:  {\n"
            + "Geometry: 1, \"Geometry::Panel\", \"Mesh\" {\nVertices: *12 {\na: 0,0,0,1,0,0,1,1,0,0,1,0\n}\nPolygonVertexIndex: *4 {\na: 0,1,2,-4\n}\n}\n"
            + "Model: 2, \"Model::Panel\", \"Mesh\" {\n}\nMaterial: 3, \"Material::Hull\", \"\" {\n}\n"
            + "Texture: 4, \"Texture::HullNormal\", \"\" {\nFileName: \"hull_normal.png\"\n}\nTexture: 5, \"Texture::HullSpec\", \"\" {\nFileName: \"hull_spec.png\"\n}\n"
            + "Video: 6, \"Video::HullNormalClip\", \"Clip\" {\nRelativeFilename: \"hull_normal.png\"\n}\nVideo: 7, \"Video::HullSpecClip\", \"Clip\" {\nRelativeFilename: \"hull_spec.png\"\n}\n}\n"
            + "Connections:  {\nC: \"OO\",2,0\nC: \"OO\",1,2\nC: \"OO\",3,2\nC: \"OP\",4,3, \"NormalMap\"\nC: \"OP\",5,3, \"SpecularColor\"\nC: \"OO\",6,4\nC: \"OO\",7,5\n}\n");
        // The images the source names, beside it.
        string normal = Path.Combine(Path.GetTempPath(), "hull_normal.png"), spec = Path.Combine(Path.GetTempPath(), "hull_spec.png");
        // Blank 2 by 2 PNGs stand where the FileName entries point, beside the source.
        File.WriteAllBytes(normal, new Texture2D(2, 2).EncodeToPNG());
        File.WriteAllBytes(spec, new Texture2D(2, 2).EncodeToPNG());
        Start();
        var importer = Object.FindObjectOfType<ModelImporter>();
        importer.LoadModel(source);
        Object.FindObjectOfType<FbxSceneExporter>().ExportGameObject(importer.currentModel, path);
        typeof(PlayerLoopHost).GetProperty("isRunning").SetValue(null, false);
        // The exported file is reloaded through TriLib and its objects listed as kind and name in
        // file order.
        var names = ((FBXDocument)AssetLoader.LoadModelFromFile(path).RootModel).RawCapture.Objects.Select(o => o.Kind + "::" + o.Name).ToList();
        File.Delete(source);
        File.Delete(path);
        File.Delete(normal);
        File.Delete(spec);

        // The exporter writes the normal map itself; the specular texture and its video come only from the source file.
        Assert.Equal(new[] { "Texture::HullNormal", "Video::HullNormal", "Texture::HullSpec", "Video::HullSpecClip" }, names);
    }

    [Fact]
    public void AOneKilometreTerrainExportsAtOneMetreAUnit()
    {
        Start();
        var size = Object.FindObjectOfType<TerrainBuilderSize>();
        // Both sizes are set before NewTerrain so the new terrain is built at 1000 by 1000 metres.
        size.widthMeters = size.lengthMeters = 1000f;
        var terrain = Object.FindObjectOfType<TerrainBuilderTool>();
        Assert.True(terrain.NewTerrain(true));
        // The terrain attaches a few frames later.
        for (int i = 0; i < 300 && !terrain.terrainMesh.IsAttached(); i++) Frames(1);
        typeof(PlayerLoopHost).GetProperty("isRunning").SetValue(null, false);
        // WriteHeightmap leaves a text file next to the PNG with the same name and a .txt
        // extension, which is read here.
        string png = Path.Combine(Path.GetTempPath(), "terrain scale.png"), sidecar = Path.ChangeExtension(png, ".txt");
        Object.FindObjectOfType<TerrainBuilderExport>().WriteHeightmap(png);
        string text = File.ReadAllText(sidecar);
        File.Delete(png);
        File.Delete(sidecar);

        // The trailing newline makes the number end at 1000, so 10000 or 1000.5 would not match.
        Assert.Contains("terrain width (meters): 1000\n", text);
        Assert.Contains("terrain depth (meters): 1000\n", text);
    }

    [Fact]
    public void RebuildUVsCarriesThePaintIntoAUVTransferLayer()
    {
        Start();
        var layers = Object.FindObjectOfType<LayerManager>();
        var stripes = new Texture2D(64, 32);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 64; x++) stripes.SetPixel(x, y, (x / 8) % 2 == 0 ? Color.red : Color.blue);
        string png = Path.Combine(Path.GetTempPath(), "uv rebuild stripes.png");
        File.WriteAllBytes(png, stripes.EncodeToPNG());
        Object.FindObjectOfType<LayersPanel>().ImportImageIntoLayerFromPath(1, png);

        // Rebuild UVs with the structure kept, then Continue in its modal.
        var unwrap = Object.FindObjectOfType<UVUnwrapController>();
        var stages = new System.Collections.Generic.List<string>();
        // Each stage name the flow reports is recorded so the loop below can wait for done.
        unwrap.onFlowStage += stages.Add;
        unwrap.BeginFlow();
        // Set after BeginFlow, which brings up the modal holding the toggle.
        unwrap.keepStructureToggle.value = true;
        var modal = (VisualElement)typeof(UVUnwrapController).GetField("confirmOverlay", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(unwrap);
        Button go = modal.Query<Button>().ToList().Find(b => b.text == "Continue");
        using (var press = NavigationSubmitEvent.GetPooled()) { press.target = go; go.SendEvent(press); }
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!stages.Contains("done") && clock.Elapsed.TotalSeconds < 20) Frames(1);
        typeof(PlayerLoopHost).GetProperty("isRunning").SetValue(null, false);
        File.Delete(png);

        // The transfer waits for the baker's layer manager, which the start hands it.
        Assert.Contains("transfer", stages);
        // The transfer adds its layer as the third one, after the base layer and the imported
        // image at index 1.
        Assert.Equal("UV Transfer", layers.GetLayerName(2));
    }

    [Fact]
    public void ALightMeshBuiltFromAnImageGetsItsHeightmapLayer()
    {
        Start();
        var image = new Texture2D(24, 16, TextureFormat.RGBA32, false);
        // i % 24 is the column and i / 24 the row; red rises by 10 a column, reaching 230 at
        // column 23, so it stays within a byte.
        for (int i = 0; i < 24 * 16; i++) image.SetPixel(i % 24, i / 24, new Color32((byte)(i % 24 * 10), 90, 40, 255));
        string path = Path.Combine(Path.GetTempPath(), "lightmesh test.png");
        File.WriteAllBytes(path, image.EncodeToPNG());
        var lightMesh = Object.FindObjectOfType<JalnoNor.PBR.GrayscaleHeightmapBuilder>();
        Assert.True(lightMesh.LoadImage(path));
        // The file is gone before Build, so Build works from what LoadImage already read.
        File.Delete(path);
        Assert.True(lightMesh.Build());
        // The paint system and the photo layer come some frames after the build.
        var layers = Object.FindObjectOfType<LayerManager>();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (layers.FindLayerByName("Heightmap") < 0 && clock.Elapsed.TotalSeconds < 30) Frames(1);
        typeof(PlayerLoopHost).GetProperty("isRunning").SetValue(null, false);

        Assert.True(layers.FindLayerByName("Heightmap") >= 0);
    }

    [Fact]
    public void AMovedPaintLandsOnTheLayerItWasLiftedFromAfterTheUserSwitchesLayer()
    {
        PaintEngine engine = Start();
        var layers = Object.FindObjectOfType<LayerManager>();
        layers.AddLayer();
        layers.SetActiveLayer(0);
        // Layer 0 is filled solid red, so the lifted region has paint to carry.
        layers.FillLayer(0, Color.red, null, 1f);
        var mover = Object.FindObjectOfType<SelectionMover>();
        float x = Screen.width / 2f, y = Screen.height / 2f;
        // A 60 by 60 pixel square centred on the screen, given as its four corners.
        var d = new SelectionData { kind = 1, screenPoints = { new Vector2(x - 30, y - 30), new Vector2(x + 30, y - 30), new Vector2(x + 30, y + 30), new Vector2(x - 30, y + 30) } };
        Assert.True(mover.Lift(d));
        layers.SetActiveLayer(1);
        RenderTexture other = engine.GetPaintManagerByIndex(0).LayersController.Layers[1].RenderTexture;
        // updateCount rises whenever the texture is written, so an unchanged count after the drop
        // shows layer 1 was not touched.
        uint before = other.updateCount;
        Assert.True(mover.Drop());
        typeof(PlayerLoopHost).GetProperty("isRunning").SetValue(null, false);

        // The drop writes nothing to the layer the user switched to.
        Assert.Equal(before, other.updateCount);
    }
}
