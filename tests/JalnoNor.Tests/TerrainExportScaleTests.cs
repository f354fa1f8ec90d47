using System.Diagnostics;
using System.IO;
using System.Reflection;
using JalnoNor.PBR;
using UnityEngine;
using Xunit;

public class TerrainExportScaleTests
{
    [Fact]
    public void AOneKilometreTerrainExportsAtOneMetreAUnit()
    {
        var go = new GameObject("terrain export scale test");
        var terrain = go.AddComponent<TerrainBuilderTool>();
        terrain.appManager = go.AddComponent<AppManager>();
        terrain.meshBuilder = go.AddComponent<PhotoMeshBuilder>();
        terrain.field = go.AddComponent<TerrainBuilderField>();
        terrain.terrainMesh = go.AddComponent<TerrainBuilderMesh>();
        terrain.terrainMesh.meshBuilder = terrain.meshBuilder;
        terrain.terrainMesh.field = terrain.field;
        terrain.resolution = 256;
        var size = go.AddComponent<TerrainBuilderSize>();
        size.widthMeters = size.lengthMeters = 1000f;
        var export = go.AddComponent<TerrainBuilderExport>();
        export.field = terrain.field;
        export.terrainMesh = terrain.terrainMesh;
        // Joined as the start joins it.
        var scale = go.AddComponent<TerrainBuilderExportScale>();
        scale.appManager = terrain.appManager;
        scale.terrainMesh = terrain.terrainMesh;
        scale.size = size;

        Assert.True(terrain.NewTerrain(true));
        // The terrain attaches a few frames later.
        MethodInfo frame = typeof(PlayerLoopHost).GetMethod("RunFrame", BindingFlags.NonPublic | BindingFlags.Static);
        var clock = Stopwatch.StartNew();
        while (!terrain.terrainMesh.IsAttached() && clock.Elapsed.TotalSeconds < 30) frame.Invoke(null, null);
        typeof(PlayerLoopHost).GetProperty("isRunning").SetValue(null, false);
        string png = Path.Combine(Path.GetTempPath(), "terrain-scale-" + Path.GetRandomFileName() + ".png");
        string sidecar = Path.ChangeExtension(png, ".txt");
        export.WriteHeightmap(png);
        string text = File.ReadAllText(sidecar);
        File.Delete(png);
        File.Delete(sidecar);
        Object.DestroyImmediate(go);

        Assert.Contains("terrain width (meters): 1000\n", text);
        Assert.Contains("terrain depth (meters): 1000\n", text);
    }
}
