/*
 * Loads models and wires paint components by hand, then checks four behaviours. Imported cutout
 * materials stay cutouts only where a texture has transparent texels. BlendObjectMarker data hides
 * parts and sets base-material scalars. Opening an LWO inside a content folder prints a detection
 * line. The load dialog's step text leaves the status line alone.
 */
using System.IO;
using TriLibCore;
using TriLibCore.General;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using Xunit;

public class ImportNoticeTests
{
    /// <summary>
    /// Each PaintManager takes the renderer's material as its source before Init, and the asserts
    /// treat the order of registration in activePaintManagers as the submesh index.
    /// </summary>
    static PaintManager Part(PaintEngine engine, GameObject part)
    {
        var pm = part.AddComponent<PaintManager>();
        pm.Material.SourceMaterial = part.GetComponent<MeshRenderer>().sharedMaterial;
        pm.Init();
        engine.activePaintManagers.Add(pm);
        return pm;
    }

    [Fact]
    public void OnlyThePartWhoseTextureHasSeeThroughTexelsStaysACutout()
    {
        string dir = Path.Combine(Path.GetTempPath(), "cutout-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        var px = new Color32[16];
        // Even-indexed texels are opaque and odd ones fully transparent, so half of hair.png's
        // texels are see-through.
        for (int i = 0; i < 16; i++) px[i] = new Color32(90, 60, 30, (byte)(i % 2 == 0 ? 255 : 0));
        tex.SetPixels32(px);
        File.WriteAllBytes(Path.Combine(dir, "hair.png"), tex.EncodeToPNG());
        // The same texture with every alpha set to 255 becomes skin.png, so it differs from hair
        // only in alpha.
        for (int i = 0; i < 16; i++) px[i].a = 255;
        tex.SetPixels32(px);
        File.WriteAllBytes(Path.Combine(dir, "skin.png"), tex.EncodeToPNG());
        File.WriteAllText(Path.Combine(dir, "m.mtl"), "newmtl Skin\nmap_Kd skin.png\nnewmtl Hair\nmap_Kd hair.png\n");
        // Both groups share the three vertices, and Hair lists them in the opposite winding.
        File.WriteAllText(Path.Combine(dir, "m.obj"), "mtllib m.mtl\nv 0 0 0\nv 1 0 0\nv 1 1 0\nvt 0 0\nvt 1 0\nvt 1 1\n"
            + "g Skin\nusemtl Skin\nf 1/1 2/2 3/3\ng Hair\nusemtl Hair\nf 1/1 3/3 2/2\n");
        // The importer's options: alpha materials as cutouts.
        AssetLoaderOptions options = AssetLoader.CreateDefaultLoaderOptions();
        options.AlphaMaterialMode = AlphaMaterialMode.Cutout;
        AssetLoaderContext context = AssetLoader.LoadModelFromFile(Path.Combine(dir, "m.obj"), null, null, null, null, null, options);

        var engine = new GameObject("engine").AddComponent<PaintEngine>();
        // Parts register in hierarchy order, which the first assert below shows puts Skin at index
        // 0.
        foreach (MeshRenderer r in context.RootGameObject.GetComponentsInChildren<MeshRenderer>()) Part(engine, r.gameObject);
        var opacity = engine.gameObject.AddComponent<ModelOpacityController>();
        opacity.paintEngine = engine;
        var detector = engine.gameObject.AddComponent<ImportedCutoutDetector>();
        detector.paintEngine = engine;
        detector.modelOpacity = opacity;
        detector.Run();

        Directory.Delete(dir, true);
        Assert.Equal("Skin", engine.activePaintManagers[0].name);
        // Both materials were imported as cutouts; only Hair, whose texture has transparent
        // texels, keeps that mode, so the count is one.
        Assert.False(opacity.IsSubmeshCutout(0));
        Assert.True(opacity.IsSubmeshCutout(1));
        Assert.Equal(1, detector.lastCutoutCount);
    }

    [Fact]
    public void APartHiddenInTheBlendStartsHiddenAndItsScalarsGoToTheBaseMaterial()
    {
        var engine = new GameObject("engine").AddComponent<PaintEngine>();
        var parts = new GameObject[2];
        for (int i = 0; i < 2; i++)
        {
            parts[i] = new GameObject("part" + i);
            parts[i].AddComponent<MeshFilter>().sharedMesh = new Mesh();
            parts[i].AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            Part(engine, parts[i]);
        }
        // The markers the .blend importer puts on its objects.
        var shown = parts[0].AddComponent<BlendObjectMarker>();
        shown.metallicScalar = new[] { 0.8f };
        shown.roughnessScalar = new[] { 0.5f };
        var hidden = parts[1].AddComponent<BlendObjectMarker>();
        hidden.blenderHidden = true;
        // The NaN metallic is not applied: the hidden part's metallic reads back as 0 below, while
        // its 0.2 roughness is applied.
        hidden.metallicScalar = new[] { float.NaN };
        hidden.roughnessScalar = new[] { 0.2f };
        var visibility = engine.gameObject.AddComponent<SubmeshVisibilityController>();
        visibility.paintEngine = engine;
        var hider = engine.gameObject.AddComponent<BlendHiddenObjectApplier>();
        hider.paintEngine = engine;
        hider.submeshVisibility = visibility;
        var baseMaterial = engine.gameObject.AddComponent<JalnoNor.PBR.SubmeshBaseMaterialController>();
        baseMaterial.paintEngine = engine;
        var scalars = engine.gameObject.AddComponent<BlendScalarApplier>();
        scalars.paintEngine = engine;
        scalars.baseMaterial = baseMaterial;

        // Hiding runs before the scalar pass, and scalars still reach the hidden part.
        hider.ApplyHiddenObjects();
        scalars.ApplyNow();

        Assert.False(visibility.IsSubmeshHidden(0));
        Assert.True(visibility.IsSubmeshHidden(1));
        // Only values away from the defaults count: metallic 0.8 on the first part, roughness 0.2 on the second.
        Assert.Equal(2, scalars.lastApplied);
        Assert.Equal(0.8f, baseMaterial.PeekValues(0).metallic);
        Assert.Equal(0.5f, baseMaterial.PeekValues(0).rough);
        Assert.Equal(0f, baseMaterial.PeekValues(1).metallic);
        Assert.Equal(0.2f, baseMaterial.PeekValues(1).rough);
        // A user's later unhide is not undone by the next paint-ready pass.
        visibility.SetHidden(1, false);
        // A second ApplyHiddenObjects leaves submesh 1 visible, so the marker's hide is not
        // reapplied over the user's choice.
        hider.ApplyHiddenObjects();
        Assert.False(visibility.IsSubmeshHidden(1));
    }

    [Fact]
    public void AnLwoInAContentFolderOpenedAtStartIsAnnounced()
    {
        string content = Path.Combine(Path.GetTempPath(), "lw content " + Path.GetRandomFileName());
        // The folder name contains a space, and the folder holds the three subfolders that the
        // expected line lists.
        foreach (string sub in new[] { "Objects", "Images", "Scenes" }) Directory.CreateDirectory(Path.Combine(content, sub));
        string lwo = Path.Combine(content, "Objects", "panel.lwo");
        File.WriteAllBytes(lwo, Lwo2Quad());

        string output;
        // The player is started with the LWO path as its only argument. The folder is removed
        // before the exit code and the captured output are checked.
        int code = ProgramFolder.Run(Path.Combine(ProgramFolder.Root, "JalnoNor Data", "JalnoNor.exe"), new[] { lwo }, out output, null, 40);

        Directory.Delete(content, true);
        Assert.Equal(0, code);
        // The expected line names the folder exactly as created, space included, followed by the
        // three subfolders in that order.
        Assert.Contains("[LightWave] LightWave3D Content Directory Detected - " + content + " (found: Objects, Images, Scenes)", output);
    }

    [Fact]
    public void ALoadNoticeStaysOnTheStatusLineWhileTheLoadDialogShowsItsStep()
    {
        var go = new GameObject("notice test");
        var doc = go.AddComponent<UIDocument>();
        doc.rootVisualElement.Add(new Label { name = "status-label" });
        var statusBar = go.AddComponent<StatusBarController>();
        statusBar.Initialize(doc, go.AddComponent<AppManager>());
        // Joined as the scene's start joins them.
        var dialog = go.AddComponent<ColliderBakeDialogController>();
        dialog.Initialize(doc, statusBar);
        dialog.Show();
        // The notice is set after the dialog opens, so the later SetStep is the call that could
        // overwrite it.
        statusBar.SetStatus(LwoContentAnnouncer.DetectedMessage);

        dialog.SetStep("Waiting for the paint resolution choice...");

        Assert.Equal(LwoContentAnnouncer.DetectedMessage, doc.rootVisualElement.Q<Label>("status-label").text);
        // The step text has to appear among the labels under collider-bake-overlay, not on the
        // status label.
        Assert.Contains(doc.rootVisualElement.Q("collider-bake-overlay").Query<Label>().ToList(),
            l => l.text == "Waiting for the paint resolution choice...");
    }

    // An LWO2 file: one quad on one layer (TAGS, LAYR, PNTS, a TXUV map, POLS, PTAG, SURF with COLR).
    static byte[] Lwo2Quad()
    {
        // The bytes are written unchanged to panel.lwo.
        return System.Convert.FromBase64String("Rk9STQAAAO5MV08yVEFHUwAAAAZTa2luAABMQVlSAAAAFgAAAAAAAAAAAAAAAAAAAABMYXllcgBQTlRTAAAAMAAAAAAAAAAAAAAA"
            + "AD+AAAAAAAAAAAAAAD+AAAA/gAAAAAAAAAAAAAA/gAAAAAAAAFZNQVAAAAA0VFhVVgACVVZNYXAAAAAAAAAAAAAAAAABP4AAAAAA"
            + "AAAAAj+AAAA/gAAAAAMAAAAAP4AAAFBPTFMAAAAORkFDRQAEAAAAAQACAANQVEFHAAAACFNVUkYAAAAAU1VSRgAAABxTa2luAAAAAENPTFIADj9MzM0/GZmaPwAAAAAA");
    }
}
