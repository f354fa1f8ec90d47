using System.IO;
using Xunit;

public class StartupTests
{
    [Fact]
    public void PlayerBuildsTheSceneAndIdlesUntilQuit()
    {
        string output;
        int code = ProgramFolder.Run(Path.Combine(ProgramFolder.Root, "JalnoNor Data", "JalnoNor.exe"), new string[0], out output, null, 60);

        Assert.Equal(0, code);
        // TestSceneSetup's UI pass runs after the backend, the UI document and every panel exist;
        // with no launch file the default model is built.
        Assert.Contains("[TestSceneSetup] UI Toolkit sidebar, toolbar, and panels initialized.", output);
        Assert.Contains("[ModelImporter] Built smooth test Sphere.", output);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void LauncherHandsAModelPathToTheAppWhichOpensIt()
    {
        string model = Path.Combine(Path.GetTempPath(), "startup test quad.obj");
        File.WriteAllText(model, "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nf 1/1 2/2 3/3 4/4\n");

        string output;
        int code = ProgramFolder.Run(Path.Combine(ProgramFolder.Root, "JalnoNorLauncher.exe"), new[] { model }, out output, null, 200);

        Assert.Equal(0, code);
        // LaunchArgsFiles -> OSOpenInbox -> the app's open-file route -> the OBJ importer.
        Assert.Contains("[AppManager] LoadModelFromPath: " + model, output);
        Assert.Contains("[ModelImporter] Fast OBJ loaded.", output);
        Assert.DoesNotContain("sketchfab.com", output);
    }
}
