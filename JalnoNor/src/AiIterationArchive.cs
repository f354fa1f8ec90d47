using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Keeps every AI brush round trip on disk: the photographed region, the picture that came back
/// and the prompt that was typed, side by side in a timestamped entry of the archive folder, so an
/// earlier result can be found again after it was painted over.
/// </summary>
public class AiIterationArchive : MonoBehaviour
{
    public bool archiveEnabled = true;
    public string folderName = "AI Iterations";
    public string lastEntry = "";
    public string lastError = "";

    public string Folder()
    {
        return Path.Combine(Application.persistentDataPath, folderName);
    }

    /// <summary>Writes one entry: shot.png, result.png and prompt.txt; returns its stem or "".</summary>
    public string Archive(NanoBananaShot shot, Texture2D result, string prompt)
    {
        if (!archiveEnabled) return "";
        try
        {
            Directory.CreateDirectory(Folder());
            string stem = Path.Combine(Folder(), DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff"));
            if (shot != null && shot.capture != null) Write(stem + "_shot.png", shot.capture);
            if (result != null) Write(stem + "_result.png", result);
            File.WriteAllText(stem + "_prompt.txt", (prompt ?? "") + (shot != null && shot.usedClay ? "\n(photographed in clay)" : ""));
            lastEntry = stem;
            return stem;
        }
        catch (Exception e)
        {
            lastError = e.Message;
            Debug.LogWarning("[AiIterationArchive] " + e.Message);
            return "";
        }
    }

    static void Write(string path, Texture2D tex)
    {
        byte[] png = BlendMapWriter.EncodePng(tex);
        if (png != null) File.WriteAllBytes(path, png);
    }
}
