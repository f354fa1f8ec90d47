/// <summary>
/// Reports no clipboard files and returns null paths.
/// </summary>
public static class CWClipboardFilesMac
{
    public static bool HasFiles()
    {
        return false;
    }

    public static string[] GetFilePaths()
    {
        return null;
    }
}
