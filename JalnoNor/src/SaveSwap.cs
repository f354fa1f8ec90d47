using System.IO;

/// <summary>
/// Puts a finished temp file in place of the destination in one step, so a crash mid-save
/// never leaves a half-written project: the old file is kept as "name.bak" until the new one
/// is in, then removed.
/// </summary>
public static class SaveSwap
{
    public static void Install(string tempPath, string destPath)
    {
        if (!File.Exists(tempPath)) throw new FileNotFoundException("The saved file to install is missing.", tempPath);
        if (!File.Exists(destPath))
        {
            File.Move(tempPath, destPath);
            return;
        }
        string backup = destPath + ".bak";
        if (File.Exists(backup)) File.Delete(backup);
        File.Replace(tempPath, destPath, backup);
        try { File.Delete(backup); } catch (IOException) { }
    }
}
