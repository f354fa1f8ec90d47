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
}
