// The project's file naming inside a project's data folder.
using System.IO;

public static class ProjectPaths
{
    /// <summary>
    /// One channel-layer image: "&lt;base&gt;_&lt;channel token&gt;_L&lt;layer&gt;.png" in <paramref name="dir"/>;
    /// layer 0 is the stack's bottom image.
    /// </summary>
    public static string ChannelLayerPngPathNamed(string dir, string baseName, string channelToken, int layer)
    {
        string safe = string.IsNullOrEmpty(baseName) ? "submesh" : baseName;
        foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
        return Path.Combine(dir ?? "", safe + "_" + channelToken + "_L" + layer + ".png");
    }
}
