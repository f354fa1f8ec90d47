using System;
using System.IO;

/// <summary>
/// A project save that was written completely but never installed over its destination (a
/// ".saving" file left beside it): where it is, where it was going, when and how big.
/// </summary>
public class InterruptedSaveFind
{
    public string tempPath = "";
    public string targetPath = "";
    public DateTime writtenAt;
    public long bytes;

    public string FileName { get { return Path.GetFileName(targetPath); } }

    public string Describe()
    {
        return FileName + " (" + DeviceMemoryProbe.FormatBytes(bytes) + ", saved " + writtenAt.ToString("yyyy-MM-dd HH:mm") + ")";
    }
}
