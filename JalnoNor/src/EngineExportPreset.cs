using JalnoNor.AssetForge;

/// <summary>
/// Per-engine export limits and file conventions. Cube face suffixes are in CubeFace order
/// (Up, Down, Front, Back, Left, Right).
/// </summary>
public static class EngineExportPreset
{
    private static readonly string[] RobloxFaces = { "SkyboxUp", "SkyboxDn", "SkyboxFt", "SkyboxBk", "SkyboxLf", "SkyboxRt" };
    private static readonly string[] AxisFaces = { "PY", "NY", "NZ", "PZ", "NX", "PX" };

    public static string[] CubeFaceSuffixes(TargetEngine engine)
    {
        string[] src = engine == TargetEngine.Roblox || engine == TargetEngine.Polytoria ? RobloxFaces : AxisFaces;
        return (string[])src.Clone();
    }

    /// <summary>Largest skybox face the engine keeps; Roblox and Polytoria scale bigger faces down to 1024.</summary>
    public static int MaxSkyboxFaceResolution(TargetEngine engine)
    {
        return engine == TargetEngine.Roblox || engine == TargetEngine.Polytoria ? 1024 : 2048;
    }
}
