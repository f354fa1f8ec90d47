/*
 * Checks that pressing the crater card in the new-project window builds the terrain plate and
 * hands the crater tool to the tools panel. Every component is wired by hand on one GameObject, so
 * the terrain tool, its mesh, the crater tool and the controller all share one field and one mesh
 * builder. A submit event presses the card, engine frames are pumped through PlayerLoopHost's
 * non-public RunFrame until the controller reports loaded, and only then are the window, plate and
 * tool state checked.
 */
using System.Diagnostics;
using System.Reflection;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class NewProjectCraterTests
{
    [Fact]
    public void TheCraterCardBuildsThePlateAndSelectsTheCraterTool()
    {
        var go = new GameObject("crater starter test");
        var doc = go.AddComponent<UIDocument>();
        var terrain = go.AddComponent<TerrainBuilderTool>();
        terrain.appManager = go.AddComponent<AppManager>();
        terrain.meshBuilder = go.AddComponent<PhotoMeshBuilder>();
        terrain.field = go.AddComponent<TerrainBuilderField>();
        terrain.terrainMesh = go.AddComponent<TerrainBuilderMesh>();
        // The terrain mesh must use the same mesh builder and field as the terrain tool, or the
        // plate it builds would not be the one the crater tool edits.
        terrain.terrainMesh.meshBuilder = terrain.meshBuilder;
        terrain.terrainMesh.field = terrain.field;
        terrain.resolution = 256;
        var crater = go.AddComponent<CraterController>();
        crater.terrainTool = terrain;
        crater.settings = go.AddComponent<CraterSettings>();
        crater.tool = go.AddComponent<CraterTool>();
        crater.tool.terrainTool = terrain;
        crater.tool.field = terrain.field;
        crater.tool.terrainMesh = terrain.terrainMesh;
        crater.tool.settings = crater.settings;
        crater.toolsPanel = go.AddComponent<ToolsPanel>();
        crater.toolsPanel.craterTool = crater.tool;
        var window = go.AddComponent<NewProjectWindowController>();
        window.crater = crater;
        window.Initialize(doc, null);
        window.SetOpen(true);

        Button card = doc.rootVisualElement.Q<Button>("np-crater-btn");
        // A NavigationSubmitEvent activates a UI Toolkit button the way a click does; the using
        // block returns the pooled event.
        using (var press = NavigationSubmitEvent.GetPooled()) { press.target = card; card.SendEvent(press); }
        // The plate attaches a few frames later; the controller then selects the tool.
        MethodInfo frame = typeof(PlayerLoopHost).GetMethod("RunFrame", BindingFlags.NonPublic | BindingFlags.Static);
        // The 30-second cap ends the loop if loading never finishes, and the assertions below then
        // fail instead of the test hanging.
        var clock = Stopwatch.StartNew();
        while (!crater.loaded && clock.Elapsed.TotalSeconds < 30) frame.Invoke(null, null);
        // Frames were run by hand, so the loop host's running flag is cleared before asserting and
        // before later tests.
        typeof(PlayerLoopHost).GetProperty("isRunning").SetValue(null, false);

        Assert.False(window.IsOpen);
        Assert.True(crater.IsCraterLoaded());
        Assert.True(crater.tool.HasPlate());
        Assert.Equal(ToolsPanel.ToolCrater, crater.toolsPanel.CurrentTool);
        Assert.True(crater.tool.active);
        Object.DestroyImmediate(go);
    }
}
