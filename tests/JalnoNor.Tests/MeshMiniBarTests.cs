/*
 * Checks that the light mesh and photo mesh settings panels show their mini bar over a built mesh
 * when no editor is open. Doc loads the PaintTool layout with the textures window closed. Frame
 * runs one frame by calling the panel's private Update.
 */
using System.Reflection;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class MeshMiniBarTests
{
    static UIDocument Doc(GameObject go)
    {
        var doc = go.AddComponent<UIDocument>();
        doc.visualTreeAsset = Resources.Load<VisualTreeAsset>("PaintTool");
        doc.rootVisualElement.Q("textures-window").style.display = DisplayStyle.None;   // closed, as the app starts it
        return doc;
    }

    static void Frame(MonoBehaviour panel)
    {
        // Update is non-public, so it is reached through reflection. If the panel has no such
        // instance method, GetMethod returns null and the Invoke call throws.
        panel.GetType().GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, null);
    }

    [Fact]
    public void TheLightMeshBarShowsOverABuiltMeshWithNoEditorOpen()
    {
        var go = new GameObject("lightmesh bar test");
        var doc = Doc(go);
        var builder = go.AddComponent<GrayscaleHeightmapBuilder>();
        builder.meshBuilder = go.AddComponent<PhotoMeshBuilder>();
        // A 16 pixel blank canvas gives the builder input, and Build must succeed before the panel
        // is set up.
        builder.NewBlankCanvas(16);
        Assert.True(builder.Build());
        var panel = go.AddComponent<LightMeshSettingsPanel>();
        panel.tool = go.AddComponent<LightMeshTool>();
        panel.tool.builder = builder;
        panel.Initialize(doc);

        Frame(panel);
        Assert.True(panel.IsBarShown());
        Object.DestroyImmediate(go);
    }

    [Fact]
    public void ThePhotoMeshBarShowsOverABuiltMeshWithNoEditorOpen()
    {
        var go = new GameObject("photomesh bar test");
        var doc = Doc(go);
        var panel = go.AddComponent<PhotoMeshSettingsPanel>();
        panel.meshBuilder = go.AddComponent<PhotoMeshBuilder>();
        panel.meshBuilder.sourcePhoto = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        panel.meshBuilder.Build();
        panel.Initialize(doc);

        Frame(panel);
        Assert.True(panel.IsBarShown());
        Object.DestroyImmediate(go);
    }
}
