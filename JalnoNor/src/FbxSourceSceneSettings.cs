using System.Globalization;
using TriLibCore;
using TriLibCore.Fbx;

/// <summary>
/// The scene settings of the last FBX file loaded (GlobalSettings: UnitScaleFactor in cm per unit,
/// TimeMode, CustomFrameRate), kept with the path they came from so an export of that same file can
/// write them back.
/// </summary>
public static class FbxSourceSceneSettings
{
    public static double unitScaleFactor = 1d;
    public static int timeMode = 3;
    public static double customFrameRate = -1d;
    private static string sourcePath = "";

    public static bool IsFor(string path)
    {
        return !string.IsNullOrEmpty(path) && path == sourcePath;
    }

    public static void Capture(AssetLoaderContext context, string path)
    {
        sourcePath = "";
        unitScaleFactor = 1d;
        timeMode = 3;
        customFrameRate = -1d;
        FBXDocument doc = context != null ? context.RootModel as FBXDocument : null;
        FBXNode settings = doc != null && doc.RootNode != null ? doc.RootNode.GetNodeByName("GlobalSettings") : null;
        if (settings == null) return;
        FBXNode block = settings.GetNodeByName("Properties70");
        int first = 4;
        if (block == null)
        {
            block = settings.GetNodeByName("Properties60");
            first = 3;
        }
        if (block == null) return;
        foreach (FBXNode entry in block)
        {
            FBXProperties p = entry.Properties;
            if (p == null || p.Values.Count <= first) continue;
            string name = p.GetStringValue(0, false) ?? "";
            if (name == "UnitScaleFactor") unitScaleFactor = p.GetDoubleValue(first);
            else if (name == "TimeMode") timeMode = p.GetIntValue(first);
            else if (name == "CustomFrameRate") customFrameRate = p.GetDoubleValue(first);
        }
        if (unitScaleFactor <= 0d || double.IsNaN(unitScaleFactor)) unitScaleFactor = 1d;
        sourcePath = path ?? "";
    }

    /// <summary>The file was saved under a new path: the settings follow it.</summary>
    public static void Rebind(string oldPath, string newPath)
    {
        if (IsFor(oldPath) && !string.IsNullOrEmpty(newPath)) sourcePath = newPath;
    }

    public static string Describe()
    {
        return unitScaleFactor.ToString("0.###", CultureInfo.InvariantCulture) + " cm per unit, time mode " + timeMode
            + (customFrameRate > 0d ? ", " + customFrameRate.ToString("0.###", CultureInfo.InvariantCulture) + " fps" : "");
    }
}
